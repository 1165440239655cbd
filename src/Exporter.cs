/*
 * Turns the part's surface bodies into triangle meshes in metres and writes them as ASCII STL
 * files, plus JSON files that describe bodies, patches, openings, heat and porous settings for the
 * backend. Run, RunWind and RunDuct are separate entry points, and each writes its own layout into
 * outDir. Every mesh comes from Facets, which tessellates one face at a tolerance chosen by
 * BodyTolCm and FaceTolCm, converts centimetres to metres and orders each triangle's corners to
 * agree with the API's vertex normals. The bodyTol cache is static state shared by all three entry
 * points, and each one clears it before meshing. Normal supplies every unit normal and triangle
 * area that the STL writers and the area sums use.
 */
using Inventor;
using System.Text;
using System.Text.Json;
using InvPart = Inventor.PartDocument;

namespace Calsavel;

/// <summary>
/// Mesh export (ASCII STL, metres) and the JSON files the backend reads.
/// </summary>
public static class Exporter
{
  /// <summary>
  /// All number formatting goes through the invariant culture, so STL and JSON decimals use '.'
  /// whatever the user's locale is.
  /// </summary>
  static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

  /// <summary>
  /// Writes one STL per non-excluded body plus geometry.json and study.json, and returns outDir.
  /// tolMm is divided by 10 because the API works in centimetres, so the default 2 mm becomes 0.2
  /// cm.
  /// </summary>
  public static string Run (InvPart doc, Study st, string outDir, double tolMm = 2.0)
  {
    // Cache keys are a body name plus a tolerance, so clearing them here makes this export measure
    // the current faces instead of reusing values from an earlier run.
    bodyTol.Clear ();
    System.IO.Directory.CreateDirectory (outDir);
    var bodies = new Dictionary<string, object> ();
    var wallTags = new List<object> ();
    foreach (SurfaceBody body in doc.ComponentDefinition.SurfaceBodies)
    {
      // Excluded bodies get no STL and no entry in geometry.json.
      if (st.Excluded.Contains (body)) continue;


      // Identity comparison: only the exact body object held as the study's fluid counts as fluid.
      bool isFluid = ReferenceEquals (body, st.Fluid);
      // Maps patch name to triangles, and each key later becomes one solid in the body's STL.
      var regionsOut = new Dictionary<string, List<double[][]>> ();
      var previews = new Dictionary<string, Dictionary<string, object>> ();
      foreach (Face f in body.Faces)
      {
        var tag = Roles.Read (f);
        // Role tags are honoured only on the fluid body, so every face of any other body falls
        // into the single patch "wall".
        if (!isFluid) tag = null;
        // An untagged fluid face goes to "walls". A tagged face takes the study's own patch name
        // for it, and otherwise the role's default patch.
        string patch = tag == null ? (isFluid ? "walls" : "wall") : ((isFluid ? st.PatchOf (f) : null) ?? Roles.Info (tag.Role).Patch);
        // Only tagged fluid faces reach this point, so wall_models gets exactly one entry per
        // tagged face. value is null for roles without a value, and outside is null when the face
        // has no OuterSide entry.
        if (tag != null)
          wallTags.Add (new { body = body.Name, role = tag.Role.ToString (), patch, value = Roles.Info (tag.Role).HasValue ? (double?) tag.Value : null, unit = Roles.Info (tag.Role).Unit,
            outside = st.OuterSide.TryGetValue (f, out string o) ? o : null });
        var facets = Facets (f, tolMm / 10.0);
        if (!regionsOut.TryGetValue (patch, out var acc)) regionsOut[patch] = acc = new();
        acc.AddRange (facets);

        // Area-weighted sums. The centroid is Σ(A·triangle centre)/ΣA, so triangles of area 1 and
        // 3 centred at x=0 and x=4 give x=(0+12)/4=3. The normal is Σ(A·n)/ΣA, which is shorter
        // than unit length on a curved face.
        double area = 0; var acentre = new double[3]; var anorm = new double[3];
        foreach (var t in facets)
        {
          var nn = Normal (t[0], t[1], t[2]); double A = nn.mag; area += A;
          for (int ax = 0; ax < 3; ax++) { acentre[ax] += A * (t[0][ax] + t[1][ax] + t[2][ax]) / 3; anorm[ax] += A * nn.n[ax]; }
        }
        // One preview row per patch, created on that patch's first face.
        if (!previews.TryGetValue (patch, out var row)) previews[patch] = row = new() { ["raw_names"] = new List<string> (), ["faces"] = 0, ["area_m2"] = 0.0, ["centroids"] = new List<double[]> (), ["normals"] = new List<double[]> () };
        row["faces"] = (int) row["faces"] + 1;
        // The running area is rounded to 4 decimals in m² after each face is added.
        row["area_m2"] = Math.Round ((double) row["area_m2"] + area, 4);
        // A face whose triangles add up to zero area adds no centroid or normal, so those lists
        // can be shorter than the face count.
        if (area > 0) { ((List<double[]>) row["centroids"]).Add (acentre.Select (x => Math.Round (x / area, 3)).ToArray ()); ((List<double[]>) row["normals"]).Add (anorm.Select (x => Math.Round (x / area, 3)).ToArray ()); }
      }
      // The file is named after the body, so two bodies with the same name write to the same path.
      string stlPath = System.IO.Path.Combine (outDir, body.Name + ".stl");
      var sb = new StringBuilder ();
      // one solid per patch
      foreach (var reg in regionsOut) { sb.Append ("solid ").Append (reg.Key).Append ('\n'); foreach (var t in reg.Value) { var nn = Normal (t[0], t[1], t[2]).n; sb.Append (string.Format (C, " facet normal {0:e6} {1:e6} {2:e6}\n  outer loop\n", nn[0], nn[1], nn[2])); foreach (var v in t) sb.Append (string.Format (C, "   vertex {0:e6} {1:e6} {2:e6}\n", v[0], v[1], v[2])); sb.Append ("  endloop\n endfacet\n"); } sb.Append ("endsolid ").Append (reg.Key).Append ('\n'); }
      Disk.WriteAllText (stlPath, sb.ToString ());
      // RangeBox is in centimetres, and the division by 100 below gives metres.
      var bb = body.RangeBox;
      bodies[body.Name] = new {
        role = isFluid ? "fluid" : "solid", stl = stlPath,
        bbox_m = new[] { new[] { bb.MinPoint.X / 100, bb.MinPoint.Y / 100, bb.MinPoint.Z / 100 },
                         new[] { bb.MaxPoint.X / 100, bb.MaxPoint.Y / 100, bb.MaxPoint.Z / 100 } },   // API length is cm
        triangles = regionsOut.Values.Sum (v => v.Count),
        patches = previews,
      };
    }
    var json = new JsonSerializerOptions { WriteIndented = true };

    // bodies is keyed by body name, so a later body with a repeated name replaces the earlier
    // entry.
    Disk.WriteAllText (System.IO.Path.Combine (outDir, "geometry.json"), JsonSerializer.Serialize (new Dictionary<string, object> {
      ["source"] = doc.FullFileName, ["units"] = "m", ["bodies"] = bodies }, json));

    // part falls back to Studies.PartName when the document has no file name. inlet_velocity is
    // written as a command-line style string, so a velocity of 2.5 becomes "--U 2.5".
    Disk.WriteAllText (System.IO.Path.Combine (outDir, "study.json"), JsonSerializer.Serialize (new {
      version = 1, addin = "Calsavel add-in v" + AddInServer.Ver, exported = DateTime.UtcNow.ToString ("u"),
      part = string.IsNullOrEmpty (doc.FullFileName) ? Studies.PartName (doc) : doc.FullFileName,
      fluid = st.Fluid?.Name, solids = st.Solids.Select (b => b.Name),
      inlet_mode = st.InletVelocity, ground_side = st.GroundSide, inlet_dir = st.InletDir, outlet_pressure = st.OutletPressure, excluded = st.Excluded.Select (b => b.Name),
      fluid_mat = new { name = Job.Fluid (st).Name, nu = Job.Fluid (st).Nu, rho = Job.Fluid (st).Rho },
      inlet_velocity = string.Format (C, "--U {0:g}", st.InletVelocity),
      wall_models = wallTags,
    }, json));
    return outDir;
  }

