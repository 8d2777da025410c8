using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.CoordinationModel.NavisworksApplication;

using Autodesk.CoordinationModelDB.Properties;


using System.Linq;

namespace Autodesk.CoordinationModelDB
{
    /// <summary>
    /// Divides out the NavisworksServer.cs class so the Revit dependent stuff,
    /// as well as methods and types that the framework should be agnostic about.
    /// </summary>
    public class NavisworksServerManagement
    {
        /// <summary>
        /// Keyed by Document, with no removal other than RemoveServersForDocument; a document's
        /// list lives until that is called.
        /// </summary>
        private static Dictionary<Document, List<NavisworksServer>> s_servers = new Dictionary<Document, List<NavisworksServer>>();

        /// <summary>
        /// Get the list of servers assigned to the document.
        /// If non exists, create one.
        /// </summary>
        /// <param name="document">The document to use when looking up the server list.</param>
        public static List<NavisworksServer> GetListOfServers(Document document)
        {
            // Even a lookup stores an empty list for an unknown document. A null document throws
            // from the dictionary.
            s_servers.TryGetValue(document, out List<NavisworksServer> result);
            if (result == null)
            {
                result = new List<NavisworksServer>();
                s_servers.Add(document, result);
            }
            return result;
        }
        
        /// <summary>
        /// Gives null when the document has no file cache, when a server already uses an equivalent
        /// path, or when creation fails; only the last two are journaled.
        /// </summary>
        public static NavisworksServer CreateServerAndHandle(Document document, string filePath, NavisworksLinkPositionType positioning)
        {
            FileCache fileCache = CoordinationModelDBApplication.GetFileCache(document);
            if (fileCache == null) { return null; }

            // Duplicates are found by path equivalence, not by string equality.
            if (FindServer(document, filePath) != null)
            {
                CoordinationModelDBApplication.WriteJournalComment("NavisworksServer.CreateServer() -> Server already exists!");
                return null;
            }

            var server = NavisworksServer.CreateServerAndHandle_Impl(document, filePath, fileCache, positioning);
            if (server == null)
            {
                CoordinationModelDBApplication.WriteJournalComment("NavisworksServer.CreateServer() -> Can not create server!");
            }

            return server;
        }

        public static NavisworksServer CreateServerFromHandle(Document document, Element handle)
        {
            FileCache fileCache = CoordinationModelDBApplication.GetFileCache(document);
            if (fileCache == null) { return null; }

            // The handle is checked before its model URL parameter is read.
            if (!handle.Id.IsANavisworksServerHandle(document))
            {
                CoordinationModelDBApplication.WriteJournalComment("NavisworksServer.createServer() -> handleId is not a valid CoordinationModel handle!");
                return null;
            }

            var filePath = handle.get_Parameter(BuiltInParameter.ALL_MODEL_URL).AsString();
            if (FindServer(document, filePath) != null)
            {
                CoordinationModelDBApplication.WriteJournalComment("NavisworksServer.createServer() -> Server already exists!");
                return null;
            }

            // A loaded handle gets a loaded server and any other handle an unloaded one; both keep
            // the handle's id.
            bool isLoaded = CoordinationModelDBManagement.IsHandleLoaded(handle);
            var server = isLoaded
                ? NavisworksServer.CreateLoadedServer(document, filePath, handle.Id, fileCache)
                : NavisworksServer.CreateUnloadedServer(document, filePath, handle.Id, fileCache);
            if (server == null)
            {
                CoordinationModelDBApplication.WriteJournalComment("NavisworksServer.createServer() -> Can not create server!");
            }

            return server;
        }

        public static void CreateServerFromHandleAndRegen(Document document, Element handle)
        {
            NavisworksServer server = NavisworksServerManagement.CreateServerFromHandle(document, handle);
            // Empty servers are created but their handle type is not regenerated.
            if (server != null && !server.IsEmpty)
            {
                server.RegenerateHandleType();
            }
        }

        /// <summary>
        /// Given a file path, look for a server that is using the same file.
        /// </summary>
        public static NavisworksServer FindServer(Document document, string filePath)
        {
            var servers = GetListOfServers(document);
            foreach (var server in servers)
            {
                // The first server whose source path is equivalent wins.
                if (PathUtilities.AreThosePathsEquivalent(document, filePath, server.SourceId))
                {
                    return server;
                }
            }

            return null;
        }

