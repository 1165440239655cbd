using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using static Calsavel.Geometry;

namespace Calsavel;

public sealed partial class BoundaryWindow : Form
{
    //  Saves the contact between two solids in the study's settings; the bodies' own contact
    //  values are cleared, so the contact's is the one that counts.
    void SaveContact(BRow r)
    {
        FlowSettings s = Store.ReadFlow(doc) ?? study.Flow;
        var list = HeatSetup.ReadContacts(s);
        var c = ContactNow(r);
        // This replaces any contact already stored for this pair, so the list keeps one entry per
        // pair. The rest of the stored settings are written back unchanged.
        HeatSetup.Contact old = HeatSetup.Find(list, c.A, c.B);
        if (old != null)
            list.Remove(old);
        list.Add(c);
        s.Contacts = HeatSetup.WriteContacts(list);
        Store.WriteFlow(doc, s);
        // Only bodies with a contact value above 0 are rewritten, so tags that already hold 0 are
        // left alone.
        foreach (Inventor.SurfaceBody b in study.Solids.Where(x => x.Name == c.A || x.Name == c.B))
        {
            BodyTag t = Store.ReadBody(b);
            if (t != null && t.ContactR > 0)
            {
                t.ContactR = 0;
                Store.WriteBody(b, t);
            }
        }
    }

    //  The note under the material box: the chosen material's values and where they came from.
    void MatNote()
    {
        // An index outside Materials.All gives no material, and the note then asks for the values
        // to be typed.
        Materials.Mat m = mat.SelectedIndex >= 0 && mat.SelectedIndex < Materials.All.Count ? Materials.All[mat.SelectedIndex] : null;
        matNote.Text = m == null
            ? "Type its conductivity k, density ρ and specific heat cp."
            : $"k {Fmt.Sig4(m.K)} W/m·K{(m.KThrough > 0 ? " along it, " + Fmt.Sig4(m.KThrough) + " through it" : "")} · ρ {Fmt.Sig4(m.Rho)} kg/m³ · cp {Fmt.Sig4(m.Cp)} J/kg·K · ε {Fmt.Sig4(m.Emis)}"
              + (matChosen ? "" : matGuessed ? (matGeneric ? "  (a suggestion: the part's Inventor material is Generic, a placeholder: choose what this body is made of)" : "  (a suggestion: choose what this body is made of)") : matFromInventor != null ? "  (from Inventor: " + matFromInventor + ")" : "");
    }

