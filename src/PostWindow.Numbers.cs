using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Calsavel;

public sealed partial class PostWindow
{
    private delegate bool EnumProc(nint h, nint l);

    /// <summary>Value divided by 100, formatted with up to six decimals.</summary>
    private static string Out(double valueCm)
    {
        // Invariant culture keeps '.' as the decimal separator in any locale, and trailing zeros
        // are dropped: 12345 gives "123.45".
        return (valueCm / 100.0)
            .ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>Value divided by 100, formatted with up to six decimals.</summary>
    private static string OutLength(double valueCm)
    {
        var m = valueCm / 100.0;
        return m.ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>Three numbers as a JSON array.</summary>
    private static string OutPoint(double x, double y, double z)
    {
        var v = new[] { x, y, z }.Select(t => t
            .ToString("0.######", CultureInfo.InvariantCulture));
        return "[" + string.Join(",", v) + "]";
    }

    /// <summary>Appends a number to a comma-separated list.</summary>
    private static void AppendNumber(StringBuilder b, double value, string format)
    {
        // The comma goes before every item but the first, so an empty builder gets no leading
        // comma.
        if (b.Length > 0) b.Append(',');
        b.Append(value.ToString(format, CultureInfo.InvariantCulture));
    }

    /// <summary>A vector with its unit, for a note.</summary>
    private static string Vec(double[] v, Q qq, bool us)
        => "(" + string.Join(", ", v.Select(x => Fmt.SigN(Units.Out(qq, x, us), 3))) + ") " + Units.Unit(qq, us);

    private static string Scal(double x, bool us)
        => Fmt.SigN(us ? x * 0.7375621 : x, 3);

    /// <summary>Whether a run holds a result under the given key.</summary>
    private static bool HasResult(JsonElement run, string key)
        => run.GetProperty("results").TryGetProperty(key, out _);

    /// <summary>Shows the mesh view or the results view and waits until it has loaded.</summary>
    private async Task SetMode(bool mesh)
    {
        UiContext();
        if (mesh && meshDir == null)
            throw new InvalidOperationException("This run has no mesh data to show.");
        // The mesh viewer is built only on first request and reused on later switches; the check
        // above ensures meshDir is set.
        if (mesh && meshViewer == null)
        {
            meshViewer = Web.Viewer(meshDir, Study.Analyse(doc).UpAxis, null, "mesh&figs=1", Units.US(doc), OnMeshMessage);
            meshViewer.Dock = DockStyle.Fill;
            viewHost.Controls.Add(meshViewer);
        }
        meshMode = mesh;
        if (meshViewer != null)
            meshViewer.Visible = mesh;
        if (viewer != null)
            viewer.Visible = !mesh;
        Control shown = mesh ? meshViewer : viewer;
        shown?.BringToFront();
        modeSwitch?.Select(mesh ? 1 : 0);
        // Polls every 100 ms for at most 300 rounds, so the view gets about 30 seconds to load
        // before the timeout below.
        for (int i = 0; i < 300 && !ActiveReady; i++)
            await Task.Delay(100);
        if (!ActiveReady)
            throw new TimeoutException(mesh ? "The mesh view did not load." : "The 3D view did not load.");
        // Counts are pushed only once the mesh view reports ready.
        if (mesh)
            PushCountTo(MeshWv);
    }
}
