using System;
using System.IO;

namespace Archive.Recovery.Core.Utilities
{
    /// <summary>
    /// Append-only text logs with a size cap: a file past the cap is moved aside to "&lt;path&gt;.1"
    /// (replacing the older one) and a fresh file is started.
    /// </summary>
    public static class LogFile
    {
        private static readonly object Sync = new object();

        /// <summary>Appends the text, rotating first when the file has reached maxBytes. Never throws.</summary>
        public static void Append(string path, string text, long maxBytes)
        {
            try
            {
                lock (Sync)
                {
                    RotateIfLarge(path, maxBytes);
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    File.AppendAllText(path, text);
                }
            }
            catch
            {
                // Logging is best effort.
            }
        }

        /// <summary>Moves the file aside when it has reached maxBytes; true when it did.</summary>
        public static bool RotateIfLarge(string path, long maxBytes)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length < maxBytes)
                    return false;
                File.Move(path, path + ".1", overwrite: true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
