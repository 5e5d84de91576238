using System;
using System.IO;
using System.Xml.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LorveTroControl
{
    public partial class Form1 : Form
    {
        public partial class SearchResultsForm : Form
        {
            private void BtnBack_Click(object sender, EventArgs e)
            {
                if (_offset == 0) { _btnBack.Enabled = false; return; }

                _offset = Math.Max(0, _offset - _batchSize);
                var batch = _search(_channel, _country, _batchSize, _offset);
                ApplySyntaxHighlighting(_box, batch.ResultsText);

                UpdatePagerLabel();
                _btnBack.Enabled = (_offset > 0);
                int totalPages = (_totalCount + _batchSize - 1) / _batchSize;
                _btnNext.Enabled = (_offset / _batchSize + 1) < totalPages;
            }

            private void UpdatePagerLabel()
            {
                int current = (_offset / _batchSize) + 1;
                int totalPages = (_totalCount + _batchSize - 1) / _batchSize;
                _lblPage.Text = $"Page {current} of {totalPages}";
            }
        }

        public class SearchResultBatch
        {
            public string ResultsText { get; set; } = "";
            public int TotalCount { get; set; }
        }
    }

    public partial class Form1 : Form
    {
        private async Task runBtn_Click(object sender, EventArgs e)
        {
            // --- Backup run log and adapter settings log ---
            BackupLog("runlog");
            BackupLog("adapterlog");

            LogRun("CONS", "INFO", $"LorveTroControl - Version {Form1.BuildInfo.FileVersion} - Dravilor");

            if (_isRunning) return;
            _isRunning = true;

            try
            {
                // --- Kill any stray OpenVPN processes before starting ---
                foreach (var proc in Process.GetProcessesByName("openvpn"))
                {
                    try
                    {
                        proc.Kill(true);
                        proc.WaitForExit(2000);
                        LogRun("VPN", "INFO", $"Cleaned up existing OpenVPN process (PID {proc.Id})");
                    }
                    catch { }
                }

                // Resolve paths
                var resolved = LorveTroResolver.Resolve();
                string lorveTroExe = resolved.ExePath;
                string wgFolder = resolved.Folder;
                string configPath = resolved.ConfigPath;

                if (!File.Exists(lorveTroExe))
                {
                    LogRun("CONS", "ERROR", $"LorveTro exe not found: {lorveTroExe}");
                    return;
                }
                if (!File.Exists(configPath))
                {
                    LogRun("CFG", "ERROR", $"Config file not found: {configPath}");
                    return;
                }

                // Optional VPN config
                var adapterSettings = LoadAdapterSettings();
                var vpn = adapterSettings?.Vpn;

                if (vpn != null && vpn.Sites.Any(s => !string.IsNullOrEmpty(s.Name)))
                {
                    int requestedCount = vpn.Sites.Count(s => !string.IsNullOrEmpty(s.Name));
                    LogRun("VPN", "INFO", $"VPN requested for {requestedCount} site(s).");
                }
                else
                {
                    LogRun("VPN", "INFO", "No VPN requested for any sites.");
                }

                // Backup + load XML
                string originalXmlCopy = Path.Combine(wgFolder, "LorveTro++.config.original.xml");
                var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                File.Copy(configPath, originalXmlCopy, true);

                var sourceDoc = XDocument.Load(originalXmlCopy);
                outputFile = ResolveOutputFilename(sourceDoc, wgFolder);

                object error = null;

                try
                {
                    var groups = sourceDoc.Descendants("channel")
                                          .ToList()
                                          .GroupBy(ch => (string)ch.Attribute("site") ?? "")
                                          .ToList();

                    foreach (var g in groups)
                    {
                        var site = g.Key;
                        richTextBoxOutput.Clear();
                        LogRun("CONS", "INFO", $"Starting site '{site}' with {g.Count()} channel(s)");
                        var siteDoc = new XDocument(sourceDoc);
                        siteDoc.Root.Elements("channel").Remove();
                        foreach (var ch in g)
                            siteDoc.Root.Add(new XElement(ch));
                        siteDoc.Save(configPath);

                        string savedFile = Path.Combine(tempDir, site + ".xml");
                        if (File.Exists(savedFile))
                        {
                            File.Copy(savedFile, outputFile, true);
                            LogRun("[CONS]", "INFO", $"Restoring saved file for site '{site}' → {outputFile}");
                        }

                        button1.Enabled = false;
                        button2.Enabled = true;
                        if (statusLabel != null && !statusLabel.IsDisposed)
                            statusLabel.Text = "WG++ Running.";

                        var siteMap = vpn?.Sites.FirstOrDefault(s => s.Site == site);
                        if (siteMap != null && !string.IsNullOrEmpty(siteMap.Name))
                        {
                            string ovpnPath = Path.Combine(vpn.OvpnFolder, siteMap.Name + ".ovpn");
                            if (File.Exists(ovpnPath))
                            {
                                LogRun("VPN", "INFO", $"VPN requested for site '{site}' → {siteMap.Name}.ovpn");
                                var vpnProc = await StartVpnWithRetry(ovpnPath, vpn.Username, vpn.Password);

                                if (vpnProc == null)
                                {
                                    LogRun("VPN", "ERROR", "VPN failed, skipping site.");

                                    // Keep last good file if available
                                    if (File.Exists(savedFile))
                                    {
                                        LogRun("VPN", "WARN", $"VPN failed for '{site}', reusing last good {savedFile}");
                                    }
                                    else
                                    {
                                        LogRun("VPN", "ERROR", $"VPN failed for '{site}' and no cached file exists.");
                                    }

                                    await Task.Delay(5000).ConfigureAwait(true);
                                    continue;
                                }
                                else
                                {
                                    LogRun("VPN", "INFO", "VPN connectivity confirmed, starting LorveTro+Plus.");
                                }

                                int exitCode = await RunLorveTroAsync(lorveTroExe, configPath);
                                LogRun("CONS", "INFO", $"WG++ exited with code {exitCode}");

                                if (StopVpn(vpnProc))
                                    LogRun("VPN", "INFO", "VPN exited cleanly.");
                                else
                                    LogRun("VPN", "WARN", "VPN required force kill.");

                                vpnProc = null;
                            }
                            else
                            {
                                LogRun("VPN", "WARN", $"VPN mapping '{siteMap.Name}' not found, running without VPN.");
                                int exitCode = await RunLorveTroAsync(lorveTroExe, configPath);
                                LogRun("CONS", "INFO", $"WG++ exited with code {exitCode}");
                            }
                        }
                        else
                        {
                            LogRun("VPN", "INFO", $"No VPN requested for site '{site}', starting LorveTro+Plus.");
                            int exitCode = await RunLorveTroAsync(lorveTroExe, configPath);
                            LogRun("CONS", "INFO", $"WG++ exited with code {exitCode}");
                        }

                        if (statusLabel != null && !statusLabel.IsDisposed)
                            statusLabel.Text = "WG++ Stopped.";

                        if (File.Exists(outputFile))
                        {
                            var info = new FileInfo(outputFile);
                            if (info.Length > 0)
                            {
                                File.Move(outputFile, savedFile, true);
                                LogRun("CONS", "INFO", $"Output saved for site '{site}' → {savedFile}");
                            }
                            else
                            {
                                if (File.Exists(savedFile))
                                {
                                    LogRun("CONS", "ERROR", $"No data for '{site}', reusing last good {savedFile}. Check site file.");
                                    File.Delete(outputFile);
                                }
                                else
                                {
                                    LogRun("CONS", "WARN", $"No data for '{site}' and no cached file exists. Check site file.");
                                    File.Delete(outputFile);
                                }
                            }
                        }
                        else
                        {
                            if (File.Exists(savedFile))
                            {
                                LogRun("CONS", "ERROR", $"No new output for '{site}', reusing last good {savedFile}");
                            }
                            else
                            {
                                LogRun("CONS", "WARN", $"No data available for '{site}'");
                            }
                        }

                        LogRun("CONS", "INFO", $"Finished site '{site}'");
                    }
                }
                catch (Exception ex)
                {
                    error = ex; // capture it
                }

                RunFinalizer.RestoreAndFinalize(
                    originalXmlCopy,
                    configPath,
                    tempDir,
                    outputFile,
                    (comp, sev, msg) => LogRun(comp, sev, msg)
                );

                btnXmlToolsRunProfile_Click(null, EventArgs.Empty);

                AppendOutput("Terminal will reset in 10 seconds.");
                await Task.Delay(10000).ConfigureAwait(true);

                // --- Reset terminal and buttons ---
                richTextBoxOutput.Clear();
                AppendOutput("Terminal ready.");
                statusLabel.Text = "Ready.";
                button1.Enabled = true;
                button2.Enabled = false;

                if (error != null)
                {
                    if (error is Exception capturedEx)
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(capturedEx).Throw();
                    else
                        throw (Exception)error;
                }
            }
            finally
            {
                _isRunning = false;
            }
        }
    }

    public partial class Form1 : Form
    {
        public static class BuildInfo
        {
            public static string Version
            {
                get
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    var ver = asm.GetName().Version;
                    return ver?.ToString() ?? "unknown";
                }
            }

            public static string FileVersion
            {
                get
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    return asm.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version ?? "unknown";
                }
            }

            public static string BuildStamp
            {
                get
                {
                    return DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                }
            }
        }
    }

    public partial class Form1 : Form
    {
        public class ChannelInfo
        {
            public string DisplayName { get; set; }
            public string ChannelId { get; set; }
            public string LogoUrl { get; set; }
            public string TimeAdjust { get; set; } = "00:00";
        }
    }

    public partial class Form1 : Form
    {
        public class ProfileData
        {
            public List<ChannelInfo> Channels { get; set; } = new();
            public string Timezone { get; set; } = "";
            public string SourceXmlPath { get; set; } = "";
            public List<string> MergeFiles { get; set; } = new();
            public bool IncludeStars { get; set; }

            public string LogoFilePath { get; set; } = "";
            public bool RunOnConsoleStart { get; set; } = false;
        }
    }
}
