/*
 * Creates and restores uncompressed ZIP backups of the persistent files of a stopped, managed
 * Android emulator or QEMU phone. Backup reserves the phone id through an in-process set and a
 * session-wide named mutex, then lists the phone folder and, for Android, the system image folder.
 * It checks free space, copies files into a private work folder (flattening QCOW disks that depend
 * on a base image with qemu-img), writes metadata.json and a SHA-256 manifest, zips the work
 * folder to a temporary file and renames that to the target. Restore checks every ZIP entry and
 * the manifest, extracts each file and verifies its hash, then gives the phone a new id. It
 * rebases Android configuration paths or copies the QEMU image, and moves the result into the
 * phones folder before registering it with the store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ZdalneTelefony
{
    public static class VirtualBackupService
    {
        /// <summary>
        /// Lock that guards busy and the creation of reservations, so checking and adding an id is
        /// one step.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Ids reserved by this process, compared case-insensitively; entries are removed when
        /// their Reservation is disposed.
        /// </summary>
        private static readonly HashSet<string> busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serializes Restore calls within this process, so two restores never pick ids or move
        /// system folders at the same time.
        /// </summary>
        private static readonly object restoreGate = new object();
        /// <summary>
        /// Holds a reserved id together with the named mutex this process acquired for it;
        /// disposing releases both.
        /// </summary>
        private sealed class Reservation : IDisposable
        {
            private string id;
            private System.Threading.Mutex mutex;
            public Reservation(string value, System.Threading.Mutex m) { id = value; mutex = m; }
            public void Dispose()
            {
                // A null id marks a reservation that is already disposed, so a second Dispose call
                // does nothing.
                if (id == null) return;
                // Whatever ReleaseMutex does, the finally block still disposes the handle, frees
                // the id in busy and clears id.
                try { mutex.ReleaseMutex(); } finally
                {
                    mutex.Dispose();
                    lock (gate) busy.Remove(id);
                    id = null;
                }
            }
        }
        /// <summary>
        /// Upper limit of 512 GiB on the estimated backup size and on the total uncompressed size
        /// of a ZIP being restored.
        /// </summary>
        private const long MaxTotal = 512L * 1024 * 1024 * 1024;
        /// <summary>
        /// Upper limit of 128 GiB on any single file, on a QCOW virtual disk size and on a ZIP
        /// entry's uncompressed length.
        /// </summary>
        private const long MaxFile = 128L * 1024 * 1024 * 1024;
        /// <summary>
        /// Limit on the number of files listed by Inventory, on ZIP entries and on base-file lists
        /// in metadata.
        /// </summary>
        private const int MaxEntries = 100000;

        /// <summary>
        /// Accepts 1 to 64 characters made only of letters, digits, '_' and '-'. The id is later
        /// used in a mutex name and as a folder name, so it can never contain separators or dots.
        /// </summary>
        private static void ValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64) throw new IOException("Nieprawidłowy identyfikator telefonu.");
            foreach (char c in id)
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-')) throw new IOException("Nieprawidłowy identyfikator telefonu.");
        }

        /// <summary>
        /// Returns false rather than throwing when the id is already reserved, either by this
        /// process or by another process holding the same named mutex. On success, the caller must
        /// dispose the returned reservation.
        /// </summary>
        public static bool TryReserveStart(string id, out IDisposable reservation)
        {
            ValidId(id);
            reservation = null;
            lock (gate)
            {
                // The in-process set is checked first because a Windows mutex can be re-acquired
                // by the thread that owns it. WaitOne alone could then report a reservation held
                // by this process as free.
                if (busy.Contains(id)) return false;
                // The "Local\" prefix limits the mutex to the current logon session. Its name
                // embeds the id already checked by ValidId.
                var named = new System.Threading.Mutex(false, "Local\\XPhoneVMBackup_" + id);
                bool first;
                // WaitOne(0) does not wait. An AbandonedMutexException still hands ownership to
                // this thread, so it counts as acquired.
                try { first = named.WaitOne(0); }
                catch (System.Threading.AbandonedMutexException) { first = true; }
                catch { named.Dispose(); throw; }
                // Another process holds the mutex, so the handle is closed and no reservation is
                // created.
                if (!first) { named.Dispose(); return false; }
                busy.Add(id);
                reservation = new Reservation(id, named);
                return true;
            }
        }
        /// <summary>
        /// Reports whether the id is reserved anywhere in the session. It does this by briefly
        /// trying to take the same named mutex and releasing it at once if that succeeds.
        /// </summary>
        public static bool IsBusy(string id)
        {
            // Unlike ValidId, a null or empty id is simply reported as not busy instead of
            // throwing.
            if (string.IsNullOrEmpty(id)) return false;
            ValidId(id);
            // An id reserved by this process is busy without touching the mutex, for the same
            // re-entrancy reason as in TryReserveStart.
            lock (gate) if (busy.Contains(id)) return true;
            using (var named = new System.Threading.Mutex(false, "Local\\XPhoneVMBackup_" + id))
            {
                bool locked = false;
                try
                {
                    // If the wait succeeds, nobody else held the mutex, so the id is free. The
                    // finally block releases it again so the probe leaves no reservation behind.
                    try { locked = named.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { locked = true; }
                    return !locked;
                }
                finally { if (locked) named.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Returns the stored phone only if it is a managed Android or QEMU image phone and is
        /// neither running, starting nor alive. Otherwise it throws, because the backup never stops
        /// a machine itself.
        /// </summary>
        private static Phone StoppedPhone(string id)
        {
            ValidId(id);
            Phone phone = Store.GetPhone(id);
            if (phone == null || (phone.Kind != "android" && phone.Kind != "image"))
                throw new InvalidOperationException("Kopia VM dotyczy wyłącznie zarządzanego Androida lub QEMU. Telefon fizyczny i VPS są niedozwolone.");
            if (AndroidEngine.IsRunning(id) || AndroidEngine.IsStarting(id) || PhoneService.IsAlive(id))
                throw new InvalidOperationException("Najpierw zatrzymaj telefon we flocie i poczekaj na zakończenie uruchamiania. Kopia nie zatrzymuje maszyny automatycznie.");
            return phone;
        }
        /// <summary>
        /// Serializer limited to 16 MiB of JSON and 64 levels of nesting, used for both the
        /// manifest and the metadata.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 };
        }
        /// <summary>
        /// Progress is clamped to 0–100 before the callback runs. A null callback is allowed.
        /// </summary>
        private static void Say(Action<string, int> progress, string text, int value)
        {
            if (progress != null) progress(text, Math.Min(100, Math.Max(0, value)));
        }
        /// <summary>
        /// Creates a new folder named with a GUID under AppPaths.Root\.work, after refusing any
        /// reparse point on the way there, and returns its path.
        /// </summary>
        private static string Work()
        {
            string work = Path.Combine(AppPaths.Root, ".work");
            NoReparseAncestors(work);
            Directory.CreateDirectory(work);
            string dir = Path.Combine(work, "virtual-backup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
        /// <summary>
        /// Best-effort recursive delete: errors are swallowed so cleanup in finally blocks never
        /// hides the original exception.
        /// </summary>
        private static void Cleanup(string path)
        {
            try { if (path != null && Directory.Exists(path)) Directory.Delete(path, true); }
            catch { }
        }
        /// <summary>
        /// Walks from the full path up to the drive root and throws if any existing element is a
        /// symlink, junction or other reparse point. Elements that do not exist yet are skipped, so
        /// it also works for paths about to be created.
        /// </summary>
        private static void NoReparseAncestors(string path)
        {
            string full = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(full))
            {
                if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Dowiązania i punkty ponownej analizy są niedozwolone: " + full);
                DirectoryInfo parent = Directory.GetParent(full);
                full = parent == null ? null : parent.FullName;
            }
        }
        /// <summary>
        /// Case-insensitive test for names of runtime state such as pid, lock, socket and log files
        /// and emulator launch markers. These are left out of backups and refused in restores.
        /// </summary>
        private static bool Transient(string name)
        {
            string n = name.ToLowerInvariant();
            return n.EndsWith(".pid") || n.EndsWith(".lock") || n.EndsWith(".sock") || n.EndsWith(".socket")
                || n.EndsWith(".log") || n.EndsWith(".log.1") || n == "android-ready.flag"
                || n == "emu-launch-params.txt" || n == "hardware-qemu.ini.lock" || n == "multiinstance.lock";
        }
        /// <summary>
        /// Lists every non-transient file under root recursively and throws if root is missing or
        /// passes through a reparse point. The list is sorted so the manifest and ZIP order do not
        /// depend on file system enumeration order.
        /// </summary>
        private static List<string> Inventory(string root)
        {
            NoReparseAncestors(root);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Brak trwałego folderu VM: " + root);
            var files = new List<string>();
            Collect(root, files);
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }
        /// <summary>
        /// Recurses into subfolders and adds only files, so empty folders are not recorded and do
        /// not reach the ZIP.
        /// </summary>
        private static void Collect(string root, List<string> files)
        {
            foreach (string path in Directory.GetFileSystemEntries(root))
            {
                // The reparse check runs before the transient filter, so even a link with a
                // skipped name aborts the whole listing.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Dowiązanie w danych VM: " + path);
                if (Transient(Path.GetFileName(path))) continue;
                if (Directory.Exists(path)) Collect(path, files); else files.Add(path);
                // Only files are counted. The limit is checked after each entry, including after
                // returning from a subfolder.
                if (files.Count > MaxEntries) throw new IOException("Zbyt wiele plików w kopii.");
            }
        }
        /// <summary>
        /// Converts a path under root to a '/'-separated relative name that has passed
        /// SafeRelative, and throws for anything outside root.
        /// </summary>
        private static string Relative(string root, string path)
        {
            // The trailing separator keeps sibling folders out: with root C:\p\a, the path
            // C:\p\ab\x does not start with "C:\p\a\" and is rejected.
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("Plik poza folderem źródłowym.");
            return SafeRelative(full.Substring(prefix.Length).Replace('\\', '/'));
        }
        /// <summary>
        /// Checks a relative '/'-separated name used inside the ZIP and on disk. It rejects empty
        /// names, names over 220 characters, backslashes, leading or trailing '/', empty, "." or
        /// ".." segments, and segments ending in a dot or space. It also rejects control
        /// characters, Windows-forbidden characters and device names.
        /// </summary>
        private static string SafeRelative(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 220 || name.IndexOf('\\') >= 0
                || name.StartsWith("/") || name.EndsWith("/")) throw new IOException("Niedozwolona ścieżka ZIP: " + name);
            foreach (string part in name.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == "..") throw new IOException("Niedozwolona ścieżka ZIP.");
                if (part.EndsWith(".") || part.EndsWith(" ")) throw new IOException("Niedozwolona ścieżka ZIP.");
                foreach (char c in part) if (c < 32 || c == 127 || ":*?\"<>|".IndexOf(c) >= 0) throw new IOException("Niedozwolona nazwa pliku ZIP.");
                // Only the part before the first dot is compared, so "nul.txt" and "COM1.log" are
                // rejected like the bare device names.
                string upper = part.Split('.')[0].ToUpperInvariant();
                // COM and LPT names are reserved only with a single trailing digit 1–9 or
                // superscript 1–3. For example, "COM1" is rejected but "COM10" and "COMX" pass.
                if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL" || upper == "CONIN$" || upper == "CONOUT$" || (upper.Length == 4 && (upper.StartsWith("COM") || upper.StartsWith("LPT")) && "123456789¹²³".IndexOf(upper[3]) >= 0)) throw new IOException("Zastrzeżona nazwa pliku ZIP.");
            }
            return name;
        }
        /// <summary>
        /// Maps a checked relative name under root to a full path. It rejects results that resolve
        /// outside root and any reparse point on the way, so a crafted name cannot write elsewhere.
        /// </summary>
        private static string Target(string root, string relative)
        {
            SafeRelative(relative);
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("Ścieżka wychodzi poza katalog kopii.");
            NoReparseAncestors(full);
            return full;
        }
        /// <summary>
        /// Throws unless the drive holding path has bytes × copies plus a 256 MiB margin free. For
        /// example, 10 GiB with copies = 2 needs 20 GiB + 256 MiB. A negative size or one over
        /// MaxTotal is rejected before the multiplication.
        /// </summary>
        private static void Capacity(string path, long bytes, int copies = 1)
        {
            if (bytes < 0 || bytes > MaxTotal) throw new IOException("Kopia przekracza limit 512 GiB.");
            bytes *= copies;
            string drive = Path.GetPathRoot(Path.GetFullPath(path));
            var info = new DriveInfo(drive);
            if (!info.IsReady || info.AvailableFreeSpace < bytes + 256L * 1024 * 1024)
                throw new IOException("Za mało wolnego miejsca na " + drive + ". Potrzeba co najmniej " + Theme.FormatSize(bytes + 256L * 1024 * 1024) + ".");
        }
        /// <summary>
        /// Reads count bytes (at most 8) as an unsigned big-endian number, as QCOW headers store
        /// them. Values above long.MaxValue are rejected instead of turning negative.
        /// </summary>
        private static long BigEndian(byte[] b, int start, int count)
        {
            ulong v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | b[start + i];
            if (v > long.MaxValue) throw new IOException("Nieprawidłowy nagłówek QCOW.");
            return (long)v;
        }
        /// <summary>
        /// Reads the first 80 bytes of a file and returns false when the QCOW signature is absent.
        /// For a QCOW file it reports whether it depends on a backing file, its virtual size and
        /// whether it has internal snapshots, and it throws for layouts the backup cannot carry.
        /// </summary>
        private static bool Qcow(string path, out bool backing, out long virtualSize, out bool snapshots)
        {
            backing = false; virtualSize = 0; snapshots = false;
            byte[] h = new byte[80]; int r;
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) r = s.Read(h, 0, h.Length);
            // A short file or a different signature is not an error: such files are copied byte
            // for byte by the callers.
            if (r < 4 || h[0] != 0x51 || h[1] != 0x46 || h[2] != 0x49 || h[3] != 0xfb) return false;
            // Only header versions 2 and 3 are accepted, and at least 72 header bytes must have
            // been read for the fields below.
            if (r < 72 || (BigEndian(h, 4, 4) != 2 && BigEndian(h, 4, 4) != 3)) throw new IOException("Nieobsługiwany lub uszkodzony format QCOW: " + path);
            // A non-zero backing-file offset or name length means the disk stores only differences
            // against another image.
            backing = BigEndian(h, 8, 8) != 0 || BigEndian(h, 16, 4) != 0;
            virtualSize = BigEndian(h, 24, 8);
            snapshots = BigEndian(h, 60, 4) != 0;
            if (virtualSize > MaxFile) throw new IOException("Dysk wirtualny przekracza limit 128 GiB.");
            if (BigEndian(h, 32, 4) != 0) throw new IOException("Szyfrowany QCOW jest nieobsługiwany.");
            // In a version 3 header, any incompatible-feature bit other than the lowest two
            // rejects the file.
            if (BigEndian(h, 4, 4) == 3 && r >= 80 && (BigEndian(h, 72, 8) & ~3L) != 0)
                throw new IOException("QCOW zawiera nieobsługiwane funkcje (np. zewnętrzny plik danych); przenośność nie jest zapewniona.");
            return true;
        }
        /// <summary>
        /// Returns the space a file will need once staged. A QCOW disk with a backing file is
        /// flattened, so its estimate grows to the virtual size plus a tenth plus 1 MiB. For
        /// example, a 200 MiB overlay with a 10 GiB virtual size counts as 11 GiB + 1 MiB.
        /// </summary>
        private static long Estimated(string file)
        {
            long raw = new FileInfo(file).Length;
            if (raw > MaxFile) throw new IOException("Plik przekracza limit 128 GiB: " + file);
            bool backing, snapshots; long virt;
            if (Qcow(file, out backing, out virt, out snapshots) && backing) raw = Math.Max(raw, virt + virt / 10 + 1024 * 1024);
            return raw;
        }
        /// <summary>
        /// Streams the file through SHA-256 in 1 MiB blocks, checking for cancellation after each
        /// block. It returns 64 lowercase hex characters, the form ValidHash accepts.
        /// </summary>
        private static string Hash(string path, System.Threading.CancellationToken cancel)
        {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                byte[] b = new byte[1 << 20]; int n;
                while ((n = s.Read(b, 0, b.Length)) > 0) { cancel.ThrowIfCancellationRequested(); sha.TransformBlock(b, 0, n, null, 0); }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Copies exactly expected bytes in 1 MiB blocks. More data than declared throws as soon as
        /// the total passes expected, and less throws at the end, so truncated or padded streams
        /// never pass silently.
        /// </summary>
        private static void Copy(Stream from, Stream to, long expected, System.Threading.CancellationToken cancel)
        {
            byte[] b = new byte[1 << 20]; long total = 0; int n;
            while ((n = from.Read(b, 0, b.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                total += n; if (total > expected) throw new IOException("Plik ma więcej danych niż zadeklarowano.");
                to.Write(b, 0, n);
            }
            if (total != expected) throw new IOException("Niepełne dane pliku.");
        }
        /// <summary>
        /// Copies one file into the staging area. A QCOW disk with a backing file is converted by
        /// qemu-img into a standalone QCOW2, while any other file is copied byte for byte. Because
        /// the destination is opened with CreateNew, an existing file makes the copy fail.
        /// </summary>
        private static void PortableCopy(string source, string dest, System.Threading.CancellationToken cancel)
        {
            NoReparseAncestors(source);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            bool backing, snapshots; long virt;
            if (Qcow(source, out backing, out virt, out snapshots) && backing)
            {
                // Flattening drops internal snapshots, so such a disk is refused rather than
                // copied with data missing.
                if (snapshots) throw new IOException("QCOW ma łańcuch bazowy i wewnętrzne migawki. Konwersja utraciłaby migawki; kopia została odrzucona.");
                string exe = ToolLocator.FindQemuImg();
                if (exe == null) throw new IOException("Brak qemu-img.exe. Dysk zależny wymaga konwersji do samodzielnego QCOW2; nie utworzono pozornej kopii.");
                // Space is checked again for this single conversion, using the same estimate as
                // Estimated.
                Capacity(dest, virt + virt / 10 + 1048576);
                RunTool(exe, "convert -f qcow2 -O qcow2 " + Arg(source) + " " + Arg(dest), 30 * 60 * 1000, cancel);
                bool newBacking, newSnapshots; long newVirt;
                // The converted file must exist, be QCOW, have no backing file and keep the same
                // virtual size; otherwise no copy is accepted.
                if (!File.Exists(dest) || !Qcow(dest, out newBacking, out newVirt, out newSnapshots) || newBacking || newVirt != virt)
                    throw new IOException("Konwersja nie utworzyła niezależnego dysku QCOW2.");
                // qemu-img check must also exit with code 0, or RunTool throws.
                RunTool(exe, "check -f qcow2 " + Arg(dest), 5 * 60 * 1000, cancel);
            }
            else using (var s = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var t = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None)) Copy(s, t, s.Length, cancel);
        }
        /// <summary>
        /// Rejects quotes and line breaks and wraps the full path in quotes. A trailing backslash
        /// is trimmed because in Windows command-line parsing a backslash before the closing quote
        /// escapes that quote.
        /// </summary>
        private static string Arg(string path)
        {
            if (path.IndexOf('"') >= 0 || path.IndexOf('\r') >= 0 || path.IndexOf('\n') >= 0) throw new IOException("Niebezpieczna ścieżka narzędzia.");
            return "\"" + Path.GetFullPath(path).TrimEnd('\\') + "\"";
        }
        /// <summary>
        /// Runs the tool without a window, collecting stdout and stderr into one buffer. It polls
        /// every 250 ms for cancellation or timeout, kills the process on any exception and throws
        /// with the captured output on a non-zero exit code.
        /// </summary>
        private static void RunTool(string exe, string args, int timeout, System.Threading.CancellationToken cancel)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            var output = new StringBuilder();
            object outputGate = new object();
            var p = new Process { StartInfo = psi };
            try
            {
                DataReceivedEventHandler sink = delegate(object sender, DataReceivedEventArgs e)
                {
                    // Both streams share one buffer under outputGate. Appending stops once it
                    // reaches 16384 characters, so a chatty tool cannot grow the error message
                    // without bound.
                    if (e.Data != null) lock (outputGate) { if (output.Length < 16384) output.AppendLine(e.Data); }
                };
                p.OutputDataReceived += sink;
                p.ErrorDataReceived += sink;
                p.Start();
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                var sw = Stopwatch.StartNew();
                try
                {
                    // The timeout is measured by the stopwatch, not by WaitForExit, so
                    // cancellation is noticed within about a quarter second.
                    while (!p.WaitForExit(250))
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (sw.ElapsedMilliseconds > timeout) throw new IOException("Przekroczono limit czasu qemu-img.");
                    }
                    // The parameterless WaitForExit also waits for the asynchronous output readers
                    // to finish, so the output used in the error message is complete.
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new IOException("qemu-img zakończył się kodem " + p.ExitCode + ": " + output);
                }
                catch
                {
                    // On cancellation, timeout or failure, a still-running tool is killed and
                    // given up to 5 seconds to exit. Errors while killing are ignored so the
                    // original exception propagates.
                    try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
                    throw;
                }
            }
            finally { p.Dispose(); }
        }
        /// <summary>
        /// Builds manifest entries from files under root: the relative ZIP name, the current length
        /// and the SHA-256, all read from disk at this moment.
        /// </summary>
        private static List<VirtualBackupFile> Describe(string root, List<string> files, System.Threading.CancellationToken cancel)
        {
            var result = new List<VirtualBackupFile>();
            foreach (string file in files) result.Add(new VirtualBackupFile { Path = Relative(root, file), Size = new FileInfo(file).Length, Sha256 = Hash(file, cancel) });
            return result;
        }
        /// <summary>
        /// Finds the catalog system whose Id equals the variant exactly, case-sensitively, and
        /// throws when the catalog has no such entry.
        /// </summary>
        private static ReadySystem ExactSystem(string variant)
        {
            foreach (var s in SystemCatalog.All()) if (s.Id == variant) return s;
            throw new IOException("Nieznany wariant OSVariant: " + variant + ". Potrzebna zgodna wersja aplikacji i katalogu systemów.");
        }
        /// <summary>
        /// Scans the text configuration files under vm for key=value lines whose key contains
        /// "path" or "file", or is image.sysdir.1. Relative values must not climb with "../".
        /// Absolute values must lie under the phone folder, the system folder or the SDK emulator
        /// folder, otherwise the VM is not portable.
        /// </summary>
        private static void ValidateAndroidPaths(string vm, string sourcePhone, string sourceSystem, string sourceSdk)
        {
            foreach (string file in Inventory(vm))
            {
                if (!TextConfig(file)) continue;
                if (new FileInfo(file).Length > 4 * 1024 * 1024) throw new IOException("Zbyt duży plik konfiguracji: " + file);
                foreach (string line in File.ReadAllLines(file))
                {
                    int x = line.IndexOf('='); if (x < 0) continue;
                    string key = line.Substring(0, x).Trim().ToLowerInvariant();
                    string value = line.Substring(x + 1).Trim().Trim('"');
                    // Lines without '=' and keys not about paths are skipped. Keys are lowercased
                    // and quotes around values removed before the test.
                    if (!(key.Contains("path") || key.Contains("file") || key == "image.sysdir.1") || value.Length == 0) continue;
                    // A value starting with '/' counts as absolute even though it is not rooted on
                    // Windows, so it must pass the folder test below.
                    bool absolute = Path.IsPathRooted(value) || value.StartsWith("/");
                    if (!absolute)
                    {
                        // A relative value such as "system-images/android-34/x/" passes, but
                        // "..\\data" or "../x" is rejected after backslashes are normalized.
                        if (value.Replace('\\', '/').Contains("../")) throw new IOException("Zewnętrzna względna ścieżka w konfiguracji: " + line);
                        continue;
                    }
                    string win = value.Replace('/', '\\');
                    if (!Under(sourcePhone, win) && !Under(sourceSystem, win) && !Under(Path.Combine(sourceSdk, "emulator"), win))
                        throw new IOException("Konfiguracja wskazuje zewnętrzny plik poza VM/systemem: " + line + ". Nie można zapewnić pełnej przenośności.");
                }
            }
        }
        /// <summary>
        /// True when value equals root or lies inside it, comparing case-insensitively with both
        /// separators normalized to '\'. For example, root C:\P matches C:\P\a but not C:\PX\a.
        /// </summary>
        private static bool Under(string root, string value)
        {
            if (string.IsNullOrEmpty(root)) return false;
            string prefix = root.Replace('/', '\\').TrimEnd('\\');
            value = value.Replace('/', '\\');
            return value.Equals(prefix, StringComparison.OrdinalIgnoreCase) || value.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Extensions treated as editable text configuration by ValidateAndroidPaths and
        /// RebaseAndroid.
        /// </summary>
        private static bool TextConfig(string path)
        { string e = Path.GetExtension(path).ToLowerInvariant(); return e == ".ini" || e == ".cfg" || e == ".conf" || e == ".properties" || e == ".xml" || e == ".json" || e == ".txt"; }
        /// <summary>
        /// Writes a new ZIP at zipPath and never overwrites an existing path. The phone must stay
        /// stopped and reserved throughout. On any failure, the work folder and the temporary ZIP
        /// are deleted and the reservation is released by the finally block.
        /// </summary>
        public static VirtualBackupResult Backup(string id, string zipPath, bool includeSystem, Action<string, int> progress, System.Threading.CancellationToken cancel)
        {
            // Checked once before reserving, to fail fast, and again at later steps. A phone
            // started while the backup runs then aborts it before anything is published.
            Phone phone = StoppedPhone(id);
            IDisposable reservation;
            // A reservation held by another backup or a phone start makes this backup fail instead
            // of waiting.
            if (!TryReserveStart(id, out reservation)) throw new IOException("Telefon jest zajęty przez kopię lub uruchamianie.");
            string work = null; string temp = null;
            try
            {
                phone = StoppedPhone(id);
                cancel.ThrowIfCancellationRequested();
                zipPath = Path.GetFullPath(zipPath);
                NoReparseAncestors(zipPath);
                // Both files and folders at the target path are refused, so the final File.Move
                // never replaces anything.
                if (File.Exists(zipPath) || Directory.Exists(zipPath)) throw new IOException("Plik docelowy już istnieje. Wybierz nową nazwę; istniejących ZIP nie zastępujemy.");
                string phoneDir = Path.Combine(AppPaths.Phones, id);
                // The ZIP and its temporary file must not be written into the phone folder being
                // archived.
                if (Under(phoneDir, zipPath)) throw new IOException("Kopię ZIP zapisz poza folderem źródłowego telefonu.");
                var vmFiles = Directory.Exists(phoneDir) ? Inventory(phoneDir) : new List<string>();
                // An Android phone with no persistent files is refused. An image phone may
                // continue because its disk is checked separately below.
                if (phone.Kind == "android" && vmFiles.Count == 0) throw new IOException("Telefon nie ma jeszcze trwałych danych VM. Nie wykonano kopii samych metadanych.");
                // Source folders and the AVD name are stored so Restore can rewrite absolute paths
                // in configuration files for the new location.
                var meta = new VirtualBackupMetadata
                {
                    Format = 1,
                    Phone = phone,
                    CreatedUtc = DateTime.UtcNow.ToString("o"),
                    SourcePhoneDir = phoneDir,
                    SourceSdk = AndroidEngine.Sdk,
                    AvdName = "xphone_" + phone.Id,
                    SystemIncluded = includeSystem,
                    BaseFiles = new List<VirtualBackupFile>()
                };
                var systemFiles = new List<string>();
                string sourceSystem = null;
                string activeImage = null;
                if (phone.Kind == "android")
                {
                    ReadySystem ready = ExactSystem(phone.OSVariant);
                    sourceSystem = ready.SystemPath;
                    meta.SourceSystemDir = sourceSystem;
                    string avd = Path.Combine(phoneDir, "avd", meta.AvdName + ".avd");
                    if (!Directory.Exists(avd) || !File.Exists(Path.Combine(avd, "config.ini"))) throw new IOException("Brak przygotowanego AVD z konfiguracją.");
                    bool hasUserData = false;
                    foreach (string file in vmFiles)
                        if (Under(avd, file) && Path.GetFileName(file).StartsWith("userdata", StringComparison.OrdinalIgnoreCase) && new FileInfo(file).Length > 0) hasUserData = true;
                    if (!hasUserData) throw new IOException("Brak trwałego dysku userdata AVD; kopia metadanych nie jest kopią VM.");
                    systemFiles = Inventory(sourceSystem);
                    if (!File.Exists(Path.Combine(sourceSystem, "system.img"))) throw new IOException("Brak bazowego system.img wymaganego przez AVD.");
                    // Fails now if any configuration points outside the phone, system or emulator
                    // folders, before any copying starts.
                    ValidateAndroidPaths(phoneDir, phoneDir, sourceSystem, meta.SourceSdk);
                    string emu = Path.Combine(AndroidEngine.Sdk, "emulator", ".xphone-ready");
                    // The emulator marker file's text is recorded if present, otherwise a fixed
                    // note. It only feeds the human-readable requirements text.
                    string emuVer = File.Exists(emu) ? File.ReadAllText(emu).Trim() : "zgodny z zapisanymi dyskami; wersja źródłowa nieznana";
                    meta.EngineRequirements = "Android Emulator x86_64 (wersja źródłowa: " + emuVer + "), system-images;android-" + ready.Api + ";" + ready.Tag + ";x86_64, OSVariant=" + phone.OSVariant + ". W aplikacji Windows wymagane emulator.exe, znacznik emulator/.xphone-ready i assets/xphone-home.apk. Silnik nie jest dołączony. Linux/VPS wymaga własnego zgodnego emulatora Linux i obsługi KVM/TCG; plik EXE Windows tam nie działa.";
                }
                else
                {
                    SystemImage img = Store.GetImage(phone.SystemImageId);
                    if (img == null || !File.Exists(img.FilePath)) throw new IOException("Brak obrazu systemu QEMU.");
                    activeImage = Path.GetFullPath(img.FilePath);
                    NoReparseAncestors(activeImage);
                    // Other image phones that use the same system image and are alive or reserved
                    // could change it during the copy, so the backup is refused.
                    foreach (Phone other in Store.Load().Phones)
                        if (other.Id != id && other.Kind == "image" && other.SystemImageId == phone.SystemImageId && (PhoneService.IsAlive(other.Id) || IsBusy(other.Id)))
                            throw new IOException("Współdzielony obraz jest używany przez inny telefon. Zatrzymaj również ten telefon.");
                    string ext = Path.GetExtension(activeImage).ToLowerInvariant();
                    if (ext != ".iso" && ext != ".img" && ext != ".raw" && ext != ".qcow2") throw new IOException("Nieobsługiwany obraz QEMU.");
                    bool backing, snapshots; long virt;
                    // The file content decides the type: an ".img" or ".raw" that is really QCOW
                    // is recorded as ".qcow2".
                    if (Qcow(activeImage, out backing, out virt, out snapshots)) ext = ".qcow2";
                    // The active image is handled separately, so if it lies inside the phone
                    // folder it is removed from the VM list to avoid archiving it twice.
                    vmFiles.RemoveAll(f => f.Equals(activeImage, StringComparison.OrdinalIgnoreCase));
                    // Only an ISO may be left out, because any other image is the VM's writable
                    // disk. For an ISO, the phone folder must hold disk.qcow2 as its persistent
                    // disk.
                    if (ext != ".iso" && !includeSystem) throw new IOException("Obraz IMG/RAW/QCOW2 jest aktywnym dyskiem VM i musi być dołączony. Wyłączenie systemu jest dozwolone tylko dla bazowego ISO lub Androida.");
                    if (ext == ".iso" && !File.Exists(Path.Combine(phoneDir, "disk.qcow2"))) throw new IOException("Brak trwałego dysku QEMU disk.qcow2. Nie wykonano kopii samych metadanych.");
                    meta.SystemExtension = ext;
                    meta.SystemFile = "system/system" + ext;
                    meta.SourceSystemDir = Path.GetDirectoryName(activeImage);
                    // The single base entry hashes the image as it is on disk. Restore compares it
                    // when it has to find an identical registered ISO.
                    meta.BaseFiles.Add(new VirtualBackupFile { Path = "system" + ext, Size = new FileInfo(activeImage).Length, Sha256 = Hash(activeImage, cancel) });
                    meta.EngineRequirements = "QEMU x86_64, urządzenia IDE/virtio-net/usb-tablet, akceleracja WHPX lub TCG; OSVariant=" + phone.OSVariant + ". Silnik QEMU nie jest dołączony. Linux/VPS wymaga zgodnego natywnego QEMU, nie plików EXE Windows. Kopia zawiera tylko trwałe dane po zatrzymaniu, nie pamięć RAM ani utraconą sesję -snapshot.";
                }

                // 16 MiB of headroom is added for metadata and manifest, and checked arithmetic
                // throws OverflowException instead of wrapping.
                long estimated = 16L * 1024 * 1024;
                foreach (string file in vmFiles) estimated = checked(estimated + Estimated(file));
                if (includeSystem) { foreach (string file in systemFiles) estimated = checked(estimated + Estimated(file)); if (activeImage != null) estimated = checked(estimated + Estimated(activeImage)); }
                // Space is checked on the staging drive and on the ZIP drive. If both share a
                // drive, a third check requires room for the staged copy and the ZIP together.
                Capacity(AppPaths.Root, estimated);
                Capacity(Path.GetDirectoryName(zipPath), estimated);
                if (Path.GetPathRoot(AppPaths.Root).Equals(Path.GetPathRoot(zipPath), StringComparison.OrdinalIgnoreCase))
                    Capacity(AppPaths.Root, estimated, 2); // staging + ZIP na tym samym dysku
                work = Work();

                Say(progress, "Kopiuję trwałe dyski i konfigurację…", 5);
                int i = 0;
                foreach (string file in vmFiles)
                {
                    string rel = Relative(phoneDir, file);
                    // The pointer .ini beside the AVD folder is not archived. Restore works from
                    // the .avd folder alone and deletes any pointer left under the old name.
                    if (phone.Kind == "android" && rel.Equals("avd/" + meta.AvdName + ".ini", StringComparison.OrdinalIgnoreCase)) continue;
                    PortableCopy(file, Target(work, "vm/" + rel), cancel);
                    // VM copying spans progress 5–45: with 8 files, the fourth reports 5 + 4 × 40
                    // / 8 = 25.
                    i++; Say(progress, "Kopiuję VM: " + rel, 5 + i * 40 / Math.Max(1, vmFiles.Count));
                }
                if (phone.Kind == "android")
                {
                    // Base files are described from the source system even when it is not
                    // included. Restore then checks an existing system against these exact sizes
                    // and hashes.
                    meta.BaseFiles = Describe(sourceSystem, systemFiles, cancel);
                    if (includeSystem)
                    {
                        foreach (string file in systemFiles)
                        { Say(progress, "Dołączam bazę Androida: " + Path.GetFileName(file), 50); PortableCopy(file, Target(work, "system/" + Relative(sourceSystem, file)), cancel); }
                        string staged = Path.Combine(work, "system");
                        // When the system is included, the list is rebuilt from the staged copies,
                        // because PortableCopy may have flattened a QCOW and changed its bytes.
                        meta.BaseFiles = Describe(staged, Inventory(staged), cancel);
                    }
                    string licenses = Path.Combine(AndroidEngine.Sdk, "licenses");
                    // SDK license files travel only together with an included system.
                    if (includeSystem && Directory.Exists(licenses)) foreach (string file in Inventory(licenses)) PortableCopy(file, Target(work, "licenses/" + Relative(licenses, file)), cancel);
                }
                else if (includeSystem) PortableCopy(activeImage, Target(work, meta.SystemFile), cancel);

                phone = StoppedPhone(id);
                // metadata.json is written before the staged files are listed, so the manifest
                // covers it. manifest.json is written after and is the only file missing from its
                // own list.
                File.WriteAllText(Path.Combine(work, "metadata.json"), Json().Serialize(meta), new UTF8Encoding(false));
                Say(progress, "Obliczam manifest SHA-256 wszystkich plików…", 60);
                List<string> stagedFiles = Inventory(work);
                var manifest = new VirtualBackupManifest { Format = 1, Files = Describe(work, stagedFiles, cancel) };
                File.WriteAllText(Path.Combine(work, "manifest.json"), Json().Serialize(manifest), new UTF8Encoding(false));
                // The temporary ZIP sits in the target folder, so the final File.Move is a rename
                // on the same volume rather than a second copy.
                temp = Path.Combine(Path.GetDirectoryName(zipPath), ".xphone-backup-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (var outFile = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(outFile, ZipArchiveMode.Create))
                {
                    List<string> all = Inventory(work);
                    i = 0;
                    foreach (string file in all)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Entries are stored without compression, under names already checked by
                        // Relative and SafeRelative.
                        ZipArchiveEntry e = zip.CreateEntry(Relative(work, file), CompressionLevel.NoCompression);
                        using (Stream es = e.Open()) using (FileStream fs = File.OpenRead(file)) Copy(fs, es, fs.Length, cancel);
                        // ZIP writing spans progress 65–95. all.Count is at least 2 because
                        // metadata.json and manifest.json are always present.
                        i++; Say(progress, "Zapisuję ZIP: " + Relative(work, file), 65 + i * 30 / all.Count);
                    }
                }
                cancel.ThrowIfCancellationRequested();
                // The last stopped check comes after the ZIP is complete, so a phone started
                // during archiving never gets a published backup.
                StoppedPhone(id);
                File.Move(temp, zipPath);
                temp = null;
                Say(progress, "Kopia gotowa. Oryginał pozostaje bez zmian.", 100);
                return new VirtualBackupResult { Phone = phone, ArchivePath = zipPath, Report =
                    "Utworzono kopię ZIP trwałych danych VM (" + manifest.Files.Count + " plików), z manifestem SHA-256. System bazowy: " + (includeSystem ? "dołączony" : "niedołączony; przy odtwarzaniu wymagane identyczne pliki bazowe") + ".\r\n" + meta.EngineRequirements + "\r\nZIP NIE JEST SZYFROWANY: może zawierać konta, tokeny i prywatne dane. Przechowuj bezpiecznie; licencje systemu obowiązują, bez publicznej redystrybucji. Nie jest to klon fizycznego telefonu ani aktywnej pamięci RAM." };
            }
            finally { Cleanup(work); if (temp != null) try { File.Delete(temp); } catch { } reservation.Dispose(); }
        }

        /// <summary>
        /// Reads a small entry as text. The declared length is limited first, the copy must return
        /// exactly that many bytes, and invalid UTF-8 throws instead of being replaced.
        /// </summary>
        private static string ReadLimited(ZipArchiveEntry entry, int max)
        {
            if (entry == null || entry.Length > max) throw new IOException("Brak lub zbyt duży manifest/metadane.");
            using (Stream s = entry.Open()) using (var ms = new MemoryStream()) { Copy(s, ms, entry.Length, System.Threading.CancellationToken.None); return new UTF8Encoding(false, true).GetString(ms.ToArray()); }
        }
        /// <summary>
        /// Checks every ZIP entry before anything is extracted and returns them keyed by checked
        /// name, case-insensitively. The out value is the sum of uncompressed lengths, used for the
        /// space check.
        /// </summary>
        private static Dictionary<string, ZipArchiveEntry> CheckZip(ZipArchive zip, out long total)
        {
            total = 0;
            // At least three entries are required: manifest.json, metadata.json and at least one
            // more.
            if (zip.Entries.Count < 3 || zip.Entries.Count > MaxEntries) throw new IOException("Niedozwolona liczba wpisów ZIP.");
            var map = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string name = SafeRelative(e.FullName);
                // Entries are rejected if the high 16 bits hold any Unix file type other than a
                // regular file, or the low bits carry the DOS reparse-point or directory
                // attribute.
                int type = (e.ExternalAttributes >> 16) & 0xF000;
                if ((type != 0 && type != 0x8000) || (e.ExternalAttributes & 0x400) != 0 || (e.ExternalAttributes & 0x10) != 0)
                    throw new IOException("Dowiązanie lub wpis specjalny ZIP jest niedozwolony.");
                if (map.ContainsKey(name)) throw new IOException("Powtórzona ścieżka ZIP: " + name);
                // An entry over 1 MiB that claims zero compressed bytes, or expands more than
                // 2000-fold, is refused. For example, 4 GiB from 1 MiB compressed is a ratio of
                // 4096 and fails.
                if (e.Length < 0 || e.Length > MaxFile || e.CompressedLength < 0
                    || (e.Length > 1024 * 1024 && (e.CompressedLength == 0 || e.Length / Math.Max(1, e.CompressedLength) > 2000)))
                    throw new IOException("Przekroczono limit pliku lub współczynnika kompresji (ochrona przed ZIP bomb).");
                total = checked(total + e.Length); if (total > MaxTotal) throw new IOException("ZIP przekracza limit 512 GiB.");
                map.Add(name, e);
            }
            // For "vm/a/b", each prefix "vm" and "vm/a" is looked up. If either is itself a file
            // entry, it cannot also be a folder when extracted.
            foreach (string p in map.Keys)
            {
                string name = p; int idx = name.IndexOf('/');
                while (idx >= 0) { if (map.ContainsKey(name.Substring(0, idx))) throw new IOException("Plik ZIP koliduje z folderem."); idx = name.IndexOf('/', idx + 1); }
            }
            return map;
        }
        /// <summary>
        /// The manifest must list every ZIP entry except manifest.json exactly once, with matching
        /// sizes and well-formed hashes. Paths must start with vm/, system/ or licenses/, or be
        /// metadata.json.
        /// </summary>
        private static void ValidateManifest(VirtualBackupManifest manifest, Dictionary<string, ZipArchiveEntry> entries)
        {
            // The count must be one less than the entries because manifest.json never lists
            // itself. Together with the uniqueness check below, this makes the two sets equal.
            if (manifest == null || manifest.Format != 1 || manifest.Files == null || manifest.Files.Count != entries.Count - 1) throw new IOException("Nieobsługiwany lub niepełny manifest.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (VirtualBackupFile f in manifest.Files)
            {
                if (f == null) throw new IOException("Nieprawidłowy wpis manifestu.");
                SafeRelative(f.Path);
                if (f.Path == "manifest.json" || !seen.Add(f.Path) || !entries.ContainsKey(f.Path) || entries[f.Path].Length != f.Size || !ValidHash(f.Sha256)) throw new IOException("Manifest nie odpowiada zawartości ZIP.");
                if (f.Path != "metadata.json" && !f.Path.StartsWith("vm/", StringComparison.Ordinal) && !f.Path.StartsWith("system/", StringComparison.Ordinal) && !f.Path.StartsWith("licenses/", StringComparison.Ordinal))
                    throw new IOException("Nieznana sekcja kopii.");
                // Every segment of a vm/ path is tested, so a transient name used as a folder is
                // rejected too.
                if (f.Path.StartsWith("vm/", StringComparison.Ordinal))
                    foreach (string part in f.Path.Split('/')) if (Transient(part)) throw new IOException("ZIP zawiera niedozwolony stan procesu: " + f.Path);
            }
            if (!seen.Contains("metadata.json")) throw new IOException("Brak metadanych w manifeście.");
        }
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters, the form Hash produces. Uppercase digests
        /// fail.
        /// </summary>
        private static bool ValidHash(string s)
        { if (s == null || s.Length != 64) return false; foreach (char c in s) if ("0123456789abcdef".IndexOf(c) < 0) return false; return true; }
        /// <summary>
        /// Rejects any extracted file that is a QCOW disk still depending on a backing file.
        /// Non-QCOW files pass.
        /// </summary>
        private static void VerifyStandalone(string root)
        {
            foreach (string file in Inventory(root))
            {
                bool backing, snapshots; long virt;
                if (Qcow(file, out backing, out virt, out snapshots) && backing) throw new IOException("ZIP zawiera zależny dysk QCOW; odtwarzanie odrzucone, wymagany samodzielny obraz.");
            }
        }
        /// <summary>
        /// Checks the base-file list from metadata: 1 to MaxEntries entries, unique checked paths,
        /// sizes from 0 to MaxFile and well-formed hashes.
        /// </summary>
        private static void CheckBaseFiles(List<VirtualBackupFile> files)
        {
            if (files == null || files.Count == 0 || files.Count > MaxEntries) throw new IOException("Brak wymagań systemu bazowego.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (VirtualBackupFile f in files) if (f == null || !seen.Add(SafeRelative(f.Path)) || f.Size < 0 || f.Size > MaxFile || !ValidHash(f.Sha256)) throw new IOException("Nieprawidłowy manifest systemu bazowego.");
        }
        /// <summary>
        /// Requires root to hold exactly the listed files, with equal sizes and SHA-256. It only
        /// reads, so a mismatch stops the restore without changing the existing system.
        /// </summary>
        private static void CompatibleBase(string root, List<VirtualBackupFile> files, System.Threading.CancellationToken cancel)
        {
            CheckBaseFiles(files);
            var actual = Inventory(root);
            // Counts are compared after Inventory's transient filter. Combined with each listed
            // path existing, this means no extra files are present.
            if (actual.Count != files.Count) throw new IOException("Istniejący system bazowy jest inny. Nie zostanie zastąpiony; użyj zgodnego systemu lub oddzielnej instalacji aplikacji.");
            foreach (VirtualBackupFile f in files)
            {
                string file = Target(root, f.Path);
                if (!File.Exists(file) || new FileInfo(file).Length != f.Size || Hash(file, cancel) != f.Sha256)
                    throw new IOException("Niezgodny plik systemu bazowego: " + f.Path + ". Niczego nie nadpisano.");
            }
        }
        private static void CopyTree(string source, string dest, System.Threading.CancellationToken cancel)
        {
            Directory.CreateDirectory(dest);
            foreach (string file in Inventory(source))
            {
                string to = Target(dest, Relative(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                using (var i = File.OpenRead(file)) using (var o = new FileStream(to, FileMode.CreateNew, FileAccess.Write)) Copy(i, o, i.Length, cancel);
            }
        }
        /// <summary>
        /// Replaces every case-insensitive occurrence, scanning forward from the end of each match.
        /// For example, replacing "c:\old" with "D:\new" in "C:\Old\a;c:\OLD" gives
        /// "D:\new\a;D:\new". An empty or null search value returns the input unchanged.
        /// </summary>
        private static string ReplaceInsensitive(string input, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(oldValue)) return input;
            int start = 0, found;
            var sb = new StringBuilder();
            while ((found = input.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                sb.Append(input, start, found - start);
                sb.Append(newValue);
                start = found + oldValue.Length;
            }
            sb.Append(input, start, input.Length - start);
            return sb.ToString();
        }
        /// <summary>
        /// Renames the extracted AVD folder to the new phone's AVD name and rewrites source paths
        /// and the old AVD name in every text config under vm. Paths point at finalDir, because vm
        /// is moved there later. It then checks that all absolute paths fall inside the new allowed
        /// folders.
        /// </summary>
        private static void RebaseAndroid(string vm, string finalDir, VirtualBackupMetadata meta, Phone restored)
        {
            string source = Target(vm, "avd/" + meta.AvdName + ".avd");
            string newAvdName = "xphone_" + restored.Id;
            if (!Directory.Exists(source) || !File.Exists(Path.Combine(source, "config.ini"))) throw new IOException("ZIP nie zawiera własnego AVD z konfiguracją.");
            string dest = Target(vm, "avd/" + newAvdName + ".avd");
            // Source and destination differ because the restored phone always gets a new id, and
            // Target has already checked both names.
            Directory.Move(source, dest);
            string oldPointer = Target(vm, "avd/" + meta.AvdName + ".ini");
            if (File.Exists(oldPointer)) File.Delete(oldPointer);
            ReadySystem ready = ExactSystem(restored.OSVariant);
            foreach (string file in Inventory(vm))
            {
                if (!TextConfig(file)) continue;
                if (new FileInfo(file).Length > 4 * 1024 * 1024) throw new IOException("Zbyt duży plik konfiguracji AVD.");
                string text = File.ReadAllText(file);
                string encodedPhoneDir = (meta.SourcePhoneDir ?? "").Replace('\\', '/');
                string encodedSystemDir = (meta.SourceSystemDir ?? "").Replace('\\', '/');
                string encodedReady = ready.SystemPath.Replace('\\', '/');
                string encodedSdk = AndroidEngine.Sdk.Replace('\\', '/');
                // Each source path is replaced in both its backslash and forward-slash spellings.
                // The system folder is replaced before the SDK folder, so a system path lying
                // inside the old SDK is mapped whole to the ready system path.
                text = ReplaceInsensitive(text, meta.SourcePhoneDir, finalDir);
                text = ReplaceInsensitive(text, encodedPhoneDir, finalDir.Replace('\\', '/'));
                text = ReplaceInsensitive(text, meta.SourceSystemDir, ready.SystemPath);
                text = ReplaceInsensitive(text, encodedSystemDir, encodedReady);
                text = ReplaceInsensitive(text, meta.SourceSdk, AndroidEngine.Sdk);
                text = ReplaceInsensitive(text, (meta.SourceSdk ?? "").Replace('\\', '/'), encodedSdk);
                // The AVD name is replaced last, after the folder paths that may contain it.
                text = ReplaceInsensitive(text, meta.AvdName, newAvdName);
                // Only the config.ini directly inside the renamed AVD folder has its identity keys
                // forced. Other config.ini files keep the text edits alone.
                if (Path.GetFileName(file).Equals("config.ini", StringComparison.OrdinalIgnoreCase) && file.Equals(Path.Combine(dest, "config.ini"), StringComparison.OrdinalIgnoreCase))
                {
                    var lines = new List<string>(text.Replace("\r", "").Split('\n'));
                    SetIni(lines, "AvdId", newAvdName);
                    SetIni(lines, "avd.ini.displayname", restored.Name.Replace("\r", " ").Replace("\n", " "));
                    // The system image folder is set as an SDK-relative path built from the
                    // catalog's API and tag, which ValidateAndroidPaths accepts as relative.
                    SetIni(lines, "image.sysdir.1", "system-images/android-" + ready.Api + "/" + ready.Tag + "/x86_64/");
                    text = string.Join("\n", lines.ToArray());
                }
                File.WriteAllText(file, text, new UTF8Encoding(false));
            }
            // Run against the new roots, so any absolute path the rewrite did not map makes the
            // restore fail before registration.
            ValidateAndroidPaths(vm, finalDir, ready.SystemPath, AndroidEngine.Sdk);
        }
        /// <summary>
        /// Removes every line setting key, ignoring case and leading whitespace, then appends one
        /// line with the new value. This leaves the key set exactly once at the end of the list.
        /// </summary>
        private static void SetIni(List<string> lines, string key, string value)
        {
            for (int i = lines.Count - 1; i >= 0; i--) if (lines[i].TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) lines.RemoveAt(i);
            lines.Add(key + "=" + value);
        }
        /// <summary>
        /// Searches registered images with an .iso extension for one whose size and SHA-256 equal
        /// the single base entry. Size is compared first so most files are never hashed.
        /// </summary>
        private static string MatchingIso(VirtualBackupMetadata meta, System.Threading.CancellationToken cancel)
        {
            VirtualBackupFile want = meta.BaseFiles[0];
            foreach (SystemImage img in Store.Load().Images)
            {
                if (string.IsNullOrEmpty(img.FilePath) || !File.Exists(img.FilePath) || Path.GetExtension(img.FilePath).ToLowerInvariant() != ".iso") continue;
                NoReparseAncestors(img.FilePath);
                if (new FileInfo(img.FilePath).Length == want.Size && Hash(img.FilePath, cancel) == want.Sha256) return img.FilePath;
            }
            throw new IOException("ZIP nie zawiera ISO. Zarejestruj identyczne ISO o SHA-256 " + want.Sha256 + "; oryginalna ścieżka nie jest używana automatycznie.");
        }
        /// <summary>
        /// Restores a backup as a new stopped phone with a fresh id and leaves the source ZIP
        /// untouched. All hashes are verified before anything is registered. On failure, the
        /// finally block removes the work folder, the new phone folder and any image it imported.
        /// </summary>
        public static VirtualBackupResult Restore(string zipPath, Action<string, int> progress, System.Threading.CancellationToken cancel)
        {
            // Restores are serialized within this process, so id selection and system-folder moves
            // do not interleave.
            lock (restoreGate)
            {
            string work = null, finalDir = null; bool ok = false; IDisposable reservation = null;
            SystemImage addedImage = null;
            try
            {
                zipPath = Path.GetFullPath(zipPath); NoReparseAncestors(zipPath);
                work = Work();
                VirtualBackupManifest manifest;
                VirtualBackupMetadata meta;
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    long total;
                    Dictionary<string, ZipArchiveEntry> entries = CheckZip(zip, out total);
                    if (!entries.ContainsKey("manifest.json") || !entries.ContainsKey("metadata.json")) throw new IOException("Brak manifestu/metadanych kopii VM.");
                    // The manifest is read straight from the ZIP, with a 16 MiB limit, before any
                    // file is extracted.
                    manifest = Json().Deserialize<VirtualBackupManifest>(ReadLimited(entries["manifest.json"], 16 * 1024 * 1024));
                    ValidateManifest(manifest, entries);
                    // Room for twice the uncompressed total is required: once for extraction into
                    // work and once more for later copies.
                    Capacity(work, total, 2);
                    int i = 0;
                    // Files are extracted in manifest order. Each is written with CreateNew, must
                    // hold exactly the declared size and is re-hashed on disk before the next one.
                    foreach (VirtualBackupFile f in manifest.Files)
                    {
                        cancel.ThrowIfCancellationRequested();
                        string target = Target(work, f.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream s = entries[f.Path].Open())
                        using (FileStream o = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) Copy(s, o, f.Size, cancel);
                        // One mismatch aborts the restore before any phone is registered; finally
                        // then deletes the work folder.
                        if (Hash(target, cancel) != f.Sha256) throw new IOException("BŁĄD SHA-256: " + f.Path + ". Żaden telefon nie został zarejestrowany.");
                        i++; Say(progress, "Weryfikuję wszystkie pliki: " + f.Path, i * 65 / manifest.Files.Count);
                    }
                    if (new FileInfo(Path.Combine(work, "metadata.json")).Length > 1024 * 1024) throw new IOException("Zbyt duże metadane.");
                    // Metadata is parsed from the extracted, hash-checked copy and limited to 1
                    // MiB.
                    meta = Json().Deserialize<VirtualBackupMetadata>(File.ReadAllText(Path.Combine(work, "metadata.json")));
                }
                if (meta == null || meta.Format != 1 || meta.Phone == null || (meta.Phone.Kind != "android" && meta.Phone.Kind != "image"))
                    throw new IOException("Kopia fizycznego telefonu/VPS lub nieobsługiwany format jest niedozwolony.");
                CheckBaseFiles(meta.BaseFiles);
                // The stored id must still pass ValidId because it is used below to check the AVD
                // name.
                ValidId(meta.Phone.Id);
                string vm = Path.Combine(work, "vm");
                // Android requires VM files. An image phone may have none, so the folder is
                // created to receive the system image copy.
                if (meta.Phone.Kind == "android" && (!Directory.Exists(vm) || Inventory(vm).Count == 0)) throw new IOException("Brak trwałych dysków VM w ZIP.");
                Directory.CreateDirectory(vm);
                foreach (string file in Inventory(vm))
                {
                    if (Transient(Path.GetFileName(file))) throw new IOException("Kopia zawiera niedozwolony stan procesu.");
                }
                // No extracted disk may depend on a backing file, in the VM area or in the
                // included system.
                VerifyStandalone(vm);
                if (Directory.Exists(Path.Combine(work, "system"))) VerifyStandalone(Path.Combine(work, "system"));

                // The serialize and deserialize round trip gives a separate Phone object, so
                // meta.Phone keeps its original id for the AVD name check below.
                var restored = Json().Deserialize<Phone>(Json().Serialize(meta.Phone));
                // New ids are drawn until neither a folder nor a stored phone uses them.
                do { restored.Id = Store.NewId(); finalDir = Path.Combine(AppPaths.Phones, restored.Id); } while (Directory.Exists(finalDir) || Store.GetPhone(restored.Id) != null);
                // Reserving the new id keeps the phone from being started while its files are
                // still being moved in.
                if (!TryReserveStart(restored.Id, out reservation)) throw new IOException("Nowy identyfikator jest zajęty.");
                restored.Name = (restored.Name ?? "Telefon") + " — odtworzony";
                // Connection and display fields from the source phone are cleared so the restored
                // phone does not inherit them.
                restored.Serial = ""; restored.Host = ""; restored.Port = 0; restored.VncDisplay = 0; restored.RemoteUrl = "";
                restored.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                restored.Notes = (restored.Notes ?? "") + "\r\nOdtworzono z kopii VM " + meta.CreatedUtc + ". " + meta.EngineRequirements;
                restored.SystemImageId = "";
                SystemImage systemImage = null;
                if (restored.Kind == "android")
                {
                    ReadySystem ready = ExactSystem(restored.OSVariant);
                    // The recorded AVD name must match the pattern Backup used for the source id,
                    // and every source folder needed by RebaseAndroid must be present.
                    if (meta.AvdName != "xphone_" + meta.Phone.Id || string.IsNullOrEmpty(meta.SourcePhoneDir) || string.IsNullOrEmpty(meta.SourceSystemDir) || string.IsNullOrEmpty(meta.SourceSdk))
                        throw new IOException("Nieprawidłowe ścieżki źródłowego AVD.");
                    bool hasUserData = false;
                    foreach (string file in Inventory(vm))
                        if (Path.GetFileName(file).StartsWith("userdata", StringComparison.OrdinalIgnoreCase) && new FileInfo(file).Length > 0) hasUserData = true;
                    if (!hasUserData) throw new IOException("Brak trwałego userdata w odtwarzanym AVD.");
                    RebaseAndroid(vm, finalDir, meta, restored);
                    using (var setup = new System.Threading.Mutex(false, "Local\\XPhoneSDKSetup"))
                    {
                        // Waits up to one second for the named setup mutex and holds it while the
                        // system folder is compared or moved in. It is released in finally only if
                        // it was acquired.
                        bool setupLock = false; try { try { setupLock = setup.WaitOne(1000); } catch (System.Threading.AbandonedMutexException) { setupLock = true; } if (!setupLock) throw new IOException("Inne okno instaluje SDK; spróbuj po jego zakończeniu.");
                        NoReparseAncestors(ready.SystemPath);
                        // An existing system folder is never replaced: it must match the recorded
                        // base files exactly, or the restore fails.
                        if (Directory.Exists(ready.SystemPath)) CompatibleBase(ready.SystemPath, meta.BaseFiles, cancel);
                        else
                        {
                            if (!meta.SystemIncluded) throw new IOException("Brak wymaganego systemu " + restored.OSVariant + ". ZIP nie zawiera bazy. " + meta.EngineRequirements);
                            string staged = Path.Combine(work, "system");
                            CompatibleBase(staged, meta.BaseFiles, cancel);
                            // When the system is missing, the staged copy from the ZIP is verified
                            // against the base list and then moved into place whole.
                            cancel.ThrowIfCancellationRequested(); Directory.CreateDirectory(Path.GetDirectoryName(ready.SystemPath)); Directory.Move(staged, ready.SystemPath);
                        } } finally { if (setupLock) setup.ReleaseMutex(); }
                    }
                }
                else
                {
                    if (meta.SystemExtension != ".iso" && meta.SystemExtension != ".qcow2" && meta.SystemExtension != ".raw" && meta.SystemExtension != ".img") throw new IOException("Nieobsługiwane rozszerzenie systemu QEMU.");
                    // The recorded system path must be system/system plus the extension, with
                    // exactly one base entry, as Backup writes it.
                    if (meta.SystemFile != "system/system" + meta.SystemExtension || meta.BaseFiles.Count != 1) throw new IOException("Nieprawidłowy manifest obrazu QEMU.");
                    string imagePath;
                    // Without an included image, only an ISO can be supplied, taken from an
                    // identical registered image.
                    if (meta.SystemIncluded) imagePath = Target(work, meta.SystemFile);
                    else { if (meta.SystemExtension != ".iso") throw new IOException("Brak aktywnego dysku QEMU w kopii."); imagePath = MatchingIso(meta, cancel); }
                    if (!File.Exists(imagePath)) throw new IOException("Brak obrazu systemu QEMU.");
                    // An ISO is checked against the recorded size and hash even when it came from
                    // the ZIP.
                    if (meta.SystemExtension == ".iso" && (new FileInfo(imagePath).Length != meta.BaseFiles[0].Size || Hash(imagePath, cancel) != meta.BaseFiles[0].Sha256))
                        throw new IOException("ISO nie odpowiada wymaganiom metadanych.");
                    if (meta.SystemExtension == ".iso" && !File.Exists(Path.Combine(vm, "disk.qcow2"))) throw new IOException("Brak własnego dysku QEMU.");
                    string storeRel = "restored-system-" + restored.Id + "/system" + meta.SystemExtension;
                    // The image is copied into a subfolder of vm named with the new id. Its
                    // recorded path is built under finalDir, where vm will be moved.
                    string storeFile = Target(vm, storeRel);
                    PortableCopy(imagePath, storeFile, cancel);
                    systemImage = new SystemImage { Id = Store.NewId(), Name = restored.Name + " — system", Kind = meta.SystemExtension.TrimStart('.'), FilePath = Target(finalDir, storeRel), SizeBytes = new FileInfo(storeFile).Length, AddedAt = restored.CreatedAt, OwnedFile = false };
                    restored.SystemImageId = systemImage.Id;
                }
                cancel.ThrowIfCancellationRequested();
                Say(progress, "Rejestruję nowy telefon bez uruchamiania…", 90);
                // The checked VM folder becomes the phone folder in one move, after all
                // verification and rewriting are done.
                NoReparseAncestors(finalDir); Directory.CreateDirectory(AppPaths.Phones); Directory.Move(vm, finalDir);
                // The store imports the image from its final path, and its returned id replaces
                // the one prepared above.
                if (systemImage != null) { addedImage = Store.ImportImage(systemImage.FilePath); restored.SystemImageId = addedImage.Id; }
                // ok is set only after the phone is added, so any earlier failure makes finally
                // remove the image and the phone folder.
                Store.AddPhone(restored); ok = true;
                Say(progress, "Odtworzono jako nowy, zatrzymany telefon.", 100);
                return new VirtualBackupResult { Phone = restored, ArchivePath = zipPath, Report = "Odtworzono jako NOWY telefon: " + restored.Name + " (" + restored.Id + "). Wszystkie " +
                    manifest.Files.Count + " pliki zweryfikowano SHA-256 przed rejestracją. Oryginał i ZIP pozostają bez zmian.\r\n" + meta.EngineRequirements + "\r\nSilnik nie został uruchomiony ani zainstalowany. Bazowy Android instalowany jest wyłącznie do nieistniejącego folderu; istniejące pakiety muszą być identyczne. Zachowano licencje w archiwum; sama kopia nie udziela prawa do publicznej redystrybucji. Manifest nie jest podpisem — ufaj źródłu ZIP. Nie jest to klon fizycznego telefonu." };
            }
            finally { if (reservation != null) reservation.Dispose(); Cleanup(work); if (!ok) { if (addedImage != null) try { Store.DeleteImage(addedImage.Id, false); } catch { } if (finalDir != null) Cleanup(finalDir); } }
            } // restoreGate
        }
    }
}
