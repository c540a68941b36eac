/*
 * Creates, boots, configures and stops a separate Android emulator for each phone, and installs
 * the emulator and system images they need. Start reserves the phone id in a shared "starting" set
 * and has AndroidSetup.Ensure fetch and unpack any missing packages. It then writes the AVD files
 * through Prepare, picks a free port pair, launches the emulator and polls sys.boot_completed over
 * ADB. Once booted, Configure installs and launches the home app. A pid file and a ready flag in
 * the phone's directory record the running process and a finished setup. Stop removes the id from
 * the starting set, which also cancels a start in progress, and then shuts the emulator down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZdalneTelefony
{
    public static class AndroidEngine
    {
        /// <summary>
        /// Guards stages, starting, port selection and log appends for all phones at once.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Last progress message per phone id; ids that never reported read as "Zatrzymany".
        /// </summary>
        private static readonly Dictionary<string, string> stages = new Dictionary<string, string>();
        /// <summary>
        /// Ids whose Start is in progress; removing an id is also the cancellation signal that
        /// Start checks.
        /// </summary>
        private static readonly HashSet<string> starting = new HashSet<string>();

        public static string Sdk { get { return Path.Combine(AppPaths.Tools, "android-sdk"); } }
        public static string Emulator { get { return Path.Combine(Sdk, "emulator", "emulator.exe"); } }
        public static string SystemImageDir(string variant)
        {
            ReadySystem system = SystemCatalog.Find(variant);
            if (system == null) throw new Exception("Nieznany wariant systemu: " + variant);
            return system.SystemPath;
        }
        // Zachowane dla kodu i utylit wskazujących domyślny Android 14 Play.
        public static string SystemDir { get { return SystemImageDir("android14-play"); } }
        /// <summary>
        /// Checks only the emulator binary, the variant's system.img and the home APK;
        /// AndroidSetup.Installed also requires the .xphone-ready markers.
        /// </summary>
        public static bool IsInstalled(string variant)
        {
            string src = SystemImageDir(variant);
            return File.Exists(Emulator) &&
                File.Exists(Path.Combine(src, "system.img")) &&
                File.Exists(Path.Combine(AppPaths.Root, "assets", "xphone-home.apk"));
        }
        private static string Dir(string id) { return Path.Combine(AppPaths.Phones, id); }
        private static string PidFile(string id) { return Path.Combine(Dir(id), "android.pid"); }

        public static bool IsStarting(string id) { lock (gate) return starting.Contains(id); }
        public static string Stage(string id) { lock (gate) return stages.ContainsKey(id) ? stages[id] : "Zatrzymany"; }
        private static void SetStage(string id, string message)
        {
            lock (gate) stages[id] = message;
            Log.Write("Android " + id + ": " + message);
        }
        public static bool IsRunning(string id)
        {
            try
            {
                string pidFile = PidFile(id);
                int pid;
                if (!File.Exists(pidFile) || !int.TryParse(File.ReadAllText(pidFile).Trim(), out pid)) return false;
                // The name check keeps a pid reused by an unrelated program from counting as an
                // emulator. A pid that no longer exists makes GetProcessById throw, and the catch
                // returns false.
                using (Process p = Process.GetProcessById(pid))
                return !p.HasExited && (p.ProcessName.IndexOf("emulator", StringComparison.OrdinalIgnoreCase) >= 0 || p.ProcessName.IndexOf("qemu", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch { return false; }
        }
        /// <summary>
        /// The ready flag is deleted at each Start and written only after Configure succeeds, so a
        /// booting or half-configured phone is not ready.
        /// </summary>
        public static bool IsReady(string id) { return IsRunning(id) && !IsStarting(id) && File.Exists(Path.Combine(Dir(id), "android-ready.flag")); }

        public static void Prepare(Phone phone)
        {
            if (!AndroidSetup.Installed(phone.OSVariant)) throw new InvalidOperationException("Brakuje wybranego gotowego systemu lub pulpitu XPhone Home.");

            ReadySystem system = SystemCatalog.Find(phone.OSVariant);
            if (system == null) throw new Exception("Nieznany wariant systemu: " + phone.OSVariant);
            // AVD trzymany w katalogu telefonu — każdy telefon ma własny katalog ID.
            string avd = Path.Combine(Dir(phone.Id), "avd");
            string avdName = "xphone_" + phone.Id;
            string avdDir = Path.Combine(avd, avdName + ".avd");
            Directory.CreateDirectory(avdDir);
            // The .ini beside the .avd folder points to it by absolute and relative path and is
            // rewritten on every call.
            string ini = "avd.ini.encoding=UTF-8\npath=" + avdDir + "\npath.rel=" + avdName + ".avd\ntarget=android-" + system.Api + "\n";
            File.WriteAllText(Path.Combine(avd, avdName + ".ini"), ini, new UTF8Encoding(false));
            string conf = Path.Combine(avdDir, "config.ini");
            // Konfiguracja powstaje tylko raz; RAM w granicach 1536 MB–4 GB, dysk 8–64 GB.
            if (!File.Exists(conf))
            {
                // RamMb 1024 becomes 2048, 3000 stays 3000 and 8192 is capped at 4096; StorageGb 4
                // becomes 8 and 128 becomes 64. Later edits to a phone's RAM or storage do not
                // reach an existing config.ini.
                int ram = phone.RamMb < 1536 ? 2048 : Math.Min(phone.RamMb, 4096);
                int disk = phone.StorageGb < 8 ? 8 : Math.Min(phone.StorageGb, 64);
                // Newlines in the name are replaced so it stays on one key=value line; the Play
                // Store flag follows the system tag.
                string cfg = "AvdId=" + avdName + "\navd.ini.displayname=" + phone.Name.Replace("\n", " ") + "\navd.ini.encoding=UTF-8\nPlayStore.enabled=" +
                    (system.Tag == "google_apis_playstore" ? "true" : "false") + "\nabi.type=x86_64\nimage.sysdir.1=system-images/android-" + system.Api + "/" + system.Tag +
                    "/x86_64/\ntag.id=" + system.Tag + "\ntag.display=" + system.Tag + "\nhw.cpu.arch=x86_64\nhw.cpu.ncore=2\nhw.ramSize=" + ram +
                    "\nhw.lcd.width=720\nhw.lcd.height=1280\nhw.lcd.density=320\nhw.keyboard=yes\nhw.mainKeys=no\nhw.device.name=xphone\nhw.device.manufacturer=XPhone\nhw.gpu.enabled=yes\nhw.gpu.mode=swiftshader\nhw.camera.back=none\nhw.camera.front=none\nhw.audioInput=no\nhw.sdCard=no\nhw.gps=yes\nhw.gsmModem=yes\nhw.sensors.orientation=yes\ndisk.dataPartition.size=" + disk +
                    "G\nvm.heapSize=256\nruntime.network.latency=none\nruntime.network.speed=full\nshowDeviceFrame=no\nskin.name=720x1280\nfastboot.forceColdBoot=yes\nfastboot.forceFastBoot=no\n";
                File.WriteAllText(conf, cfg, new UTF8Encoding(false));
            }

            // Emulator loads ADB's Windows runtime DLLs from platform-tools without a full SDK.
            string adb = ToolLocator.FindAdb(), dst = Path.Combine(Sdk, "platform-tools");
            Directory.CreateDirectory(dst);
            if (adb != null)
            {
                foreach (string name in new[] { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll" })
                {
                    string src = Path.Combine(Path.GetDirectoryName(adb), name), outPath = Path.Combine(dst, name);
                    // Files already in the SDK folder are never overwritten.
                    if (File.Exists(src) && !File.Exists(outPath)) File.Copy(src, outPath);
                }
            }
        }

        /// <summary>
        /// The environment variables point all emulator and AVD state into the phone's own
        /// directory; both home folders are created before each launch.
        /// </summary>
        private static ProcessStartInfo Info(Phone phone, string args)
        {
            Directory.CreateDirectory(Path.Combine(Dir(phone.Id), "emulator-home"));
            Directory.CreateDirectory(Path.Combine(Dir(phone.Id), "android-home"));
            ProcessStartInfo i = new ProcessStartInfo(Emulator, args);
            i.UseShellExecute = false; i.CreateNoWindow = true;
            i.WorkingDirectory = Path.GetDirectoryName(Emulator);
            i.EnvironmentVariables["ANDROID_SDK_ROOT"] = Sdk;
            i.EnvironmentVariables["ANDROID_HOME"] = Sdk;
            i.EnvironmentVariables["ANDROID_AVD_HOME"] = Path.Combine(Dir(phone.Id), "avd");
            i.EnvironmentVariables["ANDROID_EMULATOR_HOME"] = Path.Combine(Dir(phone.Id), "emulator-home");
            i.EnvironmentVariables["ANDROID_USER_HOME"] = Path.Combine(Dir(phone.Id), "android-home");
            return i;
        }

        private static bool HasAcceleration(Phone phone)
        {
            try
            {
                ProcessStartInfo info = Info(phone, "-accel-check");
                info.RedirectStandardOutput = true; info.RedirectStandardError = true;
                using (Process p = Process.Start(info))
                {
                    // A check running past 20 s is killed and counts as no acceleration;
                    // exceptions also give false, so Start then uses -accel off.
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return false; }
                    string output = p.StandardOutput.ReadToEnd();
                    return p.ExitCode == 0 && (output.Contains("usable") || output.Contains("installed and usable"));
                }
            }
            catch { return false; }
        }

        public static bool Start(Phone phone, out string detail)
        {
            detail = "";
            // Checking and adding under one lock makes a second concurrent Start for the same id
            // return false instead of launching another emulator.
            lock (gate) { if (starting.Contains(phone.Id)) { detail = "Ten telefon już się uruchamia."; return false; } starting.Add(phone.Id); }
            Process process = null;
            try
            {
                if (IsRunning(phone.Id)) { lock (gate) starting.Remove(phone.Id); detail = "Telefon już działa."; return true; }
                SetStage(phone.Id, "Przygotowuję gotowy system…");
                // Once Stop removes the id, the progress callback throws
                // OperationCanceledException, aborting setup at its next progress report.
                AndroidSetup.Ensure(phone.OSVariant, msg => { if (!IsStarting(phone.Id)) throw new OperationCanceledException("Anulowano instalację."); SetStage(phone.Id, msg); });
                Prepare(phone);
                int port;
                // Choosing and saving the port under the gate keeps two starting phones from
                // taking the same one; port 5556 gives serial "emulator-5556".
                lock (gate) { port = ChoosePort(); phone.Port = port; phone.Serial = "emulator-" + port; phone.Host=""; Store.UpdatePhone(phone); }
                string dir = Dir(phone.Id), ready = Path.Combine(dir, "android-ready.flag"), log = Path.Combine(dir, "android.log"), pid = Path.Combine(dir, "android.pid");
                // Removing a stale flag keeps IsReady false until this start finishes configuring.
                if (File.Exists(ready)) File.Delete(ready);
                bool accel = HasAcceleration(phone);
                SetStage(phone.Id, accel ? "Start Androida (akceleracja)" : "Start Androida — bez VT-x; może potrwać kilka minut");
                string args = "-avd xphone_" + phone.Id + " -port " + port +
                    " -no-window -no-snapshot -no-boot-anim -no-audio" +
                    " -gpu swiftshader -netdelay none -netspeed full -camera-back none -camera-front none -accel " + (accel ? "auto" : "off");
                File.WriteAllText(log, "ARGS " + args + Environment.NewLine);
                ProcessStartInfo startInfo = Info(phone, args);
                startInfo.RedirectStandardOutput = true; startInfo.RedirectStandardError = true;
                process = Process.Start(startInfo);
                // The pid is recorded right after launch so IsRunning and Stop can find the
                // process while it boots.
                File.WriteAllText(pid, process.Id.ToString());
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) Append(log, e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Append(log, e.Data); };
                process.BeginOutputReadLine(); process.BeginErrorReadLine();

                // Polls every 4 s for up to 15 minutes; a failed getprop just counts as another
                // attempt, and every fourth attempt updates the stage.
                DateTime deadline = DateTime.UtcNow.AddMinutes(15); bool booted = false;
                int attempts = 0;
                while (DateTime.UtcNow < deadline)
                {
                    // Cancellation returns false here directly, without passing through the catch
                    // block.
                    if (!IsStarting(phone.Id)) { detail = "Uruchamianie anulowane."; return false; }
                    // An emulator that exits early throws with the tail of its log attached.
                    if (process.HasExited) throw new InvalidOperationException("Emulator zakończył działanie.\n" + Log.Tail(log, 1600));
                    string err, result = Adb.RunText("-s " + Theme.Quote(phone.Serial) + " shell getprop sys.boot_completed", 10000, out err);
                    if (result.Trim() == "1") { booted = true; break; }
                    attempts++;
                    if (attempts % 4 == 0) SetStage(phone.Id, "Uruchamianie Androida · " + attempts + " prób; czekam na system");
                    Thread.Sleep(4000);
                }
                if (!booted) throw new InvalidOperationException("Android nie zakończył startu w 15 minut. Na tym komputerze włącz VT-x w BIOS i Windows Hypervisor Platform, aby przyspieszyć emulator.");
                SetStage(phone.Id, "Konfiguruję pulpit XPhone OS…");
                Configure(phone);
                // Only the flag's existence is checked; its content is the local time.
                File.WriteAllText(ready, DateTime.Now.ToString("o"));
                SetStage(phone.Id, "XPhone OS gotowy · " + SystemCatalog.FindOrDefault(phone.OSVariant).Title);
                detail = "Telefon utworzony i uruchomiony. " + SystemCatalog.FindOrDefault(phone.OSVariant).Title + ". Dane są zapisywane na jego własnym dysku.";
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                SetStage(phone.Id, "Błąd startu: " + ex.Message);
                // Kills the whole process tree started here.
                if (process != null) KillOwnedTree(process);
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early return for a running phone, so the
                // id never stays reserved.
                lock (gate) starting.Remove(phone.Id);
            }
        }
        private static void Configure(Phone phone)
        {
            // Results of the settings commands are not checked; only the APK install must report
            // "Success".
            string err, prefix = "-s " + Theme.Quote(phone.Serial);
            Adb.RunText(prefix + " shell settings put global device_name XPhone_OS", 15000, out err);
            Adb.RunText(prefix + " shell settings put global window_animation_scale 0", 15000, out err);
            Adb.RunText(prefix + " shell settings put global transition_animation_scale 0", 15000, out err);
            Adb.RunText(prefix + " shell settings put global animator_duration_scale 0", 15000, out err);
            // Provisioned flag is set before the HOME activity is launched.
            Adb.RunText(prefix + " shell settings put global device_provisioned 1", 15000, out err);
            Adb.RunText(prefix + " shell settings put secure user_setup_complete 1", 15000, out err);
            Adb.RunText(prefix + " shell input keyevent 82", 15000, out err);
            string apk = Path.Combine(AppPaths.Root, "assets", "xphone-home.apk");
            string result = Adb.Install(phone.Serial, apk, out err);
            if (!result.Contains("Success")) throw new InvalidOperationException("Android uruchomiony, ale instalacja pulpitu nie powiodła się: " + result + " " + err);
            // The installed package becomes the default home activity and is then launched
            // directly.
            Adb.RunText(prefix + " shell cmd package set-home-activity com.xphone.home/.MainActivity", 20000, out err);
            Adb.RunText(prefix + " shell am start -n com.xphone.home/.MainActivity", 20000, out err);
            // The configured mark is saved only after the install succeeded.
            phone.OSConfigured = true; Store.UpdatePhone(phone);
        }
        public static void Stop(string id)
        {
            // Removing the id first cancels a Start still in setup or in its boot loop.
            lock (gate) starting.Remove(id);
            // Preferred: polite emulator shutdown over its own adb listener.
            Phone phone = Store.GetPhone(id);
            if (phone != null && phone.Kind == "android" && phone.Serial.StartsWith("emulator-"))
            {
                // Errors from the emulator's own kill command are ignored; the pid fallback still
                // runs.
                try { string err; Adb.RunText("-s " + Theme.Quote(phone.Serial) + " emu kill", 15000, out err); } catch { }
            }
            // Fallback: kill the emulator process recorded in the phone's pid file.
            try
            {
                int pid;
                if (File.Exists(PidFile(id)) && int.TryParse(File.ReadAllText(PidFile(id)).Trim(), out pid))
                {
                    Process p = Process.GetProcessById(pid);
                    // Same name check as IsRunning, so a reused pid belonging to another program
                    // is not killed.
                    if (p.ProcessName.IndexOf("emulator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        p.ProcessName.IndexOf("qemu", StringComparison.OrdinalIgnoreCase) >= 0)
                        KillOwnedTree(p);
                }
            }
            catch { }
            // The pid file is deleted even if the kill failed, so IsRunning reports false
            // afterwards.
            try { if (File.Exists(PidFile(id))) File.Delete(PidFile(id)); } catch { }
            SetStage(id, "Zatrzymany");
        }
        private static void KillOwnedTree(Process process)
        {
            try
            {
                if (process.HasExited) return;
                // /T /F forcibly ends the process and all its children; the wait is capped at 10 s
                // and errors are ignored.
                ProcessStartInfo info = new ProcessStartInfo("taskkill.exe", "/PID " + process.Id + " /T /F");
                info.UseShellExecute = false; info.CreateNoWindow = true;
                using (Process killer = Process.Start(info)) killer.WaitForExit(10000);
            }
            catch { }
        }
        /// <summary>
        /// The lock serializes appends from the stdout and stderr handlers, which run on separate
        /// threads; write errors are dropped.
        /// </summary>
        private static void Append(string path, string text) { lock (gate) try { File.AppendAllText(path, text + Environment.NewLine); } catch { } }
        private static int ChoosePort()
        {
            // Keep adb console port even and use 5554/5556/… — each
            // running emulator needs both adb port AND console port (+1).
            for (int port = 5554; port <= 5680; port += 2)
            {
                bool used = false;
                foreach (Phone phone in Store.Load().Phones) if (phone.Kind == "android" && phone.Port == port && (IsRunning(phone.Id) || IsStarting(phone.Id))) used = true;
                if (!used && !Busy(port) && !Busy(port + 1)) return port;
            }
            throw new InvalidOperationException("Brak wolnego portu emulatora.");
        }
        /// <summary>
        /// Any failure to bind a loopback listener, not only a port in use, counts as busy.
        /// </summary>
        private static bool Busy(int port) { try { TcpListener l=new TcpListener(IPAddress.Loopback,port); l.Start(); l.Stop(); return false; } catch { return true; } }
    }
    public static class AndroidSetup
    {
        /// <summary>
        /// In-process lock; the named mutex in Ensure covers other processes.
        /// </summary>
        private static readonly object gate = new object();

        public static string Cache { get { return Path.Combine(AppPaths.Data, "downloads"); } }

        public static bool Installed(string variant)
        {
            ReadySystem system = SystemCatalog.Find(variant);
            if (system == null) return false;
            return File.Exists(AndroidEngine.Emulator) &&
                File.Exists(Path.Combine(AndroidEngine.Sdk, "emulator", ".xphone-ready")) &&
                File.Exists(Path.Combine(system.SystemPath, "system.img")) &&
                File.Exists(Path.Combine(system.SystemPath, ".xphone-ready")) &&
                File.Exists(Path.Combine(AppPaths.Root, "assets", "xphone-home.apk"));
        }

        public static void Ensure(string variant, Action<string> progress)
        {
            // "Local\" scopes the mutex to the current Windows session, so app instances in one
            // session run installs one at a time.
            using (Mutex mutex = new Mutex(false, @"Local\XPhoneSDKSetup"))
            {
                bool owned;
                // Waits one second before refusing; a mutex abandoned by a process that ended
                // while holding it is taken over as owned.
                try { owned = mutex.WaitOne(1000); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new IOException("Inne okno instaluje gotowy system. Zaczekaj i ponów.");
                try { EnsureCore(variant, progress); }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        private static void EnsureCore(string variant, Action<string> progress)
        {
            lock (gate)
            {
                Directory.CreateDirectory(Cache);
                string emuDir = Path.Combine(AndroidEngine.Sdk, "emulator");
                // The marker is written only after extraction completes, so an interrupted
                // extraction is redone next time.
                if (!File.Exists(Path.Combine(emuDir, ".xphone-ready")))
                {
                    string zip = Download("emulator.zip", "https://dl.google.com/android/repository/emulator-windows_x64-16740729.zip",
                        455344678, "4d7268aa7787c640ad892844e6c9a5f159e91ad3", progress);
                    progress("Rozpakowuję silnik Android…");
                    Expand(zip, AndroidEngine.Sdk);
                    File.WriteAllText(Path.Combine(emuDir, ".xphone-ready"), "37.2.13");
                }

                ReadySystem system = SystemCatalog.Find(variant);
                if (system == null) throw new Exception("Nieznany wariant systemu: " + variant);
                if (!File.Exists(Path.Combine(system.SystemPath, ".xphone-ready")))
                {
                    string zip = Download(variant + ".zip", system.Url, system.Size, system.Sha1, progress);
                    progress("Rozpakowuję " + system.Title + "…");
                    // The archive is expanded into the parent of SystemPath and the marker is
                    // written inside SystemPath, so the archive is expected to create that folder
                    // itself.
                    Expand(zip, Path.GetDirectoryName(system.SystemPath));
                    File.WriteAllText(Path.Combine(system.SystemPath, ".xphone-ready"), system.Id);
                }
                // The home APK is never downloaded; without it setup throws after the packages are
                // in place.
                if (!File.Exists(Path.Combine(AppPaths.Root, "assets", "xphone-home.apk")))
                    throw new InvalidOperationException("Baza systemu pobrana. Brakuje pliku assets/xphone-home.apk — dokończ budowę pulpitu XPhone Home.");
                progress("System gotowy.");
            }
        }

        private static string Download(string name, string url, long expected, string sha, Action<string> progress)
        {
            string partPath = Path.Combine(Cache, name);
            // Portable offline package: moved into the download cache when present.
            string inputs = Path.GetFullPath(Path.Combine(AppPaths.Root, "..", "inputs", "android-sdk"));
            string seed = Path.Combine(inputs, name);
            // A bundled package in the inputs folder beside the app root is moved, not copied,
            // into the cache on first use.
            if (!File.Exists(partPath) && File.Exists(seed)) File.Move(seed, partPath);
            // A file larger than expected cannot be a resumable prefix and is deleted. One of
            // exactly the expected size skips curl and goes straight to the hash check.
            if (File.Exists(partPath) && new FileInfo(partPath).Length > expected) File.Delete(partPath);
            if (!File.Exists(partPath) || new FileInfo(partPath).Length != expected)
            {
                // -C - resumes from the cached file's length, --fail turns HTTP errors into a
                // nonzero exit, and --retry 4 repeats transient failures.
                ProcessStartInfo info = new ProcessStartInfo("curl.exe", "-L --fail --retry 4 --connect-timeout 30 --max-time 3600 -C - -o " + Theme.Quote(partPath) + " " + Theme.Quote(url));
                info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardError = true;
                using (Process p = Process.Start(info))
                {
                    // Stderr is drained on a background thread so curl cannot block on a full
                    // pipe.
                    new Thread(() => { try { p.StandardError.ReadToEnd(); } catch { } }) { IsBackground = true }.Start();
                    try
                    {
                        while (!p.WaitForExit(1000))
                        {
                            long done = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
                            // Progress is in whole MiB once a second; 300000000 of 455344678 bytes
                            // shows "286 / 434 MB".
                            progress("Pobieram " + name + ": " + (done / 1048576) + " / " + (expected / 1048576) + " MB");
                        }
                        if (p.ExitCode != 0) throw new IOException("Pobieranie przerwane (kod " + p.ExitCode + "). Ponów; zapisane części zostaną użyte.");
                    }
                    catch { try { if (!p.HasExited) p.Kill(); } catch { } throw; }
                }
            }
            progress("Weryfikuję sumę kontrolną " + name + "…");
            string actual;
            // The hash becomes 40 lowercase hex digits without dashes, matching the form of the
            // catalog value.
            using (SHA1 sha1 = SHA1.Create()) using (FileStream stream = File.OpenRead(partPath)) actual = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // A mismatch deletes the whole file, so the next attempt downloads from zero.
            if (actual != sha) { File.Delete(partPath); throw new IOException("Nieprawidłowa suma kontrolna pakietu. Plik odrzucony; ponów pobieranie."); }
            return partPath;
        }

        private static void Expand(string zipPath, string target)
        {
            // The trailing separator keeps a sibling such as "sdk2" from passing the prefix check
            // for root "sdk".
            string root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(target);
            using (ZipArchive archive = ZipFile.OpenRead(zipPath)) foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string outPath = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // An entry resolving outside the target, such as "../x", throws; entries extracted
                // before it stay on disk.
                if (!outPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Niedozwolona ścieżka w archiwum.");
                // An empty Name marks a directory entry; for files the parent is created and an
                // existing file is overwritten.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(outPath);
                else { Directory.CreateDirectory(Path.GetDirectoryName(outPath)); entry.ExtractToFile(outPath, true); }
            }
        }
    }
}
