using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using AssemblyBuilder = System.Reflection.Emit.AssemblyBuilder;
using AssemblyBuilderAccess = System.Reflection.Emit.AssemblyBuilderAccess;
using System.Windows.Forms;
using Xunit;

namespace ZdalneTelefony.Tests
{
    public class MainFormTests
    {
        private static string Temp()
        {
            // Each call makes a new folder, so tests never share files. The folder is not deleted
            // afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "xphone-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void SidebarSwitchesSectionsOpensDialogsAndShowsToolStatus()
        {
            TestSupport.ResetFleet();
            using (MainForm form = TestSupport.MainWindow())
            {
                TestSupport.Call(form, "ShowSection", "systems");
                Assert.True(TestSupport.Field<Panel>(form, "systemsPanel").Visible);
                Assert.Equal("Systemy", TestSupport.Field<Label>(form, "title").Text);
                TestSupport.Call(form, "ShowSection", "settings");
                Assert.True(TestSupport.Field<Panel>(form, "settingsPanel").Visible);
                TestSupport.Call(form, "ShowSection", "fleet");
                Assert.True(TestSupport.Field<Panel>(form, "fleetPanel").Visible);

                var opened = new List<string>();
                // Each key opens a modal dialog. The handler records its type and closes it so
                // that ShowSection returns. The order in opened follows the keys.
                foreach (string key in new[] { "updates", "vps", "vpsmgr", "oppanel", "elvovel", "iphone", "connect-live" })
                    TestSupport.Answering(f => { opened.Add(f.GetType().Name); f.Close(); }, () => TestSupport.Call(form, "ShowSection", key));
                Assert.Equal(new[] { "UpdateDialog", "VpsDialog", "VpsManagerDialog", "OperatorPanelDialog", "ElvovelDialog", "IphoneDialog", "PhoneWizard" }, opened);

                TestSupport.Call(form, "RefreshTools");
                // ADB and scrcpy depend on the machine, so the expected text follows ToolLocator.
                // QEMU is expected to be ready.
                Assert.Equal(ToolLocator.FindAdb() != null ? "ADB gotowy" : "ADB brak", TestSupport.Field<Label>(form, "adbState").Text);
                Assert.Equal(ToolLocator.FindScrcpy() != null ? "Podgląd gotowy" : "Podgląd brak", TestSupport.Field<Label>(form, "screenState").Text);
                Assert.Equal("QEMU gotowy", TestSupport.Field<Label>(form, "qemuState").Text);
            }
        }

        [Fact]
        public void SystemsLibraryImportsListsAndRemovesImages()
        {
            TestSupport.ResetFleet();
            string dir = Temp();
            // Each image has 2048 zero bytes, which the size column shows as 2048 / 1024 = "2.0
            // KB".
            foreach (string name in new[] { "a.iso", "b.img", "c.qcow2", "inner.img" }) File.WriteAllBytes(Path.Combine(dir, name), new byte[2048]);
            string zip = Path.Combine(dir, "d.zip");
            // An image inside a zip is extracted under AppPaths.Systems and marked OwnedFile. The
            // other imports point at the source files where they are.
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntryFromFile(Path.Combine(dir, "inner.img"), "system/inner.img");
            using (MainForm form = TestSupport.MainWindow())
            {
                SystemImage iso = Store.ImportImage(Path.Combine(dir, "a.iso"));
                Store.ImportImage(Path.Combine(dir, "b.img"));
                Store.ImportImage(Path.Combine(dir, "c.qcow2"));
                SystemImage owned = Store.ImportImage(zip);
                Assert.True(owned.OwnedFile);
                Assert.StartsWith(AppPaths.Systems, owned.FilePath);
                File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
                // An unsupported extension is rejected, and the rejected import adds no row, so
                // four remain.
                Assert.Throws<InvalidOperationException>(() => Store.ImportImage(Path.Combine(dir, "notes.txt")));

                TestSupport.Call(form, "ShowSection", "systems");
                DataGridView grid = TestSupport.Field<DataGridView>(form, "grid");
                Assert.Equal(4, grid.Rows.Count);
                Assert.Equal("iso", grid.Rows[0].Cells[1].Value);
                // The decimal separator follows the culture, so a comma is normalised before
                // comparing.
                Assert.Equal("2.0 KB", ((string)grid.Rows[0].Cells[2].Value).Replace(',', '.'));

                foreach (SystemImage image in new[] { iso, owned })
                {
                    // Rows are matched to images by Tag == Id, so exactly one row is selected for
                    // each removal.
                    foreach (DataGridViewRow row in grid.Rows) row.Selected = (string)row.Tag == image.Id;
                    TestSupport.Answering(f => f.DialogResult = DialogResult.Yes, () => TestSupport.Call(form, "RemoveSystem"));
                }
                // Removing a referenced image keeps the user's file. Removing an owned one deletes
                // the copy the app extracted.
                Assert.True(File.Exists(iso.FilePath));
                Assert.False(File.Exists(owned.FilePath));
                Assert.Equal(2, grid.Rows.Count);

                // After the removals, row 0 is b.img. With its file gone, the location column must
                // end with the missing-file marker.
                File.Delete(Path.Combine(dir, "b.img"));
                TestSupport.Call(form, "FillSystems");
                Assert.EndsWith("(brak pliku)", (string)grid.Rows[0].Cells[3].Value);
            }
        }

        [Fact]
        public void FleetIsKeptAndADeletedRunningPhoneIsStoppedAndLosesItsFolder()
        {
            TestSupport.ResetFleet();
            Phone phone = new Phone { Id = Store.NewId(), Name = "Testowy", Kind = "android", OSVariant = "android14-play" };
            Store.AddPhone(phone);
            string detail;
            Assert.True(PhoneService.Start(phone, out detail), detail);
            // The folder and serial are taken now, because the phone's record is gone after
            // deletion.
            string folder = Path.Combine(AppPaths.Phones, phone.Id), serial = Store.GetPhone(phone.Id).Serial;
            using (MainForm form = TestSupport.MainWindow())
            {
                Assert.Equal("Testowy", Store.Load().Phones[0].Name);
                Control card = TestSupport.Field<FlowLayoutPanel>(form, "cards").Controls[0];
                TestSupport.Answering(f => f.DialogResult = DialogResult.Yes, () => TestSupport.Call(form, "DeletePhone", phone.Id));
                Assert.True(card.IsDisposed);
            }
            Assert.Empty(Store.Load().Phones);
            Assert.False(Directory.Exists(folder));
            // Deleting a running phone must also stop its emulator, so ADB no longer lists the
            // serial.
            Assert.DoesNotContain(Adb.Devices(), d => d.Serial == serial);
        }

        [Fact]
        public void SettingsLogButtonActsOnTheLogInTheDataFolder()
        {
            using (MainForm form = TestSupport.MainWindow())
            {
                TestSupport.Call(form, "ShowSection", "settings");
                // The log is deleted first, so File.Exists proves that the button creates it in
                // the data folder.
                if (File.Exists(Log.PathFile)) File.Delete(Log.PathFile);
                Button log = null;
                foreach (Control c in TestSupport.Field<Panel>(form, "settingsPanel").Controls) if (c.Text == "Dziennik") log = (Button)c;
                // notepad.exe is the Windows step: here only the log file it is handed is checked.
                try { log.PerformClick(); } catch (System.ComponentModel.Win32Exception) { }
                Assert.Equal(AppPaths.Data, Path.GetDirectoryName(Log.PathFile));
                Assert.True(File.Exists(Log.PathFile));
                Log.Write("wpis testowy");
                Assert.Contains("wpis testowy", Log.Tail(Log.PathFile, 200));
            }
        }
    
        /// <summary>A release package beside a local manifest: XPhone.exe of the given version, zipped, with their SHA-256.</summary>
        private static string Release(string version)
        {
            string dir = Temp();
            // A saved dynamic assembly gives a real XPhone.exe with the requested assembly
            // version, which GetAssemblyName reads back later. The version string must parse as a
            // Version.
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName("XPhone") { Version = new Version(version) }, AssemblyBuilderAccess.Save, dir);
            assembly.DefineDynamicModule("XPhone", "XPhone.exe");
            assembly.Save("XPhone.exe");
            string exe = Path.Combine(dir, "XPhone.exe"), zip = Path.Combine(dir, "package.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntryFromFile(exe, "XPhone.exe");
            string manifest = Path.Combine(dir, "manifest.json");
            // packageUrl is relative to the manifest. Both the zip and the exe inside it carry a
            // SHA-256 to check.
            File.WriteAllText(manifest, "{\"product\":\"XPhone\",\"version\":\"" + version + "\",\"packageUrl\":\"package.zip\",\"sha256\":\"" +
                ToolSetup.Sha256File(zip) + "\",\"exeSha256\":\"" + ToolSetup.Sha256File(exe) + "\",\"notes\":\"Poprawki\"}");
            return manifest;
        }

        [Fact]
        public void UpdateChecksALocalManifestAndStagesTheNewerPackage()
        {
            using (UpdateDialog dialog = new UpdateDialog())
            {
                dialog.Show();
                Label status = TestSupport.Field<Label>(dialog, "status");
                TestSupport.Field<TextBox>(dialog, "source").Text = Release("1.2.3.0");
                // Check works in the background, so the status label is polled.
                TestSupport.Call(dialog, "Check", null, EventArgs.Empty);
                Assert.True(TestSupport.WaitFor(() => status.Text.StartsWith("Nie ma nowszej wersji"), 10000), status.Text);

                TestSupport.Field<TextBox>(dialog, "source").Text = Release("1.2.5.0");
                TestSupport.Call(dialog, "Check", null, EventArgs.Empty);
                Assert.True(TestSupport.WaitFor(() => TestSupport.Field<FlatButton>(dialog, "install").Enabled, 10000), status.Text);
                Assert.StartsWith("Dostępna wersja 1.2.5.0", status.Text);

                string updates = Path.Combine(AppPaths.Data, "updates");
                // The updates folder is cleared, so the only folder in it afterwards is this run's
                // work folder.
                if (Directory.Exists(updates)) Directory.Delete(updates, true);
                TestSupport.Answering(f => f.DialogResult = DialogResult.Yes, () => TestSupport.Call(dialog, "Install", null, EventArgs.Empty));
                // Handing over to PowerShell is the Windows step; everything before it is done.
                Assert.True(TestSupport.WaitFor(() => status.Text.StartsWith("Aktualizacja nie została zainstalowana"), 20000), status.Text);
                string work = Directory.GetDirectories(updates)[0];
                Assert.Equal(new Version(1, 2, 5, 0), AssemblyName.GetAssemblyName(Path.Combine(work, "staged", "XPhone.exe")).Version);
                Assert.Contains("$appRoot=", File.ReadAllText(Path.Combine(work, "install.ps1")));
            }
        }
    }
}
