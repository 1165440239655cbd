using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calsavel;

internal static partial class Ui
{
  /// <summary>
  /// The step panels standing open on the floor, each with the part it is for. A panel is put here
  /// when it opens and taken off once it is really closed.
  /// </summary>
  public static readonly Dictionary<Form, Inventor.PartDocument> Floored = new();

  /// <summary>
  /// Whether a panel of this part may leave the floor for good: not while another panel of the same
  /// part still stands open on it, since the part's session goes on there.
  /// </summary>
  public static bool FloorLeave(Inventor.PartDocument doc) =>
    Floored.Count(kv => kv.Value == doc && !kv.Key.IsDisposed && kv.Key.Visible) <= 1;
}
