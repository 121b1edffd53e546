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
    /// <summary>
    /// Lines arrive on the process's output-reading thread, so every access to this list goes
    /// through lock.
    /// </summary>
    static readonly List<string> log = new List<string>();

    [OneTimeSetUp]
    public void Start()
    {
        Files = Path.Combine(Path.GetTempPath(), "installer-tests-files-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Files);
        // Binding to port 0 lets the OS choose a free port; the listener is stopped again so the
        // server process can bind that port itself.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "VendorServer.exe");
        // At 2,000,000 bytes a second on a connection, the 9,000,000-byte file from Serve takes
        // about 4.5 seconds on one connection, which leaves time to close or pause in the middle.
        process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + Files + "\" 2000000")
            { UseShellExecute = false, RedirectStandardOutput = true });
        process.OutputDataReceived += (o, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
        process.BeginOutputReadLine();
        Api = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable("INSTALLER_API", Api);
        // Waits at most 100 × 100 ms = 10 s for the server's first printed line, which it prints
        // once its listener has started; after that the tests go on regardless.
        for (int i = 0; i < 100 && Log().Length == 0; i++) Thread.Sleep(100);
    }

    [OneTimeTearDown]
    public void Stop()
    {
        // Failures are swallowed so that a server that has already exited, or a folder already
        // gone, does not fail teardown.
        try { process.Kill(); } catch { }
        try { Directory.Delete(Files, true); } catch { }
    }

    // What the stand-in has answered so far, a line a request.
    public static string[] Log()
    {
        // A copy is returned so that callers can count and skip lines without holding the lock
        // while output keeps arriving.
        lock (log) return log.ToArray();
    }
}

