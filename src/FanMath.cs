using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsavel
{
    /// <summary>
    /// The fan curve arithmetic, kept apart from the UI so the tests can reach it.
    ///
    /// By default the curve is MONOTONE CUBIC rather than piecewise linear. A
    /// straight line through points taken from a smooth pumping curve shows corners
    /// at every point, where the slope jumps, and a steady solve can stop
    /// converging at such a kink. Monotone cubic keeps the curve monotone between
    /// samples (no overshoot that would fake a pressure rise) and gives it a
    /// defined derivative at every point. The "lin" tag asks for straight lines.
    /// </summary>
    public static class FanMath
    {
        public const string LinearTag = "lin";

        /// <summary>
        /// The tag may stand anywhere among the ';'-separated parts; null reads as an untagged
        /// curve.
        /// </summary>
        public static bool IsLinear(string curve) =>
            (curve ?? "").Split(';').Any(t => t.Trim() == LinearTag);

        /// <summary>The curve as stored: the points, with the tag first when linear.</summary>
        public static string WithLinear(string curve, bool linear) =>
            linear ? LinearTag + ";" + curve : curve;

        /// <summary>
        /// Monotone cubic tangents: a cubic through the points that never
        /// overshoots, so it holds monotonicity between them.
        /// </summary>
        /// <remarks>
        /// The tangent at each end is a one-sided estimate (Fritsch-Butland), set to
        /// zero when its sign disagrees with the end segment and capped at three
        /// times that segment's slope where the slope changes sign.
        /// </remarks>
        private static double[] Slopes(List<(double x, double y)> p)
        {
            // Fritsch-Butland end tangent: one-sided quadratic, never overshoots.
            double End(double h0, double h1, double d0, double d1)
            {
                // The value is a one-sided three-point estimate. With h0 = h1 = 1, d0 = 2 and d1 =
                // 1, d = (3·2 − 1)/2 = 2.5.
                double d = ((2 * h0 + h1) * d0 - h0 * d1) / (h0 + h1);
                if (Math.Sign(d) != Math.Sign(d0)) return 0;
                // Capping at 3·d0 keeps the end segment from overshooting.
                if (Math.Sign(d0) != Math.Sign(d1) && Math.Abs(d) > Math.Abs(3 * d0)) return 3 * d0;
                return d;
            }
            int n = p.Count;
            var m = new double[n];
            var h = new double[n - 1];
            var d = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                h[i] = p[i + 1].x - p[i].x;
                // The x values must rise strictly; an equal pair makes h zero and divides by it.
                d[i] = (p[i + 1].y - p[i].y) / h[i];
            }
            if (n == 2) { m[0] = m[1] = d[0]; return m; }
            for (int i = 1; i < n - 1; i++)
            {
                // A local peak, valley or flat run gets a zero tangent, so neither neighbouring
                // segment overshoots.
                if (d[i - 1] * d[i] <= 0) { m[i] = 0; continue; }
                double w1 = 2 * h[i] + h[i - 1], w2 = h[i] + 2 * h[i - 1];
                // This is a weighted harmonic mean of the two slopes. With equal h, d = 1 and 3
                // give m = 6/(3 + 1) = 1.5.
                m[i] = (w1 + w2) / (w1 / d[i - 1] + w2 / d[i]);
            }
            m[0] = End(h[0], h[1], d[0], d[1]);
            // The right end mirrors the left end, using the last two segments in reverse.
            m[n - 1] = End(h[n - 2], h[n - 3], d[n - 2], d[n - 3]);
            return m;
        }

        /// <summary>Pressure at <paramref name="q"/>, piecewise linear with <paramref name="linear"/> or monotone cubic otherwise.</summary>
        public static double Eval(List<(double x, double y)> p, double q, bool linear)
        {
            if (p == null || p.Count == 0) return 0;
            // Flows left of the first point hold the first pressure.
            if (p.Count == 1 || q <= p[0].x) return p[0].y;
            int n = p.Count;
            if (q >= p[n - 1].x)
            {
                // Past the last point the curve continues as a straight line along the last
                // segment, even in cubic mode, so the pressure can go negative.
                double slope = (p[n - 1].y - p[n - 2].y) / (p[n - 1].x - p[n - 2].x);
                return p[n - 1].y + slope * (q - p[n - 1].x);
            }
            int i = 0;
            while (i < n - 2 && q > p[i + 1].x) i++;
            double h = p[i + 1].x - p[i].x, t = (q - p[i].x) / h;
            // With two points the cubic is the same straight line, since both tangents equal the
            // one slope.
            if (linear || n == 2) return p[i].y + t * (p[i + 1].y - p[i].y);
            // The tangents are recomputed on every call.
            var m = Slopes(p);
            double h00 = (1 + 2 * t) * (1 - t) * (1 - t), h10 = t * (1 - t) * (1 - t);
            double h01 = t * t * (3 - 2 * t), h11 = t * t * (t - 1);
            return h00 * p[i].y + h10 * h * m[i] + h01 * p[i + 1].y + h11 * h * m[i + 1];
        }

        /// <summary>Where the last segment reaches zero pressure, as a multiple of the last flow with margin, kept between 1.3 and 3.</summary>
        public static double Reach(List<(double x, double y)> p)
        {
            double reach = 1.3;
            if (p.Count >= 2)
            {
                double m = (p[^1].y - p[^2].y) / (p[^1].x - p[^2].x);
                if (m < 0 && p[^1].y > 0)
                    reach = Math.Max(reach, Math.Min(3, 1.05 * (p[^1].x + p[^1].y / -m) / p[^1].x));
            }
            return reach;
        }

        /// <summary>The flow rate at the highest sampled pressure: 0 for a normal fan.</summary>
        public static double PeakFlow(List<(double x, double y)> p) =>
            p == null || p.Count == 0 ? 0 : p.OrderByDescending(x => x.y).First().x;

        /// <summary>True if raising the pressure does eventually stop raising the flow.</summary>
        public static bool HasStall(List<(double x, double y)> p) =>
            p != null && p.Count >= 2 && PeakFlow(p) > p[0].x + 1e-15;
    }
}
