using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using Color = System.Drawing.Color;
using Point = Inventor.Point;
using View = Inventor.View;
using Application = System.Windows.Forms.Application;

namespace Calsavel;

/// <summary>
/// Boundaries: the model's faces and openings as rows, each with its type and value. Selecting a face or an
/// opening edge in the model brings up its row; selecting a row highlights its faces. Rows can be split,
/// re-typed, removed or merged.
/// </summary>
public sealed partial class BoundaryWindow : Form
{
    /// <summary>The key of the selected value type.</summary>
    private string KindKey => KeyOf(kind.SelectedItem as string);

    private string KindAt(int i) => i < 0 || i >= kind.Items.Count ? "speed" : KeyOf(kind.Items[i] as string);

    private void SelectKind(string k)
    {
        // FirstOrDefault over the indices gives 0 when no entry matches, so an unknown key selects
        // the first entry.
        int hit = Enumerable.Range(0, kind.Items.Count).FirstOrDefault(j => KindAt(j) == k);
        // Setting index 0 on an empty list would throw, hence the guard.
        if (kind.Items.Count > 0) kind.SelectedIndex = hit;
    }

    /// <summary>The unit quantity a value box is showing, for the type row at kindIndex (shown only where the
    /// type takes that value; the strings match the editor's labels).</summary>
    private Q ValueQ(Role role, int kindIndex)
    {
        string k = KindAt(kindIndex);
        // An outlet always shows a pressure, whatever its kind. A null study counts as not
        // internal, so a missing study shows a wind speed.
        if (role == Role.Outlet || k == "ptotal") return Units.PressureOf(study);
        return k == "flow" ? Q.FlowRate
            : k == "wind" || (study?.Type != FlowType.Internal) ? Q.WindSpeed : Q.Speed;
    }

    /// <summary>A wind or speed box normally means m/s, so more than 70 in SI is a hurricane, more likely typed
    /// in mph. Asking, once, whether it was meant in mph costs nothing.</summary>
    /// <returns>false to stop the edit (the box is selected to fix)</returns>
    private bool MphCheck(ref double si)
    {
        // 2.236936292 is mph per m/s. For example, 90 typed in SI is 201.3 mph; read as mph it
        // becomes 40.23 m/s. A US run is never asked.
        if (us || si <= 70) return true;
        double mph = si / 2.236936292;
        string body = $"{Fmt.Sig4(si)} m/s is {Fmt.Sig4(si * 2.236936292)} mph: a hurricane. Did you mean {Fmt.Sig4(si)} mph (= {Fmt.Sig4(mph)} m/s)?";
        int r = Ui.Ask3("speed", body, $"It was mph: use {Fmt.Sig4(mph)} m/s", $"Keep {Fmt.Sig4(si)} m/s", "Change it", this);
        // The box is rewritten with the converted SI value, so what is shown matches what gets
        // stored.
        if (r == 0) { si = mph; value.Text = Units.Box(Q.WindSpeed, si, false); return true; }
        if (r == 1) return true;
        // "Change it", or closing the question, leaves the value unstored and puts the cursor back
        // in the box.
        value.Focus(); value.SelectAll();
        return false;
    }

