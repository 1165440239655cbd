using Application = Inventor.Application;
using PartDocument = Inventor.PartDocument;

namespace Calsavel;

/// <summary>
/// The boundary step's session: what is left of it when its window closes, and the way back from it
/// to the model's own panel (1 Geometry).
/// </summary>
public static class BoundarySession
{
    /// <summary>Set when the window closed with nothing left to apply, its work kept or dropped.</summary>
    public static bool NoWork;

    /// <summary>Set once the window has torn down its satellite boxes on a close; a new window clears it.</summary>
    public static bool Dismantled;

    /// <summary>
    /// Back to the model's own panel. A boundary still unapplied in the window is finished first, and
    /// the add-in hears of it; then step 1 is asked for, while the part is still the active one.
    /// </summary>
    public static void GoBack(PartDocument doc, Application app, System.Action onChanged, BoundaryWindow w)
    {
        if (w.Unapplied && w.Finish())
            try { onChanged?.Invoke(); } catch { }
        NoWork = !w.Unapplied;
        // A part that is no longer the active one gets no step opened for it.
        try { if (app.ActiveDocument != doc) return; } catch { return; }
        w.GoToStep(1);
    }
}
