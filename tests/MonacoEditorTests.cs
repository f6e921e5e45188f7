/*
 * Tests the Monaco code editor window through its toolbar and web page, and tests its private
 * helpers that map file extensions to language names. Open closes any editor windows that are
 * already open. It then clicks the toolbar button and waits twice: first for the form's private
 * editorReady flag, then for the page's global editor object. Field and Script use reflection to
 * reach private members. Script runs JavaScript in the form's WebView2 and returns the result as
 * JSON, so string results compare against quoted text such as "\"python\"". The second test calls
 * the mapping helpers on an instance whose constructor never ran, so no window or browser is
 * created.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ExtraButtons.Tests
{
    /// <summary>
    /// Every test class in the "host" collection shares one Host fixture, and xUnit runs tests
    /// within a collection one after another, never in parallel.
    /// </summary>
    [Collection("host")]
    public class MonacoEditorTests
    {
        readonly Host host;
        public MonacoEditorTests(Host host) { this.host = host; }

        /// <summary>Opens a new editor from the toolbar and waits until its page has made the editor.</summary>
        internal static Form Open(Host host)
        {
            // Closing every open editor first means the click has to build a new window, which
            // Instance then returns.
            var form = host.Ui(() =>
            {
                Application.OpenForms.OfType<MonacoEditorForm>().ToList().ForEach(f => f.Close()); Host.Button("Open Monaco CodeEditor").PerformClick(); return (Form)MonacoEditorForm.Instance; });
            // Both waits are needed: the form flag can be set before the page script has defined
            // editor. The JSON result of typeof editor is "\"object\"".
            host.WaitFor(() => (bool)Field(form, "editorReady"), 60);
            host.WaitFor(() => Script(form, "typeof editor") == "\"object\"", 60);
            return form;
        }

        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null, and
        /// GetValue then throws.
        /// </summary>
        internal static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        /// <summary>
        /// Blocks the caller until the script's JSON-encoded result arrives.
        /// </summary>
        internal static string Script(Form form, string script) =>
            Task.Run(() => ((WebView2)Field(form, "webView")).ExecuteScriptAsync(script)).Result;

        /// <summary>
        /// Finds a toolbar item by its exact tooltip across every ToolStrip on the form; First
        /// throws if none matches.
        /// </summary>
        static ToolStripItem Tool(Form form, string tip) =>
            Host.All(form).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(i => i.ToolTipText == tip);

        [Fact]
        public void MonacoEditorSwitchesFormatsSavesLoadsAndSendsEdits()
        {
            var doc = host.NewDocument();
            var form = Open(host);
            var combo = (ToolStripComboBox)Tool(form, "Select programming language");
            var format = Tool(form, "Format Document");
            // A second click while an editor is open must not create another window, so exactly
            // one MonacoEditorForm stays open.
            host.Ui(() => Host.Button("Open Monaco CodeEditor").PerformClick());
            Assert.Single(host.Ui(() => Application.OpenForms.OfType<MonacoEditorForm>().ToList()));
            // Before any pick, the list names the page's language, and edits go out under it.
            Script(form, "setEditorContent('<p>hi</p>')");
            host.WaitFor(() => (string)Host.Output(doc, "MC") == "<p>hi</p>");
            // The MC component's Message shows the display name of the language the edit was sent
            // under.
            Assert.Equal("HTML", host.Ui(() => ((Grasshopper.Kernel.GH_Component)Host.Find(doc, "MC")).Message));

            host.Ui(() => combo.SelectedItem = "Python");
            host.WaitFor(() => Script(form, "editor.getModel().getLanguageId()") == "\"python\"");
            Assert.False(host.Ui(() => format.Enabled));
            host.Ui(() => combo.SelectedItem = "CSS");
            host.WaitFor(() => Script(form, "editor.getModel().getLanguageId()") == "\"css\"");
            Assert.True(host.Ui(() => format.Enabled));

            Script(form, "setEditorContent('a{color:red}')");
            // The CSS formatter registers once its language service has loaded: click until it has.
            host.WaitFor(() => { format.PerformClick(); return Script(form, "editor.getValue()").Contains("a {"); });

            host.Ui(() => Tool(form, "Load Example").PerformClick());
            host.WaitFor(() => Script(form, "editor.getValue()").Contains("steelblue"));
            string saved = Path.Combine(host.Folder, "code.css");
            // BeginInvoke queues the click, so host.Ui returns before the modal save dialog
            // blocks, and AnswerFileDialog can then fill in the path.
            host.Ui(() => form.BeginInvoke((MethodInvoker)(() => Tool(form, "Save").PerformClick())));
            host.AnswerFileDialog(saved);
            host.WaitFor(() => File.Exists(saved) && File.ReadAllText(saved).Contains("steelblue"));

            string json = Path.Combine(host.Folder, "broken.json");
            // The invalid JSON checks three things. The language follows the .json extension, the
            // status label reports errors, and the text still reaches MC unchanged.
            File.WriteAllText(json, "{ \"a\": }");
            host.Ui(() => form.BeginInvoke((MethodInvoker)(() => Tool(form, "Load").PerformClick())));
            host.AnswerFileDialog(json);
            host.WaitFor(() => Script(form, "editor.getModel().getLanguageId()") == "\"json\"");
            Assert.Equal("JSON", host.Ui(() => combo.Text));
            // Single requires exactly one label across all the toolbars; that label is the status
            // label.
            var status = host.Ui(() => Host.All(form).OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripLabel>()).Single());
            host.WaitFor(() => status.Text.Contains("Errors"), 30);
            host.WaitFor(() => (string)Host.Output(doc, "MC") == "{ \"a\": }");

            host.Ui(() => Tool(form, "Help").PerformClick());
            host.WaitFor(() => ((Panel)Field(form, "helpPanel")).Visible);
        }

        [Fact]
        public void FileExtensionsMapToLanguagesAndBack()
        {
            // GetUninitializedObject skips the constructor, so these helpers must work without any
            // instance fields set up.
            var form = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MonacoEditorForm));
            string Call(string method, string arg) =>
                (string)typeof(MonacoEditorForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { arg });
            // Round trip for each language: the extension made from a language, with a leading dot
            // added, must map back to the same language.
            foreach (var language in new[] { "html", "json", "python", "csharp", "php", "typescript", "css", "java" })
                Assert.Equal(language, Call("GetLanguageFromExtension", "." + Call("GetFileExtension", language)));
            // An unknown extension falls back to plaintext, and plaintext saves as txt.
            Assert.Equal("plaintext", Call("GetLanguageFromExtension", ".xyz"));
            Assert.Equal("txt", Call("GetFileExtension", "plaintext"));
            Assert.Equal("C#", Call("GetDisplayLanguage", "csharp"));
            Assert.Equal("TypeScript", Call("GetDisplayLanguage", "typescript"));
            Assert.Equal("PHP", Call("GetDisplayLanguage", "php"));
        }
    }
}
