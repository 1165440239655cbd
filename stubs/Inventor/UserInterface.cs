// Stand-in for the CAD host's user interface objects: command definitions, ribbons, browser panes,
// dockable windows, selection and interaction events. They keep their state in memory so that a
// plain host window (stubs/Host) and the tests can show and drive them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    public sealed partial class View { }
    public sealed partial class HighlightSet { }
    public sealed partial class ButtonDefinition { }
    public sealed partial class CommandControl { }
    public sealed partial class CommandControls { }
    public sealed partial class RadialMarkingMenu { }
    public sealed partial class MiniToolbar { }
    public sealed partial class MiniToolbarControl { }
    public sealed partial class MiniToolbarButton { }
    public sealed partial class MiniToolbarTextBox { }
    public sealed partial class BrowserPane { }
    public sealed partial class BrowserNode { }
    public sealed partial class BrowserNodeDefinition { }
    public sealed partial class ClientNodeResource { }
    public sealed partial class BrowserPanesEvents { }
    public sealed partial class DockableWindow { }
    public sealed partial class InteractionEvents { }
    public sealed partial class SelectEvents { }
    public sealed partial class GraphicsNode { }
    public sealed partial class GraphicsDataSets { }
    public delegate void BrowserPanesSink_OnBrowserNodeGetDisplayObjectsEventHandler(BrowserNodeDefinition node, ref ObjectCollection objects, NameValueMap context, ref HandlingCodeEnum handlingCode);
    public delegate void BrowserPanesSink_OnBrowserNodeActivateEventHandler(object browserNodeDefinition, NameValueMap context, out HandlingCodeEnum handlingCode);
    public delegate void BrowserPanesSink_OnBrowserNodeLabelEditEventHandler(object browserNodeDefinition, string label, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);
    public delegate void BrowserPanesSink_OnBrowserNodeDeleteEntryEventHandler(object browserNodeDefinition, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode);
}
