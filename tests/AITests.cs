/*
 * Drives the editor's AI chat and AI settings through the shared Host fixture, whose UI runs on
 * its own thread. Actions that may open a modal dialog are queued with Later so the test thread is
 * not blocked, and WaitForm or Host.AnswerMessageBox then poll until the dialog appears. Settings
 * live in ai_settings.json under the host's config folder. Because every test in the collection
 * shares that file, each test deletes or overwrites it first. The chat test starts AIServer on a
 * free loopback port and edits the provider's base URL in the file to point at it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ExtraButtons.Tests
{
    /// <summary>
    /// The tests share one Host, and xUnit runs the tests of a collection one at a time, so they
    /// never race on the settings file or on the open forms.
    /// </summary>
    [Collection("host")]
    public class AITests
    {
        readonly Host host;
        public AITests(Host host)
        {
            this.host = host;
            // The config folder must exist before any test runs. File.Delete throws if the
            // directory is missing, and ProviderSettingsKeepOneSelected writes the file before
            // anything else has created the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        }

        string SettingsFile => Path.Combine(host.Folder, "config", "ExtraButtons", "ai_settings.json");

        static string FreePrefix()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        Form WaitForm(Type type)
        {
            Form form = null;
            // Matches on the exact type, so subclasses are not found. LastOrDefault picks the most
            // recently opened visible instance.
            host.WaitFor(() => (form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType() == type && f.Visible)) != null);
            return form;
        }

        /// <summary>
        /// BeginInvoke only queues the action, unlike the Invoke behind host.Ui. A click that calls
        /// ShowDialog would otherwise block the test thread, which could then never find and answer
        /// the dialog.
        /// </summary>
        void Later(Action action) => host.Ui(() => Instances().BeginInvoke(action));
        static Form Instances() => Grasshopper.Instances.DocumentEditor;

        static Button ButtonOf(Form form, string text) => Host.All(form).OfType<Button>().First(b => b.Text == text);

        /// <summary>Opens the settings dialog from the Monaco editor's settings button.</summary>
        Form OpenSettings(Form monaco)
        {
            Later(() => Host.All(monaco).OfType<ToolStrip>().SelectMany(s => s.Items.Cast<ToolStripItem>()).First(i => i.ToolTipText == "AI Settings").PerformClick());
            return WaitForm(typeof(AISettingsForm));
        }

        /// <summary>Closes the dialog and waits until the editor has read the settings again.</summary>
        void CloseSettings(Form monaco, Form settings)
        {
            // The editor's current aiSettings object is captured before closing. The wait ends
            // only when a different object has been assigned, and WaitFor fails after 30 seconds
            // if the same instance is kept.
            var read = host.Ui(() => MonacoEditorTests.Field(monaco, "aiSettings"));
            host.Ui(() => ButtonOf(settings, "Close").PerformClick());
            host.WaitFor(() => MonacoEditorTests.Field(monaco, "aiSettings") != read);
        }

        void AddProvider(Form settings, string name, string key)
        {
            Later(() => ButtonOf(settings, "Add API Key").PerformClick());
            var add = WaitForm(typeof(AddProviderForm));
            host.Ui(() =>
            {
                // Host.All lists controls depth-first in Controls order, so the name box is
                // assumed to come before the key box.
                var boxes = Host.All(add).OfType<TextBox>().ToList();
                boxes[0].Text = name;
                boxes[1].Text = key;
                ButtonOf(add, "OK").PerformClick();
            });
            var grid = host.Ui(() => Host.All(settings).OfType<DataGridView>().Single());
            // Waits for the grid to show the new name, which confirms that the add dialog's OK was
            // handled before the next step.
            host.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells["Name"].Value == name));
        }

        /// <summary>Sends the prompt once the previous reply has enabled Send again.</summary>
        void Chat(Form monaco, string prompt)
        {
            var send = host.Ui(() => ButtonOf(monaco, "Send"));
            // Send is assumed to stay disabled while a reply is pending, so waiting for Enabled
            // keeps two prompts from overlapping.
            host.WaitFor(() => send.Enabled);
            Later(() =>
            {
                // The prompt box is found as the form's single multiline TextBox, and Single
                // throws if there are none or several.
                Host.All(monaco).OfType<TextBox>().Single(t => t.Multiline).Text = prompt;
                send.PerformClick();
            });
        }

        [Fact]
        public void ChatWarnsWithoutProviderThenFillsEditorAndCanvasAndShowsARefusedKey()
        {
            File.Delete(SettingsFile);
            var doc = host.NewDocument();
            var monaco = MonacoEditorTests.Open(host);
            Chat(monaco, "x = 1");
            // The settings file was just deleted, so no provider is configured and the editor
            // shows this warning instead of sending the prompt.
            Assert.Contains("select an AI provider", host.AnswerMessageBox("No AI Provider"));

            string prefix = FreePrefix();
            var server = AIServer.Program.Start(prefix, "good-key");
            try
            {
                var settings = OpenSettings(monaco);
                AddProvider(settings, "Local", "good-key");
                // As the README says: point the provider at the stand-in server in ai_settings.json.
                File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace("https://generativelanguage.googleapis.com", prefix.TrimEnd('/')));
                CloseSettings(monaco, settings);
                Chat(monaco, "def f():\n    return 1");
                // MC is the example document's component that should receive the code taken from
                // the reply, compared here character for character with the prompt's code.
                host.WaitFor(() => (string)Host.Output(doc, "MC") == "def f():\n    return 1");
                Assert.StartsWith("\"Here is the code:\\n```", MonacoEditorTests.Script(monaco, "editor.getValue()"));

                // The server was started with "good-key", so after this replacement its requests
                // should be refused.
                File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace("good-key", "bad-key"));
                settings = OpenSettings(monaco);
                // Opening and closing the dialog changes nothing in it; this only makes the editor
                // reload the edited file with the bad key.
                CloseSettings(monaco, settings);
                Chat(monaco, "y = 2");
                Assert.StartsWith("Error getting AI response: Error getting AI completion: API request failed:", host.AnswerMessageBox("AI Error"));
            }
            finally
            {
                // Stops the server even when an assertion above fails, so its listener does not
                // outlive the test.
                server.Stop();
            }
        }

        [Fact]
        public void SettingsDialogAddsSelectsRenamesEditsAndDeletesProviders()
        {
            File.Delete(SettingsFile);
            var monaco = MonacoEditorTests.Open(host);
            var settings = OpenSettings(monaco);
            var grid = host.Ui(() => Host.All(settings).OfType<DataGridView>().Single());

            Later(() => ButtonOf(settings, "Add API Key").PerformClick());
            var add = WaitForm(typeof(AddProviderForm));
            // OK with an empty name must show a validation error and leave the dialog open, as the
            // next two asserts check.
            Later(() => ButtonOf(add, "OK").PerformClick());
            Assert.Equal("Name is required.", host.AnswerMessageBox("Validation Error"));
            Assert.True(host.Ui(() => add.Visible));
            host.Ui(() => ButtonOf(add, "Cancel").PerformClick());
            host.Gone(add);
            AddProvider(settings, "First", "key1");
            AddProvider(settings, "Second", "key2");

            host.Ui(() =>
            {
                // The first provider added becomes selected on its own. Checking the second row
                // clears the first, so at most one row is checked.
                Assert.Equal(true, grid.Rows[0].Cells["IsSelected"].Value);
                grid.Rows[1].Cells["IsSelected"].Value = true;
                Assert.Equal(false, grid.Rows[0].Cells["IsSelected"].Value);
                grid.CurrentCell = grid.Rows[1].Cells["Name"];
                grid.BeginEdit(false);
                grid.EditingControl.Text = "Renamed";
                grid.EndEdit();
                // Load reads the file again, so this proves the rename was saved as soon as the
                // edit ended.
                Assert.Equal("Renamed", AIProviderSettings.Load().SelectedProvider.Name);
            });

            // DataGridViewCellEventArgs takes (columnIndex, rowIndex), so this double-clicks
            // column 2 of row 0, the "First" provider, which opens its key editor.
            Later(() => Host.Raise(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(2, 0)));
            var edit = WaitForm(typeof(EditApiKeyForm));
            // A key of only whitespace counts as missing.
            Later(() => { Host.All(edit).OfType<TextBox>().Single().Text = " "; ButtonOf(edit, "OK").PerformClick(); });
            Assert.Equal("API key is required.", host.AnswerMessageBox("Validation Error"));
            host.Ui(() => { Host.All(edit).OfType<TextBox>().Single().Text = "new-key"; ButtonOf(edit, "OK").PerformClick(); });
            host.WaitFor(() => AIProviderSettings.Load().Providers[0].ApiKey == "new-key");

            host.Ui(() =>
            {
                // What the Delete key does to a selected row: ask, then remove.
                var row = grid.Rows[1];
                // Raises the deleting event that a Delete key press would raise and then removes
                // the row, which is the selected "Renamed" provider.
                Host.Raise(grid, "OnUserDeletingRow", new DataGridViewRowCancelEventArgs(row));
                grid.Rows.Remove(row);
                ButtonOf(settings, "Close").PerformClick();
            });
            var saved = AIProviderSettings.Load();
            Assert.Equal("First", saved.Providers.Single().Name);
            // After the selected provider is deleted, the remaining one must become selected.
            Assert.True(saved.Providers[0].IsSelected);
        }

        [Fact]
        public void ProviderSettingsKeepOneSelected() => host.Ui(() =>
        {
            // A file that is not valid JSON must load as an empty list instead of throwing.
            File.WriteAllText(SettingsFile, "{ not json");
            var settings = AIProviderSettings.Load();
            Assert.Empty(settings.Providers);
            settings.AddProvider("A", "1");
            settings.AddProvider("B", "2");
            settings.AddProvider("C", "3");
            Assert.Equal("A", settings.SelectedProvider.Name);
            settings.SelectProvider("C");
            // Each call saves the settings, and every check reloads from disk: removing the
            // selected C moves the selection back to A, and selecting an unknown name leaves none
            // selected.
            Assert.Equal("C", AIProviderSettings.Load().SelectedProvider.Name);
            settings.RemoveProvider("C");
            Assert.Equal("A", AIProviderSettings.Load().SelectedProvider.Name);
            settings.SelectProvider("none");
            Assert.Null(AIProviderSettings.Load().SelectedProvider);
        });

        [Fact]
        public async Task ChatServiceGivesEmptyTextWithoutCandidates()
        {
            string prefix = FreePrefix();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Answers exactly one request with a JSON body that has no candidates field.
            var answered = listener.GetContextAsync().ContinueWith(t =>
            {
                var bytes = Encoding.UTF8.GetBytes("{\"promptFeedback\":{}}");
                t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                t.Result.Response.Close();
            });
            var service = new AIChatService(new AIProvider { BaseUrl = prefix.TrimEnd('/'), Model = "m", ApiKey = "k" });
            Assert.Equal("", await service.GetCompletion("hello"));
            // Waiting for the reply to be written keeps listener.Stop from cutting off the
            // response.
            await answered;
            listener.Stop();
        }

        [Fact]
        public void CodeBlockExtractionDropsTheLabelLineAndNeedsAClosingFence()
        {
            // Creates the form without running its constructor, so none of its controls are built.
            // The private ExtractCodeBlocks is then reached through reflection.
            var form = FormatterServices.GetUninitializedObject(typeof(MonacoEditorForm));
            string Extract(string reply) =>
                (string)typeof(MonacoEditorForm).GetMethod("ExtractCodeBlocks", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { reply });
            // The label line "python" is dropped, and only the first fenced block's text is
            // returned; the trailing ```x``` adds nothing.
            Assert.Equal("print(1)", Extract("Here:\n```python\nprint(1)\n```\nmore ```x```"));
            Assert.Equal("a = 1\nb = 2", Extract("```\na = 1\nb = 2\n```"));
            // An opening fence with no closing fence gives an empty string, the same as a reply
            // with no fence at all.
            Assert.Equal("", Extract("```python\nprint(1)"));
            Assert.Equal("", Extract("no code"));
        }
    }
}
