using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ZdalneTelefony.Tests
{
    /// <summary>Managed Android phones (AndroidEngine over the emulator stand-in) and live phones over the ADB stand-in.</summary>
    public class AndroidTests
    {
        /// <summary>A clean fleet and the ADB stand-in's first-run phones.</summary>
        private static MainForm Start()
        {
            TestSupport.ResetFleet();
            string devices = Path.Combine(AppPaths.Root, "stub-state", "adb");
            if (Directory.Exists(devices)) Directory.Delete(devices, true);
            return TestSupport.MainWindow();
        }

        private static PhoneCard Card(MainForm form, string id)
        {
            foreach (Control control in TestSupport.Field<FlowLayoutPanel>(form, "cards").Controls)
                if (control is PhoneCard card && card.PhoneId == id) return card;
            return null;
        }

        private static string State(MainForm form, string id)
        {
            PhoneCard card = Card(form, id);
            return card == null ? "" : TestSupport.Field<Label>(card, "state").Text;
        }

        [Fact]
        public void CreatedPhoneStartsToXPhoneOsAndStops()
        {
            using (MainForm form = Start())
            {
                Phone phone = new Phone { Id = Store.NewId(), Kind = "android", Name = "XPhone 1", OSVariant = "android14-play", RamMb = 2048, StorageGb = 16 };
                Store.AddPhone(phone);
                TestSupport.Call(form, "RebuildCards");
                TestSupport.Call(form, "StartPhone", phone.Id);
                Assert.True(TestSupport.WaitFor(() => AndroidEngine.IsStarting(phone.Id), 5000));
                string detail;
                Assert.False(AndroidEngine.Start(phone, out detail));
                Assert.Equal("Ten telefon już się uruchamia.", detail);

                Assert.True(TestSupport.WaitFor(() => State(form, phone.Id) == "Online", 60000), AndroidEngine.Stage(phone.Id));
                Assert.StartsWith("XPhone OS gotowy · Android 14 · Google Play", AndroidEngine.Stage(phone.Id));
                Assert.Equal("Stop", Card(form, phone.Id).StartButton.Text);
                string serial = Store.GetPhone(phone.Id).Serial, err;
                Assert.Contains("package:com.xphone.home", Adb.RunText("-s " + serial + " shell pm list packages -3", 10000, out err));
                Assert.Equal("1", Adb.RunText("-s " + serial + " shell settings get global device_provisioned", 10000, out err).Trim());

                TestSupport.Call(form, "StartPhone", phone.Id);
                Assert.True(TestSupport.WaitFor(() => State(form, phone.Id) == "Zatrzymany", 10000));
                Assert.DoesNotContain(Adb.Devices(), d => d.Serial == serial);
                string avd = Path.Combine(AppPaths.Phones, phone.Id, "avd", "xphone_" + phone.Id + ".avd");
                Assert.True(new FileInfo(Path.Combine(avd, "userdata-qemu.img")).Length > 0);
            }
        }

        [Fact]
        public void StartFailsWhenTheSystemIsMissing()
        {
            TestSupport.ResetFleet();
            string detail;
            Phone unknown = new Phone { Id = Store.NewId(), Kind = "android", Name = "Nieznany", OSVariant = "android99" };
            Store.AddPhone(unknown);
            Assert.False(PhoneService.Start(unknown, out detail));
            Assert.Equal("Nieznany wariant systemu: android99", detail);

            Phone phone = new Phone { Id = Store.NewId(), Kind = "android", Name = "Bez systemu", OSVariant = "android14-play" };
            Store.AddPhone(phone);
            string image = Path.Combine(SystemCatalog.Find("android14-play").SystemPath, "system.img");
            File.Move(image, image + ".away");
            try
            {
                Assert.False(PhoneService.Start(phone, out detail));
                Assert.Equal("Brakuje wybranego gotowego systemu lub pulpitu XPhone Home.", detail);
                Assert.False(AndroidEngine.IsRunning(phone.Id));
            }
            finally { File.Move(image + ".away", image); }
        }

        [Fact]
        public void ConnectWizardFindsUsbPhonesAndConnectsByIp()
        {
            using (MainForm form = Start())
            {
                string refused = null;
                TestSupport.Answering(dialog =>
                {
                    PhoneWizard wizard = dialog as PhoneWizard;
                    if (wizard == null) return;
                    ListBox found = TestSupport.Field<ListBox>(wizard, "found");
                    TestSupport.Call(wizard, "Detect", null, EventArgs.Empty);
                    TestSupport.WaitFor(() => found.Items.Count == 2, 10000);
                    Assert.Equal(new[] { "9A1B2C3D", "R58W31ABCDE" }, new[] { ((AdbDevice)found.Items[0]).Serial, ((AdbDevice)found.Items[1]).Serial });
                    found.SelectedIndex = 0;
                    TestSupport.Call(wizard, "ConnectIp", null, EventArgs.Empty);
                    refused = TestSupport.Field<Label>(wizard, "liveStatus").Text;
                    TestSupport.Field<TextBox>(wizard, "ipBox").Text = "192.0.2.10";
                    TestSupport.Call(wizard, "ConnectIp", null, EventArgs.Empty);
                }, () => TestSupport.Call(form, "ConnectLivePhone"));
                Assert.Equal("Zaakceptuj debugowanie na ekranie telefonu i wykryj go jeszcze raz.", refused);

                Phone phone = Assert.Single(Store.Load().Phones);
                Assert.Equal("192.0.2.10:5555", Adb.Endpoint(phone));
                TestSupport.Call(form, "OnTick", form, EventArgs.Empty);
                Assert.True(TestSupport.WaitFor(() => State(form, phone.Id) == "Online", 10000));
                Assert.Equal("Rozłącz", Card(form, phone.Id).StartButton.Text);

                TestSupport.Call(form, "StartPhone", phone.Id);
                Assert.True(TestSupport.WaitFor(() => State(form, phone.Id) == "Rozłączony", 10000));
                Assert.DoesNotContain(Adb.Devices(), d => d.Serial == "192.0.2.10:5555");
            }
        }

        [Fact]
        public void TickKeepsCardsCurrentWithAdbDevices()
        {
            using (MainForm form = Start())
            {
                Phone usb = new Phone { Id = Store.NewId(), Name = "Galaxy", Serial = "R58W31ABCDE", Host = "" };
                Phone pending = new Phone { Id = Store.NewId(), Name = "Xiaomi", Serial = "9A1B2C3D", Host = "" };
                Phone network = new Phone { Id = Store.NewId(), Name = "Pixel", Serial = "192.0.2.10:5555", Host = "192.0.2.10", Port = 5555 };
                Store.AddPhone(usb); Store.AddPhone(pending); Store.AddPhone(network);
                TestSupport.Call(form, "OnTick", form, EventArgs.Empty);
                Assert.True(TestSupport.WaitFor(() => State(form, usb.Id) == "Online", 10000));
                Assert.Equal("USB", Card(form, usb.Id).StartButton.Text);
                Assert.False(Card(form, usb.Id).StartButton.Enabled);
                Assert.Equal("Rozłączony", State(form, pending.Id));
                Assert.Equal("Rozłączony", State(form, network.Id));

                string message;
                Assert.True(Adb.Connect("192.0.2.10", 5555, out message), message);
                Assert.True(TestSupport.WaitFor(() => State(form, network.Id) == "Online", 10000));
            }
        }
    }
}
