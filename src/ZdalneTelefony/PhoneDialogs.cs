/*
 * Three modal dialogs collect phone settings, and the caller reads public fields after
 * DialogResult.OK. CreatePhoneDialog builds a new "android" Phone from a name, catalog system,
 * screen profile, RAM and disk, or instead sets Advanced to route to the USB/ISO path. PhoneDialog
 * edits a deep copy of an existing phone and shows only the fields that match its Kind.
 * FlashDialog returns the Id of a library image. Field, Amounts and Amount on CreatePhoneDialog
 * are shared: sizes appear as "N unit" strings that Amount parses back into numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    /// <summary>Stworzenie telefonu XPhone OS (zarządzany Android) albo przejście do USB / własnego ISO.</summary>
    public class CreatePhoneDialog : Form
    {
        /// <summary>
        /// Set only by Create; it stays null after cancel or the Advanced button.
        /// </summary>
        public Phone Result;
        /// <summary>
        /// The Advanced button also closes with OK and leaves Result null, so a caller must check
        /// this before reading Result.
        /// </summary>
        public bool Advanced;
        private readonly TextBox name = new TextBox();
        private readonly ComboBox system = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox model = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox ram;
        private readonly ComboBox storage;
        private readonly Label info = new Label();

        public CreatePhoneDialog()
        {
            Text = "XPhone · Stwórz telefon";
            ClientSize = new Size(640, 500);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Icon = Theme.MakeIcon(); ShowInTaskbar = false;
            Label title = new Label { Text = "Stwórz telefon", Font = Theme.Ui(20, true) }; title.SetBounds(24, 18, 592, 38); Controls.Add(title);
            Label intro = new Label { Text = "ElvoVel przygotuje Android z pulpitem XPhone i własnym dyskiem — bez kabla i bez wybierania ISO. Pierwszy start pobiera wybrany system.", ForeColor = Theme.Muted }; intro.SetBounds(24, 60, 592, 44); Controls.Add(intro);

            name.Text = "Mój telefon";
            Field(this, "Nazwa", name, 24, 112, 592);
            List<ReadySystem> systems = SystemCatalog.All();
            system.DisplayMember = "Title";
            foreach (ReadySystem s in systems) system.Items.Add(s);
            ReadySystem preferred = SystemCatalog.FindOrDefault(null);
            // If the preferred system is not in the list, FindIndex gives -1 and nothing is
            // selected; Create then falls back to the default again.
            system.SelectedIndex = preferred == null ? -1 : systems.FindIndex(s => s.Id == preferred.Id);
            Field(this, "System", system, 24, 176, 592);
            foreach (ProfilePreset profile in ProfilePreset.All()) model.Items.Add(profile);
            model.SelectedIndex = ProfilePreset.DefaultIndex();
            Field(this, "Model (profil ekranu)", model, 24, 240, 592);
            // The RAM list starts with the default profile's RamMb, and Amounts inserts it if it
            // is not one of the three presets.
            ram = Amounts(new[] { 2048, 3072, 4096 }, ((ProfilePreset)model.SelectedItem).RamMb, "MB");
            Field(this, "Pamięć RAM", ram, 24, 304, 284);
            storage = Amounts(new[] { 8, 16, 32, 64 }, 16, "GB");
            Field(this, "Dysk telefonu", storage, 332, 304, 284);
            // Changing the profile selects its RAM by matching the displayed text, so RamMb 3072
            // selects "3072 MB".
            model.SelectedIndexChanged += delegate { ram.SelectedItem = ((ProfilePreset)model.SelectedItem).RamMb + " MB"; };

            info.ForeColor = Theme.Muted; info.Text = "Masz telefon na kablu albo własny obraz ISO/IMG? Wybierz USB / własny ISO."; info.SetBounds(24, 376, 592, 44); Controls.Add(info);
            FlatButton advanced = new FlatButton { Text = "USB / własny ISO" }; advanced.SetBounds(24, 440, 180, 40); advanced.Click += delegate { Advanced = true; DialogResult = DialogResult.OK; Close(); }; Controls.Add(advanced);
            FlatButton cancel = new FlatButton { Text = "Anuluj" }; cancel.SetBounds(336, 440, 120, 40); cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);
            FlatButton create = new FlatButton { Text = "Stwórz telefon", Primary = true }; create.SetBounds(466, 440, 150, 40); create.Click += Create; Controls.Add(create);
            // Enter runs Create, which validates the name before closing.
            AcceptButton = create;
            Load += delegate { Theme.UseDarkTitle(this); };
        }

        private void Create(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(name.Text)) { info.ForeColor = Theme.Warn; info.Text = "Podaj nazwę telefonu."; return; }
            ProfilePreset profile = (ProfilePreset)model.SelectedItem;
            ReadySystem chosen = system.SelectedItem as ReadySystem ?? SystemCatalog.FindOrDefault(null);
            // RAM and disk are read back from their "N unit" strings, and CreatedAt is local time
            // formatted as text.
            Phone phone = new Phone { Id = Store.NewId(), Kind = "android", Name = name.Text.Trim(), Brand = profile.Brand, Profile = profile.Name, Width = profile.Width, Height = profile.Height, Dpi = profile.Dpi, RamMb = Amount(ram), StorageGb = Amount(storage), CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            // OSVariant stays unset when the catalog offers no system at all.
            if (chosen != null) phone.OSVariant = chosen.Id;
            Result = phone;
            DialogResult = DialogResult.OK; Close();
        }

        internal static void Field(Control parent, string text, Control input, int x, int y, int w)
        {
            Label label = new Label { Text = text, ForeColor = Theme.Muted, Font = Theme.Ui(8.5f) }; label.SetBounds(x, y, w, 20); parent.Controls.Add(label);
            // The input sits 22 px below its label and is 28 px tall, so one field uses 50 px;
            // callers step 64 px between rows.
            input.SetBounds(x, y + 22, w, 28); Theme.StyleInput(input); parent.Controls.Add(input);
        }

        /// <summary>Lista wielkości („2048 MB”); bieżąca wartość spoza listy zostaje na niej.</summary>
        internal static ComboBox Amounts(int[] values, int current, string unit)
        {
            List<int> list = new List<int>(values);
            // A positive current value not in the presets is added and sorted in. For example,
            // {2048, 3072, 4096} with 2560 becomes 2048, 2560, 3072, 4096 with index 1 selected. A
            // value of 0 or below is not added, and selection falls to index 0.
            if (current > 0 && !list.Contains(current)) { list.Add(current); list.Sort(); }
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (int v in list) box.Items.Add(v + " " + unit);
            box.SelectedIndex = Math.Max(0, list.IndexOf(current));
            return box;
        }

        /// <summary>
        /// Takes the number before the first space, so "2048 MB" gives 2048. It relies on a
        /// selected item built by Amounts.
        /// </summary>
        internal static int Amount(ComboBox box) { return int.Parse(((string)box.SelectedItem).Split(' ')[0]); }
    }

    /// <summary>Ustawienia telefonu wirtualnego (QEMU) lub na żywo (ADB); Result to zmieniona kopia.</summary>
    public class PhoneDialog : Form
    {
        /// <summary>
        /// Null unless Save succeeds; the phone passed in is never modified.
        /// </summary>
        public Phone Result;
        private readonly Phone phone;
        private readonly TextBox name = new TextBox();
        private readonly ComboBox model = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox notes = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };
        private readonly List<ProfilePreset> presets = ProfilePreset.All();
        /// <summary>
        /// Parallel to the image combo's items; index 0 is "" for "no system".
        /// </summary>
        private readonly List<string> imageIds = new List<string>();
        /// <summary>
        /// These controls are created only for the matching Kind, and Save uses their null checks
        /// to know which fields to copy back.
        /// </summary>
        private ComboBox ram, storage, image;
        private CheckBox bootFromDisk, saveToImage;
        private TextBox host, port;

        public PhoneDialog(Phone phone, bool isNew = false)
        {
            this.phone = phone;
            bool virtualPhone = phone.Kind == "image";
            Text = "XPhone · " + (isNew ? "Nowy telefon" : "Edytuj telefon");
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Icon = Theme.MakeIcon(); ShowInTaskbar = false;
            Label title = new Label { Text = isNew ? "Nowy telefon wirtualny" : "Edytuj telefon", Font = Theme.Ui(20, true) }; title.SetBounds(24, 18, 592, 38); Controls.Add(title);

            name.Text = phone.Name;
            CreatePhoneDialog.Field(this, "Nazwa", name, 24, 68, 592);
            foreach (ProfilePreset profile in presets) model.Items.Add(profile);
            // A phone whose brand and profile are not among the presets gets no selection, and
            // Save then keeps its existing screen values.
            model.SelectedIndex = presets.FindIndex(p => p.Brand == phone.Brand && p.Name == phone.Profile);
            CreatePhoneDialog.Field(this, "Model (profil ekranu)", model, 24, 132, 592);
            // Running y coordinate; each section adds its height, and the final value sizes the
            // form.
            int top = 196;
            if (virtualPhone)
            {
                ram = CreatePhoneDialog.Amounts(new[] { 1024, 2048, 3072, 4096, 6144, 8192 }, phone.RamMb, "MB");
                CreatePhoneDialog.Field(this, "Pamięć RAM", ram, 24, top, 284);
                storage = CreatePhoneDialog.Amounts(new[] { 8, 16, 32, 64, 128 }, phone.StorageGb, "GB");
                CreatePhoneDialog.Field(this, "Dysk dla ISO", storage, 332, top, 284);
                image = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                image.Items.Add("Bez systemu — wgram później"); imageIds.Add("");
                foreach (SystemImage i in Store.Load().Images) { image.Items.Add(i.Name + "  ·  " + i.Kind.ToUpperInvariant() + "  ·  " + Theme.FormatSize(i.SizeBytes)); imageIds.Add(i.Id); }
                // An Id not found in the library, including one that was removed, falls back to
                // index 0 ("no system").
                image.SelectedIndex = Math.Max(0, imageIds.IndexOf(phone.SystemImageId ?? ""));
                CreatePhoneDialog.Field(this, "System (obraz z biblioteki)", image, 24, top + 64, 592);
                bootFromDisk = new CheckBox { Text = "Uruchamiaj z dysku (system z ISO już zainstalowany)", Checked = phone.BootFromDisk }; bootFromDisk.SetBounds(24, top + 122, 592, 24); Controls.Add(bootFromDisk);
                saveToImage = new CheckBox { Text = "Zapisuj zmiany w pliku IMG (bez tego każdy start jest czysty)", Checked = phone.SaveToImage }; saveToImage.SetBounds(24, top + 148, 592, 24); Controls.Add(saveToImage);
                top += 184;
            }
            else if (phone.Kind == "adb")
            {
                host = new TextBox { Text = phone.Host };
                CreatePhoneDialog.Field(this, "Adres IP (puste dla USB)", host, 24, top, 440);
                port = new TextBox { Text = phone.Port.ToString() };
                CreatePhoneDialog.Field(this, "Port", port, 480, top, 136);
                top += 64;
            }
            notes.Text = phone.Notes;
            CreatePhoneDialog.Field(this, "Notatka", notes, 24, top, 592);
            notes.Height = 72;
            top += 112;
            FlatButton cancel = new FlatButton { Text = "Anuluj" }; cancel.SetBounds(366, top, 120, 40); cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);
            FlatButton save = new FlatButton { Text = "Zapisz", Primary = true }; save.SetBounds(496, top, 120, 40); save.Click += Save; Controls.Add(save);
            ClientSize = new Size(640, top + 64);
            Load += delegate { Theme.UseDarkTitle(this); };
        }

        private void Save(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                MessageBox.Show(this, "Podaj nazwę telefonu.", "XPhone", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            JavaScriptSerializer json = new JavaScriptSerializer();
            // The JSON round trip gives an independent copy, so the original phone is untouched if
            // the caller discards Result.
            Phone copy = json.Deserialize<Phone>(json.Serialize(phone));
            copy.Name = name.Text.Trim();
            ProfilePreset profile = model.SelectedItem as ProfilePreset;
            if (profile != null)
            {
                copy.Brand = profile.Brand; copy.Profile = profile.Name;
                copy.Width = profile.Width; copy.Height = profile.Height; copy.Dpi = profile.Dpi;
            }
            // image is non-null only in the virtual branch, where ram, storage and both check
            // boxes were also created.
            if (image != null)
            {
                copy.RamMb = CreatePhoneDialog.Amount(ram);
                copy.StorageGb = CreatePhoneDialog.Amount(storage);
                copy.SystemImageId = imageIds[image.SelectedIndex];
                copy.BootFromDisk = bootFromDisk.Checked;
                copy.SaveToImage = saveToImage.Checked;
            }
            if (host != null)
            {
                copy.Host = host.Text.Trim();
                int value;
                // Empty, non-numeric, zero or out-of-range input becomes 5555, so "70000" is saved
                // as 5555.
                copy.Port = int.TryParse(port.Text.Trim(), out value) && value > 0 && value <= 65535 ? value : 5555;
            }
            copy.Notes = notes.Text;
            Result = copy;
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>Wybór obrazu systemu z biblioteki do wgrania na telefon wirtualny.</summary>
    public class FlashDialog : Form
    {
        /// <summary>
        /// Set only when a list item is chosen; otherwise it stays null.
        /// </summary>
        public string SelectedImageId;
        private readonly ListBox list = new ListBox();
        /// <summary>
        /// Parallel to the list items, so the list's SelectedIndex picks the image Id.
        /// </summary>
        private readonly List<string> imageIds = new List<string>();
        private readonly Label info = new Label();

        public FlashDialog()
        {
            Text = "XPhone · Wgraj system";
            ClientSize = new Size(640, 440);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Icon = Theme.MakeIcon(); ShowInTaskbar = false;
            Label title = new Label { Text = "Wgraj system", Font = Theme.Ui(20, true) }; title.SetBounds(24, 18, 592, 38); Controls.Add(title);
            Label intro = new Label { Text = "Wybierz obraz x86 z biblioteki (ISO, IMG, QCOW2). Plik obrazu zostaje na miejscu, telefon tylko go wskazuje.", ForeColor = Theme.Muted }; intro.SetBounds(24, 60, 592, 44); Controls.Add(intro);
            list.SetBounds(24, 112, 592, 220); list.BackColor = Theme.Card; list.ForeColor = Theme.Text; list.BorderStyle = BorderStyle.None; list.IntegralHeight = false;
            foreach (SystemImage i in Store.Load().Images) { list.Items.Add(i.Name + "  ·  " + i.Kind.ToUpperInvariant() + "  ·  " + Theme.FormatSize(i.SizeBytes)); imageIds.Add(i.Id); }
            // Double-clicking an item and the OK button both go through Choose.
            list.DoubleClick += Choose;
            Controls.Add(list);
            info.ForeColor = Theme.Warn; info.SetBounds(24, 340, 592, 36); Controls.Add(info);
            if (imageIds.Count == 0) info.Text = "Biblioteka jest pusta. Dodaj obraz w zakładce Systemy.";
            FlatButton cancel = new FlatButton { Text = "Anuluj" }; cancel.SetBounds(346, 384, 120, 40); cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);
            FlatButton ok = new FlatButton { Text = "Wgraj system", Primary = true }; ok.SetBounds(476, 384, 140, 40); ok.Click += Choose; Controls.Add(ok);
            Load += delegate { Theme.UseDarkTitle(this); };
        }

        private void Choose(object sender, EventArgs e)
        {
            // With nothing selected, the dialog stays open and shows a prompt.
            if (list.SelectedIndex < 0) { info.Text = "Wybierz obraz systemu z listy."; return; }
            SelectedImageId = imageIds[list.SelectedIndex];
            DialogResult = DialogResult.OK; Close();
        }
    }
}
