/*
 * Shows a modal dialog for choosing a boundary role for one or more faces, with an optional
 * numeric value. The caller reads SelectedRole, Value and ClearTags once the dialog closes with
 * OK. Sync shows or hides the value row to match the chosen role, and fills it with the tag's
 * existing value or the role's default. The Apply handler parses the value and keeps the dialog
 * open when the text is not a number.
 */
using System.Drawing;
using System.Globalization;

namespace Calsavel;

/// <summary>Pick a boundary role for the clicked face, plus its value.</summary>
public sealed class TagDialog : Form
{
    private readonly ComboBox role;
    private readonly Label valueLabel, unit;
    private readonly TextBox value;

    /// <summary>
    /// The combo items are added in Roles.All order, so the selected index maps straight back to
    /// its entry.
    /// </summary>
    public Role SelectedRole => Roles.All[role.SelectedIndex].Role;
    public double Value { get; private set; }
    public bool ClearTags { get; private set; }

    public TagDialog(int faceCount, Roles.Tag? current)
    {
        role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(220) };
        valueLabel = new Label { AutoSize = true };
        value = new TextBox { Width = 90 };
        unit = new Label { AutoSize = true };

        Text = $"Calsavel: tag {faceCount} face(s)";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        Font = new Font("Segoe UI", 9);

        foreach (var i in Roles.All) role.Items.Add(i.Label);
        role.SelectedIndex = current != null ? Array.FindIndex(Roles.All, i => i.Role == current.Role) : 0;
        // Passing null means a newly chosen role shows its own default value rather than the old
        // tag's value.
        role.SelectedIndexChanged += (s, e) => Sync(null);

        // Three actions on one row: Apply, Cancel and the destructive Remove.
        var apply = new Button { Text = "Apply", DialogResult = DialogResult.OK, Width = 80 };
        var remove = new Button { Text = "Remove tag", Width = 90 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 80 };
        remove.Click += (s, e) =>
        {
            // Remove also ends with OK, so the caller must check ClearTags before it uses
            // SelectedRole or Value.
            ClearTags = true;
            DialogResult = DialogResult.OK;
            Close();
        };
        AcceptButton = apply;
        CancelButton = cancel;

        apply.Click += (s, e) =>
        {
            var info = Roles.All[role.SelectedIndex];
            // Roles without a value report 0 and close normally through the button's OK result.
            if (!info.HasValue) { Value = 0; return; }
            // A comma is treated as the decimal point, so "2,5" gives 2.5, while "1,000.5" becomes
            // "1.000.5" and fails to parse.
            if (!double.TryParse(value.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                Ui.Notice("note", info.ValueName + " must be a number in " + info.Unit + ".", true, this);
                // Setting None undoes the button's OK result, so the form stays open for a
                // correction.
                DialogResult = DialogResult.None;
                return;
            }
            Value = v;
        };

        var layout = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = "Boundary type:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(role, 1, 0);
        layout.SetColumnSpan(role, 2);
        layout.Controls.Add(valueLabel, 0, 1);
        layout.Controls.Add(value, 1, 1);
        layout.Controls.Add(unit, 2, 1);
        var row = new FlowLayoutPanel
        { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0) };
        // With right-to-left flow, the first control added sits rightmost.
        row.Controls.AddRange(new Control[] { cancel, apply, remove });   // placed from the right: Cancel, Apply, Remove
        layout.Controls.Add(row, 0, 2); layout.SetColumnSpan(row, 3);
        Controls.Add(layout);
        Sync(current);
    }

    private void Sync(Roles.Tag? current)
    {
        var info = Roles.All[role.SelectedIndex];
        valueLabel.Visible = unit.Visible = value.Visible = info.HasValue;
        if (!info.HasValue) return;
        valueLabel.Text = info.ValueName + ":";
        unit.Text = info.Unit;
        double v = current != null && current.Role == info.Role ? current.Value : info.Default;
        // Invariant "g" formatting writes text that the Apply parser reads back unchanged.
        value.Text = v.ToString("g", CultureInfo.InvariantCulture);
    }
}
