/*
 * Shows every stored phone in a read-only grid with its name, kind and live state, and opens the
 * migration, VM backup and wireless-Android dialogs. RefreshFleet rebuilds the grid from Store on
 * Load and again after each sub-dialog closes. State comes from AndroidEngine, PhoneService, or a
 * single adb device listing, depending on Kind. Each row's Tag holds the phone Id, which keeps the
 * selection across rebuilds and is handed to the openPhone callback supplied by the owner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    /// <summary>Flota w jednym widoku (nazwa, typ, stan) oraz wejście do migracji, kopii VM i Androida bez kabla.</summary>
    public class OperatorPanelDialog : Form
    {
        /// <summary>
        /// Receives a phone Id. It is called by the Open button and after a wireless phone is
        /// added, and it is also passed on to MigrationDialog.
        /// </summary>
        private readonly Action<string> openPhone;
        private readonly DataGridView grid;
        private readonly Label info;

        public OperatorPanelDialog(Action<string> openPhone)
        {
            this.openPhone = openPhone;
            Text = "XPhone · Panel operatora";
            ClientSize = new Size(900, 560);
            MinimumSize = new Size(760, 480);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10f);
            MaximizeBox = true; MinimizeBox = false; ShowInTaskbar = false;
            Icon = Theme.MakeIcon();

            var title = new Label { Text = "Panel operatora", Font = Theme.Ui(20f, true) };
            title.SetBounds(24, 18, 850, 38);
            Controls.Add(title);
            var intro = new Label { Text = "Cała flota w jednym miejscu: stan telefonów, migracja fizycznego telefonu, przenośna kopia VM i Android bez kabla.", ForeColor = Theme.Muted };
            intro.SetBounds(24, 60, 850, 24);
            Controls.Add(intro);

            var bar = new FlowLayoutPanel { BackColor = Theme.Bg, WrapContents = false };
            bar.SetBounds(24, 94, 850, 44);
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(bar);
            AddButton(bar, "Otwórz", 110, true, delegate { OpenSelected(); });
            AddButton(bar, "Odśwież", 100, false, delegate { RefreshFleet(); });
            AddButton(bar, "Migracja telefonu", 170, false, delegate { OpenMigration(); });
            AddButton(bar, "Kopia VM", 110, false, delegate { OpenBackup(); });
            AddButton(bar, "Android bez kabla (TLS)", 210, false, delegate { OpenWireless(); });

            grid = new DataGridView();
            grid.SetBounds(24, 146, 852, 350);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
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
            grid.Columns.Add("state", "Stan");
            grid.Columns["name"].FillWeight = 160f;
            grid.Columns["state"].FillWeight = 160f;
            Controls.Add(grid);

            info = new Label { ForeColor = Theme.Muted };
            info.SetBounds(24, 508, 720, 40);
            info.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(info);
            var close = new FlatButton { Text = "Zamknij" };
            close.SetBounds(756, 510, 120, 36);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.Click += delegate { Close(); };
            Controls.Add(close);

            // The fleet is loaded only once the form loads, not in the constructor.
            Load += delegate { Theme.UseDarkTitle(this); RefreshFleet(); };
        }

        private static void AddButton(Control parent, string text, int width, bool primary, EventHandler click)
        {
            // The right margin of 10 spaces the buttons in the non-wrapping flow panel.
            var b = new FlatButton { Text = text, Primary = primary, Size = new Size(width, 36), Margin = new Padding(0, 4, 10, 4) };
            b.Click += click;
            parent.Controls.Add(b);
        }

        private void RefreshFleet()
        {
            // The selected Id is captured before Rows.Clear, because clearing drops the selection.
            string selected = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as string : null;
            List<Phone> phones = Store.Load().Phones;
            List<AdbDevice> devices = new List<AdbDevice>();
            // adb is run only when the fleet has an "adb" phone and the tool exists. Any failure
            // leaves the list empty, so those phones show as disconnected rather than stopping the
            // refresh.
            if (phones.Exists(p => p.Kind == "adb") && ToolLocator.FindAdb() != null)
            {
                try { devices = Adb.Devices(); }
                catch { }
            }
            grid.Rows.Clear();
            foreach (Phone phone in phones)
            {
                // Rows.Add returns the new row's index, which is used to tag and reselect that
                // row.
                int row = grid.Rows.Add(phone.Name, KindText(phone), StateText(phone, devices));
                grid.Rows[row].Tag = phone.Id;
                if (phone.Id == selected) grid.Rows[row].Selected = true;
            }
            info.Text = phones.Count == 0 ? "Flota jest pusta. Stwórz telefon, odtwórz kopię VM albo podłącz Androida bez kabla." : "Telefonów we flocie: " + phones.Count + ".";
        }

        private static string KindText(Phone phone)
        {
            if (phone.Kind == "android") return "XPhone OS";
            if (phone.Kind == "image") return "Wirtualny (QEMU)";
            if (phone.Kind == "vps") return "VPS (zdalny Android)";
            // Every kind not matched above is shown as a live phone, labelled USB or with its adb
            // endpoint.
            return "Na żywo · " + (Adb.IsUsb(phone) ? "USB" : Adb.Endpoint(phone));
        }

        private static string StateText(Phone phone, List<AdbDevice> devices)
        {
            // Checks go from most to least specific: starting (with its stage), then ready, then
            // running but not ready, then stopped.
            if (phone.Kind == "vps") return "Połączenie";
            if (phone.Kind == "android")
            {
                if (AndroidEngine.IsStarting(phone.Id)) return "Startuje… " + AndroidEngine.Stage(phone.Id);
                if (AndroidEngine.IsReady(phone.Id)) return "Online";
                return AndroidEngine.IsRunning(phone.Id) ? "Uruchomiony, niegotowy" : "Zatrzymany";
            }
            if (phone.Kind == "image") return PhoneService.IsAlive(phone.Id) ? "Online" : "Zatrzymany";
            // A live phone is matched to the device whose serial equals its endpoint, i.e.
            // host:port for network phones or the USB serial. Other states such as "offline" are
            // shown as adb reports them, and no match means disconnected.
            string endpoint = Adb.Endpoint(phone);
            foreach (AdbDevice d in devices)
                if (d.Serial == endpoint)
                    return d.State == "device" ? "Online" : d.State == "unauthorized" ? "Nieautoryzowany (zatwierdź na telefonie)" : d.State;
            return "Rozłączony";
        }

        private void OpenSelected()
        {
            if (grid.SelectedRows.Count == 0) { info.Text = "Wybierz telefon z listy."; return; }
            string id = grid.SelectedRows[0].Tag as string;
            // A row with no Id Tag is ignored without a message.
            if (!string.IsNullOrEmpty(id)) openPhone(id);
        }

        private void OpenMigration()
        {
            // Starting a phone from the migration dialog works only when the owner is a MainForm;
            // otherwise the dialog gets null for that action.
            MainForm main = Owner as MainForm;
            Action<string> startPhone = main == null ? null : new Action<string>(main.LaunchManagedPhone);
            using (var dialog = new MigrationDialog(startPhone, openPhone)) dialog.ShowDialog(this);
            RefreshFleet();
        }

        private void OpenBackup()
        {
            using (var dialog = new VirtualBackupDialog()) dialog.ShowDialog(this);
            RefreshFleet();
        }

        private void OpenWireless()
        {
            using (var dialog = new WirelessDialog())
            {
                // Nothing is stored unless the dialog returned OK with a phone. The phone is saved
                // before the refresh so it appears in the grid, then it is opened.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;
                Store.AddPhone(dialog.Result);
                RefreshFleet();
                info.Text = "Dodano " + dialog.Result.Name + " (" + dialog.Result.Serial + ").";
                openPhone(dialog.Result.Id);
            }
        }
    }
}
