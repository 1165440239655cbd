using System.Windows.Forms;
using Inventor;
using Application = Inventor.Application;

namespace Calsavel.Tests;

/// <summary>The set-up jobs (1 to 6 of jobs.md) as the add-in joins them: started by Activate on the
/// host stand-in, driven through its buttons, its browser pane, the right-click menu and its Api.</summary>
public class SetupJobsTests
{
    /// <summary>Lets the add-in's deferred work (the browser's 60 ms queue) run until it is done.</summary>
    static void Pump(Func<bool> done)
    {
        // The deadline is measured on the wall clock. DoEvents keeps this thread's message loop
        // turning so timers and queued UI work can run, and the 20 ms sleep stops the loop from
        // spinning.
        var until = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < until) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
        // done is checked once more after the loop, so a timeout fails with this message instead
        // of letting the test go on.
        Assert.True(done(), "the add-in's deferred work did not finish");
    }

    /// <summary>The node of the add-in's pane whose label starts so.</summary>
    static BrowserNodeDefinition Node(PartDocument doc, string label)
    {
        // This is a pre-order walk, where each node comes before its own children. So First
        // returns the earliest line in tree order whose label has the prefix. For example, "Duct
        // A" matches both "Duct A" and "Duct A (copy)", and the first one in the tree wins.
        IEnumerable<BrowserNode> All(BrowserNode n) => new[] { n }.Concat(n.BrowserNodes.Cast<BrowserNode>().SelectMany(All));
        return All(doc.BrowserPanes["Calsavel.Browser"].TopNode).Select(n => n.BrowserNodeDefinition).First(d => d.Label.StartsWith(label));
    }

    /// <summary>
    /// The face number is one-based for BndClickFace. A face not on the body gives IndexOf -1,
    /// which comes out as 0.
    /// </summary>
    static int FaceNo(SurfaceBody b, Face f) => b.Faces.Cast<Face>().ToList().IndexOf(f) + 1;

    [Fact]
    public void Job1StudiesAreMadeRenamedCopiedActivatedAndDeletedFromTheBrowserAndItsMenu()
    {
        var app = Sandbox.App();
        var doc = Sandbox.NewPart(app);
        Sandbox.Box(doc, "Air", 0, 0, 0, 4, 4, 20);
        var (_, _, api) = AddInTests.Start(doc);
        // The text before the first space of the reply is kept as the study's id. Later asserts
        // compare it with Studies.ActiveId.
        string first = api.NewStudy11("Duct", "own", "Air", null).Split(' ')[0];
        var events = doc.BrowserPanes.BrowserPanesEvents;

        // "New study…" opens the new-study dialog; cancelled, it makes nothing.
        string png = System.IO.Path.Combine(Sandbox.Root, "newstudy.png");
        // With TestSnap set, the dialog saves a PNG when it shows. The file appearing is what the
        // test waits on as the sign that the dialog opened.
        GeometryDialog.TestSnap = png;
        Assert.True(events.Activate(Node(doc, "New study…")));
        Pump(() => System.IO.File.Exists(png));
        Assert.Single(Studies.All(doc));

        // A label edit from the browser takes effect through the deferred queue, so the test pumps
        // until the rename shows. An immediate assert could run before the rename is applied.
        events.LabelEdit(Node(doc, "Duct"), "Duct A");
        Pump(() => Studies.All(doc)[0].Name == "Duct A");

        // Right-click on the study's line in the environment: its four commands; Copy makes a copy, active.
        app.CommandManager.ControlDefinitions["Calsavel.Env"].Execute();
        // The study's node must be selected first; the right-click that follows passes no model
        // objects, so the node selection is what is under the pointer.
        Assert.Equal("selected", api.SelectStudyNode(first));
        var menu = app.CommandManager.UserInputEvents.RightClick(new object[0]);
        Assert.Equal(new[] { "Calsavel.StudyRename", "Calsavel.StudyCopy", "Calsavel.StudyActive", "Calsavel.StudyDelete" },
            menu.Cast<CommandControl>().Select(c => c.InternalName));
        menu["Calsavel.StudyCopy"].ControlDefinition.Execute();
        var copy = Studies.Active(doc);
        // The copy takes the original's name with " (copy)" added and becomes the active study,
        // which gives two studies in all.
        Assert.Equal(("Duct A (copy)", 2), (copy.Name, Studies.All(doc).Count));

        // Activating the original's browser line makes it active again, once the queued work has
        // run.
        events.Activate(Node(doc, "Duct A"));
        Pump(() => Studies.ActiveId(doc) == first);

        // The delete runs without a dialog. Its reply is expected to end with the original's
        // entry, starred, with runs=0, so after the copy is gone the original is the active study.
        Assert.EndsWith("*" + first + ":Duct A runs=0", api.DeleteStudyHeadless(copy.Id));
        Assert.DoesNotContain("(copy)", api.BrowserDump());
    }

    [Fact]
    public void Job2AnAssemblyIsDerivedIntoAPartWithABodyPerComponentAndTakesAStudy()
    {
        var app = Sandbox.App();
        var (_, _, api) = AddInTests.Start(Sandbox.NewPart(app));
        // Each box part is saved under a random six-character hex prefix, so runs that share
        // Sandbox.Root write different files.
        string Part(string name, double x1)
        {
            var p = Sandbox.NewPart(app);
            Sandbox.Box(p, name, 0, 0, 0, x1, 10, 10);
            string file = System.IO.Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N").Substring(0, 6) + " " + name + ".ipt");
            p.SaveAs(file, false);
            return file;
        }
        string a = Part("Block", 10), b = Part("Plate", 20);
        var asm = (AssemblyDocument)app.Documents.Add(DocumentTypeEnum.kAssemblyDocumentObject, app.FileManager.GetTemplateFile(DocumentTypeEnum.kAssemblyDocumentObject), true);
        asm.ComponentDefinition.Occurrences.AddByFile(a, 0, 0, 0);
        asm.ComponentDefinition.Occurrences.AddByFile(b, 0, 0, 30);
        string iam = System.IO.Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N").Substring(0, 6) + " pair.iam");
        asm.SaveAs(iam, false);

        // AsmDerive makes the new part the active document, which the next line reads.
        Assert.Equal("2 bodies: Solid1, Solid2", api.AsmDerive(iam));
        var part = (PartDocument)app.ActiveDocument;
        var bodies = part.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().ToList();
        Assert.Equal(30, bodies[1].RangeBox.MinPoint.Z, 9);                 // each component where it sits
        // With "auto" and no fluid body named, the study's type is ExternalAuto, and every derived
        // body is tagged Solid.
        Assert.EndsWith("· ExternalAuto", api.NewStudy11("Pair", "auto", null, null));
        Assert.All(bodies, x => Assert.Equal(BodyRole.Solid, Store.ReadBody(x)!.Role));

        // The assembly ribbon's button on unsaved changes: "Go on without" derives it all the same
        // and leaves the assembly unsaved.
        asm.ComponentDefinition.Occurrences.AddByFile(a, 0, 0, 60);
        app.ActiveDocument = asm;
        // Execute blocks inside a modal dialog, so this timer ticks on the same thread every 50
        // ms. On each tick it clicks the first of the three named buttons that a visible modal
        // form has.
        using var answer = new System.Windows.Forms.Timer { Interval = 50 };
        answer.Tick += (_, _) =>
        {
            foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList())
                Controls(f).OfType<Button>().First(b => b.Text is "Go on without" or "Derive it into a part" or "Later").PerformClick();
        };
        answer.Start();
        app.CommandManager.ControlDefinitions["Calsavel.Assembly"].Execute();
        // The derived part must be a new document, not the one from AsmDerive, and the assembly
        // must still be unsaved.
        Assert.True(app.ActiveDocument is PartDocument derived && derived != part && asm.Dirty);
    }

    [Fact]
    public void Job3TheStepNodeChecksThePartAndTheDialogsPlanStoresRolesAndType()
    {
        var app = Sandbox.App();
        var doc = Sandbox.NewPart(app);
        var air = Sandbox.Box(doc, "Air", -50, -50, 0, 150, 50, 80);
        var house = Sandbox.Box(doc, "House", 0, -10, 0, 20, 10, 15);
        var sign = Sandbox.Box(doc, "Sign", 30, 0, 0, 31, 5, 5);
        var (_, _, api) = AddInTests.Start(doc);
        Assert.EndsWith("· ExternalBox", api.NewStudy11("Wind", "own", "Air", "Sign"));
        Assert.Equal((BodyRole.Fluid, BodyRole.Solid, BodyRole.Excluded), (Store.ReadBody(air)!.Role, Store.ReadBody(house)!.Role, Store.ReadBody(sign)!.Role));
        Assert.Equal(FlowType.ExternalBox, Store.ReadFlow(doc)!.Type);

        // The step's line in the browser opens the geometry dialog with the part check.
        string png = System.IO.Path.Combine(Sandbox.Root, "step1node.png");
        GeometryDialog.TestSnap = png;
        // The step's browser label carries the fluid region and the body counts, so it is matched
        // by this exact prefix.
        Assert.True(doc.BrowserPanes.BrowserPanesEvents.Activate(Node(doc, "Geometry · fluid region Air, 2 bodies (1 excluded)")));
        Pump(() => System.IO.File.Exists(png));
    }

    [Fact]
    public void Job3TheRibbonsNewStudyDialogStoresTheFlowTypeTheChoicesMean()
    {
        var app = Sandbox.App();
        var doc = Sandbox.NewPart(app);
        Sandbox.Box(doc, "Air", -50, -50, 0, 150, 50, 80);
        Sandbox.Box(doc, "House", 0, -10, 0, 20, 10, 15);
        Sandbox.Box(doc, "Shed", 30, 0, 0, 35, 5, 5);
        var (_, addIn, _) = AddInTests.Start(doc);
        // The dialog gets the choices starting so, then its Create study; its follow-ups get Later.
        string[] choices = { };
        using var answer = new System.Windows.Forms.Timer { Interval = 50 };
        answer.Tick += (_, _) =>
        {
            foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList())
            {
                var buttons = Controls(f).OfType<Button>().ToList();
                if (buttons.FirstOrDefault(b => b.Text == "Create study") is { } go)
                {
                    // Each prefix must match exactly one radio button, or Single throws.
                    foreach (var c in choices) Controls(f).OfType<RadioButton>().Single(r => r.Text.StartsWith(c)).Checked = true;
                    go.PerformClick();
                }
                else if (buttons.FirstOrDefault(b => b.Text == "Later") is { } later) later.PerformClick();
                else f.Close();
            }
        };
        answer.Start();
        FlowType Made(params string[] chosen)
        {
            choices = chosen;
            app.CommandManager.ControlDefinitions["Calsavel.NewStudy"].Execute();
            return Store.ReadFlow(doc)!.Type;
        }
        // The choices map to flow types as follows: around plus "Calsavel shall build" gives
        // ExternalAuto, inside plus modelled fluid gives Internal, and around plus modelled fluid
        // gives ExternalBox.
        Assert.Equal(FlowType.ExternalAuto, Made("The flow around a part", "Calsavel shall build"));
        Assert.Equal(FlowType.Internal, Made("The flow inside a part", "I've modelled the fluid"));
        Assert.Equal(FlowType.ExternalBox, Made("The flow around a part", "I've modelled the fluid"));
        // Each Execute makes a new study, so the three calls leave three studies.
        Assert.Equal(3, Studies.All(doc).Count);
        addIn.Deactivate();
    }

    [Fact]
    public void Job4StepTwoAndTheRightClickQuickTypesWriteTheFaceTypes()
    {
        var app = Sandbox.App();
        var doc = Sandbox.NewPart(app);
        var air = Sandbox.Box(doc, "Air", 0, 0, 0, 4, 4, 20);
        var (_, _, api) = AddInTests.Start(doc);
        api.NewStudy11("Duct", "own", "Air", null);
        // The duct runs along z from 0 to 20. The face at z = 0 is used as the inlet, the one at z
        // = 20 as the outlet, and the one at x = 0 as a side wall.
        Face inlet = Sandbox.Side(air, 'z', 0), outlet = Sandbox.Side(air, 'z', 20), side = Sandbox.Side(air, 'x', 0);

        // Step 2: the boundaries window; a face picked in the model, its type and value, OK.
        app.CommandManager.ControlDefinitions["Calsavel.Step2"].Execute();
        Assert.NotEqual("no row", api.BndClickFace("Air", FaceNo(air, inlet)));
        Assert.StartsWith("set Inlet 3", api.BndSetCurrent("Inlet", 3));
        Assert.StartsWith("closed", api.BndOk());
        var tag = Roles.Read(inlet)!;
        Assert.Equal((Role.Inlet, 3.0), (tag.Role, tag.Value));

        // Right-click on selected faces in the environment: the quick types. Outlet… opens the
        // editor preset to Outlet; Wall (slip) is written at once.
        app.CommandManager.ControlDefinitions["Calsavel.Env"].Execute();
        // The selection is cleared before each pick, so the menu is built for this face alone.
        CommandControl Quick(Face f, string name)
        {
            doc.SelectSet.Clear(); doc.SelectSet.Select(f);
            return app.CommandManager.UserInputEvents.RightClick(new object[] { f })[name];
        }
        Quick(outlet, "Calsavel.QuickOutlet").ControlDefinition.Execute();
        // Outlet… opens the editor instead of writing the type. The test waits for the editor to
        // show the Outlet preset, and OK then stores it.
        Pump(() => api.BndEditor().Contains("type 'Outlet"));
        Assert.StartsWith("closed", api.BndOk());
        Quick(side, "Calsavel.QuickSlip").ControlDefinition.Execute();
        Assert.Equal((Role.Outlet, Role.SlipSymmetry), (Roles.Read(outlet)!.Role, Roles.Read(side)!.Role));
        // With an inlet, an outlet and a slip wall tagged, the part analyses as Ok.
        Assert.True(Study.Analyse(doc).Ok);
    }

    /// <summary>The boundary window of the duct's inlet face, as step 2 opens it and a click on the face picks it.</summary>
    static (Face inlet, BoundaryWindow w, AddInServer.Api api) InletInStep2()
    {
        var app = Sandbox.App();
        // Sandbox.Duct gives a part whose fluid body is named "Air", which the next lines look up
        // by name.
        var doc = Sandbox.Duct(app);
        var (_, _, api) = AddInTests.Start(doc);
        api.NewStudy11("Duct", "own", "Air", null);
        var air = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(b => b.Name == "Air");
        Face inlet = Sandbox.Side(air, 'z', 0);
        app.CommandManager.ControlDefinitions["Calsavel.Step2"].Execute();
        Assert.NotEqual("no row", api.BndClickFace("Air", FaceNo(air, inlet)));
        // BoundaryWindow.Current is the window that step 2 opened; the tests that follow drive it
        // directly.
        return (inlet, BoundaryWindow.Current!, api);
    }

    /// <summary>
    /// This flattens the whole control tree in pre-order, so a container comes before the controls
    /// inside it.
    /// </summary>
    static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(k => Controls(k).Prepend(k));

    /// <summary>The user's choice in a drop-down list: the entry, then the list's commit of it.</summary>
    static void Choose(Control w, string item)
    {
        // The list must be visible and hold the item; two such lists would make Single throw.
        var list = Controls(w).OfType<ComboBox>().Single(c => c.Visible && c.Items.Contains(item));
        list.SelectedItem = item;
        // Setting SelectedItem from code does not raise SelectionChangeCommitted in WinForms. The
        // protected raiser is therefore called through reflection, as a user's pick would.
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(list, new object[] { EventArgs.Empty });
    }

    [Fact]
    public void Job4AFanCurveIsTypedIntoTheBoundaryWindowsGridCellByCellAndApplied()
    {
        var (inlet, w, api) = InletInStep2();
        Choose(w, "Fan (curve)");
        var grid = Controls(w).OfType<DataGridView>().Single(g => g.Visible);
        // Each number typed into its cell, then Tab, as the user types the datasheet's points.
        var tab = typeof(DataGridView).GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        grid.CurrentCell = grid[0, 0];
        foreach (var n in new[] { "0", "300", "100", "200", "200", "0" })
        {
            grid.BeginEdit(true);
            grid.EditingControl.Text = n;
            tab.Invoke(grid, new object[] { Keys.Tab });
        }
        Assert.StartsWith("closed", api.BndOk());
        var tag = Roles.Read(inlet)!;
        Assert.Equal("fan", tag.Kind);
        // The flow is read back as Q × 3600. For example, a typed 100 m³/h is stored as 100 / 3600
        // ≈ 0.02778 per second, and × 3600 rounded to six places gives 100 again.
        Assert.Equal(new[] { (0.0, 300.0), (100.0, 200.0), (200.0, 0.0) }, tag.FanCurve.Select(p => (Math.Round(p.Q * 3600, 6), p.Dp)));   // m³/h, Pa
    }

    [Fact]
    public void Job4TheDirectionListShowsTheVectorsBoxOrStartsThePickOfAnEdgeAxisOrPlane()
    {
        var (inlet, w, api) = InletInStep2();
        var dir = Controls(w).OfType<ComboBox>().Single(c => c.Items.Contains("Vector (x, y, z)"));
        // The vector's text box sits in the same row of the list's TableLayoutPanel, which is how
        // it is found.
        var ed = (TableLayoutPanel)dir.Parent;
        var vec = Controls(ed).OfType<TextBox>().Single(t => ed.GetRow(t) == ed.GetRow(dir));
        Choose(w, "Vector (x, y, z)");
        Assert.True(vec.Visible);
        vec.Text = "0, 0.6, 0.8";
        Controls(w).OfType<Button>().Single(b => b.Visible && b.Text == "Apply").PerformClick();
        // The typed "0, 0.6, 0.8" is stored without its spaces as "0,0.6,0.8"; its length is
        // already 1, since 0.36 + 0.64 = 1.
        Assert.Equal("0,0.6,0.8", Roles.Read(inlet)!.Dir);

        Choose(w, "Along an edge, axis or plane…");
        // The pick choice shows a hint instead of the box. BndClose then shuts the window without
        // Apply.
        Assert.StartsWith("dir · Click a straight edge", api.BndHint());
        api.BndClose();
    }

    [Fact]
    public void Job4ARightClickOnAFaceOffersTheQuickTypesAndNoStaleFaceIsTagged()
    {
        var app = Sandbox.App();
        var doc = Sandbox.NewPart(app);
        var air = Sandbox.Box(doc, "Air", 0, 0, 0, 4, 4, 20);
        var (_, addIn, api) = AddInTests.Start(doc);
        api.NewStudy11("Duct", "own", "Air", null);
        Face inlet = Sandbox.Side(air, 'z', 0), outlet = Sandbox.Side(air, 'z', 20), side = Sandbox.Side(air, 'x', 0);
        app.CommandManager.ControlDefinitions["Calsavel.Env"].Execute();
        // As the host does: the pointer over a face preselects it, a click goes to the interaction
        // that runs, a right-click opens the menu on the part's selection.
        var ie = app.CommandManager.ActiveInteraction!.SelectEvents;
        CommandControls RightClick(Face f)
        {
            // Hover preselects the face. The menu is then built from the document's SelectSet, as
            // the host builds it.
            ie.Hover(f, f.PointOnFace);
            return app.CommandManager.UserInputEvents.RightClick(doc.SelectSet.Cast<object>().ToList());
        }
        try
        {
            // A menu over a face, left without a choice; a click on another face: the ribbon tags that one.
            Assert.Contains(RightClick(outlet).Cast<CommandControl>(), c => c.InternalName == "Calsavel.QuickWall");
            // A left click on another face goes to the running interaction. The ribbon's QuickWall
            // then tags that face, and the face of the abandoned menu stays untagged.
            ie.Pick(inlet, inlet.PointOnFace);
            app.CommandManager.ControlDefinitions["Calsavel.QuickWall"].Execute();
            Assert.Equal((Role.Wall, null), (Roles.Read(inlet)?.Role, Roles.Read(outlet)?.Role));

            // The next face's menu tags that face, not the one just tagged.
            RightClick(side)["Calsavel.QuickSlip"].ControlDefinition.Execute();
            Assert.Equal((Role.SlipSymmetry, Role.Wall), (Roles.Read(side)?.Role, Roles.Read(inlet)?.Role));
        }
        finally { addIn.Deactivate(); }
    }

    [Fact]
    public void Job4AClickOnAFaceRightAfterEnteringTheEnvironmentShowsItsFaceBar()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        var (_, addIn, _) = AddInTests.Start(doc);
        // The host's collections are one-based, so SurfaceBodies[1] is the duct's first body.
        var inlet = Sandbox.Side(doc.ComponentDefinition.SurfaceBodies[1], 'z', 0);
        app.CommandManager.ControlDefinitions["Calsavel.Env"].Execute();
        try
        {
            // The host hands a click on the part to the interaction that runs.
            app.CommandManager.ActiveInteraction!.SelectEvents.Pick(inlet, inlet.PointOnFace);
            // The face bar must be visible right after the first click, with nothing else done in
            // between.
            Assert.Contains(System.Windows.Forms.Application.OpenForms.OfType<FaceBar>(), b => b.Visible);
        }
        finally { addIn.Deactivate(); }
    }

    [Fact]
    public void Job5AFanOnAWorkPlaneIsKeptInThePartAndShownInTheBrowser()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        // The work plane is offset 10 from the third base plane. The next test shows such a plane
        // crossing the duct.
        var plane = doc.ComponentDefinition.WorkPlanes.AddByPlaneAndOffset(doc.ComponentDefinition.WorkPlanes[3], 10.0);
        var (_, _, api) = AddInTests.Start(doc);
        api.NewStudy11("Duct", "own", "Air", null);
        string png = System.IO.Path.Combine(Sandbox.Root, "innerfan.png");
        Assert.Contains("selected " + plane.Name + " · blows Toward the outlet", api.InnerFanDialogSnap(plane.Name, png));
        // The curve string holds two points, separated by ';', with each point's two numbers
        // joined by ':'.
        Assert.StartsWith("Fan inside on " + plane.Name, api.InnerFanSet(plane.Name, 1, "0:200;0.01:0"));
        var fan = Assert.Single(InnerFans.Read(doc));
        // The browser's line for the fan must equal InnerFans.Line with false, so both read the
        // same stored fan.
        Assert.Equal(InnerFans.Line(doc, fan, false), Node(doc, "Fan inside on").Label);
    }

    [Fact]
    public void Job6TheFluidStepStoresItsFlowAndSimSettingsAndTheBrowserShowsThemDone()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        var (_, _, api) = AddInTests.Start(doc);
        api.NewStudy11("Duct", "own", "Air", null);
        // Before the fluid is confirmed, the browser marks the step "[sug] ▶". After ConfirmFluid
        // it shows "[done]".
        Assert.Contains("[sug] ▶ Fluid & flow", api.BrowserDump());
        Assert.Equal("ok", api.ConfirmFluid());
        Assert.True(Store.ReadFlow(doc)!.MediumSet);
        Assert.Contains("[done] Fluid & flow", api.BrowserDump());
        Assert.StartsWith("laminar → runs laminar", api.SetTurbulence("laminar"));
        Assert.Equal("laminar", Store.ReadSim(doc)!.Turbulence);
    }

    // ---- the rules the jobs rest on --------------------------------------------------------

    [Fact]
    public void ACopyKeepsItsOwnSettingsAndADeletedStudysIdAndNameAreNotGivenAgain()
    {
        var doc = Sandbox.NewPart(Sandbox.App());
        var air = Sandbox.Box(doc, "Air", 0, 0, 0, 4, 4, 20);
        var s1 = Studies.Create(doc, "", "");
        Store.WriteBody(air, new BodyTag { Role = BodyRole.Fluid });
        Store.WriteFlow(doc, new FlowSettings { Type = FlowType.Internal });
        var copy = Studies.Duplicate(doc, s1.Id);
        Assert.Equal(("Study 1 (copy)", copy.Id), (copy.Name, Studies.ActiveId(doc)));
        Assert.Equal((BodyRole.Fluid, FlowType.Internal), (Store.ReadBody(air)!.Role, Store.ReadFlow(doc)!.Type));
        // These writes go to the copy, which is active. Switching back to s1 restores s1's own
        // body role and flow type.
        Store.WriteBody(air, new BodyTag { Role = BodyRole.Excluded });
        Store.WriteFlow(doc, new FlowSettings { Type = FlowType.ExternalAuto });
        Studies.SetActive(doc, s1.Id);
        Assert.Equal((BodyRole.Fluid, FlowType.Internal), (Store.ReadBody(air)!.Role, Store.ReadFlow(doc)!.Type));

        Studies.Rename(doc, copy.Id, "study 1");                 // names are unique whatever the case
        // "study 1" clashes with "Study 1" even though the case differs, so the rename gets "
        // (2)".
        Assert.Equal("study 1 (2)", Studies.All(doc)[1].Name);
        Studies.Delete(doc, s1.Id);                               // the active one: the next becomes active
        Assert.Equal(copy.Id, Studies.ActiveId(doc));
        Assert.Equal((BodyRole.Excluded, FlowType.ExternalAuto), (Store.ReadBody(air)!.Role, Store.ReadFlow(doc)!.Type));
        // Ids are not reused. s1 and s2 were made, and after s1's delete the next id is still s3.
        Assert.Equal("s3", Studies.Create(doc, "", "").Id);
        Studies.Delete(doc, "s3"); Studies.Delete(doc, copy.Id);
        Assert.False(Studies.HasAny(doc));
    }

    [Fact]
    public void ThePartCheckOfAWindBoxWantsAClosedBoxAroundTheSolids()
    {
        var doc = Sandbox.NewPart(Sandbox.App());
        var house = Sandbox.Box(doc, "House", 0, 0, 0, 10, 10, 10);
        // A single body fails the box type's body count, while Internal raises no issue for it.
        Assert.Equal("'my own box' needs a fluid body + at least one solid body (found 1)",
            Assert.Single(Steps.PartIssues(new List<SurfaceBody> { house }, FlowType.ExternalBox)));
        Assert.Empty(Steps.PartIssues(new List<SurfaceBody> { house }, FlowType.Internal));
        var shed = Sandbox.Box(doc, "Shed", 20, 0, 0, 30, 10, 10);
        // Two solids with neither enclosing the other give one "no body encloses" issue.
        Assert.StartsWith("no body encloses", Assert.Single(Steps.PartIssues(new List<SurfaceBody> { house, shed }, FlowType.ExternalBox)));
        var tube = Sandbox.Pipe(doc, "Air", 40, 60);
        Assert.Equal("fluid domain 'Air' is not a box with 6 flat outer faces (v0.1 limitation)",
            Assert.Single(Steps.PartIssues(new List<SurfaceBody> { tube, house }, FlowType.ExternalBox)));
        var box = Sandbox.Box(doc, "Box", -50, -50, -5, 50, 50, 60);
        // Once a large box body surrounds the others, the list has no issue left.
        Assert.Empty(Steps.PartIssues(new List<SurfaceBody> { box, house, shed, tube }, FlowType.ExternalBox));
    }

    [Fact]
    public void TheFanDialogMarksAPlaneThatMissesTheFlowAndThePreviewCutsTheDuct()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        var def = doc.ComponentDefinition;
        var inside = def.WorkPlanes.AddByPlaneAndOffset(def.WorkPlanes[3], 10.0);
        var past = def.WorkPlanes.AddByPlaneAndOffset(def.WorkPlanes[3], 30.0);
        var (_, _, api) = AddInTests.Start(doc);
        // 0.0016 m² is what a 4 cm × 4 cm cut gives, in square metres. The plane past the duct
        // cuts nothing, so CutOf gives null.
        Assert.Equal(0.0016, FanPreview.CutOf(doc, new InnerFan { Plane = inside.Name })!.A, 9);
        Assert.Null(FanPreview.CutOf(doc, new InnerFan { Plane = past.Name }));
        // The downstream sign is 1 for the plane that crosses the flow and 0 for the one that
        // misses it.
        Assert.Equal(1, InnerFans.DownstreamSign(doc, inside.Name, null));
        Assert.Equal(0, InnerFans.DownstreamSign(doc, past.Name, null));
        string png = System.IO.Path.Combine(Sandbox.Root, "fanpast.png");
        Assert.Contains($"selected {past.Name}   (does not cross the flow) · blows Along the plane's normal (+)", api.InnerFanDialogSnap(past.Name, png));
    }

    [Fact]
    public void AutomaticTurbulenceFollowsTheReynoldsNumberAndHeatWaitsForItsEdition()
    {
        var app = Sandbox.App();
        (string, bool) Auto(double speed) { var t = Turb.Suggest(Study.Analyse(Sandbox.Duct(app, speed))); return (t.Key, t.Transitional); }
        Assert.Equal(("laminar", false), Auto(0.05));       // Re ≈ 150 in the 4 cm duct
        Assert.Equal(("sst", true), Auto(1));               // Re ≈ 3 000: transitional
        Assert.Equal(("sst", false), Auto(5));
        var fast = Study.Analyse(Sandbox.Duct(app, 5));
        // A laminar choice at the 5 m/s Reynolds number gives a contradiction message, and sst
        // gives none.
        Assert.StartsWith("Laminar at Re", Turb.Contradiction("laminar", fast));
        Assert.Null(Turb.Contradiction("sst", fast));

        // Heat chosen where this edition has none: kept in the part, not run.
        var doc = Sandbox.Duct(app);
        var (_, _, api) = AddInTests.Start(doc);
        // This stores heat settings with a limit of 80 °C before the fluid is confirmed.
        api.HeatSetup(true, true, false, 80);
        api.ConfirmFluid();
        var flow = Store.ReadFlow(doc)!;
        // HeatOn must follow this build's Edition.Heat, while HeatStored keeps the user's choice
        // and LimitC keeps 80.
        Assert.Equal((Edition.Heat, true, 80.0), (flow.HeatOn, flow.HeatStored, flow.LimitC));
    }
}
