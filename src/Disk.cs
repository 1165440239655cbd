using System.IO;

namespace Calsavel;

// Anything we overwrite we write to a temporary file beside it and then move it over the target:
// the target is never truncated in place, so a reader either sees the old copy or the whole new
// one, never half. Opens, moves and deletes that fail because another process holds the file are
// retried a few times with a growing pause before the error reaches the caller.
internal static class Disk
{
    private const int Tries = 10;

    // Open / move / delete races last a few dozen milliseconds; sleep the longer of those,
    // growing, and never for more than ten times - after that something else genuinely holds the
    // file and the caller should hear about it rather than spin forever.
    private static void Retry(Action a)
    {
        // Ten attempts in all; on the tenth the filter is false and the exception reaches the
        // caller. The pauses between attempts are 100, 200 … 900 ms, about 4.5 s in total.
        for (var i = 0; ; i++)
            try { a(); return; }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException)
                                      && e is not FileNotFoundException             // a genuine
                                      && e is not DirectoryNotFoundException        // miss, not a
                                      && i < Tries - 1)                             // race
            { Thread.Sleep(100 * (i + 1)); }
    }

    // One temporary name per write, next to the target.
    private static string TempBeside(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        // The temporary file stays in the target's folder so the move is a rename on the same
        // volume. For example "report.json" becomes "~report.json.1a2b3c4d.tmp".
        return Path.Combine(dir, "~" + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
    }

    // Write to a sibling, then move it over the target: File.Move replaces atomically, so the
    // target is never truncated in place and a reader never sees a half-written file.
    private static void Replace(string path, Action<string> write)
    {
        var tmp = TempBeside(path);
        // If the write or the move throws, the finally removes the leftover temporary file. After
        // a successful move it no longer exists, so nothing is deleted.
        try { write(tmp); Retry(() => File.Move(tmp, path, true)); }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    public static void WriteAllText(string path, string text) => Replace(path, t => File.WriteAllText(t, text));

    public static void WriteAllText(string path, string text, System.Text.Encoding enc) =>
        Replace(path, t => File.WriteAllText(t, text, enc));

    public static void WriteAllBytes(string path, byte[] bytes) => Replace(path, t => File.WriteAllBytes(t, bytes));

    public static void WriteAllLines(string path, IEnumerable<string> lines) =>
        Replace(path, t => File.WriteAllLines(t, lines));

    // Append one line to a log: a bounded retry is enough (a few lines either way, and callers
    // must not fail or hang because of it).
    public static void AppendAllText(string path, string text) => Retry(() => File.AppendAllText(path, text));
    /// <summary>
    /// Like File.Copy, this refuses an existing target unless asked to overwrite.
    /// </summary>
    public static void Copy(string src, string dst) => Copy(src, dst, false);

    public static void Copy(string src, string dst, bool overwrite)
    {
        // Copy goes through a temporary as well, so the target is not truncated in place.
        // Honour the caller's overwrite promise first, so the move onto the live target never
        // needs to.
        if (!overwrite && File.Exists(dst)) throw new IOException($"The file '{dst}' already exists.");
        // The temporary name is fresh, so overwriting it here is harmless. The retry covers a
        // source that another process holds briefly.
        Replace(dst, t => Retry(() => File.Copy(src, t, true)));
    }

    public static void Move(string src, string dst) => Retry(() => File.Move(src, dst));
    public static void Move(string src, string dst, bool overwrite) => Retry(() => File.Move(src, dst, overwrite));
}
