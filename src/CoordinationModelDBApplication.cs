/////////////////////////////////////////////////////////////////////////
// CoordinationModelDBApplication.cs - deals with application-level stuff for the CoordinationModelDB.
/////////////////////////////////////////////////////////////////////////
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.ApplicationServices;
using Autodesk.CoordinationModelDB.Analytics;


namespace Autodesk.CoordinationModelDB
{
    /// <summary>
    /// Acts as a Revit database-level add-in that registers a BIM360ExternalDataTypeServer with
    /// Revit's external data type service, prepares a file-cache root in the user's add-in data
    /// folder, and then subscribes to document events. Open, create and close events add or remove
    /// per-document RvtDocumentState entries. Save and sync events set or clear flags on that
    /// state, and completed saves collect document statistics. When the EnableOldCoordinationModel
    /// debug mode is set, the class also tracks opened documents and per-document file caches. In
    /// that mode it creates, destroys or reloads NavisworksServer objects as handle elements
    /// change, buffering undo data while a transaction group is open. OnShutdown removes the
    /// handlers and empties the caches.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class CoordinationModelDBApplication : IExternalDBApplication
    {
        /// <summary>
        /// Taken from the controlled application's ActiveAddInId in OnStartup; its GUID feeds
        /// s_applicationIdString, and the id itself is passed to CoordinationModelDBUpdater.Init.
        /// </summary>
        private static AddInId s_applicationId = null;
        private static string s_applicationIdString = null;
        /// <summary>
        /// OnStartup sets this to true on entry and clears it only as its very last step. Any early
        /// return, including the debug-mode abort that still reports Succeeded, therefore leaves it
        /// true, and every document handler that calls StartUpSucceeded returns at once.
        /// </summary>
        private static bool s_Error = false; // true if we encountered an error on startup
        /// <summary>
        /// Stored so the static WriteJournalComment can reach the journal; until OnStartup assigns
        /// it, journal comments are silently dropped.
        /// </summary>
        private static ControlledApplication s_controlledApplication = null;
        /// <summary>
        /// Assigned only under the EnableOldCoordinationModel debug mode, and left null if the
        /// registry's service is not a MultiServerService, because of the 'as' cast.
        /// </summary>
        private static MultiServerService s_serviceDC3D = null;
        /// <summary>
        /// File name handed to NavisworksServerManagement.CreateServersFromFileList each time a
        /// document is opened or created.
        /// </summary>
        private static string s_serverListScript = "NavisFileList.ini";

        // Id of the handle type parameter that holds the application id.
        public static readonly Guid ApplicationIdGuid = new Guid("6c4f4a58-1e6b-4b8e-9b43-2f0d2e1a7c03");

        // Revit documents that have been opened.
        private static HashSet<Autodesk.Revit.DB.Document> m_openedDocuments = new HashSet<Autodesk.Revit.DB.Document>();

        // Revit documents that have began a transaction group.
        private static HashSet<Autodesk.Revit.DB.Document> m_documentsInATransactionGroup =
            new HashSet<Autodesk.Revit.DB.Document>();

        // Maps Revit documents to currently active file caches.
        private static Dictionary<Document, FileCache> s_fileCaches = new Dictionary<Document, FileCache>();

        // The root directory of the FileCache is the first argument.
        private static string s_cacheRootPath = null;

        // The FileCache directory is $CacheRoot/CoordinationModel/FileCache.
        private static List<string> s_cacheDirectoryNames = new List<string>() { "CoordinationModel", "FileCache" };

        // The list of currently active file cache.
        private static FileCache s_fileCache = null;

        // Temporary lists of servers added, deleted or modified.
        private static List<ElementId> s_addedHandleIds = new List<ElementId>();
        /// <summary>
        /// While a document is in a transaction group, deleted servers are recorded here instead of
        /// destroyed, so a group rollback can recreate them from their handle elements. Like the
        /// added and modified lists, it is static and shared by all documents, and it is emptied
        /// only in OnEndTransactionGroup.
        /// </summary>
        private static List<ElementId> s_deletedHandleIds = new List<ElementId>();
        /// <summary>
        /// Holds the handle Element objects themselves rather than ids; on rollback each one is
        /// compared again with its server to decide between a reload and an unload.
        /// </summary>
        private static List<Element> s_modifiedHandles = new List<Element>();

        /// <summary>
        /// Called to return the current ApplicationId.
        /// </summary>
        /// <returns>The AddInId.</returns>
        public static string GetApplicationIdString()
        {
            // Stays null until OnStartup has read the add-in GUID.
            return s_applicationIdString;
        }

        /// <summary>
        /// Gets the 3d service associated with this Add-In.
        /// </summary>
        public static MultiServerService GetDirectContext3DService()
        {
            // Returns null unless startup ran with the EnableOldCoordinationModel debug mode and
            // the service cast succeeded.
            return s_serviceDC3D;
        }

        /// <summary>
        /// The steps run in a fixed order: service registration, cache-root setup, cache cleanup,
        /// an optional debug-mode abort, an optional updater initialisation, and finally the event
        /// subscriptions. Any failure returns before the subscriptions are made.
        /// </summary>
        public ExternalDBApplicationResult OnStartup(ControlledApplication application)
        {
            // Startup is assumed to fail until the final step proves otherwise.
            s_Error = true;
            s_applicationId = application.ActiveAddInId;
            s_controlledApplication = application;
            AuthenticationProviderImpl.Initialize();

            Autodesk.CoordinationModelDB.Analytics.CoordinationModelADPAnalytics.Instance.SetApplication(application);

            try
            {
                // GetGUID sits inside the try block, so an exception here is journaled and turned
                // into a Failed result.
                Guid applicationGuid = s_applicationId.GetGUID();
                s_applicationIdString = applicationGuid.ToString();


                // The same debug-mode check recurs in most handlers below; it switches on the
                // older server-per-handle path.
                if (Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("EnableOldCoordinationModel"))
                {
                    // Grab the built-in Direct Context 3D service.
                    // We need to keep this around stay compatible with the Navisworks coordination model.
                    ExternalServiceId externalServiceId_DC3D = Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.DirectContext3DService;
                    s_serviceDC3D = ExternalServiceRegistry.GetService(externalServiceId_DC3D) as MultiServerService;
                }


                // Register BIM360ExternalDataServer
                BIM360ExternalDataTypeServer server = new BIM360ExternalDataTypeServer();

                ExternalServiceId externalServiceId_EDT = Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.ExternalDataTypeService;
                ExternalService service = ExternalServiceRegistry.GetService(externalServiceId_EDT);
                // If the service is not a MultiServerService, the cast yields null and the server
                // is silently left unregistered.
                MultiServerService multiServerService = service as MultiServerService;

                if (multiServerService != null)
                {
                    multiServerService.AddServer(server);
                    //enable the EDT service in every instance of Revit
                    multiServerService.SetServerState(server.GetServerId(), null, true);
                }
            }
            catch (Exception ex)
            {
                // The error flag is still true here, so StartUpSucceeded reports failure
                // afterwards.
                WriteJournalComment("Exception in CoordinationModelDBApplication.OnStartup(): " + ex.ToString());
                return ExternalDBApplicationResult.Failed;
            }

            // On failure, s_cacheRootPath stays null and startup fails before any event is
            // subscribed.
            if (!setupFileCacheRoot(s_controlledApplication, out s_cacheRootPath))
            {
                return ExternalDBApplicationResult.Failed;
            }

            // Only the first directory name is appended, so for a root R the cleaned folder is R
            // followed by the separator and "CoordinationModel", which is the parent of the
            // FileCache subfolder that GetFileCache later creates.
            FileCache.CleanDirectory(s_cacheRootPath + Path.DirectorySeparatorChar + s_cacheDirectoryNames[0]);

            // Returning Succeeded here skips the event subscriptions and leaves s_Error true, so
            // the add-in loads but reacts to no document events.
            if (Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("DisableCoordinationModel"))
            {
                WriteJournalComment("Aborting initialization of CoordinationModelDBApplication according to debug mode.");

                return ExternalDBApplicationResult.Succeeded;
            }

            if (Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("EnableOldCoordinationModel"))
            {
                try
                {
                    // The updater is initialised only for the old coordination model; a failure
                    // here fails the whole startup.
                    CoordinationModelDBUpdater.Init(s_applicationId);
                }
                catch (Exception ex)
                {
                    WriteJournalComment("Exception while configuring updater in CoordinationModelDBApplication.OnStartup(): " + ex.ToString());
                    return ExternalDBApplicationResult.Failed;
                }
            }

            // Each handler is bound to this instance; OnShutdown removes the same ten handlers.
            s_controlledApplication.DocumentOpened += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentOpenedEventArgs>(OnDocumentOpened);
            s_controlledApplication.DocumentCreated += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentCreatedEventArgs>(OnDocumentCreated);
            s_controlledApplication.DocumentChanged += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentChangedEventArgs>(OnDocumentChanged);
            s_controlledApplication.DocumentClosing += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentClosingEventArgs>(OnDocumentClosing);

            s_controlledApplication.DocumentSynchronizingWithCentral += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentSynchronizingWithCentralEventArgs>(OnDocumentSynchronizingWithCentral);
            s_controlledApplication.DocumentSynchronizedWithCentral += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentSynchronizedWithCentralEventArgs>(OnDocumentSynchronizedWithCentral);

            s_controlledApplication.DocumentSaving += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentSavingEventArgs>(OnDocumentSaving);
            s_controlledApplication.DocumentSavingAs += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentSavingAsEventArgs>(OnDocumentSavingAs);

            s_controlledApplication.DocumentSaved += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentSavedEventArgs>(OnDocumentSaved);
            s_controlledApplication.DocumentSavedAs += new EventHandler
                <Autodesk.Revit.DB.Events.DocumentSavedAsEventArgs>(OnDocumentSavedAs);

            // Reached only after every step above has succeeded.
            s_Error = false;

            return ExternalDBApplicationResult.Succeeded;
        }

        /// <summary>
        /// Called after the Save As operation completes for a document.
        /// </summary>
        /// <param name="sender">The application.</param>
        /// <param name="e">The event arguments.</param>
        private void OnDocumentSavedAs(object sender, Autodesk.Revit.DB.Events.DocumentSavedAsEventArgs e)
        {
            // GetState can return null for a document that was never added through the open or
            // create handlers, so the flag is set only when state exists.
            RvtDocumentState docState = RvtDocumentState.GetState(e.Document);
            if (docState != null)
                docState.DocSaving = false;

            BIM360ExternalDataTypeServer server = BIM360ExternalDataTypeServer.GetBIM360ExternalDataTypeServer();
            // Statistics are collected after every completed Save As, exactly as in
            // OnDocumentSaved.
            server.CollectCoordinationModelDocStatistics(e.Document);
        }

        /// <summary>
        /// Called after the Save operation completes for a document.
        /// </summary>
        /// <param name="sender">The application.</param>
        /// <param name="e">The event arguments.</param>
        private void OnDocumentSaved(object sender, Autodesk.Revit.DB.Events.DocumentSavedEventArgs e)
        {
            RvtDocumentState docState = RvtDocumentState.GetState(e.Document);
            if (docState != null)
                docState.DocSaving = false;

            // The server is obtained through its static accessor rather than from a stored field.
            BIM360ExternalDataTypeServer server = BIM360ExternalDataTypeServer.GetBIM360ExternalDataTypeServer();
            server.CollectCoordinationModelDocStatistics(e.Document);
        }

        /// <summary>
        /// Called before the Save As operation begins for a document.
        /// </summary>
        /// <param name="sender">The application.</param>
        /// <param name="e">The event arguments.</param>
        private void OnDocumentSavingAs(object sender, Autodesk.Revit.DB.Events.DocumentSavingAsEventArgs e)
        {
            // This flag stays true until OnDocumentSaved or OnDocumentSavedAs clears it.
            RvtDocumentState docState = RvtDocumentState.GetState(e.Document);
            if (docState != null)
                docState.DocSaving = true;
        }

        /// <summary>
        /// Called before the Save operation begins for a document.
        /// </summary>
        /// <param name="sender">The application.</param>
        /// <param name="e">The event arguments.</param>
        private void OnDocumentSaving(object sender, Autodesk.Revit.DB.Events.DocumentSavingEventArgs e)
        {
            // Same flag as in OnDocumentSavingAs, so a plain save and a Save As are not told
            // apart.
            RvtDocumentState docState = RvtDocumentState.GetState(e.Document);
            if (docState != null)
                docState.DocSaving = true;
        }

        /// <summary>
        /// Called after the document finishes synchronizing with central.
        /// </summary>
        /// <param name="sender">The application.</param>
        /// <param name="e">The event arguments.</param>
        private void OnDocumentSynchronizedWithCentral(object sender, Autodesk.Revit.DB.Events.DocumentSynchronizedWithCentralEventArgs e)
        {
            // Clears the flag that OnDocumentSynchronizingWithCentral set.
            RvtDocumentState docState = RvtDocumentState.GetState(e.Document);
            if (docState != null)
                docState.DocSynchronizingWithCentral = false;
        }

        /// <summary>
        /// Called before the document starts synchronizing with central.
        /// </summary>
        /// <param name="sender">The application.</param>
        /// <param name="e">The event arguments.</param>
        private void OnDocumentSynchronizingWithCentral(object sender, Autodesk.Revit.DB.Events.DocumentSynchronizingWithCentralEventArgs e)
        {
            // Stays true until the matching synchronized event arrives.
            RvtDocumentState docState = RvtDocumentState.GetState(e.Document);
            if (docState != null)
                docState.DocSynchronizingWithCentral = true;
        }

        /// <summary>
        /// Called dynamically to see if we ran into startup problems.
        /// </summary>
        public static bool StartUpSucceeded()
        {
            return !s_Error;
        }

        public ExternalDBApplicationResult OnShutdown(ControlledApplication application)
        {
            // Removes exactly the handlers that OnStartup added.
            application.DocumentOpened -= OnDocumentOpened;
            application.DocumentCreated -= OnDocumentCreated;
            application.DocumentChanged -= OnDocumentChanged;
            application.DocumentClosing -= OnDocumentClosing;

            application.DocumentSynchronizingWithCentral -= OnDocumentSynchronizingWithCentral;
            application.DocumentSynchronizedWithCentral -= OnDocumentSynchronizedWithCentral;

            application.DocumentSaving -= OnDocumentSaving;
            application.DocumentSavingAs -= OnDocumentSavingAs;
            application.DocumentSaved -= OnDocumentSaved;
            application.DocumentSavedAs -= OnDocumentSavedAs;

            // The shared cache is emptied whatever the debug mode; the true argument is passed
            // through to FileCache.EmptyCache.
            if (s_fileCache != null)
                s_fileCache.EmptyCache(true);

            if (Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("EnableOldCoordinationModel"))
            {
                // Per-document caches exist only on the old path, so they are emptied only under
                // the same debug mode.
                foreach (FileCache fileCache in s_fileCaches.Values)
                    fileCache.EmptyCache(true);

                if (m_openedDocuments.Count != 0)
                    WriteJournalComment("??? Shutting down without having closed all documents");
            }

            // The data cache is dropped on every shutdown, whether or not startup completed.
            BIM360ExternalDataTypeServer server = BIM360ExternalDataTypeServer.GetBIM360ExternalDataTypeServer();
            server.RemoveDataCache();

            return ExternalDBApplicationResult.Succeeded;
        }

        #region Document events

        public void OnDocumentOpened(Object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs args)
        {
            // Does nothing if startup did not finish, which also covers the debug-mode abort.
            if (!StartUpSucceeded())
                return;

            if (args.Document == null)
                return;

            if (Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("EnableOldCoordinationModel"))
            {
                // HashSet.Add returns false for a document already present, and that case is only
                // journaled.
                bool added = m_openedDocuments.Add(args.Document);
                if (!added)
                    WriteJournalComment("??? Opening/creating same document twice?");

                // create a have handle (NavisworksServer) for each Handle element loaded from the file
                NavisworksServerManagement.CreateServersFromDocument(args.Document);
                // Servers are created first from the handle elements stored in the document, then
                // from the entries in the server list file.
                NavisworksServerManagement.CreateServersFromFileList(args.Document, s_serverListScript);
            }

            // State is added on both paths, so the save and sync handlers can find it.
            RvtDocumentState.Add(args.Document);
        }

        public void OnDocumentCreated(Object sender, Autodesk.Revit.DB.Events.DocumentCreatedEventArgs args)
        {
            if (!StartUpSucceeded())
                return;

            if (args.Document == null)
                return;

            // Unlike opening, creation builds servers only from the server list file, not from
            // elements in the document.
            if (Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("EnableOldCoordinationModel"))
            {
                bool added = m_openedDocuments.Add(args.Document);
                if (!added)
                    WriteJournalComment("??? Opening/creating same document twice?");

                // create a have handle (NavisworksServer) for each Handle element loaded from the file
                NavisworksServerManagement.CreateServersFromFileList(args.Document, s_serverListScript);
            }

            RvtDocumentState.Add(args.Document);
        }

        /// <summary>
        /// responds to changes in the Revit Document.
        /// Depending on the nature of the change, will create, destroy, or modify exisiting NavisworksServers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDocumentChanged(Object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            if (!StartUpSucceeded())
                return;

            // m_openedDocuments is filled only under the old-model debug mode, so without that
            // mode this check always fails and the handler returns here.
            Document modifiedDocument = args.GetDocument();
            if (!IsDocumentOpened(modifiedDocument))
                return;

            // if we truly dont care, nothing changed
            if (args.Operation == UndoOperation.TransactionUndone)
                return;

            // only old code path from here on.

            if (!Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("EnableOldCoordinationModel"))
                return;

            // gets a list of the servers active in the document that this event was called.
            IList<NavisworksServer> serverList = NavisworksServerManagement.GetListOfServers(modifiedDocument);

            // if command CancelCommand is started, we must undo operations deleteElement, updateElement
            // and createElement. Example File->New
            if (args.Operation == UndoOperation.TransactionGroupRolledBack)
            {
                // The rollback branch replays the three static undo lists, which were filled while
                // the group was open.
                if (IsInTransactionGroup(modifiedDocument))
                    WriteJournalComment("!!! IsInTransactionGroup while UndoOperation.TransactionGroupRolledBack");

                // Servers created during the group are destroyed and removed from the active list.
                foreach (ElementId handleElemId in s_addedHandleIds)
                {
                    NavisworksServer server = serverList.FirstOrDefault(s => s.HandleId == handleElemId);
                    if (server != null)
                    {
                        server.DestroyServer();
                        NavisworksServerManagement.RemoveActiveServer(modifiedDocument, server);
                    }
                }

                foreach (ElementId handleId in s_deletedHandleIds)
                {
                    // Deleted servers are rebuilt from the handle element that GetElement returns
                    // for the recorded id; a null result is only journaled.
                    NavisworksServer server = NavisworksServerManagement.CreateServerFromHandle(modifiedDocument, modifiedDocument.GetElement(handleId));
                    if (server == null)
                        WriteJournalComment("CoordinationModelDBApplication.OnDocumentChanged() -> Could not recreate server on Cancel.");
                }

                foreach (Element handleElem in s_modifiedHandles)
                {
                    NavisworksServer server = serverList.FirstOrDefault(s => s.HandleId == handleElem.Id);
                    // A server is reloaded or unloaded only if IsHandleModified reports that the
                    // handle differs from it.
                    if (server != null && CoordinationModelDBManagement.IsHandleModified(handleElem, server))
                    {
                        String navisworksFilePath = handleElem.get_Parameter(BuiltInParameter.COORDINATION_MODEL_HANDLE_PATH).AsString();
                        Boolean handleLoaded = CoordinationModelDBManagement.IsHandleLoaded(handleElem);

                        if (handleLoaded)
                            server.Reload(navisworksFilePath, PathUtilities.MakeAbsolutePathFromDocument(modifiedDocument, navisworksFilePath), false);
                        else
                            server.Unload(navisworksFilePath, false);
                    }

                }

                // Instance counts are recomputed once, after all three lists have been replayed.
                NavisworksServerManagement.RefreshInstanceCounts(modifiedDocument);
            }
            else
            {
                // The category filter applies only to added and modified ids. The deleted ids are
                // unfiltered, so any deleted id that matches a server's HandleId counts.
                ElementCategoryFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_Handles);
                List<ElementId> addedIds = new List<ElementId>(args.GetAddedElementIds(filter));
                HashSet<ElementId> deletedIds = new HashSet<ElementId>(args.GetDeletedElementIds());

                List<ElementId> modifiedIds = new List<ElementId>(args.GetModifiedElementIds(filter));

                // Sets compare elements by Id, so two Element objects that carry the same Id are
                // stored once.
                IEqualityComparer<Element> comparer = new ElementEqualityComparerById();
                HashSet<Element> addedHandles = new HashSet<Element>(comparer);
                HashSet<Element> addedHandleInstances = new HashSet<Element>(comparer);

                HashSet<Element> modifiedHandles = new HashSet<Element>(comparer);
                HashSet<Element> modifiedHandleInstances = new HashSet<Element>(comparer);

                // Each id list is split into handles and handle instances, and ids that are
                // neither are dropped.
                getHandlesAndHandleInstances(modifiedDocument, addedIds, addedHandles, addedHandleInstances);
                getHandlesAndHandleInstances(modifiedDocument, modifiedIds, modifiedHandles, modifiedHandleInstances);

                // work with copied servers from now on to be able to make modifications while iterating over the enumeratio
                IEnumerable<NavisworksServer> servers = serverList
                    .Where(s => (deletedIds.Contains(s.HandleId)) || s.IsHandleInvalid)
                    .ToList();

                // Servers whose handle was deleted or has become invalid are removed from the
                // active list. Inside a transaction group the destroy is postponed and the id is
                // recorded so that a rollback can recreate the server.
                foreach (NavisworksServer server in servers)
                {
                    if (IsInTransactionGroup(modifiedDocument))
                        s_deletedHandleIds.Add(server.HandleId);
                    else
                        server.DestroyServer();

                    NavisworksServerManagement.RemoveActiveServer(modifiedDocument, server);
                }

                // add/update status of server based on update type

                foreach (Element handle in addedHandles)
                {
                    // A valid server that already exists for the handle is reused; otherwise one
                    // is created. Either way, inside a group its id is recorded for a rollback.
                    NavisworksServer server = serverList.FirstOrDefault(s => s.HandleId == handle.Id && !s.IsHandleInvalid);

                    if (server == null)
                    {
                        server = NavisworksServerManagement.CreateServerFromHandle(modifiedDocument, handle);

                        if (server != null)
                        {
                            if (IsInTransactionGroup(modifiedDocument))
                                s_addedHandleIds.Add(server.HandleId);
                        }
                        else
                            WriteJournalComment("CoordinationModelDBApplication.OnDocumentChanged() -> Could not create server.");
                    }
                    else if (IsInTransactionGroup(modifiedDocument))
                        s_addedHandleIds.Add(server.HandleId);
                }

                foreach (Element handle in modifiedHandles)
                {
                    // Inside a group the change is only recorded; outside a group it is applied at
                    // once with the same reload or unload rule that the rollback branch uses.
                    NavisworksServer server = serverList.FirstOrDefault(s => s.HandleId == handle.Id && !s.IsHandleInvalid);

                    if (server == null)
                        WriteJournalComment("CoordinationModelDBApplication.OnDocumentChanged() -> Could not update server.");
                    else if (IsInTransactionGroup(modifiedDocument))
                        s_modifiedHandles.Add(server.Handle);
                    else if (CoordinationModelDBManagement.IsHandleModified(handle, server))
                    {
                        String navisworksFilePath = handle.get_Parameter(BuiltInParameter.COORDINATION_MODEL_HANDLE_PATH).AsString();
                        Boolean handleLoaded = CoordinationModelDBManagement.IsHandleLoaded(handle);

                        if (handleLoaded)
                            server.Reload(navisworksFilePath, PathUtilities.MakeAbsolutePathFromDocument(modifiedDocument, navisworksFilePath), false);
                        else
                            server.Unload(navisworksFilePath, false);
                    }
                }

                // If a modified handle instance is detected, every handle instance in the document
                // is reassigned to the servers. Otherwise only the counts for newly added
                // instances are adjusted.
                if (NavisworksServerManagement.DetectInstanceModification(modifiedDocument, modifiedHandleInstances))
                {
                    ICollection<Element> allHIelems = CoordinationModelDBManagement.GetHandleInstancesFromDocument(modifiedDocument);
                    NavisworksServerManagement.ReassignInstances(serverList, allHIelems);
                }
                else
                    NavisworksServerManagement.AdjustInstanceCount(modifiedDocument, addedHandleInstances);
            }
        }

        /// <summary>
        /// Handles the teardown for a closing document: it releases the servers and cache that the
        /// old path keeps for the document, then removes its RvtDocumentState.
        /// </summary>
        public void OnDocumentClosing(Object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs args)
        {
            if (!StartUpSucceeded())
                return;

            if (Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("EnableOldCoordinationModel"))
            {
                // Remove returns false for a document that was never tracked, and that case is
                // only journaled.
                bool removed = m_openedDocuments.Remove(args.Document);
                if (!removed)
                    WriteJournalComment("??? Closing a document we never opened?");

                if (IsInTransactionGroup(args.Document))
                    WriteJournalComment("??? Closing a document while in a transactionGroup?");

                NavisworksServerManagement.RemoveServersForDocument(args.Document);
                
                // GetFileCache creates and stores a cache if the document had none; either way the
                // cache is emptied and its map entry removed just below.
                FileCache fileCache = GetFileCache(args.Document);
                if (fileCache != null)
                    fileCache.EmptyCache(true);

                s_fileCaches.Remove(args.Document);
            }

            // State is removed on both paths, matching the unconditional Add in the open and
            // create handlers.
            RvtDocumentState.Remove(args.Document);
        }

        /// <summary>
        /// Called begins when a transaction group starts.
        /// </summary>
        /// <param name="document">The document.</param>
        public static void OnBeginTransactionGroup(Document document)
        {
            // Callers must pair this with OnEndTransactionGroup for the same document; a second
            // entry is only journaled.
            bool added = m_documentsInATransactionGroup.Add(document);
            if (!added)
                WriteJournalComment("??? Document entering transaction group twice?");
        }

        /// <summary>
        /// Called when a transaction group ends, either successfully or roll back.
        /// </summary>
        /// <param name="document">The document.</param>
        public static void OnEndTransactionGroup(Document document)
        {
            // Reached both when a group commits and when it rolls back.
            bool removed = m_documentsInATransactionGroup.Remove(document);
            if (!removed)
                WriteJournalComment("??? Document exiting without entering transaction group?");

            //going to clear any possible "undo" information
            s_addedHandleIds.Clear();
            // Clearing the lists here means the rollback branch in OnDocumentChanged sees only
            // changes recorded during the latest group.
            s_deletedHandleIds.Clear();
            s_modifiedHandles.Clear();
        }

        #endregion Document events

        #region FileCache

        /// <summary>
        /// Creates the shared cache on first use. If initialisation fails the field is reset to
        /// null, so the next call tries again.
        /// </summary>
        public static FileCache GetFileCache()
        {
            if (s_fileCache == null)
            {
                s_fileCache = new FileCache();
                // The cache is built under the root from OnStartup, in the CoordinationModel and
                // FileCache subfolders.
                if (!s_fileCache.InitSubdirectories(s_cacheRootPath, s_cacheDirectoryNames, true))
                {
                    s_fileCache = null;
                    Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Could not create file cache for coordination model", "Jane Doe", "2022/07/04", 562, "E:\\Ship24.3.2\\2024_px64\\RevitAdditions\\Source\\Addins\\CoordinationModel\\CoordinationModelDB\\CoordinationModelDBApplication.cs");
                }
            }

            return s_fileCache;
        }

        /// <summary>
        /// Looks up the cache for a document and creates one on a miss. Only a successfully
        /// initialised cache is stored, so later calls for the same document reuse it.
        /// </summary>
        public static FileCache GetFileCache(Document doc)
        {
            FileCache fileCache = null;
            if (!s_fileCaches.TryGetValue(doc, out fileCache))
            {
                fileCache = new FileCache();
                if (fileCache.InitSubdirectories(s_cacheRootPath, s_cacheDirectoryNames, true))
                    s_fileCaches[doc] = fileCache;
                else
                    WriteJournalComment("CoordinationModelDBApplication.GetFileCache -> Could not create file cache");
            }
            return fileCache;
        }
        #endregion FileCache

        #region Utility

        public static void WriteJournalComment(String comment)
        {
            // Comments are prefixed with "CoordinationModelDB: " and written as non-warnings;
            // before startup stores the application they are dropped.
            if (s_controlledApplication != null)
                s_controlledApplication.WriteJournalComment("CoordinationModelDB: " + comment, /*bWarning*/ false);
        }

        /// <summary>
        /// Returns true and the add-in data folder path when that folder can be used; otherwise it
        /// journals the problem and returns false with a null path.
        /// </summary>
        private static bool setupFileCacheRoot(ControlledApplication app, out string cachePath)
        {
            cachePath = null;
            string root = app.CurrentUsersAddinsDataFolderPath;
            try
            {
                // An existing folder is queried for its access rules and a missing one is created;
                // an exception from either is caught below.
                if (Directory.Exists(root))
                {
                    System.Security.AccessControl.DirectorySecurity securityRules = Directory.GetAccessControl(root);
                }
                else
                {
                    Directory.CreateDirectory(root);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access-denied failures and all other exceptions are journaled with slightly
                // different text, and both make the method return false.
                String exceptionMessage = ex.Message;
                WriteJournalComment("CoordinationModel: problem with accessing FileCache root location: " + root);
                WriteJournalComment("CoordinationModel: exception message: " + exceptionMessage);
                return false;
            }
            catch (Exception ex)
            {
                String exceptionMessage = ex.Message;
                WriteJournalComment("CoordinationModel: unexpected exception when setting up root cache location: " + root);
                WriteJournalComment("CoordinationModel: exception message: " + exceptionMessage);
                return false;
            }
            // The path is assigned only after the checks pass, so callers see null on every
            // failure.
            cachePath = root;
            return true;
        }

        /// <summary>
        /// Each id is tested as a handle first; an id that is a handle is not also tested as a
        /// handle instance, and ids that match neither are skipped.
        /// </summary>
        private static void getHandlesAndHandleInstances(
            Document doc,
            ICollection<ElementId> ids,
            ICollection<Element> handles,
            ICollection<Element> handleInstances)
        {
            foreach (ElementId elementId in ids)
            {
                // Check Handle
                Element handle = null;
                if (elementId.IsANavisworksServerHandle(doc, out handle))
                {
                    handles.Add(handle);
                    continue;
                }

                // Check Handle Instance
                Element handleInstance = null;
                if (elementId.IsANavisworksServerHandleInstance(doc, out handleInstance))
                    handleInstances.Add(handleInstance);
            }
        }

        /// <summary>
        /// Membership is kept by OnBeginTransactionGroup and OnEndTransactionGroup.
        /// </summary>
        public static bool IsInTransactionGroup(Document document)
        {
            return m_documentsInATransactionGroup.Contains(document);
        }

        /// <summary>
        /// Always false without the EnableOldCoordinationModel debug mode, because only that path
        /// fills the set.
        /// </summary>
        public static bool IsDocumentOpened(Document document)
        {
            return m_openedDocuments.Contains(document);
        }

        #endregion Utility
    }

    #region CoordinationModelDBApplication

    /// <summary>
    /// Treats elements as equal when their Ids are equal. For example, two Element objects for the
    /// same handle collapse to one entry in a HashSet.
    /// </summary>
    public class ElementEqualityComparerById : System.Collections.Generic.IEqualityComparer<Element>
    {
        public bool Equals(Element e1, Element e2)
        {
            // Two nulls are equal, one null is unequal, and otherwise the Ids decide.
            if (e1 == null && e2 == null)
                return true;
            else if (e1 == null | e2 == null)
                return false;
            else
                return (e1.Id.Equals(e2.Id));
        }

        /// <summary>
        /// The hash comes from the Id as well, which keeps it consistent with Equals for hash-based
        /// sets.
        /// </summary>
        public int GetHashCode(Element elem)
        {
            return elem.Id.GetHashCode();
        }
    }
    #endregion CoordinationModelDBApplication
}
