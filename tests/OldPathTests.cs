/*
 * Drives the add-in's old coordination model path end to end: each test starts a session with the
 * EnableOldCoordinationModel option and works on a new document. It links Navisworks model files
 * through the CoordinationModelDBManagement calls the Manage Links dialog uses, or through handle
 * elements changed in committed transactions. A link creates a handle type with an instance in the
 * document, and a NavisworksServer that is listed for the document and registered with the
 * DirectContext3D service. The tests check that servers, handles, instances, the dialog's status
 * object and the drawn geometry stay in step through reload, unload, dialog changes, reopening, a
 * rolled-back transaction group, duplicates and deletion. Models written by session.WriteModel
 * with one, two or three objects are expected to reach maximum X 5, 15 and 25.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.CoordinationModel.NavisworksApplication;
using Autodesk.CoordinationModelDB;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Xunit;

namespace CoordinationModelDB.Tests
{
    // The old coordination model path (EnableOldCoordinationModel), from the start through the add-in's servers.
    public class OldPathTests
    {
        /// <summary>
        /// The option handed to RevitSession that switches the add-in to the old path.
        /// </summary>
        private const string OldPath = "EnableOldCoordinationModel";
        /// <summary>
        /// The journal text of the failure posted when a link loses its last instance; the warning
        /// test checks the full message, which adds the resolution and the handle id.
        /// </summary>
        private const string LastInstanceWarning = "Failure posted: The last instance of a coordination model was deleted.";

        // The Manage Links dialog's link status object, handed in to CreateServer.
        private class LinkStatus : INavisworksLinkStatus
        {
            /// <summary>
            /// The server fills these fields. UpdateLinkStatus sets the name, status and size, and
            /// an unload or a new instance updates Status, FileSizeBytes and InstancesCount without
            /// that call.
            /// </summary>
            public string LinkName { get; set; }
            public string SavedPath { get; set; }
            public NavisworksLinkPathType SavedPathType { get; set; }
            public string AbsolutePath { get; set; }
            public int InstancesCount { get; set; }
            public NavisworksLinkStatusType Status { get; set; }
            public long FileSizeBytes { get; set; }
            public NavisworksLinkPositionType Positioning { get; set; }
        }

        /// <summary>
        /// The DirectContext3D external service, cast to the multi-server kind so servers can be
        /// found by id and the active ones listed per document.
        /// </summary>
        private static MultiServerService DC3D => (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);

        /// <summary>
        /// The servers the add-in keeps for the document; the roll-back test relies on their order,
        /// the order in which they were linked.
        /// </summary>
        private static List<NavisworksServer> Servers(Document doc) => NavisworksServerManagement.GetListOfServers(doc);

        private static ICollection<Element> Handles(Document doc) => CoordinationModelDBManagement.GetHandlesFromDocument(doc);

        /// <summary>
        /// Placed instances of the handles; an instance's type id is its handle's id.
        /// </summary>
        private static ICollection<Element> Instances(Document doc) => CoordinationModelDBManagement.GetHandleInstancesFromDocument(doc);

        private static NavisworksServer Link(Document doc, LinkStatus link)
        {
            NavisworksServer server;
            // Asserts that CreateServer succeeds; tests that expect a refusal call it directly
            // instead.
            Assert.True(CoordinationModelDBManagement.CreateServer(doc, link, out server));
            return server;
        }

        private static NavisworksServer Link(Document doc, string path, NavisworksLinkPositionType positioning = NavisworksLinkPositionType.OriginToOrigin)
        {
            // Only the saved path and the positioning are set; the server fills in the rest of the
            // status object.
            return Link(doc, new LinkStatus { SavedPath = path, Positioning = positioning });
        }

        private static void Commit(Document doc, Action change)
        {
            using (Transaction t = new Transaction(doc, "test"))
            {
                t.Start();
                change();
                t.Commit();
            }
        }

        private static Element AddHandle(Document doc, string path)
        {
            // Makes a handle type for the path, with the add-in's application id, in the
            // coordination model category, plus one instance of it, without going through
            // CreateServer. It must run inside a transaction, and the tests expect a server to be
            // built or merged once that transaction commits.
            Element handle = DirectContext3DDocumentUtils.CreateDirectContext3DHandleType(doc, path, CoordinationModelDBApplication.GetApplicationIdString(),
                new ElementId(BuiltInCategory.OST_Coordination_Model));
            DirectContext3DDocumentUtils.CreateDirectContext3DHandleInstance(doc, handle.Id);
            return handle;
        }

        /// <summary>
        /// The handle's loaded flag as an integer: 1 while loaded, 0 after an unload.
        /// </summary>
        private static int Loaded(Element handle) => handle.get_Parameter(NavisworksServer.LOADED_GUID).AsInteger();

        /// <summary>
        /// Draws the default 3D view shaded and returns the console text, where the drawing reports
        /// the objects it rendered.
        /// </summary>
        private static string Draw(Document doc) => RevitSession.ConsoleOf(() => DrawContext.DrawView(doc, doc.Default3DView, DisplayStyle.Shading));

        /// <summary>
        /// Maximum X of the server's bounds in the default 3D view, used to tell which model file
        /// is loaded.
        /// </summary>
        private static double MaxX(Document doc, NavisworksServer server) => server.GetBoundingBox(doc.Default3DView).MaximumPoint.X;

        // Starts the add-in with the old path on, creates a document, runs the test and closes the document.
        private static void InNewDocument(Action<RevitSession, Document> test)
        {
            using (RevitSession session = new RevitSession(OldPath))
            {
                Document doc = session.Host.NewDocument();
                try
                {
                    test(session, doc);
                }
                finally
                {
                    // Closing in finally runs even when a check fails, so the document is closed
                    // before the session is disposed.
                    doc.Close();
                }
            }
        }

        // The dialog links a model file beside the saved document; the same file again is refused.
        [Fact]
        public void CreateServerLinksACachedModelWithOneInstanceAndLinkingItTwiceFails()
        {
            InNewDocument((session, doc) =>
            {
                string path = session.WriteModel("models/a.nwc", 2);
                // The document is saved into the same models folder as the linked file, and the
                // path given to the dialog is absolute.
                doc.SaveAs(Path.Combine(session.Folder, "models", "project.rvt"));
                LinkStatus link = new LinkStatus { SavedPath = path };
                NavisworksServer server = Link(doc, link);

                // One link makes exactly one handle and one instance of it. Its server is the only
                // one listed, and it is also the one registered under its id and active for the
                // document.
                Element handle = Handles(doc).Single();
                Element instance = Instances(doc).Single();
                Assert.Equal(BuiltInCategory.OST_Coordination_Model, handle.Category.BuiltInCategory);
                Assert.Equal(handle.Id, instance.GetTypeId());
                Assert.Equal(handle.Id, server.HandleId);
                Assert.Same(server, Servers(doc).Single());
                Assert.Same(server, DC3D.GetServer(server.GetServerId()));
                Assert.Contains(server.GetServerId(), DC3D.GetActiveServerIds(doc));
                // The server reads a cache copy under AddinsData/CoordinationModel whose text
                // equals the source.
                string copy = Directory.GetFiles(Path.Combine(session.Folder, "AddinsData", "CoordinationModel"), "*.nwc", SearchOption.AllDirectories).Single();
                Assert.Equal(File.ReadAllText(path), File.ReadAllText(copy));

                // UpdateLinkStatus fills the dialog's object with Loaded, the source's size, one
                // instance and the file name as the link name, while the handle's flag reads 1.
                server.UpdateLinkStatus();
                Assert.Equal(NavisworksLinkStatusType.Loaded, link.Status);
                Assert.Equal(1, Loaded(handle));
                Assert.Equal(new FileInfo(path).Length, link.FileSizeBytes);
                Assert.Equal(1, link.InstancesCount);
                Assert.Equal("a.nwc", link.LinkName);

                NavisworksServer again;
                // Linking the same path again returns false with a null server, logs that the
                // server exists, and adds no handle or server.
                Assert.False(CoordinationModelDBManagement.CreateServer(doc, new LinkStatus { SavedPath = path }, out again));
                Assert.Null(again);
                Assert.True(session.JournalHas("NavisworksServer.CreateServer() -> Server already exists!"));
                Assert.Single(Handles(doc));
                Assert.Single(Servers(doc));
            });
        }

        // Shared positioning places the instance by the project position, origin-to-origin leaves it.
        [Fact]
        public void SharedPositioningMovesAndRotatesTheInstanceByTheProjectPosition()
        {
            InNewDocument((session, doc) =>
            {
                // Worked example: the project position moves by (10, 20, 3) and turns a quarter
                // turn. The shared instance gets the inverse: it moves by (-10, -20, -3) and turns
                // back a quarter, which puts the origin at (-20, 10, -3) and X along (0, -1, 0).
                // The origin-to-origin instance keeps the identity.
                doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(10, 20, 3, Math.PI / 2));
                Link(doc, session.WriteModel("a.nwc", 1), NavisworksLinkPositionType.Shared);
                Link(doc, session.WriteModel("b.nwc", 1));

                // Instances come back in link order, so index 0 is the shared link and index 1 the
                // origin-to-origin one.
                Transform[] transforms = Instances(doc).Select(i => ((DirectShape)i).GetDirectContextTransform()).ToArray();
                Assert.Equal("(-20.000000000, 10.000000000, -3.000000000)", transforms[0].Origin.ToString());
                Assert.Equal("(0.000000000, -1.000000000, 0.000000000)", transforms[0].BasisX.ToString());
                Assert.Equal("(0.000000000, 0.000000000, 0.000000000)", transforms[1].Origin.ToString());
                Assert.Equal("(1.000000000, 0.000000000, 0.000000000)", transforms[1].BasisX.ToString());
            });
        }

        // Reload after the file changed, unload, reload, another instance; unknown paths are refused.
        [Fact]
        public void ReloadUnloadAndAnotherInstanceUpdateTheServerHandleAndLinkStatus()
        {
            InNewDocument((session, doc) =>
            {
                string path = session.WriteModel("a.nwc", 1);
                LinkStatus link = new LinkStatus { SavedPath = path };
                NavisworksServer server = Link(doc, link);
                Element handle = server.Handle;
                Assert.Equal(5, MaxX(doc, server));

                // Rewriting the file with three objects and reloading keeps the same server object
                // and grows its bounds from X 5 to X 25; UpdateLinkStatus then reports the new
                // size.
                session.WriteModel("a.nwc", 3);
                NavisworksServer reloaded;
                Assert.True(CoordinationModelDBManagement.ReloadServer(doc, path, out reloaded));
                Assert.Same(server, reloaded);
                Assert.Equal(25, MaxX(doc, server));
                server.UpdateLinkStatus();
                Assert.Equal(new FileInfo(path).Length, link.FileSizeBytes);

                // Unloading updates the status object the server got from CreateServer directly:
                // Unloaded with size 0. The handle's flag becomes 0 and the server holds no
                // geometry.
                Assert.True(CoordinationModelDBManagement.UnloadServer(doc, path));
                Assert.Equal(NavisworksLinkStatusType.Unloaded, link.Status);
                Assert.Equal(0, link.FileSizeBytes);
                Assert.Equal(0, Loaded(handle));
                Assert.True(server.IsEmpty);

                // Reloading an unloaded link sets the flag back to 1 and loads the current
                // three-object file.
                Assert.True(CoordinationModelDBManagement.ReloadServer(doc, path, out reloaded));
                Assert.Equal(1, Loaded(handle));
                Assert.Equal(25, MaxX(doc, server));

                // A second instance of the same handle raises the status object's instance count
                // to 2 without an UpdateLinkStatus call.
                Assert.True(CoordinationModelDBManagement.CreateInstanceForServer(doc, path, NavisworksLinkPositionType.OriginToOrigin));
                Assert.Equal(2, link.InstancesCount);
                Assert.Equal(2, Instances(doc).Count(i => i.GetTypeId() == handle.Id));

                string other = Path.Combine(session.Folder, "other.nwc");
                // A path with no server is refused by both reload and unload.
                Assert.False(CoordinationModelDBManagement.ReloadServer(doc, other, out reloaded));
                Assert.False(CoordinationModelDBManagement.UnloadServer(doc, other));
            });
        }

        // The dialog's changes: unlisted links go, a changed (here relative) path is kept.
        [Fact]
        public void ApplyDialogChangesRemovesUnlistedLinksAndRenamesAChangedPath()
        {
            InNewDocument((session, doc) =>
            {
                // Saving in session.Folder makes "models/a.nwc" a path relative to the document's
                // folder that still names the linked file.
                doc.SaveAs(Path.Combine(session.Folder, "project.rvt"));
                LinkStatus kept = new LinkStatus { SavedPath = session.WriteModel("models/a.nwc", 1) };
                NavisworksServer keptServer = Link(doc, kept);
                NavisworksServer dropped = Link(doc, session.WriteModel("models/b.nwc", 1));
                ElementId droppedHandle = dropped.HandleId;

                kept.SavedPath = "models/a.nwc";
                // Only kept is listed, so b's server is unregistered and its handle element
                // deleted. Kept's new relative path becomes both the server's SourceId and the
                // handle's path parameter, and the model stays loaded.
                CoordinationModelDBManagement.ApplyDialogChanges(doc, new INavisworksLinkStatus[] { kept });

                Assert.Same(keptServer, Servers(doc).Single());
                Assert.Null(DC3D.GetServer(dropped.GetServerId()));
                Assert.Null(doc.GetElement(droppedHandle));
                Assert.Equal(keptServer.HandleId, Handles(doc).Single().Id);
                Assert.Single(Instances(doc));
                Assert.Equal("models/a.nwc", keptServer.SourceId);
                Assert.Equal("models/a.nwc", keptServer.Handle.get_Parameter(BuiltInParameter.COORDINATION_MODEL_HANDLE_PATH).AsString());
                Assert.False(keptServer.IsEmpty);
            });
        }

        // Reopening a saved document rebuilds its servers from the stored handles.
        [Fact]
        public void OpeningASavedDocumentRebuildsItsServersLoadedOrUnloadedAsSaved()
        {
            InNewDocument((session, doc) =>
            {
                string a = session.WriteModel("models/a.nwc", 2), b = session.WriteModel("models/b.nwc", 1);
                Link(doc, a);
                Link(doc, b);
                // a gets a second instance and b is unloaded before saving, so reopening has to
                // restore both states.
                CoordinationModelDBManagement.CreateInstanceForServer(doc, a, NavisworksLinkPositionType.OriginToOrigin);
                CoordinationModelDBManagement.UnloadServer(doc, b);
                string saved = Path.Combine(session.Folder, "project.rvt");
                doc.SaveAs(saved);
                doc.Close();
                // Closing the document drops its servers from the list.
                Assert.Empty(Servers(doc));

                // The host returns the same Document object when the saved file is reopened.
                Assert.Same(doc, session.Host.OpenDocument(saved));
                NavisworksServer serverA = NavisworksServerManagement.FindServer(doc, a), serverB = NavisworksServerManagement.FindServer(doc, b);
                Assert.Equal(2, Servers(doc).Count);
                Assert.False(serverA.IsEmpty);
                // The rebuilt servers match what was saved. a is loaded with its two-object model
                // (X 15) and two instances, while b is unloaded yet keeps its one instance. Both
                // servers are active, and a's handle was regenerated once.
                Assert.Equal(15, MaxX(doc, serverA));
                Assert.Equal(2, serverA.Instances.Count);
                Assert.True(serverB.IsUnloaded);
                Assert.Single(serverB.Instances);
                Assert.Equal(2, DC3D.GetActiveServerIds(doc).Count);
                Assert.Equal(1, DirectContext3DDocumentUtils.GetRegenerationCount(doc, serverA.HandleId));
            });
        }

        // NavisFileList.ini beside the add-in links its files into a new document, once.
        [Fact]
        public void NavisFileListLinksItsFilesIntoANewDocumentAndSkipsMissingOnes()
        {
            // The list file goes into the add-in's bin folder, and the outer finally deletes it so
            // later sessions do not read it.
            string list = Path.Combine(RevitSession.Bin, "NavisFileList.ini");
            try
            {
                using (RevitSession session = new RevitSession(OldPath))
                {
                    string model = session.WriteModel("models/a.nwc", 1), saved = Path.Combine(session.Folder, "project.rvt");
                    // One real model, a blank line and a missing file: only the real model is
                    // linked, and the missing one is logged.
                    File.WriteAllLines(list, new[] { model, "", Path.Combine(session.Folder, "missing.nwc") });
                    Document doc = session.Host.NewDocument();
                    try
                    {
                        NavisworksServer server = Servers(doc).Single();
                        Assert.Equal(model, server.SourceId);
                        Assert.False(server.IsEmpty);
                        Assert.Single(Instances(doc));
                        Assert.True(session.JournalHas("CoordinationModel script: File doesn't exist"));

                        // After saving and reopening, the list is not applied again: the document
                        // still has one server for the model and one handle.
                        doc.SaveAs(saved);
                        doc.Close();
                        session.Host.OpenDocument(saved);
                        Assert.Equal(model, Servers(doc).Single().SourceId);
                        Assert.Single(Handles(doc));
                    }
                    finally
                    {
                        // Closes the reopened document even when a check fails.
                        doc.Close();
                    }
                }
            }
            finally
            {
                File.Delete(list);
            }
        }

        // Handles added, modified and deleted by the host in committed transactions.
        [Fact]
        public void CommittedHandleChangesCreateReloadUnloadAndDestroyServersAndKeepInstanceCounts()
        {
            InNewDocument((session, doc) =>
            {
                string a = session.WriteModel("a.nwc", 1), b = session.WriteModel("b.nwc", 2);
                Element handle = null;
                // The handle is created inside the transaction; once it commits, a server is built
                // on that handle with one instance and a one-object model at X 5.
                Commit(doc, () => handle = AddHandle(doc, a));
                NavisworksServer server = Servers(doc).Single();
                Assert.Equal(handle.Id, server.HandleId);
                Assert.Equal(5, MaxX(doc, server));
                Assert.Single(server.Instances);

                // Changing the handle's source id to b, a two-object model, switches the same
                // server's SourceId and reloads it to X 15.
                Commit(doc, () => DirectContext3DDocumentUtils.UpdateHandleTypeSourceId(doc, handle.Id, b));
                Assert.Equal(b, server.SourceId);
                Assert.Equal(15, MaxX(doc, server));

                // Setting the loaded parameter to 0 in a committed transaction unloads the server,
                // and setting it to 1 loads it again.
                Commit(doc, () => handle.get_Parameter(NavisworksServer.LOADED_GUID).Set(0));
                Assert.True(server.IsUnloaded);
                Assert.True(server.IsEmpty);
                Commit(doc, () => handle.get_Parameter(NavisworksServer.LOADED_GUID).Set(1));
                Assert.False(server.IsEmpty);

                Element second = null;
                // Instances added or deleted in committed transactions are added to or removed
                // from the server's Instances.
                Commit(doc, () => second = DirectContext3DDocumentUtils.CreateDirectContext3DHandleInstance(doc, handle.Id));
                Assert.Equal(2, server.Instances.Count);
                Commit(doc, () => doc.Delete(second.Id));
                Assert.Single(server.Instances);

                // Deleting the handle removes the server from the list and from the service,
                // empties it, and leaves no instance in the document.
                Commit(doc, () => doc.Delete(handle.Id));
                Assert.Empty(Servers(doc));
                Assert.Null(DC3D.GetServer(server.GetServerId()));
                Assert.True(server.IsEmpty);
                Assert.Empty(Instances(doc));
            });
        }

        // A link made and an instance deleted inside a transaction group are undone by its roll-back.
        [Fact]
        public void RollingBackATransactionGroupRestoresServersAndInstanceCounts()
        {
            InNewDocument((session, doc) =>
            {
                NavisworksServer kept = Link(doc, session.WriteModel("a.nwc", 1));
                NavisworksServer removed = Link(doc, session.WriteModel("c.nwc", 1));
                Element instance = kept.Instances.Single();
                using (TransactionGroup group = new TransactionGroup(doc, "group"))
                {
                    group.Start();
                    // The test calls the add-in's group hooks itself: begin right after Start, end
                    // right after RollBack.
                    CoordinationModelDBApplication.OnBeginTransactionGroup(doc);
                    // Inside the group a third link is made, and kept's only instance and c's
                    // handle are deleted, each in a committed transaction. Kept then has no
                    // instance, and the list holds kept and the new link.
                    NavisworksServer added = Link(doc, session.WriteModel("b.nwc", 1));
                    Commit(doc, () => doc.Delete(instance.Id));
                    Commit(doc, () => doc.Delete(removed.HandleId));
                    Assert.Empty(kept.Instances);
                    Assert.Equal(new[] { kept, added }, Servers(doc));

                    group.RollBack();
                    CoordinationModelDBApplication.OnEndTransactionGroup(doc);
                    // After the roll-back the new link's server is unregistered and empty.
                    Assert.Null(DC3D.GetServer(added.GetServerId()));
                    Assert.True(added.IsEmpty);
                }
                // Kept is the same server with the same instance object, c's handle again has a
                // loaded server, and two handles remain. No last-instance warning was posted,
                // although kept's only instance was deleted in a committed transaction.
                Assert.Same(kept, Servers(doc).First());
                Assert.Same(instance, kept.Instances.Single());
                Assert.Equal(removed.HandleId, Servers(doc).Last().HandleId);
                Assert.False(Servers(doc).Last().IsEmpty);
                Assert.Equal(2, Handles(doc).Count);
                Assert.False(session.JournalHas(LastInstanceWarning));
            });
        }

        // The updater warns when the last instance of a link goes, not when the link itself goes.
        [Fact]
        public void DeletingTheLastInstancePostsTheWarningButDeletingTheHandleDoesNot()
        {
            InNewDocument((session, doc) =>
            {
                NavisworksServer a = Link(doc, session.WriteModel("a.nwc", 1)), b = Link(doc, session.WriteModel("b.nwc", 1));
                // a gets a second instance, so deleting one of its two leaves one, and no warning
                // is posted.
                CoordinationModelDBManagement.CreateInstanceForServer(doc, a.SourceId, NavisworksLinkPositionType.OriginToOrigin);
                Commit(doc, () => doc.Delete(a.Instances[0].Id));
                Assert.False(session.JournalHas(LastInstanceWarning));

                // Deleting b's handle takes its only instance with it, yet no warning is posted.
                Commit(doc, () => doc.Delete(b.HandleId));
                Assert.False(session.JournalHas(LastInstanceWarning));

                // Deleting a's remaining instance posts the warning, with its resolution and a's
                // handle id as the element, and a's server stays listed.
                Commit(doc, () => doc.Delete(a.Instances.Single().Id));
                Assert.True(session.JournalHas(LastInstanceWarning + " The coordination model stays loaded in the project. | resolution: Remove the coordination model from the project | elements: " + a.HandleId));
                Assert.Same(a, Servers(doc).Single());
            });
        }

        // A second handle of one file (the type name resolves to it only for a model in the document's folder)
        // takes over the instances and the server.
        [Fact]
        public void ADuplicateHandleOfAModelInTheDocumentFolderIsMergedIntoOneServer()
        {
            InNewDocument((session, doc) =>
            {
                string path = session.WriteModel("a.nwc", 2);
                doc.SaveAs(Path.Combine(session.Folder, "project.rvt"));
                NavisworksServer first = Link(doc, path);
                Element instance = first.Instances.Single();

                Element duplicate = null;
                // In a document that is not workshared, a second handle of the same path replaces
                // the first. A new server is built on the duplicate handle, the first server is
                // unregistered and its handle removed, and the old instance is retyped to the
                // duplicate.
                Commit(doc, () => duplicate = AddHandle(doc, path));

                NavisworksServer merged = Servers(doc).Single();
                Assert.NotSame(first, merged);
                Assert.Null(DC3D.GetServer(first.GetServerId()));
                Assert.Equal(duplicate.Id, Handles(doc).Single().Id);
                Assert.Equal(duplicate.Id, merged.HandleId);
                Assert.Equal(duplicate.Id, instance.GetTypeId());
                // The two instances are the retyped original and the one AddHandle made, and the
                // two-object model is loaded to X 15.
                Assert.Equal(2, merged.Instances.Count);
                Assert.Equal(15, MaxX(doc, merged));

                // In a workshared document the new instance of a duplicate moves to the linked handle, and the duplicate goes.
                doc.IsWorkshared = true;
                Commit(doc, () => AddHandle(doc, path));
                // The server stays the same object and only one handle remains, so all three
                // instances now share the first duplicate's handle.
                Assert.Same(merged, Servers(doc).Single());
                Assert.Equal(duplicate.Id, Handles(doc).Single().Id);
                Assert.Equal(3, Instances(doc).Count(i => i.GetTypeId() == duplicate.Id));
            });
        }

        // The DirectContext3D server draws and bounds the loaded model and answers for its handle.
        [Fact]
        public void RenderSceneDrawsTheLoadedModelAndBoundsAndIdentityFollowTheHandle()
        {
            InNewDocument((session, doc) =>
            {
                string path = session.WriteModel("a.nwc", 2);
                NavisworksServer server = Link(doc, path);
                ElementId instanceId = server.Instances.Single().Id;
                // A two-object model bounds from the origin to (15, 5, 3), and the drawing reports
                // two rendered objects.
                Outline box = server.GetBoundingBox(doc.Default3DView);
                Assert.Equal("(0.000000000, 0.000000000, 0.000000000)", box.MinimumPoint.ToString());
                Assert.Equal("(15.000000000, 5.000000000, 3.000000000)", box.MaximumPoint.ToString());
                Assert.Contains("NavisworksDrawing: rendered 2 objects of ", Draw(doc));

                // Match takes the handle id first and the instance id second; an instance id in
                // the handle's place gives false.
                Assert.True(server.Match(server.HandleId, instanceId));
                Assert.False(server.Match(instanceId, instanceId));
                Assert.Equal(server.HandleId, server.GetHandleId());

                // Once unloaded, nothing is drawn, and the box is inverted, minimum X 1e30 above
                // maximum X -1e30, so it holds no point.
                CoordinationModelDBManagement.UnloadServer(doc, path);
                Assert.DoesNotContain("NavisworksDrawing: rendered", Draw(doc));
                Assert.Equal(1e30, server.GetBoundingBox(doc.Default3DView).MinimumPoint.X);
                Assert.Equal(-1e30, server.GetBoundingBox(doc.Default3DView).MaximumPoint.X);

                // After its handle is deleted, the server answers InvalidElementId for the handle
                // id.
                Commit(doc, () => doc.Delete(server.HandleId));
                Assert.Equal(ElementId.InvalidElementId, server.GetHandleId());
            });
        }
    }
}
