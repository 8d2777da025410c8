// Stand-in for the Revit 2024 API (Attributes, Exceptions, UI, ExtensibleStorage): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        ReadOnly,
        Manual,
    }

    public enum RegenerationOption
    {
        Manual,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }

        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class IOException : Exception
    {
        public IOException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.UI
{
    public class UIApplication
    {
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
    }
}
