using Inventor;

// The add-in keeps its windows and hooks in statics, as one add-in in one host does: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calsavel.Tests;

/// <summary>
/// Every test runs against a folder of its own for settings, logs and jobs, and builds its parts
/// with the host stand-in's own modelling calls, the ones the add-in's examples make.
/// </summary>
static class Sandbox
{
    public static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calsavel-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public static string Jobs => System.IO.Path.Combine(Root, "jobs");

    static Sandbox()
    {
        Directory.CreateDirectory(Jobs);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("CALSAVEL_JOBS", Jobs);
        Environment.SetEnvironmentVariable("HOME", System.IO.Path.Combine(Root, "home"));
        // Nothing reaches out past this machine: the examples come from an empty local folder and
        // the licence address is a closed local port, unless a test starts its own server.
        Directory.CreateDirectory(System.IO.Path.Combine(Root, "examples"));
        new UserSettings { ExamplesUrl = System.IO.Path.Combine(Root, "examples"), LicenceUrl = "http://127.0.0.1:9/" }.Save();
    }

    /// <summary>A host application, on a thread that works as the host's UI thread: the add-in's
    /// awaits come back to it as they do inside the host.</summary>
    public static Application App()
    {
        _ = Root;
        SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
        return new Application();
    }

    public static PartDocument NewPart(Application app) =>
        (PartDocument)app.Documents.Add(DocumentTypeEnum.kPartDocumentObject, app.FileManager.GetTemplateFile(DocumentTypeEnum.kPartDocumentObject), true);

    /// <summary>A box from (x0, y0, z0) to (x1, y1, z1), in cm: a rectangle on the XY plane raised by z1 − z0.</summary>
    public static SurfaceBody Box(PartDocument doc, string name, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var def = doc.ComponentDefinition;
        var plane = z0 == 0 ? def.WorkPlanes[3] : def.WorkPlanes.AddByPlaneAndOffset(def.WorkPlanes[3], z0);
        var sk = def.Sketches.Add(plane);
        sk.SketchLines.AddAsTwoPointRectangle(new Point2d(x0, y0), new Point2d(x1, y1));
        var ext = def.Features.ExtrudeFeatures.CreateExtrudeDefinition(sk.Profiles.AddForSolid(), PartFeatureOperationEnum.kNewBodyOperation);
        ext.SetDistanceExtent(z1 - z0, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
        def.Features.ExtrudeFeatures.Add(ext);
        var b = def.SurfaceBodies[def.SurfaceBodies.Count];
        b.Name = name;
        return b;
    }

    /// <summary>A round pipe of the fluid along +Z, radius r and length l (cm).</summary>
    public static SurfaceBody Pipe(PartDocument doc, string name, double r, double l)
    {
        var def = doc.ComponentDefinition;
        var sk = def.Sketches.Add(def.WorkPlanes[3]);
        sk.SketchCircles.AddByCenterRadius(new Point2d(0, 0), r);
        var ext = def.Features.ExtrudeFeatures.CreateExtrudeDefinition(sk.Profiles.AddForSolid(), PartFeatureOperationEnum.kNewBodyOperation);
        ext.SetDistanceExtent(l, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
        def.Features.ExtrudeFeatures.Add(ext);
        var b = def.SurfaceBodies[def.SurfaceBodies.Count];
        b.Name = name;
        return b;
    }

    /// <summary>The flat face of the body whose box lies in the plane axis = at (cm).</summary>
    public static Face Side(SurfaceBody b, char axis, double at) => b.Faces.Cast<Face>().First(f =>
    {
        var r = f.Evaluator.RangeBox;
        double lo = axis == 'x' ? r.MinPoint.X : axis == 'y' ? r.MinPoint.Y : r.MinPoint.Z;
        double hi = axis == 'x' ? r.MaxPoint.X : axis == 'y' ? r.MaxPoint.Y : r.MaxPoint.Z;
        return f.SurfaceType == SurfaceTypeEnum.kPlaneSurface && Math.Abs(lo - at) < 1e-6 && Math.Abs(hi - at) < 1e-6;
    });

    /// <summary>A 4 × 4 cm square duct of air, 20 cm (or length) long along +Z, with an inlet at z = 0 at the
    /// given speed and an outlet at its end, set up as the pressure-drop template sets it.</summary>
    public static PartDocument Duct(Application app, double speed = 5, double length = 20)
    {
        var doc = NewPart(app);
        var air = Box(doc, "Air", 0, 0, 0, 4, 4, length);
        Store.WriteBody(air, new BodyTag { Role = BodyRole.Fluid });
        Templates.Apply(doc, Templates.All[1]);
        Roles.Write(Side(air, 'z', 0), Role.Inlet, speed);
        Roles.Write(Side(air, 'z', length), Role.Outlet, 0);
        return doc;
    }
}
