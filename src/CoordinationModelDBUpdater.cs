using Autodesk.CoordinationModelDB.Properties;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.CoordinationModelDB
{
    /// <summary>
    /// Provides a way to respond to any change in the model.
    /// </summary>
    public class CoordinationModelDBUpdater : IUpdater
    {
        /// <summary>
        /// Revit accepts new failure definitions only while the application is starting up, so this
        /// must run from startup code, and it must run before any Execute can post the failure.
        /// </summary>
        public static void Init(AddInId applicationId)
        {
            // The failure id must stay fixed. A different GUID makes a different failure
            // definition.
            FailureDefinitionId lastInstanceDeletedId = new FailureDefinitionId(new Guid("9CD7887C-D658-4CA1-9C88-D071F7DD6A3A"));
            FailureDefinition lastInstanceDeletedFailureDef = FailureDefinition.CreateFailureDefinition(lastInstanceDeletedId, FailureSeverity.Warning, Resources.String_LastInstanceDeletedFailureMessage);
            // The DeleteElements resolution added here is the one verifyInstancesCount attaches to
            // each posted failure, so the user can remove the handle from the warning.
            lastInstanceDeletedFailureDef.AddResolutionType(FailureResolutionType.DeleteElements, Resources.String_LastInstanceDeletedResolutionCaption, typeof(DeleteElements));
            // verifyInstancesCount reads this id when it posts the failure. It stays null until
            // Init has run.
            NoMoreInstancesFailureId = lastInstanceDeletedId;

            CoordinationModelDBUpdater dmu = new CoordinationModelDBUpdater(applicationId);
            // Registered as optional, so a document saved with this updater can still be opened
            // where the add-in is not loaded.
            UpdaterRegistry.RegisterUpdater(dmu, true);

            // Subscribe to changes on the coordination model elements.
            ElementCategoryFilter coordinationModelFilter
              = new ElementCategoryFilter(BuiltInCategory.OST_Coordination_Model);

            // Only additions and deletions in the coordination model category run Execute.
            // Parameter or geometry changes on those elements do not.
            UpdaterRegistry.AddTrigger(dmu.GetUpdaterId(), coordinationModelFilter,
              ChangeType.ConcatenateChangeTypes(Element.GetChangeTypeElementAddition(),
                Element.GetChangeTypeElementDeletion()));
        }

        private static FailureDefinitionId NoMoreInstancesFailureId { get; set; }
        /// <summary>
        /// These are static and the constructor overwrites them, so the ids of the last constructed
        /// instance win. Init creates exactly one.
        /// </summary>
        private static AddInId m_appId = null;
        private static UpdaterId m_updaterId = null;
        private CoordinationModelDBUpdater(AddInId id)
        {
            m_appId = id;
            // Revit identifies the updater by this add-in id and GUID pair, so the GUID must not
            // change between sessions.
            m_updaterId = new UpdaterId(m_appId,
              new Guid("84739E25-1013-4CBF-AA48-60C99EBF0415"));
        }

        /// <summary>
        /// The guards come first because Execute can run while the document is closing or during
        /// rollback. The instance check runs before the merge because the merge deletes handles and
        /// removes servers from the active list.
        /// </summary>
        public void Execute(UpdaterData data)
        {
            if (!CoordinationModelDBApplication.StartUpSucceeded())
            {
                return;
            }

            if (!CoordinationModelDBApplication.IsDocumentOpened(data.GetDocument()))
            {
                // Document was closed. Don't verify the instances!
                return;
            }

            if (CoordinationModelDBApplication.IsInTransactionGroup(data.GetDocument()))
            {
                // Rollback or undo is starting, don't verify this. (Add-in
                // can get executed during rollback/undo.)
                return;
            }

            // Verifies no navisworks shared coordinates server was deleted
            verifyInstancesCount(data);

            // If a new NavisworksServerHandle element is added, this includes the NavisworksServerHandleInstance
            // avoid adding duplicated servers, merge 
            mergeHandlesAndServers(data);
        }

        public string GetAdditionalInformation()
        {
            return "Allows CoordinationModelDB to respond to the deletion of the last instance of a handle.";
        }

        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Analysis;
        }

        public UpdaterId GetUpdaterId()
        {
            return m_updaterId;
        }

        public string GetUpdaterName()
        {
            return "CoordinationModelDBUpdater";
        }

        /// <summary>
        /// Posts a warning when this change leaves a handle with no valid instance. Handles that
        /// are themselves deleted, or that gained an instance in the same change, are skipped.
        /// </summary>
        private static void verifyInstancesCount(UpdaterData data)
        {
            if (data.GetDeletedElementIds().Count == 0)
            {
                // nothing to process
                return;
            }

            Document doc = data.GetDocument();
            var servers = NavisworksServerManagement.GetListOfServers(doc);
            if (servers.Count == 0)
            {
                // nothing to process
                return;
            }

            // key: HandleId, value: Server and Number of instances (because this updater provides pre-deletion data.Document)
            Dictionary<ElementId, Tuple<NavisworksServer, int>> handleIdToCountList = new Dictionary<ElementId, Tuple<NavisworksServer, int>>();

            foreach (var server in servers)
            {
                // A server whose handle element is gone has nothing to warn about or delete.
                if (server.IsHandleInvalid)
                    continue;

                // Instances that were already invalid before this change are counted here. Deleted
                // ids are matched only against valid instances below, so no instance is counted
                // twice.
                int numOrphanInstances = 0;
                foreach (Element instance in server.Instances)
                {
                    if (!instance.IsValidObject)
                    {
                        numOrphanInstances++;
                    }
                }
                // Dictionary.Add throws on a duplicate key, so two servers with valid handles must
                // never share a HandleId.
                handleIdToCountList.Add(server.HandleId, new Tuple<NavisworksServer, int>(server, numOrphanInstances));
            }

            ICollection<ElementId> addedIds = data.GetAddedElementIds();
            foreach (ElementId id in addedIds)
            {
                Element instanceElement = null;
                // An instance's type id is its handle id. A handle that received a new instance in
                // this change still has one, so it is left out of the check.
                if (id.IsANavisworksServerHandleInstance(doc, out instanceElement))
                {
                    ElementId typeId = instanceElement.GetTypeId();
                    Tuple<NavisworksServer, int> pair = null;
                    if (handleIdToCountList.TryGetValue(typeId, out pair))
                    {
                        // idHandle is not deleted, so this a valid list to check deletion of instances
                        handleIdToCountList.Remove(typeId);
                    }
                }
            }

            // Only servers with list of orphan instances.
            ICollection<ElementId> deletedElemIDs = data.GetDeletedElementIds();
            foreach (var instanceHandlePair in handleIdToCountList)
            {
                NavisworksServer theServer = instanceHandlePair.Value.Item1;

                // This is not a perfect list. Other documents can be closed where Instances might exists.
                // There is no type/category information!
                ICollection<ElementId> candidates = new HashSet<ElementId>();

                bool isHandleItselfBeingDeleted = false;
                // This loop stops at the handle's own id. Deleting a handle removes all its
                // instances, so no warning is posted for it.
                foreach (ElementId id in deletedElemIDs)
                {
                    if (instanceHandlePair.Key == id)
                    {
                        // delete element is the handle, there will no more instances but still instances on the list
                        // don't notify in this case
                        isHandleItselfBeingDeleted = true;
                        break;
                    }

                    // This is a linear scan per deleted id, costing deleted ids × instances per
                    // server.
                    if (theServer.Instances.FirstOrDefault(e => e.IsValidObject && e.Id == id) != null)
                    {
                        candidates.Add(id);
                    }
                }
                if (isHandleItselfBeingDeleted) continue;

                // The minimum number of instances expected to be invalid
                // Higher number is indicator it will not be able to resolve all cases
                // Lower number could be also an indicator that invalid instances were already deleted prior to this call
                int numOrphanInstances = candidates.Count + instanceHandlePair.Value.Item2;

                // Worked example: 3 instances, 1 already invalid and 2 deleted now, gives 2 + 1 =
                // 3, so the warning is posted. With only 1 deleted, 2 < 3 and nothing is posted.
                // The > 0 test keeps a server with an empty list from matching 0 == 0.
                if (numOrphanInstances == theServer.Instances.Count
                    // List of instances are all candidates. All of them are orphans.
                    && numOrphanInstances > 0)
                {
                    // but it is not possible to know in real-time all deleted instances
                    FailureMessage failureMessage = new FailureMessage(NoMoreInstancesFailureId);
                    ICollection<ElementId> ids = new Collection<ElementId>();
                    ids.Add(theServer.HandleId);
                    failureMessage.SetFailingElements(ids);
                    failureMessage.AddResolution(FailureResolutionType.DeleteElements, DeleteElements.Create(doc, theServer.HandleId));
                    doc.PostFailure(failureMessage);
                }
            }
        }

        /// <summary>
        /// If a new NavisworksServerHandle element was added (by clicking undo after it was deleted or synching changes after someone else also used the same link)
        /// Search for a new NavisworksServerHandle element and for a new NavisworksServerHandleInstance
        /// Avoid adding duplicated servers, link handle to existing server
        /// 
        /// In some senarios multiple NavisworksServerHandle can coexist in the same local and they will be sync after some operations
        /// In this senario Updater can be executed multiple times and this method would be called with each update. 
        /// When the 2nd NavisworksServerHandle is inserted it checks and its server already linked to an handle and server.
        /// On the 3rd call it should not change the handle again because server is already linked to the correct NavisworksServerHandle
        /// </summary>
        private static void mergeHandlesAndServers(UpdaterData data)
        {
            // Only additions can bring a duplicate handle, so a deletion-only change needs no
            // merge.
            if (data.GetAddedElementIds().Count == 0)
            {
                // nothing to process
                return;
            }

            Document doc = data.GetDocument();
            ICollection<ElementId> addedId = data.GetAddedElementIds();
            // list of handles that doesn't exist an active server, indicator that it is a new link, a main model or a copy
            List<Element> handlesWithoutActiveServer = new List<Element>();
            // list of handles that exist an active server
            List<Tuple<Element, NavisworksServer>> handleServerPairs = new List<Tuple<Element, NavisworksServer>>();
            // list of handles to be deleted
            List<Element> handleToDelete = new List<Element>();

            foreach (ElementId elemId in addedId)
            {
                Element handleElement = null;
                if (elemId.IsANavisworksServerHandle(doc, out handleElement))
                {
                    // The handle type's name is used as the source id to look up the active
                    // server.
                    string sourceId = handleElement.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME).AsString();
                    NavisworksServer server = NavisworksServerManagement.FindServer(doc, sourceId);
                    // A server found with this same handle is already linked and is left alone.
                    // This keeps repeated calls from relinking it.
                    if (server == null)
                    {
                        // This handle probably was deleted and deleted events were undone. Or its a completely new handle...
                        // Or it is a copy of another handle is in progress (RevitNative).
                        // Or this is a rooted proper link being initialized (unrooted).

                        // store to create a server for this type
                        handlesWithoutActiveServer.Add(handleElement);
                    }
                    else if (server.HandleId != handleElement.Id)
                    {
                        // We will create with this handle the server that exists without handle reference.
                        handleServerPairs.Add(new Tuple<Element, NavisworksServer>(handleElement, server));
                    }
                }
            }

            // No new or copy or unliked Navisworks link handle found -> nothing to do
            if (handlesWithoutActiveServer.Count == 0 && handleServerPairs.Count == 0)
            {
                return;
            }

            // In a workshared document, new instances are moved onto the server's existing handle,
            // and the added handle is dropped.
            if (doc.IsWorkshared)
            {
                // need to fix NavisworksServerHandleInstance with invalid Type
                foreach (ElementId elemId in addedId)
                {

                    Element handleInstanceElement = null;
                    if (elemId.IsANavisworksServerHandleInstance(doc, out handleInstanceElement))
                    {
                        // If it is a new element, it is not possible to double check the ID of its Type

                        // A new NavisworksServerHandleInstance element was added, something was not ok
                        // search for invalid Type, and see if it can be fixed
                        // if we typed a delete, servers are already created and we create a new NavisworksServerHandleInstance (read info from server) to recover an duplicate undesired deletion
                        foreach (var handleServerPair in handleServerPairs)
                        {
                            // Retyping onto a server whose handle is gone would point instances at
                            // a missing type.
                            if (handleServerPair.Item2.IsHandleInvalid) { continue; }
                            // An instance that matches here makes its pair's added handle get
                            // queued once per matching instance, so handleToDelete can hold
                            // duplicates.
                            if (handleServerPair.Item1.Id == handleInstanceElement.GetTypeId())
                            {
                                // this loop assumes that handleId is a NavisworksServerHandleInstance
                                handleInstanceElement.ChangeTypeId(handleServerPair.Item2.HandleId);
                                // It is now linked to the server that was already properly setup
                                handleToDelete.Add(handleServerPair.Item1);
                                // let someone else use this handle
                                break;
                            }
                        }
                    }
                }
            }
            // if it is not workshared probably it is a misunderstood "Refresh like delete and recreate"
            // or 
            // avoid it to link twice to the same server
            else
            {
                // Otherwise the direction is reversed. Existing instances move to the added
                // handle, and the old server and handle are dropped.
                foreach (var elemPair in handleServerPairs)
                {
                    NavisworksServer server = elemPair.Item2;
                    foreach (Element instance in server.Instances)
                    {
                        // ChangeTypeId cannot be used on a deleted element.
                        if (!instance.IsValidObject)
                            continue;
                        // get all instances from existing server the list is stored in the server, we can also loop by addedId and check the typeId
                        instance.ChangeTypeId(elemPair.Item1.Id);
                    }
                    // destroy the server already in use
                    Element serverHandle = server.Handle;
                    // The old handle is deleted only after all loops have run. Deleting a type
                    // also deletes its instances, so every instance must be retyped first.
                    handleToDelete.Add(serverHandle);
                    server.DestroyServer();
                    NavisworksServerManagement.RemoveActiveServer(doc, server);
                }
            }

            // delete handles marked as duplicated
            foreach (Element dupHandle in handleToDelete)
            {
                // destroy the handle of the server we dont want to use (broken, we dont know what happened to it exactly)
                // this will call server.DestroyServer again
                if (dupHandle.IsValidObject && dupHandle.Id != ElementId.InvalidElementId)
                {
                    // A handle may be queued twice or already gone. The validity check keeps
                    // Delete from being called on a removed element.
                    doc.Delete(dupHandle.Id);
                }
            }

            // Create Servers that are maybe duplications or new
            foreach (Element handle in handlesWithoutActiveServer)
            {
                // These servers are created only after duplicate handles are deleted, so no new
                // server is built for a handle that is about to disappear.
                NavisworksServerManagement.CreateServerFromHandleAndRegen(doc, handle);
            }

            // Create new Servers because Instances were added
            foreach (var elemPair in handleServerPairs)
            {
                // create the new server from NavisworksServerHandle to add all instances that exist
                // DirectContext3DHandle will listen to the new server instead the new server will use the old NavisworksServerHandle
                NavisworksServerManagement.CreateServerFromHandleAndRegen(doc, elemPair.Item1);
            }
        }
    }
}
