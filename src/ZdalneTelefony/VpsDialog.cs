/*
 * Two WinForms dialogs for phones that run on a VPS. VpsDialog collects a name, a device profile
 * and a remote-screen URL, checks the URL, and leaves a new Phone in Result when it closes with
 * OK. VpsManagerDialog edits saved SSH connections through Store, and editingId decides whether
 * Save adds a connection or updates one. It runs docker compose or a phone-creation script on the
 * selected connection through SshClient on a thread-pool thread, then posts the output back to the
 * UI thread. The busy flag and SetBusy allow one command at a time and lock the selection while it
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ZdalneTelefony;

public class VpsDialog : Form
{
    private readonly TextBox name = new();
    private readonly TextBox url = new();
    private readonly ComboBox model = new();
    private readonly Label info = new();
    /// <summary>
    /// Stays null unless Save passes every check. Callers should read it only after ShowDialog
    /// returns OK.
    /// </summary>
    public Phone? Result;

    public VpsDialog()
    {
        Text = "XPhone · Telefon na VPS";
        ClientSize = new System.Drawing.Size(650, 420);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Icon = Theme.MakeIcon(); ShowInTaskbar = false;
        var title = new Label { Text = "Telefon na VPS", Font = Theme.Ui(20, true) }; title.SetBounds(24, 18, 600, 38); Controls.Add(title);
        var intro = new Label { Text = "System Android działa na VPS, a słaby telefon jest ekranem i kontrolerem przez przeglądarkę. Serwer musi mieć dostępne KVM. To nie emulacja najnowszego procesora Samsunga ani iOS.", ForeColor = Theme.Muted }; intro.SetBounds(24, 62, 600, 62); Controls.Add(intro);
        var nameLabel = new Label { Text = "Nazwa połączenia", ForeColor = Theme.Muted }; nameLabel.SetBounds(24, 132, 600, 24); Controls.Add(nameLabel);
        name.Text = "Mój telefon na VPS"; name.SetBounds(24, 154, 600, 28); Theme.StyleInput(name); Controls.Add(name);
        model.DropDownStyle = ComboBoxStyle.DropDownList; model.SetBounds(24, 198, 600, 28); Theme.StyleInput(model);
        foreach (var profile in ProfilePreset.All()) model.Items.Add(profile);
        // Clamps the preset default to the list size. With 3 presets and a default of 5, index 2
        // is chosen. With no presets, nothing is selected and Save falls back to 720×1280 with
        // empty brand and profile.
        model.SelectedIndex = model.Items.Count > 0 ? Math.Min(ProfilePreset.DefaultIndex(), model.Items.Count - 1) : -1; Controls.Add(model);
        var urlLabel = new Label { Text = "Adres zdalnego ekranu: ws:// lub wss:// (podgląd w aplikacji) albo https:// (przeglądarka)", ForeColor = Theme.Muted }; urlLabel.SetBounds(24, 240, 600, 24); Controls.Add(urlLabel);
        // This loopback http default passes Save's check, because plain http is accepted only for
        // loopback hosts.
        url.Text = "http://127.0.0.1:6080/vnc.html?autoconnect=1&resize=scale"; url.SetBounds(24, 264, 600, 28); Theme.StyleInput(url); Controls.Add(url);
        info.ForeColor = Theme.Warn; info.SetBounds(24, 308, 600, 48); info.Text = "Zapisanie połączenia nie wdraża serwera. Użyj przygotowanej konfiguracji VPS; nie wystawiaj ADB ani VNC bezpośrednio do internetu."; Controls.Add(info);
        var instr = new FlatButton { Text = "Instrukcja VPS" }; instr.SetBounds(24, 366, 170, 36); instr.Click += (_, _) => Process.Start("notepad.exe", Theme.Quote(Path.Combine(AppPaths.Root, "vps", "README.md"))); Controls.Add(instr);
        var cancel = new FlatButton { Text = "Anuluj" }; cancel.SetBounds(354, 366, 120, 36); cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);
        var save = new FlatButton { Text = "Zapisz połączenie", Primary = true }; save.SetBounds(484, 366, 140, 36); save.Click += Save; Controls.Add(save);
        Load += (_, _) => Theme.UseDarkTitle(this);
    }

    private void Save(object? sender, EventArgs e)
    {
        var valid = Uri.TryCreate(url.Text.Trim(), UriKind.Absolute, out Uri? u);
        var webSocket = valid && u!.Scheme is "ws" or "wss";
        if (!valid || u!.Scheme is not ("http" or "https") && !webSocket || !u.IsLoopback && u.Scheme is not ("https" or "wss") || !string.IsNullOrEmpty(u.UserInfo)) { info.Text = "Użyj ws:// lub wss:// (podgląd w aplikacji), HTTPS dla zdalnego serwera albo HTTP na localhost przez tunel SSH. Podgląd w aplikacji wymaga adresu WebSocket (np. .../websockify), nie strony vnc.html. Nie zapisuj hasła w adresie."; return; }
        if (string.IsNullOrWhiteSpace(name.Text)) { info.Text = "Podaj nazwę."; return; }
        var profile = model.SelectedItem as ProfilePreset;
        // RemoteUrl stores the parsed Uri's AbsoluteUri, not the raw text, so the saved address is
        // the normalized form.
        Result = new Phone { Id = Store.NewId(), Name = name.Text.Trim(), Kind = "vps", RemoteUrl = u!.AbsoluteUri, Brand = profile?.Brand ?? "", Profile = profile?.Name ?? "", Width = profile?.Width ?? 720, Height = profile?.Height ?? 1280, CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Notes = "Zdalny ekran Androida na VPS. Profil iPhone nie oznacza iOS; parametry zależą od serwera." };
        DialogResult = DialogResult.OK; Close();
    }
}

public class VpsManagerDialog : Form
{
    private readonly ComboBox combo = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox name = new();
    private readonly TextBox host = new();
    private readonly TextBox user = new();
    private readonly TextBox port = new();
    private readonly TextBox key = new();
    private readonly TextBox remoteDir = new();
    private readonly TextBox notes = new();
    private readonly TextBox output = new();
    private readonly FlatButton add;
    private readonly FlatButton edit;
    private readonly FlatButton remove;
    private readonly FlatButton save;
    private readonly FlatButton status;
    private readonly FlatButton start;
    private readonly FlatButton stop;
    private readonly FlatButton create;
    /// <summary>
    /// Id of the connection the fields stand for, or null when they hold a new, unsaved one.
    /// SaveCurrent adds when it is null and updates otherwise.
    /// </summary>
    private string? editingId;
    /// <summary>
    /// Set only through SetBusy. RunCommand returns early while it is true.
    /// </summary>
    private bool busy;

    public VpsManagerDialog()
    {
        Text = "XPhone · Zarządzaj VPS (SSH)";
        ClientSize = new System.Drawing.Size(960, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10); FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = false; Icon = Theme.MakeIcon(); ShowInTaskbar = false;
        MinimumSize = new System.Drawing.Size(760, 500);

        var sidebar = new Panel { BackColor = Theme.Sidebar }; sidebar.SetBounds(0, 0, 300, 560); sidebar.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left; Controls.Add(sidebar);
        var savedLabel = new Label { Text = "Połączenia VPS", Font = Theme.Ui(14, true), ForeColor = Theme.Text }; savedLabel.SetBounds(16, 16, 268, 28); sidebar.Controls.Add(savedLabel);

        // Changing the selection reloads every field from the chosen connection, so unsaved edits
        // are replaced.
        combo.SetBounds(16, 54, 268, 28); Theme.StyleInput(combo); combo.SelectedIndexChanged += (_, _) => LoadSelected(); sidebar.Controls.Add(combo);
        add = new FlatButton { Text = "Dodaj" }; add.SetBounds(16, 98, 268, 36); add.Click += (_, _) => AddNew(); sidebar.Controls.Add(add);
        edit = new FlatButton { Text = "Edytuj" }; edit.SetBounds(16, 142, 268, 36); edit.Click += (_, _) => EditSelected(); sidebar.Controls.Add(edit);
        remove = new FlatButton { Text = "Usuń", Danger = true }; remove.SetBounds(16, 186, 268, 36); remove.Click += (_, _) => RemoveSelected(); sidebar.Controls.Add(remove);
        save = new FlatButton { Text = "Zapisz", Primary = true }; save.SetBounds(16, 230, 268, 36); save.Click += (_, _) => SaveCurrent(); sidebar.Controls.Add(save);
        var sideHint = new Label { Text = "Komendy docker idą przez ssh.exe w trybie bez pytań (BatchMode). Dodaj klucz do ssh-agent albo wskaż plik klucza — hasło nie jest przechowywane w aplikacji.", ForeColor = Theme.Muted, Font = Theme.Ui(8.5F) }; sideHint.SetBounds(16, 290, 268, 96); sidebar.Controls.Add(sideHint);

        var left = 312;
        name = Field("Nazwa", left, 16, 286);
        key = Field("Klucz SSH (ścieżka, opcjonalnie)", left + 306, 16, 316);
        host = Field("Host (IP)", left, 80, 286);
        remoteDir = Field("Katalog zdalny (compose.yaml)", left + 306, 80, 316);
        user = Field("Użytkownik", left, 144, 286);
        notes = Field("Notatka", left + 306, 144, 316);
        port = Field("Port", left, 208, 120);
        user.Text = "root"; port.Text = "22";

        status = new FlatButton { Text = "Status" }; status.SetBounds(left, 260, 140, 38);
        // Cmd is evaluated at click time, so it uses the remote directory of the connection
        // selected then, not the text in the field.
        status.Click += (_, _) => RunCommand(Cmd("docker compose ps"), "Status");
        Controls.Add(status);
        start = new FlatButton { Text = "Start" }; start.SetBounds(left + 150, 260, 140, 38);
        start.Click += (_, _) => RunCommand(Cmd("docker compose up -d"), "Start");
        Controls.Add(start);
        stop = new FlatButton { Text = "Stop", Danger = true }; stop.SetBounds(left + 300, 260, 140, 38);
        stop.Click += (_, _) => RunCommand(Cmd("docker compose down"), "Stop");
        Controls.Add(stop);
        create = new FlatButton { Text = "Utwórz telefon", Primary = true }; create.SetBounds(left + 450, 260, 172, 38);
        create.Click += (_, _) => CreatePhone();
        Controls.Add(create);

        output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.Vertical; output.Font = new System.Drawing.Font("Consolas", 9);
        output.SetBounds(left, 308, 622, 236);
        output.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Theme.StyleInput(output);
        Controls.Add(output);

        // The list is filled on Load, when the handle exists, so selecting an item can raise
        // SelectedIndexChanged and fill the fields.
        Load += (_, _) => { Theme.UseDarkTitle(this); ReloadList(); };
    }

    /// <summary>
    /// Adds a small label with a 28-pixel text box 20 pixels below it, both at the given x, y and
    /// width, and returns the box.
    /// </summary>
    private TextBox Field(string labelText, int x, int y, int w)
    {
        var lb = new Label { Text = labelText, ForeColor = Theme.Muted, Font = Theme.Ui(8.5F) };
        lb.SetBounds(x, y, w, 18);
        Controls.Add(lb);
        var box = new TextBox();
        box.SetBounds(x, y + 20, w, 28);
        Theme.StyleInput(box);
        Controls.Add(box);
        return box;
    }

    private VpsConnection? Selected()
    {
        return combo.SelectedItem as VpsConnection;
    }

    /// <summary>
    /// Keeps editingId, or else the current selection, and reselects that id after rebuilding the
    /// list from Store. After Clear the index is -1, so setting an index raises
    /// SelectedIndexChanged and LoadSelected runs. With an empty list no event fires, so
    /// LoadSelected is called directly to reset the fields.
    /// </summary>
    private void ReloadList()
    {
        var keep = editingId;
        var current = Selected();
        if (keep is null && current is not null) keep = current.Id;
        combo.Items.Clear();
        var list = Store.GetVps();
        int foundIndex = -1;
        for (int i = 0; i < list.Count; i++)
        {
            combo.Items.Add(list[i]);
            if (list[i].Id == keep) foundIndex = i;
        }
        if (foundIndex >= 0) combo.SelectedIndex = foundIndex;
        else if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        else LoadSelected();
    }

    /// <summary>
    /// With no selection it resets the fields to defaults, user root and port 22, and clears
    /// editingId so the next Save adds a new connection.
    /// </summary>
    private void LoadSelected()
    {
        var conn = Selected();
        if (conn is null)
        {
            editingId = null;
            name.Text = ""; host.Text = ""; user.Text = "root"; port.Text = "22"; key.Text = ""; remoteDir.Text = ""; notes.Text = "";
            return;
        }
        editingId = conn.Id;
        name.Text = conn.Name;
        host.Text = conn.Host;
        user.Text = conn.User;
        port.Text = conn.Port.ToString();
        key.Text = conn.KeyPath;
        remoteDir.Text = conn.RemoteDir;
        notes.Text = conn.Notes;
    }

    /// <summary>
    /// Clearing editingId makes SaveCurrent add a new entry. The combo still shows the earlier
    /// selection, so command buttons keep targeting that saved connection until this one is saved.
    /// </summary>
    private void AddNew()
    {
        editingId = null;
        name.Text = ""; host.Text = ""; user.Text = "root"; port.Text = "22"; key.Text = ""; remoteDir.Text = ""; notes.Text = "";
        name.Focus();
    }

    /// <summary>
    /// Reloads the fields from the selected connection, discarding any unsaved edits.
    /// </summary>
    private void EditSelected()
    {
        var conn = Selected();
        if (conn is null) { MessageBox.Show(this, "Najpierw wybierz lub dodaj połączenie VPS.", "VPS"); return; }
        LoadSelected();
        name.Focus();
    }

    /// <summary>
    /// The confirmation names the connection, or user@host when its name is empty. After removal,
    /// editingId is cleared so ReloadList selects the first remaining entry.
    /// </summary>
    private void RemoveSelected()
    {
        var conn = Selected();
        if (conn is null) { MessageBox.Show(this, "Nie ma połączenia do usunięcia.", "VPS"); return; }
        var label = string.IsNullOrEmpty(conn.Name) ? conn.User + "@" + conn.Host : conn.Name;
        if (MessageBox.Show(this, "Usunąć połączenie VPS " + label + "?", "Usuń VPS", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        Store.RemoveVps(conn.Id);
        editingId = null;
        ReloadList();
        output.AppendText("[Usunięto połączenie]" + Environment.NewLine);
    }

    /// <summary>
    /// Checks only name, port, host, user and remote directory. Key path and notes are not checked.
    /// </summary>
    private bool ValidateFields(out string error)
    {
        error = "";
        var nameValue = name.Text;
        var hostValue = host.Text ?? "";
        var userValue = user.Text ?? "";
        var portValue = port.Text;
        var dirValue = remoteDir.Text ?? "";

        if (string.IsNullOrWhiteSpace(nameValue)) { error = "Podaj nazwę połączenia."; return false; }
        int portNumber;
        // The port must parse after trimming and lie in 1–65535, so SaveCurrent can call int.Parse
        // on it without a failure.
        if (!int.TryParse(portValue.Trim(), out portNumber) || portNumber < 1 || portNumber > 65535) { error = "Port musi być liczbą 1–65535."; return false; }
        if (HasForbidden(hostValue)) { error = "Host zawiera niedozwolone znaki (\";&|$` i znaki nowej linii)."; return false; }
        if (HasForbidden(userValue)) { error = "Użytkownik zawiera niedozwolone znaki (\";&|$` i znaki nowej linii)."; return false; }
        if (HasForbidden(dirValue)) { error = "Katalog zdalny zawiera niedozwolone znaki (\";&|$` i znaki nowej linii)."; return false; }
        return true;
    }

    /// <summary>
    /// Returns true if the text contains a quote, apostrophe, ;, &amp;, |, $, backtick or line
    /// break. Null counts as clean. These characters would end the quoted directory that Cmd builds
    /// or chain another shell command.
    /// </summary>
    private bool HasForbidden(string? s)
    {
        if (s is null) return false;
        foreach (char c in s)
        {
            if (c == '"' || c == '\'' || c == ';' || c == '&' || c == '|' || c == '\n' || c == '\r' || c == '$' || c == '`') return true;
        }
        return false;
    }

    private void SaveCurrent()
    {
        string error;
        if (!ValidateFields(out error))
        {
            MessageBox.Show(this, error, "Nie zapisano", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var conn = new VpsConnection();
        conn.Name = name.Text.Trim();
        conn.Host = host.Text.Trim();
        conn.User = user.Text.Trim();
        conn.Port = int.Parse(port.Text.Trim());
        conn.KeyPath = key.Text.Trim();
        conn.RemoteDir = remoteDir.Text.Trim();
        conn.Notes = notes.Text.Trim();
        // A new connection gets a fresh id and creation time. Keeping its id in editingId makes
        // later saves update it instead of adding duplicates.
        if (string.IsNullOrEmpty(editingId))
        {
            conn.Id = Store.NewId();
            conn.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            Store.AddVps(conn);
            editingId = conn.Id;
        }
        else
        {
            conn.Id = editingId!;
            var existing = Store.GetVps().Find(v => v.Id == editingId);
            // An update keeps the stored CreatedAt. The current time is used only if the entry has
            // disappeared from Store.
            conn.CreatedAt = existing is null ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : existing.CreatedAt;
            Store.UpdateVps(conn);
        }
        ReloadList();
        output.AppendText("[Zapisano połączenie: " + conn.Name + "]" + Environment.NewLine);
    }

    /// <summary>
    /// Adds a directory change in front of a command. For RemoteDir /opt/xphone, "docker compose
    /// ps" becomes cd "/opt/xphone" &amp;&amp; docker compose ps. With no selection or an empty
    /// directory, the command is returned unchanged.
    /// </summary>
    private string Cmd(string inner)
    {
        var conn = Selected();
        var dir = conn is null ? "" : conn.RemoteDir;
        if (string.IsNullOrEmpty(dir)) return inner;
        return "cd \"" + dir + "\" && " + inner;
    }

    private void CreatePhone()
    {
        var res = PromptCreatePhone();
        if (res is null) return;
        // The name and port are joined without quotes. The prompt limits the name to letters,
        // digits and - _ . and the port to 6080–6199, so "pixel-1" and 6081 give bash
        // create-phone.sh pixel-1 6081.
        RunCommand(Cmd("bash create-phone.sh " + res.Name + " " + res.Port), "Utwórz telefon");
    }

    private sealed class PhoneCreateResult
    {
        public string Name = "";
        public int Port = 6080;
    }

    /// <summary>
    /// Shows a modal prompt built in code and returns the entered name and port, or null on cancel
    /// or close.
    /// </summary>
    private PhoneCreateResult? PromptCreatePhone()
    {
        var dlg = new Form();
        dlg.Text = "Utwórz telefon"; dlg.ClientSize = new System.Drawing.Size(380, 240);
        dlg.StartPosition = FormStartPosition.CenterParent; dlg.BackColor = Theme.Bg; dlg.ForeColor = Theme.Text; dlg.Font = Theme.Ui(10); dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.MaximizeBox = false; dlg.MinimizeBox = false;
        dlg.ShowInTaskbar = false; dlg.Icon = Theme.MakeIcon();

        var nameLabel = new Label { Text = "Nazwa telefonu (bez spacji)", ForeColor = Theme.Muted, Font = Theme.Ui(8.5F) }; nameLabel.SetBounds(24, 20, 332, 18);
        var nameBox = new TextBox(); nameBox.SetBounds(24, 40, 332, 28); Theme.StyleInput(nameBox);
        var portLabel = new Label { Text = "Port (6080–6199)", ForeColor = Theme.Muted, Font = Theme.Ui(8.5F) }; portLabel.SetBounds(24, 80, 332, 18);
        var portBox = new TextBox { Text = "6080" }; portBox.SetBounds(24, 100, 332, 28); Theme.StyleInput(portBox);
        var err = new Label { ForeColor = Theme.Danger, Font = Theme.Ui(8.5F) }; err.SetBounds(24, 136, 332, 36);

        var cancel = new FlatButton { Text = "Anuluj" }; cancel.SetBounds(142, 188, 100, 36);
        cancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
        var okBtn = new FlatButton { Text = "Utwórz", Primary = true }; okBtn.SetBounds(252, 188, 104, 36);
        okBtn.Click += (_, _) =>
        {
            var nameValue = nameBox.Text.Trim();
            if (nameValue.Length == 0) { err.Text = "Podaj nazwę."; return; }
            if (nameValue.IndexOf(' ') >= 0 || nameValue.IndexOf('\t') >= 0) { err.Text = "Nazwa nie może zawierać spacji."; return; }
            foreach (var ch in nameValue)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_' && ch != '.') { err.Text = "Nazwa może zawierać tylko litery, cyfry oraz znaki - _ ."; return; }
            }
            int portValue;
            if (!int.TryParse(portBox.Text.Trim(), out portValue)) { err.Text = "Podaj port jako liczbę."; return; }
            if (portValue < 6080 || portValue > 6199) { err.Text = "Port musi być z zakresu 6080–6199."; return; }
            var result = new PhoneCreateResult();
            result.Name = nameValue;
            result.Port = portValue;
            // The checked values go back to the caller through Tag, which the return statement
            // reads after ShowDialog.
            dlg.Tag = result;
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };

        dlg.Controls.Add(nameLabel); dlg.Controls.Add(nameBox);
        dlg.Controls.Add(portLabel); dlg.Controls.Add(portBox);
        dlg.Controls.Add(err); dlg.Controls.Add(cancel); dlg.Controls.Add(okBtn);
        dlg.Load += (_, _) => Theme.UseDarkTitle(dlg);

        // Both the form and its icon are disposed when the prompt returns, whatever the result.
        using (dlg) using (dlg.Icon) return dlg.ShowDialog(this) == DialogResult.OK ? (dlg.Tag as PhoneCreateResult) : null;
    }

    /// <summary>
    /// Disables every command and editing button and the combo, so neither the selection nor the
    /// stored connection can change while a command runs.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        status.Enabled = !value; start.Enabled = !value; stop.Enabled = !value;
        create.Enabled = !value;
        add.Enabled = !value; edit.Enabled = !value; remove.Enabled = !value; save.Enabled = !value;
        combo.Enabled = !value;
    }

    /// <summary>
    /// Echoes the label, target and command, runs ssh on the thread pool, then appends stdout,
    /// stderr and the exit code on the UI thread and turns busy off.
    /// </summary>
    private void RunCommand(string command, string label)
    {
        var conn = Selected();
        if (conn is null) { MessageBox.Show(this, "Najpierw wybierz lub dodaj połączenie VPS.", "VPS"); return; }
        // Ignores the click while an earlier command is still running.
        if (busy) return;
        SetBusy(true);
        output.AppendText("$ " + label + "  [" + conn.User + "@" + conn.Host + "]" + Environment.NewLine);
        output.AppendText("$ " + command + Environment.NewLine);
        output.SelectionStart = output.TextLength;
        output.ScrollToCaret();
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            SshResult r;
            try { r = SshClient.Run(conn, command); }
            catch (Exception ex) { r = new SshResult { Stderr = ex.Message, Code = -1 }; }
            // If the window was closed during the command, nothing is appended.
            if (IsDisposed) return;
            try { BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                if (!string.IsNullOrEmpty(r.Stdout)) output.AppendText(r.Stdout);
                if (!string.IsNullOrEmpty(r.Stderr)) output.AppendText(r.Stderr);
                // The newline check looks only at stdout, so the exit-code line starts on a new
                // line after stdout output.
                if (!string.IsNullOrEmpty(r.Stdout) && !r.Stdout.EndsWith(Environment.NewLine)) output.AppendText(Environment.NewLine);
                output.AppendText("[exit code: " + r.Code + "]" + Environment.NewLine + Environment.NewLine);
                output.SelectionStart = output.TextLength;
                output.ScrollToCaret();
                SetBusy(false);
            })); } catch (InvalidOperationException) { } // okno zamknieto w trakcie polecenia
        });
    }
}
