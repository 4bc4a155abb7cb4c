using System;
using System.IO;
using Archive.Recovery.Core.Platform;

namespace Archive.Recovery.Core.Utilities
{
    /// <summary>
    /// One line per operation (category, message, detail, duration) in diagnostics.log in the data
    /// directory, capped like the other logs.
    /// </summary>
    public static class DiagnosticLog
    {
        public const long MaxLogBytes = 16L * 1024 * 1024;

        public static string LogPath => Path.Combine(new DefaultAppPaths().DataDirectory, "diagnostics.log");

        /// <summary>Appends one line. Never throws.</summary>
        public static void Add(string category, string message, string? detail = null, bool isError = false,
            long? durationMs = null, bool checkpoint = false)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    + (isError ? " ERR " : checkpoint ? " CHK " : "     ")
                    + "[" + category + "] " + message
                    + (string.IsNullOrEmpty(detail) ? "" : " | " + detail.Replace('\n', ' ').Replace('\r', ' '))
                    + (durationMs.HasValue ? " (" + durationMs.Value + " ms)" : "")
                    + Environment.NewLine;
                LogFile.Append(LogPath, line, MaxLogBytes);
            }
            catch
            {
                // Diagnostics are best effort.
            }
        }
    }
}
