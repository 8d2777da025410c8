// Stand-in for the Revit 2024 API (Autodesk.Revit.DB.Document): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    // An in-memory element table; the open Transaction/TransactionGroup recorders track its changes.
    public class Document
    {
        private readonly ControlledApplication m_app;
        private readonly Dictionary<ElementId, Element> m_elements = new Dictionary<ElementId, Element>();
        private long m_nextId = 1000;
        internal readonly List<ChangeRecorder> m_recorders = new List<ChangeRecorder>();

        internal Document(ControlledApplication app)
        {
            m_app = app;
            ActiveProjectLocation = new ProjectLocation();
            Default3DView = new View3D(this)
            {
                Name = "{3D}",
                Origin = new XYZ(0, 0, 100),
                ViewDirection = new XYZ(0, 0, -1),
                UpDirection = new XYZ(0, 1, 0),
            };
            Add(Default3DView);
        }

        public Application Application { get { return m_app.Application; } }

        internal ControlledApplication ControlledApplication { get { return m_app; } }

        public string PathName { get; private set; } = "";

        public string Title { get { return string.IsNullOrEmpty(PathName) ? "Untitled" : Path.GetFileNameWithoutExtension(PathName); } }

        public bool IsWorkshared { get; set; }

        public ProjectLocation ActiveProjectLocation { get; }

        // Host: the 3D view created with the document.
        public View3D Default3DView { get; }

        public Element GetElement(ElementId id)
        {
            Element e;
            return id != null && m_elements.TryGetValue(id, out e) ? e : null;
        }

        // Deletes the element and, for an element type, the elements of that type.
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element target = GetElement(elementId);
            if (target == null)
            {
                throw new ArgumentException("The element does not exist in the document: " + elementId);
            }
            List<Element> doomed = new List<Element> { target };
            doomed.AddRange(Elements.Where(e => e != target && e.m_typeId == elementId));
            foreach (Element e in doomed)
            {
                m_elements.Remove(e.Id);
                e.m_valid = false;
                foreach (ChangeRecorder r in m_recorders)
                {
                    r.Deleted(e);
                }
            }
            return doomed.Select(e => e.Id).ToList();
        }

        public void PostFailure(FailureMessage message)
        {
            m_app.WriteJournalComment(message.Describe(), true);
        }

        // Host action: raises DocumentSaving and DocumentSaved; the document must have a path.
        public void Save()
        {
            if (string.IsNullOrEmpty(PathName))
            {
                throw new InvalidOperationException("The document has never been saved.");
            }
            m_app.Raise("DocumentSaving", new DocumentSavingEventArgs(this));
            m_app.Register(PathName, this);
            m_app.Raise("DocumentSaved", new DocumentSavedEventArgs(this));
        }

        // Host action: raises DocumentSavingAs, sets the path, registers the document under it, raises DocumentSavedAs.
        public void SaveAs(string path)
        {
            m_app.Raise("DocumentSavingAs", new DocumentSavingAsEventArgs(this));
            PathName = path;
            m_app.Register(path, this);
            m_app.Raise("DocumentSavedAs", new DocumentSavedAsEventArgs(this));
        }

        // Host action: raises DocumentSynchronizingWithCentral then DocumentSynchronizedWithCentral.
        public void SynchronizeWithCentral()
        {
            m_app.Raise("DocumentSynchronizingWithCentral", new DocumentSynchronizingWithCentralEventArgs(this));
            m_app.Raise("DocumentSynchronizedWithCentral", new DocumentSynchronizedWithCentralEventArgs(this));
        }

        // Host action: raises DocumentClosing; the document stays registered by path.
        public void Close()
        {
            m_app.Raise("DocumentClosing", new DocumentClosingEventArgs(this));
        }

        // Live elements in id order.
        internal IEnumerable<Element> Elements { get { return m_elements.Values.OrderBy(e => e.Id.Value).ToList(); } }

        internal T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(m_nextId++);
            element.m_valid = true;
            m_elements[element.Id] = element;
            foreach (ChangeRecorder r in m_recorders)
            {
                r.Added(element);
            }
            return element;
        }

        internal void RecordModified(Element element)
        {
            foreach (ChangeRecorder r in m_recorders)
            {
                r.Modified(element);
            }
        }

        internal Dictionary<ElementId, ElementState> Snapshot()
        {
            return m_elements.Values.ToDictionary(e => e.Id, e => new ElementState(e));
        }

        // Puts back a snapshot: its elements become valid with their saved state, the others are removed.
        internal void Restore(Dictionary<ElementId, ElementState> snapshot)
        {
            foreach (Element e in m_elements.Values.Where(e => !snapshot.ContainsKey(e.Id)).ToList())
            {
                e.m_valid = false;
                m_elements.Remove(e.Id);
            }
            foreach (ElementState state in snapshot.Values)
            {
                state.Apply();
                m_elements[state.Element.Id] = state.Element;
            }
        }
    }
}
