// Stand-in for the CAD host's program (not the host): it creates the Inventor stand-in's
// Application, opens the part named on the command line (or a new part), loads the add-in and
// calls Activate, then shows a plain window: the ribbon as buttons, the browser pane as a tree,
// the part's bodies, faces and edges as a pickable list, and New/Open/Save part and Open assembly.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using Application = Inventor.Application;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        var app = new Application();
        var window = new HostWindow(app);
        app.MainFrameHWND = window.Handle.ToInt32();
        if (args.Length > 0) app.Documents.Open(System.IO.Path.GetFullPath(args[0]));
        else app.Documents.Add(DocumentTypeEnum.kPartDocumentObject);
        var addIn = new Calsavel.AddInServer();
        addIn.Activate(new ApplicationAddInSite(app), true);
        window.FormClosed += (s, e) => addIn.Deactivate();
        System.Windows.Forms.Application.Run(window);
    }
}

sealed class HostWindow : Form
{
    private readonly Application app;
    private readonly TabControl ribbon = new() { Dock = DockStyle.Top, Height = 110 };
    private readonly ComboBox paneBox = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TreeView browser = new() { Dock = DockStyle.Fill, LabelEdit = true, HideSelection = false };
    private readonly TreeView model = new() { Dock = DockStyle.Fill, HideSelection = false };
    private readonly Panel dock = new() { Dock = DockStyle.Right, Width = 0 };
    private readonly StatusStrip status = new();
    private readonly ToolStripStatusLabel statusText = new();
    private readonly Timer tick = new() { Interval = 500 };
    private string shownRibbon = "", shownPane = "", shownModel = "";
    private PartDocument shownDoc;

    public HostWindow(Application app)
    {
        this.app = app;
        Text = "CAD host (stand-in)";
        Size = new Size(1300, 850);
        var menu = new MenuStrip();
        var file = new ToolStripMenuItem("File");
        file.DropDownItems.Add("New part", null, (s, e) => app.Documents.Add(DocumentTypeEnum.kPartDocumentObject));
        file.DropDownItems.Add("Open part…", null, (s, e) => OpenFile("Parts|*.ipt|All files|*.*"));
        file.DropDownItems.Add("Open assembly…", null, (s, e) => OpenFile("Assemblies|*.iam|All files|*.*"));
        file.DropDownItems.Add("Save", null, (s, e) => Try(() => { if (string.IsNullOrEmpty(app.ActiveDocument?.FullFileName)) SaveAs(); else app.ActiveDocument.Save(); }));
        file.DropDownItems.Add("Save as…", null, (s, e) => Try(SaveAs));
        file.DropDownItems.Add("Exit", null, (s, e) => Close());
        menu.Items.Add(file);
        status.Items.Add(statusText);

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 420 };
        split.Panel1.Controls.Add(browser);
        split.Panel1.Controls.Add(paneBox);
        split.Panel2.Controls.Add(model);
        split.Panel2.Controls.Add(new Label { Dock = DockStyle.Top, Text = "The part: click picks, Ctrl+click adds, double-click and right-click as in the graphics window", Height = 20 });
        Controls.Add(split); Controls.Add(dock); Controls.Add(ribbon); Controls.Add(menu); Controls.Add(status);
        MainMenuStrip = menu;

