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
        public string SystemPath
        {
            get { return Path.Combine(AndroidEngine.Sdk, "system-images", "android-" + Api, Tag, "x86_64"); }
        }
    }

    public static class SystemCatalog
    {
        public static List<ReadySystem> All()
        {
            return new List<ReadySystem>
            {
                // TODO catalog entries
            };
        }

        public static ReadySystem Find(string id)
        {
            return All().Find(s => s.Id == id);
        }

        public static ReadySystem FindOrDefault(string id)
        {
            return Find(id) ?? Find("android14-play");
        }
    }
}