    private void ApplySide(BRow r)
    {
        var f = Store.ReadFlow(doc) ?? study.Flow;
        if (r.Side == "up")
        {
            f.WindKind = kind.SelectedIndex == 0 ? "en" : "uniform";
            // A decimal comma is read as a point, and parsing is culture-invariant. Zero, a
            // negative value or text shows the error, and nothing is written.
            if (double.TryParse((value.Text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double win) && win > 0)
            {
                win = Take(value, Q.WindSpeed, win);   // a US run reads and re-shows ft/s: compute in SI
                // Returning here skips the Edit below, so neither the wind nor any other setting
                // in this panel is stored.
                if (!MphCheck(ref win)) return;
                if (f.WindKind == "en") f.Vb0 = win; else f.WindSpeed = win;
                ClearError();
            }
            else { ShowError((f.WindKind == "en" ? "v_b,0" : "The wind velocity") + " must be a number greater than 0 " + Units.Unit(Q.WindSpeed, us) + "."); return; }
            string wd = dir.SelectedItem as string ?? f.WindDir;
            // Only the second character of each direction is compared. A clash keeps the old
            // direction but still stores the rest.
            if (wd[1] == f.Up[1]) Status("The wind and 'up' must be different axes.");
            else f.WindDir = wd;
            // This and the floor branch below keep one rule together: the EN profile is only ever
            // stored with Ground on.
            if (f.WindKind == "en" && !f.Ground)   // EN 1991-1-4 gives the wind over the ground: say so
            { f.Ground = true; Status("The EN 1991-1-4 wind blows over the ground: the floor is now Ground."); }
        }
        else if (r.Side == "floor")
        {
            f.Ground = type.SelectedIndex == 0;
            if (!f.Ground && f.WindKind == "en")
            { f.WindKind = "uniform"; Status("A part free in the air gets a uniform velocity (the EN wind profile needs the ground)."); }
            // With no terrain selected (index -1), the first terrain is used.
            f.Terrain = Terrain.All[Math.Max(0, terrain.SelectedIndex)].Cat;
            string up = dir.SelectedItem as string ?? f.Up;
            if (up[1] == f.WindDir[1]) Status("The wind and 'up' must be different axes.");
            else f.Up = up;
        }
        else if (r.Side == "upaxis")
        {
            f.Up = dir.SelectedItem as string ?? f.Up;
            f.UpSet = true;
        }
        Edit("wind", () => { Store.WriteFlow(doc, f); Store.Confirm(doc, "boundaries", true); }, r.Key);
    }

    /// <summary>Three whitespace or comma separated numbers, as a unit vector (a free velocity direction).</summary>
    private static double[] ParseVec(string s)
    {
        string[] p = (s ?? "").Replace(';', ',').Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != 3) return null;
        double[] v = new double[3];
        for (int k = 0; k < 3; k++)
            if (!double.TryParse(p[k], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v[k])) return null;
        return Geometry.Dot(v, v) > 1e-12 ? Geometry.Unit(v) : null;
    }

    /// <summary>Turns v against the row's outward normal, so that it points into the fluid.</summary>
    private static double[] Orient(double[] v, BRow r)
    {
        double[] n = r.OutNormal ?? (r.Faces.Count > 0 ? Geometry.Normal(r.Faces[0]) : null);
        // A positive dot product means v points outward along the normal, so it is negated. With
        // no normal at all, v is returned as given.
        return n != null && Geometry.Dot(v, n) > 0 ? v.Select(x => -x).ToArray() : v;
    }

    private void Edit(string what, Action a, string keepKey = null, Face keepFace = null, string keepKey2 = null)
    {
        try
        {
            // FluidFromInlets runs in the same transaction as the edit, so both succeed or are
            // aborted together.
            Tx(what, () => { a(); Job.FluidFromInlets(doc); });
            MarkStored();                 // the model now holds what is shown: nothing is waiting to be saved
        }
        catch (Exception ex) { Status("Could not change it: " + ex.Message); }
        // The list is reloaded even when the edit failed, so it shows what the model holds.
        // keepKey wins over keepKey2.
        Reload(keepKey ?? keepKey2, keepFace);
        try { onChanged?.Invoke(); } catch { }
    }

    private void Tx(string what, Action a)
    {
        Transaction t = app.TransactionManager.StartTransaction((_Document)doc, "CalsavelCFD: " + what);
        // On failure the transaction is aborted and the exception rethrown, so Edit's catch
        // reports it.
        try { a(); t.End(); }
        catch { t.Abort(); throw; }
    }

    private void Status(string s)
    {
        // A failing status bar is ignored; the panel's own help line is still set.
        try { app.StatusBarText = "CalsavelCFD: " + s; }
        catch { }
        help.Text = s;
        help.ForeColor = Color.FromArgb(176, 96, 0);
    }

    // ------------------------------------------------------------------ modes
    private void StartBrowse()
    {
        try
        {
            // Under fluid flow an opening edge can be clicked as well: it is a row nobody else has a name for.
            if (study?.Type == FlowType.Internal && study.Fluid == null)
                Start("browse", "click a face or an opening edge to find its row in Boundaries",
                    false, SelectionFilterEnum.kPartFaceFilter, SelectionFilterEnum.kPartEdgeFilter);
            else
                Start("browse", "click a face to find its row in Boundaries",
                    false, SelectionFilterEnum.kPartFaceFilter);
        }
        catch { mode = null; }
    }

