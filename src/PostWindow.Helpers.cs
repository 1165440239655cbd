/*
 * Static helpers for the post window. They turn metric values into unit-aware text chosen by key,
 * read optional numbers and strings out of JSON objects, build small labelled rows, cap child
 * widths so wrapped text stays inside its column, and strip characters that can't appear in file
 * names. The nested classes hold saved measures and saved views as plain properties, each kept in
 * a store class whose list starts out empty.
 */
using System.Text.Json;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    /// <summary>
    /// Exact keys are matched first, then suffixes. Flow values are divided by 1000 before
    /// FlowText, so "a:flow" with 2500 shows 2.5 in flow units. Any unmatched key is shown to four
    /// significant figures with " W".
    /// </summary>
    static string MetricText(string k, double v, bool us) { return (k) switch { "dp" => Units.Show(Q.Pressure, v, us), "drag" => Units.Show(Q.Force, v, us), "tmax" => Units.Show(Q.Temperature, v, us), "flow" => FlowText(v / 1000, us), _ when k.EndsWith(":flow") => FlowText(v / 1000, us), _ when k.EndsWith(":force") => Units.Show(Q.Force, v, us), _ when k.EndsWith(":pt") => Units.Show(Q.Pressure, v, us), _ when k.EndsWith(":T") => Units.Show(Q.Temperature, v, us), _ => Fmt.Sig4(v) + " W" }; }
    /// <summary>
    /// Walks the tree depth-first, yielding a parent's text before its children's. A panel yields
    /// no text of its own, but its children are still visited.
    /// </summary>
    internal static IEnumerable<string> TextsOf(Control c) { if (!string.IsNullOrWhiteSpace(c.Text) && c is not Panel) yield return c.Text; foreach (Control k in c.Controls) foreach (string s in TextsOf(k)) yield return s; }
    internal static Label RowLabel(string text) => new() { Text = text, AutoSize = false, Width = Ui.Px(88), Height = Ui.Px(24), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Card.Grey, Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(2)) };
    /// <summary>
    /// Returns null instead of throwing when e isn't an object, k is missing, or the value isn't a
    /// JSON number.
    /// </summary>
    internal static double? Num(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    /// <summary>
    /// Uses the same checks and result as Num.
    /// </summary>
    internal static double? NumOf(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    /// <summary>
    /// A JSON null or numeric value also gives null.
    /// </summary>
    internal static string? Str(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// The bold heading is held at least 130 scaled pixels wide so that chip rows line up, and the
    /// buttons that follow it wrap as needed.
    /// </summary>
    internal static Control ChipRow(string head, params Button[] bs) { var f = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, Ui.Px(6), 0, 0) }; f.Controls.Add(new Label { Text = head, AutoSize = true, Width = Ui.Px(130), MinimumSize = new Size(Ui.Px(130), 0), Padding = new Padding(0, Ui.Px(6), 0, 0), Font = new Font("Segoe UI", 9f, FontStyle.Bold) }); f.Controls.AddRange(bs); return f; }
    // Word-wrapping labels report an unconstrained PreferredSize and a table column grows to that, so the page
    // sized itself off prose: capping each label's width is what lets its text wrap and the column stay fitted.
    internal static void FitWidths(Control parent, int w) {
        foreach (Control c in parent.Controls) {
            // Each child gets the width left after its horizontal margins, but never less than the
            // 120-pixel floor. For example, w of 500 with margins of 10 on each side gives 480.
            int cw = Math.Max(Ui.Px(120), w - c.Margin.Horizontal);
            // A height of 0 in MaximumSize leaves the height unbounded. Comparing the width first
            // avoids assigning an equal size again.
            if (c is Label l) { if (l.MaximumSize.Width != cw) l.MaximumSize = new Size(cw, 0); }
            else if (c is FlowLayoutPanel fl) { if (fl.MaximumSize.Width != cw) fl.MaximumSize = new Size(cw, 0); FitWidths(fl, cw - fl.Padding.Horizontal); }
            else if (c is TableLayoutPanel tl && tl.AutoSize) FitWidths(tl, cw - tl.Padding.Horizontal);
            else if (c is ListView lv && lv.Width != cw) { lv.Width = cw; if (lv.Columns.Count == 2) { lv.Columns[1].Width = Ui.Px(110); lv.Columns[0].Width = Math.Max(Ui.Px(120), cw - Ui.Px(140)); } }
        }
    }
    /// <summary>
    /// Trims whitespace after the invalid characters are removed, so the result can be empty.
    /// </summary>
    internal static string SafeFileName(string s) => new string(s.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();

    public sealed class MeasureDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public List<string> Patches { get; set; }
        public double[]? P0 { get; set; }
        public double[]? N { get; set; }
        public double[]? Cofr { get; set; }
        public string? Pick { get; set; }
        public string Made { get; set; }
    }

    public sealed class MeasureStore
    {
        public List<MeasureDef> Items { get; set; } = new();
    }

    public sealed class SavedView
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string View { get; set; }
        public bool Star { get; set; }
        public int Order { get; set; }
        public string Caption { get; set; }
        public string Saved { get; set; }
    }

    public sealed class ViewStore
    {
        /// <summary>
        /// Nullable because the store can exist before any view has been recorded as last.
        /// </summary>
        public string? Last { get; set; }
        public List<SavedView> Views { get; set; } = new();
    }
}