        /// <summary>
        /// Add a server to the given document and set the server as active.
        /// </summary>
        public static void AddActiveServer(Document document, NavisworksServer server)
        {
            MultiServerService multiServer = CoordinationModelDBApplication.GetDirectContext3DService();

            ISet<Guid> activeServers = new HashSet<Guid>(multiServer.GetActiveServerIds(document));
            // Add is false when the id is already active. Then the server is neither registered
            // again nor added to the local list, so a repeat call changes nothing.
            bool added = activeServers.Add(server.GetServerId());
            if (added)
            {               
                // The server is registered with the service before its id goes into the active
                // set.
                multiServer.AddServer(server);
                multiServer.SetActiveServers(activeServers.ToList(), document); // make newly added server an active server
                var servers = GetListOfServers(document);
                servers.Add(server);
            }
        }

        /// <summary>
        /// Given a server, remove it from being an active server; 
        /// the resulting effect is that the server won't show when 
        /// drawing multiple servers in the same view.
        /// </summary>
        /// <param name="document">The document holding the service holding the list of active servers.</param>
        /// <param name="server">The server to remove.</param>
        public static void RemoveActiveServerFromService(Document document, NavisworksServer server)
        {
            MultiServerService multiServer = CoordinationModelDBApplication.GetDirectContext3DService();

            ISet<Guid> activeServers = new HashSet<Guid>(multiServer.GetActiveServerIds(document));
            // A server that is not active is left registered in the service unchanged.
            bool removed = activeServers.Remove(server.GetServerId());
            if (removed)
            {
                // The id is taken out of the active set before the server is removed from the
                // service.
                multiServer.SetActiveServers(activeServers.ToList(), document); // exclude it
                multiServer.RemoveServer(server.GetServerId());
            }
        }

        /// <summary>
        /// Remove an active server from a document.
        /// </summary>
        public static void RemoveActiveServer(Document document, NavisworksServer server)
        {
            RemoveActiveServerFromService(document, server);

            // The local list drops the server whether or not it was active.
            var servers = GetListOfServers(document);
            servers.Remove(server);
        }

        /// <summary>
        /// For a given document, remove all the servers we have created.
        /// </summary>
        public static void RemoveServersForDocument(Document document)
        {
            // RemoveActiveServerFromService is used rather than RemoveActiveServer because the
            // latter removes from this list while it is being enumerated, which throws. Each
            // server is destroyed before it leaves the service.
            List<NavisworksServer> servers = GetListOfServers(document);
            foreach (var server in servers)
            {
                server.DestroyServer();
                RemoveActiveServerFromService(document, server);
            }

            // Finally, remove all the servers from our list
            s_servers.Remove(document);
        }

