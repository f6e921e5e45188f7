// Stand-in for Grasshopper's editor window, canvas, toolstrip and Remote Control Panel, in the
// control layout that ExtraButtons indexes. The canvas draws each object of its document as a
// labelled box and selects them by click; the Edit and Solution menus do their work on the active
// document; a status line and a history list show the Rhino stand-in's state. It is not Grasshopper.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace Grasshopper
{
    public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; internal set; }
        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static event CanvasCreatedEventHandler CanvasCreated;
        public static void RedrawCanvas() => ActiveCanvas?.Invalidate();
        internal static void OnCanvasCreated(GH_Canvas canvas) => CanvasCreated?.Invoke(canvas);
    }
}

namespace Grasshopper.Plugin
{
    public static class GH_PluginUtil
    {
        /// <summary>Sends the keys to Rhino's command line: recorded in its command history.</summary>
        public static void SendKeyCodeToRhino(string keys)
        {
            RhinoDoc.ActiveDoc.CommandHistory.Add("keys: " + keys);
        }
    }
}

namespace Grasshopper.GUI
{
    public class GH_Toolstrip : ToolStrip { }

    public class GH_DocumentEditor : Form
    {
        /// <summary>
        /// Copy and Paste keep objects in this editor's own list rather than on the Windows
        /// clipboard, which Grasshopper's copy writes to, so copied objects never reach another
        /// editor or program.
        /// </summary>
        readonly List<GH_DocumentObject> clipboard = new List<GH_DocumentObject>();

        /// <summary>Builds the editor, makes it and its canvas the active ones and raises CanvasCreated.</summary>
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            Size = new Size(1400, 800);
            var container = new Panel { Dock = DockStyle.Fill };
            var canvas = new GH_Canvas { Dock = DockStyle.Fill };
            var toolbar = new GH_Toolstrip();
            toolbar.Items.Add(new ToolStripButton("Open") { ToolTipText = "Open" });
            toolbar.Items.Add(new ToolStripButton("Save") { ToolTipText = "Save" });
            toolbar.Items.Add(new ToolStripButton("Zoom") { ToolTipText = "Zoom" });
            container.Controls.Add(canvas);
            container.Controls.Add(toolbar);

            var status = new StatusStrip();
            var state = new ToolStripStatusLabel();
            status.Items.Add(state);
            var history = new ListBox { Dock = DockStyle.Right, Width = 180 };
            var title = new Label { Dock = DockStyle.Top, Height = 20 };

