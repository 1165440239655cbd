/*
 * Describes features that are not built yet from a fixed table, shows one of them in a modal
 * dialog, and appends users' wishes for them to a local JSON list. Show looks up a key in All and
 * stacks three Para labels and a Close button in one column. When TestSnap is set, Show also
 * captures the dialog to a picture. Record reads the existing list, adds one entry, rewrites the
 * whole file and logs the wish.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>A feature that was asked for but is not built yet, shown honestly:
/// what it will do, when, and what works in its place today.</summary>
public static class Coming
{
    /// <summary>
    /// Show builds its headline from When: text starting with "when users" becomes the "Not
    /// scheduled" line, and any other text is shown as "Comes " plus When.
    /// </summary>
    public sealed class Feature { public string Key, Title, What, Today, When; }

    /// <summary>
    /// These keys are the strings that callers pass to Show and Record; ToDictionary throws during
    /// type initialization if two entries share a Key.
    /// </summary>
    public static readonly Dictionary<string, Feature> All = new[]
    {
        new Feature { Key = "rotating", Title = "Rotating parts",
            When = "when users ask for it",
            What = "An impeller, fan wheel or rotor turning at its rpm about a work axis (a frozen rotor first).",
            Today = "A fan is modelled by its curve (at an inlet, or inside on a work plane)." },
        new Feature { Key = "assembly", Title = "Assemblies",
            When = "in a coming build",
            What = "A study on an assembly: Calsavel makes one combined part beside it, one body per component, and keeps it updated.",
            Today = "Studies run on parts: derive the assembly into a part (3D Model › Derive, each component a body) and set up the study there." },
        new Feature { Key = "stress", Title = "Wall pressures to Stress Analysis",
            When = "in a coming build",
            What = "The run's wall pressures become face loads in a new Inventor Stress Analysis study, linked to the CFD case.",
            Today = "Read the wall pressures from the 3D view or the report and enter them as loads by hand." },
        new Feature { Key = "cloud", Title = "Solving in the cloud",
            When = "with the pricing",
            What = "Runs too big for this PC on Calsavel's servers, with the time and the price shown before you start.",
            Today = "Runs use this PC's cores." },
        new Feature { Key = "particles", Title = "Particles carried by the flow: dust, droplets, sand",
            When = "when users ask for it",
            What = "Particles of a size and material released at an inlet and carried by the solved flow: where they go, what share leaves through each outlet, where they hit the walls (separators, cyclones, dust, erosion).",
            Today = "The 3D view's moving particles (Streamlines › look) show massless tracers: where the air goes, not where heavier particles go." },
    }.ToDictionary(f => f.Key);

    /// <summary>Where the wishes list that decides what gets built next is kept: a machine-local JSON file.</summary>
    private static string WishFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calsavel", "wishes.json");

    /// <summary>Screenshot harness: when set, Show renders its dialog once shown
    /// and saves the picture here, then closes. Never set in normal use.</summary>
    public static string? TestSnap;

    public static void Show(string key, IWin32Window? owner = null)
    {
        // An unknown key shows nothing and returns silently.
        if (!All.TryGetValue(key, out var f)) return;
        using var form = new Form { Text = "CalsavelCFD: " + f.Title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Card.Bg, Font = new Font("Segoe UI", 9.5f), StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false };
        Ui.AsPanel(form, "Coming: " + f.Title);
        var pg = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(Ui.Px(16), Ui.Px(12), Ui.Px(16), Ui.Px(12)) };
        // For example, "in a coming build" reads "Comes in a coming build.", while "when users ask
        // for it" reads "Not scheduled: it comes when users ask for it."
        pg.Controls.Add(Para(f.When.StartsWith("when users") ? "Not scheduled: it comes when users ask for it." : "Comes " + f.When + ".", bold: true, c: Card.Fair));
        pg.Controls.Add(Para(f.What));
        pg.Controls.Add(Para("Today: " + f.Today, c: Card.Grey));
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, Ui.Px(10), 0, 0) };
        var close = Card.Primary("Close");
        close.Click += (_, _) => form.Close();
        row.Controls.Add(close);
        pg.Controls.Add(row);
        form.Controls.Add(pg);
        // WinForms lays out docked controls in reverse z-order, so the Fill panel must be in front
        // to get only the space the other docked controls leave.
        pg.BringToFront();
        // Pressing Esc then closes the dialog the same way the button does.
        form.CancelButton = close;
        if (TestSnap != null)
        {
            // Clearing TestSnap before the dialog opens means only this one dialog is captured;
            // the next Show runs normally.
            var png = TestSnap; TestSnap = null;
            // DoEvents lets pending paint work finish before DrawToBitmap copies the whole window,
            // frame included; closing afterwards lets ShowDialog return without user input.
            form.Shown += (_, _) => { Application.DoEvents(); using var bmp = new Bitmap(form.Width, form.Height); form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height)); bmp.Save(png); form.Close(); };
        }
        form.ShowDialog(owner ?? Ui.Owner);
    }

    /// <summary>Record a wish (why the feature matters to the asker): the list that
    /// tells the developer what to build next, keyed by feature so the asks count.</summary>
    public static void Record(string key, string why)
    {
        // The outer catch swallows every failure, so recording a wish never throws to its caller.
        try
        {
            var list = new List<Dictionary<string, string>>();
            // A missing, unreadable or malformed file, or one holding JSON null, leaves the list
            // empty, so the rewrite below keeps only the new entry.
            try { list = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(WishFile)) ?? list; } catch { }
            // Each entry stores the feature key, the reason, the UTC time in the "u" sortable
            // format and the machine name.
            list.Add(new Dictionary<string, string> { ["feature"] = key, ["why"] = why, ["utc"] = DateTime.UtcNow.ToString("u"), ["machine"] = Environment.MachineName });
            // The folder may not exist on first use, so it is created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(WishFile)!);
            Disk.WriteAllText(WishFile, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
            Log.Write("wish: " + key + " · " + why);
        }
        catch { }
    }

    public static string WishPath => WishFile;

    /// <summary>
    /// A width limit with zero height lets AutoSize wrap the text onto more lines. A null Font
    /// inherits the form's font, and the bottom margin spaces the paragraphs apart.
    /// </summary>
    internal static Label Para(string t, bool bold = false, Color? c = null) => new Label { Text = t, AutoSize = true, MaximumSize = new Size(Ui.Px(440), 0), Font = bold ? new Font("Segoe UI", 9.5f, FontStyle.Bold) : null, ForeColor = c ?? Card.Ink, Margin = new Padding(0, 0, 0, Ui.Px(8)) };
}
