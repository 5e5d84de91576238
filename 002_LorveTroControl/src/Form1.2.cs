using System.Xml.Linq;
using System.Text.Json;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices.JavaScript;
using System.Diagnostics;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Policy;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Channels;
using System.Windows.Forms;

namespace LorveTroControl
{
    public partial class Form1 : Form
    {
        private void RestoreProfile()
        {
            try
            {
                string defaultProfile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XmlToolsProfile.json");
                if (!File.Exists(defaultProfile))
                {
                    if (!autorun)
                        MessageBox.Show("No saved profile found.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LogRun("XML-TOOLS", "INFO", "No saved profile found.");
                    return;
                }

                currentToolsProfile = LoadProfile(defaultProfile);

                // Populate UI fields
                if (txtSourceXml != null)
                    txtSourceXml.Text = currentToolsProfile.SourceXmlPath ?? "";

                if (tbLogoFile != null)
                    tbLogoFile.Text = currentToolsProfile.LogoFilePath ?? "";

                if (cbTimezone != null && !string.IsNullOrEmpty(currentToolsProfile.Timezone))
                    cbTimezone.SelectedValue = currentToolsProfile.Timezone;

                // Populate merge file list
                if (lbMergeFiles != null)
                {
                    lbMergeFiles.Items.Clear();
                    foreach (string file in currentToolsProfile.MergeFiles ?? new List<string>())
                        lbMergeFiles.Items.Add(file);
                }

                // Populate sites grid
                if (dgvXmlToolsSites != null)
                    dgvXmlToolsSites.DataSource = new BindingList<ChannelInfo>(currentToolsProfile.Channels ?? new List<ChannelInfo>());

                // Load logo file options into grid column
                if (dgvXmlToolsSites != null)
                {
                    var col = dgvXmlToolsSites.Columns["Logo"] as DataGridViewComboBoxColumn;
                    if (col != null)
                    {
                        if (!string.IsNullOrEmpty(currentToolsProfile.LogoFilePath) && File.Exists(currentToolsProfile.LogoFilePath))
                        {
                            List<string> logoFiles = File.ReadAllLines(currentToolsProfile.LogoFilePath).ToList();
                            logoFiles.Insert(0, "");
                            col.DataSource = logoFiles;
                            col.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
                        }
                        else
                        {
                            // Clear list if no file
                            col.DataSource = new List<string> { "" };
                        }
                    }
                }

                if (chkRunOnConsoleStart != null)
                    chkRunOnConsoleStart.Checked = currentToolsProfile.RunOnConsoleStart;

                if (chkIncludeStars != null)
                    chkIncludeStars.Checked = currentToolsProfile.IncludeStars;

                //  Suppress any invalid-value exceptions from the grid during binding	
                if (dgvXmlToolsSites != null)
                {
                    dgvXmlToolsSites.DataError += (s2, e2) => { e2.ThrowException = false; };
                }

                if (!autorun && tabControl1.SelectedTab == tabPage4)  // the form must be visible and xml-tools tab to show messages.
                    statusLabel.Text = "Profile loaded successfully.";
                LogRun("XML-TOOLS", "INFO", "Profile loaded successfully.");
            }
            catch (Exception ex)
            {
                if (!autorun && tabControl1.SelectedTab == tabPage4)  // the form must be visible and xml-tools tab to show messages.
                    MessageBox.Show($"Error loading profile: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                LogRun("XML-TOOLS", "ERROR", $"Error loading profile: {ex.Message}");
            }
        }

        private void RunProfileOperations(ProfileData currentToolsProfile, List<XDocument> inputFiles, string outputPath)
        {
            try
            {
                LogRun("XML-TOOLS", "INFO", "Merging channels and programmes.");
                var mergedDoc = MergeProgrammes(inputFiles, currentToolsProfile.IncludeStars);

                var applyOffsets = currentToolsProfile.Channels.Any(ch =>
                {
                    TimeSpan timeSpan;
                    return ch.TimeAdjust != "0:00" && TimeSpan.TryParse(ch.TimeAdjust, out timeSpan);
                });
                LogRun("XML-TOOLS", "INFO", applyOffsets ? "Applying time offsets." : "No time offsets requested.");
                if (applyOffsets)
                {
                    foreach (var ch in currentToolsProfile.Channels)
                    {
                        TimeSpan timeSpan;
                        if (ch.TimeAdjust != "0:00" && TimeSpan.TryParse(ch.TimeAdjust, out timeSpan))
                        {
                            foreach (var prog in mergedDoc.Root.Elements("programme").Where(p => p.Attribute("channel")?.Value == ch.ChannelId))
                            {
                                var startAttr = prog.Attribute("start")?.Value;
                                var stopAttr = prog.Attribute("stop")?.Value;
                                if (startAttr != null && stopAttr != null)
                                {
                                    var start = DateTime.ParseExact(startAttr, "yyyyMMddHHmmss zzz", null);
                                    var stop = DateTime.ParseExact(stopAttr, "yyyyMMddHHmmss zzz", null);
                                    prog.SetAttributeValue("start", (start + timeSpan).ToString("yyyyMMddHHmmss zzz"));
                                    prog.SetAttributeValue("stop", (stop + timeSpan).ToString("yyyyMMddHHmmss zzz"));
                                }
                            }
                        }
                    }
                }

                var addLogos = currentToolsProfile.Channels.Any(ch =>
                {
                    return !string.IsNullOrEmpty(ch.LogoUrl);
                });
                LogRun("XML-TOOLS", "INFO", addLogos ? "Adding custom logos." : "No custom logos requested.");

                if (addLogos)
                {
                    foreach (var ch in currentToolsProfile.Channels)
                    {
                        if (!string.IsNullOrEmpty(ch.LogoUrl))
                        {
                            var chElem = mergedDoc.Root.Elements("channel").FirstOrDefault(c => c.Attribute("id")?.Value == ch.ChannelId);
                            if (chElem != null)
                            {
                                chElem.Add(new XElement("icon", new XAttribute("src", ch.LogoUrl)));
                            }
                        }
                    }
                }

                var applytimezone = !string.IsNullOrEmpty(currentToolsProfile.Timezone);
                LogRun("XML-TOOLS", "INFO", applytimezone ? "Adjusting timezone." : "No timezone adjustment requested.");

                if (applytimezone)
                {
                    TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(currentToolsProfile.Timezone);
                    foreach (var prog in mergedDoc.Root.Elements("programme"))
                    {
                        var startAttr = prog.Attribute("start")?.Value;
                        var stopAttr = prog.Attribute("stop")?.Value;
                        if (startAttr != null && stopAttr != null)
                        {
                            var start = DateTimeOffset.ParseExact(startAttr, "yyyyMMddHHmmss zzz", null);
                            var stop = DateTimeOffset.ParseExact(stopAttr, "yyyyMMddHHmmss zzz", null);

                            // Convert times to the selected timezone
                            var startConverted = TimeZoneInfo.ConvertTime(start, tz);
                            var stopConverted = TimeZoneInfo.ConvertTime(stop, tz);

                            prog.SetAttributeValue("start", startConverted.ToString("yyyyMMddHHmmss zzz"));
                            prog.SetAttributeValue("stop", stopConverted.ToString("yyyyMMddHHmmss zzz"));
                        }
                    }
                }

                LogRun("XML-TOOLS", "INFO", "Sorting channels.");

                var channels = mergedDoc.Root.Elements("channel").ToList();
                var programmes = mergedDoc.Root.Elements("programme")
                                              .GroupBy(p => p.Attribute("channel")?.Value)
                                              .ToList();
                mergedDoc.Root.RemoveNodes();
                foreach (var ch in channels)
                    mergedDoc.Root.Add(ch);

                foreach (var ch in channels)
                {
                    var progs = programmes.FirstOrDefault(g => g.Key == ch.Attribute("id")?.Value);
                    if (progs != null)
                        foreach (var prog in progs.OrderBy(p => p.Attribute("start")?.Value))
                            mergedDoc.Root.Add(prog);
                }

                LogRun("XML-TOOLS", "INFO", "Saving merged file.");

                mergedDoc.Save(outputPath);

                var applied = new List<string>();
                var skipped = new List<string>();

                if (applyOffsets) applied.Add("offsets");
                else skipped.Add("offsets");

                if (addLogos) applied.Add("logos");
                else skipped.Add("logos");

                if (applytimezone) applied.Add("timezone");
                else skipped.Add("timezone");

                LogRun("XML-TOOLS", "SUMMARY", $"Applied: {string.Join(", ", applied)}. Skipped: {string.Join(", ", skipped)}.");
            }
            catch (Exception ex)
            {
                if (!autorun)
                    MessageBox.Show("Error during profile operations: " + ex.Message);
                LogRun("XML-TOOLS", "ERROR", "Error during profile operations: " + ex.Message);
            }
        }

        //Extract Channels
        private List<ChannelInfo> ExtractChannels(XDocument doc)
        {
            var channels = doc.Descendants("channel")
                .Select(ch => new ChannelInfo
                {
                    DisplayName = ch.Elements("display-name").FirstOrDefault()?.Value ?? "",
                    ChannelId = ch.Attribute("id")?.Value ?? "",
                    TimeAdjust = "",
                    LogoUrl = ""
                })
                .ToList();

            return channels;
        }

        //Merge Programs
        public XDocument MergeProgrammes(List<XDocument> inputFiles, bool includeStars)
        {
            if (includeStars)
                LogRun("XML-TOOLS", "INFO", "Changing Star Rating format.");
            else
                LogRun("XML-TOOLS", "INFO", "No Star Rating change requested.");

            var mergedDoc = new XDocument(new XElement("tv"));
            var seenChannelIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenProgrammeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var doc in inputFiles)
            {
                // Merge channels
                foreach (var chan in doc.Descendants("channel"))
                {
                    string? id = chan.Attribute("id")?.Value;
                    if (!string.IsNullOrEmpty(id) && !seenChannelIds.Contains(id))
                    {
                        mergedDoc.Root.Add(new XElement(chan));
                        seenChannelIds.Add(id);
                    }
                }

                // Merge programmes
                foreach (var prog in doc.Descendants("programme"))
                {
                    string channel = prog.Attribute("channel")?.Value ?? "";
                    string start = prog.Attribute("start")?.Value ?? "";
                    string stop = prog.Attribute("stop")?.Value ?? "";
                    string title = prog.Element("title")?.Value ?? "";
                    string key = $"{channel}|{start}|{stop}|{title}";

                    if (!seenProgrammeKeys.Contains(key))
                    {
                        var newProg = new XElement(prog);

                        // Transform star ratings if includeStars is true
                        if (includeStars)
                        {
                            foreach (var star in newProg.Elements("star-rating"))
                            {
                                string ratingText = star.Element("value")?.Value?.Trim() ?? null;
                                if (!string.IsNullOrWhiteSpace(ratingText))
                                {
                                    double ratingOutOf10 = 0;

                                    // Handle percentage format
                                    if (ratingText.EndsWith("%") && double.TryParse(ratingText.TrimEnd('%'), NumberStyles.Any, CultureInfo.InvariantCulture, out double pct))
                                        ratingOutOf10 = pct / 10.0;
                                    // Handle fraction format
                                    else if (ratingText.Contains("/") && double.TryParse(ratingText.Split('/')[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double raw))
                                        ratingOutOf10 = raw;
                                    // Handle unitless float assumed to be out of 10
                                    else if (double.TryParse(ratingText, NumberStyles.Any, CultureInfo.InvariantCulture, out double raw2))
                                        ratingOutOf10 = raw2;

                                    star.Elements("value").Remove();
                                    star.Add(new XElement("value", FormatStars(ratingOutOf10)));
                                }
                            }
                        }

                        mergedDoc.Root.Add(newProg);
                        seenProgrammeKeys.Add(key);
                    }
                }
            }

            return mergedDoc;
        }

        //Convert Star Ratings to emojis
        public static string FormatStars(double ratingOutOf10)
        {
            double inStars = Math.Round(ratingOutOf10 / 2.0 * 2.0, MidpointRounding.AwayFromZero) / 2.0;
            int full = (int)Math.Floor(inStars);
            bool half = inStars - full >= 0.5;
            var sb = new StringBuilder();
            for (int i = 0; i < full; i++) sb.Append('⭐');
            if (half) sb.Append('⯨');
            for (int i = full + (half ? 1 : 0); i < 5; i++) sb.Append('☆');
            return sb.ToString();
        }

        //Open Logo File
        private void btnBrowseLogo_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    tbLogoFile.Text = ofd.FileName;
                    List<string> logoFiles = File.ReadAllLines(ofd.FileName).ToList();
                    logoFiles.Insert(0, "");
                    var col = dgvXmlToolsSites.Columns["Logo"] as DataGridViewComboBoxColumn;
                    if (col != null)
                    {
                        col.DataSource = logoFiles;
                        col.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
                    }
                }
            }
        }

