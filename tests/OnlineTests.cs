/*
 * Runs the program's online licence, password-reset and update calls against a local Python web
 * server that the program reaches as its HTTP proxy. Site starts that server on a free port and
 * points the process-wide default proxy and certificate check at it. It restores both on Dispose,
 * so each test wraps its online calls in a using block. Site.Admin acts as the website operator by
 * calling the server's admin page directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace FenvaVo.Tests {
  // Runs against stubs/server.py, the stand-in website, used as the HTTP proxy. Its own
  // certificate for updates.example is trusted here instead of in Mono's store.
  public class OnlineTests {
    sealed class Site : IDisposable {
      public int Port;
      public bool CertChecked;
      Process proc;
      /// <summary>
      /// Captured when the object is built, before the constructor replaces them, so Dispose can
      /// put the earlier global settings back.
      /// </summary>
      IWebProxy old = WebRequest.DefaultWebProxy;
      RemoteCertificateValidationCallback oldCheck = ServicePointManager.ServerCertificateValidationCallback;

      public Site(string latest) {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port, which is then released for the
        // server to take.
        l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // Walks up from the test assembly folder to the first directory that holds a stubs folder.
        string dir = Path.GetDirectoryName(typeof(OnlineTests).Assembly.Location);
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "server.py") + "\" --port " + Port + " --latest " + latest);
        psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        proc = Process.Start(psi);
        // Polls the port every 100 ms until the server accepts; after 100 retries, or once the
        // process has exited, the connection error is rethrown.
        for (int i = 0; ; i++) {
          try { new TcpClient("127.0.0.1", Port).Close(); break; }
          catch (SocketException) { if (i == 100 || proc.HasExited) throw; Thread.Sleep(100); }
        }
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
        string mine = new X509Certificate(Path.Combine(dir, "stubs", "tls", "updates.example.pem")).GetCertHashString();
        // Accepts the server's certificate only when its sole problem is an untrusted chain and
        // its hash equals the bundled PEM file; CertChecked keeps the latest result so a test can
        // see the check ran.
        ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
          CertChecked = (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 && cert.GetCertHashString() == mine;
      }

      public string Admin(string query) {
        using (WebClient c = new WebClient()) {
          // No proxy here, so the request goes straight to the server's admin page.
          c.Proxy = null;
          return c.DownloadString("http://127.0.0.1:" + Port + "/admin/reset?" + query);
        }
      }

      public void Dispose() {
        if (!proc.HasExited) proc.Kill();
        proc.WaitForExit();
        WebRequest.DefaultWebProxy = old;
        ServicePointManager.ServerCertificateValidationCallback = oldCheck;
      }
    }

    [Fact]
    public void PasswordResetApprovedOnWebsiteLogsIn() {
      TestUtil.Fresh();
      AdminAuth.EnsureDefaultAdmin();
      using (Site site = new Site("1.1.0")) {
        OnlineResult r = LicenseOnline.ResetApply("M-1", "测试单位", "admin", "忘记了密码", "13800000000");
        Assert.True(r.Ok);
        Assert.True(r.Id > 0);
        Assert.Equal("pending", LicenseOnline.ResetStatus("M-1", r.Id).Status);

        site.Admin("id=" + r.Id + "&decision=approve");
        OnlineResult s = LicenseOnline.ResetStatus("M-1", r.Id);
        Assert.Equal("approved", s.Status);
        Assert.Equal("admin", s.AdminUser);
        Assert.Matches("^[0-9]{8}$", s.NewPassword);
        Assert.True(AdminAuth.ResetPassword(s.AdminUser, s.NewPassword));
        Assert.True(AdminAuth.Verify("admin", s.NewPassword));
        Assert.False(AdminAuth.Verify("admin", "123456"));
      }
    }

    [Fact]
    public void LicenceApplyIsRefusedAndNoServerThrows() {
      int port;
      using (Site site = new Site("1.1.0")) {
        port = site.Port;
        OnlineResult r = LicenseOnline.Apply("M-1", "测试单位", "新装电脑申请授权");
        Assert.False(r.Ok);
        Assert.NotEqual("", r.Message);
      }
      // Dispose has restored the old proxy, so it is pointed again at the now closed port to make
      // the request fail with WebException.
      IWebProxy old = WebRequest.DefaultWebProxy;
      WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
      try { Assert.Throws<WebException>(() => LicenseOnline.Apply("M-1", "测试单位", "新装电脑申请授权")); }
      finally { WebRequest.DefaultWebProxy = old; }
    }

    [Fact]
    public void UpdateCheckComparesWithLatestVersion() {
      TestUtil.Fresh();
      MethodInfo fetch = typeof(MainForm).GetMethod("FetchUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
      using (MainForm f = new MainForm("admin")) {
        using (Site site = new Site("1.2.0")) {
          Dictionary<string, object> d = (Dictionary<string, object>)fetch.Invoke(f, null);
          Assert.Equal(true, d["has_update"]);
          Assert.Equal("1.2.0", d["version"]);
          // True only if the update request passed through the certificate callback and was
          // accepted.
          Assert.True(site.CertChecked);
        }
        using (new Site("1.0.0")) {
          Dictionary<string, object> d = (Dictionary<string, object>)fetch.Invoke(f, null);
          Assert.Equal(false, d["has_update"]);
        }
      }
    }
  }
}
