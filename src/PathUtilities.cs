using Autodesk.Revit.DB;
using System;
using System.IO;

namespace Autodesk.CoordinationModelDB
{
    /// <summary>
    /// Provides a collection of utilities to query or edit paths.
    /// </summary>
    public class PathUtilities
    {
        #region Relative path functions

        /// <summary>
        /// Intended to export the provided path as a relative path to the folder, which contains the model if that is possible.
        /// If this is not possible, the provided path is returned.
        /// </summary>
        /// <param name="document">In this case, the path of this model is the base path for the relative path to be exported.</param>
        /// <param name="absolutePath">The absolute path to be converted into a relative path.</param>
        /// <returns>
        /// The relative path that is needed to navigate from the folder containing the provided model to the provided link path.
        /// If this is not possible, the provided path is returned.
        /// </returns>
        public static string MakeRelativePathToDocument(Document document, string absolutePath)
        {
            // Every failure path journals and returns the input unchanged, so callers always get a
            // usable string back.
            if (string.IsNullOrEmpty(absolutePath))
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel MakeRelativePathToDocument failed because absolutePath is null or empty.");
                return absolutePath;
            }
            if (!Path.IsPathRooted(absolutePath))
            {
                // If the path is already be relative, return it as is.
                return absolutePath;
            }
            if (document == null)
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel MakeRelativePathToDocument failed because document is null.");
                return absolutePath;
            }
            if (string.IsNullOrEmpty(document.PathName))
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel MakeRelativePathToDocument failed because document.PathName is null (document not yet saved?).");
                return absolutePath;
            }

            // Check if both paths are on the same drive (e.g. c:\a\b.nwf and d:\e\f.nwd), if not return absolutePath, otherwise MakeRelativeUri would throw exception
            if (Path.GetPathRoot(absolutePath) == Path.GetPathRoot(document.PathName))
            {
                // Example: a document at C:\p\m.rvt and a link at C:\p\links\a.nwd give
                // "links\a.nwd". C:\q\a.nwd gives "..\q\a.nwd".
                Uri uriAbsolute = new Uri(absolutePath);
                // Create a Uri object from Host's PathName
                Uri uriProjectPath = new Uri(document.PathName);
                // Create a relative Uri by calling MakeRelativeUri
                // using absolute Uri of the specified file
                Uri uriRelative = uriProjectPath.MakeRelativeUri(uriAbsolute);
                // Create a string using the relative path returned
                // by MakeRelativeUri and also unescape special characters
                string sRelPathNotCorrectedForWindows = Uri.UnescapeDataString(uriRelative.ToString());

                // MakeRelativeUri escapes characters such as spaces ("my%20file"). Unescaping
                // restores "my file" before the result is returned.
                string sRelPath = sRelPathNotCorrectedForWindows;
                // Only for file path: will replace forward slashes (/) by windows backward slashes (\)
                if (uriAbsolute.Scheme.Equals(Uri.UriSchemeFile, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Uri output uses forward slashes, and Windows paths expect backslashes.
                    sRelPath = sRelPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                }

                return sRelPath;
            }
            else
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel MakeRelativePathToDocument failed because absolutePath and document.PathName are not on the same drive.");
                return absolutePath;
            }
        }

        /// <summary>
        /// Intended to create an absolute path from the provided path, if the provided relative path is valid relative to the folder containing the provided model path.
        /// If this is not possible, the provided path is returned.
        /// </summary>
        /// <param name="document">In this case, the path of this model is the base path for the provided relative path.</param>
        /// <param name="relativePath">The relative path to navigate to the target folder starting from the folder containing the provided model's path.</param>
        /// <returns>
        /// The absolute path that results from navigating a relative path, starting from the model's folder.
        /// If this is not possible, the provided path is returned.
        /// </returns>
        public static string MakeAbsolutePathFromDocument(Document document, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel MakeAbsolutePathFromDocument failed because relativePath is null or empty.");
                return relativePath;
            }
            if (Path.IsPathRooted(relativePath))
            {
                // If the path is already absolute, return it as is.
                return relativePath;
            }
            if (document == null)
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel MakeAbsolutePathFromDocument failed because document is null.");
                return relativePath;
            }
            if (string.IsNullOrEmpty(document.PathName))
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel MakeAbsolutePathFromDocument failed because document.PathName is null (document not yet saved?).");
                return relativePath;
            }

            // Example: a model at C:\p\m.rvt with "..\links\a.nwd" resolves to C:\links\a.nwd.
            string modelDir = Path.GetDirectoryName(document.PathName);
            // GetFullPath resolves against the process-wide current directory. The directory is
            // switched only around that one call, and finally restores it even when GetFullPath
            // throws.
            if (!string.IsNullOrEmpty(modelDir))
            {
                // Save the current working directory.
                string currentDirectory = Directory.GetCurrentDirectory();
                // Set the working directory to the directory where the model resides.
                Directory.SetCurrentDirectory(modelDir);
                string absolutePath;
                try
                {
                    // Combine it with the relative path and normalize the result.
                    absolutePath = Path.GetFullPath(relativePath);
                }
                finally
                {
                    // Restore the original working directory.
                    Directory.SetCurrentDirectory(currentDirectory);
                }

                return absolutePath;
            }
            else
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel MakeAbsolutePathFromDocument failed because document directory is null.");
                return relativePath;
            }
        }

        #endregion

        #region Combining and dissecting paths

        /// <summary>
        /// Tests whether the specified path contains a root, the way Path.IsPathRooted does, but never throws an exception.
        /// </summary>
        /// <param name="path">The path to test.</param>
        /// <returns>true if path contains a root; otherwise, false.</returns>
        public static bool IsPathRooted(string path)
        {
            bool result = false;
            try
            {
                // Any exception, such as invalid path characters, yields false instead of
                // propagating.
                result = Path.IsPathRooted(path);
            }
            catch (Exception)
            {
                // Don't throw the exception. Otherwise, when this is called inside a destructor,
                // the entire host application might crash (i.e. close immediately).
            }
            return result;
        }

        #endregion

        #region Compare paths

        /// <summary>
        /// Compares two paths and determines whether they are the same file path or not. Supports comparison of
        /// absolute and relative paths (relative paths are resolved against the folder of the provided model).
        /// </summary>
        /// <param name="document">In this case, the path of this model is the base path to special paths.</param>
        /// <param name="path1">First path to compare.</param>
        /// <param name="path2">Second path to compare with the first one.</param>
        public static bool AreThosePathsEquivalent(Document document, string path1, string path2)
        {
            // First try a puristic path equivalence
            if (path1 != null && path2 != null
                && String.Equals(path1.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant(), path2.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant(), StringComparison.InvariantCulture))
            {
                // Case and one trailing separator are ignored, so "C:\A\b.nwd" equals
                // "c:\a\B.NWD\". Two null paths skip this and end up returning false.
                return true;
            }

            if (document == null)
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel AreThosePathsEquivalent failed because document is null.");
                return false;
            }
            if (string.IsNullOrEmpty(document.PathName))
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel AreThosePathsEquivalent failed because document.PathName is null (document not yet saved?).");
                return false;
            }
            if (path1 == null)
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel AreThosePathsEquivalent failed because path1 is null.");
                return false;
            }
            if (path2 == null)
            {
                CoordinationModelDBApplication.WriteJournalComment("CoordinationModel AreThosePathsEquivalent failed because path2 is null.");
                return false;
            }

            // Convert to absolute path
            string absPath1 = PathUtilities.MakeAbsolutePathFromDocument(document, path1);
            // A relative path is resolved against the model folder. With the model in C:\p,
            // "a.nwd" equals "C:\p\a.nwd". A path that cannot be resolved is compared as given.
            string absPath2 = PathUtilities.MakeAbsolutePathFromDocument(document, path2);

            // Ignore case and last directory separator
            return (String.Equals(absPath1.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant(), absPath2.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant(), StringComparison.InvariantCulture));
        }

        #endregion
    }
}
