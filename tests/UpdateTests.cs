using System.IO;
using Xunit;

public class UpdateTests
{
    [Fact]
    public void SilentUpdateInstallsEveryListedFileAndDoesNotStartTheGame()
    {
        using (Setup s = new Setup())
        {
            s.Serve();
            Assert.Equal(0, s.Check());
            Assert.Equal(File.ReadAllBytes(Setup.Launcher), File.ReadAllBytes(s.InDir("TS Online Zero.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(s.Game, "TSZero.exe")), File.ReadAllBytes(s.InDir("TSZero.exe")));
            Assert.Equal("level one", File.ReadAllText(s.InDir("Data/level.txt")));
            Assert.DoesNotContain("game started", s.Log);
            Assert.False(File.Exists(s.InDir("game_ran.txt")));
        }
    }
}
