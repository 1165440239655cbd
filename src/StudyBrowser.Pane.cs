using Inventor;

namespace Calsavel;

public sealed partial class StudyBrowser
{
    /// <summary>
    /// Bring this part's tree in line with its studies: the pane and its handlers are made on
    /// first use, the nodes are made again when the lines change, and otherwise only the labels,
    /// icons and looks that differ are written. A part without a study has no tree.
    /// </summary>
    public void Refresh(PartDocument doc)
    {
        if (doc == null || rebuilding) return;
        if (!Studies.HasAny(doc))
        {
            if (panes.TryGetValue(doc, out var gone))
            {
                try { gone.Pane.Delete(); } catch { /* already gone with the part */ }
                Forget(doc);
            }
            return;
        }
        rebuilding = true;
        try
        {
            EnsureIcons(doc);
            var rows = Model(doc);
            var flat = Flatten(rows).ToList();
            string structure = string.Join("\n", flat.Select(r => r.Key));
            if (!panes.TryGetValue(doc, out var ps)) ps = Connect(doc);
            if (ps.Structure != structure) Build(doc, ps, rows, structure);
            foreach (var r in flat)
            {
                string look = r.Label + "|" + r.Icon + "|" + r.Look + "|" + r.Tip;
                if (!ps.ByKey.TryGetValue(r.Key, out var def) || (ps.Labels.TryGetValue(r.Key, out var was) && was == look)) continue;
                try
                {
                    if (def.Label != r.Label) def.Label = r.Label;
                    def.Icon = Res(doc, r.Icon);
                    Style(def, r);
                    ps.Labels[r.Key] = look;
                }
                catch { /* a node that no longer answers is made again on the next change */ }
            }
            FixTitle(doc);
        }
        finally { rebuilding = false; }
    }

    /// <summary>The pane for this part, with the four handlers stored on it.</summary>
    private PaneState Connect(PartDocument doc)
    {
        var (id, top) = NewDef(doc, TitleOf(doc), "logo");
        var ps = new PaneState
        {
            Pane = doc.BrowserPanes.AddTreeBrowserPane(TitleOf(doc), "Calsavel.Browser", (BrowserNodeDefinition)top),
            Events = doc.BrowserPanes.BrowserPanesEvents,
        };
        ps.ById[id] = new Node { Kind = "logo" };
        ps.Act = (object def, NameValueMap ctx, out HandlingCodeEnum h) =>
        {
            h = HandlingCodeEnum.kEventNotHandled;
            if (Find(doc, def) is not { } n || n.Kind == "logo") return;
            h = HandlingCodeEnum.kEventHandled;
            // Deferred: the activation rebuilds the pane, which must not happen inside its own callback.
            Later(() => Activate(doc, n));
        };
        ps.Edit = (object def, string label, EventTimingEnum t, NameValueMap ctx, out HandlingCodeEnum h) =>
        {
            h = HandlingCodeEnum.kEventNotHandled;
            if (t != EventTimingEnum.kAfter || Find(doc, def) is not { Kind: "study" } n || string.IsNullOrWhiteSpace(label)) return;
            Later(() => { Tx(doc, "rename study", () => Studies.Rename(doc, n.StudyId, label)); Changed(doc); });
        };
        ps.Del = (object def, EventTimingEnum t, NameValueMap ctx, out HandlingCodeEnum h) =>
        {
            h = HandlingCodeEnum.kEventNotHandled;
            if (Find(doc, def) is not { Kind: "study" } n) return;
            // The host's delete is refused: the study goes through the add-in's own question.
            h = HandlingCodeEnum.kEventCanceled;
            if (t == EventTimingEnum.kBefore) Later(() => DeleteStudy(doc, n.StudyId));
        };
        ps.Disp = (BrowserNodeDefinition def, ref ObjectCollection objs, NameValueMap ctx, ref HandlingCodeEnum h) =>
        {
            if (Find(doc, def) is not { Kind: "bnd" } n || RowByKey(n.BKey) is not { } r) return;
            foreach (var f in r.Faces) objs.Add(f);
            h = HandlingCodeEnum.kEventHandled;
        };
        ps.Events.OnBrowserNodeActivate += ps.Act;
        ps.Events.OnBrowserNodeLabelEdit += ps.Edit;
        ps.Events.OnBrowserNodeDeleteEntry += ps.Del;
        ps.Events.OnBrowserNodeGetDisplayObjects += ps.Disp;
        panes[doc] = ps;
        return ps;
    }

    /// <summary>The nodes made again, under the pane's top node, in the rows' order.</summary>
    private void Build(PartDocument doc, PaneState ps, List<Row> rows, string structure)
    {
        foreach (BrowserNode n in ps.Pane.TopNode.BrowserNodes.Cast<BrowserNode>().ToList())
            try { n.Delete(); } catch { }
        var top = ps.ById.FirstOrDefault(k => k.Value.Kind == "logo");
        ps.ById.Clear(); ps.ByKey.Clear(); ps.NodeByKey.Clear(); ps.Labels.Clear();
        ps.ById[top.Key] = top.Value;
        void Add(BrowserNode parent, Row r)
        {
            var (id, d) = NewDef(doc, r.Label, r.Icon);
            var def = (BrowserNodeDefinition)d;
            ps.ById[id] = r.Node;
            ps.ByKey[r.Key] = def;
            Style(def, r);
            var node = parent.AddChild(def);
            ps.NodeByKey[r.Key] = node;
            foreach (var k in r.Kids) Add(node, k);
            // The active study opens; a closed row stays folded.
            node.Expanded = r.Kids.Count > 0 && !r.Closed && (r.Look == "active" || r.Node?.Kind != "study");
        }
        foreach (var r in rows) Add(ps.Pane.TopNode, r);
        ps.Pane.TopNode.Expanded = true;
        ps.Structure = structure;
    }
}
