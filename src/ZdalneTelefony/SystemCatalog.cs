/*
 * Lists a fixed set of ready-made x86_64 Android system images and looks them up by Id. All builds
 * a new list on every call, so changes a caller makes to it are not kept. FindOrDefault falls back
 * to the "android14-play" entry for an unknown or null id.
 */
using System.Collections.Generic;
using System.IO;

namespace ZdalneTelefony
{
    /// <summary>Gotowy system Androida (obraz systemowy x86_64 z repozytorium Google).</summary>
    public class ReadySystem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Api { get; set; }
        public string Tag { get; set; }
        public string Url { get; set; }
        public long Size { get; set; }
        public string Sha1 { get; set; }
        /// <summary>
        /// Where the image sits inside the SDK folder; for Api 34 and tag google_apis_playstore
        /// this is &lt;Sdk&gt;\system-images\android-34\google_apis_playstore\x86_64.
        /// </summary>
        public string SystemPath
        {
            get { return Path.Combine(AndroidEngine.Sdk, "system-images", "android-" + Api, Tag, "x86_64"); }
        }
    }

    public static class SystemCatalog
    {
        public static List<ReadySystem> All()
        {
            // Rozmiary i SHA-1 z metadanych repozytorium SDK Google (sys-img2: system-images;android-API;TAG;x86_64).
            return new List<ReadySystem>
            {
                new ReadySystem { Id = "android14-play", Title = "Android 14 · Google Play", Api = 34, Tag = "google_apis_playstore",
                    Url = "https://dl.google.com/android/repository/sys-img/google_apis_playstore/x86_64-34_r07.zip", Size = 1514892655, Sha1 = "29d3e349cc906f3eec80c8238898ebaed6e62233" },
                new ReadySystem { Id = "android13", Title = "Android 13 · Google APIs", Api = 33, Tag = "google_apis",
                    Url = "https://dl.google.com/android/repository/sys-img/google_apis/x86_64-33_r13.zip", Size = 1545116967, Sha1 = "50bc7f4082ea5dcb2e51fd65ddf243f934bcb40a" },
                new ReadySystem { Id = "android12", Title = "Android 12 · Google APIs", Api = 31, Tag = "google_apis",
                    Url = "https://dl.google.com/android/repository/sys-img/google_apis/x86_64-31_r14.zip", Size = 1470822277, Sha1 = "9aedd3e85cad7a479146f6858f4a94840c2a3f29" }
            };
        }

        public static ReadySystem Find(string id)
        {
            // Returns null when no entry has this exact, case-sensitive Id.
            return All().Find(s => s.Id == id);
        }

        public static ReadySystem FindOrDefault(string id)
        {
            // The fallback means callers always get a system, as long as the android14-play entry
            // stays in All.
            return Find(id) ?? Find("android14-play");
        }
    }
}
