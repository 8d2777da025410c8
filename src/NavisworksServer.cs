using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.CoordinationModelDB.Properties;
using Autodesk.CoordinationModel.NavisworksApplication;

/// <summary>
/// A server responsible for drawing the handle graphics data.
/// </summary>
namespace Autodesk.CoordinationModelDB
{
    /// <summary>
    /// Draws one handle type's file through DirectContext3D. IsEmpty means no content is loaded.
    /// IsUnloaded means the user unloaded it on purpose.
    /// </summary>
    public class NavisworksServer : IDirectContext3DHandleServer
    {
        // Ids of the handle type parameters that hold its loaded flag and its source id.
        public static readonly Guid LOADED_GUID = new Guid("6c4f4a58-1e6b-4b8e-9b43-2f0d2e1a7c01");
        public static readonly Guid SOURCE_ID_GUID = new Guid("6c4f4a58-1e6b-4b8e-9b43-2f0d2e1a7c02");
        private Guid m_serverGuid;
        /// <summary>
        /// Unique ID of the document
        /// Used as ID when linked to a FC file
        /// It is also the preffered filter to identify instances of an indexed model.
        /// </summary>
        public string SourceId { get; set; }
        /// <summary>
        /// Path.IsPathRooted returns false for null, so a null SourceId reports Relative.
        /// </summary>
        public NavisworksLinkPathType SourceIdPathType 
        {
            get
            {
                if (System.IO.Path.IsPathRooted(SourceId))
                {
                    return NavisworksLinkPathType.Absolute;
                }
                else
                {
                    return NavisworksLinkPathType.Relative;
                }
            }
        }
        /// <summary>
        /// Key of the file copy in the cache. It is also reported to the link as AbsolutePath.
        /// </summary>
        private string m_absoluteFilePathKey;
        private readonly FileCache m_cache;   // responsible for storing temporary file copies

        private string m_fileCopyPath;
        /// <summary>
        /// This field and the next are passed by ref to the cache, which updates them on every copy
        /// or reload.
        /// </summary>
        private DateTime m_modified;          // Date of last modification of loaded file
        private long m_fileSizeBytes;         // Size of loaded file
        private NavisworksDrawing.NavisworksDrawing m_navisDrawing; // handler of geometry for this indexed model
        private bool m_errorNWCE;             // Something is wrong, stop loading
        private ElementId m_handleId;
        private Document m_document;

        /// <summary>
        /// May still hold elements deleted since they were added, so readers check IsValidObject.
        /// </summary>
        public List<Element> Instances { get; }

        public INavisworksLinkStatus Link { get; set; }

        /// <summary>
        /// Null after DestroyServerAndHandle clears the document, or when the id no longer resolves
        /// to an element.
        /// </summary>
        public Element Handle {
            get {
                if (m_document == null)
                {
                    return null;
                }
                return m_document.GetElement(m_handleId);
            }
        }

        public ElementId HandleId
        {
            get {
                return m_handleId;
            }
        }

        public bool IsEmpty { get; private set; }
        public bool IsUnloaded { get; private set; }
        public bool IsHandleInvalid { get { 
                    Element elem = Handle;
                    return elem == null || !elem.IsValidObject; } }
        /// <summary>
        /// An unloaded server is empty on purpose and does not count as invalid content.
        /// </summary>
        public bool IsContentInvalid { get { 
                return Handle == null ||
                    (IsEmpty && !IsUnloaded); } }

        /// <summary>
        /// Starts empty and not unloaded, with an empty server GUID. The factory methods set the
        /// GUID, document and handle.
        /// </summary>
        private NavisworksServer(string sourceId, string absoluteFilePath, FileCache cache)
        {
            m_serverGuid = Guid.Empty;
            SourceId = sourceId;
            m_absoluteFilePathKey = absoluteFilePath;
            m_cache = cache;
            m_fileCopyPath = null;
            m_navisDrawing = null;
            m_errorNWCE = false;
            Instances = new List<Element>();
            Link = null;
            IsEmpty = true;
            IsUnloaded = false;
        }

        /// <summary>
        /// Exceptions are only journaled, so teardown always gets as far as clearing the field.
        /// </summary>
        private void destroyNVWD()
        {
            if (m_navisDrawing != null)
            {
                try
                {
                    m_navisDrawing.Destroy();
                }
                catch (Exception e)
                {
                    CoordinationModelDBApplication.WriteJournalComment("Exception: " + e.Message);
                }
                m_navisDrawing = null;
            }
        }

