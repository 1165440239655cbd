using System.Globalization;

namespace Calsavel;

/// <summary>
/// What happens to heat at a face, as cards to choose from: insulated, the still room air, a breeze,
/// fan or liquid (a film coefficient h), held at a temperature, heated with power, a heat flux. A
/// body's other faces get the first three only. Under the cards: the numbers the chosen one takes.
/// Values go in and out in SI (°C, W, W/m², W/m²·K); only the temperatures are shown in the unit
/// system of the study.
/// </summary>
public sealed class HeatCards : FlowLayoutPanel
{
    static readonly (string Kind, string Title, string Sub)[] Cards =
    {
        ("heat_none",  "Insulated",             "no heat passes"),
        ("heat_room",  "Still room air",        "convection, radiation"),
        ("heat_h",     "Breeze, fan or liquid", "moving, h you give"),
        ("heat_temp",  "Held at",               "a temperature"),
        ("heat_power", "Heated",                "with power (W)"),
        ("heat_flux",  "Heat flux",             "W/m² through it"),
    };

    /// <summary>The moving-fluid presets and their usual film coefficients (Info "outside").</summary>
    static readonly (string Key, string Title, double Lo, double Hi, double Typical)[] Presets =
    {
        ("breeze", "Breeze",        10,  25,   15),
        ("fan",    "Fan",           25,  100,  50),
        ("liquid", "Liquid cooled", 500, 5000, 1000),
    };

    readonly (string Kind, string Title, string Sub)[] offered;
    readonly Card.Segments seg;
    readonly ComboBox preset = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox hBox = new(), valueBox = new(), taBox = new(), emisBox = new();
    readonly Label valueU = U(""), taU = U(""), note = new()
    {
        AutoSize = true, ForeColor = Color.FromArgb(85, 95, 107), UseMnemonic = false,
        Padding = new Padding(0, Ui.Px(2), 0, 0)
    };
    readonly FlowLayoutPanel hRow = Row(), valueRow = Row(), taRow = Row(), emisRow = Row();
    string kind = "heat_none";
    double roomC = 20;
    bool radiation, us, filling;

    /// <summary>Raised when the user changes the card or one of its numbers.</summary>
    public event Action Changed;

