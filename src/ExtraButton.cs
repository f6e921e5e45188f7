/*
 * Builds a second Grasshopper canvas toolbar and adds two buttons to the editor's existing
 * toolbar, so common Grasshopper and Rhino actions are one click away. All toolbar items live in
 * static fields. addExtraButton sets their images and drop-downs, wires their events to the
 * private helpers, fills canvasToolbar and returns it. The helpers act on the active Grasshopper
 * canvas document, on the active Rhino document, or on the editor's own menu items by position.
 * SetDock is the shared step that reshapes the strip, both at setup and when its direction is
 * switched. Type initialisation reads Instances.DocumentEditor and RhinoDoc.ActiveDoc, so the
 * class must first be touched after both exist. addExtraButton should run once, because each call
 * attaches another set of handlers to the same static items.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Display;
using Rhino.DocObjects;

namespace ExtraButtons
{
    public static class ExtraButton
    {
        // instantiate buttons
        private static ToolStrip oldToolbar = Instances.DocumentEditor.Controls[0].Controls[1] as ToolStrip;
        /// <summary>
        /// The strip that addExtraButton fills and returns; SetDock changes its dock side, size and
        /// layout, and the direction button compares its LayoutStyle with oldToolbar's to tell
        /// which way it currently faces.
        /// </summary>
        public static ToolStrip canvasToolbar = new GH_Toolstrip();
        private static ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
        private static ToolStripMenuItem verticalMenuItem = new ToolStripMenuItem("Vertical");
        private static ToolStripMenuItem horizontalMenuItem = new ToolStripMenuItem("Horizontal");
        private static Rhino.UnitSystem activeunit = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem;
        private static ToolStripMenuItem yardsMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem feetMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem inchesMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem milesMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem kilometersMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem metersMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem decimetersMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem centimetersMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem millimetersMenuItem = new ToolStripMenuItem();
        private static ToolStripSplitButton unitButton = new ToolStripSplitButton();
        private static ToolStripTextBox toleranceTextBox = new ToolStripTextBox();
        private static ToolStripSplitButton toleranceButton = new ToolStripSplitButton();
        private static ToolStripMenuItem raytracedMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem arcticMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem penMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem artisticMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem technicalMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem xRayMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem ghostedMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem renderedMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem shadedMenuItem = new ToolStripMenuItem();
        private static ToolStripMenuItem wireframeMenuItem = new ToolStripMenuItem();
        private static ToolStripSplitButton displayModeButton = new ToolStripSplitButton();
        /// <summary>
        /// Each unit's position here must match the position of its menu item in unitButton's
        /// drop-down and of its label in Unit_string. The unit click handler turns the clicked
        /// item's index straight into an entry of this list, so reordering one list without the
        /// others changes which unit gets applied.
        /// </summary>
        private static List<Rhino.UnitSystem> Unit_list = new List<Rhino.UnitSystem> { Rhino.UnitSystem.Millimeters, Rhino.UnitSystem.Centimeters, Rhino.UnitSystem.Decimeters, Rhino.UnitSystem.Meters, Rhino.UnitSystem.Kilometers, Rhino.UnitSystem.Miles, Rhino.UnitSystem.Inches, Rhino.UnitSystem.Feet, Rhino.UnitSystem.Yards };
        /// <summary>
        /// Short labels in the same order as Unit_list, from "mm" at index 0 to "yd" at index 8.
        /// </summary>
        private static List<String> Unit_string = new List<String> { "mm", "cm", "dm", "m", "km", "mi", "in", "ft", "yd" };
        /// <summary>
        /// Passed as the scale flag to AdjustModelUnitSystem, so it decides whether a unit change
        /// also scales the model's geometry. For example, going from mm to m with this true scales
        /// the geometry by 0.001; with it false, the numbers stay as they are and only their unit
        /// changes. The enableScaleLabel toggles it.
        /// </summary>
        private static bool enableScale = false;
        /// <summary>
        /// Set by HideDisableState from the current selection; see that method for which object's
        /// flag ends up here.
        /// </summary>
        public static bool prevHidden = false;
        public static bool prevDisable = false;
        public static ToolStripButton rcp = new ToolStripButton();
        public static ToolStripButton command = new ToolStripButton();
        public static string doc;
        /// <summary>
        /// Time format menu items, assigned only inside addExtraButton, so they are null until that
        /// has run.
        /// </summary>
        public static ToolStripMenuItem longdate;
        public static ToolStripMenuItem shortdate;
        public static ToolStripMenuItem timeonly;
        public static ToolStripSplitButton timebtn;

        /// <summary>
        /// Saves the active definition to its current path, then writes an XML .ghx copy beside it
        /// with the same base name. For example, C:\work\a.gh is saved in place and copied to
        /// C:\work\a.ghx. The save must happen first, because the copy is made by reading back the
        /// file that was just written.
        /// </summary>
        private static void SaveGHX()
        {
            var doc = Instances.ActiveCanvas.Document;
            string ghPath = doc.FilePath;

            // 获取.ghx文件路径
            string ghxPath = Path.ChangeExtension(ghPath, ".ghx");

            // 将Grasshopper定义序列化为XML
            GH_DocumentIO docIO = new GH_DocumentIO();
            docIO.Document = doc;


            // 保存为.ghx文件
            try
            {
                // An unsaved document may have no file path; any exception from the save or the
                // conversion is shown below, and no copy is written.
                docIO.SaveQuiet(ghPath); // 使用SaveQuiet方法，如果需要可以使用SaveAs方法来保存到新的路径

                // The archive reads the saved file from disk and writes it to the .ghx path. If
                // ReadFromFile returns false, no copy is made and no message is shown.
                var archive = new GH_IO.Serialization.GH_Archive();
                if (archive.ReadFromFile(ghPath))
                {
                    archive.WriteToFile(ghxPath, true, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving GHX: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // editmenu
        private static void RunMenu(int mnu, int id)
        {
            // Finds a menu command by position rather than by name and clicks it, so the command
            // runs just as if it were picked from the editor's menu. mnu is the index of the
            // top-level menu in the strip and id is the index of the item inside that menu.
            GH_DocumentEditor editor = Instances.DocumentEditor;

            // The editor's menu strip is taken as child control 4. If that child is not a
            // MenuStrip, the cast gives null and nothing runs; an index past the end of Controls
            // throws instead.
            MenuStrip menuStrip = editor.Controls[4] as MenuStrip;

            if (menuStrip != null)
            {
                // The as-casts only protect against items of another type. Out-of-range indices
                // still throw from the Items and DropDownItems indexers.
                ToolStripMenuItem menu = menuStrip.Items[mnu] as ToolStripMenuItem;
                if (menu != null)
                {
                    ToolStripMenuItem menuItem = menu.DropDownItems[id] as ToolStripMenuItem; // recompute是編輯菜單中的第一個子菜單項 0; 刪除delete是第9個選項

                    // Disabled items are skipped, so an action with nothing to act on (for example
                    // Delete with an empty selection) silently does nothing.
                    if (menuItem != null && menuItem.Enabled)
                    {
                        // 直接执行 recompute 菜单项的单击事件帮助方法
                        menuItem.PerformClick();
                    }
                }
            }
        }

        // 重新計算
        private static void Recompute()
        {
            // Recompute, delete, copy and paste all run only while solutions are enabled. While
            // the solver is switched off with the disable button, these buttons have no effect.
            if (GH_Document.EnableSolutions)
            {
                // Top-level menu 4, drop-down item 0.
                RunMenu(4, 0);
            }
        }

        // 刪除
        private static void delPress()
        {
            if (GH_Document.EnableSolutions)
            {
                // Top-level menu 1, drop-down item 9; Copy and Paste use items 5 and 6 of the same
                // menu.
                RunMenu(1, 9);
            }
        }

        // 複製
        private static void Copy()
        {
            if (GH_Document.EnableSolutions)
            {
                RunMenu(1, 5);
            }
        }

        // 粘貼
        private static void Paste()
        {
            if (GH_Document.EnableSolutions)
            {
                RunMenu(1, 6);
            }
        }

        // 刪除Placeholders (deleting the "Unknow Component" issues)
        private static void delPlaceholders()
        {
            // Collects every placeholder component in the active document and removes them in one
            // go. A null document or a document with no placeholders returns without scheduling
            // anything.
            var doc = Instances.ActiveCanvas.Document;
            if (doc == null)
            {
                return;
            }

            var allObjects = doc.Objects;
            // Matches by the full runtime type name as a string, so only objects of exactly that
            // type are selected and subclasses are not.
            var deleteComs = allObjects.Where(o => o.GetType().ToString() == "Grasshopper.Kernel.Components.GH_PlaceholderComponent").ToList();

            if (deleteComs == null || deleteComs.Count == 0)
                return;

            // The removal runs in the callback of a solution scheduled 20 ms later, not at once.
            // The list is captured by the lambda, so the objects to remove are fixed at the moment
            // of the click.
            doc.ScheduleSolution(20, d => doc.RemoveObjects(deleteComs, false));
        }

        // 物件打开/关闭
        private static void ToggleSubDDisplay(bool toggle)
        {
            // The toggle's checked state picks the SubD look: true shows the limit surface and
            // false shows the control net. The toolbar button starts checked, so its first click
            // switches to the control net.
            if (!toggle)
            {

                Rhino.RhinoDoc.ActiveDoc.SubDAppearance = Rhino.Geometry.SubDComponentLocation.ControlNet;

            }
            else
            {

                Rhino.RhinoDoc.ActiveDoc.SubDAppearance = Rhino.Geometry.SubDComponentLocation.Surface;

            }
        }

        // 获取显示模式列表
        private static DisplayModeDescription[] RhinoDisplayModes()
        {
            // The order of this array defines the index that ChangeDisplayMode uses, and
            // RhinoDisplayModeNames lists names in the same order.
            DisplayModeDescription[] modes = DisplayModeDescription.GetDisplayModes();
            return modes;
        }

        private static List<string> RhinoDisplayModeNames()
        {
            List<string> modenames = new List<string>();
            // EnglishName is used, so the names stay the same whatever language Rhino is running
            // in.
            foreach (DisplayModeDescription d in RhinoDisplayModes())
                modenames.Add(d.EnglishName);
            return modenames;
        }

        // DisplayModeChanges
        private static void ChangeDisplayMode(int id)
        {
            // id is a position in the array returned by GetDisplayModes. The drop-down passes the
            // index of the clicked item, so item n applies the nth mode in Rhino's list, whatever
            // that item's own text says. An id at or past the array length throws.
            Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.DisplayMode = RhinoDisplayModes()[id];

        }

        // 日照
        private static void SunOnOff(bool toggle)
        {
            // The checked state of the sun button comes straight through as the sun's Enabled
            // flag.
            Rhino.RhinoDoc.ActiveDoc.Lights.Sun.Enabled = toggle;
        }

        // 將幾個功能模組化，便於後面使用
        private static List<IGH_DocumentObject> GrpObjs()
        {
            // Gathers the objects that the toolbar's show, hide, lock and unlock buttons act on.
            // For a selected group, the group's members are added but not the group itself. Any
            // other selected object is added directly. An object that is selected and also belongs
            // to a selected group appears twice; the callers only set flags, so the repeat does no
            // harm.
            var doc = Instances.ActiveCanvas.Document;
            var selectedObjects = new List<IGH_DocumentObject>();

            foreach (var obj in doc.Objects)
            {
                // Groups are recognised by their Name being "Group" and are then cast to GH_Group.
                // Members of a group that is not selected are still added if they are selected
                // themselves, since they are visited separately in the outer loop.
                if (obj.Name == "Group") // 检查是否为Group
                {
                    var group = (GH_Group)obj;
                    if (group.Attributes.Selected) // 检查Group是否被选中
                        selectedObjects.AddRange(group.Objects());
                }
                else if (obj.Attributes.Selected) // 检查组件本身是否被选中
                {
                    selectedObjects.Add(obj);
                }
            }
            return selectedObjects;
        }

        // 在隱藏狀態有增加disable或相反的問題，加入這個function解決
        private static void HideDisableState()
        {
            // Walks the same selection as the hide and lock actions and copies flags into the
            // public prevHidden and prevDisable fields. Each matching object overwrites the field,
            // so after the loop the field holds the flag of the last matching object in list
            // order, and keeps its old value when nothing matches.
            var comps = GrpObjs();
            foreach (var comp in comps)
            {
                if (comp != null)
                {
                    if (comp is IGH_PreviewObject previewableObject)
                    {
                        // The else-if means an object that supports preview only updates
                        // prevHidden, even if it can also be locked. prevDisable is only set by
                        // objects that cannot be previewed.
                        prevHidden = previewableObject.Hidden;
                    }
                    else if (comp is IGH_ActiveObject activeableObject)
                    {
                        prevDisable = activeableObject.Locked;
                    }
                }
            }
        }

        // 禁用
        private static void DisableComps(bool disable)
        {
            // Sets Locked on every selected object that can be locked and skips the rest. Locking
            // alone does not recompute; the unlock button schedules a solution afterwards.
            var comps = GrpObjs();
            foreach (var comp in comps)
            {
                if (comp != null && comp is IGH_ActiveObject activeableObject)
                {
                    activeableObject.Locked = disable; // true to disable & vice versa
                }
            }
        }

        // 隐藏/显示
        private static void HideComps(bool hidden)
        {
            // Sets Hidden on every selected object that has a preview, so only its Rhino viewport
            // preview changes. Objects without a preview are skipped.
            var comps = GrpObjs();
            foreach (var comp in comps)
            {
                if (comp != null && comp is IGH_PreviewObject previewableObject)
                {
                    previewableObject.Hidden = hidden;
                }
            }
        }

        private static void OpenCodeEditor()
        {
            MonacoEditorForm form = new MonacoEditorForm();
            form.Show();
        }

        /// <summary>
        /// Sets up every item, wires its events, fills canvasToolbar and adds New Document and Save
        /// GHX to the existing toolbar, then returns canvasToolbar so the caller can place it.
        /// </summary>
        public static ToolStrip addExtraButton()
        {
            // sizes
            int size = 32;
            // Starts the strip docked on top with the old toolbar's width and layout, at 32 px
            // high, which is the "horizontal" state that the direction button checks for.
            SetDock(DockStyle.Top, oldToolbar.Width, size, oldToolbar.LayoutStyle, true);

            #region Resources

            // resources

            // locking
            Image lock_ = Properties.Resources._lock;
            Image unlock_ = Properties.Resources.unlock;

            // onoff
            Image on_ = Properties.Resources.on;
            Image off_ = Properties.Resources.off;

            // undo/redo
            Image aundo = Properties.Resources.undo;
            Image aredo = Properties.Resources.redo;

            // recompute
            Image acomp = Properties.Resources.comp;

            // 刪除
            Image adel = Properties.Resources.del;

            // 刪除placeholders
            Image ahold = Properties.Resources.hold;

            // lockunlock
            Image lockCompsImage = Properties.Resources.cl;
            Image unlockCompsImage = Properties.Resources.cunl;

            // toggle subD
            Image subd = Properties.Resources.subdtog;

            // copy paste
            Image copy = Properties.Resources.copypaste;

            //new document
            Image newdoc = Properties.Resources.newdoc;

            // grasshopper & project point showhide
            Image showcom = Properties.Resources.show1;
            Image hidecom = Properties.Resources.hide1;

            // sunonoff
            Image sun = Properties.Resources.sun;

            // command
            Image acommand = Properties.Resources.cmd;

            // direction
            Image hdirec = Properties.Resources.harr;
            Image vdirec = Properties.Resources.varr;

            // save file
            Image ghx = Properties.Resources.ghxf;

            // 代码编辑器
            Image codem = Properties.Resources.codem;
            Image text = Properties.Resources.text;


            #endregion

            #region Buttons

            ////////////////////////////////////// 按钮属性 ////////////////////////////////////////

            // wireframe toggler
            displayModeButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            // The order of these ten items is the index order that the click handler passes to
            // ChangeDisplayMode.
            displayModeButton.DropDownItems.AddRange(new ToolStripItem[] {
            wireframeMenuItem,
            shadedMenuItem,
            renderedMenuItem,
            ghostedMenuItem,
            xRayMenuItem,
            technicalMenuItem,
            artisticMenuItem,
            penMenuItem,
            arcticMenuItem,
            raytracedMenuItem});

            displayModeButton.Image = Properties.Resources.wire;
            displayModeButton.ImageTransparentColor = Color.Magenta;
            displayModeButton.Size = new Size(32, 22);
            displayModeButton.ToolTipText = "Wireframe";

            // One shared handler is attached to each item. It marks the clicked item as the only
            // checked one, copies its image and text onto the split button so the button shows the
            // current mode, then applies the mode and redraws the active view.
            foreach (ToolStripMenuItem menuItem in displayModeButton.DropDownItems)
            {
                menuItem.Click += (s, e) =>
                {
                    if (s is ToolStripMenuItem clickedItem)
                    {
                        // 更新按钮外观
                        displayModeButton.Image = clickedItem.Image;
                        displayModeButton.ToolTipText = clickedItem.Text;
                        foreach (ToolStripMenuItem item in displayModeButton.DropDownItems)
                        {
                            item.Checked = (item == clickedItem);
                        }
                        // The item's index in the drop-down, not its text, picks the display mode.
                        // For example, "Shaded" at index 1 applies GetDisplayModes()[1].
                        int selectedIndex = displayModeButton.DropDownItems.IndexOf(clickedItem);
                        ChangeDisplayMode(selectedIndex);
                        Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
                    }
                };
            }

            wireframeMenuItem.Image = Properties.Resources.wire;
            wireframeMenuItem.Size = new Size(129, 22);
            wireframeMenuItem.Text = "Wireframe";

            shadedMenuItem.Image = Properties.Resources.shaded;
            shadedMenuItem.Size = new Size(129, 22);
            shadedMenuItem.Text = "Shaded";

            renderedMenuItem.Image = Properties.Resources.rendered;
            renderedMenuItem.Size = new Size(129, 22);
            renderedMenuItem.Text = "Rendered";

            ghostedMenuItem.Image = Properties.Resources.ghosted;
            ghostedMenuItem.Size = new Size(129, 22);
            ghostedMenuItem.Text = "Ghosted";

            xRayMenuItem.Image = Properties.Resources.xray;
            xRayMenuItem.Size = new Size(129, 22);
            xRayMenuItem.Text = "X-Ray";

            technicalMenuItem.Image = Properties.Resources.technical;
            technicalMenuItem.Size = new Size(129, 22);
            technicalMenuItem.Text = "Technical";

            artisticMenuItem.Image = Properties.Resources.artistic;
            artisticMenuItem.Size = new Size(129, 22);
            artisticMenuItem.Text = "Artistic";

            penMenuItem.Image = Properties.Resources.pen;
            penMenuItem.Size = new Size(129, 22);
            penMenuItem.Text = "Pen";

            arcticMenuItem.Image = Properties.Resources.arctic;
            arcticMenuItem.Size = new Size(129, 22);
            arcticMenuItem.Text = "Arctic";

            raytracedMenuItem.Image = Properties.Resources.raytraced;
            raytracedMenuItem.Size = new Size(129, 22);
            raytracedMenuItem.Text = "Raytraced";

            // unit setter
            unitButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            // Menu order must match Unit_list: millimetres is index 0 and yards is index 8.
            unitButton.DropDownItems.AddRange(new ToolStripItem[] {
            millimetersMenuItem,
            centimetersMenuItem,
            decimetersMenuItem,
            metersMenuItem,
            kilometersMenuItem,
            milesMenuItem,
            inchesMenuItem,
            feetMenuItem,
            yardsMenuItem});

            unitButton.Image = Properties.Resources.unit2;
            unitButton.ImageTransparentColor = Color.Magenta;
            unitButton.Size = new Size(32, 22);
            // The tooltip starts with the document's current unit, taken from the enum name, but
            // no menu item is checked until one is clicked.
            string unit = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem.ToString();
            unitButton.ToolTipText = "Unit: " + unit;

            foreach (ToolStripMenuItem menuItem in unitButton.DropDownItems)
            {
                menuItem.Click += (s, e) =>
                {
                    if (s is ToolStripMenuItem clickedItem)
                    {
                        // 更新按钮外观
                        unitButton.ToolTipText = "Unit: " + clickedItem.Text;
                        foreach (ToolStripMenuItem item in unitButton.DropDownItems)
                        {
                            item.Checked = (item == clickedItem);
                        }
                        // Example: clicking "m", which is index 3, calls AdjustModelUnitSystem
                        // with Unit_list[3], Meters, scaling the geometry only if enableScale is
                        // on at that moment.
                        int selectedIndex = unitButton.DropDownItems.IndexOf(clickedItem);
                        // enableScale is read at the time of the click, so toggling the scale
                        // label later does not undo or redo earlier unit changes.
                        Rhino.RhinoDoc.ActiveDoc.AdjustModelUnitSystem(Unit_list[selectedIndex], enableScale);
                        Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
                    }
                };
            }

            millimetersMenuItem.Size = new Size(96, 22);
            millimetersMenuItem.Text = "mm";

            centimetersMenuItem.Size = new Size(96, 22);
            centimetersMenuItem.Text = "cm";

            decimetersMenuItem.Size = new Size(96, 22);
            decimetersMenuItem.Text = "dm";

            metersMenuItem.Size = new Size(96, 22);
            metersMenuItem.Text = "m";

            kilometersMenuItem.Size = new Size(96, 22);
            kilometersMenuItem.Text = "km";

            milesMenuItem.Size = new Size(96, 22);
            milesMenuItem.Text = "mi";

            inchesMenuItem.Size = new Size(96, 22);
            inchesMenuItem.Text = "in";

            feetMenuItem.Size = new Size(96, 22);
            feetMenuItem.Text = "ft";

            yardsMenuItem.Size = new Size(96, 22);
            yardsMenuItem.Text = "yd";

            // tolerance setter
            toleranceButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            // The drop-down holds only the text box, so the tolerance is typed directly into the
            // menu.
            toleranceButton.DropDownItems.AddRange(new ToolStripItem[] {
                toleranceTextBox});

            toleranceButton.Image = Properties.Resources.tol;
            toleranceButton.ImageTransparentColor = Color.Magenta;
            toleranceButton.Size = new Size(32, 22);
            string tolerance = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance.ToString();
            toleranceButton.ToolTipText = "Tolerance: " + tolerance;

            toleranceTextBox.BorderStyle = BorderStyle.FixedSingle;
            toleranceTextBox.MaxLength = 10;
            toleranceTextBox.Size = new Size(100, 23);
            // The box and the tooltip are filled once, at setup. Tolerance changes made elsewhere
            // in Rhino do not show here until the box is edited.
            toleranceTextBox.Text = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance.ToString();

            // Filters keystrokes while the box has focus: digits and control keys such as
            // Backspace pass, and a '.' passes only if the box already has text and no dot yet.
            // Any other key is marked handled and so never reaches the text.
            toleranceTextBox.KeyPress += (s, e) =>
            {
                if (toleranceTextBox.Focused)
                {
                    // Example: with "0" in the box, '.' is accepted and gives "0."; a second '.'
                    // is then rejected, and a '.' typed into an empty box is rejected too.
                    if (e.KeyChar == '.' && toleranceTextBox.Text.Length > 0 && !toleranceTextBox.Text.Contains("."))
                    {
                        e.Handled = false;
                    }
                    else
                        e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
                }
            };

            // Runs when focus leaves the box. The tooltip always shows the typed text, but the
            // tolerance changes only if that text parses as a double; empty or unparseable text
            // leaves the document tolerance unchanged.
            toleranceTextBox.LostFocus += (s, e) =>
            {
                // show the text box content in the tooltip
                toleranceButton.ToolTipText = "Tolerance: " + toleranceTextBox.Text;

                // change tolerance
                if (double.TryParse(toleranceTextBox.Text, out double value))
                    Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance = value;
            };

            // Button Components
            ToolStripSeparator separator = new ToolStripSeparator() { Margin = new Padding(2, 0, 2, 0), Size = new Size(6, 40) };
            // Each separator is a separate instance because a ToolStripItem can have only one
            // owner, and adding the same instance again would just move it.
            ToolStripSeparator separator2 = new ToolStripSeparator() { Margin = new Padding(2, 0, 2, 0), Size = new Size(6, 40) };
            ToolStripSeparator separator3 = new ToolStripSeparator() { Margin = new Padding(2, 0, 2, 0), Size = new Size(6, 40) };
            ToolStripSeparator separator4 = new ToolStripSeparator() { Margin = new Padding(2, 0, 2, 0), Size = new Size(6, 40) };
            ToolStripSeparator separator5 = new ToolStripSeparator() { Margin = new Padding(2, 0, 2, 0), Size = new Size(6, 40) };
            ToolStripSeparator separator6 = new ToolStripSeparator() { Margin = new Padding(2, 0, 2, 0), Size = new Size(6, 40) };
            ToolStripSeparator separator7 = new ToolStripSeparator() { Margin = new Padding(2, 0, 2, 0), Size = new Size(6, 40) };
            // This button and Save GHX go onto the existing editor toolbar near the end of this
            // method; the other buttons go onto canvasToolbar.
            ToolStripButton newdocument = new ToolStripButton(newdoc) { Name = "New Document", ToolTipText = "New Document" };

            ToolStripButton saveGhx = new ToolStripButton(ghx) { Name = "Save GHX", ToolTipText = "Save GHX" };
            // Its tooltip stays "Disable Solver" for its whole life, so the click handler toggles
            // on the solver state alone.
            ToolStripButton disable = new ToolStripButton(unlock_) { ToolTipText = "Disable Solver" };
            ToolStripButton undo = new ToolStripButton(aundo) { ToolTipText = "Undo" };
            ToolStripButton redo = new ToolStripButton(aredo) { ToolTipText = "Redo" };
            ToolStripButton recomp = new ToolStripButton(acomp) { ToolTipText = "Recompute" };
            ToolStripButton delete = new ToolStripButton(adel) { ToolTipText = "Delete" };
            ToolStripButton @lock = new ToolStripButton(lockCompsImage) { ToolTipText = "Lock" };
            ToolStripButton unlock = new ToolStripButton(unlockCompsImage) { ToolTipText = "Unlock" };
            ToolStripButton deletePlaceholders = new ToolStripButton(ahold) { ToolTipText = "Del Placeholders" };
            ToolStripButton copypaste = new ToolStripButton(copy) { ToolTipText = "Copy Paste" };
            ToolStripButton show = new ToolStripButton(showcom) { ToolTipText = "Show" };
            ToolStripButton hide = new ToolStripButton(hidecom) { ToolTipText = "Hide" };
            ToolStripButton subdToggle = new ToolStripButton(subd) { ToolTipText = "Toggle SubD Display" };

            ToolStripComboBox displaymode = new ToolStripComboBox() { ToolTipText = "Display Mode" };
            ToolStripButton sunonoff = new ToolStripButton(sun) { ToolTipText = "Sun On/Off" };
            ToolStripButton direction = new ToolStripButton(vdirec);


            // 编辑器
            ToolStripButton openCodeEditor = new ToolStripButton(codem) { ToolTipText = "Open Monaco CodeEditor" };
            ToolStripButton opentext = new ToolStripButton(text) { ToolTipText = "Open Text Editor" };

            // sun buttons
            sunonoff.Checked = false;
            // With CheckOnClick, the Checked state flips before the Click handler runs, so the
            // handler receives the new state. The first click turns the sun on.
            sunonoff.CheckOnClick = true;

            ///////////////// 打开代码编辑器
            openCodeEditor.Click += (s, e) =>
            {
                // Uses one shared instance, so repeated clicks reuse the same window instead of
                // opening new ones. A hidden form is set up and shown again; a visible one is only
                // brought forward.
                MonacoEditorForm form = MonacoEditorForm.Instance;

                if (!form.Visible)  // 如果表单尚未显示
                {
                    // 改变标题
                    form.Text = "Monaco Code Editor";

                    // 改变大小
                    form.Size = new Size(600, 800);
                    form.StartPosition = FormStartPosition.CenterScreen;
                    // Showing it with the canvas as owner ties the window to the Grasshopper
                    // editor, so it stays in front of the editor.
                    form.Show(Instances.ActiveCanvas); // 当前显示
                }
                else
                {
                    // 如果已经显示，只需要将其置于前景
                    form.BringToFront();
                }
            };

            ///////////////// 打开简单文本编辑器
            opentext.Click += (s, e) =>
            {
                // Same show-or-bring-to-front pattern as the Monaco editor button, using the text
                // editor's shared instance.
                TextEditorForm form = TextEditorForm.Instance;

                if (!form.Visible)  // 如果表单尚未显示
                {
                    // 改变标题
                    form.Text = "Text Editor";

                    // 改变大小
                    form.Size = new Size(600, 800);
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.Show(Instances.ActiveCanvas); // 当前显示
                }
                else
                {
                    // 如果已经显示，只需要将其置于前景
                    form.BringToFront();
                }
            };
            // 保存成ghx
            saveGhx.Click += (s, e) =>
            {
                // Errors during the save are reported by SaveGHX itself in a message box.
                SaveGHX();

            };


            // click events
            // sun onoff
            sunonoff.Click += (s, e) =>
            {
                // Checked already holds the new state here because CheckOnClick flips it first.
                SunOnOff(sunonoff.Checked);
            };

            // SubD Toggle
            subdToggle.Checked = true;
            // Checked starts true to match the surface view that ToggleSubDDisplay(true) selects.
            subdToggle.CheckOnClick = true;
            subdToggle.Click += (s, e) =>
            {
                ToggleSubDDisplay(subdToggle.Checked);
            };

            // hide/showgrasshopper comps 
            show.Click += (s, e) =>
            {
                // The flags are copied before they are changed, so prevHidden holds the state from
                // before this click.
                HideDisableState();
                HideComps(false);
                Instances.RedrawCanvas();
            };

            hide.Click += (s, e) =>
            {
                HideDisableState();
                HideComps(true);
                Instances.RedrawCanvas();
            };

            // lock
            @lock.Click += (s, e) =>
            {
                // Locking only redraws the canvas, while unlocking also schedules a solution, so
                // that the objects that were just enabled compute again.
                HideDisableState();
                DisableComps(true);
                Instances.RedrawCanvas();
            };

            // unlock
            unlock.Click += (s, e) =>
            {
                // The 10 ms scheduled solution recomputes the document after the selected objects
                // are unlocked.
                HideDisableState();
                DisableComps(false);

                // 調用GH重新送出解Solution ScheduleSolution(); 
                Instances.ActiveCanvas.Document.ScheduleSolution(10);
            };

            // disable solver
            disable.Click += (s, e) =>
            {
                // Each click flips GH_Document.EnableSolutions and swaps the icon: the lock image
                // while solving is off and the unlock image while it is on. The tooltip check
                // always passes, since the tooltip never changes.
                if (GH_Document.EnableSolutions)
                {
                    if (disable.ToolTipText == "Disable Solver")
                    {
                        GH_Document.EnableSolutions = false;
                        disable.Image = lock_;
                    }
                }
                else
                {
                    if (!GH_Document.EnableSolutions)
                    {
                        if (disable.ToolTipText == "Disable Solver")
                        {
                            GH_Document.EnableSolutions = true;
                            disable.Image = unlock_;
                        }
                    }
                }
            };

            // undo
            undo.Click += (s, e) =>
            {
                var doc = Instances.ActiveCanvas.Document;
                if (doc == null)
                {
                    return;
                }

                // Undo runs only when the undo server has steps, so clicking with an empty history
                // does nothing. The canvas is redrawn to show the restored state.
                int undoCount = Instances.ActiveCanvas.Document.UndoServer.UndoCount;
                if (undoCount > 0)
                {
                    Instances.ActiveCanvas.Document.Undo();
                    Instances.RedrawCanvas();
                }
            };

            // redo
            redo.Click += (s, e) =>
            {
                var doc = Instances.ActiveCanvas.Document;
                if (doc == null)
                {
                    return;
                }

                // Same guard as undo, using the redo count.
                int redoCount = Instances.ActiveCanvas.Document.UndoServer.RedoCount;
                if (redoCount > 0)
                {
                    Instances.ActiveCanvas.Document.Redo();
                    Instances.RedrawCanvas();
                }
            };

            // recompute
            recomp.Click += (s, e) =>
            {
                Recompute();
            };

            // delete
            delete.Click += (s, e) =>
            {
                delPress();
            };

            // new document
            newdocument.Click += (s, e) =>
            {
                // Add a new document
                var d = Instances.DocumentServer.AddNewDocument();
                // Show it on the canvas
                Instances.ActiveCanvas.Document = d;
            };

            // copypaste
            copypaste.Click += (s, e) =>
            {
                // A normal click copies the selection.
                Copy();
            };

            // Releasing the right mouse button on the same button pastes, so one button covers
            // both copy and paste.
            copypaste.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                    Paste();
            };

            // delete ugly placeholders
            deletePlaceholders.Click += (s, e) =>
            {
                delPlaceholders();
            };

            // display mode
            displaymode.Items.AddRange(RhinoDisplayModeNames().ToArray());
            displaymode.DropDownStyle = ComboBoxStyle.DropDownList;
            displaymode.FlatStyle = FlatStyle.Standard;

            displaymode.SelectedIndex = 0;
            displaymode.SelectedIndexChanged += (s, e) =>
            {
                ChangeDisplayMode(displaymode.SelectedIndex);
                Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
            };

            // Input
            ToolStripTextBox toleranceInput = new ToolStripTextBox()
            {
                ToolTipText = "Tolerance",
                AutoSize = false,
                BorderStyle = BorderStyle.FixedSingle,
                Width = canvasToolbar.Height * 2,
                Padding = new Padding(6, 0, 0, 0),
                MaxLength = 8
            };
            toleranceInput.Text = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance.ToString();

            // Checkbox
            ToolStripLabel enableScaleLabel = new ToolStripLabel(off_);
            // Works as a checkbox: each click swaps the on and off image and flips enableScale,
            // which the unit menu reads on its next change.
            enableScaleLabel.Name = "Enable Scale";
            enableScaleLabel.Size = new Size(canvasToolbar.Height, canvasToolbar.Height);

            // Combobox
            ToolStripComboBox unitCombo = new ToolStripComboBox("_comb")
            {
                AutoSize = false,
                FlatStyle = FlatStyle.Standard,
                Width = canvasToolbar.Height * 2
            };
            unitCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (string unitName in Unit_string)
            {
                unitCombo.Items.Add(unitName);
            }
            unitCombo.SelectedIndex = 0;

            // change toolbar direction
            direction.Click += (s, e) =>
            {
                // The strip counts as horizontal when its layout matches the old toolbar's.
                // Switching docks it on the left as a vertical stack; otherwise it goes back to
                // the top.
                if (canvasToolbar.LayoutStyle == oldToolbar.LayoutStyle) // 更改 CanvasToolBar 的方位
                {

                    // Example: with size 32, the vertical strip is 42 px wide and as tall as the
                    // active canvas. The icon then switches to show the opposite direction as the
                    // next action.
                    SetDock(DockStyle.Left, size + 10, Instances.ActiveCanvas.Height, ToolStripLayoutStyle.VerticalStackWithOverflow, false);

                    // change buttons
                    direction.Image = hdirec;
                }
                else if (canvasToolbar.LayoutStyle == ToolStripLayoutStyle.VerticalStackWithOverflow)
                {
                    SetDock(DockStyle.Top, oldToolbar.Width, size, oldToolbar.LayoutStyle, true);
                    direction.Image = vdirec;
                };
            };

            // checkbox
            enableScaleLabel.Click += (s, e) =>
            {
                // The else-if turns the label into a two-state toggle: off goes to on and on goes
                // to off.
                if (!enableScale)
                {
                    enableScaleLabel.Image = on_;
                    enableScale = true;
                }
                else if (enableScale)
                {
                    enableScaleLabel.Image = off_;
                    enableScale = false;
                }
            };

            // unit
            unitCombo.SelectedIndexChanged += (s, e) =>
            {
                Rhino.RhinoDoc.ActiveDoc.AdjustModelUnitSystem(Unit_list[unitCombo.SelectedIndex], enableScale);
                Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
            };

            // tolerance
            toleranceInput.KeyPress += (s, e) =>
            {
                if (toleranceInput.Focused)
                {
                    if (e.KeyChar == '.' && toleranceInput.Text.Length > 0 && !toleranceInput.Text.Contains("."))
                    {
                        e.Handled = false;
                    }
                    else e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
                }
            };

            toleranceInput.LostFocus += (s, e) =>
            {
                if (double.TryParse(toleranceInput.Text, out double value))
                    Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance = value;
            };

            // Command
            command.ImageScaling = ToolStripItemImageScaling.SizeToFit;
            // SizeToFit scales the icon to the button size instead of drawing it at its natural
            // size.
            command.ToolTipText = "Rhino Command";
            command.Image = acommand;

            // RCP
            rcp.Image = Properties.Resources.rcp;
            rcp.ImageScaling = ToolStripItemImageScaling.SizeToFit;
            rcp.ToolTipText = "RCP Panel";
            // RCP starts unchecked and disabled; the DocumentChanged handler below enables it once
            // the canvas has a document.
            rcp.Checked = false;
            rcp.Enabled = false;

            // Whenever the canvas switches documents, RCP is enabled if a document is present. If
            // there is none, RCP is disabled and also unchecked, so it cannot stay checked with
            // nothing to act on.
            Instances.ActiveCanvas.DocumentChanged += (s, e) =>
            {
                if (Instances.ActiveCanvas.Document != null) rcp.Enabled = true;
                else
                {
                    rcp.Enabled = false;
                    rcp.Checked = false;
                };
            };
            #endregion

            #region Time
            // A separate separator instance for the time section, since separators cannot be
            // shared between positions.
            ToolStripSeparator separator8 = new ToolStripSeparator() { Margin = new Padding(2, 0, 2, 0), Size = new Size(6, 40) };
            Image time1_ = Properties.Resources.time1;
            Image time2_ = Properties.Resources.time2;

            // Time
            timebtn = new ToolStripSplitButton();
            timeonly = new ToolStripMenuItem();
            shortdate = new ToolStripMenuItem();
            longdate = new ToolStripMenuItem();

            // A split button: its main part toggles the clock display, and its arrow opens the
            // three format items.
            timebtn.DisplayStyle = ToolStripItemDisplayStyle.Image;
            timebtn.DropDownItems.AddRange(new ToolStripItem[] {
            timeonly,
            shortdate,
            longdate});
            timebtn.Image = time2_;
            timebtn.ImageTransparentColor = Color.Magenta;
            timebtn.Name = "timebtn";
            timebtn.Text = "toolStripSplitButton1";
            timebtn.ToolTipText = "Date & Time";

            timebtn.ImageScaling = ToolStripItemImageScaling.SizeToFit;
            timebtn.ToolTipText = "Time Label";

            // "Time" is the default format, so exactly one item is checked from the start.
            timeonly.Checked = true;
            timeonly.CheckOnClick = true;
            timeonly.CheckState = CheckState.Checked;
            timeonly.DisplayStyle = ToolStripItemDisplayStyle.Text;
            timeonly.Name = "timeonly";
            timeonly.Size = new Size(180, 32);
            timeonly.Text = "Time";

            shortdate.CheckOnClick = true;
            shortdate.DisplayStyle = ToolStripItemDisplayStyle.Text;
            shortdate.Name = "shortdate";
            shortdate.Size = new Size(180, 32);
            shortdate.Text = "Short Date Time";

            longdate.CheckOnClick = true;
            longdate.DisplayStyle = ToolStripItemDisplayStyle.Text;
            longdate.Name = "longdate";
            longdate.Size = new Size(180, 32);
            longdate.Text = "Long Date Time";

            // Clicking the main part of the button shows the clock panel and starts its timer, or
            // stops the timer and hides the panel. The icon changes to reflect which state it is
            // in.
            timebtn.ButtonClick += (s, e) =>
            {
                if (!DateTimePanel.timenow.Visible) // 如果表单尚未显示
                {
                    DateTimePanel.timer.Start();
                    DateTimePanel.timenow.Show(); // 显示表单
                    timebtn.Image = time1_;
                }
                else
                {

                    DateTimePanel.timer.Stop();
                    DateTimePanel.timenow.Hide();
                    timebtn.Image = time2_;
                };
            };

            // These three handlers make the items behave like radio buttons. CheckOnClick flips
            // the clicked item first, then its handler sets it back to checked and clears the
            // other two. So clicking the item that is already checked leaves it checked, and
            // exactly one item stays checked.
            timeonly.Click += (s, e) =>
            {
                timeonly.Checked = true;
                shortdate.Checked = false;
                longdate.Checked = false;
            };
            shortdate.Click += (s, e) =>
            {
                timeonly.Checked = false;
                shortdate.Checked = true;
                longdate.Checked = false;
            };
            longdate.Click += (s, e) =>
            {
                timeonly.Checked = false;
                shortdate.Checked = false;
                longdate.Checked = true;

            };
            #endregion

            #region Insert buttons in Toolbar
            // The first four items are inserted at indices 0 to 3, so they always lead the strip;
            // everything after them is appended in order with Add.
            canvasToolbar.Items.Insert(0, direction);
            canvasToolbar.Items.Insert(1, separator);
            canvasToolbar.Items.Insert(2, command);
            canvasToolbar.Items.Insert(3, rcp);

            // The remaining order, left to right or top to bottom: editors, edit actions, lock and
            // visibility, SubD and sun, display mode, then tolerance, unit and scale, then the
            // clock.
            canvasToolbar.Items.Add(separator2);

            canvasToolbar.Items.Add(openCodeEditor);

            canvasToolbar.Items.Add(opentext);

            canvasToolbar.Items.Add(separator3);

            canvasToolbar.Items.Add(undo);
            canvasToolbar.Items.Add(redo);
            canvasToolbar.Items.Add(copypaste);
            canvasToolbar.Items.Add(delete);
            canvasToolbar.Items.Add(recomp);
            canvasToolbar.Items.Add(disable);
            canvasToolbar.Items.Add(deletePlaceholders);
            canvasToolbar.Items.Add(separator4);
            canvasToolbar.Items.Add(@lock);
            canvasToolbar.Items.Add(unlock);
            canvasToolbar.Items.Add(hide);
            canvasToolbar.Items.Add(show);
            canvasToolbar.Items.Add(separator5);
            canvasToolbar.Items.Add(subdToggle);
            canvasToolbar.Items.Add(sunonoff);
            canvasToolbar.Items.Add(separator6);
            canvasToolbar.Items.Add(displayModeButton);
            canvasToolbar.Items.Add(separator7);
            canvasToolbar.Items.Add(toleranceButton);
            canvasToolbar.Items.Add(unitButton);
            canvasToolbar.Items.Add(enableScaleLabel);

            // add a separator
            canvasToolbar.Items.Add(separator8);
            canvasToolbar.Items.Add(timebtn);

            // ghx
            oldToolbar.Items.Insert(0, newdocument);
            // Index 3 is counted after New Document has been inserted at 0. Save GHX therefore
            // ends up fourth on the existing toolbar, with New Document first and two of the
            // toolbar's original items between them.
            oldToolbar.Items.Insert(3, saveGhx);
            #endregion

            // Placing the returned strip in the editor is left to the caller.
            return canvasToolbar;
        }

        // Set dock method
        internal static void SetDock(DockStyle dockStyle, int width, int height, ToolStripLayoutStyle layoutStyle, bool check)
        {
            // AutoSize is turned off first so that the explicit width and height below stay as set
            // instead of being recalculated from the items.
            canvasToolbar.AutoSize = false;
            canvasToolbar.Dock = dockStyle;
            canvasToolbar.Width = width;
            canvasToolbar.Height = height;
            canvasToolbar.GripStyle = ToolStripGripStyle.Hidden;
            canvasToolbar.LayoutStyle = layoutStyle;
            // Icons are scaled to 24 by 24 whatever the strip's size, so in the 32 px strip each
            // button has some margin around its icon.
            canvasToolbar.ImageScalingSize = new Size(24, 24);
        }

    }
}