    private void StartPick()
    {
        BRow r = Cur;
        if (r?.Body == null) return;
        // Picking always works on the body's own row when there is one, even if a face row of that
        // body was current.
        pickFor = rows.FirstOrDefault(x => x.Kind == "body" && x.Body.Name == r.Body.Name) ?? r;
        Start("pick", "click the faces of " + pickFor.Body.Name + " that differ · Ctrl+click adds more · Enter to finish · Esc to cancel",
            true, SelectionFilterEnum.kPartFaceFilter);
        finishBtn.Visible = cancelPickBtn.Visible = true;
        pickBtn.Visible = false;
        help.Text = "Now click the faces of " + pickFor.Body.Name + " in the model that should be different (e.g. its outer face); Ctrl+click adds more. Then Finish picking (or Enter); Esc cancels.";
        help.ForeColor = Color.FromArgb(30, 96, 176);
        help.Visible = true;
    }

    /// <summary>Inlet direction by picking: a straight edge, a work axis or a work plane (its normal) that lies
    /// along the inlet flow's direction; Esc cancels.</summary>
    private void StartDirPick()
    {
        BRow r = Cur;
        if (r == null) return;
        pickFor = r;
        Start("dir", "click a straight edge, a work axis or a work plane (its normal): the inlet flow runs along it, into the fluid · Esc to cancel",
            false, SelectionFilterEnum.kPartEdgeLinearFilter, SelectionFilterEnum.kWorkAxisFilter, SelectionFilterEnum.kWorkPlaneFilter);
        cancelPickBtn.Visible = true;
        bool any = false;
        // Only work axes and planes the user made count, not the origin ones. If they cannot be
        // read, the hint is shown.
        try { any = doc.ComponentDefinition.WorkAxes.Cast<WorkAxis>().Any(w => !w.IsCoordinateSystemElement)
            || doc.ComponentDefinition.WorkPlanes.Cast<WorkPlane>().Any(w => !w.IsCoordinateSystemElement); } catch { }
        help.Text = "Click a straight edge, a work axis or a work plane in the model for the inlet direction." +
                    (any ? "" : "\nNo work axis or plane yet? In Inventor: 3D Model › Work Features › Axis (through two points, or along an edge) or Plane (at an angle to a face), pointing the way the flow comes in; then click it.");
        help.ForeColor = Color.FromArgb(30, 96, 176);
    }

    /// <summary>Picking an opening's rim edge (a pipe end): the opening becomes an inlet, or an outlet once an
    /// inlet exists.</summary>
    private void StartOpeningPick()
    {
        Start("opening", "click an edge of an opening (the rim of a pipe end) · Esc to cancel",
            false, SelectionFilterEnum.kPartEdgeFilter);
        cancelPickBtn.Visible = true;
        help.Text = "Click the rim edge of an opening in the model.";
        help.ForeColor = Color.FromArgb(30, 96, 176);
    }

