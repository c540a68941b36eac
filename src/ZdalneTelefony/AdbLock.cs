/*
 * Drives a phone's lock screen over ADB. It checks that the selected device reports the "device"
 * state, wakes it, and swipes up to reveal the PIN pad. SubmitPin then types the PIN through its
 * own adb shell, so the digits travel only through stdin. The caller's PIN buffer is wiped
 * whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ZdalneTelefony
{
    // Automatyzacja ekranu blokady przez ADB: PIN trafia do procesu adb shell przez jego stdin.
    public static class AdbLock
    {
        /// <summary>
        /// Accepts 4 to 16 ASCII digits; null, "123" or "12a4" give false.
        /// </summary>
        public static bool IsValidPin(string pin)
        {
            if (pin == null || pin.Length < 4 || pin.Length > 16) return false;
            foreach (char c in pin) if (c < '0' || c > '9') return false;
            return true;
        }

        public static void RequireDevice(string serial)
        {
            if (string.IsNullOrWhiteSpace(serial)) throw new InvalidOperationException("Najpierw podłącz i wybierz telefon.");
            string err;
            // The trimmed get-state output must be exactly "device"; any other text, including
            // empty output, throws.
            string state = Adb.RunText("-s " + Theme.Quote(serial) + " get-state", 8000, out err).Trim();
            if (state != "device") throw new InvalidOperationException("Telefon nie jest gotowy w ADB. Sprawdź kabel/sieć i zatwierdź debugowanie USB na telefonie.");
        }

        private static void Command(string serial, string command)
        {
            string err;
            Adb.RunText("-s " + Theme.Quote(serial) + " shell " + command, 10000, out err);
            // Stdout is ignored; only non-blank stderr is treated as a rejection.
            if (!string.IsNullOrWhiteSpace(err)) throw new InvalidOperationException("Telefon nie przyjął polecenia. Sprawdź połączenie i uprawnienia sterowania przez ADB.");
        }

        public static void Wake(string serial)
        {
            // Every wake checks the device state first, so a disconnected phone throws before any
            // key is sent.
            RequireDevice(serial);
            Command(serial, "input keyevent 224");
        }

        public static void ShowPinScreen(string serial)
        {
            Wake(serial);
            Thread.Sleep(400);
            int width, height;
            Adb.ReadScreenSize(serial, out width, out height);
            // Implausible sizes fall back to 1080x2400, giving a 280 ms swipe from (540, 2160) up
            // to (540, 960), that is from 90% to 40% of the height on the centre line.
            if (width < 200 || height < 200) { width = 1080; height = 2400; }
            Command(serial, "input swipe " + (width / 2) + " " + (height * 9 / 10) + " " + (width / 2) + " " + (height * 4 / 10) + " 280");
        }

        public static void SubmitPin(string serial, char[] pin, bool confirmEnter)
        {
            // The finally block zeroes the caller's array even when validation or the device check
            // throws, so the array must not be reused afterwards.
            try
            {
                if (pin == null || pin.Length < 4 || pin.Length > 16) throw new ArgumentException("PIN musi zawierać od 4 do 16 cyfr.");
                // Digits-only validation is what lets the characters follow "input text " without
                // quoting for the device shell.
                foreach (char c in pin) if (c < '0' || c > '9') throw new ArgumentException("PIN może zawierać tylko cyfry 0–9.");
                RequireDevice(serial);
                string adb = ToolLocator.FindAdb();
                if (adb == null) throw new InvalidOperationException("Brak ADB.");
                // PIN nie trafia do argv procesu.
                ProcessStartInfo psi = new ProcessStartInfo(adb, "-s " + Theme.Quote(serial) + " shell -T");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.WorkingDirectory = Path.GetDirectoryName(adb);
                using (Process p = Process.Start(psi))
                {
                    bool shellError = false;
                    // Drenowanie stdout i stderr, żeby zapełniony pipe nie zablokował shella.
                    var drainOut = new Thread(() => { try { p.StandardOutput.ReadToEnd(); } catch { } });
                    var drainErr = new Thread(() => { try { shellError = !string.IsNullOrWhiteSpace(p.StandardError.ReadToEnd()); } catch { } });
                    drainOut.IsBackground = drainErr.IsBackground = true;
                    drainOut.Start(); drainErr.Start();
                    p.StandardInput.Write("input text ");
                    // Characters are written one at a time, so no string holding the PIN is built
                    // here.
                    foreach (char c in pin) p.StandardInput.Write(c);
                    // With confirmEnter, key event 66 (Enter) runs only if input text succeeded,
                    // because of the &&.
                    if (confirmEnter) p.StandardInput.Write(" && input keyevent 66");
                    p.StandardInput.Write("\n");
                    // Closing stdin ends the shell's input, so it exits after the single line;
                    // WaitForExit relies on that.
                    p.StandardInput.Close();
                    // A timeout kills adb and throws without retrying, since the PIN may already
                    // have been typed.
                    if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } throw new InvalidOperationException("Wysyłanie PIN-u przekroczyło czas oczekiwania. Nie ponawiam automatycznie; sprawdź telefon."); }
                    drainOut.Join(1000); drainErr.Join(1000);
                    if (p.ExitCode != 0 || shellError) throw new InvalidOperationException("Telefon nie przyjął polecenia PIN-u. Sprawdź debugowanie i ekran blokady. Nie ponawiam automatycznie.");
                }
            }
            finally { if (pin != null) Array.Clear(pin, 0, pin.Length); }
        }
    }
}