        /// <summary>
        /// IsUnloaded and m_errorNWCE are not touched here, so UpdateLinkStatus can still tell
        /// Unloaded or Error apart from Added.
        /// </summary>
        private void destroyContent()
        {
            IsEmpty = true;
            destroyNVWD();
            if (m_fileCopyPath != null)
            {
                m_cache.DeleteCopy(m_absoluteFilePathKey);
                m_fileCopyPath = null;
            }
        }

        /// <summary>
        /// Called only on an empty server, which has no copy under the old key to move. A changed
        /// path therefore just replaces the key, unlike reloadContent.
        /// </summary>
        private bool loadContent(string sourceId, string absFilePath)
        {
            IsUnloaded = false;
            m_errorNWCE = false;

            // allow to change absolute path since this serever belongs to an indexed doc
            if (absFilePath != null
                && m_absoluteFilePathKey != absFilePath)
            {
                m_absoluteFilePathKey = absFilePath;
            }

            string fileCopyPath;
            // Here false means the cached copy is missing or stale. A null out path keeps any copy
            // path already held.
            bool fresh = m_cache.ProvideCopy(m_absoluteFilePathKey, out fileCopyPath, ref m_modified, ref m_fileSizeBytes);
            if (fileCopyPath != null)
            {
                m_fileCopyPath = fileCopyPath;
            }
            if (sourceId != null)
            {
                //ensures that newly updated source id is correctly persisted.
                SourceId = sourceId;
            }

            if (m_fileCopyPath == null)
            {
                //failed to provide file copy, nothing to do
                return false;
            }

            // If the reload fails but still returns a path, loading carries on from the copy
            // already held.
            if (!fresh)
            {
                // New file copy has to be created
                string newFileCopyPath = null;
                if (m_cache.ReloadCopy(m_absoluteFilePathKey, null, out newFileCopyPath, ref m_modified, ref m_fileSizeBytes))
                {
                    m_fileCopyPath = newFileCopyPath;
                    m_cache.ReloadFinishDeleting();
                }
                else
                {
                    if (newFileCopyPath == null)
                    {
                        destroyContent();
                        // we only had a full path, and thus have to stop - link status will be set to missing
                        return false;
                    }
                }
            }

            // Now we should have a file copy, either because it has been found in the cache
            // or because we just created a new one.
            if (m_fileCopyPath != null)
            {
                try
                {
                    m_navisDrawing = NavisworksDrawing.NavisworksDrawing.Create(m_fileCopyPath);
                    // A null result counts as an error, just like an exception, so
                    // UpdateLinkStatus reports Error.
                    m_errorNWCE = m_navisDrawing == null;
                }
                catch (Exception ex)
                {
                    CoordinationModelDBApplication.WriteJournalComment("Exception: " + ex.Message);
                    m_errorNWCE = true;
                }
                if (m_errorNWCE)
                {
                    // m_errorNWCE stays true after this cleanup, so the now-empty server reports
                    // Error rather than Added.
                    destroyContent();
                    return false;
                }
            }
            IsEmpty = false;
            return true;
        }

        /// <summary>
        /// Used when content is already loaded. Passes the new path to the cache only when it
        /// differs from the current key. Null means the same file.
        /// </summary>
        private bool reloadContent(string sourceId, string absFilePath)
        {
            IsUnloaded = false;
            m_errorNWCE = false;
            string relativeFilePath;
            if (absFilePath == null || m_absoluteFilePathKey == absFilePath) 
            { 
                relativeFilePath = null; 
            }
            else 
            { 
                relativeFilePath = absFilePath; 
            }

            // verify whether a reload is required
            string newFileCopyPath;
            bool fresh = m_cache.ReloadCopy(m_absoluteFilePathKey, relativeFilePath, out newFileCopyPath, ref m_modified, ref m_fileSizeBytes);
            // Here true means a new copy replaced the old one. The drawing read from the old copy
            // is dropped and rebuilt below. On false, the current drawing is kept.
            if (fresh)
            {
                // Clean up the current model instance. We'll have to read it anew.
                destroyNVWD();
                // Some other Revit process might have done the work for us...
                m_fileCopyPath = newFileCopyPath;
                m_cache.ReloadFinishDeleting();
            }

            if (sourceId != null)
            {
                //ensures that newly updated source id is correctly persisted.
                SourceId = sourceId;
            }
            if (absFilePath != null
                && m_absoluteFilePathKey != absFilePath)
            {
                // The cache entry must move under the old key before the field takes the new one.
                m_cache.ChangeKey(m_absoluteFilePathKey, absFilePath);
                m_absoluteFilePathKey = absFilePath;
            }

            // This check also applies when no reload took place, so a null out path always empties
            // the server.
            if (newFileCopyPath == null)
            {
                // Failed to provide file copy, nothing to do, we lost all content
                destroyContent();
                return false;
            }

            if (m_fileCopyPath != null && fresh)
            {
                try
                {
                    m_navisDrawing = NavisworksDrawing.NavisworksDrawing.Create(m_fileCopyPath);
                    m_errorNWCE = m_navisDrawing == null;
                }
                catch (Exception ex)
                {
                    CoordinationModelDBApplication.WriteJournalComment("Exception: " + ex.Message);
                    m_errorNWCE = true;
                }
                if (m_errorNWCE)
                {
                    destroyContent();
                    // If this fails, something has changed after our copies have been created (renaming of the file, file level etc.)
                    return false;
                }
            }

            IsEmpty = false;

            return true;
        }

