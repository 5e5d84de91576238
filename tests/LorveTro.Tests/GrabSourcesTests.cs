using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml;
using Xmltv;
using Xunit;

namespace LorveTro.Tests
{
    /// <summary>Channel lists, robots.txt, non-http index sources, modify/skip/debug, harmless mistakes.</summary>
    public class GrabSourcesTests
    {
        const string Page = "<ul class=\"guide\">"
            + "<li class=\"show\"><span class=\"start\">06:00</span><span class=\"stop\">07:00</span><span class=\"title\">Morning News</span></li>"
            + "<li class=\"show\"><span class=\"start\">07:00</span><span class=\"stop\">08:30</span><span class=\"title\">Cartoons</span></li></ul>";

        static string Config(string mode, string extra = "") => "<settings><filename>guide.xml</filename><mode>" + mode + "</mode>"
            + "<user-agent>TestAgent/1.0</user-agent><logging>on</logging><timespan>0</timespan>" + extra
            + "<retry time-out=\"5\" channel-delay=\"0\" index-delay=\"0\" show-delay=\"0\">1</retry>"
            + "<channel update=\"f\" site=\"fakesite\" site_id=\"ch1\" xmltv_id=\"Fake.One\">Fake One</channel></settings>";

        static string Ini(string urlIndex, string lines = "", string site = "|skip=<skip>noskip</skip>") => "**------\n* @Site: fakesite\n* @Revision 1 - [01/01/2025] test\n* @header_end\n**------\n"
            + "site {url=fakesite|timezone=UTC|maxdays=1|cultureinfo=en-GB|charset=UTF-8|titlematchfactor=90" + site + "}\n"
            + "url_index {url|" + urlIndex + "}\n"
            + "index_showsplit.scrub {multi|<ul class=\"guide\">|<li class=\"show\">|</li>|</ul>}\n"
            + "index_start.scrub {single(pattern=\"HH:mm\")|<span class=\"start\">||</span>|</span>}\n"
            + "index_stop.scrub {single(pattern=\"HH:mm\")|<span class=\"stop\">||</span>|</span>}\n"
            + "index_title.scrub {single|<span class=\"title\">||</span>|</span>}\n" + lines;

        static string[] Titles(string folder, string file = "guide.xml")
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(folder, file));
            return doc.SelectNodes("/tv/programme/title").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        // update="c" uncomments the site ini's @auto_xml_channel section (here with \n line ends) and grabs with its lines
        [Fact]
        public void ChannelListModeWritesTheSiteChannelsFileAndNoShows()
        {
            using var server = new PageServer(new Dictionary<string, string> { ["/channels.html"] =
                "<div class=\"ch\" id=\"bbc1\">BBC One</div><div class=\"ch\" id=\"itv\">ITV</div>" });
            string folder = GrabHarness.Folder(Config("~!").Replace("update=\"f\"", "update=\"c\""), ("fakesite.ini", Ini(server.Url + "|channel|.html",
                "** @auto_xml_channel_start\n*url_index {url|" + server.Url + "channels.html}\n"
                + "*index_site_id.scrub {multi|<div class=\"ch\" id=\"||\">|</div>}\n*index_site_channel.scrub {multi|<div class=\"ch\"|\">|</div>|</div>}\n** @auto_xml_channel_end\n")));

            Assert.Equal(0, GrabHarness.Run(folder));

            var doc = new XmlDocument();
            doc.Load(Path.Combine(folder, "fakesite.channels.xml"));
            var channels = doc.SelectNodes("/site/channels/channel").Cast<XmlElement>().ToArray();
            Assert.Equal(new[] { "bbc1", "itv" }, channels.Select(c => c.GetAttribute("site_id")));
            Assert.Equal(new[] { "BBC One", "ITV" }, channels.Select(c => c.InnerText));
            Assert.False(File.Exists(Path.Combine(folder, "guide.xml")));
        }

        [Theory]
        [InlineData("~", "LorveTro+Plus")]
        [InlineData("~!", "TestAgent/1.0")]
        public void RobotsDisallowChangesTheUserAgentButGrabs(string mode, string agent)
        {
            using var server = new PageServer(new Dictionary<string, string> { ["/ch1.html"] = Page, ["/robots.txt"] = "User-agent: *\nDisallow: /" });
            string folder = GrabHarness.Folder(Config(mode), ("fakesite.ini", Ini(server.Url + "|channel|.html")));

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.Equal(mode.Contains('!') ? 0 : 1, server.Requests.Count(r => r.Path == "/robots.txt"));
            Assert.Equal(agent, server.Requests.Single(r => r.Path == "/ch1.html").Headers["User-Agent"]);
            Assert.Equal(new[] { "Morning News", "Cartoons" }, Titles(folder));
        }
    
