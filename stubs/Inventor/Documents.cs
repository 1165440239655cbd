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
        public string DisplayName { get; set; } = "";
        public string InternalName { get; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        public virtual DocumentTypeEnum DocumentType => DocumentTypeEnum.kUnknownDocumentObject;
        public bool Dirty { get; set; }
        public _Document() { AttributeSets = new AttributeSets(this); }
    }

    public partial class Document : _Document { }

    public partial class PartDocument : Document
    {
        public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kPartDocumentObject;
        public PartComponentDefinition ComponentDefinition { get; }
        public PartDocument() { ComponentDefinition = new PartComponentDefinition(this); }
    }

    public partial class AssemblyDocument : Document
    {
        public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kAssemblyDocumentObject;
    }

    public sealed partial class PartComponentDefinition
    {
        public PartDocument Document { get; }
        public SurfaceBodies SurfaceBodies { get; } = new SurfaceBodies();
        public PartComponentDefinition(PartDocument doc) { Document = doc; }
        public Box RangeBox => Box.Of(SurfaceBodies.List.SelectMany(b => b.Faces.List).SelectMany(f => f.Points));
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
