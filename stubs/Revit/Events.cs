// Stand-in for the Revit 2024 API (Autodesk.Revit.DB.Events): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>
    /// Every args class here carries only the document. Revit's pre-event args (Saving, SavingAs,
    /// Closing, SynchronizingWithCentral) offer Cancel, and its post-event args report a Status;
    /// neither exists in this stub, so a handler cannot cancel the host actions that raise these
    /// events.
    /// </summary>
    public abstract class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class DocumentOpenedEventArgs : DocumentEventArgs
    {
        internal DocumentOpenedEventArgs(Document document) : base(document) { }
    }

    public class DocumentCreatedEventArgs : DocumentEventArgs
    {
        internal DocumentCreatedEventArgs(Document document) : base(document) { }
    }

    public class DocumentClosingEventArgs : DocumentEventArgs
    {
        internal DocumentClosingEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavingEventArgs : DocumentEventArgs
    {
        internal DocumentSavingEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavingAsEventArgs : DocumentEventArgs
    {
        internal DocumentSavingAsEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavedEventArgs : DocumentEventArgs
    {
        internal DocumentSavedEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavedAsEventArgs : DocumentEventArgs
    {
        internal DocumentSavedAsEventArgs(Document document) : base(document) { }
    }

    public class DocumentSynchronizingWithCentralEventArgs : DocumentEventArgs
    {
        internal DocumentSynchronizingWithCentralEventArgs(Document document) : base(document) { }
    }

    public class DocumentSynchronizedWithCentralEventArgs : DocumentEventArgs
    {
        internal DocumentSynchronizedWithCentralEventArgs(Document document) : base(document) { }
    }

    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document m_document;
        private readonly List<ElementId> m_added;
        private readonly List<ElementId> m_modified;
        private readonly List<ElementId> m_deleted;

        internal DocumentChangedEventArgs(Document document, UndoOperation operation, List<ElementId> added, List<ElementId> modified, List<ElementId> deleted)
        {
            m_document = document;
            Operation = operation;
            m_added = added;
            m_modified = modified;
            m_deleted = deleted;
        }

        public UndoOperation Operation { get; }

        public Document GetDocument() { return m_document; }

        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) { return Filter(m_added, filter); }

        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) { return Filter(m_modified, filter); }

        public ICollection<ElementId> GetDeletedElementIds() { return new List<ElementId>(m_deleted); }

        // Keeps the ids whose element is in the document and passes the filter.
        private ICollection<ElementId> Filter(List<ElementId> ids, ElementFilter filter)
        {
            return ids.Where(id => filter.PassesFilter(m_document, id)).ToList();
        }
    }
}
