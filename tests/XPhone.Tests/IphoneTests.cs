using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ZdalneTelefony.Tests
{
    public class IphoneTests
    {
        // The stand-in iPhone seeded by stubs/iphone/iphone.py (passcode 482916).
        const string Udid = "00008110-001A2B3C4D5E801E";
        /// <summary>
        /// The stub keeps each device's state under this folder. Deleting it makes the stub seed
        /// the iPhone again, unpaired and locked.
        /// </summary>
        static string State { get { return Path.Combine(AppPaths.Root, "stub-state", "iphone"); } }

        /// <summary>The dialog over a fresh stand-in iPhone (seeded again at first use: not paired, locked).</summary>
        static IphoneDialog FreshDialog()
        {
            AppPaths.Ensure();
            // The folder is removed before the dialog is built, so the dialog sees the freshly
            // seeded device and not state left by an earlier test.
            if (Directory.Exists(State)) Directory.Delete(State, true);
            return new IphoneDialog();
        }

        static string Info(IphoneDialog dialog) { return TestSupport.Field<Label>(dialog, "info").Text; }

        static Dictionary<string, object> Screen()
        {
            // This reads the state file the stub writes, so the asserts check what the device did
            // rather than what the dialog reports.
            string json = File.ReadAllText(Path.Combine(State, "devices", Udid, "device.json"));
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        }

        [Fact]
        public void DetectPairAndEachToolGivesItsResult()
        {
            using (IphoneDialog dialog = FreshDialog())
            {
                var devices = TestSupport.Field<ComboBox>(dialog, "devices");
                TestSupport.Call(dialog, "Detect");
                Assert.Equal(Udid, devices.Items[0].ToString());
                TestSupport.Call(dialog, "DoPair");
                Assert.StartsWith("Sparowano.", Info(dialog));
                // Before pairing, the list shows only the UDID. A second Detect after pairing must
                // replace it with the name and iOS version.
                TestSupport.Call(dialog, "Detect");
                Assert.Equal("iPhone testowy · iOS 17.5.1", devices.Items[0].ToString());

                string work = Path.Combine(AppPaths.Data, "iphone-test");
                if (Directory.Exists(work)) Directory.Delete(work, true);
                Directory.CreateDirectory(work);
                IphoneClient.Screenshot(Udid, Path.Combine(work, "shot.png"));
                using (Image shot = Image.FromFile(Path.Combine(work, "shot.png"))) Assert.Equal(new Size(390, 844), shot.Size);
                string ipa = Path.Combine(work, "demo.ipa");
                // An IPA is a zip with Payload/<name>.app/Info.plist. Only that entry is written,
                // and DoApps must report its bundle id, version and display name.
                using (ZipArchive zip = ZipFile.Open(ipa, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("Payload/Demo.app/Info.plist").Open()))
                    writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>CFBundleIdentifier</key>" +
                        "<string>pl.test.demo</string><key>CFBundleVersion</key><string>1.2</string><key>CFBundleDisplayName</key><string>Demo</string></dict></plist>");
                IphoneClient.InstallIpa(Udid, ipa);
                TestSupport.Call(dialog, "DoApps");
                Assert.Contains("pl.test.demo, \"1.2\", \"Demo\"", Info(dialog));
                IphoneClient.Backup(Udid, Path.Combine(work, "backup"));
                Assert.Contains("pl.test.demo", File.ReadAllText(Path.Combine(work, "backup", Udid, "Info.plist")));
                Assert.True(File.Exists(Path.Combine(work, "backup", Udid, "Manifest.db")));

                TestSupport.Call(dialog, "DoSyslog");
                Assert.Contains("SpringBoard[58] <Notice>: Lock state: locked", Info(dialog));
                TestSupport.Call(dialog, "DoAudit");
                Assert.Contains("[PASS] Kod dostępu ustawiony", Info(dialog));
                Assert.Contains("[INFO] Sparowany z tym komputerem", Info(dialog));
                TestSupport.Call(dialog, "RefreshLive");
                Assert.Equal(844, TestSupport.Field<PictureBox>(dialog, "live").Image.Height);

                // The form is shown so that Close runs the real closing path. Closing it from the
                // title bar must still stop the live timer.
                dialog.Show();
                TestSupport.Call(dialog, "ToggleLive");
                var liveTimer = TestSupport.Field<Timer>(dialog, "liveTimer");
                Assert.True(liveTimer.Enabled);
                dialog.Close(); // the title bar's close, not Zamknij
                Assert.False(liveTimer.Enabled);
            }
        }

        [Fact]
        public void WdaWakesAndUnlocksOnlyWithThePasscode()
        {
            // Port 0 lets the OS choose a free loopback port. The listener is stopped so that
            // wda.py can bind the same number.
            int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int free = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return free;
            }
            string stubs = AppPaths.Root;
            while (!File.Exists(Path.Combine(stubs, "stubs", "iphone", "wda.py"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            Process StartWda(int wdaPort)
            {
                Process started = Process.Start(new ProcessStartInfo("python3", Theme.Quote(Path.Combine(stubs, "stubs", "iphone", "wda.py")) +
                    " --port " + wdaPort + " --state " + Theme.Quote(State)) { UseShellExecute = false });
                // This waits up to 10 s for the server to answer. Only WebException counts as "not
                // listening yet"; any other error fails the test.
                Assert.True(TestSupport.WaitFor(() => { try { IphoneClient.WdaStatus("http://127.0.0.1:" + wdaPort); return true; } catch (WebException) { return false; } }, 10000));
                return started;
            }
            int port = FreePort();
            using (IphoneDialog dialog = FreshDialog())
            using (Process wda = StartWda(port))
            {
                try
                {
                    string url = "http://127.0.0.1:" + port;
                    TestSupport.Call(dialog, "Detect");
                    TestSupport.Call(dialog, "DoPair");
                    TestSupport.Field<TextBox>(dialog, "wdaUrl").Text = url;
                    var pin = TestSupport.Field<TextBox>(dialog, "pinBox");

                    // With the PIN box empty, DoUnlock stops at the prompt.
                    TestSupport.Call(dialog, "DoUnlock");
                    Assert.Equal("Wpisz PIN.", Info(dialog));
                    TestSupport.Call(dialog, "DoWake");
                    Assert.Equal("Wybudzono ekran.", Info(dialog));
                    Assert.True((bool)Screen()["awake"]);
                    pin.Text = "135790";
                    // A wrong PIN must leave the device locked.
                    TestSupport.Call(dialog, "DoUnlock");
                    Assert.True((bool)Screen()["locked"]);
                    pin.Text = "482916";
                    TestSupport.Call(dialog, "DoUnlock");
                    Assert.Equal("Wpisano PIN — telefon powinien się odblokować.", Info(dialog));
                    Assert.False((bool)Screen()["locked"]);

                    // Another WDA address, then that server started again: the old session is not sent to them.
                    int otherPort = FreePort();
                    string other = "http://127.0.0.1:" + otherPort;
                    // Run 0 moves to a new address. Run 1 restarts a server at that same address.
                    // There, the first wake gets (404) and the next one succeeds, so a failed call
                    // must not keep the dialog tied to the dead session.
                    for (int run = 0; run < 2; run++)
                        using (Process next = StartWda(otherPort))
                        {
                            TestSupport.Field<TextBox>(dialog, "wdaUrl").Text = other;
                            if (run == 1) { TestSupport.Call(dialog, "DoWake"); Assert.Contains("(404)", Info(dialog)); }
                            TestSupport.Call(dialog, "DoWake");
                            Assert.Equal("Wybudzono ekran.", Info(dialog));
                            // The server is killed and awaited so that the port is free before the
                            // next run binds it.
                            next.Kill(); next.WaitForExit();
                        }
                }
                finally { wda.Kill(); }
            }
        }

        [Fact]
        public void ToolsKeepTheirTimeLimitAndAFullStderrDoesNotBlockThem()
        {
            // This writes 100000 lines to stderr before printing to stdout. If stderr is not
            // drained while Run waits, the pipe fills and the child blocks. The Task with a 30 s
            // wait turns that hang into a failure.
            var flood = System.Threading.Tasks.Task.Run(() => IphoneClient.Run("sh", "-c \"yes blad | head -n 100000 >&2; echo gotowe\"", 20000));
            Assert.True(flood.Wait(30000));
            Assert.Equal("gotowe\n", flood.Result);
            var watch = Stopwatch.StartNew();
            // exec replaces the shell with sleep, so the timeout kills the sleeping process
            // itself.
            var late = Assert.Throws<System.InvalidOperationException>(() => IphoneClient.Run("sh", "-c \"exec sleep 30\"", 1000));
            Assert.Equal("Przekroczono limit czasu dla sh.", late.Message);
            // Capture reports a timeout as empty output, not as an exception.
            Assert.Equal("", IphoneClient.Capture("sh", "-c \"exec sleep 30\"", 1000));
            // Both 1 s limits together must finish far below the 30 s sleep.
            Assert.True(watch.ElapsedMilliseconds < 15000);
        }

        [Fact]
        public void WithoutToolsTheDialogSaysSo()
        {
            string tools = Path.Combine(AppPaths.Tools, "libimobiledevice");
            // The tools folder is moved aside, and the finally block puts it back so that later
            // tests still find it.
            Directory.Move(tools, tools + ".aside");
            try
            {
                // The message must be present right after construction, without a call to Detect.
                using (var dialog = new IphoneDialog()) Assert.StartsWith("Brak narzędzi libimobiledevice.", Info(dialog));
            }
            finally { Directory.Move(tools + ".aside", tools); }
        }
    }
}
