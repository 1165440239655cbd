// Stand-in for the CAD host's assemblies and their derive into a part: an assembly is a list of
// components, each a part file placed at an offset; deriving copies each component's bodies
// into the new part, one body per component.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    public sealed partial class ComponentOccurrence
    {
        internal string PartFile; internal Vector Offset;
        internal AssemblyDocument Owner;
        public string Name { get; set; }
        public ComponentOccurrencesEnumerator SubOccurrences { get; } = new ComponentOccurrencesEnumerator(new ComponentOccurrence[0]);
        /// <summary>The component's bodies, read from its part file and placed at its offset.</summary>
        internal List<SurfaceBody> Bodies() => Inventor.PartFile.ReadBodies(PartFile, Offset);
        public Box RangeBox => Box.Of(Bodies().SelectMany(b => b.Faces.List).SelectMany(f => f.Points));
    }

    public sealed partial class ComponentOccurrencesEnumerator : Items<ComponentOccurrence>
    {
        internal ComponentOccurrencesEnumerator(IEnumerable<ComponentOccurrence> o) : base(o) { }
    }

    public sealed partial class ComponentOccurrences : Items<ComponentOccurrence>
    {
        internal AssemblyDocument Owner;
        /// <summary>
        /// With no nested components in this stub, this is the same list as the top level, and
        /// SubOccurrences stays empty. The real property walks down into subassemblies.
        /// </summary>
        public ComponentOccurrencesEnumerator AllLeafOccurrences => new ComponentOccurrencesEnumerator(List);

        /// <summary>Places a part file in the assembly at the given offset (cm).</summary>
        public ComponentOccurrence AddByFile(string partFile, double x = 0, double y = 0, double z = 0)
        {
            var o = new ComponentOccurrence { Owner = Owner, PartFile = partFile, Offset = new Vector(x, y, z),
                Name = System.IO.Path.GetFileNameWithoutExtension(partFile) + ":" + (List.Count(c => c.PartFile == partFile) + 1) };
            List.Add(o);
            Owner.Dirty = true;
            return o;
        }
    }

    public sealed partial class AssemblyComponentDefinition
    {
        public ComponentOccurrences Occurrences { get; }
        internal AssemblyComponentDefinition(AssemblyDocument doc) { Occurrences = new ComponentOccurrences { Owner = doc }; }
    }

    public sealed partial class DocumentDescriptor { public _Document ReferencedDocument { get; internal set; } }

    public sealed partial class DerivedAssemblyDefinition
    {
        internal string File;
        public DerivedComponentStyleEnum DeriveStyle { get; set; } = DerivedComponentStyleEnum.kDeriveAsSingleBodyNoSeams;
    }

    public sealed partial class DerivedAssemblyComponent
    {
        public DocumentDescriptor ReferencedDocumentDescriptor { get; internal set; }
    }

    public sealed partial class DerivedAssemblyComponents : Items<DerivedAssemblyComponent>
    {
        private readonly PartComponentDefinition def;
        internal DerivedAssemblyComponents(PartComponentDefinition def) { this.def = def; }
        public DerivedAssemblyDefinition CreateDefinition(string fullDocumentName) => new DerivedAssemblyDefinition { File = fullDocumentName };

        public DerivedAssemblyComponent Add(DerivedAssemblyDefinition d)
        {
            var app = def.Document.App;
            var asm = (AssemblyDocument)(app.Documents.OpenDocs.FirstOrDefault(x => string.Equals(x.FullFileName, d.File, StringComparison.OrdinalIgnoreCase))
                ?? PartFile.Load(app, d.File));
            var pieces = asm.ComponentDefinition.Occurrences.List.Select(o => o.Bodies()).ToList();
            if (d.DeriveStyle == DerivedComponentStyleEnum.kDeriveAsMultipleBodies)
                foreach (var bodies in pieces) { var b = bodies.First(); b.Own(bodies.SelectMany(x => x.Faces.List)); b.Name = null; def.AddBody(b); }
            else if (pieces.Count > 0)
            {
                // Every style other than multiple bodies only gathers all the components' faces
                // into the first body, keeping faces where components touch or overlap. The real
                // single-body derive joins them into one solid.
                var all = pieces.SelectMany(x => x).ToList(); var b = all.First(); b.Own(all.SelectMany(x => x.Faces.List)); b.Name = null; def.AddBody(b);
            }
            var c = new DerivedAssemblyComponent { ReferencedDocumentDescriptor = new DocumentDescriptor { ReferencedDocument = asm } };
            List.Add(c);
            return c;
        }
    }

    public sealed partial class ReferenceComponents
    {
        public DerivedAssemblyComponents DerivedAssemblyComponents { get; }
        internal ReferenceComponents(PartComponentDefinition def) { DerivedAssemblyComponents = new DerivedAssemblyComponents(def); }
    }
}
