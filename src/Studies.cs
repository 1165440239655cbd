using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Inventor;

namespace Calsavel;

/// <summary>
/// Studies: named, independent analyses of one part. Part-scoped sets (Calsavel.Flow, material, refinements,
/// obstacles) take a "." + studyId suffix (".s1" = the legacy, unsuffixed sets); Calsavel.Runs.<studyId> and every body
/// "Body.<studyId>" are scoped directly. The list is one part set, Calsavel.Studies: "sN<TAB>name<TAB>question" per line,
/// "active", and an ever-increasing "next" (ids and run numbers are never reused).
/// </summary>
public static class Studies
{
    const string ListSet = "Calsavel.Studies", RunsSet = "Calsavel.Runs", RunCountSet = "Calsavel.RunCount";
    public const string MarkerFile = ".calsavel-part.json";

    /// <summary>All studies, oldest first. A document without the list (a fresh part, or one older than Studies)
    /// has exactly one: the legacy "s1", whose sets have no suffix.</summary>
    public static List<StudyInfo> All(PartDocument doc)
    {
        var l = new List<StudyInfo>();
        if (doc.AttributeSets.NameIsUsed[ListSet])
        {
            AttributeSet a = doc.AttributeSets[ListSet];
            if (a.NameIsUsed["list"])
                foreach (string line in ((string)a["list"].Value).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] f = line.Split('\t');
                    // Missing fields fall back: no name gives the id, no question gives "", and an
                    // empty fourth field means no pinned folder.
                    l.Add(new StudyInfo { Id = f[0], Name = f.Length > 1 ? f[1] : f[0], Question = f.Length > 2 ? f[2] : "", Folder = f.Length > 3 && f[3].Length > 0 ? f[3] : null });
                }
        }
        // A part with no list, or with an empty one, reads as the single legacy study s1.
        if (l.Count == 0) l.Add(new StudyInfo { Id = "s1", Name = "Study 1", Question = "" });
        return l;
    }

    /// <summary>Any Calsavel data at all (a part set up by an older version has some of it without the list).</summary>
    public static bool HasAny(PartDocument doc)
    {
        try
        {
            var s = doc.AttributeSets;
            return s.NameIsUsed[ListSet] || s.NameIsUsed["Calsavel.Flow"] || s.NameIsUsed["Calsavel.Study"]
                || s.NameIsUsed["Calsavel.Job"] || s.NameIsUsed["Calsavel.Results"];
        }
        catch { return false; }
    }

    public static string ActiveId(PartDocument doc)
    {
        try
        {
            if (doc.AttributeSets.NameIsUsed[ListSet] && doc.AttributeSets[ListSet].NameIsUsed["active"])
            {
                string a = (string)doc.AttributeSets[ListSet]["active"].Value;
                // A stored active id counts only while that study still exists; otherwise the
                // first study is active.
                if (All(doc).Any(x => x.Id == a)) return a;
            }
        }
        catch { }
        return All(doc)[0].Id;
    }

    public static StudyInfo Active(PartDocument doc) { string id = ActiveId(doc); return All(doc).First(x => x.Id == id); }

    /// <summary>
    /// "s12" gives 12. Null, "s" or a non-numeric tail gives 0.
    /// </summary>
    public static int Number(string id) => id != null && id.Length > 1 && int.TryParse(id.Substring(1), out int n) ? n : 0;

    /// <summary>The "n" of the next generated name ("Study {n}"): the first from the study count + 1 on whose name
    /// and folder on disk are both free (a renamed study keeps its folder). So renaming or deleting a study can't
    /// make a new one take its number.</summary>
    public static int NameNumber(PartDocument doc)
    {
        HashSet<string> taken = HasAny(doc) ? All(doc).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Start at the study count + 1 and skip names used by a study or by a folder on disk. With
        // 3 studies and "Study 4" already a folder, this gives 5.
        int n = taken.Count + 1;
        while (taken.Contains("Study " + n) || FolderTaken(doc, "Study " + n)) n++;
        return n;
    }

    static bool FolderTaken(PartDocument doc, string name)
    {
        try { return Directory.Exists(Path.Combine(ResultsRoot(doc), Clean(name))); } catch { return false; }
    }

    /// <summary>The id counter; survives deleting studies. A pre-list part is the legacy s1, and s2 is the first.</summary>
    public static int NextNumber(PartDocument doc)
    {
        int n = 0;
        try { if (doc.AttributeSets.NameIsUsed[ListSet] && doc.AttributeSets[ListSet].NameIsUsed["next"]) n = (int)doc.AttributeSets[ListSet]["next"].Value; } catch { }
        // The larger of the stored counter and the highest id + 1. A pre-list part has only s1 and
        // no counter, so this gives 2.
        return Math.Max(n, All(doc).Max(x => Number(x.Id)) + 1);
    }

    static void Save(PartDocument doc, List<StudyInfo> list, string active, int next = 0)
    {
        // Never lower the stored counter. Calls that pass no next (SetActive, Rename) keep it, so
        // deleted ids are never handed out again.
        next = Math.Max(next, NextNumberOrZero(doc));
        // The list set is dropped and rebuilt whole on every save.
        if (doc.AttributeSets.NameIsUsed[ListSet]) doc.AttributeSets[ListSet].Delete();
        AttributeSet a = doc.AttributeSets.Add(ListSet);
        // Name goes through Clean, so it can hold no tab or newline to break the
        // "id<TAB>name<TAB>question[<TAB>folder]" line. The folder field is written only when it
        // is pinned.
        a.Add("list", ValueTypeEnum.kStringType, $@"{string.Join("\n", list.Select(x => $"{x.Id}\t{Clean(x.Name)}\t{x.Question}" + (x.Folder != null ? "\t" + x.Folder : "")))}");
        a.Add("active", ValueTypeEnum.kStringType, active);
        if (next > 0) a.Add("next", ValueTypeEnum.kIntegerType, next);
    }

    static int NextNumberOrZero(PartDocument doc)
    {
        try { return doc.AttributeSets.NameIsUsed[ListSet] && doc.AttributeSets[ListSet].NameIsUsed["next"] ? (int)doc.AttributeSets[ListSet]["next"].Value : 0; }
        catch { return 0; }
    }

    public static string StudyFolder(PartDocument doc) => Path.Combine(ResultsRoot(doc), Active(doc).Dir);

    public static string CleanName(string n) => Clean(n);

    /// <summary>A study name that is safe as a file name: no forbidden characters, nothing padded.</summary>
    static string Clean(string n)
        => string.Join(" ", (n ?? "").Split('\t', '\n', '\r', '/', '\\', ':', '*', '?', '"', '<', '>', '|')).Trim();

    public static void SetActive(PartDocument doc, string id) => Save(doc, All(doc), id);

    /// <summary>A new study. Forms on a built-in part start from a clean slate — the dirt of the Create form (no
    /// refinement, no obstacle, whatever boundaries were chosen) must not become a finished study nobody set up.</summary>
    public static StudyInfo Create(PartDocument doc, string name, string question)
    {
        if (!HasAny(doc))
        {
            ClearOrphans(doc);                     // body dirt without a list
            // The first study takes id s1, so any unsuffixed sets are its own. The counter starts
            // at 2.
            var first = new StudyInfo { Id = "s1", Name = UniqueName(doc, new List<StudyInfo>(), string.IsNullOrWhiteSpace(name) ? "Study 1" : name), Question = question ?? "" };
            Save(doc, new List<StudyInfo> { first }, "s1", 2);
            return first;
        }
        var list = All(doc);
        int n = NextNumber(doc);
        // The id comes from the counter and the new study becomes active. An empty name becomes
        // "Study <id number>".
        var s = new StudyInfo { Id = "s" + n, Name = UniqueName(doc, list, string.IsNullOrWhiteSpace(name) ? "Study " + n : name), Question = question ?? "" };
        list.Add(s);
        Save(doc, list, s.Id, n + 1);
        return s;
    }

    /// <summary>A study name that won't clash: "/" can't be a folder name, nothing empty, and names are unique
    /// case-insensitively (study folders are named after them).</summary>
    static string UniqueName(PartDocument? doc, List<StudyInfo> list, string name)
    {
        // Slashes become "-", other forbidden characters and whitespace runs become one space, and
        // ends are trimmed. "a/b: c" becomes "a-b c".
        name = System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(name ?? "", @"[/\\]", "-"), @"[:*?""<>|\s]+", " ").Trim(' ', '-');
        // Capped at 60 characters, trimming a space or dash left at the cut.
        if (name.Length > 60) name = name[..60].TrimEnd(' ', '-');
        name = Clean(name);
        if (name.Length == 0) name = "Study";
        string n = name;
        int i = 2;
        while (list.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) || (doc != null && FolderTaken(doc, n))) n = name + " (" + i++ + ")";
        return n;
    }

    static string UniqueName(List<StudyInfo> list, string name) => UniqueName(null, list, name);

    /// <summary>The folder keeps the created name: a rename after results exist moves NOTHING — the Details window
    /// tells the user as much (the folder path is selectable). Moving would strand the runs' run-folder links, the
    /// collision check and the marker; renamable folders are a real feature (pin the folder on the study or on a
    /// run), not this side effect.</summary>
    public static void Rename(PartDocument doc, string id, string name)
    {
        var list = All(doc);
        var s = list.First(x => x.Id == id);
        // Pin the folder to the current name before it changes, so the study keeps pointing at the
        // folder that already holds its results.
        s.Folder ??= Clean(s.Name);
        s.Name = UniqueName(list.Where(x => x.Id != id).ToList(), name);
        Save(doc, list, ActiveId(doc));
    }

    /// <summary>Copy of the study. Results stay with the original; the copy starts with no runs.</summary>
    public static StudyInfo Duplicate(PartDocument doc, string id)
    {
        StudyInfo s = All(doc).First(x => x.Id == id);
        StudyInfo copy = Create(doc, s.Name + " (copy)", s.Question);
        foreach (string set in Store.StudyScopedSets)
        {
            string src = Store.Key(set, id);
            if (!doc.AttributeSets.NameIsUsed[src]) continue;
            string dst = Store.Key(set, copy.Id);
            // Any set already under the copy's id is replaced, not merged.
            if (doc.AttributeSets.NameIsUsed[dst]) doc.AttributeSets[dst].Delete();
            AttributeSet dest = doc.AttributeSets.Add(dst);
            foreach (Inventor.Attribute x in doc.AttributeSets[src]) dest.Add(x.Name, x.ValueType, x.Value);
        }
        Store.CopyBodies(doc, id, copy.Id);
        // The copy sits right below its original.
        try
        {
            var list = All(doc);
            var me = list.First(x => x.Id == copy.Id);
            list.Remove(me);
            // Re-inserted right after the original's current position.
            list.Insert(list.FindIndex(x => x.Id == id) + 1, me);
            Save(doc, list, ActiveId(doc));
        }
        catch { }
        return copy;
    }

    public static void Delete(PartDocument doc, string id)
    {
        var list = All(doc);
        foreach (string set in Store.StudyScopedSets.Append(RunsSet))
        {
            string k = Store.Key(set, id);
            if (doc.AttributeSets.NameIsUsed[k]) doc.AttributeSets[k].Delete();
        }
        // Bodies: whoever kept no body of their own inherits the study's indicators from `doc`; the deleted study's
        // bodies are removed (their forms go with).
        if (id == "s1")
            foreach (StudyInfo o in list.Where(x => x.Id != "s1"))
                if (!Store.AnyBodyRole(doc, o.Id)) Store.CopyBodies(doc, "s1", o.Id);
        Store.DeleteBodies(doc, id);
        list.RemoveAll(x => x.Id == id);
        // The last study is gone: the list and the job set are removed and the orphan sweep clears
        // the rest, so the part is back to having no studies.
        if (list.Count == 0)
        {
            foreach (string set in new[] { ListSet, "Calsavel.Job" })
                if (doc.AttributeSets.NameIsUsed[set]) doc.AttributeSets[set].Delete();
            ClearOrphans(doc);
            return;
        }
        // Must run before Save: ActiveId still reads the old stored list, so this check sees
        // whether the deleted study was the active one. If it was, the first remaining study
        // becomes active.
        Save(doc, list, ActiveId(doc) == id ? list[0].Id : ActiveId(doc));
        ClearOrphans(doc);
    }

    /// <summary>Remove study sets/bodies whose study no longer exists (useful after older-build interleaving).</summary>
    public static void ClearOrphans(PartDocument doc)
    {
        try
        {
            // Without a list there are no ids, so every study-scoped set is an orphan, unsuffixed
            // ones included.
            HashSet<string> ids = doc.AttributeSets.NameIsUsed[ListSet] ? All(doc).Select(x => x.Id).ToHashSet() : new HashSet<string>();
            List<string> prefixes = Store.StudyScopedSets.Append(RunsSet).ToList();
            var del = new List<string>();
            foreach (object so in doc.AttributeSets)
            {
                string s = ((AttributeSet)so).Name;
                foreach (string p in prefixes)
                {
                    // An unsuffixed set belongs to the legacy s1 and goes once s1 is gone.
                    if (s == p) { if (!ids.Contains("s1")) del.Add(s); continue; }
                    // "Calsavel.Flow.s3" yields id "s3". A set whose id is not in the list is an
                    // orphan.
                    if (s.StartsWith(p + ".s") && !ids.Contains(s.Substring(p.Length + 1))) del.Add(s);
                }
            }
            // Collected first and deleted after the loop, so the attribute sets are not changed
            // while they are being enumerated.
            foreach (string d in del.Distinct())
                try { doc.AttributeSets[d].Delete(); } catch { }
            foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            {
                List<string> bad = new();
                foreach (AttributeSet a in b.AttributeSets)
                    if (a.Name == "Calsavel.Body" ? !ids.Contains("s1") : a.Name.StartsWith("Calsavel.Body.s") && !ids.Contains(a.Name.Substring("Calsavel.Body".Length + 1))) bad.Add(a.Name);
                foreach (string d in bad) try { b.AttributeSets[d].Delete(); } catch { }
            }
            if (del.Count > 0) Log.Write("orphan study sets removed: " + string.Join(", ", del.Distinct()));
        }
        catch (Exception e) { Log.Write("orphan sets: " + e.Message); }
    }

    /// <summary>The folders a study occupies: its results folders and its job folders. A job folder is included
    /// only if no run or mesh job of another study points at it.</summary>
    public sealed class StudyFolders
    {
        public string Root;
        public List<string> results = new(), jobs = new();
    }

    public static StudyFolders FoldersOf(PartDocument doc, string id)
    {
        var f = new StudyFolders();
        try
        {
            StudyInfo st = All(doc).FirstOrDefault(x => x.Id == id);
            if (st == null) return f;
            f.Root = ResultsRoot(doc);
            var mine = Runs(doc, id);

            var candidates = new List<string> { Path.Combine(f.Root, st.Dir) };
            // A run's parent folder is the study folder it was written under, which may differ
            // from the current one.
            foreach (RunInfo r in mine) if (!string.IsNullOrEmpty(r.RunFolder)) candidates.Add(Path.GetDirectoryName(r.RunFolder));

            // Only folders inside this project's Results folder ("Name · CalsavelCFD"), never the folder itself:
            // a study's run folder always lives there, and the study's own job folder lives there ONLY if it never
            // ran (a run's job folder drifts when the results folder later moves). Deleting studies one by one can't
            // now leave the Results folder to be nuked later — and can never delete the project or the 3D site.
            string root = Path.GetFullPath(f.Root).TrimEnd('\\') + "\\";
            f.results = candidates.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).Select(d => Path.GetFullPath(d).TrimEnd('\\'))
                .Where(d => d.StartsWith(root, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Job folders are shared by name: " · {part} · {study name} · launch stamp".
            string jobPrefix = PartName(doc) + " · " + Clean(st.Name) + " · ";
            var others = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (StudyInfo o in All(doc).Where(x => x.Id != id))
            {
                // Every job and mesh-job folder of the other studies is excluded, even one whose
                // name matches this study's prefix.
                foreach (RunInfo r in Runs(doc, o.Id)) if (!string.IsNullOrEmpty(r.JobFolder)) others.Add(r.JobFolder);
                { string mh = Store.ReadMeshJobOf(doc, o.Id).Item1; if (!string.IsNullOrEmpty(mh)) others.Add(mh); }
            }
            IEnumerable<string?> cand = mine.Select(r => r.JobFolder).Append(Store.ReadMeshJobOf(doc, id).Item1);
            // A job folder counts only if no other study records it and its name starts with
            // "<part> · <study name> · ". An unrelated folder a run happens to point at is never
            // included.
            f.jobs = cand.Where(j => !string.IsNullOrEmpty(j) && !others.Contains(j!) && Directory.Exists(j!)
                && Path.GetFileName(j!.TrimEnd('\\')).StartsWith(jobPrefix, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()!;
        }
        catch (Exception e) { Log.Write("study folders: " + e.Message); }
        return f;
    }

    /// <summary>Removes a study's folders from disk, then the project's Results folder if deleting them emptied it
    /// (leaving only Calsavel's marker) — last one out closes the door. Never acts on a sibling study's folders.</summary>
    public static void DeleteFolders(StudyFolders f)
    {
        foreach (string d in f.results.Concat(f.jobs))
        {
            try { if (Directory.Exists(d)) Directory.Delete(d, true); }
            catch (Exception e) { Log.Write("delete study: " + d + ": " + e.Message); }
        }
        try
        {
            // The root goes only when nothing but the marker is left in it, and also when it is
            // already empty.
            if (!string.IsNullOrEmpty(f.Root) && Directory.Exists(f.Root))
                if (!Directory.EnumerateFileSystemEntries(f.Root).Any(x => Path.GetFileName(x) != MarkerFile))
                    Directory.Delete(f.Root, true);
        }
        catch (Exception e) { Log.Write("delete study: root: " + e.Message); }
        if (f.results.Count + f.jobs.Count > 0) Log.Write("delete study: removed " + string.Join(", ", f.results.Concat(f.jobs)));
    }

    /// <summary>A study's runs, oldest first. Legacy "s1" falls back to the pre-multi-run job state; other studies have none.</summary>
    public static List<RunInfo> Runs(PartDocument doc, string studyId = null)
    {
        studyId ??= ActiveId(doc);
        string set = Store.Key(RunsSet, studyId);
        var l = new List<RunInfo>();
        if (doc.AttributeSets.NameIsUsed[set])
            foreach (Inventor.Attribute a in doc.AttributeSets[set])
                try { l.Add(JsonSerializer.Deserialize<RunDto>((string)a.Value)!.ToRun()); } catch { }
        else if (studyId == "s1")
        {
            JobState? j = Store.ReadLegacyJob(doc);
            // The legacy single job appears as run 1 at level "Standard".
            if (j != null) l.Add(new RunInfo { N = 1, JobFolder = j.Folder, Submitted = j.Submitted, GeometryHash = j.GeometryHash, EstCells = j.EstCells, EstMinutes = j.EstMinutes, Level = "Standard" });
        }
        return l.OrderBy(r => r.N).ToList();
    }

    /// <summary>The study's newest run, or null.</summary>
    public static RunInfo? LastRun(PartDocument doc, string studyId = null) => Runs(doc, studyId).LastOrDefault();

    /// <summary>Drops an orphaned run (its folder is gone); returns it if found.</summary>
    public static RunInfo? RemoveRun(PartDocument doc, string jobFolder)
    {
        foreach (StudyInfo st in All(doc))
        {
            var hit = Runs(doc, st.Id).FirstOrDefault(x => string.Equals(x.JobFolder, jobFolder, StringComparison.OrdinalIgnoreCase));
            if (hit == null) continue;
            string set = Store.Key(RunsSet, st.Id);
            // Runs are stored as attributes named "run" + N.
            if (doc.AttributeSets.NameIsUsed[set] && doc.AttributeSets[set].NameIsUsed["run" + hit.N])
                doc.AttributeSets[set]["run" + hit.N].Delete();
            return hit;
        }
        return null;
    }

    public static int NextRunNumber(PartDocument doc, string studyId = null)
    {
        studyId ??= ActiveId(doc);
        // The run number is the larger of the highest stored run and the kept counter. With runs
        // 1–3 and run 3 removed, the counter still says 3, so the next run is 4, not 3 again.
        int n = Runs(doc, studyId).Select(x => x.N).DefaultIfEmpty(0).Max();
        try
        {
            string set = Store.Key(RunCountSet, studyId);
            if (doc.AttributeSets.NameIsUsed[set])
                foreach (Inventor.Attribute a in doc.AttributeSets[set]) if (a.Name == "n") n = Math.Max(n, Convert.ToInt32(a.Value));
        }
        catch { }
        return n + 1;
    }

    static void KeepRunNumber(PartDocument doc, string studyId, int n)
    {
        try
        {
            string set = Store.Key(RunCountSet, studyId);
            if (doc.AttributeSets.NameIsUsed[set]) doc.AttributeSets[set].Delete();
            doc.AttributeSets.Add(set).Add("n", ValueTypeEnum.kIntegerType, n);
        }
        catch { }
    }

    /// <summary>Points every run at its current folder after the results folder has moved: the study's dir is
    /// rebuilt from the study name, so a renamed study's runs otherwise point at folders that no longer exist.
    /// Startup only — never mid-session. Returns how many runs found their folder again.</summary>
    public static int Relocate(PartDocument doc)
    {
        int fixedN = 0;
        try
        {
            string root = ResultsRoot(doc);
            foreach (StudyInfo st in All(doc))
            {
                string set = Store.Key(RunsSet, st.Id);
                if (!doc.AttributeSets.NameIsUsed[set]) continue;
                foreach (Inventor.Attribute a in doc.AttributeSets[set])
                {
                    RunDto? d;
                    try { d = JsonSerializer.Deserialize<RunDto>((string)a.Value); }
                    catch { continue; }
                    if (d == null || string.IsNullOrEmpty(d.run) || Directory.Exists(d.run)) continue;
                    // The guess keeps the run folder's own name and puts it under the current root
                    // and study folder.
                    string guess = Path.Combine(root, st.Dir, Path.GetFileName(d.run.TrimEnd(Path.DirectorySeparatorChar, '/')));
                    if (Directory.Exists(guess))
                    {
                        d.run = guess;
                        // The job folder is moved along only when it is missing or gone.
                        if (string.IsNullOrEmpty(d.job) || !Directory.Exists(d.job)) d.job = guess;
                        a.Value = JsonSerializer.Serialize(d);
                        fixedN++;
                    }
                }
            }
        }
        catch (Exception e) { Log.Write("relocate runs: " + e.Message); }
        return fixedN;
    }

    public static RunInfo AddRun(PartDocument doc, RunInfo r, string studyId = null)
    {
        studyId ??= ActiveId(doc);
        // Read the runs before the set exists. A legacy s1 has its single job only through the
        // fallback in Runs, and that fallback stops once the set is created, so the old run is
        // written into the new set first.
        var all = Runs(doc, studyId);
        r.N = NextRunNumber(doc, studyId);
        // The counter is saved before the run itself, so a number once given out stays taken even
        // if the run is later removed.
        KeepRunNumber(doc, studyId, r.N);
        string set = Store.Key(RunsSet, studyId);
        if (!doc.AttributeSets.NameIsUsed[set])
        {
            AttributeSet fresh = doc.AttributeSets.Add(set);
            foreach (RunInfo old in all) fresh.Add("run" + old.N, ValueTypeEnum.kStringType, JsonSerializer.Serialize(RunDto.From(old)));
        }
        doc.AttributeSets[set].Add("run" + r.N, ValueTypeEnum.kStringType, JsonSerializer.Serialize(RunDto.From(r)));
        return r;
    }

    /// <summary>The folder a new run goes into: Results\<Study>\Run N · <level> · <date>.</summary>
    public static string RunFolderFor(PartDocument doc, StudyInfo st, int n, string level, bool quick)
    {
        string root = ResultsRoot(doc);
        ClaimRoot(doc, root);
        // The time uses "." because ":" cannot appear in a folder name.
        return Path.Combine(root, st.Dir, $"Run {n} · {(quick ? "Quick look" : level)} · {DateTime.Now:yyyy-MM-dd HH.mm}");
    }

    /// <summary>The project's results folder: beside the open part by default, else the configured folder, else
    /// ~/Calsavel/Results. Named after the part, Windows style ("dem" → "dem · CalsavelCFD"), with " (2)", " (3)"
    /// on a collision — never clobbering another part's results (a copied project folder keeps the old part's run folders).</summary>
    public static string ResultsRoot(PartDocument doc)
    {
        UserSettings s = UserSettings.Load();
        // Beside the part only when the part has been saved and the setting asks for it or no
        // folder is configured. Otherwise the configured folder, or Documents\Calsavel\Results.
        string parent = (s.ResultsBesidePart || string.IsNullOrWhiteSpace(s.ResultsFolder)) && !string.IsNullOrEmpty(doc.FullFileName) ? Path.GetDirectoryName(doc.FullFileName)!
            : (string.IsNullOrWhiteSpace(s.ResultsFolder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Calsavel", "Results") : s.ResultsFolder);
        string name = PartName(doc);
        // Windows-style dedupe: the first folder that is free or belongs to this part.
        for (int i = 1; i < 100; i++)
        {
            // The first pass uses the plain name, then " (2)" up to " (99)". If all are taken by
            // other parts, the plain name is returned anyway.
            string folder = Path.Combine(parent, (i == 1 ? name : $"{name} ({i})") + " · CalsavelCFD");
            if (!Directory.Exists(folder) || Ours(doc, folder)) return folder;
        }
        return Path.Combine(parent, name + " · CalsavelCFD");
    }

    /// <summary>The part's per-document identity (InternalName survives renames and save-as).</summary>
    static string? DocId(PartDocument doc) { try { return doc.InternalName; } catch { return null; } }

    /// <summary>True if this folder belongs to the open part: its marker's id matches, or, without a marker, one of
    /// the part's recorded run folders lies inside it.</summary>
    static bool Ours(PartDocument doc, string root)
    {
        try
        {
            string marker = Path.Combine(root, MarkerFile);
            if (File.Exists(marker))
            {
                using var j = JsonDocument.Parse(File.ReadAllText(marker));
                // The marker's part_id must equal this document's InternalName.
                return j.RootElement.TryGetProperty("part_id", out JsonElement pid) && pid.GetString() == DocId(doc);
            }
            string full = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            // Without a marker, the folder is this part's when any recorded run folder lies inside
            // it.
            return All(doc).Any(st => Runs(doc, st.Id).Any(r => !string.IsNullOrEmpty(r.RunFolder) && Path.GetFullPath(r.RunFolder!).StartsWith(full, StringComparison.OrdinalIgnoreCase)));
        }
        catch { return false; }
    }

    /// <summary>Stamps a project folder when the first part is sent, so other parts (and copies) can't claim it.</summary>
    static void ClaimRoot(PartDocument doc, string root)
    {
        try
        {
            string marker = Path.Combine(root, MarkerFile);
            // An existing marker is never rewritten, so the first part to claim a folder keeps it.
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(root);
            Disk.WriteAllText(marker, JsonSerializer.Serialize(new
            {
                part_id = DocId(doc), part = PartName(doc), part_file = doc.FullFileName,
                created = DateTime.UtcNow.ToString("u"),
            }));
            try { File.SetAttributes(marker, FileAttributes.Hidden); } catch { }
        }
        catch (Exception e) { Log.Write("results folder marker: " + e.Message); }
    }

    /// <summary>Where a run's results live.</summary>
    public static string ResultsDir(RunInfo? r) =>
        r == null ? null!
        : !string.IsNullOrEmpty(r.RunFolder) && File.Exists(Path.Combine(r.RunFolder, "summary.json"))
            ? r.RunFolder! : Path.Combine(r.JobFolder ?? "", "results");

    /// <summary>Part file name without extension, for result-folder naming ("dem").</summary>
    public static string PartName(PartDocument doc)
    {
        string f = !string.IsNullOrEmpty(doc?.FullFileName) ? Path.GetFileNameWithoutExtension(doc!.FullFileName)! : doc?.DisplayName;
        f = Path.GetFileNameWithoutExtension(f ?? "");
        // Invalid file-name characters are dropped. No usable name gives "Unsaved part".
        return string.IsNullOrWhiteSpace(f) ? "Unsaved part" : new string(f.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
    }

    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>Whether a run's 3D data is complete, and how many of its bytes are really there (a site still
    /// copying shows a growing number into the Details window). converter.js v2 writes "files" with exact sizes.</summary>
    public static (bool ok, long have, long total) View3dState(string dir)
    {
        try
        {
            string meta = Path.Combine(dir ?? "", "meta.json");
            if (!File.Exists(meta)) return (false, 0, 0);
            using JsonDocument j = JsonDocument.Parse(File.ReadAllText(meta));
            // v1 meta carries no sizes: it is complete when grid.bin and surface.bin both exist,
            // and progress is reported as 0 of 0.
            if (!j.RootElement.TryGetProperty("files", out JsonElement f))                       // v1: no sizes
                return ((new[] { "grid.bin", "surface.bin" }).All(n => File.Exists(Path.Combine(dir, n))), 0, 0);
            long have = 0, total = 0;
            bool ok = true;
            foreach (JsonProperty p in f.EnumerateObject())
            {
                long sized = p.Value.GetInt64();
                total += sized;
                string fp = Path.Combine(dir, p.Name);
                long real = File.Exists(fp) ? new FileInfo(fp).Length : 0;
                // Each file counts for at most its declared size, so have never exceeds total. A
                // file that is shorter or longer than declared leaves ok false.
                have += Math.Min(real, sized);
                if (real != sized) ok = false;                                                   // bigger would mean the converter is writing: wait
            }
            return (ok, have, total);
        }
        catch { return (false, 0, 0); }
    }

    /// <summary>The run's own 3D data (run folder + data\view3d), including the converted files: a model opens
    /// without the job folder, and an older site copying into the OLD job folder must reach this one too.
    /// Incomplete copies are replaced — "already collected" was the bug that left the site's rewrite out.</summary>
    public static void CollectView3d(RunInfo r)
    {
        try
        {
            // If the run folder does not exist, nothing is copied at all.
            if (r == null || string.IsNullOrEmpty(r.RunFolder) || string.IsNullOrEmpty(r.JobFolder) || !Directory.Exists(r.RunFolder)) return;   // never before the run folder exists (the nested view3d would otherwise become its name)
            string src = Path.Combine(r.JobFolder!, "results", "view3d");
            string dest = Path.Combine(r.RunFolder!, "view3d");
            // Nothing is copied when the run's copy is already complete or the source is still
            // incomplete.
            if (View3dState(dest).ok || !View3dState(src).ok) return;
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(src).Where(x => !x.EndsWith("meta.json")))
                Disk.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
            // meta.json is copied last. Until it arrives, View3dState on the destination reads
            // incomplete, so an interrupted copy is redone on the next call.
            Disk.Copy(Path.Combine(src, "meta.json"), Path.Combine(dest, "meta.json"), true);                   // files are in place: only now
        }
        catch (Exception e) { Log.Write("3D data copy: " + e.Message); }
    }

    /// <summary>Copies a finished job's results into its run folder as plain, human-readable files:
    /// pictures\*.png (the folder, not one file, is what gets shared), data\ (the per-iteration coefficient file
    /// Excel wants, plus a copy of the solver's own logs), Results.html + summary.json (the report).
    /// Idempotent and incremental; re-scans the job folder itself, so it also works in batch mode with no session.
    /// Returns true once the run is verified done and fully collected.</summary>
    public static bool CollectResults(RunInfo r)
    {
        // The 3D data is collected first, whether or not the results below are ready.
        CollectView3d(r);
        try
        {
            if (r == null || string.IsNullOrEmpty(r.RunFolder) || string.IsNullOrEmpty(r.JobFolder)) return false;
            string res = Path.Combine(r.JobFolder!, "results");
            string sum = Path.Combine(res, "summary.json");
            if (!File.Exists(sum)) return false;                       // not finished

            // summary.json in the run folder exists only once a full collection has finished, so
            // from here on only reports and pictures that arrived late are topped up.
            if (File.Exists(Path.Combine(r.RunFolder!, "summary.json")))
            {
                // Already collected. A body (or this version) may have written the REPORT since then — summary
                // first, report second — so top it up, quietly, and re-check next scan until it lands.
                foreach (string rep in new[] { "Quality.html", "Results.html" })
                {
                    string s = Path.Combine(res, rep), d = Path.Combine(r.RunFolder!, rep);
                    if (File.Exists(s) && !File.Exists(d)) try { Disk.Copy(s, d); } catch { }
                }
                // Pictures can lag the summary too (another body may have copied it mid-write): top up by
                // existence — re-copying a finished one would be pointless work.
                try { foreach (string p in Directory.GetFiles(res, "*.png"))
                        { string d = Path.Combine(r.RunFolder!, "pictures", Path.GetFileName(p)); if (!File.Exists(d)) { Directory.CreateDirectory(Path.GetDirectoryName(d)!); Disk.Copy(p, d); } } }
                catch { }
                // A run that was already collected reports false; true is returned only once, on
                // the scan that completes the collection.
                return false;
            }

            string state = RunState.Read(r.JobFolder).Status;
            // summary.json can appear before the job reaches a final state. Only done, stopped or
            // failed are collected.
            if (state != "done" && state != "stopped" && state != "failed") return false;   // still running/setting up: a scan never saw the finish

            Directory.CreateDirectory(Path.Combine(r.RunFolder!, "pictures"));
            Directory.CreateDirectory(Path.Combine(r.RunFolder!, "data"));
            var dataNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["forceCoeffs1_coefficient.dat"] = "Force coefficients per iteration.dat",
                ["forces1_force.dat"] = "Forces per iteration.dat",
                ["forces1_moment.dat"] = "Moments per iteration.dat",
                ["surface.csv"] = "Surface pressure.csv",
                ["run.log"] = "Run log.txt",
                ["mesh_report.json"] = "Mesh report.json",
                ["duct_report.json"] = "Duct report.json",
            };
            foreach (string f in Directory.GetFiles(res))
            {
                string name = Path.GetFileName(f);
                // summary.json is skipped here and copied last as the collected marker;
                // progress.json* files stay in the job folder.
                if (name == "summary.json" || name.StartsWith("progress.json", StringComparison.OrdinalIgnoreCase)) continue;   // internals
                string dest = name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? Path.Combine(r.RunFolder!, "pictures", name)
                    : name.Equals("Results.html", StringComparison.OrdinalIgnoreCase) || name.Equals("Quality.html", StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(r.RunFolder!, name)                                       // the reports sit next to summary.json
                    : Path.Combine(r.RunFolder!, "data", dataNames.TryGetValue(name, out string pretty) ? pretty : name);
                Disk.Copy(f, dest, true);
            }
            string html = Path.Combine(r.RunFolder!, "Results.html");
            if (File.Exists(html))                                                               // pictures live in their own folder now
            {
                string h = File.ReadAllText(html);
                foreach (string p in Directory.GetFiles(Path.Combine(r.RunFolder!, "pictures")))
                {
                    string n = Path.GetFileName(p);
                    // Only exact quoted file names are rewritten: "a.png" becomes
                    // "pictures/a.png".
                    h = h.Replace("\"" + n + "\"", "\"pictures/" + n + "\"");
                }
                Disk.WriteAllText(html, h);
            }
            Disk.WriteAllText(Path.Combine(r.RunFolder!, "Read me.txt"), "Open Results.html for the numbers, the set-up, the convergence and the pictures. pictures\\ holds the images, data\\ the raw data (for Excel or your own checks).\r\n");
            string jobJson = Path.Combine(r.JobFolder!, "job.json");
            if (File.Exists(jobJson)) Disk.Copy(jobJson, Path.Combine(r.RunFolder!, "job.json"), true);
            // View3d is collected again after the report, on top of the call at the top of this
            // method.
            CollectView3d(r);                                            // after the report: the last byte must be the site's re-copy, if any
            // The complete OpenFOAM case stays where it was solved (plus a "Results-view" of exactly what it solved);
            // mirroring the whole case into C:\CFD\results would double the results folder — and meshes alone can be gigabytes.
            Disk.WriteAllText(Path.Combine(r.RunFolder!, "data", "OpenFOAM case (where it is).txt"),
                "The complete OpenFOAM case of this run is kept on the computer that solved it:\r\nC:\\Users\\<user>\\CFD\\cases\\job_<job name>\\case  (job folder: " + r.JobFolder + ")\r\n");
            // Written last, after every other copy: summary.json in the run folder is what marks
            // the run as collected (see the check above), so a failure anywhere earlier leaves it
            // uncollected and the next scan retries it in full.
            Disk.Copy(sum, Path.Combine(r.RunFolder!, "summary.json"), true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>One run, as stored in the part.</summary>
    sealed class RunDto
    {
        /// <summary>
        /// These lower-case names are the JSON keys already stored in parts; renaming one stops
        /// existing runs from reading back.
        /// </summary>
        public int n { get; set; }
        public string job { get; set; }
        public string run { get; set; }
        public string submitted { get; set; }
        public string hash { get; set; }
        /// <summary>
        /// geom holds PartHash and hash holds GeometryHash.
        /// </summary>
        public string geom { get; set; }
        public string level { get; set; }
        public bool quick { get; set; }
        public long cells { get; set; }
        public double minutes { get; set; }

        public static RunDto From(RunInfo r) => new()
        {
            n = r.N, job = r.JobFolder, run = r.RunFolder, submitted = r.Submitted, hash = r.GeometryHash, geom = r.PartHash,
            level = r.Level, quick = r.Quick, cells = r.EstCells, minutes = r.EstMinutes,
        };

        public RunInfo ToRun() => new()
        {
            N = n, JobFolder = job, RunFolder = run, Submitted = submitted, GeometryHash = hash, PartHash = geom,
            Level = level, Quick = quick, EstCells = cells, EstMinutes = minutes,
        };
    }
}
