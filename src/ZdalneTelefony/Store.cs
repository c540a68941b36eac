/*
 * Keeps the fleet of phones, system images and VPS connections in a single fleet.json file in the
 * data folder, and reloads it on every read. Each write goes through Change: under one lock it
 * reloads the file, applies the edit and saves, so no cached copy can go stale between calls.
 * Image import either registers a user file where it already is, or unpacks a ZIP into a per-image
 * folder that the program then owns, which DeleteImage may remove later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZdalneTelefony
{
    /// <summary>Flota (telefony, obrazy systemów, połączenia VPS) zapisana jako JSON w folderze danych.</summary>
    public static class Store
    {
        /// <summary>
        /// Change takes this lock and then calls Load, which takes it again; C# locks are
        /// reentrant, so the same thread does not deadlock.
        /// </summary>
        private static readonly object gate = new object();
        private static readonly string[] imageExtensions = { ".iso", ".img", ".qcow2", ".raw" };

        private static string FilePath { get { return Path.Combine(AppPaths.Data, "fleet.json"); } }

        public static FleetData Load()
        {
            lock (gate)
            {
                FleetData data = null;
                if (File.Exists(FilePath))
                    data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<FleetData>(File.ReadAllText(FilePath, Encoding.UTF8));
                // A missing file or one that deserializes to null yields an empty fleet, and any
                // null list is replaced, so callers never need null checks on the three lists.
                if (data == null) data = new FleetData();
                if (data.Phones == null) data.Phones = new List<Phone>();
                if (data.Images == null) data.Images = new List<SystemImage>();
                if (data.Vps == null) data.Vps = new List<VpsConnection>();
                return data;
            }
        }

        private static void Save(FleetData data)
        {
            Directory.CreateDirectory(AppPaths.Data);
            // The JSON is written fully to a .tmp file first, then swapped in with delete and
            // move, so the real file is never left half-written.
            string temp = FilePath + ".tmp";
            // UTF8Encoding(false) writes without a byte-order mark.
            File.WriteAllText(temp, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(data), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(temp, FilePath);
        }

        private static void Change(Action<FleetData> change)
        {
            lock (gate)
            {
                FleetData data = Load();
                change(data);
                Save(data);
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, which is also usable as a folder
        /// name.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString("N"); }

        public static Phone GetPhone(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Each call returns an object from a fresh load, so changing it has no effect until
            // UpdatePhone saves it.
            return Load().Phones.Find(p => p.Id == id);
        }

        public static void AddPhone(Phone phone) { Change(d => d.Phones.Add(phone)); }

        public static void UpdatePhone(Phone phone)
        {
            Change(d =>
            {
                int i = d.Phones.FindIndex(p => p.Id == phone.Id);
                // An unknown Id is silently ignored rather than added.
                if (i >= 0) d.Phones[i] = phone;
            });
        }

        public static void DeletePhone(string id)
        {
            Change(d => d.Phones.RemoveAll(p => p.Id == id));
            string dir = Path.Combine(AppPaths.Phones, id);
            // The empty-id check matters because combining the Phones folder with an empty name
            // gives the Phones folder itself, which would then be deleted with every phone's data.
            if (!string.IsNullOrEmpty(id) && Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        public static SystemImage GetImage(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Load().Images.Find(i => i.Id == id);
        }

        /// <summary>Rejestruje plik użytkownika w miejscu; ZIP rozpakowuje do folderu systemów (plik należy wtedy do programu).</summary>
        public static SystemImage ImportImage(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new FileNotFoundException("Nie znaleziono pliku obrazu.", path);
            SystemImage image = new SystemImage();
            image.Id = NewId();
            image.AddedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            string file = Path.GetFullPath(path);
            if (Path.GetExtension(file).ToLowerInvariant() == ".zip")
            {
                string target = Path.Combine(AppPaths.Systems, image.Id);
                ToolSetup.ExpandZip(file, target);
                string found = null;
                // Searches every subfolder of the extracted archive and keeps the largest file
                // with an accepted extension. For example, with a 2 GB .img and a 10 MB .iso, the
                // .img wins.
                foreach (string candidate in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                    if (Array.IndexOf(imageExtensions, Path.GetExtension(candidate).ToLowerInvariant()) >= 0 &&
                        (found == null || new FileInfo(candidate).Length > new FileInfo(found).Length)) found = candidate;
                if (found == null)
                {
                    // The extracted folder is removed before throwing, so a rejected archive
                    // leaves no leftovers.
                    Directory.Delete(target, true);
                    throw new InvalidOperationException("Archiwum nie zawiera obrazu ISO, IMG, QCOW2 ani RAW.");
                }
                file = found;
                // Only unpacked images are marked owned; a directly imported file stays the user's
                // and is never deleted by DeleteImage.
                image.OwnedFile = true;
            }
            else if (Array.IndexOf(imageExtensions, Path.GetExtension(file).ToLowerInvariant()) < 0)
                throw new InvalidOperationException("Obsługiwane są obrazy ISO, IMG, QCOW2, RAW oraz ZIP z obrazem.");
            image.FilePath = file;
            image.Name = Path.GetFileNameWithoutExtension(file);
            // For "Disk.QCOW2" the kind becomes "qcow2" and the name "Disk".
            image.Kind = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            image.SizeBytes = new FileInfo(file).Length;
            Change(d => d.Images.Add(image));
            Log.Write("Dodano obraz " + image.Name);
            return image;
        }

        public static void DeleteImage(string id, bool deleteOwnedFile)
        {
            SystemImage image = GetImage(id);
            if (image == null) return;
            Change(d => d.Images.RemoveAll(i => i.Id == id));
            // Files are removed only when the caller asks and the image is owned; otherwise only
            // the record goes.
            if (!deleteOwnedFile || !image.OwnedFile) return;
            string owned = Path.Combine(AppPaths.Systems, image.Id);
            // For an owned image, the whole per-image folder under Systems is deleted when it
            // exists; the single file is deleted only as a fallback.
            if (Directory.Exists(owned)) Directory.Delete(owned, true);
            else if (File.Exists(image.FilePath)) File.Delete(image.FilePath);
        }

        public static void Flash(string phoneId, string imageId)
        {
            Phone phone = GetPhone(phoneId);
            if (phone == null) throw new InvalidOperationException("Nie znaleziono telefonu.");
            if (GetImage(imageId) == null) throw new InvalidOperationException("Wybierz obraz systemu z biblioteki.");
            // Flashing here only records which image the phone uses and when; it moves no data
            // itself.
            phone.SystemImageId = imageId;
            phone.LastFlashAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            UpdatePhone(phone);
            Log.Write("Wgrano system " + imageId + " na " + phone.Name);
        }

        public static List<VpsConnection> GetVps() { return Load().Vps; }

        public static void AddVps(VpsConnection connection) { Change(d => d.Vps.Add(connection)); }

        public static void UpdateVps(VpsConnection connection)
        {
            Change(d =>
            {
                int i = d.Vps.FindIndex(v => v.Id == connection.Id);
                if (i >= 0) d.Vps[i] = connection;
            });
        }

        public static void RemoveVps(string id) { Change(d => d.Vps.RemoveAll(v => v.Id == id)); }
    }
}
