/*
 * A Grasshopper component that outputs text typed in the text editor window. While the Receive
 * input is true, each solve registers a named Rhino callback keyed by the active document's ID
 * plus "Text_Editor". When that callback fires, it stores the second string of the "text_editor"
 * payload and expires this component, so the following solve outputs the stored text. Until text
 * arrives it outputs a placeholder. When Receive is false or left unconnected, it outputs an empty
 * string.
 */
using ExtraButtons.Properties;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Runtime;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExtraButtons
{
    public class ReceiveText : GH_Component
    {
        private String receivedText = null;
        private bool registered = false;
        private IGH_Component comp = null;
        public ReceiveText() : base("Text Editor", "TE", "Receive text from Text Editor", "Params", "Util")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Receive", "R", "Enable receiving text", GH_ParamAccess.item);
            // Making the input optional lets an unconnected input leave receive at its false
            // default, which then yields the empty output.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Text", "T", "Text received from Text Editor", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool receive = false;
            DA.GetData(0, ref receive);

            if (receive)
            {
                // This registers the callback again on every solve where receive is true, not just
                // once.
                Receive(this);
                if (receivedText != null)
                {
                    DA.SetData(0, receivedText);
                }
                else
                {
                    DA.SetData(0, "Waiting for data...");
                }
            }
            else
            {
                DA.SetData(0, string.Empty);
            }
        }

        private void Receive(IGH_Component component)
        {
                string docId = GetDocumentId();

                // An empty string passes this check. With no open document, the callback name
                // becomes just "Text_Editor". Null comes only from an exception.
                if (docId != null)
                {
                    HostUtils.RegisterNamedCallback(docId + "Text_Editor", OnTextReceived);
                    comp = component;
                    registered = true;
                }
        }

        private string GetDocumentId()
        {
            string docId = string.Empty;
            try
            {
                if (Instances.ActiveCanvas?.Document != null)
                {
                    docId = Instances.ActiveCanvas.Document.DocumentID.ToString();
                }
                return docId;
            }
            catch
            {
                return null;
            }
        }

        private void OnTextReceived(object sender, NamedParametersEventArgs args)
        {
            if (args.TryGetStrings("text_editor", out string[] result))
            {
                // The sender packs the pair {"text", content}, so index 0 is the label and index 1
                // is the editor's text.
                receivedText = result[1];
            }
            // This expires the solution even when the payload lacks "text_editor". The re-solve
            // re-enters SolveInstance, which outputs receivedText. comp is set in Receive before
            // the callback can be registered.
            comp.ExpireSolution(true);
        }

        protected override Bitmap Icon => Resources.text;

        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AB1DF5AC-C53D-4CF3-B28D-B82F57333DA3");
    }
}
