using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Inv = Inventor;
using Application = System.Windows.Forms.Application;
using Size = System.Drawing.Size;
using Control = System.Windows.Forms.Control;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using ComboBox = System.Windows.Forms.ComboBox;
using DataGridView = System.Windows.Forms.DataGridView;
using DialogResult = System.Windows.Forms.DialogResult;
using DockStyle = System.Windows.Forms.DockStyle;
using FlatStyle = System.Windows.Forms.FlatStyle;
using Form = System.Windows.Forms.Form;
using FormBorderStyle = System.Windows.Forms.FormBorderStyle;
using FormStartPosition = System.Windows.Forms.FormStartPosition;
using FlowLayoutPanel = System.Windows.Forms.FlowLayoutPanel;
using Keys = System.Windows.Forms.Keys;
using Label = System.Windows.Forms.Label;
using ListBox = System.Windows.Forms.ListBox;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using NumericUpDown = System.Windows.Forms.NumericUpDown;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Panel = System.Windows.Forms.Panel;
using ProgressBar = System.Windows.Forms.ProgressBar;
using PropertyGrid = System.Windows.Forms.PropertyGrid;
using TableLayoutPanel = System.Windows.Forms.TableLayoutPanel;
using TableLayoutPanelCellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle;
using TextBox = System.Windows.Forms.TextBox;
using Timer = System.Windows.Forms.Timer;
using TabControl = System.Windows.Forms.TabControl;
using TabPage = System.Windows.Forms.TabPage;
using TabSizeMode = System.Windows.Forms.TabSizeMode;
using TreeNode = System.Windows.Forms.TreeNode;
using TreeView = System.Windows.Forms.TreeView;
using Activator = System.Activator;
using Math = System.Math;
using Type = System.Type;
using DiagnosticsProcess = System.Diagnostics.Process;
using PSI = System.Diagnostics.ProcessStartInfo;
using CSI = System.ComponentModel.ISupportInitialize;

namespace Calsavel
{
/// <summary>A terrain category's roughness length (m) for the wind profile.</summary>
public sealed class Terrain
{
    public string Cat; public string Label; public double Z0; public double Zmin;
    public static readonly Terrain[] All = new[] {
        new Terrain{Cat="0",   Label="0 · sea or coastal area exposed to the open sea",        Z0=0.003, Zmin=1},
        new Terrain{Cat="I",   Label="I · lakes or flat land, no obstacles",                  Z0=0.01,  Zmin=1},
        new Terrain{Cat="II",  Label="II · low vegetation, isolated obstacles",               Z0=0.05,  Zmin=2},
        new Terrain{Cat="III", Label="III · villages, suburbs, forest",                       Z0=0.3,   Zmin=5},
        new Terrain{Cat="IV",  Label="IV · city, ≥15 % built over, buildings > 15 m",         Z0=1.0,   Zmin=10},
    };
    /// <summary>
    /// The match is exact and case-sensitive. Null or unknown categories fall back to All[2],
    /// category II.
    /// </summary>
    public static Terrain Of(string cat) { return Array.Find(All, t => t.Cat == cat) ?? All[2]; }
    public double MeanWind(double vb, double z)
    {
        // Heights below Zmin are raised to Zmin. Category II (Z0 = 0.05) makes the leading factor
        // exactly 0.19, so z = 10 m and vb = 25 m/s give 0.19 · ln(200) · 25 ≈ 25.2 m/s.
        return 0.19 * Math.Pow(Z0 / 0.05, 0.07) * Math.Log(Math.Max(z, Zmin) / Z0) * vb;
    }
}

/// <summary>Fluid presets — density, kinematic viscosity and temperature.</summary>
public sealed class Medium
{
    public string Name; public double Rho, Nu, TempC;
    public static readonly Medium[] Presets = new[] {
        new Medium{Name="Air (20 °C)",   Rho=1.204, Nu=1.516e-5, TempC=20},
        new Medium{Name="Water (20 °C)", Rho=998.2, Nu=1.004e-6, TempC=20},
    };

