using System;
using System.IO;
using Archive.Recovery.Core.Platform;

namespace Archive.Recovery.Core.Utilities
{
    /// <summary>
    /// The program's message channel: every message goes to debug.log in the data directory, and to
    /// whoever listens to <see cref="MessageReceived"/>.
    /// </summary>
    public static class MessageHelper
    {
        public delegate void MessageReceivedHandler(string message, bool forceRefresh, bool silent);

        /// <summary>Raised for every message; silent ones are meant for the log only.</summary>
        public static event MessageReceivedHandler? MessageReceived;

        public const long MaxLogBytes = 64L * 1024 * 1024;

        public static string LogPath => Path.Combine(new DefaultAppPaths().DataDirectory, "debug.log");

        /// <summary>
        /// Logs a message. <paramref name="back_list_item"/> false makes it silent;
        /// <paramref name="store_on_diag"/> also records it in the diagnostics log. Never throws.
        /// </summary>
        public static void WriteMessage(string message, bool back_list_item = true, bool store_on_diag = false)
        {
            try
            {
                LogFile.Append(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine, MaxLogBytes);
                MessageReceived?.Invoke(message, false, !back_list_item);
                if (store_on_diag)
                    DiagnosticLog.Add("Message", message);
            }
            catch
            {
                // A failing listener must not break the caller.
            }
        }
    }
}
