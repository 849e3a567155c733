using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// One test's world: a game tree (the stand-in TSZero.exe and Data/level.txt), served by
/// stubs/patch-server.sh on a free port of 127.0.0.1, a new install folder whose
/// launcher_config.txt points at that port, a -home folder, and the built launcher run as a
/// process of its own.
/// </summary>
sealed class Setup : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Launcher = Path.Combine(Bin, "TS Online Zero.exe");
    public readonly string Root = Path.Combine(Path.GetTempPath(), "tsz-" + Guid.NewGuid().ToString("N"));
    public readonly int Port = FreePort();
    readonly List<Process> started = new List<Process>();

    public string Game { get { return Path.Combine(Root, "game"); } }
    public string Out { get { return Path.Combine(Root, "out"); } }
    public string Dir { get { return Path.Combine(Root, "inst"); } }
    public string Home { get { return Path.Combine(Root, "home"); } }
    public string HomeArgs { get { return "-home \"" + Home + "\""; } }
    public string DirArgs { get { return "-dir \"" + Dir + "\" " + HomeArgs; } }
    public string Log { get { return File.ReadAllText(InDir("logs/launcher.log")); } }

    public Setup()
    {
        Directory.CreateDirectory(Path.Combine(Game, "Data"));
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(Home);
        File.Copy(Path.Combine(Bin, "TSZero.exe"), Path.Combine(Game, "TSZero.exe"));
        File.WriteAllText(Path.Combine(Game, "Data", "level.txt"), "level one");
        Config(Dir, "launcher_config.txt", "http://127.0.0.1:" + Port);
    }

    public string InDir(string rel) { return Path.Combine(Dir, rel); }

    public static void Config(string dir, string file, string cdnUrl)
    {
        File.WriteAllText(Path.Combine(dir, file), "cdn_url = " + cdnUrl + "\n");
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>lays out and serves the game tree, with an @launcher line when a launcher is given</summary>
    public Process Serve(string launcher = null)
    {
        string top = Bin;
        while (!File.Exists(Path.Combine(top, "stubs", "patch-server.sh"))) top = Path.GetDirectoryName(top.TrimEnd('/'));
        return Start("bash", "\"" + Path.Combine(top, "stubs", "patch-server.sh") + "\" \"" + Game + "\" \"" + Out + "\" " + Port
            + (launcher != null ? " \"" + launcher + "\"" : ""), Root);
    }

    /// <summary>starts a server that stops with the test, and waits until it takes connections</summary>
    public Process Start(string file, string args, string workDir)
    {
        Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = workDir });
        started.Add(p);
        Assert.True(WaitFor(delegate
        {
            try { using (new TcpClient("127.0.0.1", Port)) return true; }
            catch (SocketException) { return false; }
        }), file + " did not start");
        return p;
    }

    /// <summary>runs a launcher (the built one unless another is named) and returns its exit code</summary>
    public int Run(string args, string exe = null, string configHome = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe ?? Launcher, args) { UseShellExecute = false };
        if (configHome != null) psi.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
        using (Process p = Process.Start(psi))
        {
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(args); }
            return p.ExitCode;
        }
    }

    public int Check() { return Run("-check " + DirArgs); }

    public static bool WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 300; i++)
        {
            if (done()) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public void Dispose()
    {
        foreach (Process p in started)
            try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }
}
