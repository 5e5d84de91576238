using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xmltv;
using Xunit;

namespace LorveTro.Tests
{
    /// <summary>Site inis read behind the licence through the config, and shows scrubbed with their lines.</summary>
    public class SiteIniTests
    {
        private const string Header = "* @Site: fakesite\n* @Revision 1 - [01/01/2025] test\n* @header_end\n";
        private const string Site = "site {url=127.0.0.1|timezone=UTC|maxdays=1|cultureinfo=en-GB|charset=UTF-8|titlematchfactor=90}\n";
        private const string Scrubs = "index_showsplit.scrub {multi|<ul class=\"guide\">|<li class=\"show\">|</li>|</ul>}\n"
            + "index_start.scrub {single(pattern=\"HH:mm\")|<span class=\"start\">||</span>|</span>}\n"
            + "index_title.scrub {single|<span class=\"title\">||</span>|</span>}\n";

        // a config folder with one channel on fakesite.ini
        private static string Folder(string ini) =>
            GrabHarness.Folder("<settings><filename>guide.xml</filename><mode>~</mode><channel update=\"f\" site=\"fakesite\" site_id=\"ch1\" xmltv_id=\"Fake.One\">Fake One</channel></settings>",
                ("fakesite.ini", ini));

        // the syntax check, and the site line's time zone, stop the run at the line of the site ini
        [Theory]
        [InlineData("index_title.scrubb {single|<b>||</b>|</b>}\n", 5)]
        [InlineData("index_title.scrub {singel|<b>||</b>|</b>}\n", 5)]
        [InlineData("index_title.scrub {single|<b>||</b>|</b>} trailing\n", 5)]
        [InlineData("index_title.scrub {single|<b>||</b>|</b>}x\n", 5)]
        [InlineData("site {url=x|timezone=Mars/Olympus|maxdays=1|cultureinfo=en-GB}\n", 4)]
        public void ABadSiteIniLineIsASiteIniSyntaxError(string line, int lineNumber)
        {
            string ini = line.StartsWith("site") ? Header + line : Header + Site + line;
            var ex = Assert.Throws<InvalidSiteIniSyntaxException>(() => GrabHarness.Run(Folder(ini)));
            Assert.Equal(lineNumber, ex.Line);
        }

        // ProcessIndexPage splits the page into shows (the last, with no stop, is left out), then takes each show's index elements with their .modify lines; only cleanup drops tags
        [Theory]
        [InlineData("", "Morning <b>News</b>.|Cartoons")]
        [InlineData("index_title.modify {replace|News|Show}\n", "Morning <b>Show</b>.|Cartoons")]
        [InlineData("index_title.modify {addstart|TV: }\n", "TV: Morning <b>News</b>.|TV: Cartoons")]
        [InlineData("index_title.modify {cleanup}\n", "Morning News|Cartoons")]
        public void ShowsAreScrubbedAndModifiedWithTheSiteIniLines(string modify, string titles)
        {
            using var server = new PageServer(new Dictionary<string, string> { ["/ch1.html"] = "<html><body><ul class=\"guide\">"
                + "<li class=\"show\"><span class=\"start\">06:00</span><span class=\"title\">Morning <b>News</b>.</span></li>"
                + "<li class=\"show\"><span class=\"start\">07:00</span><span class=\"title\">Cartoons</span></li>"
                + "<li class=\"show\"><span class=\"start\">08:00</span><span class=\"title\">End</span></li>"
                + "</ul></body></html>" });
            string folder = Folder(Header + Site + "url_index {url|" + server.Url + "|channel|.html}\n" + Scrubs + modify);

            Assert.Equal(0, GrabHarness.Run(folder));

            var guide = new XmlDocument();
            guide.Load(Path.Combine(folder, "guide.xml"));
            Assert.Equal(titles, string.Join("|", guide.SelectNodes("/tv/programme/title").Cast<XmlNode>().Select(title => title.InnerText).Take(2)));
        }
    }
}
