/*
 * Starts, stops and checks phones of three kinds: "android" phones are handed to AndroidEngine,
 * "image" phones run as a local QEMU process whose screen is served over VNC on loopback, and all
 * others are reached through ADB by USB serial or by host and port. For an image phone, StartImage
 * checks its prerequisites, picks a free VNC display and, for ISO images, makes sure a persistent
 * qcow2 disk exists. It then launches QEMU with WHPX and, if the VNC port does not answer,
 * relaunches it with TCG. A started process is kept in the gate-guarded processes map and its PID
 * is written to qemu.pid in the phone's folder. IsAlive and Stop can therefore still find the
 * process through that file when the map has no entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZdalneTelefony
{
    public static class PhoneService
    {
        /// <summary>
        /// Guards the processes map and also serializes log-file appends from QEMU's asynchronous
        /// output handlers.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Maps a phone id to the QEMU process started in this run; Stop removes the entry before
        /// killing it.
        /// </summary>
        private static readonly Dictionary<string, Process> processes = new Dictionary<string, Process>();

        public static bool IsImage(Phone phone) { return phone != null && phone.Kind == "image"; }

        /// <summary>
        /// For non-android phones, liveness comes only from the PID file. A missing, unparsable or
        /// non-positive PID gives false. A live process counts only if its name contains "qemu", so
        /// a reused PID belonging to another program is not taken for the phone. Any lookup
        /// failure, such as the process having gone, also gives false.
        /// </summary>
        public static bool IsAlive(string id)
        {
            Phone p = Store.GetPhone(id);
            if (p != null && p.Kind == "android") return AndroidEngine.IsRunning(id);
            int pid = ReadPid(id);
            if (pid <= 0) return false;
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    if (process.HasExited) return false;
                    return process.ProcessName.IndexOf("qemu", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// An ADB phone is online only when the device list has an entry whose serial equals
        /// Adb.Endpoint(phone) and whose state is "device". States such as "unauthorized" do not
        /// count, and a null list gives false.
        /// </summary>
        public static bool IsOnline(Phone phone, List<AdbDevice> devices)
        {
            if (phone == null) return false;
            if (phone.Kind == "android") return AndroidEngine.IsReady(phone.Id);
            if (IsImage(phone)) return IsAlive(phone.Id);
            if (devices == null) return false;
            string endpoint = Adb.Endpoint(phone);
            foreach (AdbDevice d in devices) if (d.Serial == endpoint && d.State == "device") return true;
            return false;
        }

        /// <summary>
        /// Displays below 20 are raised to 20, so VncDisplay 3 gives port 5920 and 25 gives 5925;
        /// AssignDisplay uses the same floor of 20.
        /// </summary>
        public static int VncPort(Phone phone) { int d = phone.VncDisplay < 20 ? 20 : phone.VncDisplay; return 5900 + d; }

        /// <summary>
        /// Chooses the start path by kind, and detail receives the message meant for the user; a
        /// null phone fails without touching any engine.
        /// </summary>
        public static bool Start(Phone phone, out string detail)
        {
            detail = "";
            if (phone == null) { detail = "Brak telefonu."; return false; }
            if (phone.Kind == "android") return AndroidEngine.Start(phone, out detail);
            if (!IsImage(phone)) return StartAdb(phone, out detail);
            return StartImage(phone, out detail);
        }

        /// <summary>
        /// USB phones are not connected here, only looked up by serial in the ADB device list.
        /// Network phones are connected to Host, with the port defaulting to 5555 when Port is zero
        /// or negative.
        /// </summary>
        private static bool StartAdb(Phone phone, out string detail)
        {
            detail = "";
            if (ToolLocator.FindAdb() == null) { detail = "Brak ADB. Pobierz narzedzia w Ustawieniach."; return false; }
            if (Adb.IsUsb(phone))
            {
                List<AdbDevice> devices = Adb.Devices();
                // Returns on the first entry with a matching serial in state "device" or
                // "unauthorized"; any other state falls through to the not-found message.
                foreach (AdbDevice d in devices)
                {
                    if (d.Serial == phone.Serial && d.State == "device") { detail = "Telefon USB jest podłączony."; return true; }
                    if (d.Serial == phone.Serial && d.State == "unauthorized") { detail = "Telefon jest widoczny, ale niezaakceptowany. Zatwierdź debugowanie USB na jego ekranie."; return false; }
                }
                detail = "Nie widzę tego telefonu. Podłącz kabel i włącz debugowanie USB."; return false;
            }
            if (string.IsNullOrWhiteSpace(phone.Host)) { detail = "Podaj adres IP telefonu."; return false; }
            int port = phone.Port <= 0 ? 5555 : phone.Port;
            string message;
            bool ok = Adb.Connect(phone.Host, port, out message);
            detail = message;
            if (!ok && string.IsNullOrWhiteSpace(detail)) detail = "Nie udało się połączyć z " + phone.Host + ":" + port + ".";
            return ok;
        }

        /// <summary>
        /// The checks run in order: QEMU present, image file present, phone already running. A
        /// phone that is already alive returns success without launching a second QEMU on the same
        /// files.
        /// </summary>
        private static bool StartImage(Phone phone, out string detail)
        {
            detail = "";
            string qemu = ToolLocator.FindQemu();
            if (qemu == null) { detail = "Brak QEMU. W Ustawieniach pobierz silnik, a potem uruchom telefon jeszcze raz."; return false; }
            SystemImage image = Store.GetImage(phone.SystemImageId);
            if (image == null || string.IsNullOrEmpty(image.FilePath) || !File.Exists(image.FilePath))
            {
                detail = "Najpierw wgraj obraz systemu (ISO, IMG albo QCOW2)."; return false;
            }
            if (IsAlive(phone.Id)) { detail = "Telefon już działa."; return true; }

            // May move the phone to another display and save that change in the store before
            // anything is launched.
            int display = AssignDisplay(phone);
            string dir = Path.Combine(AppPaths.Phones, phone.Id);
            Directory.CreateDirectory(dir);
            string disk = Path.Combine(dir, "disk.qcow2");
            string ext = Path.GetExtension(image.FilePath).ToLowerInvariant();
            if (ext == ".iso")
            {
                // Dla ISO system ma trwałe miejsce do instalacji i zapisywania danych.
                EnsureDisk(disk, phone.StorageGb <= 0 ? 16 : phone.StorageGb);
            }
            // The log is rewritten by each Launch, so after the TCG retry it holds only the second
            // attempt's arguments and output.
            string log = Path.Combine(dir, "qemu.log");
            string args = BuildArgs(phone, image.FilePath, disk, display, "whpx");
            Process qemuProcess = Launch(qemu, args, log);
            // Each attempt waits up to 90 s for the VNC port, so a failed start with both
            // accelerators can take about three minutes.
            bool alive = WaitScreen(qemuProcess, "127.0.0.1", 5900 + display, 90000);
            if (!alive)
            {
                // WHPX bywa niedostępne na części systemów (Hyper-V, Core isolation). Awaryjnie TCG.
                KillProcess(qemuProcess);
                Log.Write("WHPX niedostępne; uruchamiam QEMU TCG.");
                args = BuildArgs(phone, image.FilePath, disk, display, "tcg");
                qemuProcess = Launch(qemu, args, log);
                alive = WaitScreen(qemuProcess, "127.0.0.1", 5900 + display, 90000);
            }
            // The final HasExited check rejects a process that exited after its port had answered.
            // The failure detail then includes the end of qemu.log.
            if (!alive || qemuProcess.HasExited)
            {
                KillProcess(qemuProcess);
                detail = "Nie udało się uruchomić ekranu telefonu.\n" + Log.Tail(log, 1200);
                return false;
            }
            // The process is registered only after its screen answered. The PID file lets later
            // IsAlive and Stop calls find it through ReadPid.
            lock (gate) processes[phone.Id] = qemuProcess;
            WritePid(phone.Id, qemuProcess.Id);
            detail = "Telefon uruchomiony. Ekran: 127.0.0.1:" + (5900 + display);
            Log.Write("Start telefonu " + phone.Name + " pid " + qemuProcess.Id);
            return true;
        }

        /// <summary>
        /// Kills the phone's QEMU in two ways: first the process from the map if this run started
        /// it, then the PID from the file, but only if that process's name contains "qemu". It then
        /// deletes the PID file so IsAlive reports false. All errors are swallowed, so stopping a
        /// phone that never started does nothing.
        /// </summary>
        public static void Stop(string id)
        {
            Phone phone = Store.GetPhone(id);
            if (phone != null && phone.Kind == "android") { AndroidEngine.Stop(id); return; }
            Process process = null;
            lock (gate) { if (processes.ContainsKey(id)) { process = processes[id]; processes.Remove(id); } }
            KillProcess(process);
            int pid = ReadPid(id);
            if (pid > 0)
            {
                try
                {
                    Process p = Process.GetProcessById(pid);
                    if (!p.HasExited && p.ProcessName.IndexOf("qemu", StringComparison.OrdinalIgnoreCase) >= 0) p.Kill();
                }
                catch { }
            }
            string pidPath = PidPath(id);
            try { if (File.Exists(pidPath)) File.Delete(pidPath); } catch { }
        }

        /// <summary>
        /// Only network phones are disconnected; USB phones and phones with an empty Host return at
        /// once. The port uses the same 5555 default as StartAdb.
        /// </summary>
        public static void StopAdb(Phone phone)
        {
            if (phone == null || Adb.IsUsb(phone) || string.IsNullOrWhiteSpace(phone.Host)) return;
            int port = phone.Port <= 0 ? 5555 : phone.Port;
            // Zakończenie połączenia zwalnia serwer ADB i nie wpływa na obraz systemu.
            try { Adb.Disconnect(phone.Host, port); } catch { }
        }

        /// <summary>
        /// Throws InvalidOperationException when scrcpy cannot be found or the phone has no ADB
        /// endpoint. The child's PATH starts with the scrcpy folder, then the ADB folder if found,
        /// then the inherited PATH. The window is started without waiting for it.
        /// </summary>
        public static void OpenScrcpy(Phone phone)
        {
            string scrcpy = ToolLocator.FindScrcpy();
            if (scrcpy == null) throw new InvalidOperationException("Nie znaleziono scrcpy.exe.");
            string endpoint = Adb.Endpoint(phone);
            if (string.IsNullOrEmpty(endpoint)) throw new InvalidOperationException("Ten telefon nie ma adresu ADB.");
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = scrcpy;
            psi.Arguments = "-s " + Theme.Quote(endpoint) + " --window-title " + Theme.Quote("XPhone · " + phone.Name) + " --max-size=1280";
            psi.WorkingDirectory = Path.GetDirectoryName(scrcpy);
            psi.UseShellExecute = false;
            string adb = ToolLocator.FindAdb();
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (adb != null) path = Path.GetDirectoryName(adb) + ";" + path;
            path = Path.GetDirectoryName(scrcpy) + ";" + path;
            psi.EnvironmentVariables["PATH"] = path;
            Process.Start(psi);
        }

        /// <summary>
        /// RAM below 512 MB is replaced by 2048, so 256 becomes 2048 while 4096 is kept. The CPU
        /// count is clamped to 1–4, so an 8-core host gives -smp 4. Only the accel value differs
        /// between the WHPX and TCG attempts.
        /// </summary>
        private static string BuildArgs(Phone phone, string imagePath, string disk, int display, string accel)
        {
            int ram = phone.RamMb < 512 ? 2048 : phone.RamMb;
            int smp = Environment.ProcessorCount; if (smp < 1) smp = 1; if (smp > 4) smp = 4;
            string ext = Path.GetExtension(imagePath).ToLowerInvariant();
            StringBuilder args = new StringBuilder();
            args.Append("-name ").Append(phone.Id);
            args.Append(" -m ").Append(ram);
            args.Append(" -smp ").Append(smp);
            args.Append(" -accel ").Append(accel);
            // Wskaźnik USB zapobiega zabieganiu myszy po ekranie i nie wymaga osobnej konfiguracji Androida.
            args.Append(" -usb -device usb-tablet");
            args.Append(" -netdev user,id=n0 -device virtio-net-pci,netdev=n0");
            // No local window is opened; VNC listens on loopback only, at port 5900 plus the
            // display number.
            args.Append(" -display none -vnc 127.0.0.1:").Append(display);

            if (ext == ".iso")
            {
                // The disk is attached only if it exists. The guest boots from the CD (d) unless
                // BootFromDisk selects the disk (c).
                if (File.Exists(disk)) args.Append(" -drive file=").Append(Theme.Quote(disk)).Append(",format=qcow2,if=ide");
                args.Append(" -cdrom ").Append(Theme.Quote(imagePath));
                args.Append(phone.BootFromDisk ? " -boot c" : " -boot d");
            }
            else
            {
                // Any extension other than .qcow2, such as .img, is passed to QEMU as raw.
                string format = ext == ".qcow2" ? "qcow2" : "raw";
                args.Append(" -drive file=").Append(Theme.Quote(imagePath)).Append(",format=").Append(format).Append(",if=ide");
                // -snapshot keeps the guest's writes out of the image file, so the file is changed
                // only when SaveToImage is set.
                if (!phone.SaveToImage) args.Append(" -snapshot"); // IMG+/czysty IMG bez zapisu
                args.Append(" -boot c");
            }
            return args.ToString();
        }

        /// <summary>
        /// Builds a reduced TCG command line without CPU count, network, USB tablet, persistent
        /// disk or snapshot; any non-ISO image is treated as raw.
        /// </summary>
        private static string BuildFallback(Phone phone, string imagePath, string disk, int display)
        {
            int ram = phone.RamMb < 512 ? 2048 : phone.RamMb;
            string ext = Path.GetExtension(imagePath).ToLowerInvariant();
            string args = "-m " + ram + " -accel tcg -display none -vnc 127.0.0.1:" + display;
            if (ext == ".iso") args += " -cdrom " + Theme.Quote(imagePath) + " -boot d";
            else args += " -drive file=" + Theme.Quote(imagePath) + ",format=raw,if=ide -boot c";
            return args;
        }

        /// <summary>
        /// Creates the qcow2 disk only if it is missing, with the size clamped to 8–128 GB: 4
        /// becomes 8, 200 becomes 128 and 16 stays. It throws when qemu-img is missing, runs longer
        /// than 30 s (the process is killed) or exits non-zero. These exceptions are not caught in
        /// StartImage.
        /// </summary>
        private static void EnsureDisk(string disk, int gb)
        {
            if (File.Exists(disk)) return;
            string img = ToolLocator.FindQemuImg();
            if (img == null)
            {
                throw new InvalidOperationException("Brak qemu-img: nie można utworzyć trwałego dysku ISO.");
            }
            if (gb < 8) gb = 8; if (gb > 128) gb = 128;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = img;
            psi.Arguments = "create -f qcow2 " + Theme.Quote(disk) + " " + gb + "G";
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.WorkingDirectory = Path.GetDirectoryName(img);
            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } throw new InvalidOperationException("qemu-img nie utworzył dysku ISO w 30 s."); }
                if (p.ExitCode != 0) throw new InvalidOperationException("qemu-img nie utworzył trwałego dysku ISO (kod " + p.ExitCode + ").");
            }
            Log.Write("Utworzono dysk " + disk);
        }

        /// <summary>
        /// Overwrites the log with an "ARGS" line, then appends each stdout and stderr line as it
        /// arrives. Reading both redirected streams asynchronously drains them while the guest
        /// runs. Returns the started process at once without waiting.
        /// </summary>
        private static Process Launch(string qemu, string args, string logPath)
        {
            try { File.WriteAllText(logPath, "ARGS " + args + Environment.NewLine); } catch { }
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = qemu;
            psi.Arguments = args;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = Path.GetDirectoryName(qemu);
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Process p = Process.Start(psi);
            p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) Append(logPath, e.Data); };
            p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) Append(logPath, e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        private static void Append(string path, string line)
        {
            // The output and error handlers can fire on different threads, so the shared lock
            // keeps their appends to the same file from overlapping.
            lock (gate) try { File.AppendAllText(path, line + Environment.NewLine); } catch { }
        }

        /// <summary>
        /// Polls every 200 ms and returns true only if the process is still running when the time
        /// window ends.
        /// </summary>
        private static bool WaitAlive(Process process, int ms)
        {
            DateTime start = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalMilliseconds < ms)
            {
                if (process.HasExited) return false;
                Thread.Sleep(200);
            }
            return !process.HasExited;
        }

        /// <summary>
        /// Each round checks for exit, gives WaitPort a 350 ms budget, then pauses 200 ms. It
        /// returns false as soon as QEMU exits or the deadline passes.
        /// </summary>
        private static bool WaitScreen(Process process, string host, int port, int ms)
        {
            DateTime stop = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < stop)
            {
                if (process.HasExited) return false;
                if (WaitPort(host, port, 350)) return true;
                Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>
        /// Each attempt waits up to 300 ms for a TCP connect; errors are swallowed and retried
        /// after 200 ms. With the 350 ms budget used by WaitScreen, this means one or two attempts
        /// per call.
        /// </summary>
        private static bool WaitPort(string host, int port, int ms)
        {
            DateTime start = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalMilliseconds < ms)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        IAsyncResult result = client.BeginConnect(host, port, null, null);
                        if (result.AsyncWaitHandle.WaitOne(300) && client.Connected) return true;
                    }
                }
                catch { }
                Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>
        /// Keeps the stored display if it lies within 20–80 and its port is free. Otherwise it
        /// takes the first free display from 20 up and saves it. For example, a stored 20 that is
        /// busy, with 21 free, saves and returns 21. It throws when all 61 ports are busy.
        /// </summary>
        private static int AssignDisplay(Phone phone)
        {
            if (phone.VncDisplay >= 20 && phone.VncDisplay <= 80 && !PortBusy(5900 + phone.VncDisplay)) return phone.VncDisplay;
            for (int d = 20; d <= 80; d++)
                if (!PortBusy(5900 + d)) { phone.VncDisplay = d; Store.UpdatePhone(phone); return d; }
            throw new InvalidOperationException("Brak wolnego portu VNC (5900-5980).");
        }

        /// <summary>
        /// Probes by briefly binding a loopback listener; any failure to bind counts as busy,
        /// whatever the reason.
        /// </summary>
        private static bool PortBusy(int port)
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Ignores a null or already exited process and swallows errors from Kill.
        /// </summary>
        private static void KillProcess(Process process)
        {
            try { if (process != null && !process.HasExited) process.Kill(); }
            catch { }
        }

        /// <summary>
        /// Lives in the same per-phone folder as disk.qcow2 and qemu.log.
        /// </summary>
        private static string PidPath(string id) { return Path.Combine(AppPaths.Phones, id, "qemu.pid"); }

        private static void WritePid(string id, int pid)
        {
            try { Directory.CreateDirectory(Path.Combine(AppPaths.Phones, id)); File.WriteAllText(PidPath(id), pid.ToString()); }
            catch { }
        }

        /// <summary>
        /// Returns 0 when the file is missing, unreadable or not a number; callers treat any value
        /// of 0 or less as no process.
        /// </summary>
        private static int ReadPid(string id)
        {
            try
            {
                string p = PidPath(id);
                if (!File.Exists(p)) return 0;
                int pid; if (int.TryParse(File.ReadAllText(p).Trim(), out pid)) return pid;
            }
            catch { }
            return 0;
        }
    }
}