public class InstallerTests
{
    /// <summary>
    /// The per-test data folder; Final and Part build their paths under it.
    /// </summary>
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
        // A saved descriptor alone, here with a GotAt of one second past 1970 and an address
        // nothing listens on, is expected to turn the first screen into the carry-on screen.
        new Resume { Key = "KEY", Url = "http://127.0.0.1:9/download/file/x", GotAt = 1 }.Save();
        using (var f = Open()) StringAssert.Contains("Carry on installing Premium", Words(f));
    }

    [Test]
    public void KeyIsAskedForThenRefused()
    {
        using (var f = Open())
        {
            // The count is taken before the click; an unchanged count afterwards shows that an
            // empty key never reached the server.
            int before = Server.Log().Length;
            Click(f, "Install");
            StringAssert.Contains("Please enter your licence key.", Words(f));
            Assert.AreEqual(before, Server.Log().Length);
            f.Controls.OfType<TextBox>().Single().Text = "ABCD-1234";
            Click(f, "Install");
            Until(f, () => Words(f).Contains("That licence key cannot install Premium"));
            StringAssert.Contains("Install Premium", Words(f));
            // One click with a key must make exactly one licence request, and the refusal must
            // leave neither a descriptor nor a part file behind.
            Assert.That(Server.Log().Skip(before), Has.Exactly(1).StartsWith("POST /download/premium"));
            Assert.IsNull(Resume.Load());
            Assert.IsFalse(File.Exists(Part()));
        }
    }

    [Test]
    public void DownloadsChecksAndInstalls()
    {
        Serve();
        // Total 0 and no ETag describe a link with nothing downloaded yet, which is why the window
        // is expected to say the download had not started.
        Descriptor(0, null);
        using (var f = Open())
        {
            StringAssert.Contains("The download had not started yet.", Words(f));
            Click(f, "Continue");
            Until(f, () => Words(f).Contains("Premium is installed"));
            // After success the test pumps messages for another second and checks the window is
            // still shown, so finishing must not close the form by itself.
            Pump(1000);
            Assert.IsTrue(f.Visible);
            StringAssert.Contains("Premium is installed", Words(f));
            Installed();
        }
    }

    [Test]
    public void ClosesOrPausesAndCarriesOn()
    {
        using (var f = Downloading())
        {
            // Closing mid-download is expected to keep both the part file and the descriptor for
            // the next window.
            f.Close();
        }
        Assert.IsTrue(File.Exists(Part()));
        Assert.IsNotNull(Resume.Load());
        using (var f = Open())
        {
            StringAssert.Contains("Carry on installing Premium", Words(f));
            long had = new FileInfo(Part()).Length;
            Click(f, "Continue");
            // Waits for the part file to grow past its old length, so that Pause is pressed while
            // bytes are flowing.
            Until(f, () => new FileInfo(Part()).Length > had);
            Click(f, "Pause");
            Until(f, () => Words(f).Contains("Paused") && f.Controls.OfType<HudButton>().Any(b => b.Visible && b.Text == "Resume"));
            // A paused part strictly between 0 and 9,000,000 bytes shows that the pause stopped
            // the download in the middle.
            Assert.That(new FileInfo(Part()).Length, Is.GreaterThan(0).And.LessThan(served.Length));
            Click(f, "Resume");
            Until(f, () => Words(f).Contains("Premium is installed"));
            Installed();
        }
    }

    [Test]
    public void CancelAsksThenStopsAndDeletes()
    {
        using (var f = Downloading())
        {
            Click(f, "Cancel");
            StringAssert.Contains("Stop installing?", Words(f));
            Click(f, "Keep going");
            StringAssert.Contains("Downloading Premium", Words(f));
            Click(f, "Cancel");
            Click(f, "Stop installing");
            StringAssert.Contains("Stopped.", Words(f));
            StringAssert.Contains("Install Premium", Words(f));
            Assert.IsFalse(File.Exists(Part()));
            Assert.IsNull(Resume.Load());
        }
    }

    [Test]
    public void CarriesOnAfterARestartOrStartsOver()
    {
        Serve();
        // 2 × 4 MiB = 8,388,608 bytes, and 8,388,608 / 9,000,000 ≈ 0.9321, which gives the 93.2 %
        // the window must show.
        int have = 2 * 4 * 1024 * 1024;
        foreach (string choice in new[] { "Start over", "Continue" })
        {
            // The part and descriptor are written again on each pass because the "Start over" pass
            // deletes both.
            WritePart(served.Take(have).ToArray());
            Descriptor(served.Length, ETag());
            using (var f = Open())
            {
                StringAssert.Contains("The download stopped at 93.2 %", Words(f));
                int before = Server.Log().Length;
                Click(f, choice);
                if (choice == "Continue")
                {
                    Until(f, () => Words(f).Contains("Premium is installed"));
                    // Field 2 of a log line is the Range header, e.g. "bytes=8388608-"; a GET
                    // without one leaves an empty field that fails to parse, so every GET must
                    // carry a range.
                    var ranges = Server.Log().Skip(before).Where(l => l.StartsWith("GET ")).Select(l => l.Split(' ')[2]).ToList();
                    // Every range must start at or after 8,388,608, so none of the kept bytes are
                    // fetched again.
                    Assert.That(ranges, Is.Not.Empty.And.All.Matches<string>(r => long.Parse(r.Substring(6).Split('-')[0]) >= have));
                    Installed();
                }
                else
                {
                    Until(f, () => Words(f).Contains("That licence key cannot install Premium"));
                    Assert.IsFalse(File.Exists(Part()));
                    Assert.IsNull(Resume.Load());
                }
            }
        }
    }

    [Test]
    public void DamagedDownloadIsDeletedAndFetchedAgain()
    {
        Serve();
        // Four MiB of zeros under the served file's real ETag and size look like a valid partial
        // download. The test expects the finished file to fail its check, the part to be deleted,
        // and Try again to fetch a correct copy.
        WritePart(new byte[4 * 1024 * 1024]);
        Descriptor(served.Length, ETag());
        using (var f = Open())
        {
            Click(f, "Continue");
            Until(f, () => Words(f).Contains("The download was damaged on the way"));
            StringAssert.Contains("Premium is not installed yet", Words(f));
            Assert.IsFalse(File.Exists(Part()));
            Click(f, "Try again");
            Until(f, () => Words(f).Contains("Premium is installed"));
            Installed();
        }
    }

    [Test]
    public void NewBuildStartsAgainFromTheTop()
    {
        Serve();
        WritePart(new byte[4 * 1024 * 1024]);
        Descriptor(served.Length, "\"an older build\"");
        using (var f = Open())
        {
            Click(f, "Continue");
            Until(f, () => Words(f).Contains("Premium is installed"));
            Installed();
        }
    }

    [Test]
    public void GoneLinkAsksForANewOne()
    {
        url = Server.Api + "/download/file/gone.bin";
        Descriptor(0, null);
        using (var f = Open())
        {
            Click(f, "Continue");
            Until(f, () => Words(f).Contains("That licence key cannot install Premium"));
            Assert.IsNull(Resume.Load());
        }
    }

    [Test]
    public void DescriptorComesBackWholeOrNotAtAll()
    {
        // Every field gets a non-default value, so a field that Save or Load leaves out shows up
        // as a mismatch by name.
        var saved = new Resume { Key = "KEY-1", Url = "http://127.0.0.1:9/download/file/x", ETag = "\"e\"", Sha256 = "ab",
            GotAt = 12, Total = 34, Downloaded = true };
        saved.Save();
        var loaded = Resume.Load();
        foreach (var field in typeof(Resume).GetFields())
            Assert.AreEqual(field.GetValue(saved), field.GetValue(loaded), field.Name);
        string path = Path.Combine(home, "Accelerate Notebook Premium Installer", "resume.txt");
        // Only the key line is changed; Load must then reject the whole file instead of returning
        // the altered key.
        File.WriteAllLines(path, File.ReadAllLines(path).Select(l => l.StartsWith("key=") ? "key=AAAA" : l));
        Assert.IsNull(Resume.Load());
    }

    byte[] served;
    string url;

    // A file of a few pieces on the stand-in.
    void Serve()
    {
        // The 9,000,000 random bytes make any wrong or shifted byte fail the comparison in
        // Installed. A fresh GUID name keeps each test's file apart.
        served = new byte[9000000];
        new Random().NextBytes(served);
        string name = Guid.NewGuid().ToString("N") + ".bin";
        File.WriteAllBytes(Path.Combine(Server.Files, name), served);
        url = Server.Api + "/download/file/" + name;
    }

    // What is behind the licence check: the program's own resume descriptor.
    void Descriptor(long total, string etag)
    {
        new Resume { Key = "KEY", Url = url, Total = total, ETag = etag,
            GotAt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds }.Save();
    }

    // A form from a new descriptor, once the download has put its first bytes in the part file.
    InstallerForm Downloading()
    {
        Serve();
        Descriptor(0, null);
        var f = Open();
        Click(f, "Continue");
        // Returns only once the part file exists and holds at least one byte, so callers act on a
        // download that is really under way.
        Until(f, () => File.Exists(Part()) && new FileInfo(Part()).Length > 0);
        return f;
    }

    void WritePart(byte[] bytes)
    {
        // The Programs folder under home does not exist yet when a test writes a part file before
        // any window runs.
        Directory.CreateDirectory(Path.GetDirectoryName(Part()));
        File.WriteAllBytes(Part(), bytes);
    }

    string ETag()
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        // A range of 0-0 asks for a single byte; only the ETag header of the reply is used.
        request.AddRange(0, 0);
        using (var reply = request.GetResponse()) return reply.Headers["ETag"];
    }

    void Installed()
    {
        // The whole installed file is compared byte by byte; afterwards no part file or descriptor
        // may remain.
        Assert.IsTrue(served.SequenceEqual(File.ReadAllBytes(Final())));
        Assert.IsFalse(File.Exists(Part()));
        Assert.IsNull(Resume.Load());
    }

    string Final()
    {
        // This is the executable's final path under home, inside Programs and a folder named after
        // InstallerForm.AppName; the part file is the same path with ".download" added.
        return Path.Combine(home, "Programs", InstallerForm.AppName, "Accelerate Notebook Premium.exe");
    }

    string Part()
    {
        return Final() + ".download";
    }

    static void Click(Form f, string text)
    {
        // Single throws unless exactly one visible button has this text, so a click can never land
        // on a button from a hidden screen. DoEvents then lets the click's handlers and the
        // updates they post run.
        f.Controls.OfType<HudButton>().Single(b => b.Visible && b.Text == text).PerformClick();
        Application.DoEvents();
    }

    static InstallerForm Open()
    {
        var f = new InstallerForm();
        f.Show();
        // Text in the form's first control is taken as the sign that the window has set up its
        // opening screen.
        Until(f, () => f.Controls[0].Text != "");
        return f;
    }

    // What the visible labels say.
    static string Words(Form f)
    {
        // Hidden labels are left out so that text from other screens cannot satisfy a check.
        return string.Join("\n", f.Controls.OfType<Label>().Where(l => l.Visible).Select(l => l.Text));
    }

    static void Pump(int ms)
    {
        // Keeps the message loop running for a fixed time with no condition, so that late events
        // can still happen before the next check.
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(10)) Application.DoEvents();
    }

    static void Until(Form f, Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 10 ms, pumping messages so that work posted back to the form can run. After
        // 30 seconds by default it fails and reports what the labels say.
        while (!done())
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out; the window says:\n" + Words(f));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
