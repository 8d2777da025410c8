// Stand-in for the Revit 2024 API (Autodesk.Revit.DB.DirectContext3D): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public interface IDirectContext3DServer : IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool CanExecute(View view);
        Outline GetBoundingBox(View view);
        bool UseInTransparentPass(View view);
        void RenderScene(View view, DisplayStyle displayStyle);
        ElementId GetHandleId();
    }

    public interface IDirectContext3DHandleServer : IDirectContext3DServer
    {
        bool Match(ElementId handleId, ElementId instanceId);
    }

    // Handle types keep the source id, the application id and a loaded flag as parameters; handle instances are DirectShapes.
    public static class DirectContext3DDocumentUtils
    {
        private static readonly Guid s_loadedGuid = new Guid("6c4f4a58-1e6b-4b8e-9b43-2f0d2e1a7c01");
        private static readonly Guid s_sourceIdGuid = new Guid("6c4f4a58-1e6b-4b8e-9b43-2f0d2e1a7c02");
        private static readonly Guid s_applicationIdGuid = new Guid("6c4f4a58-1e6b-4b8e-9b43-2f0d2e1a7c03");
        private const BuiltInParameter IsLoaded = unchecked((BuiltInParameter)(-1154677));

        public static Element CreateDirectContext3DHandleType(Document document, string sourceId, string applicationId, ElementId categoryId)
        {
            Element type = new Element(document, (BuiltInCategory)categoryId.Value) { Name = Path.GetFileName(sourceId), m_isHandle = true };
            type.AddParameter(sourceId, BuiltInParameter.ALL_MODEL_URL, BuiltInParameter.COORDINATION_MODEL_HANDLE_PATH, s_sourceIdGuid);
            type.AddParameter(type.Name, BuiltInParameter.ALL_MODEL_TYPE_NAME);
            type.AddParameter(1, IsLoaded, s_loadedGuid);
            type.AddParameter(applicationId, s_applicationIdGuid);
            return document.Add(type);
        }

        public static Element CreateDirectContext3DHandleInstance(Document document, ElementId handleTypeId)
        {
            if (!IsADirectContext3DHandleType(document, handleTypeId))
            {
                throw new ArgumentException("Not a DirectContext3D handle type: " + handleTypeId);
            }
            Element type = document.GetElement(handleTypeId);
            return document.Add(new DirectShape(document, type.Category.BuiltInCategory) { m_typeId = handleTypeId, m_isHandle = true });
        }

        public static ICollection<ElementId> GetDirectContext3DHandleTypes(Document document, ElementId categoryId)
        {
            return Handles(document, categoryId, false);
        }

        public static ICollection<ElementId> GetDirectContext3DHandleInstances(Document document, ElementId categoryId)
        {
            return Handles(document, categoryId, true);
        }

        public static bool IsADirectContext3DHandleType(Document document, ElementId elementId)
        {
            Element e = document.GetElement(elementId);
            return e != null && e.m_isHandle && !(e is DirectShape);
        }

        public static void RegenerateHandleType(Document document, ElementId handleTypeId)
        {
            HandleType(document, handleTypeId).m_regenerations++;
        }

        // Host: how many times RegenerateHandleType was called for that handle type.
        public static int GetRegenerationCount(Document document, ElementId handleTypeId)
        {
            return HandleType(document, handleTypeId).m_regenerations;
        }

        public static void UpdateHandleTypeSourceId(Document document, ElementId handleTypeId, string sourceId)
        {
            Element type = HandleType(document, handleTypeId);
            type.Name = Path.GetFileName(sourceId);
            type.get_Parameter(s_sourceIdGuid).m_value = sourceId;
            type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME).m_value = type.Name;
            document.RecordModified(type);
        }

        private static Element HandleType(Document document, ElementId handleTypeId)
        {
            if (!IsADirectContext3DHandleType(document, handleTypeId))
            {
                throw new ArgumentException("Not a DirectContext3D handle type: " + handleTypeId);
            }
            return document.GetElement(handleTypeId);
        }

        private static ICollection<ElementId> Handles(Document document, ElementId categoryId, bool instances)
        {
            return document.Elements.Where(e => e.m_isHandle && (e is DirectShape) == instances && e.Category.Id == categoryId).Select(e => e.Id).ToList();
        }
    }

    // The camera, clip rectangle and clip planes of the draw in progress.
    public static class DrawContext
    {
        private static Camera s_camera;
        private static Rectangle s_clipRectangle;
        private static IList<ClipPlane> s_clipPlanes = new List<ClipPlane>();

        public static Camera GetCamera() { return s_camera; }

        public static Rectangle GetClipRectangle() { return s_clipRectangle; }

        public static IList<ClipPlane> GetClipPlanes() { return s_clipPlanes; }

        // Host action: draws the loaded external-data links of the document, then the active DirectContext3D servers.
        public static void DrawView(Document doc, View view, DisplayStyle style)
        {
            s_camera = new Camera(view.Origin, view.UpDirection, view.ViewDirection);
            // The clip rectangle is always 0,0 to 1000,1000 in this stub, whereas Revit reports
            // the rectangle of the view actually being drawn.
            s_clipRectangle = new Rectangle(0, 0, 1000, 1000);
            // The clip planes are always an empty list in this stub, even for a view with a
            // section box, whereas Revit reports that view's clip planes.
            s_clipPlanes = new List<ClipPlane>();
            Console.WriteLine("Drawing view " + view.Id);
            MultiServerService edtService = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalDataTypeService);
            foreach (DirectShape shape in doc.Elements.OfType<DirectShape>())
            {
                Element type = doc.GetElement(shape.GetTypeId());
                ExternalDataType edt = type?.m_edt;
                if (edt == null || type.get_Parameter(BuiltInParameter.RVT_LINK_IS_LOADED)?.AsInteger() != 1)
                {
                    continue;
                }
                (edtService.GetServer(edt.ServerId) as IExternalDataTypeServer)?.Draw(doc, view, style, edt, shape.Id);
            }
            MultiServerService dc3dService = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
            foreach (Guid id in dc3dService.GetActiveServerIds(doc))
            {
                IDirectContext3DServer server = dc3dService.GetServer(id) as IDirectContext3DServer;
                if (server != null && server.CanExecute(view))
                {
                    // RenderScene runs once per draw in this stub, and GetBoundingBox and
                    // UseInTransparentPass are never called, whereas Revit also uses the server's
                    // bounding box and calls RenderScene again in a transparent pass for servers
                    // that ask for one.
                    server.RenderScene(view, style);
                }
            }
        }
    }
}
