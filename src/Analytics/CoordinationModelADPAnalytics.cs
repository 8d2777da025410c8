using Autodesk.Revit.ApplicationServices;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.CoordinationModelDB.Analytics
{
  /// <summary>
  /// Sends the coordination model usage events, each with its attributes, to the journal of the application.
  /// </summary>
  public class CoordinationModelADPAnalytics
  {
    /// <summary>
    /// All events go through this one shared instance.
    /// </summary>
    private static readonly CoordinationModelADPAnalytics s_instance = new CoordinationModelADPAnalytics();
    private ControlledApplication m_application;

    public static CoordinationModelADPAnalytics Instance => s_instance;

    public void SetApplication(ControlledApplication application) => m_application = application;

    /// <summary>
    /// Does nothing until SetApplication has supplied an application, so events raised earlier are
    /// dropped.
    /// </summary>
    public void CollectADPData(string eventName, Dictionary<string, string> attributes, bool? flag)
    {
      if (m_application == null)
        return;
      // Pairs are joined as "k1=v1; k2=v2". Null attributes give an empty list, and the comment
      // then ends after the colon.
      IEnumerable<string> pairs = (attributes ?? new Dictionary<string, string>()).Select(a => a.Key + "=" + a.Value);
      m_application.WriteJournalComment("ADP event " + eventName + ": " + string.Join("; ", pairs), false);
    }
  }
}
