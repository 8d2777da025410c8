// Stand-in for the Revit 2024 API (Autodesk.Revit.DB): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Coordination_Model = -2000982,
        OST_Handles = -2000015,
        OST_Views = -2000279,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_URL = -1002400,
        ALL_MODEL_TYPE_NAME = -1002002,
        COORDINATION_MODEL_HANDLE_PATH = -1154690,
        RVT_LINK_IS_LOADED = -1006950,
    }

    // An element id compared by value.
    public class ElementId
    {
        private readonly long m_value;

        public ElementId(long id) { m_value = id; }

        public ElementId(BuiltInCategory category) { m_value = (long)category; }

        public long Value { get { return m_value; } }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public int Compare(ElementId id)
        {
            return m_value.CompareTo(id.m_value);
        }

        public override bool Equals(object obj)
        {
            ElementId other = obj as ElementId;
            return (object)other != null && other.m_value == m_value;
        }

        public override int GetHashCode()
        {
            return m_value.GetHashCode();
        }

        public static bool operator ==(ElementId a, ElementId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ElementId a, ElementId b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return m_value.ToString();
        }
    }

    public class Category
    {
        internal Category(BuiltInCategory category) { BuiltInCategory = category; }

        public BuiltInCategory BuiltInCategory { get; }

        public ElementId Id { get { return new ElementId(BuiltInCategory); } }
    }

    // A parameter value (int or string); one object may be stored under several keys of its element.
    public class Parameter
    {
        private readonly Element m_owner;
        internal object m_value;

        internal Parameter(Element owner, object value)
        {
            m_owner = owner;
            m_value = value;
        }

        public bool HasValue { get { return m_value != null; } }

        public string AsString() { return m_value as string; }

        public int AsInteger() { return m_value is int ? (int)m_value : 0; }

        public bool Set(int value) { return SetValue(value); }

        public bool Set(string value) { return SetValue(value); }

        private bool SetValue(object value)
        {
            m_value = value;
            m_owner.Document?.RecordModified(m_owner);
            return true;
        }
    }

    public class Element
    {
        internal readonly Dictionary<object, Parameter> m_parameters = new Dictionary<object, Parameter>();
        internal ElementId m_typeId = ElementId.InvalidElementId;
        internal bool m_valid;
        internal bool m_isHandle;
        internal ExternalDataType m_edt;
        internal int m_regenerations;

        internal Element(Document document, BuiltInCategory category)
        {
            Document = document;
            Category = new Category(category);
            Id = ElementId.InvalidElementId;
        }

        public ElementId Id { get; internal set; }

        public Document Document { get; }

        public Category Category { get; }

        public bool IsValidObject { get { return m_valid; } }

        public string Name { get; set; }

        public ElementId GetTypeId() { return m_typeId; }

        public ElementId ChangeTypeId(ElementId typeId)
        {
            m_typeId = typeId;
            Document.RecordModified(this);
            return Id;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) { return Find(parameterId); }

        public Parameter get_Parameter(Guid parameterId) { return Find(parameterId); }

        private Parameter Find(object key)
        {
            Parameter p;
            return m_parameters.TryGetValue(key, out p) ? p : null;
        }

        // Stores one parameter under every given key.
        internal Parameter AddParameter(object value, params object[] keys)
        {
            Parameter p = new Parameter(this, value);
            foreach (object key in keys)
            {
                m_parameters[key] = p;
            }
            return p;
        }

        public static ChangeType GetChangeTypeElementAddition() { return new ChangeType(ChangeType.Addition); }

        public static ChangeType GetChangeTypeElementDeletion() { return new ChangeType(ChangeType.Deletion); }
    }

    public class DirectShape : Element
    {
        internal Transform m_transform = Transform.Identity;

        internal DirectShape(Document document, BuiltInCategory category) : base(document, category) { }

        public Transform GetDirectContextTransform() { return new Transform(m_transform); }
    }

    public class View : Element
    {
        internal View(Document document) : base(document, BuiltInCategory.OST_Views) { }

        public XYZ ViewDirection { get; set; }

        public XYZ UpDirection { get; set; }

        public XYZ Origin { get; set; }

        public bool CropBoxActive { get; set; }

        public BoundingBoxXYZ CropBox { get; set; }
    }

    public class View3D : View
    {
        internal View3D(Document document) : base(document) { }
    }

    public abstract class ElementFilter
    {
        public bool PassesFilter(Document document, ElementId id)
        {
            Element e = document.GetElement(id);
            return e != null && Passes(e);
        }

        internal abstract bool Passes(Element element);
    }

    // Passes the elements of one category; an OST_Handles filter also passes every DirectContext3D handle type and instance.
    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory m_category;

        public ElementCategoryFilter(BuiltInCategory category) { m_category = category; }

        internal override bool Passes(Element element)
        {
            return element.Category.BuiltInCategory == m_category || (m_category == BuiltInCategory.OST_Handles && element.m_isHandle);
        }
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        public double EastWest { get; }

        public double NorthSouth { get; }

        public double Elevation { get; }

        public double Angle { get; }
    }

    public class ProjectLocation
    {
        private ProjectPosition m_position = new ProjectPosition(0, 0, 0, 0);

        internal ProjectLocation() { }

        /// <summary>
        /// The point argument is ignored here, so every point gets the one stored position; Revit
        /// gives the shared-coordinate position at the point passed in.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) { return m_position; }

        // Host action: the stand-in keeps one position for the whole project.
        public void SetProjectPosition(XYZ point, ProjectPosition position) { m_position = position; }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            Apply(document, elementId, Transform.CreateTranslation(translation));
        }

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            Apply(document, elementId, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        private static void Apply(Document document, ElementId elementId, Transform t)
        {
            // Only DirectShape elements can be moved or rotated in this stub; any other element,
            // or an id with no element, throws ArgumentException, whereas Revit also transforms
            // other movable elements.
            DirectShape shape = document.GetElement(elementId) as DirectShape;
            if (shape == null)
            {
                throw new ArgumentException("The element cannot be moved: " + elementId);
            }
            shape.m_transform = t * shape.m_transform;
            document.RecordModified(shape);
        }
    }

    public class AddInId
    {
        private readonly Guid m_guid;

        public AddInId(Guid guid) { m_guid = guid; }

        public Guid GetGUID() { return m_guid; }
    }

    public enum UndoOperation
    {
        TransactionCommitted,
        TransactionUndone,
        TransactionRedone,
        TransactionGroupRolledBack,
    }

    public enum ExternalDBApplicationResult
    {
        Succeeded,
        Failed,
        Cancelled,
    }

    public interface IExternalDBApplication
    {
        ExternalDBApplicationResult OnStartup(Autodesk.Revit.ApplicationServices.ControlledApplication application);

        ExternalDBApplicationResult OnShutdown(Autodesk.Revit.ApplicationServices.ControlledApplication application);
    }
}
