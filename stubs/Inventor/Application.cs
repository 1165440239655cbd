// Stand-in for the CAD host's application object: documents, transient geometry, transactions,
// commands and the user interface manager, all in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite addInSiteObject, bool firstTime);
        void Deactivate();
        void ExecuteCommand(int commandID);
        object Automation { get; }
    }

    public sealed partial class ApplicationAddInSite
    {
        public Application Application { get; }
        public ApplicationAddInSite(Application app) { Application = app; }
    }

    public sealed partial class Application
    {
        public Documents Documents { get; }
        public TransientGeometry TransientGeometry { get; } = new TransientGeometry();
        public TransientObjects TransientObjects { get; } = new TransientObjects();
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public FileManager FileManager { get; } = new FileManager();
        public MeasureTools MeasureTools { get; } = new MeasureTools();
        public string StatusBarText { get; set; } = "";
        public bool Ready => true;
        public int MainFrameHWND => 0;
        public Application() { Documents = new Documents(this); }

        /// <summary>The document shown in the host's window.</summary>
        public _Document ActiveDocument { get; set; }
    }

    public sealed partial class Documents : IEnumerable
    {
        private readonly Application app;
        internal readonly List<_Document> Open = new List<_Document>();
        internal Documents(Application app) { this.app = app; }
        public int Count => Open.Count;
        public IEnumerator GetEnumerator() => Open.ToList().GetEnumerator();

        public _Document Add(DocumentTypeEnum type, string template = "", bool createVisible = true)
        {
            _Document d = type == DocumentTypeEnum.kAssemblyDocumentObject ? new AssemblyDocument() : new PartDocument();
            d.App = app;
            d.DisplayName = (type == DocumentTypeEnum.kAssemblyDocumentObject ? "Assembly" : "Part") + (Open.Count + 1);
            Open.Add(d);
            if (createVisible) app.ActiveDocument = d;
            return d;
        }
    }

    public sealed partial class FileManager
    {
        public string GetTemplateFile(DocumentTypeEnum type, object system = null, object units = null) =>
            type == DocumentTypeEnum.kAssemblyDocumentObject ? "Standard.iam" : "Standard.ipt";
    }

    public sealed partial class Transaction
    {
        public string DisplayName { get; internal set; }
        public bool Ended { get; private set; }
        public bool Aborted { get; private set; }
        public void End() => Ended = true;
        public void Abort() => Aborted = true;
    }

    public sealed partial class TransactionManager
    {
        public Transaction StartTransaction(_Document doc, string name) => new Transaction { DisplayName = name };
    }

    public sealed partial class MeasureTools
    {
        /// <summary>The least distance between the two bodies' facet corners (cm).</summary>
        public double GetMinimumDistance(object a, object b, InferredTypeEnum ta = InferredTypeEnum.kNoInference, InferredTypeEnum tb = InferredTypeEnum.kNoInference, object context = null)
        {
            IEnumerable<Point> Pts(object o) => o is SurfaceBody s ? s.Faces.List.SelectMany(f => f.Points) : o is Face f ? f.Points : o is Edge e ? e.Pts : new[] { (Point)o };
            var pb = Pts(b).ToList();
            return Pts(a).Min(p => pb.Min(q => p.DistanceTo(q)));
        }
    }
}
