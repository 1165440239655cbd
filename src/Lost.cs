using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Calsavel;

/// <summary>
/// Faces that HAD a type and lost it: the change to the part removed them and
/// Boundaries converts to walls what it no longer recognizes.
///
/// It compares the regions of the study against the memory of the last one (per
/// file and study), and records losses only when the body GEOMETRY has changed.
/// </summary>
public static class Lost
{
    // Resize/move faces to keep their type: direct editing.
    public const string Tip = "Tip: to move or resize a tagged face, use 3D Model › Direct Edit (Move / Size): the boundary stays on the face.";

    /// <summary>
    /// Property names are the JSON keys of the stored file; renaming one makes existing files load
    /// with that field left empty.
    /// </summary>
    private sealed class Memory
    {
        public string? geom { get; set; }
        public Dictionary<string, Group> groups { get; set; } = new();
        public Dictionary<string, Group> lost { get; set; } = new();
        public Dictionary<string, int> lostRole { get; set; } = new();
    }
    private sealed class Group
    {
        public string? label { get; set; }
        public string? role { get; set; }
        public int n { get; set; }
    }

    private static string FileOf(Inventor.PartDocument doc, string sid)
    {
        string path;
        try { path = doc.InternalName; } catch { path = null; }
        if (string.IsNullOrEmpty(path)) path = string.IsNullOrEmpty(doc.FullFileName) ? doc.DisplayName : doc.FullFileName.ToLowerInvariant();
        // The path is reduced to the first 16 hex characters of its SHA-1; with the study id this
        // gives one file per part and study.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(path))).Substring(0, 16);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Calsavel", "boundary-memory", key + "." + sid + ".json");
    }

    private static Memory Load(string f)
    {
        // A missing, unreadable or malformed file gives null, which callers treat as no memory.
        try { return JsonSerializer.Deserialize<Memory>(File.ReadAllText(f)); } catch { return null; }
    }

