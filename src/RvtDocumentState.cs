using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.CoordinationModelDB
{
    /// <summary>
    /// Keeps what the document events tell about an open Revit document.
    /// </summary>
    public class RvtDocumentState
    {
        /// <summary>
        /// Keyed by Document; an entry lives until Remove is called for it.
        /// </summary>
        private static Dictionary<Document, RvtDocumentState> s_states = new Dictionary<Document, RvtDocumentState>();

        // true between the Saving/SavingAs and the Saved/SavedAs events
        public bool DocSaving { get; set; }

        // true between the SynchronizingWithCentral and the SynchronizedWithCentral events
        public bool DocSynchronizingWithCentral { get; set; }

        /// <summary>
        /// Gets the state of the document, or null if the document is not tracked.
        /// </summary>
        public static RvtDocumentState GetState(Document document)
        {
            // A null document gives null instead of throwing from the dictionary.
            RvtDocumentState state = null;
            if (document != null)
                s_states.TryGetValue(document, out state);
            return state;
        }

        public static void Add(Document document)
        {
            // Adding a tracked document again keeps its existing state and flags.
            if (!s_states.ContainsKey(document))
                s_states.Add(document, new RvtDocumentState());
        }

        public static void Remove(Document document)
        {
            // Removing an untracked document does nothing; a null document throws.
            s_states.Remove(document);
        }
    }
}
