using System.Globalization;

namespace Calsavel;

/// <summary>The add-in's own log: one time-stamped line per event, appended to a file under local
/// app data (the support bundle packs it as addin.log). Writing never throws.</summary>
public static class Log
{
    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                  "Calsavel", "addin.log");

    static readonly object Gate = new();

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                                         + "  " + line + Environment.NewLine);
            }
        }
        catch { }
    }
}
