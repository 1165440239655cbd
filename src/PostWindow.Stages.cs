/*
 * Builds the result, explore and figure-arrangement tab pages of the post-processing window, adds
 * them to the tab control and keeps the study's saved 3D views in a JSON file in the study folder.
 * BuildStages creates the controls and their handlers once. StagesForRun then reloads the view
 * store whenever the study folder changes and refills both view lists and the outline. Every edit
 * (tick, rename, delete, move, leave out, caption) changes the shared SavedView objects in store,
 * writes them with SaveStore and refills the lists. The filling flag is set during each refill so
 * the lists' own change events don't write back half-built state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;
/// <summary>The screen behind "③ Study results and report". Shows the run's results
/// page ready to use, the quality checks, and a quick-start for the parameter study.
/// </summary>
public sealed partial class PostWindow : Form
{
    public string GeometryResult { get; private set; }

    /// <summary>
    /// Lays out each page as a one-column TableLayoutPanel, so each control added lands in the next
    /// row. The pages are then added to tabs in a fixed order, and the NextBar stage numbers depend
    /// on that order.
    /// </summary>
    void BuildStages()
    {
        // ---------- Page ③ Study results and report: what the run gave. It opens with the
        // tiles and the verdict, then the parameter study, the AI review and the measurement,
        // then the chart, the checks, and ends with the next step.
        var r1 = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(Ui.Px(6)),
        };
        // Row styles are added in batches as the controls are placed. Rows beyond the styled ones
        // take the panel's default style.
        for (var i = 0; i < 7; i++)
            r1.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The results page is taller than the window, so it scrolls instead of squeezing its rows.
        r1.AutoScroll = true;
        r1.Dock = DockStyle.Fill;
        r1.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        r1.Controls.Add(tiles);
        r1.Controls.Add(verdict);
        for (var i = 0; i < 3; i++)
            r1.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The panel itself is passed in so the parameter-study controls land between the verdict
        // and the AI review.
        BuildParam(r1);
        r1.Controls.Add(aiRev);
        r1.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        measureBox = BuildMeasure();
        r1.Controls.Add(measureBox);

        // A click does nothing until a chart image has been loaded into the picture box.
        pathPic.Click += (_, _) => { if (pathPic.Image != null) OpenFile(pathFile); };
        tip.SetToolTip(pathPic, "The flow sweep or the parameter study: the pressure drop of each case against its flow, and the fitted system curve Δp = a·Q². Click to open it full size.");
        r1.Controls.Add(pathPic);

        var compareBtn = new LinkLabel { Text = "Compare this run with another (A vs B)…", AutoSize = true, Margin = new Padding(0, 2, 0, 4) };
        compareBtn.LinkClicked += (_, _) => Guard(() => CompareWindow.Open(doc));
        r1.Controls.Add(compareBtn);

        // An empty, margin-free label takes one row as a spacer before the quality checks.
        r1.Controls.Add(new Label { Text = "", AutoSize = true, Margin = new Padding(0) });

        // The quality checks, under the charts.
        qualityHost.Dock = DockStyle.None;
        qualityHost.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        qualityHost.Height = Ui.Px(320);
        r1.Controls.Add(qualityHost);

        r1.Controls.Add(NextBar("Next: Explore and pick the report's pictures ›", 1));
        // FitResult runs on every layout pass of the panel, so it sees each resize and each change
        // of content.
        r1.Layout += new StageHandlers { window = this, r1 = r1 }.FitResult;
        resultPage.Controls.Add(r1);

        // ---------- Page ② Explore: the cut and the views of the study ----------
        var explore = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(Ui.Px(6)) };
        for (var i = 0; i < 7; i++)
            explore.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // This percent row takes whatever height the auto-sized rows leave.
        explore.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        explore.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        explore.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var explTitle = new Label { AutoSize = true, Font = new Font("Segoe UI", 9.5f),
            Text = "Turn, cut and colour the 3D view, then ＋ Add this view to the report." };
        explore.Controls.Add(Info.Labelled(explTitle, "explore"));

        var cutPanel = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill,
            BackColor = Card.Soft, Padding = new Padding(Ui.Px(10), Ui.Px(6), Ui.Px(10), Ui.Px(8)),
            Margin = new Padding(0, Ui.Px(8), 0, Ui.Px(4)),
        };
        cutPanel.Controls.Add(Card.Caption("Cut from Inventor"));
        var pickRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        // The button's caption holds the pick state: while it reads "Pick" a click starts a pick,
        // otherwise it finishes the one in progress.
        pickBtn.Click += (_, _) => { if (pickBtn.Text.Equals("Pick")) StartPick(); else FinishPick(); };
        // Cancelling also clears the status and refills the plane choices, so no half-made pick
        // stays on screen.
        pickCancel.Click += (_, _) => { StopPick(null); pickStatus.Text = ""; FillPlanes(); };
        tip.SetToolTip(pickBtn, "Then click in Inventor: a work plane, a flat face, one or two cylindrical faces (or work axes), or three vertices / work points. Something already selected is used at once.");
        var aboutCut = Info.Mark("cutFromInventor");
        aboutCut.Margin = new Padding(Ui.Px(4), Ui.Px(7), 0, 0);
        pickRow.Controls.Add(pickBtn);
        pickRow.Controls.Add(pickCancel);
        pickRow.Controls.Add(aboutCut);
        cutPanel.Controls.Add(pickRow);
        pickStatus.MaximumSize = new Size(Ui.Px(540), 0);
        cutPanel.Controls.Add(pickStatus);
        planesRow.Margin = new Padding(0, Ui.Px(4), 0, 0);
        cutPanel.Controls.Add(planesRow);
        explore.Controls.Add(cutPanel);
        // Fills the plane choices once at build time, before any pick.
        FillPlanes();

        var addBtn = new Button { Text = "Add to the report…", AutoSize = true };
        var keepBtn = new Button { Text = "Save view…", AutoSize = true };
        var pngBtn = new Button { Text = "Save as PNG…", AutoSize = true };
        var copyBtn = new Button { Text = "Copy to clipboard", AutoSize = true };
        addBtn.Click += (_, _) => AddView(toReport: true);
        keepBtn.Click += (_, _) => SaveCurrentView();
        // The task is discarded, so the click handler returns at once. The flag selects the
        // clipboard (true) or a PNG file (false), as the two tooltips describe.
        pngBtn.Click += (_, _) => _ = GuardAsync(() => SavePicture(false));
        copyBtn.Click += (_, _) => _ = GuardAsync(() => SavePicture(true));
        tip.SetToolTip(addBtn, "Names this view, keeps it with the study and makes it a figure in the report (③ sets the order and the captions).");
        tip.SetToolTip(keepBtn, "Saved with the study, not in the report; tick it in the list below to add it.");
        tip.SetToolTip(pngBtn, "A 3840 × 2160 picture of the 3D view as it is now, with the legend, a title and a caption, saved to the report folder.");
        tip.SetToolTip(copyBtn, "The same picture on the clipboard: paste it into Word, PowerPoint or an e-mail.");
        explore.Controls.Add(ChipRow("This view:", new[] { addBtn, keepBtn }));
        explore.Controls.Add(ChipRow("Picture of this view:", new[] { pngBtn, copyBtn }));

        var statusRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        exploreStatus.MaximumSize = new Size(Ui.Px(520), 0);
        // Both links read the last picture's path from picOpen.Tag and do nothing if that file no
        // longer exists.
        picOpen.LinkClicked += (_, _) => { if (picOpen.Tag is string p && File.Exists(p)) OpenFile(p); };
        picFolder.LinkClicked += (_, _) => { if (picOpen.Tag is string p && File.Exists(p)) Guard(new RunBar { first = p }.ShowFirst); };
        statusRow.Controls.Add(exploreStatus);
        statusRow.Controls.Add(picOpen);
        statusRow.Controls.Add(picFolder);
        explore.Controls.Add(statusRow);

        explore.Controls.Add(new Label
        {
            Text = "Views of this study (ticked = a figure in the report)",
            AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(0, Ui.Px(8), 0, 0),
        });
        viewList.Columns.Add("View", Ui.Px(300));
        viewList.Columns.Add("", Ui.Px(120));
        // Both lists share one image list, keyed by each view's Id through ImageKey.
        viewList.SmallImageList = thumbs;
        trayList.SmallImageList = thumbs;
        viewList.DoubleClick += (_, _) => _ = ShowSelectedView();
        // Ticking a row is what puts a view in the report. The whole list is copied back to the
        // store, then the tray and the row labels are refreshed.
        viewList.ItemChecked += (_, _) =>
        {
            // FillViews adds rows with Checked already set, which raises this event. The flag
            // makes those calls return, so the store is not rewritten once per row.
            if (filling) return;
            var selected = (viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView)?.Id;
            // Every row is resynced, not just the clicked one. The gray placeholder row has no
            // SavedView tag and is skipped.
            foreach (ListViewItem it in viewList.Items)
                if (it.Tag is SavedView v)
                    v.Star = it.Checked;
            SaveStore();
            FillTray();
            // Reselects the row by view Id, with filling set during the change.
            if (selected != null)
                foreach (ListViewItem it in viewList.Items)
                    if ((it.Tag as SavedView)?.Id == selected) { filling = true; it.Selected = true; filling = false; }
            ViewLabels();
        };
        explore.Controls.Add(viewList);

        var exploreBtns = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        var showV = new Button { Text = "Show", AutoSize = true };
        var ren = new Button { Text = "Rename…", AutoSize = true };
        var del = new Button { Text = "Delete", AutoSize = true };
        // Kept in a field so FillViews can rerun it after a refill. Selecting the placeholder row
        // also enables the buttons, but their handlers return when the row has no view.
        syncViewButtons = () => { var n = viewList.SelectedItems.Count; showV.Enabled = ren.Enabled = del.Enabled = n > 0; };
        viewList.SelectedIndexChanged += (_, _) => syncViewButtons();
        tip.SetToolTip(showV, "Shows the view in the 3D view (or double-click it).");
        showV.Click += (_, _) => _ = ShowSelectedView();
        ren.Click += (_, _) =>
        {
            var v = viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
            if (v == null) return;
            // The current name is the default answer. A blank or null answer leaves the name
            // unchanged.
            var name = Ui.Ask("rename this view",
                "New name:", v.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            v.Name = name.Trim();
            // The name shows in both lists, so both are rebuilt after the save.
            SaveStore(); FillViews(); FillTray();
        };
        del.Click += (_, _) =>
        {
            var v = viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
            if (v == null) return;
            if (!Ui.Confirm("delete view", $"Delete the view \"{v.Name}\"?", "Delete", "Keep", this)) return;
            // The tray is built from the store's ticked views, so removing the view here also
            // drops its figure.
            store.Views.Remove(v);
            SaveStore(); FillViews(); FillTray();
        };
        exploreBtns.Controls.AddRange(new Control[] { showV, ren, del });
        explore.Controls.Add(exploreBtns);

        explore.Controls.Add(NextBar("Next: Arrange the report ›", 2));

        explorePage.Controls.Add(explore);
        new StageHandlers { window = this }.FitExplore(explore);

        // ---------- The report's figures: what to add, in which order, with which caption ----------
        var side = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(Ui.Px(6)) };
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // title
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // "The report's figures"
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 45));// the picture list
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // buttons
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // caption
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // outline title
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 55));// the outline
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // what it feeds
        side.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // next
        side.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(Ui.Px(560), 0), Font = new Font("Segoe UI", 9.5f),
            Text = "The report's figures, in this order. Select one to write its caption; the outline below is what the report will say. Change either, then Next.",
        });
        side.Controls.Add(new Label
        {
            Text = "The report's figures", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(0, Ui.Px(6), 0, 0),
        });
        trayList.Columns.Add("#", Ui.Px(96));
        trayList.Columns.Add("View", Ui.Px(180));
        trayList.Columns.Add("Caption", Ui.Px(260));
        // The caption box is editable only while a figure is selected, and it loads that figure's
        // caption.
        trayList.SelectedIndexChanged += (_, _) =>
        {
            var v = trayList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
            caption.Enabled = v != null;
            caption.Text = v?.Caption ?? "";
        };
        side.Controls.Add(trayList);
        var trayBtns = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        var upB = new Button { Text = "Up", AutoSize = true };
        var downB = new Button { Text = "Down", AutoSize = true };
        var removeB = new Button { Text = "Leave out", AutoSize = true };
        upB.Click += (_, _) => MoveTray(-1);
        downB.Click += (_, _) => MoveTray(+1);
        // Leaving a figure out only clears Star. The view stays saved and shows unticked in the
        // list on ②.
        removeB.Click += (_, _) =>
        {
            var v = trayList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
            if (v == null) return;
            v.Star = false;
            SaveStore(); FillViews(); FillTray();
        };
        trayBtns.Controls.AddRange(new Control[] { upB, downB, removeB, trayNote });
        side.Controls.Add(trayBtns);

        var capRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        capRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        capRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        capRow.Controls.Add(new Label { Text = "Caption:", AutoSize = true, Padding = new Padding(0, 4, 4, 0) });
        capRow.Controls.Add(caption);
        caption.Enabled = false;
        caption.TextChanged += (_, _) =>
        {
            if (filling || trayList.SelectedItems.Count == 0) return;
            if (trayList.SelectedItems[0].Tag is not SavedView v) return;
            // The caption is kept on one line: line breaks become spaces and the ends are trimmed.
            // For example, "Inlet\r\nflow " is stored as "Inlet  flow".
            var text = caption.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // When the selection handler loads a caption that is already in stored form, this
            // returns without a save.
            if (v.Caption == text) return;
            v.Caption = text;
            // Sub-item 2 is the Caption column, so the tray row follows the typing without a
            // refill.
            trayList.SelectedItems[0].SubItems[2].Text = text;
            SaveStore();                  // the caption is picked up as it is typed
        };
        side.Controls.Add(capRow);

        // The outline the report builder follows, line by line, in this order.
        var planRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Ui.Px(8), 0, 0) };
        planRow.Controls.Add(new Label { Text = "The report's outline (change any line)", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        var remakeB = new LinkLabel { Text = "Make a new outline", AutoSize = true, Padding = new Padding(Ui.Px(8), 2, 0, 0) };
        // The flag is cleared first because MakeOutline and FillTray regenerate only an outline
        // that has not been edited.
        remakeB.LinkClicked += (_, _) => { outlineEdited = false; MakeOutline(); };
        planRow.Controls.Add(remakeB);
        side.Controls.Add(planRow);
        // Any change marks the outline as the user's, which stops tab switches and tray refills
        // from replacing it.
        outline.TextChanged += (_, _) => outlineEdited = true;
        side.Controls.Add(outline);
        side.Controls.Add(new Label { AutoSize = true, ForeColor = Ui.Note, MaximumSize = new Size(Ui.Px(520), 0),
            Text = "The figures are made from these views when you click Make it in ④, in this order, with these captions; the writing follows the outline." });
        side.Controls.Add(NextBar("Next: Make the report ›", 3));
        trayPage.Controls.Add(side);
        new StageHandlers { window = this }.FitExplore(side);

        reportPage.Text = StageNames[3];

        tabs.TabPages.Add(resultPage);
        tabs.TabPages.Add(explorePage);
        tabs.TabPages.Add(trayPage);
        tabs.TabPages.Add(reportPage);
        // Opening the arrangement page refills the tray and rebuilds the outline unless it was
        // edited. This picks up views added on ② since the page was last shown.
        tabs.SelectedIndexChanged += (_, _) =>
        {
            if (tabs.SelectedTab == reportPage) FillRib();      // the title may have changed on ②
            if (tabs.SelectedTab == trayPage) { FillTray(); if (!outlineEdited) MakeOutline(); }
        };
        // Jumps to the results page and focuses the control kept in qualityHost.Tag, if one has
        // been stored there.
        verdictLine.Click += (_, _) =>
        {
            tabs.SelectedTab = resultPage;
            if (qualityHost.Tag is Control bar)
                bar.Focus();    // the prompt box sits in the same results page, under the checks
        };
        // Each chip toggle redraws the 3D view through UpdateView.
        foreach (var b in chipButtons)
            b.CheckedChanged += (_, _) => UpdateView();
        // The null checks cover a window closed before any study-ending token was made.
        FormClosed += (_, _) => { endStudy?.Cancel(); endStudy?.Dispose(); };
    }
    /// <summary>
    /// Right-to-left flow puts the button at the right edge. The stage is a tab index: 1 is
    /// explore, 2 is the figure page and 3 is the report.
    /// </summary>
    Control NextBar(string text, int stage)
    {
        var p = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(6), 0, 0),
        };
        var b = new Button { Text = text, AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        b.Click += (_, _) => { tabs.SelectedIndex = stage; };
        p.Controls.Add(b);
        return p;
    }

    /// <summary>
    /// Loads lazily on first use. Setting store to null forces the next access to reload from the
    /// current study folder.
    /// </summary>
    ViewStore Store => store ??= LoadStore();

    // Set when the study's views file exists but could not be read, so it is kept aside before a save.
    bool storeUnreadable;

    /// <summary>
    /// Uses the parent of the run's folder when there is a run. Otherwise it uses the results root
    /// plus the study name with invalid file-name characters removed, so "Pump A/B" becomes "Pump
    /// AB", or "Study" when there is no active study. A path error in the first branch falls
    /// through to the second.
    /// </summary>
    string StudyFolder()
    {
        try { if (!string.IsNullOrEmpty(run?.RunFolder)) return Path.GetDirectoryName(run.RunFolder)!; }
        catch { }
        var s = Studies.Active(doc);
        return Path.Combine(Studies.ResultsRoot(doc),
            new string((s?.Name ?? "Study").Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()));
    }

    /// <summary>
    /// Also sets storeFile, which SaveStore writes to, so the store must have been loaded before
    /// any save. A missing file gives an empty store without a flag. A file holding JSON null also
    /// gives an empty store.
    /// </summary>
    ViewStore LoadStore()
    {
        storeFile = Path.Combine(StudyFolder(), "Calsavel views.json");
        storeUnreadable = false;
        try
        {
            if (File.Exists(storeFile))
                return JsonSerializer.Deserialize<ViewStore>(File.ReadAllText(storeFile)) ?? new ViewStore();
        }
        catch (Exception ex) { Log.Write("views: " + ex.Message); storeUnreadable = true; }
        return new ViewStore();
    }

    void SaveStore()
    {
        try
        {
            // Copies the unreadable file to ".unreadable" (replacing any earlier copy) before the
            // empty store overwrites it. Clearing the flag means only the first save makes the
            // copy.
            if (storeUnreadable) { File.Copy(storeFile, storeFile + ".unreadable", true); storeUnreadable = false; }
            Directory.CreateDirectory(Path.GetDirectoryName(storeFile)!);
            // Write errors are only logged, so the in-memory change stays on screen even if it
            // never reached the disk.
            Disk.WriteAllText(storeFile, JsonSerializer.Serialize(store,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Write("views: " + ex.Message); }
    }

    void StagesForRun()
    {
        // A view is kept with the study; switching the study loads its views.
        var f = Path.Combine(StudyFolder(), "Calsavel views.json");
        // Paths are compared case-insensitively, so the same folder written in a different case
        // does not trigger a reload.
        if (store == null || !string.Equals(f, storeFile, StringComparison.OrdinalIgnoreCase))
        {
            store = null;
            _ = Store;       // loads the views of this run's study
            thumbs.Images.Clear();   // the last study's pictures must not serve for this one's keys
        }
        FillViews();
        FillTray();
        outlineEdited = false;   // a new run gets a fresh outline
        MakeOutline();
    }

    /// <summary>
    /// Rebuilds the list on ② from the store, with thumbnails loaded first so the rows' image keys
    /// resolve.
    /// </summary>
    void FillViews()
    {
        filling = true;
        try
        {
            LoadThumbs();
            viewList.Items.Clear();
            foreach (var v in Store.Views)
            {
                var it = new ListViewItem(new[] { v.Name, v.Star ? "in the report" : "" }) { Tag = v, Checked = v.Star, ImageKey = v.Id };
                viewList.Items.Add(it);
            }
            // With no views, a gray hint row fills the list and check boxes are turned off, so the
            // hint cannot be ticked.
            if (Store.Views.Count == 0)
                viewList.Items.Add(new ListViewItem(new[] { "(none yet: arrange the 3D view, then ＋ Add this view to the report)", "" }) { ForeColor = Color.Gray });
            viewList.CheckBoxes = Store.Views.Count > 0;
        }
        finally { filling = false; syncViewButtons?.Invoke(); }
    }

    /// <summary>
    /// Lists the ticked views by Order and numbers them from 1. OrderBy keeps store order for equal
    /// values, so a view saved with Keep (Order 0) and ticked later sorts ahead of figures added
    /// directly (Order 1, 2, …).
    /// </summary>
    void FillTray()
    {
        filling = true;
        try
        {
            trayList.Items.Clear();
            var n = 0;
            foreach (var v in Store.Views.Where(x => x.Star).OrderBy(x => x.Order))
            {
                trayList.Items.Add(new ListViewItem(new[] { (++n).ToString(), v.Name, v.Caption ?? "" }) { Tag = v, ImageKey = v.Id });
            }
            // An empty tray shows a note instead of the number of figures.
            trayNote.Text = n == 0
                ? "No figures picked yet: add views in ② (the report then uses Calsavel's standard pictures)."
                : "";
        }
        finally { filling = false; }
        StageTitles();   // the count, on ③'s tab title
        PushCount();     // the footer's Ready line: views ready, not cases
        if (!outlineEdited) MakeOutline();   // an edited outline is the user's: the run's news must not erase it
    }
    /// <summary>
    /// Rewrites only the second column, without rebuilding the list, so selection and scroll stay
    /// where they are.
    /// </summary>
    void ViewLabels()
    {
        filling = true;
        try
        {
            foreach (ListViewItem it in viewList.Items)
                if (it.Tag is SavedView v && it.SubItems.Count > 1)
                    it.SubItems[1].Text = v.Star ? "in the report" : "";
        }
        catch (Exception ex) { Log.Write("view labels: " + ex.Message); }
        finally { filling = false; }
    }
    /// <summary>
    /// Swaps the selected figure with its neighbour, then renumbers every figure from 1. For
    /// example, Orders [1, 2, 5] with the third moved up become [1, 2, 3], with the former second
    /// now third.
    /// </summary>
    void MoveTray(int dir)
    {
        var items = Store.Views.Where(x => x.Star).OrderBy(x => x.Order).ToList();
        if (trayList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag is not SavedView v) return;
        var i = items.IndexOf(v);
        var j = i + dir;
        // A move past either end, or with nothing selected, changes nothing.
        if (j < 0 || j >= items.Count) return;
        (items[i], items[j]) = (items[j], items[i]);
        for (var k = 0; k < items.Count; k++) items[k].Order = k + 1;
        SaveStore(); FillTray();
        // FillTray lists figures in the new Order, so index j is the moved figure and it stays
        // selected.
        trayList.Items[j].Selected = true;
    }

    void AddView(bool toReport)
    {
        // In mesh mode it falls back to a minimal mesh description when none has been reported.
        // Otherwise lastViewJson stays null until the 3D view has reported a state.
        var view = meshMode ? lastMeshJson ?? "{\"v\":1,\"mode\":\"mesh\"}" : lastViewJson;
        if (view == null) { Confirm("The 3D view is not ready yet."); return; }
        // The number of ticked views sets the figure number shown in the prompt and the messages.
        // The default name counts all views.
        var stars = Store.Views.Count(x => x.Star);
        var name = Ui.Ask(toReport ? "add to the report" : "keep this view",
            toReport ? $"Name of figure {stars + 1} (e.g. \"Mixing in the manifold\"):"
                     : "Name of the view (e.g. \"Mixing in the manifold\"):",
            $"View {Store.Views.Count + 1}");
        if (string.IsNullOrWhiteSpace(name)) return;
        var v = new SavedView
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Name = name.Trim(),
            View = view,
            Star = toReport,
            Order = toReport ? (Store.Views.Select(x => x.Order).DefaultIfEmpty(0).Max() + 1) : 0,
            Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
        };
        Store.Views.Add(v);
        SaveStore();
        FillViews();
        FillTray();
        var msg = toReport
            ? $"Added \"{v.Name}\" as figure {stars + 1} of the report. Order and captions: ③ Arrange the report."
            : "Kept \"" + v.Name + "\" with the study. Tick it in the list below to put it in the report.";
        Confirm(msg);
        if (ActiveReady)
            ActiveWv.CoreWebView2.ExecuteScriptAsync("calsavel.flash(" + JsonSerializer.Serialize(
                toReport ? $"Added: figure {stars + 1}, {v.Name}" : "Kept: " + v.Name) + ")");
        // Not awaited: the row gets its thumbnail once the off-view render finishes.
        GuardAsync(() => MakeThumb(v, false));        // the row gets its picture once it's rendered (off view)
    }

    /// <summary>
    /// Hides the open and folder links because they belong to a saved picture, not to this message.
    /// </summary>
    void Confirm(string text)
    {
        exploreStatus.Text = text;
        picOpen.Visible = picFolder.Visible = false;
        tip.SetToolTip(exploreStatus, null);
    }

    void SaveCurrentView() => AddView(toReport: false);

    /// <summary>
    /// Waits for the 3D view to apply the saved state before reporting it as shown.
    /// </summary>
    async Task ShowSelectedView()
    {
        var v = viewList.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as SavedView;
        if (v == null) return;
        await ApplyView(v.View);
        Confirm("Showing \"" + v.Name + "\".");
    }
}
