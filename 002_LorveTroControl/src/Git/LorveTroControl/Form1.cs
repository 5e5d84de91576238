using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.Linq;

namespace LorveTroControl
{
    public partial class Form1 : Form
    {
        // Load sites from LorveTro config
        private void LoadLorveTroConfigSites()
        {
            try
            {
                // Resolve the LorveTro++ config path
                var resolved = LorveTroResolver.Resolve();
                string configPath = resolved.ConfigXmlPath;

                if (!File.Exists(configPath))
                {
                    MessageBox.Show(
                        $"LorveTro++.config.xml not found at {configPath}",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    return;
                }

                // Clear existing rows before binding
                dgvSites.DataSource = null;
                dgvSites.Rows.Clear();

                // Load the XML document
                var doc = XDocument.Load(configPath);

                // Extract unique site IDs from <channel> elements
                var distinctSites = doc.Descendants("channel")
                    .Select(ch => (string?)ch.Attribute("site"))
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Prepare AdapterSiteMapping objects with Site + Name (leave Name blank for user mapping)
                var sitesList = distinctSites.Select(site => new AdapterSiteMapping { Site = site, Name = "" }).ToList();

                // Bind to DataGridView using BindingList<T>
                dgvSites.DataSource = new BindingList<AdapterSiteMapping>(sitesList);

                // Populate dgvSites OVPN File column with blank
                var ovpnCombo = dgvSites.Columns["OVPN File"] as DataGridViewComboBoxColumn;
                if (ovpnCombo != null && !ovpnCombo.Items.Contains(""))
                {
                    ovpnCombo.Items.Insert(0, "");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error loading LorveTro config: {ex.Message}",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        // Save adapter settings to file
        private void SaveAdapterSettings()
        {
            if (adapterSettings.Vpn == null)
            {
                adapterSettings.Vpn = new VpnConfigFile();
            }

            adapterSettings.Vpn.Username = txtUsername.Text;
            adapterSettings.Vpn.Password = txtPassword.Text;
            adapterSettings.Vpn.Sites = ((BindingList<AdapterSiteMapping>)dgvSites.DataSource).ToList();

            string json = JsonSerializer.Serialize(adapterSettings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText("adaptersettings.json", json);

            statusLabel.Text = "Adapter settings saved.";
        }

        // Load adapter settings from adaptersettings.json
        private void LoadAdapterSettingsFromFile()
        {
            if (!File.Exists("adaptersettings.json"))
            {
                MessageBox.Show("No saved adapter settings found.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string json = File.ReadAllText("adaptersettings.json");
            var settings = JsonSerializer.Deserialize<AdapterConfigFile>(json);

            if (settings?.Vpn == null) return;

            // Load username and password
            txtUsername.Text = settings.Vpn.Username;
            txtPassword.Text = settings.Vpn.Password;

            // Load site/ovpn mapping into the DataGridView
            dgvSites.DataSource = new BindingList<AdapterSiteMapping>(settings.Vpn.Sites);

            // Populate OVPN File column with unique Name values
            var ovpnCombo = dgvSites.Columns["OVPN File"] as DataGridViewComboBoxColumn;
            if (ovpnCombo != null)
            {
                ovpnCombo.Items.Clear();
                ovpnCombo.Items.Add(""); // Blank first

                // Add OVPN Names
                var ovpnNames = settings.Vpn.Sites.Select(s => s.Name).Distinct();
                foreach (var name in ovpnNames)
                {
                    if (!string.IsNullOrEmpty(name) && !ovpnCombo.Items.Contains(name))
                    {
                        ovpnCombo.Items.Add(name);
                    }
                }
            }
        }

        // Load OVPN files from folder and populate dgvSites OVPN File dropdown
        private void LoadOvpnFiles()
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Select the folder containing your OVPN files";

                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    string folderPath = fbd.SelectedPath;
                    if (adapterSettings == null)
                    {
                        adapterSettings = new AdapterConfigFile();
                    }
                    if (adapterSettings.Vpn == null)
                    {
                        adapterSettings.Vpn = new VpnConfigFile();
                    }

                    if (Directory.Exists(folderPath))
                    {
                        adapterSettings.Vpn.OvpnFolder = folderPath;
                    }

                    var ovpnNames = Directory.GetFiles(folderPath, "*.ovpn")
                        .Select(f => Path.GetFileNameWithoutExtension(f))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    var ovpnCombo = dgvSites.Columns["OVPN File"] as DataGridViewComboBoxColumn;
                    if (ovpnCombo != null)
                    {
                        ovpnCombo.Items.Clear();
                        ovpnCombo.Items.Add(""); // Blank first

                        foreach (var name in ovpnNames)
                        {
                            ovpnCombo.Items.Add(name);
                        }
                    }

                    //Clear current OVPN File selections in dgvSites
                    foreach (DataGridViewRow row in dgvSites.Rows)
                    {
                        row.Cells["OVPN File"].Value = "";
                    }

                }
            }
        }

        private void InitializeXmlToolsTab()
        {
            tableLayoutPanel3.Controls.Clear();
            // Configure row/col counts
            tableLayoutPanel3.ColumnCount = 3;  // Label | Field/Input | Utility
            tableLayoutPanel3.RowCount = 7;


            // Column styles: left auto, middle 300, right 220
            tableLayoutPanel3.ColumnStyles.Clear();
            tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            // Row styles: heights as specified for each row

            tableLayoutPanel3.RowStyles.Clear();
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Absolute, 8F));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));


            // Create button for selecting source XML file
            btnXmlToolsSource = new Button { Text = "Source XML", Name = "btnXmlToolsSource", AutoSize = true };
            btnXmlToolsSource.Click += btnXmlToolsSource_Click;

            // txtSourceXml will display the path of the loaded source XML file
            txtSourceXml = new TextBox { Width = 300, ReadOnly = true };

            // Buttons for loading and saving profile settings
            btnXmlToolsLoad = new Button { Text = "Load Profile", Name = "btnXmlToolsLoad", AutoSize = true };
            btnXmlToolsLoad.Click += btnXmlToolsLoad_Click;

            chkRunOnConsoleStart = new CheckBox { Text = "Run When Console is Started", Name = "xmlToolsRunOnStart", AutoSize = true, Checked = true };

            btnXmlToolsSave = new Button { Text = "Save Profile", Name = "btnXmlToolsSave", AutoSize = true };
            btnXmlToolsSave.Click += btnXmlToolsSave_Click;

            chkIncludeStars = new CheckBox { Text = "Convert Star Ratings to ⭐⯨☆ format.", Name = "xmlToolsIncludeStars", AutoSize = true, Checked = true };


            tableLayoutPanel3.Controls.Add(btnXmlToolsSource, 0, 1);
            tableLayoutPanel3.Controls.Add(txtSourceXml, 1, 1);
            tableLayoutPanel3.Controls.Add(btnXmlToolsLoad, 0, 2);
            tableLayoutPanel3.Controls.Add(chkRunOnConsoleStart, 1, 2);
            tableLayoutPanel3.Controls.Add(btnXmlToolsSave, 0, 3);
            tableLayoutPanel3.Controls.Add(chkIncludeStars, 1, 3);
            // Label for timezone dropdown

            var lblTimezone = new Label
            {
                Text = "Timezone:",
                Name = "xmlToolsTimezoneLabel",
                AutoSize = false,
                Height = 25,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 6, 0, 0)
            };
            lblTimezone.TextAlign = ContentAlignment.MiddleLeft;
            cbTimezone = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };

