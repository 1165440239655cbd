/*
 * Shows the run's mesh in 3D, with one such window open at a time. A new window replaces the open
 * one. The static field current is shared by Open, CloseCurrent and the close handler. Fill
 * compares the mesh binary's length with the size in the manifest. When they match it hosts the 3D
 * viewer; otherwise it shows a progress label and rebuilds itself every three seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>The run's mesh in 3D, shown in the web viewer once its data has fully arrived.</summary>
public sealed class MeshViewerWindow : Form
{
    /// <summary>
    /// The one open window; on close it is cleared only if it still points at the closing window,
    /// so a replacement set by Open survives.
    /// </summary>
    private static MeshViewerWindow current;
    private readonly string results;
    private readonly string up;
    private System.Windows.Forms.Timer wait;

    /// <summary>Closing a run closes its windows: the mesh view too.</summary>
    public static void CloseCurrent()
    {
        try { if (current != null && !current.IsDisposed) current.Close(); } catch { }
        current = null;
    }

    public static void Open(string meshJob, string upAxis)
    {
        // Closing the old window fires its close handler first, while current still names it; only
        // then does the new window take the field.
        try { current?.Close(); } catch { }
        current = new MeshViewerWindow(System.IO.Path.Combine(meshJob, "results"), upAxis, System.IO.Path.GetFileName(meshJob));
        current.Show(Ui.Owner);
    }

    private MeshViewerWindow(string results, string upAxis, string name)
    {
        this.results = results;
        up = upAxis;
        Text = "CalsavelCFD: the mesh in 3D · " + RunWindow.Pretty(name);
        Font = new Font("Segoe UI", 9);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.White;
        Ui.Place(this, "mesh3d", new Size(Ui.Px(1100), Ui.Px(760)), new Size(Ui.Px(600), Ui.Px(420)));
        // Closing stops the wait timer and brings Inventor back to the front.
        FormClosed += (s, e) => { Ui.Remember(this, "mesh3d"); wait?.Stop(); wait?.Dispose(); if (current == this) current = null; Ui.FrontInventor(); };
        Fill();
    }

    /// <summary>How many bytes of the mesh data are here and how many the manifest expects.</summary>
    private static (bool Complete, long Have, long Want) State(string dir)
    {
        try
        {
            var manifest = Path.Combine(dir, "mesh_cells.json");
            if (!File.Exists(manifest)) return (false, 0, 0);
            using var j = JsonDocument.Parse(File.ReadAllText(manifest));
            long want = j.RootElement.GetProperty("files").GetProperty("mesh_cells.bin").GetInt64();
            var bin = Path.Combine(dir, "mesh_cells.bin");
            long have = File.Exists(bin) ? new FileInfo(bin).Length : 0;
            // Have is capped at want so the label never overshoots: a 5,000,000-byte manifest with
            // 3,200,000 bytes on disk gives (false, 3200000, 5000000), shown as 3.2 of 5 MB. A
            // missing manifest, missing key or parse error gives (false, 0, 0).
            return (have == want, Math.Min(have, want), want);
        }
        catch { return (false, 0, 0); }
    }

    private void Fill()
    {
        // Each timer tick calls Fill again, so the previous label or viewer is disposed and
        // removed before the new state is shown.
        foreach (var c in Controls.Cast<Control>().ToList()) c.Dispose();
        Controls.Clear();
        // At most one poll timer exists, and a new one starts only while still waiting.
        wait?.Stop(); wait?.Dispose(); wait = null;
        var (complete, have, want) = State(results);
        if (complete)
        {
            var v = Web.Viewer(results, up, null, "mesh", Units.US(Ui.ActivePart));
            v.Dock = DockStyle.Fill;
            Controls.Add(v);
            return;
        }
        Controls.Add(new Label
        {
            AutoSize = true,
            Padding = new Padding(14),
            ForeColor = Color.FromArgb(30, 96, 176),
            Text = want > 0
                ? $"The mesh data is still arriving from the solver PC: {Fmt.F(have / 1e6, "0.#")} of {Fmt.F(want / 1e6, "0.#")} MB… It opens by itself when it is complete."
                : File.Exists(Path.Combine(results, "mesh_lines.json"))
                    ? "This mesh was made with an older version and has no 3D cell data: generate it again."
                    : "The mesh data is still arriving from the solver PC…",
        });
        // Polling goes on while bytes are expected or no mesh_lines.json exists. With want 0 and
        // that file present, the mesh has no cell data, so no timer starts.
        if (want > 0 || !File.Exists(Path.Combine(results, "mesh_lines.json")))
        {
            wait = new System.Windows.Forms.Timer { Interval = 3000 };
            // No rebuild once the window is disposed.
            wait.Tick += (o, e) => { if (!IsDisposed) Fill(); };
            wait.Start();
        }
    }
}
