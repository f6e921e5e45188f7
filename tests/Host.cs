using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Xunit;

namespace ExtraButtons.Tests
{
    /// <summary>Runs the README's start on a UI thread of its own, once for all tests.</summary>
    public sealed class Host : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "extrabuttons-tests-" + Guid.NewGuid().ToString("N"));
        GH_DocumentEditor editor;

        public Host()
        {
            // AIProviderSettings keeps its file under the application-data folder, which Mono takes from here.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            Directory.CreateDirectory(Folder);
            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                editor = ExampleHost.Program.Start(Path.Combine(Folder, "start.gh"));
                editor.Shown += (s, e) => shown.Set();
                Application.Run(editor);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.Wait(60000), "the editor did not open");
        }

        public T Ui<T>(Func<T> func) => (T)editor.Invoke(func);
        public void Ui(Action action) => editor.Invoke(action);

        /// <summary>Waits, with the UI running, until the condition holds on the UI thread.</summary>
        public void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Ui(condition))
            {
                if (DateTime.Now > end)
                    Assert.Fail("timed out; open: " + string.Join(", ", Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " " + f.Text).ToArray())));
                Thread.Sleep(50);
            }
        }

        /// <summary>Opens a fresh example document on the canvas: TE, MC (in a group), a placeholder, the group.</summary>
        public GH_Document NewDocument() => Ui(() => ExampleHost.Program.OpenExampleDocument(Path.Combine(Folder, "doc.gh")));
        public static GH_Document ExampleDocument() => ExampleHost.Program.OpenExampleDocument(null);

        public static IGH_DocumentObject Find(GH_Document doc, string nickname) => doc.Objects.First(o => o.NickName == nickname);
        public static object Output(GH_Document doc, string nickname) => ((GH_Component)Find(doc, nickname)).Outputs[0].Data;

        public static ToolStripItem Button(string tip) =>
            ExtraButton.canvasToolbar.Items.Cast<ToolStripItem>().First(i => i.ToolTipText == tip || i.Name == tip);

        public static void Select(GH_Document doc, params string[] nicknames)
        {
            foreach (var o in doc.Objects) o.Attributes.Selected = nicknames.Contains(o.NickName);
        }

        /// <summary>Calls a control's protected On... method, as a key or mouse event from the system does.</summary>
        public static void Raise(object target, string method, EventArgs args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null)
                .Invoke(target, new object[] { args });

        public static void Key(Control control, Keys key, string method = "OnKeyDown") => Raise(control, method, new KeyEventArgs(key));

        /// <summary>Types each character as a keystroke: the box's KeyPress handlers may refuse it.</summary>
        public static void Type(TextBoxBase box, string text)
        {
            foreach (char ch in text)
            {
                var press = new KeyPressEventArgs(ch);
                Raise(box, "OnKeyPress", press);
                if (!press.Handled) box.SelectedText = ch.ToString();
            }
        }

        /// <summary>Answers the open file dialog with the file name, once it shows.</summary>
        public void AnswerFileDialog(string fileName)
        {
            Form dialog = null;
            WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().FullName.Contains("FileDialog") || f.Text == "Save As" || f.Text == "Open")) != null);
            Ui(() =>
            {
                var controls = All(dialog).ToList();
                controls.OfType<ComboBox>().Last(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                controls.OfType<Button>().First(b => b.Text.Contains("Save") || b.Text.Contains("Open")).PerformClick();
            });
        }

        /// <summary>Closes the message box with this caption once it shows, and gives its text.</summary>
        public string AnswerMessageBox(string caption)
        {
            Form box = null;
            WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.GetType().Name.Contains("MessageBox"))) != null);
            var text = Ui(() =>
            {
                box.Close();
                return (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            });
            Gone(box);
            // Let the UI thread return from MessageBox.Show before the next action.
            Thread.Sleep(300);
            return text;
        }

        public void Gone(Form form) => WaitFor(() => !Application.OpenForms.Cast<Form>().Contains(form));

        public static System.Collections.Generic.IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public void Dispose()
        {
            Ui(() => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close()));
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }
}
