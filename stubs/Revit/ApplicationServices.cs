// Stand-in for the Revit 2024 API (Autodesk.Revit.ApplicationServices): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    // The host application: journal, document events, and the documents saved by path.
    public class ControlledApplication
    {
        private static ControlledApplication s_current;
        private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();
        private readonly Dictionary<string, Document> m_saved = new Dictionary<string, Document>();

        /// <summary>
        /// The public constructor exists only in this stub; in Revit the host creates the
        /// ControlledApplication and add-ins receive it. Each construction also replaces the static
        /// Current, so PostInHouseDbgWarn writes to the journal of the last instance built.
        /// </summary>
        public ControlledApplication(AddInId activeAddInId, string currentUsersAddinsDataFolderPath)
        {
            ActiveAddInId = activeAddInId;
            CurrentUsersAddinsDataFolderPath = currentUsersAddinsDataFolderPath;
            Application = new Application(this);
            s_current = this;
        }

        internal static ControlledApplication Current { get { return s_current; } }

        public AddInId ActiveAddInId { get; }

        public string CurrentUsersAddinsDataFolderPath { get; }

        public Application Application { get; }

        public List<string> Journal { get; } = new List<string>();

        /// <summary>
        /// This stub ignores the second argument and keeps the comment in the in-memory Journal
        /// list, echoing it to the console. In Revit this parameter asks for a time stamp on the
        /// comment, and the comment goes into the session's journal file.
        /// </summary>
        public void WriteJournalComment(string comment, bool bWarning)
        {
            lock (Journal)
            {
                Journal.Add(comment);
            }
            Console.WriteLine("Journal: " + comment);
        }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add { On("DocumentOpened", value); } remove { Off("DocumentOpened", value); } }

        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated { add { On("DocumentCreated", value); } remove { Off("DocumentCreated", value); } }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add { On("DocumentChanged", value); } remove { Off("DocumentChanged", value); } }

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add { On("DocumentClosing", value); } remove { Off("DocumentClosing", value); } }

        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral { add { On("DocumentSynchronizingWithCentral", value); } remove { Off("DocumentSynchronizingWithCentral", value); } }

        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral { add { On("DocumentSynchronizedWithCentral", value); } remove { Off("DocumentSynchronizedWithCentral", value); } }

        public event EventHandler<DocumentSavingEventArgs> DocumentSaving { add { On("DocumentSaving", value); } remove { Off("DocumentSaving", value); } }

        public event EventHandler<DocumentSavingAsEventArgs> DocumentSavingAs { add { On("DocumentSavingAs", value); } remove { Off("DocumentSavingAs", value); } }

        public event EventHandler<DocumentSavedEventArgs> DocumentSaved { add { On("DocumentSaved", value); } remove { Off("DocumentSaved", value); } }

        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs { add { On("DocumentSavedAs", value); } remove { Off("DocumentSavedAs", value); } }

        // Host: how many handlers the named event has.
        public int HandlerCount(string eventName)
        {
            Delegate d;
            return m_handlers.TryGetValue(eventName, out d) && d != null ? d.GetInvocationList().Length : 0;
        }

        // Host action: a new empty document; raises DocumentCreated.
        public Document NewDocument()
        {
            Document document = new Document(this);
            Raise("DocumentCreated", new DocumentCreatedEventArgs(document));
            return document;
        }

        // Host action: reopens the document last saved at that path (the same object); raises DocumentOpened.
        public Document OpenDocument(string path)
        {
            Document document;
            if (!m_saved.TryGetValue(Path.GetFullPath(path), out document))
            {
                throw new FileNotFoundException("No document was saved at this path.", path);
            }
            Raise("DocumentOpened", new DocumentOpenedEventArgs(document));
            return document;
        }

        internal void Register(string path, Document document)
        {
            m_saved[Path.GetFullPath(path)] = document;
        }

        internal void Raise<T>(string eventName, T args)
        {
            Delegate d;
            if (m_handlers.TryGetValue(eventName, out d))
            {
                ((EventHandler<T>)d)?.Invoke(this, args);
            }
        }

        private void On(string eventName, Delegate handler)
        {
            Delegate d;
            m_handlers.TryGetValue(eventName, out d);
            m_handlers[eventName] = Delegate.Combine(d, handler);
        }

        private void Off(string eventName, Delegate handler)
        {
            Delegate d;
            if (m_handlers.TryGetValue(eventName, out d))
            {
                m_handlers[eventName] = Delegate.Remove(d, handler);
            }
        }
    }

    public class Application
    {
        private readonly ControlledApplication m_app;

        internal Application(ControlledApplication app) { m_app = app; }

        // True when the environment variable REVIT_DEBUG_MODES (names separated by ';' or ',') holds the name.
        public static bool IsDebugModeSet(string name)
        {
            string modes = Environment.GetEnvironmentVariable("REVIT_DEBUG_MODES") ?? "";
            return modes.Split(';', ',').Any(m => m.Trim() == name);
        }

        public static void PostInHouseDbgWarn(string msg, string owner, string date, [CallerLineNumber] int line = 0, [CallerFilePath] string file = "")
        {
            if (ControlledApplication.Current != null)
            {
                ControlledApplication.Current.WriteJournalComment("DbgWarn: " + msg, true);
            }
            else
            {
                Console.WriteLine("DbgWarn: " + msg);
            }
        }

        public void WriteJournalComment(string comment, bool bWarning)
        {
            m_app.WriteJournalComment(comment, bWarning);
        }
    }
}
