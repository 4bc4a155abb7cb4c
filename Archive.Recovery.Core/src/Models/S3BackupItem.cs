/*
 * Splits one S3 key into archive name, dataset and kind: a ".bli" index package, a ".zip" dataset
 * inside an archive folder, or anything else, whose file name becomes the archive name. An item is
 * valid only when that name carries a parsable date and it is an index or a dataset zip.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Amazon.S3.Model;

namespace Archive.Recovery.Core.Models
{
    /// <summary>
    /// One object of a backup repository: either a backup's index package
    /// (&lt;machine&gt;/&lt;archive&gt;.bli) or one of its dataset zips
    /// (&lt;machine&gt;/&lt;archive&gt;/&lt;dataset&gt;.zip). The archive name carries the backup's
    /// date, e.g. 2024-05-01_120000.
    /// </summary>
    public class S3BackupItem
    {
        private static readonly Regex DatePattern = new Regex(@"\d{4}-\d{2}-\d{2}_\d{6}", RegexOptions.Compiled);

        public S3BackupItem(S3Object obj)
        {
            S3_Key = obj.Key;
            // With no slash, LastIndexOf gives -1, so the file name is the whole key.
            var slash = S3_Key.LastIndexOf('/');
            var fileName = S3_Key.Substring(slash + 1);
            IsIndex = fileName.EndsWith(".bli", StringComparison.OrdinalIgnoreCase);
            if (IsIndex)
            {
                S3_ArchiveName = fileName.Substring(0, fileName.Length - ".bli".Length);
            }
            else if (slash > 0 && fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Only keys with a folder get here, e.g. "M/2024-05-01_120000/D1.zip" gives
                // archive "2024-05-01_120000" and dataset "D1.zip".
                var folder = S3_Key.Substring(0, slash);
                S3_ArchiveName = folder.Substring(folder.LastIndexOf('/') + 1);
                S3_DataSet = fileName;
            }
            else
            {
                S3_ArchiveName = fileName;
            }
            var date = GetDateFromArchiveName(S3_ArchiveName);
            IsValidArchive = date.HasValue && (IsIndex || S3_DataSet != null);
            // Invalid items carry DateTime.MinValue.
            ArchiveDate = date ?? DateTime.MinValue;
        }

        public string S3_Key { get; }
        public string S3_ArchiveName { get; }
        public string? S3_DataSet { get; }
        public bool IsIndex { get; }
        public bool IsValidArchive { get; }
        public DateTime ArchiveDate { get; }

        /// <summary>The date an archive name carries (yyyy-MM-dd_HHmmss), or null.</summary>
        public static DateTime? GetDateFromArchiveName(string archiveName)
        {
            // The pattern may match anywhere in the name, so "full_2024-05-01_120000" still dates.
            var match = DatePattern.Match(archiveName ?? string.Empty);
            // The digits are read as UTC; digits that form no real date, such as month 13, give
            // null.
            if (match.Success && DateTime.TryParseExact(match.Value, "yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
                return date;
            return null;
        }
    }
}
