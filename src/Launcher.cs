/*
 * A fixed-size Windows Forms launcher window that checks the game client for updates, shows a news
 * and events feed, edits the client's display size file and starts the game executable. The
 * constructor loads settings through Engine, resolves the client folder and preselects resolution
 * and fullscreen from the existing display file. When the window is first shown it runs an update
 * check and a news refresh, and a timer repeats the news refresh. The busy flag blocks closing and
 * a second check while Engine.Update runs on a worker thread. Artwork paints the left picture
 * panel, and FullClient only holds data.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Eltelin
{
    public class Launcher : Form
    {
        Settings config;
        Button start;
        Button check;
        Button save;
        Label status, newsStatus;
        ProgressBar progress;
        ComboBox resolution;
        CheckBox full;
        CheckBox fullCheck;
        TextBox news, events;
        /// <summary>
        /// newsBusy stops overlapping fetches. hasLiveNews records that at least one fetch
        /// succeeded; it decides whether a failure may overwrite the events tab and whether update
        /// messages may replace the news text.
        /// </summary>
        bool newsBusy, hasLiveNews;
        DateTime newsAt;
        /// <summary>
        /// Cancelled on FormClosed, and checked after each await so a late fetch does not write
        /// into closed controls.
        /// </summary>
        readonly CancellationTokenSource newsCancel = new CancellationTokenSource();
        Timer newsTimer;
        Color gold = Color.FromArgb(208, 168, 94);
        /// <summary>
        /// True while CheckUpdate runs; FormClosing refuses to close and CheckUpdate returns early
        /// while it is set.
        /// </summary>
        bool busy;

        /// <summary>
        /// UseMnemonic is false so an '&amp;' in the text, as in "NEWS &amp; EVENTS", is shown
        /// literally instead of marking an access key.
        /// </summary>
        Label LabelAt(string text, int x, int y, int w, int h, int size, Color color)
        {
            var l = new Label { Text = text, UseMnemonic = false, Left = x, Top = y, Width = w, Height = h, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Segoe UI", size) };
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Every button is 40 pixels high; the action runs on each click.
        /// </summary>
        Button ButtonAt(string text, int x, int y, int w, Action action)
        {
            var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 38, 48), ForeColor = gold, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(102, 84, 59);
            b.Click += (s, e) => action();
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// With preview set, no timer is created and nothing is hooked to Shown, so no update check
        /// or network fetch starts; the layout is otherwise the same.
        /// </summary>
        public Launcher(bool preview = false)
        {
            config = Engine.LoadSettings();
            Engine.Client = Engine.ResolveClient(config);
            if (config.InstallOnDesktop) { Engine.StateOverride = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eltelin", "LauncherState"); }
            Text = "Eltelin · Launcher"; ClientSize = new Size(980, 630); FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(13, 20, 28);
            Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
            string art = Path.Combine(Engine.Base, "background.png");
            // A null path makes Artwork fall back to its embedded image.
            var artwork = new Artwork(File.Exists(art) ? art : null) { Left = 0, Top = 0, Width = 580, Height = 495 }; Controls.Add(artwork);
            LabelAt("NEWS & EVENTS", 610, 36, 330, 30, 14, gold);
            var tabs = new TabControl { Left = 610, Top = 85, Width = 330, Height = 286 }; Controls.Add(tabs);
            var newsTab = new TabPage("News"); var eventTab = new TabPage("Events"); tabs.TabPages.Add(newsTab); tabs.TabPages.Add(eventTab);
            news = NewsBox(config.News ?? "Willkommen bei Eltelin."); newsTab.Controls.Add(news);
            events = NewsBox("Eventankündigungen werden geladen …"); eventTab.Controls.Add(events);
            newsStatus = LabelAt("News werden beim Start abgerufen.", 610, 375, 330, 20, 8, Color.FromArgb(190, 203, 214));
            ButtonAt("HOMEPAGE", 610, 401, 157, () => Link(config.Homepage, "Homepage"));
            ButtonAt("DISCORD", 783, 401, 157, () => Link(config.Discord, "Discord"));
            LabelAt("Auflösung", 35, 518, 100, 26, 10, Color.White);
            resolution = new ComboBox { Left = 133, Top = 514, Width = 147, DropDownStyle = ComboBoxStyle.DropDownList };
            resolution.Items.AddRange(new object[] { "1024 x 768", "1280 x 720", "1366 x 768", "1600 x 900", "1920 x 1080", "2560 x 1440", "3840 x 2160" });
            // Index 4 is "1920 x 1080", the default until the display file supplies a value.
            resolution.SelectedIndex = 4; Controls.Add(resolution);
            full = new CheckBox { Text = "Vollbild", Left = 299, Top = 516, Width = 110, ForeColor = Color.White }; Controls.Add(full);
            string display = Path.Combine(Engine.Client, "Data", "Etc", "DisplaySize.txt");
            // An empty separator array makes Split break on any whitespace. For example "1600 900
            // 1" selects "1600 x 900" and ticks fullscreen; a size not in the list is appended
            // first so it can be selected. Fewer than three tokens leaves the defaults.
            if (File.Exists(display)) { var parts = File.ReadAllText(display).Split(new char[0], StringSplitOptions.RemoveEmptyEntries); if (parts.Length >= 3) { string value = parts[0] + " x " + parts[1]; if (!resolution.Items.Contains(value)) resolution.Items.Add(value); resolution.SelectedItem = value; full.Checked = parts[2] == "1"; } }
            // Saving needs Bin/Nksp.exe under the client folder; after each update check the
            // button follows the start button's state instead.
            save = ButtonAt("SPEICHERN", 420, 508, 134, SaveDisplay); save.Enabled = File.Exists(Path.Combine(Engine.Client, "Bin", "Nksp.exe"));
            check = ButtonAt("UPDATE PRÜFEN", 610, 508, 157, () => CheckUpdate()); start = ButtonAt("SPIEL STARTEN", 783, 508, 157, StartGame); start.Enabled = false;
            fullCheck = new CheckBox { Text = "Reparatur / vollständige Dateiprüfung", Left = 610, Top = 544, Width = 330, ForeColor = Color.FromArgb(190, 203, 214) }; Controls.Add(fullCheck);
            status = LabelAt("Launcher wird vorbereitet …", 35, 567, 905, 25, 10, Color.FromArgb(190, 203, 214));
            progress = new ProgressBar { Left = 35, Top = 600, Width = 905, Height = 8 }; Controls.Add(progress);
            FormClosing += (s, e) => { if (busy) { e.Cancel = true; MessageBox.Show("Bitte die Updateprüfung abschließen lassen.", "Eltelin"); } };
            // Cancelling here makes a pending RefreshNews return without touching controls.
            FormClosed += (s, e) => { newsCancel.Cancel(); if (newsTimer != null) newsTimer.Dispose(); };
            if (!preview)
            {
                // 300000 ms is five minutes, matching the status text shown after a fetch.
                newsTimer = new Timer { Interval = 300000 };
                newsTimer.Tick += (s, e) => RefreshNews();
                // Running on Shown lets the window appear before the update check and fetch begin.
                Shown += (s, e) => { CheckUpdate(); RefreshNews(); newsTimer.Start(); };
            }
        }
        TextBox NewsBox(string text) { return new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(21, 30, 40), ForeColor = Color.FromArgb(210, 218, 226), Font = new Font("Segoe UI", 10), Text = text }; }

        /// <summary>
        /// Exceptions are caught here because an async void method has no caller to receive them. A
        /// timer tick that arrives during a fetch is dropped by the guard. The same feed is
        /// rendered twice, with false for the news tab and true for the events tab.
        /// </summary>
        async void RefreshNews()
        {
            if (newsBusy || newsCancel.IsCancellationRequested) return;
            newsBusy = true;
            try
            {
                NewsFeed feed = await LauncherNews.Fetch(config.NewsFeedUrl, newsCancel.Token, null);
                if (IsDisposed || newsCancel.IsCancellationRequested) return;
                news.Text = LauncherNews.Render(feed, false);
                events.Text = LauncherNews.Render(feed, true);
                hasLiveNews = true; newsAt = DateTime.Now;
                newsStatus.Text = "Stand " + newsAt.ToString("HH:mm") + " · automatisch alle 5 Minuten";
            }
            catch (Exception)
            {
                if (IsDisposed || newsCancel.IsCancellationRequested) return;
                // After an earlier success the old text stays and the status names that fetch's
                // time, e.g. "letzter Stand 14:05"; before any success the events tab gets a
                // fallback notice.
                newsStatus.Text = hasLiveNews ? "Abruf fehlgeschlagen · letzter Stand " + newsAt.ToString("HH:mm") : "News nicht erreichbar · Updateprüfung bleibt verfügbar";
                if (!hasLiveNews) events.Text = "Eventankündigungen sind gerade nicht erreichbar. Bitte später erneut versuchen oder die Homepage besuchen.";
            }
            finally { newsBusy = false; }
        }

        void Link(string url, string name)
        {
            if (string.IsNullOrWhiteSpace(url)) { MessageBox.Show(name + " wird noch eingerichtet.", "Eltelin"); return; }
            // Only absolute https URLs are opened; anything else, including http, shows a hint
            // instead.
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https") { MessageBox.Show("Bitte eine HTTPS-Adresse in launcher.json hinterlegen.", "Eltelin"); return; }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// The client is stopped and the root checked before writing. The original display file is
        /// copied only when no backup exists yet, so repeated saves keep the first original.
        /// Failures are shown in a message box instead of propagating.
        /// </summary>
        void SaveDisplay()
        {
            try
            {
                Engine.EnsureStopped(); Engine.SafeRoot(); string target = Engine.Target("Data/Etc/DisplaySize.txt");
                // "1920 x 1080" splits into "1920 " and " 1080", which are trimmed when written.
                string[] numbers = resolution.Text.Split('x'); string backup = Path.Combine(Engine.State, "DisplaySize-original.txt");
                Directory.CreateDirectory(Engine.State); if (File.Exists(target) && !File.Exists(backup)) File.Copy(target, backup);
                // Written as ASCII "width height flag"; for example "2560 x 1440" without
                // fullscreen becomes "2560 1440 0".
                Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllText(target, numbers[0].Trim() + " " + numbers[1].Trim() + " " + (full.Checked ? "1" : "0"), Encoding.ASCII);
                status.Text = "Anzeigeeinstellung gespeichert.";
            }
            catch (Exception e) { MessageBox.Show(e.Message, "Eltelin"); }
        }

        async void CheckUpdate()
        {
            // The checkbox value is read here on the UI thread, because the worker thread below
            // must not read controls.
            if (busy) return; busy = true; bool all = fullCheck.Checked;
            fullCheck.Enabled = false; start.Enabled = check.Enabled = save.Enabled = false;
            // Engine.Update runs on the thread pool. Its progress and news callbacks post to the
            // UI thread with BeginInvoke, and the news callback writes only while no live feed has
            // loaded. Start is enabled only when the check succeeds and the executable exists; on
            // failure it stays disabled.
            try { string message = await Task.Run(delegate { return Engine.Update(config, delegate(string m, int v) { BeginInvoke(new Action(delegate { status.Text = m; progress.Value = v; })); }, delegate(string text) { BeginInvoke(new Action(delegate { if (!hasLiveNews) news.Text = text; })); }, all); }); status.Text = message; progress.Value = 100; start.Enabled = File.Exists(Path.Combine(Engine.Client, "Bin", "Nksp.exe")); }
            catch (Exception e) { status.Text = "Updateprüfung fehlgeschlagen · Start gesperrt"; progress.Value = 0; MessageBox.Show(e.Message, "Eltelin · Update", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { busy = false; fullCheck.Enabled = true; check.Enabled = true; save.Enabled = start.Enabled; }
        }

        void StartGame()
        {
            // If the runtime check fails, nothing is launched and the launcher stays open. When
            // config.Arguments is null a fixed argument string is passed. The launcher closes only
            // after Process.Start returns.
            try { Engine.SafeRoot(); if (!Bootstrap.CheckRuntimes()) return; string executable = Engine.Target("Bin/Nksp.exe"); Process.Start(new ProcessStartInfo(executable, config.Arguments ?? "fkzktlfgod!") { WorkingDirectory = Engine.Client, UseShellExecute = true }); Close(); }
            catch (Exception e) { MessageBox.Show(e.Message, "Eltelin"); }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Restricts ServicePointManager-based connections in this process to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            bool created;
            // A named mutex in the per-session Local namespace; created is false when another
            // instance already holds it. Disposing it at the end of the using releases the name.
            using (new Mutex(true, @"Local\VeldeRia-DesktopAndLegacy", out created)) {
                if (!created) { MessageBox.Show("Der VeldeRia ist bereits geöffnet."); return; }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                try { Application.Run(new Launcher()); }
                catch (Exception e) { MessageBox.Show(e.Message, "Eltelin · Launcher"); }
            }
        }
    }

    /// <summary>
    /// Holds one image for the lifetime of the control and paints it on every repaint.
    /// </summary>
    public class Artwork : Control
    {
        Image art;
        public Artwork(string file)
        {
            if (file != null) art = Image.FromFile(file);
            else using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("background.png")) using (Image i = Image.FromStream(s)) art = new Bitmap(i);
            DoubleBuffered = true;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // The 1920 by 1200 pixel region from the image's top-left is scaled to fill the
            // control.
            e.Graphics.DrawImage(art, new Rectangle(0, 0, Width, Height), new Rectangle(0, 0, 1920, 1200), GraphicsUnit.Pixel);
            // At 90 degrees the shade runs top to bottom, from alpha 180 to fully transparent, so
            // the title area is darkest.
            using (var shade = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Color.FromArgb(180, 13, 20, 28), Color.FromArgb(0, 13, 20, 28), 90f)) e.Graphics.FillRectangle(shade, ClientRectangle);
            // The frame is inset 18 pixels; with Width minus 37 the right edge lands at Width
            // minus 19, because DrawRectangle covers width plus one pixels.
            using (Pen gold = new Pen(Color.FromArgb(102, 84, 59))) e.Graphics.DrawRectangle(gold, 18, 18, Width - 37, Height - 37);
            using (Font f = new Font("Segoe UI", 30, FontStyle.Bold)) using (SolidBrush b = new SolidBrush(Color.FromArgb(208, 168, 94))) e.Graphics.DrawString("D A R K A N I A", f, b, 31, 23);
            using (Font f = new Font("Segoe UI", 10)) using (SolidBrush b = new SolidBrush(Color.FromArgb(197, 211, 220))) e.Graphics.DrawString("DEINE REISE BEGINNT HIER", f, b, 37, 89);
        }
        /// <summary>
        /// The image is owned by this control and released with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) art.Dispose(); base.Dispose(disposing); }
    }

    public class FullClient { public long Version { get; set; } public long Size { get; set; } public string Sha256 { get; set; } public string Url { get; set; } public long UnpackedSize { get; set; } public int FileCount { get; set; } }
}
