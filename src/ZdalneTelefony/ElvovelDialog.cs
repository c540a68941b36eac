/*
 * Lets the user connect the locally stored phone fleet to the shop server, either by sending it
 * directly or by exporting it as a JSON file. The server address is checked by
 * ElvovelClient.ValidateServerUrl, saved to a text file under AppPaths.Data and reused on the next
 * opening. Both Sync and Export read the fleet with Store.Load() and serialize it through
 * CreateFleetExport. Export writes the result to a file the user picks. Sync hands it, with the
 * admin password, to ElvovelClient.SyncFleet on a thread-pool thread. The syncing flag, together
 * with the interactive list, locks the form and blocks closing until that call returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace ZdalneTelefony {
  public class ElvovelDialog : Form {
    private TextBox serverUrl, adminPassword;
    private FlatButton send;
    private bool syncing;
    /// <summary>
    /// Every control that SetSyncing disables while a send is in progress; the status labels are
    /// not in it.
    /// </summary>
    private readonly List<Control> interactive = new List<Control>();
    private Label status, fleetSummary;
    /// <summary>
    /// One line holding the last accepted server address, in normalized AbsoluteUri form.
    /// </summary>
    private readonly string settingsPath = Path.Combine(AppPaths.Data, "elvovel-url.txt");

    public ElvovelDialog() {
      Text = "XPhone · Sklep Elvovel";
      StartPosition = FormStartPosition.CenterParent;
      ClientSize = new Size(740, 650);
      MinimumSize = new Size(740, 690);
      BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10);
      Icon = Theme.MakeIcon();
      MinimizeBox = false; ShowInTaskbar = false;

      // Twelve rows, filled by index below: title, steps, URL label and box, password label and
      // box, page buttons, fleet summary, note, send and export buttons, status, and Close. The
      // status row is the only one that takes spare height.
      var root = new TableLayoutPanel {
        Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 12
      };
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
      Controls.Add(root);

      var title = MakeLabel("Połącz flotę ze sklepem", Theme.Text);
      title.Font = Theme.Ui(20, true);
      root.Controls.Add(title, 0, 0);
      root.Controls.Add(MakeLabel("1. Uruchom Start-Elvovel.ps1 w folderze projektu.\n" +
        "2. Wpisz hasło administratora i wyślij flotę jednym przyciskiem.\n" +
        "3. W panelu sklepu ustaw ceny, adresy noVNC i opublikuj telefony.", Theme.Muted), 0, 1);

      root.Controls.Add(MakeLabel("Adres serwera sklepu", Theme.Muted), 0, 2);
      serverUrl = new TextBox { Dock = DockStyle.Fill, MaxLength = 2048, Text = ReadServerUrl() };
      Theme.StyleInput(serverUrl);
      root.Controls.Add(serverUrl, 0, 3);
      interactive.Add(serverUrl);

      root.Controls.Add(MakeLabel("Hasło administratora sklepu · nie jest zapisywane", Theme.Muted), 0, 4);
      adminPassword = new TextBox {
        Dock = DockStyle.Fill, MaxLength = 1024, UseSystemPasswordChar = true
      };
      Theme.StyleInput(adminPassword);
      root.Controls.Add(adminPassword, 0, 5);
      interactive.Add(adminPassword);

      var serverActions = new FlowLayoutPanel {
        Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 6, 0, 0)
      };
      var open = MakeButton("Otwórz sklep", 170, false); open.Click += delegate { OpenPage(""); };
      var admin = MakeButton("Panel administratora", 220, false); admin.Click += delegate { OpenPage("admin.html"); };
      serverActions.Controls.Add(open); serverActions.Controls.Add(admin);
      root.Controls.Add(serverActions, 0, 6);
      interactive.Add(open); interactive.Add(admin);

      fleetSummary = MakeLabel(string.Empty, Theme.Text);
      root.Controls.Add(fleetSummary, 0, 7);
      var note = MakeLabel("Wysyłamy wyłącznie identyfikatory, nazwy i parametry telefonów. Hasło służy do jednorazowego logowania; po imporcie aplikacja wylogowuje sesję. " +
        "Wysłanie floty nie uruchamia telefonu ani nie udostępnia jego ekranu. Eksport JSON pozostaje dostępny jako wariant ręczny.", Theme.Muted);
      root.Controls.Add(note, 0, 8);

      var fleetActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
      send = MakeButton("Wyślij flotę do sklepu", 300, true); send.Click += Sync;
      var exportBtn = MakeButton("Eksportuj JSON…", 210, false); exportBtn.Click += Export;
      fleetActions.Controls.Add(send); fleetActions.Controls.Add(exportBtn);
      root.Controls.Add(fleetActions, 0, 9);
      interactive.Add(send); interactive.Add(exportBtn);

      status = MakeLabel("Nowe telefony po imporcie czekają na publikację przez administratora.", Theme.Muted);
      root.Controls.Add(status, 0, 10);

      var close = MakeButton("Zamknij", 120, false);
      close.Anchor = AnchorStyles.Right;
      close.Click += delegate { Close(); };
      root.Controls.Add(close, 0, 11);
      interactive.Add(close);

      // Closing is refused while a send is running, so the worker's later BeginInvoke normally
      // finds a live form. On any allowed close the password box is emptied.
      FormClosing += delegate(object sender, FormClosingEventArgs e) {
        if (syncing) {
          e.Cancel = true;
          status.ForeColor = Theme.Warn;
          status.Text = "Trwa wysyłanie floty. Poczekaj na zakończenie połączenia i wylogowanie sesji.";
        } else adminPassword.Clear();
      };
      // The summary is filled on Load rather than in the constructor, so a failed Store.Load can
      // report through the status label.
      Load += delegate { Theme.UseDarkTitle(this); RefreshSummary(); };
    }

    private static Label MakeLabel(string text, Color color) => new Label {
      Text = text, ForeColor = color, Dock = DockStyle.Fill,
      TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = false
    };

    private static FlatButton MakeButton(string text, int width, bool primary) => new FlatButton {
      Text = text, Size = new Size(width, 38), Primary = primary, Margin = new Padding(0, 0, 10, 0)
    };

    /// <summary>
    /// Any read error is swallowed and the local default is used. An existing but empty file yields
    /// an empty string, which only fails later when the address is validated.
    /// </summary>
    private string ReadServerUrl() {
      try { if (File.Exists(settingsPath)) return File.ReadAllText(settingsPath).Trim(); } catch { }
      return "http://127.0.0.1:8787/";
    }

    public static Uri ValidateServerUrl(string value) => ElvovelClient.ValidateServerUrl(value);

    private void SaveServerUrl(Uri uri) {
      AppPaths.Ensure();
      File.WriteAllText(settingsPath, uri.AbsoluteUri, new UTF8Encoding(false));
      serverUrl.Text = uri.AbsoluteUri;
    }

    /// <summary>
    /// The address is validated and saved before the browser is launched. Any failure, including a
    /// failed Process.Start, ends up in the status label.
    /// </summary>
    private void OpenPage(string path) {
      try {
        var uri = ValidateServerUrl(serverUrl.Text);
        SaveServerUrl(uri);
        Process.Start(new ProcessStartInfo(new Uri(uri, path).AbsoluteUri) { UseShellExecute = true });
        status.ForeColor = Theme.Muted;
        status.Text = "Otwarto przeglądarkę. Jeśli strona jest niedostępna, sprawdź, czy serwer Elvovel działa pod tym adresem.";
      } catch (Exception ex) { ShowError(ex.Message); }
    }

    private void RefreshSummary() {
      try {
        var count = Store.Load().Phones.Count;
        fleetSummary.Text = "Telefony zapisane w XPhone: " + count + " · Limit jednego importu: 500";
      } catch (Exception ex) { ShowError("Nie można odczytać floty: " + ex.Message); }
    }

    /// <summary>
    /// Checks run in this order: an empty or null fleet, then more than 500 phones, then each phone
    /// in turn. The first bad phone throws, so nothing partial is returned.
    /// </summary>
    public static string CreateFleetExport(FleetData fleet) {
      if (fleet == null || fleet.Phones == null || fleet.Phones.Count == 0)
        throw new InvalidOperationException("Flota jest pusta. Najpierw stwórz lub dodaj telefon w XPhone.");
      if (fleet.Phones.Count > 500)
        throw new InvalidOperationException("Flota ma więcej niż 500 telefonów. Ten import obsługuje maksymalnie 500 telefonów naraz.");
      var phones = new List<Dictionary<string, object>>();
      var ids = new HashSet<string>(StringComparer.Ordinal);
      foreach (var phone in fleet.Phones) {
        // An ID must be 1 to 64 characters from letters, digits, '_' and '-'. Duplicates are
        // compared ordinally, so "ab" and "AB" both pass.
        if (phone == null || string.IsNullOrEmpty(phone.Id) ||
            !Regex.IsMatch(phone.Id, "^[A-Za-z0-9_-]{1,64}$") || !ids.Add(phone.Id))
          throw new InvalidOperationException("Telefon ma nieprawidłowy lub powtórzony identyfikator. Popraw flotę przed eksportem.");
        // Only these eight fields are exported. Null strings become "", so every key is always
        // present in the JSON.
        phones.Add(new Dictionary<string, object> {
          { "Id", phone.Id }, { "Name", phone.Name ?? string.Empty },
          { "Kind", phone.Kind ?? string.Empty }, { "Brand", phone.Brand ?? string.Empty },
          { "Profile", phone.Profile ?? string.Empty }, { "RamMb", phone.RamMb },
          { "StorageGb", phone.StorageGb }, { "OSVariant", phone.OSVariant ?? string.Empty }
        });
      }
      // Output over 2 MiB makes Serialize throw instead of returning.
      var serializer = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
      return serializer.Serialize(new Dictionary<string, object> { { "Phones", phones } });
    }

    private void SetSyncing(bool value) {
      syncing = value;
      foreach (var control in interactive) control.Enabled = !value;
      // Hiding the control box removes the title-bar close button while a send runs, in addition
      // to the FormClosing guard.
      ControlBox = !value;
      send.Text = value ? "Wysyłamy flotę…" : "Wyślij flotę do sklepu";
    }

    private void Sync(object sender, EventArgs e) {
      if (syncing) return;
      // The password is copied and the box emptied before anything else, so it does not stay on
      // the form even when validation fails.
      var password = adminPassword.Text;
      adminPassword.Clear();
      Uri uri;
      string json;
      try {
        uri = ValidateServerUrl(serverUrl.Text);
        // Only passwords of 12 to 1024 characters are sent. Shorter input is rejected here without
        // contacting the server.
        if (password.Length < 12 || password.Length > 1024) throw new InvalidOperationException(
          "Wpisz hasło administratora sklepu (minimum 12 znaków). Hasło nie jest zapisywane w XPhone.");
        json = CreateFleetExport(Store.Load());
        // The address is saved only once the URL, the password and the fleet have all passed their
        // checks.
        SaveServerUrl(uri);
      } catch (Exception ex) {
        password = null; ShowError(ex.Message); return;
      }
      SetSyncing(true);
      status.ForeColor = Theme.Muted;
      status.Text = "Logujemy się, wysyłamy parametry telefonów i wylogowujemy sesję. Każde połączenie ma limit 30 sekund.";
      // Runs on a pool thread. The worker uses only the captured uri, password and json, and
      // touches UI state solely through BeginInvoke.
      ThreadPool.QueueUserWorkItem(delegate(object state) {
        int imported = 0;
        string error = null;
        try { imported = ElvovelClient.SyncFleet(uri, password, json); }
        catch (Exception ex) { error = ex.Message; }
        finally { password = null; }
        // If the window is already gone, the result is dropped and no BeginInvoke is attempted.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke((MethodInvoker)delegate {
          SetSyncing(false);
          adminPassword.Clear();
          if (error != null) ShowError(error);
          else {
            fleetSummary.Text = "Telefony wysłane do sklepu: " + imported;
            status.ForeColor = Theme.Accent;
            status.Text = "Flota została wysłana. Otwórz panel administratora, ustaw ceny i adresy noVNC, a następnie opublikuj telefony. Istniejące ceny i publikacja zostały zachowane.";
          }
        }); } catch (InvalidOperationException) { }
      });
    }

    private void Export(object sender, EventArgs e) {
      try {
        FleetData fleet = Store.Load();
        // The fleet is validated before the save dialog opens, so a bad fleet reports an error
        // without asking for a file name.
        string json = CreateFleetExport(fleet);
        using (var save = new SaveFileDialog()) {
          save.Title = "Zapisz flotę do importu w panelu Elvovel";
          save.Filter = "Flota Elvovel (*.json)|*.json";
          save.FileName = "elvovel-flota.json"; save.DefaultExt = "json";
          save.AddExtension = true; save.OverwritePrompt = true;
          // Cancelling leaves the summary and status unchanged.
          if (save.ShowDialog(this) != DialogResult.OK) return;
          File.WriteAllText(save.FileName, json, new UTF8Encoding(false));
        }
        fleetSummary.Text = "Wyeksportowane telefony: " + fleet.Phones.Count;
        status.ForeColor = Theme.Accent;
        status.Text = "Plik JSON zapisany. Otwórz panel administratora → import floty i wybierz zapisany plik. Ponowny import zachowuje ustawione ceny i publikację.";
      } catch (Exception ex) { ShowError(ex.Message); }
    }

    private void ShowError(string message) { status.ForeColor = Theme.Danger; status.Text = message; }
  }
}
