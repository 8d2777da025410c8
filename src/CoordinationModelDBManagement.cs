using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.ApplicationServices;
using Autodesk.CoordinationModel.NavisworksApplication;

namespace Autodesk.CoordinationModelDB
{
  /// <summary>
  /// Direct Context 3D management logic
  /// </summary>
  public class CoordinationModelDBManagement
  {
    /// <summary>
    /// Find handle implementations in the document.
    /// </summary>
    /// <param name="document">the document</param>
    /// <remarks>
    /// Uses Element Id's of data.
    ///
    /// Possible optimization: we could use Element instances instead of Element Id's,
    /// given that they are hopefully not dangling handles (although they might be dangling handle definitions).
    /// Instances could be expected to me more heavy then just the Element Id.
    /// </remarks>
    public static ICollection<Element> GetHandlesFromDocument(Document document)

    {
      ICollection<Element> handles = new System.Collections.ObjectModel.Collection<Element>();
      ICollection<ElementId> handleTypeIds = DirectContext3DDocumentUtils.GetDirectContext3DHandleTypes
        (document, new ElementId(BuiltInCategory.OST_Coordination_Model));

      foreach (ElementId handleTypeId in handleTypeIds)
      {
        handles.Add(document.GetElement(handleTypeId));
      }

      return handles;
    }
    
    /// <summary>
    /// Find handle implementation instances in the document.
    /// </summary>
    /// <param name="document">the document</param>
    /// <remarks>
    /// Uses Element Id's of data.
    ///
    /// Optimization: we could use Element instances instead of Element Id's,
    /// given that they are hopefully not dangling handles (although they might be dangling handle definitions).
    /// Instances could be expected to me more heavy then just the Element Id.
    /// </remarks>
    public static ICollection<Element> GetHandleInstancesFromDocument(Document document)
    {
      ICollection<Element> handleInstances = new System.Collections.ObjectModel.Collection<Element>();

      ICollection<ElementId> handleInstanceIds = DirectContext3DDocumentUtils.GetDirectContext3DHandleInstances
        (document, new ElementId(BuiltInCategory.OST_Coordination_Model));

      foreach (ElementId handleId in handleInstanceIds)
      {
        handleInstances.Add(document.GetElement(handleId));
      }
      return handleInstances;
    }

    /// <summary>
    /// Check if a handle has been loaded
    /// </summary>
    /// <param name="handle">the handle Element</param>
    /// <returns>true if the handle is is loaded</returns>
    public static bool IsHandleLoaded(Element handle)
    {
      // The handle must carry the loaded parameter. Any nonzero integer counts as loaded, so 0
      // gives false and 1 or 2 give true.
      int loadedSetting = handle.get_Parameter(NavisworksServer.LOADED_GUID).AsInteger();
      return System.Convert.ToBoolean(loadedSetting);
    }
    
    /// <summary>
    /// Check if a handle is modified compared to the current server
    /// </summary>
    /// <param name="handle">the handle Element</param>
    /// <param name="server">the server to compare the handle parameters to</param>
    /// <returns>true if the parameters are modified</returns>
    public static bool IsHandleModified(Element handle, NavisworksServer server)
    {
      string sourceId = handle.get_Parameter(NavisworksServer.SOURCE_ID_GUID).AsString();
      bool isLoaded = IsHandleLoaded(handle);
      // The handle counts as modified when its source id differs, or when its loaded state
      // disagrees with the server. That covers a loaded handle whose server is empty and an
      // unloaded handle whose server has content.
      return (sourceId != server.SourceId) || (isLoaded == server.IsEmpty);
    }

