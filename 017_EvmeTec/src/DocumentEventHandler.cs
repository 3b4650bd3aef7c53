namespace EvmeTec
{
    /// <summary>
    /// Events of one open document. The add-in keeps one handler per document in its OpenDocs table; when the
    /// document closes, the handler detaches itself and leaves the table.
    /// </summary>
    public class DocumentEventHandler
    {
        protected readonly SldWorks.ModelDoc2 document;
        protected readonly FenmeFen userAddin;

        public DocumentEventHandler(SldWorks.ModelDoc2 modDoc, FenmeFen addin)
        {
            document = modDoc;
            userAddin = addin;
        }

        public virtual bool AttachEventHandlers() => true;

        public virtual bool DetachEventHandlers()
        {
            userAddin.DetachModelEventHandler(document);
            return true;
        }
    }

    public class PartEventHandler : DocumentEventHandler
    {
        readonly SldWorks.PartDoc doc;

        public PartEventHandler(SldWorks.ModelDoc2 modDoc, FenmeFen addin) : base(modDoc, addin)
        {
            doc = (SldWorks.PartDoc)modDoc;
        }

        public override bool AttachEventHandlers()
        {
            doc.DestroyNotify += OnDestroy;
            return true;
        }

        public override bool DetachEventHandlers()
        {
            doc.DestroyNotify -= OnDestroy;
            return base.DetachEventHandlers();
        }

        public int OnDestroy()
        {
            DetachEventHandlers();
            return 0;
        }
    }

    public class AssemblyEventHandler : DocumentEventHandler
    {
        readonly SldWorks.AssemblyDoc doc;

        public AssemblyEventHandler(SldWorks.ModelDoc2 modDoc, FenmeFen addin) : base(modDoc, addin)
        {
            doc = (SldWorks.AssemblyDoc)modDoc;
        }

        public override bool AttachEventHandlers()
        {
            doc.DestroyNotify += OnDestroy;
            return true;
        }

        public override bool DetachEventHandlers()
        {
            doc.DestroyNotify -= OnDestroy;
            return base.DetachEventHandlers();
        }

        public int OnDestroy()
        {
            DetachEventHandlers();
            return 0;
        }
    }

    public class DrawingEventHandler : DocumentEventHandler
    {
        readonly SldWorks.DrawingDoc doc;

        public DrawingEventHandler(SldWorks.ModelDoc2 modDoc, FenmeFen addin) : base(modDoc, addin)
        {
            doc = (SldWorks.DrawingDoc)modDoc;
        }

        public override bool AttachEventHandlers()
        {
            doc.DestroyNotify += OnDestroy;
            return true;
        }

        public override bool DetachEventHandlers()
        {
            doc.DestroyNotify -= OnDestroy;
            return base.DetachEventHandlers();
        }

        public int OnDestroy()
        {
            DetachEventHandlers();
            return 0;
        }
    }
}