  /// <summary>One solid per patch name, regions that share a name merged into it.</summary>
  static void WriteStl (string path, IEnumerable<(string, List<double[][]>)> regions)
  {
    // Regions that share a name are merged by GroupBy into one solid, in the order each name first
    // appears. Vertices are written with 9 significant decimals here, while Run's inline writer
    // uses 6.
    var sb = new StringBuilder ();
    foreach (var reg in regions.GroupBy (r => r.Item1).Select (g => (g.Key, g.SelectMany (x => x.Item2).ToList ())))
    {
      sb.Append ("solid ").Append (reg.Key).Append ('\n');
      foreach (var t in reg.Item2)
      {
        // The normal is recomputed from the corner order, so the facet normal always agrees with
        // the winding that Facets chose.
        var n = Normal (t[0], t[1], t[2]).n;
        sb.Append (string.Format (C, " facet normal {0:e6} {1:e6} {2:e6}\n  outer loop\n", n[0], n[1], n[2]));
        foreach (var v in t) sb.Append (string.Format (C, "   vertex {0:e9} {1:e9} {2:e9}\n", v[0], v[1], v[2]));
        sb.Append ("  endloop\n endfacet\n");
      }
      sb.Append ("endsolid ").Append (reg.Key).Append ('\n');
    }
    Disk.WriteAllText (path, sb.ToString ());
  }

