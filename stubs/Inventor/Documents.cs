// Stand-in for the CAD host's documents: parts and assemblies with their attribute sets,
// bodies, browser panes and highlight sets, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    public partial class _Document
    {
        internal Application App;
        public AttributeSets AttributeSets { get; }
        public string FullFileName { get; set; } = "";
        public string FullDocumentName => FullFileName;
        public string DisplayName { get; set; } = "";
        public string InternalName { get; internal set; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        public virtual DocumentTypeEnum DocumentType => DocumentTypeEnum.kUnknownDocumentObject;
        public bool Dirty { get; set; }
        public bool RequiresUpdate => false;
        public object Parent => App;
        public SelectSet SelectSet { get; } = new SelectSet();
        public UnitsOfMeasure UnitsOfMeasure { get; } = new UnitsOfMeasure();
        public _Document() { AttributeSets = new AttributeSets(this); }

        /// <summary>
        /// Both updates do nothing here and RequiresUpdate is always false, whereas the real
        /// document recomputes features that are out of date.
        /// </summary>
        public void Update() { }
        public void Update2(bool acceptErrorsAndContinue = false) { }
        public void Save() { PartFile.Save(this, FullFileName); Dirty = false; App?.RaiseSaved(this); }
        /// <summary>
        /// Both arguments are ignored, so dependents are never saved, whereas the real call can
        /// save them as well.
        /// </summary>
        public void Save2(bool saveDependents = false, object documentsToSave = null) => Save();
        public void SaveAs(string fileName, bool saveCopyAs)
        {
            PartFile.Save(this, fileName);
            if (!saveCopyAs) { FullFileName = fileName; DisplayName = System.IO.Path.GetFileName(fileName); Dirty = false; }
        }
        public void Close(bool skipSave = false) => App?.Documents.Close(this);
    }

    public partial class Document : _Document { }

    public partial class PartDocument : Document
    {
        public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kPartDocumentObject;
        public PartComponentDefinition ComponentDefinition { get; }
        public BrowserPanes BrowserPanes { get; }
        public GraphicsDataSetsCollection GraphicsDataSetsCollection { get; } = new GraphicsDataSetsCollection();
        public DisplaySettings DisplaySettings { get; } = new DisplaySettings();
        /// <summary>The sketch being edited, or null.</summary>
        public object ActivatedObject { get; internal set; }
        internal readonly List<HighlightSet> HighlightSets = new List<HighlightSet>();
        public PartDocument() { ComponentDefinition = new PartComponentDefinition(this); BrowserPanes = new BrowserPanes(this); }
        public HighlightSet CreateHighlightSet() { var h = new HighlightSet(this); HighlightSets.Add(h); return h; }
    }

    public partial class AssemblyDocument : Document
    {
        public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kAssemblyDocumentObject;
        public AssemblyComponentDefinition ComponentDefinition { get; }
        public AssemblyDocument() { ComponentDefinition = new AssemblyComponentDefinition(this); }
    }

    public sealed partial class SelectSet : Items<object>
    {
        public event Action Changed;
        public void Select(object o) { if (!List.Contains(o)) { List.Add(o); Changed?.Invoke(); } }
        public void Remove(object o) { if (List.Remove(o)) Changed?.Invoke(); }
        public void Clear() { if (List.Count > 0) { List.Clear(); Changed?.Invoke(); } }
    }

    public sealed partial class UnitsOfMeasure
    {
        public UnitsTypeEnum LengthUnits { get; set; } = UnitsTypeEnum.kMillimeterLengthUnits;
        // Name is the abbreviation that values and parameters carry; Word is the unit's name.
        static readonly Dictionary<UnitsTypeEnum, (string Name, string Word, double Cm)> Lengths = new Dictionary<UnitsTypeEnum, (string, string, double)>
        {
            [UnitsTypeEnum.kMillimeterLengthUnits] = ("mm", "millimeter", 0.1), [UnitsTypeEnum.kCentimeterLengthUnits] = ("cm", "centimeter", 1),
            [UnitsTypeEnum.kMeterLengthUnits] = ("m", "meter", 100), [UnitsTypeEnum.kInchLengthUnits] = ("in", "inch", 2.54),
            [UnitsTypeEnum.kFootLengthUnits] = ("ft", "foot", 30.48), [UnitsTypeEnum.kYardLengthUnits] = ("yd", "yard", 91.44),
            [UnitsTypeEnum.kMileLengthUnits] = ("mi", "mile", 160934.4), [UnitsTypeEnum.kMilLengthUnits] = ("mil", "mil", 0.00254),
        };
        public string GetStringFromType(UnitsTypeEnum type) => Lengths.TryGetValue(type, out var u) ? u.Word : type.ToString();

        /// <summary>A model value (cm for lengths, rad for angles) as text in the unit: "12.5 mm".</summary>
        public string GetStringFromValue(double value, object unit)
        {
            string u = unit as string ?? (unit is UnitsTypeEnum t && Lengths.TryGetValue(t, out var k) ? k.Name : "");
            var len = Lengths.Values.FirstOrDefault(l => l.Name == u);
            double v = len.Name != null ? value / len.Cm : u == "deg" ? value * 180 / Math.PI : value;
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + (u == "ul" || u == "" ? "" : " " + u);
        }

        /// <summary>An expression's model value: a number with an optional length unit.</summary>
        internal double ModelValueOf(string expression, string unit)
        {
            var m = System.Text.RegularExpressions.Regex.Match(expression ?? "", @"^\s*(-?[0-9.]+(?:[eE][-+]?[0-9]+)?)\s*([a-z]*)\s*$");
            if (!m.Success) throw new ArgumentException("Not a value: " + expression);
            double v = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            string u = m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : unit;
            var len = Lengths.Values.FirstOrDefault(l => l.Name == u);
            return len.Name != null ? v * len.Cm : u == "deg" ? v * Math.PI / 180 : v;
        }
    }

    public sealed partial class DisplaySettings
    {
        public GroundPlaneSettings GroundPlaneSettings { get; } = new GroundPlaneSettings();
    }

    public sealed partial class GroundPlaneSettings
    {
        public UnitVector UpDirection { get; set; } = new UnitVector(0, 1, 0);
    }

    public partial class Parameter
    {
        internal PartComponentDefinition Owner;
        public string Name { get; set; }
        public string Units { get; set; } = "mm";
        private string expression;
        public string Expression
        {
            get => expression;
            // Only a number with an optional unit word is accepted, and anything else throws
            // ArgumentException. The real parameter also takes arithmetic and names of other
            // parameters. Regenerate here only marks the document dirty.
            set { ModelValue = Owner.Document.UnitsOfMeasure.ModelValueOf(value, Units); expression = value; Owner.Regenerate(); }
        }
        public double ModelValue { get; private set; }
        public object Value => ModelValue;
        internal void Init(string expr) { ModelValue = Owner.Document.UnitsOfMeasure.ModelValueOf(expr, Units); expression = expr; }
    }

    public sealed partial class UserParameter : Parameter { }
    public sealed partial class ModelParameter : Parameter { }

    public sealed partial class Parameters : Items<Parameter>
    {
        internal PartComponentDefinition Owner;
        public Parameter this[string name] => List.First(p => p.Name == name);
        public UserParameters UserParameters => new UserParameters(this);
        internal T Add<T>(T p, string expr) where T : Parameter { p.Owner = Owner; p.Init(expr); List.Add(p); return p; }
    }

    public sealed partial class UserParameters
    {
        private readonly Parameters all;
        internal UserParameters(Parameters all) { this.all = all; }
        public UserParameter AddByExpression(string name, string expression, object units) =>
            all.Add(new UserParameter { Name = name, Units = units as string ?? "mm" }, expression);
    }

    public sealed partial class PartComponentDefinition
    {
        public PartDocument Document { get; }
        public SurfaceBodies SurfaceBodies { get; } = new SurfaceBodies();
        public Parameters Parameters { get; }
        public PartFeatures Features { get; }
        public PlanarSketches Sketches { get; }
        public WorkPlanes WorkPlanes { get; }
        public WorkAxes WorkAxes { get; }
        public WorkPoints WorkPoints { get; }
        public ReferenceComponents ReferenceComponents { get; }
        public ClientGraphicsCollection ClientGraphicsCollection { get; } = new ClientGraphicsCollection();
        public PartComponentDefinition(PartDocument doc)
        {
            Document = doc; Parameters = new Parameters { Owner = this };
            Features = new PartFeatures(this); Sketches = new PlanarSketches(this);
            WorkPlanes = new WorkPlanes(this); WorkAxes = new WorkAxes(this); WorkPoints = new WorkPoints();
            ReferenceComponents = new ReferenceComponents(this);
        }
        public Box RangeBox => Box.Of(SurfaceBodies.List.SelectMany(b => b.Faces.List).SelectMany(f => f.Points));
        internal void Regenerate() => Document.Dirty = true;

        /// <summary>Adds a finished body to the part (the modelling calls end here).</summary>
        internal SurfaceBody AddBody(SurfaceBody b)
        {
            b.Parent = this;
            if (string.IsNullOrEmpty(b.Name)) b.Name = "Solid" + (SurfaceBodies.Count + 1);
            SurfaceBodies.Add(b);
            Document.Dirty = true;
            return b;
        }
    }
}
