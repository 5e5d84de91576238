using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace LorveTro.Tests
{
    public class PostprocessTests
    {
        private const string Guide = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<tv generator-info-name=\"test\">"
            + "<channel id=\"A\"><display-name lang=\"en\">A</display-name></channel>"
            + "<programme start=\"20260101200000 +0000\" stop=\"20260101220000 +0000\" channel=\"A\">"
            + "<title lang=\"en\">The Long Film</title><desc lang=\"en\">A story.</desc><category lang=\"en\">Drama</category>"
            + "<star-rating><value>3/5</value></star-rating></programme></tv>";

        // a config folder with the guide and the postprocess elements; Run grabs nothing ("no epg update requested!") and runs them
        private static string Setup(string postprocess)
        {
            string folder = Directory.CreateTempSubdirectory("lt-pp").FullName;
            File.WriteAllText(Path.Combine(folder, "guide.xml"), Guide);
            File.WriteAllText(Path.Combine(folder, "LorveTro++.config.xml"),
                "<settings><filename>guide.xml</filename><mode>~</mode><logging>on</logging>" + postprocess + "</settings>");
            return folder;
        }

        [Fact]
        public void RexReallocatesElementsIntoItsFile()
        {
            string folder = Setup("<postprocess run=\"y\">rex</postprocess>");
            Directory.CreateDirectory(Path.Combine(folder, "rex"));
            File.WriteAllText(Path.Combine(folder, "rex", "rex.config.xml"), "<settings><filename>rex-guide.xml</filename>"
                + "<rex-starrating max=\"10\"/>"
                + "<title lang=\"en\">'title'</title>"
                + "<sub-title lang=\"en\">'category'</sub-title>"
                + "<desc lang=\"en\">'description'{Genre: 'category'.}</desc>"
                + "<star-rating>'starrating'</star-rating></settings>");

            Assert.Equal(0, GrabHarness.Run(folder));

            var rex = new XmlDocument();
            rex.Load(Path.Combine(folder, "rex", "rex-guide.xml"));
            XmlNode show = rex.SelectSingleNode("/tv/programme");
            Assert.Equal("The Long Film", show.SelectSingleNode("title").InnerText);
            Assert.Equal("Drama", show.SelectSingleNode("sub-title").InnerText);
            // the { } group is a section of its own: by default (sectionseparator) a desc element of its own
            Assert.Equal(new[] { "A story.", "Genre: Drama." }, show.SelectNodes("desc").Cast<XmlNode>().Select(desc => desc.InnerText));
            Assert.Equal("6/10", show.SelectSingleNode("star-rating/value").InnerText);
        }

        [Fact]
        public void RexRefusesFreeTextOutsideBraces()
        {
            string folder = Setup("<postprocess run=\"y\">rex</postprocess>");
            Directory.CreateDirectory(Path.Combine(folder, "rex"));
            File.WriteAllText(Path.Combine(folder, "rex", "rex.config.xml"),
                "<settings><filename>rex-guide.xml</filename><title>Film: 'title'</title><desc>'description'{ by 'category'}</desc></settings>");

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.Contains("text \"Film: \" not within { } is not supported", GrabHarness.Log(folder));
            var rex = new XmlDocument();
            rex.Load(Path.Combine(folder, "rex", "rex-guide.xml"));
            Assert.Equal("The Long Film", rex.SelectSingleNode("/tv/programme/title").InnerText);
            Assert.Equal(new[] { "A story.", " by Drama" }, rex.SelectNodes("/tv/programme/desc").Cast<XmlNode>().Select(desc => desc.InnerText));
        }

        // a name that is neither mdb nor rex runs that program (here from postprocess_plugins/), its output logged; a run="n" entry is skipped
        [Theory]
        [InlineData("plugin.sh one", "plugin ran with 1 argument(s): one")]
        [InlineData("plugin.sh", "plugin ran with 0 argument(s): ")]
        public void OtherNameRunsAPluginAndLogsItsOutput(string commandLine, string output)
        {
            string folder = Setup("<postprocess run=\"y\">" + commandLine + "</postprocess><postprocess run=\"n\">rex</postprocess>");
            Directory.CreateDirectory(Path.Combine(folder, "postprocess_plugins", "sub"));
            string plugin = Path.Combine(folder, "postprocess_plugins", "sub", "plugin.sh");
            File.WriteAllText(plugin, "#!/bin/bash\necho \"plugin ran with $# argument(s): $*\"\n");
            File.SetUnixFileMode(plugin, (UnixFileMode)0x1ED);

            Assert.Equal(0, GrabHarness.Run(folder));

            string log = GrabHarness.Log(folder);
            Assert.Contains(output, log);
            Assert.DoesNotContain("Starting REX", log);
        }

        // with no guide to enrich, MDB says so and ends
        [Fact]
        public void MdbWithoutAGuideEndsWithItsMessage()
        {
            string folder = Setup("<postprocess run=\"y\" grab=\"n\">mdb</postprocess>");
            File.Delete(Path.Combine(folder, "guide.xml"));
            Directory.CreateDirectory(Path.Combine(folder, "mdb"));
            File.WriteAllText(Path.Combine(folder, "mdb", "mdb.config.xml"), "<settings><filename>mdb-guide.xml</filename><mdbsite_movies>testmdb</mdbsite_movies></settings>");

            Assert.Equal(0, GrabHarness.Run(folder));

            string log = GrabHarness.Log(folder);
            Assert.Contains("doesn't exist", log);
            Assert.Contains("Finished Postprocess MDB", log);
        }

        [Fact]
        public void MdbEnrichesAMovieAndRecordsANoMatch()
        {
            string folder = Setup("<postprocess run=\"y\" grab=\"n\">mdb</postprocess>");
            File.WriteAllText(Path.Combine(folder, "guide.xml"), Guide.Replace("</tv>",
                "<programme start=\"20260101220000 +0000\" stop=\"20260102000000 +0000\" channel=\"A\"><title lang=\"en\">Nothing Known</title></programme>"
                + "<programme start=\"20260102000000 +0000\" stop=\"20260102003000 +0000\" channel=\"A\"><title lang=\"en\">News</title><category lang=\"en\">Bulletin</category></programme></tv>"));
            // a small MDB site: a search page listing show ids and a detail page per id
            using var site = new PageServer(new Dictionary<string, string>
            {
                ["/search"] = "<html><body><ul class=\"results\"><li><a href=\"/title/tt42\">The Long Film</a></li></ul></body></html>",
                ["/title/tt42"] = "<html><body><h1>The Long Film</h1><p class=\"director\">Ann Director</p><ul class=\"cast\"><li>Bob Actor</li><li>Cy Actor</li></ul><span class=\"year\">1999</span></body></html>",
            });
            string mdb = Directory.CreateDirectory(Path.Combine(folder, "mdb")).FullName;
            File.WriteAllText(Path.Combine(mdb, "testmdb.ini"), string.Join("\n",
                "site {url=127.0.0.1|mdbinitype=movie|cultureinfo=en-GB|charset=UTF-8}",
                "url_primarysearch {url|" + site.Url + "search?q=|'title'}",
                "url_mdb_p1 {url|" + site.Url + "title/|'mdb_show_id'}",
                "mdb_show_id.scrub {multi|primary|<ul class=\"results\">|<a href=\"/title/|\">|</ul>}",
                "mdb_title.scrub {single|p1|<h1>||</h1>|</h1>}",
                "mdb_director.scrub {single|p1|<p class=\"director\">||</p>|</p>}",
                "mdb_actor.scrub {multi|p1|<ul class=\"cast\">|<li>|</li>|</ul>}",
                "mdb_productiondate.scrub {single|p1|<span class=\"year\">||</span>|</span>}"));
            File.WriteAllText(Path.Combine(mdb, "mdb.config.xml"), "<settings><filename>mdb-guide.xml</filename>"
                + "<mdbsite_movies>testmdb</mdbsite_movies><ldb_file>local-mdb.xml</ldb_file><ldb_update>i</ldb_update><ldb_add_nomatch>y</ldb_add_nomatch>"
                + "<selectmovies><duration>90</duration></selectmovies><matchmovies><must>title</must><minimum>1</minimum></matchmovies>"
                + "<title lang=\"en\">'title'</title><sub-title lang=\"en\">'category'</sub-title><director>'mdb-director'</director><actor>'mdb-actor'</actor><date>'mdb-productiondate'</date></settings>");

            Assert.Equal(0, GrabHarness.Run(folder));

            var guide = new XmlDocument();
            guide.Load(Path.Combine(mdb, "mdb-guide.xml"));
            XmlNode film = guide.SelectSingleNode("/tv/programme[title='The Long Film']");
            Assert.Equal("Ann Director", film.SelectSingleNode("credits/director").InnerText);
            Assert.Equal(new[] { "Bob Actor", "Cy Actor" }, film.SelectNodes("credits/actor").Cast<XmlNode>().Select(actor => actor.InnerText));
            Assert.Equal("1999", film.SelectSingleNode("date").InnerText);
            // too short for a movie, and no series are selected: the show is not selected, and the output rules rebuild it too
            Assert.Equal("Bulletin", guide.SelectSingleNode("/tv/programme[title='News']/sub-title").InnerText);
            var ldb = new XmlDocument();
            ldb.Load(Path.Combine(mdb, "local-mdb.xml"));
            Assert.NotNull(ldb.SelectSingleNode("/shows/show"));
            Assert.Contains("Nothing Known", ldb.SelectSingleNode("/shows/no-match").InnerXml);
        }
    }
}
