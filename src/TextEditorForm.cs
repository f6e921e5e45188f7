/*
 * A text editor window whose every change is broadcast through a Rhino named callback to
 * components listening on the active document. Instance lazily builds a new form whenever none
 * exists or the last one was disposed. The constructor runs the designer-style layout, then builds
 * the UI: a rich text box, a toolbar for save, load, word wrap and font size, and a status bar
 * showing caret and length. SendText refreshes ExtraButton.doc from the active canvas, then calls
 * the callback named doc + "Text_Editor", which matches the name ReceiveText registers.
 */
using ExtraButtons.Properties;
using Grasshopper.GUI.Canvas;
using Grasshopper.Plugin;
using Rhino.Runtime;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ExtraButtons
{
    public class TextEditorForm : Form
    {
        private static TextEditorForm instance;
        public static TextEditorForm Instance
        {
            get
            {
                // Checking IsDisposed means reopening after the window was closed gets a fresh
                // form instead of a dead one.
                if (instance == null || instance.IsDisposed)
                {
                    instance = new TextEditorForm();
                }
                return instance;
            }
        }
        private RichTextBox textBox;
        private ToolStrip toolStrip;
        private ToolStripButton saveButton;
        private ToolStripButton loadButton;
        private ToolStripButton wordWrapButton;
        private ToolStripComboBox fontSizeCombo;
        private string savedContent = "";
        private System.ComponentModel.IContainer components = null;

        public TextEditorForm()
        {
            InitializeComponent();
            InitializeUI();
            Icon = Icon.FromHandle(Resources.textedit.GetHicon());

            // The text box is disposed as the form closes.
            FormClosing += (s, e) =>
            {
                if (textBox != null) textBox.Dispose();
            };

            // KeyPreview lets the form see Ctrl+S and Ctrl+O before the text box does. Setting
            // Handled keeps the text box from also acting on those keys.
            KeyPreview = true; this.KeyDown += (s, e) =>
            {
                if (e.Control)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.S:
                            // The shortcuts reuse the toolbar handlers, which ignore their
                            // arguments.
                            OnSaveClick(null, EventArgs.Empty);
                            e.Handled = true;
                            break;
                        case Keys.O:
                            OnLoadClick(null, EventArgs.Empty);
                            e.Handled = true;
                            break;
                    }
                }
            };
        }

        private void InitializeUI()
        {
            // Any exception while building the UI shows a message box, and the form still opens
            // with whatever controls were already added.
            try
            {
                // Text editor with modern styling
                textBox = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 11),
                    AcceptsTab = true,
                    WordWrap = true,
                    ScrollBars = RichTextBoxScrollBars.Both,
                    BackColor = Color.White,
                    ForeColor = Color.Black,
                    DetectUrls = true
                };

                // Create toolbar with professional styling
                toolStrip = new ToolStrip
                {
                    ImageScalingSize = new Size(24, 24),
                    Padding = new Padding(5, 2, 5, 2),
                    GripStyle = ToolStripGripStyle.Hidden
                };

                
                    saveButton = new ToolStripButton("", Resources.diskette)
                {
                    AutoSize = false,
                    Size = new Size(32, 32),
                    ToolTipText = "Save (Ctrl+S)"
                };

                loadButton = new ToolStripButton("", Resources.folder)
                {
                    AutoSize = false,
                    Size = new Size(32, 32),
                    ToolTipText = "Load (Ctrl+O)"
                };

               // Checked starts true to match the text box's initial WordWrap. CheckOnClick flips
               // Checked before Click is raised, so the handler below reads the new state.
               wordWrapButton = new ToolStripButton("↵")
               {
                    AutoSize = false,
                    Size = new Size(32, 32),
                    ToolTipText = "Toggle Word Wrap",
                    Font = new Font("Segoe UI", 12),         
                   Checked = true,      
                   CheckOnClick = true
               };

                fontSizeCombo = new ToolStripComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 80,
                    Items = { "8", "9", "10", "11", "12", "14", "16", "18", "20", "22", "24", "28", "36" }
                };
                // This is set before SelectedIndexChanged is subscribed, so no font is rebuilt at
                // startup. It also matches the 11-point font given to the text box.
                fontSizeCombo.SelectedItem = "11";

                // Wire up events
                textBox.TextChanged += OnTextChanged;
                saveButton.Click += OnSaveClick;
                loadButton.Click += OnLoadClick;
                wordWrapButton.Click += (s, e) => textBox.WordWrap = wordWrapButton.Checked;
                fontSizeCombo.SelectedIndexChanged += (s, e) =>
                {
                    // Every list item is numeric, so TryParse succeeds for a selection. For
                    // example, "14" gives a 14-point font in the same family with the default
                    // style.
                    if (float.TryParse(fontSizeCombo.Text, out float size))
                    {
                        // The old font is disposed only after the text box holds the new one.
                        Font oldFont = textBox.Font;
                        textBox.Font = new Font(textBox.Font.FontFamily, size);
                        oldFont.Dispose();
                    }
                };

                // Add items to toolbar
                toolStrip.Items.Add(saveButton);
                toolStrip.Items.Add(loadButton);
                toolStrip.Items.Add(new ToolStripSeparator());
                toolStrip.Items.Add(wordWrapButton);
                toolStrip.Items.Add(new ToolStripSeparator());
                toolStrip.Items.Add(new ToolStripLabel("Font Size:"));
                toolStrip.Items.Add(fontSizeCombo);

                // Status bar
                var statusStrip = new StatusStrip();
                var positionStatus = new ToolStripStatusLabel();
                var lengthStatus = new ToolStripStatusLabel();
                statusStrip.Items.Add(positionStatus);
                statusStrip.Items.Add(lengthStatus);

                // Update cursor position and selection info
                textBox.SelectionChanged += (s, e) =>
                {
                    int line = textBox.GetLineFromCharIndex(textBox.SelectionStart) + 1;
                    int column = textBox.SelectionStart - textBox.GetFirstCharIndexOfCurrentLine() + 1;
                    positionStatus.Text = $"Line: {line}, Column: {column}";
                    lengthStatus.Text = $"Length: {textBox.TextLength} | Selection: {textBox.SelectionLength}";
                };

                // Add controls to form
                this.Controls.Add(textBox);
                this.Controls.Add(toolStrip);
                this.Controls.Add(statusStrip);
                this.Text = "Text Editor";
                // This overrides the client size set in InitializeComponent with an outer size of
                // 800 by 600.
                Size = new Size(800, 600);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing Text Editor: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnTextChanged(object sender, EventArgs e)
        {
           // Each edit sends the full text, not just the change.
           SendText(textBox.Text);
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog())
            {
                    dialog.Filter = "Text files (*.txt)|*.txt|Rich Text files (*.rtf)|*.rtf|All files (*.*)|*.*";
                    dialog.DefaultExt = "txt";
                    dialog.FileName = "text.txt";

                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                    try
                    {
                        // Only an .rtf extension keeps formatting. Any other extension is written
                        // as plain text.
                        if (Path.GetExtension(dialog.FileName).ToLower() == ".rtf")
                        {
                            textBox.SaveFile(dialog.FileName, RichTextBoxStreamType.RichText);
                        }
                        else
                        {
                            File.WriteAllText(dialog.FileName, textBox.Text);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving file: {ex.Message}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void OnLoadClick(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                    dialog.Filter = "Text files (*.txt)|*.txt|Rich Text files (*.rtf)|*.rtf|All files (*.*)|*.*";
                    
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                    try
                    {
                        // Loading a non-RTF file under an .rtf name throws, and the catch below
                        // reports it.
                        if (Path.GetExtension(dialog.FileName).ToLower() == ".rtf")
                        {
                            textBox.LoadFile(dialog.FileName, RichTextBoxStreamType.RichText);
                        }
                        else
                        {
                            textBox.Text = File.ReadAllText(dialog.FileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error loading file: {ex.Message}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        
        private void SendText(string text)
        {
            SetDoc();
            using (NamedParametersEventArgs args = new NamedParametersEventArgs())
            {
                // The receiver reads index 1, so the "text" label must stay at index 0.
                args.Set("text_editor", new[] { "text", text });
                // If there is no canvas or document, doc keeps its previous value, and the text
                // goes to whichever document was last seen.
                HostUtils.ExecuteNamedCallback(ExtraButton.doc + "Text_Editor", args);
            }
        }
        private static void SetDoc()
        {
            GH_Canvas canvas = Grasshopper.Instances.ActiveCanvas;
            if (canvas != null && canvas.Document != null)
            {
                ExtraButton.doc = canvas.Document.DocumentID.ToString();
            }
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The title and size set here are overwritten by InitializeUI, which runs next.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // TextEditorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Name = "TextEditorForm";
            this.Text = "Text Editor";
            this.ResumeLayout(false);
        }
    }
}
