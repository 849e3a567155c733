using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;

/// <summary>
/// The launcher downloads the build manifest and the files that are missing or do not
/// match MD5, then starts the game. A game file is installed only when its MD5 matches,
/// and only from a server whose certificate leads to the built-in CA.
/// </summary>
static class Launcher
{
    /// <summary>
    /// A separate install name keeps the Live test copy in its own folder with its own shortcut.
    /// </summary>
    static readonly string InstallName = LauncherDefaults.KeepUrl ? "TS Online Zero (Live test)" : "TS Online Zero";
    const string AppName = "TS Online Zero";

    /// <summary>
    /// Our server CA certificate. Certificate only, no private key. Downloads are
    /// accepted only from servers whose chain leads to it.
    /// </summary>
    const string CaBase64 =
        "MIIDBjCCAe6gAwIBAgIUP2duuw3Ae+CViFY7CfMikR/n3xowDQYJKoZIhvcNAQELBQAwKTEUMBIGA1UE"
      + "AwwLdHNtX2RvZG8gQ0ExETAPBgNVBAoMCHRzbV9kb2RvMB4XDTI2MDMxODExMjM1MVoXDTM2MDMxNTEx"
      + "MjM1MVowKTEUMBIGA1UEAwwLdHNtX2RvZG8gQ0ExETAPBgNVBAoMCHRzbV9kb2RvMIIBIjANBgkqhkiG"
      + "9w0BAQEFAAOCAQ8AMIIBCgKCAQEA29QSS+0fXRTWTltto9OmpnrfL9GIEnkEwNiIEtPv+xdyonj3uLdm"
      + "gHILgRvHoLD9Z6+MT8+DICOGPZQMw0n1yTyrXPhEbt/+rbTw5pdapmTsIfT1WVZGW8OEKPF4YWdoTiix"
      + "Ww0UeYrtzXW1aIr49i9DrAjVs39ejpMHzZTC+Mw2OppHLeNMOnRyD51guAfAYsma3OHPymiC9DFnqW9K"
      + "kbKVbeZHtQPndek9O68TTiifthQoAFiZ4PvFqTo0BrZIakwXiriCi6HktinYcxFUg6acBfHeyyhnzS5B"
      + "JwK8x6gVRnzHL5oiAoZnHJceyd79imxEnOVvGtAn3pf3ltvy3wIDAQABoyYwJDASBgNVHRMBAf8ECDAG"
      + "AQH/AgEAMA4GA1UdDwEB/wQEAwIBBjANBgkqhkiG9w0BAQsFAAOCAQEAyZij1IM4Y+adtjUffKe0LVpC"
      + "GXZqKBd1kF24gxC9U057JP9j+j8znMQzcafSvgILdK16xJJCNQxFU4YdY84s0gtemL1Q3pLqv+OI5mYg"
      + "pBRRpp3fcBzVkg9z5JlEB9/YtrA+4NlnEwAo1ZmTADJ0TmlVM9JyUYiZ9mVLkga14DOj4DCd/BvYxX9r"
      + "3m9V4n6t/QxdlMgoSVmJ7dUXSmwTmOuCwqvesnPMevTeBKpxIvEdNq8+3ji9kiRgdgtJizsR1RPSeEsC"
      + "z/nV5KCVnGM94AlmUyTTUFa9BAXwcWtjmZaT6X2DlQIBpB96Y3zkH3j6udq9KH2xT9BM19dSIngwOg==";

    static X509Certificate2 ca;

    // ---- screen ----
    static Form form;
    static Label label;
    static ProgressBar bar;
    static string installDir;
    static bool inPlace;        // started from the install folder itself
    static string dirArg = null;
    static string homeArg = null;
    static string cdnUrl;
    static string folder;
    static StreamWriter log;
    static bool quiet;
    static bool noStart;
    static bool updated;

