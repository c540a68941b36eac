/*
 * Runs the adb command-line tool for wireless ADB over TLS: it checks a phone's LAN address and
 * ports, reads mDNS service listings, pairs with a six-digit code and connects to build a Phone
 * record. Each public operation checks its input first and then calls Run. Run starts adb with
 * redirected streams, drains stdout and stderr on two background threads, and reports success only
 * on a zero exit within the timeout. Pairing sends the code through standard input, not the
 * argument line, and the code array is cleared in Run and again in Pair. Pairing and connecting
 * are separate calls on separate ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

namespace ZdalneTelefony
{
public static class WirelessAdb
{
    /// <summary>
    /// Returned for every pairing failure except input validation, including exceptions, because
    /// sensitive runs keep no adb output to show.
    /// </summary>
    private const string PairFailure = "Parowanie nie powiodło się. Sprawdź aktualny kod, port parowania, " +
                                       "autoryzację na telefonie i zaufaną sieć LAN. Nie ponawiam automatycznie.";
    /// <summary>
    /// Default result of Connect; only input-validation failures and a missing model replace it.
    /// </summary>
    private const string ConnectionFailure = "Telefon nie ma stanu „device” w ADB. Sprawdź autoryzację, " +
                                            "osobny port połączenia i sieć LAN. Sam komunikat o połączeniu " +
                                            "nie oznacza gotowości.";

    /// <summary>
    /// Accepts only a bare IPv4 or IPv6 literal, with optional surrounding brackets. The preset
    /// message goes with every false return. The 45-character cap and the filter allowing only hex
    /// digits, dots and colons reject host names, URLs and zone suffixes before parsing.
    /// </summary>
    public static bool TryValidateHost(string value, out string host, out string message)
    {
        host = "";
        message = "Podaj adres IP telefonu w zaufanej sieci LAN, bez portu i bez adresu URL.";
        if (string.IsNullOrWhiteSpace(value)) return false;
        string candidate = value.Trim();
        if (candidate.Length > 45) return false;
        if (candidate.StartsWith("[") && candidate.EndsWith("]"))
            candidate = candidate.Substring(1, candidate.Length - 2);
        for (int i = 0; i < candidate.Length; i++)
        {
            char ch = candidate[i];
            if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f') && (ch < 'A' || ch > 'F') &&
                ch != '.' && ch != ':') return false;
        }
        IPAddress ip;
        if (!IPAddress.TryParse(candidate, out ip) || IPAddress.IsLoopback(ip)) return false;
        byte[] bytes = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            string[] octets = candidate.Split('.');
            if (octets.Length != 4) return false;
            for (int i = 0; i < octets.Length; i++)
            {
                int byteValue;
                if (octets[i].Length == 0 || octets[i].Length > 3 ||
                    (octets[i].Length > 1 && octets[i][0] == '0') ||
                    !int.TryParse(octets[i], System.Globalization.NumberStyles.None,
                                  System.Globalization.CultureInfo.InvariantCulture, out byteValue) ||
                    byteValue > 255) return false;
            }
            // Rejects 0.x.x.x, 127.x.x.x, and 224 and above (multicast and higher ranges).
            if (bytes[0] == 0 || bytes[0] == 127 || bytes[0] >= 224) return false;
        }
        else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Rejects the unspecified address, multicast, link-local (fe80::/10) and site-local
            // (fec0::/10).
            if (ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6Multicast ||
                ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal) return false;
            bool any = true;
            for (int i = 0; i < 10; i++) if (bytes[i] != 0) any = false;
            if (any) return false;
        }
        else return false;
        // Normalized text, without brackets. IPv6 comes out in compressed lowercase form, so later
        // comparisons against adb output use one spelling.
        host = ip.ToString();
        message = "";
        return true;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, and the length cap stops long digit
    /// strings before parsing. "0" and "65536" fail the range test, while "05555" passes as 5555.
    /// </summary>
    public static bool TryValidatePort(string value, out int port)
    {
        port = 0;
        if (value == null || value.Length == 0 || value.Length > 5) return false;
        if (!int.TryParse(value, System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out port) ||
            port < 1 || port > 65535) { port = 0; return false; }
        return true;
    }

    /// <summary>
    /// Exactly six ASCII digits. Pair clears the array whatever this returns.
    /// </summary>
    public static bool IsValidPairingCode(char[] code)
    {
        if (code == null || code.Length != 6) return false;
        for (int i = 0; i < code.Length; i++) if (code[i] < '0' || code[i] > '9') return false;
        return true;
    }

    public static string Endpoint(string host, int port)
    {
        string clean, message;
        if (!TryValidateHost(host, out clean, out message) || port < 1 || port > 65535)
            throw new ArgumentException("Nieprawidłowy adres IP lub port ADB.");
        return (clean.IndexOf(':') >= 0 ? "[" + clean + "]" : clean) + ":" +
               port.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static List<WirelessService> ParseMdnsServices(string text)
    {
        List<WirelessService> services = new List<WirelessService>();
        if (text == null) return services;
        string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string raw in lines)
        {
            string[] parts = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) continue;
            string kind = parts[1].TrimEnd('.');
            bool pair = kind == "_adb-tls-pairing._tcp";
            if (!pair && kind != "_adb-tls-connect._tcp") continue;
            string endpoint = parts[2];
            // Splits at the last colon so IPv6 hosts keep their own colons. Bracketed hosts are
            // unwrapped by TryValidateHost.
            int colon = endpoint.LastIndexOf(':');
            if (colon <= 0 || colon == endpoint.Length - 1) continue;
            string host, message;
            int port;
            if (!TryValidateHost(endpoint.Substring(0, colon), out host, out message) ||
                !TryValidatePort(endpoint.Substring(colon + 1), out port)) continue;
            // Host, port and kind identify a service. When these repeat, the first line's label is
            // kept.
            bool exists = false;
            foreach (var service in services)
                if (service.Host == host && service.Port == port && service.IsPairing == pair)
                    exists = true;
            if (!exists) services.Add(new WirelessService(SafeLabel(parts[0], 100), host, port, pair));
        }
        return services;
    }

    /// <summary>
    /// A failed adb run and an empty listing return different messages, because no services does
    /// not mean no phone.
    /// </summary>
    public static List<WirelessService> Discover(out string message)
    {
        RunResult result = Run("mdns services", null, 12000);
        if (!result.Ok)
        {
            message = "Nie udało się odczytać mDNS. Użyj aktualnego ADB i wpisz IP oraz oba porty ręcznie; " +
                      "brak wykrycia nie oznacza braku telefonu.";
            return new List<WirelessService>();
        }
        List<WirelessService> services = ParseMdnsServices(result.Output);
        message = services.Count == 0
            ? "Brak usług TLS w mDNS. Sprawdź sieć i ekran parowania albo wpisz adres oraz oba porty ręcznie."
            : "Wybierz usługę. Parowanie i połączenie mają osobne porty; wybór uzupełnia tylko właściwe pole.";
        return services;
    }

    /// <summary>
    /// Success needs both a zero exit and the success marker seen on stdout. A zero exit alone is
    /// not enough.
    /// </summary>
    public static bool Pair(string host, int pairingPort, char[] code, out string message)
    {
        message = PairFailure;
        try
        {
            string clean, hostMessage;
            if (!TryValidateHost(host, out clean, out hostMessage)) { message = hostMessage; return false; }
            if (pairingPort < 1 || pairingPort > 65535)
            { message = "Port parowania musi mieć wartość od 1 do 65535."; return false; }
            if (!IsValidPairingCode(code))
            { message = "Kod parowania musi zawierać dokładnie sześć cyfr 0–9."; return false; }
            // The code is not in the argument string; Run writes it to adb's standard input.
            RunResult result = Run("pair " + Endpoint(clean, pairingPort), code, 25000);
            if (!result.Ok || !result.PairSuccess) return false;
            message = "Sparowano przez TLS. Teraz sprawdzam osobny port połączenia.";
            return true;
        }
        catch { message = PairFailure; return false; }
        finally { if (code != null) Array.Clear(code, 0, code.Length); }
    }

    /// <summary>
    /// Steps run in order: connect, devices list, get-state, model and maker properties, then
    /// get-state again. Readiness is judged by the listing and the state, not by the connect
    /// command.
    /// </summary>
    public static bool Connect(string host, int connectionPort, out Phone phone, out string message)
    {
        phone = null; message = ConnectionFailure;
        string clean, hostMessage;
        if (!TryValidateHost(host, out clean, out hostMessage)) { message = hostMessage; return false; }
        if (connectionPort < 1 || connectionPort > 65535)
        { message = "Port połączenia musi mieć wartość od 1 do 65535."; return false; }
        try
        {
            string serial = Endpoint(clean, connectionPort);
            RunResult connect = Run("connect " + serial, null, 12000);
            if (!connect.Ok) return false;
            RunResult devices = Run("devices -l", null, 8000);
            // The serial must appear with state "device". An "unauthorized" or "offline" entry
            // fails here.
            if (!devices.Ok || !HasAuthorizedDevice(devices.Output, serial)) return false;
            RunResult state = Run("-s " + Theme.Quote(serial) + " get-state", null, 8000);
            if (!state.Ok || state.Output.Trim() != "device") return false;
            RunResult model = Run("-s " + Theme.Quote(serial) +
                " shell getprop ro.product.model", null, 8000);
            RunResult brand = Run("-s " + Theme.Quote(serial) +
                " shell getprop ro.product.manufacturer", null, 8000);
            string realModel = model.Ok ? SafeLabel(model.Output, 100) : "";
            // The model is required, but a missing maker is tolerated and gives an empty Brand.
            if (string.IsNullOrWhiteSpace(realModel))
            {
                message = "Połączenie jest autoryzowane, ale nie udało się odczytać modelu telefonu. " +
                          "Sprawdź telefon i ponów wyłącznie połączenie.";
                return false;
            }
            // Checked again after the property reads to confirm the phone is still in the device
            // state before a record is created.
            state = Run("-s " + Theme.Quote(serial) + " get-state", null, 8000);
            if (!state.Ok || state.Output.Trim() != "device") return false;
            phone = new Phone();
            // Fresh 32-hex-digit id for each successful connection, so reconnecting the same phone
            // gives a new record.
            phone.Id = Guid.NewGuid().ToString("N");
            phone.Kind = "adb";
            phone.Host = clean;
            phone.Port = connectionPort;
            phone.Serial = serial;
            phone.Brand = brand.Ok ? SafeLabel(brand.Output, 80) : "";
            phone.Profile = realModel;
            phone.Name = (phone.Brand + " " + realModel).Trim();
            // Screen, memory and storage are not read over ADB, so they stay zero.
            phone.Width = 0;
            phone.Height = 0;
            phone.Dpi = 0;
            phone.RamMb = 0;
            phone.StorageGb = 0;
            phone.OSVariant = "";
            // Local time at minute precision.
            phone.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            phone.Notes = "Fizyczny Android · bezprzewodowe ADB TLS (Android 11+). " +
                          "Wymaga autoryzacji i zaufanej sieci LAN; nie jest kopią telefonu ani iOS.";
            message = "Telefon ma stan „device”; odczytano rzeczywisty model przez autoryzowane ADB.";
            return true;
        }
        catch { phone = null; message = ConnectionFailure; return false; }
    }

    public static bool HasAuthorizedDevice(string text, string endpoint)
    {
        if (text == null || String.IsNullOrEmpty(endpoint)) return false;
        string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            string[] parts = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[0] == endpoint && parts[1] == "device") return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps only the first line after trimming, drops control characters and caps the length. For
    /// example, "  Pixel 7\r\nextra" gives "Pixel 7".
    /// </summary>
    private static string SafeLabel(string text, int limit)
    {
        StringBuilder output = new StringBuilder();
        string value = (text ?? "").Trim();
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (output.Length >= limit || ch == '\r' || ch == '\n') break;
            if (!Char.IsControl(ch)) output.Append(ch);
        }
        return output.ToString().Trim();
    }

    /// <summary>
    /// Ok is set only after a zero exit with both streams fully read. Output stays empty for runs
    /// that carry a secret.
    /// </summary>
    private sealed class RunResult
    {
        public bool Ok;
        public bool PairSuccess;
        public string Output = "";
    }

    /// <summary>
    /// One per redirected stream. Its flags are written on the reader thread and read by Run only
    /// after Join.
    /// </summary>
    private sealed class Reader
    {
        public StringBuilder Output = new StringBuilder();
        public bool Complete;
        public bool Failed;
        public bool Success;
        /// <summary>
        /// In sensitive mode nothing is stored: the text is only scanned for the pairing marker
        /// with a running match count.
        /// </summary>
        public void Read(StreamReader stream, bool sensitive)
        {
            char[] buffer = new char[1024];
            try
            {
                int read; int matched = 0;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        if (sensitive)
                        {
                            char ch = buffer[i];
                            // On a mismatch, matching restarts at 1 if the character is 'S'. For
                            // example, "SSuccessfully paired to " still matches from its second
                            // character.
                            if (ch == "Successfully paired to "[matched]) matched++;
                            else matched = ch == "Successfully paired to "[0] ? 1 : 0;
                            if (matched == "Successfully paired to ".Length) { Success = true; matched = 0; }
                        }
                        else if (Output.Length < 65536) Output.Append(buffer[i]);
                    }
                    // Transient read chunks are cleared before the next read can reuse them.
                    Array.Clear(buffer, 0, buffer.Length);
                }
                Complete = true;
            }
            catch { Failed = true; }
            finally { Array.Clear(buffer, 0, buffer.Length); }
        }
    }

    /// <summary>
    /// Every failure returns a result with Ok false: no adb found, start failure, timeout, readers
    /// not finished within 2 s, read errors, nonzero exit or an exception.
    /// </summary>
    private static RunResult Run(string arguments, char[] secret, int timeout)
    {
        var result = new RunResult();
        Process process = null; Thread t1 = null, t2 = null;
        var stdout = new Reader();
        var stderr = new Reader();
        byte[] payload = null;
        try
        {
            string adb = ToolLocator.FindAdb();
            if (String.IsNullOrEmpty(adb)) return result;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = adb;
            startInfo.Arguments = arguments;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            // Standard input is redirected only when a secret is given. Without one, adb inherits
            // nothing to write to.
            startInfo.RedirectStandardInput = secret != null;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Runs adb from its own folder.
            startInfo.WorkingDirectory = Path.GetDirectoryName(adb);
            process = Process.Start(startInfo);
            bool sensitive = secret != null;
            // Readers start before any input is written or any wait begins, so a full output pipe
            // cannot stall adb.
            t1 = new Thread(delegate() { stdout.Read(process.StandardOutput, sensitive); });
            t2 = new Thread(delegate() { stderr.Read(process.StandardError, sensitive); });
            t1.IsBackground = true; t2.IsBackground = true;
            t1.Start(); t2.Start();
            if (secret != null)
            {
                payload = new byte[secret.Length + 1];
                // A byte cast is enough because IsValidPairingCode has already limited the code to
                // ASCII digits. The trailing newline and closing the stream end adb's prompt for
                // the code.
                for (int i = 0; i < secret.Length; i++) payload[i] = (byte)secret[i];
                payload[payload.Length - 1] = (byte)'\n';
                var stream = process.StandardInput.BaseStream;
                stream.Write(payload, 0, payload.Length); stream.Flush(); stream.Close();
                Array.Clear(payload, 0, payload.Length);
                Array.Clear(secret, 0, secret.Length);
            }
            // On timeout the process is killed in finally.
            if (!process.WaitForExit(timeout)) return result;
            bool readStdout = t1.Join(2000);
            bool readStderr = t2.Join(2000);
            if (!readStdout || !readStderr || !stdout.Complete ||
                !stderr.Complete || stdout.Failed || stderr.Failed || process.ExitCode != 0) return result;
            // Only stdout's marker counts; stderr's Success flag is ignored.
            result.Ok = true; result.PairSuccess = stdout.Success;
            if (!sensitive) result.Output = stdout.Output.ToString();
            return result;
        }
        catch { return result; }
        finally
         {
            // Clears the payload again in case an exception came between creating and clearing it.
            if (payload != null) Array.Clear(payload, 0, payload.Length);
            if (process != null)
            {
                // Kills a process still running, then closes its streams so blocked reader threads
                // can finish, and waits up to one second for each thread before disposing.
                try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1000); } } catch { }
                try { process.StandardOutput.Close(); } catch { }
                try { process.StandardError.Close(); } catch { }
                if (t1 != null) t1.Join(1000);
                if (t2 != null) t2.Join(1000);
                process.Dispose();
            }
        }
    }
}
}
