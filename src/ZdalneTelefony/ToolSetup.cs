/*
 * Fetches and installs external tools. Curl downloads over HTTPS with curl.exe into a ".part" file
 * and moves it into place only when curl succeeds. ExpandZip checks that every archive entry
 * resolves inside the destination before extracting anything. InstallQemu downloads the QEMU
 * installer if needed, checks its SHA-256 against the pinned constant, deleting it on mismatch,
 * and then runs it silently into Tools/qemu.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;

namespace ZdalneTelefony
{
    public static class ToolSetup
    {
        public const string PlatformToolsUrl = "https://dl.google.com/android/repository/platform-tools-latest-windows.zip";
        public const string ScrcpyUrl = "https://github.com/Genymobile/scrcpy/releases/download/v5.0.1/scrcpy-win64-v5.0.1.zip";
        public const string QemuUrl = "https://qemu.weilnetz.de/w64/qemu-w64-setup-20260811.exe";
        /// <summary>
        /// Compared case-insensitively with the lowercase hex string produced by Sha256File.
        /// </summary>
        public const string QemuSha256 = "f98a8aeb5f7faea9765b6dee28316c266cd179d80354a2fed8e50176f9a2e59f";
        public const string ScrcpySha256 = "b12a2c4ee8be317422451fc7dcf8ee20a71b5ea7ef9ad73ddd825a25316227a5";

        /// <summary>
        /// Rejects relative URLs, schemes other than https and URLs with user info before curl
        /// runs; the curl flags also allow only https redirects. The method waits for curl with no
        /// timeout of its own, while --max-time limits the transfer to 900 s. It returns curl's
        /// exit code, and on 0 an existing dest is replaced.
        /// </summary>
        public static int Curl(string url, string dest)
        {
            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != "https" || !string.IsNullOrEmpty(parsed.UserInfo))
                throw new IOException("Narzędzia można pobierać tylko przez HTTPS.");
            string part = dest + ".part";
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "curl.exe";
            psi.Arguments = "--location --fail --retry 2 --proto =https --proto-redir =https " +
                            "--connect-timeout 30 --max-time 900 -o " + Theme.Quote(part) + " " + Theme.Quote(url);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            Process p = Process.Start(psi);
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            }
            return p.ExitCode;
        }

        public static void ExpandZip(string zip, string dest)
        {
            Directory.CreateDirectory(dest);
            string root = Path.GetFullPath(dest);

            // Walidacja przed rozpakowaniem: żadna ścieżka nie może wyjść poza folder roboczy.
            using (ZipArchive probe = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry entry in probe.Entries)
                {
                    // An entry such as "../x" resolves outside root and throws before any file is
                    // written. The separator check stops a sibling folder whose name merely starts
                    // with root's name from passing.
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                        !target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Archiwum zawiera niebezpieczną ścieżkę: " + entry.FullName);
                }
            ZipFile.ExtractToDirectory(zip, dest);
        }

        /// <summary>
        /// Returns early when QEMU is already found. An existing installer of at least 1,000,000
        /// bytes is reused and hash-checked like a fresh download. The installer gets up to 180 s,
        /// and success is judged by finding QEMU afterwards, not by the installer's exit code.
        /// </summary>
        public static string InstallQemu()
        {
            AppPaths.Ensure();
            if (ToolLocator.FindQemu() != null) return "QEMU jest juz gotowe.";
            string setup = Path.Combine(AppPaths.Tools, "qemu-setup.exe");
            if (!File.Exists(setup) || new FileInfo(setup).Length < 1000000)
            {
                Log.Write("Pobieram QEMU");
                int code = Curl(QemuUrl, setup);
                if (code != 0) throw new InvalidOperationException("Pobieranie QEMU nie powiodlo sie (kod " + code + ").");
            }
            try { VerifySha256(setup, QemuSha256); }
            catch { try { File.Delete(setup); } catch { } throw; }
            string target = Path.Combine(AppPaths.Tools, "qemu");
            Directory.CreateDirectory(target);
            string log = Path.Combine(AppPaths.Tools, "qemu-install.log");
            Process p = Process.Start(new ProcessStartInfo {
                FileName = setup,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=" + Theme.Quote(target) + " /LOG=" + Theme.Quote(log),
                UseShellExecute = false, CreateNoWindow = true
            });
            if (!p.WaitForExit(180000)) throw new InvalidOperationException("Instalator QEMU trwa zbyt dlugo.");
            if (ToolLocator.FindQemu() == null) throw new InvalidOperationException("Instalator QEMU nie wgral programu. Kod " + p.ExitCode + ". Sprawdz, czy Windows nie czekal na zgode administratora.");
            return "QEMU zainstalowane.";
        }

        public static void VerifySha256(string path, string expected)
        {
            // The expected value is passed to UpdateSecurity.RequireSha256 before the file is
            // hashed.
            UpdateSecurity.RequireSha256(expected); string actual = Sha256File(path);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("Suma SHA-256 pliku jest niezgodna. Instalacja została przerwana.");
        }
        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (FileStream f = File.OpenRead(path))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(f); StringBuilder b = new StringBuilder(hash.Length * 2);
                foreach (byte x in hash) b.Append(x.ToString("x2")); return b.ToString();
            }
        }
    }
}
