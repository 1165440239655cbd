// Stand-in for the solver engine and its job watcher: no CFD here, only textbook estimates worked
// out from the job's own geometry and settings - dynamic pressure ½ρU², a pressure coefficient on
// each face of a body (facing the flow: cos², elsewhere a base suction) plus flat-plate friction,
// duct losses from the hydraulic diameter (4V/S), path length, area changes and bends.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsavel.Engine;

sealed class PortState { public Port P; public double Flow, V, Pstat, Ptot; }

sealed class Flow
{
    public Model M;
    public double Q, VIn, DpTotal, DpStatic, K, Dh, Re, L, APass, Cf, QDyn, Cd, Cl, AFront, ACross, PIn;
    public V Force, FPressure, FFriction, Up, Side, Axis = new(1, 0, 0);
    public double Drag, Lift, SideF;
    public bool HasForces, HasDrop;
    public List<PortState> Ports = new();
    public string GoalName, GoalUnit;
    public double Goal, ShedHz, CharLen, BodyH;
    public Box3 BodyBox = new();
    public V CIn, COut;

    public Flow(Model m)
    {
        M = m;
        var d = m.Flow.Unit;
        var up0 = V.Axis(m.Up);
        Up = (up0 - d * V.Dot(up0, d)).Len > 0.1 ? (up0 - d * V.Dot(up0, d)).Unit : V.Cross(d, new V(0, 1, 0)).Unit;
        Side = V.Cross(d, Up);
        var bodyTris = m.Bodies.SelectMany(p => p.Tris).ToList();
        BodyBox.Add(bodyTris);
        var dom = m.Domain.Size;
        CharLen = bodyTris.Count > 0 ? Math.Max(BodyBox.Size.X, Math.Max(BodyBox.Size.Y, BodyBox.Size.Z)) : Math.Max(dom.X, Math.Max(dom.Y, dom.Z));
        if (m.U <= 0) throw new JobFailure("no flow speed: the inlet velocity is 0", "U = 0", "set a speed on the inlet (or the wind) and run again");

        // the openings: what comes in, and how it leaves (shared by area when the outlets are alike)
        var inl = m.Inlets.ToList(); var outl = m.Outlets.ToList();
        double aIn = inl.Sum(p => p.Area);
        Q = inl.Sum(p => p.Speed * p.Area);
        if (m.Kind != "wind")
        {
            double sWall = m.Boundary.Where(p => !m.Ports.Any(o => o.Name == p.Name)).Sum(p => p.Area);
            CIn = inl.Count > 0 ? inl.Aggregate(new V(), (s, p) => s + p.Centre * (p.Area / Math.Max(aIn, 1e-30))) : m.Domain.Lo;
            COut = outl.Count > 0 ? outl.Aggregate(new V(), (s, p) => s + p.Centre * (p.Area / Math.Max(outl.Sum(x => x.Area), 1e-30))) : m.Domain.Hi;
            L = Math.Max((COut - CIn).Len * 1.1, 1e-6);
            Axis = (COut - CIn).Len > 1e-9 ? (COut - CIn).Unit : d;
            APass = Math.Max(m.FluidVolume / L, 1e-12);
            Dh = Math.Max(4 * m.FluidVolume / Math.Max(sWall + m.Bodies.Sum(p => p.Area), 1e-12), 1e-6);
            if (Q <= 0) { Q = m.U * APass; aIn = APass; }
            VIn = Q / Math.Max(aIn, 1e-12);
        }
        else VIn = m.U;

        // forces on what stands in the flow
        if (bodyTris.Count > 0)
        {
            HasForces = true;
            double uRef = m.Kind == "wind" ? m.U : Q / Math.Max(APass, 1e-12);
            double q = QDyn = 0.5 * m.Rho * uRef * uRef;
            double lenAlong = Math.Max(bodyTris.Max(t => V.Dot(t.Mid, d)) - bodyTris.Min(t => V.Dot(t.Mid, d)), 1e-6);
            double reL = uRef * lenAlong / m.Nu;
            Cf = reL < 5e5 ? 1.328 / Math.Sqrt(Math.Max(reL, 1)) : 0.074 * Math.Pow(reL, -0.2);
            foreach (var t in bodyTris)
            {
                var n = t.N; double a = t.Area;
                FPressure = FPressure + n * (-q * Cp(n) * a);
                var tang = d - n * V.Dot(d, n);
                FFriction = FFriction + tang * (q * Cf * a);
            }
            Force = FPressure + FFriction;
            Drag = V.Dot(Force, d); Lift = V.Dot(Force, Up); SideF = V.Dot(Force, Side);
            AFront = Math.Max(Stl.Projected(bodyTris, d), 1e-12);
            Cd = Drag / (q * AFront); Cl = Lift / (q * AFront);
            BodyH = Math.Sqrt(AFront);
            ShedHz = 0.21 * uRef / Math.Max(BodyH, 1e-6);
            GoalName = "Cd"; GoalUnit = null; Goal = Cd;
            CharLen = Math.Max(CharLen, 1e-6);
        }

        if (m.Kind != "wind")
        {
            HasDrop = true;
            double vP = Q / APass;
            Re = vP * Dh / m.Nu;
            double f = Re < 2300 ? 64 / Math.Max(Re, 1) : 0.316 * Math.Pow(Re, -0.25);
            double qP = 0.5 * m.Rho * vP * vP, qIn = 0.5 * m.Rho * VIn * VIn;
            double kEntry = APass < aIn ? 0.5 * (1 - APass / aIn) : 0;                       // on the passage speed
            double kExp = APass > aIn ? Math.Pow(1 - aIn / APass, 2) : 0;                     // on the inlet speed
            var outDir = outl.Count > 0 ? outl.Aggregate(new V(), (s, p) => s + p.Out * p.Area).Unit : d;
            var inDir = inl.Count > 0 ? (-inl.Aggregate(new V(), (s, p) => s + p.Out * p.Area)).Unit : d;
            double turn = Math.Acos(Math.Max(-1, Math.Min(1, V.Dot(inDir, outDir)))) * 180 / Math.PI;
            double kBend = 0.9 * turn / 180;
            ACross = APass;
            DpTotal = f * L / Dh * qP + (kEntry + kBend) * qP + kExp * qIn + (HasForces ? Drag / Math.Max(ACross, 1e-12) : 0);
            double aOut = Math.Max(outl.Sum(p => p.Area), 1e-12);
            foreach (var p in outl)
            {
                double qi = Q * p.Area / aOut, v = qi / Math.Max(p.Area, 1e-12), ps = M.POut + p.PressurePa;
                Ports.Add(new PortState { P = p, Flow = qi, V = v, Pstat = ps, Ptot = ps + 0.5 * m.Rho * v * v });
            }
            double ptOut = Ports.Count > 0 ? Ports.Sum(x => x.Ptot * x.Flow) / Math.Max(Q, 1e-30) : M.POut + 0.5 * m.Rho * vP * vP;
            foreach (var p in inl)
            {
                double pt = ptOut + DpTotal;
                Ports.Add(new PortState { P = p, Flow = -p.Speed * p.Area, V = p.Speed, Ptot = pt, Pstat = pt - 0.5 * m.Rho * p.Speed * p.Speed });
            }
            PIn = Ports.Where(x => x.P.Role == "inlet").Select(x => x.Pstat).DefaultIfEmpty(ptOut + DpTotal - qIn).Average();
            DpStatic = PIn - (Ports.Where(x => x.P.Role != "inlet").Select(x => x.Pstat).DefaultIfEmpty(M.POut).Average());
            K = DpTotal / Math.Max(qIn, 1e-12);
            if (!HasForces) { QDyn = qIn; GoalName = "Δp"; GoalUnit = "Pa"; Goal = DpTotal; ShedHz = 0.2 * vP / Dh; }
        }
    }

