// Stand-in for the Revit 2024 API (Autodesk.Revit.DB external data types): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB
{
    public class ExternalDataType
    {
        private readonly IDictionary<string, string> m_properties;

        public ExternalDataType(Guid id, Guid serverId, IDictionary<string, string> props)
        {
            Id = id;
            ServerId = serverId;
            m_properties = new Dictionary<string, string>(props ?? new Dictionary<string, string>());
        }

        public Guid Id { get; set; }

        public Guid ServerId { get; }

        public string DataSource { get; set; }

        public string DisplayName { get; set; }

        // Host: the transform given to SetInitialTransform (null when none).
        public Transform InitialTransform { get; private set; }

        public IDictionary<string, string> GetPropertiesInformation() { return m_properties; }

        public void SetInitialTransform(Transform transform) { InitialTransform = transform; }
    }

    public enum ExternalDataTypeStatus
    {
        Valid,
        Unloaded,
        NotFound,
        Invalid,
    }

    public interface IExternalDataTypeServer : IExternalServer
    {
        string GetTopicId();
        ExternalDataType GetNewExternalDataType(Document doc, bool isLocal, ExternalDataType curData);
        void DataRemoved(Document doc, ExternalDataType data);
        void Draw(Document doc, View view, DisplayStyle displayStyle, ExternalDataType data, ElementId instanceId);
        Outline GetOutline(Document doc, View view, ExternalDataType data);
        IList<ExternalDataPropertyInfo> GetTypePropertiesNames();
        ExternalDataType GetLatestVersion(ElementId handleTypeId, ExternalDataType currData);
        bool UpdateToLatestVersion(Document doc, ElementId handleTypeId, ExternalDataType data);
        void RequestUpdateToLatestVersion(Document doc, ElementId handleTypeId, ExternalDataType data);
        ExternalDataTypeStatus GetStatus(Document doc, ElementId handleTypeId, ExternalDataType edt);
        IList<int> PickPoint(Document doc, View view, ExternalDataType data, ElementId instanceId, int xCoord, int yCoord, double pickEps);
        IList<int> PickBox(Document doc, View view, ExternalDataType data, ElementId instanceId, int xCoordMin, int yCoordMin, int xCoordMax, int yCoordMax);
        bool OverrideGraphicsColor(Document doc, View view, ExternalDataType data, ElementId instanceId, IList<int> objectKeyIds, Color color);
        bool ResetGraphicsColorOverride(Document doc, View view, ExternalDataType data, ElementId instanceId, IList<int> objectKeyIds);
        bool Selected(bool selected, Document doc, ExternalDataType data, ElementId instanceId, IList<int> objectKeyIds);
        bool Preselected(bool preselected, Document doc, View view, ExternalDataType data, ElementId instanceId, int objectKeyId);
        IList<ExternalDataPropertyInfo> GetAllParameters(ExternalDataType data);
        IList<ExternalDataPropertyInfo> GetObjectParameters(ExternalDataType data, int objectKey);
        string GetParameterValue(ExternalDataType data, int objectKey, string paramCategory, string paramInternalName);
        string GetExternalObjectId(ExternalDataType data, int objectKey);
        string GetExternalObjectOriginalId(ExternalDataType data, int objectKey);
        int GetObjectKey(ExternalDataType data, string originalExternalId);
        void UpdateExternalIdsMapping(ExternalDataType data, IList<string> externalObjectIds);
        void DataUnloaded(Document doc, ElementId handleTypeId, ExternalDataType data);
        void DataReloaded(Document doc, ElementId handleTypeId, ExternalDataType curData, ExternalDataType newData);
        void UpdateOnDocumentOpened(Document doc);
        ExternalDataType CreateExternalDataTypeFromSourceId(Document doc, string sourceId);
        void AddObjectSnaps(Document doc, View view, ElementId instanceId, XYZ refPoint, ref List<XYZ> snapLines, ref List<XYZ> snapPoints);
        bool AdjustLocalPointForMirroring(Document doc, View view, ElementId instanceId, XYZ inPoint, out XYZ adjustedPoint);
        bool ForceReloadCloudLink(string src);
        IEnumerable<string> GetMissingCloudLinks();
    }

    // Link types hold an ExternalDataType; their DirectShape instances show it.
    public static class ExternalDataTypeManager
    {
        public static IDictionary<ElementId, ExternalDataType> GetExternalDataTypeInstances(Document doc, Guid serverId)
        {
            Dictionary<ElementId, ExternalDataType> result = new Dictionary<ElementId, ExternalDataType>();
            foreach (DirectShape shape in doc.Elements.OfType<DirectShape>())
            {
                ExternalDataType edt = GetExternalDataType(doc, shape.GetTypeId());
                if (edt != null && edt.ServerId == serverId)
                {
                    result[shape.Id] = edt;
                }
            }
            return result;
        }

        public static IDictionary<ElementId, ExternalDataType> GetExternalDataTypes(Document doc, Guid serverId)
        {
            return doc.Elements.Where(e => e.m_edt != null && e.m_edt.ServerId == serverId).ToDictionary(e => e.Id, e => e.m_edt);
        }

        public static ExternalDataType GetExternalDataType(Document doc, ElementId typeId)
        {
            return doc.GetElement(typeId)?.m_edt;
        }

        public static bool EndUpdateLinkToLatestVersion(Document doc, ElementId handleTypeId, ExternalDataType data)
        {
            return Replace(doc, handleTypeId, data);
        }

        public static void UpdateExternalDataTypeForLink(Document doc, ElementId handleTypeId, ExternalDataType data)
        {
            Replace(doc, handleTypeId, data);
        }

        public static ICollection<ElementId> GetInstancesOfExternalDataType(Document doc, ExternalDataType data)
        {
            return doc.Elements.OfType<DirectShape>().Where(s => GetExternalDataType(doc, s.GetTypeId())?.Id == data.Id).Select(s => s.Id).ToList();
        }

        // Host action: in its own transaction, adds a link type holding the data and one instance of it; returns the instance id.
        public static ElementId CreateLink(Document doc, ExternalDataType edt)
        {
            using (Transaction t = new Transaction(doc, "Create link"))
            {
                t.Start();
                Element type = doc.Add(new Element(doc, BuiltInCategory.OST_Coordination_Model) { Name = edt.DisplayName, m_edt = edt });
                type.AddParameter(1, BuiltInParameter.RVT_LINK_IS_LOADED);
                DirectShape shape = new DirectShape(doc, BuiltInCategory.OST_Coordination_Model) { m_typeId = type.Id };
                shape.m_transform = edt.InitialTransform != null ? new Transform(edt.InitialTransform) : Transform.Identity;
                doc.Add(shape);
                t.Commit();
                return shape.Id;
            }
        }

        // Host action: in a transaction, sets the link type's RVT_LINK_IS_LOADED to 1 or 0.
        public static void SetLinkLoaded(Document doc, ElementId typeId, bool loaded)
        {
            using (Transaction t = new Transaction(doc, "Load link"))
            {
                t.Start();
                doc.GetElement(typeId).get_Parameter(BuiltInParameter.RVT_LINK_IS_LOADED).Set(loaded ? 1 : 0);
                t.Commit();
            }
        }

        private static bool Replace(Document doc, ElementId typeId, ExternalDataType data)
        {
            Element type = doc.GetElement(typeId);
            if (type == null)
            {
                return false;
            }
            type.m_edt = data;
            doc.RecordModified(type);
            return true;
        }
    }
}
