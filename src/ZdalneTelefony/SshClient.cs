/*
 * Runs remote commands and uploads files through the OpenSSH ssh.exe and scp.exe clients, turning
 * each process run into an SshResult with captured output and exit code. Run, UploadFile and the
 * two remote query helpers all build their arguments from a VpsConnection through Target and
 * Options and then go through Exec. RemoteSha256 and RemoteFileSize parse the command output and,
 * on failure, hand back the best error text through an out parameter. Any path embedded in a
 * remote command is wrapped by ShellQuote first.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace ZdalneTelefony
{
    /// <summary>
    /// Code is the process exit code, or -1 when the process could not start or timed out.
    /// </summary>
    public class SshResult { public string Stdout = ""; public string Stderr = ""; public int Code; }

    // OpenSSH client (ssh.exe / scp.exe from PATH) in BatchMode: no prompts, the key comes from ssh-agent or the
    // connection's key file; no password is ever kept.
    public static class SshClient
    {
        public static SshResult Run(VpsConnection conn, string command)
        {
            // A timeout of -1 makes WaitForExit wait with no limit, so a remote command is never
            // killed.
            return Exec("ssh.exe", Options(conn, "-p") + " " + Theme.Quote(Target(conn)) + " " + Theme.Quote(command), -1);
        }

        public static SshResult UploadFile(VpsConnection conn, string localPath, string remotePath, int timeoutMs)
        {
            // The mkdir step runs only when the last slash is past index 0. For "/srv/a/b.img" it
            // runs mkdir -p '/srv/a'. For "/b.img" or a bare "b.img" it is skipped.
            int slash = remotePath.LastIndexOf('/');
            if (slash > 0)
            {
                SshResult made = Run(conn, "mkdir -p " + ShellQuote(remotePath.Substring(0, slash)));
                // A failed mkdir is returned as is, so scp is never tried against a missing
                // folder.
                if (made.Code != 0) return made;
            }
            return Exec("scp.exe", Options(conn, "-P") + " " + Theme.Quote(localPath) + " " + Theme.Quote(Target(conn) + ":" + remotePath), timeoutMs);
        }

        public static string RemoteSha256(VpsConnection conn, string path, out string message)
        {
            SshResult r = Run(conn, "sha256sum " + ShellQuote(path));
            // sha256sum prints the hash, then spaces, then the path, so the first space-separated
            // token is the hash; it is lowercased so comparisons ignore case.
            string hash = r.Stdout.Trim().Split(' ')[0].ToLowerInvariant();
            // Requiring 64 characters rejects empty or unexpected output even when the exit code
            // is 0.
            if (r.Code == 0 && hash.Length == 64) { message = ""; return hash; }
            message = Message(r, "sha256sum");
            return null;
        }

        public static long RemoteFileSize(VpsConnection conn, string path, out string message)
        {
            // Redirecting the file into wc -c prints only the byte count, without the file name,
            // so the whole trimmed output parses as a number.
            SshResult r = Run(conn, "wc -c < " + ShellQuote(path));
            long size;
            if (r.Code == 0 && long.TryParse(r.Stdout.Trim(), out size)) { message = ""; return size; }
            message = Message(r, "wc -c");
            return -1;
        }

        private static string Target(VpsConnection conn)
        {
            // With no user set, ssh falls back to its own default user for the host.
            return string.IsNullOrEmpty(conn.User) ? conn.Host : conn.User + "@" + conn.Host;
        }

        private static string Options(VpsConnection conn, string portFlag)
        {
            // scp takes the port as -P while ssh takes -p, so callers pass the flag. The trailing
            // "--" ends the option list so the target or paths after it are never read as options.
            string options = "-o BatchMode=yes " + portFlag + " " + conn.Port;
            if (!string.IsNullOrWhiteSpace(conn.KeyPath)) options += " -i " + Theme.Quote(conn.KeyPath);
            return options + " --";
        }

        // A single-quoted word for the remote POSIX shell.
        private static string ShellQuote(string value)
        {
            // Each embedded quote closes the string, adds an escaped quote and reopens it. For
            // example, O'Brien becomes 'O'\''Brien'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        private static string Message(SshResult r, string what)
        {
            string text = r.Stderr.Trim();
            // Stderr is preferred; only when it is empty does the message fall back to the command
            // name and exit code, e.g. "wc -c: kod 1".
            return text.Length > 0 ? text : what + ": kod " + r.Code;
        }

        private static SshResult Exec(string program, string arguments, int timeoutMs)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            Process process;
            // A Win32Exception here usually means the program is not on PATH; it becomes a result
            // with Code -1 instead of propagating.
            try { process = Process.Start(info); }
            catch (System.ComponentModel.Win32Exception ex) { return new SshResult { Stderr = "Nie można uruchomić " + program + " (klient OpenSSH w PATH): " + ex.Message, Code = -1 }; }
            using (process)
            {
                // Closing stdin right away means a remote command that reads input sees
                // end-of-file rather than waiting forever.
                process.StandardInput.Close();
                // Both streams are read asynchronously at once, so a child that fills one pipe
                // buffer cannot block while the other is being read.
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch { }
                    // After Kill the stream reads finish, so the partial output is kept. Integer
                    // division puts e.g. 90000 ms as "90 s".
                    return new SshResult { Stdout = stdout.Result, Stderr = stderr.Result + "Przekroczono czas (" + timeoutMs / 1000 + " s)." + Environment.NewLine, Code = -1 };
                }
                // This second, unbounded wait lets redirected output finish before ExitCode and
                // the stream results are read.
                process.WaitForExit();
                return new SshResult { Stdout = stdout.Result, Stderr = stderr.Result, Code = process.ExitCode };
            }
        }
    }
}
