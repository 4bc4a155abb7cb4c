namespace Archive.Recovery.Platform.Mac;

/// <summary>
/// A minimal cross-process "show in Finder" hand-off: the requester writes a tiny request file into a
/// shared data directory; the process that does the Finder part polls for it and, when present, deletes it
/// and acts on it. No socket needed.
/// </summary>
public static class RevealRequest
{
    /// <summary>The request file's name inside the data directory.</summary>
    public const string FileName = "reveal.request";

    /// <summary>The request file's full path inside <paramref name="dataDirectory"/> (just the join).</summary>
    public static string PathIn(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>
    /// Writes the request into <paramref name="dataDirectory"/> (the file holds the current UTC timestamp,
    /// so a new request replaces a stale one) and returns true on success, false on any failure.
    /// </summary>
    public static bool Write(string dataDirectory)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            // The ISO round-trip timestamp only makes the file non-empty; TryConsume reacts to the
            // file existing, not to its content.
            File.WriteAllText(PathIn(dataDirectory), DateTime.UtcNow.ToString("o"));
            return true;
        }
        catch
        {
            // best effort: the reveal is cosmetic, never fatal for the caller
            return false;
        }
    }

    /// <summary>
    /// True (and the request file deleted) when <paramref name="dataDirectory"/> holds a reveal request,
    /// false otherwise (no request, or the file could not be deleted: then nothing happens).
    /// </summary>
    public static bool TryConsume(string dataDirectory)
    {
        var file = PathIn(dataDirectory);
        try
        {
            // Deleting before the caller acts means each request is handled at most once, even
            // with several pollers.
            if (!File.Exists(file))
            {
                return false;
            }
            // When the delete fails the request is reported absent and stays, so it is tried again
            // on the next poll.
            File.Delete(file);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
