/*
 * Tests the buttons the plugin adds to the Grasshopper canvas toolbar, and their effects on the
 * Grasshopper document, the solver and the active Rhino document. Most tests run their whole body
 * in one host.Ui call: they click a button found by Host.Button and then check state directly.
 * Tests that need known content first call host.NewDocument. From the assertions, that document
 * holds four objects nicknamed TE, MC, Missing and Group. Every test shares one host and one Rhino
 * document. Toggles are therefore clicked twice, or undone in a finally block, so later tests
 * start from the same settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.RemotePanel;
using Grasshopper.Kernel;
using Rhino;
using Xunit;

namespace ExtraButtons.Tests
{
    [Collection("host")]
    public class ToolbarTests
    {
        readonly Host host;
        public ToolbarTests(Host host) { this.host = host; }

        [Fact]
        public void LoadingAddsToolbarPanelCommandBoxAndClock() => host.Ui(() =>
        {
            var editor = Instances.DocumentEditor;
            // The editor's first control holds the plugin toolbar, the remote control panel and,
            // at index 1, the Grasshopper toolbar.
            var container = editor.Controls[0];
            Assert.Contains(ExtraButton.canvasToolbar, container.Controls.Cast<Control>());
            // At start the remote control panel, the command box and the clock are all hidden.
            Assert.False(container.Controls.OfType<RemoteControlPanel>().Single().Visible);
            var canvas = Instances.ActiveCanvas;
            Assert.False(canvas.Controls.OfType<TextBox>().Single(t => t.Name == "Rhino_commandline").Visible);
            Assert.Contains(DateTimePanel.timenow, canvas.Controls.Cast<Control>());
            Assert.False(DateTimePanel.timenow.Visible);
            var ghToolbar = (ToolStrip)container.Controls[1];
            // Checks the order of the Grasshopper toolbar: New Document at index 0 and Save GHX at
            // index 3.
            Assert.Equal("New Document", ghToolbar.Items[0].Name);
            Assert.Equal("Save GHX", ghToolbar.Items[3].Name);
            // DisableSolverInfo reports "Extra buttons" as both its name and its description.
            var info = new DisableSolverInfo();
            Assert.Equal("Extra buttons", info.Name);
            Assert.Equal("Extra buttons", info.Description);
        });

        [Fact]
        public void DirectionButtonMovesToolbarLeftAndBack() => host.Ui(() =>
        {
            // The first toolbar item moves the dock between Top and Left; docking on the left also
            // switches the layout to a vertical stack.
            var direction = ExtraButton.canvasToolbar.Items[0];
            direction.PerformClick();
            Assert.Equal(DockStyle.Left, ExtraButton.canvasToolbar.Dock);
            Assert.Equal(ToolStripLayoutStyle.VerticalStackWithOverflow, ExtraButton.canvasToolbar.LayoutStyle);
            direction.PerformClick();
            Assert.Equal(DockStyle.Top, ExtraButton.canvasToolbar.Dock);
        });

        [Fact]
        public void CommandBoxCapitalisesSuggestsRunsAndCancels() => host.Ui(() =>
        {
            // The command box is the canvas TextBox named Rhino_commandline.
            var box = Instances.ActiveCanvas.Controls.OfType<TextBox>().Single(t => t.Name == "Rhino_commandline");
            var history = RhinoDoc.ActiveDoc.CommandHistory;
            Host.Button("Rhino Command").PerformClick();
            Assert.True(box.Visible);
            // The box's autocomplete list offers command names such as Line.
            Assert.Contains("Line", box.AutoCompleteCustomSource.Cast<string>());
            box.Focus();
            // Typing "line" is capitalised to "Line", with the caret left at 4, just after the
            // last letter.
            Host.Type(box, "line");
            Assert.Equal("Line", box.Text);
            Assert.Equal(4, box.SelectionStart);
            // Return runs the command and clears the box, and the last two history entries become
            // "keys: Line" then "script: Line".
            Host.Key(box, Keys.Return);
            Assert.Equal("", box.Text);
            Assert.Equal(new[] { "keys: Line", "script: Line" }, history.Skip(history.Count - 2));
            Host.Type(box, "ci");
            // Escape throws away the partial "ci", and the last history entry becomes "script:
            // (cancel)".
            Host.Key(box, Keys.Escape);
            Assert.Equal("", box.Text);
            Assert.Equal("script: (cancel)", history.Last());
            Host.Button("Rhino Command").PerformClick();
            Assert.False(box.Visible);
        });

        [Fact]
        public void RcpPanelShowsAndTakesWidthsFrom200To500() => host.Ui(() =>
        {
            var panel = Instances.DocumentEditor.Controls[0].Controls.OfType<RemoteControlPanel>().Single();
            // The panel's second control is its strip. Item 0 toggles edit mode, which shows the
            // width box in place of the "RCP Panel" label.
            var strip = (ToolStrip)panel.Controls[1];
            var edit = strip.Items[0];
            var width = strip.Items.OfType<ToolStripTextBox>().Single();
            Assert.True(ExtraButton.rcp.Enabled);
            ExtraButton.rcp.PerformClick();
            Assert.True(panel.Visible && ExtraButton.rcp.Checked);
            edit.PerformClick();
            Assert.True(width.Visible);
            Assert.False(strip.Items.OfType<ToolStripLabel>().Single(l => l.Text == "RCP Panel").Visible);
            width.Focus();
            width.Text = "";
            // The box keeps only digits: "4x5.0" drops the x and the dot and becomes "450".
            Host.Type(width.TextBox, "4x5.0");
            Assert.Equal("450", width.Text);
            // The width is applied on the key-up of Return. 450 lies inside 200 to 500 and is
            // accepted, but 150 is below the range and leaves the width at 450.
            Host.Key(width.TextBox, Keys.Return, "OnKeyUp");
            Assert.Equal(450, panel.Width);
            width.Text = "150";
            Host.Key(width.TextBox, Keys.Return, "OnKeyUp");
            Assert.Equal(450, panel.Width);
            edit.PerformClick();
            Assert.False(width.Visible);
            ExtraButton.rcp.PerformClick();
            Assert.False(panel.Visible);

            var doc = Instances.ActiveCanvas.Document;
            // The panel button is enabled only while the canvas has a document, and it comes back
            // on when the document is restored.
            Instances.ActiveCanvas.Document = null;
            Assert.False(ExtraButton.rcp.Enabled);
            Instances.ActiveCanvas.Document = doc;
            Assert.True(ExtraButton.rcp.Enabled);
        });

        [Fact]
        public void UndoAndRedoFollowTheDocumentHistory()
        {
            var doc = host.NewDocument();
            host.Ui(() =>
            {
                // Undo on the new document leaves all four objects. Deleting the selected Missing
                // placeholder records a step, so undo brings the count back from 3 to 4 and redo
                // takes it to 3 again.
                Host.Button("Undo").PerformClick();
                Assert.Equal(4, doc.Objects.Count);
                Host.Select(doc, "Missing");
                Host.Button("Delete").PerformClick();
                Assert.Equal(3, doc.Objects.Count);
                Host.Button("Undo").PerformClick();
                Assert.Equal(4, doc.Objects.Count);
                Host.Button("Redo").PerformClick();
                Assert.Equal(3, doc.Objects.Count);
            });
        }

        [Fact]
        public void CopyPasteDeleteAndRecomputeRunOnlyWithTheSolverOn()
        {
            var doc = host.NewDocument();
            host.Ui(() =>
            {
                var copyPaste = Host.Button("Copy Paste");
                Host.Select(doc, "TE");
                // A click followed by a right mouse-up on the same button gives a second TE, and
                // Delete removes the selected copy.
                copyPaste.PerformClick();
                Host.Raise(copyPaste, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
                Assert.Equal(2, doc.Objects.Count(o => o.NickName == "TE"));
                Host.Button("Delete").PerformClick();
                Assert.Single(doc.Objects, o => o.NickName == "TE");
                int solutions = doc.SolutionCount;
                Host.Button("Recompute").PerformClick();
                // Each Recompute adds exactly one to the document's solution count.
                Assert.Equal(solutions + 1, doc.SolutionCount);

                // While the solver is disabled, paste, delete and recompute change nothing: one TE
                // remains and the count stays put.
                Host.Button("Disable Solver").PerformClick();
                try
                {
                    Host.Select(doc, "TE");
                    Host.Raise(copyPaste, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
                    Host.Button("Delete").PerformClick();
                    Host.Button("Recompute").PerformClick();
                    Assert.Single(doc.Objects, o => o.NickName == "TE");
                    Assert.Equal(solutions + 1, doc.SolutionCount);
                }
                finally
                {
                    // Turns the solver back on even when an assertion fails, so later tests don't
                    // run with solutions off.
                    Host.Button("Disable Solver").PerformClick();
                }
            });
        }

        [Fact]
        public void DisableSolverFlipsSolutionsAndIcon() => host.Ui(() =>
        {
            // The button switches GH_Document.EnableSolutions and swaps its image, and a second
            // click brings back the same image object.
            var button = Host.Button("Disable Solver");
            var icon = button.Image;
            button.PerformClick();
            Assert.False(GH_Document.EnableSolutions);
            Assert.NotSame(icon, button.Image);
            button.PerformClick();
            Assert.True(GH_Document.EnableSolutions);
            Assert.Same(icon, button.Image);
        });

        [Fact]
        public void DelPlaceholdersRemovesThem()
        {
            var doc = host.NewDocument();
            host.Ui(() => Host.Button("Del Placeholders").PerformClick());
            // The removal is awaited rather than checked at once; only Missing goes, leaving 3 of
            // the 4 objects.
            host.WaitFor(() => doc.Objects.Count == 3);
            Assert.DoesNotContain(doc.Objects, o => o.NickName == "Missing");
        }

        [Fact]
        public void LockUnlockHideShowActOnTheSelectionAndGroupMembers()
        {
            var doc = host.NewDocument();
            var code = (GH_Component)Host.Find(doc, "MC");
            var text = (GH_Component)Host.Find(doc, "TE");
            host.Ui(() =>
            {
                // Locking with the group selected locks its member MC but not TE. A locked MC
                // gives no output data after a new solution.
                Host.Select(doc, "Group");
                Host.Button("Lock").PerformClick();
                Assert.True(code.Locked);
                Assert.False(text.Locked);
                doc.NewSolution(false);
                Assert.Null(code.Outputs[0].Data);
                Host.Button("Unlock").PerformClick();
                Assert.False(code.Locked);
                // Hide and Show act only on the selected TE, leaving MC visible.
                Host.Select(doc, "TE");
                Host.Button("Hide").PerformClick();
                Assert.True(text.Hidden);
                Assert.False(code.Hidden);
                Host.Button("Show").PerformClick();
                Assert.False(text.Hidden);
            });
            // After unlocking, MC produces its waiting text again; the wait runs outside the Ui
            // call.
            host.WaitFor(() => (string)code.Outputs[0].Data == "Waiting for data...");
        }

        [Fact]
        public void SubDSunDisplayModeUnitsAndToleranceChangeTheRhinoDocument() => host.Ui(() =>
        {
            var rhino = RhinoDoc.ActiveDoc;
            // Each pair of clicks switches SubD display from ControlNet to Surface and the sun on
            // then off, leaving the Rhino document as it was.
            Host.Button("Toggle SubD Display").PerformClick();
            Assert.Equal(Rhino.Geometry.SubDComponentLocation.ControlNet, rhino.SubDAppearance);
            Host.Button("Toggle SubD Display").PerformClick();
            Assert.Equal(Rhino.Geometry.SubDComponentLocation.Surface, rhino.SubDAppearance);

            Host.Button("Sun On/Off").PerformClick();
            Assert.True(rhino.Lights.Sun.Enabled);
            Host.Button("Sun On/Off").PerformClick();
            Assert.False(rhino.Lights.Sun.Enabled);

            // The display-mode split button is found by the name of its first mode. Picking
            // Ghosted sets the active viewport's mode and copies that item's image onto the
            // button.
            var modes = (ToolStripSplitButton)Host.Button("Wireframe");
            var ghosted = modes.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Ghosted");
            ghosted.PerformClick();
            Assert.Equal("Ghosted", rhino.Views.ActiveView.ActiveViewport.DisplayMode.EnglishName);
            Assert.Same(ghosted.Image, modes.Image);
            modes.DropDownItems[0].PerformClick();
            Assert.Equal("Wireframe", rhino.Views.ActiveView.ActiveViewport.DisplayMode.EnglishName);
        });

        [Fact]
        public void UnitsChangeAndScaleOnlyWithEnableScale() => host.Ui(() =>
        {
            var rhino = RhinoDoc.ActiveDoc;
            // The units button is the item whose tooltip starts with "Unit: ". Its item 0 is
            // millimetres and item 1 centimetres, as the later checks show.
            var units = (ToolStripSplitButton)ExtraButton.canvasToolbar.Items.Cast<ToolStripItem>().Single(i => i.ToolTipText?.StartsWith("Unit: ") == true);
            var scale = Host.Button("Enable Scale");
            units.DropDownItems[0].PerformClick();
            double size = rhino.ModelSize;
            // With Enable Scale off, a change from mm to cm keeps ModelSize as it was.
            units.DropDownItems[1].PerformClick();
            Assert.Equal(UnitSystem.Centimeters, rhino.ModelUnitSystem);
            Assert.Equal(size, rhino.ModelSize);
            // With scaling on, the change from cm back to mm multiplies ModelSize by 10, compared
            // to 6 decimal places. Scaling is then switched off again.
            scale.PerformClick();
            units.DropDownItems[0].PerformClick();
            scale.PerformClick();
            Assert.Equal(UnitSystem.Millimeters, rhino.ModelUnitSystem);
            Assert.Equal(size * 10, rhino.ModelSize, 6);
            Assert.Equal("Unit: mm", units.ToolTipText);
        });

        [Fact]
        public void ToleranceBoxTakesDigitsAndOneDot() => host.Ui(() =>
        {
            // The tolerance box is the first dropdown item of the button whose tooltip starts with
            // "Tolerance: ".
            var split = (ToolStripSplitButton)ExtraButton.canvasToolbar.Items.Cast<ToolStripItem>().Single(i => i.ToolTipText?.StartsWith("Tolerance: ") == true);
            var box = (ToolStripTextBox)split.DropDownItems[0];
            split.ShowDropDown();
            box.Focus();
            box.Text = "";
            // Typing ".0.0a5.1" gives "0.051". The leading dot is rejected, and the first dot
            // after a digit is kept. The letter a and the second dot are rejected.
            Host.Type(box.TextBox, ".0.0a5.1");
            Assert.Equal("0.051", box.Text);
            // Moving focus away and closing the dropdown applies the value to the document's
            // absolute tolerance.
            Instances.ActiveCanvas.Focus();
            split.HideDropDown();
            host.WaitFor(() => RhinoDoc.ActiveDoc.ModelAbsoluteTolerance == 0.051, 5);
        });

        [Fact]
        public void ClockLabelTicksInTheChosenFormat()
        {
            var time = (ToolStripSplitButton)Host.Button("Time Label");
            // The button part shows the clock, and its text must be a single non-empty line.
            host.Ui(() => time.PerformButtonClick());
            host.WaitFor(() => DateTimePanel.timenow.Visible && DateTimePanel.timenow.Text.Trim() != "");
            Assert.DoesNotContain("\n", host.Ui(() => DateTimePanel.timenow.Text));
            // Dropdown item 2 picks a format that includes the long date, while item 0 brings back
            // the first format.
            host.Ui(() => time.DropDownItems[2].PerformClick());
            host.WaitFor(() => DateTimePanel.timenow.Text.Contains(DateTime.Now.ToLongDateString()));
            host.Ui(() => time.DropDownItems[0].PerformClick());
            // A second button click hides the clock and stops its timer.
            host.Ui(() => time.PerformButtonClick());
            Assert.False(host.Ui(() => DateTimePanel.timenow.Visible || DateTimePanel.timer.Enabled));
        }

        [Fact]
        public void NewDocumentIsShownEmpty() => host.Ui(() =>
        {
            var old = Instances.ActiveCanvas.Document;
            var ghToolbar = (ToolStrip)Instances.DocumentEditor.Controls[0].Controls[1];
            // New Document swaps in a different, empty document on the canvas.
            ghToolbar.Items["New Document"].PerformClick();
            Assert.NotSame(old, Instances.ActiveCanvas.Document);
            Assert.Empty(Instances.ActiveCanvas.Document.Objects);
        });

        [Fact]
        public void SaveGhxWritesTheFileAndAnXmlCopyBesideIt()
        {
            var doc = host.NewDocument();
            // Save GHX writes to the document's file path and also writes a .ghx copy in the same
            // folder.
            host.Ui(() => ((ToolStrip)Instances.DocumentEditor.Controls[0].Controls[1]).Items["Save GHX"].PerformClick());
            Assert.True(File.Exists(doc.FilePath));
            var xml = System.Xml.Linq.XDocument.Load(Path.ChangeExtension(doc.FilePath, ".ghx"));
            // The root's child elements carry NickName attributes in document order: TE, MC,
            // Missing, Group.
            Assert.Equal(new[] { "TE", "MC", "Missing", "Group" }, xml.Root.Elements().Select(e => (string)e.Attribute("NickName")));
        }
    }
}