        ribbon.SelectedIndexChanged += (s, e) =>
        {
            foreach (RibbonTab t in Tabs()) t.Active = ribbon.SelectedTab?.Tag == t;
        };
        paneBox.SelectedIndexChanged += (s, e) => { if (paneBox.SelectedItem is PaneItem p && Part() is { } d && d.BrowserPanes.ActivePane != p.Pane) p.Pane.Activate(); };
        browser.NodeMouseDoubleClick += (s, e) => Try(() => Events()?.Activate(Def(e.Node)));
        browser.AfterSelect += (s, e) => Try(() => { if (e.Node.Tag is BrowserNode n) n.DoSelect(); });
        browser.NodeMouseClick += (s, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            browser.SelectedNode = e.Node;
            Try(() => { if (e.Node.Tag is BrowserNode n) n.DoSelect(); Menu(new List<object>(), e.Location, browser); });
        };
        browser.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete && browser.SelectedNode != null) Try(() => Events()?.DeleteEntry(Def(browser.SelectedNode))); };
        browser.AfterLabelEdit += (s, e) => { if (e.Label != null) Try(() => Events()?.LabelEdit(Def(e.Node), e.Label)); e.CancelEdit = true; };
        model.NodeMouseClick += (s, e) =>
        {
            if (e.Node.Tag == null) return;
            model.SelectedNode = e.Node;
            // The pointer is over it: preselected before the click, as in the graphics window.
            Try(() => app.CommandManager.ActiveInteraction?.SelectEvents.Hover(e.Node.Tag, At(e.Node.Tag)));
            if (e.Button == MouseButtons.Right) { Try(() => Menu(Part()?.SelectSet.Cast<object>().ToList() ?? new List<object>(), e.Location, model)); return; }
            Try(() => Pick(e.Node.Tag, (ModifierKeys & Keys.Control) != 0));
        };
        model.NodeMouseDoubleClick += (s, e) => { if (e.Node.Tag != null) Try(() => app.CommandManager.UserInputEvents.DoubleClick(new[] { e.Node.Tag }, At(e.Node.Tag))); };
        model.NodeMouseHover += (s, e) => Try(() => app.CommandManager.ActiveInteraction?.SelectEvents.Hover(e.Node.Tag, At(e.Node.Tag)));
        tick.Tick += (s, e) => Sync();
        tick.Start();
    }

    private static void Try(Action a)
    {
        try { a(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "CAD host (stand-in)"); }
    }

    /// <summary>
    /// Only a part document is taken here, so with an assembly open the browser and the model list
    /// stay empty, although Inventor shows a browser for assemblies too.
    /// </summary>
    private PartDocument Part() => app.ActiveDocument as PartDocument;
    private BrowserPanesEvents Events() => Part()?.BrowserPanes.BrowserPanesEvents;
    private static BrowserNodeDefinition Def(TreeNode n) => (n?.Tag as BrowserNode)?.BrowserNodeDefinition;
    /// <summary>
    /// Faces report a point on the face, edges their start vertex and anything else the origin,
    /// never the spot under the pointer as a pick in Inventor's graphics window does.
    /// </summary>
    private static Inventor.Point At(object o) => o is Face f ? f.PointOnFace : o is Edge e ? e.StartVertex.Point : new Inventor.Point(0, 0, 0);

    private IEnumerable<RibbonTab> Tabs()
    {
        // Any document that is neither an assembly nor a part, a drawing among them, falls to the
        // ZeroDoc ribbon here, although Inventor has a Drawing ribbon of its own.
        string name = app.ActiveDocument is AssemblyDocument ? "Assembly" : app.ActiveDocument is PartDocument ? "Part" : "ZeroDoc";
        return app.UserInterfaceManager.Ribbons[name].RibbonTabs.Cast<RibbonTab>().Where(t => t.Visible);
    }

    /// <summary>A pick in the graphics window: to the running interaction, else the selection.</summary>
    private void Pick(object o, bool add)
    {
        var at = At(o);
        var ie = app.CommandManager.ActiveInteraction;
        if (ie != null) { ie.SelectEvents.Pick(o, at, add); return; }
        var doc = app.ActiveDocument;
        if (!add) doc.SelectSet.Clear();
        doc.SelectSet.Select(o);
        app.CommandManager.UserInputEvents.Selected(new[] { o }, at);
    }

    /// <summary>The context menu: the radial menu's event, then the linear menu's entries.</summary>
    private void Menu(List<object> selected, System.Drawing.Point where, Control over)
    {
        var controls = app.CommandManager.UserInputEvents.RightClick(selected);
        var strip = new ContextMenuStrip();
        foreach (CommandControl c in controls)
        {
            if (c.IsSeparator) { strip.Items.Add(new ToolStripSeparator()); continue; }
            var def = c.ControlDefinition;
            strip.Items.Add(c.DisplayName, null, (s, e) => Try(def.Execute)).Enabled = def.Enabled;
        }
        if (strip.Items.Count > 0) strip.Show(over, where);
    }

    private void OpenFile(string filter)
    {
        using var d = new OpenFileDialog { Filter = filter };
        if (d.ShowDialog(this) == DialogResult.OK) Try(() => app.Documents.Open(d.FileName));
    }

    private void SaveAs()
    {
        using var d = new SaveFileDialog { Filter = app.ActiveDocument is AssemblyDocument ? "Assemblies|*.iam" : "Parts|*.ipt" };
        if (d.ShowDialog(this) == DialogResult.OK) app.ActiveDocument.SaveAs(d.FileName, false);
    }

    /// <summary>What the stand-in holds, shown again wherever it changed: all of it for another document.</summary>
    private void Sync()
    {
        statusText.Text = app.StatusBarText;
        Text = "CAD host (stand-in) — " + (app.ActiveDocument?.DisplayName ?? "no document") + (app.ActiveDocument?.Dirty == true ? " *" : "");
        var tabs = Tabs().ToList();
        string r = string.Join("|", tabs.Select(t => t.InternalName + ":" + string.Join(",", t.RibbonPanels.Cast<RibbonPanel>().SelectMany(p => p.CommandControls.Cast<CommandControl>()).Select(c => c.InternalName))));
        if (r != shownRibbon) { shownRibbon = r; BuildRibbon(tabs); }
        foreach (TabPage page in ribbon.TabPages)
        {
            if (page.Tag is RibbonTab t && t.Active && ribbon.SelectedTab != page) ribbon.SelectedTab = page;
            foreach (var b in page.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()))
                if (b.Tag is ButtonDefinition def)
                {
                    b.Enabled = def.Enabled;
                    b.BackColor = def.Pressed ? Color.LightSteelBlue : SystemColors.Control;
                    b.Image = def.StandardIcon as Image ?? (def.StandardIcon as Icon)?.ToBitmap();
                }
        }
        var doc = Part();
        bool other = doc != shownDoc; shownDoc = doc;
        string panes = doc == null ? "" : string.Join("|", doc.BrowserPanes.Cast<BrowserPane>().Select(p => p.InternalName + p.Visible)) + ">" + doc.BrowserPanes.ActivePane?.InternalName
            + "#" + Describe(doc.BrowserPanes.ActivePane?.TopNode);
        if (panes != shownPane || other) { shownPane = panes; BuildBrowser(doc); }
        string m = doc == null ? "" : string.Join("|", doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().Select(b => b.Name + b.Faces.Count + b.Visible));
        if (m != shownModel || other) { shownModel = m; BuildModel(doc); }
        // Every dockable window's children go into the one panel on the right, 320 wide, whatever
        // docking state the window asks for, whereas Inventor lets these windows float or dock on
        // any side.
        foreach (DockableWindow w in app.UserInterfaceManager.DockableWindows)
            foreach (long h in w.Children)
                if (Control.FromHandle(new IntPtr(h)) is Control c && c.Parent != dock)
                {
                    if (c is Form f) { f.TopLevel = false; f.FormBorderStyle = FormBorderStyle.None; }
                    c.Dock = DockStyle.Fill; dock.Controls.Add(c); dock.Width = 320; c.Show();
                }
        dock.Visible = app.UserInterfaceManager.DockableWindows.Cast<DockableWindow>().Any(w => w.Visible && w.Children.Count > 0);
    }

    private static string Describe(BrowserNode n) => n == null ? "" :
        n.BrowserNodeDefinition.Label + "(" + string.Join(",", n.BrowserNodes.Cast<BrowserNode>().Select(Describe)) + ")";

    private void BuildRibbon(List<RibbonTab> tabs)
    {
        ribbon.TabPages.Clear();
        foreach (var t in tabs)
        {
            var page = new TabPage(t.DisplayName) { Tag = t };
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
            foreach (RibbonPanel p in t.RibbonPanels)
            {
                row.Controls.Add(new Label { Text = p.DisplayName + ":", AutoSize = true, Padding = new Padding(6, 8, 0, 0) });
                // Only controls whose definition is a button become buttons, so combo boxes,
                // galleries and the other ribbon controls Inventor offers do not appear.
                foreach (CommandControl c in p.CommandControls)
                    if (c.ControlDefinition is ButtonDefinition def)
                    {
                        var b = new Button { Text = def.DisplayName, Tag = def, AutoSize = true, TextImageRelation = TextImageRelation.ImageAboveText, Height = 70 };
                        b.Click += (s, e) => Try(def.Execute);
                        new ToolTip().SetToolTip(b, def.DescriptionText ?? "");
                        row.Controls.Add(b);
                    }
            }
            page.Controls.Add(row);
            ribbon.TabPages.Add(page);
        }
    }

    private sealed class PaneItem { public BrowserPane Pane; public override string ToString() => Pane.Name; }

    private void BuildBrowser(PartDocument doc)
    {
        paneBox.Items.Clear(); browser.Nodes.Clear();
        if (doc == null) return;
        foreach (BrowserPane p in doc.BrowserPanes)
            if (p.Visible) { var i = new PaneItem { Pane = p }; paneBox.Items.Add(i); if (p == doc.BrowserPanes.ActivePane) paneBox.SelectedItem = i; }
        void Add(TreeNodeCollection into, BrowserNode n)
        {
            var t = into.Add(n.BrowserNodeDefinition.Label); t.Tag = n; t.ToolTipText = n.BrowserNodeDefinition.ToolTipText;
            foreach (BrowserNode c in n.BrowserNodes) Add(t.Nodes, c);
            if (n.Expanded) t.Expand();
        }
        if (doc.BrowserPanes.ActivePane?.TopNode is { } top) Add(browser.Nodes, top);
        browser.ShowNodeToolTips = true;
    }

    private void BuildModel(PartDocument doc)
    {
        model.Nodes.Clear();
        if (doc == null) return;
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            var bn = model.Nodes.Add(b.Name + (b.Visible ? "" : " (hidden)")); bn.Tag = b;
            int i = 0;
            foreach (Face f in b.Faces)
            {
                var fn = bn.Nodes.Add($"Face {++i} · {f.SurfaceType.ToString().Substring(1).Replace("Surface", "")} · {f.Evaluator.Area:0.##} cm²"); fn.Tag = f;
                int k = 0;
                foreach (Edge e in f.Edges) { var en = fn.Nodes.Add($"Edge {++k} · {e.CurveType.ToString().Substring(1).Replace("Curve", "")}"); en.Tag = e; }
            }
        }
        foreach (WorkPlane w in doc.ComponentDefinition.WorkPlanes) model.Nodes.Add(w.Name).Tag = w;
        foreach (WorkAxis w in doc.ComponentDefinition.WorkAxes) model.Nodes.Add(w.Name).Tag = w;
    }
}
