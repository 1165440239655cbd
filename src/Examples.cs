namespace Calsavel;

using Inventor;
using System.IO.Compression;
using Environment = System.Environment;
using File = System.IO.File;
using Path = System.IO.Path;
/// <summary>The example projects the user can open. Each example ends with its conditions
/// applied and its steps confirmed, so the user opens it and runs straight away. The solved
/// ones ship with their mesh and their results (downloaded on first use — see
/// <see cref="Fetch"/>), so they open with results to look at instead of needing a solve.</summary>
public static class Examples
{
    /// <summary>
    /// Key is used as the pack folder name, the zip name and the lookup key, so it must be unique.
    /// File is null for the examples built from sketches.
    /// </summary>
    public sealed class Example { public string Key, Name, Blurb; public string? File; }
    /// <summary>All the examples: a new example is one entry here.</summary>
    public static readonly Example[] All = new[]
    {
        new Example { Key = "expansion", Name = "Pipe with a sudden expansion", File = "Pipe with a sudden expansion v2.ipt",
                Blurb = "Ø50 → Ø100 mm pipe, air at 10 m/s; the air inside is its own body. Pressure drop and loss coefficient (textbook K ≈ 0.56), and four measurements." },
        new Example { Key = "silo", Name = "Wind on a silo", File = "Wind on a silo.ipt",
                Blurb = "Ø3 m × 6 m silo on open ground, EN 1991-1-4 wind (v_b,0 25 m/s, terrain II). Drag, Cd, the pressure on it and its wake." },
        new Example { Key = "heatsink", Name = "Heat sink cooled by air", File = "Heat sink.ipt",
                Blurb = "An aluminium plate (10 × 80 × 200 mm) making 50 W in a 40 × 100 mm air channel at 10 m/s: the hottest place, the heat balance, the heat transfer coefficient." },
        new Example { Key = "filter", Name = "Filter in a duct", File = "Filter in a duct.ipt",
                Blurb = "A 40 mm filter block (datasheet: 40 Pa at 1 m/s, 120 Pa at 2 m/s) in a 100 × 100 mm duct at 2 m/s: a porous part, the pressure drop across it." },
        new Example { Key = "diameter", Name = "A parameter study: pipe diameter", File = "Pipe diameter study.ipt",
                Blurb = "A 1 m pipe at D = 60, 80 and 100 mm (a parameter study): the pressure drop of each, side by side, the best marked." },
        new Example { Key = "elbow", Name = "Water through a pipe bend", File = "Water through a pipe bend.ipt",
                Blurb = "A 90° bend in a Ø50 mm water pipe (bend radius 75 mm) at 2 m/s, with straight pipe before and after: the pressure drop, the bend's loss coefficient and the Kv a valve or fitting datasheet would give." },
        new Example { Key = "tee", Name = "Hot and cold water mixing in a tee", File = "Hot and cold water mixing in a tee.ipt",
                Blurb = "Cold water (15 °C, 1 m/s) in a Ø50 mm pipe meets hot water (60 °C, 1.5 m/s) from a Ø32 mm branch: how well they mix before the outlet, the mixed temperature, and the pressure drop of each stream." },
        new Example { Key = "plate", Name = "Flat plate in free air (trust check)",
                Blurb = "1 × 1 m plate square to a 20 m/s wind, no ground. Measured Cd ≈ 1.17 (Hoerner): see how close Calsavel gets." },
    };

    /// <summary>Where the example zips are published when no <c>examples=</c> line is set.</summary>
    public const string DefaultUrl = "https://downloads.example/examples/";
    /// <summary>The solved examples live here on this PC once downloaded — one plain project
    /// folder each.</summary>
    public static string Pack => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calsavel", "examples");
    /// <summary>The path of a packed example's part in the pack, or null for the ones that
    /// are built from their sketches.</summary>
    private static string? PackPart(Example e) => e.File is null ? null : Path.Combine(Pack, e.Key, e.File);
    /// <summary>
    /// Solved means the part file is present in the pack folder. The study data beside it is not
    /// checked.
    /// </summary>
    public static bool Solved(Example e) { var p = PackPart(e); return p != null && File.Exists(p); }
    public static bool Downloadable(Example e) => e.File != null;
    /// <summary>Where downloaded, case-by-case examples come from — your <c>examples=</c> line,
    /// or the default address.</summary>
    private static string BaseUrl { get {
        // Settings are loaded on every read of BaseUrl.
        var u = UserSettings.Load().ExamplesUrl;
        return string.IsNullOrWhiteSpace(u) ? DefaultUrl : u.Trim();
    } }