  /// <summary>External aero: all solids as one object, rotated so the wind is +x and up is +z.</summary>
  public static void RunWind (InvPart doc, Study st, string outDir, double tolMm = 2.0)
  {
    // Writes every solid as a single STL in a rotated frame, along with a study.json that records
    // the flow settings.
    bodyTol.Clear ();
    System.IO.Directory.CreateDirectory (outDir);

    // A fixed rotation, so the same wind direction is the same flow whichever way the object sits in the scene.
    var ex = Geometry.Axis (st.Flow.WindDir); var ez = Geometry.Axis (st.Flow.Up); var ey = Geometry.Cross (ez, ex);

    // Each vertex p becomes (p·ex, p·ey, p·ez). With ex=(0,-1,0) and ez=(0,0,1), ey=ez×ex=(1,0,0),
    // so the point (1,2,3) maps to (-2,1,3). The frame is right-handed when ex and ez are
    // perpendicular unit vectors.
    var objTris = new List<double[][]> ();
    // Faces are not split by role here; every face of every solid goes into one triangle list.
    foreach (SurfaceBody s in st.Solids) foreach (Face f in s.Faces) objTris.AddRange (Facets (f, tolMm / 10.0).Select (t => t.Select (p => new[] { Geometry.Dot (p, ex), Geometry.Dot (p, ey), Geometry.Dot (p, ez) }).ToArray ()));
    WriteStl (System.IO.Path.Combine (outDir, "object.stl"), [("object", objTris)]);

    Disk.WriteAllText (System.IO.Path.Combine (outDir, "study.json"), JsonSerializer.Serialize (new {
      version = 1, addin = "ExternalAuto", part = string.IsNullOrEmpty (doc.FullFileName) ? Studies.PartName (doc) : doc.FullFileName, exported = DateTime.UtcNow.ToString ("u"),
      solids = st.Solids.Select (b => b.Name), speed_ms = st.Flow.WindSpeed, wind_dir = st.Flow.WindDir, up = st.Flow.Up, ground = st.Flow.Ground, z0 = st.Flow.Z0,
      note = "exported with wind = +x, up = +z",
    }, new JsonSerializerOptions { WriteIndented = true }));
  }

