/*
 * A Grasshopper component that outputs code sent from the editor window. While its Receive input
 * is true, each solve registers a Rhino named callback under the active document's id plus
 * "Monaco_Code", which is the key that MonacoEditorForm.SendCode raises. The callback stores the
 * [language, code] string array and expires the component. The following solve shows the language
 * as the component message and outputs the code.
 */
using System;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Runtime;
using ExtraButtons.Properties;

namespace ExtraButtons
{
    public class ReceiveCode : GH_Component
    {
        /// <summary>
        /// Null until the first callback arrives; it then holds the array exactly as sent.
        /// </summary>
        private string[] languageAndCode = null;
        private IGH_Component comp = null;
        private bool registered = false;

        public ReceiveCode() : base("Monaco Code",
                                    "MC",
                                    "Receive code from Monaco Editor",
                                    "Params",
                                    "Util") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Receive", "R", "Enable receiving code", GH_ParamAccess.item, false);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Code", "C", "Code received from Monaco Code Editor", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool enable = false;
            DA.GetData(0, ref enable);

            if (enable)
            {
                Receive(this);

                // Until a two-item array has arrived, the output is the "Waiting for data..."
                // placeholder.
                if (languageAndCode != null && languageAndCode.Length == 2)
                {
                    Message = languageAndCode[0];
                    DA.SetData(0, languageAndCode[1]);
                }
                else
                {
                    Message = "";
                    DA.SetData(0, "Waiting for data...");
                }
            }
            else
            {
                // The stored code is kept, so switching Receive back on outputs the last received
                // code straight away.
                Message = string.Empty;
                DA.SetData(0, string.Empty);
            }
        }

        private void Receive(IGH_Component component)
        {
            string docId = GetDocumentId();
            if (docId != null)
            {
                HostUtils.RegisterNamedCallback(docId + "Monaco_Code", OnCodeReceived);
                comp = component;
                registered = true;
            }
        }

        /// <summary>
        /// Returns "" when no document is active and null only when the lookup throws. With "",
        /// Receive still registers, under the plain key "Monaco_Code".
        /// </summary>
        private string GetDocumentId()
        {
            string id = string.Empty;
            try
            {
                if (Instances.ActiveCanvas?.Document != null)
                {
                    id = Instances.ActiveCanvas.Document.DocumentID.ToString();
                }
                return id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A payload without a string array under "monaco_code" leaves the stored code unchanged,
        /// but the component is still expired and recomputed.
        /// </summary>
        private void OnCodeReceived(object sender, NamedParametersEventArgs args)
        {
            if (args.TryGetStrings("monaco_code", out string[] value))
            {
                languageAndCode = value;
            }

            // Expiring and recomputing makes SolveInstance read the new languageAndCode and push
            // it to the output.
            comp.ExpireSolution(true);
        }

        protected override System.Drawing.Bitmap Icon => Resources.codem;

        public override Guid ComponentGuid
        {
            get { return new Guid("B50763A7-FAB3-411E-8EC3-A0026EA8D7C6"); }
        }
    }
}
