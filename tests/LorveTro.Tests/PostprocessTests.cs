using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using WG.common.logger;
using Xmltv;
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

        // a config folder with the guide and postprocess tokens as Run reads them, the statics Run sets before the postprocess
        private static string Setup(string postprocess)
        {
            string folder = Directory.CreateTempSubdirectory("lt-pp").FullName;
            File.WriteAllText(Path.Combine(folder, "guide.xml"), Guide);
            File.WriteAllText(Path.Combine(folder, "LorveTro++.config.xml"),
                "<settings><filename>guide.xml</filename><mode>~</mode>" + postprocess + "</settings>");
            Grabber.configFolder = folder + Path.DirectorySeparatorChar;
            Log.SetLogFile(Path.Combine(folder, "LorveTro++.log.txt"));
            Grabber.Config = new ConfigFile(Path.Combine(folder, "LorveTro++.config.xml"), Licensed.Manager());
            Grabber.Timings = new UpdateTimer();
            ProgramInfo.SetFullName("LorveTro+Plus/w MDB & REX Postprocess");
            ProgramInfo.SetAuthor("test");
            ProgramInfo.AddCoAuthor("test");
            ProgramInfo.SetVersion(typeof(Grabber).Assembly.GetName().Version);
            Grabber.ChannelSettings = Grabber.Config.ChannelGroups[0].Settings;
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

            new LocalDbRebuilder(Grabber.Config.PostProcess);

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

            var options = new LocalDbRebuilder.ListingOptions(Path.Combine(folder, "rex", "rex.config.xml"));

            Assert.Empty(options.XTitle);
            Assert.Single(options.XDescription);
            Assert.Contains("text \"Film: \" not within { } is not supported", File.ReadAllText(Log.GetLogFile()));
        }

        // a name that is neither mdb nor rex runs that program (here from postprocess_plugins/), its output logged; a run="n" entry is skipped
        [Theory]
        [InlineData("plugin.sh one", "plugin ran with 1 argument(s): one")]
        [InlineData("plugin.sh", "plugin ran with 0 argument(s): ")]
        public void OtherNameRunsAPluginAndLogsItsOutput(string commandLine, string output)
        {
            string folder = Setup("<postprocess run=\"y\">" + commandLine + "</postprocess><postprocess run=\"n\">rex</postprocess>");
            Assert.Equal(new[] { commandLine + "|run=true|grab=false", "rex|run=false|grab=false" }, Grabber.Config.PostProcess);
            Directory.CreateDirectory(Path.Combine(folder, "postprocess_plugins", "sub"));
            string plugin = Path.Combine(folder, "postprocess_plugins", "sub", "plugin.sh");
            File.WriteAllText(plugin, "#!/bin/bash\necho \"plugin ran with $# argument(s): $*\"\n");
            File.SetUnixFileMode(plugin, (UnixFileMode)0x1ED);

            new LocalDbRebuilder(Grabber.Config.PostProcess);

            string log = File.ReadAllText(Log.GetLogFile());
            Assert.Contains(output, log);
            Assert.DoesNotContain("Starting REX", log);
        }

        // a small MDB site: a search page listing show ids and a detail page per id
        private static HttpListener MdbSite(out int port)
        {
            port = PageServer.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    string path = context.Request.Url.AbsolutePath, query = WebUtility.UrlDecode(context.Request.Url.Query);
                    string page = path == "/search" && query.Contains("The Long Film") ? "<ul class=\"results\"><li><a href=\"/title/tt42\">The Long Film</a></li></ul>"
                        : path == "/search" ? "<ul class=\"results\"></ul>"
                        : path == "/title/tt42" ? "<h1>The Long Film</h1><p class=\"director\">Ann Director</p><ul class=\"cast\"><li>Bob Actor</li><li>Cy Actor</li></ul><span class=\"year\">1999</span>"
                        : "";
                    byte[] body = Encoding.UTF8.GetBytes("<html><body>" + page + "</body></html>");
                    context.Response.StatusCode = page == "" ? 404 : 200;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void MdbEnrichesAMovieAndRecordsANoMatch()
        {
            string folder = Setup("<postprocess run=\"y\" grab=\"n\">mdb</postprocess>");
            File.WriteAllText(Path.Combine(folder, "guide.xml"), Guide.Replace("</tv>",
                "<programme start=\"20260101220000 +0000\" stop=\"20260102000000 +0000\" channel=\"A\"><title lang=\"en\">Nothing Known</title></programme></tv>"));
            using HttpListener site = MdbSite(out int port);
            string mdb = Directory.CreateDirectory(Path.Combine(folder, "mdb")).FullName;
            File.WriteAllText(Path.Combine(mdb, "testmdb.ini"), string.Join("\n",
                "site {url=127.0.0.1|mdbinitype=movie|cultureinfo=en-GB|charset=UTF-8}",
                "url_primarysearch {url|http://127.0.0.1:" + port + "/search?q=|'title'}",
                "url_mdb_p1 {url|http://127.0.0.1:" + port + "/title/|'mdb_show_id'}",
                "mdb_show_id.scrub {multi|primary|<ul class=\"results\">|<a href=\"/title/|\">|</ul>}",
                "mdb_title.scrub {single|p1|<h1>||</h1>|</h1>}",
                "mdb_director.scrub {single|p1|<p class=\"director\">||</p>|</p>}",
                "mdb_actor.scrub {multi|p1|<ul class=\"cast\">|<li>|</li>|</ul>}",
                "mdb_productiondate.scrub {single|p1|<span class=\"year\">||</span>|</span>}"));
            File.WriteAllText(Path.Combine(mdb, "mdb.config.xml"), "<settings><filename>mdb-guide.xml</filename>"
                + "<mdbsite_movies>testmdb</mdbsite_movies><ldb_file>local-mdb.xml</ldb_file><ldb_update>i</ldb_update><ldb_add_nomatch>y</ldb_add_nomatch>"
                + "<selectmovies><duration>90</duration></selectmovies><matchmovies><must>title</must><minimum>1</minimum></matchmovies>"
                + "<title lang=\"en\">'title'</title><director>'mdb-director'</director><actor>'mdb-actor'</actor><date>'mdb-productiondate'</date></settings>");

            new LocalDbRebuilder(Grabber.Config.PostProcess);

            var guide = new XmlDocument();
            guide.Load(Path.Combine(mdb, "mdb-guide.xml"));
            XmlNode film = guide.SelectSingleNode("/tv/programme[title='The Long Film']");
            Assert.Equal("Ann Director", film.SelectSingleNode("credits/director").InnerText);
            Assert.Equal(new[] { "Bob Actor", "Cy Actor" }, film.SelectNodes("credits/actor").Cast<XmlNode>().Select(actor => actor.InnerText));
            Assert.Equal("1999", film.SelectSingleNode("date").InnerText);
            var ldb = new XmlDocument();
            ldb.Load(Path.Combine(mdb, "local-mdb.xml"));
            Assert.NotNull(ldb.SelectSingleNode("/shows/show"));
            Assert.Contains("Nothing Known", ldb.SelectSingleNode("/shows/no-match").InnerXml);
        }
    }
}