        /// <summary>
        /// IsUnloaded is set and m_errorNWCE cleared before content is dropped, so the status reads
        /// Unloaded rather than Error. The copy is gone, so the key is replaced without ChangeKey.
        /// </summary>
        private void unloadContent(string sourceId, string absFilePath)
        {
            IsUnloaded = true;
            m_errorNWCE = false;
            destroyContent();
            if (sourceId != null)
            {
                SourceId = sourceId;
            }
            if (absFilePath != null)
            {
                m_absoluteFilePathKey = absFilePath;
            }
        }

        /// <summary>
        /// Gives each server a new GUID and adds it to the active list without loading anything. If
        /// the source id cannot be resolved, the path passed to the cache is the source id itself.
        /// </summary>
        public static NavisworksServer CreateAndRegisterServer(Autodesk.Revit.DB.Document document, string sourceId, ElementId handleId, FileCache cache)
        {
            string absPath = PathUtilities.MakeAbsolutePathFromDocument(document, sourceId);
            NavisworksServer server = new NavisworksServer(sourceId, absPath, cache);
            server.m_serverGuid = Guid.NewGuid();
            server.m_document = document;
            server.m_handleId = handleId;

            NavisworksServerManagement.AddActiveServer(document, server);

            return server;
        }

        public static NavisworksServer CreateLoadedServer(Autodesk.Revit.DB.Document document, string sourceId, ElementId handleId, FileCache cache)
        {
            NavisworksServer server = CreateAndRegisterServer(document, sourceId, handleId, cache);
            // A failed load leaves the server registered and empty. UpdateLinkStatus then reports
            // Added or Error.
            server.loadContent(null, null);
            return server;
        }

        public static NavisworksServer CreateUnloadedServer(Autodesk.Revit.DB.Document document, string sourceId, ElementId handleId, FileCache cache)
        {
            NavisworksServer server = CreateAndRegisterServer(document, sourceId, handleId, cache);
            server.IsUnloaded = true;
            return server;
        }

