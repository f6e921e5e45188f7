// The start: does Grasshopper's part for ExtraButtons and no more. It creates the Rhino document,
// loads ExtraButtons.gha and calls PriorityLoad on its GH_AssemblyPriority types, opens the
// stand-in editor (which raises CanvasCreated) and shows a document to try the plug-in on.
// Usage: ExampleHost.exe [file path of the document, for Save GHX]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Special;
using Rhino;

namespace ExampleHost
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(Start(args.Length > 0 ? args[0] : null));
        }

        static Assembly gha;

        public static GH_DocumentEditor Start(string filePath)
        {
            RhinoDoc.Create(null);
            gha = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExtraButtons.gha"));
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == gha.GetName().Name ? gha : null;
            foreach (var type in gha.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_AssemblyPriority))))
                ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad();

            var editor = new GH_DocumentEditor();
            OpenExampleDocument(filePath);
            return editor;
        }

        /// <summary>Shows a new document with one ReceiveText, one ReceiveCode in a group and one placeholder.</summary>
        public static GH_Document OpenExampleDocument(string filePath)
        {
            var doc = Instances.DocumentServer.AddNewDocument();
            doc.FilePath = filePath;
            Instances.ActiveCanvas.Document = doc;

            var text = (GH_Component)Activator.CreateInstance(gha.GetType("ExtraButtons.ReceiveText"));
            var code = (GH_Component)Activator.CreateInstance(gha.GetType("ExtraButtons.ReceiveCode"));
            text.Inputs[0].Data = true;
            code.Inputs[0].Data = true;
            var group = new GH_Group();
            group.AddObject(code);
            doc.AddObjects(new IGH_DocumentObject[] { text, code, new GH_PlaceholderComponent(), group }, false);
            return doc;
        }
    }
}
