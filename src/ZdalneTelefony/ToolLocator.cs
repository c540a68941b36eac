/*
 * Finds helper executables under the tools folder beside the program, returning a full path only
 * when the file exists.
 */
using System.IO;

namespace ZdalneTelefony
{
    /// <summary>Narzędzia zewnętrzne w folderze tools/ obok programu; każda metoda zwraca pełną ścieżkę albo null.</summary>
    public static class ToolLocator
    {
        private static string Existing(params string[] parts)
        {
            // The parts are joined under AppPaths.Tools; for example, "qemu" plus "qemu-img.exe"
            // gives <Tools>\qemu\qemu-img.exe.
            string path = Path.Combine(AppPaths.Tools, Path.Combine(parts));
            return File.Exists(path) ? path : null;
        }

        public static string FindAdb() { return Existing("platform-tools", "adb.exe"); }

        public static string FindScrcpy()
        {
            // A scrcpy.exe placed directly in tools wins. Otherwise the first match found anywhere
            // under scrcpy-tmp is used, and which one is first is not defined when there are
            // several.
            string direct = Existing("scrcpy.exe");
            if (direct != null) return direct;
            string unpacked = Path.Combine(AppPaths.Tools, "scrcpy-tmp");
            if (!Directory.Exists(unpacked)) return null;
            string[] found = Directory.GetFiles(unpacked, "scrcpy.exe", SearchOption.AllDirectories);
            return found.Length > 0 ? found[0] : null;
        }

        public static string FindQemu() { return Existing("qemu", "qemu-system-x86_64.exe"); }

        public static string FindQemuImg() { return Existing("qemu", "qemu-img.exe"); }

        /// <summary>
        /// The name is given without extension; "ideviceinfo" resolves to
        /// libimobiledevice\ideviceinfo.exe.
        /// </summary>
        public static string FindIdevice(string name) { return Existing("libimobiledevice", name + ".exe"); }
    }
}
