using System.Globalization;
using Inventor;
using Color = System.Drawing.Color;

namespace Calsavel;

// One row's editor: heat cards (operating point), turbulence presets, fan card and
// inline hints. The boundary window keeps the lifecycle (loading, the split-editor
// switch and the values commit); fields it lays out itself (kind dropdown, fan editor,
// material rows) are handed in.
partial class BoundaryWindow
{
    void FillEditorCore(BRow r)
    {
        // The flag stays on for the whole fill so change handlers do not treat the loaded values
        // as edits. The finally block clears it on every early return too.
        loading = true; quick.Visible = false;
        try
        {
            // Everything starts hidden, and each branch below shows only what its kind of row
            // uses.
            foreach (var c in new Control[] { typeL, type, kind, valueL, value, unit, terrainL, terrain, dirL, dir, vec,
                turbL, turbI, turbU1, turbLen, turbU2, turbReset, tempL, tempBox, tempU, emisBox, emisU,
                pickBtn, allBtn, splitBtn, mergeBtn, removeBtn }) c.Visible = false;
            if (turbPresets != null) turbPresets.Visible = false;
            typeL.Text = "Type:"; dirL.Text = "Direction:";
            matL.Visible = solidBox.Visible = false;
            faceCards.Visible = contactPanel.Visible = false;
            // With no row, every control stays hidden and only the prompt shows.
            if (r == null) { selLabel.Text = "Select a row."; return; }
            // Couplings (solid–solid pairs) and contact faces (one solid against another)
            // have their own, much smaller fillers.
            if (r.Kind == "contacts" || r.Kind == "contact")
            {
                porBox.Visible = false;
                FillContact(r);
                return;
            }
            // The face count is added for bodies and for rows with more than one face, unless the
            // label already names it. An "Inlet" row with 3 faces reads "Inlet · 3 faces".
            selLabel.Text = r.Label + ((r.Kind != "body" && r.Faces.Count <= 1) || r.Label.Contains($"{r.Faces.Count} faces") ? ""
                : $" · {r.Faces.Count} faces");
            // A swatch of the colour the run shows these faces by (settings on), so
            // what is selected in the 3D view is easy to match with its row.
            try
            {
                // If assigning colours throws, the swatch is hidden rather than the whole fill
                // failing.
                var col = BoundaryColours.Assign(rows);
                swatch.Visible = UserSettings.Load().BoundaryColours && col.TryGetValue(r.Key, out _);
                if (swatch.Visible) swatch.ForeColor = col[r.Key];
            }
            catch { swatch.Visible = false; }
            oneBoundary.Visible = multi.Count > 1;   // a multi-row selection: the merge toggle
            if (multi.Count > 1)
            {
                int n = multi.Sum(m => m.Faces.Count);
                // Three single-face rows read "3 faces selected"; rows of 2 and 3 faces read "2
                // boundaries selected (5 faces)".
                selLabel.Text = multi.All(m => m.Faces.Count == 1) ? $"{n} faces selected" : $"{multi.Count} boundaries selected ({n} faces)";
                if (MultiDiffers)
                    selLabel.Text += " · their types differ now: the one you set applies to all";   // the catch: a shared default rewrites them
            }
            mergeBtn.Visible = Selected().Count > 1;
            if (r.Kind == "side") { FillSide(r); return; }   // the far field's editor, on its own
            porBox.Visible = false;                  // shown below only for porous and for solid rows
            if (r.Kind == "porous")
            {
                typeL.Visible = type.Visible = false;  // it can be nothing but porous
                pickBtn.Visible = false; allBtn.Visible = false;
                FillSolid(r);                          // it uses the same resistance mode
                FillPorous(r);
                desc.Text = "Porous body: part of the fluid; the flow passes through it (through its thickness, its thinnest direction) and loses pressure by its resistance. Give it from the datasheet (the pressure drop at a face velocity: the flow ÷ its face area), or from a perforated plate's or a wire screen's open area.";
                return;
            }
            typeL.Visible = type.Visible = r.Editable;
            type.Items.Clear(); typeHasUnset = false;
            if (r.Kind == "body")    // the whole solid: its faces are walls in the fluid, other values on single faces
            {
                typeRoles = new[] { Role.Wall, Role.SlipSymmetry };
                type.Items.AddRange(new object[] { "Wall (no-slip)", "Wall (slip) / symmetry" });
                // Only a slip tag selects the second entry; no tag or any other role shows
                // no-slip.
                type.SelectedIndex = r.Tag?.Role == Role.SlipSymmetry ? 1 : 0;
                pickBtn.Visible = true;
                allBtn.Visible = true;
                allBtn.Text = expanded.Contains(r.Body.Name) ? "Hide the faces" : "Show all faces";
                typeL.Text = "Its faces in the fluid:";
                FillSolid(r); // the heat settings, so a solid's row works on its own
                desc.Text = SolidHere ? "Solid body: its material, the heat it makes, and what happens to heat on its faces that are not against the fluid (below)." : "Solid body: all its faces are walls of this type. \"Pick faces that differ…\" gives single faces their own type.";
                return;
            }
            // The roles that belong here: an opening's three, a solid face's, or the
            // fluid's (plus "not set").
            if (r.Kind == "opening") typeRoles = new[] { Role.Inlet, Role.Outlet, Role.OpenFarField };
            else if (r.Indent > 0) typeRoles = SolidFaceTypes;
            else
            {
                typeRoles = FluidTypes;
                typeHasUnset = true;
                // This extra entry takes index 0, so every role's index in the dropdown is one
                // higher than in typeRoles.
                type.Items.Add("(not set: Wall)");
            }
            foreach (var ro in typeRoles) type.Items.Add(Roles.Info(ro).Label);
            quick.Visible = typeRoles == FluidTypes;
            // The index is -1 when the row has no tag or its role is not offered here. Such rows
            // show the first entry, which is "not set" for fluid faces.
            int idx = r.Tag == null ? -1 : Array.IndexOf(typeRoles, r.Tag.Role);
            type.SelectedIndex = idx < 0 ? 0 : idx + (typeHasUnset ? 1 : 0);
            removeBtn.Visible = (r.Indent > 0 && r.Tag != null) || r.Kind == "opening";
            removeBtn.Text = r.Kind == "opening" ? "Remove the opening" : "Remove (back to the body's type)";
            splitBtn.Visible = r.Faces.Count > 1;
            // An untagged row gets a provisional tag built from the shown role, or Wall, with that
            // role's default value. It is not stored on the row.
            var tag = r.Tag ?? new Roles.Tag { Role = SelectedRole() ?? Role.Wall, Value = Roles.Info(SelectedRole() ?? Role.Wall).Default };
            KindsFor(tag.Role, r);      // the value kinds that fit here
            // Heat kinds keep their own key, a wall has no value kind, and other roles fall back
            // to "speed" when the kind is unset.
            SelectKind(tag.IsHeat ? tag.Kind : (tag.Role == Role.Wall ? "none" : tag.Kind ?? "speed"));
            if (tag.Kind == "fan") value.Text = "";   // chosen (or a curve edited) afterwards
            else if (tag.IsHeat) PutHeat(tag.Kind, tag.Value);
            else Put(value, ValueQ(tag.Role, kind.SelectedIndex), tag.Value);
            // The emissivity comes from the face's own value if above zero, else the study's wall
            // value, else 0.9. "0.##" prints 0.9 as "0.9" and 0.875 as "0.88".
            emisBox.Text = (tag.Emis > 0 ? tag.Emis : study.Flow?.EmisWalls ?? 0.9).ToString("0.##", CultureInfo.InvariantCulture);
            // The heat cards carry the face's operating-point choice now.
            faceCards.Load(tag.IsHeat ? tag.Kind : "heat_none", tag.Value, tag.Preset, tag.TaC,
                tag.Emis > 0 ? tag.Emis : study.Flow?.EmisWalls ?? 0.9, RoomC, study.Flow?.Radiation ?? false, us);
            fanEd.SetUnits(us);
            fanEd.SetCurve(tag.Kind == "fan" ? tag.FanCurve : null, tag.Kind == "fan" && FanMath.IsLinear(tag.Curve));
            // A tag without terrain shows category "II". An unknown category gives -1, which
            // leaves nothing selected.
            terrain.SelectedIndex = Array.FindIndex(Terrain.All, t => t.Cat == (tag.Terrain ?? "II"));
            // The directions offered: normal, along a feature (named when the direction
            // already follows one), or a vector.
            var fd = Roles.FeatureOf(tag.Dir);
            dir.Items.Clear();
            dir.Items.AddRange(new object[] { "Normal to the face", fd != null ? $"Along {fd.Value.Item2} (follows it)" : "Along an edge, axis or plane…", "Vector (x, y, z)" });
            var dv = fd != null ? Roles.DirOf(doc, tag) : tag.DirVector;
            // Index 1 means a followed feature, 0 means no vector (normal to the face), and 2
            // means a free vector.
            dir.SelectedIndex = fd != null ? 1 : dv == null ? 0 : 2;
            // How far the chosen direction sits off the face normal.
            try
            {
                var nrm = r.OutNormal ?? (r.Faces.Count > 0 ? Geometry.Normal(r.Faces[0]) : null);
                dirAngle.Text = dv != null && nrm != null
                    ? Fmt.F(Math.Acos(Math.Min(1, Math.Abs(Geometry.Dot(dv, nrm)))) * 180 / Math.PI, "0") + "° off normal" : "";
            }
            catch { dirAngle.Text = ""; }
            // The invariant culture keeps the decimal point from clashing with the comma
            // separator. 0.70710678 shows as 0.7071.
            vec.Text = dv == null ? "" : string.Join(", ", dv.Select(x => Math.Round(x, 4).ToString(CultureInfo.InvariantCulture)));
            // Only an inlet that owns its turbulence passes its tag; every other row loads the
            // defaults.
            FillTurb(r.Tag?.Role == Role.Inlet && r.Tag.TurbOwn ? r.Tag : null);
            FillTemp(r.Tag?.Role == Role.Inlet ? r.Tag.TempC : null);
            SyncEditor();
        }
        finally { loading = false; }
    }

