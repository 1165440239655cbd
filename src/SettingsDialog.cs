/*
 * Loads the saved preferences, lays them out as labelled controls in a two-column table under
 * section captions, and shows the window modally. Only when the dialog returns OK are the
 * controls' values read back into the same settings object, which is then saved. Each drop-down is
 * built from a words array and a keys array that pair up by position, and the chosen entry is
 * stored as keys[SelectedIndex]. The icon size and format are noted before they are overwritten,
 * so iconsChanged runs only when one of them really changed.
 */
namespace Calsavel;

/// <summary>Calsavel's settings window: the user's preferences from settings.json, edited and saved
/// back through UserSettings.</summary>
public static class SettingsDialog
{
    /// <summary>Called with the window once it is shown (the bench tests snap it).</summary>
    public static Action<Form> OnShown;

    /// <summary>Shows the settings; true when they were saved. iconsChanged runs after a save that
    /// changed the icons' size or format.</summary>
    public static bool Show(Action iconsChanged)
    {
        var us = UserSettings.Load();
        using var f = Ui.NewForm("Settings");
        var g = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        // The first column has a fixed width for the labels, and the second sizes itself to the
        // widest control.
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(150)));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        void Section(string title)
        {
            var c = Card.Caption(title);
            // The table fills its cells left to right, so a caption spanning both columns makes
            // the next Row start again in the label column.
            g.Controls.Add(c);
            g.SetColumnSpan(c, 2);
        }
        void Row(string label, Control value)
        {
            g.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(6), Ui.Px(8), Ui.Px(4)) });
            g.Controls.Add(value);
        }
        Label Note(string text) => new() { Text = text, AutoSize = true, ForeColor = Card.Grey, MaximumSize = new Size(Ui.Px(380), 0),
                                           Margin = new Padding(0, 0, 0, Ui.Px(4)) };
        // A list of choices shown by their words and stored by their keys; a stored key not in the list
        // selects the first.
        ComboBox Pick(string[] words, string current, string[] keys)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(220) };
            // Words and keys must have the same length and order, because the stored key is later
            // read back as keys[SelectedIndex].
            c.Items.AddRange(words);
            c.SelectedIndex = Math.Max(0, Array.IndexOf(keys, current));
            return c;
        }
        CheckBox Tick(string text, bool on) => new() { Text = text, AutoSize = true, Checked = on };
        // A folder box with its Browse button.
        Control Folder(TextBox box)
        {
            var browse = new Button { Text = "Browse…", AutoSize = true };
            browse.Click += (s, e) =>
            {
                // The folder dialog opens at whatever the box holds, and the box changes only when
                // the user confirms with OK.
                using var d = new FolderBrowserDialog { SelectedPath = box.Text };
                if (d.ShowDialog(f) == DialogResult.OK) box.Text = d.SelectedPath;
            };
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            p.Controls.Add(box);
            p.Controls.Add(browse);
            return p;
        }
        Control With(Control c, string note)
        {
            var p = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            p.Controls.Add(c);
            p.Controls.Add(Note(note));
            return p;
        }

        Section("Numbers");
        string[] unitKeys = ["follow", "si", "us"];
        var units = Pick(["Follow the part", "Metric (SI)", "US customary"], us.Units, unitKeys);
        var partUnit = Units.PartLength(Ui.ActivePart);
        // The note names the active part's length unit; when PartLength gives null, the note
        // explains that each part's own unit applies instead.
        Row("Units", With(units, partUnit != null ? "This part is in " + partUnit + "." : "Following the part: each part's own length unit decides."));

        Section("Solving");
        int logical = Cpu.Info().Logical;
        // Maximum is raised to the stored core count if that is higher, so a value saved on a
        // bigger machine still fits. For example, with 8 logical cores and 12 stored, the maximum
        // is 12.
        var cores = new NumericUpDown { Minimum = 1, Maximum = Math.Max(logical, us.Cores), Width = Ui.Px(70) };
        // A stored 0 or a negative count is shown as 1, because NumericUpDown refuses a Value
        // below its Minimum.
        cores.Value = Math.Max(1, us.Cores);
        Row("Cores for a run", With(cores, Cpu.Describe));
        var saveFirst = Tick("Always save the part before a run", us.AlwaysSaveFirst);
        Row("", saveFirst);

        Section("Results");
        var beside = Tick("Keep the results beside the part", us.ResultsBesidePart);
        Row("Where", beside);
        var results = new TextBox { Width = Ui.Px(300), Text = us.ResultsFolder ?? "" };
        Row("Results folder", With(Folder(results), "For a part not saved yet, or with the tick off; empty: Documents\\Calsavel\\Results."));

        Section("Reports");
        string[] aiKeys = ["ask", "yes", "no"];
        var aiReports = Pick(["Ask me first", "Written by the AI", "Fixed template only"], us.AiReports, aiKeys);
        Row("Written by", aiReports);
        string[] languages = ["English", "German", "Danish", "French", "Italian", "Spanish"];
        // The language names serve as both the words and the keys, so the stored value is the name
        // the user sees.
        var language = Pick(languages, us.ReportLanguage, languages);
        Row("Language", language);
        var anonymise = Tick("Leave the part's and the study's names out", us.AnonymiseReports);
        Row("", anonymise);
        var openReports = Tick("Open a report as soon as it is written", us.OpenReports);
        Row("", openReports);
        var reportFolder = new TextBox { Width = Ui.Px(300), Text = us.ReportFolder ?? "" };
        Row("Report folder", With(Folder(reportFolder), "Empty: your Downloads folder."));

        Section("AI");
        // Any stored value other than "no" shows as ticked, while saving writes back only "yes" or
        // "no".
        var aiHelp = Tick("AI help (reading fan datasheets, set-up advice)", us.AiHelp != "no");
        Row("", aiHelp);
        var aiChecks = Tick("AI Checks of the set-up and the result", us.AiChecks != "no");
        Row("", aiChecks);

        Section("Display");
        var colours = Tick("Colour the faces by their boundary", us.BoundaryColours);
        Row("", colours);
        var notify = Tick("Notify me when a run finishes", us.Notifications);
        Row("", notify);
        string[] sizes = ["Auto", "16", "32", "64"];
        var iconSize = Pick(["Auto (the screen's scale)", "16 px", "32 px", "64 px"], us.IconSize, sizes);
        Row("Icon size", iconSize);
        string[] formats = ["icon", "bitmap"];
        var iconFormat = Pick(["Icon", "Bitmap"], us.IconFormat, formats);
        Row("Icon format", iconFormat);

        Section("Connections");
        var examples = new TextBox { Width = Ui.Px(300), Text = us.ExamplesUrl ?? "" };
        Row("Examples from", With(examples, "Empty: Calsavel's own examples."));
        var licence = new TextBox { Width = Ui.Px(300), Text = us.LicenceUrl ?? "" };
        Row("Licence server", With(licence, "Empty: " + Licence.DefaultUrl));
        var repair = new Button { Text = "Repair the engine…", AutoSize = true };
        repair.Click += (s, e) => EngineInfo.Repair(f);
        Row("Solver engine", With(repair, EngineInfo.Line().line));

        var bar = Ui.Buttons(f, out _);
        // The button bar is added last and spans both columns, so it sits under every row.
        g.Controls.Add(bar);
        g.SetColumnSpan(bar, 2);
        f.Controls.Add(g);
        // The handler is attached before ShowDialog, because ShowDialog blocks until the window
        // closes.
        f.Shown += (s, e) => OnShown?.Invoke(f);
        // If the user closes the window without OK, the method returns false and nothing is
        // written; the using disposes the form either way.
        if (f.ShowDialog(Ui.Owner) != DialogResult.OK) return false;

        // Empty boxes are kept as null, so the defaults behind them stay in force.
        string Typed(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();
        string oldSize = us.IconSize, oldFormat = us.IconFormat;
        // Pick never sets an index below 0, and a DropDownList cannot be typed into, so
        // SelectedIndex is always a valid index into the matching keys array.
        us.Units = unitKeys[units.SelectedIndex];
        us.Cores = (int)cores.Value;
        us.AlwaysSaveFirst = saveFirst.Checked;
        us.ResultsBesidePart = beside.Checked;
        us.ResultsFolder = Typed(results);
        us.AiReports = aiKeys[aiReports.SelectedIndex];
        us.ReportLanguage = languages[language.SelectedIndex];
        us.AnonymiseReports = anonymise.Checked;
        us.OpenReports = openReports.Checked;
        us.ReportFolder = Typed(reportFolder);
        us.AiHelp = aiHelp.Checked ? "yes" : "no";
        us.AiChecks = aiChecks.Checked ? "yes" : "no";
        us.BoundaryColours = colours.Checked;
        us.Notifications = notify.Checked;
        us.IconSize = sizes[iconSize.SelectedIndex];
        us.IconFormat = formats[iconFormat.SelectedIndex];
        us.ExamplesUrl = Typed(examples);
        us.LicenceUrl = Typed(licence);
        // Every field is assigned before the single Save, so the file is written once with all the
        // changes.
        us.Save();
        Log.Write("settings: saved");
        // The new values are compared with the ones captured before saving. For example, changing
        // "Auto" to "32" runs the callback, while picking the same size again does not; a null
        // callback is skipped.
        if (us.IconSize != oldSize || us.IconFormat != oldFormat) iconsChanged?.Invoke();
        return true;
    }
}
