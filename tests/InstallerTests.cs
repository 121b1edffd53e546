using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using AcceleratePremiumInstaller;
using NUnit.Framework;

[assembly: Apartment(ApartmentState.STA)]

// Starts the stand-in of the vendor's server, paced so that a download can be paused, and points the
// installer at it before its type is first touched.
[SetUpFixture]
public class Server
{
    public static string Files, Api;
    static Process process;
    static readonly List<string> log = new List<string>();

    [OneTimeSetUp]
    public void Start()
    {
        Files = Path.Combine(Path.GetTempPath(), "installer-tests-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Files);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "VendorServer.exe");
        process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + Files + "\" 2000000")
            { UseShellExecute = false, RedirectStandardOutput = true });
        process.OutputDataReceived += (o, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
        process.BeginOutputReadLine();
        Api = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable("INSTALLER_API", Api);
        for (int i = 0; i < 100 && Log().Length == 0; i++) Thread.Sleep(100);
    }

    [OneTimeTearDown]
    public void Stop()
    {
        try { process.Kill(); } catch { }
        try { Directory.Delete(Files, true); } catch { }
    }

    // What the stand-in has answered so far, a line a request.
    public static string[] Log()
    {
        lock (log) return log.ToArray();
    }
}

public class InstallerTests
{
    string home;

    [SetUp]
    public void SetUp()
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME, so each test gets its own.
        home = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    [TearDown]
    public void TearDown()
    {
        try { Directory.Delete(home, true); } catch { }
    }

    [Test]
    public void StartsOnTheKeyScreenOrCarriesOn()
    {
        using (var f = Open()) StringAssert.Contains("Install Premium", Words(f));
        new Resume { Key = "KEY", Url = "http://127.0.0.1:9/download/file/x", GotAt = 1 }.Save();
        using (var f = Open()) StringAssert.Contains("Carry on installing Premium", Words(f));
    }

    [Test]
    public void KeyIsAskedForThenRefused()
    {
        using (var f = Open())
        {
            int before = Server.Log().Length;
            Click(f, "Install");
            StringAssert.Contains("Please enter your licence key.", Words(f));
            f.Controls.OfType<TextBox>().Single().Text = "ABCD-1234";
            Click(f, "Install");
            Until(f, () => Words(f).Contains("That licence key cannot install Premium"));
            StringAssert.Contains("Install Premium", Words(f));
            Assert.That(Server.Log().Skip(before), Has.Exactly(1).StartsWith("POST /download/premium"));
            Assert.IsNull(Resume.Load());
            Assert.IsFalse(File.Exists(Part()));
        }
    }

    string Part()
    {
        return Path.Combine(home, "Programs", InstallerForm.AppName, "Accelerate Notebook Premium.exe.download");
    }

    static void Click(Form f, string text)
    {
        f.Controls.OfType<HudButton>().Single(b => b.Visible && b.Text == text).PerformClick();
        Application.DoEvents();
    }

    static InstallerForm Open()
    {
        var f = new InstallerForm();
        f.Show();
        Until(f, () => f.Controls[0].Text != "");
        return f;
    }

    // What the visible labels say.
    static string Words(Form f)
    {
        return string.Join("\n", f.Controls.OfType<Label>().Where(l => l.Visible).Select(l => l.Text));
    }

    static void Until(Form f, Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out; the window says:\n" + Words(f));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
