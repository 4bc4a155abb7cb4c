using System.IO;
using System.Text;

namespace Dve.Agent;

/// <summary>
/// A text writer for --log-file that never grows past roughly twice MaxBytes: when the dve-agent.log
/// reaches MaxBytes it is moved to dve-agent.log.1 (one previous run deeper) and a fresh file is
/// started, so the newest output is always kept. Every write is flushed immediately, because the file
/// exists to answer "what did the agent do before it stalled" - output buffered in memory would be
/// lost with the process.
/// </summary>
internal sealed class CappedLogWriter : TextWriter
{
    public const long DefaultMaxBytes = 8L * 1024 * 1024;

    private readonly string _path;
    private readonly long _maxBytes;
    private readonly UTF8Encoding _encoding = new(encoderShouldEmitUTF8Identifier: false);
    private FileStream? _stream;
    private StreamWriter? _writer;
    private int _charsSinceCheck;

    public CappedLogWriter(string path, long maxBytes = DefaultMaxBytes)
    {
        _path = path;
        _maxBytes = maxBytes;
        // The file left by the previous run is moved to .1 before opening, because Open truncates;
        // so the last run's output survives one restart.
        MoveAside();
        Open();
    }

    public override Encoding Encoding => _encoding;

    public override void Write(char value)
    {
        _writer!.Write(value);
        // Single-char writes only check the size every 4096 chars, since reading the stream length
        // per char is costly; the file can overshoot MaxBytes by that much.
        if (++_charsSinceCheck >= 4096)
        {
            _charsSinceCheck = 0;
            RotateIfNeeded();
        }
    }

    public override void Write(string? value)
    {
        _writer!.Write(value);
        RotateIfNeeded();
    }

    public override void WriteLine(string? value)
    {
        _writer!.WriteLine(value);
        RotateIfNeeded();
    }

    public override void Flush() => _writer!.Flush();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _writer!.Dispose();
        base.Dispose(disposing);
    }

    private void Open()
    {
        // Truncate: a Finder launch (open -a "Data Vault Explorer") has no parent deleting the file.
        _stream = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(_stream, _encoding) { AutoFlush = true };
    }

    private void MoveAside()
    {
        try
        {
            if (!File.Exists(_path))
                return;
            var previous = _path + ".1";
            if (File.Exists(previous))
                File.Delete(previous);
            File.Move(_path, previous);
        }
        catch
        {
        }
    }

    private void RotateIfNeeded()
    {
        // The current file is only ever at most about MaxBytes plus one write, and .1 holds one
        // more such chunk, so the pair stays near twice MaxBytes.
        if (_stream!.Length < _maxBytes)
            return;
        try
        {
            _writer!.Dispose();
            MoveAside();
        }
        catch
        {
        }
        // Open runs even when dispose or move failed, so logging continues; if the move failed,
        // FileMode.Create truncates the current file instead.
        Open();
        // Example: with the default 8 MiB cap the marker reads "after reaching 8 MB".
        _writer!.WriteLine($"# log restarted after reaching {_maxBytes / (1024 * 1024)} MB; the earlier part is in {Path.GetFileName(_path)}.1");
    }
}
