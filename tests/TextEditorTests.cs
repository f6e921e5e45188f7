/*
 * Tests the plain text editor window and the two components that receive text, TE and MC. The
 * first two tests use the window. They type into its RichTextBox, check the TE output, the caret
 * status, word wrap and font size, and save and load through file dialogs in both plain text and
 * RTF. The last two tests leave the window closed. They fire the named callbacks the components
 * listen on, whose names are the document id plus a fixed suffix. They then switch each
 * component's first input to false and check that the output becomes empty.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Runtime;
using Xunit;

namespace ExtraButtons.Tests
{
    /// <summary>
    /// Shares the single Host fixture with the other "host" test classes, so tests run one at a
    /// time.
    /// </summary>
    [Collection("host")]
    public class TextEditorTests
    {
        readonly Host host;
        public TextEditorTests(Host host) { this.host = host; }

        /// <summary>
        /// Looks up a toolbar item by its exact tooltip; First throws when no item matches.
        /// </summary>
        ToolStripItem Tool(Form form, string tip) =>
            Host.All(form).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(i => i.ToolTipText == tip);

        [Fact]
        public void TextEditorSendsEveryChangeAndSavesAndLoads()
        {
            var doc = host.NewDocument();
            string file = Path.Combine(host.Folder, "note.txt");
            var form = host.Ui(() =>
            {
                // Clicking twice checks that the second click keeps the one window open and
                // visible instead of creating another or toggling it hidden.
                Host.Button("Open Text Editor").PerformClick();
                Host.Button("Open Text Editor").PerformClick();
                return TextEditorForm.Instance;
            });
            var box = host.Ui(() => Host.All(form).OfType<RichTextBox>().Single());
            host.Ui(() =>
            {
                Assert.True(form.Visible);
                Assert.Single(Application.OpenForms.OfType<TextEditorForm>());
                // The assertion runs inside the same Ui call with no wait, so a change to the text
                // must reach the TE output straight away.
                box.Text = "first line\nsecond";
                Assert.Equal("first line\nsecond", Host.Output(doc, "TE"));
                box.Select(box.TextLength, 0);
                Assert.Contains(Host.All(form).OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>(), i => i.Text == "Line: 2, Column: 7");
                Tool(form, "Toggle Word Wrap").PerformClick();
                Assert.False(box.WordWrap);
                // The font size box is the only combo box on the toolbars; picking "14" sets the
                // box's font size to 14.
                Host.All(form).OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripComboBox>()).Single().SelectedItem = "14";
                Assert.Equal(14, box.Font.Size);
                // The click is queued with BeginInvoke so this Ui call returns before the save
                // dialog blocks, letting AnswerFileDialog answer it.
                form.BeginInvoke((MethodInvoker)(() => Tool(form, "Save (Ctrl+S)").PerformClick()));
            });
            host.AnswerFileDialog(file);
            host.WaitFor(() => File.Exists(file));
            // A .txt path gets the plain text, with the \n line break kept as is.
            Assert.Equal("first line\nsecond", File.ReadAllText(file));

            File.WriteAllText(file, "loaded");
            // The Ctrl+O shortcut loads the file, and the loaded text goes to the TE output with
            // no typing.
            host.Ui(() => form.BeginInvoke((MethodInvoker)(() => Host.Key(form, Keys.Control | Keys.O))));
            host.AnswerFileDialog(file);
            host.WaitFor(() => (string)Host.Output(doc, "TE") == "loaded");
            host.Ui(() => form.Close());
        }

        [Fact]
        public void RtfKeepsFormattingThroughCtrlSAndLoad()
        {
            string file = Path.Combine(host.Folder, "note.rtf");
            var form = host.Ui(() => { Host.Button("Open Text Editor").PerformClick(); return TextEditorForm.Instance; });
            var box = host.Ui(() => Host.All(form).OfType<RichTextBox>().Single());
            host.Ui(() =>
            {
                box.Text = "bold";
                // Saving to a .rtf path through Ctrl+S writes RTF markup, so the file starts with
                // {\rtf.
                form.BeginInvoke((MethodInvoker)(() => Host.Key(form, Keys.Control | Keys.S)));
            });
            host.AnswerFileDialog(file);
            host.WaitFor(() => File.Exists(file));
            Assert.StartsWith("{\\rtf", File.ReadAllText(file));
            // Clearing the box first means the wait can only succeed once the file has loaded;
            // Trim allows for whitespace around the loaded text.
            host.Ui(() => { box.Text = ""; form.BeginInvoke((MethodInvoker)(() => Tool(form, "Load (Ctrl+O)").PerformClick())); });
            host.AnswerFileDialog(file);
            host.WaitFor(() => box.Text.Trim() == "bold");
            host.Ui(() => form.Close());
        }

        [Fact]
        public void ReceiveTextWaitsThenShowsTextAndIsEmptyWhenOff() => host.Ui(() =>
        {
            // Runs entirely inside one Ui call, so every check is synchronous and nothing here
            // waits.
            var doc = Host.ExampleDocument();
            Assert.Equal("Waiting for data...", Host.Output(doc, "TE"));
            using (var args = new NamedParametersEventArgs())
            {
                // The payload is a two-element array whose second element becomes the TE output.
                // The callback name is the document id followed by Text_Editor, and
                // ExecuteNamedCallback returns true when a handler under that name ran.
                args.Set("text_editor", new[] { "text", "hello" });
                Assert.True(HostUtils.ExecuteNamedCallback(doc.DocumentID + "Text_Editor", args));
            }
            Assert.Equal("hello", Host.Output(doc, "TE"));
            var text = (GH_Component)Host.Find(doc, "TE");
            // Setting the first input to false and expiring the solution turns the component off,
            // and its output becomes the empty string.
            text.Inputs[0].Data = false;
            text.ExpireSolution(true);
            Assert.Equal("", Host.Output(doc, "TE"));
        });

        [Fact]
        public void ReceiveCodeShowsLanguageAsMessageOnlyForAPairOfStrings() => host.Ui(() =>
        {
            var doc = Host.ExampleDocument();
            var code = (GH_Component)Host.Find(doc, "MC");
            Assert.Equal("Waiting for data...", Host.Output(doc, "MC"));
            using (var args = new NamedParametersEventArgs())
            {
                // A pair is treated as language then code: the code goes to the output and the
                // language to the component's Message.
                args.Set("monaco_code", new[] { "C#", "int x;" });
                Assert.True(HostUtils.ExecuteNamedCallback(doc.DocumentID + "Monaco_Code", args));
                Assert.Equal("int x;", Host.Output(doc, "MC"));
                Assert.Equal("C#", code.Message);
                // An array that is not a pair resets the output to the waiting text and clears the
                // Message; the callback's return value is not checked here.
                args.Set("monaco_code", new[] { "only one" });
                HostUtils.ExecuteNamedCallback(doc.DocumentID + "Monaco_Code", args);
            }
            Assert.Equal("Waiting for data...", Host.Output(doc, "MC"));
            Assert.Equal("", code.Message);
            // As with TE, a false first input followed by a recompute gives an empty output.
            code.Inputs[0].Data = false;
            code.ExpireSolution(true);
            Assert.Equal("", Host.Output(doc, "MC"));
        });
    }
}
