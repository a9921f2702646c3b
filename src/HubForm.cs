/*
 * Runs a borderless WinForms window where the user picks a device project, a serial port and a
 * baud rate, connects, imports a firmware file and starts an upgrade, with the interface in
 * Chinese or English. Every control is built at a fixed 960x876 design size on an inner canvas.
 * CaptureLayout records that layout once, and LayoutInterface rescales it as a whole whenever the
 * window resizes, with a timer merging bursts of resize events into one pass. HubSession holds the
 * chosen project, port, baud, detection result and imported firmware. Each selection change resets
 * the session through SelectionChanged, and UpdateState then recomputes which buttons are enabled.
 * Connecting and upgrading call HubExecution.Run on a BackgroundWorker and marshal log lines and
 * progress back to the UI thread, while offline preview mode never enumerates ports or starts an
 * operation, and the public Assert methods drive the form to check its layout and state rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace TALVELIA {
    internal sealed class HubForm : Form {
        private Panel brandHeader;
        private Panel projectArea;
        private BrandArtwork logoArtwork;
        private WindowChrome windowBar;
        private readonly WindowResize windowResize;
        /// <summary>
        /// A 16 ms one-shot delay: RequestLayout starts the timer only when it is stopped, and
        /// FlushLayout stops it again, so a resize burst triggers one layout pass about 16 ms after
        /// it begins instead of one per event.
        /// </summary>
        private readonly Timer layoutTimer = new Timer { Interval = 16 };
        private Label versionTag;
        private BrandArtwork mottoArtwork;
        private readonly RoundedProgressBar progressBar = new RoundedProgressBar();
        /// <summary>
        /// Holds the authoritative stage and percent; progressBar only mirrors it through
        /// DisplayProgress.
        /// </summary>
        private readonly UpgradeProgressState progressState = new UpgradeProgressState();
        private readonly HubSession session = new HubSession();
        private readonly LanguageButton language = new LanguageButton();
        private readonly ToolTip languageTip = new ToolTip();
        /// <summary>
        /// Entries are stored untranslated, so RenderLog can show the whole log again in the other
        /// language after a switch.
        /// </summary>
        private readonly List<string> rawLog = new List<string>();
        private bool english;
        /// <summary>
        /// Running total of the characters in rawLog, counting one newline per entry, which Log
        /// uses to decide when to trim.
        /// </summary>
        private int rawLogLength;
        /// <summary>
        /// Untranslated copy of the current port note, kept so ApplyLanguage can translate it
        /// again.
        /// </summary>
        private string portMessage = "";
        /// <summary>
        /// The design surface. Every control lives below it at 960x876 coordinates, and
        /// LayoutInterface scales and centres it inside the window.
        /// </summary>
        private readonly Panel canvas = new BufferedPanel();
        private readonly List<LayoutSlot> layout = new List<LayoutSlot>();
        /// <summary>
        /// Scaled fonts keyed by family, size and style, shared by every control that needs the
        /// same one and disposed together when the form closes.
        /// </summary>
        private readonly Dictionary<string, Font> layoutFonts = new Dictionary<string, Font>();
        /// <summary>
        /// Starts at -1 so the first LayoutInterface call never matches it and always performs a
        /// full rescale.
        /// </summary>
        private float layoutScale = -1;
        /// <summary>
        /// Counts full rescale passes; AssertBufferedLayout compares it before and after a resize
        /// burst.
        /// </summary>
        private int layoutPasses;
        /// <summary>
        /// Set only during AssertBufferedLayout, so that RequestLayout takes the timer path even in
        /// preview.
        /// </summary>
        private bool layoutCheck;
        private readonly ComboBox projects = new ComboBox();
        private readonly ComboBox ports = new ComboBox();
        private readonly ComboBox bauds = new ComboBox();
        private readonly Label projectNote = new Label();
        private readonly Label portNote = new Label();
        private readonly Label status = new Label();
        private readonly Label firmwareNote = new Label();
        private readonly TextBox file = new TextBox();
        private readonly TextBox log = new TextBox();
        private readonly Button modelSelect = new RoundedButton();
        private readonly Button detect = new RoundedButton(), import = new RoundedButton(), upgrade = new RoundedButton();
        private readonly Label safe = new Label(), firmwarePlaceholder = new Label();
        private Label connectionHint;
        private bool connectionSucceeded;
        private readonly Button cockpitCard = new RoundedButton(), doorCard = new RoundedButton();
        private readonly Button powerCard = new RoundedButton(), ecuCard = new RoundedButton();
        /// <summary>
        /// Offline mode: no port enumeration, operations refuse to start, buttons stay disabled,
        /// and the form is shown without activation.
        /// </summary>
        private readonly bool preview;
        /// <summary>
        /// While true, the combo SelectedIndexChanged handlers do nothing, so code that edits the
        /// lists does not trigger ProjectChanged or SelectionChanged part-way through.
        /// </summary>
        private bool changing;
        /// <summary>
        /// True from worker start until RunWorkerCompleted. It blocks the language toggle, form
        /// closing, new operations and UpdateState.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Untranslated result message that UpdateState shows in the status line when it is not
        /// empty.
        /// </summary>
        private string outcome = "";
        private readonly Color ink = Color.FromArgb(38, 48, 61), orange = Color.FromArgb(235, 84, 14);

        /// <summary>
        /// A scenario starting with "english" turns English on. Plain "english" maps to "nano", and
        /// any "english-" prefix is removed, so "english-progress-verify" becomes
        /// "progress-verify".
        /// </summary>
        public HubForm(bool offline, string scenario) {
            windowResize = new WindowResize(this);
            DoubleBuffered = true;
            layoutTimer.Tick += delegate { FlushLayout(); };
            preview = offline;
            english = scenario.StartsWith("english", StringComparison.Ordinal);
            scenario = scenario == "english" ? "nano" : scenario.Replace("english-", "");
            Text = ""; ShowIcon = false;
            // The icon is cloned so that the resource stream and the temporary Icon can both be
            // disposed at once. The clone is disposed in FormClosed.
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("TALVELIA.AppIcon"))
            using (Icon bitmap = new Icon(icon)) Icon = (Icon)bitmap.Clone();
            FormClosed += delegate { Icon.Dispose(); };
            ClientSize = new Size(960, 904);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = true; MinimizeBox = true; MinimumSize = new Size(800, 720);
            Font = new Font("Microsoft YaHei", 10);
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(244, 246, 249);
            StartPosition = FormStartPosition.CenterScreen;
            // The canvas starts at design size just below the 28-pixel window bar; LayoutInterface
            // later recentres it for the actual client size.
            canvas.SetBounds(0, 28, 960, 876);
            Controls.Add(canvas);
            windowBar = new WindowChrome(this);
            Controls.Add(windowBar);
            windowBar.BringToFront();
            // Build must run before CaptureLayout, because CaptureLayout records only the controls
            // already on the canvas and their unscaled design bounds. Controls added afterwards
            // are never rescaled.
            Build();
            CaptureLayout(canvas);
            Resize += delegate { RequestLayout(); };
            FormClosed += delegate {
                foreach (Font font in layoutFonts.Values) font.Dispose();
                languageTip.Dispose(); layoutTimer.Dispose();
            };
            LayoutInterface();
            // Suppresses the change handlers while the catalog and prompt items are filled in and
            // the starting project is chosen; ProjectChanged then runs once, explicitly.
            changing = true;
            foreach (ProjectProfile item in HubCatalog.Load()) projects.Items.Add(item);
            ports.Items.Add("请选择COM");
            ports.SelectedIndex = 0;
            // Indices refer to positions in the list HubCatalog.Load returned. "cockpit" and every
            // "bin-" scenario pick 1, "power" picks 6, "ecu" picks 7, and anything else picks 0.
            // The card click handlers in Build use the same indices.
            projects.SelectedIndex = scenario == "cockpit" || scenario.StartsWith("bin-") ? 1 : (scenario == "power" ? 6 :
                scenario == "ecu" ? 7 : 0);
            changing = false;
            ProjectChanged();
            Log("TALVELIA 统一升级 · HEX / BIN · V0.2.0");
            // Closing is cancelled while a worker runs, so the completion handler never runs
            // against a closed form.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (busy) { e.Cancel = true; MessageBox.Show(this, T("正在处理，请等待完成。"), "TALVELIA"); }
            };
            // The notes are set before ApplyLanguage, so they are shown translated when English is
            // active.
            if (preview) { SetPortNote("请选择端口"); }
            if (scenario == "empty") { SetPortNote("未发现端口"); }
            ApplyLanguage();
            if (scenario.StartsWith("progress", StringComparison.Ordinal)) { PreviewProgress(scenario); }
            // A "bin-" scenario strips its four-character prefix, so "bin-progress-verify"
            // previews the verifying state for project 1.
            if (scenario.StartsWith("bin-", StringComparison.Ordinal)) { PreviewProgress(scenario.Substring(4)); }
        }
        /// <summary>
        /// Walks every descendant depth-first. It stores font family, size and style instead of the
        /// Font object, so that each layout pass builds scaled fonts from the design values and
        /// rounding never compounds between passes.
        /// </summary>
        private void CaptureLayout(Control parent) {
            foreach (Control child in parent.Controls) {
                layout.Add(new LayoutSlot { Control = child, Bounds = child.Bounds, Family = child.Font.FontFamily.Name,
                    Size = child.Font.Size, Style = child.Font.Style });
                CaptureLayout(child);
            }
        }
        private void RequestLayout() {
            // In preview, layout runs at once so that synchronous checks see the result, except
            // while layoutCheck forces the coalescing path.
            if (preview && !layoutCheck) { LayoutInterface(); return; }
            if (!layoutTimer.Enabled) { layoutTimer.Start(); }
        }
        private void FlushLayout() {
            layoutTimer.Stop(); LayoutInterface();
        }
        /// <summary>
        /// Does nothing before capture, while minimized, or at zero client size. The scale fits
        /// 960x876 into the client area below the bar while keeping the aspect ratio. For example,
        /// a 1200x1028 client with a 28-pixel bar leaves 1000 available, so the scale is min(1.25,
        /// 1.1416) = 1.1416, the canvas becomes 1096x1000, and it is placed at x 52, y 28.
        /// </summary>
        private void LayoutInterface() {
            if (layout.Count == 0 || WindowState == FormWindowState.Minimized ||
                ClientSize.Width < 1 || ClientSize.Height < 1) { return; }
            int topbar = windowBar == null ? 28 : windowBar.Height;
            int available = Math.Max(1, ClientSize.Height - topbar);
            float scale = Math.Min(ClientSize.Width / 960f, available / 876f);
            int width = (int)Math.Round(960 * scale), height = (int)Math.Round(876 * scale);
            canvas.SetBounds((ClientSize.Width - width) / 2, topbar + (available - height) / 2, width, height);
            // When the scale is unchanged within 0.001, only the canvas position was updated
            // above. Pure moves and repeated calls therefore skip the child pass and do not count
            // in layoutPasses.
            if (Math.Abs(scale - layoutScale) < .001f) { return; }
            layoutPasses++;
            layoutScale = scale;
            canvas.SuspendLayout();
            // Panels are suspended while their children's bounds change, so they do not lay out in
            // between. They are resumed with false, and the canvas is then invalidated once for
            // everything.
            foreach (LayoutSlot slot in layout) { if (slot.Control is Panel) { slot.Control.SuspendLayout(); } }
            foreach (LayoutSlot slot in layout) {
                Rectangle original = slot.Bounds;
                // Always scaled from the stored design rectangle, never from the current bounds,
                // so rounding error does not build up across passes.
                Rectangle target = new Rectangle((int)Math.Round(original.X * scale), (int)Math.Round(original.Y * scale),
                    (int)Math.Round(original.Width * scale), (int)Math.Round(original.Height * scale));
                if (slot.Control.Bounds != target) { slot.Control.Bounds = target; }
                // Font sizes are rounded to quarter points with an 8-point floor, which keeps the
                // number of cached fonts small. For example, 10 pt at scale 1.1416 gives 11.416,
                // times 4 is 45.66, rounded to 46, and divided by 4 is 11.5 pt.
                float size = Math.Max(8f, (float)Math.Round(slot.Size * scale * 4) / 4);
                string key = slot.Family + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + slot.Style;
                Font font;
                if (!layoutFonts.TryGetValue(key, out font)) { font = new Font(slot.Family, size, slot.Style); layoutFonts.Add(key, font); }
                // Assigns the font only when it is a different cached instance, so unchanged fonts
                // cause no extra relayout.
                if (!ReferenceEquals(slot.Control.Font, font)) { slot.Control.Font = font; }
                ComboBox combo = slot.Control as ComboBox;
                if (combo != null) {
                    // Owner-drawn combo rows scale from 23 pixels with an 18-pixel floor; at scale
                    // 0.75, 17.25 rounds to 17 and the floor raises it to 18.
                    int itemHeight = Math.Max(18, (int)Math.Round(23 * scale));
                    if (combo.ItemHeight != itemHeight) { combo.ItemHeight = itemHeight; }
                }
            }
            foreach (LayoutSlot slot in layout) { if (slot.Control is Panel) { slot.Control.ResumeLayout(false); } }
            canvas.ResumeLayout(false); canvas.Invalidate(true);
        }
        protected override CreateParams CreateParams {
            // Adds WS_MAXIMIZEBOX, WS_MINIMIZEBOX and WS_SYSMENU, and removes WS_CAPTION and
            // WS_THICKFRAME. The taskbar still offers minimize and maximize, while WindowChrome
            // draws the caption and WindowResize handles the edges. WS_EX_DLGMODALFRAME, set
            // because ShowIcon is false, is cleared too, since Mono draws it as a 3-pixel frame.
            get { CreateParams cp = base.CreateParams; cp.Style |= 0x000B0000; cp.Style &= ~0x00C40000; cp.ExStyle &= ~0x1; return cp; }
        }

        protected override void WndProc(ref Message message) {
            // WindowResize gets the first chance at each message for edge dragging. ChromeNative
            // is next, using the caption height (28 before the bar exists), and anything neither
            // handles goes to the default procedure.
            if (windowResize != null && windowResize.Handle(ref message)) { return; }
            if (ChromeNative.Handle(this, ref message, windowBar == null ? 28 : windowBar.Height)) { return; }
            base.WndProc(ref message);
        }
        protected override bool ShowWithoutActivation { get { return preview; } }
        /// <summary>
        /// Tag keeps the Chinese source text so that ApplyLanguage can translate the label again at
        /// any time; Text starts as the same source string.
        /// </summary>
        private Label LabelAt(Control parent, string text, int x, int y, int w, int h, float size, bool bold) {
            Label label = new Label { Tag = text, Text = text, ForeColor = ink, Font = new Font(Font.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular) };
            label.SetBounds(x, y, w, h); label.TextAlign = ContentAlignment.MiddleCenter; parent.Controls.Add(label); return label;
        }
        /// <summary>
        /// The 300-wide label at x 287 sits centred in the 875-wide badge (287 + 150 = 437, about
        /// half of 875). The badge is returned so callers can place controls on it, as Build does
        /// with modelSelect.
        /// </summary>
        private Panel SectionTitle(Control parent, string text) {
            RoundedPanel badge = new RoundedPanel { BackColor = Color.FromArgb(255, 242, 232), BorderColor = Color.FromArgb(255, 216, 189), Radius = 15 };
            badge.SetBounds(18, 10, 875, 30); parent.Controls.Add(badge);
            Label label = LabelAt(badge, text, 287, 1, 300, 28, 12f, true);
            label.ForeColor = Color.FromArgb(181, 69, 20);
            label.BackColor = Color.Transparent;
            return badge;
        }
        private Panel Card(int y, int height) {
            Panel panel = new RoundedPanel { BackColor = Color.White };
            panel.SetBounds(24, y, 912, height);
            canvas.Controls.Add(panel);
            return panel;
        }
        /// <summary>
        /// Tag stores the source text for later translation. Primary buttons get an orange face
        /// with white text, and a RoundedButton is told it is primary.
        /// </summary>
        private Button ButtonAt(Control parent, Button b, string text, int x, int y, int w, bool primary) {
            b.Tag = text; b.Text = text;
            b.SetBounds(x, y, w, 36);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(218, 222, 228);
            b.BackColor = primary ? orange : Color.White;
            RoundedButton rounded = b as RoundedButton;
            if (rounded != null) { rounded.Primary = primary; }
            b.ForeColor = primary ? Color.White : ink;
            parent.Controls.Add(b);
            return b;
        }
        /// <summary>
        /// Places the header at y 0 and five white cards at y 123, 375, 514, 618 and 736, all 912
        /// wide at x 24 in design coordinates. The cards hold project choice, connection, firmware,
        /// safety and progress, and the log.
        /// </summary>
        private void Build() {
            RoundedPanel header = new RoundedPanel { BackColor = Color.White };
            header.SetBounds(24, 0, 912, 108);
            canvas.Controls.Add(header);
            brandHeader = header;
            BrandArtwork logo = new BrandArtwork("TALVELIA.Logo", false); logoArtwork = logo;
            mottoArtwork = new BrandArtwork("TALVELIA.Motto", true, 0, "TALVELIA.MottoLayout");
            // Keeps the motto artwork's aspect ratio at a height of 19 pixels; for example, a
            // 400x50 natural size would give ceil(19 × 8) = 152.
            int mottoWidth = (int)Math.Ceiling(19 * mottoArtwork.NaturalSize.Width / mottoArtwork.NaturalSize.Height);
            int contentLeft = 306;
            logo.BottomAligned = mottoArtwork.BottomAligned = true;
            logo.SetBounds(contentLeft, 12, 300, 84);
            mottoArtwork.SetBounds(contentLeft + 300 + 19, 77, mottoWidth, 19);
            mottoArtwork.Font = new Font("Segoe UI", 8f, FontStyle.Bold | FontStyle.Italic);
            // The language button sits 10 pixels right of the motto, and the version tag 6 pixels
            // right of the button.
            language.SetBounds(contentLeft + 300 + 19 + mottoWidth + 10, 72, 46, 24);
            language.Font = new Font("Microsoft YaHei", 8f);
            // Ignored while busy, so texts do not change mid-operation.
            language.Click += delegate { if (!busy) { english = !english; ApplyLanguage(); } };
            header.Controls.Add(logo); header.Controls.Add(mottoArtwork); header.Controls.Add(language);
            versionTag = LabelAt(header, "V0.2.0", language.Right + 6, 76, 48, 20, 8f, false);
            versionTag.TextAlign = ContentAlignment.MiddleLeft; versionTag.ForeColor = Color.FromArgb(145, 153, 163);
            versionTag.AccessibleName = "ElreNix.2.0_2026W42";
            languageTip.SetToolTip(versionTag, "ElreNix.2.0_2026W42");
            Panel p = Card(123, 239);
            projectArea = p;
            Panel title = SectionTitle(p, "第一步  选择项目");
            ButtonAt(title, modelSelect, "", 615, 2, 240, false); modelSelect.Height = 26;
            modelSelect.Font = new Font(Font.FontFamily, 9f);
            modelSelect.Click += delegate { ShowProjectMenu(); };
            modelSelect.BringToFront();
            GraphicCard(p, cockpitCard, "RC座舱", "TALVELIA.Cockpit", 18);
            GraphicCard(p, doorCard, "舱门／起落架", "TALVELIA.Canopy", 240);
            GraphicCard(p, powerCard, "电源盒 · hubMAX", "TALVELIA.Power", 462);
            GraphicCard(p, ecuCard, "涡喷ECU", "TALVELIA.ECU", 684);
            // The cards only change the selected index. SelectedIndexChanged then calls
            // ProjectChanged unless changing is set.
            powerCard.Click += delegate { projects.SelectedIndex = 6; };
            ecuCard.Click += delegate { projects.SelectedIndex = 7; };
            cockpitCard.Click += delegate { projects.SelectedIndex = 1; };
            doorCard.Click += delegate { projects.SelectedIndex = 0; };
            projects.SelectedIndexChanged += delegate { if (!changing) { ProjectChanged(); } };
            p = Card(375, 126);
            SectionTitle(p, "第二步  设备连接");
            LabelAt(p, "COM端口", 18, 54, 90, 28, 10f, false);
            SetupCombo(p, ports, 110, 48, 220);
            Button refresh = ButtonAt(p, new RoundedButton(), "刷新端口", 345, 48, 122, false);
            LabelAt(p, "波特率", 494, 54, 80, 28, 10f, false);
            SetupCombo(p, bauds, 580, 48, 140);
            // connectionHint stays hidden until a successful connect for an enabled project,
            // controlled by SetConnectionResult and UpdateState.
            ButtonAt(p, detect, "连接", 738, 48, 90, false); connectionHint = LabelAt(p, "连接成功", 835, 52, 64, 28, 9f, false);
            connectionHint.TextAlign = ContentAlignment.MiddleLeft;
            connectionHint.ForeColor = Color.FromArgb(57, 145, 86);
            connectionHint.Visible = false;
            portNote.TextAlign = ContentAlignment.MiddleCenter;
            portNote.SetBounds(18, 94, 875, 25); portNote.Visible = false; p.Controls.Add(portNote);
            refresh.Click += delegate { RefreshPorts(); };
            // A port or baud change goes through SelectionChanged, which drops the detection
            // result and any imported firmware.
            ports.SelectedIndexChanged += delegate { if (!changing) { SelectionChanged(); } };
            bauds.SelectedIndexChanged += delegate { if (!changing) { SelectionChanged(); } };
            detect.Click += delegate { StartOperation(false); };
            p = Card(514, 91);
            // The path box is read-only; the only way to fill it is the import button.
            file.ReadOnly = true; TextFrame(p, file, 18, 18, 705, 36, false);
            firmwarePlaceholder.Tag = "请选择要更新的固件.hex"; firmwarePlaceholder.Text = "请选择要更新的固件.hex";
            firmwarePlaceholder.BackColor = file.BackColor;
            firmwarePlaceholder.ForeColor = Color.FromArgb(158, 165, 174);
            firmwarePlaceholder.Font = new Font(Font.FontFamily, 9f);
            firmwarePlaceholder.TextAlign = ContentAlignment.MiddleCenter;
            // The placeholder is docked inside the text box and hidden as soon as the box has any
            // text.
            firmwarePlaceholder.SetBounds(0, 0, file.Width, file.Height); file.Controls.Add(firmwarePlaceholder);
            firmwarePlaceholder.Dock = DockStyle.Fill; firmwarePlaceholder.BringToFront();
            file.TextChanged += delegate { firmwarePlaceholder.Visible = file.TextLength == 0; };
            ButtonAt(p, import, "选择固件", 738, 18, 155, false);
            firmwareNote.TextAlign = ContentAlignment.MiddleCenter;
            firmwareNote.SetBounds(18, 59, 875, 28); p.Controls.Add(firmwareNote);
            import.Click += delegate {
                using (OpenFileDialog dialog = new OpenFileDialog()) {
                    ProjectProfile profile = session.Project;
                    // Projects of family "esp" take .bin files and all others .hex. The dialog
                    // opens in the folder of the project's bundled application file.
                    dialog.Filter = profile.Family == "esp" ? T("BIN固件") + "|*.bin" : T("HEX固件") + "|*.hex";
                    dialog.Title = T("选择固件");
                    dialog.InitialDirectory = Path.GetDirectoryName(HubCatalog.Resolve(AppDomain.CurrentDomain.BaseDirectory, profile.App.Path));
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                    try {
                        // Progress is cleared before importing, so an old result does not remain
                        // next to the new file.
                        progressState.Reset(); DisplayProgress();
                        // ReadFirmware rejects oversized files before session.Import receives the
                        // name and bytes; the path box tooltip then shows the accepted firmware's
                        // version.
                        session.Import(dialog.FileName, ReadFirmware(dialog.FileName));
                        file.Text = Path.GetFileName(dialog.FileName); languageTip.SetToolTip(file, session.Firmware.Version); outcome = ""; Log("固件校验通过：" + file.Text);
                    }
                    catch (Exception error) {
                        // Any failure, whether from reading the file or from session.Import,
                        // invalidates the session, empties the file name and sets a failure
                        // outcome for the status line.
                        session.Invalidate(); file.Clear(); outcome = "固件未通过，请重新检查设备"; Log("导入失败：" + error.Message);
                    }
                    UpdateState();
                }
            };
            p = Card(618, 105);
            SafetyNoticeIcon noticeIcon = new SafetyNoticeIcon(); noticeIcon.SetBounds(18, 18, 19, 19); p.Controls.Add(noticeIcon);
            safe.Tag = "升级前请断开电机和外部供电"; safe.Text = "升级前请断开电机和外部供电";
            safe.SetBounds(43, 14, 850, 27); safe.TextAlign = ContentAlignment.MiddleLeft; p.Controls.Add(safe);
            status.TextAlign = ContentAlignment.MiddleCenter;
            status.SetBounds(18, 42, 690, 27); status.ForeColor = Color.DimGray; p.Controls.Add(status);
            progressBar.SetBounds(18, 75, 690, 8); p.Controls.Add(progressBar);
            // Starts disabled; UpdateState enables it only when session.Ready() is true and the
            // form is not in preview.
            ButtonAt(p, upgrade, "开始升级", 738, 43, 155, true); upgrade.Enabled = false;
            upgrade.Click += delegate { StartOperation(true); };
            p = Card(736, 118);
            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Font = new Font("Microsoft YaHei", 9f);
            TextFrame(p, log, 18, 12, 705, 94, true);
            ButtonAt(p, new RoundedButton(), "关于 / 软件说明", 738, 12, 155, false).Click += delegate { MessageBox.Show(this, HubLanguage.About(english), T("关于 / 软件说明")); };
            ButtonAt(p, new RoundedButton(), "保存日志", 738, 65, 155, false).Click += delegate {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = T("文本日志") + "|*.txt", Title = T("保存日志"),
                    FileName = "TALVELIA_UpgradeHub_Log.txt" }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                    // Writes the log as currently displayed, in the active language, as UTF-8; a
                    // write error is reported in a message box instead of being thrown.
                    try { File.WriteAllText(dialog.FileName, log.Text, Encoding.UTF8); } catch (Exception error) { MessageBox.Show(this, T(error.Message), T("日志保存失败")); }
                }
            };
        }
        /// <summary>
        /// Wraps the combo in a rounded panel, inset 5 and 4 pixels. Owner drawing centres each
        /// item's text, and index -1 is the closed box itself, which is drawn from combo.Text.
        /// </summary>
        private void SetupCombo(Control parent, ComboBox combo, int x, int y, int width) {
            Panel chrome = new RoundedPanel { BackColor = Color.White, Radius = 8 };
            chrome.SetBounds(x, y, width, 36); parent.Controls.Add(chrome);
            combo.DropDownStyle = ComboBoxStyle.DropDownList; combo.FlatStyle = FlatStyle.Flat;
            combo.DrawMode = DrawMode.OwnerDrawFixed; combo.ItemHeight = 23;
            combo.SetBounds(5, 4, width - 10, 28); chrome.Controls.Add(combo);
            combo.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                e.DrawBackground();
                string text = e.Index >= 0 ? combo.Items[e.Index].ToString() : combo.Text;
                TextRenderer.DrawText(e.Graphics, text, combo.Font, e.Bounds, combo.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
        }
        /// <summary>
        /// A single-line box is centred vertically; with height 36 and a preferred height of 20 it
        /// sits at y 8. A multiline box fills the frame with 9-pixel top and bottom margins.
        /// </summary>
        private void TextFrame(Control parent, TextBox text, int x, int y, int width, int height,
            bool multiline) {
            Panel frame = new RoundedPanel { BackColor = Color.FromArgb(249, 250, 252), Radius = 8 };
            frame.SetBounds(x, y, width, height); parent.Controls.Add(frame);
            text.BorderStyle = BorderStyle.None; text.BackColor = frame.BackColor;
            text.TextAlign = multiline ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            text.SetBounds(10, multiline ? 9 : (height - text.PreferredHeight) / 2,
                width - 20, multiline ? height - 18 : text.PreferredHeight);
            frame.Controls.Add(text);
        }
        /// <summary>
        /// Builds a 210x180 card whose image is the resource scaled into a 148-pixel square on
        /// white. The visible text stays empty and the title goes only into AccessibleName. The
        /// bitmap is disposed when the form closes.
        /// </summary>
        private void GraphicCard(Control parent, Button card, string title, string resource,
            int x) {
            ButtonAt(parent, card, "", x, 45, 210, false);
            card.Height = 180; card.TextAlign = ContentAlignment.BottomCenter;
            card.ImageAlign = ContentAlignment.TopCenter;
            card.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
            card.AccessibleName = title; card.Cursor = Cursors.Hand;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (Image source = Image.FromStream(stream)) {
                Bitmap artwork = new Bitmap(148, 148);
                using (Graphics graphics = Graphics.FromImage(artwork)) {
                    graphics.Clear(Color.White); graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; graphics.DrawImage(source, 0, 0, 148, 148);
                }
                card.Image = artwork;
            }
            FormClosed += delegate { card.Image.Dispose(); };
        }
        /// <summary>
        /// Builds a new menu on each call listing every catalog project. Enabled ones get a BIN or
        /// HEX suffix by family, others their translated status, and the current one is checked.
        /// Each row captures its own profile, and clicking it sets SelectedItem, which runs
        /// ProjectChanged through the change handler. The menu disposes itself on close.
        /// </summary>
        private void ShowProjectMenu() {
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (ProjectProfile item in projects.Items) {
                string suffix = item.Enabled ? (item.Family == "esp" ? " · BIN" : " · HEX") : " · " + T(item.Status);
                string label = T(item.Name.Replace("TALVELIA ", "")) + suffix;
                ToolStripMenuItem row = new ToolStripMenuItem(label); row.Checked = item == projects.SelectedItem;
                row.ToolTipText = T(item.Note); ProjectProfile chosen = item;
                row.Click += delegate { projects.SelectedItem = chosen; }; menu.Items.Add(row);
            }
            menu.Closed += delegate { menu.Dispose(); };
            menu.Show(modelSelect, new Point(0, modelSelect.Height));
        }
        /// <summary>
        /// Rebuilds the baud list with changing set, so clearing and refilling do not fire
        /// SelectionChanged, and then selects the first baud if there is one. Cards 0 to 3 are
        /// highlighted for groups cockpit, door, power and engine with a 3-pixel orange border; any
        /// other group highlights none. The method ends with a single SelectionChanged.
        /// </summary>
        private void ProjectChanged() {
            ProjectProfile profile = projects.SelectedItem as ProjectProfile;
            changing = true; bauds.Items.Clear();
            if (profile != null) { foreach (int item in profile.Bauds) { bauds.Items.Add(item); } }
            if (bauds.Items.Count > 0) { bauds.SelectedIndex = 0; }
            changing = false;
            Button[] cards = new[] { cockpitCard, doorCard, powerCard, ecuCard };
            for (int i = 0; i < cards.Length; i++) {
                bool selected = profile != null && ((i == 0 && profile.Group == "cockpit") || (i == 1 && profile.Group == "door") || (i == 2 && profile.Group == "power") || (i == 3 && profile.Group == "engine"));
                cards[i].FlatAppearance.BorderColor = selected ? orange : Color.FromArgb(218, 222, 228);
                cards[i].FlatAppearance.BorderSize = selected ? 3 : 1;
                cards[i].Text = "";
                cards[i].Invalidate();
            }
            bauds.Enabled = profile != null && profile.Bauds.Length > 0;
            SelectionChanged();
        }
        private void SelectionChanged() {
            // Index 0 of ports is the prompt item, so only a higher index yields a port name; with
            // no baud selected, 0 is passed.
            session.Select(projects.SelectedItem as ProjectProfile, ports.SelectedIndex > 0 ? ports.SelectedItem.ToString() : null, bauds.SelectedItem == null ? 0 : (int)bauds.SelectedItem);
            // Every selection change clears progress, the firmware name, the connection hint and
            // the outcome, so the user must connect and import again.
            progressState.Reset(); DisplayProgress();
            file.Clear(); languageTip.SetToolTip(file, ""); SetConnectionResult(false); outcome = "";
            SetPortNote(session.Port == null ? "请选择端口" : "已选择 " + session.Port);
            UpdateState();
        }

        /// <summary>
        /// The session is invalidated first, and the list is rebuilt with the prompt at index 0.
        /// Preview gets an empty name list, which is why AssertOffline expects exactly one item. On
        /// an enumeration error the message is logged and only the prompt remains.
        /// </summary>
        private void RefreshPorts() {
            session.Invalidate(); changing = true;
            ports.Items.Clear();
            ports.Items.Add(T("请选择COM"));
            string message;
            try {
                string[] names = preview ? new string[0] : HubPlan.SortPorts(SerialPort.GetPortNames());
                foreach (string item in names) { ports.Items.Add(item); }
                message = names.Length == 0 ? "未发现端口" : "发现 " + names.Length + " 个端口";
            }
            catch (Exception error) {
                message = "端口枚举失败，请重试。";
                Log(error.Message);
            }
            ports.SelectedIndex = 0; changing = false;
            // The note is set after SelectionChanged, because SelectionChanged overwrites it with
            // the port prompt.
            SelectionChanged(); SetPortNote(message);
        }
        /// <summary>
        /// 4194304 bytes is 4 × 1024 × 1024. The size is checked through FileInfo before the whole
        /// file is read into memory.
        /// </summary>
        private static byte[] ReadFirmware(string path) {
            FileInfo info = new FileInfo(path); if (info.Length > 4194304L) { throw new IOException("固件文件过大。"); }
            return File.ReadAllBytes(path);
        }
        /// <summary>
        /// Fakes a progress state for preview: "progress-verify" feeds Verifying at 72, every other
        /// scenario Writing at 58, and the complete and failed scenarios then finish the state. The
        /// status is set directly, because DisplayProgress only writes it while busy.
        /// </summary>
        private void PreviewProgress(string scenario) {
            progressState.Reset(); progressState.Start();
            progressState.Accept(new UpgradeProgress { Stage = scenario == "progress-verify" ? UpgradeStage.Verifying
                : UpgradeStage.Writing, Percent = scenario == "progress-verify" ? 72 : 58 });
            if (scenario == "progress-complete") { progressState.Finish(true); }
            if (scenario == "progress-failed") { progressState.Finish(false); }
            // Shows the file name of the selected project's bundled application, so the firmware
            // box is not empty in the preview.
            file.Text = Path.GetFileName(((ProjectProfile)projects.SelectedItem).App.Path);
            if (scenario == "progress-complete") { LogOutcome(true, new AvrOutcome { Success = true, Message = "升级完成，回读校验通过", FirmwareVersion = ((ProjectProfile)projects.SelectedItem).App.Version }); }
            DisplayProgress(); status.Text = scenario == "progress-complete" ? T("升级完成，回读校验通过")
                : scenario == "progress-failed" ? T("操作未完成") : ProgressCaption();
        }
        /// <summary>
        /// Copies the progress state into the bar. The status caption changes only while busy, so
        /// the result text written by UpdateState after an operation is not overwritten.
        /// </summary>
        private void DisplayProgress() {
            progressBar.Value = progressState.Percent; progressBar.Indeterminate = progressState.Indeterminate;
            progressBar.Complete = progressState.Stage == UpgradeStage.Completed;
            progressBar.Failed = progressState.Stage == UpgradeStage.Failed;
            progressBar.AccessibleName = T("升级进度");
            progressBar.AccessibleDescription = progressState.Percent + "%"; progressBar.Invalidate();
            if (busy) { status.Text = ProgressCaption(); }
        }

        /// <summary>
        /// Verifying and Writing get their own captions, and every other stage shows the connecting
        /// text. The percentage follows after two spaces unless progress is indeterminate; for
        /// example, Writing at 58 gives "正在写入…  58%".
        /// </summary>
        private string ProgressCaption() {
            string stage = progressState.Stage == UpgradeStage.Verifying ? "正在校验…" :
                (progressState.Stage == UpgradeStage.Writing ? "正在写入…" : "正在连接…");
            return T(stage) + (progressState.Indeterminate ? "" : "  " + progressState.Percent + "%");
        }
        /// <summary>
        /// Stores the flag for UpdateState; the hint also requires a selected, enabled project.
        /// </summary>
        private void SetConnectionResult(bool success) {
            connectionSucceeded = success;
            connectionHint.Visible = success && session.Project != null && session.Project.Enabled;
        }
        /// <summary>
        /// A write requires session.Ready(). BeginDetection returns the revision token that is
        /// later passed to CompleteDetection. AssertFirmwareFlow requires that after a write is
        /// prepared, the session is no longer ready and has no firmware, while the file name stays
        /// visible. A connect also clears the file name, tooltip and hint.
        /// </summary>
        private int PrepareOperation(bool writing) {
            if (writing && !session.Ready()) { throw new InvalidOperationException("请先连接设备并选择固件。"); }
            int revision = session.BeginDetection();
            if (!writing) { file.Clear(); languageTip.SetToolTip(file, ""); SetConnectionResult(false); }
            outcome = ""; return revision;
        }
        /// <summary>
        /// The version line is added only for successful writes that report a version, so a
        /// successful upgrade's log ends with that line.
        /// </summary>
        private void LogOutcome(bool writing, AvrOutcome result) {
            Log(result.Message);
            if (writing && result.Success && !string.IsNullOrEmpty(result.FirmwareVersion)) {
                Log("升级完成版本：" + result.FirmwareVersion);
            }
        }
        /// <summary>
        /// Returns at once in preview or while busy. Project, port, baud and firmware are read from
        /// the session before PrepareOperation, which for a write leaves session.Firmware null, so
        /// the worker uses these captured values.
        /// </summary>
        private void StartOperation(bool writing) {
            if (preview || busy) { return; }
            ProjectProfile selected = session.Project; string port = session.Port; int baud = session.Baud;
            ApprovedFirmware firmware = session.Firmware; int token;
            try { token = PrepareOperation(writing); }
            catch (Exception error) { Log(error.Message); UpdateState(); return; }
            // Disabling the canvas blocks all input on the cards while the worker runs; busy makes
            // UpdateState skip its changes.
            busy = true; canvas.Enabled = false;
            progressState.Reset(); progressState.Start(); DisplayProgress();
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e) {
                // Runs on a worker thread. Firmware is passed only for a write; a connect passes
                // null.
                e.Result = HubExecution.Run(selected, port, baud, writing ? firmware : null,
                    AppDomain.CurrentDomain.BaseDirectory, new ProcessBackendRunner(),
                    delegate(string line) { if (!IsDisposed && IsHandleCreated) { BeginInvoke(new MethodInvoker(delegate { Log(line); })); } },
                    delegate(UpgradeProgress next) { if (!IsDisposed && IsHandleCreated) {
                        BeginInvoke(new MethodInvoker(delegate { if (busy) { progressState.Accept(next); DisplayProgress(); }})); } });
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
                // Runs on the UI thread once the worker ends. It re-enables input and restores the
                // baud combo according to the project.
                busy = false; canvas.Enabled = true; bauds.Enabled = session.Project != null && session.Project.Bauds.Length > 0;
                bool completed = false;
                // An exception from the worker invalidates the session, clears the connection hint
                // and sets a generic unfinished outcome.
                if (e.Error != null) { session.Invalidate(); SetConnectionResult(false); outcome = "操作未完成"; Log(e.Error.Message); }
                else {
                    AvrOutcome result = (AvrOutcome)e.Result;
                    completed = result.Success;
                    // After any write the session is invalidated, so another upgrade needs a new
                    // connect and import. A connect reports through the token it began with.
                    if (writing) { session.Invalidate(); }
                    else { session.CompleteDetection(token, result.Success); }
                    outcome = result.Message; SetConnectionResult(result.Success); LogOutcome(writing, result);
                    if (!writing && result.Success) { SetPortNote("设备检查通过"); }
                }
                // The bar ends in its completed style only when the operation succeeded.
                progressState.Finish(completed); DisplayProgress(); UpdateState(); worker.Dispose();
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Skipped while busy. Connect needs an enabled project and a port, import needs a
        /// completed detection, and upgrade needs session.Ready(); none is enabled in preview. The
        /// status shows the project status, or "暂未开放" with no project, when not ready. Otherwise it
        /// shows the outcome, then "准备就绪" if firmware is imported, else nothing.
        /// </summary>
        private void UpdateState() {
            if (busy) { return; }
            bool ready = session.Project != null && session.Project.Enabled;
            connectionHint.Visible = connectionSucceeded && ready;
            detect.Enabled = !preview && ready && session.Port != null; import.Enabled = !preview && session.Detected;
            upgrade.Enabled = !preview && session.Ready();
            upgrade.BackColor = upgrade.Enabled ? orange : Color.FromArgb(230, 233, 237);
            firmwareNote.Text = session.Firmware == null ? "" : session.Firmware.Version;
            firmwareNote.ForeColor = Color.FromArgb(135, 145, 155);
            firmwarePlaceholder.Text = T(session.Project != null && session.Project.Family == "esp" ?
                "请选择要更新的固件.bin" : "请选择要更新的固件.hex");
            // The project button shows the name without its shared prefixes, plus a drop-down
            // mark.
            modelSelect.Text = session.Project == null ? T("选择项目") : T(session.Project.Name.Replace("TALVELIA ", "").Replace("RC座舱项目 · ", "")) + "  ▾";
            languageTip.SetToolTip(modelSelect, session.Project == null ? "" : T(session.Project.Note));
            status.Text = T(!ready ? (session.Project == null ? "暂未开放" : session.Project.Status)
                : (outcome.Length > 0 ? outcome : (session.Firmware != null ? "准备就绪" : "")));
        }
        /// <summary>
        /// All visible strings pass through here, with the Chinese text as the lookup key.
        /// </summary>
        private string T(string text) { return HubLanguage.Text(text, english); }
        /// <summary>
        /// The note is hidden for the port prompt, for a passed device check and for "已选择 "
        /// messages. It is shown for others, such as the port count or an enumeration failure.
        /// </summary>
        private void SetPortNote(string text) {
            portMessage = text;
            portNote.Text = T(text); portNote.Visible = !string.IsNullOrEmpty(text) && text != "请选择端口" &&
                text != "设备检查通过" && !text.StartsWith("已选择 ", StringComparison.Ordinal);
        }
        /// <summary>
        /// Translates every captured control that has a string Tag again. The prompt item is
        /// replaced with changing set, and its previous value is restored because the caller may
        /// itself be inside a changing block. The session is not touched; AssertLanguageSwitch
        /// checks that its revision and firmware survive a switch.
        /// </summary>
        private void ApplyLanguage() {
            if (windowBar != null) { windowBar.UpdateLanguage(english); }
            foreach (LayoutSlot slot in layout) { string key = slot.Control.Tag as string;
                if (key != null) { slot.Control.Text = T(key); } }
            bool adjusting = changing; changing = true;
            if (ports.Items.Count > 0) { ports.Items[0] = T("请选择COM"); }
            changing = adjusting;
            language.Text = english ? "中" : "EN";
            language.AccessibleName = T(english ? "切换为中文" : "切换为英文");
            languageTip.SetToolTip(language, language.AccessibleName);
            mottoArtwork.EnglishMotto = english; mottoArtwork.Invalidate();
            Button[] cards = new[] { cockpitCard, doorCard, powerCard, ecuCard };
            string[] cardTitles = { "RC座舱", "舱门／起落架", "电源盒 · hubMAX", "涡喷ECU" };
            for (int i = 0; i < cards.Length; i++) { cards[i].AccessibleName = T(cardTitles[i]); }
            SetPortNote(portMessage);
            RenderLog();
            UpdateState();
            DisplayProgress();
        }
        /// <summary>
        /// Once the total exceeds 180000 characters, the oldest entries are dropped while more than
        /// one remains. Trimming requires a full RenderLog; otherwise only the new translated line
        /// is appended.
        /// </summary>
        private void Log(string text) {
            rawLog.Add(text); rawLogLength += text.Length + Environment.NewLine.Length;
            bool rebuilt = false;
            while (rawLogLength > 180000 && rawLog.Count > 1) {
                rawLogLength -= rawLog[0].Length + Environment.NewLine.Length; rawLog.RemoveAt(0); rebuilt = true;
            }
            if (rebuilt) { RenderLog(); return; }
            log.AppendText(T(text) + Environment.NewLine);
        }
        /// <summary>
        /// Rebuilds the whole box in the current language and scrolls to the last line.
        /// </summary>
        private void RenderLog() {
            StringBuilder text = new StringBuilder();
            foreach (string item in rawLog) { text.AppendLine(T(item)); }
            log.Text = text.ToString(); log.SelectionStart = log.TextLength; log.ScrollToCaret();
        }
        /// <summary>
        /// Offline check of the BIN path, with the form shown off-screen, transparent and outside
        /// the taskbar. The starting project must be an enabled "esp" project with a .bin
        /// placeholder, as a "bin-" scenario selects. It then fakes a connection, imports the
        /// bundled file, prepares a write and logs success, checking each visible effect.
        /// </summary>
        public void AssertBinFlow(string root) {
            if (!preview) { throw new InvalidOperationException("Offline only"); }
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-20000, -20000);
            Opacity = 0; Show(); Application.DoEvents();
            ProjectProfile profile = (ProjectProfile)projects.SelectedItem;
            if (profile.Family != "esp" || !profile.Enabled || !modelSelect.Visible ||
                !firmwarePlaceholder.Text.EndsWith(".bin")) { throw new Exception("BIN selector or hint missing"); }
            session.Select(profile, "COM19", 115200);
            int token = session.BeginDetection(); session.CompleteDetection(token, true); SetConnectionResult(true);
            string name = Path.GetFileName(profile.App.Path); session.Import(name, HubCatalog.ReadVerified(root, profile.App));
            file.Text = name; UpdateState();
            if (!firmwareNote.Text.Contains(session.Firmware.Version)) { throw new Exception("BIN version is not visible"); }
            ApprovedFirmware selected = session.Firmware; PrepareOperation(true);
            if (file.Text != name) { throw new Exception("BIN name was cleared while writing"); }
            LogOutcome(true, new AvrOutcome { Success = true, Message = "升级完成，回读校验通过",
                FirmwareVersion = selected.Version });
            if (!log.Text.TrimEnd().EndsWith(selected.Version)) { throw new Exception("BIN completed version missing"); }
            // After switching to English, the placeholder must be translated while the version
            // line stays in the log.
            english = true; ApplyLanguage(); if (!firmwarePlaceholder.Text.EndsWith("firmware file") ||
                !log.Text.Contains(selected.Version)) { throw new Exception("BIN language switch failed"); }
            // Switching to project 0 must drop the BIN session, clear the file name and restore
            // the .hex placeholder.
            projects.SelectedIndex = 0;
            if (session.Ready() || file.TextLength > 0 || !firmwarePlaceholder.Text.Contains(".hex")) {
                throw new Exception("BIN to HEX selection was not invalidated");
            }
        }

        /// <summary>
        /// Walks one project through connect, import, write preparation, success and failure
        /// logging, and a reconnect, checking after each step the display and session rules the
        /// form keeps.
        /// </summary>
        public void AssertFirmwareFlow(byte[] raw, bool useEnglish) {
            if (!preview) { throw new InvalidOperationException("Firmware display test is offline only"); }
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-20000, -20000);
            Opacity = 0; Show(); Application.DoEvents();
            english = useEnglish; ApplyLanguage();
            if (!firmwarePlaceholder.Visible || firmwarePlaceholder.Text != T("请选择要更新的固件.hex")) {
                throw new Exception("Firmware hint is missing");
            }
            if (safe == null || safe.Text != T("升级前请断开电机和外部供电")) {
                throw new Exception("Safety notice is not a passive notice");
            }
            ProjectProfile profile = (ProjectProfile)projects.Items[0];
            session.Select(profile, "COM5", 57600);
            int token = session.BeginDetection();
            session.CompleteDetection(token, true);
            SetConnectionResult(true);
            UpdateState();
            // A green hint is checked by its green channel exceeding its red one.
            if (!connectionHint.Visible || connectionHint.Text != T("连接成功") || connectionHint.ForeColor.G <= connectionHint.ForeColor.R) {
                throw new Exception("Green connection result is missing");
            }
            session.Import("LandingGearControl_V1.1_2026W42_20261013_ButtonSettings2.hex", raw);
            file.Text = "LandingGearControl_V1.1_2026W42_20261013_ButtonSettings2.hex";
            ApprovedFirmware selected = session.Firmware;
            if (firmwarePlaceholder.Visible) { throw new Exception("Hint overlaps selected firmware"); }
            PrepareOperation(true);
            // After the write is prepared, the file name must remain while the session is no
            // longer ready and holds no firmware.
            if (file.Text != "LandingGearControl_V1.1_2026W42_20261013_ButtonSettings2.hex" || session.Ready() || session.Firmware != null) {
                throw new Exception("Upgrade start cleared firmware display or retained stale authorization");
            }
            LogOutcome(true, new AvrOutcome { Success = true, Message = "升级完成，回读校验通过", FirmwareVersion = selected.Version });
            if (rawLog[rawLog.Count - 1] != "升级完成版本：" + selected.Version ||
                !log.Text.EndsWith(T("升级完成版本：" + selected.Version) + Environment.NewLine, StringComparison.Ordinal)) {
                throw new Exception("Successful upgrade does not end with its complete version");
            }
            // A failed write must not add a completed-version line even when a version is
            // supplied.
            LogOutcome(true, new AvrOutcome { Success = false, Message = "升级未完成。", FirmwareVersion = selected.Version });
            if (rawLog[rawLog.Count - 1].StartsWith("升级完成版本：", StringComparison.Ordinal)) {
                throw new Exception("Failure claimed a completed firmware version");
            }
            // Preparing a reconnect must clear the file name, show the placeholder again and hide
            // the hint.
            PrepareOperation(false); UpdateState();
            if (file.TextLength != 0 || !firmwarePlaceholder.Visible || connectionHint.Visible) {
                throw new Exception("Reconnect did not clear the previous firmware and connection state");
            }
            // SelectionChanged resets the session, so the final AssertOffline checks can pass.
            SelectionChanged(); Hide(); AssertOffline();
        }

        /// <summary>
        /// Switches to English and back on a ready session. It requires translated buttons, prompt
        /// item and log, and it requires the session's readiness, revision, firmware object and
        /// port to be unchanged.
        /// </summary>
        public void AssertLanguageSwitch(byte[] raw) {
            ProjectProfile profile = (ProjectProfile)projects.Items[0];
            session.Select(profile, "COM5", 57600); int token = session.BeginDetection();
            session.CompleteDetection(token, true); session.Import("application.hex", raw);
            ApprovedFirmware selected = session.Firmware; int revision = session.Revision; Log("设备检查通过");
            english = true; ApplyLanguage();
            if (detect.Text != "Connect" || import.Text != "Choose firmware" || ports.Items[0].ToString() != "Select COM" ||
                language.Text != "中" || !log.Text.Contains("Device check passed")) { throw new Exception("English UI incomplete"); }
            if (!session.Ready() || session.Revision != revision || !object.ReferenceEquals(session.Firmware, selected) ||
                session.Port != "COM5") { throw new Exception("Language switch invalidated the upgrade session"); }
            english = false; ApplyLanguage();
            if (detect.Text != "连接" || ports.Items[0].ToString() != "请选择COM" || !log.Text.Contains("设备检查通过") || !session.Ready()) { throw new Exception("Chinese UI did not restore"); }
            // The log must stay left-aligned, the safety label must keep its design x of 43, and
            // the status must not show the port prompt.
            if (log.TextAlign != HorizontalAlignment.Left || safe.Left != 43 || status.Text.Contains("请选择端口")) {
                throw new Exception("Alignment or repeated prompts regressed");
            }
            SelectionChanged(); AssertOffline();
        }

        /// <summary>
        /// The client origin must equal the window location, which shows no native caption is
        /// present. WM_NCHITTEST (0x0084) is then sent with screen points packed Y high, X low:
        /// client point (100, 14) inside the bar must answer HTCAPTION (2), and (1, 1) must answer
        /// HTTOPLEFT (13).
        /// </summary>
        public void AssertWindowChrome() {
            if (!preview) { throw new InvalidOperationException("Window checks are offline only"); }
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-20000, -20000);
            Opacity = 0; Show(); Application.DoEvents();
            Point clientOrigin = PointToScreen(Point.Empty);
            if (clientOrigin != Location) { throw new Exception("A native caption still separates the client from the window top"); }
            ChromeNative.AssertNoNativeFrame(Handle); windowBar.AssertActions();
            AssertLiveResize();
            Point dragScreen = PointToScreen(new Point(100, 14));
            IntPtr dragLocation = new IntPtr(((dragScreen.Y & 0xffff) << 16) | (dragScreen.X & 0xffff));
            Message drag = Message.Create(Handle, 0x0084, IntPtr.Zero, dragLocation);
            if (!ChromeNative.Handle(this, ref drag, windowBar.Height) || drag.Result.ToInt32() != 2) {
                throw new Exception("Caption drag area failed hit testing");
            }
            Point edgeScreen = PointToScreen(new Point(1, 1));
            IntPtr edgeLocation = new IntPtr(((edgeScreen.Y & 0xffff) << 16) | (edgeScreen.X & 0xffff));
            Message resize = Message.Create(Handle, 0x0084, IntPtr.Zero, edgeLocation);
            if (!ChromeNative.Handle(this, ref resize, windowBar.Height) || resize.Result.ToInt32() != 13) {
                throw new Exception("Corner resize area failed hit testing");
            }
            Hide(); AssertOffline();
        }

        /// <summary>
        /// Packs a point into a message parameter with Y in the high 16 bits and X in the low 16;
        /// for example, (300, 200) becomes 200 × 65536 + 300 = 13107500.
        /// </summary>
        private static IntPtr PackedPoint(Point point) {
            return new IntPtr(((point.Y & 0xffff) << 16) | (point.X & 0xffff));
        }

        /// <summary>
        /// Sends WM_NCLBUTTONDOWN (0x00A1) with hit code 13 at client (1, 1) in screen coordinates
        /// and expects mouse capture. A WM_MOUSEMOVE (0x0200) 24 pixels left and 18 up must then
        /// grow the window by 24x18 with its right and bottom edges fixed. WM_LBUTTONUP (0x0202)
        /// must release capture, and the original bounds are restored.
        /// </summary>
        private void AssertLiveResize() {
            Rectangle original = Bounds;
            Point bottomRight = PointToScreen(new Point(1, 1));
            Message start = Message.Create(Handle, 0x00A1, new IntPtr(13), PackedPoint(bottomRight));
            if (!windowResize.Handle(ref start) || !Capture) { throw new Exception("Borderless resize capture failed"); }
            Point target = PointToClient(new Point(bottomRight.X - 24, bottomRight.Y - 18));
            Message move = Message.Create(Handle, 0x0200, IntPtr.Zero, PackedPoint(target));
            windowResize.Handle(ref move);
            if (Width != original.Width + 24 || Height != original.Height + 18 || Right != original.Right || Bottom != original.Bottom) {
                throw new Exception("Live borderless edge resize failed");
            }
            Message release = Message.Create(Handle, 0x0202, IntPtr.Zero, IntPtr.Zero);
            windowResize.Handle(ref release);
            if (Capture) { throw new Exception("Resize capture was not released"); }
            Bounds = original;
        }

        /// <summary>
        /// Expects 93 for any scene containing "verify", 100 for "progress-complete" and 46
        /// otherwise, in both the state and the bar. Only the complete scene may use the completed
        /// style, and the failed scene needs the failed style. The pixel 10 pixels in at mid-height
        /// must differ from 237, 240, 244, the colour this check treats as an unfilled track.
        /// </summary>
        public void AssertProgressPreview(string scene) {
            int expected = scene.Contains("verify") ? 93 : (scene == "progress-complete" ? 100 : 46);
            if (progressBar.Value != expected || progressState.Percent != expected) {
                throw new Exception("Progress preview did not reach its expected value");
            }
            if ((scene == "progress-complete") != progressBar.Complete) {
                throw new Exception("Progress completion style is incorrect");
            }
            if (scene == "progress-failed" && !progressBar.Failed) { throw new Exception("Failed progress style is missing"); }
            if (scene.StartsWith("english", StringComparison.Ordinal) && !status.Text.StartsWith("Verifying", StringComparison.Ordinal)) {
                throw new Exception("English progress caption missing");
            }
            using (Bitmap image = new Bitmap(progressBar.Width, progressBar.Height)) {
                progressBar.DrawToBitmap(image, new Rectangle(Point.Empty, progressBar.Size));
                Color pixel = image.GetPixel(10, progressBar.Height / 2);
                if (pixel.R == 237 && pixel.G == 240 && pixel.B == 244) {
                    throw new Exception("Progress fill did not render");
                }
            }
            AssertOffline();
        }

        /// <summary>
        /// Thirty resizes with layoutCheck set must leave layoutPasses unchanged and the timer
        /// running, and one FlushLayout must then add exactly one pass. The finally block restores
        /// the flag, the timer and the original size.
        /// </summary>
        public void AssertBufferedLayout() {
            if (!preview) { throw new InvalidOperationException("Layout test is offline only"); }
            Size original = ClientSize; int before = layoutPasses;
            layoutCheck = true;
            try {
                for (int i = 1; i <= 30; i++) { ClientSize = new Size(960 + i, 904 + i); }
                if (layoutPasses != before || !layoutTimer.Enabled) { throw new Exception("Resize events were not coalesced"); }
                FlushLayout();
                if (layoutPasses != before + 1) { throw new Exception("A resize burst performed repeated layout passes"); }
                AssertOffline();
            }
            finally { layoutCheck = false; layoutTimer.Stop(); ClientSize = original; }
        }
        /// <summary>
        /// Checks that the window is borderless with the custom bar, that the header lines up with
        /// the project card, that the logo stays within a pixel of the canvas centre, and that the
        /// canvas fits the client area. It also requires no detection, firmware, enabled upgrade or
        /// import, port entries or selected port.
        /// </summary>
        public void AssertOffline() {
            if (!MaximizeBox || !MinimizeBox || FormBorderStyle != FormBorderStyle.None ||
                windowBar == null) { throw new Exception("窗口缩放未开放。"); }
            if (brandHeader.Left != projectArea.Left || brandHeader.Right != projectArea.Right) { throw new Exception("Header white background is not aligned with content cards"); }
            if (Math.Abs(brandHeader.Left + logoArtwork.Left + logoArtwork.Width / 2f - canvas.Width / 2f) > 1) { throw new Exception("Logo horizontal center moved"); }
            if (canvas.Right > ClientSize.Width + 1 || canvas.Bottom > ClientSize.Height + 1) { throw new Exception("界面超出窗口。"); }
            if (session.Detected || session.Firmware != null || upgrade.Enabled || import.Enabled) { throw new Exception("预览错误开放升级资格。"); }
            if (ports.Items.Count != 1 || session.Port != null) { throw new Exception("离线预览枚举了端口。"); }
        }

        /// <summary>
        /// One captured control with its design bounds and the font parameters that LayoutInterface
        /// scales from.
        /// </summary>
        private sealed class LayoutSlot {
            public Control Control;
            public Rectangle Bounds;
            public string Family;
            public float Size;
            public FontStyle Style;
        }
    }
}
