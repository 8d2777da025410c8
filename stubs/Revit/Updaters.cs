// Stand-in for the Revit 2024 API (Autodesk.Revit.DB failures and updaters): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FailureDefinitionId
    {
        private readonly Guid m_guid;

        public FailureDefinitionId(Guid guid) { m_guid = guid; }

        public override bool Equals(object obj)
        {
            FailureDefinitionId other = obj as FailureDefinitionId;
            return other != null && other.m_guid == m_guid;
        }

        public override int GetHashCode() { return m_guid.GetHashCode(); }
    }

    public enum FailureSeverity
    {
        Warning,
        Error,
    }

    public enum FailureResolutionType
    {
        DeleteElements,
    }

    // Failure definitions live in one static registry; re-creating an id replaces its definition.
    public class FailureDefinition
    {
        private static readonly Dictionary<FailureDefinitionId, FailureDefinition> s_definitions = new Dictionary<FailureDefinitionId, FailureDefinition>();
        internal readonly string m_message;
        internal readonly Dictionary<FailureResolutionType, string> m_captions = new Dictionary<FailureResolutionType, string>();

        private FailureDefinition(string message) { m_message = message; }

        /// <summary>
        /// Severity is ignored in this stub, whereas Revit keeps it and treats a posted warning
        /// differently from a posted error.
        /// </summary>
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            FailureDefinition definition = new FailureDefinition(messageString);
            s_definitions[id] = definition;
            return definition;
        }

        public FailureDefinition AddResolutionType(FailureResolutionType type, string caption, Type resolutionClass)
        {
            m_captions[type] = caption;
            return this;
        }

        internal static FailureDefinition Find(FailureDefinitionId id)
        {
            FailureDefinition definition;
            return id != null && s_definitions.TryGetValue(id, out definition) ? definition : null;
        }
    }

    public class FailureResolution
    {
    }

    public class DeleteElements : FailureResolution
    {
        private DeleteElements() { }

        /// <summary>
        /// The document and element id are ignored, so this resolution deletes nothing in this
        /// stub, whereas Revit's deletes the given element when the user chooses it.
        /// </summary>
        public static DeleteElements Create(Document document, ElementId elementId) { return new DeleteElements(); }
    }

    public class FailureMessage
    {
        internal readonly FailureDefinitionId m_id;
        internal readonly List<ElementId> m_elements = new List<ElementId>();
        internal readonly List<FailureResolutionType> m_resolutions = new List<FailureResolutionType>();

        public FailureMessage(FailureDefinitionId id) { m_id = id; }

        public FailureMessage SetFailingElements(ICollection<ElementId> ids)
        {
            m_elements.Clear();
            m_elements.AddRange(ids);
            return this;
        }

        public FailureMessage AddResolution(FailureResolutionType type, FailureResolution resolution)
        {
            m_resolutions.Add(type);
            return this;
        }

        // The one journal line the stand-in writes for a posted failure.
        internal string Describe()
        {
            FailureDefinition definition = FailureDefinition.Find(m_id);
            string caption = "";
            if (definition != null && m_resolutions.Count > 0)
            {
                definition.m_captions.TryGetValue(m_resolutions[0], out caption);
            }
            return "Failure posted: " + definition?.m_message + " | resolution: " + caption + " | elements: " + string.Join(", ", m_elements);
        }
    }

    public class UpdaterId
    {
        private readonly Guid m_addInId;
        private readonly Guid m_guid;

        public UpdaterId(AddInId addInId, Guid guid)
        {
            m_addInId = addInId.GetGUID();
            m_guid = guid;
        }

        public override bool Equals(object obj)
        {
            UpdaterId other = obj as UpdaterId;
            return other != null && other.m_addInId == m_addInId && other.m_guid == m_guid;
        }

        public override int GetHashCode() { return m_guid.GetHashCode() ^ m_addInId.GetHashCode(); }
    }

    public class ChangeType
    {
        /// <summary>
        /// Only addition and deletion flags exist in this stub, so parameter, geometry or
        /// any-change triggers cannot be expressed as they can in Revit.
        /// </summary>
        internal const int Addition = 1;
        internal const int Deletion = 2;
        internal readonly int m_flags;

        internal ChangeType(int flags) { m_flags = flags; }

        public static ChangeType ConcatenateChangeTypes(ChangeType type1, ChangeType type2)
        {
            return new ChangeType(type1.m_flags | type2.m_flags);
        }
    }

    public enum ChangePriority
    {
        Analysis,
        Annotations,
        Views,
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);

        string GetAdditionalInformation();

        ChangePriority GetChangePriority();

        UpdaterId GetUpdaterId();

        string GetUpdaterName();
    }

    public class UpdaterData
    {
        private readonly Document m_document;
        private readonly ICollection<ElementId> m_added;
        private readonly ICollection<ElementId> m_deleted;
        private readonly ICollection<ElementId> m_modified;

        internal UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> deleted, ICollection<ElementId> modified)
        {
            m_document = document;
            m_added = added;
            m_deleted = deleted;
            m_modified = modified;
        }

        public Document GetDocument() { return m_document; }

        public ICollection<ElementId> GetAddedElementIds() { return m_added; }

        public ICollection<ElementId> GetDeletedElementIds() { return m_deleted; }

        public ICollection<ElementId> GetModifiedElementIds() { return m_modified; }
    }

    // Registered updaters and their triggers, for every document; run by Transaction.Commit.
    public static class UpdaterRegistry
    {
        internal class Entry
        {
            internal IUpdater Updater;
            internal readonly List<KeyValuePair<ElementFilter, ChangeType>> Triggers = new List<KeyValuePair<ElementFilter, ChangeType>>();
        }

        private static readonly List<Entry> s_entries = new List<Entry>();

        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            // A second registration with the same id silently replaces the first and drops its
            // triggers in this stub, whereas Revit throws. isOptional is ignored.
            s_entries.RemoveAll(e => e.Updater.GetUpdaterId().Equals(updater.GetUpdaterId()));
            s_entries.Add(new Entry { Updater = updater });
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            Entry entry = s_entries.FirstOrDefault(e => e.Updater.GetUpdaterId().Equals(id));
            if (entry == null)
            {
                throw new ArgumentException("The updater is not registered.");
            }
            entry.Triggers.Add(new KeyValuePair<ElementFilter, ChangeType>(filter, change));
        }

        internal static List<Entry> Entries { get { return new List<Entry>(s_entries); } }
    }
}
