/*
 * Detects and controls iPhones in two ways: by launching libimobiledevice console tools and
 * parsing their text output, and by sending JSON over HTTP to a WebDriverAgent server. Each tool
 * command finds its executable through Tool, which throws when the tool is missing. It then runs
 * through Run, which throws on timeout or on an error exit with stderr text, or through Capture
 * for streaming output. Detect swallows these exceptions, while the other operations pass them on.
 * The WDA methods need a session id from WdaCreateSession, which goes into each later URL;
 * WdaUnlock combines WdaWake with one WdaTap per PIN digit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZdalneTelefony {
    /// <summary>Informacje o podłączonym iPhonie (libimobiledevice).</summary>
    public class IphoneDevice {
        public string Udid = "";
        public string Name = "";
        public string ProductType = "";
        public string Model = "";
        public string IosVersion = "";
        /// <summary>
        /// Falls back to the bare UDID when no name was read, as when ideviceinfo failed during
        /// Detect; otherwise shows the name plus the iOS version.
        /// </summary>
        public string Display { get { return string.IsNullOrEmpty(Name) ? Udid : Name + " · iOS " + IosVersion; } }
    }

    /// <summary>Wykrywanie, wyświetlanie i sterowanie iPhonem przez libimobiledevice/WDA.</summary>
    public static class IphoneClient {
        /// <summary>
        /// Availability is judged only by locating idevice_id; the other tools are looked up
        /// separately when they are used.
        /// </summary>
        public static bool Available { get { return ToolLocator.FindIdevice("idevice_id") != null; } }

        /// <summary>
        /// Resolves a tool path or throws, naming where libimobiledevice should be placed; every
        /// tool call goes through here, so a missing tool surfaces as InvalidOperationException.
        /// </summary>
        static string Tool(string name) {
            string exe = ToolLocator.FindIdevice(name);
            if (string.IsNullOrEmpty(exe)) throw new InvalidOperationException("Nie znaleziono " + name + ".exe. Umieść libimobiledevice w tools/libimobiledevice.");
            return exe;
        }

        /// <summary>
        /// Returns stdout, and throws on timeout. On a nonzero exit code it throws only when stderr
        /// has text; a nonzero exit with empty stderr still returns stdout normally.
        /// </summary>
        public static string Run(string exe, string args, int timeoutMs) {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = new Process()) {
                p.StartInfo = psi;
                p.Start();
                var stdoutRead = p.StandardOutput.ReadToEndAsync(); // oba strumienie naraz: pelny stderr nie zatrzyma narzedzia
                var stderrRead = p.StandardError.ReadToEndAsync();
                // On timeout the process is killed and an exception is thrown, and any output
                // gathered so far is discarded.
                if (!p.WaitForExit(timeoutMs)) {
                    try { p.Kill(); } catch { }
                    throw new InvalidOperationException("Przekroczono limit czasu dla " + Path.GetFileName(exe) + ".");
                }
                string stdout = stdoutRead.Result, stderr = stderrRead.Result;
                if (p.ExitCode != 0 && !string.IsNullOrWhiteSpace(stderr)) throw new InvalidOperationException(stderr.Trim());
                return stdout;
            }
        }

        /// <summary>Podłączone iPhony: najpierw lista UDID, potem informacje z ideviceinfo.</summary>
        public static List<IphoneDevice> Detect() {
            // Any failure while listing UDIDs, including a missing idevice_id, yields an empty
            // list instead of an exception.
            string output;
            try {
                output = Run(Tool("idevice_id"), "-l", 20000);
            } catch {
                return new List<IphoneDevice>();
            }
            List<IphoneDevice> devices = new List<IphoneDevice>();
            // Each output line holds one UDID. Trimming also removes the carriage return left by
            // splitting on \n alone, and blank lines are skipped.
            foreach (string line in output.Split('\n')) {
                string udid = line.Trim();
                if (udid.Length == 0) continue;
                IphoneDevice info = new IphoneDevice { Udid = udid };
                // A device whose details cannot be read is still listed, with only Udid set.
                try { Fill(info); } catch { }
                devices.Add(info);
            }
            return devices;
        }

        /// <summary>
        /// Unlike Detect, errors from ideviceinfo propagate to the caller here.
        /// </summary>
        public static IphoneDevice Info(string udid) {
            IphoneDevice info = new IphoneDevice { Udid = udid };
            Fill(info);
            return info;
        }

        /// <summary>
        /// Parses ideviceinfo's key: value lines, splitting on the first colon so that values
        /// containing colons stay whole. For a repeated key the first occurrence wins, and missing
        /// keys become empty strings through Get.
        /// </summary>
        static void Fill(IphoneDevice d) {
            string output = Run(Tool("ideviceinfo"), "-u " + Theme.Quote(d.Udid), 20000);
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (string raw in output.Split('\n')) {
                string line = raw;
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string key = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (!map.ContainsKey(key)) map[key] = value;
            }
            d.Name = Get(map, "DeviceName");
            d.ProductType = Get(map, "ProductType");
            d.Model = Get(map, "ModelNumber");
            d.IosVersion = Get(map, "ProductVersion");
        }

        static string Get(Dictionary<string, string> m, string k) { string v; return m.TryGetValue(k, out v) ? v : ""; }

        /// <summary>Zrzut ekranu przez idevicescreenshot do podanego pliku docelowego.</summary>
        public static void Screenshot(string udid, string destPath) {
            // Run can return without error when the tool exits nonzero with an empty stderr, so
            // the presence of the output file is checked separately.
            Run(Tool("idevicescreenshot"), "-u " + Theme.Quote(udid) + " " + Theme.Quote(destPath), 30000);
            if (!File.Exists(destPath)) throw new InvalidOperationException("Zrzut ekranu nie został zapisany.");
        }

        public static void InstallIpa(string udid, string ipaPath) {
            Run(Tool("ideviceinstaller"), "-u " + Theme.Quote(udid) + " -i " + Theme.Quote(ipaPath), 120000);
        }

        public static void Pair(string udid) {
            Run(Tool("idevicepair"), "pair -u " + Theme.Quote(udid), 30000);
        }

        public static string AppList(string udid) {
            return Run(Tool("ideviceinstaller"), "-u " + Theme.Quote(udid) + " -l", 30000);
        }

        public static void Backup(string udid, string dir) {
            Directory.CreateDirectory(dir);
            Run(Tool("idevicebackup2"), "-u " + Theme.Quote(udid) + " backup " + Theme.Quote(dir), 3600000);
        }

        /// <summary>Uruchamia narzędzie konsolowe, czyta stdout przez podany czas lub do końca procesu i zwraca zebrany tekst.</summary>
        public static string Capture(string exe, string args, int durationMs) {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = new Process()) {
                p.StartInfo = psi;
                p.Start();
                DateTime stop = DateTime.Now.AddMilliseconds(durationMs);
                Timer deadline = new Timer(delegate { try { p.Kill(); } catch { } }, null, durationMs, Timeout.Infinite); // ReadLine nie czeka dluzej niz durationMs
                StringBuilder sb = new StringBuilder();
                try {
                    while (DateTime.Now < stop) {
                        string line = p.StandardOutput.ReadLine();
                        // A null line means end of stream. The short sleep and the HasExited check
                        // end the loop once the process is gone; otherwise reading resumes until
                        // the stop time.
                        if (line == null) { Thread.Sleep(60); if (p.HasExited) break; continue; }
                        sb.AppendLine(line);
                    }
                } catch { }
                try { p.Kill(); } catch { }
                deadline.Dispose();
                return sb.ToString();
            }
        }

        /// <summary>
        /// Syslog output streams continuously, so only about four seconds of it are captured.
        /// </summary>
        public static string Syslog(string udid) { return Capture(Tool("idevicesyslog"), "-u " + Theme.Quote(udid), 4000); }

        /// <summary>
        /// Builds a text report from ideviceinfo fields and idevicepair validate. Unlike Fill, this
        /// parse also skips a line starting with a colon, because the colon must be at index 1 or
        /// later.
        /// </summary>
        public static string Audit(string udid) {
            string output = Run(Tool("ideviceinfo"), "-u " + Theme.Quote(udid), 20000);
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (string raw in output.Split('\n')) {
                int colon = raw.IndexOf(':');
                if (colon <= 0) continue;
                string key = raw.Substring(0, colon).Trim(), value = raw.Substring(colon + 1).Trim();
                if (!map.ContainsKey(key)) map[key] = value;
            }
            string versionText = map.ContainsKey("ProductVersion") ? map["ProductVersion"] : "";
            string passwordProtected = map.ContainsKey("PasswordProtected") ? map["PasswordProtected"] : "";
            StringBuilder b = new StringBuilder();
            b.AppendLine("AUDYT: " + (map.ContainsKey("DeviceName") ? map["DeviceName"] : udid) + " (" +
                (map.ContainsKey("ProductType") ? map["ProductType"] : "?") + ")");
            b.AppendLine("iOS: " + versionText + " (zalecane >= 17.0)");
            // Only the leading number is compared: "16.7.2" gives 16 and a WARN, "17.1" gives 17
            // and a PASS. An empty or unparsable version leaves 0, which also warns.
            int major = 0;
            if (!string.IsNullOrEmpty(versionText)) {
                string[] numbers = versionText.Split('.');
                if (numbers.Length > 0) int.TryParse(numbers[0], out major);
            }
            b.AppendLine(major >= 17 ? "[PASS] iOS aktualny" : "[WARN] iOS za stary — zaktualizuj");
            // The comparison is exact and case-sensitive, so any value other than "true",
            // including a missing key, reports the passcode as not set.
            b.AppendLine(passwordProtected == "true" ? "[PASS] Kod dostępu ustawiony" : "[WARN] Kod dostępu NIE jest ustawiony");
            // Pairing is judged by SUCCESS appearing anywhere in stdout, ignoring case. If
            // validate exits nonzero with stderr text, Run throws and the whole audit fails.
            string paired = Run(Tool("idevicepair"), "validate -u " + Theme.Quote(udid), 15000);
            b.AppendLine(paired.IndexOf("SUCCESS", StringComparison.OrdinalIgnoreCase) >= 0
                ? "[INFO] Sparowany z tym komputerem — jeśli nieufny, wyczyść zaufania"
                : "[INFO] Brak parowania z tym komputerem");
            // The remaining lines are a fixed checklist for manual verification; none of them is
            // checked on the device.
            b.AppendLine("--- Weryfikacja ręczna ---");
            b.AppendLine("- USB Restricted Mode: włączony (nie wyłączać; MDM allowUSBRestrictedMode != false)");
            b.AppendLine("- Typ kodu: alfanumeryczny; „Wymaż dane” po 10 próbach włączone");
            b.AppendLine("- Apple ID: 2FA włączone (najlepiej klucze sprzętowe)");
            b.AppendLine("- Znajdź / Activation Lock: włączone");
            b.AppendLine("- Backup: szyfrowany (iTunes/Finder)");
            b.AppendLine("- Profil MDM: tylko własny");
            b.AppendLine("- Lockdown Mode: włączony dla użytkowników wysokiego ryzyka");
            return b.ToString();
        }

        // --- WebDriverAgent HTTP client (sterowanie GUI iPhonem) ---

        static string HttpJson(string method, string url, string jsonBody) {
            // Sends one request with a 30-second timeout and returns the response body as UTF-8
            // text. GetResponse throws WebException for error statuses, and no caller here catches
            // it.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 30000;
            req.Accept = "application/json";
            if (jsonBody != null) {
                byte[] data = Encoding.UTF8.GetBytes(jsonBody);
                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    return r.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns null when the text is a JSON array or scalar rather than an object, so callers
        /// check for null.
        /// </summary>
        static Dictionary<string, object> Json(string text) {
            return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
        }

        public static string WdaStatus(string baseUrl) { return HttpJson("GET", baseUrl.TrimEnd('/') + "/status", null); }

        public static string WdaCreateSession(string baseUrl) {
            string body = HttpJson("POST", baseUrl.TrimEnd('/') + "/session", "{\"capabilities\":{\"alwaysMatch\":{\"wda:useFirstMatch\":true}}}");
            Dictionary<string, object> root = Json(body);
            if (root == null) throw new InvalidOperationException("WDA: niepoprawna odpowiedź sesji.");
            // The session id is accepted either at the top level of the response or inside its
            // value object. A non-string id yields null.
            if (root.ContainsKey("sessionId")) return root["sessionId"] as string;
            Dictionary<string, object> value = root.ContainsKey("value") ? root["value"] as Dictionary<string, object> : null;
            if (value != null && value.ContainsKey("sessionId")) return value["sessionId"] as string;
            throw new InvalidOperationException("WDA: brak sessionId.");
        }

        public static void WdaScreenshot(string baseUrl, string sessionId, string destPath) {
            string body = HttpJson("GET", baseUrl.TrimEnd('/') + "/session/" + sessionId + "/screenshot", null);
            Dictionary<string, object> root = Json(body);
            // The screenshot arrives as a base64 string in value; it is decoded and written as raw
            // bytes to destPath, replacing any existing file.
            string b64 = (root != null && root.ContainsKey("value")) ? root["value"] as string : null;
            if (string.IsNullOrEmpty(b64)) throw new InvalidOperationException("WDA: brak obrazu w odpowiedzi.");
            File.WriteAllBytes(destPath, Convert.FromBase64String(b64));
        }

        public static void WdaTap(string baseUrl, string sessionId, int x, int y) {
            HttpJson("POST", baseUrl.TrimEnd('/') + "/session/" + sessionId + "/wda/tap/0", "{\"x\":" + x + ",\"y\":" + y + "}");
        }

        public static void WdaSwipe(string baseUrl, string sessionId, int x1, int y1, int x2, int y2, double duration) {
            // duration is formatted with the invariant culture so it always uses a dot as the
            // decimal separator; a comma-using culture would produce invalid JSON here.
            HttpJson("POST", baseUrl.TrimEnd('/') + "/session/" + sessionId + "/wda/swipe",
                "{\"startX\":" + x1 + ",\"startY\":" + y1 + ",\"endX\":" + x2 + ",\"endY\":" + y2 + ",\"duration\":" + duration.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");
        }

        public static void WdaText(string baseUrl, string sessionId, string text) {
            // The serializer produces a quoted, escaped JSON string, so quotes or backslashes in
            // text keep the body valid; null is sent as an empty string.
            HttpJson("POST", baseUrl.TrimEnd('/') + "/session/" + sessionId + "/wda/keys", "{\"value\":[" + new JavaScriptSerializer().Serialize(text ?? "") + "]}");
        }

        public static void WdaWake(string baseUrl, string sessionId) {
            HttpJson("POST", baseUrl.TrimEnd('/') + "/session/" + sessionId + "/wda/pressButton", "{\"name\":\"HOME\"}");
        }

        /// <summary>Budzi urządzenie i wpisuje PIN, stukając w siatkę klawiatury numerycznej ekranu blokady.</summary>
        public static void WdaUnlock(string baseUrl, string sessionId, string pin, int width, int height) {
            // The device is always woken first; when the screen size is not positive, nothing
            // further is done.
            WdaWake(baseUrl, sessionId);
            if (width <= 0 || height <= 0) return;
            // Characters other than digits are skipped, so "12-34" taps only 1, 2, 3 and 4.
            foreach (char digit in pin) {
                int[] cell = PinCell(digit);
                if (cell == null) continue;
                // The keypad is modelled as 3 columns across the full width and 4 rows filling the
                // lower 58% of the height, starting at 42%, and each tap hits a cell centre. For
                // '5' (column 1, row 1) on 390x844: x = 390*1.5/3 = 195 and y = 844*(0.42 +
                // 1.5*0.145) = 538.
                int x = (int)Math.Round(width * (cell[0] + 0.5) / 3.0);
                int y = (int)Math.Round(height * (0.42 + (cell[1] + 0.5) * 0.58 / 4.0));
                WdaTap(baseUrl, sessionId, x, y);
                Thread.Sleep(180);
            }
        }

        /// <summary>
        /// Maps a keypad digit to its {column, row} cell. 0 sits alone in the middle of the fourth
        /// row, and any other character returns null.
        /// </summary>
        static int[] PinCell(char digit) {
            switch (digit) {
                case '1': return new[] { 0, 0 };
                case '2': return new[] { 1, 0 };
                case '3': return new[] { 2, 0 };
                case '4': return new[] { 0, 1 };
                case '5': return new[] { 1, 1 };
                case '6': return new[] { 2, 1 };
                case '7': return new[] { 0, 2 };
                case '8': return new[] { 1, 2 };
                case '9': return new[] { 2, 2 };
                case '0': return new[] { 1, 3 };
                default: return null;
            }
        }
    }
}
