using System;

namespace CytaNor
{
    /// <summary>
    /// Sunucunun duyurduğu sürüm bilgisi ve çalışan programın sürümü.
    /// </summary>
    public class VersionInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
        public bool IsMandatory { get; set; }
        public long FileSize { get; set; }
        public string Sha256 { get; set; }
        public DateTime ReleaseDate { get; set; }

        public static string CurrentVersion => Application.ProductVersion;

        // Duyurulan sürüm çalışan sürümden büyükse true; okunamayan sürüm yeni sayılmaz.
        public bool IsNewer()
        {
            return System.Version.TryParse(Version, out var announced)
                && System.Version.TryParse(CurrentVersion, out var current)
                && announced > current;
        }
    }
}