        //  Run the full profile	
        private void btnXmlToolsRunProfile_Click(object sender, EventArgs e)
        {
            try
            {
                //  1) Show version in console	
                string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                LogRun("XML-TOOLS", "INFO", "LorveTroControl - XML Tools");

                //  Ensure we have a current profile object	
                RestoreProfile();

                //  2) Load source + merge XMLs	
                inputFiles = new List<XDocument>();
                if (!string.IsNullOrEmpty(currentToolsProfile.SourceXmlPath) && File.Exists(currentToolsProfile.SourceXmlPath))
                {
                    inputFiles.Add(XDocument.Load(currentToolsProfile.SourceXmlPath));
                    LogRun("XML-TOOLS", "INFO", $"Loaded source file {currentToolsProfile.SourceXmlPath}");
                }
                foreach (var file in currentToolsProfile.MergeFiles ?? Enumerable.Empty<string>())
                {
                    if (!string.IsNullOrEmpty(file) && File.Exists(file))
                    {
                        inputFiles.Add(XDocument.Load(file));
                        LogRun("XML-TOOLS", "INFO", $"Loaded merge file {file}");
                    }
                }

                // Prepare file paths
                string currentFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "merged.xml");
                string prevFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "merged_prev.xml");

                // Save current as previous
                if (File.Exists(currentFile))
                {
                    File.Copy(currentFile, prevFile, true);
                }