    /// <summary>
    /// Density and kinematic viscosity at the given temperature. Air follows
    /// the Sutherland law — μ = μ₀ (T/T₀)^1.5 (T₀+S)/(T+S) with
    /// μ₀ = 1.716·10⁻⁵ Pa·s, T₀ = 273.15 K, S = 110.4 K — and ideal-gas
    /// density ρ = p / (R_specific · T) with p = 101 325 Pa, R_specific =
    /// 287.05 J/(kg·K) — so Nu = μ / ρ. Water interpolates a 0–100 °C table:
    /// ρ in kg/m³ and ν in 10⁻⁶ m²/s. Returns null for any other fluid name.
    /// </summary>
    public static (double rho, double nu)? Props(string name, double tC)
    {
        if (name == null)
        {
            return null;
        }
        // Any name that begins with "Air" takes this branch, including Inventor fluid names that
        // carry a suffix.
        if (name.StartsWith("Air"))
        {
            double t = tC + 273.15;
            // Temperatures at or below 50 K (about −223 °C) give null rather than a density and
            // viscosity.
            if (t <= 50) return null;
            // At 20 °C (293.15 K) this gives ρ ≈ 1.204 kg/m³. The Sutherland line gives μ ≈
            // 1.813·10⁻⁵ Pa·s, so ν ≈ 1.51·10⁻⁵ m²/s.
            double rho = 101325.0 / (287.05 * t);
            double mu = 1.716e-5 * System.Math.Pow(t / 273.15, 1.5) * (273.15 + 110.4) / (t + 110.4);
            return (rho, mu / rho);
        }
        if (name.StartsWith("Water"))
        {
            double[] ts = { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
            double[] rs = { 999.84, 999.70, 998.21, 995.65, 992.22, 988.03, 983.20, 977.76, 971.79, 965.31, 958.35 };
            double[] ns = { 1.787, 1.306, 1.004, 0.801, 0.658, 0.553, 0.474, 0.413, 0.365, 0.326, 0.294 };
            // Temperatures outside 0–100 °C are clamped, so they return the end-row values rather
            // than null.
            double tt = System.Math.Max(0, System.Math.Min(100, tC));
            // The index is capped at 9 so that 100 °C uses the 90–100 segment with f = 1 and i + 1
            // stays within the 11-entry tables. For example, 25 °C gives i = 2 and f = 0.5, so ρ ≈
            // 996.93 kg/m³ and ν ≈ 0.9025·10⁻⁶ m²/s.
            int i = System.Math.Min(9, (int)(tt / 10));
            // f lies in 0–1 and is the fraction of the way through the 10 °C step.
            double f = (tt - ts[i]) / 10;
            double rho = rs[i] + f * (rs[i + 1] - rs[i]);
            double nu = (ns[i] + f * (ns[i + 1] - ns[i])) * 1e-6;
            return (rho, nu);
        }
        return null;
    }

    /// <summary>The preset base name ("Air"/"Water") of an Inventor fluid name, or null.</summary>
    public static string Base(string name)
    {
        if (name == null) return null;
        // "Air" is tested first, so a name that begins with both prefixes cannot occur here in an
        // ambiguous way. Any other name gives null, as Props does.
        return name.StartsWith("Air") ? "Air" : (name.StartsWith("Water") ? "Water" : null);
    }
}

/// <summary>The per-body tag: role, boundary, solid and heat data, coating,
/// outside conditions and porous-wall data.</summary>
public sealed class BodyTag
{
    public BodyRole Role;
    public double SolidRho, K, Cp;
    public double KThrough = 0;
    public double PowerW = 0, ContactR = 0;
    public double CoatMm = 0, CoatK;
    public string Medium = "Air (20 °C)";
    /// <summary>
    /// These defaults match the "Air (20 °C)" preset, so a new tag is consistent with its Medium
    /// name.
    /// </summary>
    public double Rho = 1.204;    // kg/m³
    public double Nu = 1.516e-5;  // m²/s
    public double TempC = 20;     // °C
    /// <summary>
    /// The namespace qualifier is needed because the field Role, of type BodyRole, hides the Role
    /// type inside this class.
    /// </summary>
    public Role Boundary = Calsavel.Role.Wall;
    public string Material = "";
    public string Outside = "insulated";
    public double OutsideH;                  // W/m²K
    public string OutsidePreset = "";
    public double Emis = 0.9, Absorb = 0.6;  // solar absorptivity
    public System.Nullable<double> OutsideTaC;    // external temperature (°C)
    public string PorMode = "datasheet";
    public double PorV1 = 1.0, PorOpen = 0.4, PorHoleMm = 3.0, PorThickMm = 2.0;
    public double PorDp1, PorV2, PorDp2;
}

/// <summary>The fluid settings the user prepares and the command executes.</summary>
public sealed class FlowSettings
{
    public FlowType Type;
    public bool Conduction = false;
    public bool MediumSet;
    public System.Nullable<double> LimitC;   // wall limit (°C)
    public System.Nullable<double> RoomC;    // room temperature (°C)
    public bool UpSet;
    public bool SunOn = false;
    public bool DownSet;
    public bool HeatOn = false;
    public bool Gravity = false;
    public bool Radiation;
    public bool HeatStored = false;
    public double EmisWalls = 0.9;
    public string SunMode = "place";
    public string SunDir = "0,0,1";
    public string SunDate = "2026-06-21", SunTime = "13:00";
    public string SunNorth = "+Y";
    public double SunTz = 2;
    public double SunLat = 47.17, SunLon = 8.52;
    public double SunG = 800;
    public string Contacts = "";

