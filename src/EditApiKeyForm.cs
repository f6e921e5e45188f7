/*
 * Modal dialog for replacing one provider's API key. It starts filled with the current key,
 * masked. The caller reads ApiKey after ShowDialog returns OK. It uses the same three-column
 * layout, show/hide toggle and closing check as AddProviderForm, but with only the key field.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ExtraButtons
{
    /// <summary>
    /// Has no designer part; the whole UI is built in InitializeUI.
    /// </summary>
    public class EditApiKeyForm : Form
    {
        private TextBox apiKeyBox;
        private Button showHideButton;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// Read live from the text box, so it holds whatever was typed, untrimmed.
        /// </summary>
        public string ApiKey => apiKeyBox.Text;

        public EditApiKeyForm(string currentApiKey)
        {
            // The current key is passed in so the box can be filled before the dialog is shown.
            InitializeUI(currentApiKey);
        }

        private void InitializeUI(string currentApiKey)
        {
            this.Text = "Edit API Key";
            Size = new Size(400, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;

            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(10)
            };

            // Same 30/55/15 percent split: label, input, toggle.
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15));

            // API Key field
            mainPanel.Controls.Add(new Label { Text = "API Key:" }, 0, 0);
            // Filling in the current key means OK without edits returns the same key.
            apiKeyBox = new TextBox
            {
                Dock = DockStyle.Fill,
                UseSystemPasswordChar = true,
                Text = currentApiKey
            };
            mainPanel.Controls.Add(apiKeyBox, 1, 0);

            showHideButton = new Button
            {
                Text = "Show",
                Dock = DockStyle.Fill
            };
            // Flips the masking. The button text names what the next click will do.
            showHideButton.Click += (s, e) =>
            {
                apiKeyBox.UseSystemPasswordChar = !apiKeyBox.UseSystemPasswordChar;
                showHideButton.Text = apiKeyBox.UseSystemPasswordChar ? "Show" : "Hide";
            };
            mainPanel.Controls.Add(showHideButton, 2, 0);

            // OK/Cancel buttons
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };

            // The OK button's DialogResult closes the form, which runs the blank-key check in
            // OnFormClosing.
            okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

            // With right-to-left flow, Cancel sits rightmost and OK sits to its left.
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(okButton);

            mainPanel.Controls.Add(buttonPanel, 1, 1);
            mainPanel.SetColumnSpan(buttonPanel, 2);

            Controls.Add(mainPanel);

            // Enter acts as OK and Escape as Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only OK with a blank or whitespace key is blocked. Cancel and the window's close
            // button pass straight to the base method.
            if (DialogResult == DialogResult.OK && string.IsNullOrWhiteSpace(ApiKey))
            {
                MessageBox.Show("API key is required.", "Validation Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Keeps the dialog open. The else branch means base.OnFormClosing runs only when
                // the close is allowed.
                e.Cancel = true;
            }
            else
            {
                base.OnFormClosing(e);
            }
        }
    }
}
