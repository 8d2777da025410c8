namespace Autodesk.CoordinationModel.NavisworksApplication
{
  /// <summary>
  /// How a Navisworks link is placed in the document.
  /// </summary>
  public enum NavisworksLinkPositionType
  {
    /// <summary>
    /// These values are the 0 and 1 that ViewData.Positioning stores.
    /// </summary>
    OriginToOrigin = 0,
    Shared = 1
  }

  /// <summary>
  /// How the path of a Navisworks link is saved.
  /// </summary>
  public enum NavisworksLinkPathType
  {
    /// <summary>
    /// Absolute is the default value of this enum.
    /// </summary>
    Absolute,
    Relative
  }

  /// <summary>
  /// The load status of a Navisworks link.
  /// </summary>
  public enum NavisworksLinkStatusType
  {
    /// <summary>
    /// Unloaded is the default value of this enum.
    /// </summary>
    Unloaded,
    Added,
    Loaded,
    Error
  }

  /// <summary>
  /// A Navisworks link as the Manage Links dialog shows it.
  /// </summary>
  public interface INavisworksLinkStatus
  {
    string LinkName { get; set; }
    string SavedPath { get; set; }
    NavisworksLinkPathType SavedPathType { get; set; }
    string AbsolutePath { get; set; }
    int InstancesCount { get; set; }
    NavisworksLinkStatusType Status { get; set; }
    long FileSizeBytes { get; set; }
    NavisworksLinkPositionType Positioning { get; set; }
  }
}
