using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Inventor;
using PartDocument = Inventor.PartDocument;
using Application = Inventor.Application;
using Color = System.Drawing.Color;

namespace Calsavel;

/// <summary>
/// Boundary colours, applied live. Inlets take the cool family, outlets the warm, so the
/// two ends read apart at a glance; plain walls are one neutral grey. Within a family each distinct
/// value (velocity, pressure or flow, terrain, roughness) gets its own shade, in ascending order, so
/// two boundaries only share a colour when their inputs actually agree. A wall value paints that one
/// wall in its own shade, so you can see where the boundary layer goes where instead of reading 35 off
/// the panel.
/// </summary>
public static class BoundaryColours
{
    static readonly Dictionary<Role, Color[]> Family = new()
    {
        [Role.Inlet] = new[] { C(0x1E88E5), C(0x64B5F6), C(0x0D47A1), C(0x4FC3F7), C(0x3949AB), C(0x90CAF9) },
        [Role.Outlet] = new[] { C(0xFB8C00), C(0xE53935), C(0xFFB74D), C(0xBF360C), C(0xF06292), C(0xFFCC80) },
        [Role.OpenFarField] = new[] { C(0x43A047), C(0x9CCC65), C(0x1B5E20), C(0x81C784) },
        [Role.SlipSymmetry] = new[] { C(0x8E24AA), C(0xBA68C8), C(0x6A1B9A) },
        [Role.Ground] = new[] { C(0x8D6E63), C(0x5D4037), C(0xA1887F) },
    };
    /// <summary>Value gradients for inlets and outlets, light to dark.</summary>
    static readonly Dictionary<Role, Color[]> Ramp = new()
    {
        [Role.Inlet] = new[] { C(0xB3E5FC), C(0x4FC3F7), C(0x1E88E5), C(0x3949AB), C(0x5E35B1), C(0x311B92) },
        [Role.Outlet] = new[] { C(0xFFE0B2), C(0xFFB74D), C(0xFB8C00), C(0xE64A19), C(0xC62828), C(0x7F0000) },
    };
    public static readonly Color Wall = C(0x9E9E9E);
    public static readonly Color SetWall = C(0xB0BEC5);  // "Set this face as Wall" just now, pale so it reads apart from the amber it's about to become
    public static readonly Color Editing = C(0xFFEB3B);  // a wall capped for heat transfer, being edited right now
    /// <summary>
    /// Takes 0xRRGGBB at full alpha, e.g. 0x123456 gives R 18, G 52, B 86.
    /// </summary>
    static Color C(int rgb) => Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);

    /// <summary>What the face WILL paint as, so the panel names the colour a Set Condition just picked over the one it had: a face being decided shows the colour it's about to take, not the one from last time.</summary>
    public static Color Preview(Role? r) =>
        r is Role role
            ? (role != Role.Wall ? (Family.TryGetValue(role, out var fam) ? fam[0] : Wall) : SetWall)
            : Wall;

    /// <summary>Colour per grouped row, keyed by BRow.Key. Boundaries sorted by input value within their family, so two boundaries only share a colour when the values actually agree.</summary>
    public static Dictionary<string, Color> Assign(IEnumerable<BRow> rows)
    {
        var col = new Dictionary<string, Color>();
        var values = new Dictionary<Role, List<(string sig, string kind, double value)>>();
        foreach (var g in rows)
        {
            if (g.Tag is not { } t || (t.Role is not (Role.Inlet or Role.Outlet)) || g.Faces is not { Count: > 0 }) continue;
            if (!values.TryGetValue(t.Role, out var lst)) values[t.Role] = lst = new();
            var sig = ValueSig(t);  // same rounding as the panel name, so identical values always share a hue
            // Rows with the same signature count once, and the first one's value is the one kept.
            if (!lst.Any(x => x.sig == sig)) lst.Add((sig, t.Kind ?? "", t.Value));
        }
        // Sorted by kind first (ordinal), then by value, so shade order follows value only within
        // one kind.
        foreach (var lst in values.Values) lst.Sort((a, b) => a.kind != b.kind ? string.CompareOrdinal(a.kind, b.kind) : a.value.CompareTo(b.value));
        var wallVals = new Dictionary<Role, List<string>>();
        foreach (var g in rows)
        {
            if (g.Faces is not { Count: > 0 }) continue;
            if (g.Kind == "side") continue;  // a cap's rim goes back to the colour it had: it's described by the disc, and painting it as a whole wall is what hid the disc's colour
            var t = g.Tag;
            if (t is { IsHeat: true, Kind: not "heat_none" } && g.Kind != "body")
            {
                // Rungs are counted over every row, including body, side and faceless ones, so a
                // value carried only by those still takes a rung.
                var rungs = rows.Where(x => x.Tag is { IsHeat: true, Kind: not "heat_none" }).Select(x => (x.Tag.Kind, x.Tag.Value)).Distinct().OrderBy(x => x.Kind).ThenBy(x => x.Item2).ToList();
                var ri = rungs.IndexOf((t.Kind, t.Value));
                var n = rungs.Count;
                var ramp = new[] { Color.FromArgb(0xFF, 204, 128), Color.FromArgb(0xFF, 167, 38), Color.FromArgb(0xF5, 124, 0), Color.FromArgb(0xE6, 74, 25), Color.FromArgb(0xC6, 40, 40) };
                // Five heat rungs: three rungs land on 0, 2 and 4, and five rungs use every shade.
                col[g.Key] = ramp[n <= 1 ? 3 : (int)Math.Round((double)ri * (ramp.Length - 1) / (n - 1))];  // one rung is "on", not the darkest; the rungs otherwise walk the whole ramp
            }
            else if (t is { Role: Role.Wall } && g.Kind != "body")
                col[g.Key] = SetWall;  // a set wall is its own colour now, so a capped face's wall still says it's capped without its heat-flux face reading the same
            else if (t is null || t.Role == Role.Wall || !Family.ContainsKey(t.Role))
            {
                // Body rows get no entry at all, so Show never highlights them.
                if (g.Kind != "body") col[g.Key] = Wall;
            }
            else if (Ramp.TryGetValue(t.Role, out var ramp) && values.TryGetValue(t.Role, out var lst))
            {
                var n = lst.Count;
                var i = lst.FindIndex(x => x.sig == ValueSig(t));
                // Six-shade ramp example: three values map i = 0, 1, 2 to k = 0, 2, 5, because
                // Math.Round(2.5) rounds to even. A single value takes k = 6 / 2 - 1 = 2.
                var k = n == 1 ? ramp.Length / 2 - 1 : (int)Math.Round((double)i * (ramp.Length - 1) / (n - 1));  // one distinct value sits in the middle, not pure white
                // This overrides the spread. With eight values, i = 7 wraps to k = 1, so shades
                // repeat in sort order.
                if (n > ramp.Length) k = i % ramp.Length;  // more values than the ramp has, so better to repeat in order than to bunch at the endpoints
                // The clamp keeps k inside the ramp even if the signature were not found (i = -1).
                col[g.Key] = ramp[Math.Max(0, Math.Min(ramp.Length - 1, k))];
            }
            else  // a role with no gradient of its own still has to differ from the grey wall, one shade of its family per distinct value
            {
                // Unlike ValueSig, this rounds to nine decimal places, so values that share a panel
                // name can still get separate shades here.
                var sig = $"{t.Kind}|{Math.Round(t.Value, 9).ToString("R", System.Globalization.CultureInfo.InvariantCulture)}|{t.Terrain}|{t.Dir}";
                if (!wallVals.TryGetValue(t.Role, out var ws)) wallVals[t.Role] = ws = new();
                // Shades go in first-seen row order, not sorted by value.
                var wi = ws.IndexOf(sig); if (wi < 0) { ws.Add(sig); wi = ws.Count - 1; }
                var fam = Family[t.Role];
                // Past the family's length the shades wrap, e.g. the fifth value on a four-colour
                // family reuses the first.
                col[g.Key] = fam[wi % fam.Length];  // two different values in one family must not share a colour
            }
        }
        return col;
    }

    // doc → signature + highlight sets, so repaints stay cheap and removing one can't error.
    static readonly Dictionary<PartDocument, (string sig, List<HighlightSet> sets)> shown = new();

    public static void Show(PartDocument doc, List<BRow> rows)
    {
        try
        {
            if (!UserSettings.Load().BoundaryColours) { Clear(doc); return; }  // an off switch that left the paint up wasn't off
            var col = Assign(rows);
            Glyphs.Show(doc, rows, col);  // same switch, the same file, the same moment: if a dot is up at all, this is the particular dot it's about

            // Grey walls get no highlight set; only coloured faces are painted.
            var grouped = rows.Where(r => col.ContainsKey(r.Key) && col[r.Key] != Wall)
                              .GroupBy(r => col[r.Key]).ToList();
            // The signature covers each colour and its faces' transient keys, so any change in
            // colour or face membership forces a rebuild.
            var sig = string.Join(";", grouped.Select(g => g.Key.ToArgb() + ":" + string.Join(",", g.SelectMany(r => r.Faces).Select(f => f.TransientKey))));
            // The cache is reused only when nothing changed and every set is still alive.
            if (shown.TryGetValue(doc, out var prev) && prev.sig == sig && Intact(prev.sets, grouped.Count)) return;

            Clear(doc);
            var sets = new List<HighlightSet>();
            var tg = ((Application)doc.Parent).TransientObjects;
            foreach (var g in grouped)
            {
                var hs = doc.CreateHighlightSet();
                hs.Color = tg.CreateColor(g.Key.R, g.Key.G, g.Key.B, 1);
                foreach (var f in g.SelectMany(r => r.Faces))
                    try { hs.AddItem(f); } catch { }
                sets.Add(hs);
            }
            // The cache is stored only after every set is built. An earlier exception leaves no
            // entry, so the next call rebuilds.
            shown[doc] = (sig, sets);
        }
        catch (Exception e) { Log.Write("boundary colours: " + e.Message); }
    }

    /// <summary>False when any highlight set came up empty: Inventor dropped it (undo, view change) and handed back an object that throws when read, so the cache belongs rebuilt rather than reused.</summary>
    static bool Intact(List<HighlightSet> sets, int want)
    {
        // Reading Count on a dropped set throws, which counts as not intact.
        try { return sets.Count == want && sets.All(h => h.Count > 0); } catch { return false; }
    }

    public static void Clear(PartDocument doc)
    {
        try { Glyphs.Clear(doc); } catch { }
        if (doc is null || !shown.TryGetValue(doc, out var prev)) return;
        // Each set is removed on its own, so one dead set doesn't stop the rest or the entry
        // removal.
        foreach (var hs in prev.sets) { try { hs.Clear(); hs.Delete(); } catch { } }
        shown.Remove(doc);
    }

    /// <summary>Forget the paint's cache WITHOUT trying to remove anything: when the maintainer drops both lists they were just destroyed, so they're dead, and what's in them is already gone. Clear() throws on those, and then the dictionary entry stays and blocks every later repaint.</summary>
    public static void Forget(PartDocument doc)
    {
        try { Clear(doc); } catch { }  // almost certainly throws here: that's the situation this names
        // This runs even when Clear threw before it could remove the entry.
        shown.Remove(doc);
    }

    /// <summary>What this part is ACTUALLY carrying right now, so one that looks unpainted can be told apart from one that IS painted but isn't being asked again: "none" could only mean the panel's level had fallen behind the part, the same missed repaint as the roughness boxes.</summary>
    public static string State(PartDocument doc) => shown.TryGetValue(doc, out var p) ? p.sets.Count + " colour sets" : "none";

    /// <summary>A boundary's value signature, rounded to three significant figures, so near-identical inputs share a shade.</summary>
    internal static string ValueSig(Roles.Tag t) =>
        $"{t.Kind}|{double.Parse(t.Value.ToString("G3", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture).ToString("R", System.Globalization.CultureInfo.InvariantCulture)}|{t.Terrain}|{t.Dir}";
}