        /// <summary>
        /// Helper function that creates a handle instance element, its associated handle 
        /// element and registers the server with the DirectContext3D framework.
        /// </summary>
        public static NavisworksServer CreateServerAndHandle_Impl(Autodesk.Revit.DB.Document document, string sourceId, FileCache cache, NavisworksLinkPositionType positioning)
        {
            // The handle type, server and instance are created in one transaction. On failure the
            // server is also removed from the active list, so no registered server refers to a
            // rolled-back handle.
            using (Transaction t = new Transaction(document, Resources.String_CreateDirectContext3DHandleElements))
            {
                NavisworksServer server = null;
                try
                {
                    t.Start();
                    // Create a DirectContext3DHandle element
                    Element handleElement = DirectContext3DDocumentUtils.CreateDirectContext3DHandleType(document, sourceId, CoordinationModelDBApplication.GetApplicationIdString(), new ElementId(BuiltInCategory.OST_Coordination_Model));

                    // Create a NavisworksServer and register it with the DirectContext3D framework.
                    server = NavisworksServer.CreateAndRegisterServer(document, sourceId, handleElement.Id, cache);
                    // A failed load does not abort the transaction. The handle and instance are
                    // still created, and the server is returned empty.
                    server.loadContent(null, null);

                    // Create an instance of DirectContext3DHandle element. There can 
                    // be multiple instances. Here, only one is created.
                    Element handleInstanceElement = DirectContext3DDocumentUtils.CreateDirectContext3DHandleInstance(document, handleElement.Id);

                    // Moving and rotating an element needs the open transaction, so this must come
                    // before Commit.
                    AdjustPosition(document, handleInstanceElement, positioning);
                    t.Commit();
                    return server;
                }
                catch (Exception ex)
                {
                    // Callers receive null in this case and must check for it.
                    t.RollBack();
                    if (server != null)
                    {
                        server.DestroyServer();
                        NavisworksServerManagement.RemoveActiveServer(document, server);
                    }
                    CoordinationModelDBApplication.WriteJournalComment("Exception while creating DirectContext3D handle elements: " + ex.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// Releases only the drawing and file copy. The handle element and the active-server
        /// registration are kept.
        /// </summary>
        public void DestroyServer()
        {
            destroyContent();
        }

        /// <remarks>
        /// This function has to be kept in sync with the above DestroyServer().
        /// </remarks>
        public void DestroyServerAndHandle()
        {
            // Document.Delete needs an open transaction. If it throws, the id and document are
            // kept. Only after a successful delete does Handle return null.
            DestroyServer();
            if (!IsHandleInvalid)
            {
                try
                {
                    m_document.Delete(m_handleId);
                    m_handleId = ElementId.InvalidElementId;
                    m_document = null;
                }
                catch (Exception ex)
                {
                    CoordinationModelDBApplication.WriteJournalComment("DestroyServer Exception: " + ex.Message);
                }
            }
        }

        #region implementing IExternalServer

        /// <summary>
        /// Gets the Server's GUID. This value remains same for the lifespan of the session.
        /// </summary>
        public virtual Guid GetServerId()
        {
            return m_serverGuid;
        }

        /// <summary>
        /// Gets the ID of the vendor (implementer) of this server.
        /// For Code Portability between Revit and Formit the value should be "ADSK".
        /// </summary>
        public virtual string GetVendorId()
        {
            return "ADSK";
        }

        /// <summary>
        /// Gets the service ID of the server.
        /// </summary>
        public virtual ExternalServiceId GetServiceId()
        {
            return ExternalServices.BuiltInExternalServices.DirectContext3DService;
        }

        /// <summary>
        /// Gets the name of the server.
        /// </summary>
        public virtual string GetName()
        {
            return "Navisworks DirectContext3D Server";
        }

        /// <summary>
        /// Gets the description of the server.
        /// </summary>
        public virtual string GetDescription()
        {
            return "Navisworks DirectContext3D Server";
        }

        /// <summary>
        /// Gets the application ID of the server.
        /// </summary>
        public virtual string GetApplicationId()
        {
            return CoordinationModelDBApplication.GetApplicationIdString();
        }

        #endregion

        #region implementing IDirectContext3DServer

        /// <summary>
        /// Retrieves the ID of the source element (the instance element in the model) from 
        /// which the server's content was created.
        /// </summary>
        public virtual string GetSourceId()
        {
            return SourceId;
        }

        /// <summary>
        /// Returns true if this server uses handles (and therefore creates the DirectContext3DHandle elements).
        /// Otherwise, returns false.
        /// </summary>
        public virtual bool UsesHandles()
        {
            return true;
        }

        /// <summary>
        /// Determines whether the server can execute in the provided view.
        /// </summary>
        /// <param name="view">The view being tested.</param>
        /// <returns>True if the server can execute, false otherwise.</returns>
        public virtual bool CanExecute(View view)
        {
            return true;
        }

        /// <summary>
        /// Sets the bounding box that the server will use in the provided view.
        /// </summary>
        /// <param name="view">The view being updated.</param>
        /// <returns>The bounding box of the server in the provided view</returns>
        public virtual Outline GetBoundingBox(View view)
        {
            if (m_navisDrawing != null)
            {
                return m_navisDrawing.GetBoundingBox();
            }
            // Min 1e30 and max -1e30 give an inverted outline, which stands for no geometry while
            // nothing is loaded.
            return s_emptyOutline;
        }

        /// <summary>
        /// Indicates whether the server is also triggered in the transparent pass.
        /// </summary>
        /// <param name="view">The view being tested.</param>
        /// <returns>True if the server should render in the transparent pass, false otherwise.</returns>
        public virtual bool UseInTransparentPass(View view)
        {
            return true;
        }

        /// <summary>
        /// Renders the server content.
        /// </summary>
        /// <param name="view">The view being updated.</param>
        /// <param name="displayStyle">The current display style of the view</param>
        public virtual void RenderScene(View view, DisplayStyle displayStyle)
        {
            if (m_navisDrawing != null)
            {
                m_navisDrawing.RenderScene(displayStyle,null);
            }
        }

        /// <summary>
        /// Gets the id of the handle element, or an invalid id if the handle is no longer valid.
        /// </summary>
        public virtual ElementId GetHandleId()
        {
            if (IsHandleInvalid)
            {
                // this will return true if the following conditions are met:
                // 1. document was closed;
                // 2. in this document, this server was drawn as referenced child;
                return ElementId.InvalidElementId;
            }

            return HandleId;
        }

        #endregion

        #region Implementing IDirectContext3DHandleServer

        /// <summary>
        /// Answers whether the server instance can handle a specific instance element 
        /// (DirectContext3DHandle element) in the view.
        /// </summary>
        /// <param name="handleId">Id of the DirectContext3DHandle element.</param>
        /// <param name="instanceId">Id of the instance element that owns this server.</param>
        /// <returns>True if the server instance is responsible for the instance element with this Id, false otherwise.</returns>
        public bool Match(ElementId handleId, ElementId instanceId)
        {
            // instanceId is not used, so one server answers for every instance of its handle type.
            return handleId.Compare(HandleId) == 0;
        }
        #endregion

        #region API Access

        #region Update or modify handle element

        /// <summary>
        /// Regenerates data in the specified DirectContext3DHandle element.
        /// This will call the GetApplicationId, GetSourceId, UsesHandles, GetBoundingBox
        /// functions of this IDirectContext3DHandleServer.
        /// </summary>
        public void RegenerateHandleType()
        {
            // Failures are only journaled. A missing handle makes this a no-op.
            if (IsHandleInvalid)
            {
                return;
            }

            // Update a handle element on which the server depends. 
            // This action triggers a re-generation of the scene, 
            // and will cause the RenderScene function of the server 
            // to be called.
            //
            try
            {
                DirectContext3DDocumentUtils.RegenerateHandleType(m_document, m_handleId);
            }
            catch (Exception ex)
            {
                CoordinationModelDBApplication.WriteJournalComment("Exception while updating a DirectContext3D handle element: " + ex.ToString());
            }
        }

        /// <summary>
        /// Set DirectContext3D handle element parameters for loaded node.
        /// </summary>
        /// <param name="isLoaded">True if loaded, false otherwise.</param>
        public void SetHandleIsLoaded(bool isLoaded)
        {
            // Needs an open transaction. Reload and Unload call it inside their own.
            Element handle = this.Handle;

            // The "Loaded" checkbox value is modified by
            // setting the PARAM_DXF_IS_LOADED parameter.
            // Note: only primitive parameter type can be
            // dynamically changed. Any unknown parameters of 
            // type ParameterType.Invalid can not be changed.
            Parameter param = handle.get_Parameter((BuiltInParameter)(-1154677));// DirectContext3DDocumentUtils.PARAM_CPM_IS_LOADED);
            // The parameter is stored as 1 for loaded and 0 otherwise.
            param.Set(Convert.ToInt32(isLoaded));
        }

        /// <summary>
        /// Updates the handle type's source ID to match the server.
        /// </summary>
        public void UpdateHandleTypeSourceId()
        {
            // Needs an open transaction. Reload opens one around this call.
            DirectContext3DDocumentUtils.UpdateHandleTypeSourceId(
                m_document,
                m_handleId,
                SourceId);
        }

        #endregion

        #region Create handle instance element
        /// <summary>
        /// Only Shared positioning moves the element. Otherwise it stays at the internal origin.
        /// Example: a project position of EastWest 100, NorthSouth 50, Elevation 0 moves it by
        /// (-100, -50, 0), then rotates it by -Angle about the Z axis through the origin.
        /// </summary>
        static void AdjustPosition(Document document, Element elem, NavisworksLinkPositionType positioning)
        {
            //Fetch the project position of the document it will be positioned at.
            //***The main model project position is fetched for Second Document link option***
            if (positioning == NavisworksLinkPositionType.Shared)
            {
                // shift transform to account for aligned project position
                ProjectPosition pos = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
                // The shift must come before the rotation, because the rotation axis passes
                // through the internal origin.
                ElementTransformUtils.MoveElement(document, elem.Id, new XYZ(-pos.EastWest, -pos.NorthSouth, -pos.Elevation));

                // apply rotation
                Line rotAxis = Line.CreateUnbound(XYZ.Zero, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(document, elem.Id, rotAxis, -pos.Angle);
            }
        }

        /// <summary>
        /// Creates a DirectContext3DHandle instance element for the server.
        /// </summary>
        public void CreateInstance(NavisworksLinkPositionType positioning)
        {
            // create only if necessary
            if (m_navisDrawing == null || IsHandleInvalid)
            {
                // An instance is created only when there is content to draw and a handle type to
                // place it on.
                return;
            }

            // Opens its own transaction, so this cannot be called while another transaction is
            // open on the document.
            using (Transaction t = new Transaction(m_document, Resources.String_CreateDirectContext3DHandleElements))
            {
                try
                {
                    t.Start();

                    Element handleInstanceElement = DirectContext3DDocumentUtils.CreateDirectContext3DHandleInstance(m_document, m_handleId);

                    AdjustPosition(m_document, handleInstanceElement, positioning);

                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    CoordinationModelDBApplication.WriteJournalComment("Exception while creating a DirectContext3D handle element instance: " + ex.ToString());
                }
            }
        }
        #endregion

        #region Link control

        /// <summary>
        /// Updates the Link Handle, NavisworksServer manages also a reference to the ILinnkStatus
        /// </summary>
        public void UpdateLinkStatus()
        {
            if (Link== null)
            {
                return;
            }
            Link.LinkName = Path.GetFileName(SourceId);
            Link.SavedPath = SourceId;
            Link.SavedPathType = SourceIdPathType;
            Link.AbsolutePath = m_absoluteFilePathKey;
            Link.InstancesCount = Instances.Count;

            // Unloaded reports size 0. Empty with an error reports Error. Empty without an error
            // reports Added. Otherwise it reports Loaded.
            if (IsUnloaded)
            {
                Link.Status = NavisworksLinkStatusType.Unloaded;
                Link.FileSizeBytes = 0;
            }
            else
            {
                if (IsEmpty)
                {
                    Link.Status = m_errorNWCE ? NavisworksLinkStatusType.Error : NavisworksLinkStatusType.Added;
                    Link.FileSizeBytes = m_fileSizeBytes;
                }
                else
                {
                    Link.Status = NavisworksLinkStatusType.Loaded;
                    Link.FileSizeBytes = m_fileSizeBytes;
                }
            }
        }

        /// <summary>
        /// Loads when empty and reloads otherwise. The handle is updated only on success. The call
        /// opens its own transaction, so pass updateHandle false from inside an open one.
        /// </summary>
        public bool Reload(string updatedSourceId, string updatedAbsoluteFilePath, bool updateHandle = true)
        {
            bool result = false;
            if (IsEmpty)
            {
                result = loadContent(updatedSourceId, updatedAbsoluteFilePath);
            }
            else
            {
                result = reloadContent(updatedSourceId, updatedAbsoluteFilePath);
            }

            if (result && updateHandle)
            {
                using (Transaction t = new Transaction(m_document, Resources.String_UpdateDirectContext3DHandleElement))
                {
                    t.Start();
                    UpdateHandleTypeSourceId();
                    SetHandleIsLoaded(true);
                    t.Commit();
                }
            }
            return result;
        }
        public void Unload(string updatedSourceId, bool updateHandle = true)
        {
            // update source id and absolute path if necessary
            string absPath = null;
            // A null id keeps both the current source id and the cache key.
            if (updatedSourceId != null)
            {
                absPath = PathUtilities.MakeAbsolutePathFromDocument(m_document, updatedSourceId);
            }
            unloadContent(updatedSourceId, absPath);

            if (updateHandle)
            {
                using (Transaction t = new Transaction(m_document, Resources.String_UpdateDirectContext3DHandleElement))
                {
                    t.Start();
                    SetHandleIsLoaded(false);
                    t.Commit();
                }
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Stands in for an unbounded coordinate in the empty outline.
        /// </summary>
        private const double HUGE_DOUBLE = 1e30;
        private static readonly Outline s_emptyOutline = new Outline(new XYZ(HUGE_DOUBLE, HUGE_DOUBLE, HUGE_DOUBLE),
                                                                     new XYZ(-HUGE_DOUBLE, -HUGE_DOUBLE, -HUGE_DOUBLE));
    }
}
