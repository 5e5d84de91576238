using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace LorveTroControl.Tests
{
    // runs alone: the form works in its own folder and the working folder (adaptersettings.json, icons/)
    [CollectionDefinition("RunTab", DisableParallelization = true)]
    public class RunTabCollection { }

    [Collection("RunTab")]
    public class RunTabTests : IDisposable
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Config = Path.Combine(Dir, "LorveTro++.config.xml");
        static readonly string Exe = Path.Combine(Dir, "LorveTro+Plus.exe");
        static readonly string Temp = Path.Combine(Dir, "temp");
        static readonly string Root = FindRoot(Dir);

        const string ConfigXml =
            "<?xml version=\"1.0\"?>\n<settings>\n  <filename>guide.xml</filename>\n  <mode>~</mode>\n  <timespan>0</timespan>\n" +
            "  <channel update=\"i\" site=\"one.tv\" site_id=\"1\" xmltv_id=\"One\">One</channel>\n" +
            "  <channel update=\"i\" site=\"two.tv\" site_id=\"2\" xmltv_id=\"Two\">Two</channel>\n</settings>\n";

        static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "LorveTro.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        static object Call(Form1 form, string method, params object[] args) =>
            typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        static T Field<T>(Form1 form, string name) =>
            (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        // what a run leaves in the test's folder
        static void Clean()
        {
            if (Directory.Exists(Temp)) Directory.Delete(Temp, true);
            foreach (var f in new[] { "adaptersettings.json", "two.ovpn", "LorveTro++.config.xml", "LorveTro++.config.original.xml", "runlog.txt", "adapterlog.txt",
                "guide.xml", "LorveTro++.log.txt", "WGLicense.log.txt", "merged.xml", "merged_prev.xml", "seen.txt" })
                File.Delete(Path.Combine(Dir, f));
        }

        public void Dispose()
        {
            Clean();
            File.Delete(Exe);
        }

        static Form1 NewForm()
        {
            Environment.CurrentDirectory = Dir; // icons/ and adaptersettings.json
            Clean();
            var form = new Form1();
            typeof(Form1).GetField("autorun", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, true);
            form.Show();
            return form;
        }

        // the run's awaits continue on this thread: Mono's WindowsFormsSynchronizationContext posts to the thread that first made one
        sealed class ThisThread : SynchronizationContext
        {
            public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)> Posted = new System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue((d, state));
        }

        // WG++ Start: runs runBtn_Click on this thread's message loop, pressing WG++ Stop once stopWhen(box text) holds;
        // returns every text the output box showed
        static string Start(Form1 form, Func<string, bool> stopWhen = null)
        {
            var old = SynchronizationContext.Current;
            var context = new ThisThread();
            SynchronizationContext.SetSynchronizationContext(context);
            var shown = new List<string>();
            var watch = Stopwatch.StartNew();
            try
            {
                var run = (Task)Call(form, "runBtn_Click", null, EventArgs.Empty);
                while (!run.IsCompleted && watch.Elapsed < TimeSpan.FromMinutes(2))
                {
                    Application.DoEvents();
                    while (context.Posted.TryDequeue(out var posted)) posted.Item1(posted.Item2);
                    shown.Add(Field<RichTextBox>(form, "richTextBoxOutput").Text);
                    if (stopWhen != null && stopWhen(shown.Last()))
                    {
                        Call(form, "button2_Click", null, EventArgs.Empty);
                        stopWhen = null;
                    }
                    Thread.Sleep(20);
                }
                Assert.True(run.IsCompleted, "the run did not end");
                run.GetAwaiter().GetResult();
            }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
            return string.Join("\n", shown);
        }

        // the real grabber ends at its licence check here: what the Run tab itself does is asserted
        [Fact]
        public void Start_runs_each_site_through_the_real_grabber_caches_restores_and_merges()
        {
            string grabber = Path.Combine(Root, "bin", "LorveTro+Plus.exe");
            Assert.True(File.Exists(grabber), "build 001_LorveTro first: " + grabber);
            File.Delete(Exe);
            Process.Start("ln", $"-s \"{grabber}\" \"{Exe}\"").WaitForExit(); // the apphost finds its dll beside the link's target

            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + path); // openvpn stand-in
            try
            {
                using (var form = NewForm())
                {
                    File.WriteAllText(Config, ConfigXml);
                    Directory.CreateDirectory(Temp);
                    File.WriteAllText(Path.Combine(Temp, "one.tv.xml"),
                        "<tv><channel id=\"One\"><display-name>One</display-name></channel>" +
                        "<programme start=\"20260101060000 +0000\" stop=\"20260101070000 +0000\" channel=\"One\"><title>Cached</title></programme></tv>");
                    File.WriteAllText(Path.Combine(Dir, "two.ovpn"), "client\n");
                    File.WriteAllText("adaptersettings.json",
                        "{\"Vpn\":{\"Username\":\"u\",\"Password\":\"p\",\"OvpnFolder\":\"" + Dir + "\",\"Sites\":[{\"Site\":\"two.tv\",\"Name\":\"two\"}]}}");

                    string shown = Start(form);

                    string log = File.ReadAllText(Path.Combine(Dir, "runlog.txt"));
                    Assert.Contains("[CONS] [INFO] Starting site 'one.tv' with 1 channel(s)", log);
                    Assert.Contains("[CONS] [INFO] Restoring saved file for site 'one.tv'", log);
                    Assert.Contains("[CONS] [INFO] Starting site 'two.tv' with 1 channel(s)", log);
                    Assert.Equal(2, log.Split('\n').Count(l => l.Contains("[CONS] [INFO] WG++ exited with code")));
                    Assert.Contains("[VPN] [INFO] VPN connectivity confirmed", log);
                    Assert.Contains("[VPN] [INFO] VPN exited cleanly.", log);
                    Assert.Contains("WG++ exited with code", shown);
                    Assert.Contains("Initialization Sequence Completed", File.ReadAllText(Path.Combine(Dir, "adapterlog.txt")));

                    Assert.Equal(ConfigXml, File.ReadAllText(Config));
                    Assert.False(File.Exists(Path.Combine(Dir, "LorveTro++.config.original.xml")));
                    Assert.True(File.Exists(Path.Combine(Temp, "one.tv.xml")));
                    Assert.Equal(new[] { "One" },
                        XDocument.Load(Path.Combine(Dir, "guide.xml")).Root.Elements("channel").Select(c => (string)c.Attribute("id")));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void Stop_ends_the_running_grabber_and_the_run()
        {
            File.Delete(Exe);
            File.WriteAllText(Exe, "#!/bin/sh\necho grabbing\nexec sleep 60\n"); // a grabber that would run for a minute
            Process.Start("chmod", $"+x \"{Exe}\"").WaitForExit();
            using (var form = NewForm())
            {
                File.WriteAllText(Config, ConfigXml);
                var watch = Stopwatch.StartNew();

                Start(form, box => box.Contains("grabbing"));

                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(40), watch.Elapsed.ToString());
                string log = File.ReadAllText(Path.Combine(Dir, "runlog.txt"));
                Assert.Contains("[CONS] [WARN] WG++ stopped by user.", log);
                Assert.Single(log.Split('\n'), l => l.Contains("WG++ exited with code"));
                Assert.DoesNotContain("Starting site 'two.tv'", log);
                Assert.Equal(ConfigXml, File.ReadAllText(Config));
            }
        }

        // channels inside a <channels> group are a site's too: each site's run holds its own channels only
        [Fact]
        public void Each_site_runs_with_only_its_own_channels_also_those_of_a_channel_group()
        {
            File.Delete(Exe);
            File.WriteAllText(Exe, "#!/bin/sh\ngrep -c '<channel ' \"$1/LorveTro++.config.xml\" >> \"$1/seen.txt\"\n"); // counts the channels it is given
            Process.Start("chmod", $"+x \"{Exe}\"").WaitForExit();
            using (var form = NewForm())
            {
                File.WriteAllText(Config, ConfigXml.Replace("  <channel update=\"i\" site=\"one.tv\"", "  <channels>\n  <channel update=\"i\" site=\"one.tv\"")
                    .Replace("</settings>", "  </channels>\n</settings>"));

                Start(form);

                Assert.Equal("1\n1\n", File.ReadAllText(Path.Combine(Dir, "seen.txt")));
            }
        }

        [Fact]
        public void Finalizer_restores_the_config_drops_sites_no_longer_in_it_and_merges_the_rest()
        {
            string dir = Path.Combine(Path.GetTempPath(), "h7-final-" + Guid.NewGuid().ToString("N"));
            string temp = Path.Combine(dir, "temp");
            Directory.CreateDirectory(temp);
            string config = Path.Combine(dir, "LorveTro++.config.xml");
            string backup = Path.Combine(dir, "LorveTro++.config.original.xml");
            string original = ConfigXml.Replace("  <channel update=\"i\" site=\"two.tv\" site_id=\"2\" xmltv_id=\"Two\">Two</channel>\n", "");
            File.WriteAllText(backup, original);
            File.WriteAllText(config, "<settings><channel site=\"two.tv\">Two</channel></settings>");
            foreach (var id in new[] { "One", "Two" })
                File.WriteAllText(Path.Combine(temp, id.ToLower() + ".tv.xml"),
                    $"<tv><channel id=\"{id}\" /><programme start=\"20260101060000 +0000\" channel=\"{id}\"><title>{id}</title></programme></tv>");
            var log = new List<string>();

            Form1.RunFinalizer.RestoreAndFinalize(backup, config, temp, Path.Combine(dir, "guide.xml"), (c, s, m) => log.Add($"[{c}] [{s}] {m}"));

            Assert.Equal(original, File.ReadAllText(config));
            Assert.False(File.Exists(backup));
            Assert.Equal(new[] { "one.tv.xml" }, Directory.GetFiles(temp).Select(Path.GetFileName));
            var guide = XDocument.Load(Path.Combine(dir, "guide.xml")).Root;
            Assert.Equal(new[] { "One" }, guide.Elements("channel").Select(c => (string)c.Attribute("id")));
            Assert.Equal(new[] { "One" }, guide.Elements("programme").Select(p => (string)p.Attribute("channel")));
            Assert.DoesNotContain(log, l => l.Contains("ERROR"));
            Directory.Delete(dir, true);
        }

        // the window runs from bin/, which it shares with the grabber: here the form binds its libraries from there too
        [Fact]
        public void Vpn_settings_load_from_and_save_to_adaptersettings_json()
        {
            var domain = AppDomain.CreateDomain("bin", null, new AppDomainSetup { ApplicationBase = Path.Combine(Root, "bin") });
            try
            {
                var form = (VpnSettings)domain.CreateInstanceFromAndUnwrap(typeof(VpnSettings).Assembly.Location, typeof(VpnSettings).FullName);
                Assert.Equal(new[] { "user1", "one.tv two.tv", "user1 pw2 /vpn one.tv=nl two.tv=" }, form.LoadSaveLoad(Dir));
            }
            finally { AppDomain.Unload(domain); }
        }

        // in the bin/ domain: loads adaptersettings.json, saves a new password, reads the file back
        public class VpnSettings : MarshalByRefObject
        {
            public string[] LoadSaveLoad(string dir)
            {
                Environment.CurrentDirectory = dir;
                using (var form = new Form1())
                {
                    typeof(Form1).GetField("autorun", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, true);
                    form.Show();
                    File.WriteAllText("adaptersettings.json",
                        "{\"Vpn\":{\"Username\":\"user1\",\"Password\":\"pw1\",\"OvpnFolder\":\"/vpn\",\"Sites\":[{\"Site\":\"one.tv\",\"Name\":\"nl\"},{\"Site\":\"two.tv\",\"Name\":\"\"}]}}");

                    Call(form, "LoadAdapterSettingsFromFile");
                    string user = Field<TextBox>(form, "txtUsername").Text;
                    string sites = string.Join(" ", Field<DataGridView>(form, "dgvSites").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Site"].Value));
                    Field<TextBox>(form, "txtPassword").Text = "pw2";
                    Call(form, "SaveAdapterSettings");

                    var saved = (Form1.AdapterConfigFile)Call(form, "LoadAdapterSettings");
                    return new[] { user, sites, $"{saved.Vpn.Username} {saved.Vpn.Password} {saved.Vpn.OvpnFolder} " + string.Join(" ", saved.Vpn.Sites.Select(m => $"{m.Site}={m.Name}")) };
                }
            }
        }

        [Fact]
        public void Start_without_the_grabber_logs_the_error_and_leaves_the_config_untouched()
        {
            using (var form = NewForm())
            {
                File.Delete(Exe);
                File.WriteAllText(Config, ConfigXml);

                Start(form);

                Assert.Contains($"[CONS] [ERROR] LorveTro exe not found: {Exe}", File.ReadAllText(Path.Combine(Dir, "runlog.txt")));
                Assert.Equal(ConfigXml, File.ReadAllText(Config));
                Assert.False(File.Exists(Path.Combine(Dir, "LorveTro++.config.original.xml")));
                Assert.True(Field<Button>(form, "button1").Enabled);
            }
        }
    }
}