    private static void Save(string f, Memory m)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            Disk.WriteAllText(f, JsonSerializer.Serialize(m));
        }
        catch { }
    }

    /// <summary>Signature of the body geometry: faces + volume. It detects whether
    /// the part actually changed, regardless of what it is (cut, chamfer, hole,
    /// fillet, extrusion...).</summary>
    public static string Geom(Inventor.PartDocument doc)
    {
        var sb = new StringBuilder();
        foreach (Inventor.SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            sb.Append($"{b.Name}|{b.Faces.Count}|{b.Volume[0.01].ToString("F4")};");
        return sb.ToString();
    }

    /// <summary>The tagged regions of the study; those that should not be compared
    /// are not counted (walls, and a face split in two takes several regions).</summary>
    private static Dictionary<string, Group> Groups(List<BRow> rows)
    {
        var g = new Dictionary<string, Group>();
        foreach (BRow r in rows)
        {
            Roles.Tag t = r.Tag;
            if (t == null || t.Role == Role.Wall || r.Faces == null || r.Faces.Count == 0) continue;
            if (r.Kind == "side" || r.Kind == "opening" || r.Kind == "body") continue; // split, equals and same-shape evolve: not comparable
            // Values merge at three significant digits in invariant culture: 0.1234 and 0.1231
            // both give "0.123", so both rows count in one group.
            string key = $"{t.Role}|{t.Kind}|{t.Value.ToString("G3", CultureInfo.InvariantCulture)}";
            string first = (r.ValueText ?? "").Split(" · ")[0];
            if (!g.TryGetValue(key, out Group gg)) g[key] = gg = new Group { label = Roles.Info(t.Role).Label.ToLowerInvariant() + (first.Length > 0 ? " (" + first + ")" : ""), role = t.Role.ToString() };
            gg.n += r.Faces.Count;
        }
        return g;
    }

    /// <summary>How many tagged faces each group of the study has (with label, for hints).</summary>
    public static Dictionary<string, (string label, int n)> Counts(Inventor.PartDocument doc, Study st)
        => Groups(BoundaryModel.Build(doc, st)).ToDictionary(k => k.Key, v => (v.Value.label, v.Value.n));

    /// <summary>After Studies builds the boundaries: updates the memory and returns
    /// the "lost" notices (the ones to show).</summary>
    public static List<string> Check(Inventor.PartDocument doc, List<BRow> rows)
    {
        var notices = new List<string>();
        try
        {
            string file = FileOf(doc, Studies.ActiveId(doc));
            Dictionary<string, Group> current = Groups(rows);
            string geom = Geom(doc);
            Memory m = Load(file);
            // With no usable memory, the current state becomes the baseline and nothing is
            // reported on this run.
            if (m == null) { Save(file, new Memory { geom = geom, groups = current }); return notices; }

            bool dirty = false;
            if (m.geom != geom)
            {
                // The geometry changed: what had faces and now has fewer (or none) was
                // a real cut, and those faces were lost.
                foreach (KeyValuePair<string, Group> kv in m.groups)
                {
                    string key = kv.Key; Group was = kv.Value;
                    int curN = current.TryGetValue(key, out Group now) ? now.n : 0;
                    // The stored n stays the count from before the first loss, so a further drop
                    // does not lower the target needed to restore it.
                    if (curN < was.n && !m.lost.ContainsKey(key))  // already announced: doesn't advance again
                    {
                        m.lost[key] = new Group { label = was.label, role = was.role, n = was.n };
                        // The role total comes from the groups before this change. A later split
                        // that moves faces to new keys of the same role can then still clear the
                        // loss below.
                        m.lostRole[was.role] = m.groups.Values.Where(x => x.role == was.role).Sum(x => x.n);

                        Log.Write($"boundaries: {was.label} had {was.n} face(s), now {curN} after a geometry change");
                    }
                }
                m.geom = geom; dirty = true;
            }
            // A group is restored if it reaches its faces, or if its ROLE does (split:
            // one face becomes two equal ones, the region changes its shape/value).
            foreach (string key in m.lost.Keys.ToList())
            {
                Group l = m.lost[key];
                int cur = current.TryGetValue(key, out Group g) ? g.n : 0;
                int roleNow = current.Values.Where(x => x.role == l.role).Sum(x => x.n);
                // A loss clears when its own group is back to the stored count, or when its role's
                // total over all groups reaches the total from before the change.
                if (cur >= l.n || (m.lostRole.TryGetValue(l.role, out int roleWas) && roleNow >= roleWas))
                { m.lost.Remove(key); dirty = true; }
            }
            // This must come after the loss scan, which compares against the old m.groups. The
            // baseline is replaced even without a geometry change, so count drops from retagging
            // alone are never recorded as losses.
            if (!SameGroups(m.groups, current)) { m.groups = current; dirty = true; }
            if (dirty) Save(file, m);
            foreach (Group l in m.lost.Values)
            {
                int here = 0;
                foreach (KeyValuePair<string, Group> kv in current)
                {
                    if (kv.Value.label == l.label) here += kv.Value.n;
                }
                // here counts current faces with the same label, whatever their key. If a lost
                // group of 4 now matches 1 face, the notice says "3 of the 4 faces"; if it matches
                // none, the whole-group message is used.
                int missing = l.n - here;
                notices.Add(missing < l.n
                    ? $"{missing} of the {l.n} faces of the {l.label} lost their type in the last change to the part: set them again (they are walls now)."
                    : $"{(l.n == 1 ? "1" : "The")} {l.label} lost {(l.n == 1 ? "its face" : $"its {l.n} faces")} in the last change to the part: set it again (it is a wall now).");
            }
        }
        catch (Exception ex) { Log.Write("lost boundaries: " + ex.Message); }
        return notices;
    }

    private static bool SameGroups(Dictionary<string, Group> a, Dictionary<string, Group> b)
    {
        if (a.Count != b.Count) return false;
        foreach (KeyValuePair<string, Group> kv in a)
            if (!b.TryGetValue(kv.Key, out Group g) || g.n != kv.Value.n) return false;
        return true;
    }

    /// <summary>Clears the "lost" memory: the user accepted them as walls.</summary>
    public static void Accept(Inventor.PartDocument doc)
    {
        try
        {
            string f = FileOf(doc, Studies.ActiveId(doc));
            Memory m = Load(f);
            // Only the losses are cleared; geom and groups stay, so the current faces are the
            // baseline for the next change.
            if (m != null && m.lost.Count > 0) { m.lost.Clear(); m.lostRole.Clear(); Save(f, m); }
        }
        catch { }
    }
}
