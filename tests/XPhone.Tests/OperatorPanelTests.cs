using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZdalneTelefony.Tests
{
    /// <summary>Panel operatora and the jobs it starts: migration, VM backup and wireless ADB, over the ADB and emulator stand-ins.</summary>
    public class OperatorPanelTests
    {
        private const string Usb = "R58W31ABCDE";
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>A clean fleet and the ADB stand-in's first-run phones.</summary>
        private static void Fresh()
        {
            TestSupport.ResetFleet();
            string devices = Path.Combine(AppPaths.Root, "stub-state", "adb");
            if (Directory.Exists(devices)) Directory.Delete(devices, true);
        }

        private static string Temp()
        {
            // The GUID gives each call its own folder, so zips and images from different tests
            // never collide.
            string dir = Path.Combine(Path.GetTempPath(), "xphone-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static Phone StartAndroid(string name)
        {
            // Saves and starts a managed Android, failing the test with the start's detail text if
            // Start returns false, then reloads it so fields filled in during the start, such as
            // Serial, are visible.
            Phone phone = new Phone { Id = Store.NewId(), Kind = "android", Name = name, OSVariant = "android14-play" };
            Store.AddPhone(phone);
            string detail;
            Assert.True(PhoneService.Start(phone, out detail), detail);
            return Store.GetPhone(phone.Id);
        }

        [Fact]
        public void PanelListsTheFleetOpensAPhoneAndStartsItsDialogs()
        {
            Fresh();
            Store.AddPhone(new Phone { Id = Store.NewId(), Name = "XPhone", Kind = "android" });
            Store.AddPhone(new Phone { Id = Store.NewId(), Name = "Maszyna", Kind = "image" });
            Store.AddPhone(new Phone { Id = Store.NewId(), Name = "Galaxy", Kind = "adb", Serial = Usb });
            Store.AddPhone(new Phone { Id = Store.NewId(), Name = "Xiaomi", Kind = "adb", Serial = "9A1B2C3D" });
            var opened = new List<string>();
            using (MainForm main = TestSupport.MainWindow())
            using (OperatorPanelDialog panel = new OperatorPanelDialog(opened.Add))
            {
                panel.Show(main);
                DataGridView grid = TestSupport.Field<DataGridView>(panel, "grid");
                var rows = new List<string>();
                // Each row is flattened to "name | kind | state" from its first three cells, so
                // one array comparison checks labels and states together.
                foreach (DataGridViewRow row in grid.Rows) rows.Add(row.Cells[0].Value + " | " + row.Cells[1].Value + " | " + row.Cells[2].Value);
                Assert.Equal(new[] { "XPhone | XPhone OS | Zatrzymany", "Maszyna | Wirtualny (QEMU) | Zatrzymany", "Galaxy | Na żywo · USB | Online",
                    "Xiaomi | Na żywo · USB | Nieautoryzowany (zatwierdź na telefonie)" }, rows);

                // Selecting the Galaxy row and pressing Otwórz must pass that row's Tag, and
                // nothing else, to the callback given to the panel.
                grid.Rows[2].Selected = true;
                TestSupport.Click(panel, "Otwórz");
                Assert.Equal(new[] { (string)grid.Rows[2].Tag }, opened);

                var dialogs = new List<string>();
                Action<string> start = null;
                // The callback records each dialog's type, keeps the start delegate that
                // MigrationDialog holds, and closes every dialog so the next click can run.
                TestSupport.Answering(f =>
                {
                    dialogs.Add(f.GetType().Name);
                    if (f is MigrationDialog) start = TestSupport.Field<Action<string>>(f, "startPhone");
                    f.Close();
                }, () => { TestSupport.Click(panel, "Migracja telefonu"); TestSupport.Click(panel, "Kopia VM"); TestSupport.Click(panel, "Android bez kabla (TLS)"); });
                Assert.Equal(new[] { "MigrationDialog", "VirtualBackupDialog", "WirelessDialog" }, dialogs);
                // The panel was shown over main, and the delegate given to MigrationDialog must be
                // bound to that same main window's LaunchManagedPhone.
                Assert.Same(main, start.Target);
                Assert.Equal("LaunchManagedPhone", start.Method.Name);
                // Opening and closing the three dialogs must leave the fleet at its four phones.
                Assert.Equal(4, Store.Load().Phones.Count);
            }
        }

        [Fact]
        public void MigrationCopiesAPhysicalPhoneToThePcAndImportsItIntoAManagedAndroid()
        {
            Fresh();
            var service = new MigrationService();
            Phone target = StartAndroid("Cel migracji");
            using (MainForm main = TestSupport.MainWindow()) main.LaunchManagedPhone(target.Id); // "Uruchom cel" on a ready target
            // The target is started before the migration because Import only accepts a running,
            // ready Android.
            Assert.True(AndroidEngine.IsReady(target.Id));
            List<AdbDevice> found = service.DiscoverPhysical(None);
            Assert.Contains(found, d => d.Serial == Usb && d.Model == "SM-A546B");
            // Discovery must skip emulator serials, so the managed target just started is never
            // offered as a migration source.
            Assert.DoesNotContain(found, d => d.Serial.StartsWith("emulator-"));
            Assert.Equal(new[] { "org.example.camera", "org.example.notes" }, service.ListApps(Usb, None));

            // The copy takes both listed apps and the DCIM folder; the camera app's manifest entry
            // lists its base APK and its split APK in that order.
            MigrationPackage copy = service.Capture(Usb, new[] { "org.example.camera", "org.example.notes" }, new[] { "DCIM" }, None, null);
            Assert.Equal("complete", copy.Manifest.Status);
            Assert.Equal(new[] { "apps/org.example.camera/base.apk", "apps/org.example.camera/split_config.xxhdpi.apk" }, copy.Manifest.Apps[0].Apks);
            Assert.Equal(4, service.Verify(copy.Directory, None, null).Manifest.Files.Count);
            string zip = Path.Combine(Temp(), "migracja.zip");
            service.ExportZip(copy.Directory, zip, None, null);
            // Loading the zip unpacks it into a new folder, so the Id matches while the directory
            // differs.
            MigrationPackage loaded = service.LoadZip(zip, None, null);
            Assert.Equal(copy.Manifest.Id, loaded.Manifest.Id);
            Assert.NotEqual(copy.Directory, loaded.Directory);

            // The import counts two installed apps and one copied shared file, which goes under a
            // folder beneath /sdcard/XPhone-Migration/.
            MigrationImportResult result = service.Import(loaded.Directory, target.Id, None, null);
            Assert.Equal("complete", result.Status);
            Assert.Equal(2, result.Installed);
            Assert.Equal(1, result.Copied);
            Assert.StartsWith("/sdcard/XPhone-Migration/", result.RemoteFolder);
            // The "-s serial" prefix sends each ADB shell command to the migration target rather
            // than to the USB source.
            string err, prefix = "-s " + target.Serial + " shell ";
            Assert.Contains("package:org.example.camera", Adb.RunText(prefix + "pm list packages -3", 10000, out err));
            Assert.Contains("split_config.xxhdpi.apk", Adb.RunText(prefix + "pm path org.example.camera", 10000, out err));
            Assert.Contains("IMG_20240601_101500.png", Adb.RunText(prefix + "ls " + result.RemoteFolder + "/DCIM/Camera", 10000, out err));
            Assert.Contains("ZAINSTALOWANO org.example.notes", File.ReadAllText(result.ReportPath));
            PhoneService.Stop(target.Id);
        }

        [Fact]
        public void MigrationRefusesATargetThatIsNotReadyAndATamperedCopy()
        {
            Fresh();
            var service = new MigrationService();
            // A copy with no apps and only DCIM is enough to test refusals.
            MigrationPackage copy = service.Capture(Usb, new string[0], new[] { "DCIM" }, None, null);
            // The phone has an emulator serial and port but was never started, so it is not a
            // ready target.
            Phone stopped = new Phone { Id = Store.NewId(), Kind = "android", Name = "Zatrzymany", Serial = "emulator-5554", Port = 5554 };
            Store.AddPhone(stopped);
            MigrationImportResult refused = service.Import(copy.Directory, stopped.Id, None, null);
            Assert.Equal("failed", refused.Status);
            Assert.Contains("BŁĄD importu · Import jest dozwolony wyłącznie do uruchomionego, gotowego Androida", string.Join("\n", refused.Report));

            // Appending one byte to a captured photo changes its size, and Verify then throws with
            // that file's path relative to the package.
            File.AppendAllText(Path.Combine(copy.Directory, "shared", "DCIM", "Camera", "IMG_20240601_101500.png"), "x");
            var tampered = Assert.Throws<InvalidDataException>(() => service.Verify(copy.Directory, None, null));
            Assert.Equal("Niezgodny rozmiar/SHA256: shared/DCIM/Camera/IMG_20240601_101500.png", tampered.Message);
        }

        [Fact]
        public void VirtualBackupRestoresStoppedPhonesAsNewOnesAndRefusesARunningOne()
        {
            Fresh();
            string dir = Temp();
            Phone android = StartAndroid("Android");
            // Backup of a running phone throws before anything is written, telling the user to
            // stop it in the fleet first.
            var running = Assert.Throws<InvalidOperationException>(() => VirtualBackupService.Backup(android.Id, Path.Combine(dir, "a.zip"), true, null, None));
            Assert.StartsWith("Najpierw zatrzymaj telefon we flocie", running.Message);
            PhoneService.Stop(android.Id);
            // Waits up to 10 seconds for the engine to report the phone stopped before the backups
            // below.
            Assert.True(TestSupport.WaitFor(() => !AndroidEngine.IsRunning(android.Id), 10000));

            // A 1 MiB zero-filled raw disk becomes the second phone's system image.
            File.WriteAllBytes(Path.Combine(dir, "maszyna.img"), new byte[1024 * 1024]);
            SystemImage image = Store.ImportImage(Path.Combine(dir, "maszyna.img"));
            Phone qemu = new Phone { Id = Store.NewId(), Name = "Maszyna", Kind = "image", SystemImageId = image.Id };
            Store.AddPhone(qemu);
            // A version 3 QCOW2 disk with an internal snapshot (its header has a snapshot table but no incompatible features).
            using (var tool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sh", "-c \"qemu-img create -f qcow2 migawki.qcow2 16M && qemu-img snapshot -c s1 migawki.qcow2\"") { WorkingDirectory = dir, UseShellExecute = false }))
                Assert.True(tool.WaitForExit(30000) && tool.ExitCode == 0);
            // The QCOW2 file made by qemu-img just above is imported as the third phone's image.
            Phone snapshot = new Phone { Id = Store.NewId(), Name = "Z migawką", Kind = "image", SystemImageId = Store.ImportImage(Path.Combine(dir, "migawki.qcow2")).Id };
            Store.AddPhone(snapshot);

            using (MainForm main = TestSupport.MainWindow())
            {
                // Each of the three stopped phones goes through backup and restore in turn; the
                // restore always creates a new phone rather than overwriting the source.
                foreach (Phone phone in new[] { android, qemu, snapshot })
                {
                    string zip = Path.Combine(dir, phone.Id + ".zip");
                    VirtualBackupService.Backup(phone.Id, zip, true, null, None);
                    Phone restored = Store.GetPhone(VirtualBackupService.Restore(zip, null, None).Phone.Id);
                    Assert.NotEqual(phone.Id, restored.Id);
                    Assert.Equal(phone.Name + " — odtworzony", restored.Name);
                    // A restored phone is never started by the restore itself.
                    Assert.False(PhoneService.IsAlive(restored.Id));
                    if (phone.Kind == "android")
                    {
                        // For Android the restored AVD folder carries the new Id, its user data
                        // must be non-empty, and config.ini must name the new AvdId.
                        string avd = Path.Combine(AppPaths.Phones, restored.Id, "avd", "xphone_" + restored.Id + ".avd");
                        Assert.True(new FileInfo(Path.Combine(avd, "userdata-qemu.img")).Length > 0);
                        Assert.Contains("AvdId=xphone_" + restored.Id, File.ReadAllText(Path.Combine(avd, "config.ini")));
                    }
                    else
                    {
                        SystemImage copy = Store.GetImage(restored.SystemImageId);
                        // For image phones the disk is copied under the restored phone's own
                        // folder, and the copy's SHA256 must equal the source image's.
                        Assert.StartsWith(Path.Combine(AppPaths.Phones, restored.Id), copy.FilePath);
                        Assert.Equal(ToolSetup.Sha256File(Store.GetImage(phone.SystemImageId).FilePath), ToolSetup.Sha256File(copy.FilePath));
                    }
                }
                FlowLayoutPanel cards = TestSupport.Field<FlowLayoutPanel>(main, "cards");
                // Three source phones plus three restored ones give six cards in the main window
                // once it refreshes.
                Assert.True(TestSupport.WaitFor(() => cards.Controls.Count == 6, 10000));
            }
        }

        [Fact]
        public void WirelessAndroidFoundOverMdnsIsAddedWithItsRealModelAndOpened()
        {
            Fresh();
            // Under Mono the code box cannot be read through user32 (TakeCode), so pairing is done here as the dialog's worker does.
            string message;
            // The pairing code is passed as a character array.
            Assert.True(WirelessAdb.Pair("192.0.2.10", 37215, "482913".ToCharArray(), out message), message);
            var opened = new List<string>();
            string host = null, pairPort = null, connectionPort = null;
            using (OperatorPanelDialog panel = new OperatorPanelDialog(opened.Add))
            {
                panel.Show();
                TestSupport.Answering(f =>
                {
                    WirelessDialog dialog = f as WirelessDialog;
                    if (dialog == null) return;
                    ComboBox services = TestSupport.Field<ComboBox>(dialog, "servicesBox");
                    TestSupport.Click(dialog, "Odśwież mDNS");
                    // Waits up to 10 seconds for the mDNS refresh to list two services.
                    TestSupport.WaitFor(() => services.Items.Count == 2, 10000);
                    // Selecting each listed service in turn fills the host and port boxes from it,
                    // so after the loop the host, pairing port and connection port are all filled.
                    foreach (object service in services.Items) services.SelectedItem = service;
                    host = TestSupport.Field<TextBox>(dialog, "hostBox").Text;
                    pairPort = TestSupport.Field<TextBox>(dialog, "pairPortBox").Text;
                    connectionPort = TestSupport.Field<TextBox>(dialog, "connectionPortBox").Text;
                    TestSupport.Click(dialog, "Połącz (już sparowany)");
                }, () => TestSupport.Click(panel, "Android bez kabla (TLS)"));
                // Connecting adds the phone to the fleet, and the panel's grid then shows that one
                // row.
                Assert.Equal(1, TestSupport.Field<DataGridView>(panel, "grid").Rows.Count);
            }
            Assert.Equal(new[] { "192.0.2.10", "37215", "41527" }, new[] { host, pairPort, connectionPort });
            Phone phone = Assert.Single(Store.Load().Phones);
            // The name comes from the model the phone reports over ADB, not from anything typed in
            // the dialog.
            Assert.Equal("Google Pixel 7", phone.Name);
            // The endpoint is the discovered host and the connection port, not the pairing port.
            Assert.Equal("192.0.2.10:41527", Adb.Endpoint(phone));
            Assert.Equal(new[] { phone.Id }, opened);
            // Disconnects the wireless phone so that no ADB connection outlives the test.
            PhoneService.StopAdb(phone);
        }

        [Fact]
        public void WirelessRefusesALoopbackAddressAWrongCodeAndAnUnpairedPhone()
        {
            Fresh();
            using (WirelessDialog dialog = new WirelessDialog())
            {
                dialog.Show();
                // A loopback host is refused in the status label before any connection is tried.
                TestSupport.Field<TextBox>(dialog, "hostBox").Text = "127.0.0.1";
                TestSupport.Field<TextBox>(dialog, "connectionPortBox").Text = "5555";
                TestSupport.Click(dialog, "Połącz (już sparowany)");
                Assert.Equal("Podaj adres IP telefonu w zaufanej sieci LAN, bez portu i bez adresu URL.", TestSupport.Field<Label>(dialog, "status").Text);
            }
            string message;
            Phone phone;
            // A wrong pairing code makes Pair return false with a message telling the user to
            // check the current code.
            Assert.False(WirelessAdb.Pair("192.0.2.10", 37215, "000000".ToCharArray(), out message));
            Assert.StartsWith("Parowanie nie powiodło się. Sprawdź aktualny kod", message);
            // Connect to a phone that ADB does not show in "device" state fails with that reason.
            Assert.False(WirelessAdb.Connect("192.0.2.10", 41527, out phone, out message));
            Assert.StartsWith("Telefon nie ma stanu „device” w ADB.", message);
        }
    }
}
