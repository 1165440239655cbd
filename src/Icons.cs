using System.Drawing;
using System.Drawing.Drawing2D;

namespace Calsavel;

/// <summary>
/// The pictures on the buttons and browser nodes, drawn in code and kept once per key and format.
/// Sizes follow the screen's scale unless the settings force one; the "icon" format hands the host
/// an Icon, any other the Bitmap itself.
/// </summary>
public static class Icons
{
    static readonly Dictionary<string, object> kept = new();
    static string? size, format;    // set by Apply; until then the user's settings decide
    static float? scale;

    static string SizeWanted => size ?? UserSettings.Load().IconSize ?? "Auto";
    static string FormatWanted => format ?? UserSettings.Load().IconFormat ?? "icon";

    /// <summary>The screen's DPI, 96 when it can't be read (no display).</summary>
    public static float SystemDpi()
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return g.DpiX; }
        catch { return 96f; }
    }

    /// <summary>The DPI windows and icons are scaled by: the screen's, read once.</summary>
    public static float ScaleDpi => scale ??= SystemDpi();

    /// <summary>Small and large button sizes: 16 and 32 at 96 dpi, grown with the scale, or a
    /// forced size ("16", "32", "64") and twice it.</summary>
    public static (int, int) Pair
    {
        get
        {
            int s = int.TryParse(SizeWanted, out var n) && n > 0 ? n : Math.Max(16, (int)Math.Round(16 * ScaleDpi / 96f));
            return (s, 2 * s);
        }
    }

    /// <summary>Size ("Auto", "16", "32", "64") and format ("icon", "bitmap") for the rest of the
    /// session, over the settings; null gives the settings back.</summary>
    public static void Apply(string size, string format)
    {
        Icons.size = size;
        Icons.format = format;
    }

    /// <summary>What the icons are drawn at now, for the checker.</summary>
    public static string Diag => $"{Pair.Item1}/{Pair.Item2} px, size {SizeWanted}, format {FormatWanted}, {ScaleDpi:0} dpi, {kept.Count} kept";

    /// <summary>The picture under this key, drawn the first time and kept in the current format.</summary>
    public static object Keep(string key, Func<object> draw)
    {
        var f = FormatWanted;
        var k = key + "|" + f;
        if (kept.TryGetValue(k, out var pic)) return pic;
        pic = draw();
        if (f == "icon" && pic is Bitmap b) pic = Icon.FromHandle(b.GetHicon());
        return kept[k] = pic;
    }

    /// <summary>A picture shipped beside the add-in (icons/name_size.png, else icons/name.png
    /// scaled), or null when there is none.</summary>
    public static Bitmap? Png(string name, int size)
    {
        var dir = Path.Combine(Path.GetDirectoryName(typeof(Icons).Assembly.Location) ?? "", "icons");
        foreach (var p in new[] { Path.Combine(dir, $"{name}_{size}.png"), Path.Combine(dir, name + ".png") })
        {
            try
            {
                if (!File.Exists(p)) continue;
                using var img = Image.FromFile(p);
                return new Bitmap(img, size, size);
            }
            catch { }
        }
        return null;
    }

    /// <summary>A step button: the step's glyph in its state's colour, on a pale square when it is
    /// the suggested next step ("next:" in front of the state).</summary>
    public static object Picture(int glyph, string state, int size) => Keep($"step{glyph}_{state}_{size}", () =>
    {
        bool next = state.StartsWith("next:");
        var (bmp, g) = Canvas(size);
        using (g)
        {
            float u = size / 32f;
            if (next)
                using (var pale = new SolidBrush(Color.FromArgb(227, 240, 253)))
                    g.FillRectangle(pale, 0, 0, size, size);
            var col = Colour(next ? state.Substring(5) : state);
            using var pen = new Pen(col, Math.Max(1.5f, 2.5f * u)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            using var fill = new SolidBrush(col);
            switch (glyph)
            {
                case 1:  // geometry: a block
                    g.DrawRectangle(pen, 7 * u, 7 * u, 18 * u, 18 * u);
                    break;
                case 2:  // fluid: two waves
                    for (int i = 0; i < 2; i++)
                    {
                        float y = (12 + 8 * i) * u;
                        g.DrawBezier(pen, 5 * u, y, 12 * u, y - 5 * u, 20 * u, y + 5 * u, 27 * u, y);
                    }
                    break;
                case 3:  // boundaries: an arrow onto a face
                    g.DrawLine(pen, 24 * u, 6 * u, 24 * u, 26 * u);
                    g.DrawLine(pen, 5 * u, 16 * u, 19 * u, 16 * u);
                    g.FillPolygon(fill, new[] { new PointF(21 * u, 16 * u), new PointF(14 * u, 10 * u), new PointF(14 * u, 22 * u) });
                    break;
                case 4:  // run: play
                    g.FillPolygon(fill, new[] { new PointF(9 * u, 6 * u), new PointF(26 * u, 16 * u), new PointF(9 * u, 26 * u) });
                    break;
                case 6:  // mesh: a grid
                    for (int i = 0; i < 4; i++)
                    {
                        float t = (6 + 20 * i / 3f) * u;
                        g.DrawLine(pen, t, 6 * u, t, 26 * u);
                        g.DrawLine(pen, 6 * u, t, 26 * u, t);
                    }
                    break;
                case 7:  // post-processing: bars
                    g.FillRectangle(fill, 6 * u, 18 * u, 5 * u, 8 * u);
                    g.FillRectangle(fill, 13.5f * u, 11 * u, 5 * u, 15 * u);
                    g.FillRectangle(fill, 21 * u, 6 * u, 5 * u, 20 * u);
                    break;
                default:
                    g.FillEllipse(fill, 9 * u, 9 * u, 14 * u, 14 * u);
                    break;
            }
        }
        return bmp;
    });

    /// <summary>The Run button while a job is live: a grey ring filled clockwise from the top by
    /// tenths (whole when done) around a play mark, in the run state's colour.</summary>
    public static object Ring(string state, int tenths, int size) => Keep($"ring_{state}_{tenths}_{size}", () =>
    {
        var (bmp, g) = Canvas(size);
        using (g)
        {
            float u = size / 32f, w = Math.Max(2f, 4f * u);
            var r = new RectangleF(4 * u, 4 * u, 24 * u, 24 * u);
            var col = Colour(state);
            using (var track = new Pen(Color.FromArgb(215, 219, 225), w))
                g.DrawEllipse(track, r);
            float sweep = state == "done" ? 360 : 36 * Math.Max(0, Math.Min(10, tenths));
            if (sweep > 0)
                using (var arc = new Pen(col, w))
                    g.DrawArc(arc, r, -90, sweep);
            using var fill = new SolidBrush(col);
            g.FillPolygon(fill, new[] { new PointF(13 * u, 10 * u), new PointF(22 * u, 16 * u), new PointF(13 * u, 22 * u) });
        }
        return bmp;
    });

    static (Bitmap, Graphics) Canvas(int size)
    {
        var bmp = new Bitmap(size, size);
        var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        return (bmp, g);
    }

    /// <summary>Green done, amber suggested or stopped, red bad or failed, blue to do or running,
    /// grey otherwise.</summary>
    static Color Colour(string state) => state switch
    {
        "done" => Color.FromArgb(67, 160, 71),
        "sug" or "warn" or "stopped" => Color.FromArgb(245, 158, 11),
        "bad" or "failed" => Color.FromArgb(217, 59, 59),
        "todo" or "running" => Color.FromArgb(30, 136, 229),
        _ => Color.FromArgb(122, 133, 148)
    };
}
