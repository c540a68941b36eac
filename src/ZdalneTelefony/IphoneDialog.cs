/*
 * Builds a fixed-size window that drives a USB-connected iPhone through IphoneClient. Detect fills
 * the shared found list and the devices combo box in the same order, and every device action maps
 * the combo's SelectedIndex back into found through Selected. Each button handler shows a muted
 * progress text in info, calls one blocking IphoneClient method, then shows the result, or on any
 * exception shows its message in the warning color. WDA actions create a session for the address
 * in wdaUrl on first use and cache it in wdaSessionId, dropping it on failure or when the address
 * changes. A 700 ms timer keeps pulling screenshots into the live picture box until stopped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZdalneTelefony {
    // Okno obslugi iPhone'a (bez Maca): wykrywanie, dane, diagnostyka,
    // instalacja/backup/apps/syslog/audyt oraz — z WDA — wybudzanie i wpisanie PIN-u.
    // Ekran jest pobierany bezposrednio z telefonu po USB, wiec widac
    // takze ekran blokady i PIN.
    public class IphoneDialog : Form {
        ComboBox devices;
        TextBox wdaUrl, pinBox;
        Label info;
        PictureBox live;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so each RefreshLive screenshot call blocks the
        /// window while it runs.
        /// </summary>
        System.Windows.Forms.Timer liveTimer;
        FlatButton viewBtn;
        /// <summary>
        /// Index-aligned with devices.Items; Detect replaces it wholesale, and both Selected and
        /// RefreshLive depend on that alignment, each with its own bounds check.
        /// </summary>
        List<IphoneDevice> found = new List<IphoneDevice>();
        /// <summary>
        /// Cached WDA session id; null or empty means WdaSession creates a new one on the next WDA
        /// action.
        /// </summary>
        string wdaSessionId;

        public IphoneDialog() {
            Text = "XPhone · Podłącz iPhone";
            ClientSize = new Size(560, 920);
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(9.5f, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            Icon = Theme.MakeIcon();

            var title = new Label { Text = "Obsługa iPhone", Font = Theme.Ui(19, true), Bounds = new Rectangle(24, 18, 510, 36) };
            Controls.Add(title);
            var subtitle = new Label {
                Text = "Bez Maca: wykrywanie, dane, zrzuty, instalacja IPA, backup, logi i " +
                       "podgląd ekranu (także ekranu blokady). Pełne sterowanie wymaga WDA (Mac).",
                ForeColor = Theme.Muted, Bounds = new Rectangle(24, 60, 510, 44)
            };
            Controls.Add(subtitle);

            var detectBtn = new FlatButton { Text = "Wykryj urządzenia", Bounds = new Rectangle(24, 112, 170, 38) };
            detectBtn.Click += delegate { Detect(); };
            Controls.Add(detectBtn);
            var installBtn = new FlatButton { Text = "Pobierz libimobiledevice", Bounds = new Rectangle(204, 112, 210, 38) };
            // Any failure to open the download page is swallowed, so the button then simply does
            // nothing.
            installBtn.Click += delegate {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "https://libimobiledevice-builds.example/releases/suite-exe-695db75") { UseShellExecute = true }); }
                catch { }
            };
            Controls.Add(installBtn);

            AddLabel("Wykryte iPhone'y", 24, 158);
            devices = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Bounds = new Rectangle(24, 180, 510, 28)
            };
            Theme.StyleInput(devices);
            Controls.Add(devices);

            var pairBtn = new FlatButton { Text = "Sparuj (zaufaj)", Bounds = new Rectangle(24, 220, 160, 38) };
            pairBtn.Click += delegate { DoPair(); };
            Controls.Add(pairBtn);
            var shotBtn = new FlatButton { Text = "Zrzut ekranu", Bounds = new Rectangle(194, 220, 160, 38) };
            shotBtn.Click += delegate { DoScreenshot(); };
            Controls.Add(shotBtn);
            var ipaBtn = new FlatButton { Text = "Zainstaluj IPA", Bounds = new Rectangle(364, 220, 170, 38) };
            ipaBtn.Click += delegate { DoInstall(); };
            Controls.Add(ipaBtn);
            var backupBtn = new FlatButton { Text = "Backup", Bounds = new Rectangle(24, 268, 118, 38) };
            backupBtn.Click += delegate { DoBackup(); };
            Controls.Add(backupBtn);
            var appsBtn = new FlatButton { Text = "Lista aplikacji", Bounds = new Rectangle(152, 268, 152, 38) };
            appsBtn.Click += delegate { DoApps(); };
            Controls.Add(appsBtn);
            var logBtn = new FlatButton { Text = "Syslog 4 s", Bounds = new Rectangle(314, 268, 122, 38) };
            logBtn.Click += delegate { DoSyslog(); };
            Controls.Add(logBtn);
            var auditBtn = new FlatButton { Text = "Audyt", Bounds = new Rectangle(446, 268, 88, 38) };
            auditBtn.Click += delegate { DoAudit(); };
            Controls.Add(auditBtn);

            AddLabel("Sterowanie przez Maca (WDA) — adres i PIN", 24, 314);
            wdaUrl = new TextBox { Text = "http://192.168.1.50:8100", Bounds = new Rectangle(24, 336, 330, 28) };
            Theme.StyleInput(wdaUrl); Controls.Add(wdaUrl);
            wdaUrl.TextChanged += delegate { wdaSessionId = null; }; // sesja WDA należy do serwera pod tym adresem
            // MaxLength caps the PIN at six characters, and PasswordChar masks what is typed.
            pinBox = new TextBox { PasswordChar = '●', MaxLength = 6, Bounds = new Rectangle(364, 336, 170, 28) };
            Theme.StyleInput(pinBox); Controls.Add(pinBox);

            var wakeBtn = new FlatButton { Text = "Wybudź", Bounds = new Rectangle(24, 374, 120, 38) };
            wakeBtn.Click += delegate { DoWake(); };
            Controls.Add(wakeBtn);
            var unlockBtn = new FlatButton { Text = "Odblokuj (wpisz PIN)", Bounds = new Rectangle(154, 374, 200, 38) };
            unlockBtn.Click += delegate { DoUnlock(); };
            Controls.Add(unlockBtn);
            var unlockHint = new Label {
                Text = "Wymaga WDA na Macu. PIN zostanie wpisany na ekranie blokady — musisz znać PIN. " +
                       "Bez PIN-u odblokowanie jest niemożliwe.",
                ForeColor = Theme.Muted, Bounds = new Rectangle(24, 420, 510, 34)
            };
            Controls.Add(unlockHint);

            AddLabel("Podgląd ekranu (bez Maca — pokazuje też ekran blokady)", 24, 460);
            live = new PictureBox {
                Bounds = new Rectangle(24, 482, 510, 240), BackColor = Color.Black,
                SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(live);

            viewBtn = new FlatButton { Text = "▶ Podgląd na żywo", Primary = true, Bounds = new Rectangle(24, 732, 250, 38) };
            viewBtn.Click += delegate { ToggleLive(); };
            Controls.Add(viewBtn);
            info = new Label { ForeColor = Theme.Muted, Bounds = new Rectangle(24, 780, 510, 84) };
            Controls.Add(info);

            var close = new FlatButton { Text = "Zamknij", Bounds = new Rectangle(394, 872, 140, 38) };
            // Stops the preview timer before closing; FormClosed stops it too, so closing by other
            // means also halts the screenshots.
            close.Click += delegate { StopLive(); Close(); };
            Controls.Add(close);

            liveTimer = new System.Windows.Forms.Timer();
            liveTimer.Interval = 700;
            liveTimer.Tick += delegate { RefreshLive(); };
            FormClosed += delegate { StopLive(); };
            Load += delegate { Theme.UseDarkTitle(this); };

            // The startup hint depends on IphoneClient.Available: either where to unpack the
            // tools, or how to connect and detect the phone.
            if (!IphoneClient.Available) {
                info.Text = "Brak narzędzi libimobiledevice. Pobierz pakiet przyciskiem " +
                            "„Pobierz libimobiledevice” i rozpakuj zawartość do tools/libimobiledevice.";
                info.ForeColor = Theme.Warn;
            } else {
                info.Text = "Podłącz iPhone kablem USB, kliknij „Wykryj urządzenia”. Jeśli nie widzi " +
                            "telefonu, zainstaluj iTunes (sterownik Apple Mobile Device) i odblokuj go.";
            }
        }

        void AddLabel(string text, int x, int y) {
            Controls.Add(new Label {
                Text = text, ForeColor = Theme.Muted, Bounds = new Rectangle(x, y, 510, 20)
            });
        }

        /// <summary>
        /// Throws with a user-facing message when nothing is selected (SelectedIndex -1 after an
        /// empty Detect); every caller catches it and shows it in info, so no device call is made.
        /// </summary>
        IphoneDevice Selected() {
            int i = devices.SelectedIndex;
            if (i < 0 || i >= found.Count) throw new InvalidOperationException("Najpierw wybierz urządzenie z listy.");
            return found[i];
        }

        /// <summary>
        /// Trims the address and rejects an empty one, then reuses the cached session; only the
        /// first WDA action after a reset calls WdaCreateSession.
        /// </summary>
        string WdaSession() {
            string url = wdaUrl.Text.Trim();
            if (url.Length == 0) throw new InvalidOperationException("Podaj adres WDA (np. http://192.168.1.50:8100).");
            if (string.IsNullOrEmpty(wdaSessionId)) wdaSessionId = IphoneClient.WdaCreateSession(url);
            return wdaSessionId;
        }

        void DoWake() {
            try {
                // C# evaluates arguments left to right, so the URL is read before WdaSession may
                // create a session for that same URL.
                IphoneClient.WdaWake(wdaUrl.Text.Trim(), WdaSession());
                info.ForeColor = Theme.Muted; info.Text = "Wybudzono ekran.";
            } catch (Exception e) { wdaSessionId = null; info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        /// <summary>
        /// Needs the screen size in pixels for WdaUnlock, taken from the preview or from a one-off
        /// screenshot.
        /// </summary>
        void DoUnlock() {
            try {
                string pin = pinBox.Text.Trim();
                if (pin.Length == 0) { info.Text = "Wpisz PIN."; info.ForeColor = Theme.Warn; return; }
                // Rozmiar ekranu przekazywany przy wpisywaniu PIN-u.
                int w = 0, h = 0;
                // If the preview has already shown a frame, its pixel size is reused and no extra
                // screenshot is taken.
                if (live.Image != null) { w = live.Image.Width; h = live.Image.Height; }
                else {
                    string tmp = Path.Combine(AppPaths.Data, "iphone-size.png");
                    // Without a preview frame this needs a selected device; otherwise Selected
                    // throws and the unlock stops with the "choose a device" message.
                    IphoneClient.Screenshot(Selected().Udid, tmp);
                    // The image is disposed before File.Delete because Image.FromFile keeps the
                    // file locked while the image is alive.
                    using (Image shot = Image.FromFile(tmp)) { w = shot.Width; h = shot.Height; }
                    File.Delete(tmp);
                }
                info.ForeColor = Theme.Muted; info.Text = "Wpisywanie PIN-u…";
                IphoneClient.WdaUnlock(wdaUrl.Text.Trim(), WdaSession(), pin, w, h);
                // The PIN box is cleared only after WdaUnlock returns; if it throws, the typed PIN
                // stays for a retry and the session is dropped.
                pinBox.Text = "";
                info.Text = "Wpisano PIN — telefon powinien się odblokować.";
            } catch (Exception e) { wdaSessionId = null; info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        void Detect() {
            try {
                // Stops the preview first because found is about to be replaced, and the old index
                // could point at a different device.
                StopLive();
                info.ForeColor = Theme.Muted; info.Text = "Wykrywanie…";
                found = IphoneClient.Detect();
                devices.Items.Clear();
                foreach (var d in found) devices.Items.Add(d.Display);
                // Selects the first device, or -1 when none are found, which makes every later
                // Selected call throw.
                devices.SelectedIndex = found.Count > 0 ? 0 : -1;
                // For example, three devices give "Wykryto 3 urządzeń".
                info.Text = found.Count == 0
                    ? "Nie wykryto iPhone'ów. Sprawdź kabel, sterownik Apple Mobile Device (iTunes) i czy telefon jest odblokowany."
                    : "Wykryto " + found.Count + " urządzeń. Wybierz z listy.";
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        void DoPair() {
            try {
                var d = Selected();
                info.ForeColor = Theme.Muted; info.Text = "Parowanie… zatwierdź zaufanie na telefonie.";
                IphoneClient.Pair(d.Udid);
                info.Text = "Sparowano. Na telefonie zatwierdź zaufanie temu komputerowi.";
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        void DoScreenshot() {
            try {
                var d = Selected();
                // The suggested file name carries the current local time down to the second, so
                // repeated captures don't collide.
                using (var sfd = new SaveFileDialog { Filter = "PNG|*.png",
                       FileName = "iphone-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png" }) {
                    // Cancelling returns without touching the info label.
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    info.ForeColor = Theme.Muted; info.Text = "Pobieranie zrzutu…";
                    IphoneClient.Screenshot(d.Udid, sfd.FileName);
                    info.Text = "Zapisano: " + sfd.FileName;
                }
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        void DoInstall() {
            try {
                var d = Selected();
                using (var ofd = new OpenFileDialog { Filter = "Aplikacja iOS|*.ipa" }) {
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    info.ForeColor = Theme.Muted; info.Text = "Instalowanie " + Path.GetFileName(ofd.FileName) + "…";
                    IphoneClient.InstallIpa(d.Udid, ofd.FileName);
                    info.Text = "Zainstalowano: " + Path.GetFileName(ofd.FileName);
                }
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        void DoBackup() {
            try {
                var d = Selected();
                using (var fbd = new FolderBrowserDialog { Description = "Wybierz folder na backup" }) {
                    // Cancelling the folder picker leaves the device untouched; the backup call
                    // itself blocks the window until it returns.
                    if (fbd.ShowDialog(this) != DialogResult.OK) return;
                    info.ForeColor = Theme.Muted; info.Text = "Backup… (może potrwać minuty)";
                    IphoneClient.Backup(d.Udid, fbd.SelectedPath);
                    info.Text = "Backup zapisany w: " + fbd.SelectedPath;
                }
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        void DoApps() {
            try {
                var d = Selected();
                info.ForeColor = Theme.Muted; info.Text = "Pobieranie listy…";
                string res = IphoneClient.AppList(d.Udid);
                // Keeps the start of the list so it fits the label: a 1000-character result shows
                // characters 0–599 plus an ellipsis.
                info.Text = res.Length > 600 ? res.Substring(0, 600) + "…" : res;
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        void DoSyslog() {
            try {
                var d = Selected();
                info.ForeColor = Theme.Muted; info.Text = "Zbieranie logów (4 s)…";
                string log = IphoneClient.Syslog(d.Udid);
                // Keeps the newest end of the log instead: a 1000-character log becomes
                // Substring(400), its last 600 characters.
                string tail = log.Length > 600 ? log.Substring(log.Length - 600) : log;
                // An empty capture shows a hint instead of a blank label.
                info.Text = string.IsNullOrEmpty(tail) ? "Brak logów (urządzenie może być zablokowane po restarcie)." : tail;
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        void DoAudit() {
            try {
                var d = Selected();
                info.ForeColor = Theme.Muted; info.Text = "Audyt…";
                string res = IphoneClient.Audit(d.Udid);
                // Same truncation as the app list, but with a 700-character limit.
                info.Text = res.Length > 700 ? res.Substring(0, 700) + "…" : res;
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        // Podglad na zywo odswiezany co 0,7 s (screenshot przez USB).
        void ToggleLive() {
            try {
                // Called only for its exception, so the preview cannot start without a selected
                // device.
                Selected();
                if (liveTimer.Enabled) StopLive();
                else {
                    info.ForeColor = Theme.Muted; info.Text = "Podgląd aktywny. Ekran blokady też jest widoczny — odblokuj telefon, by zobaczyć zawartość.";
                    viewBtn.Text = "■ Zatrzymaj podgląd";
                    liveTimer.Start();
                }
            } catch (Exception e) { info.Text = e.Message; info.ForeColor = Theme.Warn; }
        }

        /// <summary>
        /// Also called when the timer is already stopped; then it only resets the button text.
        /// </summary>
        void StopLive() {
            liveTimer.Stop();
            viewBtn.Text = "▶ Podgląd na żywo";
        }

        void RefreshLive() {
            try {
                // Checks the index itself instead of calling Selected, because an exception here
                // would only be swallowed on every tick.
                IphoneDevice dev = (devices.SelectedIndex >= 0 && devices.SelectedIndex < found.Count)
                    ? found[devices.SelectedIndex] : null;
                // With no selection the tick does nothing and the timer keeps running.
                if (dev == null) return;
                string tmp = Path.Combine(AppPaths.Data, "iphone-live.png");
                IphoneClient.Screenshot(dev.Udid, tmp);
                // Wczytaj bajty, zeby nie trzymac pliku zablokowanym.
                byte[] bytes = File.ReadAllBytes(tmp);
                using (var ms = new MemoryStream(bytes))
                using (Image frame = Image.FromStream(ms)) {
                    Image img = new Bitmap(frame); // kopia: obraz z FromStream potrzebuje strumienia, ktory zaraz zostanie zamkniety
                    // The new frame is assigned before the old one is disposed, so the picture box
                    // never holds a disposed image.
                    Image old = live.Image;
                    live.Image = img;
                    if (old != null) old.Dispose();
                }
                // Every tick uses the same temp path, so a file left behind by a failed tick is
                // overwritten on the next one.
                File.Delete(tmp);
            } catch { }
        }
    }
}
