/*
 * Exercises the add-in's private file cache of linked model files: first through a full session,
 * then directly against a FileCache rooted in a new temporary folder. Each test writes source
 * files with Source and builds a cache with Cache, whose InitSubdirectories must succeed before
 * any copy is given. It then asks for copies through ProvideCopy, ReloadCopy, ProvideNewCopy and
 * the Copy helpers. The checks cover where copies land, when a call makes a new copy rather than
 * returning the one it holds, when replaced copies are deleted, and what a missing source or a
 * reset gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.CoordinationModelDB;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Xunit;

namespace CoordinationModelDB.Tests
{
    // The file cache that keeps private copies of linked files.
    public class FileCacheTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart, and xUnit builds a new instance
        /// of the class for each test, so tests share no files.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "cmdb-cache-" + Guid.NewGuid().ToString("N"));

        public FileCacheTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            // The recursive delete removes the sources, copies and cache folders a test leaves
            // behind.
            Directory.Delete(m_folder, true);
        }

        private string Source(string name, string text)
        {
            string path = Path.Combine(m_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The subdirectory names nest in order, so "x", "y" gives m_folder/x/y, and with
        /// pickExtraSubdirectory true each cache adds a random folder below that. The root is
        /// passed with a trailing slash here, while the reset test passes one without and also
        /// succeeds.
        /// </summary>
        private FileCache Cache(bool pickExtraSubdirectory, params string[] subdirectories)
        {
            FileCache cache = new FileCache();
            Assert.True(cache.InitSubdirectories(m_folder + "/", subdirectories.ToList(), pickExtraSubdirectory));
            return cache;
        }

        private static string Copy(FileCache cache, string source)
        {
            bool fresh;
            return Copy(cache, source, out fresh);
        }

        /// <summary>
        /// modified and size start at MinValue and zero and go in by ref. The returned flag is true
        /// when the call made a new copy, and false when it returned a copy it already held or gave
        /// none at all.
        /// </summary>
        private static string Copy(FileCache cache, string source, out bool fresh)
        {
            DateTime modified = DateTime.MinValue;
            long size = 0;
            string copy;
            fresh = cache.ProvideCopy(source, out copy, ref modified, ref size);
            return copy;
        }

        [Fact]
        public void TheAddinsCacheIsUnderItsDataFolderAndALinkedLocalModelIsDrawnFromACopy()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = session.Host.NewDocument();
                string model = session.WriteModel("models/a.nwc", 2);
                session.Link(document, model, out _);
                // Captures the console text of one shaded draw of the default 3D view, to see what
                // was rendered.
                string output = RevitSession.ConsoleOf(() => DrawContext.DrawView(document, document.Default3DView, DisplayStyle.Shading));

                string root = Path.Combine(session.Folder, "AddinsData", "CoordinationModel", "FileCache");
                string copy = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Single();
                // Going up two folders from the copy reaches the cache root, so exactly one extra
                // folder sits between them.
                Assert.Equal(root, Path.GetDirectoryName(Path.GetDirectoryName(copy)));
                Assert.True(session.JournalHas("FileCache: cache location: " + Path.GetDirectoryName(copy)));
                Assert.Equal(File.ReadAllText(model), File.ReadAllText(copy));
                // The drawing names the copy's file, not the source's, so the model is read from
                // the cache.
                Assert.Contains("rendered 2 objects of " + Path.GetFileName(copy), output);
            }
        }

        [Fact]
        public void InitSubdirectoriesCreatesTheCacheFoldersAndANewRandomFolderWhenAsked()
        {
            string source = Source("a.nwc", "A");
            string folder = Path.Combine(m_folder, "x", "y");
            Assert.Equal(folder, Path.GetDirectoryName(Copy(Cache(false, "x", "y"), source)));

            // Two caches asked for the extra folder pick different random folders, both directly
            // under x/y.
            string random1 = Path.GetDirectoryName(Copy(Cache(true, "x", "y"), source));
            string random2 = Path.GetDirectoryName(Copy(Cache(true, "x", "y"), source));
            Assert.Equal(new[] { folder, folder }, new[] { Path.GetDirectoryName(random1), Path.GetDirectoryName(random2) });
            Assert.NotEqual(random1, random2);
        }

        [Fact]
        public void ProvideCopyCopiesAFileOnceAndReturnsTheSameCopyAfter()
        {
            FileCache cache = Cache(false, "c");
            string source = Source("a.nwc", "A1");
            DateTime modified = DateTime.MinValue, modifiedAgain = DateTime.MinValue;
            long size = 0, sizeAgain = 0;
            string copy, again;
            Assert.True(cache.ProvideCopy(source, out copy, ref modified, ref size));
            // The first call fills the ref values from the source: its last write time and its
            // size, 2 bytes for "A1". The copy keeps the .nwc extension.
            Assert.Equal(new object[] { "A1", ".nwc", File.GetLastWriteTime(source), 2L },
                new object[] { File.ReadAllText(copy), Path.GetExtension(copy), modified, size });

            File.WriteAllText(source, "A2 changed");
            // After the source changes, a second ProvideCopy returns false with the same old copy,
            // still reading "A1". It also reports the stored time and size, 2 bytes, not those of
            // the changed file.
            Assert.False(cache.ProvideCopy(source, out again, ref modifiedAgain, ref sizeAgain));
            Assert.Equal(new object[] { copy, "A1", modified, 2L }, new object[] { again, File.ReadAllText(again), modifiedAgain, sizeAgain });
        }

        [Fact]
        public void ReloadCopyAfterTheSourceChangedMakesANewCopyAndDefersDeletingTheOldOne()
        {
            FileCache cache = Cache(false, "c");
            string source = Source("a.nwc", "A1");
            string copy = Copy(cache, source);
            File.WriteAllText(source, "A2 changed");

            DateTime modified = DateTime.MinValue;
            long size = 0;
            string reloaded;
            // ReloadCopy copies the changed source again and reports its new size, 10 bytes for
            // "A2 changed". The replaced copy stays on disk, and ProvideCopy now returns the
            // reloaded one.
            Assert.True(cache.ReloadCopy(source, null, out reloaded, ref modified, ref size));
            Assert.Equal(new object[] { "A2 changed", 10L, true }, new object[] { File.ReadAllText(reloaded), size, File.Exists(copy) });
            Assert.Equal(reloaded, Copy(cache, source));

            // Only the copy replaced by the reload is deleted here; the current copy stays.
            cache.ReloadFinishDeleting();
            Assert.False(File.Exists(copy));
            Assert.True(File.Exists(reloaded));
        }

        [Fact]
        public void ProvideNewCopyGivesANewCopyEachTimeAndDeletesThePreviousOne()
        {
            FileCache cache = Cache(false, "c");
            string source = Source("a.nwc", "A1");
            string first = cache.ProvideNewCopy(source);
            File.WriteAllText(source, "A2");
            // Unlike ProvideCopy, ProvideNewCopy copies again for a source it already holds. It
            // deletes the previous copy and makes the new one the copy that ProvideCopy returns.
            string second = cache.ProvideNewCopy(source);

            Assert.NotEqual(first, second);
            Assert.False(File.Exists(first));
            Assert.Equal("A2", File.ReadAllText(second));
            Assert.Equal(second, Copy(cache, source));
        }

        [Fact]
        public void DeleteCopyDeletesTheCopyAndForgetsIt()
        {
            FileCache cache = Cache(false, "c");
            string source = Source("a.nwc", "A");
            string copy = Copy(cache, source);
            // After DeleteCopy the source is unknown again, so the next ProvideCopy makes a fresh
            // copy and returns true.
            cache.DeleteCopy(source);

            bool fresh;
            Assert.False(File.Exists(copy));
            Assert.NotNull(Copy(cache, source, out fresh));
            Assert.True(fresh);
        }

        [Fact]
        public void ChangeKeyMovesACopyToANewKeyButNotOntoAnExistingOne()
        {
            FileCache cache = Cache(false, "c");
            string a = Source("a.nwc", "A"), b = Source("b.nwc", "B"), moved = Path.Combine(m_folder, "moved.nwc");
            string copyA = Copy(cache, a), copyB = Copy(cache, b);

            bool fresh;
            // ChangeKey moves the existing copy to the new source path without copying the file,
            // so asking for moved returns copyA with fresh false.
            Assert.True(cache.ChangeKey(a, moved));
            Assert.Equal(copyA, Copy(cache, moved, out fresh));
            Assert.False(fresh);

            // Moving onto a key that already has a copy, or moving a key that has none, returns
            // false and leaves both copies where they were.
            Assert.False(cache.ChangeKey(moved, b));
            Assert.False(cache.ChangeKey(Path.Combine(m_folder, "uncached.nwc"), Path.Combine(m_folder, "other.nwc")));
            Assert.Equal(new[] { copyA, copyB }, new[] { Copy(cache, moved), Copy(cache, b) });
        }

        [Fact]
        public void EmptyCacheWithResetDeletesTheCopiesAndTheFoldersItCreatedButNotThoseThatExisted()
        {
            Directory.CreateDirectory(Path.Combine(m_folder, "kept"));
            // "kept" exists before the cache is built, while the cache creates "made" and "deeper"
            // below it, plus a random folder under "deeper".
            FileCache cache = Cache(true, "kept", "made", "deeper");
            string source = Source("a.nwc", "A1");
            string copy = Copy(cache, source);
            File.WriteAllText(source, "A2");
            string reloaded;
            DateTime modified = DateTime.MinValue;
            long size = 0;
            Assert.True(cache.ReloadCopy(source, null, out reloaded, ref modified, ref size));

            // With reset, EmptyCache deletes both the current and the reloaded copy, even without
            // ReloadFinishDeleting. It removes the folders the cache created, from "made" down,
            // but keeps "kept". The cache then gives no copy until InitSubdirectories runs again.
            cache.EmptyCache(true);
            Assert.False(File.Exists(copy) || File.Exists(reloaded));
            Assert.False(Directory.Exists(Path.Combine(m_folder, "kept", "made")));
            Assert.True(Directory.Exists(Path.Combine(m_folder, "kept")));
            Assert.Null(Copy(cache, source));

            Assert.True(cache.InitSubdirectories(m_folder, new List<string> { "kept", "made" }, false));
            Assert.Equal(Path.Combine(m_folder, "kept", "made"), Path.GetDirectoryName(Copy(cache, source)));
        }

        [Fact]
        public void CleanDirectoryDeletesAFolderTreeWithItsReadOnlyFiles()
        {
            string tree = Path.Combine(m_folder, "tree"), deep = Path.Combine(tree, "a", "b");
            Directory.CreateDirectory(deep);
            File.WriteAllText(Path.Combine(tree, "top.txt"), "");
            string locked = Path.Combine(deep, "locked.txt");
            File.WriteAllText(locked, "");
            File.SetAttributes(locked, FileAttributes.ReadOnly);

            // The read-only file deep in the tree does not stop the delete. Calling again on the
            // folder that is now gone still returns true.
            Assert.True(FileCache.CleanDirectory(tree));
            Assert.False(Directory.Exists(tree));
            Assert.True(FileCache.CleanDirectory(tree));
        }

        [Fact]
        public void AMissingSourceGivesNoCopy()
        {
            FileCache cache = Cache(false, "c");
            string missing = Path.Combine(m_folder, "missing.nwc"), source = Source("a.nwc", "A");
            bool fresh;
            // A missing source gives a null copy with false, ProvideNewCopy returns null for it,
            // and a cache that was never initialised gives no copy even for an existing source.
            Assert.Null(Copy(cache, missing, out fresh));
            Assert.False(fresh);
            Assert.Null(cache.ProvideNewCopy(missing));
            Assert.Null(Copy(new FileCache(), source));

            string copy = Copy(cache, source), reloaded;
            File.Delete(source);
            DateTime modified = DateTime.MinValue;
            long size = 0;
            // When the source disappears after being copied, ReloadCopy returns false with a null
            // copy and keeps the old copy, whereas ProvideNewCopy returns null and deletes it.
            Assert.False(cache.ReloadCopy(source, null, out reloaded, ref modified, ref size));
            Assert.Null(reloaded);
            Assert.True(File.Exists(copy));
            Assert.Null(cache.ProvideNewCopy(source));
            Assert.False(File.Exists(copy));
        }
    }
}
