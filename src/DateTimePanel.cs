/*
 * Builds a hidden label near the bottom centre of the active Grasshopper canvas, plus a one-second
 * WinForms timer whose ticks rewrite that label with the current time, optionally preceded by a
 * short or long date. Both objects live in public static fields, so DateTimeMenu must run before
 * any tick reaches UpdateTimeLabel. DateTimeMenu creates the timer without starting it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
namespace ExtraButtons
{
    public static class DateTimePanel
    {
        public static System.Windows.Forms.Label timenow;
        public static System.Windows.Forms.Timer timer;

        public static Label DateTimeMenu()
        {
            GH_Canvas canvas = Grasshopper.Instances.ActiveCanvas;
            timenow = new Label()
            {
                Anchor = AnchorStyles.Bottom,
                BackColor = Color.Transparent,
                ForeColor = Color.Black,
                AutoSize = true,
            };
            // The position uses the label's width before any text is set. For example, a canvas
            // 1000 wide with a label 100 wide gives x = 450, and the label sits 50 pixels above
            // the label height from the bottom edge.
            timenow.Location = new Point((canvas.Width - timenow.Width) / 2, canvas.Height - timenow.Height - 50);
            timenow.Font = new Font(timenow.Font.FontFamily, 15, FontStyle.Regular);
            timenow.TextAlign = ContentAlignment.MiddleCenter;
            timenow.Hide();

            timer = new System.Windows.Forms.Timer()
            {
                Interval = 1000 // set timer interval to 1 second
            };
            timer.Tick += new EventHandler(UpdateTimeLabel);
            return timenow;
        }



        /// <summary>
        /// The three checks run in order and the first checked option wins. If none is checked, the
        /// label keeps its previous text.
        /// </summary>
        internal static void UpdateTimeLabel(object sender, EventArgs e)
        {
            if (ExtraButton.timeonly.Checked == true)
            {
                string time = " " + DateTime.Now.ToLongTimeString() + " ";
                timenow.Text = time;
            }
            else if (ExtraButton.shortdate.Checked == true)
            {
                // The date line gets two leading spaces and the time line one. The newline stacks
                // the date above the time in the auto-sized label.
                string date = "  " + DateTime.Now.ToShortDateString();
                string time = " " + DateTime.Now.ToLongTimeString() + " ";
                timenow.Text = date + "\n" + time;
            }
            else if (ExtraButton.longdate.Checked == true)
            {
                string date = "  " + DateTime.Now.ToLongDateString();
                string time = " " + DateTime.Now.ToLongTimeString() + " ";
                timenow.Text = date + "\n" + time;
            }
        }
    }

}
