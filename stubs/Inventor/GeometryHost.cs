// Part of the CAD host stand-in: the curve evaluator's strokes between two parameters, the form
// the host's API has (Calsavel.Geometry and PostWindow.Viewer call it so).
using System;
using System.Linq;

namespace Inventor
{
    public sealed partial class CurveEvaluator
    {
        /// <summary>The polyline's points from one parameter to the other, as x, y, z triples.</summary>
        public void GetStrokes(double fromParam, double toParam, double tolerance, out int vertexCount, out double[] vertexCoordinates)
        {
            int a = Math.Max(0, (int)Math.Floor(fromParam)), b = Math.Min(edge.Pts.Count - 1, (int)Math.Ceiling(toParam));
            var pts = edge.Pts.Skip(a).Take(b - a + 1).ToList();
            vertexCount = pts.Count;
            vertexCoordinates = pts.SelectMany(p => p.ToArray()).ToArray();
        }
    }
}
