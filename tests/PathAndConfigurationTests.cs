/*
 * Tests convert between absolute paths and paths relative to the folder of a saved document, and
 * check how ConfigurationHelper reads the page path. Each path test opens a RevitSession and saves
 * a document into the session's temporary folder so that it has a PathName. Failed conversions are
 * then checked against the journal lines they write. The configuration tests write the process's
 * main-module config file, reset the helper singleton and read the value back, then restore the
 * file.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autodesk.CoordinationModelDB;
using Autodesk.Revit.DB;
using Xunit;

namespace CoordinationModelDB.Tests
{
    // Paths relative to the document; the configuration helper.
    public class PathAndConfigurationTests
    {
        /// <summary>
        /// Creates the folder first and saves as Host.rvt inside it, so relative paths resolve
        /// against session.Folder/folder.
        /// </summary>
        private static Document SavedDocument(RevitSession session, string folder)
        {
            Directory.CreateDirectory(Path.Combine(session.Folder, folder));
            Document document = session.Host.NewDocument();
            document.SaveAs(Path.Combine(session.Folder, folder, "Host.rvt"));
            return document;
        }

        [Fact]
        public void PathsBesideAndBelowTheDocumentRoundTrip()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "project");
                // The first file sits directly beside Host.rvt. The second sits two folders below
                // it and has a space in its name.
                foreach (string relative in new[] { "beside.nwc", "models/sub/below model.nwc" })
                {
                    string absolute = Path.Combine(session.Folder, "project", relative);
                    // The relative form must come back exactly as the string passed in, and the
                    // absolute form exactly as Path.Combine built it.
                    Assert.Equal(relative, PathUtilities.MakeRelativePathToDocument(document, absolute));
                    Assert.Equal(absolute, PathUtilities.MakeAbsolutePathFromDocument(document, relative));
                }
            }
        }

        [Fact]
        public void PathsThatCannotBeConvertedComeBackUnchangedWithTheirJournalLines()
        {
            using (RevitSession session = new RevitSession())
            {
                // The unsaved document has no PathName, and each of the four calls below hits a
                // different failure case.
                Document unsaved = session.Host.NewDocument(), saved = SavedDocument(session, "project");
                // A failed conversion returns its input unchanged: a path stays a path, empty
                // stays empty and null stays null.
                Assert.Equal("/a/b.nwc", PathUtilities.MakeRelativePathToDocument(unsaved, "/a/b.nwc"));
                Assert.Equal("b.nwc", PathUtilities.MakeAbsolutePathFromDocument(unsaved, "b.nwc"));
                Assert.Equal("", PathUtilities.MakeRelativePathToDocument(saved, ""));
                Assert.Null(PathUtilities.MakeAbsolutePathFromDocument(saved, null));
                // Each failure writes its own journal line with the "CoordinationModelDB:
                // CoordinationModel " prefix.
                foreach (string line in new[] { "MakeRelativePathToDocument failed because document.PathName is null (document not yet saved?).",
                    "MakeAbsolutePathFromDocument failed because document.PathName is null (document not yet saved?).",
                    "MakeRelativePathToDocument failed because absolutePath is null or empty.",
                    "MakeAbsolutePathFromDocument failed because relativePath is null or empty." })
                    Assert.True(session.JournalHas("CoordinationModelDB: CoordinationModel " + line), line);

                // Counts the journal lines first, so the check below shows that an input already
                // in the target form passes through without any journal line.
                int lines = session.Host.Journal.Count;
                Assert.Equal("models/b.nwc", PathUtilities.MakeRelativePathToDocument(saved, "models/b.nwc"));
                Assert.Equal("/a/b.nwc", PathUtilities.MakeAbsolutePathFromDocument(saved, "/a/b.nwc"));
                Assert.Equal(lines, session.Host.Journal.Count);
            }
        }

        [Fact]
        public void ARelativeAndAnAbsolutePathAreEquivalentIgnoringCaseAndATrailingSeparator()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "project");
                string model = Path.Combine(session.Folder, "project", "models", "a.nwc");
                // "Models/A.NWC/" resolves under the project folder and differs from the model
                // only in case and a trailing slash, so the two count as equivalent.
                Assert.True(PathUtilities.AreThosePathsEquivalent(document, "Models/A.NWC/", model));
                Assert.False(PathUtilities.AreThosePathsEquivalent(document, "models/b.nwc", model));
                // An unsaved document makes the comparison false and writes the PathName journal
                // line checked next.
                Assert.False(PathUtilities.AreThosePathsEquivalent(session.Host.NewDocument(), "models/a.nwc", model));
                Assert.True(session.JournalHas("AreThosePathsEquivalent failed because document.PathName is null (document not yet saved?)."));
            }
        }

        /// <summary>
        /// Passing null means there is no config file at all. Otherwise the fragment becomes the
        /// whole appSettings section.
        /// </summary>
        private static string PagePathFrom(string appSettings)
        {
            // The config file is the main module's file name with ".config" appended.
            string file = Process.GetCurrentProcess().MainModule.FileName + ".config";
            // Keeps the existing file's bytes so that the finally block can put it back exactly.
            byte[] existing = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                if (appSettings != null)
                    File.WriteAllText(file, "<?xml version=\"1.0\"?><configuration><appSettings>" + appSettings + "</appSettings></configuration>");
                else if (existing != null)
                    File.Delete(file);
                // Sets the private static _Instance field to null before Instance is read, so an
                // earlier test's initialization does not carry over.
                typeof(ConfigurationHelper).GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                ConfigurationHelper.Instance.Initialize();
                return ConfigurationHelper.Instance.PagePath;
            }
            finally
            {
                // Restores the original file or deletes the written one. File.Delete does nothing
                // when the file is absent.
                if (existing != null)
                    File.WriteAllBytes(file, existing);
                else
                    File.Delete(file);
            }
        }

        [Fact]
        public void InitializeReadsThePagePathFromTheMainModulesConfiguration()
        {
            Assert.Equal("https://docs.example/coordination",
                PagePathFrom("<add key=\"CloudCoordinationModelPagePath\" value=\"https://docs.example/coordination\" />"));
        }

        /// <summary>
        /// No file, a different key, and an empty value all leave PagePath null, so an empty value
        /// is never returned as "".
        /// </summary>
        [Fact]
        public void AMissingConfigurationFileKeyOrValueLeavesThePagePathUnset()
        {
            Assert.Null(PagePathFrom(null));
            Assert.Null(PagePathFrom("<add key=\"OtherPagePath\" value=\"https://docs.example/other\" />"));
            Assert.Null(PagePathFrom("<add key=\"CloudCoordinationModelPagePath\" value=\"\" />"));
        }
    }
}