                // Run merge/profile operations
                RunProfileOperations(currentToolsProfile, inputFiles, currentFile);

                if (!autorun)
                    statusLabel.Text = $"Profile run complete! Saved to {currentFile}";
                LogRun("XML-TOOLS", "INFO", $"Profile run complete! Saved to {currentFile}");
            }
            catch (Exception ex)
            {
                if (!autorun)
                    MessageBox.Show($"Error during profile run: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                LogRun("XML-TOOLS", "ERROR", $"Error during profile run: {ex.Message}");
            }
        }

        private void btnXmlToolsSource_Click(object sender, EventArgs e)
        {
        }

        //  Load profile from JSON file	
        private void btnXmlToolsLoad_Click(object sender, EventArgs e)
        {
            RestoreProfile();
        }

        private void btnXmlToolsSave_Click(object sender, EventArgs e)
        {
        }

        private void btnXmlToolsMerge_Click(object sender, EventArgs e)
        {
        }

        private void InitializeEpgDebuggerTab()
        {
            imgSeverity = new ImageList();
            imgSeverity.ImageSize = new Size(24, 24);
            imgSeverity.Images.Add("info", TintBitmap(new Bitmap("icons/info.png"), Color.Green));
            imgSeverity.Images.Add("warning", TintBitmap(new Bitmap("icons/warning.png"), Color.Orange));
            imgSeverity.Images.Add("error", TintBitmap(new Bitmap("icons/error.png"), Color.Red));
            imgSeverity.Images.Add("debug", TintBitmap(new Bitmap("icons/debug.png"), Color.Blue));

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            dgvEpgDebugger = new DataGridView
            {
                Dock = DockStyle.Top,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                AutoSize = true,
                MaximumSize = new Size(0, 500),
                ScrollBars = ScrollBars.Vertical
            };
            dgvEpgDebugger.BackgroundColor = Color.WhiteSmoke;
            dgvEpgDebugger.DefaultCellStyle.ForeColor = Color.Green;
            dgvEpgDebugger.AlternatingRowsDefaultCellStyle.BackColor = Color.LightGray;

            dgvEpgDebugger.Columns.Add("Channel", "Channel");
            dgvEpgDebugger.Columns.Add("Coverage", "Coverage");
            dgvEpgDebugger.Columns.Add("Date", "Date");
            dgvEpgDebugger.Columns.Add("Programs", "Programs");
            dgvEpgDebugger.Columns.Add("Notes", "Notes");
            dgvEpgDebugger.Columns["Channel"].Width = 100;
            dgvEpgDebugger.Columns["Coverage"].Width = 90;
            dgvEpgDebugger.Columns["Date"].Width = 130;
            dgvEpgDebugger.Columns["Programs"].Width = 80;
            dgvEpgDebugger.Columns["Notes"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            lvEpgMessages = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.List,
                SmallImageList = imgSeverity
            };
            lvEpgMessages.BackColor = Color.WhiteSmoke; // Soft background for readability
            lvEpgMessages.Items.Add(new ListViewItem("merged.xml not found.", "error"));
            lvEpgMessages.Items.Add(new ListViewItem("Channel XYZ has missing coverage...", "warning"));
            lvEpgMessages.Items.Add(new ListViewItem("Validation completed. No anomalies detected.", "info"));
            lvEpgMessages.Items.Add(new ListViewItem("This is a message.", "debug"));

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(5),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };

            btnEpgValidate = new Button
            {
                Text = "Validate",
                AutoSize = true,
                MinimumSize = new Size(100, 30)
            };
            btnEpgCompare = new Button
            {
                Text = "Compare with Previous",
                AutoSize = true,
                MinimumSize = new Size(150, 30)
            };
            btnEpgExport = new Button
            {
                Text = "Export Report",
                AutoSize = true,
                MinimumSize = new Size(120, 30)
            };
            panel.Controls.AddRange(new Control[] { btnEpgValidate, btnEpgCompare, btnEpgExport });

            layout.Controls.Add(dgvEpgDebugger, 0, 0);
            layout.Controls.Add(lvEpgMessages, 0, 1);
            layout.Controls.Add(panel, 0, 2);
            tabPage5.Controls.Add(layout);

            // Wire up events
            (string LorveTroDir, string DataDir, string ConfigFile) = LorveTroResolver.Resolve(null, null);
            string dataDir = DataDir;
            string configFile = ConfigFile;
            string logFile = Path.Combine(dataDir, "LorveTro++.log.txt");

            btnEpgValidate.Click += (s, e) => RunValidation(dgvEpgDebugger, lvEpgMessages, configFile, logFile);
            btnEpgCompare.Click += (s, e) => CompareWithPrevious(lvEpgMessages);
            btnEpgExport.Click += (s, e) => ExportReport(lvEpgMessages);
            dgvEpgDebugger.SelectionChanged += (s, e) =>
            {
                if (dgvEpgDebugger.CurrentRow == null) return;
                lvEpgMessages.Items.Clear();
                var msgs = dgvEpgDebugger.CurrentRow.Tag as List<ListViewItem>;
                if (msgs != null)
                {
                    foreach (var msg in msgs)
                    {
                        lvEpgMessages.Items.Add((ListViewItem)msg.Clone());
                    }
                }
                else
                {
                    lvEpgMessages.Items.Add(new ListViewItem("[INFO] No messages for this channel.", "info"));
                }
            };
            // Conditional formatting for badness values based on notes
            dgvEpgDebugger.RowPrePaint += (s, e) =>
            {
                var row = dgvEpgDebugger.Rows[e.RowIndex];
                if (row.Cells["Notes"].Value != null)
                {
                    string notes = row.Cells["Notes"].Value.ToString().ToLower();
                    if (notes.Contains("error")) row.DefaultCellStyle.BackColor = Color.Red;
                    else if (notes.Contains("warning")) row.DefaultCellStyle.BackColor = Color.Orange;
                    else if (notes.Contains("info")) row.DefaultCellStyle.BackColor = Color.Green;
                    else if (notes.Contains("debug")) row.DefaultCellStyle.BackColor = Color.Blue;
                }
            };
        }

        private Bitmap TintBitmap(Bitmap original, Color tint)
        {
            var tinted = new Bitmap(original.Width, original.Height);
            using (Graphics g = Graphics.FromImage(tinted))
            {
                var colorMatrix = new System.Drawing.Imaging.ColorMatrix(new[]
                {
            new float[] {0, 0, 0, 0, 0},
            new float[] {0, 0, 0, 0, 0},
            new float[] {0, 0, 0, 0, 0},
            new float[] {0, 0, 0, 1, 0},
            new float[] {tint.R / 255f, tint.G / 255f, tint.B / 255f, 0, 1},
        });
                var attr = new System.Drawing.Imaging.ImageAttributes();
                attr.SetColorMatrix(colorMatrix);
                g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
                            0, 0, original.Width, original.Height,
                            GraphicsUnit.Pixel, attr);
            }
            return tinted;
        }
    }
}