        public static void CreateServersFromDocument(Document document)
        {
            var handles = CoordinationModelDBManagement.GetHandlesFromDocument(document);
            // With no handles, no transaction is opened.
            if (handles.Count == 0)
            {
                return;
            }
            try
            {
                // All servers are created and regenerated in one transaction. On an exception the
                // message is journaled and not rethrown, and the uncommitted transaction is rolled
                // back when it is disposed.
                using (Transaction t = new Transaction(document, Resources.String_UpdateDirectContext3DHandleElements))
                {
                    t.Start();

                    foreach (var handle in handles)
                    {
                        NavisworksServerManagement.CreateServerFromHandleAndRegen(document, handle);
                    }

                    // Counts are refreshed only after every server exists, so each handle instance
                    // can find its server.
                    NavisworksServerManagement.RefreshInstanceCounts(document);

                    t.Commit();
                }
            }
            catch (Exception e)
            {
                CoordinationModelDBApplication.WriteJournalComment("CreateServersFromDocument Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Reads in scripted file list and creates a handle for each.
        /// </summary>
        /// <param name="document">The document to create the handles in.</param>
        /// <param name="serverListScript">The name of the script file containing the file paths to all the desired NWC links in a new-line separated list.</param>
        public static void CreateServersFromFileList(Document document, string serverListScript)
        {
            // The set drops repeated lines that are identical strings; paths that differ only in
            // case or form stay separate until CreateServerAndHandle's equivalence check.
            HashSet<string> paths = readInitialFilePaths(serverListScript);
            if (paths.Count == 0)
            {
                return;
            }

            foreach (var navisFilePath in paths)
            {
                // Scripted links are always placed origin to origin; paths whose server already
                // exists, or whose creation fails, give null here and are skipped.
                NavisworksServerManagement.CreateServerAndHandle(document, navisFilePath, NavisworksLinkPositionType.OriginToOrigin);
            }
        }

        // After an update, reassign the list of instances back to the servers
        // using the knownAddedHandleInstances. The servers already have an internally 
        // maintained instance list, but this code reads in saved data and assigns
        // servers according to that. This is done in case the values are modified 
        // between session data, however unlikely.
        public static void AdjustInstanceCount(Document doc, ICollection<Element> knownAddedHandleInstances)
        {
            IList<NavisworksServer> servers = GetListOfServers(doc);
            if (servers.Count == 0)
            {
                return;
            }

            // Clear out stale entries
            foreach (var server in servers)
            {
                // Deleted elements go first, so the lists hold only live instances before new ones
                // are added.
                server.Instances.RemoveAll(instance => { return !instance.IsValidObject; });
            }

            // Assign the new instances
            foreach (var newAdd in knownAddedHandleInstances)
            {
                ElementId newAddTypeId = newAdd.GetTypeId();
                bool foundCorrespondingServer = false;
                foreach (NavisworksServer server in servers)
                {
                    // An instance goes to the first server with its type as handle and a valid
                    // handle; with no such server it is only journaled.
                    if (server.HandleId == newAddTypeId && !server.IsHandleInvalid)
                    {
                        foundCorrespondingServer = true;
                        server.Instances.Add(newAdd);
                        break;
                    }
                }

                if (!foundCorrespondingServer)
                {
                    CoordinationModelDBApplication.WriteJournalComment("Could not find which server to assign new handle instance to.");
                }
            }
        }

        /// <summary>
        /// Detects whether any of the given handle instances belongs to a server
        /// that does not list it among its valid instances.
        /// </summary>
        /// <param name="doc">The document holding the servers.</param>
        /// <param name="knownModifiedHandleInstances">The handle instances to check.</param>
        public static bool DetectInstanceModification(Document doc, ICollection<Element> knownModifiedHandleInstances)
        {
            // True at the first instance whose valid server does not list it. Instances with no
            // valid server never count as modified.
            IList<NavisworksServer> servers = GetListOfServers(doc);
            foreach (var handleInstance in knownModifiedHandleInstances)
            {
                ElementId handleId = handleInstance.GetTypeId();
                NavisworksServer server = servers.FirstOrDefault(s => s.HandleId == handleId && !s.IsHandleInvalid);

                if (server != null && server.Instances.FirstOrDefault(e => e.IsValidObject && e.Id == handleInstance.Id) == null)
                {
                    return true;
                }
            }
            return false;
        }

        public static void ReassignInstances(IList<NavisworksServer> servers, ICollection<Element> handleInstances)
        {
            foreach (var server in servers)
            {
                // Servers with an invalid handle keep their old instance lists.
                if (!server.IsHandleInvalid)
                {
                    // Each list is rebuilt from scratch, so it holds exactly the given instances
                    // of its handle type.
                    server.Instances.Clear();
                    foreach (var handleInstance in handleInstances)
                    {
                        if (handleInstance.GetTypeId() == server.HandleId)
                        {
                            server.Instances.Add(handleInstance);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reassign the Handle instances to whichever server index they're supposed to be mapped to.
        /// </summary>
        public static void RefreshInstanceCounts(Document document)
        {
            NavisworksServerManagement.ReassignInstances(GetListOfServers(document), CoordinationModelDBManagement.GetHandleInstancesFromDocument(document));
        }

        /// <summary>
        /// Read in scripted paths 
        /// </summary>
        /// <param name="serverListScript">The name of the script file containing the file paths to all the desired NWC links in a new-line separated list.</param>
        /// <returns>The new initial file list as a collection of strings/paths.</returns>
        private static HashSet<string> readInitialFilePaths(string serverListScript)
        {
            HashSet<string> navisPaths = new HashSet<string>();

            // The script is looked up in the folder of the add-in assembly, so serverListScript is
            // a file name relative to it.
            string assemblyPath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(CoordinationModelDBApplication)).Location);
            string targetFile = assemblyPath + Path.DirectorySeparatorChar + serverListScript;

            // A missing script gives an empty set, and the caller then does nothing.
            if (File.Exists(targetFile))
            {
                using (StreamReader streamReader = new StreamReader(targetFile))
                {
                    for (; ; )
                    {
                        string line = streamReader.ReadLine();
                        if (line == null) { break; }

                        // Blank lines are skipped, which also makes line[0] below safe.
                        if (string.IsNullOrWhiteSpace(line)) { continue; }

                        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel script: line: " + line);

                        // A line starting with '.' is resolved against the assembly folder, e.g.
                        // "..\models\a.nwc" becomes a full path. Other lines are used as written.
                        string navisFilePath = line[0] == '.' ? Path.GetFullPath(Path.Combine(assemblyPath, line)) : line;
                        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel script: navisFilePath: " + navisFilePath);
                        // Paths to files that do not exist are journaled and left out.
                        if (File.Exists(navisFilePath))
                        {
                            // we store the file path to be checked against the file later when creating a new handle.
                            navisPaths.Add(navisFilePath);
                        }
                        else
                        {
                            CoordinationModelDBApplication.WriteJournalComment("CoordinationModel script: File doesn't exist");
                        }
                    }
                    streamReader.Close();
                }
            }
            return navisPaths;
        }
    }
}