        // index sources other than http: file:// relative to the site ini folder, an external program writing response.txt, ftp://
        [Fact]
        public void FileUrlIsReadRelativeToTheSiteIniFolder()
        {
            string folder = GrabHarness.Folder(Config("~"), ("fakesite.ini", Ini("file://pages/|channel|.html")));
            Directory.CreateDirectory(Path.Combine(folder, "pages"));
            File.WriteAllText(Path.Combine(folder, "pages", "ch1.html"), Page);

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.Equal(new[] { "Morning News", "Cartoons" }, Titles(folder));
        }

        [Fact]
        public void ExternalProgramAnswersThroughResponseTxt()
        {
            string folder = GrabHarness.Folder(Config("~"), ("fakesite.ini", Ini("fetch.sh |channel")), ("ch1.page", Page),
                ("fetch.sh", "#!/bin/bash\ncd \"$(dirname \"$0\")\" && cp \"$1.page\" response.txt\n"));
            File.SetUnixFileMode(Path.Combine(folder, "fetch.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.Equal(new[] { "Morning News", "Cartoons" }, Titles(folder));
            Assert.False(File.Exists(Path.Combine(folder, "response.txt")));
        }

        [Fact]
        public void FtpUrlDownloadsTheFileNamedAfterTheSiteId()
        {
            string root = Directory.CreateTempSubdirectory("lt-ftp").FullName;
            File.WriteAllText(Path.Combine(root, "ch1"), Page);
            int port = PageServer.FreePort();
            // Debian's python3-pyftpdlib (anonymous, read only); /usr/bin/python3 is the system python that package installs into
            using var ftpd = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -d {root}") { RedirectStandardError = true, RedirectStandardOutput = true });
            try
            {
                var up = Stopwatch.StartNew();
                while (true)
                {
                    try { using var c = new TcpClient("127.0.0.1", port); break; }
                    catch (SocketException) when (!ftpd.HasExited && up.Elapsed < TimeSpan.FromSeconds(10)) { System.Threading.Thread.Sleep(100); }
                }
                string folder = GrabHarness.Folder(Config("~"), ("fakesite.ini", Ini("ftp://127.0.0.1:" + port + "/")));

                Assert.Equal(0, GrabHarness.Run(folder));

                Assert.Equal(new[] { "Morning News", "Cartoons" }, Titles(folder));
            }
            finally { ftpd.Kill(); }
        }

        // site ini .modify operations and the timezone operation on scrubbed times, the config's skip limits, mode d
        [Fact]
        public void ModifyTimezoneAndSkipShapeTheShowsWrittenToTheDebugGuide()
        {
            const string page = "<ul class=\"guide\">"
                + "<li class=\"show\"><span class=\"start\">06:00</span><span class=\"stop\">06:05</span><span class=\"title\">Short</span></li>"
                + "<li class=\"show\"><span class=\"start\">06:05</span><span class=\"stop\">07:00</span><span class=\"title\">Morning News</span></li>"
                + "<li class=\"show\"><span class=\"start\">07:00</span><span class=\"stop\">10:00</span><span class=\"title\">Film</span></li></ul>";
            using var server = new PageServer(new Dictionary<string, string> { ["/ch1.html"] = page });
            string folder = GrabHarness.Folder(Config("~!d", "<skip>2,10</skip>"), ("fakesite.ini", Ini(server.Url + "|channel|.html",
                "index_title.modify {replace|Morning|Early}\nindex_title.modify {addend| (HD)}\n"
                + "index_start.modify {calculate(timezone=\"Europe/Amsterdam\")}\nindex_stop.modify {calculate(timezone=\"Europe/Amsterdam\")}\n", "")));

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.False(File.Exists(Path.Combine(folder, "guide.xml")));
            var doc = new XmlDocument();
            doc.Load(Path.Combine(folder, "guide-debug.xml"));
            var show = (XmlElement)doc.SelectSingleNode("/tv/programme");
            Assert.Equal(new[] { "Early News (HD)" }, Titles(folder, "guide-debug.xml"));
            // the time as shown in Europe/Amsterdam, written with the site's offset (UTC)
            var today = DateTime.UtcNow.Date;
            var shift = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam").GetUtcOffset(today.AddHours(6));
            Assert.Equal(today.AddHours(6).AddMinutes(5).Add(shift).ToString("yyyyMMddHHmmss") + " +0000", show.GetAttribute("start"));
        }

        // harmless mistakes
        [Fact]
        public void AMissingConfigFolderStopsTheProgramWithExitCode1()
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "LorveTro+Plus.dll");
            using var run = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "/nonexistent" }, RedirectStandardOutput = true });
            string output = run.StandardOutput.ReadToEnd();
            Assert.True(run.WaitForExit(30000));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("/nonexistent/ doesn't exist!", output);
        }
    }
}
