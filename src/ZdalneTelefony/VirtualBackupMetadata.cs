/*
 * Holds a virtual backup's descriptive data as plain auto-properties, with no validation or logic:
 * format number, phone, source details, system-image settings and base files.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace ZdalneTelefony
{
    public class VirtualBackupMetadata
    {
        public int Format { get; set; }
        public Phone Phone { get; set; }
        /// <summary>
        /// Kept as a string, so no date format is checked here.
        /// </summary>
        public string CreatedUtc { get; set; }
        public string SourcePhoneDir { get; set; }
        public string SourceSdk { get; set; }
        public string SourceSystemDir { get; set; }
        public string AvdName { get; set; }
        public bool SystemIncluded { get; set; }
        public string SystemFile { get; set; }
        public string SystemExtension { get; set; }
        public string EngineRequirements { get; set; }
        /// <summary>
        /// Starts null until a caller assigns a list.
        /// </summary>
        public List<VirtualBackupFile> BaseFiles { get; set; }
    }
}
