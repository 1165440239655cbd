using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Calsavel
{
    /// <summary>The user's preferences, everything optional, sensible defaults.</summary>
    public sealed class UserSettings
    {
        /// <summary>Units to report in — "follow" (match the part), "mm", or "inch".</summary>
        public string Units { get; set; } = "follow";
        public int Cores { get; set; } = Cpu.DefaultCores;
        public string ResultsFolder { get; set; }
        public bool ResultsBesidePart { get; set; } = true;  // keep results where the part lives
        /// <summary>"Auto" by the part's size, or "16", "32", "64" to force.</summary>
        public string IconSize { get; set; } = "Auto";
        /// <summary>The icon's file format.</summary>
        public string IconFormat { get; set; } = "icon";

        /// <summary>Rich reports — "ask" / "always" / "never".</summary>
        public string AiReports { get; set; } = "ask";
        /// <summary>AI setup help.</summary>
        public string AiHelp { get; set; } = "yes";
        /// <summary>AI pre-solve check.</summary>
        public string AiChecks { get; set; } = "yes";

        /// <summary>Language of written reports.</summary>
        public string ReportLanguage { get; set; } = "English";

        public bool AnonymiseReports { get; set; } = true;
        public bool BoundaryColours { get; set; } = true;
        public bool Notifications { get; set; } = true;

        /// <summary>Open a report as soon as it's written.</summary>
        public bool OpenReports { get; set; } = true;

        /// <summary>Where reports go — a folder, or empty for Downloads.</summary>
        public string ReportFolder { get; set; } = null;

        /// <summary>
        /// Checked on every read, so a folder that was blank, unset or removed since saving falls
        /// back to Downloads.
        /// </summary>
        public string ReportDir =>
            string.IsNullOrWhiteSpace(ReportFolder) || !Directory.Exists(ReportFolder)
            ? Ui.Downloads : ReportFolder;
        public string ExamplesUrl { get; set; }
        /// <summary>The licence server's address, or empty for <see cref="Licence.DefaultUrl"/>.</summary>
        public string LicenceUrl { get; set; }
        public Dictionary<string, string> Windows { get; set; } = null;  // window ↔ doc pairings
        public bool AlwaysSaveFirst { get; set; }    // an open part is saved before a solve

        static string PathOf => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "Calsavel", "settings.json");

        public static UserSettings Load()
        {
            // Any failure, whether a missing file, unreadable text or malformed JSON, gives the
            // defaults, and a file holding only JSON null does too. Properties absent from the
            // file keep their initialiser values, since only properties present in the JSON are
            // set.
            try { return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(PathOf)) ?? new UserSettings(); }
            catch { return new UserSettings(); }
        }

        public void Save()
        {
            // The Calsavel folder may not exist before the first save. This is a no-op when it
            // already does.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf));
            Disk.WriteAllText(PathOf, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
