using System.Drawing;
using Inventor;
using Color = System.Drawing.Color;
using Point = Inventor.Point;

namespace Calsavel;

/// <summary>
/// The boundary dots on the part: for each painted row with faces, its panel dot (● ! ✗ ·) in its
/// colour at a point on its first face. The host draws no client graphics here, so the marks are
/// kept per document in memory.
/// </summary>
public static class Glyphs
{
    static readonly Dictionary<PartDocument, List<(string key, string dot, Color colour, Point at)>> shown = new();

    public static void Show(PartDocument doc, List<BRow> rows, Dictionary<string, Color> col)
    {
        var marks = new List<(string, string, Color, Point)>();
        foreach (var r in rows)
        {
            if (r.Faces is not { Count: > 0 } || !col.TryGetValue(r.Key, out var c)) continue;
            try { marks.Add((r.Key, r.Dot, c, r.Faces[0].PointOnFace)); } catch { }  // a face with no point to give gets no dot
        }
        shown[doc] = marks;
    }

    public static void Clear(PartDocument doc)
    {
        if (doc != null) shown.Remove(doc);
    }
}