            var menu = new MenuStrip();
            var edit = new ToolStripMenuItem("Edit");
            edit.DropDownItems.AddRange(new ToolStripItem[]
            {
                Item("Undo", doc => { if (doc.UndoServer.UndoCount > 0) doc.Undo(); }),
                Item("Redo", doc => { if (doc.UndoServer.RedoCount > 0) doc.Redo(); }),
                new ToolStripSeparator(),
                Item("Select All", doc => { foreach (var o in doc.Objects) o.Attributes.Selected = true; }),
                new ToolStripSeparator(),
                Item("Copy", Copy),
                Item("Paste", Paste),
                new ToolStripSeparator(),
                Item("Deselect All", doc => { foreach (var o in doc.Objects) o.Attributes.Selected = false; }),
                Item("Delete", doc => doc.RemoveObjects(doc.Objects.Where(o => o.Attributes.Selected).ToList(), true)),
            });
            var solution = new ToolStripMenuItem("Solution");
            solution.DropDownItems.Add(Item("Recompute", doc => doc.NewSolution(true)));
            menu.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("File"), edit, new ToolStripMenuItem("View"), new ToolStripMenuItem("Display"), solution,
            });

            Controls.Add(container);
            Controls.Add(status);
            Controls.Add(history);
            Controls.Add(title);
            Controls.Add(menu);
            MainMenuStrip = menu;

            RhinoDoc.ActiveDoc.Changed += (s, e) =>
            {
                state.Text = RhinoDoc.ActiveDoc.ToString();
                history.Items.Clear();
                history.Items.AddRange(RhinoDoc.ActiveDoc.CommandHistory.ToArray());
            };
            state.Text = RhinoDoc.ActiveDoc.ToString();
            canvas.DocumentChanged += (s, e) => title.Text = "Document: " + (canvas.Document?.FilePath ?? "(none)");

            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = canvas;
            Instances.OnCanvasCreated(canvas);
        }

        static ToolStripMenuItem Item(string text, Action<GH_Document> action) =>
            new ToolStripMenuItem(text, null, (s, e) =>
            {
                var doc = Instances.ActiveCanvas.Document;
                if (doc == null) return;
                action(doc);
                Instances.RedrawCanvas();
            });

        void Copy(GH_Document doc)
        {
            var selected = doc.Objects.Where(o => o.Attributes.Selected).Cast<GH_DocumentObject>().ToList();
            if (selected.Count == 0) return;
            clipboard.Clear();
            clipboard.AddRange(selected.Select(o => o.Duplicate()));
        }

        void Paste(GH_Document doc)
        {
            if (clipboard.Count == 0) return;
            foreach (var o in doc.Objects) o.Attributes.Selected = false;
            var pasted = clipboard.Select(o => o.Duplicate()).ToList();
            foreach (var o in pasted) o.Attributes.Selected = true;
            doc.AddObjects(pasted, true);
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_CanvasDocumentChangedEventArgs : EventArgs { }

    public delegate void DocumentChangedEventHandler(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e);

    public class GH_Canvas : Control
    {
        const int BoxWidth = 220, BoxHeight = 90, Gap = 20;
        GH_Document document;

        public GH_Canvas()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(212, 208, 200);
        }

        public event DocumentChangedEventHandler DocumentChanged;

        public GH_Document Document
        {
            get => document;
            set
            {
                document = value;
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs());
                Invalidate();
            }
        }

        /// <summary>Where the object at this position of the document is drawn.</summary>
        Rectangle BoxOf(int index)
        {
            int columns = Math.Max(1, (Width - Gap) / (BoxWidth + Gap));
            return new Rectangle(Gap + index % columns * (BoxWidth + Gap), 70 + index / columns * (BoxHeight + Gap), BoxWidth, BoxHeight);
        }

        /// <summary>
        /// Objects are drawn as fixed-size boxes in a grid, placed by their order in the document,
        /// with no parameters or wires and no dragging; Grasshopper's canvas draws each object at
        /// its own position with its parameter grips and the wires between them.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (document == null) return;
            if (!GH_Document.EnableSolutions) e.Graphics.DrawString("Solver disabled", Font, Brushes.DarkRed, Gap, 50);
            for (int i = 0; i < document.Objects.Count; i++)
            {
                var obj = document.Objects[i];
                var box = BoxOf(i);
                bool locked = (obj as IGH_ActiveObject)?.Locked == true;
                e.Graphics.FillRectangle(locked ? Brushes.DarkGray : Brushes.WhiteSmoke, box);
                using (var pen = new Pen(obj.Attributes.Selected ? Color.LimeGreen : Color.Black, obj.Attributes.Selected ? 3 : 1))
                    e.Graphics.DrawRectangle(pen, box);
                e.Graphics.DrawString(Describe(obj), Font, Brushes.Black, new RectangleF(box.X + 4, box.Y + 4, box.Width - 8, box.Height - 8));
            }
        }

        static string Describe(IGH_DocumentObject obj)
        {
            var text = obj.NickName + " (" + obj.Name + ")";
            if ((obj as IGH_ActiveObject)?.Locked == true) text += " [locked]";
            if ((obj as IGH_PreviewObject)?.Hidden == true) text += " [hidden]";
            if (obj is GH_Group group) text += "\n" + string.Join(", ", group.Objects().Select(o => o.NickName));
            if (obj is GH_Component component)
            {
                if (!string.IsNullOrEmpty(component.Message)) text += "\n<" + component.Message + ">";
                text += "\n" + component.Outputs.FirstOrDefault()?.Data;
            }
            return text;
        }

        /// <summary>A click selects the object under it; Ctrl-click adds it to the selection.</summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (document == null) return;
            // Ctrl-click toggles the clicked object's selection here, while Grasshopper's canvas
            // adds to the selection with Shift-click and removes from it with Ctrl-click.
            bool add = (ModifierKeys & Keys.Control) != 0;
            for (int i = 0; i < document.Objects.Count; i++)
            {
                var hit = BoxOf(i).Contains(e.Location);
                if (hit) document.Objects[i].Attributes.Selected = !add || !document.Objects[i].Attributes.Selected;
                else if (!add) document.Objects[i].Attributes.Selected = false;
            }
            Invalidate();
        }
    }
}

namespace Grasshopper.GUI.RemotePanel
{
    public class RcpLayoutControl : Panel { }

    /// <summary>Controls[0] is the layout control and Controls[1] the toolstrip, whose fourth item toggles editing.</summary>
    public class RemoteControlPanel : UserControl
    {
        public RemoteControlPanel()
        {
            var toolstrip = new GH_Toolstrip { Dock = DockStyle.Top };
            toolstrip.Items.Add(new ToolStripLabel("Remote Control Panel"));
            toolstrip.Items.Add(new ToolStripSeparator());
            toolstrip.Items.Add(new ToolStripLabel("Panel"));
            toolstrip.Items.Add(new ToolStripButton("Edit") { CheckOnClick = true, ToolTipText = "Edit" });
            Controls.Add(new RcpLayoutControl { Dock = DockStyle.Fill, BackColor = Color.White });
            Controls.Add(toolstrip);
        }
    }
}
