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
        public CommandManager CommandManager { get; } = new CommandManager();
        public UserInterfaceManager UserInterfaceManager { get; } = new UserInterfaceManager();
        public ApplicationEvents ApplicationEvents { get; } = new ApplicationEvents();
        public View ActiveView { get; } = new View();
        public string StatusBarText { get; set; } = "";
        /// <summary>
        /// Always true in this stub, whereas the real property reports whether the host is ready to
        /// take API calls.
        /// </summary>
        public bool Ready => true;
        /// <summary>The host window's handle, set by the host program.</summary>
        public int MainFrameHWND { get; set; }
        public Application() { Documents = new Documents(this); }

        private _Document active;
        /// <summary>The document shown in the host's window; setting it raises the activate event.</summary>
        public _Document ActiveDocument
        {
            get => active;
            set { if (active == value) return; active = value; if (value != null) ApplicationEvents.Activated(value); }
        }

        internal void RaiseSaved(_Document d) { ApplicationEvents.Saving(d, EventTimingEnum.kBefore); ApplicationEvents.Saving(d, EventTimingEnum.kAfter); }
        /// <summary>Tells the add-in the model changed (a modelling or edit command ended).</summary>
        public void RaiseChanged(_Document d) => ApplicationEvents.Changed(d);
    }

    public sealed partial class Documents : IEnumerable
    {
        private readonly Application app;
        internal readonly List<_Document> OpenDocs = new List<_Document>();
        internal Documents(Application app) { this.app = app; }
        public int Count => OpenDocs.Count;
        public IEnumerator GetEnumerator() => OpenDocs.ToList().GetEnumerator();

        /// <summary>Opens a file in the stand-in's own format, or brings an open one to the front.</summary>
        public _Document Open(string fullFileName, bool openVisible = true)
        {
            var d = OpenDocs.FirstOrDefault(x => string.Equals(x.FullFileName, fullFileName, StringComparison.OrdinalIgnoreCase))
                ?? PartFile.Load(app, fullFileName);
            if (openVisible) app.ActiveDocument = d;
            return d;
        }

        internal void Close(_Document d)
        {
            app.ApplicationEvents.Closing(d, EventTimingEnum.kBefore);
            OpenDocs.Remove(d);
            if (app.ActiveDocument == d) app.ActiveDocument = OpenDocs.LastOrDefault();
            app.ApplicationEvents.Closing(d, EventTimingEnum.kAfter);
        }

        public _Document Add(DocumentTypeEnum type, string template = "", bool createVisible = true)
        {
            // The template argument is ignored here, whereas the real call builds the new document
            // from that template file.
            _Document d = type == DocumentTypeEnum.kAssemblyDocumentObject ? new AssemblyDocument() : new PartDocument();
            d.App = app;
            d.DisplayName = (type == DocumentTypeEnum.kAssemblyDocumentObject ? "Assembly" : "Part") + (OpenDocs.Count + 1);
            OpenDocs.Add(d);
            if (createVisible) app.ActiveDocument = d;
            return d;
        }
    }

    public sealed partial class FileManager
    {
        /// <summary>
        /// Returns a bare file name and ignores system and units, whereas the real call returns the
        /// full path of the matching template.
        /// </summary>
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
        /// <summary>
        /// The document argument is unused and nothing is recorded. Abort below only sets a flag
        /// and leaves every change in place, whereas the real Abort undoes the transaction's
        /// changes.
        /// </summary>
        public Transaction StartTransaction(_Document doc, string name) => new Transaction { DisplayName = name };
    }

    public sealed partial class MeasureTools
    {
        /// <summary>The least distance between the two bodies' facet corners (cm).</summary>
        public double GetMinimumDistance(object a, object b, InferredTypeEnum ta, InferredTypeEnum tb, ref object context) => GetMinimumDistance(a, b, ta, tb);

        public double GetMinimumDistance(object a, object b, InferredTypeEnum ta = InferredTypeEnum.kNoInference, InferredTypeEnum tb = InferredTypeEnum.kNoInference)
        {
            IEnumerable<Point> Pts(object o) => o is SurfaceBody s ? s.Faces.List.SelectMany(f => f.Points) : o is Face f ? f.Points : o is Edge e ? e.Pts : new[] { (Point)o };
            var pb = Pts(b).ToList();
            return Pts(a).Min(p => pb.Min(q => p.DistanceTo(q)));
        }
    }
}