    void FillSolid(BRow r)
    {
        bool show = r.Kind == "body" && SolidHere;
        matL.Visible = solidBox.Visible = show;
        if (!show)
            return;
        BodyTag st = Store.ReadBody(r.Body) ?? new BodyTag { Role = BodyRole.Solid };
        (Materials.Mat m, var guessed) = Materials.For(st, r.Body);
        matChosen = !string.IsNullOrEmpty(st.Material);
        //  Inventor's "Generic" material is a placeholder: the suggestion note then says so.
        matGuessed = guessed && !matChosen;
        matGeneric = Materials.InventorGeneric(r.Body);
        // A name such as "Steel (from Inventor)" is shown as "Steel, Inventor's own values". Such
        // a material is then treated as Custom with its values typed in.
        matFromInventor = !matChosen && m.Name.EndsWith(" (from Inventor)")
            ? m.Name.Replace(" (from Inventor)", "") + ", Inventor's own values"
            : !matChosen ? Materials.InventorName(r.Body) : null;
        bool inv = !matChosen && m.Name.EndsWith(" (from Inventor)");
        if (st.Material == "Custom" || inv)
        {
            mat.SelectedIndex = mat.Items.Count - 1;
            kBox.Text = Fmt.Sig4(inv ? m.K : st.K);
            rhoBox.Text = Fmt.Sig4(inv ? m.Rho : st.SolidRho);
            cpBox.Text = Fmt.Sig4(inv ? m.Cp : st.Cp);
        }
        else
            mat.SelectedIndex = Math.Max(0, Materials.All.IndexOf(m));
        customRow.Visible = st.Material == "Custom" || inv;
        if (contactRow != null)
            contactRow.Visible = false;
        bool on = st.CoatMm > 0;
        if (coatRow != null)
        {
            coatRow.Visible = on;
            coatLink.Visible = !on;
        }
        // A power of 0 or less is shown as "0".
        powBox.Text = st.PowerW > 0 ? Fmt.Sig4(st.PowerW) : "0";
        contactBox.Text = Fmt.Sig4(st.ContactR);
        coatMm.Text = Fmt.Sig4(st.CoatMm);
        coatK.Text = st.CoatK > 0 ? Fmt.Sig4(st.CoatK) : "0";
        //  The card for its other faces, filled from the body's stored values.
        bodyCards.Load(st.Outside == "room" ? "heat_room" : st.Outside == "h" ? "heat_h" : "heat_none",
            st.OutsideH, string.IsNullOrEmpty(st.OutsidePreset) ? st.OutsideH >= 300 ? "liquid" : "breeze" : st.OutsidePreset,
            st.OutsideTaC, st.Emis > 0 ? st.Emis : m.Emis, RoomC, study.Flow?.Radiation ?? false, us);
        //  When all its faces are against the fluid there are no other faces to set: the card is
        //  hidden and a note says so.
        bool wet = r.Faces.Count > 0 && r.Faces.All(f => BoundaryModel.Wetted(study).Contains(BoundaryModel.Key(f)));
        bodyCards.Visible = otherHead.Visible = !wet;
        allWetNote.Visible = wet;
        allWetNote.Text = $"All {r.Faces.Count} of its faces are against the fluid: its heat goes into the {study.Fluid?.Name ?? "fluid"} there, by itself. Nothing else to set for its faces.";
        outAbs.Text = Fmt.Sig4(st.Absorb);
        OutsideVis();
        MatNote();
    }

    //  null when the solid's entries are fine, else what is wrong with them.
    string SolidError()
    {
        if (!solidBox.Visible)
            return null;
        if (!Num(powBox.Text, out double pw) || pw < 0)
            return "Heat it makes: a number of watts, 0 or more.";
        if (!Num(contactBox.Text, out double cr) || cr < 0)
            return "Solid-solid contact: a number, 0 or more (K·cm²/W).";
        // A thickness above 0 needs a conductivity above 0. A thickness of 0 allows a conductivity
        // of 0.
        if (!Num(coatMm.Text, out double cm) || cm < 0 || !Num(coatK.Text, out double ck) || ck < 0 || (cm > 0 && ck <= 0))
            return "Coating: its thickness in mm and its conductivity k (both above 0), or 0 for none.";
        //  its other faces: the same card the faces and openings get
        string ok = bodyCards.Read(out string _, out double _, out string _, out double? _, out double _);
        if (ok != null)
            return "All its other faces: " + ok;
        // The absorptivity is checked only while its row is shown, and SaveSolid saves it under
        // the same condition.
        if (outRow2.Visible && (!Num(outAbs.Text, out double oa) || oa < 0 || oa > 1))
            return "The sun's absorptivity α: a number from 0 to 1.";
        if (mat.SelectedIndex == mat.Items.Count - 1)
        {
            if (!Num(kBox.Text, out double kk) || kk <= 0 || !Num(rhoBox.Text, out double rr) || rr <= 0 || !Num(cpBox.Text, out double cc) || cc <= 0)
                return "Custom material: k, ρ and cp, each a number above 0.";
        }
        return null;
    }

