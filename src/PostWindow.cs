using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    // ---- Measure in this run -------------------------------------------------
    // A small catalogue of boundaries: the inlets, outlets and openings, the
    // walls and the bodies of this run. One solver-side request measures the
    // saved measurements when the window opens: flow, pressures, temperature,
    // and for a body the force and moment the flow puts on it. The list is
    // saved in the study folder.

    readonly ListView measureList;
    readonly Label measureNote, measureDetail;
    readonly Button mBoundary, mCut, mBody, mRename, mRemove;
    MeasureStore mstore; string mstoreFile;
    readonly Dictionary<string, JsonElement> measured = new();
    List<(string Name, string Label, string Role)> runPatches; // from the last reply
    double runCp = double.NaN;                                 // specific heat, from the last run
    bool runHeat;                                              // this run's energy equation was solved
    string mFor; Action mStopWait; bool mBusy;
    Control measureBox;
    FlowLayoutPanel mRow1, mRow2;  // the two button rows, to wrap on a narrow window
    Inventor.InteractionEvents mIe; Inventor.SelectEvents mSel; bool mPicking;
    readonly ListView paramList;
    readonly Label paramHead, paramNote;
    string paramPng;

    static PostWindow current;

    readonly Inventor.Application app;
    readonly Inventor.PartDocument doc;
    List<RunInfo> runs;
    RunInfo run;

    // ---- Top bar: which run is on show, on which design, and how it came out --
    readonly ComboBox picker;
    readonly Label head, headSub;
    readonly Label verdict;
    readonly FlowLayoutPanel aiRev;
    readonly LinkLabel openDesign;
    string designCopy;

    // ---- Easy tab: what changed, image tiles --------------------------------
    readonly Label changed;
    readonly FlowLayoutPanel tiles;

    // ---- Deep tab: an assistant within this run -----------------------------
    readonly TabControl tabs;
    readonly TextBox brief;
    readonly FlowLayoutPanel outputs;
    readonly Dictionary<string, CheckBox> formats;
    readonly ComboBox lang;
    readonly CheckBox anon;
    readonly Label aiNote;
    readonly Button make;
    readonly Timer timer;

    string viewJson;
    Control viewer, page;   // the 3D view's web control and its page
    string previousId;      // the run this brief was prepared for, to fill in once
    string previousBrief;
    static string testFlags;

    public static Action<string, string> Act;
    /// the part document already open in Inventor, if any
    public static Inventor.PartDocument LiveDoc;
    bool liveShown;

    // ---- Bottom bar: where the animation goes --------------------------------
    readonly Label saveTo;
    readonly Button changeTo;   // pick another folder for the animation
    readonly LinkLabel backToDl;
    readonly TabPage reportPage;
    /// the scene's height as a share of the column, kept across a window
    /// resize
    double splitFrac = 0.60;
    readonly Panel view3dHost;  // the 3D view's region, between the top bar and the Easy | Quantities row
    readonly ToolTip tip;

    readonly List<CheckBox> chipButtons = new();
    int listedWidth;
    string makingDir;   // where the figures being made ride in
    TableLayoutPanel chipsRef;  // the chip table
    bool? internalFlow;

    readonly Label noVideo;
    Timer wait3d;
    TableLayoutPanel resTab;  // the result tables
    TextBox answerBox;
    string answerDir;
    bool makingFigures;

    readonly Dictionary<string, string> seen; // runId -> brief already run

    // ---- Open or Quantities: quick tabs, and the Results tab when wanted ----
    readonly TabPage resultPage;
    readonly TabPage explorePage;
    readonly TabPage trayPage;      // the Quantities tab
    readonly Panel qualityHost;
    readonly Label verdictLine;
    readonly ListView viewList;
    readonly ListView trayList;
    readonly TextBox caption;
    readonly TextBox outline;
    readonly Label exploreStatus;
    readonly Label trayNote;
    bool outlineEdited;
    bool filling;   // while the boxes are being filled, so their changed
    // events are ignored
    readonly TableLayoutPanel strip;
    readonly Label[] stageLabels;
    bool shortStages;
    readonly LinkLabel stageNote;
    readonly LinkLabel picOpen, picFolder;
    readonly Button pickBtn, pickCancel;
    readonly ImageList thumbs;
    readonly PictureBox pathPic;
    string pathFile;
    ViewStore store;
    string storeFile;
    Action syncViewButtons;
    bool thumbing;                // still setting up the picture thumbnails
    string lastViewJson;
    bool viewerReady;                  // the page reports Ready to its listener
    Control meshViewer;
    Control viewHost;
    Card.Segments modeSwitch;
    string meshDir;
    string lastMeshJson;
    bool meshReady;
    bool meshMode;
    readonly Dictionary<string, TaskCompletionSource<string>> waiting = new();
    bool lastDirty;
    string lastPicture;
    Inventor.InteractionEvents pickIe; Inventor.SelectEvents pickSel; bool picking;
    readonly List<object> picked = new();
    readonly Label pickStatus;
    readonly FlowLayoutPanel planesRow;

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, nint l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int pid);

    private void FitMeasure(int w)
    {
        // The text width is the panel width minus padding, never below 200 px. A 600 px panel
        // gives 574.
        int txt = Math.Max(Ui.Px(200), w - Ui.Px(26));
        // Sizes are set only when they change, so a resize that keeps the width does not lay the
        // panel out again.
        if (measureDetail.MaximumSize.Width != txt)
            measureDetail.MaximumSize = measureNote.MaximumSize = new Size(txt, 0);
        if (mRow1 != null)
        {
            // the button rows wrap on a narrow window instead of stretching
            // the panel end to end
            if (mRow1.MaximumSize.Width != txt)
                mRow1.MaximumSize = mRow2.MaximumSize = new Size(txt, 0);
        }
        if (measureList.Width != txt) {
            measureList.Width = txt;
            int inner = txt - SystemInformation.VerticalScrollBarWidth - Ui.Px(6);
            // Each of the three value columns takes 22% of the inner width, with at least 70 px.
            // The name column gets the rest, with at least 90 px. An inner width of 500 gives 110,
            // 110, 110 and 170.
            int valueWidth = Math.Max(Ui.Px(70), (inner * 22) / 100);
            measureList.Columns[1].Width = valueWidth; measureList.Columns[2].Width = valueWidth; measureList.Columns[3].Width = valueWidth;
            measureList.Columns[0].Width = Math.Max(Ui.Px(90), inner - 3 * valueWidth);
        }
    }

    Control BuildMeasure()
    {
        var box = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill,
            BackColor = Card.Soft, Padding = new Padding(Ui.Px(10), Ui.Px(4), Ui.Px(10), Ui.Px(8)),
            Margin = new Padding(0, Ui.Px(6), 0, Ui.Px(6))
        };
        // The heading with a "?" mark, the create row, the table and its
        // detail, the rename row, then the note text.
        var hrow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        hrow.Controls.Add(Card.Caption("Measure in this run"));
        var mmark = Info.Mark("measure"); mmark.Margin = new Padding(Ui.Px(4), Ui.Px(10), 0, 0);
        hrow.Controls.Add(mmark);
        box.Controls.Add(hrow);
        var crow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        foreach (var b in new[] { mBoundary, mCut, mBody })
        {
            Card.AsSecondary(b);
            b.Margin = new Padding(0, 0, Ui.Px(4), Ui.Px(4));
            crow.Controls.Add(b);
        }
        tip.SetToolTip(mBoundary, "The flow through an inlet, an outlet or an opening, with its average pressures, velocity and temperature.");
        tip.SetToolTip(mCut, "Click a cylindrical face in Inventor (a cut across that pipe), a flat face (a cut in its plane) or a work plane (the whole plane): the flow through it, its pressures, velocity and temperature.");
        tip.SetToolTip(mBody, "The force and moment the flow puts on a body or on the walls (pressure + friction)" + (Edition.Heat ? ", and the heat it gives to the fluid." : "."));
        mBoundary.Click += (s, e) => Guard(() => PatchMenu(mBoundary, body: false));
        mBody.Click += (s, e) => Guard(() => PatchMenu(mBody, body: true));
        mCut.Click += (s, e) => Guard(() => StartMeasurePick());
        box.Controls.Add(crow);
        measureList.Columns.Add("Measurement", Ui.Px(170));
        measureList.Columns.Add("Flow", Ui.Px(90));
        measureList.Columns.Add("Total p", Ui.Px(90));
        measureList.Columns.Add(Edition.Heat ? "T · force" : "Force", Ui.Px(90));
        mRow1 = crow;
        measureList.SelectedIndexChanged += (s, e) => MeasureDetail();
        measureList.Visible = false;   // held until the first measurements arrive
        box.Controls.Add(measureList);
        box.Controls.Add(measureDetail);
        var mrow2 = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        mRow2 = mrow2;
        foreach (var b in new[] { mRename, mRemove })
        {
            Card.AsSecondary(b);
            b.Margin = new Padding(0, 0, Ui.Px(4), 0);
            mrow2.Controls.Add(b);
        }
        mRename.Click += (s, e) => Guard(() =>
        {
            var d = SelectedDefs().FirstOrDefault();
            if (d == null) return;
            var n = Ui.Ask("rename measurement", "Name of the measurement:", d.Name);
            if (string.IsNullOrWhiteSpace(n)) return;
            // A blank name keeps the old one.
            d.Name = n.Trim(); SaveMeasures(); FillMeasures();
        });
        mRemove.Click += (s, e) => Guard(() =>
        {
            var defs = SelectedDefs();
            if (defs.Count == 0) return;
            if (!Ui.Confirm("remove measurement",
                defs.Count == 1 ? "Remove the measurement \"" + defs[0].Name + "\" from the study?" : $"Remove {defs.Count} measurements from the study?",
                "Remove", "Keep", this)) return;
            // The cached value goes with the definition, so nothing stale stays in the table.
            foreach (var d in defs) { MStore.Items.Remove(d); measured.Remove(d.Id); }
            SaveMeasures(); FillMeasures();
        });
        mRename.Visible = mRemove.Visible = false;   // shown when something to work on is selected
        box.Controls.Add(mrow2);
        box.Controls.Add(measureNote);
        measureDetail.MaximumSize = measureNote.MaximumSize = new Size(Ui.Px(560), 0);
        return box;
    }

    MeasureStore MStore => mstore ?? (mstore = LoadMeasures());

    MeasureStore LoadMeasures()
    {
        mstoreFile = Path.Combine(StudyFolder(), "Calsavel measurements.json");
        // A file that cannot be read or parsed is logged and treated as empty. The next save then
        // writes over it.
        try { if (File.Exists(mstoreFile)) return JsonSerializer.Deserialize<MeasureStore>(File.ReadAllText(mstoreFile)) ?? new MeasureStore(); }
        catch (Exception ex) { Log.Write("measurements: " + ex.Message); }
        return new MeasureStore();
    }
    void SaveMeasures()
    {
        try
        {
            // mstoreFile is set only by LoadMeasures, so MStore must have been read before any
            // save. Every caller here does so.
            Directory.CreateDirectory(Path.GetDirectoryName(mstoreFile));
            Disk.WriteAllText(mstoreFile, JsonSerializer.Serialize(mstore, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Write("measurements: " + ex.Message); }
    }

    /// the measurements saved in a study folder
    public static List<MeasureDef> StudyMeasures(string studyFolder)
    {
        try
        {
            var p = Path.Combine(studyFolder, "Calsavel measurements.json");
            // This never throws. A missing or unreadable file gives an empty list.
            if (File.Exists(p)) return JsonSerializer.Deserialize<MeasureStore>(File.ReadAllText(p))?.Items ?? new List<MeasureDef>();
        }
        catch (Exception ex) { Log.Write("study measurements: " + ex.Message); }
        return new List<MeasureDef>();
    }

    /// <summary>
    /// Rows without a MeasureDef in their Tag are skipped.
    /// </summary>
    List<MeasureDef> SelectedDefs() => measureList.SelectedItems.Cast<ListViewItem>()
        .Select(i => i.Tag as MeasureDef).Where(d => d != null).ToList();

    /// Opening a run: the measurements already on disk are read, and the
    /// saved measurements not yet measured for this run are measured.
    void MeasureForRun()
    {
        var p = Path.Combine(StudyFolder(), "Calsavel measurements.json");
        // If the study folder has changed, the store is dropped so that MStore reloads it from the
        // new folder.
        if (mstore == null || !string.Equals(p, mstoreFile, StringComparison.OrdinalIgnoreCase)) mstore = null;
        // Switching to another run drops everything kept for the previous one and stops its wait.
        // mBusy is cleared here so that the new run can send at once.
        if (mFor != run?.JobFolder) { measured.Clear(); runPatches = null; runCp = double.NaN; mStopWait?.Invoke(); mStopWait = null; mBusy = false; }
        mFor = run?.JobFolder;
        ReadMeasured();   // the measurements already on disk for this run
        FillMeasures();
        // Only measurements without a value for this run are sent. auto keeps a busy gate from
        // overwriting the note.
        var unmeasured = MStore.Items.Where(d => !measured.ContainsKey(d.Id)).ToList();
        if (unmeasured.Count > 0) Measure(unmeasured, auto: true);
    }

    IEnumerable<string> MeasuredFiles()
    {
        if (!string.IsNullOrEmpty(run?.JobFolder)) yield return Path.Combine(run.JobFolder, "results", "measurements.json");
        if (!string.IsNullOrEmpty(ResDir)) yield return Path.Combine(ResDir, "measurements.json");
    }
    void ReadMeasured()
    {
        foreach (var p in MeasuredFiles()) try
        {
            if (!File.Exists(p)) continue;
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            // The element is cloned because the document is disposed at the end of each pass,
            // while the values taken from it stay in measured.
            var root = doc.RootElement.Clone();
            if (root.TryGetProperty("cp", out var c) && c.ValueKind == JsonValueKind.Number) runCp = c.GetDouble();
            // A file can only switch runHeat on. A reply sets it either way.
            if (root.TryGetProperty("heat", out var h) && h.ValueKind == JsonValueKind.True) runHeat = true;
            if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object) continue;
            // The job folder's file is read before ResDir's. The first value seen for an id wins,
            // and values already in the map are never overwritten.
            foreach (var v in items.EnumerateObject()) if (!measured.ContainsKey(v.Name)) measured[v.Name] = v.Value;
        }
        catch (Exception ex) { Log.Write("measurements read: " + ex.Message); }
    }

    /// <summary>
    /// A measurement with no pick mode is sent as "nearest".
    /// </summary>
    static object Spec(MeasureDef d) =>
        new { id = d.Id, name = d.Name, kind = d.Kind, patches = d.Patches, p0 = d.P0, n = d.N, cofr = d.Cofr, pick = d.Pick ?? "nearest" };

    void Measure(List<MeasureDef> defs, bool auto = false, System.Action then = null)
    {
        if (run?.JobFolder == null) return;
        if (mBusy)
        {
            // another measurement's request is still out: one request at a
            // time on this run's job folder
            if (!auto) measureNote.Text = "Still measuring the one before: one request at a time.";
            return;
        }
        mBusy = true;
        // An empty list is a catalogue-only request. Its reply carries the run's boundaries and no
        // measured items.
        measureNote.Text = defs.Count == 0 ? "Asking the solver PC for this run's boundaries…"
            : $"Measuring {(defs.Count == 1 ? "\"" + defs[0].Name + "\"" : defs.Count + " measurements")} on {AiAssist.Who()}…";
        var baseNote = measureNote.Text;
        string request;
        try
        {
            request = AiAssist.Send(new { run = Path.GetFileName(run.JobFolder),
                defs = defs.Select(Spec).ToList(), list = defs.Count == 0 }, null, "_measure");
        }
        catch (Exception ex) { mBusy = false; measureNote.Text = "Could not reach the solver PC: " + ex.Message; return; }
        // The run is recorded at send time so the reply can be checked against the run shown when
        // it arrives.
        string forRun = run.JobFolder;
        mStopWait = AiAssist.Wait(request,
            secs => { if (secs % 2 == 0) measureNote.Text = baseNote.TrimEnd('…') + "… " + secs + " s"; },
            el =>
            {
                // The gate is freed before the run check, so a late reply for a run no longer
                // shown still lets the next request go out.
                mBusy = false; mStopWait = null;
                // The reply belongs to a run that is no longer shown, so its values are not kept.
                if (forRun != run?.JobFolder) return;
                TakePatches(el);
                if (el.TryGetProperty("cp", out var c2) && c2.ValueKind == JsonValueKind.Number) runCp = c2.GetDouble();
                if (el.TryGetProperty("heat", out var h2)) runHeat = h2.ValueKind == JsonValueKind.True;
                int ok = 0; var failed = new List<string>();
                if (el.TryGetProperty("items", out var items))
                    foreach (var it in items.EnumerateArray())
                    {
                        var id = it.GetProperty("id").GetString();
                        // The element is cloned so the stored value stays valid after the reply is
                        // done with.
                        measured[id] = it.Clone();
                        if (it.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True) ok++;
                        else failed.Add((it.TryGetProperty("name", out var n) ? n.GetString() : id) + ": " +
                            (it.TryGetProperty("error", out var er) ? er.GetString() : "not measured"));
                    }
                // A catalogue-only request leaves the note blank. Otherwise the note shows the
                // time taken, or one line for each item that failed.
                measureNote.Text = defs.Count == 0 ? "" :
                    failed.Count == 0 ? "Measured in " + (el.TryGetProperty("seconds", out var s) ? Fmt.F(s.GetDouble(), "0") : "?") + " s."
                    : string.Join("\n", failed);
                FillMeasures();
                then?.Invoke();
            },
            why => { mBusy = false; mStopWait = null; measureNote.Text = why.Replace("the AI cannot answer now", "nothing can be measured now"); },
            600);
    }

    /// the run's boundaries, kept from the reply
    void TakePatches(JsonElement el)
    {
        if (!el.TryGetProperty("patches", out var p) || p.ValueKind != JsonValueKind.Array) return;
        runPatches = p.EnumerateArray().Select(a => (
            a.GetProperty("name").GetString(),
            a.TryGetProperty("label", out var l) ? l.GetString() : a.GetProperty("name").GetString(),
            a.TryGetProperty("role", out var r) ? r.GetString() : "opening")).ToList();
    }

    /// the menu a new measurement comes from: the openings, or the walls and
    /// bodies, of this run
    void PatchMenu(Control at, bool body)
    {
        // The boundary catalogue has not arrived yet. An empty request asks for it, and the reply
        // reopens this menu. If that request fails or the gate is busy, no menu opens and the note
        // says why.
        if (runPatches == null) { Measure(new List<MeasureDef>(), auto: false, then: () => PatchMenu(at, body)); return; }
        var menu = new ContextMenuStrip();
        // A body measurement lists walls and bodies, and a flow measurement lists inlets, outlets
        // and openings.
        var list = runPatches.Where(p => body ? p.Role is "body" or "walls" : p.Role is "inlet" or "outlet" or "opening").ToList();
        if (list.Count == 0) { measureNote.Text = body ? "This run has no walls or bodies to measure." : "This run has no openings to measure."; return; }
        foreach (var p in list)
            menu.Items.Add(p.Label, null, (s, e) => Guard(() => AddDef(new MeasureDef
            {
                Kind = body ? "body" : "patch", Patches = new List<string> { p.Name }, Name = p.Label,
                Cofr = body ? BodyCentre() : null
            })));
        // A combined entry only makes sense when there are at least two outlets.
        if (!body && list.Count(p => p.Role == "outlet") > 1)
            menu.Items.Add("Every outlet together", null, (s, e) => Guard(() => AddDef(new MeasureDef
            {
                Kind = "patch", Patches = list.Where(p => p.Role == "outlet").Select(p => p.Name).ToList(), Name = "Every outlet"
            })));
        // The combined entry appears only when there are at least two walls or bodies. Its moments
        // are taken about the same part centre.
        if (body && list.Count > 1)
            menu.Items.Add("All of them together", null, (s, e) => Guard(() => AddDef(new MeasureDef
            {
                Kind = "body", Patches = list.Select(p => p.Name).ToList(), Name = "All walls and bodies", Cofr = BodyCentre()
            })));
        menu.Show(at, new Point(0, at.Height));
    }

    double[] BodyCentre()
    {
        try
        {
            var box = doc.ComponentDefinition.RangeBox;
            // Inventor reports lengths in centimetres, so halving the sum gives the box's midpoint
            // and dividing by 100 gives metres. A box from 0 to 10 cm gives (0 + 10) / 200 = 0.05
            // m. If the box cannot be read, the moments are taken about the origin.
            return new[] { (box.MinPoint.X + box.MaxPoint.X) / 200d, (box.MinPoint.Y + box.MaxPoint.Y) / 200d, (box.MinPoint.Z + box.MaxPoint.Z) / 200d };
        }
        catch { return new[] { 0.0, 0.0, 0.0 }; }
    }

    void AddDef(MeasureDef d)
    {
        // A blank name or a cancel adds nothing.
        var n = Ui.Ask("new measurement", "Name of the measurement:", UniqueName(d.Name));
        if (string.IsNullOrWhiteSpace(n)) return;
        d.Name = n.Trim();
        // a random id
        d.Id = "m" + Guid.NewGuid().ToString("N")[..8];
        // The creation time is kept in UTC to the minute, with a "Z" on the end.
        d.Made = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + "Z";
        MStore.Items.Add(d);
        SaveMeasures(); FillMeasures();
        // The new measurement is sent at once. If another request is still out, it stays saved but
        // unmeasured until the run is opened again.
        Measure(new List<MeasureDef> { d });
    }
}
