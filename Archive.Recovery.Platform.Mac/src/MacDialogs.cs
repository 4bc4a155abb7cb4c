using System.Diagnostics;
using System.Text;

namespace Archive.Recovery.Platform.Mac;

/// <summary>
/// Text, password and button prompts shown through the native macOS <c>osascript</c> + AppleScript
/// "display dialog" command. Backslashes and double quotes in the texts are escaped; when osascript is not
/// available (not macOS, or the tool is missing) every prompt returns null (see <see cref="IsAvailable"/>).
/// </summary>
public static class MacDialogs
{
    /// <summary>The app's own prompts always use this title (uniform window name).</summary>
    public const string DefaultTitle = "Data Vault Explorer";

    /// <summary>The osascript executable that runs the dialog scripts.</summary>
    private const string OsascriptPath = "/usr/bin/osascript";

    /// <summary>True on macOS and with /usr/bin/osascript present (dialog prompts are possible).</summary>
    public static bool IsAvailable => OperatingSystem.IsMacOS() && File.Exists(OsascriptPath);

    /// <summary>Asks for one text entry: the raw string, or null on cancel/timeout/error.</summary>
    public static string? AskText(string message, string defaultAnswer = "",
        bool hidden = false, string title = DefaultTitle, int timeoutSeconds = 600)
        => RunScript(BuildAskScript(message, defaultAnswer, hidden, title, timeoutSeconds), timeoutSeconds);

    /// <summary>Asks for one of several buttons: the button's title, or null on cancel/timeout/error.</summary>
    public static string? Choose(string message, string[] buttons, string defaultButton,
        string title = DefaultTitle, int timeoutSeconds = 600)
        => RunScript(BuildChooseScript(message, buttons, defaultButton, title, timeoutSeconds), timeoutSeconds);

    /// <summary>Shows a single-button alert and waits for it to be dismissed.</summary>
    public static void Alert(string message, string title = DefaultTitle, int timeoutSeconds = 120)
        => Choose(message, new[] { "OK" }, "OK", title, timeoutSeconds);

    /// <summary>The AppleScript of a one-field prompt (pure string building; exposed for tests).</summary>
    public static string BuildAskScript(string message, string defaultAnswer, bool hidden,
        string title, int timeoutSeconds)
    {
        var sb = new StringBuilder();
        sb.Append("set r to display dialog ").Append(Quote(message))
            .Append(" default answer ").Append(Quote(defaultAnswer ?? string.Empty));
        if (hidden)
        {
            sb.Append(" with hidden answer");
        }
        sb.Append(" with title ").Append(Quote(title))
            .Append(" buttons {\"Cancel\", \"OK\"} default button \"OK\" cancel button \"Cancel\"")
            .Append(" giving up after ").Append(Math.Max(1, timeoutSeconds)).Append('\n');
        // A dialog that gives up returns normally, so raising the cancel error makes a timeout
        // exit non-zero just like Cancel, and the caller sees null for both.
        sb.Append("if gave up of r then error number -128\n");
        sb.Append("return text returned of r\n");
        return sb.ToString();
    }

    /// <summary>The AppleScript of a button prompt (pure string building; exposed for tests).</summary>
    public static string BuildChooseScript(string message, string[] buttons, string defaultButton,
        string title, int timeoutSeconds)
    {
        // An empty button list would produce an empty AppleScript list, so it is rejected before
        // any script is built.
        if (buttons == null || buttons.Length == 0)
        {
            throw new ArgumentException("at least one button", nameof(buttons));
        }
        var sb = new StringBuilder();
        sb.Append("set r to display dialog ").Append(Quote(message))
            .Append(" with title ").Append(Quote(title)).Append(" buttons {");
        for (int i = 0; i < buttons.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append(Quote(buttons[i]));
        }
        // A null default button falls back to the last button, e.g. {"Yes", "No"} makes "No" the
        // default.
        sb.Append("} default button ").Append(Quote(defaultButton ?? buttons[^1]))
            .Append(" giving up after ").Append(Math.Max(1, timeoutSeconds)).Append('\n');
        sb.Append("if gave up of r then error number -128\n");
        sb.Append("return button returned of r\n");
        return sb.ToString();
    }

    /// <summary>Wraps a string in AppleScript double quotes (escaping backslashes and quotes).</summary>
    public static string Quote(string s)
        => "\"" + (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Runs the script via osascript (script on stdin so no newline/quote games with argv).
    /// Returns the stdout without trailing line breaks, or null on a non-zero exit (cancel/timeout/error)
    /// or any failure (osascript missing, a hung dialog with no one at the Mac, ...).
    /// </summary>
    private static string? RunScript(string script, int timeoutSeconds)
    {
        if (!IsAvailable)
        {
            return null;
        }
        // Any exception (start failure, broken pipe) becomes null, so every prompt reports failure
        // the same way as Cancel.
        try
        {
            var psi = new ProcessStartInfo(OsascriptPath)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            psi.ArgumentList.Add("-"); // read the script from stdin
            using var proc = Process.Start(psi);
            // The script is written and stdin closed before reading, since osascript with "-" runs
            // only once its input ends.
            proc!.StandardInput.Write(script);
            proc.StandardInput.Close();
            // Reading stdout asynchronously before waiting keeps a large result from filling the
            // pipe and stalling the child.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync(); // keep the pipe drained; the reason is unused
            // the AppleScript gives up after the timeout; keep a safety margin before killing the process
            if (!proc.WaitForExit((timeoutSeconds + 15) * 1000))
            {
                try { proc.Kill(); } catch { /* gone already */ }
                return null;
            }
            if (proc.ExitCode != 0)
            {
                return null; // cancel (-128) or error
            }
            // Only the trailing line break that osascript adds is removed; inner line breaks of a
            // typed answer stay.
            return stdout.GetAwaiter().GetResult().TrimEnd('\r', '\n');
        }
        catch
        {
            return null;
        }
    }
}