    private void OnTerminate()
    {
        // The mode is captured now because the handler runs later. It only stops the interaction
        // if no other mode has started since, and browse ending does not restart itself.
        string m = mode;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (ie != null && mode == m) { StopInteraction(); if (m != "browse") StartBrowse(); }
            }));
        }
        catch { }
    }

    private void OnKeyPress(int ascii)
    {
        // 13 is Enter; it finishes only a face pick.
        if (ascii == 13 && mode == "pick") { try { BeginInvoke(new Action(FinishPick)); } catch { } }
    }

    private void OnSelect(ObjectsEnumerator just, SelectionDeviceEnum dev, Point model, Point2d view, View v)
    {
        // Inventor collections are 1-based, so [1] is the first entity of the click.
        object ent = just != null && just.Count > 0 ? just[1] : null;
        string m = mode;
        // In pick mode single clicks are not handled; FinishPick reads the whole selection.
        if (ent == null || m == "pick") return;
        // Modifier keys are read at the click, before the deferred call runs.
        bool ctrl = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0;
        // Ctrl+click while browsing adds or removes a face from the multi-selection. Any other
        // pick first drops the multi-selection.
        try { BeginInvoke(new Action(() => { if (ctrl && m == "browse" && ent is Face kf) { ToggleFace(kf); try { se?.ResetSelections(); } catch { } } else { if (multi.Count > 0) { multi.Clear(); oneBoundary.Visible = false; } Picked(m, ent); } })); } catch { }
    }

    private void Picked(string m, object ent)
    {
        try
        {
            if (m == "browse")
            {
                if (ent is Face f) FocusFace(f);
                else if (ent is Edge oe)   // an opening's rim: the row that holds this (possibly interior) loop
                {
                    // Opening rows are matched by where their loop's centroid lies, not by edge
                    // identity: a squared distance under 1e-8 (centroids within 1e-4 model units)
                    // counts as the same opening, so any edge on the rim finds the row. Every
                    // opening row's loop is worked out again on each click.
                    int i = rows.FindIndex(w => w.Kind == "opening" && w.Edge != null
                        && Geometry.OpeningLoop(w.Edge) is { } a && Geometry.OpeningLoop(oe) is { } b
                        && Geometry.Dot(Geometry.Sub(a.Centroid, b.Centroid), Geometry.Sub(a.Centroid, b.Centroid)) < 1e-8);
                    if (i >= 0) SelectIndex(i);
                }
                try { se?.ResetSelections(); } catch { }
                return;
            }
            if (m == "dir")
            {
                double[] v = null;
                // Only straight edges give a direction. A curved edge leaves v null, and the row
                // is left unchanged.
                if (ent is Edge ke && ke.GeometryType == CurveTypeEnum.kLineSegmentCurve)
                { Point p1 = ke.StartVertex.Point, p2 = ke.StopVertex.Point; v = Geometry.Unit(new[] { p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z }); }
                else if (ent is WorkAxis wa) { Line l = wa.Line; v = Geometry.Unit(new[] { l.Direction.X, l.Direction.Y, l.Direction.Z }); }
                else if (ent is WorkPlane wpn) { UnitVector uv = wpn.Plane.Normal; v = Geometry.Unit(new[] { uv.X, uv.Y, uv.Z }); }   // the plane's normal
                BRow r = pickFor; StopInteraction();
                if (v != null && r != null)
                {
                    // A row without a tag gets an inlet tag with its default value, so picking a
                    // direction also makes it an inlet.
                    Roles.Tag tg = r.Tag ?? new Roles.Tag { Role = Role.Inlet, Value = Roles.Info(Role.Inlet).Default };
                    double[] n = Orient(v, r);
                    // The sign says whether the picked direction had to be turned to point into the fluid.
                    int sign = Geometry.Dot(n, v) >= 0 ? 1 : -1;
                    // A work plane or axis is stored by name and sign, so the direction follows
                    // the feature if it moves later; an edge is stored as the fixed vector n.
                    tg.Dir = ent is WorkPlane wpp ? Roles.FeatureDir("wp", wpp.Name, sign)
                        : ent is WorkAxis wax ? Roles.FeatureDir("wa", wax.Name, sign) : Roles.DirString(n);
                    Edit("inlet direction", () => BoundaryModel.SetTag(doc, r, tg), null, r.Faces.FirstOrDefault());
                }
                StartBrowse();
            }
            else if (m == "opening")
            {
                if (!(ent is Edge oe)) return;
                StopInteraction();
                if (Geometry.OpeningLoop(oe) == null) { Status("That edge is not on a flat closed opening. Pick the rim of a pipe end."); StartBrowse(); return; }
                // The first opening picked becomes an inlet; once any inlet exists, each further
                // one becomes an outlet.
                Role role = study.Openings.Any(o => o.Item3.Role == Role.Inlet) ? Role.Outlet : Role.Inlet;
                // The key is built the same way as an opening row's key, so the reload selects the
                // new row.
                Edit("opening", () => Roles.Write(oe, new Roles.Tag { Role = role, Value = Roles.Info(role).Default }),
                     keepKey: "opening:" + oe.TransientKey.ToString(System.Globalization.CultureInfo.InvariantCulture));
                StartBrowse();
            }
        }
        catch (Exception ex) { Status(ex.Message); }
    }

    private void FinishPick() => FinishPick(null);
    /// <summary>injected: faces supplied directly (headless test); otherwise taken from the selection.</summary>
    private void FinishPick(List<object> injected)
    {
        if (mode != "pick" || se == null) return;
        SurfaceBody body = pickFor?.Body;
        var faces = new List<Face>();
        int other = 0;
        try
        {
            // Faces of other bodies, or any face when there is no body, are counted and left out.
            // If the selection cannot be read, whatever was gathered so far is used.
            foreach (object p in injected ?? se.SelectedEntities.Cast<object>().ToList())
                if (p is Face f && f.Parent is { } q && body != null && q.Name == body.Name) faces.Add(f);
                else other++;
        }
        catch { }
        StopInteraction();
        if (faces.Count == 0)
        {
            Status(other > 0 ? "Only faces of " + body?.Name + " can be picked here." : "No face picked.");
            StartBrowse(); return;
        }

        // The picked faces become one new row, starting as a wall (or slip/symmetry, as their body is).
        var bodyTag = Store.ReadBody(body);
        // The new row starts as slip/symmetry when its body is one, otherwise as a wall.
        Roles.Tag start = new Roles.Tag { Role = bodyTag != null && bodyTag.Boundary == Role.SlipSymmetry
            ? Role.SlipSymmetry : Role.Wall };
        // keepFace makes the reload select the new row.
        Edit("faces that differ", () => BoundaryModel.AddGroup(body, faces, start), keepFace: faces[0]);
        help.Text = $"{faces.Count} face{(faces.Count == 1 ? "" : "s")} added as one row: choose their type below." +
                    (other > 0 ? $" ({other} face(s) of other bodies ignored.)" : "");
        help.ForeColor = Color.DimGray;
        StartBrowse();
        type.Focus();
    }

    /// <summary>Makes the row whose faces hold the given face the current one, a face row before its body's row.</summary>
    public void FocusFace(Face f)
    {
        editMode = true;
        // A face row is preferred; a body row is used only when no face row holds the face. Faces
        // match by transient key and body name.
        int i = rows.FindIndex(r => r.Kind != "body" && r.Faces.Any(x => x.TransientKey == f.TransientKey && SameBody(x, f)));
        if (i < 0) i = rows.FindIndex(r => r.Faces.Any(x => x.TransientKey == f.TransientKey && SameBody(x, f)));
        if (i >= 0) SelectIndex(i);
    }

    /// <summary>Whether two faces lie on the same body (taken as yes when that cannot be told).</summary>
    private static bool SameBody(Face a, Face b)
    {
        // If a parent cannot be read, the transient key alone decides.
        try { return a.Parent.Name == b.Parent.Name; }
        catch { return true; }
    }

    private void SelectIndex(int i)
    {
        if (i < 0 || i >= rows.Count) return;
        curKey = rows[i].Key;
        // Selecting any row drops the rows ticked for merging.
        merging.Clear();
        if (multi.Count > 0 && !settingMulti) { multi.Clear(); oneBoundary.Visible = false; }
        OnRowSelected();
        SetMode();
        stateL.Text = "";
        try { onRow?.Invoke(curKey); } catch { }
    }

    /// <summary>A boundary window is kept when the subject is the same file, reopened: the tab key is the file's
    /// own link, so it cannot tell.</summary>
    public bool IsFor(PartDocument d) => d == doc || d.FullDocumentName == doc.FullDocumentName;

    /// <summary>Headless: one line per row, in the order the list holds.</summary>
    public string Dump()
        => string.Join("\n", rows.Select(r => $"[{r.Dot}] {new string(' ', 2 * r.Indent)}{r.Label} | {r.TypeText} | {r.ValueText} | {r.DirText} | {r.Kind} {r.Faces.Count}f"))
           + "\nfooter: " + footer.Text + "\nbutton: " + doneBtn.Text + "\nerror: " + errL.Text + "\nexplains: " + desc.Text
           + $"\nturbulence: I '{turbI.Text}' at x {turbI.Left} · L '{turbLen.Text}' at x {turbLen.Left} · own {turbOwn} · shown {turbI.Visible}";

    /// <summary>Headless: the current row's own turbulence boxes. Returns what they ended up as.</summary>
    public string SetTurb(string i, string l)
    {
        turbI.Text = i; turbLen.Text = l;
        return $"own {turbOwn}";
    }

    public string SelectRow(int i)
    {
        if (i < 0 || i >= rows.Count) return "no row";
        SelectIndex(i);
        return $"{rows[i].Label}: highlighted {hl?.Count ?? 0} item(s); editor: {selLabel.Text}";
    }

    /// <summary>Headless: set the current row's type (and its value, where the type takes one); returns the resulting state line.</summary>
    public string SetCurrent(string role, double val)
    {
        int ir = rows.FindIndex(w => w.Key == curKey);
        if (ir < 0) return "no row";
        // With no type list, every role answers "no such type here".
        Role[] roles = typeRoles ?? Array.Empty<Role>();
        Role want = Enum.Parse<Role>(role);
        int i = Array.IndexOf(roles, want);
        if (i < 0) return "no such type here";
        // A blank first entry shifts every role down by one index.
        type.SelectedIndex = i + (typeHasUnset ? 1 : 0);
        TypeChosen();
        // This lets work queued on the form's thread run before the kind and value are set.
        Application.DoEvents();
        if (want == Role.Inlet) SelectKind("speed");     // the value given is the inlet's speed
        value.Text = val.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SyncEditor(); MarkDirty();
        Application.DoEvents();
        return "set " + role + " " + val + " · " + stateL.Text;
    }

    /// <summary>Headless: select a row and set what the editor shows for it (kind name: speed, flow, wind, ptotal),
    /// then simulate this with it (the value is in the editor's display unit).</summary>
    public string SetRow(int i, string role, string kindName, double val, string terrainCat, string dirText)
    {
        SelectIndex(i);
        BRow r = rows[i];
        if (r.Kind == "side")
        {
            if (r.Side == "up")
            {
                kind.SelectedIndex = kindName == "en" ? 0 : 1;   // the panel's two wind rows
                value.Text = val.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (dirText != null) dir.SelectedItem = dirText;
            }
            if (r.Side == "floor")
            {
                type.SelectedIndex = role == "Ground" ? 0 : 1;
                // An unknown category gives -1, which clears the selection; ApplySide then uses
                // the first terrain.
                if (terrainCat != null) terrain.SelectedIndex = Array.FindIndex(Terrain.All, t => t.Cat == terrainCat);
                if (dirText != null) dir.SelectedItem = dirText;
            }
            if (r.Side == "upaxis" && dirText != null) dir.SelectedItem = dirText;
            dirty = true;                       // the wind settings a one-call simulation reads
            ApplySide(r);
            return Dump();
        }
        // With loading on, setting the boxes does not re-sync the editor.
        loading = true;
        if (r.Kind == "body") type.SelectedIndex = role == "SlipSymmetry" ? 1 : 0;
        else if (role == "None") type.SelectedIndex = 0;   // the single type on a structure-only face: none
        else type.SelectedIndex = Array.IndexOf(typeRoles, Enum.Parse<Role>(role))
                                + (typeHasUnset ? 1 : 0);   // the blank first entry leaves a typed row as it is
        // This sync resets the kind to the type's default. Loading is then set again, so the kind
        // and value chosen next are not replaced.
        loading = false; SyncEditor();     // kind to its default, in the editor's display unit
        loading = true;
        // Any other kind name falls back to speed.
        SelectKind(kindName == "fan" || kindName == "ptotal" || kindName == "flow" || kindName == "wind"
            ? kindName : "speed");
        value.Text = val.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (kindName == "fan" && FanForTest != null) fanEd.SetCurve(Roles.ParseCurve(FanForTest), meta: false);
        if (terrainCat != null) terrain.SelectedIndex = Array.FindIndex(Terrain.All, t => t.Cat == terrainCat);
        // Index 0 is the face's normal and index 2 a typed vector; index 1 is never set here.
        if (dirText == null || dirText == "normal") dir.SelectedIndex = 0;       // the face's own normal: no box
        else { dir.SelectedIndex = 2; vec.Text = dirText; }                        // a typed vector
        loading = false; SyncEditor();
        dirty = true;
        Apply();
        return Dump();
    }

    /// <summary>Headless: pick faces by index of the given row's body, as picking the faces.</summary>
    public string PickFaces(int bodyRow, string bodyName, string faceIdx)
    {
        SelectIndex(bodyRow);
        StartPick();
        SurfaceBody body = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName);
        // faceIdx indexes Inventor's 1-based Faces collection.
        FinishPick(faceIdx.Split(',').Select(k => (object)body.Faces[int.Parse(k)]).ToList());
        return Dump();
    }

    /// <summary>Headless: select a row and press the editor's splitBtn, as clicking it (and then selected, as an edit leaves it).</summary>
    public string Split(int i) { SelectIndex(i); splitBtn.PerformClick(); return Dump(); }

    /// <summary>Headless: press the merge button as if those rows were ticked together. Returns the rows.</summary>
    public string Merge(string idx)
    {
        merging = idx.Split(',').Select(k => rows[int.Parse(k)]).ToList();
        // The first listed row is current when merging, so it is the one the selection ends on.
        curKey = merging[0].Key;
        mergeBtn.PerformClick();                                   // rebuilds the list; the selection ends on the target
        return Dump();
    }

    /// <summary>Ticked rows of the Faces list, as keys (they survive a rebuild of the list): pressed as one.</summary>
    public void MergeKeys(List<string> keys)
    {
        merging = keys.Select(k => rows.FirstOrDefault(r => r.Key == k)).Where(r => r != null).ToList();
        // Keys no longer in the list are dropped, and fewer than two rows merge nothing. The merge
        // gets its own copy of the rows, because merging is cleared right after.
        if (merging.Count > 1) { var sel = merging.ToList(); Edit("merge faces", () => BoundaryModel.Merge(sel), keepFace: sel[0].Faces.FirstOrDefault()); }
        merging.Clear();
    }

    /// <summary>Headless: split a row, as pressing its button. Finds the row by key, so the test's row still means it.</summary>
    public void SplitKey(string k) { ShowKey(k); splitBtn.PerformClick(); }
    public void RemoveKey(string k) { ShowKey(k); removeBtn.PerformClick(); }
    public void PickKey(string k) { ShowKey(k); StartPick(); }

    /// <summary>Headless: select a row and press its remove/restore control, as clicking it.</summary>
    public string RemoveRow(int i) { SelectIndex(i); removeBtn.PerformClick(); return Dump(); }
    public string ToggleAll(int i) { SelectIndex(i); allBtn.PerformClick(); return Dump(); }

    /// <summary>Headless: the picking mode running in the model, or "none".</summary>
    public string Mode => mode ?? "none";

    /// <summary>Headless: the editor's inlet fan reads the given datasheet file; its outcome lands in its state.</summary>
    public void FanReadForTest(string file) => fanEd.ReadDatasheet(file);
    public string FanReadState => fanEd.ReadState;
    /// <summary>Headless: the inlet fan editor's pick of the entry at the given index.</summary>
    public string FanPickForTest(int i) => fanEd.PickForTest(i);

    /// <summary>Headless: the inlet fan editor's state, with the window's size and place.</summary>
    public string FanState => fanEd.State + $" · editor {Width}x{Height} at {Left},{Top}";

    /// <summary>Headless: type a cell in the inlet fan editor (col 0 = Q, 1 = static rise), as editing it.</summary>
    public string FanType(int row, int col, string text) => fanEd.TypeCell(row, col, text);

    /// <summary>Headless: tidy the inlet fan's table as leaving it does.</summary>
    public string FanLeave() { fanEd.Tidy(); return fanEd.State; }

    /// <summary>Headless: name the fan's table's own units, then check what moved.</summary>
    public string FanUnits(string q, string p) { fanEd.SetUnitsByName(q, p); return fanEd.State; }

    /// <summary>Headless: press OK the way the user does; the refusal lands under the button.</summary>
    public string PressOkRefuse()
    {
        okBtn.PerformClick();
        return (refuseL.Visible ? refuseL.Text : "no refusal") + " · " + stateL.Text;
    }

    /// <summary>Headless: open the editor for the given row as if it were an inlet fan with this curve (SI pairs).</summary>
    public void ShowFanForTest(int i, string curveSi)
    {
        SelectIndex(i);
        editMode = true; SetMode();                                  // as picking it in the sheet does
        loading = true;
        type.SelectedIndex = Array.IndexOf(typeRoles, Role.Inlet) + (typeHasUnset ? 1 : 0);
        loading = false; SyncEditor();
        loading = true;
        SelectKind("fan");
        fanEd.SetUnits(us);
        fanEd.SetCurve(Roles.ParseCurve(curveSi), meta: false);
        loading = false; SyncEditor();
    }
}
