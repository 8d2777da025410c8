// Stand-in for the Revit 2024 API (Autodesk.Revit.DB transactions): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's enum also has Pending and Proceed, which this stub lacks.
    /// </summary>
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        Committed,
        RolledBack,
        Error,
    }

    // The saved state of one element.
    internal class ElementState
    {
        internal readonly Element Element;
        private readonly ElementId m_typeId;
        private readonly Transform m_transform;
        private readonly ExternalDataType m_edt;
        private readonly string m_name;
        private readonly Dictionary<Parameter, object> m_values;

        internal ElementState(Element e)
        {
            Element = e;
            m_typeId = e.m_typeId;
            m_transform = (e as DirectShape)?.m_transform;
            m_edt = e.m_edt;
            m_name = e.Name;
            m_values = e.m_parameters.Values.Distinct().ToDictionary(p => p, p => p.m_value);
        }

        internal void Apply()
        {
            Element.m_valid = true;
            Element.m_typeId = m_typeId;
            Element.m_edt = m_edt;
            Element.Name = m_name;
            if (Element is DirectShape)
            {
                ((DirectShape)Element).m_transform = m_transform;
            }
            foreach (KeyValuePair<Parameter, object> pair in m_values)
            {
                pair.Key.m_value = pair.Value;
            }
        }
    }

    // Records what an open transaction or group adds, modifies and deletes, from a snapshot taken at its start.
    internal class ChangeRecorder
    {
        internal readonly Dictionary<ElementId, ElementState> Snapshot;
        internal readonly List<ElementId> AddedIds = new List<ElementId>();
        internal readonly List<ElementId> ModifiedIds = new List<ElementId>();
        internal readonly List<Element> DeletedElements = new List<Element>();

        internal ChangeRecorder(Document document) { Snapshot = document.Snapshot(); }

        internal void Added(Element e) { AddedIds.Add(e.Id); }

        internal void Modified(Element e)
        {
            if (!ModifiedIds.Contains(e.Id))
            {
                ModifiedIds.Add(e.Id);
            }
        }

        internal void Deleted(Element e) { DeletedElements.Add(e); }

        internal List<ElementId> DeletedIds { get { return DeletedElements.Select(e => e.Id).ToList(); } }

        // Added ids without those deleted again.
        internal List<ElementId> NetAdded { get { return AddedIds.Except(DeletedIds).ToList(); } }

        // Modified ids without those added or deleted.
        internal List<ElementId> NetModified { get { return ModifiedIds.Except(AddedIds).Except(DeletedIds).ToList(); } }
    }

    public class Transaction : IDisposable
    {
        private readonly Document m_document;
        private ChangeRecorder m_recorder;
        private TransactionStatus m_status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            m_document = document;
            Name = name;
        }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (m_status == TransactionStatus.Started || m_document.m_recorders.Any(r => r is TransactionRecorder))
            {
                throw new InvalidOperationException("A transaction is already open in this document.");
            }
            m_recorder = new TransactionRecorder(m_document);
            m_document.m_recorders.Add(m_recorder);
            return m_status = TransactionStatus.Started;
        }

        // Runs the triggered updaters, closes the transaction, then raises DocumentChanged.
        public TransactionStatus Commit()
        {
            CheckStarted();
            foreach (UpdaterRegistry.Entry entry in UpdaterRegistry.Entries)
            {
                // Only addition and deletion triggers are matched, so an updater with only
                // modification triggers never runs here. Modified ids reach an updater only when
                // one of its addition or deletion triggers fires.
                List<ElementId> added = Matching(entry, ChangeType.Addition, m_recorder.NetAdded.Select(id => m_document.GetElement(id)));
                List<ElementId> deleted = Matching(entry, ChangeType.Deletion, m_recorder.DeletedElements);
                if (added.Count == 0 && deleted.Count == 0)
                {
                    continue;
                }
                try
                {
                    entry.Updater.Execute(new UpdaterData(m_document, added, deleted, m_recorder.NetModified));
                }
                catch (Exception ex)
                {
                    m_document.ControlledApplication.WriteJournalComment("Updater " + entry.Updater.GetUpdaterName() + " failed: " + ex, true);
                }
            }
            m_document.m_recorders.Remove(m_recorder);
            m_status = TransactionStatus.Committed;
            m_document.ControlledApplication.Raise("DocumentChanged", new DocumentChangedEventArgs(m_document, UndoOperation.TransactionCommitted,
                m_recorder.NetAdded, m_recorder.NetModified, m_recorder.DeletedIds));
            return m_status;
        }

        public TransactionStatus RollBack()
        {
            CheckStarted();
            m_document.m_recorders.Remove(m_recorder);
            // This rollback raises no DocumentChanged event, while the group rollback below does.
            m_document.Restore(m_recorder.Snapshot);
            return m_status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (m_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        private void CheckStarted()
        {
            if (m_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }
        }

        private static List<ElementId> Matching(UpdaterRegistry.Entry entry, int change, IEnumerable<Element> elements)
        {
            return elements.Where(e => e != null && entry.Triggers.Any(t => (t.Value.m_flags & change) != 0 && t.Key.Passes(e)))
                .Select(e => e.Id).Distinct().ToList();
        }

        private class TransactionRecorder : ChangeRecorder
        {
            internal TransactionRecorder(Document document) : base(document) { }
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document m_document;
        private ChangeRecorder m_recorder;
        private TransactionStatus m_status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document, string name)
        {
            m_document = document;
            Name = name;
        }

        public string Name { get; }

        public TransactionStatus Start()
        {
            // Any open recorder blocks the start in this stub, including another group, so groups
            // cannot be nested, whereas Revit allows a group to start inside another open group,
            // though not inside an open transaction.
            if (m_status == TransactionStatus.Started || m_document.m_recorders.Count > 0)
            {
                throw new InvalidOperationException("A transaction is already open in this document.");
            }
            m_recorder = new ChangeRecorder(m_document);
            m_document.m_recorders.Add(m_recorder);
            return m_status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate()
        {
            CheckStarted();
            m_document.m_recorders.Remove(m_recorder);
            return m_status = TransactionStatus.Committed;
        }

        // Restores the snapshot, then raises DocumentChanged with TransactionGroupRolledBack.
        public TransactionStatus RollBack()
        {
            CheckStarted();
            m_document.m_recorders.Remove(m_recorder);
            Dictionary<ElementId, ElementState> snapshot = m_recorder.Snapshot;
            List<ElementId> live = m_document.Elements.Select(e => e.Id).ToList();
            List<ElementId> readded = snapshot.Keys.Except(live).ToList();
            List<ElementId> removed = live.Except(snapshot.Keys).ToList();
            List<ElementId> modified = m_recorder.ModifiedIds.Where(id => snapshot.ContainsKey(id) && live.Contains(id)).ToList();
            m_document.Restore(snapshot);
            m_status = TransactionStatus.RolledBack;
            m_document.ControlledApplication.Raise("DocumentChanged", new DocumentChangedEventArgs(m_document, UndoOperation.TransactionGroupRolledBack,
                readded, modified, removed));
            return m_status;
        }

        public void Dispose()
        {
            if (m_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        private void CheckStarted()
        {
            if (m_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction group has not been started.");
            }
        }
    }
}
