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
    // The external data server, as Revit calls it for the local models linked into a document.
    public class ExternalDataServerTests
    {
        private static readonly Color s_red = new Color(255, 0, 0);

        /// <summary>
        /// The document is saved so that relative model paths resolve against its folder.
        /// </summary>
        private static Document SavedDocument(RevitSession session, string relativePath)
        {
            Document document = session.Host.NewDocument();
            document.SaveAs(Path.Combine(session.Folder, relativePath));
            return document;
        }

        /// <summary>
        /// Draw gives the console output. Drawing also builds the data that picks use, so picks
        /// find nothing before the first draw.
        /// </summary>
        private static string Draw(Document document)
        {
            return RevitSession.ConsoleOf(() => DrawContext.DrawView(document, document.Default3DView, DisplayStyle.Shading));
        }

        [Fact]
        public void LinkingAModelGivesItsViewDataAndAnInstanceAtItsPosition()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "project/Host.rvt");
                string model = session.WriteModel("project/models/a.nwc", 3);

                ExternalDataType absolute;
                ElementId instanceId = session.Link(document, model, out absolute);
                IDictionary<string, string> props = absolute.GetPropertiesInformation();
                Assert.Equal(model, absolute.DataSource);
                // DisplayName is the full path, "/", then the file name, e.g.
                // ".../models/a.nwc/a.nwc".
                Assert.Equal(model + "/a.nwc", absolute.DisplayName);
                // A local model has version "-1".
                Assert.Equal(new[] { "a.nwc", model, "Absolute", Utilities.GetFormattedFileSize(model), "-1" },
                    new[] { props["ModelName"], props["Path"], props["PathType"], props["Size"], props["Version"] });
                // A model this small is sized in bytes.
                Assert.EndsWith(" B", props["Size"]);
                Element instance = document.GetElement(instanceId);
                Assert.Equal(1, document.GetElement(instance.GetTypeId()).get_Parameter(BuiltInParameter.RVT_LINK_IS_LOADED).AsInteger());
                // The default positioning puts the instance at the internal origin.
                Assert.Equal(0.0, ((DirectShape)instance).GetDirectContextTransform().Origin.GetLength());
                // A local link has an empty project id and item id in the event.
                Assert.True(session.JournalHas("ADP event CoordModelInstanceCreated: CoordinationModel.ProjectId=; CoordinationModel.ItemId=; CoordinationModel.ModelName=a.nwc"));

                // "models/a.nwc" resolves against the folder of project/Host.rvt. Path keeps the
                // relative text, and PathType says Relative.
                ExternalDataType relative = session.Server.CreateExternalDataTypeFromSourceId(document, "models/a.nwc");
                Assert.Equal(model, relative.DataSource);
                Assert.Equal("Relative", relative.GetPropertiesInformation()["PathType"]);
                Assert.Equal("models/a.nwc", relative.GetPropertiesInformation()["Path"]);

                // East 10, north 20, elevation 3, rotated a quarter turn.
                document.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(10, 20, 3, Math.PI / 2));
                ViewData shared = BIM360ExternalDataTypeServer.CreateViewData(document, model);
                // Positioning 1 places the instance by shared coordinates, so its transform sends
                // (10, 20, 3) to within 1e-9 of the origin.
                shared.Positioning = 1;
                ExternalDataType sharedData = BIM360ExternalDataTypeServer.CreateExternalDataInstanceFromDataSource(document, BIM360ExternalDataTypeServer.Id, shared);
                DirectShape sharedInstance = (DirectShape)document.GetElement(ExternalDataTypeManager.CreateLink(document, sharedData));
                XYZ origin = sharedInstance.GetDirectContextTransform().OfPoint(new XYZ(10, 20, 3));
                Assert.True(origin.GetLength() < 1e-9);

                shared.ViewFullUrl = "";
                // Both an empty ViewFullUrl and null view data give no data type.
                Assert.Null(BIM360ExternalDataTypeServer.CreateExternalDataInstanceFromDataSource(document, BIM360ExternalDataTypeServer.Id, shared));
                Assert.Null(BIM360ExternalDataTypeServer.CreateExternalDataInstanceFromDataSource(document, BIM360ExternalDataTypeServer.Id, null));
            }
        }

        [Fact]
        public void DrawRendersTheModelWithSelectionPreselectionAndOverrideColours()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "Host.rvt");
                ExternalDataType data;
                ElementId instanceId = session.Link(document, session.WriteModel("a.nwc", 3), out data);
                View view = document.Default3DView;

                Assert.Contains("rendered 3 objects", Draw(document));
                Assert.True(session.JournalHas("ADP event CoordModelTypeDrawingCreated: CoordinationModel.DataSource=" + data.DataSource + "; CoordinationModel.Status=Success"));
                // Three objects span 0 to 25 in x, 5 wide and 10 apart, so x = 2, 12 and 22 hit
                // one object each.
                int first = session.Server.PickPoint(document, view, data, instanceId, 2, 2, 0).Single();
                int second = session.Server.PickPoint(document, view, data, instanceId, 12, 2, 0).Single();
                int third = session.Server.PickPoint(document, view, data, instanceId, 22, 2, 0).Single();

                Color blue = new Color(0, 0, 255);
                // A null view sets a colour for the document; the next call sets colours for this
                // view only, and those win where both apply.
                Assert.True(session.Server.OverrideGraphicsColor(document, null, data, instanceId, new[] { first, second, third }, blue));
                Assert.True(session.Server.OverrideGraphicsColor(document, view, data, instanceId, new[] { second, third }, s_red));
                Assert.Contains("3 with override colour: 1=(0, 0, 255) 2=(255, 0, 0) 3=(255, 0, 0)", Draw(document));
                Assert.True(session.Server.Selected(true, document, data, instanceId, new[] { first, second }));
                Assert.True(session.Server.Preselected(true, document, view, data, instanceId, first));
                Color selection = ColorOptions.GetColorOptions().SelectionColor;
                Color preselection = ColorOptions.GetColorOptions().PreselectionColor;
                // Preselection beats selection, which beats an override colour: object 1 shows
                // preselection, 2 shows selection, 3 stays red.
                Assert.Contains("1=" + preselection + " 2=" + selection + " 3=(255, 0, 0)", Draw(document));

                Assert.True(session.Server.Preselected(false, document, view, data, instanceId, first));
                Assert.True(session.Server.Selected(false, document, data, instanceId, null));
                // Resetting the view override on object 3 shows the document colour again.
                Assert.True(session.Server.ResetGraphicsColorOverride(document, view, data, instanceId, new[] { third }));
                Assert.Contains("3 with override colour: 1=(0, 0, 255) 2=(255, 0, 0) 3=(0, 0, 255)", Draw(document));
                // No view and no keys clears every override, including the view ones.
                Assert.True(session.Server.ResetGraphicsColorOverride(document, null, data, instanceId, null));
                Assert.Contains("0 with override colour", Draw(document));
            }
        }

        [Fact]
        public void HarmlessMistakesInColourAndSelectionCallsChangeNothing()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "Host.rvt");
                ExternalDataType data;
                ElementId instanceId = session.Link(document, session.WriteModel("a.nwc", 2), out data);
                View view = document.Default3DView;
                // Nothing has been drawn yet, so the pick is empty.
                Assert.Empty(session.Server.PickPoint(document, view, data, instanceId, 2, 2, 0));
                Draw(document);
                int key = session.Server.PickPoint(document, view, data, instanceId, 2, 2, 0).Single();

                // Each of these calls changes nothing and gives false: an empty key list, a null
                // colour, an unknown key, a key with no override, deselecting an object that is
                // not selected, or a null view.
                Assert.False(session.Server.OverrideGraphicsColor(document, view, data, instanceId, new int[0], s_red));
                Assert.False(session.Server.OverrideGraphicsColor(document, view, data, instanceId, new[] { key }, null));
                Assert.False(session.Server.OverrideGraphicsColor(document, view, data, instanceId, new[] { 99 }, s_red));
                Assert.False(session.Server.ResetGraphicsColorOverride(document, view, data, instanceId, new[] { key }));
                Assert.False(session.Server.Selected(true, document, data, instanceId, new int[0]));
                Assert.False(session.Server.Selected(false, document, data, instanceId, new[] { key }));
                Assert.False(session.Server.Preselected(true, document, null, data, instanceId, key));
                Assert.False(session.Server.Preselected(true, document, view, data, instanceId, 99));
                Assert.Empty(session.Server.PickPoint(document, null, data, instanceId, 2, 2, 0));
                Assert.Contains("0 with override colour", Draw(document));
            }
        }

        [Fact]
        public void DrawHasNoColoursWhileTheDocumentIsSavingOrSynchronisingAndStatisticsFollowTheSave()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "Host.rvt");
                ExternalDataType data;
                ElementId instanceId = session.Link(document, session.WriteModel("a.nwc", 2), out data);
                session.Link(document, session.WriteModel("b.nwc", 1), out _);
                Draw(document);
                int key = session.Server.PickPoint(document, document.Default3DView, data, instanceId, 2, 2, 0).Single();
                session.Server.OverrideGraphicsColor(document, null, data, instanceId, new[] { key }, s_red);

                List<string> during = new List<string>();
                // While saving or synchronising, a draw still renders the objects but leaves out
                // override colours.
                session.Host.DocumentSaving += (sender, e) => during.Add(Draw(e.Document));
                session.Host.DocumentSynchronizingWithCentral += (sender, e) => during.Add(Draw(e.Document));
                document.Save();
                document.SynchronizeWithCentral();

                Assert.Equal(2, during.Count);
                Assert.All(during, drawn => Assert.Contains("rendered 2 objects", drawn));
                Assert.All(during, drawn => Assert.DoesNotContain("1 with override colour", drawn));
                Assert.Contains("1 with override colour", Draw(document));
                // After the save, the statistics count the two local links and their two
                // instances.
                Assert.True(session.JournalHas("ADP event CoordModelDocStatistics: CoordinationModel.Document=" + document.PathName +
                    "; CoordinationModel.LinksCount=2; CoordinationModel.LocalLinksCount=2; CoordinationModel.CloudLinksCount=0; CoordinationModel.InstancesCount=2"));
            }
        }

        [Fact]
        public void OutlineAndStatusFollowTheModelFile()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "Host.rvt");
                ExternalDataType valid, missing, invalid;
                ElementId validId = document.GetElement(session.Link(document, session.WriteModel("a.nwc", 3), out valid)).GetTypeId();
                File.WriteAllText(Path.Combine(session.Folder, "bad.nwc"), "not a model");
                ElementId invalidId = document.GetElement(session.Link(document, Path.Combine(session.Folder, "bad.nwc"), out invalid)).GetTypeId();
                ElementId missingId = document.GetElement(session.Link(document, Path.Combine(session.Folder, "gone.nwc"), out missing)).GetTypeId();
                View view = document.Default3DView;

                Outline box = session.Server.GetOutline(document, view, valid);
                // Three objects give x from 0 to 25, y from 0 to 5 and z from 0 to 3.
                Assert.Equal("(0.000000000, 0.000000000, 0.000000000)-(25.000000000, 5.000000000, 3.000000000)", box.MinimumPoint + "-" + box.MaximumPoint);
                // A missing or unreadable model gives an inverted empty box, with minimum 1e20 and
                // maximum -1e20.
                Assert.Equal(1e20, session.Server.GetOutline(document, view, missing).MinimumPoint.X);
                Assert.Equal(-1e20, session.Server.GetOutline(document, view, invalid).MaximumPoint.X);

                Assert.Equal(ExternalDataTypeStatus.Valid, session.Server.GetStatus(document, validId, valid));
                Assert.Equal(ExternalDataTypeStatus.NotFound, session.Server.GetStatus(document, missingId, missing));
                Assert.Equal(ExternalDataTypeStatus.Invalid, session.Server.GetStatus(document, invalidId, invalid));
                // A model that cannot be read has no keys, so every lookup gives -1.
                Assert.Equal(-1, session.Server.GetObjectKey(missing, "obj-1"));
                // A relative path in an unsaved document cannot be read: the link is invalid, not valid without a drawing.
                Document unsaved = session.Host.NewDocument();
                ExternalDataType relative;
                ElementId relativeId = unsaved.GetElement(session.Link(unsaved, "gone.nwc", out relative)).GetTypeId();
                Assert.Equal(1e20, session.Server.GetOutline(unsaved, unsaved.Default3DView, relative).MinimumPoint.X);
                Assert.Equal(ExternalDataTypeStatus.Invalid, session.Server.GetStatus(unsaved, relativeId, relative));
                ExternalDataTypeManager.SetLinkLoaded(document, validId, false);
                Assert.False(BIM360ExternalDataTypeServer.IsLinkLoaded(document, validId));
                Assert.Equal(ExternalDataTypeStatus.Unloaded, session.Server.GetStatus(document, validId, valid));
                // Once the link is unloaded, Unloaded is reported even for InvalidElementId.
                Assert.Equal(ExternalDataTypeStatus.Unloaded, session.Server.GetStatus(document, ElementId.InvalidElementId, valid));
            }
        }

        [Fact]
        public void PicksGiveStableObjectKeysAndKeysGiveParametersAndIds()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "Host.rvt");
                ExternalDataType data;
                ElementId instanceId = session.Link(document, session.WriteModel("a.nwc", 3), out data);
                View view = document.Default3DView;
                Draw(document);

                // The box from x 0 to 16 covers objects 1 and 2 but not object 3, which starts at
                // 20.
                IList<int> keys = session.Server.PickBox(document, view, data, instanceId, 0, 0, 16, 5);
                Assert.Equal(2, keys.Count);
                Assert.Equal(keys[1], session.Server.PickPoint(document, view, data, instanceId, 12, 2, 0).Single());
                // External ids are "1" and "2", while the original ids are "obj-1", "obj-2" and so
                // on.
                Assert.Equal(new[] { "1", "2" }, keys.Select(k => session.Server.GetExternalObjectId(data, k)));
                Assert.Equal("obj-2", session.Server.GetExternalObjectOriginalId(data, keys[1]));
                Assert.Equal(keys[1], session.Server.GetObjectKey(data, "obj-2"));

                // A key can be had by original id for an object that was never picked.
                int third = session.Server.GetObjectKey(data, "obj-3");
                Assert.DoesNotContain(third, keys);
                Assert.Equal("obj-3", session.Server.GetExternalObjectOriginalId(data, third));
                Assert.Equal(-1, session.Server.GetObjectKey(data, "no-such-object"));

                Assert.Equal(new[] { "Name/Name", "Item/Material" }, session.Server.GetAllParameters(data).Select(p => p.CategoryName + "/" + p.KeyName));
                Assert.Equal(new[] { "Name", "Item" }, session.Server.GetObjectParameters(data, third).Select(p => p.CategoryDisplayName));
                // The material of object n is "Steel n".
                Assert.Equal("Steel 3", session.Server.GetParameterValue(data, third, "Item", "Material"));
                Assert.Empty(session.Server.GetObjectParameters(data, 99));
            }
        }

        [Fact]
        public void SnapsComeFromTheInstanceAndMirroredInstancesAdjustTheirPoints()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "Host.rvt");
                ExternalDataType data = session.Server.CreateExternalDataTypeFromSourceId(document, session.WriteModel("a.nwc", 1));
                data.SetInitialTransform(Transform.CreateTranslation(new XYZ(100, 0, 0)));
                ElementId instanceId = ExternalDataTypeManager.CreateLink(document, data);
                View view = document.Default3DView;
                List<XYZ> lines = new List<XYZ>(), points = new List<XYZ>();
                // Snaps come only from drawn data, so there are none before the first draw.
                session.Server.AddObjectSnaps(document, view, instanceId, XYZ.Zero, ref lines, ref points);
                Assert.Empty(points);

                Draw(document);
                session.Server.AddObjectSnaps(document, view, instanceId, XYZ.Zero, ref lines, ref points);
                // One object gives 8 corner points and 8 line entries.
                Assert.Equal(8, points.Count);
                Assert.Equal(8, lines.Count);
                // The 5-wide object is moved 100 in x by the initial transform.
                Assert.Equal(100.0, points.Min(p => p.X));
                Assert.Equal(105.0, points.Max(p => p.X));

                XYZ adjusted;
                // Without mirroring the result is false, and the point is left as it was.
                Assert.False(session.Server.AdjustLocalPointForMirroring(document, view, instanceId, new XYZ(1, 2, 3), out adjusted));
                Assert.Equal(2.0, adjusted.Y);

                Transform mirror = Transform.Identity;
                // Negating BasisX mirrors in x, so the adjusted point has its x negated.
                mirror.BasisX = -XYZ.BasisX;
                data = session.Server.CreateExternalDataTypeFromSourceId(document, session.WriteModel("b.nwc", 1));
                data.SetInitialTransform(mirror);
                ElementId mirroredId = ExternalDataTypeManager.CreateLink(document, data);
                Draw(document);
                Assert.True(session.Server.AdjustLocalPointForMirroring(document, view, mirroredId, new XYZ(1, 2, 3), out adjusted));
                Assert.Equal("(-1.000000000, 2.000000000, 3.000000000)", adjusted.ToString());
            }
        }

        [Fact]
        public void RemovingReloadingAndReopeningALinkRebuildsItsDrawing()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "p1/Host.rvt");
                string model = session.WriteModel("p1/models/a.nwc", 2);
                ExternalDataType data;
                ElementId instanceId = session.Link(document, "models/a.nwc", out data);
                ElementId typeId = document.GetElement(instanceId).GetTypeId();
                // Each drawn model leaves one file in this cache.
                string cache = Path.Combine(session.Folder, "AddinsData", "CoordinationModel", "FileCache");
                Assert.Contains("rendered 2 objects", Draw(document));
                Assert.Single(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));

                session.Server.DataRemoved(document, data);
                // Removing the data deletes its cache file and its pick data.
                Assert.Empty(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));
                Assert.Empty(session.Server.PickBox(document, document.Default3DView, data, instanceId, 0, 0, 100, 100));

                // The model is rewritten with 3 objects, so the reload must rebuild the drawing,
                // not reuse it.
                File.WriteAllText(model, RevitSession.ModelJson(3));
                session.Server.DataReloaded(document, typeId, data, data);
                Assert.Contains("rendered 3 objects", Draw(document));
                Assert.Single(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));
                session.Server.RemoveDataCache();
                // Clearing the cache also drops the pick data.
                Assert.Empty(session.Server.PickBox(document, document.Default3DView, data, instanceId, 0, 0, 100, 100));

                Directory.CreateDirectory(Path.Combine(session.Folder, "p2", "models"));
                File.Copy(model, Path.Combine(session.Folder, "p2", "models", "a.nwc"));
                // Saved under p2, "models/a.nwc" now resolves to the p2 copy; opening the document
                // moves the data source there.
                document.SaveAs(Path.Combine(session.Folder, "p2", "Host.rvt"));
                document.Close();
                Assert.Same(document, session.Host.OpenDocument(Path.Combine(session.Folder, "p2", "Host.rvt")));
                session.Server.UpdateOnDocumentOpened(document);
                Assert.Equal(Path.Combine(session.Folder, "p2", "models", "a.nwc"), ExternalDataTypeManager.GetExternalDataType(document, typeId).DataSource);
                Assert.True(session.JournalHas("ADP event CoordModelTypeOnDocOpened: "));
                // The journal line names the p1 path the link had before it was reopened.
                Assert.True(session.JournalHas("CoordinationModel.Status=Valid; CoordinationModel.DataSource=" + model + "; CoordinationModel.Guid=" + data.Id + "; CoordinationModel.InstancesCount=1"));
            }
        }

        [Fact]
        public void ExternalDataTypeUtilsFindTheVersionIdsAndInstanceOfALink()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = SavedDocument(session, "Host.rvt");
                ViewData view = BIM360ExternalDataTypeServer.CreateViewData(document, session.WriteModel("a.nwc", 1));
                view.ProjectId = "b.proj";
                view.ItemId = "item";
                // The version is text here and comes back as the integer 3.
                view.CurrentVersion = "3";
                ExternalDataType data = BIM360ExternalDataTypeServer.CreateExternalDataInstanceFromDataSource(document, BIM360ExternalDataTypeServer.Id, view);
                ElementId instanceId = ExternalDataTypeManager.CreateLink(document, data);
                session.Link(document, session.WriteModel("b.nwc", 1), out _);

                ProjectVersionsInfo info = ExternalDataTypeUtils.GetProjectVersionsInformation(data);
                Assert.Equal(new object[] { "b.proj", "item", 3, true }, new object[] { info.ProjectId, info.LineageId, info.CurrVer, info.IsValid() });
                Assert.False(ExternalDataTypeUtils.GetProjectVersionsInformation(null).IsValid());
                Assert.Equal(new object[] { "item", "b.proj", 3 }, new object[] { ExternalDataTypeUtils.GetItemId(data), ExternalDataTypeUtils.GetProjectId(data), ExternalDataTypeUtils.GetVersion(data) });
                Assert.Same(data, ExternalDataTypeUtils.GetExternalDataType(document, instanceId));

                ElementId found;
                Assert.Same(data, ExternalDataTypeUtils.GetExternalDataTypeInstance(document, "b.proj", "item", out found));
                Assert.Equal(instanceId, found);
                // "proj" finds the link whose project id is "b.proj".
                Assert.Equal(data.DisplayName, ExternalDataTypeUtils.GetDisplayName(document, "proj", "item"));
                Assert.Null(ExternalDataTypeUtils.GetExternalDataTypeInstance(document, "proj", "other", out found));
                Assert.Equal(ElementId.InvalidElementId, found);
                // A link that the model browser made without a project id is skipped.
                ExternalDataTypeManager.CreateLink(document, new ExternalDataType(Guid.NewGuid(), BIM360ExternalDataTypeServer.Id,
                    new Dictionary<string, string> { { "ItemId", "item" } }) { DataSource = "https://host/c.svf" });
                Assert.Equal("", ExternalDataTypeUtils.GetDisplayName(document, "other", "item"));
            }
        }
    }
}
