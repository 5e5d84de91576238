using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace LorveTroControl.Tests
{
    // The WG++ Config tab reads and writes <BaseDirectory>/LorveTro++.config.xml and searches <BaseDirectory>/siteini.pack:
    // each test points the BaseDirectory at a temp folder, so it shares the "Form" collection with the other form tests.
    [Collection("Form")]
    public class ConfigTabTests : IDisposable
    {
        const string Config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<settings>
  <!-- keep me -->
  <filename>guide.xml</filename>
  <mode></mode>
  <timespan keeppastdays=""1"">2</timespan>
  <unknown keep=""me"" />
  <channels group=""uk"">
    <channel update=""i"" site=""zz.com"" site_id=""1"" xmltv_id=""Zed"">Zed</channel>
    <channel update=""i"" site=""aa.com"" site_id=""2"" xmltv_id=""Bee"">Bee</channel>
    <channel update=""i"" site=""mm.com"" site_id=""3"" xmltv_id=""Mid"">Mid</channel>
  </channels>
  <channel update=""i"" site=""aa.com"" site_id=""4"" xmltv_id=""Ace"">Ace</channel>
</settings>";

        readonly string originalBase = AppDomain.CurrentDomain.BaseDirectory;
        readonly string dir = Path.Combine(Path.GetTempPath(), "h8-" + Guid.NewGuid().ToString("N"));
        readonly Form1 form;

        public ConfigTabTests()
        {
            Environment.CurrentDirectory = originalBase; // icons/*.png for the EPG Debugger tab
            form = new Form1();
            typeof(Form1).GetField("autorun", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, true);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "LorveTro++.config.xml"), Config);
            SetBase(dir + Path.DirectorySeparatorChar);
        }

        public void Dispose()
        {
            SetBase(originalBase);
            form.Dispose();
            Directory.Delete(dir, true);
        }

        static void SetBase(string path)
        {
            // Mono keeps the setup in SetupInformationNoCopy; .NET Framework reads APPBASE
            if (typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(AppDomain.CurrentDomain) is AppDomainSetup setup)
                setup.ApplicationBase = path;
            else
                AppDomain.CurrentDomain.SetData("APPBASE", path);
        }

        Control Find(string name) => All(form).First(c => c.Name == name);
        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        void Click(string name) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Find(name), new object[] { EventArgs.Empty });
        DataGridView Grid(string field) => (DataGridView)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        string[] Names() => Grid("channelGrid").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["name"].Value).ToArray();
        XDocument Saved() => XDocument.Load(Path.Combine(dir, "LorveTro++.config.xml"));

        [Fact]
        public void Load_edit_save_keeps_what_the_grids_do_not_show()
        {
            Click("loadwg++Button");
            var settings = Grid("settingsGrid");
            Assert.Equal(new[] { "filename", "mode", "timespan" }, settings.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
            Assert.Equal("keeppastdays=\"1\"", settings.Rows[2].Cells["attributes"].Value);
            Assert.Equal(new[] { "Zed", "Bee", "Mid", "Ace" }, Names());

            settings.Rows[1].Cells["value"].Value = "m";
            settings.Rows[2].Cells["attributes"].Value = "keeppastdays=\"3\"";
            Grid("channelGrid").Rows[3].Cells["xmltv_id"].Value = "Ace.uk";
            Click("savewg++Button");

            var doc = Saved();
            Assert.Equal("m", doc.Root.Element("mode").Value);
            Assert.Equal("3", doc.Root.Element("timespan").Attribute("keeppastdays").Value);
            Assert.Equal("Ace.uk", doc.Root.Element("channel").Attribute("xmltv_id").Value);
            Assert.Equal(" keep me ", doc.Root.Nodes().OfType<XComment>().Single().Value);
            Assert.Equal("me", doc.Root.Element("unknown").Attribute("keep").Value);
            Assert.Equal(new[] { "Zed", "Bee", "Mid" }, doc.Root.Element("channels").Elements("channel").Select(c => c.Value));
        }

        [Fact]
        public void Import_adds_channel_lines_and_reports_the_others()
        {
            Click("loadwg++Button");
            Find("txtEditor").Text = "<channel update=\"i\" site=\"bb.com\" site_id=\"9\" xmltv_id=\"New\">New</channel>\r\n<programme />\r\nnot xml";
            Click("importButton");

            Assert.Equal(new[] { "Zed", "Bee", "Mid", "Ace", "New" }, Names());
            Assert.Equal(new[] { "<programme />", "not xml" }, ((TextBox)Find("txtEditor")).Lines);
            Assert.Contains("not imported: not xml", Find("richTextBoxOutput").Text);

            Click("savewg++Button");
            Assert.Equal(new[] { "Ace", "New" }, Saved().Root.Elements("channel").Select(c => c.Value));
        }

        [Fact]
        public void Sort_delete_undo_redo_then_save()
        {
            Click("loadwg++Button");
            Click("sortButton");
            Assert.Equal(new[] { "Ace", "Bee", "Mid", "Zed" }, Names()); // by site, then display name

            Grid("channelGrid").ClearSelection();
            Grid("channelGrid").Rows[1].Selected = true;
            Click("deleteButton");
            Assert.Equal(new[] { "Ace", "Mid", "Zed" }, Names());

            Click("undoButton");
            Assert.Equal(new[] { "Ace", "Bee", "Mid", "Zed" }, Names());
            Click("undoButton");
            Assert.Equal(new[] { "Zed", "Bee", "Mid", "Ace" }, Names());
            Click("redoButton");
            Click("redoButton");
            Assert.Equal(new[] { "Ace", "Mid", "Zed" }, Names());

            Click("savewg++Button");
            var doc = Saved();
            Assert.Equal(new[] { "Mid", "Zed" }, doc.Root.Element("channels").Elements("channel").Select(c => c.Value));
            Assert.Equal(new[] { "Ace" }, doc.Root.Elements("channel").Select(c => c.Value));
        }

        [Fact]
        public void Search_finds_channels_by_channel_by_country_and_by_ini()
        {
            foreach (var (country, ini, name) in new[] { ("Germany", "a.de", "Das Erste"), ("France", "b.fr", "TF1") })
            {
                Directory.CreateDirectory(Path.Combine(dir, "siteini.pack", country));
                File.WriteAllText(Path.Combine(dir, "siteini.pack", country, ini + ".channels.xml"),
                    $"<site><channels><channel update=\"i\" site=\"{ini}\" site_id=\"1\" xmltv_id=\"{name}\">{name}</channel></channels></site>");
            }

            string Search(string channel, string country)
            {
                Find("txtChannel").Text = channel;
                Find("txtCountry").Text = country;
                Click("searchButton");
                using (var results = Application.OpenForms.OfType<Form1.SearchResultsForm>().Last())
                    return results.Controls.OfType<RichTextBox>().Single().Text;
            }

            var byChannel = Search("erste", "");
            Assert.Contains("Das Erste", byChannel);
            Assert.DoesNotContain("TF1", byChannel);
            var byCountry = Search("", "France");
            Assert.Contains("TF1", byCountry);
            Assert.DoesNotContain("Das Erste", byCountry);
            Assert.Contains("TF1", Search("b.fr", ""));
            Assert.Equal("No matches found.", Search("erste", "France"));
        }
    }
}
