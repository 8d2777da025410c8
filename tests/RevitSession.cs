using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.CoordinationModelDB;
using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoordinationModelDB.Tests
{
    /// <summary>
    /// A Revit session played with the stand-in: the add-in is loaded from its manifest and started as Revit
    /// starts it, in a new folder; disposing shuts it down, signs out and removes the folder.
    /// </summary>
    internal sealed class RevitSession : IDisposable
    {
        /// <summary>
        /// The folder of the test assembly. The manifest and the add-in assembly it names are
        /// loaded from here.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(RevitSession).Assembly.Location);

        /// <summary>
        /// A new folder for each session, named with a Guid in "N" form (32 hex digits, no
        /// hyphens), so sessions never share files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cmdb-tests-" + Guid.NewGuid().ToString("N"));
        public readonly ControlledApplication Host;
        public readonly IExternalDBApplication AddIn;
        public readonly ExternalDBApplicationResult StartResult;

        public RevitSession(string debugModes = null, string addinsDataFolder = null)
        {
            // Set before startup so the add-in sees it. Null removes the variable, and Dispose
            // clears it again.
            Environment.SetEnvironmentVariable("REVIT_DEBUG_MODES", debugModes);
            Directory.CreateDirectory(Folder);
            XElement addIn = XDocument.Load(Path.Combine(Bin, "CoordinationModelDB.addin")).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Bin, (string)addIn.Element("Assembly")));
            // throwOnError true makes a wrong FullClassName fail here, not later with a null type.
            AddIn = (IExternalDBApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));
            // Revit loads the add-in once per process: clear the file cache that an earlier session's shutdown emptied.
            typeof(CoordinationModelDBApplication).GetField("s_fileCache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // By default AddinsData sits inside Folder, so Dispose removes it with the rest.
            Host = new ControlledApplication(new AddInId(new Guid((string)addIn.Element("AddInId"))), addinsDataFolder ?? Path.Combine(Folder, "AddinsData"));
            StartResult = AddIn.OnStartup(Host);
        }

        public BIM360ExternalDataTypeServer Server => BIM360ExternalDataTypeServer.GetBIM360ExternalDataTypeServer();

        public bool JournalHas(string text) => Host.Journal.Any(line => line.Contains(text));

        /// <summary>
        /// Runs the action and returns what it printed (the renderer stand-in prints what it draws).
        /// </summary>
        public static string ConsoleOf(Action action)
        {
            // Console.Out is restored even if the action throws. In that case the exception
            // propagates and nothing is returned.
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Links a model file into the document through the add-in's server, as the host does; returns the instance id.
        /// </summary>
        public ElementId Link(Document document, string sourceId, out ExternalDataType data)
        {
            data = Server.CreateExternalDataTypeFromSourceId(document, sourceId);
            return ExternalDataTypeManager.CreateLink(document, data);
        }

        /// <summary>
        /// Writes a model file of <paramref name="count"/> objects: object i (from 1) has the external id "obj-i",
        /// the name "Object i", a box from (10(i-1), 0, 0) to (10(i-1)+5, 5, 3) and the Item/Material "Steel i".
        /// </summary>
        public string WriteModel(string relativePath, int count)
        {
            string path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, ModelJson(count));
            return path;
        }

        /// <summary>
        /// For example, count 2 gives object 2 the box [10,0,0,15,5,3]. Count 0 gives
        /// {"objects":[]}.
        /// </summary>
        public static string ModelJson(int count)
        {
            return "{\"objects\":[" + string.Join(",", Enumerable.Range(1, count).Select(i =>
                "{\"id\":" + i + ",\"externalId\":\"obj-" + i + "\",\"name\":\"Object " + i + "\",\"box\":[" + (10 * (i - 1)) + ",0,0," +
                (10 * (i - 1) + 5) + ",5,3],\"properties\":{\"Item\":{\"Material\":\"Steel " + i + "\"}}}")) + "]}";
        }

        public void Dispose()
        {
            // Shutdown runs first, while Host still exists. Sign-out follows, and the folder is
            // deleted last.
            AddIn.OnShutdown(Host);
            AdWebServicesBase.GetInstance().SignOut();
            Environment.SetEnvironmentVariable("REVIT_DEBUG_MODES", null);
            try
            {
                // An IOException is ignored, so a file still held open can leave the folder
                // behind.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
