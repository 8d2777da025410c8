/*
 * Tests start the add-in through a RevitSession and check what OnStartup registers: the server in
 * the external data type service, one handler for each of ten document events, and a file cache
 * folder under the add-ins data folder. They then check that OnShutdown removes the handlers and
 * the folder. A second test makes startup fail by placing the add-ins data folder below a regular
 * file.
 */
using System.IO;
using Autodesk.CoordinationModelDB;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Xunit;

namespace CoordinationModelDB.Tests
{
    // Revit loads the add-in from its manifest, starts and stops it.
    public class StartupTests
    {
        /// <summary>
        /// The document events that startup subscribes to, with one handler each.
        /// </summary>
        private static readonly string[] s_events =
        {
            "DocumentOpened", "DocumentCreated", "DocumentChanged", "DocumentClosing", "DocumentSynchronizingWithCentral",
            "DocumentSynchronizedWithCentral", "DocumentSaving", "DocumentSavingAs", "DocumentSaved", "DocumentSavedAs"
        };

        [Fact]
        public void StartupRegistersTheServerAndCacheAndShutdownUndoesTheEvents()
        {
            using (RevitSession session = new RevitSession())
            {
                Assert.Equal(ExternalDBApplicationResult.Succeeded, session.StartResult);
                Assert.True(CoordinationModelDBApplication.StartUpSucceeded());
                MultiServerService service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalDataTypeService);
                Assert.NotNull(session.Server);
                // The registry must hand back the same server instance that the session reaches
                // through GetBIM360ExternalDataTypeServer.
                Assert.Same(session.Server, service.GetServer(BIM360ExternalDataTypeServer.Id));
                foreach (string name in s_events)
                    Assert.Equal(1, session.Host.HandlerCount(name));

                Assert.NotNull(CoordinationModelDBApplication.GetFileCache());
                Assert.True(Directory.Exists(Path.Combine(session.Folder, "AddinsData", "CoordinationModel", "FileCache")));

                // Shuts down directly here. Dispose calls OnShutdown again when the using block
                // ends.
                Assert.Equal(ExternalDBApplicationResult.Succeeded, session.AddIn.OnShutdown(session.Host));
                foreach (string name in s_events)
                    Assert.Equal(0, session.Host.HandlerCount(name));
                Assert.False(Directory.Exists(Path.Combine(session.Folder, "AddinsData", "CoordinationModel", "FileCache")));
            }
        }

        [Fact]
        public void StartupFailsWhenTheAddinsDataFolderCannotBeCreated()
        {
            // A regular file with a unique name, so no folder can be created beneath it.
            string file = Path.Combine(Path.GetTempPath(), "cmdb-not-a-folder-" + System.Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, "");
            try
            {
                using (RevitSession session = new RevitSession(addinsDataFolder: Path.Combine(file, "AddinsData")))
                {
                    Assert.Equal(ExternalDBApplicationResult.Failed, session.StartResult);
                    Assert.True(session.JournalHas("unexpected exception when setting up root cache location"));
                    // A failed startup leaves no document event handler subscribed.
                    Assert.Equal(0, session.Host.HandlerCount("DocumentOpened"));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
