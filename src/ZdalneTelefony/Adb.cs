/*
 * Runs the adb tool found by ToolLocator as a hidden child process and turns its text output into
 * results for the rest of the program. RunText is the single place that starts adb; every other
 * method builds an argument string, calls it with its own timeout, and then parses stdout, lists
 * devices, or checks a connect reply. Endpoint and IsUsb decide from a Phone's Kind, Host and
 * Serial which address adb should target, and HostPort formats network addresses in adb's
 * host:port form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZdalneTelefony
{
    /// <summary>Wywołania adb.exe z folderu tools/platform-tools.</summary>
    public static class Adb
    {
        /// <summary>
        /// Returns adb's stdout and puts the trimmed stderr in err. When adb cannot be found or
        /// does not exit in time, it returns "" and err holds a user message instead. Callers only
        /// see those failures through err.
        /// </summary>
        public static string RunText(string args, int timeoutMs, out string err)
        {
            err = "";
            string adb = ToolLocator.FindAdb();
            if (adb == null) { err = "Brak ADB. Pobierz narzędzia w Ustawieniach."; return ""; }
            ProcessStartInfo psi = new ProcessStartInfo(adb, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.WorkingDirectory = Path.GetDirectoryName(adb);
            using (Process p = Process.Start(psi))
            {
                string stdout = "", stderr = "";
                // Both streams are read on their own threads at the same time. If one pipe filled
                // while nothing read it, adb would block on the write, never exit, and the wait
                // below would time out.
                Thread readErr = new Thread(() => { try { stderr = p.StandardError.ReadToEnd(); } catch { } }) { IsBackground = true };
                readErr.Start();
                Thread readOut = new Thread(() => { try { stdout = p.StandardOutput.ReadToEnd(); } catch { } }) { IsBackground = true };
                readOut.Start();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    // The timeout is shown in whole seconds by integer division, so 10000 ms gives
                    // "10 s" and 2500 ms gives "2 s".
                    err = "ADB nie odpowiedział w " + (timeoutMs / 1000) + " s.";
                    return "";
                }
                // Each reader gets at most 2 s to finish after the process exits, so a stuck
                // stream cannot hang the caller.
                readOut.Join(2000); readErr.Join(2000);
                err = stderr.Trim();
                return stdout;
            }
        }

        /// <summary>
        /// Parses "devices -l" into one AdbDevice per line. Errors are ignored, so a missing adb or
        /// a timeout gives an empty list.
        /// </summary>
        public static List<AdbDevice> Devices()
        {
            List<AdbDevice> devices = new List<AdbDevice>();
            string err;
            string text = RunText("devices -l", 10000, out err);
            foreach (string raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Skips the header line, daemon notices starting with "*", and any line with fewer
                // than two tokens (serial and state).
                if (parts.Length < 2 || raw.StartsWith("List of devices") || raw.StartsWith("*")) continue;
                AdbDevice device = new AdbDevice { Serial = parts[0], State = parts[1] };
                foreach (string part in parts)
                    if (part.StartsWith("model:")) device.Model = part.Substring(6).Replace('_', ' ');
                devices.Add(device);
            }
            return devices;
        }

        public static bool Connect(string host, int port, out string message)
        {
            string err;
            // When adb prints nothing, message falls back to the error text, so the caller always
            // has something to show.
            string output = RunText("connect " + Theme.Quote(HostPort(host, port)), 15000, out err).Trim();
            message = string.IsNullOrEmpty(output) ? err : output;
            // Success is decided only by the reply prefix; an address that is already connected
            // also counts as connected.
            return output.StartsWith("connected to") || output.StartsWith("already connected to");
        }

        public static void Disconnect(string host, int port)
        {
            string err;
            RunText("disconnect " + Theme.Quote(HostPort(host, port)), 10000, out err);
        }

        private static string HostPort(string host, int port)
        {
            host = (host ?? "").Trim();
            return (host.IndexOf(':') >= 0 && !host.StartsWith("[") ? "[" + host + "]" : host) + ":" + (port <= 0 ? 5555 : port);
        }

        /// <summary>host:port dla telefonu w sieci, w przeciwnym razie numer seryjny (USB, emulator).</summary>
        public static string Endpoint(Phone phone)
        {
            if (phone == null) return "";
            // Any kind except "android" that has a host uses host:port. An "android" phone always
            // uses its Serial, even when Host is set.
            if (phone.Kind != "android" && !string.IsNullOrWhiteSpace(phone.Host)) return HostPort(phone.Host, phone.Port);
            return phone.Serial ?? "";
        }

        public static bool IsUsb(Phone phone)
        {
            return phone != null && phone.Kind == "adb" && string.IsNullOrWhiteSpace(phone.Host) &&
                !string.IsNullOrEmpty(phone.Serial) && phone.Serial.IndexOf(':') < 0 && !phone.Serial.StartsWith("emulator-");
        }

        public static string Install(string serial, string apk, out string err)
        {
            // "install -r" replaces an existing copy of the app. The call allows 5 minutes and
            // returns adb's raw output without deciding whether the install succeeded.
            return RunText("-s " + Theme.Quote(serial) + " install -r " + Theme.Quote(apk), 300000, out err);
        }

        public static void ReadScreenSize(string serial, out int width, out int height)
        {
            // Both values stay 0 when adb fails or prints no WxH pair.
            width = 0; height = 0;
            string err;
            string text = RunText("-s " + Theme.Quote(serial) + " shell wm size", 10000, out err);
            // Every match overwrites the previous one, so the last size printed wins. When "wm
            // size" shows both a physical and an override size, the override is reported.
            foreach (Match m in Regex.Matches(text, @"(\d+)x(\d+)"))
            {
                width = int.Parse(m.Groups[1].Value);
                height = int.Parse(m.Groups[2].Value);
            }
        }
    }
}
