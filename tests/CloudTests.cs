using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.CoordinationModelDB;
using Autodesk.Forge.Client;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Xunit;

namespace CoordinationModelDB.Tests
{
    // Cloud links, their latest version through Forge, sign-in, and the model browser.
    // Forge is answered by a loopback HTTP server that serves the JSON the test gives it.
    public class CloudTests
    {
        /// <summary>
        /// {0} is a derivative id: "ver3" gives urn:adsk.viewing:fs.file:ver3/output/0/model.svf,
        /// the URN the manifests list as graphics.
        /// </summary>
        private const string SvfUrn = "urn:adsk.viewing:fs.file:{0}/output/0/model.svf";

        /// <summary>
        /// A loopback HTTP server answering GETs by path with the JSON given to it; it records each request's path and token.
        /// </summary>
        private sealed class LoopbackForge : IDisposable
        {
            private readonly HttpListener m_listener = new HttpListener();
            public readonly string BasePath;
            public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
            public readonly List<string> Requests = new List<string>();

            public LoopbackForge()
            {
                // Binding port 0 lets the OS choose a free port; the probe is stopped so
                // HttpListener can take that port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BasePath = "http://127.0.0.1:" + port;
                m_listener.Prefixes.Add(BasePath + "/");
                m_listener.Start();
                // Serve runs on a pool thread. Closing the listener makes GetContext throw
                // HttpListenerException, which ends the loop.
                Task.Run(() => Serve());
                // The Forge client's global base path is pointed here so its calls reach this
                // server; Dispose puts the default back.
                Configuration.Default.BasePath = BasePath;
            }

            private void Serve()
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = m_listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    // The path is unescaped so Answers keys can hold the URN's ':' and '/' as they
                    // are, as in ModelPath.
                    string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                    // Each entry is "path Authorization", e.g.
                    // "/data/v1/projects/b.proj/items/item/versions Bearer token-1".
                    lock (Requests)
                        Requests.Add(path + " " + context.Request.Headers["Authorization"]);
                    string body;
                    // An unknown path gets 404 with the body "{}", because body stays null.
                    context.Response.StatusCode = Answers.TryGetValue(path, out body) ? 200 : 404;
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "{}");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            /// <summary>
            /// ModelPath("ver3") is "/modelderivative/v2/designdata/ver3/manifest/" followed by the
            /// ver3 SVF URN.
            /// </summary>
            public string ModelPath(string version) => "/modelderivative/v2/designdata/" + version + "/manifest/" + string.Format(SvfUrn, version);

            /// <summary>
            /// Serves the item's versions (newest first), each with its manifest listing model.svf and the model itself.
            /// </summary>
            public void ServeVersions(params int[] versions)
            {
                // Version v has id urn:ver:v, versionNumber v, display label v+10 and derivative
                // id "verv". For 3 these are "urn:ver:3", "13" and "ver3", as the first test
                // asserts.
                Answers["/data/v1/projects/b.proj/items/item/versions"] = "{\"data\":[" + string.Join(",", versions.Select(v =>
                    "{\"id\":\"urn:ver:" + v + "\",\"attributes\":{\"versionNumber\":" + v + ",\"extension\":{\"data\":{\"revisionDisplayLabel\":\"" + (v + 10) +
                    "\"}}},\"relationships\":{\"derivatives\":{\"data\":{\"id\":\"ver" + v + "\"}}}}")) + "]}";
                foreach (int v in versions)
                {
                    // The thumbnail child comes before the graphics child, so the graphics child
                    // has to be found by its role or URN, not its position.
                    Answers["/modelderivative/v2/designdata/ver" + v + "/manifest"] = "{\"derivatives\":[{\"children\":[{\"role\":\"thumbnail\",\"urn\":\"urn:adsk.viewing:fs.file:ver" + v +
                        "/output/0/model.png\"},{\"role\":\"graphics\",\"urn\":\"" + string.Format(SvfUrn, "ver" + v) + "\"}]}]}";
                    // ModelJson(v) gives a model of v objects, so "rendered N objects" tells which
                    // version was loaded.
                    Answers[ModelPath("ver" + v)] = RevitSession.ModelJson(v);
                }
            }

            public void Dispose()
            {
                Configuration.Default.BasePath = Configuration.DefaultBasePath;
                m_listener.Close();
            }
        }

        private sealed class Lightbox : ILightboxProxy
        {
            public readonly List<ExternalDataType> Committed = new List<ExternalDataType>();
            public readonly TaskCompletionSource<ExternalDataType> Checked = new TaskCompletionSource<ExternalDataType>();

            /// <summary>
            /// Every commit is recorded and reported as a change.
            /// </summary>
            public bool CheckForChangesAndCommit(Document doc, ElementId handleTypeId, ExternalDataType data)
            {
                Committed.Add(data);
                return true;
            }

