/*
 * Checks a release manifest and installs a newer build of the application. Check reads and
 * validates the manifest on a pool thread, compares its version with the running assembly's, and
 * stores it in the manifest field. It enables the install button only for a newer version. Install
 * downloads the package, verifies its SHA-256, extracts it into a per-run folder, writes a
 * PowerShell install script given the current process ID, starts it and exits the application. The
 * busy flag keeps both steps and the Close button from overlapping. Results return to the UI
 * thread through BeginInvoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ZdalneTelefony {
  /// <summary>
  /// Property names are kept lowercase to mirror the manifest's JSON keys. sha256 covers the
  /// package zip and exeSha256 the executable inside it.
  /// </summary>
  public class UpdateManifest {
    public string product { get; set; }
    public string version { get; set; }
    public string packageUrl { get; set; }
    public string sha256 { get; set; }
    public string exeSha256 { get; set; }
    public string notes { get; set; }
  }

  public class UpdateDialog : Form {
    private TextBox source;
    private Label status;
    private FlatButton install;
    private UpdateManifest manifest;
    private bool busy;

    /// <summary>
    /// The running assembly's version is the baseline every manifest version is compared against.
    /// </summary>
    public static Version Current { get { return typeof(Program).Assembly.GetName().Version; } }

    public UpdateDialog() {
      Text = "ElvoVel · Aktualizuj"; ClientSize = new Size(670, 340);
      StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10);
      Icon = Theme.MakeIcon(); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
      var title = new Label { Text = "Aktualizuj ElvoVel · " + Current, Font = Theme.Ui(18, true) };
      title.SetBounds(22, 18, 620, 36); Controls.Add(title);
      var hint = new Label { Text = "Źródło aktualizacji: adres HTTPS manifestu JSON lub lokalny plik manifest.json", ForeColor = Theme.Muted };
      hint.SetBounds(22, 64, 620, 38); Controls.Add(hint);
      source = new TextBox(); source.SetBounds(22, 106, 620, 28); Theme.StyleInput(source);
      string lastSource = Path.Combine(AppPaths.Data, "update-source.txt");
      // The last used source is restored; if none was saved, the built-in manifest URL is used.
      source.Text = File.Exists(lastSource) ? File.ReadAllText(lastSource).Trim() : UpdateSecurity.ManifestUrl;
      // A saved path pointing at the application's own updates\manifest.json is swapped for the
      // built-in URL.
      if (string.Equals(source.Text, Path.Combine(AppPaths.Root, "updates", "manifest.json"), StringComparison.OrdinalIgnoreCase))
        source.Text = UpdateSecurity.ManifestUrl;
      Controls.Add(source);
      status = new Label { Text = "Bez skonfigurowanego źródła nie można sprawdzić nowych wydań. Dane telefonów i obrazy systemów są zachowywane przy aktualizacji.", ForeColor = Theme.Muted };
      status.SetBounds(22, 152, 620, 112); Controls.Add(status);
      var check = new FlatButton { Text = "Sprawdź aktualizacje", Primary = true };
      check.SetBounds(22, 280, 208, 38); check.Click += Check; Controls.Add(check);
      install = new FlatButton { Text = "Zainstaluj aktualizację" };
      install.SetBounds(246, 280, 220, 38); install.Enabled = false; install.Click += Install; Controls.Add(install);
      var close = new FlatButton { Text = "Zamknij" };
      close.SetBounds(482, 280, 160, 38); close.Click += delegate { if (!busy) Close(); }; Controls.Add(close);
      Load += delegate { Theme.UseDarkTitle(this); };
    }

    /// <summary>
    /// Usable from any thread. Errors from BeginInvoke, such as on a closed form, are swallowed.
    /// </summary>
    private void ShowStatus(string text) { try { BeginInvoke((MethodInvoker)delegate { status.Text = text; }); } catch {} }

    public static UpdateManifest Read(string location) {
      string json = UpdateSecurity.ReadManifest(location);
      // Manifests over 65536 characters are rejected before deserializing.
      if (json.Length > 65536) throw new IOException("Manifest jest zbyt duży.");
      var manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(json);
      Version parsed;
      if (manifest == null || (manifest.product != "XPhone" && manifest.product != "ElvoVel") || !Version.TryParse(manifest.version, out parsed)) throw new IOException("To nie jest poprawny manifest wydania ElvoVel.");
      UpdateSecurity.RequireSha256(manifest.sha256); UpdateSecurity.RequireSha256(manifest.exeSha256);
      if (string.IsNullOrEmpty(manifest.packageUrl)) throw new IOException("Brak adresu pakietu aktualizacji.");
      // When the location is not an existing local file, the package URL must also pass the remote
      // checks.
      if (!File.Exists(location)) UpdateSecurity.ValidateRemote(manifest.packageUrl);
      return manifest;
    }

    private void Check(object sender, EventArgs e) {
      // Clearing manifest first means a failed check cannot leave an older manifest installable.
      if (busy) return; busy = true; install.Enabled = false; manifest = null;
      // The source is saved before checking, so even a failing address is offered again next time.
      string location = source.Text.Trim(); File.WriteAllText(Path.Combine(AppPaths.Data, "update-source.txt"), location);
      status.Text = "Sprawdzam źródło aktualizacji…";
      ThreadPool.QueueUserWorkItem(delegate {
        try {
          // The manifest is stored even when it is not newer; Install stays disabled in that case.
          var loaded = Read(location); bool newer = new Version(loaded.version) > Current; manifest = loaded;
          ShowStatus(newer ? "Dostępna wersja " + loaded.version + ".\n" + loaded.notes + "\nInstaluj tylko wydania z zaufanego źródła. SHA-256 potwierdza integralność pliku, nie tożsamość wydawcy." : "Nie ma nowszej wersji w tym źródle. Wersja z manifestu: " + loaded.version + "; lokalna: " + Current + ".");
          BeginInvoke((MethodInvoker)delegate { install.Enabled = newer; });
        } catch (Exception ex) { ShowStatus("Nie udało się sprawdzić aktualizacji: " + ex.Message); }
        finally { busy = false; }
      });
    }

    private void Install(object sender, EventArgs e) {
      // A local copy pins the manifest confirmed by the user for the whole install.
      if (busy || manifest == null) return; var m = manifest;
      // Any phone still being created blocks the update.
      foreach (var phone in Store.Load().Phones) if (AndroidEngine.IsStarting(phone.Id)) { MessageBox.Show(this, "Poczekaj na zakończenie tworzenia telefonu przed aktualizacją.", "XPhone"); return; }
      if (MessageBox.Show(this, "Zainstalować ElvoVel " + m.version + "?\n\nAplikacja zostanie zamknięta i uruchomiona ponownie. Dane telefonów i narzędzia pozostają.", "Aktualizacja ElvoVel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      busy = true; install.Enabled = false; string origin = source.Text.Trim();
      ThreadPool.QueueUserWorkItem(delegate {
        try {
          // Version and hashes are checked again before download, independent of what Read
          // accepted earlier.
          UpdateSecurity.ValidateVersion(m.version, Current); UpdateSecurity.RequireSha256(m.sha256); UpdateSecurity.RequireSha256(m.exeSha256);
          // Each attempt gets its own folder named by a 32-digit hex GUID, so runs never share
          // files.
          string work = Path.Combine(AppPaths.Data, "updates", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
          string package = Path.Combine(work, "package.zip");
          ShowStatus("Pobieram i weryfikuję aktualizację…");
          UpdateSecurity.DownloadPackage(origin, m.packageUrl, package);
          ToolSetup.VerifySha256(package, m.sha256);
          string staged = Path.Combine(work, "staged");
          UpdateSecurity.ExtractPackage(package, staged, m.version, m.exeSha256);
          string script = Path.Combine(work, "install.ps1");
          // The script is written with a BOM so PowerShell reads non-ASCII paths as UTF-8. The
          // current process ID is passed to it.
          File.WriteAllText(script, UpdateSecurity.InstallScript(AppPaths.Root, staged, Path.Combine(work, "backup"), Process.GetCurrentProcess().Id), new UTF8Encoding(true));
          Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File " + Theme.Quote(script)) { UseShellExecute = false, CreateNoWindow = true });
          // The application exits only after the script has started. busy is cleared first so
          // nothing blocks the exit.
          BeginInvoke((MethodInvoker)delegate { busy = false; Application.Exit(); });
        } catch (Exception ex) { ShowStatus("Aktualizacja nie została zainstalowana: " + ex.Message); busy = false; try { BeginInvoke((MethodInvoker)delegate { install.Enabled = true; }); } catch {} }
      });
    }
  }
}
