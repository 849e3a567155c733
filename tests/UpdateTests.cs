/*
 * Each test builds a fresh Setup, usually starts the stub patch server, runs the launcher once or
 * more, and judges the outcome by exit code, by files in the install folder and by lines in
 * logs/launcher.log. Several tests change files between runs, either in the install folder or in
 * the served output under out/windows, so that a later run has to take another path.
 */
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

    [Theory]
    [InlineData("", true)]
    [InlineData("-nostart ", false)]
    public void TheWindowedUpdateStartsTheGameUnlessNoStart(string switches, bool started)
    {
        using (Setup s = new Setup())
        {
            s.Serve();
            // Without -check this is the windowed run, and exit 0 still follows a full install.
            Assert.Equal(0, s.Run(switches + s.DirArgs));
            Assert.Equal("level one", File.ReadAllText(s.InDir("Data/level.txt")));
            Assert.Equal(started, s.Log.Contains("game started"));
            // The game runs as its own process, so the file is polled for instead of checked once.
            if (started) Assert.True(Setup.WaitFor(() => File.Exists(s.InDir("game_ran.txt"))));
            else Assert.False(File.Exists(s.InDir("game_ran.txt")));
        }
    }

    [Fact]
    public void WithoutAServerOnlyAnInstalledGameLetsTheRunPass()
    {
        using (Setup s = new Setup())
        {
            // No server listens on Port, so the first run fails with exit 1, while copying in
            // TSZero.exe alone lets the same unreachable run exit 0.
            Assert.Equal(1, s.Check());
            Assert.Contains("The update server cannot be reached", s.Log);
            File.Copy(Path.Combine(s.Game, "TSZero.exe"), s.InDir("TSZero.exe"));
            Assert.Equal(0, s.Check());
        }
    }

    [Fact]
    public void OnlyAFileWithOtherContentIsFetchedAgain()
    {
        using (Setup s = new Setup())
        {
            s.Serve();
            Assert.Equal(0, s.Check());
            File.WriteAllText(s.InDir("Data/level.txt"), "level two");
            Assert.Equal(0, s.Check());
            // Only the edited level file differs from the served content, so it alone is
            // downloaded and restored to "level one".
            Assert.Contains("2 files listed, 1 to download", s.Log);
            Assert.Equal("level one", File.ReadAllText(s.InDir("Data/level.txt")));
        }
    }

    [Fact]
    public void AFileOutsideTheFolderOrNotMatchingItsMd5IsRefused()
    {
        using (Setup s = new Setup())
        {
            s.Serve();
            string manifest = Path.Combine(s.Out, "windows", "manifest.txt");
            // The added entry reuses the second and third fields of the first entry, so it differs
            // from that entry only in its path, and it must be skipped with exit 0.
            string[] level = File.ReadAllLines(manifest)[0].Split('|');
            File.AppendAllText(manifest, "../outside.txt|" + level[1] + "|" + level[2] + "\n");
            Assert.Equal(0, s.Check());
            Assert.False(File.Exists(Path.Combine(s.Root, "outside.txt")));
            Assert.Contains("../outside.txt: outside the install folder, skipped", s.Log);

            File.Delete(s.InDir("Data/level.txt"));
            // Rewriting the served file under its stored name leaves the manifest's recorded
            // checksum stale, so the download is rejected, the run exits 1, and no level file is
            // written.
            File.WriteAllText(Path.Combine(s.Out, "windows", "files", level[1]), "level 1!!");
            Assert.Equal(1, s.Check());
            Assert.False(File.Exists(s.InDir("Data/level.txt")));
            Assert.Contains("checksum differs", s.Log);
        }
    }

    [Fact]
    public void ClientConfigNamesTheServerUnlessLauncherConfigDoes()
    {
        using (Setup s = new Setup())
        {
            s.Serve();
            File.Delete(s.InDir("launcher_config.txt"));
            Setup.Config(s.Dir, "client_config.txt", "http://127.0.0.1:" + s.Port);
            Assert.Equal(0, s.Check());
            Assert.True(File.Exists(s.InDir("TSZero.exe")));

            File.Delete(s.InDir("TSZero.exe"));
            // Now client_config points at an unused port and launcher_config at the live server,
            // so a successful install shows that launcher_config takes precedence.
            Setup.Config(s.Dir, "client_config.txt", "http://127.0.0.1:" + Setup.FreePort());
            Setup.Config(s.Dir, "launcher_config.txt", "http://127.0.0.1:" + s.Port);
            Assert.Equal(0, s.Check());
            Assert.True(File.Exists(s.InDir("TSZero.exe")));
        }
    }

    [Fact]
    public void AGivenFolderIsRememberedForTheNextRun()
    {
        using (Setup s = new Setup())
        {
            s.Serve();
            Assert.Equal(0, s.Check());
            // The run with -dir records the folder in home/TS Online Zero/install_path.txt. The
            // later run, given only -home, restores the deleted file there, which shows it used
            // the remembered folder.
            Assert.Equal(s.Dir, File.ReadAllText(Path.Combine(s.Home, "TS Online Zero", "install_path.txt")));
            File.Delete(s.InDir("Data/level.txt"));
            Assert.Equal(0, s.Run("-check " + s.HomeArgs));
            Assert.Equal("level one", File.ReadAllText(s.InDir("Data/level.txt")));
        }
    }
}
