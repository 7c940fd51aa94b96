// The example host, standing in for Revit (which is not here): it opens a model file with the
// stand-in's Application.OpenDocumentFile, runs one of the add-in's commands as Revit would, keeps
// the message loop going while a form stays open (running raised external events when idle), then
// closes the document and prints the command's Result and message.
// Usage: mono Host.exe <model file> <command class>, e.g. PelvaRex.EndPoint.IntelligenceCode
using System;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Host
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Host.exe <model file> <command class>");
                return 2;
            }
            var app = new Autodesk.Revit.ApplicationServices.Application();
            var doc = app.OpenDocumentFile(args[0]);
            var uiApp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            var command = (IExternalCommand)Activator.CreateInstance(Assembly.Load("PelvaRex").GetType(args[1], true));

            string message = string.Empty;
            var result = command.Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
            while (System.Windows.Forms.Application.OpenForms.Count > 0)
            {
                System.Windows.Forms.Application.DoEvents();
                uiApp.OnIdle();
                Thread.Sleep(20);
            }
            doc.Close(false);

            Console.WriteLine("Result: " + result);
            Console.WriteLine("Message: " + message);
            return result == Result.Succeeded ? 0 : 1;
        }
    }
}
