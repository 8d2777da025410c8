using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Autodesk.CoordinationModelDB.Analytics
{
  public static class ADPUtils
  {
    /// <summary>
    /// Every analytics attribute key gets the "CoordinationModel." prefix, so "Status" becomes
    /// "CoordinationModel.Status".
    /// </summary>
    public static string GetCoordinationModelAttributeName(string name) => "CoordinationModel." + name;

    /// <summary>
    /// A null props dictionary yields only the Document key.
    /// </summary>
    public static Dictionary<string, string> ExtractAttributesFromExternalDataTypeProps(IDictionary<string, string> props, Document doc)
    {
      Dictionary<string, string> attributes = new Dictionary<string, string>();
      if (props != null)
      {
        foreach (KeyValuePair<string, string> prop in props)
          attributes[GetCoordinationModelAttributeName(prop.Key)] = prop.Value;
      }
      // The Document key is written after the props, so a property named Document is overwritten
      // here. A null doc gives an empty path.
      attributes[GetCoordinationModelAttributeName("Document")] = doc?.PathName ?? string.Empty;
      return attributes;
    }

    public static Dictionary<string, string> ExtractAttributesFromExternalDataType(ExternalDataType data, Document doc)
    {
      // DataSource and Guid are written last, so they override any property with the same name.
      Dictionary<string, string> attributes = ExtractAttributesFromExternalDataTypeProps(data.GetPropertiesInformation(), doc);
      attributes[GetCoordinationModelAttributeName("DataSource")] = data.DataSource;
      attributes[GetCoordinationModelAttributeName("Guid")] = data.Id.ToString();
      return attributes;
    }
  }
}