    /// <summary>Pressure coefficient on a face with outward normal n: cos² where it faces the flow,
    /// easing into the base suction behind.</summary>
    public double Cp(V n)
    {
        double c = -V.Dot(n, M.Flow.Unit);
        return c > 0 ? c * c - 0.3 * (1 - c) * (1 - c) : -0.3;
    }

    /// <summary>Gauge pressure on a face of the flow region or of a body.</summary>
    public double SurfaceP(Tri t, bool body) => body ? QDyn * Cp(t.N) + BackP(t.Mid) : BackP(t.Mid);

    /// <summary>The static pressure along the way: inlet to outlet linearly inside, free stream 0 outside.</summary>
    public double BackP(V x)
    {
        if (!HasDrop) return 0;
        double s = Math.Max(0, Math.Min(1, V.Dot(x - CIn, Axis) / Math.Max((COut - CIn).Len, 1e-9)));
        double pOut = Ports.Where(p => p.P.Role != "inlet").Select(p => p.Pstat).DefaultIfEmpty(M.POut).Average();
        return PIn + (pOut - PIn) * s;
    }

    /// <summary>The flow at a point of a section: its velocity and pressure, given the distance to the
    /// nearest wall of the section (internal) or to the body (external).</summary>
    public (V u, double p) At(V x, double wallDist)
    {
        if (M.Kind == "wind" || HasForces && M.Kind == "box")
        {
            double uRef = M.Kind == "wind" ? M.U : Q / Math.Max(APass, 1e-12);
            double s = V.Dot(x - BodyBox.Hi, M.Flow), r = (x - BodyBox.Mid - M.Flow * V.Dot(x - BodyBox.Mid, M.Flow)).Len;
            // faster round the sides, slower ahead of the body (stagnation), a wake behind it
            double near = Math.Exp(-wallDist / Math.Max(CharLen, 1e-9)), c = V.Dot((x - BodyBox.Mid).Unit, M.Flow);
            double speed = uRef * (1 + 0.3 * near * (1 - c * c) - 0.6 * near * Math.Max(0, -c) * Math.Max(0, -c));
            if (s > 0 && r < 0.5 * BodyH * (1 + 0.1 * s / Math.Max(CharLen, 1e-9)))
                speed *= 1 - 0.7 * Math.Exp(-s / (4 * Math.Max(CharLen, 1e-9)));
            double p = 0.5 * M.Rho * (uRef * uRef - speed * speed) * 0.5 + BackP(x);
            return (M.Flow * speed, p);
        }
        double vP = Q / APass;
        double prof = 1.2 * (1 - Math.Exp(-wallDist / Math.Max(0.08 * Dh, 1e-9)));
        return (Axis * (vP * prof), BackP(x));
    }
}
