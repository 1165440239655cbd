/*
 * Builds the solid-body, porous-body and contact parts of the boundary editor, and reads, checks
 * and writes their values. Each Build method lays out controls once and wires their change events
 * to MarkDirty, which is skipped while the loading flag is set so filling a box from stored data
 * does not mark it changed. The porous and contact boxes follow the same cycle: Fill loads a
 * BRow's stored values into the controls, Note rewrites the live explanation, Error returns a
 * message or null, and SavePorous writes back through Store. Pressure-drop and contact-temperature
 * previews are worked out here from the current text of the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Inventor;
using S = System.Windows.Forms;
using D = System.Drawing;

namespace Calsavel;

public sealed partial class BoundaryWindow
{
    /// <summary>A solid body: what is in it, how much heat it makes, and what heat it gives to the fluid.</summary>
    void BuildSolidBox()
    {
        // Material picker row: every known material name, then a last "Custom…" entry that shows
        // the k, ρ, cp row.
        var matRow = new S.FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new S.Padding(0) };
        mat.Width = Ui.Px(300);
        mat.Items.AddRange(Materials.All.Select(m => (object)m.Name).ToArray());
        // Local label factory shared by the rows below; UseMnemonic is off so '&' in a caption
        // prints as is.
        S.Label L(string t) => new() { Text = t, AutoSize = true, Padding = new(0, 6, 2, 0), UseMnemonic = false };
        // "Custom…" must stay the last item: the selection handler treats the final index as the
        // custom material.
        mat.Items.Add("Custom…"); mat.DropDownWidth = Ui.Px(340);
        matRow.Controls.Add(mat);
        var matInfo = Info.Mark("material");
        matInfo.Margin = new(Ui.Px(4), Ui.Px(6), 0, 0);
        matRow.Controls.Add(matInfo);
        solidBox.Controls.Add(matRow);
        solidBox.Controls.Add(matNote);
        foreach (var T in new[] { kBox, rhoBox, cpBox }) T.Width = Ui.Px(56);
        customRow.Controls.AddRange(new S.Control[] { L("k"), kBox, L("W/m·K   ρ"), rhoBox,
            L("kg/m³   cp"), cpBox, L("J/kg·K") });
        solidBox.Controls.Add(customRow);

        var pow = new S.FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new S.Padding(0, Ui.Px(6), 0, 0) };
        powBox.Width = Ui.Px(60);
        pow.Controls.Add(L("Heat it makes:"));
        pow.Controls.Add(powBox);
        pow.Controls.Add(new S.Label
        {
            Text = "W in all (0 = none: a chip, a resistor, a coil, a motor makes heat)",
            AutoSize = true, ForeColor = D.Color.DimGray, Padding = new(2, 6, 0, 0)
        });
        var powInfo = Info.Mark("bodyPower");
        powInfo.Margin = new(Ui.Px(4), Ui.Px(8), 0, 0);
        pow.Controls.Add(powInfo);
        solidBox.Controls.Add(pow);

        // What this body does to the fluid where it faces it: the face cards, reached from here.
        faceHeatLink.LinkClicked += (_, _) => { if (Cur?.Kind == "body") StartPick(); };
        solidBox.Controls.Add(faceHeatLink);

        // Solid-solid contact: how heat passes into each neighbour.
        var cRow = new S.FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new S.Padding(0, Ui.Px(2), 0, 0) };
        contactBox.Width = Ui.Px(50);
        cRow.Controls.Add(L("Solid-solid contact:"));
        cRow.Controls.Add(contactBox);
        contactRow = cRow;
        cRow.Controls.Add(new S.Label
        {
            Text = "K·cm²/W (0 = perfect; thermal pad ≈ 1, grease 0.1-0.3, bare metal 1-5)",
            AutoSize = true, ForeColor = D.Color.DimGray, Padding = new(2, 6, 0, 0)
        });
        var contactInfo = Info.Mark("contact");
        contactInfo.Margin = new(Ui.Px(4), Ui.Px(8), 0, 0);
        cRow.Controls.Add(contactInfo);
        solidBox.Controls.Add(cRow);

        // Thermal resistance of a coating this body carries on its faces.
        coatRow = new S.FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new S.Padding(0, Ui.Px(2), 0, 0) };
        coatMm.Width = Ui.Px(50); coatK.Width = Ui.Px(44);
        coatRow.Controls.Add(L("Coating on its faces:"));
        coatRow.Controls.Add(coatMm);
        coatRow.Controls.Add(L("mm  k"));
        coatRow.Controls.Add(coatK);
        coatRow.Controls.Add(new S.Label
        {
            Text = "W/m·K (paint 0.05 mm · 0.2; anodising 0.025 mm · 0.7; 0 = none)",
            AutoSize = true, ForeColor = D.Color.DimGray, Padding = new(2, 6, 0, 0)
        });
        // The coating row stays out of sight until the link is clicked; the link then hides
        // itself.
        coatLink.LinkClicked += (_, _) => { coatRow.Visible = true; coatLink.Visible = false; };
        solidBox.Controls.Add(coatLink);
        solidBox.Controls.Add(coatRow);

        // The other faces of the body.
        otherHead = new S.FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new S.Padding(0, Ui.Px(6), 0, 0) };
        otherHead.Controls.Add(new S.Label
        {
            Text = "All its other faces (not against the fluid): what happens to heat there?",
            AutoSize = true, Font = new D.Font("Segoe UI", 9f, D.FontStyle.Bold),
            Padding = new(0, 6, 2, 0), UseMnemonic = false
        });
        var outInfo = Info.Mark("outside");
        outInfo.Margin = new(Ui.Px(4), Ui.Px(8), 0, 0);
        otherHead.Controls.Add(outInfo);
        solidBox.Controls.Add(otherHead);
        solidBox.Controls.Add(bodyCards);
        solidBox.Controls.Add(allWetNote);
        // A change in the outside cards can switch the sun row on or off, so visibility is
        // re-evaluated before marking dirty.
        bodyCards.Changed += () => { OutsideVis(); if (!loading) MarkDirty(); };

        // Sun absorbed by the outside.
        outAbs.Width = Ui.Px(44);
        outRow2.Controls.AddRange(new S.Control[] {
            L("Absorbs the sun α"), outAbs,
            new S.Label { Text = "(white paint 0.2-0.3, mid colours 0.6, black 0.9-0.95, bare aluminium 0.15)",
                          AutoSize = true, ForeColor = D.Color.DimGray, Padding = new(2, 6, 0, 0) } });
        solidBox.Controls.Add(outRow2);

        // Move the other faces card, its note and the sun row up to just after the power field.
        var anchor = solidBox.Controls.GetChildIndex(pow) + 1;
        foreach (var c in new S.Control[] { otherHead, bodyCards, allWetNote, outRow2 })
            solidBox.Controls.SetChildIndex(c, anchor++);
        faceHeatLink.Margin = new(Ui.Px(2), Ui.Px(6), 0, Ui.Px(2));
        outAbs.TextChanged += (_, _) => { if (!loading) MarkDirty(); };
        foreach (var T in new[] { contactBox, coatMm, coatK })
            T.TextChanged += (_, _) => { if (!loading) MarkDirty(); };

        mat.SelectedIndexChanged += (_, _) =>
        {
            // True only when "Custom…", the last item, is picked.
            customRow.Visible = mat.SelectedIndex == mat.Items.Count - 1;
            MatNote();
            if (!loading) MarkDirty();
        };
        foreach (var T in new[] { kBox, rhoBox, cpBox, powBox })
            T.TextChanged += (_, _) => { if (!loading) MarkDirty(); };
    }

    /// <summary>The sun control at the foot of the outside box: only shown when the sun is on,
    /// the outside card reads without error, and the outside exchanges heat with something.</summary>
    void OutsideVis()
    {
        // Read returns an error text or null; its first out value is the heat mode, and
        // "heat_none" means no exchange, so there is nothing for sunlight to act on.
        outRow2.Visible = study?.Flow?.SunOn == true
            && bodyCards.Read(out var h2, out _, out _, out _, out _) == null && h2 != "heat_none";
    }

    /// <summary>The porous body: the box for its flow resistance, kept on the component.</summary>
    void BuildPorous()
    {
        S.Label L(string t) => new() { Text = t, AutoSize = true, Padding = new(0, 6, 2, 0), UseMnemonic = false };
        // The porous box is built on first use only; FillPorous calls this every time.
        if (porBuilt) return;
        porBuilt = true;
        // The order of these items matches PorKeys and the mode numbers used by PorVis, PorNote
        // and PorousError: 0 datasheet, 1 perforated plate, 2 woven screen.
        porMode.Items.AddRange(new object[] { "From its datasheet: pressure drop at a face velocity",
            "A perforated plate: its open area", "A woven wire screen: its open area" });
        porMode.Width = Ui.Px(340);
        var mRow = new S.FlowLayoutPanel
            { AutoSize = true, WrapContents = false, Margin = new S.Padding(0) };
        mRow.Controls.Add(L("Resistance:"));
        mRow.Controls.Add(porMode);
        var porInfo = Info.Mark("porous");
        porInfo.Margin = new(Ui.Px(4), Ui.Px(8), 0, 0);
        mRow.Controls.Add(porInfo);
        porBox.Controls.Add(mRow);

        foreach (var T in new[] { porV1, porDp1, porV2, porDp2, porOpen, porHole, porThick })
        {
            T.Width = Ui.Px(52);
            // Every field edit refreshes the pressure-drop preview as well as marking the box
            // changed.
            T.TextChanged += delegate { if (!loading) { MarkDirty(); PorNote(); } };
        }
        var sheet = new S.FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new S.Padding(0) };
        sheet.Controls.AddRange(new S.Control[] { L("Δp"), porDp1, L("Pa at"), porV1, L("m/s face velocity") });
        var sheet2 = new S.FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new S.Padding(0) };
        sheet2.Controls.AddRange(new S.Control[] { L("and (optional)"), porDp2, L("Pa at"), porV2,
            L("m/s: with two points the curve's shape is fitted") });
        porSheet.Controls.Add(sheet);
        porSheet.Controls.Add(sheet2);
        porBox.Controls.Add(porSheet);
        porOpenRow.Controls.AddRange(new S.Control[] { L("Open area"), porOpen, L("(0-1: 0.4 = 40 % open)   holes"),
            porHole, L("mm   plate"), porThick, L("mm thick") });
        porBox.Controls.Add(porOpenRow);
        porBox.Controls.Add(porNote);
        porMode.SelectedIndexChanged += delegate { PorVis(); PorNote(); if (!loading) MarkDirty(); };
    }

    void PorVis()
    {
        var i = porMode.SelectedIndex;
        porSheet.Visible = i == 0;
        porOpenRow.Visible = i > 0;
        // Mode 1 (plate) shows the whole row; mode 2 (screen) keeps only the open-area box and its
        // "Open area" label, hiding hole size and thickness.
        foreach (S.Control c in porOpenRow.Controls) c.Visible = i == 1 || c == porOpen || c is S.Label l && l.Text.StartsWith("Open");
    }

    /// <summary>Perforated plate (Idelchik): K = (0.5·(1-f)^0.75 + τ·(1-f)^1.375 + (1-f)² + 0.02·t/d) / f²,
    /// τ interpolated on t/d; woven screen: K = 1.3·(1-f) + (1/f - 1)²; then Δp = K·ρ/2·v².
    /// From the datasheet: one point gives a squared law, two points a linear plus squared fit
    /// through them.</summary>
    void PorNote()
    {
        // Density used for the loss-coefficient conversion and for the preview, which the note
        // labels as air.
        var rho = 1.204;
        double A = 0, B = 0; // Δp = A·v + B·v²
        string at(double v) => Fmt.SigN(A * v + B * v * v, 3);
        var mode = porMode.SelectedIndex;
        if (mode == 0)
        {
            Num(porV1.Text, out var v1); Num(porDp1.Text, out var dp1);
            Num(porV2.Text, out var v2); Num(porDp2.Text, out var dp2);
            // The two-point fit needs both points positive and at distinct velocities; otherwise
            // the single first point is used.
            if (v1 > 0 && dp1 > 0 && v2 > 0 && dp2 > 0 && Math.Abs(v2 - v1) > 1e-9)
            {
                // Solves A·v1 + B·v1² = dp1 and A·v2 + B·v2² = dp2. Example: (1 m/s, 10 Pa) and (2
                // m/s, 30 Pa) give det 2, A 5, B 5, so 5 + 5 = 10 and 10 + 20 = 30.
                var det = v1 * v2 * v2 - v2 * v1 * v1;
                A = (dp1 * v2 * v2 - dp2 * v1 * v1) / det;
                B = (v1 * dp2 - v2 * dp1) / det;
                // If the exact fit needs a negative linear term, fall back to a pure squared law
                // fitted by least squares through both points: B = Σdp·v² / Σv⁴.
                if (A < 0) { A = 0; B = (dp1 * v1 * v1 + dp2 * v2 * v2) / (Math.Pow(v1, 4) + Math.Pow(v2, 4)); }
                // If the squared term comes out negative, fall back to a pure linear law by least
                // squares: A = Σdp·v / Σv².
                if (B < 0) { B = 0; A = (dp1 * v1 + dp2 * v2) / (v1 * v1 + v2 * v2); }
            }
            else if (v1 > 0 && dp1 > 0) B = dp1 / (v1 * v1);
        }
        else if (Num(porOpen.Text, out var a) && a > 0.02 && a < 0.98)
        {
            double K;
            // Example: open area 0.5 gives K = 0.65 + 1 = 1.65, then B ≈ 0.99, so about 1 Pa at 1
            // m/s.
            if (mode == 2) // woven wire screen
                K = 1.3 * (1 - a) + Math.Pow(1 / a - 1, 2);
            else // perforated plate (Idelchik)
            {
                Num(porHole.Text, out var dmm); Num(porThick.Text, out var tmm);
                double td = dmm > 0 ? tmm / dmm : 0;
                var tdSteps = new[] { 0.0, .2, .4, .6, .8, 1, 1.2, 1.6, 2, 2.4 };
                var tauSteps = new[] { 1.35, 1.22, 1.10, .84, .42, .24, .16, .07, .02, .0 };
                double tau = 0;
                // Linear interpolation of τ between neighbouring table entries; t/d = 0.5 lies
                // between 0.4 and 0.6 and gives τ = 1.10 − 0.26·0.5 = 0.97. Above the last entry
                // nothing matches and τ stays 0.
                for (var i = 0; i < tdSteps.Length - 1; i++)
                    if (td >= tdSteps[i] && td <= tdSteps[i + 1])
                        tau = tauSteps[i] + (tauSteps[i + 1] - tauSteps[i]) * (td - tdSteps[i]) / (tdSteps[i + 1] - tdSteps[i]);
                // No usable hole size or thickness (t/d of 0) takes the first table value.
                if (td <= 0) tau = 1.35;
                K = (.5 * Math.Pow(1 - a, .75) + tau * Math.Pow(1 - a, 1.375) + Math.Pow(1 - a, 2) + .02 * td) / (a * a);
            }
            // Converts the loss coefficient to the squared-law factor: Δp = K·ρ/2·v².
            B = K * rho / 2;
            porNote.Text = $"Loss coefficient K ≈ {Fmt.SigN(K, 3)} (Idelchik, on the approach velocity)";
        }
        // Nothing usable to preview; in the open-area modes the previous note text is left in
        // place.
        if (A <= 0 && B <= 0)
        {
            if (mode == 0) porNote.Text = "Give at least one point: the pressure drop at a face velocity.";
            return;
        }
        // In the open-area modes the K text just written is kept and the Δp figures are appended
        // after it.
        porNote.Text = (mode > 0 ? porNote.Text + " · " : "") + $"Δp ≈ {at(1)} Pa at 1 m/s, {at(3)} Pa at 3 m/s (air)";
    }

    void FillPorous(BRow r)
    {
        BuildPorous();
        porBox.Visible = true;
        var b = Store.ReadBody(r.Body) ?? new BodyTag { Role = BodyRole.Porous };
        // An unknown or missing stored mode gives index −1, which Math.Max turns into the
        // datasheet mode.
        porMode.SelectedIndex = Math.Max(0, Array.IndexOf(PorKeys, b.PorMode ?? "datasheet"));
        porV1.Text = Fmt.Sig4(b.PorV1);
        // Zero means "not given", so it shows as an empty box rather than 0.
        porDp1.Text = b.PorDp1 > 0 ? Fmt.Sig4(b.PorDp1) : "";
        porV2.Text = b.PorV2 > 0 ? Fmt.Sig4(b.PorV2) : "";
        porDp2.Text = b.PorDp2 > 0 ? Fmt.Sig4(b.PorDp2) : "";
        porOpen.Text = Fmt.Sig4(b.PorOpen); porHole.Text = Fmt.Sig4(b.PorHoleMm); porThick.Text = Fmt.Sig4(b.PorThickMm);
        // Visibility and preview are set after all fields are filled, so they reflect the stored
        // values together.
        PorVis(); PorNote();
    }

    string? PorousError()
    {
        var mode = porMode.SelectedIndex;
        if (mode == 0)
        {
            if (!Num(porV1.Text, out var v) || v <= 0 || !Num(porDp1.Text, out var dp) || dp <= 0)
                return "The datasheet point: a pressure drop (Pa, above 0) at a face velocity (m/s, above 0).";
            // The second point is optional: only if either of its boxes has text must both be
            // positive and at a velocity different from the first.
            if ((porV2.Text.Trim().Length > 0 || porDp2.Text.Trim().Length > 0)
                && (!Num(porV2.Text, out var v2) || v2 <= 0 || !Num(porDp2.Text, out var dp2) || dp2 <= 0
                    || Math.Abs(v2 - v) < 1e-9))
                return "The second point: a pressure drop and a face velocity above 0, at another velocity than the first (or leave both empty).";
        }
        else
        {
            // Same open-fraction bounds as the preview, exclusive at both ends.
            if (!Num(porOpen.Text, out var a) || a <= 0.02 || a >= 0.98)
                return "The open area: a fraction between 0.02 and 0.98 (0.4 = 40 % open).";
            // Hole diameter and thickness are only demanded for the perforated plate, the mode
            // that uses them.
            if (mode == 1 && (!Num(porHole.Text, out var h) || h <= 0 || !Num(porThick.Text, out var t) || t <= 0))
                return "The perforated plate: its hole diameter and its thickness, in mm, above 0.";
        }
        return null;
    }

    void SavePorous(BRow r)
    {
        // Starts from whatever is stored on the body so fields this box does not edit are kept.
        var b = Store.ReadBody(r.Body) ?? new BodyTag { Role = BodyRole.Porous };
        b.Role = BodyRole.Porous;
        b.PorMode = PorKeys[Math.Max(0, porMode.SelectedIndex)];
        Num(porV1.Text, out b.PorV1); Num(porDp1.Text, out b.PorDp1);
        // An empty or unreadable optional second point is stored as 0, which FillPorous later
        // shows as blank.
        if (!Num(porV2.Text, out b.PorV2)) b.PorV2 = 0;
        if (!Num(porDp2.Text, out b.PorDp2)) b.PorDp2 = 0;
        Num(porOpen.Text, out b.PorOpen); Num(porHole.Text, out var h); b.PorHoleMm = h;
        Num(porThick.Text, out var t); b.PorThickMm = t;
        Store.WriteBody(r.Body, b);
    }

    /// <summary>
    /// Picks a heat card value on the body cards or the face cards, depending on the current row,
    /// presses OK and pumps the message loop so the result is settled, then returns the dump, with
    /// "ERROR" and the error text in front when the error label is showing.
    /// </summary>
    public string HeatCardForTest(string key, string h, string v)
    {
        (Cur?.Kind == "body" ? bodyCards : faceCards).PickForTest(key, h, v);
        okBtn.PerformClick();
        S.Application.DoEvents();
        return (errL.Visible ? "ERROR " + errL.Text + " · " : "") + Dump();
    }

    /// <summary>The room temperature: the flow's own, else the fluid's.</summary>
    double RoomC => study?.Flow?.RoomC is double r ? r : Job.Fluid(study!).Item4;
    /// <summary>
    /// True when the row's body is the study's fluid body, matched by name.
    /// </summary>
    bool StFluidWall(BRow r) => study!.Fluid != null && r.Body != null && r.Body.Name == study.Fluid.Name;
    /// <summary>
    /// A new array on each call; its order must match CKeys, since an index into one is used on the
    /// other.
    /// </summary>
    S.RadioButton[] CRadios => new[] { cPerfect, cPaste, cMetal, cPad, cR };

    // The solid-solid contact box, for a meeting of two bodies.
    void BuildContact()
    {
        S.Label L(string t) => new() { Text = t, AutoSize = true, Padding = new(0, 6, 2, 0), UseMnemonic = false };
        contactPanel.Controls.Add(cPerfect);
        contactPanel.Controls.Add(cPaste);
        contactPanel.Controls.Add(cMetal);
        var rowP = new S.FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new S.Padding(0) };
        cK.Width = cMm.Width = cRBox.Width = Ui.Px(50);
        rowP.Controls.AddRange(new S.Control[] { cPad, cMm, L("mm thick, k"), cK, L("W/m·K (gap pads 1-6)") });
        var rowC = new S.FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new S.Padding(0) };
        rowC.Controls.AddRange(new S.Control[] { cR, cRBox, L("K·cm²/W (from the datasheet)") });
        contactPanel.Controls.Add(rowP);
        contactPanel.Controls.Add(rowC);
        contactPanel.Controls.Add(cNote);
        // The radio buttons sit in different panels (the contact panel and two row panels), so
        // WinForms only makes them exclusive within each panel; checking one here unchecks the
        // rest by hand. Those unchecks fire this handler again with Checked false, which only
        // refreshes the note.
        foreach (var rb in CRadios) rb.CheckedChanged += (_, _) =>
        {
            if (rb.Checked) foreach (var o in CRadios) if (o != rb) o.Checked = false;
            CNote();
            if (!loading) MarkDirty();
        };
        foreach (var T in new[] { cMm, cK, cRBox }) T.TextChanged += (_, _) => { CNote(); if (!loading) MarkDirty(); };
    }

    /// <summary>The contact as the box now sets it: its kind from the checked button, and its numbers.</summary>
    HeatSetup.Contact ContactNow(BRow r)
    {
        // With no button checked the index is −1 and falls back to the first key.
        var k = System.Array.FindIndex(CRadios, x => x.Checked);
        var c = new HeatSetup.Contact { A = r.Body?.Name, B = r.Side, Kind = CKeys[Math.Max(0, k)] };
        Num(cMm.Text, out c.Mm); Num(cK.Text, out c.K); Num(cRBox.Text, out c.R);
        return c;
    }

    void CNote()
    {
        if (Cur?.Kind != "contact") return;
        var c = ContactNow(Cur);
        // RNow is the resistance in K·cm²/W; the note multiplies it by the heat flux in W/cm².
        // Example: 10 W through 4 cm² is 2.5 W/cm², so 0.2 K·cm²/W gives a 0.5 K step.
        cNote.Text = c.RNow <= 0
            ? "The two bodies pass heat as if they were one: no temperature step where they touch."
            : $"Where they touch, the temperature steps by {Fmt.SigN(c.RNow, 3)} K for every W/cm² crossing " +
              $"(1 W through 1 cm²); e.g. 10 W through 4 cm² → {Fmt.SigN(c.RNow * 10 / 4, 3)} K.";
    }

    /// <summary>Fill the contact box for a meeting (or for the whole list).</summary>
    void FillContact(BRow r)
    {
        typeL.Visible = type.Visible = false;
        pickBtn.Visible = allBtn.Visible = false;
        // The "contacts" row lists all pairs and has no box of its own, only this description.
        if (r.Kind == "contacts")
        {
            desc.Text = "Calsavel found these solid bodies touching each other. Heat crosses where they " +
                        "touch; how well depends on the contact (paste, a pad, bare metal). Click a pair to " +
                        "set it; unset pairs are perfect contact.";
            return;
        }
        contactPanel.Visible = true;
        var e = HeatSetup.Find(HeatSetup.ReadContacts(study.Flow), r.Body?.Name, r.Side);
        // The larger contact resistance stored on either body of the pair serves as a default when
        // the pair has no saved setting.
        var c0 = Math.Max(Store.ReadBody(r.Body)?.ContactR ?? 0,
            Store.ReadBody(study.Solids.FirstOrDefault(b => b.Name == r.Side))?.ContactR ?? 0);
        // A saved setting wins; else a stored body resistance picks "r"; else perfect contact.
        var dk = (e?.Kind ?? (c0 > 0 ? "r" : "perfect"));
        // Setting Checked fires the radio handlers, which refresh the note as each one changes.
        for (var i = 0; i < CKeys.Length; i++) CRadios[i].Checked = CKeys[i] == dk;
        // Defaults of 1 mm and k 3 are shown when the saved entry has no positive value.
        cMm.Text = Fmt.Sig4(e != null && e.Mm > 0 ? e.Mm : 1);
        cK.Text = Fmt.Sig4(e != null && e.K > 0 ? e.K : 3);
        // The resistance box takes the saved R only for an "r" entry, then the body default, then
        // 1.
        cRBox.Text = Fmt.Sig4(e?.Kind == "r" ? e.R : c0 > 0 ? c0 : 1);
        desc.Text = $"How heat crosses from {r.Body?.Name} to {r.Side} where they touch.";
        CNote();
    }

    string? ContactError(BRow r)
    {
        var c = ContactNow(r);
        // Only the pad and resistance kinds carry numbers that are checked; the other kinds always
        // pass.
        if (c.Kind == "pad" && (c.Mm <= 0 || c.K <= 0))
            return "Thermal pad: its thickness (mm) and its conductivity k (W/m·K), both above 0.";
        return c.Kind == "r" && c.R <= 0 ? "Resistance: a number above 0 K·cm²/W (or choose Perfect contact)." : null;
    }
}
