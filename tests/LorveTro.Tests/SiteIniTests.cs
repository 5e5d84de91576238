using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xmltv;
using Xunit;

namespace LorveTro.Tests
{
    /// <summary>Issue 4: site inis read behind the licence through the config, and shows scrubbed with their lines.</summary>
    public class SiteIniTests
    {
        private const string Header = "* @Site: fakesite\n* @Revision 1 - [01/01/2025] test\n* @header_end\n";
        private const string Site = "site {url=127.0.0.1|timezone=UTC|maxdays=1|cultureinfo=en-GB|charset=UTF-8|titlematchfactor=90}\n";
        private const string Scrubs = "index_showsplit.scrub {multi|<ul class=\"guide\">|<li class=\"show\">|</li>|</ul>}\n"
            + "index_start.scrub {single(pattern=\"HH:mm\")|<span class=\"start\">||</span>|</span>}\n"
            + "index_title.scrub {single|<span class=\"title\">||</span>|</span>}\n";

        // a config folder with one channel on fakesite.ini; returns the config file path
        private static string Folder(string ini)
        {
            string folder = GrabHarness.Folder("<settings><filename>guide.xml</filename><mode>~</mode><channel update=\"f\" site=\"fakesite\" site_id=\"ch1\" xmltv_id=\"Fake.One\">Fake One</channel></settings>",
                ("fakesite.ini", ini));
            return Path.Combine(folder, "LorveTro++.config.xml");
        }

        // the syntax check, and the site line's time zone, stop the config at the line of the site ini
        [Theory]
        [InlineData("index_title.scrubb {single|<b>||</b>|</b>}\n", 5)]
        [InlineData("index_title.scrub {singel|<b>||</b>|</b>}\n", 5)]
        [InlineData("index_title.scrub {single|<b>||</b>|</b>} trailing\n", 5)]
        [InlineData("index_title.scrub {single|<b>||</b>|</b>}x\n", 5)]
        [InlineData("site {url=x|timezone=Mars/Olympus|maxdays=1|cultureinfo=en-GB}\n", 4)]
        public void ABadSiteIniLineIsASiteIniSyntaxError(string line, int lineNumber)
        {
            string ini = line.StartsWith("site") ? Header + line : Header + Site + line;
            var ex = Assert.Throws<InvalidSiteIniSyntaxException>(() => new ConfigFile(Folder(ini), Licensed.Manager()));
            Assert.Equal(lineNumber, ex.Line);
        }

        // as ProcessIndexPage: split the page into shows, then each show's index elements with their .modify lines; only cleanup drops tags
        [Theory]
        [InlineData("", "Morning <b>News</b>.|Cartoons")]
        [InlineData("index_title.modify {replace|News|Show}\n", "Morning <b>Show</b>.|Cartoons")]
        [InlineData("index_title.modify {addstart|TV: }\n", "TV: Morning <b>News</b>.|TV: Cartoons")]
        [InlineData("index_title.modify {cleanup}\n", "Morning News|Cartoons")]
        public void ShowsAreScrubbedAndModifiedWithTheSiteIniLines(string modify, string titles)
        {
            string path = Folder(Header + Site + Scrubs + modify);
            Grabber.configFolder = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
            Grabber.Totals = new UpdateSummary();
            var config = Grabber.Config = new ConfigFile(path, Licensed.Manager());
            var channel = new XmlDocument();
            channel.LoadXml("<channel id=\"Fake.One\"/>");
            var site = new SiteGrabber(config, new Dictionary<string, XmlDocument> { { "Fake.One", channel } }, config.ChannelGroups[0].Channels[0]);
            var processor = new ElementProcessor(site, false);
            string page = "<html><body><ul class=\"guide\">"
                + "<li class=\"show\"><span class=\"start\">06:00</span><span class=\"title\">Morning <b>News</b>.</span></li>"
                + "<li class=\"show\"><span class=\"start\">07:00</span><span class=\"title\">Cartoons</span></li>"
                + "</ul></body></html>";
            var shows = processor.SplitIndexShows(page, site.ScrubStrings);
            Assert.Equal(titles, string.Join("|", shows.Select(show =>
            {
                processor.LoadIndex(show, site.ScrubStrings, false);
                return processor.Index.title;
            })));
        }
    }
}
