// Stand-in for the CAD host's user interface objects: command definitions, ribbons, browser panes,
// dockable windows, highlight sets, selection and interaction events and client graphics. They
// keep their state in memory; the plain host window (stubs/Host) shows them and raises their
// events, and so can a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    public enum ShiftStateEnum { kShiftStateNone = 0, kShiftDown = 1, kCtrlDown = 2, kAltDown = 4 }
    public enum ButtonDisplayEnum { kDisplayTextInLearningMode, kAlwaysDisplayText, kNoTextWithIcon }

    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap context);
    public delegate void ApplicationEventsSink_OnActivateDocumentEventHandler(_Document documentObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);
    public delegate void ApplicationEventsSink_OnSaveDocumentEventHandler(_Document documentObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);
    public delegate void ApplicationEventsSink_OnCloseDocumentEventHandler(_Document documentObject, string fullDocumentName, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);
    public delegate void ApplicationEventsSink_OnDocumentChangeEventHandler(_Document documentObject, EventTimingEnum beforeOrAfter, CommandTypesEnum reasonsForChange, NameValueMap context, out HandlingCodeEnum handlingCode);
    public delegate void UserInputEventsSink_OnRadialMarkingMenuEventHandler(ObjectsEnumerator selectedEntities, SelectionDeviceEnum selectionDevice, RadialMarkingMenu radialMenu, NameValueMap additionalInfo);
    public delegate void UserInputEventsSink_OnLinearMarkingMenuEventHandler(ObjectsEnumerator selectedEntities, SelectionDeviceEnum selectionDevice, CommandControls linearMenu, NameValueMap additionalInfo);
    public delegate void UserInputEventsSink_OnDoubleClickEventHandler(ObjectsEnumerator selectedEntities, SelectionDeviceEnum selectionDevice, MouseButtonEnum button, ShiftStateEnum shiftKeys, Point modelPosition, Point2d viewPosition, View view, NameValueMap additionalInfo, out HandlingCodeEnum handlingCode);
    public delegate void UserInputEventsSink_OnSelectEventHandler(ObjectsEnumerator justSelectedEntities, ref ObjectCollection moreSelectedEntities, SelectionDeviceEnum selectionDevice, Point modelPosition, Point2d viewPosition, View view);
    public delegate void SelectEventsSink_OnSelectEventHandler(ObjectsEnumerator justSelectedEntities, SelectionDeviceEnum selectionDevice, Point modelPosition, Point2d viewPosition, View view);
    public delegate void SelectEventsSink_OnPreSelectEventHandler(ref object preSelectEntity, out bool doHighlight, ref ObjectCollection morePreSelectEntities, SelectionDeviceEnum selectionDevice, Point modelPosition, Point2d viewPosition, View view);
    public delegate void SelectEventsSink_OnStopPreSelectEventHandler(Point modelPosition, Point2d viewPosition, View view);
    public delegate void InteractionEventsSink_OnTerminateEventHandler();
    public delegate void KeyboardEventsSink_OnKeyPressEventHandler(int keyASCII);
    public delegate void MiniToolbarButtonSink_OnClickEventHandler(NameValueMap context);
    public delegate void MiniToolbarSink_OnOKEventHandler();
    public delegate void MiniToolbarSink_OnCancelEventHandler();
    public delegate void BrowserPanesSink_OnBrowserNodeGetDisplayObjectsEventHandler(BrowserNodeDefinition browserNodeDefinition, ref ObjectCollection objects, NameValueMap context, ref HandlingCodeEnum handlingCode);
    public delegate void BrowserPanesSink_OnBrowserNodeActivateEventHandler(object browserNodeDefinition, NameValueMap context, out HandlingCodeEnum handlingCode);
    public delegate void BrowserPanesSink_OnBrowserNodeLabelEditEventHandler(object browserNodeDefinition, string label, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);
    public delegate void BrowserPanesSink_OnBrowserNodeDeleteEntryEventHandler(object browserNodeDefinition, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);

    // ---- commands and the ribbon ----------------------------------------------------------

    public partial class ControlDefinition
    {
        internal ControlDefinitions Owner;
        public string DisplayName { get; set; }
        public string InternalName { get; internal set; }
        public string DescriptionText { get; set; }
        public string ToolTipText { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Does nothing here, whereas in the host Execute runs the command the definition stands
        /// for; in this file only ButtonDefinition overrides it.
        /// </summary>
        public virtual void Execute() { }
        public void Delete() => Owner.List.Remove(this);
    }

    public sealed partial class ButtonDefinition : ControlDefinition
    {
        public object StandardIcon { get; set; }
        public object LargeIcon { get; set; }
        public bool Pressed { get; set; }
        public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;
        public override void Execute() { if (Enabled) OnExecute?.Invoke(new NameValueMap()); }
    }

    public sealed partial class ControlDefinitions : Items<ControlDefinition>
    {
        public ControlDefinition this[string internalName] => List.FirstOrDefault(d => d.InternalName == internalName) ?? throw new ArgumentException("No control definition " + internalName);
        /// <summary>
        /// The classification, client id and button display arguments are not kept, unlike the
        /// host, which uses them for the command's category and for how its button is shown.
        /// </summary>
        public ButtonDefinition AddButtonDefinition(string displayName, string internalName, CommandTypesEnum classification, object clientId = null,
            string descriptionText = "", string toolTipText = "", object standardIcon = null, object largeIcon = null, ButtonDisplayEnum buttonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode)
        {
            if (List.Any(d => d.InternalName == internalName)) throw new ArgumentException("Control definition exists: " + internalName);
            var b = new ButtonDefinition { Owner = this, DisplayName = displayName, InternalName = internalName, DescriptionText = descriptionText, ToolTipText = toolTipText, StandardIcon = standardIcon, LargeIcon = largeIcon };
            List.Add(b);
            return b;
        }
    }

    public sealed partial class CommandControl
    {
        internal CommandControls Owner;
        public ControlDefinition ControlDefinition { get; internal set; }
        public string InternalName { get; internal set; }
        public string DisplayName => ControlDefinition?.DisplayName ?? InternalName;
        public bool IsSeparator { get; internal set; }
        public void Delete() => Owner.List.Remove(this);
    }

    public sealed partial class CommandControls : Items<CommandControl>
    {
        public CommandControl this[string internalName] => List.First(c => c.InternalName == internalName);
        int IndexOf(string target, bool before) { int i = List.FindIndex(c => c.InternalName == target); return i < 0 ? List.Count : before ? i : i + 1; }
        /// <summary>
        /// useLargeIcon and showText are not kept, unlike the host, which draws the button
        /// according to them.
        /// </summary>
        public CommandControl AddButton(ButtonDefinition def, bool useLargeIcon = false, bool showText = true, string targetControlInternalName = "", bool insertBeforeTargetControl = false)
        {
            var c = new CommandControl { Owner = this, ControlDefinition = def, InternalName = def.InternalName };
            List.Insert(IndexOf(targetControlInternalName, insertBeforeTargetControl), c);
            return c;
        }
        public CommandControl AddSeparator(string targetControlInternalName = "", bool insertBeforeTargetControl = false)
        {
            var c = new CommandControl { Owner = this, IsSeparator = true, InternalName = "separator" };
            List.Insert(IndexOf(targetControlInternalName, insertBeforeTargetControl), c);
            return c;
        }
    }

    public sealed partial class RadialMarkingMenu { public CommandControls Controls { get; } = new CommandControls(); }

    public sealed partial class RibbonPanel
    {
        internal RibbonPanels Owner;
        public string DisplayName { get; set; }
        public string InternalName { get; internal set; }
        public bool Visible { get; set; } = true;
        public CommandControls CommandControls { get; } = new CommandControls();
        public void Delete() => Owner.List.Remove(this);
    }

    public sealed partial class RibbonPanels : Items<RibbonPanel>
    {
        public RibbonPanel this[string internalName] => List.FirstOrDefault(p => p.InternalName == internalName) ?? throw new ArgumentException("No panel " + internalName);
        /// <summary>
        /// The client id and the target panel arguments are ignored and each new panel goes at the
        /// end, unlike the host, which places it before or after the named target panel.
        /// </summary>
        public RibbonPanel Add(string displayName, string internalName, string clientId, string targetPanelInternalName = "", bool insertBeforeTargetPanel = false)
        {
            var p = new RibbonPanel { Owner = this, DisplayName = displayName, InternalName = internalName };
            List.Add(p);
            return p;
        }
    }

    public sealed partial class RibbonTab
    {
        internal RibbonTabs Owner;
        public string DisplayName { get; set; }
        public string InternalName { get; internal set; }
        public bool Active { get; set; }
        public bool Visible { get; set; } = true;
        public RibbonPanels RibbonPanels { get; } = new RibbonPanels();
        public void Delete() => Owner.List.Remove(this);
    }

    public sealed partial class RibbonTabs : Items<RibbonTab>
    {
        public RibbonTab this[string internalName] => List.FirstOrDefault(t => t.InternalName == internalName) ?? throw new ArgumentException("No tab " + internalName);
        /// <summary>
        /// The client id, the target tab arguments and contextual are ignored and each new tab goes
        /// at the end, unlike the host, which places it next to the named target and can make it
        /// contextual.
        /// </summary>
        public RibbonTab Add(string displayName, string internalName, string clientId, string targetTabInternalName = "", bool insertBeforeTargetTab = false, bool contextual = false)
        {
            var t = new RibbonTab { Owner = this, DisplayName = displayName, InternalName = internalName };
            List.Add(t);
            return t;
        }
    }

    public sealed partial class Ribbon
    {
        public string InternalName { get; internal set; }
        public RibbonTabs RibbonTabs { get; } = new RibbonTabs();
    }

    public sealed partial class Ribbons : Items<Ribbon>
    {
        internal Ribbons()
        {
            // Only these four ribbons exist, and only Part and Assembly get tabs, just the two
            // below, so the RibbonTabs indexer throws ArgumentException for any other built-in tab
            // name, unlike the host, which has many more built-in tabs.
            foreach (var n in new[] { "ZeroDoc", "Part", "Assembly", "Drawing" }) List.Add(new Ribbon { InternalName = n });
            // The host's own tabs that add-ins put their entries on.
            foreach (var r in List.Skip(1).Take(2)) { r.RibbonTabs.Add("3D Model", "id_TabModel", "").Active = true; r.RibbonTabs.Add("Environments", "id_TabEnvironments", ""); }
        }
        public Ribbon this[string internalName] => List.First(r => r.InternalName == internalName);
    }

    public sealed partial class DockableWindow
    {
        internal DockableWindows Owner;
        public string InternalName { get; internal set; }
        public string Title { get; set; }
        public bool Visible { get; set; }
        public DockingStateEnum DockingState { get; set; } = DockingStateEnum.kFloat;
        public DockingStateEnum DisabledDockingStates { get; set; }
        /// <summary>The window handles the add-in put in this pane.</summary>
        public List<long> Children { get; } = new List<long>();
        public int MinWidth { get; private set; }
        public int MinHeight { get; private set; }
        /// <summary>
        /// Only records the handle, unlike the host, which makes that window a child of the pane
        /// and shows it there.
        /// </summary>
        public void AddChild(long hwnd) => Children.Add(hwnd);
        public void SetMinimumSize(int height, int width) { MinHeight = height; MinWidth = width; }
        public void Delete() => Owner.List.Remove(this);
    }

    public sealed partial class DockableWindows : Items<DockableWindow>
    {
        public DockableWindow this[string internalName] => List.First(w => w.InternalName == internalName);
        public DockableWindow Add(string clientId, string internalName, string title)
        {
            if (List.Any(w => w.InternalName == internalName)) throw new ArgumentException("Dockable window exists: " + internalName);
            var w = new DockableWindow { Owner = this, InternalName = internalName, Title = title };
            List.Add(w);
            return w;
        }
    }

    public sealed partial class UserInterfaceManager
    {
        public Ribbons Ribbons { get; } = new Ribbons();
        public DockableWindows DockableWindows { get; } = new DockableWindows();
        public bool ShowMarkingMenu { get; set; } = true;
    }

    // ---- events ----------------------------------------------------------------------------

    public sealed partial class ApplicationEvents
    {
        public event ApplicationEventsSink_OnActivateDocumentEventHandler OnActivateDocument;
        public event ApplicationEventsSink_OnSaveDocumentEventHandler OnSaveDocument;
        public event ApplicationEventsSink_OnCloseDocumentEventHandler OnCloseDocument;
        public event ApplicationEventsSink_OnDocumentChangeEventHandler OnDocumentChange;
        internal void Activated(_Document d) { foreach (var t in new[] { EventTimingEnum.kBefore, EventTimingEnum.kAfter }) OnActivateDocument?.Invoke(d, t, new NameValueMap(), out _); }
        internal void Saving(_Document d, EventTimingEnum t) => OnSaveDocument?.Invoke(d, t, new NameValueMap(), out _);
        internal void Closing(_Document d, EventTimingEnum t) => OnCloseDocument?.Invoke(d, d.FullFileName, t, new NameValueMap(), out _);
        /// <summary>
        /// Every change is reported as a shape edit, whatever caused it, unlike the host, which
        /// passes the kind of command that made the change.
        /// </summary>
        internal void Changed(_Document d) { foreach (var t in new[] { EventTimingEnum.kBefore, EventTimingEnum.kAfter }) OnDocumentChange?.Invoke(d, t, CommandTypesEnum.kShapeEditCmdType, new NameValueMap(), out _); }
    }

    public sealed partial class UserInputEvents
    {
        public event UserInputEventsSink_OnRadialMarkingMenuEventHandler OnRadialMarkingMenu;
        public event UserInputEventsSink_OnLinearMarkingMenuEventHandler OnLinearMarkingMenu;
        public event UserInputEventsSink_OnDoubleClickEventHandler OnDoubleClick;
        public event UserInputEventsSink_OnSelectEventHandler OnSelect;

        /// <summary>A right click in the graphics window: the radial menu, then the context menu the host shows.</summary>
        public CommandControls RightClick(IEnumerable<object> selected, SelectionDeviceEnum device = SelectionDeviceEnum.kGraphicsWindowSelection)
        {
            var sel = new ObjectsEnumerator(selected);
            OnRadialMarkingMenu?.Invoke(sel, device, new RadialMarkingMenu(), new NameValueMap());
            var menu = new CommandControls();
            OnLinearMarkingMenu?.Invoke(sel, device, menu, new NameValueMap());
            return menu;
        }

        public HandlingCodeEnum DoubleClick(IEnumerable<object> selected, Point at, ShiftStateEnum shift = ShiftStateEnum.kShiftStateNone)
        {
            var h = HandlingCodeEnum.kEventNotHandled;
            // The view is null and the view position (0, 0), unlike the host, which passes the
            // graphics window's view and the cursor position.
            OnDoubleClick?.Invoke(new ObjectsEnumerator(selected), SelectionDeviceEnum.kGraphicsWindowSelection, MouseButtonEnum.kLeftMouseButton, shift, at, new Point2d(0, 0), null, new NameValueMap(), out h);
            return h;
        }

        public void Selected(IEnumerable<object> just, Point at)
        {
            var more = new ObjectCollection();
            OnSelect?.Invoke(new ObjectsEnumerator(just), ref more, SelectionDeviceEnum.kGraphicsWindowSelection, at, new Point2d(0, 0), null);
        }
    }

    public sealed partial class SelectEvents
    {
        internal readonly List<SelectionFilterEnum> Filters = new List<SelectionFilterEnum>();
        public bool SingleSelectEnabled { get; set; }
        public bool WindowSelectEnabled { get; set; }
        public ObjectsEnumerator SelectedEntities => new ObjectsEnumerator(Selected);
        internal readonly List<object> Selected = new List<object>();
        public event SelectEventsSink_OnSelectEventHandler OnSelect;
        public event SelectEventsSink_OnPreSelectEventHandler OnPreSelect;
        public event SelectEventsSink_OnStopPreSelectEventHandler OnStopPreSelect;
        public void AddSelectionFilter(SelectionFilterEnum filter) => Filters.Add(filter);
        public void ClearSelectionFilter() => Filters.Clear();
        public void ResetSelections() => Selected.Clear();

        /// <summary>Whether the filters let this object be picked.</summary>
        public bool Accepts(object o) => Filters.Count == 0 || Filters.Any(f =>
            f == SelectionFilterEnum.kPartFaceFilter ? o is Face
            : f == SelectionFilterEnum.kPartEdgeFilter ? o is Edge
            : f == SelectionFilterEnum.kPartEdgeLinearFilter ? o is Edge e && e.CurveType == CurveTypeEnum.kLineSegmentCurve
            : f == SelectionFilterEnum.kWorkAxisFilter ? o is WorkAxis
            : f == SelectionFilterEnum.kWorkPlaneFilter && o is WorkPlane);

        /// <summary>A pick in the graphics window: kept, then reported.</summary>
        public void Pick(object o, Point at, bool add = false)
        {
            if (!Accepts(o)) return;
            if (!add || SingleSelectEnabled) Selected.Clear();
            Selected.Add(o);
            // As with the other events here, the view is null and the view position (0, 0), where
            // the host passes the real view and cursor position.
            OnSelect?.Invoke(new ObjectsEnumerator(new[] { o }), SelectionDeviceEnum.kGraphicsWindowSelection, at, new Point2d(0, 0), null);
        }

        public bool Hover(object o, Point at)
        {
            bool hl = false; var more = new ObjectCollection();
            if (o == null) { OnStopPreSelect?.Invoke(at, new Point2d(0, 0), null); return false; }
            OnPreSelect?.Invoke(ref o, out hl, ref more, SelectionDeviceEnum.kGraphicsWindowSelection, at, new Point2d(0, 0), null);
            return hl;
        }
    }

    public sealed partial class KeyboardEvents
    {
        public event KeyboardEventsSink_OnKeyPressEventHandler OnKeyPress;
        public void Press(int ascii) => OnKeyPress?.Invoke(ascii);
    }

    public sealed partial class InteractionEvents
    {
        internal CommandManager Owner;
        public string Name { get; set; }
        public string StatusBarText { get; set; }
        public bool Running { get; private set; }
        public SelectEvents SelectEvents { get; } = new SelectEvents();
        public KeyboardEvents KeyboardEvents { get; } = new KeyboardEvents();
        public InteractionGraphics InteractionGraphics { get; } = new InteractionGraphics();
        public event InteractionEventsSink_OnTerminateEventHandler OnTerminate;
        /// <summary>Starting one ends any other that runs, as the host does.</summary>
        public void Start() { foreach (var o in Owner.Running.ToList()) if (o != this) o.Stop(); Running = true; Owner.Running.Add(this); }
        public void Stop() { if (!Running) return; Running = false; Owner.Running.Remove(this); OnTerminate?.Invoke(); }
    }

    public sealed partial class InteractionGraphics { }

    public partial class MiniToolbarControl
    {
        internal MiniToolbarControls Owner;
        public string InternalName { get; internal set; }
        public string DisplayName { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public void Delete() => Owner.List.Remove(this);
    }

    public sealed partial class MiniToolbarButton : MiniToolbarControl
    {
        public string ToolTipText { get; set; }
        public event MiniToolbarButtonSink_OnClickEventHandler OnClick;
        public void Click() { if (Enabled && Visible) OnClick?.Invoke(new NameValueMap()); }
    }

    public sealed partial class MiniToolbarTextBox : MiniToolbarControl { public string Text { get; set; } = ""; }

    public sealed partial class MiniToolbarControls : Items<MiniToolbarControl>
    {
        T Add<T>(T c) where T : MiniToolbarControl { c.Owner = this; List.Add(c); return c; }
        /// <summary>
        /// The icons are not kept, unlike the host, which shows them on the button.
        /// </summary>
        public MiniToolbarButton AddButton(string internalName, string displayName, string toolTipText = "", object standardIcon = null, object largeIcon = null) =>
            Add(new MiniToolbarButton { InternalName = internalName, DisplayName = displayName, ToolTipText = toolTipText });
        public MiniToolbarControl AddLabel(string internalName, string displayName, string toolTipText = "") => Add(new MiniToolbarControl { InternalName = internalName, DisplayName = displayName });
        public MiniToolbarTextBox AddTextBox(string internalName, string text, string toolTipText = "") => Add(new MiniToolbarTextBox { InternalName = internalName, Text = text });
        public MiniToolbarControl AddNewLine() => Add(new MiniToolbarControl { InternalName = "newline" });
    }

    public sealed partial class MiniToolbar
    {
        public MiniToolbarControls Controls { get; } = new MiniToolbarControls();
        public Point2d Position { get; set; }
        public bool Visible { get; set; }
        public bool ShowOK { get; set; }
        public bool ShowApply { get; set; }
        public bool ShowCancel { get; set; }
        public event MiniToolbarSink_OnOKEventHandler OnOK;
        public event MiniToolbarSink_OnCancelEventHandler OnCancel;
        /// <summary>
        /// Only hides the toolbar, which stays usable afterwards, unlike the host's Delete, which
        /// removes it.
        /// </summary>
        public void Delete() { Visible = false; }
    }

    public sealed partial class CommandManager
    {
        public ControlDefinitions ControlDefinitions { get; } = new ControlDefinitions();
        public UserInputEvents UserInputEvents { get; } = new UserInputEvents();
        internal readonly List<InteractionEvents> Running = new List<InteractionEvents>();
        /// <summary>The interaction that gets the graphics window's picks: the last one started.</summary>
        public InteractionEvents ActiveInteraction => Running.LastOrDefault();
        public InteractionEvents CreateInteractionEvents() => new InteractionEvents { Owner = this };
        public MiniToolbar CreateMiniToolbar() => new MiniToolbar();
    }

    // ---- browser panes ----------------------------------------------------------------------

    public sealed partial class ClientNodeResource
    {
        public string ClientId { get; internal set; }
        public int ResourceId { get; internal set; }
        public object Icon { get; internal set; }
    }

    public sealed partial class ClientNodeResources : Items<ClientNodeResource>
    {
        public ClientNodeResource ItemById(string clientId, int resourceId) =>
            List.FirstOrDefault(r => r.ClientId == clientId && r.ResourceId == resourceId) ?? throw new ArgumentException("No resource " + resourceId);
        public ClientNodeResource Add(string clientId, int resourceId, object icon)
        {
            var r = new ClientNodeResource { ClientId = clientId, ResourceId = resourceId, Icon = icon };
            List.Add(r);
            return r;
        }
    }

    public sealed partial class BrowserNodeDefinition
    {
        public string Label { get; set; }
        public int Id { get; internal set; }
        public ClientNodeResource Icon { get; set; }
        public BrowserNodeDisplayStateEnum DisplayState { get; set; }
        public string ToolTipText { get; set; }
    }

    public sealed partial class BrowserNodes : Items<BrowserNode> { }

    public sealed partial class BrowserNode
    {
        internal BrowserPane Pane; internal BrowserNode ParentNode;
        public BrowserNodeDefinition BrowserNodeDefinition { get; internal set; }
        public BrowserNodes BrowserNodes { get; } = new BrowserNodes();
        public bool Expanded { get; set; }
        public bool Selected { get; set; }
        public bool Visible { get; set; } = true;
        public BrowserNode AddChild(BrowserNodeDefinition def)
        {
            var n = new BrowserNode { Pane = Pane, ParentNode = this, BrowserNodeDefinition = def };
            BrowserNodes.List.Add(n);
            return n;
        }
        public void Delete() => ParentNode?.BrowserNodes.List.Remove(this);
        public void DoSelect() { foreach (var n in Pane.AllNodes()) n.Selected = false; Selected = true; }
        public void EnsureVisible() { for (var p = ParentNode; p != null; p = p.ParentNode) p.Expanded = true; }
    }

    public partial class BrowserPane
    {
        internal BrowserPanes Owner;
        public string Name { get; set; }
        public string InternalName { get; internal set; }
        public bool Visible { get; set; } = true;
        public bool BuiltIn { get; internal set; }
        public BrowserNode TopNode { get; internal set; }
        public void Activate() => Owner.ActivePane = this;
        /// <summary>
        /// Update and Refresh do nothing here, whereas in the host they redraw the pane from its
        /// nodes.
        /// </summary>
        public void Update() { }
        public void Refresh() { }
        public void Delete() { Owner.List.Remove(this); if (Owner.ActivePane == this) Owner.ActivePane = Owner.List.FirstOrDefault(); }
        internal IEnumerable<BrowserNode> AllNodes()
        {
            var stack = new Stack<BrowserNode>(); if (TopNode != null) stack.Push(TopNode);
            while (stack.Count > 0) { var n = stack.Pop(); yield return n; foreach (BrowserNode c in n.BrowserNodes) stack.Push(c); }
        }
    }

    public sealed partial class BrowserPaneObject : BrowserPane { }

    public sealed partial class BrowserPanesEvents
    {
        public event BrowserPanesSink_OnBrowserNodeGetDisplayObjectsEventHandler OnBrowserNodeGetDisplayObjects;
        public event BrowserPanesSink_OnBrowserNodeActivateEventHandler OnBrowserNodeActivate;
        public event BrowserPanesSink_OnBrowserNodeLabelEditEventHandler OnBrowserNodeLabelEdit;
        public event BrowserPanesSink_OnBrowserNodeDeleteEntryEventHandler OnBrowserNodeDeleteEntry;

        /// <summary>A double click on a node: true when the add-in handled it.</summary>
        public bool Activate(BrowserNodeDefinition def) { var h = HandlingCodeEnum.kEventNotHandled; OnBrowserNodeActivate?.Invoke(def, new NameValueMap(), out h); return h != HandlingCodeEnum.kEventNotHandled; }
        public void LabelEdit(BrowserNodeDefinition def, string label)
        {
            foreach (var t in new[] { EventTimingEnum.kBefore, EventTimingEnum.kAfter }) OnBrowserNodeLabelEdit?.Invoke(def, label, t, new NameValueMap(), out _);
        }
        /// <summary>The Delete key on a node: false when the add-in cancelled it.</summary>
        public bool DeleteEntry(BrowserNodeDefinition def)
        {
            var h = HandlingCodeEnum.kEventNotHandled;
            OnBrowserNodeDeleteEntry?.Invoke(def, EventTimingEnum.kBefore, new NameValueMap(), out h);
            if (h == HandlingCodeEnum.kEventCanceled) return false;
            OnBrowserNodeDeleteEntry?.Invoke(def, EventTimingEnum.kAfter, new NameValueMap(), out h);
            return true;
        }
        /// <summary>What the node stands for in the model, to highlight when it is selected.</summary>
        public ObjectCollection DisplayObjects(BrowserNodeDefinition def)
        {
            var objs = new ObjectCollection(); var h = HandlingCodeEnum.kEventNotHandled;
            OnBrowserNodeGetDisplayObjects?.Invoke(def, ref objs, new NameValueMap(), ref h);
            return objs;
        }
    }

    public sealed partial class BrowserPanes : Items<BrowserPane>
    {
        private int nextId = 1;
        internal BrowserPanes(PartDocument doc)
        {
            var model = new BrowserPane { Owner = this, Name = "Model", InternalName = "PmDefault", BuiltIn = true };
            model.TopNode = new BrowserNode { Pane = model, BrowserNodeDefinition = new BrowserNodeDefinition { Label = "Part" } };
            List.Add(model);
            ActivePane = model;
        }
        public BrowserPane ActivePane { get; internal set; }
        public BrowserPane this[string name] => List.FirstOrDefault(p => p.Name == name || p.InternalName == name) ?? throw new ArgumentException("No pane " + name);
        public ClientNodeResources ClientNodeResources { get; } = new ClientNodeResources();
        public BrowserPanesEvents BrowserPanesEvents { get; } = new BrowserPanesEvents();
        public BrowserNodeDefinition CreateBrowserNodeDefinition(string label, int id, ClientNodeResource icon) =>
            new BrowserNodeDefinition { Label = label, Id = id, Icon = icon };
        public BrowserPane AddTreeBrowserPane(string name, string internalName, BrowserNodeDefinition topNodeDefinition)
        {
            var p = new BrowserPaneObject { Owner = this, Name = name, InternalName = internalName };
            p.TopNode = new BrowserNode { Pane = p, BrowserNodeDefinition = topNodeDefinition };
            List.Add(p);
            return p;
        }
    }

    // ---- highlight sets and views -------------------------------------------------------------

    public sealed partial class HighlightSet : Items<object>
    {
        private readonly PartDocument doc;
        internal HighlightSet(PartDocument doc) { this.doc = doc; }
        public RgbColor Color { get; set; }
        public void AddItem(object o) { if (!List.Contains(o)) List.Add(o); }
        public void Remove(object o) => List.Remove(o);
        public void Clear() => List.Clear();
        public void Delete() { List.Clear(); doc.HighlightSets.Remove(this); }
    }

    public sealed partial class Camera
    {
        public Point Eye { get; set; } = new Point(100, 100, 100);
        public Point Target { get; set; } = new Point(0, 0, 0);
        public UnitVector UpVector { get; set; } = new UnitVector(0, 0, 1);
        public double Width { get; set; } = 200;
        public double Height { get; set; } = 150;
        public void GetExtents(out double width, out double height) { width = Width; height = Height; }
        public void SetExtents(double width, double height) { Width = width; Height = height; }
        /// <summary>
        /// Apply and Fit do nothing: Eye, Target and the extents change only when set, unlike the
        /// host, where Apply moves the view to the camera and Fit frames the model.
        /// </summary>
        public void Apply() { }
        public void Fit() { }
    }

    public sealed partial class View
    {
        public Camera Camera { get; } = new Camera();
        public int Width { get; set; } = 1200;
        public int Height { get; set; } = 800;
        /// <summary>
        /// Update and Fit do nothing here, whereas the host redraws the view and, for Fit, frames
        /// the model.
        /// </summary>
        public void Update() { }
        public void Fit(bool transition = true) { }
    }

    // ---- client graphics (kept, not drawn) ---------------------------------------------------

    public sealed partial class GraphicsCoordinateSet { public double[] Coordinates { get; private set; } = new double[0]; public void PutCoordinates(ref double[] xyz) => Coordinates = (double[])xyz.Clone(); public int Count => Coordinates.Length / 3; }
    public sealed partial class GraphicsColorSet { internal readonly Dictionary<int, (byte R, byte G, byte B)> Colors = new Dictionary<int, (byte, byte, byte)>(); public void Add(int index, byte red, byte green, byte blue) => Colors[index] = (red, green, blue); public int Count => Colors.Count; }

    public sealed partial class GraphicsDataSets
    {
        internal GraphicsDataSetsCollection Owner;
        public string ClientId { get; internal set; }
        internal readonly List<object> Sets = new List<object>();
        /// <summary>
        /// The id argument is not stored, here and in CreateColorSet, unlike the host, where each
        /// data set keeps the id it was created with.
        /// </summary>
        public GraphicsCoordinateSet CreateCoordinateSet(int id) { var s = new GraphicsCoordinateSet(); Sets.Add(s); return s; }
        public GraphicsColorSet CreateColorSet(int id) { var s = new GraphicsColorSet(); Sets.Add(s); return s; }
        public void Delete() => Owner.List.Remove(this);
    }

    public sealed partial class GraphicsDataSetsCollection : Items<GraphicsDataSets>
    {
        public GraphicsDataSets this[string clientId] => List.First(d => d.ClientId == clientId);
        public GraphicsDataSets AddNonTransacting(string clientId) { var d = new GraphicsDataSets { Owner = this, ClientId = clientId }; List.Add(d); return d; }
    }

    public partial class GraphicsPrimitive
    {
        public GraphicsCoordinateSet CoordinateSet { get; set; }
        public GraphicsColorSet ColorSet { get; set; }
        public ColorBindingEnum ColorBinding { get; set; }
        public int DepthPriority { get; set; }
        public bool BurnThrough { get; set; }
        public double LineWeight { get; set; } = 1;
    }

    public sealed partial class LineGraphics : GraphicsPrimitive { }
    public sealed partial class TriangleGraphics : GraphicsPrimitive { }

    public sealed partial class GraphicsNode
    {
        internal readonly List<GraphicsPrimitive> Primitives = new List<GraphicsPrimitive>();
        public int Id { get; internal set; }
        public bool Visible { get; set; } = true;
        public LineGraphics AddLineGraphics() { var g = new LineGraphics(); Primitives.Add(g); return g; }
        public TriangleGraphics AddTriangleGraphics() { var g = new TriangleGraphics(); Primitives.Add(g); return g; }
    }

    public sealed partial class ClientGraphics : IEnumerable
    {
        internal ClientGraphicsCollection Owner;
        internal readonly List<GraphicsNode> Nodes = new List<GraphicsNode>();
        public string ClientId { get; internal set; }
        public GraphicsNode AddNode(int id) { var n = new GraphicsNode { Id = id }; Nodes.Add(n); return n; }
        public void Delete() => Owner.List.Remove(this);
        public IEnumerator GetEnumerator() => Nodes.GetEnumerator();
    }

    public sealed partial class ClientGraphicsCollection : Items<ClientGraphics>
    {
        public ClientGraphics this[string clientId] => List.First(g => g.ClientId == clientId);
        public ClientGraphics AddNonTransacting(string clientId) { var g = new ClientGraphics { Owner = this, ClientId = clientId }; List.Add(g); return g; }
    }
}
