/*
 * Plain data types describing a device migration. A manifest records the source device, an overall
 * status and a size estimate, plus lists of apps, folders, files, omissions and report notes. A
 * package pairs a manifest with a directory, and an import result tallies the outcomes of an
 * import. None of these types hold logic beyond constructor defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ZdalneTelefony
{
    public sealed class MigrationFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Source { get; set; }
    }

    public sealed class MigrationApp
    {
        public string Package { get; set; }
        public int MinSdk { get; set; }
        public string Status { get; set; }
        public List<string> Apks { get; set; }
        /// <summary>
        /// A new app starts with the status "pending", and its APK list is created empty so callers
        /// can add to it without a null check.
        /// </summary>
        public MigrationApp() { Apks = new List<string>(); Status = "pending"; }
    }

    public sealed class MigrationFolder
    {
        public string Name { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Folders likewise start as "pending" until a status is assigned.
        /// </summary>
        public MigrationFolder() { Status = "pending"; }
    }

    public sealed class MigrationNote
    {
        public string Kind { get; set; }
        public string Item { get; set; }
        public string Message { get; set; }
    }

    public sealed class MigrationManifest
    {
        public int Version { get; set; }
        public string Id { get; set; }
        public string CreatedUtc { get; set; }
        public string SourceSerial { get; set; }
        public string SourceModel { get; set; }
        public int SourceSdk { get; set; }
        public string Status { get; set; }
        public long EstimatedBytes { get; set; }
        public List<string> Omissions { get; set; }
        public List<MigrationApp> Apps { get; set; }
        public List<MigrationFolder> Folders { get; set; }
        public List<MigrationFile> Files { get; set; }
        public List<MigrationNote> Report { get; set; }
        public MigrationManifest() {
            // Version defaults to 1 and every list is created empty, so a freshly constructed
            // manifest has no null collections.
            Version = 1; Apps = new List<MigrationApp>(); Folders = new List<MigrationFolder>();
            Files = new List<MigrationFile>(); Report = new List<MigrationNote>();
            Omissions = new List<string>();
        }
    }

    public sealed class MigrationPackage
    {
        public string Directory { get; set; }
        public MigrationManifest Manifest { get; set; }
    }

    /// <summary>
    /// Uses public fields rather than properties; the four counters start at zero and Report starts
    /// as an empty list.
    /// </summary>
    public sealed class MigrationImportResult
    {
        public string Status;
        public string RemoteFolder;
        public string ReportPath;
        public int Installed;
        public int Copied;
        public int Skipped;
        public int Failed;
        public List<string> Report = new List<string>();
    }
}
