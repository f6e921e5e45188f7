/*
 * Dialog for managing AI providers. It loads the settings once, shows one grid row per provider
 * and writes user actions back into that same settings object, which saves itself. Ticking a box
 * selects a provider, editing the Name cell renames it, and deleting a row removes it.
 * Double-clicking the key cell opens EditApiKeyForm, and the Add button opens AddProviderForm and
 * rebuilds the grid. Rows are matched to providers by name. The name captured when a cell edit
 * begins is used to find the provider being renamed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExtraButtons
{
    public partial class AISettingsForm : Form
    {
        /// <summary>
        /// Filled by LoadSettings. Every handler changes this instance and relies on its methods or
        /// Save to persist.
        /// </summary>
        private AIProviderSettings settings;
        private DataGridView gridView;
        private Button addButton;
        private Button closeButton;
        /// <summary>
        /// Set in CellBeginEdit. GridView_CellValueChanged uses it to find the provider under its
        /// old name and to put back a name that was cleared.
        /// </summary>
        private string editingName;

        public AISettingsForm()
        {
            InitializeComponent();
            // Must run before LoadSettings, because RefreshGrid fills the gridView created here.
            InitializeUI();
            LoadSettings();
        }

        private void InitializeUI()
        {
            Text = "API Settings";
            Size = new Size(600, 400);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // Create DataGridView
            gridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = true
            };

            // Add columns
            gridView.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "IsSelected",
                HeaderText = "Selected",
                Width = 60
            });
            // The column names IsSelected, Name and ApiKey are looked up by string in every
            // handler, so they must stay in step.
            gridView.Columns.Add("Name", "Provider Name");
            var apiKeyColumn = new DataGridViewTextBoxColumn
            {
                Name = "ApiKey",
                HeaderText = "API Key"
            };

            apiKeyColumn.DefaultCellStyle.Format = "********";
            gridView.Columns.Add(apiKeyColumn);



            // Create button panel
            var buttonPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50
            };

            addButton = new Button
            {
                Text = "Add API Key",
                Width = 120,
                Location = new Point(10, 10)
            };

            closeButton = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.Cancel,
                Width = 100,
                Location = new Point(140, 10)
            };

            buttonPanel.Controls.Add(addButton);
            buttonPanel.Controls.Add(closeButton);

            // Docking lays out the last-added control first, so the panel takes the bottom 50
            // pixels before the grid fills the rest.
            Controls.Add(gridView);
            Controls.Add(buttonPanel);

            // Event handlers
            gridView.CellBeginEdit += (s, e) =>
            {
                // Header cells (row index -1) clear the captured name.
                editingName = e.RowIndex >= 0 ? gridView.Rows[e.RowIndex].Cells["Name"].Value?.ToString() : null;
            };
            gridView.CellValueChanged += GridView_CellValueChanged;
            gridView.UserDeletingRow += GridView_UserDeletingRow;
            addButton.Click += AddButton_Click;
            closeButton.Click += (s, e) => Close();

            // Add cell formatting event handler
            gridView.CellFormatting += (s, e) =>
            {
                // Shows any non-null key cell as 12 bullets. RefreshGrid never puts the real key
                // into the grid.
                if (e.ColumnIndex == gridView.Columns["ApiKey"].Index && e.Value != null)
                {
                    e.Value = new string('•', 12);
                    e.FormattingApplied = true;
                }
            };

            gridView.CellDoubleClick += (s, e) =>
            {
                if (e.ColumnIndex == gridView.Columns["ApiKey"].Index && e.RowIndex >= 0)
                {
                    var row = gridView.Rows[e.RowIndex];
                    string name = row.Cells["Name"].Value?.ToString();
                    // The row's name is the only link to its provider; if names repeat, the first
                    // match is used.
                    var provider = settings.Providers.Find(p => p.Name == name);

                    if (provider != null)
                    {
                        using (var editForm = new EditApiKeyForm(provider.ApiKey))
                        {
                            if (editForm.ShowDialog() == DialogResult.OK)
                            {
                                // The new key is stored and saved. The grid already shows bullets,
                                // so it is not refreshed.
                                provider.ApiKey = editForm.ApiKey;
                                settings.Save();
                            }
                        }
                    }
                }
            };
        }

        private void LoadSettings()
        {
            settings = AIProviderSettings.Load();
            RefreshGrid();
        }

        private void RefreshGrid()
        {
            // Rebuilds every row in the same order as Providers, with a fixed bullet string in the
            // key column.
            gridView.Rows.Clear();
            foreach (var provider in settings.Providers)
            {
                gridView.Rows.Add(
                    provider.IsSelected,
                    provider.Name,
                    "••••••••••••"
                );
            }
        }

        private void GridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Header-row changes are ignored.
            if (e.RowIndex < 0) return;

            var row = gridView.Rows[e.RowIndex];
            string name = row.Cells["Name"].Value?.ToString();
            // A row without a name cannot be matched to a provider, so nothing is saved for it.
            if (string.IsNullOrEmpty(name))
            {
                // A cleared name is put back, so the grid keeps showing the name that is saved.
                if (e.ColumnIndex == gridView.Columns["Name"].Index && !string.IsNullOrEmpty(editingName))
                    row.Cells["Name"].Value = editingName;
                return;
            }

            // Handle selection
            if (e.ColumnIndex == gridView.Columns["IsSelected"].Index)
            {
                bool isSelected = (bool)row.Cells["IsSelected"].Value;
                // Only a tick is acted on. Clearing a box leaves the saved selection as it is.
                if (isSelected)
                {
                    // Unselect other rows
                    foreach (DataGridViewRow otherRow in gridView.Rows)
                    {
                        if (otherRow.Index != e.RowIndex)
                        {
                            // Each of these assignments raises this handler again for that row.
                            // The value there is false, so it passes through without calling
                            // SelectProvider.
                            otherRow.Cells["IsSelected"].Value = false;
                        }
                    }
                    // Saves the selection.
                    settings.SelectProvider(name);
                }
            }
            // Handle name change
            else if (e.ColumnIndex == gridView.Columns["Name"].Index)
            {
                // Falls back to the current cell value when no edit start was captured.
                string oldName = editingName ?? name;
                var provider = settings.Providers.Find(p => p.Name == oldName);
                if (provider != null)
                {
                    // A blank new name never reaches here; the empty-name branch above handles it
                    // first.
                    provider.Name = row.Cells["Name"].Value?.ToString() ?? "";
                    settings.Save();
                }
            }
        }

        private void GridView_UserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
        {
            string name = e.Row.Cells["Name"].Value?.ToString();
            if (!string.IsNullOrEmpty(name))
            {
                // Removes the provider from the settings before the grid drops the row.
                // RemoveProvider saves the change itself.
                settings.RemoveProvider(name);
            }
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            using (var addForm = new AddProviderForm())
            {
                // AddProviderForm only returns OK when both fields are non-blank.
                if (addForm.ShowDialog() == DialogResult.OK)
                {
                    settings.AddProvider(addForm.ProviderName, addForm.ApiKey);
                    // Rebuilds the grid so the new row and any selection it received appear.
                    RefreshGrid();
                }
            }
        }
    }
}