    //  Writes the solid's entries to the body's own tag: the heat it makes, its contact value,
    //  its coating, its material and the heat card of its other faces.
    void SaveSolid(BRow r)
    {
        if (!solidBox.Visible || r?.Body == null)
            return;
        BodyTag st = Store.ReadBody(r.Body) ?? new BodyTag { Role = BodyRole.Solid };
        // Since a failed parse gives 0 and negatives are clamped, the stored power is never below
        // 0.
        Num(powBox.Text, out double pw);
        st.PowerW = Math.Max(0, pw);
        Num(contactBox.Text, out st.ContactR);
        //  the coating: its thickness (0 for none) and its conductivity
        Num(coatMm.Text, out st.CoatMm);
        Num(coatK.Text, out st.CoatK);
        if (mat.SelectedIndex == mat.Items.Count - 1)
        {
            st.Material = "Custom";
            st.KThrough = 0;
            Num(kBox.Text, out st.K);
            Num(rhoBox.Text, out st.SolidRho);
            Num(cpBox.Text, out st.Cp);
        }
        else
        {
            // With no selection (-1), the first material is stored.
            var m = Materials.All[Math.Max(0, mat.SelectedIndex)];
            st.Material = m.Name;
            st.K = m.K;
            st.SolidRho = m.Rho;
            st.Cp = m.Cp;
            st.Emis = m.Emis;
            st.KThrough = m.KThrough;
        }
        //  its other faces (the same card the faces use)
        bodyCards.Read(out string how, out double value, out string pre, out double? ta, out double emis);
        st.Outside = how == "heat_room" ? "room" : how == "heat_h" ? "h" : "insulated";
        st.OutsidePreset = pre ?? "";
        st.OutsideTaC = ta;
        // Other kinds leave the stored film value as it was.
        if (how == "heat_h")
            st.OutsideH = value;
        // This runs after the material branch, so the card's emissivity overrides the material's
        // one. An insulated outside keeps the material's value, or for Custom the body's earlier
        // one.
        if (st.Outside != "insulated" && emis > 0)
            st.Emis = emis;                    //  the cards' emissivity, kept on the body
        if (outRow2.Visible)
            Num(outAbs.Text, out st.Absorb);
        Store.WriteBody(r.Body, st);
    }

    //  Whether its range box touches another solid's (0.01 cm slack): good enough for the check
    bool TouchesSolid(Inventor.SurfaceBody b)
    {
        try
        {
            Inventor.Box me = b.RangeBox;
            foreach (Inventor.SurfaceBody o in study.Solids)
            {
                if (o == null || o.Name == b.Name)
                    continue;
                Inventor.Box ob = o.RangeBox;
                // The boxes touch when they overlap on all three axes, each with 0.01 of slack.
                // Bodies sharing b's name are skipped as well as b.
                if (me.MinPoint.X <= ob.MaxPoint.X + 0.01 && ob.MinPoint.X <= me.MaxPoint.X + 0.01
                    && me.MinPoint.Y <= ob.MaxPoint.Y + 0.01 && ob.MinPoint.Y <= me.MaxPoint.Y + 0.01
                    && me.MinPoint.Z <= ob.MaxPoint.Z + 0.01 && ob.MinPoint.Z <= me.MaxPoint.Z + 0.01)
                    return true;
            }
        }
        catch { return true; }
        return false;
    }

