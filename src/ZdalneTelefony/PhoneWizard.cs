/*
 * A modal dialog picks a phone screen profile, then either creates it with no device attached or
 * ties it to a real Android device reached through ADB. Two panels share the same area below the
 * title: a model page with brand buttons, an owner-drawn profile list and a detail line, and a
 * live page with device detection and IP/port entry. The caller reads the outcome from the public
 * fields Model, Mode, Host, Port, Serial and OpenNow. These are set just before DialogResult
 * becomes OK and the form closes. ADB calls run on the thread pool, and their results come back to
 * the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZdalneTelefony {
    public class PhoneWizard : Form {
        /// <summary>
        /// Mirrors the selected list item through UpdateDetail, so it is null whenever nothing is
        /// selected.
        /// </summary>
        public ProfilePreset Model;
        /// <summary>
        /// Set to "virtual" by ChooseVirtual and to "live" by the later button, ApplyDevice and a
        /// successful IP connect.
        /// </summary>
        public string Mode = "virtual";
        public string Host = "";
        public int Port = 5555;
        public string Serial = "";
        /// <summary>
        /// True only after a device was chosen or connected; the "create and connect later" path
        /// leaves it false.
        /// </summary>
        public bool OpenNow;
        ListBox models;
        Label detail;
        Label title;
        Panel modelPage, livePage;
        ListBox found;
        TextBox ipBox, portBox;
        Label liveStatus;
        /// <summary>
        /// Brand whose profiles are listed; its button is drawn as Primary.
        /// </summary>
        string brand = "Samsung";
        FlatButton liveButton;
        /// <summary>
        /// When set, the dialog opens on the live page and the back and "later" buttons are hidden.
        /// </summary>
        bool connectOnly;

        public PhoneWizard() { Build(false); }

        /// <summary>
        /// Builds the connect-only variant through the private constructor.
        /// </summary>
        public static PhoneWizard ForConnect() {
            return new PhoneWizard(true);
        }

        PhoneWizard(bool connectOnly) { this.connectOnly = connectOnly; Build(connectOnly); }

        void Build(bool connect) {
            Text = "XPhone";
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(760, 640); BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(9.5f); ShowInTaskbar = false;
            Icon = Theme.MakeIcon();
            // The switch to the live page waits for Load, after both pages exist, so ShowLive can
            // hide buttons on a fully built live page.
            Load += delegate { Theme.UseDarkTitle(this); if (connect) ShowLive(); };

            title = new Label(); title.Text = connect ? "Podłącz telefon na żywo" : "Nowy telefon"; title.Font = Theme.Ui(18, true); title.ForeColor = Theme.Text; title.SetBounds(24, 16, 500, 32); Controls.Add(title);

            // Both panels have the same bounds; toggling Visible is what switches pages.
            modelPage = new Panel(); modelPage.SetBounds(0, 56, 760, 584); modelPage.BackColor = Theme.Bg; Controls.Add(modelPage);
            livePage = new Panel(); livePage.SetBounds(0, 56, 760, 584); livePage.BackColor = Theme.Bg; livePage.Visible = false; Controls.Add(livePage);
            // Order matters: BuildModelPage ends with SelectBrand, which needs the models list,
            // detail label and liveButton it has just created.
            BuildModelPage();
            BuildLivePage();
        }

        void BuildModelPage() {
            Label hint = new Label(); hint.Text = "Wybierz markę i model. Potem zdecyduj, czy sterujesz podłączonym telefonem, czy tworzysz telefon bez podłączania czegokolwiek."; hint.ForeColor = Theme.Muted; hint.Font = Theme.Ui(9); hint.SetBounds(24, 0, 700, 36); modelPage.Controls.Add(hint);

            String[] brands = ProfilePreset.Brands();
            int bx = 24;
            for (int i = 0; i < brands.Length; i++) {
                // Tag holds the brand name; SelectBrand finds brand buttons by this Tag, since the
                // other buttons on the page have none. "Google Pixel" gets a wider button.
                FlatButton button = new FlatButton(); button.Text = brands[i]; button.Tag = brands[i]; button.SetBounds(bx, 44, brands[i] == "Google Pixel" ? 130 : 110, 34); button.Primary = brands[i] == brand;
                // A per-iteration copy, because the loop variable i is shared by all iterations
                // and a closure over brands[i] would read its final value.
                String captured = brands[i];
                button.Click += delegate { SelectBrand(captured); };
                modelPage.Controls.Add(button);
                // Buttons sit side by side with an 8 px gap, for example 24, then 24 + 110 + 8 =
                // 142.
                bx += button.Width + 8;
            }

            // Owner-drawn with a fixed 58 px row so DrawModel can paint a name line and a size
            // line per item.
            models = new ListBox(); models.SetBounds(24, 90, 712, 360); models.DrawMode = DrawMode.OwnerDrawFixed; models.ItemHeight = 58; models.BorderStyle = BorderStyle.None; models.BackColor = Theme.Card; models.ForeColor = Theme.Text; models.IntegralHeight = false;
            models.DrawItem += DrawModel;
            models.SelectedIndexChanged += delegate { UpdateDetail(); };
            modelPage.Controls.Add(models);

            detail = new Label(); detail.ForeColor = Theme.Muted; detail.Font = Theme.Ui(9); detail.SetBounds(24, 458, 712, 36); modelPage.Controls.Add(detail);

            liveButton = new FlatButton(); liveButton.Text = "Steruj na żywo"; liveButton.SetBounds(24, 508, 220, 42); liveButton.Click += delegate { ChooseLive(); }; modelPage.Controls.Add(liveButton);
            FlatButton create = new FlatButton(); create.Text = "Utwórz bez podłączania"; create.Primary = true; create.SetBounds(256, 508, 250, 42); create.Click += delegate { ChooseVirtual(); }; modelPage.Controls.Add(create);
            FlatButton cancel = new FlatButton(); cancel.Text = "Anuluj"; cancel.SetBounds(612, 508, 120, 42); cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; modelPage.Controls.Add(cancel);
            // Fills the list for the default brand and sets Model before the dialog is shown.
            SelectBrand(brand);
        }

        void BuildLivePage() {
            Label hint = new Label(); hint.Text = "Podłącz Samsunga, Xiaomi albo Pixela kablem i zaakceptuj debugowanie. Możesz też podać adres IP. iPhone nie steruje się tą drogą."; hint.ForeColor = Theme.Muted; hint.SetBounds(24, 8, 700, 40); livePage.Controls.Add(hint);
            FlatButton detect = new FlatButton(); detect.Text = "Wykryj podłączony"; detect.Primary = true; detect.SetBounds(24, 56, 190, 38); detect.Click += Detect; livePage.Controls.Add(detect);

            // Double-click reuses ConnectIp, which uses the list selection only while the IP box
            // is empty.
            found = new ListBox(); found.SetBounds(24, 108, 712, 180); found.BackColor = Theme.Card; found.ForeColor = Theme.Text; found.BorderStyle = BorderStyle.None; found.Font = Theme.Ui(10); found.DoubleClick += ConnectIp; livePage.Controls.Add(found);

            Label ipLabel = new Label(); ipLabel.Text = "Adres IP"; ipLabel.ForeColor = Theme.Muted; ipLabel.SetBounds(24, 304, 120, 20); livePage.Controls.Add(ipLabel);
            ipBox = new TextBox(); ipBox.SetBounds(24, 326, 280, 28); Theme.StyleInput(ipBox); livePage.Controls.Add(ipBox);
            Label portLabel = new Label(); portLabel.Text = "Port"; portLabel.ForeColor = Theme.Muted; portLabel.SetBounds(316, 304, 80, 20); livePage.Controls.Add(portLabel);
            portBox = new TextBox(); portBox.Text = "5555"; portBox.SetBounds(316, 326, 100, 28); Theme.StyleInput(portBox); livePage.Controls.Add(portBox);
            FlatButton ipConnect = new FlatButton(); ipConnect.Text = "Połącz i steruj"; ipConnect.Primary = true; ipConnect.SetBounds(432, 322, 160, 36); ipConnect.Click += ConnectIp; livePage.Controls.Add(ipConnect);

            liveStatus = new Label(); liveStatus.ForeColor = Theme.Warn; liveStatus.SetBounds(24, 372, 700, 48); livePage.Controls.Add(liveStatus);

            // Leaves Host, Port and Serial at their current values and reports a live phone that
            // is not opened now.
            FlatButton later = new FlatButton(); later.Text = "Utwórz i podłącz później"; later.SetBounds(24, 470, 230, 40); later.Click += delegate { Mode = "live"; OpenNow = false; DialogResult = DialogResult.OK; Close(); }; livePage.Controls.Add(later);
            FlatButton back = new FlatButton(); back.Text = "Wróć"; back.SetBounds(500, 470, 100, 40); back.Click += delegate { ShowModels(); }; livePage.Controls.Add(back);
            FlatButton cancel = new FlatButton(); cancel.Text = "Anuluj"; cancel.SetBounds(612, 470, 120, 40); cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; livePage.Controls.Add(cancel);
        }

        /// <summary>
        /// Highlights the chosen brand button, refills the list and selects its first profile. The
        /// final UpdateDetail call also covers a brand with no profiles, where nothing gets
        /// selected.
        /// </summary>
        void SelectBrand(String next) {
            brand = next;
            foreach (Control control in modelPage.Controls) {
                FlatButton button = control as FlatButton;
                if (button != null && button.Tag is String) { button.Primary = (String)button.Tag == brand; button.Invalidate(); }
            }
            models.Items.Clear();
            foreach (ProfilePreset profile in ProfilePreset.ForBrand(brand)) models.Items.Add(profile);
            if (models.Items.Count > 0) models.SelectedIndex = 0;
            // iPhone profiles cannot be driven live, so the live button is disabled and
            // relabelled.
            bool iphone = brand == "iPhone";
            liveButton.Enabled = !iphone;
            liveButton.Text = iphone ? "iPhone bez ADB" : "Steruj na żywo";
            UpdateDetail();
        }

        void UpdateDetail() {
            ProfilePreset profile = models.SelectedItem as ProfilePreset;
            Model = profile;
            if (profile == null) { detail.Text = "Wybierz model."; return; }
            String text = profile.Brand + " " + profile.Name + "   " + profile.Width + " x " + profile.Height;
            if (profile.Brand == "iPhone") text += "\nTylko profil ekranu: brak iOS i sterowania iPhone. Do startu potrzebny system x86.";
            else text += "\nProfil ekranu, nie ROM marki. Wirtualny potrzebuje własnego obrazu systemu x86.";
            detail.Text = text;
        }

        void DrawModel(object sender, DrawItemEventArgs e) {
            // Index is negative when the list has no items, so there is nothing to draw.
            if (e.Index < 0) return;
            ProfilePreset profile = (ProfilePreset)models.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color fill = selected ? Color.FromArgb(28, 58, 48) : Theme.Card;
            using (SolidBrush brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, e.Bounds);
            // Accent stripe inset 10 px top and bottom: on a 58 px row it is 38 px tall.
            if (selected) using (SolidBrush stripe = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(stripe, e.Bounds.X, e.Bounds.Y + 10, 3, e.Bounds.Height - 20);
            // Two text rows at offsets 6 and 28 fit inside the 58 px item height.
            TextRenderer.DrawText(e.Graphics, profile.Name, Theme.Ui(11, true), new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 6, e.Bounds.Width - 24, 24), Theme.Text, TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(e.Graphics, profile.Width + " x " + profile.Height + "    " + profile.Dpi + " dpi (profil)", Theme.Ui(8.5f), new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 28, e.Bounds.Width - 24, 20), Theme.Muted, TextFormatFlags.Default);
        }

        void ChooseVirtual() { if (Model == null) { detail.Text = "Najpierw wybierz model."; return; } Mode = "virtual"; OpenNow = false; DialogResult = DialogResult.OK; Close(); }
        void ChooseLive() {
            // Returns without a message when no model is selected, unlike ChooseVirtual.
            if (Model == null) return;
            if (Model.Brand == "iPhone") detail.Text = "iPhone można utworzyć bez podłączania. Sterowanie na żywo jest dla Samsunga, Xiaomi i Pixela.";
            else ShowLive();
        }
        void ShowLive() { title.Text = "Steruj na żywo"; modelPage.Visible = false; livePage.Visible = true; if (connectOnly) HideLaterButton(); }
        /// <summary>
        /// Finds the buttons by their visible text, so renaming either label in BuildLivePage stops
        /// them from being hidden.
        /// </summary>
        void HideLaterButton() { foreach (Control control in livePage.Controls) { FlatButton button = control as FlatButton; if (button != null && button.Text == "Utwórz i podłącz później") button.Visible = false; if (button != null && button.Text == "Wróć" && connectOnly) button.Visible = false; } }
        /// <summary>
        /// Restores the model-page title that ShowLive replaced.
        /// </summary>
        void ShowModels() { title.Text = "Nowy telefon"; livePage.Visible = false; modelPage.Visible = true; }

        void Detect(object sender, EventArgs e) {
            liveStatus.Text = "Szukam telefonu...";
            // Adb.Devices runs off the UI thread. An exception is turned into a status message
            // instead of reaching the thread pool.
            ThreadPool.QueueUserWorkItem(delegate(Object unused) {
                List<AdbDevice> devices = new List<AdbDevice>();
                String error = null;
                try { devices = Adb.Devices(); }
                catch (Exception ex) { error = ex.Message; }
                // The form may have closed while ADB was running, and BeginInvoke needs a live
                // handle.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate {
                    found.Items.Clear();
                    if (error != null) { liveStatus.Text = error; return; }
                    int count = 0;
                    foreach (AdbDevice device in devices) {
                        // Devices in other states are skipped. Unauthorized ones stay listed so
                        // ConnectIp can tell the user to accept debugging.
                        if (device.State != "device" && device.State != "unauthorized") continue;
                        found.Items.Add(device); count++;
                    }
                    if (count == 0) liveStatus.Text = "Nie widzę telefonu. Podłącz kabel i włącz debugowanie USB albo wpisz adres IP.";
                    else liveStatus.Text = "Wybierz telefon z listy i kliknij Połącz, albo kliknij dwukrotnie pozycję.";
                    if (found.Items.Count > 0) found.SelectedIndex = 0;
                });
            });
        }

        void ConnectIp(object sender, EventArgs e) {
            // Text in the IP box takes priority; the list selection counts only when the box is
            // blank.
            AdbDevice selected = string.IsNullOrWhiteSpace(ipBox.Text) ? found.SelectedItem as AdbDevice : null;
            if (selected != null && selected.State == "device") {
                ApplyDevice(selected);
                return;
            }
            if (selected != null && selected.State == "unauthorized") {
                liveStatus.Text = "Zaakceptuj debugowanie na ekranie telefonu i wykryj go jeszcze raz."; return;
            }
            String host = (ipBox.Text ?? "").Trim();
            int port;
            // A missing, non-numeric or out-of-range port falls back to 5555, so "abc" or "70000"
            // both become 5555.
            if (!int.TryParse(portBox.Text, out port) || port < 1 || port > 65535) port = 5555;
            // Checked after the port is parsed; an empty host with no usable selection stops here.
            if (host.Length == 0) { liveStatus.Text = "Wybierz wykryty telefon albo wpisz adres IP."; return; }
            liveStatus.Text = "Łączę...";
            // The trimmed host and parsed port are captured locals, so later edits to the text
            // boxes do not affect this attempt.
            ThreadPool.QueueUserWorkItem(delegate {
                bool ok = false; string message = "";
                try { ok = Adb.Connect(host, port, out message); } catch (Exception ex) { message = ex.Message; }
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate {
                    if (!ok) { liveStatus.Text = string.IsNullOrEmpty(message) ? "Nie udało się połączyć." : message; return; }
                    // On success the serial takes the host:port form, matching what ApplyDevice
                    // splits apart.
                    Host = host; Port = port; Serial = host + ":" + port; Mode = "live"; OpenNow = true; DialogResult = DialogResult.OK; Close();
                });
            });
        }

        /// <summary>
        /// A serial containing ':' is treated as a network address and split into host and port.
        /// For example, "dev:7000" gives Host "dev" and Port 7000. A non-numeric port piece leaves
        /// Port at its previous value. A serial without a colon, such as a USB device's, clears
        /// Host.
        /// </summary>
        void ApplyDevice(AdbDevice device) {
            Serial = device.Serial;
            if (device.Serial.IndexOf(':') >= 0) {
                String[] pieces = device.Serial.Split(new char[] { ':' });
                Host = pieces[0];
                int value;
                if (pieces.Length > 1 && int.TryParse(pieces[1], out value)) Port = value;
            } else Host = "";
            Mode = "live"; OpenNow = true; DialogResult = DialogResult.OK; Close();
        }
    }
}
