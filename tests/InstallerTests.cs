using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AcceleratePremiumInstaller;
using NUnit.Framework;

[assembly: Apartment(ApartmentState.STA)]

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
