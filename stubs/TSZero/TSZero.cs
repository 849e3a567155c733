using System;
using System.IO;

/// <summary>
/// Stand-in for the game, which the launcher starts from the install folder after an
/// update. It only records in its working folder that it ran, then exits.
/// </summary>
static class TSZero
{
    static int Main(string[] args)
    {
        File.AppendAllText("game_ran.txt", DateTime.Now.ToString("HH:mm:ss") + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
