/*
 * Holds the plain data types for a phone fleet: emulated or attached phones, system images, and
 * SSH/VPS connections, all grouped in one FleetData container. AdbDevice describes a device
 * reported by ADB, with a display string that flags whether it is ready. ProfilePreset is a fixed
 * catalog of screen size, density and RAM presets grouped by brand, and it can find the default
 * Pixel 7 entry. AppPaths derives the data, phones, systems and tools folders from the
 * application's base directory, and Ensure creates them.
 */
using System;
using System.Collections.Generic;

namespace ZdalneTelefony
{
    /// <summary>
    /// One phone entry in the fleet. Most string properties start as empty strings rather than
    /// null, but ModelLabel still guards Brand and Profile with ?? in case they are later set to
    /// null.
    /// </summary>
    public class Phone
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string Brand { get; set; }      // "Samsung" | "iPhone" | "Xiaomi" | "Google Pixel" | ""
        public string Profile { get; set; }    // np. "Galaxy S23" lub "iPhone 15 Pro Max"
        public int Width { get; set; }
        public int Height { get; set; }
        public int Dpi { get; set; }
        public int RamMb { get; set; }
        public int StorageGb { get; set; }
        public string Host { get; set; }       // ADB bridge endpoint
        public int Port { get; set; }          // ADB port (5555)
        public string Serial { get; set; }     // filled at runtime (e.g. 127.0.0.1:5555)
        public string SystemImageId { get; set; }   // optional, used at flash time
        public bool BootFromDisk { get; set; }
        public bool SaveToImage { get; set; }
        public bool OSConfigured { get; set; }      // user już się zalogował i wgrał appki
        public string OSVariant { get; set; }       // android14-play / android13 / android12 / ios17 / ios16 / ios18 itd.
        public string RemoteUrl { get; set; }
        public string Notes { get; set; }
        public string CreatedAt { get; set; }
        public string LastFlashAt { get; set; }
        public int VncDisplay { get; set; }

        /// <summary>
        /// The defaults match the "Google Pixel"/"Pixel 7" preset (1080x2400, 420 dpi, 2048 MB),
        /// but Brand stays empty, so ModelLabel for a fresh Phone is just "Pixel 7". StorageGb and
        /// Port are not part of any preset.
        /// </summary>
        public Phone()
        {
            Kind = "adb";
            Brand = "";
            Profile = "Pixel 7";
            OSVariant = "android14-play";
            Width = 1080;
            Height = 2400;
            Dpi = 420;
            RamMb = 2048;
            StorageGb = 16;
            Host = "";
            Port = 5555;
            Serial = "";
            SystemImageId = "";
            Notes = "";
            CreatedAt = "";
            LastFlashAt = "";
        }

