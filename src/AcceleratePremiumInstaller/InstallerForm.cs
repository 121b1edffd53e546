/*
 * Runs a Windows Forms installer that trades a licence key for a download link, fetches a large
 * executable into a ".download" file over several parallel ranged HTTP connections, checks it
 * against a SHA-256 the server sends, then moves it into place and makes shortcuts. The UI thread
 * switches between screens and reads progress counters (done, total, moved) that one background
 * worker thread, and the connection threads it starts, keep updating. Changes to controls from
 * those threads are posted through Ui. Pause, cancel and closing the window set volatile flags and
 * abort live requests, and every waiting loop polls those flags. Progress is saved in a Resume
 * object after each milestone, so a later launch can offer to carry on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AcceleratePremiumInstaller
{
    /// <summary>
    /// Holds both the screens and the download engine; the worker thread writes step, note and the
    /// counters, and Animate reads them on every timer tick.
    /// </summary>
    class InstallerForm : Form
    {
        public const string AppName  = "Accelerate Notebook Premium";
        /// <summary>
        /// The INSTALLER_API environment variable, when set, replaces the default server base
        /// address.
        /// </summary>
        private static readonly string Api = Environment.GetEnvironmentVariable("INSTALLER_API") ?? "https://api.vendor.example";
        public  const string MutexName = @"Local\AccelerateNotebookPremiumInstaller";
        private const string BuyUrl  = "https://www.vendor.example/notebook#pricing";
        private const string Agent   = "AccelerateNotebookPremiumInstaller/2.1";
        /// <summary>
        /// 330 * 60 = 19800 seconds; a saved link older than this is replaced by a fresh one before
        /// downloading again.
        /// </summary>
        private const int LinkSeconds = 330 * 60;
        /// <summary>
        /// Most connection threads one Round starts; DefaultConnectionLimit is set two higher in
        /// Work.
        /// </summary>
        private const int Connections = 8;
        /// <summary>
        /// Most pieces held in Round.Open at once; with 4 MiB pieces that is at most 64 MiB of
        /// buffers waiting to be written.
        /// </summary>
        private const int Ahead       = 16;
        private const int PieceBytes  = 4 * 1024 * 1024;

        // What we're showing.
        enum Screen { Key, Welcome, Working, Confirm, Done, Problem }

        /// <summary>
        /// The order matters: Animate casts step to int for bar.Tone and steps.Current.
        /// </summary>
        enum Step { Download, Check, Install }

        /// <summary>
        /// The message is meant for the user as it stands; BadKey makes Work delete the download
        /// and saved state and go back to the key screen.
        /// </summary>
        sealed class Problem : Exception
        {
            public readonly bool BadKey;
            public Problem(string message) : base(message) { }
            public Problem(string message, bool badKey) : base(message) { BadKey = badKey; }
        }

        /// <summary>
        /// One stretch of the file from From to From + Length - 1; Got bytes have arrived in Bytes
        /// and Written of them are in the file, so Written &lt;= Got &lt;= Length.
        /// </summary>
        sealed class Piece
        {
            public long From;
            public int  Length;
            /// <summary>
            /// Changed only under Round.Gate, because Flush reads it from another thread.
            /// </summary>
            public int  Got;
            public int  Written;       // first byte not yet put in the file
            public byte[] Bytes;
        }

        /// <summary>
        /// Shared state of one Fetch call, used by all its connection threads.
        /// </summary>
        sealed class Round
        {
            public string Url, ETag;
            /// <summary>
            /// Next is where the next new piece starts; once Next reaches Total, only dropped
            /// pieces are left to hand out.
            /// </summary>
            public long   Next, Total;
            /// <summary>
            /// Running counts connection threads not yet finished; Fetching counts pieces handed
            /// out and neither completed nor dropped.
            /// </summary>
            public int    Running, Fetching;
            public readonly object Gate      = new object();  // what every shared bit is for
            public readonly object WriteGate = new object();  // only one thing puts bytes in the file at a time
            /// <summary>
            /// Pieces in file order, waiting to be written; the first one is always the next to go
            /// into the file, and a piece stays here until fully written.
            /// </summary>
            public readonly List<Piece> Open    = new List<Piece>();
            /// <summary>
            /// Pieces a connection gave up on; they are still in Open, and Take hands them out
            /// again before any new piece.
            /// </summary>
            public readonly List<Piece> Dropped = new List<Piece>();
            public long[] Until;       // end of a silent spell
            /// <summary>
            /// Until and Seconds are indexed by connection number; Until holds a Stopwatch
            /// timestamp, and 0 means not waiting.
            /// </summary>
            public int[] Seconds;
            public FileStream Output;
            /// <summary>
            /// The first error that ends the round; set under Gate, but Over reads it without the
            /// lock, hence volatile.
            /// </summary>
            public volatile Exception Failed;
        }

        // The file on the server is not the one we started on, so the download starts over.
        sealed class NewBuild : Exception { }

        readonly Label title = new Label();
        readonly Label hint = new Label();
        readonly TextBox keyBox = new TextBox();
        /// <summary>
        /// Primary is laid out on the right; Buttons places whichever are visible from right to
        /// left.
        /// </summary>
        readonly HudButton primary = new HudButton(true), secondary = new HudButton(false), third = new HudButton(false);
        readonly LinkLabel buy = new LinkLabel();
        readonly StepsView steps = new StepsView();
        readonly HudBar bar = new HudBar();
        readonly Label percent = new Label(), detail = new Label(), status = new Label();
        readonly ToolTip tips = new ToolTip();
        readonly System.Windows.Forms.Timer frame = new System.Windows.Forms.Timer();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly List<float[]> particles = new List<float[]>();   // x, y(0..1), speed, size, phase
        /// <summary>
        /// Pairs of (seconds since start, bytes) for working out the speed over roughly the last
        /// six seconds.
        /// </summary>
        readonly Queue<KeyValuePair<double, long>> speedSamples = new Queue<KeyValuePair<double, long>>();

        Screen screen;
        /// <summary>
        /// The screen Keep going returns to: Welcome or Working.
        /// </summary>
        Screen beforeConfirm;
        Step step;

        /// <summary>
        /// Set on the UI thread and polled by the worker and every connection thread.
        /// </summary>
        volatile bool pauseAsked, cancelAsked;
        /// <summary>
        /// The single request the worker is waiting on (link or probe), kept so Abort can cancel
        /// it.
        /// </summary>
        volatile HttpWebRequest current;
        /// <summary>
        /// Requests of the connection threads; the list is locked because threads add and remove
        /// them while Abort reads it.
        /// </summary>
        readonly List<HttpWebRequest> live = new List<HttpWebRequest>();
        /// <summary>
        /// 4 MiB buffers handed back by Flush and reused by Take, across pieces and rounds.
        /// </summary>
        readonly Stack<byte[]> spare = new Stack<byte[]>();
        /// <summary>
        /// done and total are the progress of the current step; moved is every byte received this
        /// session and only grows, which is what download speed is measured from.
        /// </summary>
        long done, total, moved;
        /// <summary>
        /// True while nothing is running on Working or Welcome: the bar is shown paused and
        /// Continue or Resume starts the worker again.
        /// </summary>
        volatile bool paused;
        Resume state;
        double lastTick;
        int ticks;
        string note = "";
        Thread worker;
        /// <summary>
        /// Stays -1 until ShowDone sets it; DrawDone times its animation from it.
        /// </summary>
        double doneAt = -1;

        public InstallerForm()
        {
            Text = AppName;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // Layout is written in 96-DPI units and scaled; Buttons and OnPaint scale their own
            // numbers the same way.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(600, 440);
            BackColor = Hud.Bg1;
            ForeColor = Hud.Text;
            Font = new Font("Segoe UI", 10F);
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // If the icon cannot be read from the executable, the default one stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Clear(title, new Rectangle(30, 50, 540, 42), new Font("Segoe UI Semibold", 18F), Hud.Text);
            Clear(hint, new Rectangle(32, 96, 536, 48), new Font("Segoe UI", 10F), Hud.Muted);
            Clear(percent, new Rectangle(380, 192, 188, 26), new Font("Consolas", 12.5F, FontStyle.Bold), Hud.Text);
            percent.TextAlign = ContentAlignment.MiddleRight;
            Clear(detail, new Rectangle(32, 250, 536, 26), new Font("Segoe UI", 9.5F), Hud.Muted);
            Clear(status, new Rectangle(32, 280, 536, 64), new Font("Segoe UI", 10F), Hud.Text);

            keyBox.Bounds = new Rectangle(50, 170, 500, 28);
            keyBox.BorderStyle = BorderStyle.None;
            keyBox.BackColor = Hud.Panel;
            keyBox.ForeColor = Hud.Text;
            keyBox.Font = new Font("Consolas", 14F);
            // The box upper-cases what is typed; StartWithKey upper-cases again, which covers
            // pasted text.
            keyBox.MaxLength = 64;
            keyBox.CharacterCasing = CharacterCasing.Upper;
            tips.SetToolTip(keyBox, "Your licence key, from your purchase email");
            steps.Bounds = new Rectangle(32, 150, 536, 30);
            bar.Bounds = new Rectangle(32, 222, 536, 18);

            primary.Bounds = new Rectangle(424, 368, 144, 42);
            secondary.Bounds = new Rectangle(270, 368, 144, 42);
            third.Bounds = new Rectangle(116, 368, 144, 42);
            primary.Click += delegate { OnPrimary(); };
            secondary.Click += delegate { OnSecondary(); };
            third.Click += delegate { OnThird(); };
            // Enter presses primary, whatever it means on the current screen.
            AcceptButton = primary;

            buy.Text = "No licence key yet? Buy Premium on our website.";
            buy.AutoSize = true;
            buy.Location = new Point(32, 384);
            buy.BackColor = Color.Transparent;
            buy.LinkColor = Hud.Cyan;
            buy.ActiveLinkColor = Hud.Text;
            buy.VisitedLinkColor = Hud.Cyan;
            buy.LinkBehavior = LinkBehavior.HoverUnderline;
            buy.LinkClicked += delegate { Open(BuyUrl); };
            tips.SetToolTip(buy, "Open the Premium page on our website");

            Controls.AddRange(new Control[] { title, hint, keyBox, steps, bar, percent, detail, status, third, secondary, primary, buy });

            // A fixed seed gives the same particles on every launch.
            var random = new Random(7);
            // Each particle holds x and y as fractions of the window, speed in window heights per
            // second, size in pixels at 96 DPI, and a phase in radians.
            for (int i = 0; i < 26; i++)
                particles.Add(new[] { (float)random.NextDouble(), (float)random.NextDouble(),
                    0.01f + (float)random.NextDouble() * 0.03f, 1f + (float)random.NextDouble() * 1.8f,
                    (float)(random.NextDouble() * Math.PI * 2) });

            // About 30 ticks a second.
            frame.Interval = 33;
            frame.Tick += delegate { Animate(); };
        }

        /// <summary>
        /// Readies a label to sit over the painted backdrop; UseMnemonic off makes an ampersand,
        /// for instance in an exception message, show as typed.
        /// </summary>
        static void Clear(Label l, Rectangle bounds, Font font, Color color)
        {
            l.Bounds = bounds;
            l.Font = font;
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            l.UseMnemonic = false;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Saved state from an earlier run decides between offering to carry on and asking for
            // a key.
            state = Resume.Load();
            if (state != null)
                ShowWelcome();
            else
                ShowKey("");
            // The timer starts only after the first screen is set up, so Animate never runs before
            // state is known.
            frame.Start();
        }

        // ---------- screens ----------

        void Show(Screen s, string heading, string text)
        {
            screen = s;
            title.Text = heading;
            hint.Text = text;
            // Working and Confirm show the step indicator, bar and numbers; Welcome shows just the
            // bar and percentage.
            bool busy = s == Screen.Working || s == Screen.Confirm;
            keyBox.Visible = s == Screen.Key;
            buy.Visible = s == Screen.Key;
            steps.Visible = busy;
            bar.Visible = busy || s == Screen.Welcome;
            percent.Visible = busy || s == Screen.Welcome;
            detail.Visible = busy;
            // Clears leftovers so a later screen does not show stale numbers.
            if (!busy) { percent.Text = ""; detail.Text = ""; }
            Invalidate(true);
        }

        /// <summary>
        /// A null text hides that button; visible buttons are packed against the right edge with a
        /// 32-pixel margin and 10-pixel gaps. At 96 DPI with all three 144 wide: primary at 600 -
        /// 32 - 144 = 424, secondary at 424 - 10 - 144 = 270, third at 116, matching the
        /// constructor.
        /// </summary>
        void Buttons(string a, string aTip, string b, string bTip, string c, string cTip)
        {
            Set(primary, a, aTip);
            Set(secondary, b, bTip);
            Set(third, c, cTip);

            // Scale factor of the form, 1.0 at 96 DPI.
            float s = CurrentAutoScaleDimensions.Width / 96f;
            int right = ClientSize.Width - (int)(32 * s);
            foreach (var button in new[] { primary, secondary, third })
            {
                if (!button.Visible) continue;
                right -= button.Width;
                button.Left = right;
                right -= (int)(10 * s);
            }
        }

        void Set(HudButton button, string text, string tip)
        {
            button.Visible = text != null;
            // Resets Enabled every time, so a button disabled by Pause or by the install step is
            // usable again on the next screen.
            button.Enabled = true;
            if (text == null) return;
            button.Text = text;
            tips.SetToolTip(button, tip);
        }

        void ShowKey(string message)
        {
            Show(Screen.Key, "Install Premium",
                "Enter the licence key from your purchase email. Premium is downloaded from our server and installed on this PC.");
            status.Text = message;
            Buttons("Install", "Check the key, then download and install Premium", null, null, null, null);
            // Focus goes to the box so the key can be typed or pasted at once.
            keyBox.Focus();
        }

        // An earlier install did not finish: the window was closed or the PC switched off.
        // Offer to finish that, or to throw it away and start again.
        void ShowWelcome()
        {
            // Length of the partial file actually on disk, not a saved number, so it matches what
            // will be appended to.
            long have = PartLength();
            string how;
            if (state.Downloaded) how = "Premium was downloaded; it still has to be checked and put in place.";
            else if (have > 0 && state.Total > 0) how = "The download stopped at " + Percent(have, state.Total) + ": " + Bytes(have) + " of " + Bytes(state.Total) + ".";
            else how = "The download had not started yet.";

            Show(Screen.Welcome, "Carry on installing Premium", how + " It carries on from there.");
            status.Text = "";
            // Marks the bar as paused; Continue then calls Begin, which clears it.
            paused = true;
            step = state.Downloaded ? Step.Check : Step.Download;
            // Seeds the counters from saved state so the bar shows the partial progress: 300 MB of
            // 1200 MB shows 25.0 %.
            total = state.Downloaded ? 0 : state.Total;
            done = state.Downloaded ? 0 : have;
            // Nothing to show when the download is finished or the size was never learnt.
            percent.Text = state.Downloaded || state.Total <= 0 ? "" : Percent(have, state.Total);
            bar.Value = state.Downloaded || state.Total <= 0 ? 0 : (double)have / state.Total;
            bar.Paused = true;
            Buttons("Continue", "Carry on where it stopped", "Start over", "Delete what was downloaded and start again",
                "Cancel", "Stop installing and delete what was downloaded");
        }

        void ShowWorking()
        {
            Show(Screen.Working, Heading(), "Premium is downloaded from our server, checked, and installed on this PC.");
            status.Text = note;
            // Paused offers Resume; running offers Pause, and Cancel is always there.
            if (paused)
                Buttons("Resume", "Carry on where it stopped", null, null, "Cancel", "Stop installing and delete what was downloaded");
            else
            {
                Buttons(null, null, "Pause", "Stop for now: Resume carries on where it stopped", "Cancel", "Stop installing and delete what was downloaded");
                secondary.Enabled = step != Step.Install;   // the last part cannot be stopped
            }
        }

        void ShowConfirm()
        {
            // Remembered before Show changes screen, so Keep going can return to it.
            beforeConfirm = screen;
            Show(Screen.Confirm, "Stop installing?",
                "What was downloaded so far is deleted, and Premium is not installed.");
            status.Text = "";
            Buttons("Keep going", "Carry on installing", "Stop installing", "Stop and delete what was downloaded", null, null);
        }

        void ShowDone()
        {
            // Start time of the tick animation drawn by DrawDone.
            doneAt = clock.Elapsed.TotalSeconds;
            Show(Screen.Done, "Premium is installed", "It is on your Desktop and in the Start menu. The first start takes a minute or two while it sets up its smart tools.");
            status.Text = "";
            Buttons("Open Premium", "Open Accelerate Notebook Premium now", "Close", "Close the installer", null, null);
        }

        void ShowProblem(string message)
        {
            Show(Screen.Problem, "Premium is not installed yet", message);
            status.Text = "";
            Buttons("Try again", "Try again from where it stopped", "Close", "Close the installer: it carries on from here next time", null, null);
        }

        /// <summary>
        /// Paused wins over the step, so the title reads Paused at any step.
        /// </summary>
        string Heading()
        {
            if (paused) return "Paused";
            switch (step)
            {
                case Step.Download: return "Downloading Premium";
                case Step.Check: return "Checking the download";
                default: return "Installing Premium";
            }
        }

        // ---------- buttons ----------

        void OnPrimary()
        {
            // Each screen gives primary its own meaning; on Working it is visible only while
            // paused.
            switch (screen)
            {
                case Screen.Key: StartWithKey(); break;
                case Screen.Welcome: Begin(); break;
                case Screen.Working: if (paused) Begin(); break;
                // Returning to Welcome redraws it from saved state; otherwise the working screen
                // comes back as it was.
                case Screen.Confirm: if (beforeConfirm == Screen.Welcome) ShowWelcome(); else ShowWorking(); break;
                case Screen.Done: OpenPremium(); break;
                case Screen.Problem: Begin(); break;
            }
        }

        void OnSecondary()
        {
            switch (screen)
            {
                // Start over: deletes the part file and clears the saved link and Downloaded,
                // keeping the key, so Begin asks the server for a fresh link.
                case Screen.Welcome:
                    DeleteDownload();
                    state.Url = null; state.Downloaded = false; state.Save();
                    Begin();
                    break;
                case Screen.Working:
                    // Pause does nothing while already paused; the Resume button is primary then.
                    if (!paused) Pause();
                    break;
                case Screen.Confirm:
                    StopAndDelete();
                    break;
                case Screen.Done:
                case Screen.Problem:
                    Close();
                    break;
            }
        }

        void OnThird()
        {
            switch (screen)
            {
                // Cancel asks first; the deleting happens in StopAndDelete.
                case Screen.Welcome: case Screen.Working: ShowConfirm(); break;
            }
        }

        /// <summary>
        /// Trims and upper-cases the key; an empty key only shows a message. Any earlier partial
        /// download is deleted and fresh state replaces what was saved.
        /// </summary>
        void StartWithKey()
        {
            string key = keyBox.Text.Trim().ToUpperInvariant();
            if (key.Length == 0) { status.Text = "Please enter your licence key."; return; }
            DeleteDownload();
            state = new Resume { Key = key };
            Begin();
        }

        void Begin()
        {
            // Only one worker runs at a time; a second press while it winds down does nothing.
            if (worker != null && worker.IsAlive) return;
            pauseAsked = false; cancelAsked = false; paused = false;
            note = "";
            // A finished download goes straight to the check.
            step = state.Downloaded ? Step.Check : Step.Download;
            // The worker sets these again once it knows the size; clearing them stops the bar
            // showing the last run.
            done = 0; total = 0;
            speedSamples.Clear();
            ShowWorking();
            // A saved link skips the key check, so there is nothing to say yet.
            status.Text = state.Url == null ? "Checking your licence key…" : "";
            worker = new Thread(Work);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Only asks: the worker's loops see pauseAsked, return false, and Stopped shows the paused
        /// screen. Aborting requests wakes threads blocked in network calls. Secondary is disabled
        /// so Pause cannot be pressed again while it winds down.
        /// </summary>
        void Pause()
        {
            pauseAsked = true;
            Abort();
            secondary.Enabled = false;
            status.Text = "Pausing…";
        }

        /// <summary>
        /// Waits up to five seconds for the worker, so it has usually let go of the part file
        /// before that file is deleted.
        /// </summary>
        void StopAndDelete()
        {
            cancelAsked = true;
            Abort();
            if (worker != null && worker.IsAlive) worker.Join(5000);
            DeleteDownload();
            Resume.Delete();
            // With state gone, only the key screen can start again.
            state = null;
            paused = false;
            ShowKey("Stopped. Nothing was installed, and what was downloaded is deleted.");
        }

        /// <summary>
        /// Aborting makes a blocked GetResponse or Read throw; with the flags set, the loops take
        /// that as a stop, not a failure. The live list is copied under its lock so the abort calls
        /// run outside it.
        /// </summary>
        void Abort()
        {
            var r = current;
            if (r != null) { try { r.Abort(); } catch { } }
            HttpWebRequest[] rs;
            lock (live) rs = live.ToArray();
            foreach (var x in rs) { try { x.Abort(); } catch { } }
        }

        /// <summary>
        /// Starts the installed executable through the shell; the window closes whether or not that
        /// worked.
        /// </summary>
        void OpenPremium()
        {
            try
            {
                var info = new ProcessStartInfo(FinalPath());
                info.WorkingDirectory = InstallFolder();
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch { }
            Close();
        }

        static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Closing is treated as a pause, so the saved state stays and the next launch offers to
        /// carry on; it waits up to eight seconds for the worker.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (worker != null && worker.IsAlive)
            {
                pauseAsked = true;
                Abort();
                worker.Join(8000);
            }
            frame.Stop();
            base.OnFormClosing(e);
        }

        // ---------- working ----------

        void Ui(Action a)
        {
            // Posts the action to the UI thread; nothing happens once the form is going away, and
            // BeginInvoke failing then is ignored.
            if (IsDisposed || Disposing) return;
            try { BeginInvoke(a); } catch { }
        }

        /// <summary>
        /// Runs on the worker thread: download unless already done, check, install, setting the
        /// step before each. A false from Download or Check means pause or cancel. A Problem shows
        /// its own message, other exceptions a general one; after a cancel nothing is shown, since
        /// StopAndDelete already changed screen.
        /// </summary>
        void Work()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Room for every download connection plus the worker's own requests to the same
                // host.
                ServicePointManager.DefaultConnectionLimit = Connections + 2;

                if (!state.Downloaded)
                {
                    SetStep(Step.Download);
                    if (!Download()) { Stopped(); return; }
                    // Saved at once, so a later launch skips straight to the check.
                    state.Downloaded = true;
                    state.Save();
                }
                SetStep(Step.Check);
                if (!Check()) { Stopped(); return; }
                SetStep(Step.Install);
                Install();
                Ui(ShowDone);
            }
            catch (Problem p)
            {
                if (cancelAsked) return;
                if (p.BadKey)
                {
                    // A key the server refuses makes the partial file and saved state useless;
                    // both go, and the key screen shows why.
                    DeleteDownload();
                    Resume.Delete();
                    Ui(delegate { state = null; ShowKey(p.Message); });
                    return;
                }
                Ui(delegate { ShowProblem(p.Message); });
            }
            catch (Exception ex)
            {
                if (cancelAsked) return;
                Ui(delegate { ShowProblem("Something went wrong: " + ex.Message); });
            }
        }

        /// <summary>
        /// Called when a step returned false; on pause the working screen is redrawn as paused, on
        /// cancel StopAndDelete has already taken over.
        /// </summary>
        void Stopped()
        {
            if (cancelAsked) return;
            paused = true;
            Ui(delegate { status.Text = ""; ShowWorking(); });
        }

        /// <summary>
        /// Counters restart at zero for each step, so the bar fills from empty for the download,
        /// the check and the install.
        /// </summary>
        void SetStep(Step s)
        {
            step = s;
            done = 0; total = 0;
            Ui(delegate { if (screen == Screen.Working) ShowWorking(); });
        }

        /// <summary>
        /// Only changes the status line on Working, so text from the worker does not overwrite the
        /// confirm screen.
        /// </summary>
        void Say(string text)
        {
            Ui(delegate { if (screen == Screen.Working) status.Text = text; });
        }

        // Where Premium can be downloaded from right now. The server hands back a fresh link each time,
        // so the download can be started again from where it got to once the link has expired.
        string AskForLink()
        {
            Say("Checking your licence key…");
            // The key is posted to the server, which answers with a redirect; its Location header
            // is either the file link or an error.
            var request = (HttpWebRequest)WebRequest.Create(Api + "/download/premium");
            request.Method = "POST";
            // The redirect is read, not followed: only its Location header is wanted.
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            request.UserAgent = Agent;
            request.Timeout = 30000;
            // The key is URL-escaped; the platform is always windows.
            byte[] form = Encoding.UTF8.GetBytes("license_key=" + Uri.EscapeDataString(state.Key) + "&platform=windows");
            request.ContentLength = form.Length;
            // Kept in current so Pause or Cancel can abort it while it waits.
            current = request;
            using (var body = request.GetRequestStream()) body.Write(form, 0, form.Length);
            string place;
            using (var reply = (HttpWebResponse)request.GetResponse())
                place = reply.Headers["Location"] ?? "";
            current = null;

            // A Location with "/download/file/" is the link. "e=2" and "e=3" map to their own
            // messages, and anything else is treated as a refused key.
            if (place.Contains("/download/file/"))
            {
                // Puts back any standing note in place of the key-check message.
                Say(note);
                return place;
            }
            if (place.Contains("e=2")) throw new Problem("Too many tries. Please wait a few minutes, then click Try again.");
            if (place.Contains("e=3")) throw new Problem("Premium cannot be downloaded right now. Please try again later.");
            throw new Problem("That licence key cannot install Premium. Check it against your purchase email and try again.", true);
        }

        // ---------- the download ----------
        //
        // Several connections, each taking part of the file. A lost connection only loses its own part.

        // Keeps asking for the file until it has it all, or stops, or gives up.
        bool Download()
        {
            // Each lap fetches a link if needed, probes the server, then downloads the rest;
            // errors are sorted out in the catch blocks and the loop goes round again.
            string part = PartPath();
            Directory.CreateDirectory(Path.GetDirectoryName(part));
            // broken counts failures for Retry, ended counts 404 answers, stuck counts file
            // changes; the download growing during a lap resets the relevant counters.
            int broken = 0, ended = 0, stuck = 0;
            for (;;)
            {
                if (pauseAsked || cancelAsked) return false;
                long have = PartLength();
                try
                {
                    // GotAt is in seconds since 1970 (Now), so a link is refreshed once it is more
                    // than 19800 seconds old.
                    if (state.Url == null || Now() - state.GotAt > LinkSeconds)
                    {
                        state.Url = AskForLink();
                        state.GotAt = Now();
                        state.Save();
                    }
                    if (pauseAsked || cancelAsked) return false;
                    // A part file longer than the known size cannot belong to that file, so it is
                    // discarded.
                    if (state.Total > 0 && have > state.Total) { DeleteDownload(); have = 0; }
                    // Already complete, for example after a crash right before Downloaded was
                    // saved.
                    if (state.Total > 0 && have == state.Total) return true;

                    // Probe can send the start back to 0 when the file on the server changed.
                    have = Probe(have);
                    if (pauseAsked || cancelAsked) return false;

                    // Needs room for the rest of the download plus the installed copy and
                    // headroom.
                    EnoughSpace(state.Total - have);
                    total = state.Total;
                    done = have;
                    Say(note);
                    // True when the file is complete, false on pause or cancel; anything else is
                    // thrown and lands in the catch blocks below.
                    return Fetch(have);
                }
                catch (NewBuild)
                {
                    current = null;
                    if (pauseAsked || cancelAsked) return false;
                    // A changed file with no progress in the lap counts towards giving up: the
                    // third such lap in a row ends in a Problem.
                    if (PartLength() > have) stuck = 0;
                    if (++stuck > 2) throw new Problem("Premium cannot be downloaded right now. Please try again later.");
                    DeleteDownload();
                    // Forgetting the ETag and size makes the next Probe ask for the file from
                    // scratch.
                    state.ETag = null;
                    state.Total = 0;
                    state.Save();
                    note = "A newer version of Premium came out, so the download started again.";
                    continue;
                }
                catch (WebException ex)
                {
                    current = null;
                    if (pauseAsked || cancelAsked) return false;
                    if (PartLength() > have) { broken = 0; ended = 0; }
                    var response = ex.Response as HttpWebResponse;
                    int code = response != null ? (int)response.StatusCode : 0;
                    if (response != null) response.Close();
                    // A 404 means the link is gone: up to twice a new link is asked for at once;
                    // after that, 404s go through Retry like other failures.
                    if (code == 404) { if (++ended <= 2) { state.Url = null; continue; } }
                    // 416 means the resume point lies beyond the file the server now has, so the
                    // part file is dropped and the next lap starts from zero.
                    if (code == 416 && have > 0) { DeleteDownload(); continue; }
                    // Waits with growing pauses; after the sixth failure in a row it throws a
                    // Problem that ends the download.
                    Retry(ref broken);
                }
                catch (IOException)
                {
                    current = null;
                    if (pauseAsked || cancelAsked) return false;
                    if (PartLength() > have) broken = 0;
                    Retry(ref broken);
                }
            }
        }

        // Asks once whether the server still has this link and how big Premium is. Returns the new start.
        long Probe(long have)
        {
            // Asks for the single byte at the resume point; with nothing downloaded yet no
            // If-Range is sent, so the server just sends byte 0 and the size.
            var request = Request(state.Url, have, have, have > 0 ? state.ETag : null);
            current = request;
            if (pauseAsked || cancelAsked) return have;
            using (var reply = (HttpWebResponse)request.GetResponse())
            {
                long from, size;
                // 206 means the range was honoured and the ETag still matches. Content-Range must
                // start at have; the number after the slash is the size, so "bytes
                // 1048576-1048576/734003200" gives from 1048576 and size 734003200.
                if (reply.StatusCode == HttpStatusCode.PartialContent)
                {
                    if (!ContentRange(reply.Headers["Content-Range"], out from, out size) || from != have)
                        throw new IOException("the server sent another part");
                }
                else
                {
                    // A full 200 reply means the server ignored the range or the file changed; the
                    // request is aborted so the body is not downloaded here, and the download
                    // starts from zero.
                    request.Abort();
                    if (have > 0) note = "A newer version of Premium came out, so the download started again.";
                    DeleteDownload();
                    have = 0;
                    size = reply.ContentLength;
                }
                // An unknown or zero size cannot be downloaded in pieces.
                if (size <= 0) throw new Problem("Premium cannot be downloaded right now. Please try again later.");
                state.ETag = reply.Headers["ETag"];
                // Kept lower-case to match how Check formats its hash; when the header is missing
                // it is empty and Check skips the comparison.
                state.Sha256 = (reply.Headers["X-Content-SHA256"] ?? "").Trim().ToLowerInvariant();
                state.Total = size;
                state.Save();
            }
            current = null;
            return have;
        }

        /// <summary>
        /// AddRange takes inclusive ends. If-Range makes the server send the whole file with 200
        /// instead of the range once the ETag no longer matches, which Probe and Fill read as a
        /// changed file.
        /// </summary>
        static HttpWebRequest Request(string url, long from, long to, string etag)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = Agent;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.AddRange(from, to);
            if (!string.IsNullOrEmpty(etag)) request.Headers.Add("If-Range", etag);
            return request;
        }

        // Several connections at once. The pieces go into the file in order, whatever order they came in.
        bool Fetch(long have)
        {
            // A new Round per lap, starting where the part file ends.
            var r = new Round
            {
                Url = state.Url, ETag = state.ETag,
                Next = have, Total = state.Total,
            };
            // Pieces left, rounded up: 10 MiB left gives (10 + 4 - 1) / 4 = 3, so three
            // connections; more than 8 pieces still gives 8, and at least one always starts.
            long whole = (r.Total - have + PieceBytes - 1) / PieceBytes;
            r.Running = (int)Math.Max(1, Math.Min(Connections, whole));
            r.Until = new long[r.Running];
            r.Seconds = new int[r.Running];
            string said = null;

            // Append when resuming so bytes follow what is on disk; Create when starting from zero
            // empties any old file. FileShare.Read lets PartLength read the length meanwhile.
            using (r.Output = new FileStream(PartPath(), have == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read, 64 * 1024))
            {
                var all = new List<Thread>();
                for (int i = 0; i < r.Running; i++)
                {
                    int me = i;
                    var thread = new Thread(delegate() { Connection(r, me); });
                    thread.IsBackground = true;
                    thread.Name = "download " + (i + 1);
                    all.Add(thread);
                }
                foreach (var thread in all) thread.Start();
                // Joins in steps of 250 ms so the wait message can be kept current meanwhile.
                foreach (var thread in all)
                    while (!thread.Join(250)) said = Said(r, said);

                // What arrived in order is kept, even if a later stretch could not be finished.
                if (!(r.Failed is NewBuild)) { try { Flush(r); } catch (Problem p) { if (r.Failed == null) r.Failed = p; } }
            }
            // A wait message may still be showing; the standing note replaces it.
            if (said != null) Say(note);
            if (r.Failed != null) throw r.Failed;
            if (pauseAsked || cancelAsked) return false;
            // Success means the file on disk is exactly the expected size; anything short is an
            // IOException, which sends Download round again through Retry.
            if (PartLength() == r.Total) return true;
            throw new IOException("the download stopped early");
        }

        // One connection. It takes stretches of the file one after another until there are none left,
        // and keeps its place if one of them is interrupted.
        void Connection(Round r, int me)
        {
            // Consecutive failures of this connection; Fill resets it each time bytes arrive.
            int failures = 0;
            Piece mine = null;
            try
            {
                while (!Over(r))
                {
                    // A piece interrupted by an error is kept and retried; Take returning null
                    // means nothing is left or the round is over.
                    if (mine == null && (mine = Take(r)) == null) return;
                    try
                    {
                        // A completed piece is let go and written out if it is now at the head.
                        if (Fill(r, mine, ref failures)) { mine = null; Flush(r); }
                    }
                    catch (WebException ex)
                    {
                        if (Over(r)) return;
                        var response = ex.Response as HttpWebResponse;
                        int code = response != null ? (int)response.StatusCode : 0;
                        if (response != null) response.Close();
                        // the link has expired or the range no longer fits; the whole download starts again
                        if (code == 404 || code == 416) { Fail(r, ex); return; }
                        // After six failures in a row the piece is handed back for another
                        // connection and this thread ends.
                        if (!Wait(r, me, ref failures)) { Drop(r, mine); mine = null; return; }
                    }
                    catch (IOException)
                    {
                        if (Over(r)) return;
                        if (!Wait(r, me, ref failures)) { Drop(r, mine); mine = null; return; }
                    }
                }
            }
            catch (Exception e) { Fail(r, e); }
            finally
            {
                lock (r.Gate)
                {
                    // The last thread out checks for work left undone; if nothing else ended the
                    // round, that becomes the error, for instance when every connection gave up
                    // with pieces still dropped.
                    r.Running--;
                    if (r.Running == 0 && r.Failed == null && !pauseAsked && !cancelAsked)
                        if (r.Dropped.Count > 0 || r.Next < r.Total)
                            r.Failed = new Problem("The connection keeps dropping. Check your internet connection, then click Try again.");
                    // Wakes threads waiting in Take so they notice one fewer connection.
                    Monitor.PulseAll(r.Gate);
                }
            }
        }

        // Waits for the next stretch. Taking the one left lowest in the file keeps what is written
        // as near the top of the list as possible.
        Piece Take(Round r)
        {
            // All handing out happens under Gate, so each piece goes to one connection at a time.
            lock (r.Gate)
            {
                for (;;)
                {
                    if (Over(r)) return null;
                    // Dropped pieces come first, lowest in the file first, because nothing after
                    // them can be written until they are done.
                    if (r.Dropped.Count > 0)
                    {
                        int low = 0;
                        for (int i = 1; i < r.Dropped.Count; i++) if (r.Dropped[i].From < r.Dropped[low].From) low = i;
                        var p = r.Dropped[low];
                        r.Dropped.RemoveAt(low);
                        r.Fetching++;
                        return p;
                    }
                    // A new piece only while fewer than Ahead are waiting to be written, which
                    // caps memory and keeps connections near the write point. Its length is short
                    // only at the end: 2 MiB left gives a 2 MiB piece.
                    if (r.Next < r.Total && r.Open.Count < Ahead)
                    {
                        var p = new Piece { From = r.Next, Length = (int)Math.Min(PieceBytes, r.Total - r.Next) };
                        // Reuses a spare buffer when there is one; buffers are always PieceBytes
                        // long, even for a short last piece.
                        lock (spare) p.Bytes = spare.Count > 0 ? spare.Pop() : null;
                        if (p.Bytes == null) p.Bytes = new byte[PieceBytes];
                        r.Next += p.Length;
                        r.Open.Add(p);
                        r.Fetching++;
                        return p;
                    }
                    // Nothing left to hand out and nothing in flight: the connection can finish.
                    // Otherwise it waits, woken by a pulse or after 250 ms to check the flags
                    // again.
                    if (r.Next >= r.Total && r.Fetching == 0) return null;
                    Monitor.Wait(r.Gate, 250);
                }
            }
        }

        // Asks once for the rest of one stretch; true when it has all its bytes.
        bool Fill(Round r, Piece p, ref int failures)
        {
            // A piece that already has all its bytes needs no request and just counts as finished.
            if (p.Got < p.Length)
            {
                long at = p.From + p.Got;
                // Asks for the piece from its first missing byte, so a retry does not fetch again
                // what arrived.
                var request = Request(r.Url, at, p.From + p.Length - 1, r.ETag);
                // Registered first so Abort can reach it, then the flags are checked again so a
                // pause that came in between is not missed.
                lock (live) live.Add(request);
                try
                {
                    if (Over(r)) return false;
                    using (var reply = (HttpWebResponse)request.GetResponse())
                    {
                        try
                        {
                            // A 200 reply means If-Range failed: the server has another file.
                            if (reply.StatusCode != HttpStatusCode.PartialContent) throw new NewBuild();
                            long from, size;
                            // The start must be where asked and the size what the round expects;
                            // otherwise this reply is thrown away and the piece retried.
                            if (!ContentRange(reply.Headers["Content-Range"], out from, out size) || from != at || size != r.Total)
                                throw new IOException("the server sent another part");
                            using (var received = reply.GetResponseStream())
                            {
                                while (p.Got < p.Length)
                                {
                                    // Reads at most 64 KiB at a time straight into the piece's
                                    // buffer at its Got position.
                                    int n = received.Read(p.Bytes, p.Got, Math.Min(64 * 1024, p.Length - p.Got));
                                    // The stream ending before the piece is full counts as a
                                    // dropped connection.
                                    if (n <= 0) throw new IOException("the download stopped early");
                                    lock (r.Gate) p.Got += n;
                                    // Counts for the speed shown, whether or not the bytes are in
                                    // the file yet.
                                    Interlocked.Add(ref moved, n);
                                    failures = 0;
                                    Throttle(n);
                                    if (Over(r)) { request.Abort(); return false; }
                                    // The head piece is written while it arrives, so the file
                                    // grows steadily and a pause keeps everything already received
                                    // in order.
                                    if (Head(r) == p) Flush(r);
                                }
                            }
                        }
                        catch
                        {
                            // Aborting on any error stops disposing the reply from reading the
                            // rest of the body.
                            request.Abort();
                            throw;
                        }
                    }
                }
                finally { lock (live) live.Remove(request); }
            }

            // A piece stops counting as fetching only once complete; the pulse lets Take see
            // whether the round is finished.
            lock (r.Gate) { r.Fetching--; Monitor.PulseAll(r.Gate); }
            return true;
        }

        // The stretch that has to be written next.
        static Piece Head(Round r)
        {
            // Null once every piece has been written.
            lock (r.Gate) return r.Open.Count > 0 ? r.Open[0] : null;
        }

        // Writes finished stretches to the file, in order, never two at a time.
        void Flush(Round r)
        {
            // WriteGate lets one thread write at a time; Gate is held only to look at the list, so
            // connections are not held up by the disk.
            lock (r.WriteGate)
            {
                for (;;)
                {
                    Piece p; int got;
                    // Got is copied under the lock; bytes beyond it are written on a later call.
                    lock (r.Gate) { if (r.Open.Count == 0) return; p = r.Open[0]; got = p.Got; }
                    // Part of a head piece can be written: Got 3 MiB and Written 1 MiB writes 2
                    // MiB and adds 2 MiB to done. The file always holds a run of bytes in order
                    // with no gaps.
                    if (got > p.Written)
                    {
                        Write(r.Output, p.Bytes, p.Written, got - p.Written);
                        Interlocked.Add(ref done, got - p.Written);
                        p.Written = got;
                    }
                    // An unfinished head stops the flush, even when later pieces are complete;
                    // they wait their turn.
                    if (p.Written < p.Length) return;
                    // The pulse wakes Take, which may be waiting for room under Ahead.
                    lock (r.Gate) { r.Open.RemoveAt(0); Monitor.PulseAll(r.Gate); }
                    // The buffer goes back for another piece; the piece no longer needs it.
                    lock (spare) spare.Push(p.Bytes);
                    p.Bytes = null;
                }
            }
        }

        /// <summary>
        /// The piece stays in Open so the write order holds, and keeps Got so the next connection
        /// carries on from there.
        /// </summary>
        static void Drop(Round r, Piece p)
        {
            lock (r.Gate)
            {
                r.Fetching--;
                r.Dropped.Add(p);
                Monitor.PulseAll(r.Gate);
            }
        }

        // Waits before trying a connection again. The wait is noted, so the window can say so
        // once every connection is waiting.
        bool Wait(Round r, int me, ref int failures)
        {
            // The seventh failure in a row gives up.
            if (++failures > 6) return false;
            // Doubling waits capped at 30 seconds: failures 1 to 6 wait 2, 4, 8, 16, 30 and 30
            // seconds.
            int seconds = Math.Min(30, 1 << failures);
            // Noted so Said can tell when every connection is waiting.
            lock (r.Gate) { r.Until[me] = Stopwatch.GetTimestamp() + seconds * Stopwatch.Frequency; r.Seconds[me] = seconds; }
            // Sleeps in 100 ms steps so a pause, cancel or failed round ends the wait early.
            for (int i = 0; i < seconds * 10 && !Over(r); i++) Thread.Sleep(100);
            lock (r.Gate) r.Until[me] = 0;
            return true;
        }

        // Something one connection cannot get past stops them all; the whole download restarts.
        void Fail(Round r, Exception e)
        {
            lock (r.Gate)
            {
                // Only the first error is kept; later ones usually follow from it.
                if (r.Failed == null) r.Failed = e;
                Monitor.PulseAll(r.Gate);
            }
            // Aborts every live request, so the other connections stop waiting on the network and
            // see Over.
            Abort();
        }

        bool Over(Round r)
        {
            // The one test every loop of a round uses to stop.
            return pauseAsked || cancelAsked || r.Failed != null;
        }

        // If everyone is waiting, says how long, and says when that has changed.
        string Said(Round r, string said)
        {
            string now = null;
            lock (r.Gate)
            {
                // Counts waiting connections and finds the wait that ends first.
                int waiting = 0, soonest = -1;
                for (int i = 0; i < r.Until.Length; i++)
                    if (r.Until[i] != 0) { waiting++; if (soonest < 0 || r.Until[i] < r.Until[soonest]) soonest = i; }
                // Only when every running connection is waiting; it shows the full length of the
                // wait ending soonest, not the time left.
                if (waiting > 0 && waiting == r.Running)
                    now = "The connection dropped. Trying again in " + r.Seconds[soonest] + " seconds…";
            }
            // The status line changes only when the message does; without a wait, the standing
            // note is shown.
            if (now != said) Say(now ?? note);
            return now;
        }

        // The disk filling up is not the connection dropping, and not a bug either.
        static void Write(FileStream output, byte[] buffer, int offset, int n)
        {
            try { output.Write(buffer, offset, n); }
            catch (IOException ex)
            {
                // ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL
                int code = ex.HResult & 0xFFFF;
                // Compares the Win32 error code held in the low 16 bits of HResult.
                if (code == 112 || code == 39)
                    throw new Problem("This PC's disk is full. Free up some space, then click Try again.");
                // Other write errors are a Problem too, so the connections do not retry them as
                // network failures.
                throw new Problem("Premium could not be saved: " + ex.Message);
            }
        }

        /// <summary>
        /// Same doubling waits as Wait, but for the worker's own requests; the seventh failure in a
        /// row throws.
        /// </summary>
        void Retry(ref int failures)
        {
            if (++failures > 6) throw new Problem("The connection keeps dropping. Check your internet connection, then click Try again.");
            int seconds = Math.Min(30, 1 << failures);
            Say("The connection dropped. Trying again in " + seconds + " seconds…");
            for (int i = 0; i < seconds * 10 && !pauseAsked && !cancelAsked; i++) Thread.Sleep(100);
            Say(note);
        }

        void EnoughSpace(long more)
        {
            try
            {
                // Checks the drive the install folder is on, which is where the part file goes
                // too.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(InstallFolder())));
                // Worked through: 700 MB file with 200 MB on disk needs 500 + 700 + 512 = 1712 MB
                // free.
                long need = more + state.Total + 512L * 1024 * 1024;   // headroom while it is checked and put in place
                if (drive.AvailableFreeSpace < need)
                    throw new Problem("There is not enough free space on drive " + drive.Name.TrimEnd('\\') +
                        ". Premium needs about " + Bytes(need) + ": free up " + Bytes(need - drive.AvailableFreeSpace) + " more, then click Try again.");
            }
            catch (Problem) { throw; }
            catch { }
        }

        /// <summary>
        /// Confirms the part file is complete and, when the server gave a hash, that it matches;
        /// false on pause or cancel.
        /// </summary>
        bool Check()
        {
            string part = PartPath();
            long length = PartLength();
            // A size mismatch sends the next run back to downloading.
            if (length != state.Total)
            {
                state.Downloaded = false;
                state.Save();
                if (length == 0 && File.Exists(FinalPath())) return true;   // already installed on this PC
                throw new Problem("The download is not complete. Click Try again to carry on with it.");
            }
            // Without a hash from the server, the comparison is skipped.
            if (string.IsNullOrEmpty(state.Sha256)) return true;

            // The bar now counts bytes hashed.
            Interlocked.Exchange(ref total, length);
            Interlocked.Exchange(ref done, 0);
            using (var sha = SHA256.Create())
            using (var file = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                byte[] buffer = new byte[1024 * 1024];
                int n;
                while ((n = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    Interlocked.Add(ref done, n);
                    // A pause here keeps Downloaded true, so the next run hashes again from the
                    // start.
                    if (pauseAsked || cancelAsked) return false;
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // Lower-case hex with the dashes removed, the same form as state.Sha256.
                string got = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                if (got != state.Sha256)
                {
                    // Closed before deleting, since the file is still open for reading.
                    file.Close();
                    DeleteDownload();
                    state.Downloaded = false;
                    // With no ETag the next probe starts from zero without If-Range.
                    state.ETag = null;
                    state.Save();
                    throw new Problem("The download was damaged on the way. Click Try again to download it again.");
                }
            }
            return true;
        }

        // ---------- install ----------

        void Install()
        {
            // The bar counts three steps: the move and the two shortcuts.
            Interlocked.Exchange(ref total, 3);
            Interlocked.Exchange(ref done, 0);
            string part = PartPath();
            string final = FinalPath();
            // With no part file, an earlier run already moved it, so only the shortcuts are made
            // again.
            if (File.Exists(part))
            {
                try
                {
                    // Replaces an older copy, with no backup; Move when there is none.
                    if (File.Exists(final)) File.Replace(part, final, null);
                    else File.Move(part, final);
                }
                catch (Exception e)
                {
                    // The executable being in use shows up as one of these two exceptions and gets
                    // its own message.
                    if (e is IOException || e is UnauthorizedAccessException)
                        throw new Problem("Premium is open. Close Accelerate Notebook Premium, then click Try again.");
                    throw;
                }
            }
            Interlocked.Exchange(ref done, 1);
            Shortcut(final, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Interlocked.Exchange(ref done, 2);
            Shortcut(final, Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            Interlocked.Exchange(ref done, 3);
            // With saved state gone, the next launch starts at the key screen.
            Resume.Delete();
        }

        void Throttle(int n)
        {
        }

        // ---------- files ----------

        static bool ContentRange(string header, out long from, out long size)
        {
            from = 0; size = 0;
            if (string.IsNullOrEmpty(header) || !header.StartsWith("bytes ")) return false;
            var parts = header.Substring(6).Split('/');
            if (parts.Length != 2) return false;
            var ends = parts[0].Split('-');
            // The end offset is not parsed or checked; only the start and the size are used.
            return ends.Length == 2 && long.TryParse(ends[0], out from) && long.TryParse(parts[1], out size);
        }

        static long Now()
        {
            // Whole seconds since 1970 in UTC, the unit GotAt is saved in.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        static string InstallFolder()
        {
            // A per-user folder under local application data.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", AppName);
        }

        static string FinalPath()
        {
            return Path.Combine(InstallFolder(), "Accelerate Notebook Premium.exe");
        }

        static string PartPath()
        {
            // Sits next to the final file, so Install moves it within one folder.
            return FinalPath() + ".download";
        }

        static long PartLength()
        {
            // A missing or unreadable part file counts as 0 bytes.
            try { var info = new FileInfo(PartPath()); return info.Exists ? info.Length : 0; }
            catch { return 0; }
        }

        static void DeleteDownload()
        {
            // Failures are ignored; PartLength then still sees whatever is left.
            try { File.Delete(PartPath()); } catch { }
        }

        static void Shortcut(string target, string folder)
        {
            try
            {
                // Builds the shortcut through the shell's COM link object and saves it into the
                // given folder; any failure is ignored, so the install still finishes.
                var link = (IShellLinkW)new ShellLink();
                link.SetPath(target);
                link.SetWorkingDirectory(Path.GetDirectoryName(target));
                link.SetDescription(AppName);
                ((IPersistFile)link).Save(Path.Combine(folder, "Accelerate Notebook Premium.lnk"), false);
            }
            catch { }
        }

        // ---------- what is on screen ----------

        static string Bytes(long bytes)
        {
            // Invariant culture keeps the dot: 1.5 GiB gives "1.50 GB", 734003200 bytes "700.0
            // MB", 500 bytes "0 KB".
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1073741824.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB";
            if (bytes >= 1024L * 1024) return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
            return (bytes / 1024.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB";
        }

        static string Percent(long part, long whole)
        {
            if (whole <= 0) return "0.0 %";
            // Tenths of a percent, rounded down and capped at 100 %: 300 of 1200 gives 250, shown
            // as "25.0 %".
            long value = Math.Min(1000, part * 1000 / whole);
            return (value / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " %";
        }

        void Animate()
        {
            double t = clock.Elapsed.TotalSeconds;
            // Capped at 0.1 s so particles do not jump after a stall.
            double dt = Math.Min(0.1, t - lastTick);
            lastTick = t;
            // While minimised nothing moves or repaints, but lastTick still advances.
            if (WindowState == FormWindowState.Minimized) return;

            foreach (var particle in particles)
            {
                // Particles rise and come back in just below the bottom edge after leaving the
                // top.
                particle[1] -= (float)(particle[2] * dt);
                if (particle[1] < -0.02f) particle[1] = 1.02f;
            }

            // Interlocked.Read keeps a 64-bit value whole while the worker writes it.
            long have = Interlocked.Read(ref done);
            long all = Interlocked.Read(ref total);
            bar.Value = all > 0 ? (double)have / all : 0;
            bar.Paused = paused;
            bar.Time = t;
            bar.Tone = (int)step;
            steps.Current = (int)step;
            steps.Paused = bar.Paused;
            steps.Time = t;
            foreach (var b in new[] { primary, secondary, third }) b.Tick(dt);

            // The text is updated on every fourth tick, about every 130 ms, and only on the busy
            // screens.
            if (++ticks % 4 == 0 && (screen == Screen.Working || screen == Screen.Confirm))
                Words(t, have, all);

            Invalidate(true);
        }

        // Words under the bar: the number, what is going on, and how long that might take.
        void Words(double t, long have, long all)
        {
            string heading = Heading();
            // The title follows pause and step changes without waiting for the worker.
            if (screen == Screen.Working && title.Text != heading) title.Text = heading;

            // No size yet: during the download that means it is still connecting.
            if (all <= 0)
            {
                percent.Text = "";
                detail.Text = step == Step.Download ? "Connecting…" : "";
                return;
            }
            // The install step shows its count, such as "2 of 3".
            percent.Text = step == Step.Install ? have + " of 3" : Percent(have, all);

            if (step == Step.Install) { detail.Text = "Putting Premium in place and making its shortcuts"; return; }

            // Download speed counts bytes received, written or not; the check counts bytes hashed.
            long fetched = step == Step.Download ? Interlocked.Read(ref moved) : have;
            speedSamples.Enqueue(new KeyValuePair<double, long>(t, fetched));
            while (speedSamples.Count > 2 && t - speedSamples.Peek().Key > 6) speedSamples.Dequeue();
            string speed = "";
            // At least three samples are needed before a speed is shown.
            if (!paused && speedSamples.Count > 2)
            {
                var old = speedSamples.Peek();
                // Bytes per second since the oldest kept sample: 30 MB more over 6 s gives 5 MB/s.
                double perSecond = (fetched - old.Value) / Math.Max(0.001, t - old.Key);
                if (perSecond > 1024)
                {
                    // Time left uses what is still missing at the current speed; below 1 KB/s
                    // nothing is shown.
                    speed = " · " + Bytes((long)perSecond) + "/s · " + TimeLeft((all - have) / perSecond);
                }
            }
            detail.Text = (step == Step.Check ? "Checked " : "") + Bytes(have) + " of " + Bytes(all) + (paused ? "" : speed);
        }

        static string TimeLeft(double seconds)
        {
            if (seconds < 60) return "less than a minute left";
            // Rounded up to whole minutes: 3725 seconds gives 63 minutes, shown as "about 1 h 3
            // min left".
            int minutes = (int)Math.Ceiling(seconds / 60);
            if (minutes < 60) return "about " + minutes + " min left";
            return "about " + (minutes / 60) + " h " + (minutes % 60) + " min left";
        }

        // ---------- the backdrop ----------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Drawing scale from the screen DPI, so shapes line up with the scaled controls.
            float s = g.DpiX / 96f;
            double t = clock.Elapsed.TotalSeconds;
            Rectangle full = ClientRectangle;

            using (var bg = new LinearGradientBrush(full, Hud.Bg1, Hud.Bg3, 35F))
            {
                var blend = new ColorBlend(3);
                blend.Colors = new[] { Hud.Bg1, Hud.Bg2, Hud.Bg3 };
                blend.Positions = new[] { 0f, 0.55f, 1f };
                bg.InterpolationColors = blend;
                g.FillRectangle(bg, full);
            }

            float grid = 28 * s;
            // The grid drifts 6 pixels a second at 96 DPI; the modulo keeps the lines continuous
            // as it wraps.
            float drift = (float)(t * 6 * s % grid);
            using (var line = new Pen(Hud.A(Hud.Cyan, 13), 1F))
            {
                for (float x = -grid + drift; x < full.Width; x += grid) g.DrawLine(line, x, 0, x, full.Height);
                for (float y = -grid + drift; y < full.Height; y += grid) g.DrawLine(line, 0, y, full.Width, y);
            }

            double sweepAt = (t % 7.0) / 7.0;
            // A soft beam crosses every seven seconds, from 0.6 widths left of the window to well
            // past its right edge.
            float sweep = (float)(-full.Width * 0.6 + sweepAt * full.Width * 2.2);
            using (var beam = new LinearGradientBrush(new RectangleF(sweep, 0, full.Width * 0.5f, full.Height),
                Color.Transparent, Color.Transparent, 20F))
            {
                var blend = new ColorBlend(3);
                blend.Colors = new[] { Hud.A(Hud.Cyan, 0), Hud.A(Hud.Cyan, 20), Hud.A(Hud.Cyan, 0) };
                blend.Positions = new[] { 0f, 0.5f, 1f };
                beam.InterpolationColors = blend;
                g.FillRectangle(beam, sweep, 0, full.Width * 0.5f, full.Height);
            }

            foreach (var particle in particles)
            {
                // Each particle brightens and fades at its own phase, and sways a few pixels
                // sideways.
                double alive = 0.5 + 0.5 * Math.Sin(t * 1.7 + particle[4]);
                float x = particle[0] * full.Width + (float)Math.Sin(t * 0.6 + particle[4]) * 6 * s;
                float y = particle[1] * full.Height;
                // Particles with a phase above 3 are drawn violet, the others cyan.
                using (var dot = new SolidBrush(Hud.A(particle[4] > 3 ? Hud.Violet : Hud.Cyan, 40 + 90 * alive)))
                    g.FillEllipse(dot, x, y, particle[3] * s, particle[3] * s);
            }

            using (var label = new Font("Consolas", 8.5F, FontStyle.Bold))
            using (var accent = new SolidBrush(Hud.Cyan))
            using (var rule = new Pen(Hud.Cyan, 1.4F * s))
            {
                g.DrawLine(rule, 32 * s, 36 * s, 52 * s, 36 * s);
                g.DrawString("ACCELERATE NOTEBOOK PREMIUM", label, accent, 58 * s, 29 * s);
            }

            RectangleF divider = new RectangleF(32 * s, 140 * s, 536 * s, 1.5f * s);
            // The divider is drawn on every screen except Working and Confirm.
            if (screen != Screen.Working && screen != Screen.Confirm)
            {
                using (var line = new LinearGradientBrush(divider, Hud.A(Hud.Cyan, 140), Hud.A(Hud.Violet, 40), 0F))
                    g.FillRectangle(line, divider);
                // A glow runs along the divider once every three seconds.
                float travel = (float)((t % 3.0) / 3.0) * divider.Width;
                Hud.Glow(g, new PointF(divider.X + travel, divider.Y), 14 * s, Hud.Cyan, 120);
            }

            if (screen == Screen.Key)
            {
                // The key box has no border of its own, so a panel is painted around it; its edge
                // pulses while the box has focus.
                RectangleF box = RectangleF.Inflate(keyBox.Bounds, 14 * s, 10 * s);
                using (GraphicsPath outline = Hud.Cut(box, 10 * s))
                using (var fill = new SolidBrush(Hud.Panel))
                using (var edge = new Pen(Hud.A(Hud.Cyan, keyBox.Focused ? 150 + 60 * Math.Sin(t * 3.0) : 80), 1.2F * s))
                {
                    g.FillPath(fill, outline);
                    g.DrawPath(edge, outline);
                }
            }

            if (screen == Screen.Done) DrawDone(g, s, t);
        }

        // A ring filling once and a tick drawn into it.
        void DrawDone(Graphics g, float s, double t)
        {
            // Goes from 0 to 1 in the 0.9 seconds after ShowDone, then stays at 1.
            double age = Math.Min(1.0, (t - doneAt) / 0.9);
            PointF at = new PointF(300 * s, 232 * s);
            float r = 46 * s;
            Hud.Glow(g, at, r * 1.8f, Hud.Green, 60 + 30 * Math.Sin(t * 2.0));
            using (var arc = new Pen(Hud.Green, 3 * s))
            {
                // The ring closes at age 0.625, since 0.625 * 1.6 = 1.
                g.DrawArc(arc, at.X - r, at.Y - r, r * 2, r * 2, -90, (float)(360 * Math.Min(1, age * 1.6)));
                // The tick starts at age 0.45 and completes at age 1.
                double when = Math.Max(0, age - 0.45) / 0.55;
                if (when > 0)
                {
                    PointF p1 = new PointF(at.X - r * 0.42f, at.Y + r * 0.02f);
                    PointF p2 = new PointF(at.X - r * 0.10f, at.Y + r * 0.32f);
                    PointF p3 = new PointF(at.X + r * 0.45f, at.Y - r * 0.30f);
                    arc.Width = 5 * s;
                    arc.StartCap = arc.EndCap = LineCap.Round;
                    // The first 40 % of the tick time draws the short stroke, the rest the long
                    // one.
                    if (when < 0.4) g.DrawLine(arc, p1, Lerp(p1, p2, when / 0.4));
                    else { g.DrawLine(arc, p1, p2); g.DrawLine(arc, p2, Lerp(p2, p3, (when - 0.4) / 0.6)); }
                }
            }
        }

        static PointF Lerp(PointF a, PointF b, double k)
        {
            // k = 0 gives a, k = 1 gives b, values between give points on the line.
            return new PointF((float)(a.X + (b.X - a.X) * k), (float)(a.Y + (b.Y - a.Y) * k));
        }
    }
}