    /// <summary>
    /// Commas become points, so "1,5" reads as 1.5, but "1,000.5" becomes "1.000.5" and fails. On
    /// failure v is 0, so callers that ignore the result store 0.
    /// </summary>
    static bool Num(string t, out double v) => double.TryParse((t ?? "").Replace(',', '.').Trim(),
        NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    //  Heat boundaries are offered only for an internal flow with heat on.
    bool HeatHere => (study?.Type == FlowType.Internal) && (study.Flow?.HeatOn ?? false);

    void KindsFor(Role? role, BRow r)
    {
        //  the list is rebuilt only when the set of kinds changes
        string want = role == Role.Wall && HeatHere ? "wall" : "inlet" + (r == null || r.Indent == 0 ? "" : "-indented");
        // A list cleared elsewhere has no items, so it is rebuilt even when the key matches.
        if (kindsLoaded == want && kind.Items.Count > 0)
            return;
        kindsLoaded = want;
        kind.Items.Clear();
        if (want == "wall")
        {
            kind.Items.AddRange(new object[] { "No heat (insulated)", "Power (W)", "Heat flux (W/m²)", "Fixed temperature" });
            kind.SelectedIndex = 0;
            return;
        }
        kind.Items.Add("Velocity");
        kind.Items.Add("Flow rate");
        //  wind only for an external box
        if (study.Type == FlowType.ExternalBox)
        {
            //  only a top-level face may be a wind opening; a hole inside another face (indented row)
            //  sets its velocity by hand
            if (r == null || r.Indent == 0)
                kind.Items.Add("Wind EN 1991-1-4 (v_b,0)");
        }
        if (study.Type == FlowType.Internal)
        {
            kind.Items.Add("Pressure (total)");
            kind.Items.Add("Fan (curve)");
        }
        kind.SelectedIndex = 0;
    }
    /// <summary>
    /// "No heat" maps to "none", so it is not a heat kind.
    /// </summary>
    bool HeatKind => (KindKey ?? "").StartsWith("heat_");
    //  a heat kind's value: a temperature in the shown unit, the others as they are
    void PutHeat(string k, double v)
    {
        // Only a temperature goes through Put and the unit. Other values show up to three decimals
        // (12.34567 as "12.346"). They are dropped from shownVals so Take reads the typed text and
        // not an older exact value.
        if (k == "heat_temp")
            Put(value, Q.Temperature, v);
        else { value.Text = v.ToString("0.###", CultureInfo.InvariantCulture); shownVals.Remove(value); }
    }

    //  The inlet's temperature box: its own value, or the fluid's temperature.
    void FillTemp(double? own)
    {
        double d = Job.Fluid(study).Item4;
        // The box always counts as the inlet's own, even when it holds the fluid's temperature, so
        // Apply checks and stores it.
        tempOwn = true;
        Put(tempBox, Q.Temperature, own ?? d);
        tempBox.ForeColor = SystemColors.WindowText;
        tempU.Text = Units.Unit(Q.Temperature, us);
        tips.SetToolTip(tempBox, "The temperature of what flows in here. It is also the fluid's temperature (its density and viscosity); with several inlets at different temperatures Calsavel carries the temperature with the flow, gives the mixed temperature at each outlet, and takes the fluid's properties at their flow-weighted mean.");
    }

    //  The inlet's turbulence: its own values, or Calsavel's suggestion in grey.
    void FillTurb(Roles.Tag own)
    {
        (double i, double l, _) = Turb.InletDefault(study);
        turbOwn = own != null;
        // The intensity is kept as a fraction and shown in percent: 0.05 shows as "5".
        turbI.Text = ((own != null ? own.TurbI : i) * 100).ToString("0.##", CultureInfo.InvariantCulture);
        double ls = own?.TurbL ?? l;
        // G3 keeps three significant figures, and parsing back gets rid of the exponent form:
        // 1234.5 becomes "1.23E+03", then "1230". The next line keeps 1234.5 behind that text.
        turbLen.Text = double.Parse(Units.Out(TurbQ, ls, us).ToString("G3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        shownVals[turbLen] = (turbLen.Text, ls);                  //  the full value behind the rounded text
        turbI.ForeColor = turbLen.ForeColor = turbOwn ? SystemColors.WindowText : Color.Gray;
        turbReset.Visible = turbOwn;
        tips.SetToolTip(turbI, turbOwn ? "Your own value" : $"Suggested by Calsavel ({Fmt.F(i * 100, "0.#")} %); type your own if you know it");
        tips.SetToolTip(turbLen, turbOwn ? "Your own value" : "Suggested by Calsavel (0.07 × the inlet's size); type your own if you know it");
    }

    //  Fills the editor for one side of the external box: its inlet wind, its up axis or its floor.
    void FillSide(BRow r)
    {
        FlowSettings f = study.Flow;
        // A row that cannot be edited only gets the note. Its fields are left as they were.
        if (!r.Editable)
        {
            selLabel.Text += " · set by Calsavel";
            return;
        }
        if (r.Side == "up")
        {
            typeL.Visible = true;
            typeL.Text = "Inlet:";
            kind.Visible = true;
            kind.Items.Clear();
            kindsLoaded = null;
            kind.Items.AddRange(new object[] { "Wind EN 1991-1-4 (v_b,0)", "Uniform velocity" });
            // Any wind kind but "en" shows as uniform velocity. The value box shows v_b,0 or the
            // wind speed to match.
            kind.SelectedIndex = f.WindKind == "en" ? 0 : 1;
            valueL.Visible = value.Visible = unit.Visible = true;
            Put(value, Q.WindSpeed, f.WindKind == "en" ? f.Vb0 : f.WindSpeed);
            dirL.Visible = dir.Visible = true;
            dir.Enabled = true;
            dirL.Text = "Wind blows towards:";
            dir.Items.Clear();
            dir.Items.AddRange(Axes);
            dir.SelectedItem = f.WindDir;
        }
        else if (r.Side == "upaxis")
        {
            //  "Up is:" for an external box: which of its axes is up
            dirL.Visible = dir.Visible = true;
            dir.Enabled = true;
            dirL.Text = "Up is:";
            dir.Items.Clear();
            dir.Items.AddRange(Axes);
            dir.SelectedItem = study.UpAxis;
        }
        else if (r.Side == "floor")
        {
            typeL.Visible = type.Visible = true;
            typeL.Text = "Floor:";
            type.Items.Clear();
            type.Items.AddRange(new object[] { "Ground (rough, wind over terrain)", "Open (part free in the air)" });
            type.SelectedIndex = f.Ground ? 0 : 1;
            // A study with no terrain stored shows category "II".
            terrain.SelectedIndex = Array.FindIndex(Terrain.All, t => t.Cat == (f.Terrain ?? "II"));
            dirL.Visible = dir.Visible = true;
            dir.Enabled = true;
            dirL.Text = "Up is:";
            dir.Items.Clear();
            dir.Items.AddRange(Axes);
            dir.SelectedItem = f.Up;
        }
        SyncEditor();
    }

    //  Apply button: set what its fields hold on the selected row's face(s). No role clears its tag.
    void Apply()
    {
        // Ignored while the fields are being filled.
        if (loading)
            return;
        BRow r = Cur;
        if (r == null || !r.Editable)
            return;
        try
        {
            if (r.Kind == "side")
            {
                ApplySide(r);
                return;
            }
            if (r.Kind == "contact")
            {
                string ce = ContactError(r);
                if (ce != null) { errL.Text = ce; errL.Visible = true; return; }
                Edit("contact", () => SaveContact(r), r.Key);
                return;
            }
            if (r.Kind == "porous")
            {
                string pe = PorousError();
                if (pe != null) { errL.Text = pe; errL.Visible = true; return; }
                Edit("porous body", () => SavePorous(r), r.Key);
                return;
            }
            if (r.Kind == "body")
            {
                string we = SolidError();
                if (we != null)
                {
                    errL.Text = we;
                    errL.Visible = true;
                    return;
                }
                //  The body's kind: the second entry is Inside, any other Outside.
                Role role = type.SelectedIndex == 1 ? Role.SlipSymmetry : Role.Wall;
                Edit("body boundary", () =>
                {
                    // The role tag is written first, then the solid's own values, within the same
                    // edit.
                    BoundaryModel.SetTag(doc, r, new Roles.Tag { Role = role });
                    SaveSolid(r);                     //  the solid numbers any role may keep
                }, r.Key);
                return;
            }
            Role? role2 = SelectedRole();
            //  No role chosen but a heat card other than Insulated: that makes it a wall.
            if (role2 == null && typeHasUnset && HeatHere
                && faceCards.SelectedTitle != "Insulated")
                role2 = Role.Wall;
            if (role2 == null)
            {
                if (multi.Count > 1)
                {
                    // The rows are copied before multi is cleared, since the edit's action uses
                    // them.
                    var many = multi.ToList();
                    Edit("clear boundaries", () => { foreach (BRow one in many) BoundaryModel.SetTag(doc, one, null); }, null, r.Faces.FirstOrDefault());
                    multi.Clear();
                    return;
                }
                Edit("clear boundary", () => BoundaryModel.SetTag(doc, r, null), null, r.Faces.FirstOrDefault());
                return;
            }
            if (kind.Visible && kind.SelectedIndex < 0)
            {
                errL.Text = "Choose what you set here: velocity, flow rate, total pressure or a fan curve.";
                errL.Visible = true;
                kind.BackColor = Color.FromArgb(255, 241, 214);
                return;
            }
            kind.BackColor = SystemColors.Window;
            var tag = new Roles.Tag { Role = role2.Value, Kind = "speed", Dir = "normal" };
            //  Without the heat edition, re-setting a wall keeps the heat it already had.
            if (!Edition.Heat && role2 == Role.Wall && r.Tag != null && r.Tag.IsHeat)
            {
                tag.Kind = r.Tag.Kind;
                tag.Value = r.Tag.Value;
                tag.Preset = r.Tag.Preset;
                tag.TaC = r.Tag.TaC;
                tag.Emis = r.Tag.Emis;
            }
            if (role2 == Role.Inlet || role2 == Role.Outlet)
            {
                //  Velocity / flow rate / total pressure / Wind, each with its number; a fan takes a
                //  pressure curve from its own editor instead.
                bool done = false;
                if (role2 == Role.Inlet && IsFan)
                {
                    fanEd.Tidy();
                    var pts = fanEd.GetCurve(out string fanErr);
                    if (pts == null) { Refuse(fanErr, true); return; }
                    tag.Kind = "fan";
                    tag.Curve = FanMath.WithLinear(Roles.CurveString(pts), fanEd.Linear);
                    // The stored value is the pressure of the curve's first point.
                    tag.Value = pts[0].Item2;       //  from the curve's first point
                    done = true;
                }
                if (!done && !double.TryParse((value.Text ?? "").Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out tag.Value))
                { ShowError("Type a number."); return; }
                var q = ValueQ(role2.Value, kind.SelectedIndex);
                // Take returns the unrounded value only when the text is still what Put wrote.
                // Otherwise the parsed number is converted to SI.
                if (!done) tag.Value = Take(value, q, tag.Value);   //  the unrounded value if the text is untouched
                if (role2 == Role.Inlet)
                {
                    if (!done)
                    { tag.Kind = KindKey; tag.Curve = null; }
                    if (!done && tag.Kind != "ptotal" && tag.Value <= 0)        //  a total pressure may be 0 or below
                    {
                        string what = tag.Kind == "flow" ? "flow rate must be greater than 0 " + Units.Unit(q, us)
                                    : tag.Kind == "wind" ? "basic wind velocity v_b,0 must be greater than 0 " + Units.Unit(q, us)
                                    : "velocity must be greater than 0 " + Units.Unit(q, us);
                        ShowError($"An inlet {what}. Flow leaving here? Choose Outlet.");
                        return;
                    }
                    if (!done && (tag.Kind == "speed" || tag.Kind == "wind"))
                        if (!MphCheck(ref tag.Value)) return;
                    if (turbOwn && tag.Kind != "wind")      //  a wind inlet sets its own turbulence
                    {
                        //  the intensity is typed in %, kept as a fraction
                        if (!double.TryParse(turbI.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double ti) || ti <= 0 || ti > 50
                            || !double.TryParse(turbLen.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double tl) || tl <= 0)
                        { ShowError($"Turbulence: an intensity between 0 and 50 % and a length scale above 0 {Units.Unit(TurbQ, us)} (or click Use suggested)."); return; }
                        tag.TurbI = ti / 100;
                        tag.TurbL = Take(turbLen, TurbQ, tl);
                    }
                    if (tempOwn)        //  an inlet's own temperature, from -100 to 1000 °C
                    {
                        if (!double.TryParse(tempBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double td))
                        { ShowError("Temperature: type a number."); return; }
                        double tc = Take(tempBox, Q.Temperature, td);
                        // The range is checked after Take, in °C. The message shows the bounds in
                        // the box's own unit.
                        if (tc < -100 || tc > 1000)
                        { ShowError($"Temperature: between {Units.Show(Q.Temperature, -100, us)} and {Units.Show(Q.Temperature, 1000, us)}."); return; }
                        tag.TempC = tc;
                    }
                    // Re-applying an inlet keeps its stored direction. The second entry in dir
                    // keeps it as it is, and so does a blank typed vector.
                    tag.Dir = r.Tag?.Role == Role.Inlet ? r.Tag.Dir ?? "normal" : "normal";
                    if (dir.SelectedIndex == 0)
                        tag.Dir = "normal";
                    else if (dir.SelectedIndex == 2)    //  a typed direction, turned to point into the fluid
                    {
                        var v = ParseVec(vec.Text);
                        if (v == null)
                        {
                            if (!string.IsNullOrWhiteSpace(vec.Text))
                            { vec.BackColor = Color.FromArgb(255, 241, 214); ShowError("Type the direction as three numbers, e.g. 1, 0, 0."); return; }
                        }
                        else
                        {
                            var turned = Orient(v, r);
                            // A negative dot product means Orient reversed the typed vector.
                            if (Dot(turned, v) < 0)
                                Status("The direction pointed out of the fluid; it was turned round to point in.");
                            tag.Dir = Roles.DirString(turned);
                        }
                    }
                }
            }
            if (role2 == Role.Wall && HeatHere)
            {
                //  the face's heat card: its kind, value, preset, ambient temperature and emissivity
                string err = faceCards.Read(out string how, out double v2, out string preset, out double? amb, out double emis);
                if (err != null) { ShowError(err); return; }
                //  an indented row of a solid body keeps its heat tag even with no heat on it
                bool hasHeat = r.Indent > 0 && study.Solids.Any(b2 => b2.Name == r.Body?.Name);
                // A heat tag is written for any heat kind but none, for an emissivity that differs
                // from the walls' default (0.9 if unset) by more than 1e-9, or for a solid's
                // indented row. Otherwise the wall gets no heat values.
                if ((how != "heat_none" || (emis > 0 && Math.Abs(emis - (study.Flow?.EmisWalls ?? 0.9)) > 1e-9)) || hasHeat)
                {
                    tag.Kind = how;
                    tag.Value = v2;
                    tag.Preset = preset;
                    tag.TaC = amb;
                    //  its own emissivity: with room or film heat, or when it differs from the walls' default
                    if (emis > 0 && ((how is "heat_room" or "heat_h") || Math.Abs(emis - (study.Flow?.EmisWalls ?? 0.9)) > 1e-9))
                        tag.Emis = emis;
                }
            }
            ClearError();
            if (role2 == Role.Ground)       //  a ground face keeps its terrain category
                tag.Terrain = Terrain.All[Math.Max(0, terrain.SelectedIndex)].Cat;
            if (multi.Count > 1)            //  several rows picked: one boundary for all of them
            {
                ApplyMulti(tag);
                return;
            }
            // An opening is passed by its key, any other row by its first face.
            Edit("boundary", () => BoundaryModel.SetTag(doc, r, tag), null, r.Kind == "opening" ? null : r.Faces.FirstOrDefault(), r.Kind == "opening" ? r.Key : null);
        }
        catch (Exception ex) { Status("Could not set: " + ex.Message); }
    }

    /// <summary>
    /// The study's unit choice wins. Without a study the document's is used.
    /// </summary>
    bool us => study?.US ?? Units.US(doc);

    Q TurbQ => Q.SmallLength;

    //  Shows a value in the box's unit and remembers the exact value behind the shown text.
    void Put(TextBox b, Q q, double si)
    {
        b.Text = Units.Box(q, si, us);
        shownVals[b] = (b.Text, si);
    }

    //  The exact value if the box still shows what Put wrote, else the typed number in SI.
    double Take(TextBox b, Q q, double typed)
    {
        // The exact value is returned only while the text is unchanged since Put. Any edit, even
        // retyping the same digits differently, makes the typed number count, converted from the
        // box's unit to SI.
        if (shownVals.TryGetValue(b, out var shown) && shown.Item1 == b.Text)
            return shown.Item2;
        return Units.In(q, typed, us);
    }

    bool IsFan => KindKey == "fan";

    //  The key of a kind list entry.
    static string KeyOf(string item)
    {
        item ??= "";
        // The order of the tests matters only for shared prefixes. Anything unmatched, including
        // null, "Velocity" and "Uniform velocity", gives "speed".
        if (item.StartsWith("No heat"))
            return "none";
        if (item.StartsWith("Power"))
            return "heat_power";
        if (item.StartsWith("Heat flux"))
            return "heat_flux";
        if (item.StartsWith("Fixed temp"))
            return "heat_temp";
        if (item.StartsWith("Fan"))
            return "fan";
        if (item.StartsWith("Pressure"))
            return "ptotal";
        if (item.StartsWith("Wind"))
            return "wind";
        if (item.StartsWith("Flow"))
            return "flow";
        return "speed";
    }
}
