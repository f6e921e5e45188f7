/*
 * Hosts a Monaco code editor page in a WebView2 inside a single-instance WinForms window, with a
 * toolbar, a floating help overlay and a chat box that asks an AI provider for code. The host
 * drives the page by running page functions through ExecuteScriptAsync (setEditorLanguage,
 * setEditorContent, loadExample, editor.getValue). The page answers with JSON web messages: marker
 * counts update the status label, and content changes are passed to SendCode. SendCode raises a
 * Rhino named callback keyed by the active Grasshopper document id plus "Monaco_Code". Toolbar
 * actions wait for the editorReady flag, which is set once the page has loaded. The
 * currentLanguage editor id is shared by the combo, save, load, the format button state and chat
 * sends.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Rhino.Runtime;
using Grasshopper;
using ExtraButtons.Properties;

namespace ExtraButtons
{
    /// <summary>
    /// The form is reached through Instance rather than constructed directly, so all callers share
    /// one editor window while it lives.
    /// </summary>
    public class MonacoEditorForm : Form
    {
        /// <summary>
        /// Backing field for Instance; it is replaced only when it is null or the form has been
        /// disposed.
        /// </summary>
        private static MonacoEditorForm instance;
        
        /// <summary>
        /// Builds the form lazily. After the window is disposed, the next access creates a new
        /// form, so editor content, chat state and the help view are not carried over.
        /// </summary>
        public static MonacoEditorForm Instance
        {
            get
            {
                if (instance == null || instance.IsDisposed)
                {
                    instance = new MonacoEditorForm();
                }
                return instance;
            }
        }
        
        private WebView2 webView;
        /// <summary>
        /// Holds an editor id such as "html", "csharp" or "plaintext", not the combo's display
        /// text; GetDisplayLanguage and GetFileExtension both take this id.
        /// </summary>
        private string currentLanguage = "html";
        /// <summary>
        /// Set only by a successful NavigationCompleted; every toolbar handler returns early while
        /// this is false, because the page functions they call do not exist yet.
        /// </summary>
        private bool editorReady = false;
        private ToolStripButton formatDocumentButton;
        private ToolStripButton aiSettingsButton;
        private ToolStripComboBox languageCombo;
        private ToolStripLabel statusLabel;
        private ToolStripButton helpButton;
        private Panel helpPanel;
        private WebView2 helpWebView;
        private bool isHelpVisible = false;
        private const int HELP_PANEL_WIDTH = 400;
        private const int MAX_HELP_WIDTH = 800;
        /// <summary>
        /// Editor ids for which the Format button is enabled, compared against currentLanguage in
        /// UpdateFormatButtonState.
        /// </summary>
        private readonly List<string> formattableLanguages = new List<string> { "html", "css", "json", "typescript" };
        /// <summary>
        /// Reused buffer, cleared on every send, so it holds exactly [language, code] when it is
        /// passed to the callback.
        /// </summary>
        private List<string> dataToSend = new List<string>();
        private Panel chatPanel;
        private TextBox chatInput;
        private Button sendButton;
        /// <summary>
        /// Stays null until settings name a selected provider; SendChatMessage shows a warning
        /// instead of sending while it is null.
        /// </summary>
        private AIChatService chatService;
        private AIProviderSettings aiSettings;
        private string savedEditorContent = "";
        private string savedEditorLanguage = "";

        /// <summary>
        /// InitializeAsync is async void, so the constructor returns after its first await. The web
        /// view and panels exist by then, but the toolbar, the message handler and the page arrive
        /// later, once the WebView2 environment is ready.
        /// </summary>
        public MonacoEditorForm()
        {
            InitializeComponent();
            InitializeAsync();
            
            // Converts the bitmap resource to an icon handle for the title bar.
            this.Icon = Icon.FromHandle(Resources.codem.GetHicon());
            
            // Disposes both browser controls when the window closes.
            this.FormClosing += (s, e) =>
            {
                if (webView != null) webView.Dispose();
                if (helpWebView != null) helpWebView.Dispose();
            };
        }

        /// <summary>
        /// Order matters here. WebMessageReceived needs CoreWebView2, so it is attached only after
        /// EnsureCoreWebView2Async. Navigation comes last, so the NavigationCompleted and message
        /// handlers are in place before the page can fire them. Any exception is shown in a message
        /// box and leaves the form open, partly built.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                webView = new WebView2 { Dock = DockStyle.Fill };
                CreateHelpPanel();
                CreateChatPanel();

                this.Controls.Add(webView);
                this.Controls.Add(helpPanel);
                this.Controls.Add(chatPanel);

                // Keeps the editor's browser profile in its own temp folder; the help view uses a
                // separate one in ToggleHelpPanel.
                string userDataFolder = Path.Combine(Path.GetTempPath(), "MonacoEditor_WebView2");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView.EnsureCoreWebView2Async(environment);

                ToolStrip toolStrip = new ToolStrip();
                toolStrip.ImageScalingSize = new Size(30, 30);
                toolStrip.Padding = new Padding(10, 4, 10, 4);

                string htmlContent = GetMonacoHtmlContent();
                // Without the page nothing else can work, so the form closes and no toolbar or
                // handlers are set up.
                if (string.IsNullOrEmpty(htmlContent))
                {
                    MessageBox.Show("Could not load the editor's HTML from embedded resources.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                    return;
                }

                formatDocumentButton = new ToolStripButton("", Resources.format)
                {
                    AutoSize = false,
                    Size = new Size(40, 40),
                    ToolTipText = "Format Document",
                };
                
                ToolStripButton loadExampleButton = new ToolStripButton("", Resources.load)
                {
                    AutoSize = false,
                    Size = new Size(40, 40),
                    ToolTipText = "Load Example",
                };

                ToolStripButton saveButton = new ToolStripButton("", Resources.diskette)
                {
                    AutoSize = false,
                    Size = new Size(40, 40),
                    ToolTipText = "Save",
                };

                ToolStripButton loadButton = new ToolStripButton("", Resources.folder)
                {
                    AutoSize = false,
                    Size = new Size(40, 40),
                    ToolTipText = "Load",
                };

                helpButton = new ToolStripButton("", Resources.help)
                {
                    AutoSize = false,
                    Size = new Size(40, 40),
                    ToolTipText = "Help",
                    Alignment = ToolStripItemAlignment.Right
                };

                aiSettingsButton = new ToolStripButton("", Resources.settings)
                {
                    AutoSize = false,
                    Size = new Size(40, 40),
                    ToolTipText = "AI Settings",
                    Alignment = ToolStripItemAlignment.Right
                };

                // Replaced with error and warning counts by UpdateStatusDisplay once the page
                // reports markers.
                statusLabel = new ToolStripLabel("Initializing...")
                {
                    ForeColor = Color.Black,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold)
                };

                languageCombo = new ToolStripComboBox()
                {
                    ToolTipText = "Select programming language",
                    Width = 120,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };

                // These are display names. OnLanguageChanged lowercases the chosen text and maps
                // "C#" to "csharp", giving the page's ids.
                languageCombo.Items.AddRange(new object[] { "JSON", "HTML", "CSS", "TypeScript", "C#", "Java", "PHP", "Python" });
                // Setting the selection here fires no language change, because the handler is
                // attached further down; the list starts on the page's default language.
                languageCombo.SelectedItem = GetDisplayLanguage(currentLanguage);

                // Kept off until navigation succeeds; UpdateFormatButtonState then enables it for
                // formattable languages.
                formatDocumentButton.Enabled = false;

                webView.NavigationCompleted += OnNavigationCompleted;
                languageCombo.SelectedIndexChanged += OnLanguageChanged;
                formatDocumentButton.Click += OnFormatDocumentClick;
                loadExampleButton.Click += OnLoadExampleClick;
                saveButton.Click += OnSaveClick;
                loadButton.Click += OnLoadClick;
                helpButton.Click += OnHelpClick;
                // Reloads the settings after the dialog closes, whatever its result. A new chat
                // service is built only when a provider is selected, so with none selected the
                // previous service stays in use.
                aiSettingsButton.Click += (s, e) =>
                {
                    using (var settingsForm = new AISettingsForm())
                    {
                        settingsForm.ShowDialog(this);
                        
                        // Refresh chat service with new settings
                        aiSettings = AIProviderSettings.Load();
                        if (aiSettings.SelectedProvider != null)
                        {
                            chatService = new AIChatService(aiSettings.SelectedProvider);
                        }
                    }
                };

                // The Help and AI Settings buttons are right-aligned, so they sit at the far end
                // no matter where they come in this order.
                toolStrip.Items.Add(languageCombo);
                toolStrip.Items.Add(new ToolStripSeparator());
                toolStrip.Items.Add(formatDocumentButton);
                toolStrip.Items.Add(loadExampleButton);
                toolStrip.Items.Add(saveButton);
                toolStrip.Items.Add(loadButton);
                toolStrip.Items.Add(new ToolStripSeparator());
                toolStrip.Items.Add(statusLabel);
                toolStrip.Items.Add(helpButton);
                toolStrip.Items.Add(aiSettingsButton);

                // Docking is applied from the last added control, so the strip takes the full top
                // edge, the chat panel the bottom, and the editor fills what remains.
                this.Controls.Add(toolStrip);

                // Each message is parsed twice: first as a marker update, then as a content
                // update. A message whose Type matches neither is dropped, as is one that is not
                // valid JSON.
                webView.CoreWebView2.WebMessageReceived += async (s, args) =>
                {
                    string jsonMessage = args.TryGetWebMessageAsString();
                    if (string.IsNullOrEmpty(jsonMessage)) return;

                    try
                    {
                        var markerMsg = JsonConvert.DeserializeObject<MarkerUpdateMessage>(jsonMessage);
                        if (markerMsg?.Type == "markerChange")
                        {
                            UpdateStatusDisplay(markerMsg.Errors, markerMsg.Warnings);
                            return;
                        }

                        var contentMsg = JsonConvert.DeserializeObject<ContentUpdateMessage>(jsonMessage);
                        if (contentMsg?.Type == "contentChange")
                        {
                            // Sends the combo's display text (for example "C#") as the language,
                            // whereas the chat path sends the editor id from currentLanguage.
                            SendCode(languageCombo.Text, contentMsg.Content);
                        }
                    }
                    catch (JsonException)
                    {
                        // Ignore parse failures from unknown messages.
                    }
                };

                // Loads the stored AI settings at startup so the chat box can work without opening
                // the settings dialog.
                aiSettings = AIProviderSettings.Load();
                if (aiSettings.SelectedProvider != null)
                {
                    chatService = new AIChatService(aiSettings.SelectedProvider);
                }

                webView.CoreWebView2.NavigateToString(htmlContent);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing Monaco Editor: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The help panel floats with no docking or anchoring, starts hidden, and is placed by
        /// UpdateHelpPanelPosition on every resize. Its browser is not started here;
        /// ToggleHelpPanel does that on first show.
        /// </summary>
        private void CreateHelpPanel()
        {
            helpPanel = new Panel
            {
                Height = 600,
                Dock = DockStyle.None,
                BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };
            helpPanel.Anchor = AnchorStyles.None;

            Panel headerPanel = new Panel
            {
                Height = 40,
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(70, 130, 180)
            };

            var titleLabel = new Label
            {
                Text = "Help Guide",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 0, 0, 0)
            };

            var closeButton = new Button
            {
                Text = "×",
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(30, 30),
                Dock = DockStyle.Right,
                Cursor = Cursors.Hand
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(100, 150, 200);
            // The returned task is discarded; ToggleHelpPanel reports its own errors.
            closeButton.Click += (s, e) => ToggleHelpPanel();

            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(closeButton);

            helpWebView = new WebView2
            {
                Dock = DockStyle.Fill
            };

            helpPanel.Controls.Add(helpWebView);
            // Docking runs from the last added control, so the header is added last and the
            // fill-docked help view takes the space below the 40-pixel header.
            helpPanel.Controls.Add(headerPanel);

            this.Resize += (s, e) => UpdateHelpPanelPosition();
        }

        /// <summary>
        /// Centres the panel over the whole client area. For a 1000x800 client, 1000 x 0.8 x 1.02 =
        /// 816 is clamped to 800 wide; the height is 640, left is (1000 - 800) / 2 = 100 and top is
        /// (800 - 640) / 2 = 80. This overrides the fixed height of 600 set at creation.
        /// </summary>
        private void UpdateHelpPanelPosition()
        {
            if (helpPanel != null)
            {
                int availableWidth = (int)(this.ClientSize.Width * 0.8 * 1.02);
                helpPanel.Width = Math.Min(availableWidth, MAX_HELP_WIDTH);
                helpPanel.Height = (int)(this.ClientSize.Height * 0.8);
                helpPanel.Left = (this.ClientSize.Width - helpPanel.Width) / 2;
                helpPanel.Top = (this.ClientSize.Height - helpPanel.Height) / 2;
            }
        }
        
        private async void OnHelpClick(object sender, EventArgs e)
        {
            await ToggleHelpPanel();
        }
        
        /// <summary>
        /// The first show creates the help browser with its own profile folder and loads the help
        /// page; later shows reuse it. The panel is repositioned before each show because it is
        /// only moved on resize, and it is brought to the front so it overlays the editor.
        /// </summary>
        private async Task ToggleHelpPanel()
        {
            try
            {
                if (isHelpVisible)
                {
                    helpPanel.Visible = false;
                    isHelpVisible = false;
                }
                else
                {
                    if (helpWebView.CoreWebView2 == null)
                    {
                        string helpUserDataFolder = Path.Combine(Path.GetTempPath(), "MonacoEditor_Help_WebView2");
                        CoreWebView2Environment helpEnvironment = await CoreWebView2Environment.CreateAsync(null, helpUserDataFolder);
                        await helpWebView.EnsureCoreWebView2Async(helpEnvironment);

                        string helpContent = GetHelpHtmlContent();
                        // GetHelpHtmlContent falls back to an inline page when the resource is
                        // missing, so this check only guards against an empty resource.
                        if (!string.IsNullOrEmpty(helpContent))
                        {
                            helpWebView.CoreWebView2.NavigateToString(helpContent);
                        }
                    }

                    UpdateHelpPanelPosition();
                    helpPanel.BringToFront();
                    helpPanel.Visible = true;
                    isHelpVisible = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error toggling help panel: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Unlike GetMonacoHtmlContent, which returns null, this falls back to a built-in help page
        /// when the embedded resource cannot be found.
        /// </summary>
        private string GetHelpHtmlContent()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "ExtraButtons.help.html";
            
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return @"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <meta charset='utf-8'>
                        <title>Help</title>
                        <style>
                            body { font-family: 'Segoe UI', sans-serif; padding: 20px; line-height: 1.6; }
                            h1 { color: #007acc; border-bottom: 2px solid #007acc; padding-bottom: 10px; }
                            h2 { color: #005a9e; margin-top: 25px; }
                            .feature { background: #f8f9fa; padding: 15px; margin: 10px 0; border-left: 4px solid #007acc; }
                            code { background: #e9ecef; padding: 2px 6px; border-radius: 3px; font-family: 'Consolas', monospace; }
                        </style>
                    </head>
                    <body>
                        <h1>Monaco Code Editor Help</h1>
                        
                        <h2>Features</h2>
                        <div class='feature'>
                            <strong>Language Support:</strong> Switch between JSON, HTML, CSS, TypeScript, C#, Java, PHP, and Python
                        </div>
                        <div class='feature'>
                            <strong>Format Document:</strong> Auto-format your code (available for HTML, CSS, JSON, TypeScript)
                        </div>
                        <div class='feature'>
                            <strong>Load Example:</strong> Load sample code for the selected language
                        </div>
                        <div class='feature'>
                            <strong>Save/Load:</strong> Save your work to file or load existing files
                        </div>
                        
                        <h2>Keyboard Shortcuts</h2>
                        <p><code>Ctrl+S</code> - Save file</p>
                        <p><code>Ctrl+O</code> - Open file</p>
                        <p><code>Ctrl+Shift+P</code> - Command palette</p>
                        <p><code>Ctrl+/</code> - Toggle comment</p>
                        <p><code>Alt+Shift+F</code> - Format document</p>
                        
                        <h2>Error Checking</h2>
                        <p>The status bar shows real-time error and warning counts. Hover over underlined code to see details.</p>
                    </body>
                    </html>";
                }
                
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        
        /// <summary>
        /// Refreshes the document id from the active canvas, then passes [type, code] to the named
        /// callback registered under that id plus "Monaco_Code". ReceiveCode registers under the
        /// same key, so only its instance in the same document receives the code.
        /// </summary>
        private void SendCode(string type, string code)
        {
            SetDoc();
            dataToSend.Clear();
            dataToSend.Add(type);
            dataToSend.Add(code);
            using (var args = new NamedParametersEventArgs())
            {
                // Receivers read this with TryGetStrings under the "monaco_code" key.
                args.Set("monaco_code", dataToSend.ToArray());
                HostUtils.ExecuteNamedCallback(ExtraButton.doc + "Monaco_Code", args);
            }
        }

        /// <summary>
        /// When no canvas or document is active, ExtraButton.doc keeps its previous value, so the
        /// code goes to the last known document.
        /// </summary>
        private static void SetDoc()
        {
            GH_Canvas canvas = Instances.ActiveCanvas;
            if (canvas != null && canvas.Document != null)
            {
                ExtraButton.doc = canvas.Document.DocumentID.ToString();
            }
        }

        private string GetMonacoHtmlContent()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "ExtraButtons.monaco-editor.html";
            
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Sets the flag that unlocks the toolbar; a failed load only shows a message and leaves
        /// every action disabled.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                editorReady = true;
                UpdateFormatButtonState();
            }
            else
            {
                MessageBox.Show("Failed to load Monaco Editor.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Can be reached from the web message handler, so it marshals to the UI thread first. For
        /// example, 2 errors and 0 warnings gives "❌ 2 Errors" in red; 0 errors and 3 warnings
        /// gives "❌ 3 Warnings" in orange; both zero gives the green check.
        /// </summary>
        private void UpdateStatusDisplay(int errorCount, int warningCount)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int, int>(UpdateStatusDisplay), errorCount, warningCount);
                return;
            }

            if (errorCount == 0 && warningCount == 0)
            {
                statusLabel.Text = "✓ No issues found";
                statusLabel.ForeColor = Color.Green;
            }
            else
            {
                List<string> parts = new List<string>();
                if (errorCount > 0) parts.Add($"{errorCount} Errors");
                if (warningCount > 0) parts.Add($"{warningCount} Warnings");

                statusLabel.Text = "❌ " + string.Join(", ", parts);
                statusLabel.ForeColor = errorCount > 0 ? Color.Red : Color.Orange;
            }
        }

        /// <summary>
        /// Enabled only when the page is loaded and currentLanguage is one of html, css, json or
        /// typescript.
        /// </summary>
        private void UpdateFormatButtonState()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(UpdateFormatButtonState));
                return;
            }

            formatDocumentButton.Enabled = editorReady && formattableLanguages.Contains(currentLanguage);
        }

        /// <summary>
        /// Turns the display text into an editor id: "TypeScript" becomes "typescript", and "C#"
        /// becomes "c#" and then "csharp". The id is then passed to the page inside a quoted script
        /// literal.
        /// </summary>
        private async void OnLanguageChanged(object sender, EventArgs e)
        {
            if (!editorReady) return;

            string selectedLanguage = languageCombo.Text ?? "html";
            currentLanguage = selectedLanguage.ToLower();
            
            if (currentLanguage == "c#") currentLanguage = "csharp";

            UpdateFormatButtonState();
            await webView.ExecuteScriptAsync($"setEditorLanguage('{currentLanguage}')");
        }

        private async void OnFormatDocumentClick(object sender, EventArgs e)
        {
            if (!editorReady) return;
            // Runs Monaco's own format action inside the page.
            await webView.ExecuteScriptAsync("editor.getAction('editor.action.formatDocument').run()");
        }

        private async void OnLoadExampleClick(object sender, EventArgs e)
        {
            if (!editorReady) return;
            await webView.ExecuteScriptAsync("loadExample()");
        }

        /// <summary>
        /// The extension and filter follow currentLanguage. For "csharp" the filter reads "C# files
        /// (*.cs)|*.cs|All files (*.*)|*.*" with default name "code.cs"; "plaintext" falls back to
        /// ".txt".
        /// </summary>
        private async void OnSaveClick(object sender, EventArgs e)
        {
            if (!editorReady) return;

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                string extension = GetFileExtension(currentLanguage);
                dialog.Filter = $"{GetDisplayLanguage(currentLanguage)} files (*.{extension})|*.{extension}|All files (*.*)|*.*";
                dialog.DefaultExt = extension;
                dialog.FileName = $"code.{extension}";

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    string jsonResult = await webView.ExecuteScriptAsync("editor.getValue()");
                    // ExecuteScriptAsync returns the script result JSON-encoded, so the quoted
                    // string is decoded before it is written.
                    string code = JsonConvert.DeserializeObject<string>(jsonResult);
                    try
                    {
                        File.WriteAllText(dialog.FileName, code);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving file: {ex.Message}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the file before touching the editor, so a read failure leaves the language and
        /// content unchanged. The language then comes from the extension, and the editor is
        /// switched to it before the content is set.
        /// </summary>
        private async void OnLoadClick(object sender, EventArgs e)
        {
            if (!editorReady) return;

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "All Code Files|*.html;*.htm;*.css;*.json;*.ts;*.cs;*.java;*.php;*.py|All files (*.*)|*.*";

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    string code;
                    try
                    {
                        code = File.ReadAllText(dialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error loading file: {ex.Message}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    string extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();

                    currentLanguage = GetLanguageFromExtension(extension);

                    // The handler is detached so that selecting the matching combo entry does not
                    // run OnLanguageChanged again and re-derive currentLanguage from the combo
                    // text.
                    languageCombo.SelectedIndexChanged -= OnLanguageChanged;
                    languageCombo.SelectedItem = GetDisplayLanguage(currentLanguage);
                    languageCombo.SelectedIndexChanged += OnLanguageChanged;

                    await webView.ExecuteScriptAsync($"setEditorLanguage('{currentLanguage}')");

                    // Serializing the file text as a JSON string produces a valid JavaScript
                    // string literal, so quotes, backslashes and newlines in the file reach the
                    // page intact.
                    string script = $"setEditorContent({JsonConvert.SerializeObject(code)})";
                    await webView.ExecuteScriptAsync(script);

                    UpdateFormatButtonState();
                }
            }
        }

        /// <summary>
        /// Maps the eight editor ids to extensions and anything else to "txt". A loaded ".htm" file
        /// becomes "html" and is offered back as ".html".
        /// </summary>
        private string GetFileExtension(string language)
        {
            switch (language)
            {
                case "html": return "html";
                case "json": return "json";
                case "python": return "py";
                case "csharp": return "cs";
                case "php": return "php";
                case "typescript": return "ts";
                case "css": return "css";
                case "java": return "java";
                default: return "txt";
            }
        }

        /// <summary>
        /// Expects the lowercased extension with its dot, as OnLoadClick passes it; unknown
        /// extensions give "plaintext".
        /// </summary>
        private string GetLanguageFromExtension(string extension)
        {
            switch (extension)
            {
                case ".html": case ".htm": return "html";
                case ".json": return "json";
                case ".py": return "python";
                case ".cs": return "csharp";
                case ".php": return "php";
                case ".ts": return "typescript";
                case ".css": return "css";
                case ".java": return "java";
                default: return "plaintext";
            }
        }

        /// <summary>
        /// Turns editor ids back into the combo's display strings: "csharp" gives "C#", "json"
        /// gives "JSON", "typescript" gives "TypeScript".
        /// </summary>
        private string GetDisplayLanguage(string language)
        {
            if (language == "csharp") return "C#";
            if (language == "typescript") return "TypeScript";
            // Checked after the two named cases so that language[0] below is never read on an
            // empty string; null also returns "".
            if (string.IsNullOrEmpty(language)) return "";
            // html, css, json and php are all caps; any other id gets only its first letter
            // raised, so "python" gives "Python" and "plaintext" gives "Plaintext".
            return language == "html" || language == "css" || language == "json" || language == "php"
                ? language.ToUpper()
                : char.ToUpper(language[0]) + language.Substring(1).ToLower();
        }

        /// <summary>
        /// A 100-pixel strip docked to the bottom. The Send button is added last, so it claims the
        /// right edge first and the text box fills the rest.
        /// </summary>
        private void CreateChatPanel()
        {
            chatPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 100,
                BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10)
            };

            chatInput = new TextBox
            {
                Multiline = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F),
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true
            };

            // Enter sends and Shift+Enter inserts a newline. Any other modifier with Enter, such
            // as Ctrl, also sends, because only Shift alone is exempt.
            chatInput.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // If shift is NOT pressed, suppress the default behavior but still send the message
                    if (e.Modifiers != Keys.Shift)
                    {
                        e.SuppressKeyPress = true;
                    }
                    else
                    {
                        return; // Allow normal new line behavior with shift+enter
                    }
                    
                    if (!string.IsNullOrWhiteSpace(chatInput.Text))
                    {
                        await SendChatMessage();
                    }
                }
            };

            sendButton = new Button
            {
                Text = "Send",
                Dock = DockStyle.Right,
                Width = 80
            };

            sendButton.Click += async (s, e) => await SendChatMessage();

            chatPanel.Controls.Add(chatInput);
            chatPanel.Controls.Add(sendButton);
        }

        /// <summary>
        /// The input is cleared and locked while the request runs and unlocked in finally, even
        /// when it fails. The whole response replaces the editor content, but only the first fenced
        /// code block is passed to Grasshopper, tagged with the currentLanguage id.
        /// </summary>
        private async Task SendChatMessage()
        {
            if (string.IsNullOrWhiteSpace(chatInput.Text)) return;
            if (chatService == null)
            {
                MessageBox.Show("Please configure and select an AI provider in settings first.", 
                    "No AI Provider", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
                return;
            }

            string messageText = chatInput.Text;
            // Remove empty lines at the end
            messageText = messageText.TrimEnd('\r', '\n');
            chatInput.Text = "";
            sendButton.Enabled = false;
            chatInput.Enabled = false;

            try
            {
                string response = await chatService.GetCompletion(messageText);
                // The full reply, prose included, becomes the editor's content.
                await webView.ExecuteScriptAsync($"setEditorContent({JsonConvert.SerializeObject(response)})");

                string codeOnly = ExtractCodeBlocks(response);
                if (!string.IsNullOrWhiteSpace(codeOnly))
                {
                    SendCode(currentLanguage, codeOnly);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error getting AI response: {ex.Message}", 
                    "AI Error", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);
            }
            finally
            {
                sendButton.Enabled = true;
                chatInput.Enabled = true;
                chatInput.Focus();
            }
        }

        /// <summary>
        /// Only the first fenced block is taken. For "x ```py\nprint(1)\n``` y", the text between
        /// the fences is "py\nprint(1)\n", and the one-word label "py" on the fence's line is
        /// dropped, giving "print(1)".
        /// </summary>
        private string ExtractCodeBlocks(string response)
        {
            string codeOnly = "";
            // Returns "" when there is no opening fence or no closing fence after it.
            int blockStart = response.IndexOf("```");
            if (blockStart == -1) return codeOnly; // no code block opener

            // Move past the opening fence
            int blockContentStart = blockStart + "```".Length;

            // Find the closing fence
            int blockEnd = response.IndexOf("```", blockContentStart);
            if (blockEnd == -1) return codeOnly; // no closing fence

            // Extract and trim trailing whitespace; the start is trimmed once the label is off
            string code = response.Substring(blockContentStart, blockEnd - blockContentStart).TrimEnd();

            // Remove optional language label on the first line
            int firstNewline = code.IndexOf('\n');
            // A block with no newline keeps all of its text. "```x```" yields "x", because a label
            // is only removed when a newline follows it.
            if (firstNewline != -1)
            {
                // A first line that contains a space, such as "py print", is kept as code rather
                // than removed as a label.
                string maybeLang = code.Substring(0, firstNewline).Trim();
                // Only text on the opening fence's own line is a label; an unlabelled block
                // starts with a newline, so its first code line is kept.
                if (!maybeLang.Contains(" ") && !string.IsNullOrWhiteSpace(maybeLang))
                {
                    code = code.Substring(firstNewline + 1);
                }
            }

            // Final trim
            return code.Trim();

        }
        
        /// <summary>
        /// Assigned only null in this class, so Dispose below only reaches the base call.
        /// </summary>
        private IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a 1000x800 client area and the "Code Editor" title; the controls themselves are
        /// added in InitializeAsync.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 800);
            this.Name = "MonacoEditorForm";
            this.Text = "Code Editor";
            this.ResumeLayout(false);
        }
    }
}
