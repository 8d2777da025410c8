using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.CoordinationModelDB.Analytics
{
  /// <summary>
  /// Counts the coordination model links and instances of a document and sends them as one event.
  /// </summary>
  public class CoordinationModelDocStatistics
  {
    private readonly Autodesk.Revit.DB.Document m_document;

    public CoordinationModelDocStatistics(Autodesk.Revit.DB.Document doc)
    {
      m_document = doc;
    }

    public void ProcessAndSendADPData()
    {
      IDictionary<ElementId, ExternalDataType> links = ExternalDataTypeManager.GetExternalDataTypes(m_document, BIM360ExternalDataTypeServer.Id);
      IDictionary<ElementId, ExternalDataType> instances = ExternalDataTypeManager.GetExternalDataTypeInstances(m_document, BIM360ExternalDataTypeServer.Id);
      // A link counts as local when its data source is a rooted path. Null entries are left out of
      // the local count but stay in LinksCount, so they add to the cloud count.
      int localLinks = links.Values.Count(l => l != null && PathUtilities.IsPathRooted(l.DataSource));
      Dictionary<string, string> attributes = new Dictionary<string, string>();
      attributes[ADPUtils.GetCoordinationModelAttributeName("Document")] = m_document.PathName ?? string.Empty;
      // Cloud count is total minus local: with 5 links of which 2 are rooted, Local is 2 and Cloud
      // is 3.
      attributes[ADPUtils.GetCoordinationModelAttributeName("LinksCount")] = links.Count.ToString();
      attributes[ADPUtils.GetCoordinationModelAttributeName("LocalLinksCount")] = localLinks.ToString();
      attributes[ADPUtils.GetCoordinationModelAttributeName("CloudLinksCount")] = (links.Count - localLinks).ToString();
      attributes[ADPUtils.GetCoordinationModelAttributeName("InstancesCount")] = instances.Count.ToString();
      CoordinationModelADPAnalytics.Instance.CollectADPData("CoordModelDocStatistics", attributes, false);
    }
  }
}
