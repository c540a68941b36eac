/*
 * Appends timestamped lines to a log file in the app data folder and reads back the end of any
 * text file. Both methods swallow every exception, so logging never throws into the caller.
 */
using System;
using System.IO;
using System.Text;

namespace ZdalneTelefony
{
    public static class Log
    {
        private static readonly object gate = new object();

        public static string PathFile { get { return Path.Combine(AppPaths.Data, "xphone.log"); } }

        public static void Write(string message)
        {
            try
            {
                // The lock keeps lines from concurrent writers whole.
                lock (gate)
                {
                    Directory.CreateDirectory(AppPaths.Data);
                    File.AppendAllText(PathFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        public static string Tail(string path, int maxChars)
        {
            try
            {
                if (!File.Exists(path)) return "";
                string text = File.ReadAllText(path);
                // Keeps only the last maxChars characters; a 10-character file with maxChars 4
                // returns its final 4.
                return text.Length <= maxChars ? text : text.Substring(text.Length - maxChars);
            }
            catch { return ""; }
        }
    }
}