    [STAThread]
    static int Main(string[] args)
    {
        foreach (string a in args)
        {
            // "-check" implies no start, so a scheduled check only updates files.
            if (a == "-check") { quiet = true; noStart = true; }
            if (a == "-nostart") noStart = true;
            if (a == "-updated") updated = true;
        }
        // install folder given on the command line
        int dv = Array.IndexOf(args, "-dir");
        if (dv >= 0 && dv + 1 < args.Length) dirArg = args[dv + 1];
        int hv = Array.IndexOf(args, "-home");
        if (hv >= 0 && hv + 1 < args.Length) homeArg = args[hv + 1];
        // second copy written during a self update (never takes over a shortcut)
        int rv = Array.IndexOf(args, "-replace");
        if (rv >= 0 && rv + 1 < args.Length)
        {
            // the fresh copy replaces the one that was running, then
            // starts that one again. This copy keeps its name, so it can always
            // be deleted again and the shortcut never breaks.
            string fresh = Assembly.GetEntryAssembly().Location;
            string old = args[rv + 1];
            bool done = false;
            // Up to 60 tries at 250 ms gives the old process about 15 seconds to exit and release
            // its file lock.
            for (int tries = 0; tries < 60 && !done; tries++)
            {
                try
                {
                    File.Copy(fresh, old, true);
                    done = true;
                }
                catch (Exception)
                {
                    Thread.Sleep(250);
                }
            }
            try
            {
                Process.Start(new ProcessStartInfo(old, "-updated"
                    + (quiet ? " -check" : noStart ? " -nostart" : ""))
                { WorkingDirectory = Path.GetDirectoryName(old), UseShellExecute = false });
            }
            catch (Exception) { }
            // The old copy is started even if copying failed, so the player still gets a working
            // launcher, only without the update.
            return done ? 0 : 1;
        }

        if (!quiet) Application.EnableVisualStyles();
        try { if (!ResolveInstall()) return 2; }
        catch (Exception ex)
        {
            if (!quiet)
                MessageBox.Show("The install folder could not be prepared:\n" + ex.Message,
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
        if (quiet)
        {
            string err;
            // Silent mode records the full exception text, while the windowed path below shows
            // only the message.
            try { err = Work(); } catch (Exception ex) { err = ex.ToString(); }
            Finish(err);
            return err == null ? 0 : 1;
        }

        form = new Form();
        form.Text = AppName;
        try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location); } catch (Exception) { }
        form.ClientSize = new Size(460, 110);
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        label = new Label();
        label.SetBounds(20, 20, 420, 24);
        label.Text = "Starting...";
        bar = new ProgressBar();
        bar.SetBounds(20, 56, 420, 24);
        form.Controls.Add(label);
        form.Controls.Add(bar);
        form.Shown += delegate
        {
            new Thread(delegate()
            {
                string err;
                try { err = Work(); }
                catch (Exception ex) { err = ex.Message; }
                // Finish runs on the UI thread so its message box has the window's thread as its
                // owner.
                form.BeginInvoke((MethodInvoker)delegate()
                {
                    form.Hide();
                    Finish(err);
                    form.Close();
                });
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);
        return 0;
    }

    static void Log(string line)
    {
        // Logging must never end the run, so write errors are ignored, and each line is flushed so
        // the log stays complete if the process is killed.
        try { if (log != null) { log.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line); log.Flush(); } }
        catch (Exception) { }
    }

    /// <summary>
    /// Server certificate check: exactly our CA required (the server presents a
    /// chain; it is checked against our CA as trust anchor, revocation switched off).
    /// On any error (expired, renewed, wrong) the download is refused.
    /// </summary>
    static bool Validate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
    {
        try
        {
            if (cert == null) return false;
            X509Chain ch = new X509Chain();
            ch.ChainPolicy.ExtraStore.Add(ca);
            ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // This flag lets Build succeed with the CA supplied only through ExtraStore instead of
            // the machine root store; the thumbprint loop below is what ties the chain to this CA.
            ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            if (!ch.Build(new X509Certificate2(cert))) return false;
            // Index 0 is the server certificate itself, so the search starts at 1 and the CA must
            // appear as an issuer in the built chain.
            for (int i = 1; i < ch.ChainElements.Count; i++)
                if (ch.ChainElements[i].Certificate.Thumbprint == ca.Thumbprint) return true;
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>downloads url as bytes, retries on network errors up to 3 times</summary>
    static byte[] Download(string url, Action<int> onBytes)
    {
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Timeout = 30000;
                r.ReadWriteTimeout = 60000;
                r.UserAgent = "TSZero-Launcher";
                r.Proxy = null; // direct connection, no system proxy lookup
                using (HttpWebResponse rs = (HttpWebResponse)r.GetResponse())
                using (Stream s = rs.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        if (onBytes != null) onBytes(n);
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                last = ex;
                // The wait grows with each failure, 700 ms then 1400 ms then 2100 ms, and it also
                // runs after the last attempt.
                Thread.Sleep(700 * (attempt + 1));
            }
        }
        // Only the last error is reported, and the url is put in front of it for the log.
        throw new IOException(url + ": " + (last != null ? last.Message : "download failed"));
    }

    static string Md5(byte[] data)
    {
        using (MD5 md5 = MD5.Create())
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in md5.ComputeHash(data)) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }

    /// <summary>updates the window from the download thread</summary>
    static void Say(string text, int percent)
    {
        // Silent runs have no window, so progress is dropped there.
        if (form == null) return;
        try
        {
            // BeginInvoke is used because this is called from the worker thread, and controls may
            // only be changed on the UI thread.
            form.BeginInvoke((MethodInvoker)delegate
            {
                label.Text = text;
                // A negative percent changes only the text, and the value is clamped because
                // ProgressBar throws outside 0 to 100.
                if (percent >= 0) bar.Value = Math.Max(0, Math.Min(100, percent));
            });
        }
        catch (Exception) { }
    }

    /// <summary>"key = value" table from a file; comments start with #</summary>
    static string ReadSetting(string file, string key)
    {
        if (!File.Exists(file)) return null;
        foreach (string line in File.ReadAllLines(file))
        {
            string t = line.Trim();
            if (t.StartsWith("#")) continue;
            int eq = t.IndexOf('=');
            // Lines without '=' and lines that start with '=' have no key and are skipped.
            if (eq <= 0) continue;
            if (t.Substring(0, eq).Trim() == key) return t.Substring(eq + 1).Trim();
        }
        return null;
    }

    /// <summary>full path of a manifest entry inside the install folder, null if it points elsewhere</summary>
    static string InInstall(string rel)
    {
        // The trailing separator matters: without it a sibling such as "C:\Game2" would pass a
        // prefix test against "C:\Game".
        string root = Path.GetFullPath(installDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    static string DefaultDir
    {
        // -home keeps the install off the system drive
        get { return Path.Combine(homeArg != null ? homeArg : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallName); }
    }
    static string PathNote { get { return Path.Combine(DefaultDir, "install_path.txt"); } }

    /// <summary>
    /// Puts the app folder into the dialog when the player picked a folder
    /// with the browser: D:\Temp becomes D:\Temp\TS Online Zero. A pick
    /// already named so is left alone.
    /// </summary>
    static string WithAppFolder(string picked)
    {
        picked = picked.Trim().TrimEnd('\\', '/');
        // Without the backslash "D:" would mean the current directory on drive D, and Combine
        // would give "D:TS Online Zero".
        if (picked.EndsWith(":")) picked += @"\";             // D: is the drive root
        // Picking a folder that already has the install name does not nest a second folder inside
        // it.
        if (string.Equals(Path.GetFileName(picked), InstallName, StringComparison.OrdinalIgnoreCase))
            return picked;
        return Path.Combine(picked, InstallName);
    }

    /// <summary>"Free on C: 27 GB" for an existing folder, empty if unknown</summary>
    static string FreeText(string dir)
    {
        try
        {
            DriveInfo d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
            // Integer division drops the fraction, so 27.9 GB free shows as 27 GB.
            return "Free on " + d.Name.TrimEnd('\\') + " " + (d.AvailableFreeSpace / (1024 * 1024 * 1024)) + " GB";
        }
        catch (Exception) { return ""; }
    }

    /// <summary>null when the folder can be used, otherwise why not</summary>
    static string CheckDir(string dir)
    {
        try
        {
            // Relative paths and network shares beginning with two backslashes are refused before
            // anything is created.
            if (!Path.IsPathRooted(dir) || dir.StartsWith(@"\\"))
                return "Please choose a folder on a drive of this computer.";
            Directory.CreateDirectory(dir);
            string test = Path.Combine(dir, "write_test.tmp");
            // Writing and deleting a test file shows that the folder accepts files; creating the
            // folder alone does not prove that.
            File.WriteAllText(test, "x");
            File.Delete(test);
            return null;
        }
        catch (Exception ex)
        {
            return "This folder cannot be used:\n" + ex.Message + "\n\nPlease choose another one.";
        }
    }

    /// <summary>
    /// First start of a player: asks for the install folder. Returns null when cancelled.
    /// </summary>
    static string AskInstallDir(string start)
    {
        string result = null;
        Form f = new Form();
        f.Text = "TS Online Zero - Install";
        try { f.Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location); } catch (Exception) { }
        f.ClientSize = new Size(520, 168);
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;

        Label l = new Label();
        l.SetBounds(20, 18, 480, 20);
        l.Text = "Install the game to this folder:";
        TextBox box = new TextBox();
        box.SetBounds(20, 44, 380, 24);
        box.Text = start;
        Button browse = new Button();
        browse.SetBounds(410, 42, 90, 26);
        browse.Text = "Change...";
        Label info = new Label();
        info.SetBounds(20, 78, 480, 20);

        Button ok = new Button();
        ok.SetBounds(300, 122, 95, 30);
        ok.Text = "Install";
        Button cancel = new Button();
        cancel.SetBounds(405, 122, 95, 30);
        cancel.Text = "Cancel";

        MethodInvoker showInfo = delegate
        {
            string free = FreeText(box.Text);
            info.Text = "The game needs about 6 GB." + (free.Length > 0 ? "  " + free + "." : "");
        };
        showInfo();
        box.TextChanged += delegate { showInfo(); };

        browse.Click += delegate
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "Choose where to install TS Online Zero. A folder \""
                    + InstallName + "\" is made inside it.";
                d.ShowNewFolderButton = true;
                if (d.ShowDialog(f) == DialogResult.OK) box.Text = WithAppFolder(d.SelectedPath);
            }
        };
        ok.Click += delegate
        {
            string dir = box.Text.Trim();
            if (dir.Length == 0) return;
            string why = CheckDir(dir);
            if (why != null)
            {
                MessageBox.Show(f, why, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The folder is stored as a full path, so a relative entry cannot change meaning with
            // the working directory.
            result = Path.GetFullPath(dir);
            f.Close();
        };
        cancel.Click += delegate { f.Close(); };
        f.AcceptButton = ok; f.CancelButton = cancel;
        f.Controls.Add(l); f.Controls.Add(box); f.Controls.Add(browse);
        f.Controls.Add(info); f.Controls.Add(ok); f.Controls.Add(cancel);
        // This runs its own message loop before the main window exists, so the dialog blocks until
        // OK succeeds or the player cancels.
        Application.Run(f);
        return result;
    }

    /// <summary>
    /// Where the game lives. A copy started from inside the install folder
    /// updates that folder itself and never asks anything. Otherwise the remembered
    /// folder or the default folder is used, or the player is asked once.
    /// </summary>
    static bool ResolveInstall()
    {
        string me = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        // Either marker file or the data folder marks this directory as an install, so a launcher
        // started from there never asks for a folder and never writes the path note.
        inPlace = File.Exists(Path.Combine(me, "launcher_config.txt")) || Directory.Exists(Path.Combine(me, "TSZero_Data"));
        if (inPlace) { installDir = me; return true; }

        if (dirArg != null)
        {
            installDir = Path.GetFullPath(dirArg);
        }
        else
        {
            string remembered = null;
            try { if (File.Exists(PathNote)) remembered = File.ReadAllText(PathNote).Trim(); }
            catch (Exception) { }
            // A remembered folder counts only while the game exe is still in it; otherwise the
            // default folder, then the dialog, is used.
            if (!string.IsNullOrEmpty(remembered) && File.Exists(Path.Combine(remembered, "TSZero.exe")))
                installDir = remembered;
            else if (File.Exists(Path.Combine(DefaultDir, "TSZero.exe")))
                installDir = DefaultDir;
            else if (quiet)
                installDir = DefaultDir;
            else
            {
                installDir = AskInstallDir(string.IsNullOrEmpty(remembered) ? DefaultDir : remembered);
                if (installDir == null) return false;
            }
        }

        // Keep the note in sync: the default folder needs none, anything else is
        // remembered so a later start updates the same place.
        try
        {
            // Trailing backslashes are removed on both sides so "C:\X\" and "C:\X" compare as the
            // same folder.
            string want = Path.GetFullPath(installDir).TrimEnd('\\');
            bool isDefault = string.Equals(want, Path.GetFullPath(DefaultDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (!isDefault)
            {
                // The note lives inside the default folder, so that folder is created even when
                // the game goes elsewhere.
                Directory.CreateDirectory(DefaultDir);
                File.WriteAllText(PathNote, installDir);
            }
            else if (File.Exists(PathNote)) File.Delete(PathNote);
        }
        catch (Exception) { }
        return true;
    }

    static void MakeShortcut(string exe)
    {
        try
        {
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), InstallName + ".lnk");
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type ts = sc.GetType();
            ts.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
            ts.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
            ts.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }
        catch (Exception ex) { Log("shortcut: " + ex.Message); }
    }

    /// <summary>downloads manifest + missing files; returns an error text or null on success</summary>
    static string Work()
    {
        string self = Assembly.GetEntryAssembly().Location;
        string selfDir = Path.GetDirectoryName(self);
        Directory.CreateDirectory(installDir);

        Directory.CreateDirectory(Path.Combine(installDir, "logs"));
        // A run started with "-updated" appends, so the log from before the handover stays in the
        // same file.
        log = new StreamWriter(Path.Combine(installDir, "logs", "launcher.log"), updated, new UTF8Encoding(false));
        // This clears a leftover from an earlier self update; the replacement is written beside
        // the running exe, so it is found here only when that is the install folder.
        try { File.Delete(Path.Combine(installDir, "TS Online Zero.new.exe")); } catch (Exception) { }
        Log("launcher start, folder " + installDir);

        // a copy of the launcher goes into the install folder, with a desktop shortcut
        string launcher = self;
        if (!inPlace)
        {
            string copy = Path.Combine(installDir, "TS Online Zero.exe");
            launcher = copy;
            try
            {
                File.Copy(self, copy, true);
                // With "-home" no desktop shortcut is made.
                if (homeArg == null) MakeShortcut(copy);
                Log("installed");
            }
            catch (Exception ex) { Log("install copy: " + ex.Message); }
        }

        // The settings next to the running launcher or in the install folder
        // tell which server to ask this time.
        string cdn = ReadSetting(Path.Combine(selfDir, "launcher_config.txt"), "cdn_url")
                  ?? ReadSetting(Path.Combine(installDir, "launcher_config.txt"), "cdn_url")
                  ?? (LauncherDefaults.KeepUrl ? null : ReadSetting(Path.Combine(installDir, "client_config.txt"), "cdn_url"))
                  ?? LauncherDefaults.CdnUrl;
        cdnUrl = cdn.TrimEnd('/');
        folder = ReadSetting(Path.Combine(selfDir, "launcher_config.txt"), "folder")
              ?? ReadSetting(Path.Combine(installDir, "launcher_config.txt"), "folder")
              ?? LauncherDefaults.Folder;
        Log("patch server " + cdnUrl + "/" + folder);

        string gameExe = Path.Combine(installDir, "TSZero.exe");

        ca = new X509Certificate2(Convert.FromBase64String(CaBase64));
        // Applies process-wide to every later request, manifest and files alike.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 8;
        // Set before the first download, since the callback reads the ca field loaded just above
        // it.
        ServicePointManager.ServerCertificateValidationCallback = Validate;

        Say("Checking for updates...", 0);
        byte[] manBytes;
        try { manBytes = Download(cdnUrl + "/" + folder + "/manifest.txt", null); }
        catch (Exception ex)
        {
            Log("manifest: " + ex.Message);
            // no connection: if the game is there anyway, start it
            return File.Exists(gameExe) ? null
                : "The update server cannot be reached.\nPlease check your internet connection and try again.\n\n" + ex.Message;
        }

        // pass 1: what is missing or does not match
        List<string[]> todo = new List<string[]>();
        long totalBytes = 0;
        int count = 0;
        string[] launcherEntry = null;
        foreach (string raw in Encoding.UTF8.GetString(manBytes).Split('\n'))
        {
            string[] p = raw.Trim().Split('|');
            // Blank lines and the empty piece after a trailing newline split into fewer than three
            // fields and are skipped; field 0 is the path, 1 the MD5 and 2 the byte size.
            if (p.Length < 3) continue;
            // The launcher line is held back instead of being treated as a game file, so its path
            // is never checked against the install folder and it never adds to the download total.
            if (p[0] == "@launcher") { launcherEntry = p; continue; }
            if (p[0].StartsWith("@")) continue; // other directive, future
            count++;
            // Entries such as "../x" resolve outside the root and come back null, so a manifest
            // can never make the launcher write beyond the install folder.
            string path = InInstall(p[0]);
            if (path == null) { Log(p[0] + ": outside the install folder, skipped"); continue; }
            bool have = false;
            if (File.Exists(path))
            {
                FileInfo fi = new FileInfo(path);
                // The cheap length comparison runs first, so the whole file is read and hashed
                // only when the byte count already matches the manifest.
                have = fi.Length.ToString() == p[2] && Md5(File.ReadAllBytes(path)) == p[1].ToUpperInvariant();
            }
            // The size is parsed only for files that need fetching, so a non-numeric size on a
            // missing file throws here and ends Work with that exception; on a present file it
            // simply counts as a mismatch.
            if (!have) { todo.Add(p); totalBytes += long.Parse(p[2]); }
        }

        // The launcher updates itself through the same MD5 check. A new copy is
        // downloaded next to it and started once: that one replaces the old file,
        // so a locked file is not a problem.
        if (launcherEntry != null && !updated)
        {
            try
            {
                string want = launcherEntry[1].ToUpperInvariant();
                if (File.Exists(launcher) && Md5(File.ReadAllBytes(launcher)) != want)
                {
                    Say("Updating the launcher...", 0);
                    byte[] b = Download(cdnUrl + "/" + folder + "/files/" + want, null);
                    if (Md5(b) != want) throw new IOException("checksum differs");
                    // Only the running executable is locked; a copy elsewhere can be overwritten
                    // directly, while the running one has to hand over to a second process.
                    bool sameSpot = string.Equals(Path.GetFullPath(launcher), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase);
                    if (!sameSpot)
                    {
                        // the copy in the install folder is not running,
                        // so the fresh launcher just takes its place
                        File.WriteAllBytes(launcher, b);
                        Log("launcher file updated");
                    }
                    else
                    {
                        string fresh = Path.Combine(selfDir, "TS Online Zero.new.exe");
                        File.WriteAllBytes(fresh, b);
                        Log("newer launcher downloaded, handing over");
                        // The log is closed before the handover so the new process can open the
                        // same log file, which it appends to because it runs with "-updated".
                        log.Close(); log = null;
                        // The quiet and no-start flags are passed on so the replacement copy
                        // behaves like this run; the full path is quoted because the file name
                        // contains spaces.
                        Process.Start(new ProcessStartInfo(fresh, "-replace \"" + self + "\"" + (quiet ? " -check" : noStart ? " -nostart" : ""))
                        {
                            WorkingDirectory = selfDir,
                            UseShellExecute = false
                        });
                        // Set before returning so Finish neither starts the game nor closes the
                        // log a second time.
                        handedOver = true;
                        return null;
                    }
                }
            }
            catch (Exception ex) { Log("launcher update: " + ex.Message); }
        }

        Log(count + " files listed, " + todo.Count + " to download (" + (totalBytes / (1024 * 1024)) + " MB)");

        // pass 2: download
        long done = 0;
        int nth = 0;
        foreach (string[] p in todo)
        {
            string dest = InInstall(p[0]);
            nth++;
            string head = "Downloading " + nth + " / " + todo.Count + "  (" + (totalBytes / (1024 * 1024)) + " MB)";
            try
            {
                // Files are fetched by their content hash, not their path, so identical content
                // listed under several paths is stored once on the server.
                byte[] b = Download(cdnUrl + "/" + folder + "/files/" + p[1].ToUpperInvariant(), delegate(int add)
                {
                    done += add;
                    // With totalBytes zero the percentage would divide by zero, so the bar stays
                    // at 0. Example: 300 MB done of 1200 MB shows 25.
                    Say(head, totalBytes > 0 ? (int)(done * 100 / totalBytes) : 0);
                });
                if (Md5(b) != p[1].ToUpperInvariant()) throw new IOException("checksum differs");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // The data is written to a ".part" file first and then moved into place, so an
                // interrupted write never leaves a half-written file under the real name.
                string tmp = dest + ".part";
                File.WriteAllBytes(tmp, b);
                // File.Move does not overwrite in this framework, so the old file is deleted
                // first; if the game holds it open, the delete throws and the message below asks
                // the player to close the game.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
            }
            catch (Exception ex)
            {
                Log(p[0] + ": " + ex.Message);
                return "A file could not be downloaded:\n" + p[0] + "\n" + ex.Message + "\n\nIf the game is open, close it and try again.";
            }
        }

        Log("up to date");
        return File.Exists(gameExe) ? null : "The game program is missing on the update server.";
    }

    static bool handedOver;

    static void Finish(string error)
    {
        // The last download still starts thread pool work for a moment. Under Mono, a process that
        // ends just then waits 5 to 60 s for that worker (and once aborted, exit code 134); this pause lets it settle.
        Thread.Sleep(200);
        if (handedOver) return; // the replacement copy reports and starts

        if (error == null && !noStart)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(installDir, "TSZero.exe"))
                {
                    WorkingDirectory = installDir
                });
                Log("game started");
            }
            catch (Exception ex)
            {
                error = "The game could not be started:\n" + ex.Message;
            }
        }
        if (error != null)
        {
            Log("ERROR " + error.Replace("\n", " "));
            if (!quiet)
                MessageBox.Show(error, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        if (log != null) log.Close();
    }
}

/// <summary>
/// Default patch server and folder, used when no launcher_config.txt names another one.
/// The Live test copy (KeepUrl) installs into its own folder and ignores the address
/// in client_config.txt.
/// </summary>
static class LauncherDefaults
{
    public const string CdnUrl = "https://updates.example";
    public const string Folder = "windows";
    public static readonly bool KeepUrl = false;   // the Live test copy sets this true
}
