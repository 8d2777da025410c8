namespace Autodesk.CoordinationModelDB
{
  /// <summary>
  /// The model view that a coordination model link shows.
  /// </summary>
  public class ViewData
  {
    public string ProjectId { get; set; }

    public string ItemId { get; set; }

    public string VersionUrn { get; set; }

    /// <summary>
    /// Versions are kept as text here, unlike ProjectVersionsInfo.CurrVer, which is parsed to an
    /// int.
    /// </summary>
    public string CurrentVersion { get; set; }

    public string LatestVersion { get; set; }

    public string DisplayVersion { get; set; }

    public string ModelName { get; set; }

    public string ViewName { get; set; }

    public string FolderChain { get; set; }

    public string ViewFullUrl { get; set; }

    public string PathType { get; set; }

    public string Size { get; set; }

    public int InstancesCount { get; set; }

    // 0: origin to origin, 1: shared coordinates
    public int Positioning { get; set; }
  }
}
