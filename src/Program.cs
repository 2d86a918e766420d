/*
 * A borderless WinForms launcher window, laid out on a 1080×720 design grid and scaled once in the
 * constructor to fit the screen. Unless it is in preview mode, showing the form runs Verify.
 * Verify makes sure a game folder is chosen through SelectGame, runs Updater, sets updateReady and
 * then refreshes the server status. PLAY is enabled only after a successful update. LaunchGame
 * checks the server, may start an elevated copy of the launcher to save the connection settings,
 * and then starts the client and an optional analyzer. The shared busy flag keeps Verify and
 * LaunchGame from overlapping and blocks the close button while either runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dorteto
{
    class Launcher : Form
    {
        /// <summary>
        /// These native calls are used by the MouseDown handler so the borderless form can be
        /// dragged by its body.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        Image art;
        Label state, details;
        FlatButton play, check;
        /// <summary>
        /// Set for the whole run of Verify or LaunchGame. Both methods return early while it is
        /// set, and the close button ignores clicks.
        /// </summary>
        bool busy;
        bool preview;
        /// <summary>
        /// True only after Updater.Run finishes without throwing. Verify clears it at the start of
        /// each run, and LaunchGame refuses to start while it is false.
        /// </summary>
        bool updateReady;
        DortetoProgress progress;

        /// <summary>
        /// Passing isPreview skips the automatic update check and shows fixed status text instead.
        /// </summary>
        public Launcher(bool isPreview = false)
        {
            preview = isPreview;
            Text = "DORTETO • Launcher";
            ClientSize = new Size(1080, 720);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(12, 11, 17);
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            using (var img = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("dorteto-art.png"))
                art = Image.FromStream(img);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // A left press anywhere on the form's own surface releases mouse capture and hands the
            // press to Windows, which then moves the window as if its title bar were dragged.
            MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0x00A1, (IntPtr)2, IntPtr.Zero); } };
            var min = new FlatButton("—", 982, 13, 38, 30, false); min.Click += (s, e) => WindowState = FormWindowState.Minimized; Controls.Add(min);
            var close = new FlatButton("×", 1023, 13, 38, 30, false); close.Click += (s, e) => { if (!busy) Close(); }; Controls.Add(close);

            AddLabel("SEASON VI  /  EPISODE 3", 753, 160, 290, 24, 10f, Color.FromArgb(212, 90, 109), FontStyle.Bold);
            AddLabel("Your world. Your rules.", 753, 205, 285, 30, 11f, Color.FromArgb(160, 151, 160));
            state = AddLabel("CHECKING CONNECTION…", 754, 285, 286, 24, 9f, Color.Silver, FontStyle.Bold);
            details = AddLabel("Connecting to the DORTETO server.", 754, 315, 285, 52, 9f, Color.FromArgb(151, 146, 157));
            progress = new DortetoProgress { Bounds = new Rectangle(753, 375, 283, 7) }; Controls.Add(progress);
            // PLAY starts disabled and is enabled only by Verify's finally block once updateReady
            // is true.
            play = new FlatButton("PLAY   ›", 753, 390, 283, 70, true); play.Enabled = false; play.Click += async (s, e) => await LaunchGame(); Controls.Add(play);
            var settings = new FlatButton("SETTINGS", 753, 472, 283, 42, false); settings.Click += (s, e) => { using (var f = new Settings()) f.ShowDialog(this); }; Controls.Add(settings);
            check = new FlatButton("UPDATE / REPAIR", 753, 523, 172, 38, false); check.Click += async (s, e) => await Verify(); Controls.Add(check);
            // FOLDER opens the game folder in the shell, asking for the client first if no valid
            // folder is known.
            var folder = new FlatButton("FOLDER", 933, 523, 103, 38, false); folder.Click += (s, e) => { if (SelectGame()) Process.Start(new ProcessStartInfo(Core.GameDir) { UseShellExecute = true }); }; Controls.Add(folder);

            AddLabel("BORN FROM CHAOS", 35, 595, 600, 30, 14f, Color.FromArgb(223, 216, 220), FontStyle.Bold);
            AddLabel("Log in with your account after starting the game.", 36, 630, 620, 24, 10f, Color.FromArgb(165, 158, 171));
            AddLabel("DORTETO  /  LAUNCHER 1.2.0", 28, 685, 620, 22, 8f, Color.FromArgb(134, 124, 137));
            AddLabel("PLAY • EXPLORE • CONQUER", 753, 650, 290, 22, 8f, Color.FromArgb(143, 131, 144), FontStyle.Bold);
            var area = Screen.FromControl(this).WorkingArea;
            // The scale is capped at 900/1080 (about 0.833) and shrinks further to fit the working
            // area less a 40-pixel margin. A 1366×728 area gives min(0.833, 1.228, 0.956) = 0.833,
            // so the client becomes 900×600. A 1024×600 area gives 560/720 = 0.778, so the client
            // becomes 840×560.
            var scale = Math.Min(900f / 1080f, Math.Min((area.Width - 40f) / 1080f, (area.Height - 40f) / 720f));
            // Every control added above is rescaled here once. Controls added after this loop keep
            // their design coordinates.
            foreach (Control child in Controls)
            {
                var b = child.Bounds;
                child.Bounds = new Rectangle((int)Math.Round(b.X * scale), (int)Math.Round(b.Y * scale), (int)Math.Round(b.Width * scale), (int)Math.Round(b.Height * scale));
                child.Font = new Font(child.Font.FontFamily, child.Font.Size * scale, child.Font.Style);
            }
            ClientSize = new Size((int)Math.Round(1080f * scale), (int)Math.Round(720f * scale));
            // The check is hooked to Shown so the window is visible before the update starts.
            if (!preview) Shown += async (s, e) => await Verify();
            else { progress.Value = 72; state.Text = "DORTETO • PREVIEW"; details.Text = "Launcher preview. Connection status\nis checked when you open the launcher."; }
        }

        /// <summary>
        /// Creates a fixed-size Segoe UI label in design coordinates and adds it to Controls so the
        /// scaling loop resizes it.
        /// </summary>
        Label AddLabel(string text, int x, int y, int w, int h, float size, Color color, FontStyle style = FontStyle.Regular)
        {
            var l = new Label { Text = text, BackColor = Color.Transparent, ForeColor = color, Font = new Font("Segoe UI", size, style), AutoSize = false };
            l.SetBounds(x, y, w, h); Controls.Add(l); return l;
        }
        /// <summary>
        /// Paints the artwork and panels in design coordinates through a transform matching the
        /// current ClientSize. The graphics state is restored so the transform does not affect
        /// later painting.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var state = e.Graphics.Save();
            e.Graphics.ScaleTransform(ClientSize.Width / 1080f, ClientSize.Height / 720f);
            e.Graphics.DrawImage(art, new Rectangle(0, 0, 1080, 720));
            using (var panel = new SolidBrush(Color.FromArgb(196, 10, 9, 15))) e.Graphics.FillRectangle(panel, 720, 0, 360, 720);
            using (var fade = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 520, 720, 200), Color.Transparent, Color.FromArgb(245, 9, 8, 14), 90F))
                e.Graphics.FillRectangle(fade, 0, 520, 720, 200);
            using (var line = new Pen(Color.FromArgb(63, 47, 57)))
            {
                e.Graphics.DrawRectangle(line, 0, 0, 1079, 719);
                e.Graphics.DrawLine(line, 720, 71, 720, 667);
                e.Graphics.DrawLine(line, 26, 674, 1054, 674);
            }
            e.Graphics.Restore(state);
        }

        /// <summary>
        /// Returns true at once when the stored folder is valid. Otherwise it asks for the client
        /// executable, and on success stores the folder in Core.GameDir and in game-path.txt under
        /// Core.Pref. It returns false when the dialog is cancelled or the folder is rejected.
        /// </summary>
        bool SelectGame()
        {
            if (Core.ValidGame(Core.GameDir)) return true;
            using (var d = new OpenFileDialog { Title = "Select DORTETO-Client.exe from your DORTETO game folder", Filter = "MU client (DORTETO-Client.exe)|DORTETO-Client.exe", CheckFileExists = true })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return false;
                var dir = Path.GetDirectoryName(d.FileName);
                if (!Core.ValidGame(dir)) { MessageBox.Show(this, "The Data folder is missing. Extract the complete game package.", "DORTETO"); return false; }
                Core.GameDir = dir;
                Directory.CreateDirectory(Core.Pref);
                File.WriteAllText(Path.Combine(Core.Pref, "game-path.txt"), dir);
                return true;
            }
        }

        async Task RefreshStatus()
        {
            var reachable = await Core.Online();
            // The form may have closed during the await, so its labels are left untouched in that
            // case.
            if (IsDisposed) return;
            state.Text = reachable ? "●  SERVER AVAILABLE" : "●  NO CONNECTION";
            state.ForeColor = reachable ? Color.FromArgb(122, 204, 161) : Color.FromArgb(220, 134, 116);
            details.Text = reachable ? "Ready to play.\nLog in and choose your character in-game." : "Could not connect to the server.\nCheck your connection and try again.";
        }

        async Task LaunchGame()
        {
            // PLAY does nothing while another task runs, before a successful update, or when no
            // game folder is chosen.
            if (busy || !updateReady || !SelectGame()) return;
            busy = true; play.Enabled = false;
            try
            {
                details.Text = "Checking connection…";
                if (!await Core.Online()) throw new IOException("The server is not responding. Please try again shortly.");
                // When settings are missing, the launcher reruns itself with --configure under the
                // runas verb, which raises the Windows elevation prompt. The wait runs off the UI
                // thread, and the result is checked again afterwards. If the prompt is declined,
                // Process.Start throws and the catch below reports it.
                if (!Core.ConnectionSet())
                {
                    var cfg = new ProcessStartInfo(Application.ExecutablePath, "--configure") { UseShellExecute = true, Verb = "runas" };
                    var helper = Process.Start(cfg);
                    await Task.Run(() => helper.WaitForExit());
                    if (helper.ExitCode != 0 || !Core.ConnectionSet()) throw new IOException("Connection settings were not saved. Accept the Windows permission prompt the next time you click PLAY.");
                }
                // The client gets the server address and Core.Port as arguments and runs from its
                // own folder.
                var start = new ProcessStartInfo(Path.Combine(Core.GameDir, "DORTETO-Client.exe"), "connect /u203.0.113.10 /p" + Core.Port) { UseShellExecute = true, WorkingDirectory = Core.GameDir };
                Process game = Process.Start(start);
                details.Text = "Game started. Have fun!";
                var hunt = Path.Combine(Core.GameDir, "DORTETO Hunt Analyzer.exe");
                // With shell execute, Process.Start can return null, so the analyzer starts only
                // when there is a process id to hand it. A failure here is logged and does not
                // stop the launch.
                if (game != null && File.Exists(hunt))
                {
                    try { Process.Start(new ProcessStartInfo(hunt, "--pid " + game.Id) { UseShellExecute = true, WorkingDirectory = Core.GameDir }); }
                    catch (Exception e) { Core.Log(e); details.Text = "Game started. Hunt Analyzer could not start."; }
                }
                WindowState = FormWindowState.Minimized;
            }
            catch (Exception e)
            {
                Core.Log(e);
                // Any failure, including the thrown IOExceptions, is logged and shown. The finally
                // block then re-enables PLAY.
                MessageBox.Show(this, e.Message, "DORTETO", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally { busy = false; play.Enabled = true; }
        }

        async Task Verify()
        {
            if (busy || !SelectGame()) return;
            // Clearing updateReady first keeps PLAY disabled if this run fails partway.
            busy = true; updateReady = false; check.Enabled = false; play.Enabled = false;
            try
            {
                state.Text = "UPDATING DORTETO";
                // Progress may be reported from another thread, so ShowProgress marshals it to the
                // UI.
                await Updater.Run(Core.GameDir, (text, percent) => ShowProgress(text, percent));
                updateReady = true;
                await RefreshStatus();
            }
            catch (Exception e)
            {
                Core.Log(e);
                state.Text = "UPDATE REQUIRED";
                details.Text = "Update could not be completed.\nClick UPDATE / REPAIR to retry.";
                MessageBox.Show(this, e.Message, "DORTETO update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { busy = false; check.Enabled = true; play.Enabled = updateReady; }
        }

        void ShowProgress(string text, int percent)
        {
            // Percentages are clamped for the bar, so 130 shows as 100 and -5 shows as 0.
            Action show = () => { if (!IsDisposed) { details.Text = text; progress.Value = Math.Max(0, Math.Min(100, percent)); } };
            // BeginInvoke queues the update without blocking the reporting thread.
            if (InvokeRequired) BeginInvoke(show); else show();
        }
        /// <summary>
        /// The background image loaded in the constructor is released here along with the form.
        /// </summary>
        protected override void Dispose(bool d) { if (d && art != null) art.Dispose(); base.Dispose(d); }
    }
}
