/*
 * Adds a left-docked remote control panel and extra controls to Grasshopper's document editor once
 * it exists. PriorityLoad subscribes to canvas creation. That handler unsubscribes itself, then
 * either calls SetupEditor at once or waits for the first document change if the editor is not
 * built yet. SetupEditor builds the panel, swaps part of its toolstrip for a title label and a
 * width box, and wires the buttons so they toggle visibility and resize the panel within 200 to
 * 500 pixels.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.RemotePanel;
using Grasshopper.Kernel;
using System;
using System.Windows.Forms;
using Grasshopper;
using System.Drawing;
using System.ComponentModel;

namespace ExtraButtons
{
    public class DisableSolverPriority : GH_AssemblyPriority
    {

        /// <summary>
        /// Runs at assembly load, before any canvas exists, so it only registers a handler and lets
        /// loading continue.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {

            Instances.CanvasCreated += Instances_CanvasCreated;

            return GH_LoadingInstruction.Proceed;

        }

        private void Instances_CanvasCreated(GH_Canvas canvas)
        {
            // Unsubscribing first makes setup run at most once, even if more canvases are created
            // later.
            Instances.CanvasCreated -= Instances_CanvasCreated;
            GH_DocumentEditor _editor = Instances.DocumentEditor;

            // When the editor is not built yet, setup is deferred to the first document change;
            // that handler also unsubscribes, so if the editor is still null then, setup never
            // happens.
            if (_editor == null)
            {
                Instances.ActiveCanvas.DocumentChanged += ActiveCanvas_DocumentChanged;
            }
            else SetupEditor(_editor);
        }

        private void ActiveCanvas_DocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            Instances.ActiveCanvas.DocumentChanged -= ActiveCanvas_DocumentChanged;
            GH_DocumentEditor _editor = Instances.DocumentEditor;

            if (_editor == null)
            {
                return;
            }
            else SetupEditor(_editor);
        }
        private void SetupEditor(GH_DocumentEditor editor)
        {
            RemoteControlPanel rcppanel = new RemoteControlPanel();
            rcppanel.Width = 300;
            rcppanel.Dock = DockStyle.Left;
            // The panel starts hidden; the rcp button's click handler shows it.
            rcppanel.Hide();
            rcppanel.BorderStyle = BorderStyle.FixedSingle;

            ToolStripLabel title = new ToolStripLabel();
            title.Text = "RCP Panel";
            title.Dock = DockStyle.Left;

            // MaxLength 3 fits the accepted 200 to 500 range; the box stays hidden until the edit
            // button is checked.
            ToolStripTextBox input = new ToolStripTextBox()
            {
                AutoSize = false,
                Text = rcppanel.Width.ToString(),
                BorderStyle = BorderStyle.FixedSingle,
                Width = 60, Padding = new Padding(6, 0, 0, 0),
                MaxLength = 3,
                Alignment =
                ToolStripItemAlignment.Right,
                Visible = false,
            };

            // Relies on the panel's child order, with the toolstrip at index 1 and the layout
            // control at index 0; a different order makes these casts throw.
            GH_Toolstrip toolstrip = (GH_Toolstrip)rcppanel.Controls[1];
            // Three removals at index 0 drop the first three items. What was the fourth item moves
            // to index 0, and it is the item read as editButton below, because title and input are
            // appended at the end.
            toolstrip.Items.RemoveAt(0);
            toolstrip.Items.RemoveAt(0);
            toolstrip.Items.RemoveAt(0);
            toolstrip.Items.Add(title);
            toolstrip.Items.Add(input);

            ToolStripButton editButton = (ToolStripButton)toolstrip.Items[0];


            RcpLayoutControl layoutControl = (RcpLayoutControl)rcppanel.Controls[0];

            layoutControl.BorderStyle = BorderStyle.Fixed3D;


            // Toggles the panel and keeps rcp.Checked matching its visibility.
            ExtraButton.rcp.Click += new EventHandler((object s, EventArgs e) =>
            {
                if (rcppanel.Visible)
                {
                    ExtraButton.rcp.Checked = false;
                    rcppanel.Hide();
                }

                else if (!rcppanel.Visible)
                {
                    ExtraButton.rcp.Checked = true;
                    rcppanel.Show();
                }
            }
            );

            // Disabling the rcp button hides the panel, which also disables it through the
            // VisibleChanged handler.
            ExtraButton.rcp.EnabledChanged += new EventHandler((object s, EventArgs e) =>
            {
                if (!ExtraButton.rcp.Enabled) rcppanel.Visible = false;
            });

            // Enabled follows Visible, so a hidden panel takes no input.
            rcppanel.VisibleChanged += new EventHandler((object s, EventArgs e) =>
            {
                if (rcppanel.Visible)
                {
                    rcppanel.Enabled = true;
                }

                else if (!rcppanel.Visible)
                {
                    rcppanel.Enabled = false;
                }
            }
                );

            // Only while the box has focus, any character that is neither a digit nor a control
            // character is rejected, so Backspace still works.
            input.KeyPress += new KeyPressEventHandler((object s, KeyPressEventArgs e) =>
            {
                if (input.Focused)
                {
                    if (input.Text.Length > 0 && input.Text == ".")
                    {
                        e.Handled = false;
                    }
                    else
                        e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
                }
            }
            );

            editButton.Click += new EventHandler((object s, EventArgs e) =>
            {
                // When checked, the width box replaces the title; when unchecked, the title is
                // restored.
                if (editButton.Checked)
                {
                    input.Visible = true;
                    input.Enabled = true;
                    title.Visible = false;

                }
                else
                {
                    title.Visible = true;
                    input.Visible = false;
                    input.Enabled = false;
                }
            });

            input.KeyUp += new KeyEventHandler((object s, KeyEventArgs e) =>
            {
                // Enter applies the width. For example, "350" sets 350, while "150", "600" or an
                // empty box keeps the current width; the box text itself is not reset.
                if (e.KeyCode == Keys.Return)
                {
                    int x;
                    if (!int.TryParse(input.Text, out x) || x < 200 || x > 500) x = rcppanel.Width;
                    rcppanel.Width = x;
                }
            }
            );

            // The panel and the button come first and are added to the editor's first child; the
            // two later controls go one level deeper, into that child's first child.
            editor.Controls[0].Controls.Add(rcppanel);
            editor.Controls[0].Controls.Add(ExtraButton.addExtraButton());
            editor.Controls[0].Controls[0].Controls.Add(RhinoCommandPanel.ComBox());
            editor.Controls[0].Controls[0].Controls.Add(DateTimePanel.DateTimeMenu());

        }
    }

    /// <summary>
    /// Supplies the name, description and identity that Grasshopper reports for this assembly.
    /// </summary>
    public class DisableSolverInfo : GH_AssemblyInfo
    {
        public override string Name
        {
            get
            {
                return "Extra buttons";
            }
        }


        public override System.Drawing.Bitmap Icon
        {
            get
            {
                return null;
            }
        }

        public override string Description
        {
            get
            {
                return "Extra buttons";
            }
        }

        public override Guid Id
        {
            get
            {
                return new Guid("C1DD6879-DE59-4B59-B55F-B48B33BE5B8E");
            }
        }

        public override string AuthorName
        {
            get
            {
                return "Alex Sample";
            }
        }

        public override string AuthorContact
        {
            get
            {
                return "";
            }
        }
    }

}
