/*
 * Main window of a phone-management tool. It builds a sidebar of navigation buttons, a header and
 * three swappable content panels: phone cards, a grid of system images, and tool settings. Phone
 * and image records are read from Store, and the cards are rebuilt or repainted from it. A
 * two-second timer scans ADB devices on a pool thread and posts the result back with BeginInvoke,
 * so controls and the shared lastDevices list are only touched on the UI thread. Start, stop and
 * connect actions go through PhoneService and AndroidEngine. Open phone windows are kept per phone
 * id, so each phone is shown in at most one window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ZdalneTelefony
{
    public class MainForm : Form
    {
        /// <summary>
        /// Every button made by Nav, in creation order. ShowSection marks exactly one of them as
        /// Selected by comparing its Tag key with the section name.
        /// </summary>
        private readonly List<NavButton> nav = new List<NavButton>();
        /// <summary>
        /// Device list from the most recent finished ADB scan. PaintCard and StartPhone pass it to
        /// PhoneService.IsOnline. It starts empty, so phones read as offline until the first scan
        /// returns. The posted scan callback replaces the whole list.
        /// </summary>
        private List<AdbDevice> lastDevices = new List<AdbDevice>();
        /// <summary>
        /// Open phone windows keyed by phone id. OpenPhone reuses a live entry instead of opening a
        /// second window, and each window's FormClosed handler removes its own entry.
        /// </summary>
        private readonly Dictionary<string, PhoneWindow> windows = new Dictionary<string, PhoneWindow>();
        private Panel fleetPanel;
        private Panel systemsPanel;
        private Panel settingsPanel;
        private Panel scroll;
        /// <summary>
        /// Autosizing flow of PhoneCard controls inside the scrolling panel. Its height grows with
        /// the cards. Relayout sets its width so cards wrap at the visible width.
        /// </summary>
        private FlowLayoutPanel cards;
        /// <summary>
        /// Placeholder shown in place of the card area when Store holds no phones. RebuildCards
        /// toggles it against the scroll panel.
        /// </summary>
        private Panel empty;
        private Label title;
        private Label subtitle;
        private Label statusLabel;
        private Label adbState;
        private Label screenState;
        private Label qemuState;
        private FlatButton newButton;
        private FlatButton detectButton;
        private DataGridView grid;
        private TextBox settingsLog;
        private Timer timer;
        /// <summary>
        /// True while an ADB scan is queued or running. OnTick checks it so scans never overlap.
        /// Only the posted scan callback and ProbeSoon clear it.
        /// </summary>
        private bool probing;
        /// <summary>
        /// Key of the visible content panel. Only "fleet", "systems" or "settings" reach the
        /// assignment, because the dialog keys return before it. OnTick scans devices only while
        /// this is "fleet".
        /// </summary>
        private string section = "fleet";
        /// <summary>
        /// Counts timer ticks. Every fifth tick, which is 10 s at the 2000 ms interval, refreshes
        /// the tool status labels.
        /// </summary>
        private int ticks;

        /// <summary>
        /// Sizes the window to its default or to the screen, builds every control, and starts the
        /// polling timer.
        /// </summary>
        public MainForm()
        {
            Text = "ElvoVel";
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Ui(10f, false);
            Icon = Theme.MakeIcon();
            MinimumSize = new Size(1040, 680);
            // Fits the default size into the primary screen's working area, leaving 40 px spare.
            // For example, a 1366×728 working area gives 1220×688, which still meets the 680 px
            // minimum height.
            var work = Screen.PrimaryScreen.WorkingArea;
            Width = Math.Min(1220, work.Width - 40);
            Height = Math.Min(780, work.Height - 40);
            DoubleBuffered = true;

            Build();

            // Runs the dark title bar, first section and first refresh on Load, once the window
            // handle exists, rather than in the constructor.
            Load += delegate { Theme.UseDarkTitle(this); ShowSection("fleet"); RefreshAll(); };
            timer = new Timer();
            // 2000 ms between ticks. This sets both the device-scan rate and, through the tick
            // counter, the 10 s tool-status refresh.
            timer.Interval = 2000;
            timer.Tick += OnTick;
            timer.Start();
        }

        /// <summary>
        /// Docked children are laid out from the end of each Controls collection backward. That
        /// makes the order of the Add, BringToFront and SetChildIndex calls here decide where each
        /// part ends up: sidebar, status bar, content.
        /// </summary>
        private void Build()
        {
            var sidebar = new Panel { Dock = DockStyle.Left, Width = 236, BackColor = Theme.Sidebar };
            Controls.Add(sidebar);

            var logo = new LogoPanel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Sidebar };
            sidebar.Controls.Add(logo);

            var statusBox = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Theme.Sidebar };
            sidebar.Controls.Add(statusBox);
            // Three fixed-position status lines, 24 px apart, in the sidebar's bottom box.
            // RefreshTools fills them in.
            adbState = SideLabel(statusBox, 16);
            screenState = SideLabel(statusBox, 40);
            qemuState = SideLabel(statusBox, 64);

            var fleetNav = Nav("Flota", "fleet");
            var systemsNav = Nav("Systemy", "systems");
            var settingsNav = Nav("Ustawienia", "settings");
            fleetNav.Dock = DockStyle.Top;
            systemsNav.Dock = DockStyle.Top;
            settingsNav.Dock = DockStyle.Top;
            sidebar.Controls.Add(settingsNav);
            sidebar.Controls.Add(systemsNav);
            sidebar.Controls.Add(fleetNav);
            var updatesNav = Nav("Aktualizuj", "updates");
            updatesNav.Dock = DockStyle.Top;
            sidebar.Controls.Add(updatesNav);
            // The two-line label needs the taller 62 px button.
            var connectNav = Nav("Podłącz telefon\ni steruj nim zdalnie", "connect-live");
            connectNav.Height = 62;
            var vpsNav = Nav("Telefon na VPS", "vps");
            var vpsMgrNav = Nav("Zarządzaj VPS (SSH)", "vpsmgr");
            connectNav.Dock = DockStyle.Top;
            vpsNav.Dock = DockStyle.Top;
            vpsMgrNav.Dock = DockStyle.Top;
            sidebar.Controls.Add(vpsMgrNav);
            sidebar.Controls.Add(vpsNav);
            sidebar.Controls.Add(connectNav);
            var operatorNav = Nav("Panel operatora", "oppanel");
            operatorNav.Dock = DockStyle.Top;
            sidebar.Controls.Add(operatorNav);
            var shopNav = Nav("Sklep Elvovel", "elvovel");
            shopNav.Dock = DockStyle.Top;
            sidebar.Controls.Add(shopNav);
            var iphoneNav = Nav("Podłącz iPhone", "iphone");
            iphoneNav.Dock = DockStyle.Top;
            sidebar.Controls.Add(iphoneNav);
            // Moves the logo to the last index so it is docked first. That keeps it at the very
            // top above every Top-docked nav button, including those added after it.
            sidebar.Controls.SetChildIndex(logo, sidebar.Controls.Count - 1);

            var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = Color.FromArgb(10, 13, 18) };
            Controls.Add(statusBar);
            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.ForeColor = Theme.Muted;
            statusLabel.Font = Theme.Ui(8.5f, false);
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.Padding = new Padding(252, 0, 12, 0);
            statusLabel.Text = "Gotowe";
            statusBar.Controls.Add(statusLabel);

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(24, 16, 24, 8) };
            Controls.Add(content);
            // Moves the Fill panel to index 0 so it is docked last and takes only the space the
            // sidebar and status bar leave.
            content.BringToFront();

            var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Theme.Bg };
            content.Controls.Add(header);

            Panel actions = new Panel { BackColor = Theme.Bg };
            header.Controls.Add(actions);
            newButton = new FlatButton { Text = "Stwórz telefon", Primary = true };
            // Both buttons fit in the 356 px wide actions panel that LayoutHeader positions: 8+160
            // ends at 168, and 176+172 ends at 348.
            newButton.SetBounds(8, 18, 160, 38);
            newButton.Click += delegate { CreateAndroidPhone(); };
            detectButton = new FlatButton { Text = "Podłącz i steruj" };
            detectButton.SetBounds(176, 18, 172, 38);
            detectButton.Click += delegate { ConnectLivePhone(); };
            actions.Controls.Add(newButton);
            actions.Controls.Add(detectButton);

            subtitle = new Label { ForeColor = Theme.Muted, Font = Theme.Ui(9.5f, false), TextAlign = ContentAlignment.MiddleLeft };
            header.Controls.Add(subtitle);
            title = new Label { ForeColor = Theme.Text, Font = Theme.Ui(18f, true), TextAlign = ContentAlignment.MiddleLeft };
            header.Controls.Add(title);
            header.Resize += delegate { LayoutHeader(header, actions); };
            // Called once right away, because Resize may not fire before the first layout.
            // LayoutHeader then treats the unsized header as 800 px wide.
            LayoutHeader(header, actions);

            fleetPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            content.Controls.Add(fleetPanel);
            systemsPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
            content.Controls.Add(systemsPanel);
            settingsPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
            content.Controls.Add(settingsPanel);

            BuildFleet();
            BuildSystems();
            BuildSettings();

            // The three Fill panels overlap. Bringing the fleet panel to the front makes it the
            // one laid out and shown at start.
            fleetPanel.BringToFront();
        }

        /// <summary>
        /// Creates a muted 200×20 label at x 16 and the given y in the parent. It shows "..." until
        /// RefreshTools sets its text.
        /// </summary>
        private Label SideLabel(Panel parent, int top)
        {
            var l = new Label();
            l.SetBounds(16, top, 200, 20);
            l.ForeColor = Theme.Muted;
            l.Font = Theme.Ui(8.5f, false);
            l.Text = "...";
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Pins the 356 px action panel to the right edge and gives the title and subtitle the
        /// width that is left. With w = 1000, actions start at x 644 and the text is 628 wide.
        /// Widths under 200, as before first layout, are treated as 800. The text width never drops
        /// below 160.
        /// </summary>
        private void LayoutHeader(Panel header, Panel actions)
        {
            int w = header.ClientSize.Width;
            if (w < 200) w = 800;
            actions.SetBounds(Math.Max(0, w - 356), 0, 356, 70);
            int text = Math.Max(160, w - 372);
            title.SetBounds(0, 4, text, 34);
            subtitle.SetBounds(0, 38, text, 28);
        }

        /// <summary>
        /// The section key is kept both in Tag, for ShowSection's highlight check, and in the click
        /// closure.
        /// </summary>
        private NavButton Nav(string text, string key)
        {
            var b = new NavButton { Text = text, Tag = key };
            b.Click += delegate { ShowSection(key); };
            nav.Add(b);
            return b;
        }

        /// <summary>
        /// Builds two Fill-docked children of the fleet panel: the empty-state placeholder and the
        /// scrolling card area. RebuildCards shows exactly one of them.
        /// </summary>
        private void BuildFleet()
        {
            empty = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            Label big = new Label();
            big.Text = "Nie masz jeszcze telefonu";
            big.Font = Theme.Ui(18f, true);
            big.ForeColor = Theme.Text;
            big.AutoSize = false;
            big.TextAlign = ContentAlignment.MiddleCenter;
            Label small = new Label();
            small.Text = "Kliknij Stwórz telefon. ElvoVel przygotuje Android/Linux z własnym pulpitem i dyskiem — bez kabla i bez wybierania ISO.";
            small.Font = Theme.Ui(10f, false);
            small.ForeColor = Theme.Muted;
            small.TextAlign = ContentAlignment.MiddleCenter;
            FlatButton create = new FlatButton { Text = "Stwórz telefon z systemem", Primary = true };
            create.Size = new Size(230, 40);
            create.Click += delegate { CreateAndroidPhone(); };
            empty.Controls.Add(big);
            empty.Controls.Add(small);
            empty.Controls.Add(create);
            // Places the placeholder's controls by hand on every resize and skips widths under 80.
            // The create button is centred: an 800 px panel puts it at (800−230)/2 = 285. It is
            // never placed left of x 16.
            empty.Resize += delegate
            {
                int w = empty.ClientSize.Width;
                if (w < 80) return;
                big.SetBounds(16, 128, w - 32, 40);
                small.SetBounds(16, 172, w - 32, 44);
                create.Left = Math.Max(16, (empty.Width - create.Width) / 2);
                create.Top = 232;
            };
            fleetPanel.Controls.Add(empty);

            // The scroll panel supplies the scrollbar, because the autosizing card flow grows
            // taller than the visible area.
            scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg };
            Theme.EnableBuffer(scroll);
            fleetPanel.Controls.Add(scroll);
            cards = new FlowLayoutPanel();
            cards.WrapContents = true;
            cards.FlowDirection = FlowDirection.LeftToRight;
            cards.AutoSize = true;
            cards.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            cards.BackColor = Theme.Bg;
            cards.Padding = new Padding(0, 8, 0, 24);
            Theme.EnableBuffer(cards);
            scroll.Controls.Add(cards);
            // Every resize of the scroll area recomputes the card flow width so the cards re-wrap.
            scroll.Resize += delegate { Relayout(); };
        }

        /// <summary>
        /// Builds the system library view: a top bar of actions and a read-only, single-row-select
        /// grid. FillSystems fills the grid, tagging each row with an image id for RemoveSystem.
        /// </summary>
        private void BuildSystems()
        {
            var bar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Bg };
            systemsPanel.Controls.Add(bar);
            var importBtn = new FlatButton { Text = "Importuj obraz", Primary = true };
            importBtn.SetBounds(0, 6, 150, 36);
            importBtn.Click += delegate { ImportSystem(); };
            var removeBtn = new FlatButton { Text = "Usuń z biblioteki", Danger = true };
            removeBtn.SetBounds(162, 6, 160, 36);
            removeBtn.Click += delegate { RemoveSystem(); };
            var linkBtn = new FlatButton { Text = "Android-x86" };
            linkBtn.SetBounds(334, 6, 130, 36);
            linkBtn.Click += delegate { OpenSite("https://www.android-x86.org/download"); };
            bar.Controls.Add(importBtn);
            bar.Controls.Add(removeBtn);
            bar.Controls.Add(linkBtn);

            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.BackgroundColor = Theme.Bg;
            grid.BorderStyle = BorderStyle.None;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.EnableHeadersVisualStyles = false;
            grid.GridColor = Theme.Line;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Card;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Muted;
            grid.ColumnHeadersDefaultCellStyle.Font = Theme.Ui(9f, true);
            grid.ColumnHeadersHeight = 34;
            grid.DefaultCellStyle.BackColor = Theme.Card;
            grid.DefaultCellStyle.ForeColor = Theme.Text;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(28, 58, 48);
            grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            grid.DefaultCellStyle.Font = Theme.Ui(9.5f, false);
            grid.RowTemplate.Height = 34;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add("name", "Nazwa");
            grid.Columns.Add("kind", "Typ");
            grid.Columns.Add("size", "Rozmiar");
            grid.Columns.Add("path", "Plik");
            // The other three columns keep the default weight of 100, so the path column gets
            // 220/520 of the width, about 42%.
            grid.Columns["path"].FillWeight = 220f;
            systemsPanel.Controls.Add(grid);
            // Brings the Fill grid to the front so it is docked after the top bar and fills only
            // the space below it.
            grid.BringToFront();
        }

        /// <summary>
        /// Lays out the settings page with absolute coordinates inside an auto-scrolling panel. The
        /// panel has help text, tool download buttons, data folder and log buttons, and a read-only
        /// text box that collects setup results.
        /// </summary>
        private void BuildSettings()
        {
            settingsPanel.AutoScroll = true;
            Label intro = new Label();
            intro.Text =
                "Jak tego używać\n\n" +
                "1. Telefon w sieci. Podaj adres Androida z włączonym ADB albo kliknij Wykryj podłączone. " +
                "Potem otwierasz ekran, dotykasz go i instalujesz aplikacje.\n\n" +
                "2. Bez podłączania. Wybierz markę/model i obraz systemu x86 ISO, IMG lub QCOW2. " +
                "QEMU tworzy niezależną maszynę. ISO ma własny trwały dysk. Sam profil marki nie jest jej fabrycznym systemem.\n\n" +
                "Profil iPhone w maszynie x86 zmienia tylko ekran, nie instaluje iOS. Fizycznego iPhone'a podłączysz w zakładce Podłącz iPhone; sterowanie wymaga WDA. " +
                "ROM-y ARM nie działają w QEMU x86. Nie flashujemy fizycznych telefonów.";
            intro.ForeColor = Theme.Muted;
            intro.Font = Theme.Ui(9.5f, false);
            intro.SetBounds(0, 8, 680, 150);
            settingsPanel.Controls.Add(intro);

            FlatButton adb = new FlatButton { Text = "Pobierz ADB" };
            adb.SetBounds(0, 176, 150, 36);
            // Downloads the archive into the tools folder and extracts it there, on a worker
            // thread through RunSetup.
            adb.Click += delegate
            {
                RunSetup("ADB", delegate
                {
                    string zip = Download(ToolSetup.PlatformToolsUrl, "platform-tools.zip");
                    ToolSetup.ExpandZip(zip, AppPaths.Tools);
                });
            };
            FlatButton prev = new FlatButton { Text = "Pobierz podgląd" };
            prev.SetBounds(162, 176, 160, 36);
            prev.Click += delegate
            {
                RunSetup("podgląd", delegate
                {
                    // Pinned build so the extracted path is deterministic and the archive is verified.
                    string zip = Download(ToolSetup.ScrcpyUrl, "scrcpy.zip");
                    // The hash check runs before extraction. If it throws, RunSetup reports the
                    // error and nothing is extracted.
                    ToolSetup.VerifySha256(zip, ToolSetup.ScrcpySha256);
                    ToolSetup.ExpandZip(zip, Path.Combine(AppPaths.Tools, "scrcpy-tmp"));
                });
            };
            FlatButton qemu = new FlatButton { Text = "Pobierz QEMU", Primary = true };
            qemu.SetBounds(334, 176, 150, 36);
            qemu.Click += delegate
            {
                RunSetup("QEMU", delegate
                {
                    // The returned message is only passed to SetSetup, which writes it to the log.
                    // The settings text box shows just the generic "gotowe" line.
                    string message = ToolSetup.InstallQemu();
                    SetSetup(message);
                });
            };
            settingsPanel.Controls.Add(adb);
            settingsPanel.Controls.Add(prev);
            settingsPanel.Controls.Add(qemu);

            FlatButton folder = new FlatButton { Text = "Folder danych" };
            folder.SetBounds(0, 224, 150, 36);
            // Hands the data folder path to the shell. Any failure is shown in a message box
            // instead of being thrown.
            folder.Click += delegate { try { Process.Start(AppPaths.Data); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
            FlatButton log = new FlatButton { Text = "Dziennik" };
            log.SetBounds(162, 224, 150, 36);
            log.Click += delegate
            {
                // Creates an empty log file first, so Notepad is always given a file that exists.
                if (!File.Exists(Log.PathFile)) File.WriteAllText(Log.PathFile, "");
                Process.Start("notepad.exe", Log.PathFile);
            };
            settingsPanel.Controls.Add(folder);
            settingsPanel.Controls.Add(log);

            settingsLog = new TextBox();
            settingsLog.Multiline = true;
            settingsLog.ReadOnly = true;
            settingsLog.ScrollBars = ScrollBars.Vertical;
            settingsLog.SetBounds(0, 276, 680, 160);
            Theme.StyleInput(settingsLog);
            settingsLog.Font = new Font("Consolas", 9f);
            settingsPanel.Controls.Add(settingsLog);
        }

        /// <summary>
        /// Saves the URL to the tools folder under the given file name through ToolSetup.Curl and
        /// returns that path. A nonzero exit code becomes an exception carrying the code, which
        /// RunSetup catches and shows.
        /// </summary>
        private string Download(string url, string name)
        {
            string path = Path.Combine(AppPaths.Tools, name);
            int code = ToolSetup.Curl(url, path);
            if (code != 0) throw new InvalidOperationException("Pobieranie nie powiodło się, kod " + code);
            return path;
        }

        /// <summary>
        /// Shows a "downloading" status, then runs the work on a pool thread. Success and failure
        /// are both posted back to the UI thread. Only success refreshes the tool labels. A
        /// failure's message goes to the status bar, the settings log and a warning box titled with
        /// the tool name. The work delegate itself must not touch controls.
        /// </summary>
        private void RunSetup(string name, ThreadStart work)
        {
            SetStatus("Pobieram " + name + "...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    work();
                    BeginInvoke((MethodInvoker)delegate
                    {
                        RefreshTools();
                        SetStatus(name + " gotowe.");
                        settingsLog.AppendText(name + " gotowe." + Environment.NewLine);
                    });
                }
                catch (Exception ex)
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        SetStatus(ex.Message);
                        settingsLog.AppendText(ex.Message + Environment.NewLine);
                        MessageBox.Show(this, ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    });
                }
            });
        }

        /// <summary>
        /// Called from RunSetup's worker thread, so it only writes to the log and touches no
        /// control.
        /// </summary>
        private void SetSetup(string message)
        {
            Log.Write(message);
        }

        /// <summary>
        /// Keys for updates, VPS, operator panel, shop and iPhone open a modal dialog or flow and
        /// return without changing the visible section. The operator panel receives OpenPhone as a
        /// callback. The remaining keys switch panel visibility, header text and the fleet-only
        /// buttons.
        /// </summary>
        private void ShowSection(string name)
        {
            if (name == "updates")
            {
                using (var dialog = new UpdateDialog()) dialog.ShowDialog(this);
                return;
            }
            if (name == "connect-live") { ConnectLivePhone(); return; }
            if (name == "vps") { AddVpsPhone(); return; }
            if (name == "vpsmgr") { using (var dialog = new VpsManagerDialog()) dialog.ShowDialog(this); return; }
            if (name == "oppanel") { using (var dialog = new OperatorPanelDialog(OpenPhone)) dialog.ShowDialog(this); return; }
            if (name == "elvovel") { using (var dialog = new ElvovelDialog()) dialog.ShowDialog(this); return; }
            if (name == "iphone") { using (var dialog = new IphoneDialog()) dialog.ShowDialog(this); return; }
            section = name;
            fleetPanel.Visible = name == "fleet";
            systemsPanel.Visible = name == "systems";
            settingsPanel.Visible = name == "settings";
            newButton.Visible = name == "fleet";
            detectButton.Visible = name == "fleet";
            if (name == "fleet")
            {
                title.Text = "Twoje telefony";
                subtitle.Text = "Stwórz niezależny telefon Android/Linux lub podłącz Androida na żywo.";
            }
            else if (name == "systems")
            {
                title.Text = "Systemy";
                subtitle.Text = "Obrazy ISO, IMG i QCOW2 do wgrania na telefon.";
                // Reloads the image grid each time the section is shown, so imports or deletions
                // made elsewhere appear.
                FillSystems();
            }
            else
            {
                title.Text = "Ustawienia";
                subtitle.Text = "Narzędzia, folder danych i dziennik.";
            }
            // Dialog keys return earlier, so their nav buttons are never left highlighted.
            // Invalidate makes each button repaint its new state.
            foreach (var item in nav)
            {
                item.Selected = (string)item.Tag == name;
                item.Invalidate();
            }
            if (name == "fleet") fleetPanel.BringToFront();
            if (name == "systems") systemsPanel.BringToFront();
            if (name == "settings") settingsPanel.BringToFront();
        }

        private void RefreshAll()
        {
            RefreshTools();
            RebuildCards();
            FillSystems();
        }

        /// <summary>
        /// Checks each tool through ToolLocator, treating null as missing, and colours the matching
        /// sidebar line accent or warning. It runs at load, after a successful setup, and every
        /// fifth tick.
        /// </summary>
        private void RefreshTools()
        {
            string adb = ToolLocator.FindAdb();
            string scrcpy = ToolLocator.FindScrcpy();
            string qemu = ToolLocator.FindQemu();
            adbState.Text = adb != null ? "ADB gotowy" : "ADB brak";
            adbState.ForeColor = adb != null ? Theme.Accent : Theme.Warn;
            screenState.Text = scrcpy != null ? "Podgląd gotowy" : "Podgląd brak";
            screenState.ForeColor = scrcpy != null ? Theme.Accent : Theme.Warn;
            qemuState.Text = qemu != null ? "QEMU gotowy" : "QEMU brak";
            qemuState.ForeColor = qemu != null ? Theme.Accent : Theme.Warn;
        }

        /// <summary>
        /// Clears and recreates every card from a fresh Store.Load, then shows the card area or the
        /// empty placeholder. Disposing a card removes it from the collection, so the loop drains
        /// the collection by always taking index 0.
        /// </summary>
        private void RebuildCards()
        {
            while (cards.Controls.Count > 0) cards.Controls[0].Dispose();
            FleetData data = Store.Load();
            foreach (var p in data.Phones)
            {
                PhoneCard card = new PhoneCard();
                card.PhoneId = p.Id;
                card.NameLabel.Text = p.Name;
                // Each handler reads card.PhoneId when clicked, not a loop variable, so every card
                // acts on its own phone.
                card.OpenClicked += delegate { OpenPhone(card.PhoneId); };
                card.StartClicked += delegate { StartPhone(card.PhoneId); };
                card.FlashClicked += delegate { FlashPhone(card.PhoneId); };
                card.EditClicked += delegate { EditPhone(card.PhoneId); };
                card.DeleteClicked += delegate { DeletePhone(card.PhoneId); };
                PaintCard(card, p);
                cards.Controls.Add(card);
            }
            empty.Visible = data.Phones.Count == 0;
            scroll.Visible = data.Phones.Count > 0;
            // The placeholder is brought to the front so it covers the hidden card area in the
            // shared Fill space.
            if (empty.Visible) empty.BringToFront();
            Relayout();
        }

        /// <summary>
        /// Writes a card's name, details, status badge and start button for one phone. Repainting a
        /// card that has already been disposed is skipped. VPS phones show their URL and a "copy
        /// link" button.
        /// </summary>
        private void PaintCard(PhoneCard card, Phone phone)
        {
            if (card.IsDisposed) return;
            card.NameLabel.Text = phone.Name;
            if (phone.Kind == "vps")
            {
                card.MetaLabel.Text = phone.ModelLabel + " · VPS (zdalny Android)\n" + phone.RemoteUrl;
                card.SetOnline(false, "Połączenie", Theme.Blue);
                card.StartButton.Text = "Kopiuj link";
            }
            else
            {
                SystemImage image = Store.GetImage(phone.SystemImageId);
                string source = image == null ? "brak systemu" : image.Name;
                // Image-kind phones run locally. Other kinds show their ADB endpoint, and an empty
                // endpoint is labelled USB. For example, an adb phone with no image and no
                // endpoint shows "brak systemu · USB".
                string endpoint = phone.Kind == "image" ? "ekran lokalny" : Adb.Endpoint(phone);
                if (string.IsNullOrEmpty(endpoint)) endpoint = "USB";
                card.MetaLabel.Text = phone.ModelLabel + " · " + (phone.Kind == "android" ? "XPhone OS" : phone.Kind == "image" ? "Wirtualny" : "Na żywo") +
                    "\n" + (phone.Kind == "android" ? SystemCatalog.FindOrDefault(phone.OSVariant).Title : source + " · " + endpoint);
                bool online = PhoneService.IsOnline(phone, lastDevices);
                if (online)
                {
                    card.SetOnline(true, "Online", Theme.Accent);
                    // An online phone's button stops it for image and android kinds and
                    // disconnects it for network ADB. For a USB ADB phone the button only reads
                    // "USB" and is disabled.
                    card.StartButton.Text = phone.Kind == "image" || phone.Kind == "android" ? "Stop" : (Adb.IsUsb(phone) ? "USB" : "Rozłącz");
                    card.StartButton.Enabled = !(phone.Kind == "adb" && Adb.IsUsb(phone));
                }
                else
                {
                    card.SetOnline(false, phone.Kind == "android" && AndroidEngine.IsStarting(phone.Id) ? "Startuje…" : (phone.Kind == "image" || phone.Kind == "android" ? "Zatrzymany" : "Rozłączony"), Theme.Muted);
                    card.StartButton.Text = phone.Kind == "android" && AndroidEngine.IsStarting(phone.Id) ? "Anuluj" : "Start";
                    card.StartButton.Enabled = true;
                    // While an android phone is starting, the engine's current stage replaces the
                    // second detail line and is pushed to the status bar on every repaint.
                    if (phone.Kind == "android" && AndroidEngine.IsStarting(phone.Id))
                    {
                        card.MetaLabel.Text = phone.ModelLabel + " · XPhone OS\n" + AndroidEngine.Stage(phone.Id);
                        SetStatus(AndroidEngine.Stage(phone.Id));
                    }
                }
            }
        }

        /// <summary>
        /// Sizes the card flow to the scroll area minus 8 px, so wrapping matches the visible
        /// width. Below 200 px the full width is used instead: 900 gives 892, 150 gives 150. It
        /// returns early if called before BuildFleet creates the controls.
        /// </summary>
        private void Relayout()
        {
            if (scroll == null || cards == null) return;
            int available = scroll.ClientSize.Width - 8;
            if (available < 200) available = scroll.ClientSize.Width;
            cards.Width = available;
        }

        /// <summary>
        /// Refreshes tool status every fifth tick in any section. After that, it only works on the
        /// fleet view and never while a scan is in flight. Without ADB the cards are repainted with
        /// the previous device list. Otherwise one background scan runs and posts its list back
        /// before repainting.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            ticks++;
            if (ticks % 5 == 0) RefreshTools();
            if (section != "fleet") return; // skip adb scans while off the fleet view
            if (probing) return;
            if (ToolLocator.FindAdb() == null)
            {
                ApplyStates();
                return;
            }
            probing = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<AdbDevice> devices = new List<AdbDevice>();
                // A failed scan leaves the empty list, so every ADB phone reads as offline for
                // that round.
                try { devices = Adb.Devices(); }
                catch { }
                // Stops before BeginInvoke if the form has been disposed while the scan ran.
                if (IsDisposed) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    lastDevices = devices;
                    // The flag is cleared inside the posted callback, on the UI thread, so a new
                    // scan can only start after this result has been applied.
                    probing = false;
                    ApplyStates();
                });
            });
        }

        /// <summary>
        /// Repaints existing cards in place from a fresh Store.Load. A change in phone count, or a
        /// card whose phone no longer exists, triggers a full RebuildCards instead.
        /// </summary>
        private void ApplyStates()
        {
            FleetData data = Store.Load();
            if (cards.Controls.Count != data.Phones.Count)
            {
                RebuildCards();
                return;
            }
            foreach (Control c in cards.Controls)
            {
                PhoneCard card = c as PhoneCard;
                if (card == null) continue;
                Phone phone = Store.GetPhone(card.PhoneId);
                if (phone == null) { RebuildCards(); return; }
                PaintCard(card, phone);
            }
        }

        /// <summary>
        /// Asks for a live device. A cancelled wizard or one without a serial does nothing. A
        /// serial that matches an existing adb phone's endpoint opens that phone instead of adding
        /// a duplicate. Otherwise a new adb phone is saved, the cards are rebuilt, and its window
        /// is opened.
        /// </summary>
        private void ConnectLivePhone()
        {
            using (PhoneWizard wizard = PhoneWizard.ForConnect())
            {
                if (wizard.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(wizard.Serial)) return;
                foreach (Phone existing in Store.Load().Phones)
                    if (existing.Kind == "adb" && Adb.Endpoint(existing) == wizard.Serial)
                    {
                        OpenPhone(existing.Id);
                        return;
                    }
                Phone phone = new Phone();
                phone.Id = Store.NewId();
                phone.Kind = "adb";
                phone.Name = "Telefon na żywo " + wizard.Serial;
                phone.Profile = "Podłączony Android";
                phone.Brand = "";
                phone.Serial = wizard.Serial;
                phone.Host = wizard.Host;
                phone.Port = wizard.Port;
                // CreatedAt is stored as a local-time text string of minute precision, not as a
                // DateTime.
                phone.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                Store.AddPhone(phone);
                RebuildCards();
                OpenPhone(phone.Id);
            }
        }

        /// <summary>
        /// Saves the dialog's phone record and rebuilds the cards. Nothing is started or opened
        /// here.
        /// </summary>
        private void AddVpsPhone()
        {
            using (VpsDialog dialog = new VpsDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;
                Store.AddPhone(dialog.Result);
                RebuildCards();
                SetStatus("Połączenie VPS zapisane. Serwer musi być wcześniej wdrożony.");
            }
        }

        /// <summary>
        /// Refreshes everything, then starts the phone only if it is neither running nor starting.
        /// Calling StartPhone in those states would stop it, because StartPhone toggles.
        /// </summary>
        public void LaunchManagedPhone(string id)
        {
            RefreshAll();
            if (!AndroidEngine.IsRunning(id) && !AndroidEngine.IsStarting(id)) StartPhone(id);
        }

        /// <summary>
        /// The simple create flow adds the dialog's phone and starts it at once. Choosing Advanced
        /// hands over to NewPhone. A cancelled dialog or a null result does nothing.
        /// </summary>
        private void CreateAndroidPhone()
        {
            using (CreatePhoneDialog wizard = new CreatePhoneDialog())
            {
                if (wizard.ShowDialog(this) != DialogResult.OK) return;
                if (wizard.Advanced)
                {
                    NewPhone();
                    return;
                }
                if (wizard.Result == null) return;

                Store.AddPhone(wizard.Result);
                RebuildCards();
                StartPhone(wizard.Result.Id);
            }
        }

        /// <summary>
        /// Builds a phone from the chosen model preset. In virtual mode it is an "image" phone that
        /// PhoneDialog may still edit or replace; otherwise it is an "adb" phone. Then the phone is
        /// saved and started, opened or just announced, depending on its kind and the wizard
        /// choices.
        /// </summary>
        private void NewPhone()
        {
            using (PhoneWizard wizard = new PhoneWizard())
            {
            if (wizard.ShowDialog(this) != DialogResult.OK || wizard.Model == null) return;
            ProfilePreset model = wizard.Model;
            Phone phone = new Phone();
            phone.Id = Store.NewId();
            phone.Brand = model.Brand;
            phone.Profile = model.Name;
            phone.Name = phone.ModelLabel;
            phone.Width = model.Width;
            phone.Height = model.Height;
            phone.Dpi = model.Dpi;
            phone.RamMb = model.RamMb;
            phone.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            phone.Kind = wizard.Mode == "virtual" ? "image" : "adb";
            phone.Host = wizard.Host;
            phone.Port = wizard.Port;
            phone.Serial = wizard.Serial;

            if (wizard.Mode == "virtual")
            {
                using (PhoneDialog dialog = new PhoneDialog(phone, true))
                {
                    // Cancelling the detail dialog abandons the new phone before anything is
                    // stored.
                    if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;
                    phone = dialog.Result;
                }
            }

            // The same duplicate rule as ConnectLivePhone: an existing adb phone whose endpoint
            // equals the serial is opened instead of adding a second one.
            if (phone.Kind == "adb" && !String.IsNullOrEmpty(phone.Serial))
            {
                foreach (Phone existing in Store.Load().Phones)
                    if (existing.Kind == "adb" && Adb.Endpoint(existing) == phone.Serial)
                    {
                        OpenPhone(existing.Id);
                        return;
                    }
            }

            Store.AddPhone(phone);
            Log.Write("Utworzono telefon " + phone.Name);
            RebuildCards();
            SetStatus("Utworzono " + phone.Name);
            // The android branch can only be taken if PhoneDialog returned a phone of that kind,
            // since the preset path sets only "image" or "adb". An image phone without a system
            // image gets a hint in the status bar instead of a start prompt.
            if (phone.Kind == "android") StartPhone(phone.Id);
            else if (wizard.Mode == "live" && wizard.OpenNow) OpenPhone(phone.Id);
            else if (phone.Kind == "image" && !String.IsNullOrEmpty(phone.SystemImageId) &&
                MessageBox.Show(this, "Telefon zapisany. Uruchomić go teraz?", "XPhone", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                StartPhone(phone.Id);
            else if (phone.Kind == "image") SetStatus("Telefon wirtualny zapisany. Wgraj kompatybilny system ISO/IMG x86, aby go uruchomić.");
            }
        }

        /// <summary>
        /// VPS and android phones only get an explanation. Other kinds are edited in PhoneDialog,
        /// and a confirmed result is saved and the cards are rebuilt.
        /// </summary>
        private void EditPhone(string id)
        {
            Phone phone = Store.GetPhone(id);
            if (phone == null) return;
            if (phone.Kind == "vps")
            {
                MessageBox.Show(this, "To zdalne połączenie. System i aplikacje konfigurujesz na VPS.", "Telefon na VPS");
                return;
            }
            if (phone.Kind == "android")
            {
                MessageBox.Show(this, "To telefon XPhone OS. System i dane należą do jego niezależnej instancji. Aplikacje i ustawienia zmieniasz po otwarciu ekranu telefonu.", "XPhone OS");
                return;
            }
            using (PhoneDialog dialog = new PhoneDialog(phone))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;
                Store.UpdatePhone(dialog.Result);
                RebuildCards();
                SetStatus("Zapisano " + dialog.Result.Name);
            }
        }

        /// <summary>
        /// After confirmation, stops the phone, removes it from Store, closes any open window and
        /// rebuilds the cards. The name is read before deletion so the status message can still use
        /// it.
        /// </summary>
        private void DeletePhone(string id)
        {
            Phone phone = Store.GetPhone(id);
            if (phone == null) return;
            DialogResult result = MessageBox.Show(this,
                "Usunąć telefon " + phone.Name + "? Jego dysk lokalny zostanie skasowany. Obraz w bibliotece zostaje.",
                "Usuń telefon", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            PhoneService.Stop(id);
            Store.DeletePhone(id);
            CloseWindow(id);
            RebuildCards();
            SetStatus("Usunięto " + phone.Name);
        }

        /// <summary>
        /// Only phones that are not vps, android or adb reach the image picker. Store.Flash records
        /// the chosen image. IsAlive picks a status telling the user whether a restart is needed to
        /// boot the new image.
        /// </summary>
        private void FlashPhone(string id)
        {
            Phone phone = Store.GetPhone(id);
            if (phone == null) return;
            if (phone.Kind == "vps")
            {
                MessageBox.Show(this, "To zdalne połączenie. System i aplikacje konfigurujesz na VPS.", "Telefon na VPS");
                return;
            }
            if (phone.Kind == "android")
            {
                MessageBox.Show(this, "Ten telefon korzysta z gotowego Android/Linux. Własny ISO uruchom w osobnym telefonie przez USB / własny ISO. APK instalujesz po otwarciu telefonu.", "XPhone OS");
                return;
            }
            if (phone.Kind == "adb")
            {
                MessageBox.Show(this,
                    "Na telefon podłączony przez ADB nie wgrywam obrazu systemu, żeby go nie uszkodzić.\n\n" +
                    "Otwórz go i zainstaluj aplikację albo utwórz telefon z własnym systemem i wgraj na niego ISO lub IMG.",
                    "Wgraj system", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (FlashDialog dialog = new FlashDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Store.Flash(id, dialog.SelectedImageId);
                bool online = PhoneService.IsAlive(id);
                SetStatus(online ? "System wgrany. Zatrzymaj i uruchom telefon, aby wystartował z nowego obrazu." : "System wgrany. Uruchom telefon, aby go zobaczyć.");
                RebuildCards();
            }
        }

        /// <summary>
        /// Acts as a toggle. A VPS phone copies its link. A running or starting image or android
        /// phone is stopped. A network ADB phone that is online is disconnected. An ADB phone
        /// without an endpoint is asked for one and opened. Otherwise the phone starts on a pool
        /// thread and opens on success.
        /// </summary>
        private void StartPhone(string id)
        {
            Phone phone = Store.GetPhone(id);
            if (phone == null) return;
            if (phone.Kind == "vps")
            {
                Clipboard.SetText(phone.RemoteUrl);
                SetStatus("Link skopiowany. Na telefonie użyj chronionego adresu HTTPS lub własnego tunelu/VPN.");
                return;
            }
            bool online = PhoneService.IsOnline(phone, lastDevices);
            // For example, an android phone that AndroidEngine reports as starting is stopped here
            // even though the scan shows it offline, which is what the card's "Anuluj" button
            // relies on.
            if ((online || AndroidEngine.IsStarting(phone.Id) || (phone.Kind == "android" && AndroidEngine.IsRunning(phone.Id))) && (phone.Kind == "image" || phone.Kind == "android"))
            {
                PhoneService.Stop(phone.Id);
                SetStatus("Zatrzymano " + phone.Name);
                ApplyStates();
                return;
            }
            if (online && phone.Kind == "adb" && !Adb.IsUsb(phone))
            {
                PhoneService.StopAdb(phone);
                SetStatus("Rozłączono " + phone.Name);
                ProbeSoon();
                return;
            }
            if (phone.Kind == "adb" && String.IsNullOrWhiteSpace(Adb.Endpoint(phone)))
            {
                using (PhoneWizard wizard = PhoneWizard.ForConnect())
                {
                    if (wizard.ShowDialog(this) != DialogResult.OK) return;
                    phone.Serial = wizard.Serial;
                    phone.Host = wizard.Host;
                    phone.Port = wizard.Port;
                    Store.UpdatePhone(phone);
                    OpenPhone(phone.Id);
                    ProbeSoon();
                    return;
                }
            }
            SetStatus("Uruchamiam " + phone.Name + "...");
            // The phone object loaded above is captured. Edits made to the stored record while the
            // start runs are not seen by this start.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string detail = "";
                bool ok = false;
                try { ok = PhoneService.Start(phone, out detail); }
                catch (Exception ex) { detail = ex.Message; }
                if (IsDisposed) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    // A nonempty detail wins over the generic text. A failure also shows a warning
                    // box. The device probe and repaint run on both paths.
                    SetStatus(String.IsNullOrEmpty(detail) ? (ok ? "Gotowe" : "Nie uruchomiono") : detail);
                    if (!ok) MessageBox.Show(this, detail, "Start telefonu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    ProbeSoon();
                    ApplyStates();
                    if (ok) OpenPhone(id);
                });
            });
        }

        /// <summary>
        /// Clears the in-flight flag and runs a tick at once, so a scan starts without waiting up
        /// to 2 s. The tick counter also advances.
        /// </summary>
        private void ProbeSoon()
        {
            probing = false;
            OnTick(this, EventArgs.Empty);
        }

        private void OpenPhone(string id)
        {
            Phone p = Store.GetPhone(id);
            if (p != null && p.Kind == "vps")
            {
                string u = p.RemoteUrl ?? "";
                if (!u.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                {
                    if (!String.IsNullOrEmpty(u)) Process.Start(u);
                    return;
                }
            }
            PhoneWindow existing;
            if (windows.TryGetValue(id, out existing) && existing != null && !existing.IsDisposed)
            {
                existing.WindowState = FormWindowState.Normal;
                existing.BringToFront();
                return;
            }
            var window = new PhoneWindow(id);
            windows[id] = window;
            // Removing the entry on close lets a later OpenPhone create a fresh window for the
            // same id.
            window.FormClosed += delegate { windows.Remove(id); };
            window.Show(this);
        }

        /// <summary>
        /// Closing raises the window's FormClosed handler, which also removes the dictionary entry.
        /// </summary>
        private void CloseWindow(string id)
        {
            PhoneWindow w;
            if (windows.TryGetValue(id, out w) && w != null && !w.IsDisposed) w.Close();
        }

        /// <summary>
        /// Reloads the image grid from Store. Images whose file is missing stay listed, with a
        /// marker appended to the displayed path. Each row's Tag holds the image id for
        /// RemoveSystem.
        /// </summary>
        private void FillSystems()
        {
            if (grid == null) return;
            grid.Rows.Clear();
            foreach (SystemImage image in Store.Load().Images)
            {
                string path = image.FilePath;
                if (!File.Exists(path)) path = path + "   (brak pliku)";
                int row = grid.Rows.Add(image.Name, image.Kind, Theme.FormatSize(image.SizeBytes), path);
                grid.Rows[row].Tag = image.Id;
            }
        }

        /// <summary>
        /// Lets the user pick an image file and registers it through Store.ImportImage. Import
        /// errors are shown as a warning and leave the grid unchanged.
        /// </summary>
        private void ImportSystem()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Import obrazu systemu";
            dialog.Filter = "Obrazy systemu|*.iso;*.img;*.qcow2;*.raw;*.zip|Wszystkie pliki|*.*";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                SystemImage image = Store.ImportImage(dialog.FileName);
                FillSystems();
                SetStatus("Dodano system " + image.Name);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Removes the first selected row's image from the library after confirmation. Cards are
        /// rebuilt too, because their detail text shows image names.
        /// </summary>
        private void RemoveSystem()
        {
            if (grid.SelectedRows.Count == 0) return;
            string id = grid.SelectedRows[0].Tag as string;
            if (string.IsNullOrEmpty(id)) return;
            DialogResult result = MessageBox.Show(this,
                "Usunąć obraz z biblioteki? Plik, który sam wskazałeś, nie zostanie skasowany.",
                "Systemy", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            Store.DeleteImage(id, true);
            FillSystems();
            RebuildCards();
        }

        private void OpenSite(string url)
        {
            try { Process.Start(url); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        }

        /// <summary>
        /// Keeps the status bar on one line: null becomes empty, text is cut to 220 characters, and
        /// CR/LF become spaces. A 300-character error shows only its first 220 characters.
        /// </summary>
        private void SetStatus(string text)
        {
            if (text == null) text = "";
            if (text.Length > 220) text = text.Substring(0, 220);
            statusLabel.Text = text.Replace("\r", " ").Replace("\n", " ");
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+N opens the same create flow as the "Stwórz telefon" button, from any section,
            // and marks the key as handled.
            if (keyData == (Keys.Control | Keys.N))
            {
                CreateAndroidPhone();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the timer so no tick, and no new device scan, starts after the window has
            // closed.
            timer.Stop();
            base.OnFormClosed(e);
        }
    }
}