    /// <summary>
    /// Apply the Navisworks editing dialog changes to the documents
    /// </summary>
    /// <param name="document">the document to process its handles</param>
    /// <param name="links">the list of updated links that represents dialog updates</param>
    public static void ApplyDialogChanges(Document document, IEnumerable<INavisworksLinkStatus> links)
    {
      // All source id updates and deletions happen in one transaction. If anything throws before
      // Commit, disposing the transaction rolls the whole batch back.
      using (Transaction t = new Transaction(document, Properties.Resources.String_UpdateDirectContext3DHandleElements))
      {
        t.Start();
        List<NavisworksServer> serversList = NavisworksServerManagement.GetListOfServers(document);
        // Every server starts out marked for deletion. Only servers matched by one of the dialog
        // links are taken off this list.
        List<NavisworksServer> serversToDelete = new List<NavisworksServer>(serversList);
        foreach (INavisworksLinkStatus link in links)
        {
          NavisworksServer server = NavisworksServerManagement.FindServer(document, link.SavedPath);
          if (server != null)
          {
            // The server is found by the link's saved path, but its stored source id may still
            // differ. In that case it is rewritten and pushed to the handle type.
            if (!string.Equals(link.SavedPath, server.SourceId))
            {
              server.SourceId = link.SavedPath;
              server.UpdateHandleTypeSourceId();
            }
            serversToDelete.Remove(server);
          }
        }

        // Servers matched by no link are destroyed together with their handle, and only then
        // dropped from the active servers.
        foreach (NavisworksServer server in serversToDelete)
        {
          server.DestroyServerAndHandle();
          NavisworksServerManagement.RemoveActiveServer(document, server);
        }

        t.Commit();
      }
    }

    /// <summary>
    /// Create the server and load it
    /// </summary>
    /// <param name="document">the target document</param>
    /// <param name="link">the Navisworks link</param>
    /// <param name="server">server</param>
    /// <returns>true if success</returns>
    public static bool CreateServer(Document document, INavisworksLinkStatus link, out NavisworksServer server)
    {
      // A null server means creation failed, and the out value is null as well.
      server = NavisworksServerManagement.CreateServerAndHandle(document, link.SavedPath, link.Positioning);
      if (server == null)
        return false;
      server.Link = link;
      // On invalid content the server is unloaded and false is returned. The out value still holds
      // that server, with its link already set.
      if (server.IsContentInvalid)
      {
        server.Unload(null, false);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Reload the server
    /// </summary>
    /// <param name="document">the target document</param>
    /// <param name="filePath">the file path that points to the loaded Navisworks server</param>
    /// <param name="server">the server that was found</param>
    /// <param name="updatedSourceId">optional - an updated source id</param>
    /// <param name="updatedAbsoluteFilePath">optional - an updated absolute file path name</param>
    /// <returns>true if success</returns>
    public static bool ReloadServer(Document document, string filePath, out NavisworksServer server,
      string updatedSourceId = null, string updatedAbsoluteFilePath = null)
    {
      server = NavisworksServerManagement.FindServer(document, filePath);
      if (server == null)
        return false;
      // Without an explicit source id, the lookup path becomes the source id.
      if (updatedSourceId == null)
      {
        updatedSourceId = filePath;
      }
      bool isUpdated = server.Reload(updatedSourceId, updatedAbsoluteFilePath, true);
      // A failed reload leaves the server unloaded, and the out value is still that server.
      if (!isUpdated)
      {
        server.Unload(null, false);
      }
      return isUpdated;
    }

    /// <summary>
    /// Unload the server
    /// </summary>
    /// <param name="document">the target document</param>
    /// <param name="filePath">the file path that points to the loaded Navisworks server</param>
    /// <returns>true if success</returns>
    public static bool UnloadServer(Document document, string filePath)
    {
      NavisworksServer server = NavisworksServerManagement.FindServer(document, filePath);
      if (server != null)
      {
        server.Unload(filePath, true);
        // The link status is refreshed after the unload so it shows the new state. True only means
        // a server was found for the path.
        server.UpdateLinkStatus();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Create a handle instance for the Navisworks server
    /// </summary>
    /// <param name="document">the target document</param>
    /// <param name="filePath">the file path that points to the loaded Navisworks server</param>
    /// <param name="positioning">the server positioning type</param>
    /// <returns>true if success</returns>
    public static bool CreateInstanceForServer(Document document, string filePath, NavisworksLinkPositionType positioning)
    {
      NavisworksServer server = NavisworksServerManagement.FindServer(document, filePath);
      if (server != null)
      {
        // The link status is refreshed after the instance is created. False only means no server
        // matches the path.
        server.CreateInstance(positioning);
        server.UpdateLinkStatus();
        return true;
      }
      return false;
    }
  }
}
