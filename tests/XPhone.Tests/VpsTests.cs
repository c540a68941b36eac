/*
 * Starts a private sshd on loopback once for the VPS test class through a bash script, and puts
 * the helper ssh tools and an ssh config on the process environment. The tests then drive the VPS
 * manager, migration and VPS phone dialogs through their private fields and methods. Modal prompts
 * are answered by TestSupport.Answering, and command output is read back from the dialogs' output
 * boxes. VPS connections point at this local server, so its remote folder is a local directory the
 * tests can check directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZdalneTelefony.Tests
{
    /// <summary>The stand-in VPS (stubs/vps/sshd.sh: a private sshd on 127.0.0.1) for this class, with ssh.exe/scp.exe on PATH.</summary>
    public sealed class VpsServer : IDisposable
    {
        public readonly string Dir = Path.Combine(AppPaths.Root, "vps-server-test");
        public readonly string Script;
        /// <summary>
        /// Re-read from Dir/port on every access; Dir is deleted before start, so the value exists
        /// only after the constructor's start run.
        /// </summary>
        public int Port => int.Parse(File.ReadAllText(Path.Combine(Dir, "port")).Trim());
        public string Key => Path.Combine(Dir, "client_ed25519");
        /// <summary>
        /// The folder name contains a space, which later shows up without the space in the
        /// container name the status output must list.
        /// </summary>
        public string Folder => Path.Combine(Dir, "katalog vps");

        public VpsServer()
        {
            string stubs = AppPaths.Root;
            while (!Directory.Exists(Path.Combine(stubs, "stubs", "vps"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            stubs = Path.Combine(stubs, "stubs");
            Script = Path.Combine(stubs, "vps", "sshd.sh");
            // A folder left by an earlier run is stopped and deleted before a fresh start, so old
            // keys and port files cannot be reused.
            if (Directory.Exists(Dir)) { Bash("stop"); Directory.Delete(Dir, true); }
            Bash("start");
            // Prepends with ':' as the separator, so the tools in stubs/bin are found before any
            // system ssh or scp; the change lasts for the rest of the test process.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The program reads this variable to use the server's own ssh_config.
            Environment.SetEnvironmentVariable("XPHONE_SSH_CONFIG", Path.Combine(Dir, "ssh_config"));
        }

        public VpsConnection Connection(string key = null)
        {
            // Each call makes a new Id; without a key argument the connection uses the client key
            // the server accepts, and the remote folder is the local Folder.
            return new VpsConnection { Id = Store.NewId(), Name = "Serwer testowy", Host = "127.0.0.1", User = Environment.UserName, Port = Port, KeyPath = key ?? Key, RemoteDir = Folder };
        }

        private void Bash(string action)
        {
            // Script and Dir are quoted, so paths with spaces reach the script as single
            // arguments.
            using (var p = Process.Start(new ProcessStartInfo("bash", "\"" + Script + "\" " + action + " \"" + Dir + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                // A non-zero exit from start or stop fails the fixture, and with it every test in
                // the class.
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>
        /// xUnit disposes the class fixture once, after all tests in VpsTests have run.
        /// </summary>
        public void Dispose() { Bash("stop"); }
    }

    /// <summary>
    /// IClassFixture gives every test in the class the same VpsServer, created before the first
    /// test.
    /// </summary>
    public class VpsTests : IClassFixture<VpsServer>
    {
        private readonly VpsServer server;
        public VpsTests(VpsServer server) { this.server = server; }

        private static void Fill(VpsManagerDialog dialog, VpsConnection conn)
        {
            TestSupport.Field<TextBox>(dialog, "name").Text = conn.Name;
            TestSupport.Field<TextBox>(dialog, "host").Text = conn.Host;
            TestSupport.Field<TextBox>(dialog, "user").Text = conn.User;
            TestSupport.Field<TextBox>(dialog, "port").Text = conn.Port.ToString();
            TestSupport.Field<TextBox>(dialog, "key").Text = conn.KeyPath;
            TestSupport.Field<TextBox>(dialog, "remoteDir").Text = conn.RemoteDir;
        }

        /// <summary>Clicks one of the dialog's buttons and returns what the output box got until the exit code.</summary>
        private static string Press(VpsManagerDialog dialog, string button, Action<Form> answer = null)
        {
            TextBox output = TestSupport.Field<TextBox>(dialog, "output");
            // Output from earlier presses is skipped by starting after the current length.
            int from = output.TextLength;
            // The click runs inside Answering, so a modal window it opens is handed to the answer;
            // by default that window is simply closed.
            TestSupport.Answering(answer ?? (f => f.Close()), () => TestSupport.Field<FlatButton>(dialog, button).PerformClick());
            // The output box fills in while messages are pumped, and a command counts as finished
            // once the "[exit code:" marker appears after the start offset.
            Assert.True(TestSupport.WaitFor(() => output.Text.Substring(from).Contains("[exit code:"), 30000), output.Text);
            return output.Text.Substring(from);
        }

        [Fact]
        public void ManageVpsKeepsConnectionsAndRunsDockerCommandsOnTheServer()
        {
            TestSupport.ResetFleet();
            using (var dialog = new VpsManagerDialog())
            {
                dialog.Show();
                TestSupport.Call(dialog, "AddNew");
                Fill(dialog, server.Connection());
                TestSupport.Call(dialog, "SaveCurrent");
            }
            // A new dialog must show the saved name, so SaveCurrent stored the connection rather
            // than only keeping it in the first dialog.
            using (var dialog = new VpsManagerDialog())
            {
                dialog.Show();
                Assert.Equal("Serwer testowy", TestSupport.Field<TextBox>(dialog, "name").Text);
                Assert.Contains("[exit code: 0]", Press(dialog, "status"));
                Assert.Contains("Started", Press(dialog, "start"));
                Form prompt = null;
                // The create prompt holds two text boxes, filled with the phone name tel2 and port
                // 6090, before its create button is clicked.
                string created = Press(dialog, "create", f =>
                {
                    prompt = f;
                    var boxes = f.Controls.OfType<TextBox>().ToList();
                    boxes[0].Text = "tel2"; boxes[1].Text = "6090";
                    TestSupport.Click(f, "Utwórz");
                });
                Assert.Contains("ws://127.0.0.1:6090/websockify", created);
                Assert.True(prompt.IsDisposed);
                Assert.Contains("[exit code: 0]", created);
                string status = Press(dialog, "status");
                // The container name joins the folder name with its space removed, the phone name
                // and index 1.
                Assert.Contains("katalogvps-tel2-1", status);
                Assert.Contains("127.0.0.1:6090->6080/tcp", status);
                Assert.Contains("Removed", Press(dialog, "stop"));
                Assert.DoesNotContain(" Up ", Press(dialog, "status"));

                TestSupport.Call(dialog, "EditSelected");
                TestSupport.Field<TextBox>(dialog, "name").Text = "Serwer produkcyjny";
                TestSupport.Call(dialog, "SaveCurrent");
                // Editing and saving renames the stored connection instead of adding a second one.
                Assert.Equal("Serwer produkcyjny", Store.GetVps().Single().Name);

                TestSupport.Call(dialog, "AddNew");
                Fill(dialog, server.Connection());
                TestSupport.Field<TextBox>(dialog, "name").Text = "Serwer zapasowy";
                TestSupport.Call(dialog, "SaveCurrent");
                // After saving, the new connection is the one shown, so the first RemoveSelected
                // removes it.
                Assert.Equal("Serwer zapasowy", TestSupport.Field<TextBox>(dialog, "name").Text);
                // RemoveSelected asks for confirmation; the answer sets Yes on that window.
                TestSupport.Answering(f => f.DialogResult = DialogResult.Yes, () => TestSupport.Call(dialog, "RemoveSelected"));
                Assert.Equal("Serwer produkcyjny", Store.GetVps().Single().Name);
                TestSupport.Answering(f => f.DialogResult = DialogResult.Yes, () => TestSupport.Call(dialog, "RemoveSelected"));
                Assert.Empty(Store.GetVps());
            }
        }

        [Fact]
        public void VpsManagerRefusesForbiddenHostAndShowsRefusedKey()
        {
            TestSupport.ResetFleet();
            using (var dialog = new VpsManagerDialog())
            {
                dialog.Show();
                // The server's host key used as a client key is a key the server does not accept.
                Fill(dialog, server.Connection(Path.Combine(server.Dir, "host_ed25519")));
                // The semicolon in the host must be rejected before anything is stored.
                TestSupport.Field<TextBox>(dialog, "host").Text = "127.0.0.1;reboot";
                string message = "";
                TestSupport.Answering(f => { message = TestSupport.TextOf(f); f.Close(); }, () => TestSupport.Call(dialog, "SaveCurrent"));
                Assert.Contains("Host zawiera niedozwolone znaki", message);
                Assert.Empty(Store.GetVps());

                // A key the server does not know: BatchMode gives up without asking for a password.
                TestSupport.Field<TextBox>(dialog, "host").Text = "127.0.0.1";
                TestSupport.Call(dialog, "SaveCurrent");
                string refused = Press(dialog, "status");
                Assert.Contains("Permission denied", refused);
                // 255 is the exit status ssh itself gives when it fails, here the refused key.
                Assert.Contains("[exit code: 255]", refused);
            }
        }

        [Fact]
        public void SendToVpsLandsTheZipUnderXphoneMigrationsWithItsSha256Confirmed()
        {
            TestSupport.ResetFleet();
            Store.AddVps(server.Connection());
            string dir = Path.Combine(AppPaths.Data, "migrations", "vps-test-copy");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "shared", "Download"));
            File.WriteAllText(Path.Combine(dir, "shared", "Download", "notatka.txt"), "kopia do wysłania");
            string sha;
            // Lowercase hex without dashes, the same form the manifest stores.
            using (var s = System.Security.Cryptography.SHA256.Create()) sha = BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(Path.Combine(dir, "shared", "Download", "notatka.txt")))).Replace("-", "").ToLowerInvariant();
            // The manifest lists exactly the one file, with its real size and hash, so
            // verification of the folder can succeed.
            File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"Version\":1,\"Id\":\"vps-test\",\"Status\":\"complete\",\"Omissions\":[\"Bez /data\"],\"Apps\":[],\"Folders\":[{\"Name\":\"Download\",\"Status\":\"copied\"}],\"Files\":[{\"Path\":\"shared/Download/notatka.txt\",\"Size\":" + new FileInfo(Path.Combine(dir, "shared", "Download", "notatka.txt")).Length + ",\"Sha256\":\"" + sha + "\"}],\"Report\":[]}");
            string remote = Path.Combine(server.Folder, "xphone-migrations", "XPhone-Migracja-vps-test.zip");
            if (File.Exists(remote)) File.Delete(remote);

            using (var dialog = new MigrationDialog(null, null))
            {
                dialog.Show();
                // The private package field is set straight from MigrationService.Verify on the
                // folder, so SendToVps has a verified package without running a migration.
                typeof(MigrationDialog).GetField("package", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(dialog, new MigrationService().Verify(dir, CancellationToken.None, null));
                Form picker = null;
                // The VPS picker is recognised by its title and confirmed with its send button;
                // any other modal window is answered Yes.
                TestSupport.Answering(f => { if (f.Text == "Wybierz VPS") { picker = f; TestSupport.Click(f, "Wyślij"); } else f.DialogResult = DialogResult.Yes; },
                    () => TestSupport.Call(dialog, "SendToVps"));
                Assert.True(picker.IsDisposed);
                TextBox log = TestSupport.Field<TextBox>(dialog, "log");
                // Stops waiting on either the success text or an error, so a failure ends the wait
                // early and shows the log.
                Assert.True(TestSupport.WaitFor(() => log.Text.Contains("SHA-256 zgodny") || log.Text.Contains("Błąd"), 60000), log.Text);
                // The remote path is joined with '/', under xphone-migrations in the connection's
                // remote folder.
                Assert.Contains("SHA-256 zgodny. ZIP wysłany i zweryfikowany: " + server.Folder + "/xphone-migrations/XPhone-Migracja-vps-test.zip", log.Text);
            }
            // The server runs locally, so the uploaded ZIP can be opened directly and must contain
            // the file from the package.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(remote))
                Assert.NotNull(zip.GetEntry("shared/Download/notatka.txt"));
        }

        [Fact]
        public void VpsPhoneIsSavedFromItsAddressAndStartCopiesTheLink()
        {
            TestSupport.ResetFleet();
            using (var form = TestSupport.MainWindow())
            {
                // AddVpsPhone opens a modal dialog; the answer fills its private url box and
                // saves.
                TestSupport.Answering(f =>
                {
                    TestSupport.Field<TextBox>(f, "url").Text = "wss://vps.example/websockify";
                    TestSupport.Click(f, "Zapisz połączenie");
                }, () => TestSupport.Call(form, "AddVpsPhone"));
                Phone phone = Store.Load().Phones.Single();
                Assert.Equal("vps", phone.Kind);
                TestSupport.Call(form, "StartPhone", phone.Id);
                // Starting a vps phone copies its address to the clipboard instead of launching
                // anything.
                Assert.Equal("wss://vps.example/websockify", Clipboard.GetText());
            }
        }

        [Fact]
        public void VpsDialogTakesWebSocketAndHttpsAddressesButNotRemoteHttp()
        {
            foreach (string url in new[] { "ws://127.0.0.1:6090/websockify", "wss://vps.example/websockify", "https://vps.example/vnc.html", "http://vps.example:6080/vnc.html" })
                using (var dialog = new VpsDialog())
                {
                    TestSupport.Field<TextBox>(dialog, "url").Text = url;
                    // Save is an event handler, so it is called with a null sender and empty event
                    // arguments.
                    TestSupport.Call(dialog, "Save", null, EventArgs.Empty);
                    // A rejected address leaves Result null and puts the reason in the info label.
                    if (url.StartsWith("http:")) { Assert.Null(dialog.Result); Assert.Contains("Użyj ws:// lub wss://", TestSupport.Field<Label>(dialog, "info").Text); }
                    else Assert.Equal(url, dialog.Result.RemoteUrl);
                }
        }
    }
}
