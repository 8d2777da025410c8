using Autodesk.Forge.Model;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.CoordinationModelDB.Derivatives
{
  /// <summary>
  /// The Model Derivative manifest of a model version.
  /// </summary>
  public class Manifest
  {
    public Manifest(DynamicJsonResponse response)
    {
      // A null response gives a null Root, which FindRelevantResources treats as an empty
      // manifest.
      Root = response?.ToObject<JObject>();
    }

    public JObject Root { get; }
  }

  /// <summary>
  /// A derivative resource: its URN and its file name within the derivative.
  /// </summary>
  public class DerivativeResourceInfo
  {
    public DerivativeResourceInfo(string urn, string localFileName)
    {
      Urn = urn;
      LocalFileName = localFileName;
    }

    public string Urn { get; }

    public string LocalFileName { get; }
  }

  public static class DerivativeManifestsUtils
  {
    /// <summary>
    /// Finds the graphics resources of the manifest. A resource URN such as
    /// "urn:adsk.viewing:fs.file:{id}/output/0/model.svf" has the file name "output/0/model.svf".
    /// </summary>
    public static List<DerivativeResourceInfo> FindRelevantResources(Manifest manifest)
    {
      List<DerivativeResourceInfo> resources = new List<DerivativeResourceInfo>();
      if (manifest?.Root == null)
        return resources;
      // The whole tree is walked, root included, so graphics nodes at any depth are found. A URN
      // listed twice yields two entries.
      foreach (JObject node in manifest.Root.DescendantsAndSelf().OfType<JObject>())
      {
        string urn = (node["urn"] as JValue)?.Value as string;
        string role = (node["role"] as JValue)?.Value as string;
        if (string.IsNullOrEmpty(urn) || role != "graphics")
          continue;
        // The file name is everything after the first slash. A URN with no slash is used whole.
        int slash = urn.IndexOf('/');
        resources.Add(new DerivativeResourceInfo(urn, slash < 0 ? urn : urn.Substring(slash + 1)));
      }
      return resources;
    }
  }
}