    // Medium: presets plus the Inventor fluid materials if auto-bound.
    public string Medium = "Air (20 °C)";
    /// <summary>
    /// These defaults match the "Air (20 °C)" preset named in Medium.
    /// </summary>
    public double Rho = 1.204;    // kg/m³
    public double Nu = 1.516e-5;  // m²/s
    public double TempC = 20;     // medium temperature (°C)

    // Wind
    public double WindSpeed = 10;  // m/s — at the reference height
    public string WindDir = "+X";
    // Wind profile
    public string WindKind = "uniform";
    public double Vb0 = 25;                   // basic/reference wind speed vb (m/s)
    public string Terrain = "II";             // a terrain category: "0" | "I" | "II" | "III" | "IV"
    public string Up = "+Z";
    public bool Ground = true;
    public double Z0 = 0.03;       // roughness length
    public string Down = "-Z";

    /// <summary>The opposite of a signed axis ("+X" → "-X"); "+Z" when unreadable.</summary>
    public static string Opp(string ax)
    {
        // Null, empty and one-character axes all give "+Z". Any first character other than '-' is
        // treated as a sign and replaced with '-'.
        if (string.IsNullOrEmpty(ax) || ax.Length < 2) return "+Z";
        return (ax[0] == '-' ? "+" : "-") + ax.Substring(1);
    }

    /// <summary>The display text of a flow type.</summary>
    public static string Label(FlowType t)
    {
        switch (t)
        {
            // ExternalAuto and Internal have their own labels. Every other FlowType value is shown
            // as a modelled fluid region.
            case FlowType.ExternalAuto: return "Calsavel builds the fluid around the part";
            case FlowType.Internal: return "Internal flow";
            default: return "Modelled fluid region";
        }
    }
}

/// <summary>Solver settings: steady or transient, iterations, end time,
/// turbulence model and stop tolerance.</summary>
public sealed class SimSettings
{
    public bool Transient = false;
    public int Iterations = 1500;
    public double EndTime = 6;
    public string Turbulence = "auto (k-ω SST)";
    public double StopTol = 1e-2; // residual tolerance at which to stop early
}

/// <summary>The results requested for a run.</summary>
public sealed class ResultsWanted
{
    public bool Forces = true;
    public bool PressureDrop = false;
    public bool Pictures = true;
    public bool Video = false;
    public bool Report = false;
    /// <summary>
    /// This is false only when all five results are switched off.
    /// </summary>
    public bool Any { get { return Forces || PressureDrop || Pictures || Video || Report; } }
}

/// <summary>Everything recorded against a submitted job, in its folder.</summary>
public sealed class JobState
{
    public string Folder;
    public string Submitted;
    public string GeometryHash;
    public long EstCells;
    public double EstMinutes;
}
}
