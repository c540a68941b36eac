/*
 * Tests for the main window's phone dialogs: creating a managed Android, the advanced wizard for a
 * QEMU phone, starting and stopping QEMU phones from raw and ISO images, and flashing and editing.
 * Each test resets the fleet, opens the main window and calls its private handlers by name through
 * TestSupport.Call. TestSupport.Answering receives every form those handlers open, whether a
 * dialog to fill in or a message box whose text is collected. Images imports a small raw disk and
 * a small ISO into the library for the tests that need system images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace ZdalneTelefony.Tests
{
    public class PhoneDialogTests
    {
        /// <summary>Presses the button with this text somewhere in the window.</summary>
        /// <summary>A small raw disk (.img) and a small CD image (.iso) in the library.</summary>
        private static SystemImage[] Images()
        {
            // A fresh temporary folder per call, so repeated imports never reuse a file name.
            string dir = Path.Combine(Path.GetTempPath(), "xphone-images-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "dysk.img"), new byte[1024 * 1024]);
            byte[] iso = new byte[64 * 1024];
            // Writing the ISO 9660 volume descriptor marker at sector 16 of 2048-byte sectors
            // makes the file look like a CD image instead of a plain disk.
            System.Text.Encoding.ASCII.GetBytes("\u0001CD001").CopyTo(iso, 16 * 2048);
            File.WriteAllBytes(Path.Combine(dir, "instalator.iso"), iso);
            // The array order is fixed: the .img is at index 0 and the .iso at index 1, and the
            // tests below rely on it.
            return new[] { Store.ImportImage(Path.Combine(dir, "dysk.img")), Store.ImportImage(Path.Combine(dir, "instalator.iso")) };
        }

        [Fact]
        public void CreatePhoneAddsAManagedAndroidAndBeginsItsStart()
        {
            TestSupport.ResetFleet();
            using (MainForm form = TestSupport.MainWindow())
            {
                string message = null;
                // A CreatePhoneDialog is filled and submitted; any other form is taken to be the
                // program's message, whose text is kept and which is closed.
                TestSupport.Answering(f =>
                {
                    if (f is CreatePhoneDialog) { TestSupport.Field<TextBox>(f, "name").Text = "Android testowy"; TestSupport.Click(f, "Stwórz telefon"); }
                    else { message = TestSupport.TextOf(f); f.Close(); }
                }, () =>
                {
                    TestSupport.Call(form, "CreateAndroidPhone");
                    Phone phone = Assert.Single(Store.Load().Phones);
                    // A new Android gets the defaults android14-play, Pixel 7 and 2048 MB RAM.
                    Assert.Equal(new object[] { "android", "Android testowy", "android14-play", "Pixel 7", 2048 }, new object[] { phone.Kind, phone.Name, phone.OSVariant, phone.Profile, phone.RamMb });
                    Assert.Equal("Uruchamiam Android testowy...", TestSupport.Field<Label>(form, "statusLabel").Text);
                    // The start ends in the phone's window or in the program's own message.
                    var windows = TestSupport.Field<Dictionary<string, PhoneWindow>>(form, "windows");
                    // The start runs on after the handler returns, so the test waits up to two
                    // minutes for either the phone window or a message, then stops the phone.
                    Assert.True(TestSupport.WaitFor(() => message != null || windows.ContainsKey(phone.Id), 120000));
                    PhoneService.Stop(phone.Id);
                });
            }
        }

        [Fact]
        public void AdvancedGoesThroughTheWizardToASavedQemuPhone()
        {
            TestSupport.ResetFleet();
            SystemImage image = Images()[0];
            using (MainForm form = TestSupport.MainWindow())
            {
                string question = null;
                TestSupport.Answering(f =>
                {
                    // Each form in the chain is answered in turn: the create dialog picks the USB
                    // / ISO route, the wizard skips connecting, and the phone dialog is filled and
                    // saved.
                    if (f is CreatePhoneDialog) TestSupport.Click(f, "USB / własny ISO");
                    else if (f is PhoneWizard) TestSupport.Click(f, "Utwórz bez podłączania");
                    else if (f is PhoneDialog)
                    {
                        TestSupport.Field<TextBox>(f, "name").Text = "Wirtualny";
                        // Index 1 must be the .img imported above, as the SystemImageId check
                        // below confirms.
                        TestSupport.Field<ComboBox>(f, "image").SelectedIndex = 1;
                        TestSupport.Click(f, "Zapisz");
                    }
                    else { question = TestSupport.TextOf(f); f.DialogResult = DialogResult.No; }
                }, () => TestSupport.Call(form, "CreateAndroidPhone"));
                Assert.Contains("Uruchomić go teraz?", question);
                Phone phone = Assert.Single(Store.Load().Phones);
                // Without a chosen model the QEMU phone keeps the Samsung Galaxy S23 defaults.
                Assert.Equal(new object[] { "image", "Wirtualny", "Samsung", "Galaxy S23", image.Id }, new object[] { phone.Kind, phone.Name, phone.Brand, phone.Profile, phone.SystemImageId });
            }
        }

        [Fact]
        public void QemuPhonesFromAnImgAndAnIsoStartShowTheirScreenAndStop()
        {
            TestSupport.ResetFleet();
            foreach (SystemImage image in Images())
                Store.AddPhone(new Phone { Id = Store.NewId(), Name = image.Kind, Kind = "image", SystemImageId = image.Id });
            using (MainForm form = TestSupport.MainWindow())
            {
                Label status = TestSupport.Field<Label>(form, "statusLabel");
                FlowLayoutPanel cards = TestSupport.Field<FlowLayoutPanel>(form, "cards");
                Phone cd = Store.Load().Phones.Find(p => p.Name == "iso");
                string qemuImg = ToolLocator.FindQemuImg();
                // qemu-img is moved aside and replaced by a link to /bin/false, so creating the
                // ISO's writable disk fails with exit code 1; the finally block puts the real tool
                // back even if the test fails.
                File.Move(qemuImg, qemuImg + ".aside");
                try
                {
                    using (Process link = Process.Start("ln", "-s /bin/false " + Theme.Quote(qemuImg))) link.WaitForExit();
                    var refused = new List<string>();
                    TestSupport.Answering(f => { refused.Add(TestSupport.TextOf(f)); f.Close(); }, () =>
                    {
                        TestSupport.Call(form, "StartPhone", cd.Id);
                        Assert.True(TestSupport.WaitFor(() => refused.Count > 0 || status.Text.Contains("Ekran:"), 120000));
                    });
                    Assert.Contains("qemu-img nie utworzył trwałego dysku ISO (kod 1).", refused[0]);
                    // After that failure the ISO phone must not be left running.
                    Assert.False(PhoneService.IsAlive(cd.Id));
                }
                finally { File.Delete(qemuImg); File.Move(qemuImg + ".aside", qemuImg); }

                string log = Path.Combine(AppPaths.Data, "both-streams.log");
                // The private Launch sends a shell loop writing 2000 lines to stdout and 2000 to
                // stderr into one log.
                using (Process both = (Process)TestSupport.Call(typeof(PhoneService), "Launch", "/bin/sh", "-c \"for i in $(seq 2000); do echo o$i; echo e$i >&2; done\"", log))
                    both.WaitForExit(); // and for both streams' last lines
                // The line count shows that both streams were fully written to the log by the time
                // the process exits.
                Assert.Equal(4001, File.ReadAllLines(log).Length);

                foreach (Phone phone in Store.Load().Phones)
                {
                    var messages = new List<string>();
                    TestSupport.Answering(f => { messages.Add(TestSupport.TextOf(f)); f.Close(); }, () =>
                    {
                        TestSupport.Call(form, "StartPhone", phone.Id);
                        // The start ends either in the status line naming the screen or in a
                        // message; the messages are passed to the assertion so a failure shows
                        // them.
                        Assert.True(TestSupport.WaitFor(() => status.Text.Contains("Ekran:") || messages.Count > 0, 120000), string.Join("\n", messages));
                    });
                    // The screen is reported on the loopback address at a port of 59 followed by
                    // two digits.
                    Assert.Matches(new Regex(@"^Telefon uruchomiony\. Ekran: 127\.0\.0\.1:59\d\d$"), status.Text);
                    // Cards follow the store's order, so the phone's index in the store picks its
                    // card.
                    PhoneCard card = (PhoneCard)cards.Controls[Store.Load().Phones.FindIndex(p => p.Id == phone.Id)];
                    Assert.Contains("Online", TestSupport.TextOf(card));
                    Assert.Equal("Stop", card.StartButton.Text);
                    // The QEMU process is found by the PID the start wrote to qemu.pid in the
                    // phone's folder.
                    Process qemu = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(AppPaths.Phones, phone.Id, "qemu.pid"))));
                    Assert.True(PhoneService.IsAlive(phone.Id));
                    string disk = Path.Combine(AppPaths.Phones, phone.Id, "disk.qcow2");
                    // Only the ISO phone gets its own disk.qcow2; the raw image phone runs without
                    // one.
                    Assert.Equal(phone.Name == "iso", File.Exists(disk));

                    // StartPhone on a running phone stops it, matching the card button that now
                    // reads Stop.
                    TestSupport.Call(form, "StartPhone", phone.Id);
                    Assert.True(qemu.WaitForExit(10000));
                    Assert.False(PhoneService.IsAlive(phone.Id));
                    Assert.Contains("Zatrzymany", TestSupport.TextOf(card));
                    // When a disk exists it must still begin with the QCOW2 magic "QFI" after the
                    // phone stops.
                    if (File.Exists(disk)) Assert.Equal("QFI", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(disk), 0, 3));
                }
            }
        }

        [Fact]
        public void FlashAndEditChangeAPhoneAndVpsOrAdbPhonesGetTheProgramsMessages()
        {
            TestSupport.ResetFleet();
            // Index 1 is the ISO, which becomes the image flashed onto the QEMU phone.
            SystemImage image = Images()[1];
            Phone qemu = new Phone { Id = Store.NewId(), Name = "Wirtualny", Kind = "image" };
            Phone adb = new Phone { Id = Store.NewId(), Name = "Na żywo", Kind = "adb", Serial = "R58N" };
            Phone vps = new Phone { Id = Store.NewId(), Name = "Zdalny", Kind = "vps", RemoteUrl = "http://127.0.0.1:6080/" };
            foreach (Phone p in new[] { qemu, adb, vps }) Store.AddPhone(p);
            using (MainForm form = TestSupport.MainWindow())
            {
                string refused = null;
                TestSupport.Answering(f =>
                {
                    ListBox list = TestSupport.Field<ListBox>(f, "list");
                    // The first press has nothing selected and is refused with a message; the
                    // second press, after picking list item 1, flashes it.
                    TestSupport.Click(f, "Wgraj system");
                    refused = TestSupport.TextOf(f);
                    list.SelectedIndex = 1;
                    TestSupport.Click(f, "Wgraj system");
                }, () => TestSupport.Call(form, "FlashPhone", qemu.Id));
                Assert.Contains("Wybierz obraz systemu z listy.", refused);
                Assert.Equal(image.Id, Store.GetPhone(qemu.Id).SystemImageId);
                Assert.Equal("System wgrany. Uruchom telefon, aby go zobaczyć.", TestSupport.Field<Label>(form, "statusLabel").Text);

                TestSupport.Answering(f =>
                {
                    TestSupport.Field<TextBox>(f, "name").Text = "Po zmianie";
                    // Model index 10 is the entry checked below as Xiaomi 13.
                    TestSupport.Field<ComboBox>(f, "model").SelectedIndex = 10;
                    TestSupport.Field<ComboBox>(f, "ram").SelectedItem = "4096 MB";
                    TestSupport.Field<CheckBox>(f, "bootFromDisk").Checked = true;
                    TestSupport.Click(f, "Zapisz");
                }, () => TestSupport.Call(form, "EditPhone", qemu.Id));
                Phone edited = Store.GetPhone(qemu.Id);
                // Editing changes name, brand, model, RAM and boot mode but keeps the image
                // flashed earlier.
                Assert.Equal(new object[] { "Po zmianie", "Xiaomi", "13", 4096, true, image.Id }, new object[] { edited.Name, edited.Brand, edited.Profile, edited.RamMb, edited.BootFromDisk, edited.SystemImageId });

                TestSupport.Answering(f =>
                {
                    // The dialog for an ADB phone shows host and port boxes instead of the model
                    // fields, and saving sets its endpoint.
                    TestSupport.Field<TextBox>(f, "host").Text = "127.0.0.1";
                    TestSupport.Field<TextBox>(f, "port").Text = "5601";
                    TestSupport.Click(f, "Zapisz");
                }, () => TestSupport.Call(form, "EditPhone", adb.Id));
                Assert.Equal("127.0.0.1:5601", Adb.Endpoint(Store.GetPhone(adb.Id)));

                var messages = new List<string>();
                // ADB and remote phones cannot be flashed, and remote phones cannot be edited;
                // each attempt shows a message, checked in call order.
                TestSupport.Answering(f => { messages.Add(TestSupport.TextOf(f)); f.Close(); }, () =>
                {
                    TestSupport.Call(form, "FlashPhone", adb.Id);
                    TestSupport.Call(form, "FlashPhone", vps.Id);
                    TestSupport.Call(form, "EditPhone", vps.Id);
                });
                Assert.Contains("Na telefon podłączony przez ADB nie wgrywam obrazu systemu", messages[0]);
                Assert.Contains("To zdalne połączenie.", messages[1]);
                Assert.Contains("To zdalne połączenie.", messages[2]);
            }

            using (PhoneDialog dialog = new PhoneDialog(Store.GetPhone(qemu.Id)))
            {
                dialog.Show();
                // A name of only spaces counts as empty: saving shows a message and leaves Result
                // null.
                TestSupport.Field<TextBox>(dialog, "name").Text = "  ";
                string message = null;
                TestSupport.Answering(f => { message = TestSupport.TextOf(f); f.Close(); }, () => TestSupport.Click(dialog, "Zapisz"));
                Assert.Contains("Podaj nazwę telefonu.", message);
                Assert.Null(dialog.Result);
            }
        }
    }
}
