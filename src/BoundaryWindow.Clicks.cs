using Inventor;
using static Calsavel.Materials;
using Color = System.Drawing.Color;
using Image = System.Drawing.Image;
using Pen = System.Drawing.Pen;
namespace Calsavel;
public sealed partial class BoundaryWindow : Form
{
    public string CtrlClickFace(string bodyName, int faceIndex)
    {
        // Simulates Ctrl+clicking face faceIndex of the named body to add it
        // to the current selection.
        var b = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName);
        editMode = true;        // a pick while the clean list shows already means adding to it, like ctrl+click
        ToggleFace(b.Faces[faceIndex]);
        return selLabel.Text + " · one boundary box " + (oneBoundary.Visible ? "shown" : "hidden");
    }

    public string MultiSet(string role, string k, double v, bool one)
    {
        // The editor card with a multi-face pick on it: sets the type, the term and the shared-surface
        // tick, applies.
        loading = true;
        // Controls are filled with loading held, and it is reset in finally even if Enum.Parse
        // throws. SyncEditor and Apply run once, on the final values.
        try {
            // The combo holds a leading unset entry when typeHasUnset, so role positions shift by
            // one. A role missing from typeRoles gives -1, landing on the unset entry or on -1.
            type.SelectedIndex = Array.IndexOf(typeRoles!, Enum.Parse<Role>(role)) + (typeHasUnset ? 1 : 0);
            // An empty k keeps the current term.
            if (k != "") SelectKind(k);
            // Invariant culture always writes a point, e.g. 0.5 as "0.5", never "0,5".
            value.Text = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            oneBoundary.Checked = one;
        }
        finally { loading = false; }
        SyncEditor();
        Apply();
        return Dump();
    }

    public string ClickFace(string bodyName, int faceIndex)
    {
        // Simulates clicking face faceIndex of the named body and returns
        // the row that the pick produced.
        var b = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().First(x => x.Name == bodyName);
        Picked("browse", b.Faces[faceIndex]);
        return Cur?.Label ?? "no row";
    }

    public string ArrowDown()
    {
        // Moves the selection down one row, exactly like pressing the
        // down arrow key over the list.
        var i = list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1;
        // With nothing selected, i is -1, so the first row is taken. On the last row nothing
        // changes.
        if (i + 1 < rows.Count) SelectIndex(i + 1);
        return $"{Cur?.Label} · highlighted {hl?.Count ?? 0}";
    }

    static readonly string[] Axes = { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };
    static readonly Role[] FluidTypes = {
        Role.Inlet, Role.Outlet, Role.OpenFarField, Role.Wall, Role.SlipSymmetry, Role.Ground
    };
    static readonly Role[] SolidFaceTypes = {
        Role.Wall, Role.SlipSymmetry, Role.Ground, Role.Inlet, Role.Outlet, Role.OpenFarField };
    static readonly string[] OutsideKeys = { "insulated", "room", "h" };
    static readonly string[] PorKeys = { "datasheet", "plate", "screen" };
    static readonly string[] CKeys = { "perfect", "paste", "metal", "pad", "r" };

    struct RECT
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }
}