            var zones = TimeZoneInfo.GetSystemTimeZones()
                .Select(tz => new { tz.Id, tz.DisplayName })
                .ToList();
            zones.Insert(0, new { Id = "", DisplayName = "No Timezone Adjustment" });

            cbTimezone.DataSource = zones;
            cbTimezone.DisplayMember = "DisplayName";
            cbTimezone.ValueMember = "Id";

            tableLayoutPanel3.Controls.Add(lblTimezone, 0, 4);
            tableLayoutPanel3.Controls.Add(cbTimezone, 1, 4);

            // New TextBox for logo file path
            var lblLogoFile = new Label { Text = "Logo File:", Name = "xmlToolsLogoLabel", AutoSize = false, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(0, 6, 0, 0) };
            lblLogoFile.TextAlign = ContentAlignment.MiddleLeft;
            tbLogoFile = new TextBox { Width = 300, ReadOnly = true, Anchor = AnchorStyles.Left };
            var btnBrowseLogo = new Button { Text = "Browse...", Name = "btnXxmlToolsBrowseLogo", AutoSize = true };
            btnBrowseLogo.Click += btnBrowseLogo_Click;

            var panelLogoSelect = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            panelLogoSelect.Controls.Add(lblLogoFile);
            panelLogoSelect.Controls.Add(btnBrowseLogo);

            tableLayoutPanel3.Controls.Add(panelLogoSelect, 0, 5);
            tableLayoutPanel3.Controls.Add(tbLogoFile, 1, 5);          

            // Quick merge file list
            var lblMergeFiles = new Label { Text = "Quick Merge(no profile settings)", Name = "xmlToolsMergeLabel", AutoSize = true, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };

            lbMergeFiles = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.One };

            var btnAdd = new Button { Text = "Merge Add File", Name = "btnXmlToolsAdd", AutoSize = true };
            var btnDelete = new Button { Text = "Merge Remove Selected", Name = "btnXmlToolsDelete", AutoSize = true };
            btnXmlToolsMerge = new Button { Text = "Merge Files", Name = "btnXmlToolsMerge", AutoSize = true };
            btnXmlToolsMerge.Click += btnXmlToolsMerge_Click;

            // Add a new button for Exec Profile
            var btnExecProfile = new Button
            {
                Text = "Run Profile",
                Name = "btnXmlToolsRun",
                AutoSize = true,
                BackColor = Color.LightSteelBlue
            };

            // Create a panel for the buttons
            var panelButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            btnExecProfile.UseVisualStyleBackColor = false;
            btnExecProfile.Click += btnXmlToolsRunProfile_Click;

            // Add buttons to the panel
            panelButtons.Controls.Add(btnExecProfile);
            panelButtons.Controls.Add(btnDelete);
            panelButtons.Controls.Add(btnXmlToolsMerge);

            tableLayoutPanel3.Controls.Add(lblMergeFiles,2, 1);
            tableLayoutPanel3.Controls.Add(btnAdd, 2, 2);
            tableLayoutPanel3.Controls.Add(lbMergeFiles, 2, 3);

            tableLayoutPanel3.SetRowSpan(lbMergeFiles, 2);

            // Add the panel for buttons in the TableLayoutPanel
            tableLayoutPanel3.Controls.Add(panelButtons, 2, 5);

            // Setup DataGridView for channel settings
            dgvXmlToolsSites = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false };

            tableLayoutPanel3.Controls.Add(dgvXmlToolsSites, 0, 6);  // Column 0
            tableLayoutPanel3.SetColumnSpan(dgvXmlToolsSites, 3);    // Stretch across all 3 columns

            var timeAdjustOptions = new List<string> { "" }; // Start with blank option
            for (int i = -12; i <= 12; i++)
                timeAdjustOptions.Add($"{i:00;-00}:00");

            dgvXmlToolsSites.AutoGenerateColumns = false;
            dgvXmlToolsSites.Columns.Clear();

            dgvXmlToolsSites.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "DisplayName",
                HeaderText = "Channel Name",
                DataPropertyName = "DisplayName",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                SortMode = DataGridViewColumnSortMode.Automatic
            });

            dgvXmlToolsSites.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ChannelId",
                HeaderText = "Channel ID",
                DataPropertyName = "ChannelId",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells,
                SortMode = DataGridViewColumnSortMode.Automatic
            });

            dgvXmlToolsSites.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "TimeAdjust",
                HeaderText = "Time Offset",
                DataPropertyName = "TimeAdjust",
                DataSource = timeAdjustOptions,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
            });

            // Make LogoUrl column a combo box with a blank option
            var logoColumn = new DataGridViewComboBoxColumn
            {
                Name = "Logo",
                HeaderText = "Custom Logo",
                DataPropertyName = "LogoUrl",
                // Use a List<string> with a blank option for initial DataSource
                DataSource = new List<string> { "" },
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            };

            dgvXmlToolsSites.Columns.Add(logoColumn);

            // Wire up DataError handler here properly inside Form1 where dgvXmlToolsSites is accessible
            dgvXmlToolsSites.DataError += (s, e) =>
            {
                var cell = dgvXmlToolsSites[e.ColumnIndex, e.RowIndex];
                LogRun("XML-TOOLS", "WARN", $"Invalid value '{cell?.Value}' in column {dgvXmlToolsSites.Columns[e.ColumnIndex].Name}");
                e.ThrowException = false;
            };

            // Load Source XML

            btnXmlToolsSource.Click += (s, e) =>
            {
                try
                {
                    using var ofd = new OpenFileDialog { Filter = "XML Files (*.xml)|*.xml" };
                    if (ofd.ShowDialog() != DialogResult.OK) return;

                    txtSourceXml.Text = ofd.FileName;
                    currentToolsProfile.SourceXmlPath = ofd.FileName;

                    var doc = XDocument.Load(ofd.FileName);
                    var channels = ExtractChannels(doc) ?? new List<ChannelInfo>();

                    dgvXmlToolsSites.DataSource = new BindingList<ChannelInfo>(channels);
                    dgvXmlToolsSites.DataError += (s2, e2) =>
                    {
                        var cell = dgvXmlToolsSites[e2.ColumnIndex, e2.RowIndex];
                        LogRun("XML-TOOLS", "WARN", $"Invalid value '{cell?.Value}' in column {dgvXmlToolsSites.Columns[e2.ColumnIndex].Name}");
                        e2.ThrowException = false;
                    };

                    LogRun("XML-TOOLS", "INFO", "Source XML loaded: " + ofd.FileName);
                }
                catch (Exception ex)
                {
                    if (!autorun)
                    {
                        MessageBox.Show("Error loading source XML: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    LogRun("XML-TOOLS", "ERROR", "Error loading source XML: " + ex.Message);
                }
            };

            // Save Profile

            btnXmlToolsSave.Click += (s, e) =>
            {
                try
                {
                    string profilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XmlToolsProfile.json");

                    currentToolsProfile.SourceXmlPath = txtSourceXml?.Text;
                    currentToolsProfile.LogoFilePath = tbLogoFile?.Text;
                    currentToolsProfile.Timezone = cbTimezone?.SelectedValue?.ToString() ?? "";
                    currentToolsProfile.MergeFiles = lbMergeFiles.Items.Cast<string>().ToList();
                    currentToolsProfile.RunOnConsoleStart = chkRunOnConsoleStart.Checked;
                    currentToolsProfile.IncludeStars = chkIncludeStars.Checked;


                    if (dgvXmlToolsSites.DataSource is BindingList<ChannelInfo> sitesList)
                    {
                        currentToolsProfile.Channels = sitesList.ToList();
                    }

                    SaveProfile(profilePath, currentToolsProfile);

                    if (!autorun)
                    {
                        statusLabel.Text = "Profile saved successfully.";
                    }

                    LogRun("XML-TOOLS", "INFO", "Profile saved successfully.");
                }
                catch (Exception ex)
                {
                    if (!autorun)
                    {
                        MessageBox.Show("Error saving profile: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    LogRun("XML-TOOLS", "ERROR", "Error saving profile: " + ex.Message);
                }
            };
            

            // Merge Files
            btnXmlToolsMerge.Click += (s, e) =>
            {
                try
                {                    
                    LogRun("XML-TOOLS", "INFO", "LorveTroControl - Merge");
                    LogRun("XML-TOOLS", "INFO", "Merge manually started using no profile settings.");
                    string profilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XmlToolsProfile.json");
                    currentToolsProfile = LoadProfile(profilePath) ?? new ProfileData();

                    currentToolsProfile.MergeFiles = lbMergeFiles.Items.Cast<string>().ToList();
                    currentToolsProfile.SourceXmlPath = txtSourceXml.Text;
                    currentToolsProfile.LogoFilePath = tbLogoFile.Text;
                    currentToolsProfile.Timezone = cbTimezone.SelectedValue?.ToString() ?? "";
                    currentToolsProfile.RunOnConsoleStart = chkRunOnConsoleStart.Checked;
                    currentToolsProfile.IncludeStars = chkIncludeStars.Checked;


                    if (currentToolsProfile.MergeFiles == null || currentToolsProfile.MergeFiles.Count == 0)
                    {
                        if (!autorun)
                        {
                            MessageBox.Show("No files selected to merge.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        LogRun("XML-TOOLS", "INFO", "No files selected to merge.");
                        return;
                    }

                    inputFiles = currentToolsProfile.MergeFiles.Select(file => XDocument.Load(file)).ToList();
                    outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "merged.xml");

                    RunProfileOperations(currentToolsProfile, inputFiles, outputPath);

                    if (!autorun)
                    {
                        statusLabel.Text = "Merge complete! Saved to " + outputPath;
                    }

                    LogRun("XML-TOOLS", "INFO", "Merge complete! Saved to " + outputPath);
                }
                catch (Exception ex)
                {
                    if (!autorun)
                    {
                        MessageBox.Show("Error during merge: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    LogRun("XML-TOOLS", "ERROR", "Error during merge: " + ex.Message);
                }
            };

            // other button events
            btnAdd.Click += (s, e) =>
            {
                using var ofd = new OpenFileDialog { Filter = "XML Files (*.xml)|*.xml" };
                ofd.Multiselect = true;
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    foreach (string file in ofd.FileNames)
                    {
                        if (!lbMergeFiles.Items.Contains(file))
                        {
                            lbMergeFiles.Items.Add(file);
                            LogRun("XML-TOOLS", "INFO", "Added file: " + file);
                        }
                    }
                }
            };

            btnDelete.Click += (s, e) =>
            {
                if (lbMergeFiles.SelectedItem is string selected)
                {
                    lbMergeFiles.Items.Remove(selected);
                    LogRun("XML-TOOLS", "INFO", $"Removed file: {selected}");
                }
            };
        }

        private ProfileData? LoadProfile(string path)
        {
            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ProfileData>(json);
        }

        private void SaveProfile(string path, ProfileData currentToolsProfile)
        {
            string json = JsonSerializer.Serialize(currentToolsProfile, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
    }
}
