using System.Diagnostics;
using System.IO;
using Xunit;

public class CertificateTests
{
    [Fact]
    public void AServerWhoseCertificateDoesNotLeadToTheBuiltInCaIsRefused()
    {
        using (Setup s = new Setup())
        {
            // the patch tree is laid out by the stand-in, then served over TLS by openssl
            Process layout = s.Serve();
            layout.Kill();
            layout.WaitForExit();
            string key = Path.Combine(s.Root, "key.pem"), cert = Path.Combine(s.Root, "cert.pem");
            Assert.Equal(0, s.Run("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1"
                + " -keyout \"" + key + "\" -out \"" + cert + "\"", "openssl"));
            // Mono trusts the certificate in the launcher's run only: a user store below a config folder of this test's
            string config = Path.Combine(s.Root, "config");
            Assert.Equal(0, s.Run("--user \"" + cert + "\"", "cert-sync", config));
            s.Start("openssl", "s_server -quiet -WWW -accept 127.0.0.1:" + s.Port + " -cert \"" + cert + "\" -key \"" + key + "\"", s.Out);
            Setup.Config(s.Dir, "launcher_config.txt", "https://127.0.0.1:" + s.Port);
            Assert.Equal(1, s.Run("-check " + s.DirArgs, null, config));
            Assert.False(File.Exists(s.InDir("TSZero.exe")));
            Assert.Contains("The update server cannot be reached", s.Log);
        }
    }
}
