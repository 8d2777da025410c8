using System;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.DirectContext3D;

namespace Autodesk.CoordinationModelDB
{
/// <summary>
/// Associated Revit API extension methods logic
/// </summary>
  public static class CoordinationModelDBExtensionMethods
  {

    /// <summary>
    /// Check if the element id is the CoordinationModelDatabase's Direct Context 3D Element handle or not
    /// </summary>
    /// <param name="id">the id</param>
    /// <param name="doc">the document</param>
    /// <param name="handle">output server handle that the id points to, if true.</param>
    /// <returns>true if the Element Id refers to a Direct Context 3D Element that is the
    /// Navisworks Sever handle for a model in the document and if the Element is in the CoordinationModelDatabase schema</returns>
    /// <remarks>
    /// Verification of the Direct Context 3D side of this is out of scope of the Revit API because CoordinationModelDatabase works with
    /// Element instances, not particular extended data visible to the Revit API.
    /// </remarks>    
    public static bool IsANavisworksServerHandle(this ElementId id, Document doc, out Element handle)
    {
      handle = null;

      // With the legacy mode off no id is ever a handle, so change handling finds no handles or
      // instances.
      if(!Application.IsDebugModeSet("EnableOldCoordinationModel"))
      {
        return false;
      }

      // Invalid ids and ids that are not Direct Context 3D handle types are rejected before the
      // element is fetched.
      if (id == ElementId.InvalidElementId || !DirectContext3DDocumentUtils.IsADirectContext3DHandleType(doc, id))
      {
        return false;
      }
      Element currentElementHandle = doc.GetElement(id);
      // Only elements in the coordination model category qualify.
      if (currentElementHandle.Category.BuiltInCategory != BuiltInCategory.OST_Coordination_Model)
      {
        return false;
      }

      //checking a particular branch of the schema for a particular value we may expect
      Parameter p = currentElementHandle.get_Parameter(CoordinationModelDBApplication.ApplicationIdGuid);
      // A handle must carry the application id parameter with a value. That value must equal this
      // add-in's GUID string set in OnStartup, so handles of other add-ins are rejected.
      if (p == null || !p.HasValue)
      {
        return false;
      }
      string value = p.AsString();
      if(value != CoordinationModelDBApplication.GetApplicationIdString())
      {
        return false;
      }

      handle = currentElementHandle;
      return true;
    }
    
    /// <summary>
    /// Check if the element id is the CoordinationModelDatabase's Direct Context 3D Element handle instance or not
    /// </summary>
    /// <param name="id">the id</param>
    /// <param name="doc">the document</param>
    /// <param name="handleInstance">output server handle instance that the id points to, if true.</param>
    /// <returns>true if the Element Id refers to a Direct Context 3D Element handle instance that is in the
    /// CoordinationModelDatabase schema and one of its Element Type refers to a Direct Context 3D Element
    /// that is the Navisworks Server handle for a model in the document and if the Element is in the CoordinationModelDatabase
    /// schema</returns>
    public static bool IsANavisworksServerHandleInstance(this ElementId id, Document doc, out Element handleInstance)
    {
      handleInstance = null;

      if(!Application.IsDebugModeSet("EnableOldCoordinationModel"))
      {
        return false;
      }

      if(id == ElementId.InvalidElementId)
      {
        return false;
      }

      ElementCategoryFilter genericfilter = new ElementCategoryFilter(BuiltInCategory.OST_Coordination_Model);

      // The category test runs on the id before the element is fetched.
      if (!genericfilter.PassesFilter(doc, id))
      {
        return false;
      }
      
      Element element = doc.GetElement(id);
      if (element == null)
      {
        return false;
      }

      //is the element type of the instance a Navisworks Server
      Element typeElement = null;
      // An instance qualifies only when its type is a handle. The type element itself is
      // discarded.
      bool result = IsANavisworksServerHandle(element.GetTypeId(), doc, out typeElement);
      if (!result)
      {
        return false;
      }
      handleInstance = element;
      return true;
    }
    
    /// <summary>
    /// Extension method so you can call id.IsANavisworksServerHandle(Document d)
    /// and check on an id if it represents a CoordinationModelDatabase -specific Direct Context 3D Element
    /// </summary>
    public static bool IsANavisworksServerHandle(this ElementId id, Document doc)
    {
      // Discards the handle; use the out overload when the element is needed.
      Element handle;
      return IsANavisworksServerHandle(id, doc, out handle);
    }
    
    /// <summary>
    /// Extension method so you can call id.IsANavisworksServerHandleInstance(Document d)
    /// and check on an id if it represents a CoordinationModelDatabase -specific Direct Context 3D Element handle instance
    /// </summary>
    public static bool IsANavisworksServerHandleInstance(this ElementId id, Document doc)
    {
      Element handleInstance;
      return IsANavisworksServerHandleInstance(id, doc, out handleInstance);
    }
  }
}