            public Task CheckForChangesAsync(Document doc, ElementId handleTypeId, ExternalDataType data)
            {
                // TrySetResult lets later checks pass quietly; the task keeps the first data.
                Checked.TrySetResult(data);
                return Task.CompletedTask;
            }
        }

        private sealed class ModelBrowser : IBIM360ModelBrowserUIProxy
        {
            public ExternalDataType Chosen;

            /// <summary>
            /// The arguments are ignored; Chosen is returned, and it is null until a test sets it.
            /// </summary>
            public ExternalDataType GetNewExternalDataType(Document doc, Guid serverId, bool isLocal, ExternalDataType curData) => Chosen;
        }

        // Links version `version` of the cloud item b.proj/item, as the model browser would.
        private static ElementId LinkCloudModel(LoopbackForge forge, Document document, int version, out ExternalDataType data)
        {
            // ViewFullUrl is the loopback model path of this version, so it becomes the link's
            // DataSource.
            ViewData view = new ViewData()
            {
                ProjectId = "b.proj", ItemId = "item", CurrentVersion = version.ToString(), DisplayVersion = version.ToString(),
                ModelName = "model.nwd", ViewName = "{3D}", FolderChain = "Project/Folder", ViewFullUrl = forge.BasePath + forge.ModelPath("ver" + version)
            };
            data = BIM360ExternalDataTypeServer.CreateExternalDataInstanceFromDataSource(document, BIM360ExternalDataTypeServer.Id, view);
            // CreateLink gives the instance; the server calls take its type id.
            return document.GetElement(ExternalDataTypeManager.CreateLink(document, data)).GetTypeId();
        }

        [Fact]
        public void UpdatingACloudLinkToItsLatestVersionFindsTheNewerDerivative()
        {
            using (RevitSession session = new RevitSession())
            using (LoopbackForge forge = new LoopbackForge())
            {
                AdWebServicesBase.GetInstance().SignIn("user", "token-1");
                // Newest first, and the link is made at version 1, so version 3 is the newer one.
                forge.ServeVersions(3, 2, 1);
                Document document = session.Host.NewDocument();
                ExternalDataType data;
                ElementId typeId = LinkCloudModel(forge, document, 1, out data);
                Lightbox lightbox = new Lightbox();
                session.Server.LightboxProxy = lightbox;

                ExternalDataType latest = session.Server.GetLatestVersion(typeId, data);
                IDictionary<string, string> props = latest.GetPropertiesInformation();
                Assert.Equal(new[] { "3", "13", "urn:ver:3" }, new[] { props["Version"], props["DisplayVersion"], props["VersionUrn"] });
                Assert.Equal(forge.BasePath + forge.ModelPath("ver3"), latest.DataSource);
                // The latest version keeps the link's id and display name; only the version data
                // and source change.
                Assert.Equal(new[] { data.Id.ToString(), data.DisplayName }, new[] { latest.Id.ToString(), latest.DisplayName });
                // Only the versions list and the ver3 manifest are fetched, both with the token;
                // the model itself is not.
                Assert.Equal(new[] { "/data/v1/projects/b.proj/items/item/versions Bearer token-1", "/modelderivative/v2/designdata/ver3/manifest Bearer token-1" }, forge.Requests);

                // The update commits once through the lightbox and swaps the type's data source.
                Assert.True(session.Server.UpdateToLatestVersion(document, typeId, data));
                Assert.Equal(latest.DataSource, ExternalDataTypeManager.GetExternalDataType(document, typeId).DataSource);
                Assert.Equal(latest.DataSource, lightbox.Committed.Single().DataSource);
                Assert.True(session.JournalHas("ADP event CoordModelTypeUpdatedToLatestExternalData: "));
                Assert.Contains("rendered 3 objects", RevitSession.ConsoleOf(() => DrawContext.DrawView(document, document.Default3DView, DisplayStyle.Shading)));

                session.Server.RequestUpdateToLatestVersion(document, typeId, data);
                // The request runs asynchronously, so the test waits up to 10 seconds for the
                // check.
                Assert.True(lightbox.Checked.Task.Wait(10000));
                Assert.Equal(latest.DataSource, lightbox.Checked.Task.Result.DataSource);

                session.Server.DataReloaded(document, typeId, data, data);
                // DataReloaded commits again, making the second commit.
                Assert.Equal(2, lightbox.Committed.Count);
            }
        }