  /// <summary>Duct and open domain. The flow boundary as one STL with a patch per opening, the heat, solid and porous bodies as their own STLs, and a per-opening summary with D_h and area.</summary>
  public static void RunDuct (InvPart doc, Study st, string outDir, double tolMm = 2.0)
  {
    // Writes duct.stl, with one solid per patch name, then the per-solid and porous STLs, then
    // duct.json.
    bodyTol.Clear ();
    System.IO.Directory.CreateDirectory (outDir);
    var regions = new List<(string name, List<double[][]> facets)> ();
    // These stay null and 0 unless an inlet row is found, and duct.json then carries those values.
    double[] inC = null, inN = null; double inD = 0;
    var meta = new List<Dictionary<string, object>> ();
    // faceTag maps a face's TransientKey to its heat_N patch. heat is null unless heat is on in an
    // internal study.
    var (cavFaceTag, heat) = HeatRegions (doc, st);

    if (st.Fluid != null)    // a fluid body: its faces are the boundary
    {
      // Maps each opening patch to (area, area-weighted centre sum, area-weighted normal sum).
      var fluidAreas = new Dictionary<string, (double, double[], double[])> ();
      foreach (Face f in st.Fluid.Faces)
      {
        var tag = Roles.Read (f);
        // Untagged, Wall and SlipSymmetry faces become "wall". Any other tagged face uses the
        // study's patch name, and if there is none, an Inlet becomes "inlet" and every other role
        // becomes "outlet".
        string p = tag == null || tag.Role == Role.Wall || tag.Role == Role.SlipSymmetry ? "wall" : st.PatchOf (f) ?? (tag.Role == Role.Inlet ? "inlet" : "outlet");
        if (p == "wall" && cavFaceTag.TryGetValue (f.TransientKey, out var hp)) p = hp;    // a heated wall takes its heat patch
        var facets = Facets (f, tolMm / 10.0);
        regions.Add ((p, facets));
        // Only openings are summed, because walls and heat patches need no centre, normal or
        // diameter.
        if (p == "wall" || p.StartsWith ("heat_")) continue;
        // The tuple is a value type: its arrays are shared, but Item1 is a copy, which is why it
        // is written back after the loop.
        if (!fluidAreas.TryGetValue (p, out var acc)) fluidAreas[p] = acc = (0, new double[3], new double[3]);
        foreach (var t in facets) { var nn = Normal (t[0], t[1], t[2]); acc.Item1 += nn.mag; for (int ax = 0; ax < 3; ax++) { acc.Item2[ax] += nn.mag * (t[0][ax] + t[1][ax] + t[2][ax]) / 3; acc.Item3[ax] += nn.mag * nn.n[ax]; } }
        fluidAreas[p] = acc;
      }
      foreach (var p in st.Ports)
      {
        // A port whose patch has no facets or no area gets no row in duct.json.
        if (!fluidAreas.TryGetValue (p.Patch, out var acc) || acc.Item1 <= 0) continue;
        // The summed normal is divided by its length and negated. For faces on the fluid body that
        // gives the direction the PortMeta parameter calls inward.
        double L = Math.Sqrt (Geometry.Dot (acc.Item3, acc.Item3));
        // the hydraulic diameter from the walls the face actually bounds, rather than from its area under a circular guess, and the area is Inventor's where there is one
        var keys = p.Keys; double P = p.Faces.SelectMany (f => f.Edges.Cast<Edge> ()).Where (e => e.Faces.Cast<Face> ().Count (x => keys.Contains (x.TransientKey)) == 1)
          .GroupBy (e => e.TransientKey).Select (g => g.First ()).Sum (e => { e.Evaluator.GetParamExtents (out double a, out double b); e.Evaluator.GetLengthAtParam (a, b, out double len); return len / 100.0; });
        // The edge sum above is the perimeter P. It keeps edges that touch exactly one of the
        // port's faces, so an edge shared by two of its faces drops out. Each edge is counted once
        // by TransientKey and converted from centimetres to metres.
        double area = p.AreaM2 > 0 ? p.AreaM2 : acc.Item1;
        // D_h=4A/P, so a 0.1 m square opening gives 4·0.01/0.4=0.1 m. With no perimeter, the
        // circular value √(4A/π) is used instead, which gives 0.113 m for A=0.01.
        meta.Add (PortMeta (p, acc.Item2.Select (x => x / acc.Item1).ToArray (), acc.Item3.Select (x => -x / L).ToArray (), P > 0 ? 4 * area / P : Math.Sqrt (4 * area / Math.PI), area));
      }
    }
    else
    {
      // no fluid body: the solids' faces are walls, each opening is closed with a lid
      foreach (SurfaceBody dev in st.Solids) foreach (Face f in dev.Faces)
        regions.Add ((cavFaceTag.TryGetValue (f.TransientKey, out var hp) ? hp : "wall", Facets (f, tolMm / 10.0)));
      // Without a fluid body, only ports tied to an opening index get a lid. A port whose loop
      // can't be built gets neither a lid nor a row.
      foreach (var p in st.Ports.Where (x => x.Opening >= 0))
      {
        var loop = Geometry.OpeningLoop (st.Openings[p.Opening].Item2); if (loop == null) continue;
        regions.Add ((p.Patch, Geometry.Lid (loop)));
        meta.Add (PortMeta (p, loop.Centroid, loop.Normal.Select (x => -x).ToArray (), loop.HydraulicD, loop.Area));
      }
    }

    // The first inlet in meta order sets the top-level D, centre and normal.
    var inlet = meta.FirstOrDefault (x => (string) x["role"] == "inlet");
    if (inlet != null) { inC = (double[]) inlet["centre"]; inN = (double[]) inlet["normal"]; inD = (double) inlet["D"]; }

    // All the "wall" entries and the facets of each repeated patch name end up as one solid each.
    WriteStl (System.IO.Path.Combine (outDir, "duct.stl"), regions);

    // With conduction on, each solid as its own STL with its material, outside condition and heat boundaries
    if (heat is Dictionary<string, object> hd)
    {
      // The Flow?. check also handles a study without flow settings.
      if (st.Flow?.Conduction == true)
      {
        var hsolids = new List<object> ();
        // Solids are numbered solid_1, solid_2 and so on in st.Solids order, and the body's real
        // name is kept separately under "body".
        int hi = 0;
        var bnd = BoundaryModel.Build (doc, st);
        foreach (SurfaceBody b in st.Solids)
        {
          string sname = $"solid_{++hi}";
          var sfac = new List<double[][]> ();
          foreach (Face f in b.Faces) sfac.AddRange (Facets (f, tolMm / 10.0));
          WriteStl (System.IO.Path.Combine (outDir, sname + ".stl"), [(sname, sfac)]);
          // A body with no stored tag is treated as a plain solid with default settings.
          var tgS = Store.ReadBody (b) ?? new BodyTag { Role = BodyRole.Solid };
          var (mat, customised) = Materials.For (tgS, b);
          // the heat boundaries on this solid, taken from the per-part rows, each its own patch
          var hbnds = new List<object> (); int hf = 0;
          // Rows are matched to this body by name, and only heat rows with an indent and at least
          // one face are kept. Each becomes solid_N_fK with its own STL.
          foreach (var r in bnd.Where (x => x.Body?.Name == b.Name && x.Indent > 0 && x.Tag is { IsHeat: true } && x.Faces.Count > 0))
          {
            string pname = $"{sname}_f{++hf}";
            var fac = new List<double[][]> ();
            foreach (Face f in r.Faces) fac.AddRange (Facets (f, tolMm / 10.0));
            WriteStl (System.IO.Path.Combine (outDir, pname + ".stl"), [(pname, fac)]);
            // Emissivity falls back from the boundary's own value to the body's value, then to the
            // material's.
            var h = r.Tag;
            hbnds.Add (new {
              name = pname, stl = pname + ".stl", label = r.Label,
              mode = Mode (h.Kind), value = h.Value, h = h.Kind == "heat_h" ? (double?) h.Value : null,
              tac = h.TaC, emis = h.Emis > 0 ? h.Emis : tgS.Emis > 0 ? tgS.Emis : mat.Emis,
              area = r.Faces.Sum (Geometry.AreaM2) });
          }
          // The contact resistance is multiplied by 1e-4, so 2 cm²·K/W becomes 2e-4 m²·K/W, and
          // coating thickness goes from mm to m. outside is set only for "room" or "h", and h is
          // set only for "h".
          hsolids.Add (new {
            name = sname, body = b.Name, stl = sname + ".stl",
            power = tgS.PowerW > 0 ? (double?) tgS.PowerW : null,
            contact_m2k = tgS.ContactR > 0 ? (double?) (tgS.ContactR * 1e-4) : null,    // from cm2.K/W to m2.K/W
            coating = tgS.CoatMm > 0 && tgS.CoatK > 0 ? new { thick = tgS.CoatMm / 1000, k = tgS.CoatK } : null,
            material = new { name = mat.Name, mass = mat.Rho, k = mat.K, cp = mat.Cp, emis = mat.Emis, k_through = mat.KThrough, calibrated = customised },
            outside = tgS.Outside == "room" || tgS.Outside == "h" ? new { mode = tgS.Outside, h = tgS.Outside == "h" ? tgS.OutsideH : null as double?, emis = tgS.Emis > 0 ? tgS.Emis : mat.Emis, absorb = tgS.Absorb, tac = tgS.OutsideTaC as double? } : null,
            heat_boundaries = hbnds.Count > 0 ? hbnds : null,
            absorb = tgS.Absorb });
        }
        hd["solids"] = hsolids;
        // A contact is kept when its resistance is positive or its kind is "perfect", and a
        // perfect contact with zero resistance is written as r=0.
        var cons = HeatSetup.ReadContacts (st.Flow).Where (c => c.RNow > 0 || c.Kind == "perfect").ToList ();
        if (cons.Count > 0) hd["contacts"] = cons.Select (c => new { a = c.A, b = c.B, kind = c.Kind, r = c.RNow * 1e-4 }).ToList ();
      }
    }

    // Porous bodies, each its own STL with its pressure-drop curve and mesh data
    var fans = new List<object> ();
    // Porous bodies are named porous_1, porous_2 and so on, in st.Porous order.
    int n = 0;
    // Unless Edition.Porous is set, the loop runs over an empty collection and porous_fans is
    // written as null.
    foreach (SurfaceBody fb in Edition.Porous ? st.Porous : [])
    {
      string name = $"porous_{++n}";
      var fac = new List<double[][]> ();
      foreach (Face f in fb.Faces) fac.AddRange (Facets (f, tolMm / 10.0));
      WriteStl (System.IO.Path.Combine (outDir, name + ".stl"), [(name, fac)]);
      var tg = Store.ReadBody (fb) ?? new BodyTag { Role = BodyRole.Porous };
      var curve = new List<double[]> ();
      // A curve point is added only when both its velocity and its pressure drop are positive, so
      // the curve has zero, one or two points.
      if (tg.PorV1 > 0 && tg.PorDp1 > 0) curve.Add (new[] { tg.PorV1, tg.PorDp1 });
      if (tg.PorV2 > 0 && tg.PorDp2 > 0) curve.Add (new[] { tg.PorV2, tg.PorDp2 });
      // mode defaults to "datasheet", and hole size and thickness are converted from mm to m.
      fans.Add (new { name, from_body = fb.Name, stl = name + ".stl", mode = tg.PorMode ?? "datasheet", curve, open_pct = tg.PorOpen, hole_m = tg.PorHoleMm / 1000.0, thick_m = tg.PorThickMm / 1000.0 });
    }

    // subsets keeps only the inner fans whose geometry resolves.
    Disk.WriteAllText (System.IO.Path.Combine (outDir, "duct.json"), JsonSerializer.Serialize (new {
      type = "internal",
      D = inD, centre = inC, normal = inN,
      debris = new { }, ports = meta,
      subsets = InnerFans.Read (doc).Select (f => (f: f, cv: InnerFans.Geometry (doc, f))).Where (x => x.cv != null)
        .Select (x => new { plane = x.f.Plane, origin = x.cv.Value.origin, normal = x.cv.Value.normal, curve = x.f.Points.Select (c => new[] { c.q, c.dp }).ToArray (), linear = FanMath.IsLinear (x.f.Curve) }).ToArray(),
      flow_volume = st.Fluid != null ? "fluid body " + st.Fluid.Name : $"{st.Openings.Count} openings with lids",
      heat, porous_fans = fans.Count > 0 ? fans : null,
    }, new JsonSerializerOptions { WriteIndented = true }));
  }

