/*
 * Calls two private static methods of the launcher's Launcher type through one reflection helper,
 * passing a single string and returning whatever the method returns. The tests judge the results
 * only by null versus non-null and by the exact path string that comes back.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

/// <summary>The install dialog's rules, private statics of the launcher, called through reflection.</summary>
public class InstallDialogTests
{
    static object Call(string name, string arg)
    {
        // GetType with throwOnError true fails the test at once if the "TS Online Zero" assembly
        // or its Launcher type cannot be loaded, and Invoke gets a null target because the method
        // is static.
        return Type.GetType("Launcher, TS Online Zero", true)
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arg });
    }

    [Fact]
    public void CheckDirAcceptsOnlyAFolderThatCanBeMadeAndWritten()
    {
        using (Setup s = new Setup())
        {
            string file = Path.Combine(s.Root, "file");
            File.WriteAllText(file, "x");
            // A relative path and a path below an ordinary file both return non-null, while a new
            // absolute nested folder returns null and is created as a side effect.
            Assert.NotNull(Call("CheckDir", "relative/folder"));
            Assert.NotNull(Call("CheckDir", Path.Combine(file, "below")));
            Assert.Null(Call("CheckDir", Path.Combine(s.Root, "new", "folder")));
            Assert.True(Directory.Exists(Path.Combine(s.Root, "new", "folder")));
        }
    }

    [Fact]
    public void WithAppFolderAddsTheInstallFolderNameOnce()
    {
        // A trailing separator yields a combined path, and a path already ending in the folder
        // name comes back unchanged.
        Assert.Equal(Path.Combine("/games", "TS Online Zero"), Call("WithAppFolder", "/games/"));
        Assert.Equal("/games/TS Online Zero", Call("WithAppFolder", "/games/TS Online Zero"));
    }
}