    public HeatCards(bool body)
    {
        AutoSize = true; FlowDirection = FlowDirection.TopDown; WrapContents = false;
        Margin = new Padding(0, Ui.Px(2), 0, 0);
        offered = body ? Cards.Take(3).ToArray() : Cards;
        seg = new Card.Segments(offered.Select(c => (c.Title, c.Sub)).ToArray(), Ui.Px(body ? 390 : 540));
        seg.Picked += i => { Pick(offered[i].Kind); Raise(); };
        Controls.Add(seg);

        preset.Items.AddRange(Presets.Select(p => (object)$"{p.Title} (h {Fmt.SigN(p.Lo, 3)}-{Fmt.SigN(p.Hi, 4)})").ToArray());
        preset.Width = Ui.Px(190);
        preset.SelectedIndexChanged += (_, _) =>
        {
            if (filling || preset.SelectedIndex < 0) return;
            hBox.Text = Fmt.SigN(Presets[preset.SelectedIndex].Typical, 4);   // the preset's usual h, to change if known
            Vis();
            Raise();
        };
        foreach (var t in new[] { hBox, valueBox, taBox, emisBox })
        {
            t.Width = Ui.Px(56);
            t.TextChanged += (_, _) => { Notes(); Raise(); };
        }
        hRow.Controls.AddRange(new Control[] { preset, U("h"), hBox, U("W/m²·K") });
        valueRow.Controls.AddRange(new Control[] { valueBox, valueU });
        taRow.Controls.AddRange(new Control[] { U("Surroundings at"), taBox, taU });
        emisRow.Controls.AddRange(new Control[] { U("Emissivity ε"), emisBox,
            new Label { Text = "(0.9 paint, plastic, anodised · 0.05-0.2 bare metal)", AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, Ui.Px(6), 0, 0) } });
        Controls.AddRange(new Control[] { hRow, valueRow, taRow, emisRow, note });
        Pick("heat_none");
    }

    static Label U(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, Ui.Px(6), Ui.Px(2), 0), UseMnemonic = false };
    static FlowLayoutPanel Row() => new() { AutoSize = true, WrapContents = false, Margin = new Padding(0) };

    void Raise() { if (!filling) Changed?.Invoke(); }

    /// <summary>The title a kind of heat goes by in the lists; a moving fluid by its preset.</summary>
    public static string Title(string kind, string preset)
    {
        if (kind == "heat_h")
            return Presets.FirstOrDefault(p => p.Key == preset).Title ?? "Moving air or liquid";
        return Cards.FirstOrDefault(c => c.Kind == kind).Title ?? "Insulated";
    }

    public static string Title(Roles.Tag t) => Title(t?.Kind, t?.Preset);

    /// <summary>The title of the card now chosen.</summary>
    public string SelectedTitle => Title(kind, PresetKey);

    string PresetKey => preset.SelectedIndex >= 0 ? Presets[preset.SelectedIndex].Key : null;

    /// <summary>
    /// Shows a setting: its kind (a card the cards do not offer falls back to Insulated), its value,
    /// the preset of a moving fluid, the surroundings' own temperature (null: the room's), the
    /// emissivity, the room's temperature, whether radiation is on, and the unit system.
    /// </summary>
    public void Load(string kind, double value, string preset, double? taC, double emis, double roomC, bool radiation, bool us)
    {
        filling = true;
        try
        {
            this.roomC = roomC; this.radiation = radiation; this.us = us;
            Pick(offered.Any(c => c.Kind == kind) ? kind : "heat_none");
            int p = Array.FindIndex(Presets, x => x.Key == preset);
            // Without a preset, the one whose range holds h, else a breeze.
            if (p < 0) p = Array.FindIndex(Presets, x => value >= x.Lo && value <= x.Hi);
            this.preset.SelectedIndex = p < 0 ? 0 : p;
            hBox.Text = kind == "heat_h" && value > 0 ? Fmt.SigN(value, 4) : Fmt.SigN(Presets[this.preset.SelectedIndex].Typical, 4);
            valueBox.Text = kind == "heat_temp" ? Units.Box(Q.Temperature, value, us)
                : kind is "heat_power" or "heat_flux" ? Fmt.SigN(value, 4) : "";
            taBox.Text = taC is double t ? Units.Box(Q.Temperature, t, us) : "";
            emisBox.Text = (emis > 0 ? emis : 0.9).ToString("0.##", CultureInfo.InvariantCulture);
            Vis();
        }
        finally { filling = false; }
    }

    /// <summary>
    /// The setting as the cards hold it, in SI; null when it reads, else what is wrong. ta is the
    /// surroundings' own temperature (null: the room's), emis the emissivity (0 when none is shown).
    /// </summary>
    public string Read(out string how, out double value, out string preset, out double? ta, out double emis)
    {
        how = kind; value = 0; preset = null; ta = null;
        emis = Num(emisBox.Text, out var e) ? e : 0;
        switch (kind)
        {
            case "heat_h":
                if (!Num(hBox.Text, out value) || value <= 0) return "h: a number above 0 W/m²·K (a breeze 10-25, a fan 25-100, a liquid 500-5000).";
                preset = PresetKey;
                break;
            case "heat_temp":
                if (!Num(valueBox.Text, out var shown)) return "Held at: type a temperature.";
                value = Units.In(Q.Temperature, shown, us);
                if (value < -100 || value > 1000)
                    return $"Held at: between {Units.Show(Q.Temperature, -100, us)} and {Units.Show(Q.Temperature, 1000, us)}.";
                break;
            case "heat_power":
                if (!Num(valueBox.Text, out value) || value <= 0) return "Heated: the power in watts, above 0.";
                break;
            case "heat_flux":
                if (!Num(valueBox.Text, out value) || value == 0) return "Heat flux: a number of W/m², not 0 (below 0 takes heat out).";
                break;
        }
        if (kind is "heat_room" or "heat_h")
        {
            if (taBox.Text.Trim().Length > 0)
            {
                if (!Num(taBox.Text, out var t)) return "The surroundings: a temperature, or leave it empty for the room's.";
                ta = Units.In(Q.Temperature, t, us);
            }
            if (EmisShown && (emis <= 0 || emis > 1)) return "Emissivity ε: a number above 0, up to 1.";
        }
        return null;
    }

    /// <summary>Headless: chooses the card of this kind and types the given h and value (the value is the
    /// temperature, power or flux of its card, or the surroundings' temperature for the room and h cards).</summary>
    public void PickForTest(string key, string h, string v)
    {
        Pick(offered.Any(c => c.Kind == key) ? key : "heat_none");
        Raise();
        if (h != null) hBox.Text = h;
        if (v != null) (kind is "heat_room" or "heat_h" ? taBox : valueBox).Text = v;
    }

    void Pick(string k)
    {
        kind = k;
        seg.Select(Array.FindIndex(offered, c => c.Kind == k));
        Vis();
    }

    void Vis()
    {
        hRow.Visible = kind == "heat_h";
        valueRow.Visible = kind is "heat_temp" or "heat_power" or "heat_flux";
        valueU.Text = kind == "heat_temp" ? Units.Unit(Q.Temperature, us) : kind == "heat_power" ? "W in all" : "W/m²";
        taRow.Visible = kind is "heat_room" or "heat_h";
        taU.Text = Units.Unit(Q.Temperature, us) + " (empty: the room's, " + Units.Show(Q.Temperature, roomC, us) + ")";
        // Radiation to the surroundings goes with the room and with moving air; a liquid takes none.
        emisRow.Visible = EmisShown;
        Notes();
    }

    bool EmisShown => radiation && (kind == "heat_room" || kind == "heat_h" && PresetKey != "liquid");

    void Notes()
    {
        note.Text = kind switch
        {
            "heat_none" => "No heat passes here.",
            "heat_room" => "Natural convection to the still air around it, and radiation to its surroundings.",
            "heat_h" => Num(hBox.Text, out var h) && preset.SelectedIndex >= 0
                        && (h < Presets[preset.SelectedIndex].Lo || h > Presets[preset.SelectedIndex].Hi)
                ? $"h {Fmt.SigN(h, 3)} W/m²·K is outside the usual {Fmt.SigN(Presets[preset.SelectedIndex].Lo, 3)}-{Fmt.SigN(Presets[preset.SelectedIndex].Hi, 4)} of a {Presets[preset.SelectedIndex].Title.ToLowerInvariant()}: fine if you know it."
                : "Heat leaves by the film coefficient h into the moving fluid at the surroundings' temperature.",
            "heat_temp" => "The face is held at this temperature: heat goes in or out as the flow needs.",
            "heat_power" => "This power goes into the fluid through the face, spread over its area.",
            _ => "This flux crosses every square metre of the face.",
        };
        note.ForeColor = kind == "heat_h" && note.Text.StartsWith("h ") ? Ui.Amber : Color.FromArgb(85, 95, 107);
    }

    static bool Num(string t, out double v) => double.TryParse((t ?? "").Replace(',', '.').Trim(),
        NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
