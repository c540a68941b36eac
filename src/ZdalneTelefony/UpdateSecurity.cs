/*
 * Gates every step of a self-update. RequireSha256 and ValidateRemote check inputs; OpenRemote
 * follows redirects by hand and revalidates each hop against the single allowed HTTPS host and
 * path prefix. ReadManifest and DownloadPackage read a local file or a remote response under fixed
 * size caps, and ValidateVersion accepts only a strictly newer version. ExtractPackage unpacks
 * only allow-listed entries into a staging folder, then checks the executable's SHA-256 and
 * assembly version. InstallScript builds a PowerShell script that copies that staging folder over
 * the application root, keeping backups and rolling back on failure.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    public static class UpdateSecurity
    {
        public const string ManifestUrl = "https://downloads.example/updates/manifest.json";
        /// <summary>
        /// Accepts exactly 64 hexadecimal characters in either case. A null or 63-character string
        /// fails the length test before the character loop runs.
        /// </summary>
        public static void RequireSha256(string hash) { if (hash == null || hash.Length != 64) throw new IOException("Brak poprawnej sumy SHA-256. Operacja została przerwana."); foreach (char c in hash) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) throw new IOException("Nieprawidłowa suma SHA-256. Operacja została przerwana."); }
        /// <summary>
        /// Every condition must hold: https scheme, default port, the fixed host compared
        /// case-insensitively, no user info, no fragment, and a path beginning with "/updates/"
        /// compared case-sensitively, so "/Updates/x" is rejected. The query string is not checked.
        /// </summary>
        public static Uri ValidateRemote(string location) { Uri uri; if (!Uri.TryCreate(location, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || !string.Equals(uri.Host, "downloads.example", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) || !uri.AbsolutePath.StartsWith("/updates/", StringComparison.Ordinal)) throw new IOException("Aktualizacje muszą pochodzić z https://downloads.example/updates/."); return uri; }
        /// <summary>
        /// Automatic redirects are off so each Location, resolved against the current URI, passes
        /// ValidateRemote again. Iterations 0 to 3 may follow a 3xx, and a 3xx on iteration 4
        /// throws, so at most four redirects are followed. Any status other than 200 is refused,
        /// including other 2xx codes. The caller owns and must dispose the returned response. The
        /// TLS 1.2 flag is added to the process-wide setting.
        /// </summary>
        public static HttpWebResponse OpenRemote(string location) { Uri uri = ValidateRemote(location); ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; for (int redirect = 0; redirect <= 4; redirect++) { HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri); request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "ElvoVel-Updater/1.2.4"; HttpWebResponse response = (HttpWebResponse)request.GetResponse(); int status = (int)response.StatusCode; if (status >= 300 && status < 400) { string next = response.Headers["Location"]; response.Dispose(); if (redirect == 4 || String.IsNullOrEmpty(next)) throw new IOException("Nieprawidłowe przekierowanie aktualizacji."); uri = ValidateRemote(new Uri(uri, next).AbsoluteUri); continue; } if (status != 200) { response.Dispose(); throw new IOException("Serwer aktualizacji nie zwrócił pliku."); } return response; } throw new IOException("Zbyt wiele przekierowań aktualizacji."); }
        /// <summary>
        /// An existing local path is size-checked by file length and read directly. Otherwise the
        /// body is fetched through OpenRemote, capped by CopyBounded, and decoded as UTF-8.
        /// </summary>
        public static string ReadManifest(string location) { if (File.Exists(location)) { if (new FileInfo(location).Length > 64 * 1024L) throw new IOException("Manifest jest zbyt duży."); return File.ReadAllText(location); } using (HttpWebResponse response = OpenRemote(location)) using (Stream stream = response.GetResponseStream()) using (MemoryStream bytes = new MemoryStream()) { CopyBounded(stream, bytes, 64 * 1024L); return Encoding.UTF8.GetString(bytes.ToArray()); } }
        /// <summary>
        /// The running total is checked before each write, so with a limit of 65536 exactly 65536
        /// bytes pass and 65537 throw, leaving earlier chunks already written to output.
        /// </summary>
        private static void CopyBounded(Stream input, Stream output, long maximum) { byte[] buffer = new byte[64 * 1024]; long total = 0; int count; while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { total += count; if (total > maximum) throw new IOException("Plik przekracza dozwolony rozmiar."); output.Write(buffer, 0, count); } }
        /// <summary>
        /// When the manifest came from a local file, a relative package path is resolved against
        /// the manifest's folder. If that file is absent, the code falls through to a remote
        /// download. File.Copy without overwrite throws if destination exists, while File.Create
        /// truncates it.
        /// </summary>
        public static void DownloadPackage(string origin, string package, string destination) { if (File.Exists(origin)) { string local = package; if (!Path.IsPathRooted(local) && !Uri.IsWellFormedUriString(local, UriKind.Absolute)) local = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(origin)), local); if (File.Exists(local)) { if (new FileInfo(local).Length > 100 * 1024L * 1024L) throw new IOException("Pakiet przekracza 100 MB."); File.Copy(local, destination, false); return; } } using (HttpWebResponse response = OpenRemote(package)) using (Stream input = response.GetResponseStream()) using (FileStream output = File.Create(destination)) CopyBounded(input, output, 100 * 1024L * 1024L); }
        /// <summary>
        /// Equal versions are rejected as well as older ones: "1.2.4" against a current 1.2.4
        /// throws, as does an unparsable string.
        /// </summary>
        public static void ValidateVersion(string version, Version current) { Version parsed; if (!Version.TryParse(version, out parsed) || parsed <= current) throw new IOException("Aktualizacja musi mieć nowszą wersję niż zainstalowana aplikacja."); }
        public static void ExtractPackage(string zip, string stage, string version, string exeSha256)
        {
            RequireSha256(exeSha256);
            // The trailing separator keeps the prefix check from matching a sibling folder such as
            // "stage2" when stage is "stage".
            string root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
            HashSet<string> paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Directory.CreateDirectory(stage);
            long uncompressed=0;
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                if (archive.Entries.Count > 1000) throw new IOException("Zbyt wiele plików w pakiecie.");
                foreach (ZipArchiveEntry item in archive.Entries)
                {
                    // Entries with an empty Name are directory records and are skipped.
                    if (String.IsNullOrEmpty(item.Name)) continue; // Do not trust ZIP directory metadata; create only required directories.
                    // Backslashes are normalised before the allow-list match. The match itself
                    // uses case-sensitive ==, while the duplicate set ignores case.
                    string path = item.FullName.Replace('\\', '/');
                    bool allowed = path == "XPhone.exe" || path == "XPhone.exe.config" || path == "README.md" || path == "assets/xphone-icon.png" || path == "assets/xphone-native.png" || path == "assets/xphone.ico";
                    string destination = Path.GetFullPath(Path.Combine(stage, path));
                    // Declared uncompressed lengths are summed cumulatively, so the 200 MiB cap
                    // applies to the whole package, not to each entry.
                    uncompressed += item.Length;
                    // Any disallowed name, a colon, a case-insensitive duplicate, a destination
                    // outside root, or an exceeded total aborts the whole extraction. Files
                    // already extracted stay in the staging folder.
                    if (!allowed || path.IndexOf(':') >= 0 || !paths.Add(path) || !destination.StartsWith(root, StringComparison.OrdinalIgnoreCase) || uncompressed > 200L * 1024L * 1024L) throw new IOException("Pakiet zawiera niedozwolony plik lub rozmiar: " + path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    item.ExtractToFile(destination, false);
                }
            }
            string exe = Path.Combine(stage, "XPhone.exe");
            if (!File.Exists(exe)) throw new IOException("Pakiet nie zawiera XPhone.exe.");
            // The hash is checked on the extracted file, not on the ZIP.
            ToolSetup.VerifySha256(exe, exeSha256);
            // The assembly version must equal the manifest version exactly. new Version throws if
            // the manifest string does not parse.
            if (System.Reflection.AssemblyName.GetAssemblyName(exe).Version != new Version(version)) throw new IOException("Wersja programu jest niezgodna z manifestem.");
        }
        /// <summary>
        /// Builds a single-quoted PowerShell literal and doubles embedded quotes, so a'b becomes
        /// 'a''b'.
        /// </summary>
        private static string PS(string text) { return "'" + text.Replace("'", "''") + "'"; }
        /// <summary>
        /// The script polls the process id once per second up to 60 times and aborts if the process
        /// still runs. For each staged file it saves any existing target into the backup mirror,
        /// records the change, then copies the staged file. It writes files.json and starts the
        /// executable. On any error it restores saved copies, deletes newly added files and
        /// rethrows. The relative path is cut at stage length plus one, so stage is expected
        /// without a trailing separator.
        /// </summary>
        public static string InstallScript(string root, string stage, string backup, int processId) { return "$ErrorActionPreference='Stop'\n$appPid=" + processId + "\n$appRoot=" + PS(root) + "\n$stage=" + PS(stage) + "\n$backup=" + PS(backup) + "\nfor($i=0;$i -lt 60;$i++){if(!(Get-Process -Id $appPid -ErrorAction SilentlyContinue)){break};Start-Sleep -Seconds 1}\nif(Get-Process -Id $appPid -ErrorAction SilentlyContinue){throw 'Aplikacja nadal działa. Aktualizacja przerwana.'}\n$changed=@();New-Item -ItemType Directory -Force -Path $backup|Out-Null\ntry {\nGet-ChildItem -LiteralPath $stage -Recurse -File|ForEach-Object{\n$rel=$_.FullName.Substring($stage.Length+1);$dest=Join-Path $appRoot $rel;$saved=Join-Path $backup $rel\n$existed=Test-Path -LiteralPath $dest; if($existed){New-Item -ItemType Directory -Force -Path (Split-Path -Parent $saved)|Out-Null;Copy-Item -LiteralPath $dest -Destination $saved}\n$changed+=@{Path=$dest;Saved=$saved;Existed=$existed};New-Item -ItemType Directory -Force -Path (Split-Path -Parent $dest)|Out-Null;Copy-Item -LiteralPath $_.FullName -Destination $dest -Force\n}\n$changed|ConvertTo-Json|Set-Content -LiteralPath (Join-Path $backup 'files.json') -Encoding UTF8\nStart-Process -FilePath (Join-Path $appRoot 'XPhone.exe') -WorkingDirectory $appRoot -WindowStyle Normal\n} catch { $failure=$_;foreach($item in $changed){if($item.Existed){Copy-Item -LiteralPath $item.Saved -Destination $item.Path -Force}else{Remove-Item -LiteralPath $item.Path -Force -ErrorAction SilentlyContinue}};throw $failure }\n"; }
    }

}
