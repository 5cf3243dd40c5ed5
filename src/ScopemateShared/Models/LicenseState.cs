using System;
using System.Globalization;
using System.IO;

namespace ScopemateShared.Models
{
    /// <summary>
    /// The licence state read from the licence files in the licence folder. Each file's first line is the date
    /// it ends (yyyy-MM-dd). A file counts only while its date has not passed and its signature verifies.
    /// </summary>
    public static class LicenseState
    {
        private const string FullLicenseFile = "License.lic";
        private const string TrialLicenseFile = "Trial.lic";

        /// <summary>The folder holding the licence files (tests point it at a temp folder).</summary>
        public static string Folder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fabrikam Labs", "Scopemate");

        /// <summary>Tells whether a full licence file exists.</summary>
        public static bool ll() => File.Exists(Path.Combine(Folder, FullLicenseFile));

        /// <summary>Tells whether the full licence is still valid (in date and verified).</summary>
        public static bool lc() => InForce(Path.Combine(Folder, FullLicenseFile));

        /// <summary>Tells whether a trial licence file exists.</summary>
        public static bool lm() => File.Exists(Path.Combine(Folder, TrialLicenseFile));

        /// <summary>Tells whether the trial is still valid (in date and verified).</summary>
        public static bool ld() => InForce(Path.Combine(Folder, TrialLicenseFile));

        /// <summary>Tells whether the trial period has ended; throws InvalidOperationException when its end date can't be read.</summary>
        public static bool lv()
        {
            DateTime end = ln() ?? throw new InvalidOperationException("The trial end date cannot be read.");
            return DateTime.Today > end;
        }

        /// <summary>The trial's end date, or null when there is no trial file or its date can't be read.</summary>
        public static DateTime? ln() => ReadEndDate(Path.Combine(Folder, TrialLicenseFile));

        /// <summary>
        /// Tells whether a licence file's signature verifies. No key exists to check one (none is made), so no file
        /// verifies.
        /// </summary>
        internal static bool Verifies(string path) => false;

        private static bool InForce(string path) => ReadEndDate(path) >= DateTime.Today && Verifies(path);

        private static DateTime? ReadEndDate(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string firstLine;
            using (var reader = new StreamReader(path))
            {
                firstLine = reader.ReadLine();
            }

            return DateTime.TryParseExact(firstLine?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime end)
                ? end
                : null;
        }
    }
}
