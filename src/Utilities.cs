using System.IO;

namespace Autodesk.CoordinationModelDB
{
  public static class Utilities
  {
    private static readonly string[] s_sizeUnits = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>
    /// Gets the size of the file as a text such as "1.5 MB", or an empty text if the file does not exist.
    /// </summary>
    public static string GetFormattedFileSize(string path)
    {
      if (string.IsNullOrEmpty(path) || !File.Exists(path))
        return string.Empty;
      double size = new FileInfo(path).Length;
      int unit = 0;
      // Division stops at TB, so larger sizes stay in TB; 1536 bytes give "1.5 KB".
      while (size >= 1024 && unit < s_sizeUnits.Length - 1)
      {
        size /= 1024;
        ++unit;
      }
      // The format drops a trailing zero, so 1024 bytes give "1 KB", always with a dot as
      // separator.
      return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} {1}", size, s_sizeUnits[unit]);
    }
  }
}