  /// <summary>The heat section of duct.json, and for each heated face the heat patch it belongs to. Nothing unless heat is on in an internal study.</summary>
  static (Dictionary<int, string>, object) HeatRegions (InvPart doc, Study st)
  {
    // Keyed by face TransientKey, and filled only for heat rows that become sources.
    var faceTag = new Dictionary<int, string> ();
    var fl = st.Flow;
    // Returns an empty map and a null heat section when flow is missing, heat is off, or the study
    // isn't internal.
    if (fl == null || !fl.HeatOn || st.Type != FlowType.Internal) return (faceTag, null);
    var sources = new List<object> ();
    int n = 0;
    // with conduction the solids carry their own heat boundaries
    var conducting = fl.Conduction && st.Fluid != null ? new HashSet<string> (st.Solids.Select (b => b.Name)) : new HashSet<string> ();

    // Maps an axis label to a unit vector; null or any unrecognised label gives +Y.
    static double[] Ax (string s) => (s ?? "+Y") switch {
      "-Y" => new[] { 0.0, -1, 0 }, "+X" => new[] { 1.0, 0, 0 }, "-X" => new[] { -1.0, 0, 0 },
      "+Z" => new[] { 0.0, 0, 1 }, "-Z" => new[] { 0.0, 0, -1 }, _ => new[] { 0.0, 1, 0 } };

    static double[] Vec (string s)
    {
      // Any part that fails to parse counts as 0, so "1,x,0" gives (1,0,0), and a count other than
      // three falls back to (0,0,1).
      var v = (s ?? "0,0,1").Split (',').Select (x => double.TryParse (x.Trim (), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0).ToArray ();
      return v.Length == 3 ? v : new[] { 0.0, 0, 1 };
    }

    // Room temperature comes from the flow settings, or else from the fourth field of
    // Job.Fluid(st), which is also used for t_amb.
    double room = fl.RoomC ?? Job.Fluid (st).Item4;
    foreach (var row in BoundaryModel.Build (doc, st))
    {
      var tag = row.Tag;
      if (tag == null || !tag.IsHeat || row.Faces == null || row.Faces.Count == 0) continue;
      // Solids that conduct are skipped here because RunDuct writes their heat boundaries per
      // solid. That only happens when a fluid body exists; without one, their rows become sources
      // here.
      if (row.Body != null && conducting.Contains (row.Body.Name)) continue;
      string patch = $"heat_{++n}";
      // A face that appears in several heat rows ends up with the patch of the last such row.
      foreach (Face f in row.Faces) faceTag[f.TransientKey] = patch;
      // Only room and film-coefficient kinds get an ambient temperature, and it defaults to the
      // room value.
      bool ambient = tag.Kind == "heat_room" || tag.Kind == "heat_h";
      // The label keeps only the text after the last " · ".
      sources.Add (new {
        name = patch, label = (row.Label ?? patch).Split (" · ").Last (), mode = Mode (tag.Kind), value = tag.Value,
        emis = tag.Emis > 0 ? tag.Emis : fl.EmisWalls, h = tag.Kind == "heat_h" ? (double?) tag.Value : null,
        tac = ambient ? (double?) tag.TaC.GetValueOrDefault (room) : null, area = row.Faces.Sum (Geometry.AreaM2) });
    }

    // Gravity defaults to -Z at 9.81 m/s², and an unrecognised label also gives -Z.
    double[] g = (fl.Down ?? "-Z") switch {
      "+Z" => new[] { 0, 0, 9.81 }, "-Y" => new[] { 0, -9.81, 0 }, "+Y" => new[] { 0, 9.81, 0 },
      "-X" => new[] { -9.81, 0, 0 }, "+X" => new[] { 9.81, 0, 0 }, _ => new[] { 0, 0, -9.81 } };
    // gravity is written as null when buoyancy is off, but the vector is still used for "up".
    var heat = new Dictionary<string, object> {
      ["t_amb"] = Job.Fluid (st).Item4, ["gravity"] = fl.Gravity ? g : null, ["radiation"] = fl.Radiation,
      ["emissivity_walls"] = fl.EmisWalls, ["sources"] = sources, ["limit_c"] = fl.LimitC };
    heat["room_c"] = fl.RoomC ?? Job.Fluid (st).Item4;
    // up is -g/9.81, so the default -Z gravity gives (0,0,1).
    heat["up"] = new[] { -g[0] / 9.81, -g[1] / 9.81, -g[2] / 9.81 };
    // "dir" mode writes a fixed sun vector; any other mode writes date, time, location and the
    // north axis for the backend to use.
    if (fl.SunOn)
      heat["sun"] = fl.SunMode == "dir"
        ? (object) new { dir = Vec (fl.SunDir), g = fl.SunG }
        : new { date = fl.SunDate, time = fl.SunTime, tz = fl.SunTz, lat = fl.SunLat, lon = fl.SunLon, north = Ax (fl.SunNorth), g = fl.SunG };
    return (faceTag, heat);
  }

  /// <summary>The backend's name for a heat boundary kind.</summary>
  static string Mode (string kind) => kind switch {
    "heat_power" => "power", "heat_flux" => "flux", "heat_temp" => "temp", "heat_room" => "room", "heat_h" => "h", _ => "none" };

  /// <summary>One opening's row: where it is, its size, and what the user set on it.</summary>
  static Dictionary<string, object> PortMeta (Study.Port p, double[] centre, double[] inwardNormal, double D, double area)
  {
    // Any role other than Inlet is written as "outlet". fan_curve is null when the port has no
    // curve.
    return new Dictionary<string, object> { ["name"] = p.Patch, ["label"] = p.Label, ["role"] = p.Role == Role.Inlet ? "inlet" : "outlet",
      ["centre"] = centre, ["normal"] = inwardNormal, ["D"] = D, ["area_m2"] = area,
      ["speed_m_s"] = p.Speed, ["pressure_pa"] = p.PressurePa, ["dir"] = p.Dir, ["side"] = p.Side, ["temp_c"] = p.TempC,
      ["fan_curve"] = p.FanCurve?.Select (x => new[] { x.q, x.dp }).ToArray (), ["total_pa"] = p.TotalPa, ["fan_linear"] = p.FanLinear };
  }

  /// <summary>The study's ports on their own, as ports.json.</summary>
  public static void WritePorts (Study st, string outDir) =>
    Disk.WriteAllText (System.IO.Path.Combine (outDir, "ports.json"), JsonSerializer.Serialize (st.Ports.Select (p => PortMeta (p, p.Centre, null!, 0, p.AreaM2)), new JsonSerializerOptions { WriteIndented = true }));

  /// <summary>A tessellation tolerance sized to the face, so a small fillet or a thin plate isn't given the same chords as a cylinder wall. The face's own extent bounds the curvature at scales where it's flat.</summary>
  public static double FaceTolCm (Face f, double maxCm)
  {
    // Any failure, such as a cylinder geometry without a Radius, falls back to maxCm.
    try
    {
      var b = f.Evaluator.RangeBox;
      // The span is the smallest bounding-box extent above 1e-6 cm, so the zero thickness of a
      // flat face is ignored. When every extent is that small, the span is 1.
      double span = new[] { b.MaxPoint.X - b.MinPoint.X, b.MaxPoint.Y - b.MinPoint.Y, b.MaxPoint.Z - b.MinPoint.Z }.Where (x => x > 1e-6).DefaultIfEmpty (1).Min ();
      // on a cylinder the diameter bounds the span too, so thin ones get fine chords
      if (f.SurfaceType == SurfaceTypeEnum.kCylinderSurface) span = Math.Min (span, 2 * (double) ((dynamic) f.Geometry).Radius);
      // The tolerance is 0.15% of the span, clamped between 1e-4 cm and maxCm. A 2 cm wide plate
      // face gets 0.003 cm, while a 500 cm face would get 0.75 cm and is capped at maxCm, for
      // example 0.2.
      return Math.Max (1e-4, Math.Min (maxCm, span * 0.0015 /* of the span */));
    }
    catch { return maxCm; }
  }

  // Computed once per body per export, not per face.
  static readonly Dictionary<string, double> bodyTol = [];

  /// <summary>The tightest face tolerance of the body, never looser than maxCm.</summary>
  public static double BodyTolCm (SurfaceBody b, double maxCm)
  {
    // The "R" format keeps the tolerance round-trippable in the key, and bodies with the same name
    // share an entry.
    string key = b.Name + "|" + maxCm.ToString ("R", System.Globalization.CultureInfo.InvariantCulture);
    if (bodyTol.TryGetValue (key, out double tol)) return tol;
    tol = maxCm;
    // The single finest face, such as a small fillet, sets the tolerance for the whole body.
    foreach (Face f in b.Faces) tol = Math.Min (tol, FaceTolCm (f, maxCm));
    return bodyTol[key] = tol;
  }

  /// <summary>
  /// Returns the face's triangles in metres, each as three corner arrays, with the corners ordered
  /// to match the API's vertex normals.
  /// </summary>
  internal static List<double[][]> Facets (Face f, double tolCm)
  {
    // If the body tolerance can't be obtained, the face's own tolerance is used instead.
    try { tolCm = BodyTolCm (f.Parent, tolCm); } catch { tolCm = FaceTolCm (f, tolCm); }
    // coords and normals are flat xyz arrays in centimetres, and idx holds three 1-based vertex
    // indices per triangle.
    f.CalculateFacets (tolCm, out int vc, out int tc, out double[] coords, out double[] normals, out int[] idx);
    var tris = new List<double[][]> (tc);
    for (int t = 0; t < tc; t++)
    {
      var i = new[] { idx[3 * t] - 1, idx[3 * t + 1] - 1, idx[3 * t + 2] - 1 };
      var v = i.Select (k => new[] { coords[3 * k] / 100.0, coords[3 * k + 1] / 100.0, coords[3 * k + 2] / 100.0 }).ToArray ();
      // keep the winding that agrees with Inventor's vertex normals, flip it otherwise
      var triN = Normal (v[0], v[1], v[2]).n;
      // d is the dot product of the triangle's normal with the sum of its three vertex normals. A
      // negative d swaps the second and third corners, while zero keeps the triangle as it is.
      double d = 0; for (int k = 0; k < 3; k++) d += triN[k] * (normals[3 * i[0] + k] + normals[3 * i[1] + k] + normals[3 * i[2] + k]);
      tris.Add (d >= 0 ? v : [v[0], v[2], v[1]]);
    }
    return tris;
  }

  /// <summary>Unit normal and area (m²) of a triangle from its three corners.</summary>
  static (double[] n, double mag) Normal (double[] a, double[] b, double[] c)
  {
    // The cross product of the two edges from a gives a vector twice the triangle's area. For
    // (0,0,0), (1,0,0) and (0,1,0) it is (0,0,1), so n=(0,0,1) and the area is 0.5. A degenerate
    // triangle returns the normal (0,0,0) and area 0.
    double ex = b[0] - a[0], ey = b[1] - a[1], ez = b[2] - a[2], fx = c[0] - a[0], fy = c[1] - a[1], fz = c[2] - a[2];
    double nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx;
    double mag = Math.Sqrt (nx * nx + ny * ny + nz * nz); double area = mag / 2.0; if (mag == 0) mag = 1;
    return (new[] { nx / mag, ny / mag, nz / mag }, area);
  }
}
