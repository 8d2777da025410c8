// The host's part of a Revit session, played with the Revit stand-in in stubs/: reads the add-in
// manifest, loads and starts the add-in class it names, links the model files given on the command
// line into a new document through the add-in's external data server, draws the default 3D view
// once, saves, closes and shuts the add-in down. The stand-in prints the journal as it is written.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string manifestPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoordinationModelDB.addin");
            XElement addIn = XDocument.Load(manifestPath).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifestPath), (string)addIn.Element("Assembly")));
            IExternalDBApplication application = (IExternalDBApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));

            string session = Path.Combine(Path.GetTempPath(), "CoordinationModelDB-" + Guid.NewGuid().ToString("N"));
            ControlledApplication host = new ControlledApplication(new AddInId(new Guid((string)addIn.Element("AddInId"))), Path.Combine(session, "AddinsData"));
            ExternalDBApplicationResult started = application.OnStartup(host);
            Console.WriteLine("OnStartup: " + started);
            if (started != ExternalDBApplicationResult.Succeeded)
                return 1;

            Document document = host.NewDocument();
            MultiServerService service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalDataTypeService);
            IExternalDataTypeServer server = service.GetRegisteredServerIds().Select(id => service.GetServer(id)).OfType<IExternalDataTypeServer>().First();
            foreach (string model in args)
            {
                ExternalDataType link = server.CreateExternalDataTypeFromSourceId(document, Path.GetFullPath(model));
                ElementId instanceId = ExternalDataTypeManager.CreateLink(document, link);
                Console.WriteLine("Linked " + link.DisplayName + " as instance " + instanceId);
            }

            DrawContext.DrawView(document, document.Default3DView, DisplayStyle.Shading);
            document.SaveAs(Path.Combine(session, "Example.rvt"));
            document.Close();
            Console.WriteLine("OnShutdown: " + application.OnShutdown(host));
            return 0;
        }
    }
}
