using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace LorveTroControl.Tests
{
    // XML Tools and EPG Debugger, through the form's own handlers; merged.xml and XmlToolsProfile.json live in BaseDirectory
    [Collection("Form")]
    public class XmlToolsEpgTests : IDisposable
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "h9-" + Guid.NewGuid())).FullName;
        readonly Form1 form;

        public XmlToolsEpgTests()
        {
            Environment.CurrentDirectory = Base;  // icons/*.png
            form = new Form1();
            form.Show();  // binds the time zone combo
            Set("autorun", true);
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(dir, true);
            foreach (var f in new[] { "merged.xml", "merged_prev.xml", "XmlToolsProfile.json" })
                File.Delete(Path.Combine(Base, f));
        }

        T Get<T>(string name) => (T)typeof(Form1).GetField(name, Any).GetValue(form);
        void Set(string name, object value) => typeof(Form1).GetField(name, Any).SetValue(form, value);
        object Call(string name, params object[] args) => typeof(Form1).GetMethod(name, Any).Invoke(form, args);
        void Click(string button) => typeof(Control).GetMethod("OnClick", Any).Invoke(Get<Button>(button), new object[] { EventArgs.Empty });
        string Log => Get<RichTextBox>("richTextBoxOutput").Text;

        // a guide: channels, then programmes (channel, start yyyyMMddHHmm, optional star rating)
        string Guide(string name, string[] channels, params (string Ch, string Start, string Stars)[] progs)
        {
            var doc = new XDocument(new XElement("tv",
                channels.Select(c => new XElement("channel", new XAttribute("id", c), new XElement("display-name", c))),
                progs.Select(p => new XElement("programme", new XAttribute("start", p.Start + "00 +0100"), new XAttribute("stop", p.Start.Substring(0, 10) + "59" + "00 +0100"),
                    new XAttribute("channel", p.Ch), new XElement("title", "T" + p.Start),
                    p.Stars == null ? null : new XElement("star-rating", new XElement("value", p.Stars))))));
            string path = Path.Combine(dir, name);
            doc.Save(path);
            return path;
        }

        [Fact]
        public void Profile_saved_loaded_and_run_applies_offset_timezone_stars_and_logo()
        {
            string source = Guide("source.xml", new[] { "A", "B" }, ("A", "202501011200", "7/10"), ("B", "202501011200", "80%"));
            string logos = Path.Combine(dir, "logos.txt");
            File.WriteAllLines(logos, new[] { "http://logo/a.png" });

            Get<TextBox>("txtSourceXml").Text = source;
            Get<TextBox>("tbLogoFile").Text = logos;
            Get<ComboBox>("cbTimezone").SelectedValue = "Asia/Tokyo";
            Get<CheckBox>("chkIncludeStars").Checked = true;
            Get<DataGridView>("dgvXmlToolsSites").DataSource = new BindingList<Form1.ChannelInfo>(Call("ExtractChannels", XDocument.Load(source)) as List<Form1.ChannelInfo>);
            var channels = (BindingList<Form1.ChannelInfo>)Get<DataGridView>("dgvXmlToolsSites").DataSource;
            channels[0].TimeAdjust = "-02:00";
            channels[0].LogoUrl = "http://logo/a.png";
            Click("btnXmlToolsSave");

            // load into a cleared form: every field comes back
            Get<TextBox>("txtSourceXml").Text = Get<TextBox>("tbLogoFile").Text = "";
            Get<ComboBox>("cbTimezone").SelectedValue = "";
            Get<DataGridView>("dgvXmlToolsSites").DataSource = null;
            Click("btnXmlToolsLoad");
            Assert.Equal(source, Get<TextBox>("txtSourceXml").Text);
            Assert.Equal(logos, Get<TextBox>("tbLogoFile").Text);
            Assert.Equal("Asia/Tokyo", Get<ComboBox>("cbTimezone").SelectedValue);
            var loaded = (BindingList<Form1.ChannelInfo>)Get<DataGridView>("dgvXmlToolsSites").DataSource;
            Assert.Equal(new[] { "-02:00", "" }, loaded.Select(c => c.TimeAdjust));

            File.WriteAllText(Path.Combine(Base, "merged.xml"), "<tv/>");
            Call("btnXmlToolsRunProfile_Click", null, EventArgs.Empty);
            Assert.Equal("<tv />", XDocument.Load(Path.Combine(Base, "merged_prev.xml")).ToString());
            var tv = XDocument.Load(Path.Combine(Base, "merged.xml")).Root;
            var progs = tv.Elements("programme").ToDictionary(p => (string)p.Attribute("channel"));
            // A: 12:00 +0100 - 2 h = 10:00 +0100 = 18:00 +0900; B: 20:00 +0900
            Assert.Equal("20250101180000 +0900", (string)progs["A"].Attribute("start"));
            Assert.Equal("20250101200000 +0900", (string)progs["B"].Attribute("start"));
            Assert.Equal("⭐⭐⭐⯨☆", (string)progs["A"].Element("star-rating").Element("value"));
            Assert.Equal("⭐⭐⭐⭐☆", (string)progs["B"].Element("star-rating").Element("value"));
            Assert.Equal("http://logo/a.png", (string)tv.Elements("channel").First().Element("icon").Attribute("src"));
            Assert.Null(tv.Elements("channel").Last().Element("icon"));
        }

        [Fact]
        public void Quick_merge_of_two_guides_drops_duplicates()
        {
            string one = Guide("one.xml", new[] { "A" }, ("A", "202501011200", null), ("A", "202501011300", null));
            string two = Guide("two.xml", new[] { "A", "B" }, ("A", "202501011300", null), ("B", "202501011200", null));
            Get<ListBox>("lbMergeFiles").Items.AddRange(new object[] { one, two });
            Get<CheckBox>("chkIncludeStars").Checked = false;

            Click("btnXmlToolsMerge");

            var tv = XDocument.Load(Path.Combine(Base, "merged.xml")).Root;
            Assert.Equal(new[] { "A", "B" }, tv.Elements("channel").Select(c => (string)c.Attribute("id")));
            Assert.Equal(3, tv.Elements("programme").Count());
        }

        [Fact]
        public void Validation_flags_a_missing_day_then_compares_and_exports()
        {
            string config = Path.Combine(dir, "LorveTro++.config.xml");
            new XDocument(new XElement("settings", new XElement("filename", "guide.xml"),
                new XElement("channel", new XAttribute("site", "s"), new XAttribute("xmltv_id", "A"), "A"),
                new XElement("channel", new XAttribute("site", "s"), new XAttribute("xmltv_id", "B"), "B"))).Save(config);
            string log = Path.Combine(dir, "LorveTro++.log.txt");
            File.WriteAllLines(log, new[] { "[LorveTro+Plus] ( 2/2 ) S -- chan. (xmltv_id=B) -- error: no index page", "[LorveTro+Plus] done" });
            Guide("guide.xml", new[] { "A", "B" }, ("A", "202501011200", null), ("A", "202501021200", null), ("B", "202501011200", null));
            var grid = Get<DataGridView>("dgvEpgDebugger");
            var list = Get<ListView>("lvEpgMessages");

            Call("RunValidation", grid, list, config, log);

            var rows = grid.Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells["Channel"].Value);
            Assert.Equal(new object[] { "A", "2/2 day(s)", "20250101 - 20250102", 2, "ok" }, rows["A"].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
            Assert.Equal("warning: missing 20250102", rows["B"].Cells["Notes"].Value);
            Assert.Contains(((List<ListViewItem>)rows["B"].Tag), i => i.ImageKey == "error" && i.Text.Contains("no index page"));
            Assert.Equal("error", list.Items[0].ImageKey);

            Guide("guide.xml", new[] { "A", "B" }, ("A", "202501011200", null), ("B", "202501011200", null));
            Call("RunValidation", grid, list, config, log);
            Call("CompareWithPrevious", list);
            Assert.Equal("Channel A: 2 → 1 day(s), 2 → 1 programmes.", list.Items[0].Text);
            Assert.Equal("warning", list.Items[0].ImageKey);

            string report = Path.Combine(dir, "report.txt");
            Call("ExportReport", list, report);
            Assert.Equal(new[] { "[WARNING] Channel A: 2 → 1 day(s), 2 → 1 programmes.", "[INFO] Comparison completed." }, File.ReadAllLines(report));
        }
    }
}
