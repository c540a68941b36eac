/*
 * Drives phone windows against live back ends: a QEMU phone booted from a one-sector disk must
 * show a screen, and a stopped phone sharing its display must not. A VPS phone reaching that
 * screen through websockify must match it pixel for pixel and pass a click and a key on to the
 * guest. Further tests cover the message for a VNC server that asks for a password, and the ADB
 * actions: preview, APK install, wake and PIN entry. Screens are compared as int arrays copied
 * from each window's VNC frame, and every wait pumps window messages through TestSupport.WaitFor.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZdalneTelefony.Tests
{
    public class PhoneWindowTests
    {
        /// <summary>The screen the window holds (its VNC client's frame), as pixels.</summary>
        private static int[] Pixels(PhoneWindow window)
        {
            // Reads the window's private vnc field; an empty array stands for both "no client yet"
            // and "no frame yet", which the idle-window check relies on.
            VncClient client = TestSupport.Field<VncClient>(window, "vnc");
            if (client == null) return new int[0];
            // Holds the client's monitor for the whole copy, so the frame reference, its size and
            // its bits are read together with respect to any code locking the same object.
            lock (client)
            {
                Bitmap frame = client.Frame;
                if (frame == null) return new int[0];
                // One int per pixel: an 800x600 frame gives 480000 entries.
                var pixels = new int[frame.Width * frame.Height];
                // Locking as Format32bppArgb makes each row exactly width*4 bytes, so one
                // Marshal.Copy of width*height ints from Scan0 covers the whole image with no
                // stride gaps.
                BitmapData data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                frame.UnlockBits(data);
                return pixels;
            }
        }

        [Fact]
        public void QemuPhoneScreenShowsTakesClickAndKeysAndShowsOverWebSocket()
        {
            // Clears the fleet so phone ids, displays and folders from earlier tests cannot leak
            // into this one.
            TestSupport.ResetFleet();
            // A boot sector that prints each key it reads (BIOS int 16h -> int 10h); before it SeaBIOS shows its own text.
            byte[] disk = new byte[512];
            new byte[] { 0x31, 0xDB, 0x31, 0xC0, 0xCD, 0x16, 0xB4, 0x0E, 0xCD, 0x10, 0xEB, 0xF6 }.CopyTo(disk, 0);
            disk[510] = 0x55; disk[511] = 0xAA;
            // The image is written under the app's data folder and then imported through
            // Store.ImportImage, so the phone boots it as a system image.
            string path = Path.Combine(AppPaths.Data, "echo.img");
            File.WriteAllBytes(path, disk);
            var phone = new Phone { Id = Store.NewId(), Name = "QEMU", Kind = "image", RamMb = 512, VncDisplay = 44, SystemImageId = Store.ImportImage(path).Id };
            Store.AddPhone(phone);
            string detail;
            // Start must succeed before the window opens; otherwise the failure detail becomes the
            // assertion message.
            Assert.True(PhoneService.Start(phone, out detail), detail);
            Process websockify = null;
            var window = new PhoneWindow(phone.Id);
            try
            {
                window.Show();
                // More than one distinct colour means a real screen has arrived rather than an
                // empty or uniform frame; the 60 s allows for QEMU to boot.
                Assert.True(TestSupport.WaitFor(() => Pixels(window).Distinct().Count() > 1, 60000), TestSupport.TextOf(window));

                // A stopped phone whose last display the running one holds now: its window waits, it does not show that screen.
                var stopped = new Phone { Id = Store.NewId(), Name = "Zatrzymany", Kind = "image", VncDisplay = 44, SystemImageId = phone.SystemImageId };
                Store.AddPhone(stopped);
                var idle = new PhoneWindow(stopped.Id);
                try
                {
                    idle.Show();
                    // Display 44 maps to port 5900 + 44 = 5944, the port the message must name.
                    Assert.True(TestSupport.WaitFor(() => TestSupport.TextOf(idle).Contains("Nie widzę ekranu telefonu (127.0.0.1:5944)"), 10000), TestSupport.TextOf(idle));
                    // The stopped phone's window must hold no frame at all, even though the
                    // running phone's VNC server answers on that port.
                    Assert.Empty(Pixels(idle));
                }
                finally { idle.Close(); }

                // The same QEMU screen through websockify (it records the frames the window sends).
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                string record = Path.Combine(AppPaths.Data, "websockify-record");
                // Removes any recording from a previous run, so the later wait only passes on this
                // run's recording.
                File.Delete(record + ".1");
                // websockify listens on the free port and forwards to the QEMU phone's VNC port,
                // looked up again from the store.
                websockify = Process.Start(new ProcessStartInfo("websockify", "--record " + record + " 127.0.0.1:" + port + " 127.0.0.1:" + PhoneService.VncPort(Store.GetPhone(phone.Id))) { UseShellExecute = false });
                // The VPS phone knows only this WebSocket URL, so its window reaches the same QEMU
                // screen by a different route.
                var vps = new Phone { Id = Store.NewId(), Name = "VPS", Kind = "vps", RemoteUrl = "ws://127.0.0.1:" + port + "/websockify" };
                Store.AddPhone(vps);
                var remote = new PhoneWindow(vps.Id);
                try
                {
                    remote.Show();
                    // Both windows must hold identical, non-empty frames: the WebSocket path shows
                    // exactly what the direct VNC connection shows.
                    Assert.True(TestSupport.WaitFor(() => Pixels(remote).Length > 0 && Pixels(remote).SequenceEqual(Pixels(window)), 30000), TestSupport.TextOf(remote));
                    // A click on the screen, then a key: the guest prints the key only if QEMU took the pointer event whole.
                    int[] before = Pixels(window);
                    var screen = TestSupport.Field<Control>(remote, "screen");
                    // The protected input handlers of the remote window's screen control are
                    // invoked by reflection, at point (300, 300), in place of real mouse and
                    // keyboard input.
                    TestSupport.Call(screen, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 300, 0));
                    TestSupport.Call(screen, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 300, 300, 0));
                    TestSupport.Call(screen, "OnKeyPress", new KeyPressEventArgs('X'));
                    // Compares pixel by pixel with the snapshot; more than 20 changed pixels
                    // counts as the guest having printed the key.
                    Assert.True(TestSupport.WaitFor(() => Pixels(window).Where((p, i) => p != before[i]).Count() > 20, 20000));
                }
                finally { remote.Close(); }
                // Waits until the recording of the now closed connection contains EOF, so it is
                // complete before its contents are checked.
                Assert.True(TestSupport.WaitFor(() => File.Exists(record + ".1") && File.ReadAllText(record + ".1").Contains("EOF"), 10000));
                Assert.Contains("}\\x05\\x01", File.ReadAllText(record + ".1")); // PointerEvent, left button down
            }
            finally
            {
                // Cleanup runs even when an assertion fails: the window closes, the QEMU phone
                // stops, and websockify, if started, is killed and waited for.
                window.Close();
                PhoneService.Stop(phone.Id);
                if (websockify != null) { websockify.Kill(); websockify.WaitForExit(); }
            }
        }

        [Fact]
        public void VncServerAskingForPasswordGetsClearMessage()
        {
            TestSupport.ResetFleet();
            TcpListener listener = null;
            int display = 69;
            // Starts at display 70 (port 5970) and moves up one display each time the port is
            // taken, which shows up as a SocketException.
            while (listener == null)
                try { display++; listener = new TcpListener(IPAddress.Loopback, 5900 + display); listener.Start(); }
                catch (SocketException) { listener = null; }
            // The port is only probed; it is released so QEMU can listen on it.
            listener.Stop();
            var phone = new Phone { Id = Store.NewId(), Name = "Hasło", Kind = "image", VncDisplay = display };
            Store.AddPhone(phone);
            // A running QEMU of this phone whose VNC server asks for a password, recorded where PhoneService records its own.
            Process qemu = Process.Start(new ProcessStartInfo(ToolLocator.FindQemu(), "-display none -S -vnc 127.0.0.1:" + display + ",password=on") { UseShellExecute = false });
            Directory.CreateDirectory(Path.Combine(AppPaths.Phones, phone.Id));
            // The pid file is what PhoneService is expected to treat as this phone's running QEMU,
            // so both the window and Stop find that process.
            File.WriteAllText(Path.Combine(AppPaths.Phones, phone.Id, "qemu.pid"), qemu.Id.ToString());
            var window = new PhoneWindow(phone.Id);
            try
            {
                window.Show();
                // Waits up to 10 s for the password message to appear anywhere in the window's
                // text.
                Assert.True(TestSupport.WaitFor(() => TestSupport.TextOf(window).Contains("Serwer VNC wymaga hasła."), 10000), TestSupport.TextOf(window));
            }
            finally { window.Close(); PhoneService.Stop(phone.Id); }
        }

        [Fact]
        public void AdbPhoneWindowPreviewsInstallsWakesAndTypesPin()
        {
            TestSupport.ResetFleet();
            string state = Path.Combine(AppPaths.Root, "stub-state", "adb");
            var phone = new Phone { Id = Store.NewId(), Name = "Galaxy", Kind = "adb", Serial = "R58W31ABCDE" };
            Store.AddPhone(phone);
            var window = new PhoneWindow(phone.Id);
            try
            {
                window.Show();
                // OpenPreview is private, so it is called by reflection; the preview is confirmed
                // through the log it leaves, not through a window.
                TestSupport.Call(window, "OpenPreview");
                string scrcpyLog = Path.Combine(state, "scrcpy.log");
                // The last log line must carry this phone's serial, so the preview was opened for
                // this device.
                Assert.True(TestSupport.WaitFor(() => File.Exists(scrcpyLog) && File.ReadAllLines(scrcpyLog).Last().Contains("\"serial\": \"R58W31ABCDE\""), 15000));

                string apk = Path.Combine(AppPaths.Data, "pinpad.apk");
                File.Delete(apk);
                // Builds a minimal APK as a ZIP whose only entry is a plain-text
                // AndroidManifest.xml declaring the package name.
                using (var zip = System.IO.Compression.ZipFile.Open(apk, System.IO.Compression.ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open()))
                    writer.Write("<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"org.example.pinpad\"><uses-sdk android:minSdkVersion=\"24\"/></manifest>");
                TestSupport.Call(window, "InstallApk", apk);
                Assert.Contains("Zainstalowano pinpad.apk: Success", TestSupport.TextOf(window));
                // A file that is not a ZIP must make the install fail, and the window must show
                // the adb failure text.
                File.WriteAllText(Path.Combine(AppPaths.Data, "broken.apk"), "not a zip");
                TestSupport.Call(window, "InstallApk", Path.Combine(AppPaths.Data, "broken.apk"));
                Assert.Contains("Instalacja nie powiodła się: adb: failed to install", TestSupport.TextOf(window));

                // Finds the device folder whose properties name the expected model; its
                // packages.json must now list the installed package.
                string home = Directory.GetDirectories(Path.Combine(state, "phones")).First(d => File.ReadAllText(Path.Combine(d, "props.json")).Contains("SM-A546B"));
                Assert.Contains("org.example.pinpad", File.ReadAllText(Path.Combine(home, "packages.json")));
                string input = Path.Combine(home, "input.log");
                Func<string> events = () => File.Exists(input) ? File.ReadAllText(input) : "";
                // Input events are read from this offset onward, so only what Wake adds is
                // checked.
                int seen = events().Length;
                TestSupport.Call(window, "Wake");
                Assert.Contains("\"event\": \"keyevent\", \"args\": [\"224\"]", events().Substring(seen));

                var pin = TestSupport.Field<TextBox>(window, "pinBox");
                seen = events().Length;
                // "12a4" contains a letter and "123" has only three digits; both must give the
                // same validation message.
                foreach (string wrong in new[] { "12a4", "123" })
                {
                    pin.Text = wrong;
                    TestSupport.Call(window, "SubmitPin");
                    Assert.Contains("PIN musi zawierać od 4 do 16 cyfr.", TestSupport.TextOf(window));
                }
                // The rejected PINs must send no input at all to the device.
                Assert.Equal(seen, events().Length);
                pin.Text = "482913";
                TestSupport.Call(window, "SubmitPin");
                Assert.Contains("Wpisano PIN", TestSupport.TextOf(window));
                // After a valid PIN the box is cleared, so the PIN does not stay visible in the
                // window.
                Assert.Equal("", pin.Text);
                string typed = events().Substring(seen);
                // The PIN is sent as one text event and followed by a key event.
                Assert.Contains("\"event\": \"text\", \"args\": [\"482913\"]", typed);
                Assert.Contains("\"event\": \"keyevent\", \"args\": [\"66\"]", typed);
            }
            finally { window.Close(); }

            // A phone that has not accepted debugging: the program's own message.
            var locked = new Phone { Id = Store.NewId(), Name = "Nowy", Kind = "adb", Serial = "9A1B2C3D" };
            Store.AddPhone(locked);
            var other = new PhoneWindow(locked.Id);
            try
            {
                other.Show();
                TestSupport.Call(other, "Wake");
                Assert.Contains("Telefon nie jest gotowy w ADB.", TestSupport.TextOf(other));
            }
            finally { other.Close(); }
        }
    }
}
