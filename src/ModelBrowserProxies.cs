using Autodesk.Revit.DB;
using System;
using System.Threading.Tasks;

namespace Autodesk.CoordinationModelDB
{
  /// <summary>
  /// The model browser UI, handed in by the program that shows it.
  /// </summary>
  public interface IBIM360ModelBrowserUIProxy
  {
    ExternalDataType GetNewExternalDataType(Document doc, Guid serverId, bool isLocal, ExternalDataType curData);
  }

  /// <summary>
  /// The Lightbox graphics, handed in by the program that shows them.
  /// </summary>
  public interface ILightboxProxy
  {
    bool CheckForChangesAndCommit(Document doc, ElementId handleTypeId, ExternalDataType data);

    /// <summary>
    /// Takes the same arguments as CheckForChangesAndCommit, but gives a task with no result.
    /// </summary>
    Task CheckForChangesAsync(Document doc, ElementId handleTypeId, ExternalDataType data);
  }
}