        /// <summary>Etykieta w kolumnie modelu: dla Googla pokazuje sam profil (Pixel…).</summary>
        public string ModelLabel
        {
            // Builds the label from Brand and Profile so the brand is not repeated. For example,
            // Samsung with Galaxy S23 gives "Samsung Galaxy S23", and an empty brand with Pixel 7
            // gives "Pixel 7" after Trim.
            get
            {
                var b = Brand ?? "";
                // For Google Pixel, only the profile is shown. If Profile is null, the label falls
                // back to "Pixel".
                if (b == "Google Pixel") return Profile ?? "Pixel";
                // Stops "iPhone iPhone 15" from appearing. A null or non-"iPhone…" profile falls
                // through to the joined form. StartsWith here is culture-sensitive and
                // case-sensitive.
                if (b == "iPhone" && (Profile ?? "").StartsWith("iPhone")) return Profile;
                return (b + " " + (Profile ?? "")).Trim();
            }
        }
    }

    /// <summary>
    /// Describes a system image file registered in the fleet. Id and SizeBytes are not set by the
    /// constructor, so Id stays null until assigned.
    /// </summary>
    public class SystemImage
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string FilePath { get; set; }
        public string Kind { get; set; }
        public long SizeBytes { get; set; }
        public string AddedAt { get; set; }
        public bool OwnedFile { get; set; }

        public SystemImage()
        {
            Name = "";
            Version = "";
            FilePath = "";
            Kind = "";
            AddedAt = "";
        }
    }

    /// <summary>
    /// An SSH-style connection entry. It defaults to user root on port 22, and Id is left null by
    /// the constructor.
    /// </summary>
    public class VpsConnection
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        public string User { get; set; }
        public int Port { get; set; }
        public string KeyPath { get; set; }
        public string RemoteDir { get; set; }
        public string Notes { get; set; }
        public string CreatedAt { get; set; }

        public VpsConnection()
        {
            Name = "";
            Host = "";
            User = "root";
            Port = 22;
            KeyPath = "";
            RemoteDir = "";
            Notes = "";
            CreatedAt = "";
        }

        public override string ToString()
        {
            // Shows the name if one is set. Otherwise it shows user@host, which is "root@" for a
            // new entry with no host.
            return string.IsNullOrEmpty(Name) ? User + "@" + Host : Name;
        }
    }

    /// <summary>
    /// Top-level container for all fleet data. Each list is created empty, never null, so callers
    /// can add items without checking first.
    /// </summary>
    public class FleetData
    {
        public List<Phone> Phones { get; set; }
        public List<SystemImage> Images { get; set; }
        public List<VpsConnection> Vps { get; set; }

        public FleetData()
        {
            Phones = new List<Phone>();
            Images = new List<SystemImage>();
            Vps = new List<VpsConnection>();
        }
    }

    public class AdbDevice
    {
        public string Serial { get; set; }
        public string State { get; set; }   // "device" / "recovery" / "bootloader"
        public string Model { get; set; }   // odczyt z getprop ro.product.model jeśli dostępne

        public AdbDevice()
        {
            Serial = "";
            State = "";
            Model = "";
        }

        /// <summary>
        /// Any state other than exactly "device", including "recovery", "bootloader" or an empty
        /// string, gets the suffix asking the user to confirm debugging. A missing model is shown
        /// as "Android".
        /// </summary>
        public override string ToString()
        {
            return (string.IsNullOrEmpty(Model) ? "Android" : Model) + "  ·  " + Serial
                + (State == "device" ? "  ·  Gotowy" : "  ·  Potwierdź debugowanie");
        }
    }

    /// <summary>
    /// Preset values are public fields rather than properties.
    /// </summary>
    public class ProfilePreset
    {
        public string Brand;      // "Samsung" | "iPhone" | "Xiaomi" | "Google Pixel" | "Inne"
        public string Name;
        public int Width;
        public int Height;
        public int Dpi;
        public int RamMb;

        /// <summary>
        /// A preset made without a brand is filed under "Inne", the same brand the catalog uses for
        /// its custom entries.
        /// </summary>
        public ProfilePreset(string name, int width, int height, int dpi, int ramMb)
            : this("Inne", name, width, height, dpi, ramMb)
        { }

        public ProfilePreset(string brand, string name, int width, int height, int dpi, int ramMb)
        {
            Brand = brand;
            Name = name;
            Width = width;
            Height = height;
            Dpi = dpi;
            RamMb = ramMb;
        }

        public override string ToString()
        {
            return Brand + " · " + Name + "  (" + Width + " x " + Height + ")";
        }

        /// <summary>
        /// Returns a new array on each call, in the same order as the groups in All.
        /// </summary>
        public static string[] Brands()
        {
            return new string[] { "Samsung", "iPhone", "Xiaomi", "Google Pixel", "Inne" };
        }

        /// <summary>
        /// Filters a freshly built catalog using exact, case-sensitive brand matching. An unknown
        /// or null brand returns an empty list, not null.
        /// </summary>
        public static List<ProfilePreset> ForBrand(string brand)
        {
            return All().FindAll(delegate(ProfilePreset p) { return p.Brand == brand; });
        }

        /// <summary>
        /// Builds a new list of new objects on every call. Changes made to a returned preset
        /// therefore do not affect later calls to All, ForBrand or DefaultIndex.
        /// </summary>
        public static List<ProfilePreset> All()
        {
            return new List<ProfilePreset>
            {
                // Samsung
                new ProfilePreset("Samsung",      "Galaxy S23",            1080, 2340, 420, 2048),
                new ProfilePreset("Samsung",      "Galaxy S23 Ultra",      1440, 3088, 480, 4096),
                new ProfilePreset("Samsung",      "Galaxy S24",            1080, 2340, 420, 2048),
                new ProfilePreset("Samsung",      "Galaxy S24 Ultra",      1440, 3120, 480, 4096),
                new ProfilePreset("Samsung",      "Galaxy A54",            1080, 2340, 420, 2048),
                // iPhone
                new ProfilePreset("iPhone",       "iPhone 13",             1170, 2532, 420, 2048),
                new ProfilePreset("iPhone",       "iPhone 14",             1170, 2532, 420, 2048),
                new ProfilePreset("iPhone",       "iPhone 15",             1179, 2556, 420, 2048),
                new ProfilePreset("iPhone",       "iPhone 15 Pro",         1179, 2556, 420, 2048),
                new ProfilePreset("iPhone",       "iPhone 15 Pro Max",     1290, 2796, 480, 4096),
                // Xiaomi
                new ProfilePreset("Xiaomi",       "13",                    1080, 2400, 420, 2048),
                new ProfilePreset("Xiaomi",       "13 Pro",                1440, 3200, 480, 4096),
                new ProfilePreset("Xiaomi",       "14",                    1200, 2670, 420, 2048),
                new ProfilePreset("Xiaomi",       "Redmi Note 12",         1080, 2400, 420, 2048),
                new ProfilePreset("Xiaomi",       "POCO F5",               1080, 2400, 420, 2048),
                // Google Pixel — domyślny gdy nie ma innych telefonów
                new ProfilePreset("Google Pixel", "Pixel 7",               1080, 2400, 420, 2048),
                new ProfilePreset("Google Pixel", "Pixel 7 Pro",           1440, 3120, 480, 4096),
                new ProfilePreset("Google Pixel", "Pixel 8",               1080, 2400, 420, 2048),
                new ProfilePreset("Google Pixel", "Pixel 8 Pro",           1344, 2992, 480, 4096),
                new ProfilePreset("Google Pixel", "Pixel 8a",              1080, 2400, 420, 2048),
                // Inne / własny
                new ProfilePreset("Inne",         "Maly ekran",            720, 1280, 320, 2048),
                new ProfilePreset("Inne",         "Własny",                1080, 1920, 400, 2048),
            };
        }

        /// <summary>
        /// Searches the catalog in order for Pixel 7. With the current list it returns 15, after
        /// five Samsung, five iPhone and five Xiaomi entries. If the entry is missing, it falls
        /// back to 0, the first Samsung preset.
        /// </summary>
        public static int DefaultIndex()
        {
            var all = All();
            for (int i = 0; i < all.Count; i++)
                if (all[i].Brand == "Google Pixel" && all[i].Name == "Pixel 7") return i;
            return 0;
        }
    }

    /// <summary>
    /// Every path is recomputed from the application's base directory on each access. Nothing is
    /// cached.
    /// </summary>
    public static class AppPaths
    {
        public static string Root { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Data { get { return System.IO.Path.Combine(Root, "data"); } }
        public static string Tools { get { return System.IO.Path.Combine(Root, "tools"); } }
        public static string Phones { get { return System.IO.Path.Combine(Data, "phones"); } }
        public static string Systems { get { return System.IO.Path.Combine(Data, "systems"); } }

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist, so this can be
        /// called repeatedly. It creates data, data/phones, data/systems and tools under the base
        /// directory.
        /// </summary>
        public static void Ensure()
        {
            System.IO.Directory.CreateDirectory(Data);
            System.IO.Directory.CreateDirectory(Phones);
            System.IO.Directory.CreateDirectory(Systems);
            System.IO.Directory.CreateDirectory(Tools);
        }
    }
}
