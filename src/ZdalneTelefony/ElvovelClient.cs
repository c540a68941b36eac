/*
 * Sends a fleet JSON document to a shop server over HTTP using a login, import and logout
 * sequence. ValidateServerUrl accepts only https, or http on a loopback host, and rejects
 * addresses that contain user info. SyncFleet holds one CookieContainer across the three POSTs so
 * the session cookie from login is sent with import and logout. Post and Read do the raw request
 * and return the body and status code even for error statuses. Connection failures become
 * IOException, and unexpected answers become InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ZdalneTelefony
{
    /// <summary>Wysyłka floty do serwera sklepu Elvovel: logowanie hasłem administratora, import JSON, wylogowanie.</summary>
    public static class ElvovelClient
    {
        /// <summary>
        /// Used for both the connect timeout and the read/write timeout of every request; the
        /// unreachable-server message quotes the same 30 seconds.
        /// </summary>
        private const int TimeoutMs = 30000;

        public static Uri ValidateServerUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out uri) ||
                (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) || !string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidOperationException("Podaj adres serwera sklepu: http://127.0.0.1:8787/ na tym komputerze albo https:// dla serwera zdalnego. Nie wpisuj loginu ani hasła w adresie.");
            return uri;
        }

        /// <summary>Loguje się, importuje flotę i zawsze wylogowuje sesję. Zwraca liczbę zaimportowanych telefonów.</summary>
        public static int SyncFleet(Uri server, string password, string json)
        {
            // Adds TLS 1.2 to the process-wide protocol flags without clearing the ones already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The 4 MiB limit applies to parsing the import answer.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            CookieContainer session = new CookieContainer();
            int status;
            Post(server, "api/login", serializer.Serialize(new Dictionary<string, object> { { "password", password } }), session, out status);
            // 401 and 403 get a password-specific message. Any other non-200 status, including a
            // redirect, is reported as a bad answer.
            if (status == 401 || status == 403) throw new InvalidOperationException("Serwer sklepu odrzucił hasło administratora. Sprawdź hasło i spróbuj ponownie.");
            if (status != 200) throw BadAnswer(status);
            // Logout runs in finally only once login has succeeded, so the session is closed
            // whether the import returns or throws.
            try
            {
                string answer = Post(server, "api/import", json, session, out status);
                if (status != 200) throw BadAnswer(status);
                Dictionary<string, object> result = null;
                // Malformed JSON makes DeserializeObject throw ArgumentException, which is caught
                // so the null check below reports it as a bad answer.
                try { result = serializer.DeserializeObject(answer) as Dictionary<string, object>; } catch (ArgumentException) { }
                object imported;
                // The answer must be an object whose "imported" field is a non-negative integer; a
                // missing, negative or non-integer value counts as a bad answer.
                if (result == null || !result.TryGetValue("imported", out imported) || !(imported is int) || (int)imported < 0) throw BadAnswer(status);
                return (int)imported;
            }
            finally
            {
                // Logout failures are swallowed so they cannot replace the import count or the
                // exception already in flight.
                try { Post(server, "api/logout", "{}", session, out status); } catch (IOException) { } catch (WebException) { }
            }
        }

        private static Exception BadAnswer(int status)
        {
            return new InvalidOperationException("Serwer sklepu zwrócił nieprawidłową odpowiedź (HTTP " + status + "). Sprawdź adres i wersję serwera Elvovel.");
        }

        private static string Post(Uri server, string path, string json, CookieContainer session, out int status)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(server, path));
            request.Method = "POST";
            request.Timeout = TimeoutMs; request.ReadWriteTimeout = TimeoutMs;
            // With redirects off, a 3xx reply comes back as its own status, which callers reject
            // as non-200.
            request.AllowAutoRedirect = false;
            request.CookieContainer = session;
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.UserAgent = "XPhone/1.2.4";
            byte[] body = Encoding.UTF8.GetBytes(json);
            request.ContentLength = body.Length;
            try
            {
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return Read(response, out status);
            }
            catch (WebException ex)
            {
                // An error status such as 401 or 500 carries a response that is read like a
                // success. Only failures with no response at all, such as a timeout or a refused
                // connection, become IOException.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw new IOException("Serwer sklepu pod adresem " + server.AbsoluteUri +
                    " jest nieosiągalny lub nie odpowiedział w 30 sekund. Uruchom Start-Elvovel.ps1 i spróbuj ponownie.", ex);
                using (response) return Read(response, out status);
            }
        }

        private static string Read(HttpWebResponse response, out int status)
        {
            status = (int)response.StatusCode;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
}
