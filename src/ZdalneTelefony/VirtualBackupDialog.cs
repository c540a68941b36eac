/*
 * Lets the user back up a managed virtual phone to an unencrypted ZIP or restore such a ZIP as a
 * new phone. BackupClick and RestoreClick gather choices on the UI thread and hand a delegate to
 * Run. Run executes VirtualBackupService on a background thread with a cancellation token.
 * Progress and completion reach the controls only through Ui, which marshals onto the form's
 * thread. The shared working flag blocks Reload and closing while an operation runs, and
 * completion clears it, publishes Result and reloads the phone list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    public class VirtualBackupDialog : Form
    {
        /// <summary>
        /// Set only when an operation returns a result, so it stays null after failures and
        /// cancellations and holds the phone from the last successful run.
        /// </summary>
        public Phone Result { get; private set; }

        private ComboBox phones;
        private CheckBox system;
        private Button backup;
        private Button restore;
        private Button refresh;
        private Button cancel;
        private Button close;
        private ProgressBar progress;
        private Label status;
        private TextBox report;
        /// <summary>
        /// Exists only while Run is active; the completion callback disposes it and sets it to
        /// null, which is why the cancel and closing handlers test for null.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Set true at the start of Run and false only in the completion callback on the UI thread.
        /// </summary>
        private bool working;

        public VirtualBackupDialog()
        {
            Text = "Przenośna kopia telefonu wirtualnego";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(830, 660);
            MinimumSize = new Size(740, 590);
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = Theme.Ui(10f, false);
            Theme.UseDarkTitle(this);

            // Eight rows, of which row 6 alone is percentage-sized and takes the remaining height
            // for the report box.
            TableLayoutPanel panel = new TableLayoutPanel(); panel.Dock = DockStyle.Fill; panel.Padding = new Padding(20); panel.ColumnCount = 1; panel.RowCount = 8;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 106)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); Controls.Add(panel);

            Label title = new Label(); title.Text = "Cały trwały stan VM · kopia ZIP i nowy telefon"; title.Font = Theme.Ui(16f, true); title.Dock = DockStyle.Fill; panel.Controls.Add(title, 0, 0);
            Label note = new Label(); note.Text = "Tylko zarządzane Android AVD i QEMU. Najpierw zatrzymaj telefon we flocie; to okno nie zatrzymuje ani nie uruchamia maszyny. Kopia obejmuje trwałe dyski, stan i konfigurację, nie aktywną pamięć RAM ani klon fizycznego telefonu.\r\n\r\nUWAGA: ZIP jest nieszyfrowany i może zawierać konta, tokeny oraz prywatne dane. Importuj tylko z zaufanego źródła. Licencje systemów obowiązują — bez publicznej redystrybucji."; note.ForeColor = Theme.Warn; note.Dock = DockStyle.Fill; panel.Controls.Add(note, 0, 1);

            FlowLayoutPanel top = new FlowLayoutPanel(); top.Dock = DockStyle.Fill;
            phones = new ComboBox(); phones.DropDownStyle = ComboBoxStyle.DropDownList; phones.Width = 590; Theme.StyleInput(phones);
            refresh = MakeButton("Odśwież", 105); refresh.Click += delegate { Reload(); }; top.Controls.Add(phones); top.Controls.Add(refresh); panel.Controls.Add(top, 0, 2);
            // Read once per click in BackupClick, so toggling it during a backup has no effect. It
            // is also disabled while working.
            system = new CheckBox(); system.Text = "Dołącz system bazowy (domyślnie: pełna przenośność; większy ZIP)"; system.Checked = true; system.Dock = DockStyle.Fill; panel.Controls.Add(system, 0, 3);
            FlowLayoutPanel buttons = new FlowLayoutPanel(); buttons.Dock = DockStyle.Fill;
            backup = MakeButton("Zapisz nową kopię ZIP…", 225); restore = MakeButton("Odtwórz ZIP jako NOWY telefon…", 295);
            backup.Click += BackupClick; restore.Click += RestoreClick;
            buttons.Controls.Add(backup); buttons.Controls.Add(restore); panel.Controls.Add(buttons, 0, 4);
            progress = new ProgressBar(); progress.Dock = DockStyle.Fill; progress.Minimum = 0; progress.Maximum = 100; panel.Controls.Add(progress, 0, 5);
            report = new TextBox(); report.Multiline = true; report.ReadOnly = true; report.ScrollBars = ScrollBars.Both; report.WordWrap = true; report.Dock = DockStyle.Fill; Theme.StyleInput(report); panel.Controls.Add(report, 0, 6);
            FlowLayoutPanel bottom = new FlowLayoutPanel(); bottom.Dock = DockStyle.Fill; status = new Label(); status.Text = "Gotowe. Odtworzenie zawsze tworzy nowy identyfikator."; status.Width = 455; status.Height = 42;
            // Only requests cancellation. Controls are re-enabled later by the completion
            // callback, and the button is disabled here so the request is not repeated.
            cancel = MakeButton("Anuluj operację", 145); cancel.Enabled = false; cancel.Click += delegate { if (cancellation != null) { cancellation.Cancel(); status.Text = "Anulowanie; czekam na bezpieczne sprzątnięcie…"; cancel.Enabled = false; } };
            close = MakeButton("Zamknij", 95); close.Click += delegate { Close(); };
            bottom.Controls.Add(status); bottom.Controls.Add(cancel); bottom.Controls.Add(close); panel.Controls.Add(bottom, 0, 7);
            // While working, closing is always refused, even when the user answers Yes; that
            // answer only cancels, and the user must close again once the operation ends.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!working) return; e.Cancel = true; if (MessageBox.Show(this, "Operacja trwa. Anulować ją i zaczekać na bezpieczne zakończenie?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && cancellation != null) cancellation.Cancel(); };
            // Must run last, because Reload uses phones, backup and report, which are created
            // above.
            Reload();
        }

        private Button MakeButton(string text, int width)
        {
            // The nested FlatAppearance initializer sets BorderColor on the button's existing
            // appearance object.
            return new Button { Text = text, Width = width, Height = 34, BackColor = Theme.Card2, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Theme.Line } };
        }

        private void Reload()
        {
            // Skipped during an operation so the selection cannot change underneath it. The
            // completion callback calls it again after clearing working.
            if (working) return;
            phones.Items.Clear();
            List<Phone> loaded = Store.Load().Phones;
            // Only kinds "android" and "image" are listed; every other phone kind is left out.
            foreach (Phone phone in loaded) if (phone.Kind == "android" || phone.Kind == "image") phones.Items.Add(new PhoneChoice { Phone = phone });
            if (phones.Items.Count > 0) phones.SelectedIndex = 0;
            // Only backup depends on the list; restore stays available with an empty list, and
            // after Run completes this line is what re-enables backup.
            backup.Enabled = phones.Items.Count > 0;
            if (phones.Items.Count == 0) report.Text = "Brak zarządzanych telefonów wirtualnych. Fizyczne USB/ADB i połączenia VPS celowo nie są dostępne. Możesz odtworzyć istniejącą kopię ZIP jako nowy telefon.";
        }

        /// <summary>
        /// The display text shows the Android AVD label for kind "android" and the QEMU label for
        /// anything else, which after filtering means "image".
        /// </summary>
        private sealed class PhoneChoice { public Phone Phone; public override string ToString() { return Phone.Name + "  ·  " + (Phone.Kind == "android" ? "Android AVD" : "QEMU") + "  ·  " + Phone.Id; } }

        private void BackupClick(object sender, EventArgs e)
        {
            PhoneChoice choice = phones.SelectedItem as PhoneChoice; if (choice == null) return;
            // The running and busy checks happen once, at click time, before any dialog is shown.
            if (VirtualBackupService.IsBusy(choice.Phone.Id) || AndroidEngine.IsRunning(choice.Phone.Id) || AndroidEngine.IsStarting(choice.Phone.Id) || PhoneService.IsAlive(choice.Phone.Id)) { MessageBox.Show(this, "Telefon działa, uruchamia się lub jest zajęty. Zatrzymaj go we flocie i spróbuj ponownie.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (MessageBox.Show(this, "Kopia ZIP NIE będzie szyfrowana. Może zawierać wrażliwe dane i zalogowane konta. Oryginał zostanie zachowany. Czy kontynuować?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            using (SaveFileDialog dialog = new SaveFileDialog()) {
                dialog.Title = "Zapisz kopię pod NOWĄ nazwą (bez zastępowania istniejących ZIP)"; dialog.Filter = "Kopia VM ZIP (*.zip)|*.zip"; dialog.DefaultExt = "zip"; dialog.AddExtension = true; dialog.OverwritePrompt = true;
                // The suggested name combines the phone id with a local yyyyMMdd-HHmmss timestamp;
                // OverwritePrompt asks before an existing file is chosen.
                dialog.FileName = "telefon-" + choice.Phone.Id + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Values are copied into locals so the worker thread never reads controls.
                string id = choice.Phone.Id, path = dialog.FileName; bool include = system.Checked;
                Run(delegate(CancellationToken token) { return VirtualBackupService.Backup(id, path, include, UpdateProgress, token); });
            }
        }

        private void RestoreClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "Wybierz zaufaną kopię VM ZIP"; dialog.Filter = "Kopia VM ZIP (*.zip)|*.zip"; dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show(this, "Zweryfikuję cały ZIP i utworzę NOWY zatrzymany telefon. Oryginału ani ZIP nie usunę i nie zastąpię. Zgodny silnik musi być dostępny; dołączony Android może trafić wyłącznie do nieistniejącego folderu systemowego. Nie instaluję silników ani nie pobieram danych z sieci.\r\n\r\nCzy ufasz źródłu tego archiwum i chcesz kontynuować?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                string path = dialog.FileName;
                Run(delegate(CancellationToken token) { return VirtualBackupService.Restore(path, UpdateProgress, token); });
            }
        }

        /// <summary>
        /// Drops the action if the form is disposed or has no handle. Off the UI thread it queues
        /// the action with BeginInvoke and swallows the InvalidOperationException raised when the
        /// handle disappears between the check and the call.
        /// </summary>
        private void Ui(Action action) { if (IsDisposed || !IsHandleCreated) return; if (InvokeRequired) { try { BeginInvoke(action); } catch (InvalidOperationException) { } } else action(); }
        /// <summary>
        /// Clamps the value into the progress bar range, so 120 shows as 100 and -5 as 0.
        /// </summary>
        private void UpdateProgress(string text, int value) { Ui(delegate { status.Text = text; progress.Value = Math.Max(0, Math.Min(100, value)); }); }

        private void Run(Func<CancellationToken, VirtualBackupResult> operation)
        {
            // Locks every input and enables only cancel for the duration of the operation.
            working = true; backup.Enabled = false; restore.Enabled = false; refresh.Enabled = false; phones.Enabled = false; system.Enabled = false; cancel.Enabled = true; progress.Value = 0; report.Text = "Przygotowanie…";
            cancellation = new CancellationTokenSource(); CancellationToken token = cancellation.Token;
            Thread worker = new Thread(delegate() {
                VirtualBackupResult result = null; string error = null; bool canceled = false;
                // Exactly one outcome is recorded: a result, a cancellation via
                // OperationCanceledException, or the message of any other exception.
                try { result = operation(token); }
                catch (OperationCanceledException) { canceled = true; }
                catch (Exception exception) { error = exception.Message; }
                Ui(delegate() {
                    // Backup is not re-enabled here; Reload below enables it according to the
                    // number of listed phones.
                    working = false; cancellation.Dispose(); cancellation = null; restore.Enabled = true; refresh.Enabled = true; phones.Enabled = true; system.Enabled = true; cancel.Enabled = false;
                    if (result != null) { Result = result.Phone; report.Text = result.Report + "\r\n\r\nZIP: " + result.ArchivePath; status.Text = "Zakończono. Telefon nie został uruchomiony."; }
                    else if (canceled) { report.Text = "Anulowano. Nie opublikowano nowej kopii ZIP. Oryginał i wskazany ZIP pozostają bez zmian. Nowy telefon nie został zarejestrowany; ewentualny zgodny, wcześniej nieobecny pakiet bazowy Androida może pozostać zainstalowany."; status.Text = "Anulowano bez uruchamiania VM."; }
                    else { report.Text = "Operacja nie powiodła się:\r\n" + error + "\r\n\r\nOryginalny telefon i wejściowy ZIP pozostają bez zmian. Nie uruchomiono VM."; status.Text = "Błąd — sprawdź raport."; }
                    Reload();
                });
            });
            // A background thread does not keep the process alive if the application exits
            // mid-operation.
            worker.IsBackground = true; worker.Start();
        }
    }

    /// <summary>
    /// Carries the restored or backed-up phone, the ZIP path and the report text that Run shows on
    /// success.
    /// </summary>
    public class VirtualBackupResult
    {
        public Phone Phone{get;set;}
        public string ArchivePath{get;set;}
        public string Report{get;set;}
    }
    /// <summary>
    /// One file record in a backup manifest: relative path, byte size and SHA-256.
    /// </summary>
    public class VirtualBackupFile
    {
        public string Path{get;set;}
        public long Size{get;set;}
        public string Sha256{get;set;}
    }
    /// <summary>
    /// Backup manifest holding a format number and the list of file records.
    /// </summary>
    public class VirtualBackupManifest
    {
        public int Format{get;set;}
        public List<VirtualBackupFile> Files{get;set;}
    }
}