    Role? SelectedRole()
    {
        // This removes the "not set" offset. The "not set" entry, or no selection (-1), maps to
        // null.
        int idx = type.SelectedIndex - (typeHasUnset ? 1 : 0);
        return idx < 0 || idx >= typeRoles.Length ? null : typeRoles[idx];
    }

    void SyncEditor()
    {
        // Longest entry in the current panel, so it always shows in full.
        int w = Ui.Px(150);
        // The width is the widest item plus the scrollbar and 10 px of padding, but never under
        // 150 px.
        foreach (var item in kind.Items) w = Math.Max(w, TextRenderer.MeasureText(item.ToString()!, kind.Font).Width + SystemInformation.VerticalScrollBarWidth + Ui.Px(10));
        // The width is assigned only when it differs, so an unchanged list does not trigger a
        // relayout.
        if (kind.Width != w) kind.Width = w;
        var r = Cur;
        if (r == null) { desc.Text = ""; return; }
        if (r.Kind == "side")   // a far-field face: a fixed behaviour, little to say
        {
            // On the upstream side, the first value kind is the wind profile.
            bool wind = r.Side == "up" && kind.SelectedIndex == 0;
            if (r.Side == "up") { unit.Text = Units.Unit(Q.WindSpeed, us); valueL.Text = wind ? "v_b,0:" : "Velocity:"; }
            // The terrain belongs to the floor, and to the wind profile only: nothing
            // else is built on land, so the choice stays hidden where it cannot be meant.
            if (r.Side == "floor") terrain.Visible = terrainL.Visible = type.SelectedIndex == 0;
            desc.Text = r.Side switch
            {
                "up" => "Upstream side: the wind enters here. Wind EN 1991-1-4 builds the profile from v_b,0 (national wind map) and the floor's terrain; Uniform velocity = one velocity at every height.",
                "down" => "Downstream side: the flow leaves at ambient pressure. Set by Calsavel.",
                "sides" => "Sides and top: far from the part, so they only guide the flow (slip). Set by Calsavel.",
                "floor" => "Floor: Ground = the earth under the wind, with its terrain category (roughness); the EN wind profile needs it. Open = the part floats in free air.",
                "upaxis" => "Up: the direction lift is measured along and the wind profile's height is counted from. With a Ground face, up points away from it.",
                _ => ""
            };
            tips.SetToolTip(type, desc.Text);
            tips.SetToolTip(dir, desc.Text);
            return;
        }
        if (r.Kind == "body")
        {
            desc.Text = SolidHere ? "Solid body: heat flows through it, by its material, and out through its faces into the fluid. Its faces are walls of this type; \"Pick faces that differ…\" gives single faces their own type." : "Solid body: all its faces are walls of this type. \"Pick faces that differ…\" gives single faces their own type.";
            tips.SetToolTip(type, desc.Text);
            return;
        }
        var role = SelectedRole();
        // An unset fluid face is a wall, and in a heat run it takes the wall's heat settings.
        if (role == null && typeHasUnset && HeatHere) role = Role.Wall;
        desc.Text = Explain(role, study, r) + (role == Role.Outlet ? OutletNote : "");
        tips.SetToolTip(type, desc.Text);
        KindsFor(role, r);
        bool heatRow = role == Role.Wall && HeatHere;
        kind.Visible = role == Role.Inlet;
        faceCards.Visible = heatRow;
        valueL.Visible = value.Visible = unit.Visible = role == Role.Inlet || role == Role.Outlet;
        bool isFan = role == Role.Inlet && IsFan;
        string k = KindKey;
        fanL.Visible = fanEd.Visible = isFan;
        valueL.Visible = value.Visible = unit.Visible = (role == Role.Inlet || role == Role.Outlet) && !isFan;
        valueL.Text = role == Role.Inlet
            ? (k == "wind" ? "v_b,0:" : k == "flow" ? "Flow rate:" : k == "ptotal" ? "Total pressure:" : "Velocity:") : "Pressure:";
        unit.Text = role == Role.Inlet || role == Role.Outlet
            ? Units.Unit(ValueQ(role.Value, kind.SelectedIndex), us) + (role == Role.Outlet || k == "ptotal" ? " above ambient" : "") : "";
        value.Width = Ui.Px(80);
        // A fan's speed comes from its curve, not a box.
        if (role == Role.Inlet && k == "fan") desc.Text = "Fan: the fan blows in here. The flow follows from its curve and the part's resistance: the run finds the operating point (the flow it delivers and the pressure it gives there).";
        else if (role == Role.Inlet && k == "ptotal") desc.Text = "Pressure (total): the total pressure feeding this inlet, above ambient (a supply line, a plenum, a room). The flow follows from the part; with several such inlets the run finds how the flow splits.";
        // What happens to heat at this face: operating points, totals to the balance.
        if (heatRow)
        {
            // A face of a solid in the heat run, whether it is in the fluid, and what solid it lies against
            bool here = SolidHere && r.Indent > 0 && r.Body != null && study.Solids.Any(b => b.Name == r.Body.Name);
            // The face counts as in the fluid only when every face is wetted; a mix counts as not.
            bool wet = here && r.Faces.Count > 0 && r.Faces.All(f => BoundaryModel.Wetted(study).Contains(BoundaryModel.Key(f)));   // in the fluid
            // Only the first face is looked up, so a multi-face row is named after whatever lies
            // against that face.
            string? against = SolidHere && StFluidWall(r) && r.Faces.Count > 0 && BoundaryModel.Against(study).TryGetValue(BoundaryModel.Key(r.Faces[0]), out var oth) ? oth : null;
            if (against != null)
                desc.Text = $"What happens to heat at this face? It lies against {against}: heat passes between the fluid and {against} here by itself, so a setting here changes nothing. Heat made in {against}: its row; what happens on its outside: its other faces.";
            else
                desc.Text = "What happens to heat at this face?"
                    + (wet ? " This face is against the fluid: heat passes into the fluid there by itself, so a setting here changes nothing. Heat made in " + r.Body.Name + ": give the body its power (its row); a heater on the outside: pick an outside face."
                        : here ? " This overrides " + r.Body.Name + "'s default for its other faces."
                        : StFluidWall(r) ? " This is the fluid's wall: the choice says what lies beyond it (insulation, the room, a liquid, a fixed temperature, a heater)." : "");
        }
        turbU2.Text = Units.Unit(TurbQ, us) + " length scale";
        terrain.Visible = terrainL.Visible = role == Role.Ground;
        // A direction other than normal is offered only for external-box and internal flows.
        // Elsewhere an inlet is reset to normal.
        bool canDir = role == Role.Inlet && (study.Type == FlowType.ExternalBox || study.Type == FlowType.Internal);
        dir.Visible = dirL.Visible = role == Role.Inlet;
        // The angle is shown only when the direction is not the face normal.
        dirAngle.Visible = role == Role.Inlet && dir.SelectedIndex != 0;
        dir.Enabled = canDir; if (role == Role.Inlet && !canDir) dir.SelectedIndex = 0;
        vec.Visible = role == Role.Inlet && canDir && dir.SelectedIndex == 2;
        // A wind profile carries its own turbulence; the controls are the velocity ones.
        bool turb = role == Role.Inlet && k != "wind";
        turbL.Visible = turbI.Visible = turbU1.Visible = turbLen.Visible = turbU2.Visible = turb;
        if (turbPresets != null) turbPresets.Visible = turb;
        // Reset appears only when the turbulence values are the face's own.
        turbReset.Visible = turb && turbOwn;
        tempL.Visible = tempBox.Visible = tempU.Visible = role == Role.Inlet;   // the temperature stays whatever the turbulence does
        // The per-face emissivity editor retired; the heat cards cover the surface now.
        emisU.Visible = emisBox.Visible = false;
        tempL.Text = "Temperature:";
    }

    /// <summary>A heat run with conduction in the solids.</summary>
    bool SolidHere => HeatHere && (study.Flow?.Conduction ?? false);
}