    /// <summary>Make sure a solved example's project is on disk: download its files once,
    /// if needed. On failure says why and returns false, so the caller falls back to
    /// starting a build instead.</summary>
    public static bool Fetch(Example e, bool quiet = false)
    {
        // An example already in the pack returns without showing any dialog.
        if (Solved(e)) return true;
        {
            // Case-by-case downloads: <BaseUrl>/<key>.zip, unpacked into the pack folder so
            // the opener finds it like any other example.
            var src = BaseUrl.EndsWith("/") || BaseUrl.EndsWith("\\") ? BaseUrl + e.Key + ".zip" : BaseUrl + "/" + e.Key + ".zip";
            // One fixed temp name per key; File.Create overwrites whatever an earlier attempt left
            // there.
            var tmp = Path.Combine(Path.GetTempPath(), "calsavel-example-" + e.Key + ".zip");
            var f = Ui.NewForm("downloading the example");
            var lab = new System.Windows.Forms.Label { AutoSize = true, Text = $"Downloading \"{e.Name}\" (once; it then opens from your PC)…", MaximumSize = new System.Drawing.Size(Ui.Px(420), 0) };
            var bar = new System.Windows.Forms.ProgressBar { Width = Ui.Px(420), Height = Ui.Px(16), Margin = new System.Windows.Forms.Padding(0, Ui.Px(8), 0, 0) };
            var box = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.TopDown };
            box.Controls.Add(lab); box.Controls.Add(bar); f.Controls.Add(box);
            string? err = null;
            f.Shown += async (_, _) =>
            {
                try
                {
                    // An http address has no such folder and no such file, so it goes to the
                    // download branch; a share or a local path is copied.
                    if (Directory.Exists(Path.GetDirectoryName(src) ?? "") || File.Exists(src))
                        Disk.Copy(src, tmp, true);   // a UNC folder or a local path: copied, not downloaded
                    else
                        using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                        using (var resp = await http.GetAsync(src, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                        {
                            resp.EnsureSuccessStatusCode();
                            // With no Content-Length the total stays 0 and the bar does not move,
                            // but the download still completes.
                            var total = resp.Content.Headers.ContentLength ?? 0L;
                            long got = 0;
                            using (var ins = await resp.Content.ReadAsStreamAsync())
                            using (var outs = File.Create(tmp))
                            {
                                var buf = new byte[65536];
                                for (int n; (n = await ins.ReadAsync(buf, 0, buf.Length)) > 0; )
                                {
                                    await outs.WriteAsync(buf, 0, n);
                                    got += n;
                                    // Example: 30 MB received of 60 MB gives 100 × 30 / 60 = 50.
                                    // Min keeps the value at 100 if more bytes arrive than the
                                    // header announced.
                                    if (total > 0) bar.Value = (int)Math.Min(100, 100 * got / total);
                                }
                            }
                        }
                    lab.Text = "Unpacking…";
                    var dir = Path.Combine(Pack, e.Key);
                    // ExtractToDirectory throws on files that already exist, so anything left by
                    // an earlier unpack is removed first.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    ZipFile.ExtractToDirectory(tmp, dir);
                    try { File.Delete(tmp); } catch { }
                }
                catch (Exception ex) { err = ex.Message; Log.Write($"example {e.Key} download from {src}: {ex.Message}"); }
                // ShowDialog below only returns after this Close, so err and the unpacked files
                // are settled by then.
                f.Close();                  // last, so the file is complete before this returns
            };
            f.ShowDialog(Ui.Owner);
            // A zip that unpacks without the expected key/File path leaves Solved false, and the
            // notice then reports "not found".
            if (err != null || !Solved(e))
            {
                if (!quiet) Ui.Notice("note", $"\"{e.Name}\" could not be downloaded now ({err ?? "not found"}). Check the internet connection and try again.", true);
                return false;
            }
            return true;
        }
    }

    /// <summary>The examples that will actually open: those of your edition that are solved,
    /// downloadable with a guided tour, or built from their sketches.</summary>
    public static bool Available(string key)
    {
        // Outside the edition an example lives in: the menu skips it, and a saved option or
        // macro must not be able to open one for a free copy — the edition you have, and no
        // other one, is what this tool shows.
        if (!InEdition(key)) return false;
        // An unknown key is not available.
        var e = All.FirstOrDefault(x => x.Key == key);
        if (e is null) return false;
        // Cases not downloaded yet count as available when they have a tour, so the user is
        // offered them and Fetch downloads them; the ones built from their sketches are
        // always available.
        return Solved(e) || (Downloadable(e) && Tour.Has(e.Key)) || e.Key is "silo" or "expansion" or "plate" or "elbow" or "tee";
    }

    /// <summary>Which edition a worked example belongs to — it carries that edition's
    /// settings and results, so a copy of the wrong edition would have nothing to open:
    /// the heat-sink case is heat-only, the porous-block case porous-only, and the rest
    /// (flow cases, or the plate every edition builds) are for anyone.</summary>
    public static bool InEdition(string key) => key switch
    {
        "heatsink" => Edition.Heat,
        "filter" => Edition.Porous,
        _ => true,
    };

    /// <summary>The "Not sure? …" line of the start page: a sentence built from the example
    /// list, so adding an example (most of all an edition's own case) updates the page without
    /// anyone remembering to.</summary>
    public static string Tip => "Solved examples with a guided tour (" + string.Join(", ", All
        .Where(e => e.File != null && InEdition(e.Key))
        .Select(e => e.Key switch { "expansion" => "a pipe", "silo" => "wind on a silo",
                                    "heatsink" => "a heat sink", "filter" => "a filter",
                                    "diameter" => "a parameter study", "elbow" => "a water pipe bend",
                                    _ => e.Name.ToLowerInvariant() })) + "), and the flat-plate trust check.";

    /// <summary>Let the user choose an example. Returns null on Cancel.</summary>
    public static Example? Pick()
    {
        var f = Ui.NewForm("example projects");
        var p = new System.Windows.Forms.TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = System.Windows.Forms.DockStyle.Fill };
        p.Controls.Add(new System.Windows.Forms.Label { Text = "The solved ones open with their results and a guided tour of each step. The trust check is set up for you to run: 5 Run › Quick look, a few minutes.", AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(520), 0) });
        // all and radios share an index, which Pick relies on when it returns the checked example.
        var all = All.Where(e => Available(e.Key)).ToArray();
        var radios = all.Select((e, i) => new System.Windows.Forms.RadioButton { Text = e.Name + (Downloadable(e) && Tour.Has(e.Key) ? "  · solved, with a guided tour" + (Solved(e) ? "" : " (downloaded once)") : ""), AutoSize = true, Checked = i == 0, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold), Padding = new System.Windows.Forms.Padding(0, 6, 0, 0) }).ToArray();
        for (int i = 0; i < all.Length; i++)
        {
            p.Controls.Add(radios[i]);
            p.Controls.Add(new System.Windows.Forms.Label { Text = all[i].Blurb, AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(520), 0), ForeColor = System.Drawing.Color.DimGray, Padding = new System.Windows.Forms.Padding(18, 0, 0, 0) });
        }
        p.Controls.Add(Ui.Buttons(f, out var _));
        f.Controls.Add(p);
        if (f.ShowDialog(Ui.Owner) != System.Windows.Forms.DialogResult.OK) return null;
        return all[Array.FindIndex(radios, r => r.Checked)];
    }

    /// <summary>Where the worked examples live: in your Documents, named after what each
    /// one is — "Pipe with a sudden expansion", as someone would refer to it.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Calsavel", "Examples");

    /// <summary>Open the example project <paramref name="key"/> (building it once if it is
    /// not already saved to disk).</summary>
    public static PartDocument? Open(Application app, string key)
    {
        // First throws for a key that is not in All.
        var e = All.First(x => x.Key == key);
        Directory.CreateDirectory(Folder);
        // Solved examples live in the pack (downloaded once, on this first use). If the
        // download is not possible here and now, the ones that can be built from their
        // sketches fall back to the build, quietly; the others need the download.
        bool buildable = e.Key is "silo" or "expansion" or "elbow" or "tee";
        // Fetch runs only for an unsolved, downloadable example with a tour. A failed download
        // returns null only when the example cannot be built; buildable ones fail quietly and fall
        // through to the build.
        if (!Solved(e) && Downloadable(e) && Tour.Has(e.Key) && !Fetch(e, quiet: buildable) && !buildable) return null;
        // Checked again, because the Fetch above may just have put the example in the pack.
        if (Solved(e))
        {
            string target = Path.Combine(Folder, e.File!);
            // A stamp beside the example marks a copy that came from the pack. A part there
            // without it was put there some other way.
            string stamp = Path.Combine(Folder, "." + e.Key + ".from-pack");
            // A local copy the pack did not put there (from before v0.42) is moved aside to a
            // subfolder, with its study folder: the user's files survive, untouched, but the
            // example matches the report again.
            if (File.Exists(target) && !File.Exists(stamp))
            {
                var backup = Path.Combine(Folder, "Examples before v0.42");
                Directory.CreateDirectory(backup);
                var name = Path.GetFileNameWithoutExtension(e.File!);
                try { Disk.Move(target, Path.Combine(backup, e.File!), true); } catch { }
                var studyDir0 = Path.Combine(Folder, name + " · CalsavelCFD");
                if (Directory.Exists(studyDir0))
                    try { Directory.Move(studyDir0, Path.Combine(backup, name + " · CalsavelCFD " + DateTime.Now.ToString("yyyyMMdd-HHmmss"))); } catch { }
            }
            // The example's folder in the pack is simply copied into Documents\Calsavel\Examples
            // once, then it opens like any other worked example from there.
            if (!File.Exists(target))
            {
                // The whole pack folder is copied, study folders included. The stamp is written
                // only after the copy succeeds.
                CopyDir(Path.Combine(Pack, e.Key), Folder);
                Disk.WriteAllText(stamp, DateTime.UtcNow.ToString("u"));
            }
            var part = app.Documents.Open(target) as PartDocument;
            // Runs found beside the part are opened in the project: without this they were
            // invisible.
            int runs = Studies.Relocate(part!);
            if (runs > 0) Log.Write($"example {key}: {runs} run(s) found beside the part");
            MarkExample(part!, e);
            return part;
        }
        if (key is "heatsink" or "diameter")
            throw new InvalidOperationException("This example comes with the examples pack, which is not installed: run \"Install newest Calsavel add-in\" again with the examples zip beside it.");
        // The file name is the title before any "(": "Flat plate in free air (trust check)" gives
        // "Flat plate in free air.ipt". The expansion gets " v2" to match its File name.
        var path = Path.Combine(Folder, e.Name.Split('(')[0].Trim() + (key == "expansion" ? " v2" : "") + ".ipt");
        if (File.Exists(path)) { var doc0 = app.Documents.Open(path) as PartDocument; MarkExample(doc0!, e); return doc0; }
        var doc = (PartDocument)app.Documents.Add(
            DocumentTypeEnum.kPartDocumentObject, app.FileManager.GetTemplateFile(DocumentTypeEnum.kPartDocumentObject), true);
        try { doc.UnitsOfMeasure.LengthUnits = UnitsTypeEnum.kMillimeterLengthUnits; } catch { }
        // One transaction for the whole build, so a failure is aborted as a single step.
        var tx = app.TransactionManager.StartTransaction((_Document)doc, "CalsavelCFD: build example");
        try
        {
            if (key == "silo") Silo(app, doc);
            else if (key == "expansion") Expansion(app, doc);
            else if (key == "elbow") Elbow(app, doc);
            else if (key == "tee") Tee(app, doc);
            else Plate(app, doc);
            tx.End();
        }
        catch { tx.Abort(); throw; }
        MarkExample(doc, e);
        // Saved after MarkExample, so the confirmed steps and mesh level are in the saved file.
        doc.SaveAs(path, false);
        return doc;
    }

    /// <summary>Copy a directory tree. The solved examples are copied from the pack once and
    /// opened as ordinary projects from <see cref="Folder"/>, so their study folders sit next
    /// to them exactly as after a real simulation.</summary>
    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            Disk.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>Mark an example as already set up and declare geometry/boundaries/fluid, goals and mesh.</summary>
    private static void MarkExample(PartDocument doc, Example e)
    {
        var cur = Studies.Active(doc);
        // Pack examples keep the study name they ship with. The "Example" prefix test stops a
        // reopened example being renamed again.
        if (!cur.Name.StartsWith("Example") && !Solved(e)) Studies.Rename(doc, cur.Id, "Example · " + e.Name.Split('(')[0].Trim());
        foreach (var g in new[] { "geometry", "boundaries", "fluid", "goals", "mesh" })
            if (!Store.Confirmed(doc, g)) Store.Confirm(doc, g, true);
        // A mesh level that is already set is left alone; only a missing one gets "Standard".
        if (Store.ReadMeshLevel(doc) == null) Store.WriteMeshLevel(doc, "Standard");
    }

    // ---- The examples built from their sketches ------------------------------
    private static PartComponentDefinition Definition(PartDocument d) => d.ComponentDefinition;

    /// <summary>Ø3 × 6 m silo, wind +X (v_b,0 25 m/s, terrain II).</summary>
    private static void Silo(Application app, PartDocument doc)
    {
        var def = Definition(doc); var tg = app.TransientGeometry;
        var sk = def.Sketches.Add(def.WorkPlanes[3]);                        // Top plane
        // Inventor API lengths are in centimetres: radius 150 is 1.5 m, so Ø3 m, and the 600
        // extent makes the silo 6 m tall.
        sk.SketchCircles.AddByCenterRadius(tg.CreatePoint2d(0, 0), 150);
        var ext = def.Features.ExtrudeFeatures.CreateExtrudeDefinition(
            sk.Profiles.AddForSolid(), PartFeatureOperationEnum.kNewBodyOperation);
        ext.SetDistanceExtent(600, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
        def.Features.ExtrudeFeatures.Add(ext);
        def.SurfaceBodies[1].Name = "Silo";
        Store.WriteBody(def.SurfaceBodies[1], new BodyTag { Role = BodyRole.Solid });
        // The flow settings are read back after the template is applied, and only these fields are
        // changed.
        Templates.Apply(doc, Templates.All[0]);
        var fl = Store.ReadFlow(doc); fl.WindDir = "+X"; fl.Up = "+Z"; Store.WriteFlow(doc, fl);
    }

    /// <summary>1 × 1 m plate, 25 mm thick, wind +X at 20 m/s, uniform, no ground (Hoerner's plate).</summary>
    private static void Plate(Application app, PartDocument doc)
    {
        var def = Definition(doc); var tg = app.TransientGeometry;
        var sk = def.Sketches.Add(def.WorkPlanes[3]);                        // Top plane
        // In centimetres: x from -1.25 to 1.25 is the 25 mm thickness, y from -50 to 50 is the 1 m
        // width, and the 100 extent below is the 1 m height.
        sk.SketchLines.AddAsTwoPointRectangle(tg.CreatePoint2d(-1.25, -50), tg.CreatePoint2d(1.25, 50));
        var ext = def.Features.ExtrudeFeatures.CreateExtrudeDefinition(
            sk.Profiles.AddForSolid(), PartFeatureOperationEnum.kNewBodyOperation);
        ext.SetDistanceExtent(100, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
        def.Features.ExtrudeFeatures.Add(ext);
        def.SurfaceBodies[1].Name = "Plate";
        Store.WriteBody(def.SurfaceBodies[1], new BodyTag { Role = BodyRole.Solid });
        Templates.Apply(doc, Templates.All[0]);
        var f = Store.ReadFlow(doc);
        f.WindKind = "uniform"; f.WindSpeed = 20; f.WindDir = "+X"; f.Up = "+Z"; f.Ground = false;
        Store.WriteFlow(doc, f);
    }

    /// <summary>Pipe with a sudden expansion: an Ø50 mm inlet pipe, 400 mm long, opening into an
    /// Ø100 mm outlet pipe up to z = 1200 mm, flow in +Z, air at 10 m/s at the inlet. Builds the
    /// pipe wall (role Solid) and the air inside it as its own body, named "Air" with role Fluid,
    /// with its inlet and outlet ends tagged.</summary>
    private static void Expansion(Application app, PartDocument doc)
    {
        var def = Definition(doc); var tg = app.TransientGeometry;
        var sk = def.Sketches.Add(def.WorkPlanes[2]);                        // Right plane (the X-Z half-section)
        // Half-section in centimetres as (radius, z): bore 2.5 (Ø50 mm) up to z 40, then 5.0 (Ø100
        // mm) up to z 120 (1200 mm). The wall is 3 mm thick (2.5→2.8, 5.0→5.3), and the outer
        // corner at z 39.7 keeps the step face 3 mm thick too.
        var prof = new[,] { { 2.5, 0.0 }, { 2.8, 0.0 }, { 2.8, 39.7 }, { 5.3, 39.7 },
                            { 5.3, 120.0 }, { 5.0, 120.0 }, { 5.0, 40.0 }, { 2.5, 40.0 } };
        var pts = new List<SketchPoint>();
        for (int i = 0; i < prof.GetLength(0); i++) pts.Add(sk.SketchPoints.Add(sk.ModelToSketchSpace(tg.CreatePoint(prof[i, 0], 0, prof[i, 1]))));
        // The modulo joins the last point back to the first, so the outline closes and AddForSolid
        // can find a profile.
        for (int i = 0; i < pts.Count; i++) sk.SketchLines.AddByTwoPoints(pts[i], pts[(i + 1) % pts.Count]);
        def.Features.RevolveFeatures.AddFull(sk.Profiles.AddForSolid(), def.WorkAxes[3], PartFeatureOperationEnum.kNewBodyOperation);
        var wall = def.SurfaceBodies[1];
        wall.Name = "Pipe";
        Store.WriteBody(wall, new BodyTag { Role = BodyRole.Solid });

        // The air inside the wall: the section from the axis to the inner radii (2.5 and 5.0),
        // revolved into its own surface body on the same part.
        var sk2 = def.Sketches.Add(def.WorkPlanes[2]);
        var prof2 = new[,] { { 0.0, 0.0 }, { 2.5, 0.0 }, { 2.5, 40.0 }, { 5.0, 40.0 }, { 5.0, 120.0 }, { 0.0, 120.0 } };
        var pts2 = new List<SketchPoint>();
        for (int i = 0; i < prof2.GetLength(0); i++) pts2.Add(sk2.SketchPoints.Add(sk2.ModelToSketchSpace(tg.CreatePoint(prof2[i, 0], 0, prof2[i, 1]))));
        for (int i = 0; i < pts2.Count; i++) sk2.SketchLines.AddByTwoPoints(pts2[i], pts2[(i + 1) % pts2.Count]);
        def.Features.RevolveFeatures.AddFull(sk2.Profiles.AddForSolid(), def.WorkAxes[3], PartFeatureOperationEnum.kNewBodyOperation);
        // The wall was named "Pipe" before this revolve, so the only other body is the new air.
        var air = def.SurfaceBodies.Cast<SurfaceBody>().First(b => b.Name != "Pipe");
        // Picks the flat face of the air lying in the plane z (cm), within 0.1 mm. The ring at the
        // step, z 40, is never asked for, so End(0) and End(120) can only hit the two ends.
        Face End(double z) => air.Faces.Cast<Face>().Where(p => p.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
            .First(q => { var b = q.Evaluator.RangeBox; return Math.Abs(b.MinPoint.Z - z) < .01 && Math.Abs(b.MaxPoint.Z - z) < .01; });
        air.Name = "Air";
        Store.WriteBody(air, new BodyTag { Role = BodyRole.Fluid });

        // The template is applied after the bodies are tagged and before the end faces get their
        // roles.
        Templates.Apply(doc, Templates.All[1]);
        Roles.Write(End(0), Role.Inlet, 10.0);                               // 10 m/s INTO the inlet end
        Roles.Write(End(120), Role.Outlet, 0.0);                             // gauge 0 at the outlet (the end of the air)
    }

    /// <summary>Mixing tee: an Ø50 mm run along +X from x = -300 mm, 900 mm long, with cold water
    /// (15 °C, 1 m/s) coming in at its start, and an Ø32 mm branch joining it from y = 250 mm with
    /// hot water (60 °C, 1.5 m/s); the far end of the run is the outlet.</summary>
    private static void Tee(Application app, PartDocument doc)
    {
        var def = Definition(doc); var tg = app.TransientGeometry;
        var runPlane = def.WorkPlanes.AddByPlaneAndOffset(def.WorkPlanes[1], -30.0);
        runPlane.Visible = false;
        var runSketch = def.Sketches.Add(runPlane);
        // The run: Ø50 mm (radius 2.5 cm) on a plane at x = -30 cm, extruded 90 cm so it reaches x
        // = +60 cm (600 mm).
        runSketch.SketchCircles.AddByCenterRadius(runSketch.ModelToSketchSpace(tg.CreatePoint(-30, 0, 0)), 2.5);
        var runExt = def.Features.ExtrudeFeatures.CreateExtrudeDefinition(
            runSketch.Profiles.AddForSolid(), PartFeatureOperationEnum.kNewBodyOperation);
        runExt.SetDistanceExtent(90.0, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
        var run = def.Features.ExtrudeFeatures.Add(runExt);
        // Without an update the range box would not yet include the new extrusion.
        doc.Update();
        // The plane's normal may point the other way: then the run is extruded to the other side.
        if (def.SurfaceBodies[1].RangeBox.MaxPoint.X < -29)
        {
            run.Delete();
            runExt = def.Features.ExtrudeFeatures.CreateExtrudeDefinition(
                runSketch.Profiles.AddForSolid(), PartFeatureOperationEnum.kNewBodyOperation);
            runExt.SetDistanceExtent(90.0, PartFeatureExtentDirectionEnum.kNegativeExtentDirection);
            def.Features.ExtrudeFeatures.Add(runExt);
        }

        var branchPlane = def.WorkPlanes.AddByPlaneAndOffset(def.WorkPlanes[2], 25.0);
        branchPlane.Visible = false;
        var branchSketch = def.Sketches.Add(branchPlane);
        // Branch: Ø32 mm (radius 1.6 cm) on the plane y = 25 cm, extruded 25 cm down to y = 0, the
        // run's axis, and joined so run and branch form one body.
        branchSketch.SketchCircles.AddByCenterRadius(branchSketch.ModelToSketchSpace(tg.CreatePoint(0, 25, 0)), 1.6);
        var branchExt = def.Features.ExtrudeFeatures.CreateExtrudeDefinition(
            branchSketch.Profiles.AddForSolid(), PartFeatureOperationEnum.kJoinOperation);
        branchExt.SetDistanceExtent(25.0, PartFeatureExtentDirectionEnum.kNegativeExtentDirection);
        var branch = def.Features.ExtrudeFeatures.Add(branchExt);
        doc.Update();
        // The branch must grow toward the run, not away from it.
        if (def.SurfaceBodies[1].RangeBox.MaxPoint.Y > 26)
        {
            branch.Delete();
            branchExt = def.Features.ExtrudeFeatures.CreateExtrudeDefinition(
                branchSketch.Profiles.AddForSolid(), PartFeatureOperationEnum.kJoinOperation);
            branchExt.SetDistanceExtent(25.0, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
            def.Features.ExtrudeFeatures.Add(branchExt);
        }
        doc.Update();
        runSketch.Visible = false;
        branchSketch.Visible = false;

        // The join leaves a single body, so index 1 holds both the run and the branch.
        var water = def.SurfaceBodies[1];
        Face End(Func<Box, bool> at) => water.Faces.Cast<Face>().Where(p => p.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
            .First(q => at(q.Evaluator.RangeBox));
        water.Name = "Water";
        Store.WriteBody(water, new BodyTag { Role = BodyRole.Fluid });

        Templates.Apply(doc, Templates.All[2]);
        // The start of the run at x = -30 cm, the branch end at y = 25 cm and the far end at x =
        // 60 cm are each matched within 0.1 mm.
        Roles.Write(End(b => Math.Abs(b.MinPoint.X + 30) < .01 && Math.Abs(b.MaxPoint.X + 30) < .01),
            new Roles.Tag { Role = Role.Inlet, Value = 1.0, TempC = 15 });           // cold water into the run
        Roles.Write(End(b => Math.Abs(b.MinPoint.Y - 25) < .01 && Math.Abs(b.MaxPoint.Y - 25) < .01),
            new Roles.Tag { Role = Role.Inlet, Value = 1.5, TempC = 60 });           // hot water into the branch
        Roles.Write(End(b => Math.Abs(b.MinPoint.X - 60) < .01 && Math.Abs(b.MaxPoint.X - 60) < .01),
            Role.Outlet, 0.0);                                                         // gauge 0 at the far end of the run
    }

    /// <summary>Pipe bend: an Ø50 mm water pipe, 250 mm straight along +X, a 90° bend of radius
    /// 75 mm, then 500 mm straight along +Y; water at 2 m/s into the first end.</summary>
    private static void Elbow(Application app, PartDocument doc)
    {
        var def = Definition(doc);
        // Declared before End so the local function can capture it; it is assigned before End is
        // first called.
        SurfaceBody water;
        var tg = app.TransientGeometry;
        var sk = def.Sketches.Add(def.WorkPlanes[3]);                        // Top plane: the pipe's centre line
        Point2d P(double x, double y) => sk.ModelToSketchSpace(tg.CreatePoint(x, y, 0));
        Face End(Func<Box, bool> at) => water.Faces.Cast<Face>().Where(p => p.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
            .First(q => at(q.Evaluator.RangeBox));

        var line = sk.SketchLines.AddByTwoPoints(P(-25, 0), P(0, 0));
        // Bend of radius 7.5 cm (75 mm) centred at (0, 7.5), from the end of the 250 mm line to
        // (7.5, 7.5).
        var arc = sk.SketchArcs.AddByCenterStartEndPoint(P(0, 7.5), line.EndSketchPoint, P(7.5, 7.5), true);
        // The arc must turn toward (7.5, 7.5); if it went the other way round, draw it the other way.
        if (arc.EndSketchPoint.Geometry.DistanceTo(P(7.5, 7.5)) > 1e-6 && arc.StartSketchPoint.Geometry.DistanceTo(P(7.5, 7.5)) > 1e-6)
        {
            arc.Delete();
            arc = sk.SketchArcs.AddByCenterStartEndPoint(P(0, 7.5), line.EndSketchPoint, P(7.5, 7.5), false);
        }
        // The arc may have come out with either end at (7.5, 7.5); the straight leg must start
        // from that point so the path stays connected.
        var corner = arc.EndSketchPoint.Geometry.DistanceTo(P(7.5, 7.5)) < 1e-6 ? arc.EndSketchPoint : arc.StartSketchPoint;
        // Second straight: 50 cm (500 mm) along +Y, ending at y = 57.5 cm, which is where the
        // outlet is found below.
        sk.SketchLines.AddByTwoPoints(corner, P(7.5, 57.5));
        // The path starts from the first line and takes in the sketch curves joined to it.
        var path = def.Features.CreatePath(line);

        // The profile plane is placed at x = -25 cm, where the path starts, so the Ø50 mm circle
        // sits square across its first end.
        var wp = def.WorkPlanes.AddByPlaneAndOffset(def.WorkPlanes[1], -25.0);
        wp.Visible = false;
        var sk2 = def.Sketches.Add(wp);
        sk2.SketchCircles.AddByCenterRadius(sk2.ModelToSketchSpace(tg.CreatePoint(-25, 0, 0)), 2.5);
        var sweep = def.Features.SweepFeatures.CreateSweepDefinition(
            SweepTypeEnum.kPathSweepType, sk2.Profiles.AddForSolid(), path, PartFeatureOperationEnum.kNewBodyOperation);
        def.Features.SweepFeatures.Add(sweep);
        sk.Visible = false;
        sk2.Visible = false;

        water = def.SurfaceBodies[1];
        water.Name = "Water";
        Store.WriteBody(water, new BodyTag { Role = BodyRole.Fluid });

        Templates.Apply(doc, Templates.All[2]);
        // Inlet at x = -25 cm (-250 mm); the outlet at y = 57.5 cm is 75 mm of bend plus 500 mm of
        // straight.
        Roles.Write(End(b => Math.Abs(b.MinPoint.X + 25) < .01 && Math.Abs(b.MaxPoint.X + 25) < .01), Role.Inlet, 2.0);
        Roles.Write(End(b => Math.Abs(b.MinPoint.Y - 57.5) < .01 && Math.Abs(b.MaxPoint.Y - 57.5) < .01), Role.Outlet, 0.0);
    }
}
