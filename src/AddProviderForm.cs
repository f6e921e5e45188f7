/*
 * Modal dialog that collects a name and an API key for a new provider. The caller reads
 * ProviderName and ApiKey after ShowDialog returns OK. The controls sit in a three-column table of
 * label, input and toggle button. The key is masked until Show is pressed. Closing with OK is
 * blocked until both fields hold non-blank text, while any other way of closing passes through
 * unchecked.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ExtraButtons
{
    public partial class AddProviderForm : Form
    {
        private TextBox nameBox;
        private TextBox apiKeyBox;
        private Button showHideButton;
        private Button okButton;
        private Button cancelButton;

        public AddProviderForm()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "Add API Key";
            Size = new Size(400, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;

            // Create main panel
            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 3,
                Padding = new Padding(10)
            };

            // Column widths of 30, 55 and 15 percent hold the label, the input and the show/hide
            // button.
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15));

            // Name field
            mainPanel.Controls.Add(new Label { Text = "Name:" }, 0, 0);
            nameBox = new TextBox { Dock = DockStyle.Fill };
            mainPanel.Controls.Add(nameBox, 1, 0);
            // The name box also spans the button column, since it has no toggle.
            mainPanel.SetColumnSpan(nameBox, 2);

            // API Key field
            mainPanel.Controls.Add(new Label { Text = "API Key:" }, 0, 1);
            apiKeyBox = new TextBox
            {
                Dock = DockStyle.Fill,
                UseSystemPasswordChar = true
            };
            mainPanel.Controls.Add(apiKeyBox, 1, 1);

            // Show/Hide button
            showHideButton = new Button
            {
                Text = "Show",
                Dock = DockStyle.Fill,
                Width = 50
            };
            // Flips the masking. The button text names what the next click will do.
            showHideButton.Click += (s, e) =>
            {
                apiKeyBox.UseSystemPasswordChar = !apiKeyBox.UseSystemPasswordChar;
                showHideButton.Text = apiKeyBox.UseSystemPasswordChar ? "Show" : "Hide";
            };
            mainPanel.Controls.Add(showHideButton, 2, 1);

            // OK/Cancel buttons
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };

            // A button's DialogResult sets the form's result and closes it on click, which runs
            // OnFormClosing below.
            okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

            // With right-to-left flow, the first-added Cancel sits rightmost and OK sits to its
            // left.
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(okButton);

            mainPanel.Controls.Add(buttonPanel, 1, 2);
            mainPanel.SetColumnSpan(buttonPanel, 2);

            Controls.Add(mainPanel);

            // Enter acts as OK and Escape as Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Both values are read live from the text boxes and are not trimmed. Validation only
        /// rejects blank input.
        /// </summary>
        public string ProviderName => nameBox.Text;
        public string ApiKey => apiKeyBox.Text;

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                // The name is checked first, so when both fields are empty only the name message
                // appears.
                if (string.IsNullOrWhiteSpace(ProviderName))
                {
                    MessageBox.Show("Name is required.", "Validation Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Cancelling keeps the dialog open for correction. Returning early also skips
                    // base.OnFormClosing, so FormClosing subscribers are not raised.
                    e.Cancel = true;
                    return;
                }

                if (string.IsNullOrWhiteSpace(ApiKey))
                {
                    MessageBox.Show("API key is required.", "Validation Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    e.Cancel = true;
                    return;
                }
            }
            base.OnFormClosing(e);
        }
    }
}