        [Fact]
        public void NoNewerVersionNoMatchingDerivativeOrNoUserGiveNoUpdate()
        {
            using (RevitSession session = new RevitSession())
            using (LoopbackForge forge = new LoopbackForge())
            {
                // Nobody is signed in yet.
                forge.ServeVersions(2, 1);
                Document document = session.Host.NewDocument();
                ExternalDataType data;
                ElementId typeId = LinkCloudModel(forge, document, 2, out data);
                Assert.Null(session.Server.GetLatestVersion(typeId, data));
                // With no user, Forge is never called and only a journal warning is left.
                Assert.Empty(forge.Requests);
                Assert.True(session.JournalHas("DbgWarn: Cannot accesss Derivatives Items API !"));

                AdWebServicesBase.GetInstance().SignIn("user", "token-1");
                // Signed in, but version 2 is already the newest.
                Assert.Null(session.Server.GetLatestVersion(typeId, data));
                Assert.False(session.Server.UpdateToLatestVersion(document, typeId, data));

                ExternalDataType older;
                ElementId olderTypeId = LinkCloudModel(forge, document, 1, out older);
                // The ver2 manifest now lists other.svf, not model.svf, so no derivative matches
                // and the older link keeps its source.
                forge.Answers["/modelderivative/v2/designdata/ver2/manifest"] = "{\"derivatives\":[{\"children\":[{\"role\":\"graphics\",\"urn\":\"urn:adsk.viewing:fs.file:ver2/output/0/other.svf\"}]}]}";
                Assert.Null(session.Server.GetLatestVersion(olderTypeId, older));
                Assert.Equal(older.DataSource, ExternalDataTypeManager.GetExternalDataType(document, olderTypeId).DataSource);
            }
        }

        [Fact]
        public void ACloudDrawingLoadsWithTheSignedInUsersToken()
        {
            using (RevitSession session = new RevitSession())
            using (LoopbackForge forge = new LoopbackForge())
            {
                forge.ServeVersions(2);
                Document document = session.Host.NewDocument();
                ExternalDataType data;
                LinkCloudModel(forge, document, 2, out data);
                // Signed out, the cloud link draws nothing and is reported as missing.
                Assert.False(Authenticator.EnsureValidToken());
                Assert.DoesNotContain("rendered", RevitSession.ConsoleOf(() => DrawContext.DrawView(document, document.Default3DView, DisplayStyle.Shading)));
                Assert.Equal(new[] { data.DataSource }, session.Server.GetMissingCloudLinks());

                AdWebServicesBase.GetInstance().SignIn("user", "token-2");
                Assert.True(Authenticator.EnsureValidToken());
                Assert.Equal("user", Authenticator.GetUserId());
                // The host is kept lower-case, but the rest of the URL is upper-case, so the
                // lookup must ignore case there.
                Assert.True(session.Server.ForceReloadCloudLink(data.DataSource.ToUpperInvariant().Replace("HTTP://", "http://")));
                Assert.Empty(session.Server.GetMissingCloudLinks());
                Assert.Contains("rendered 2 objects", RevitSession.ConsoleOf(() => DrawContext.DrawView(document, document.Default3DView, DisplayStyle.Shading)));
                // The model is fetched with the token of the user now signed in.
                Assert.Equal(forge.ModelPath("ver2") + " Bearer token-2", forge.Requests.Last());
                // A URL that no link uses gives false.
                Assert.False(session.Server.ForceReloadCloudLink("http://127.0.0.1/unknown"));
            }
        }

        [Fact]
        public void TheModelBrowserChoiceKeepsOneIdPerDataSource()
        {
            using (RevitSession session = new RevitSession())
            {
                Document document = session.Host.NewDocument();
                // With no UI proxy, the result is a data type with Guid.Empty as its id, not null.
                Assert.Equal(Guid.Empty, session.Server.GetNewExternalDataType(document, true, null).Id);
                ModelBrowser browser = new ModelBrowser();
                BIM360ExternalDataTypeServer.UIProxy = browser;
                try
                {
                    browser.Chosen = new ExternalDataType(Guid.NewGuid(), BIM360ExternalDataTypeServer.Id, new Dictionary<string, string>()) { DataSource = "http://127.0.0.1/a" };
                    Guid first = browser.Chosen.Id;
                    Assert.Same(browser.Chosen, session.Server.GetNewExternalDataType(document, false, null));
                    browser.Chosen = new ExternalDataType(Guid.NewGuid(), BIM360ExternalDataTypeServer.Id, new Dictionary<string, string>()) { DataSource = "http://127.0.0.1/a" };
                    // A second choice with the same data source keeps the first choice's id.
                    Assert.Equal(first, session.Server.GetNewExternalDataType(document, false, null).Id);
                    browser.Chosen = new ExternalDataType(Guid.NewGuid(), BIM360ExternalDataTypeServer.Id, new Dictionary<string, string>()) { DataSource = "http://127.0.0.1/b" };
                    // A different data source gets its own id.
                    Assert.NotEqual(first, session.Server.GetNewExternalDataType(document, false, null).Id);
                }
                finally
                {
                    // UIProxy is static, so it is cleared for the tests that follow.
                    BIM360ExternalDataTypeServer.UIProxy = null;
                }
            }
        }
    }
}
