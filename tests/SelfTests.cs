/*
 * Places a copy of the built launcher in the install folder, runs it with -home but no -dir, and
 * checks that it updates that folder. It then serves a manifest naming a different launcher build
 * and waits until the installed launcher file holds exactly that build.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The launcher's own file: started in place, and updated through the manifest.</summary>
public class SelfTests
{
    [Fact]
    public void ALauncherBesideItsConfigUpdatesItsOwnFolder()
    {
        using (Setup s = new Setup())
        {
            s.Serve();
            string exe = s.InDir("TS Online Zero.exe");
            File.Copy(Setup.Launcher, exe);
            // No -dir is passed, so the install folder must come from the launcher's own location
            // beside launcher_config.txt, and nothing may appear under the home folder.
            Assert.Equal(0, s.Run("-check " + s.HomeArgs, exe));
            Assert.Equal("level one", File.ReadAllText(s.InDir("Data/level.txt")));
            Assert.False(Directory.Exists(Path.Combine(s.Home, "TS Online Zero")));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheLauncherTakesTheBuildThatTheManifestNames(bool inPlace)
    {
        using (Setup s = new Setup())
        {
            // The four appended bytes make the served build differ in content from the built
            // launcher, which forces a replacement.
            byte[] newer = File.ReadAllBytes(Setup.Launcher).Concat(new byte[] { 1, 2, 3, 4 }).ToArray();
            File.WriteAllBytes(Path.Combine(s.Root, "newer.exe"), newer);
            s.Serve(Path.Combine(s.Root, "newer.exe"));
            string exe = s.InDir("TS Online Zero.exe");
            if (inPlace) File.Copy(Setup.Launcher, exe);
            Assert.Equal(0, inPlace ? s.Run("-check " + s.HomeArgs, exe) : s.Check());
            // The replacement can still be running after the launcher exits, so WaitFor polls 300
            // times at 100 ms (about 30 seconds) for every condition together.
            Assert.True(Setup.WaitFor(() => File.Exists(s.InDir("logs/launcher.log")) && s.Log.Contains("up to date")
                && !File.Exists(s.InDir("TS Online Zero.new.exe")) && File.ReadAllBytes(exe).SequenceEqual(newer)), "no update");
            Assert.Contains(inPlace ? "handing over" : "launcher file updated", s.Log);
            // In place, the log must show two "launcher start" lines after handing over; otherwise
            // it must show one.
            Assert.Equal(inPlace ? 2 : 1, s.Log.Split('\n').Count(l => l.Contains("launcher start")));
        }
    }
}
