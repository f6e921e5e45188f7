/*
 * Builds a hidden command-line text box that runs Rhino commands from the Grasshopper canvas, with
 * autocomplete drawn from Rhino's command names. Enter sends the typed text to Rhino and runs it
 * as a script, then clears the box. Escape clears the box and sends empty input. Each call to
 * ComBox also subscribes a visibility toggle to ExtraButton.command's Click, so calling it twice
 * would toggle two boxes from one click. A TextChanged handler upper-cases the first character.
 */
using Grasshopper.GUI.Canvas;
using Grasshopper.Plugin;
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ExtraButtons
{
    public static class RhinoCommandPanel
    {
        /// <summary>
        /// This list is static, so it is shared by every call to ComBox and lasts for the session.
        /// </summary>
        static List<String> history = new List<string>();
        public static TextBox ComBox()
        {
            GH_Canvas canvas = Grasshopper.Instances.ActiveCanvas;

            // The command names are captured once, when the box is created. Commands that appear
            // later are not suggested.
            string[] commandnames = Command.GetCommandNames(true, true);
            AutoCompleteStringCollection custom = new AutoCompleteStringCollection();
            custom.AddRange(commandnames);

            TextBox historyBox = new TextBox()
            {
                Width = 400
            };
            // This box is never returned or added anywhere; the history list only grows.
            historyBox.KeyDown += (s, e) =>
            {
                Keys key = e.KeyCode;
                if (key == Keys.Return)
                {
                    history.Add(historyBox.Text);
                    // This reads back the entry just appended, so the box text is set to itself.
                    historyBox.Text = history[history.Count - 1];
                }
            };


            //commandline box
            TextBox commandbox = new TextBox()
            {
                Font = new Font("Calibri", 14, FontStyle.Regular, GraphicsUnit.Point),
                Location = new Point(20, 20),
                AutoSize = false,
                Name = "Rhino_commandline",
                Width = 250,
                Height = 32,
                AutoCompleteCustomSource = custom,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource,
                Visible = false
            };


            commandbox.KeyDown += (s, e) =>
            {
                Keys k = e.KeyCode;
                if (k == Keys.Return) // Enter in english keyboard
                {
                    // The text goes to Rhino's command prompt first and is then run as a script
                    // with echo on. The box is cleared afterwards, ready for the next command.
                    GH_PluginUtil.SendKeyCodeToRhino(commandbox.Text);
                    RhinoApp.RunScript(commandbox.Text, true);
                    commandbox.Text = "";
                }
                else if(k == Keys.Escape) //Esc in english keyboard
                {
                    // The box is cleared before the empty input is sent.
                    commandbox.Clear();
                    GH_PluginUtil.SendKeyCodeToRhino("");
                    RhinoApp.RunScript("", true);
                }
            };

            ExtraButton.command.Click += (s, e) =>
            {
                // The two branches cover both states, so each click flips visibility.
                if (commandbox.Visible == true)
                {
                    commandbox.Hide();
                }
                else if (commandbox.Visible == false)
                {
                    commandbox.Show();
                }
            };

            commandbox.TextChanged += (s, e) =>
            {
                if (commandbox.Text.Length > 0)
                {
                    string first = commandbox.Text.Substring(0, 1);
                    // Digits and symbols are unchanged by ToUpper, so they skip the edit. For
                    // example, "circle" becomes "Circle".
                    if (first != first.ToUpper())
                    {
                        // The caret and selection are saved before replacing the first character
                        // and restored afterwards, so typing continues where it was. The
                        // replacement raises TextChanged again, but the first character is then
                        // uppercase, so the nested call stops here.
                        int selectionStart = commandbox.SelectionStart;
                        int selectionLength = commandbox.SelectionLength;
                        commandbox.SelectionStart = 0;
                        commandbox.SelectionLength = 1;
                        commandbox.SelectedText = first.ToUpper();
                        commandbox.SelectionStart = selectionStart;
                        commandbox.SelectionLength = selectionLength;
                    }
                }
            };
            return commandbox;

        }

    }
}
