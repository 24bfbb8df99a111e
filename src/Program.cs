using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    internal static class Program
    {
        internal static Action<int, string> StartupProgressReporter;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Every later step reads or writes the portable Data folder, so startup stops here if
            // it cannot be created or written.
            try { PortableDataStore.EnsureInitialized(); }
            catch (Exception ex)
            {
                MessageBox.Show("NRSG could not create its portable Data folder next to the program.\r\n\r\nMove NRSG to a normal writable folder, such as Documents or another personal folder, then try again.\r\n\r\n" + ex.Message,
                    "NRSG Data Folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The main thread's message context is made before the splash thread starts, so the
            // main form's timers and await continuations are delivered to this thread's loop (Mono
            // binds them to the first thread that makes one).
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SplashScreen startupSplash = null;
            ManualResetEvent splashReady = new ManualResetEvent(false);
            // The splash runs its own message loop on a separate STA thread so it keeps painting
            // while MainForm's constructor blocks the main thread.
            Thread splashThread = new Thread(delegate()
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                startupSplash = new SplashScreen();
                startupSplash.Shown += delegate(object sender, EventArgs e) { splashReady.Set(); };
                Application.Run(startupSplash);
            });
            splashThread.Name = "NRSG Splash Screen";
            // Background, so a splash thread still alive cannot keep the process running after the
            // main loop ends.
            splashThread.IsBackground = true;
            splashThread.SetApartmentState(ApartmentState.STA);
            splashThread.Start();
            // Blocks until the splash has been shown, so startupSplash is assigned before the
            // reporter below can be called.
            splashReady.WaitOne();
            // SetProgress marshals onto the splash thread itself, so callers on the main thread
            // may use this directly.
            StartupProgressReporter = delegate(int percent, string message)
            {
                if (startupSplash != null) startupSplash.SetProgress(percent, message);
            };

            ReportStartupProgress(5, "Preparing application data...");

            MainForm startupForm = null;
            try
            {
                // Construction may report progress through ReportStartupProgress while the splash
                // is still up.
                startupForm = new MainForm();
                ReportStartupProgress(100, "Ready");
                bool startupWindowsHandled = false;

                // The handler runs its work only once, guarded by startupWindowsHandled.
                startupForm.Shown += delegate(object sender, EventArgs e)
                {
                    if (startupWindowsHandled) return;
                    startupWindowsHandled = true;
                    // The splash is closed before the disclaimer opens, so its TopMost window
                    // cannot cover the modal dialog.
                    CloseSplash(startupSplash);
                    // Forcing TopMost for a moment brings the main form ahead of other windows
                    // after the splash thread held focus; it is cleared again below.
                    startupForm.TopMost = true;
                    startupForm.Activate();
                    startupForm.BringToFront();

                    bool continueStartup = true;
                    if (!StartupDisclaimer.IsAcknowledged())
                    {
                        using (StartupDisclaimer disclaimer = new StartupDisclaimer())
                        {
                            // Only the OK button continues; Close, Escape or the title bar close
                            // all count as declining.
                            continueStartup = disclaimer.ShowDialog(startupForm) == DialogResult.OK;
                            // The acknowledgement is saved only when the user both continues and
                            // ticks the box.
                            if (continueStartup && disclaimer.DontShowAgain) StartupDisclaimer.SaveAcknowledgement();
                        }
                    }

                    if (!startupForm.IsDisposed)
                    {
                        startupForm.TopMost = false;
                        if (continueStartup)
                        {
                            startupForm.Activate();
                            startupForm.BringToFront();
                        }
                        else
                        {
                            // Closing is posted rather than done inline, because the form is still
                            // inside its own Shown handler.
                            startupForm.BeginInvoke(new Action(startupForm.Close));
                        }
                    }
                };

                Application.Run(startupForm);
            }
            catch (Exception ex)
            {
                CloseSplash(startupSplash);
                MessageBox.Show("NRSG could not finish starting.\r\n\r\n" + ex.Message,
                    "NRSG Startup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleared before the splash closes so late progress reports become no-ops.
                StartupProgressReporter = null;
                CloseSplash(startupSplash);
                splashReady.Dispose();
            }
        }

        /// <summary>
        /// Percent is clamped to 0..100 and a null message becomes empty, so 150 reports as 100 and
        /// -5 as 0.
        /// </summary>
        internal static void ReportStartupProgress(int percent, string message)
        {
            Action<int, string> reporter = StartupProgressReporter;
            if (reporter != null) reporter(Math.Max(0, Math.Min(100, percent)), message ?? string.Empty);
        }


        /// <summary>
        /// Falls back to the stock application icon when the embedded icon is missing or cannot be
        /// read.
        /// </summary>
        internal static Icon LoadApplicationIcon()
        {
            try
            {
                using (System.IO.Stream stream = typeof(Program).Assembly.GetManifestResourceStream("NR2003SeasonBuilder.appicon.ico"))
                {
                    if (stream != null) return new Icon(stream);
                }
            }
            catch { }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Close must run on the thread that owns the splash, so a call from the main thread is
        /// marshalled with Invoke.
        /// </summary>
        private static void CloseSplash(SplashScreen splash)
        {
            if (splash == null || splash.IsDisposed) return;
            try
            {
                if (splash.InvokeRequired) splash.Invoke(new Action(splash.Close));
                else splash.Close();
            }
            catch { }
        }
    }

    /// <summary>
    /// Modal notice shown once at startup until acknowledged; both the current and the older token
    /// are accepted.
    /// </summary>
    internal sealed class StartupDisclaimer : Form
    {
        private const string AcknowledgementToken = "NRSG_TRACK_MANAGER_SAFETY_NOTICE_V1";
        private const string LegacyAcknowledgementToken = "NRSG_TRACK_MANAGER_BETA_NOTICE_V3";
        private readonly CheckBox dontShowAgainCheckBox;

        public bool DontShowAgain { get { return dontShowAgainCheckBox.Checked; } }

        private static string AcknowledgementPath
        {
            get { return PortableDataStore.PathFor("startup_notice.txt"); }
        }

        /// <summary>
        /// A missing or unreadable file, or any other text, counts as not acknowledged, so the
        /// notice shows again.
        /// </summary>
        public static bool IsAcknowledged()
        {
            try
            {
                if (!System.IO.File.Exists(AcknowledgementPath)) return false;
                string text = System.IO.File.ReadAllText(AcknowledgementPath).Trim();
                // The comparison is ordinal and exact after trimming, so a trailing newline still
                // matches but a change of case does not.
                return String.Equals(text, AcknowledgementToken, StringComparison.Ordinal) ||
                       String.Equals(text, LegacyAcknowledgementToken, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Always writes the current token, which replaces an older one. Failures are ignored and
        /// just mean the notice appears again.
        /// </summary>
        public static void SaveAcknowledgement()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(AcknowledgementPath));
                System.IO.File.WriteAllText(AcknowledgementPath, AcknowledgementToken);
            }
            catch { }
        }

        public StartupDisclaimer()
        {
            Text = "NRSG Track Manager Safety Notice";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(620, 560);
            BackColor = Color.FromArgb(58, 58, 58);
            ForeColor = Color.FromArgb(248, 248, 248);
            Font = new Font("Segoe UI", 9.5F);
            Icon = Program.LoadApplicationIcon();

            Panel accent = new Panel();
            accent.Dock = DockStyle.Top;
            accent.Height = 6;
            accent.BackColor = Color.FromArgb(212, 42, 45);
            Controls.Add(accent);

            PictureBox logo = new PictureBox();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BackColor = Color.Transparent;
            logo.SetBounds(246, 22, 128, 84);
            try
            {
                using (System.IO.Stream stream = typeof(StartupDisclaimer).Assembly.GetManifestResourceStream("NR2003SeasonBuilder.NR2K3SG_ICON.png"))
                {
                    // The image is copied into a new Bitmap so it no longer depends on the stream,
                    // which is disposed at the end of the using block.
                    if (stream != null) using (Image source = Image.FromStream(stream)) logo.Image = new Bitmap(source);
                }
            }
            catch { }
            Controls.Add(logo);

            Label heading = new Label();
            heading.AutoSize = false;
            heading.Text = "TRACK MANAGER SAFETY NOTICE";
            heading.Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold);
            heading.ForeColor = Color.White;
            heading.TextAlign = ContentAlignment.MiddleCenter;
            heading.SetBounds(24, 112, 572, 34);
            Controls.Add(heading);

            Label subtitle = new Label();
            subtitle.AutoSize = false;
            subtitle.Text = "Please read this before using Track Manager.";
            subtitle.ForeColor = Color.FromArgb(242, 242, 242);
            subtitle.TextAlign = ContentAlignment.MiddleCenter;
            subtitle.SetBounds(24, 145, 572, 26);
            Controls.Add(subtitle);

            Panel noticePanel = new Panel();
            noticePanel.SetBounds(34, 184, 552, 250);
            noticePanel.BackColor = Color.FromArgb(48, 48, 48);
            noticePanel.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(noticePanel);

            Label noticeText = new Label();
            noticeText.AutoSize = false;
            noticeText.Text =
                "NRSG includes several built-in safeguards designed to help protect your data while using Track Manager. " +
                "During testing, no data loss occurred; however, no software can guarantee against unexpected issues.\r\n\r\n" +
                "Track Manager also includes tools to create backups of and edit track.ini files, which modify real NR2003 files. " +
                "Always maintain backups of your content and use these features with caution.\r\n\r\n" +
                "Please allow a moment for NRSG to scan your files during startup. Depending on the size of your track library, this process may take a few moments.";
            noticeText.ForeColor = Color.FromArgb(244, 244, 244);
            noticeText.TextAlign = ContentAlignment.TopLeft;
            noticeText.SetBounds(20, 17, 510, 219);
            noticePanel.Controls.Add(noticeText);

            dontShowAgainCheckBox = new CheckBox();
            dontShowAgainCheckBox.AutoSize = true;
            dontShowAgainCheckBox.Text = "Don't show this again";
            dontShowAgainCheckBox.ForeColor = Color.FromArgb(244, 244, 244);
            dontShowAgainCheckBox.BackColor = Color.Transparent;
            dontShowAgainCheckBox.SetBounds(38, 454, 190, 24);
            Controls.Add(dontShowAgainCheckBox);

            Button closeButton = new Button();
            closeButton.Text = "Close NRSG";
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.SetBounds(331, 499, 118, 36);
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.BackColor = Color.FromArgb(72, 72, 72);
            closeButton.ForeColor = Color.White;
            closeButton.FlatAppearance.BorderColor = Color.FromArgb(96, 96, 96);
            Controls.Add(closeButton);

            Button continueButton = new Button();
            continueButton.Text = "I Understand - Continue";
            continueButton.DialogResult = DialogResult.OK;
            continueButton.SetBounds(457, 499, 129, 36);
            continueButton.FlatStyle = FlatStyle.Flat;
            continueButton.BackColor = Color.FromArgb(45, 122, 72);
            continueButton.ForeColor = Color.White;
            continueButton.FlatAppearance.BorderColor = Color.FromArgb(67, 152, 91);
            Controls.Add(continueButton);

            // Enter continues and Escape closes, which line up with the OK and Cancel results
            // checked by the caller.
            AcceptButton = continueButton;
            CancelButton = closeButton;

            Shown += delegate(object sender, EventArgs e)
            {
                Activate();
                BringToFront();
                continueButton.Focus();
            };
        }
    }

    /// <summary>
    /// Borderless progress window that lives on its own thread. Other threads may call SetProgress.
    /// </summary>
    internal sealed class SplashScreen : Form
    {
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;

        public SplashScreen()
        {
            Text = "NR Season Generator";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            TopMost = true;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(520, 250);
            BackColor = Color.FromArgb(58, 58, 58);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            Icon = Program.LoadApplicationIcon();

            Panel accent = new Panel();
            accent.Dock = DockStyle.Top;
            accent.Height = 6;
            accent.BackColor = Color.FromArgb(212, 42, 45);
            Controls.Add(accent);

            PictureBox logo = new PictureBox();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BackColor = Color.Transparent;
            logo.SetBounds(196, 24, 128, 86);
            try
            {
                using (System.IO.Stream stream = typeof(SplashScreen).Assembly.GetManifestResourceStream("NR2003SeasonBuilder.NR2K3SG_ICON.png"))
                {
                    if (stream != null) using (Image source = Image.FromStream(stream)) logo.Image = new Bitmap(source);
                }
            }
            catch { }
            Controls.Add(logo);

            Label title = new Label();
            title.AutoSize = false;
            title.Text = "NR SEASON GENERATOR";
            title.Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.SetBounds(24, 108, 472, 36);
            Controls.Add(title);

            statusLabel = new Label();
            statusLabel.AutoSize = false;
            statusLabel.Text = "Loading tracks, metadata, and interface...";
            statusLabel.ForeColor = Color.FromArgb(242, 242, 242);
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            statusLabel.SetBounds(24, 146, 472, 28);
            Controls.Add(statusLabel);

            progressBar = new ProgressBar();
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            progressBar.SetBounds(70, 185, 380, 12);
            Controls.Add(progressBar);

            Label version = new Label();
            version.AutoSize = false;
            version.Text = "Version 1.5";
            version.ForeColor = Color.FromArgb(196, 202, 210);
            version.TextAlign = ContentAlignment.MiddleCenter;
            version.SetBounds(24, 209, 472, 22);
            Controls.Add(version);
        }

        /// <summary>
        /// Safe to call from any thread. Calls from another thread are posted asynchronously, so
        /// the caller never waits on the splash.
        /// </summary>
        public void SetProgress(int percent, string message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // BeginInvoke can throw if the handle is gone while the splash closes; the report
                // is then dropped.
                try { BeginInvoke(new Action<int, string>(SetProgress), percent, message); }
                catch { }
                return;
            }
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, percent));
            if (!String.IsNullOrWhiteSpace(message)) statusLabel.Text = message;
            // Forces an immediate repaint so the new value shows even when the message queue is
            // busy.
            Update();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds a drop shadow, since a borderless form has no frame of its own.
                const int CS_DROPSHADOW = 0x00020000;
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }
    }
}
