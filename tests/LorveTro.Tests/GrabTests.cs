using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xmltv;
using Xunit;

namespace LorveTro.Tests
{
    public class GrabTests
    {
        static readonly TimeZoneInfo Amsterdam = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam");
        static DateTime Today => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Amsterdam).Date;

        static string Show(string start, string stop, string title, string more = "") =>
            $"<li class=\"show\"><span class=\"start\">{start}</span><span class=\"stop\">{stop}</span><span class=\"title\">{title}</span>{more}</li>";

        static string Page(params string[] shows) => "<html><body><ul class=\"guide\">" + string.Join("\n", shows) + "</ul></body></html>";

        // the README example (example/) in a temp folder, its url pointed at the server; the page is served for today (utc and site date)
        static string ExampleFolder(PageServer server, string page, Func<string, string> config = null, Func<string, string> ini = null)
        {
            string example = Path.Combine(AppContext.BaseDirectory, "example");
            string folder = GrabHarness.Folder((config ?? (s => s))(File.ReadAllText(Path.Combine(example, "LorveTro++.config.xml"))),
                ("fakesite.ini", (ini ?? (s => s))(File.ReadAllText(Path.Combine(example, "fakesite.ini")).Replace("127.0.0.1:8080", "127.0.0.1:" + server.Port))));
            Serve(server, page);
            return folder;
        }

        static void Serve(PageServer server, string page, string siteId = "ch1", int day = 0)
        {
            server.Pages["/" + siteId + "/" + DateTime.UtcNow.AddDays(day).ToString("yyyy-MM-dd") + ".html"] = page;
            server.Pages["/" + siteId + "/" + Today.AddDays(day).ToString("yyyy-MM-dd") + ".html"] = page;
        }

        static string Stamp(int hour, int minute, int day = 0)
        {
            var local = Today.AddDays(day).AddHours(hour).AddMinutes(minute);
            var offset = Amsterdam.GetUtcOffset(local);
            return local.ToString("yyyyMMddHHmmss") + " " + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm");
        }

        static XmlDocument Guide(string folder)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(folder, "guide.xml"));
            return doc;
        }

        [Fact]
        public void GrabsTheShowsOfAnIndexPageIntoTheGuide()
        {
            using var server = new PageServer(new Dictionary<string, string>());
            string folder = ExampleFolder(server, Page(
                Show("06:00", "07:00", "Morning News", "<span class=\"desc\">Headlines.</span><span class=\"cat\">News</span>"),
                Show("07:00", "08:30", "Cartoons", "<span class=\"desc\">Fun.</span><span class=\"cat\">Kids</span>"),
                Show("08:30", "24:00", "Late Film")));

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.DoesNotContain("Unable to update channel", GrabHarness.Log(folder));
            var guide = Guide(folder);
            Assert.Equal("Fake One", guide.SelectSingleNode("/tv/channel[@id='Fake.One']/display-name").InnerText);
            var shows = guide.SelectNodes("/tv/programme[@channel='Fake.One']").Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "Morning News", "Cartoons", "Late Film" }, shows.Select(p => p["title"].InnerText));
            Assert.Equal(Stamp(6, 0), shows[0].GetAttribute("start"));
            Assert.Equal(Stamp(7, 0), shows[0].GetAttribute("stop"));
            Assert.Equal(Stamp(8, 30), shows[1].GetAttribute("stop"));
            Assert.Equal(Stamp(0, 0, 1), shows[2].GetAttribute("stop"));
            Assert.StartsWith("Headlines.", shows[0]["desc"].InnerText);
            Assert.Equal("Kids", shows[1]["category"].InnerText);
            Assert.Equal("Mozilla/5.0 (example)", server.Requests.Last(r => r.Path.StartsWith("/ch1/")).Headers["User-Agent"]);
        }

        [Fact]
        public void DetailPagesFillWhatTheIndexPageLacks()
        {
            using var server = new PageServer(new Dictionary<string, string>
            {
                ["/show/1.html"] = "<html><h1>Film</h1><p class=\"long\">A long story.</p><p class=\"genre\">Drama</p></html>",
            });
            string folder = ExampleFolder(server, Page(Show("20:00", "21:30", "Film", "<a href=\"show/1.html\">more</a>")),
                ini: s => s + "index_urlshow {url|" + server.Url + "|<a href=\"||\"|\"}\ntitle.scrub {single|<h1>||</h1>|</h1>}\ndescription.scrub {single|<p class=\"long\">||</p>|</p>}\ncategory.scrub {single|<p class=\"genre\">||</p>|</p>}\n");

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.DoesNotContain("Unable to update channel", GrabHarness.Log(folder));
            var show = (XmlElement)Guide(folder).SelectSingleNode("/tv/programme[@channel='Fake.One']");
            Assert.Equal("Film", show["title"].InnerText);
            Assert.StartsWith("A long story.", show["desc"].InnerText);
            Assert.Equal("Drama", show["category"].InnerText);
        }

        // a stop time from the detail page takes the daylight saving time of the site's zone, not this machine's (one of the two zones is on it today)
        [Fact]
        public void DetailStopTimesTakeTheDaylightSavingTimeOfTheSitesZone()
        {
            var sydney = TimeZoneInfo.FindSystemTimeZoneById("Australia/Sydney");
            var zone = sydney.IsDaylightSavingTime(DateTime.UtcNow) ? sydney : Amsterdam;
            var stop = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date.AddHours(6.75);
            using var server = new PageServer(new Dictionary<string, string> { ["/show/1.html"] = "<html><h1>News</h1><p class=\"stop\">06:45</p></html>" });
            string page = Page(Show("06:00", "07:00", "News", "<a href=\"show/1.html\">more</a>"));
            string folder = ExampleFolder(server, page, ini: s => s.Replace("Europe/Amsterdam", zone.Id)
                + "index_urlshow {url|" + server.Url + "|<a href=\"||\"|\"}\ntitle.scrub {single|<h1>||</h1>|</h1>}\nstop.scrub {single(pattern=\"HH:mm\")|<p class=\"stop\">||</p>|</p>}\n");
            server.Pages["/ch1/" + stop.ToString("yyyy-MM-dd") + ".html"] = page;

            Assert.Equal(0, GrabHarness.Run(folder));

            var show = (XmlElement)Guide(folder).SelectSingleNode("/tv/programme[@channel='Fake.One']");
            Assert.Equal(stop.ToString("yyyyMMddHHmmss") + " +" + zone.GetUtcOffset(stop).ToString("hhmm"), show.GetAttribute("stop"));
        }

        static string[] Titles(string folder) =>
            Guide(folder).SelectNodes("/tv/programme[@channel='Fake.One']/title").Cast<XmlNode>().Select(t => t.InnerText).ToArray();

        [Fact]
        public void IncrementalUpdateKeepsTheGuideAndAddsNewShowsFullRefetches()
        {
            using var server = new PageServer(new Dictionary<string, string>());
            string a = Show("06:00", "07:00", "News"), b = Show("07:00", "08:30", "Cartoons"), c = Show("08:30", "10:00", "Film");
            string folder = ExampleFolder(server, Page(a, b));
            GrabHarness.Run(folder);
            Assert.Equal(new[] { "News", "Cartoons" }, Titles(folder));

            // the site drops Cartoons and adds Film
            string config = File.ReadAllText(Path.Combine(folder, "LorveTro++.config.xml"));
            File.WriteAllText(Path.Combine(folder, "LorveTro++.config.xml"), config.Replace("update=\"f\"", "update=\"i\""));
            Serve(server, Page(a, c));
            Assert.Equal(0, GrabHarness.Run(folder));
            Assert.DoesNotContain("Unable to update channel", GrabHarness.Log(folder));
            Assert.Equal(new[] { "News", "Cartoons", "Film" }, Titles(folder));
            Assert.Equal(1, Grabber.Totals.NbrOfNewShows);

            File.WriteAllText(Path.Combine(folder, "LorveTro++.config.xml"), config);
            GrabHarness.Run(folder);
            Assert.Equal(new[] { "News", "Film" }, Titles(folder));
        }

        // a scrub with an empty block start takes the whole page as its one block
        [Fact]
        public void AShowSplitWithoutBlockStartSplitsTheWholePage()
        {
            using var server = new PageServer(new Dictionary<string, string>());
            string folder = ExampleFolder(server, Page(Show("06:00", "07:00", "News"), Show("07:00", "08:30", "Cartoons")),
                ini: s => s.Replace("{multi|<ul class=\"guide\">|<li class=\"show\">|</li>|</ul>}", "{multi||<li class=\"show\">|</li>|}"));

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.Equal(new[] { "News", "Cartoons" }, Titles(folder));
        }

        // a site that asks for compressed pages (compression=gzip) has them read, not decompressed a second time
        [Fact]
        public void ACompressedSiteHasItsPagesRead()
        {
            using var server = new PageServer(new Dictionary<string, string>());
            string folder = ExampleFolder(server, Page(Show("06:00", "07:00", "News")), ini: s => s.Replace("charset=UTF-8", "charset=UTF-8|compression=gzip"));

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.Equal(new[] { "News" }, Titles(folder));
            Assert.Equal("gzip", server.Requests.Last(r => r.Path.StartsWith("/ch1/")).Headers["Accept-Encoding"]);
        }

        [Theory]
        [InlineData(0, new[] { "News" })]
        [InlineData(5, new[] { "Old", "News" })]
        public void KeepPastDaysDropsOlderShowsFromTheGuide(int keepPastDays, string[] titles)
        {
            using var server = new PageServer(new Dictionary<string, string>());
            string folder = ExampleFolder(server, Page(Show("06:00", "07:00", "News")),
                config: s => s.Replace("<timespan>", "<timespan keeppastdays=\"" + keepPastDays + "\">"));
            GrabHarness.Run(folder);
            var guide = Guide(folder);
            var old = (XmlElement)guide.SelectSingleNode("/tv/programme").CloneNode(true);
            old.SetAttribute("start", Stamp(6, 0, -3));
            old.SetAttribute("stop", Stamp(7, 0, -3));
            old["title"].InnerText = "Old";
            guide.DocumentElement.InsertBefore(old, guide.SelectSingleNode("/tv/programme"));
            guide.Save(Path.Combine(folder, "guide.xml"));

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.DoesNotContain("Unable to update channel", GrabHarness.Log(folder));
            Assert.Equal(titles, Titles(folder));
        }

        static XmlElement[] Shows(XmlDocument guide, string channel) =>
            guide.SelectNodes("/tv/programme[@channel='" + channel + "']").Cast<XmlElement>().ToArray();

        [Fact]
        public void SameAsChannelsCopyTheGuideWithAndWithoutOffset()
        {
            using var server = new PageServer(new Dictionary<string, string>());
            string folder = ExampleFolder(server, Page(Show("06:00", "07:00", "News"), Show("07:00", "08:30", "Cartoons")),
                config: s => s.Replace("</settings>", "<channel same_as=\"Fake.One\" xmltv_id=\"Fake.One.HD\">Fake One HD</channel>\n<channel same_as=\"Fake.One\" offset=\"1\" xmltv_id=\"Fake.One.Plus1\">Fake One +1</channel>\n</settings>"));

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.DoesNotContain("Unable to update channel", GrabHarness.Log(folder));
            var guide = Guide(folder);
            Assert.Equal(new[] { "Fake One", "Fake One HD" }, guide.SelectNodes("/tv/channel[@id='Fake.One']/display-name").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Null(guide.SelectSingleNode("/tv/channel[@id='Fake.One.HD']"));
            var plus1 = Shows(guide, "Fake.One.Plus1");
            Assert.Equal(new[] { "News", "Cartoons" }, plus1.Select(p => p["title"].InnerText));
            Assert.Equal(new[] { Stamp(7, 0), Stamp(8, 0), Stamp(8, 0), Stamp(9, 30) }, plus1.SelectMany(p => new[] { p.GetAttribute("start"), p.GetAttribute("stop") }));
        }

        // over two days: each day's shows are measured against that day's period
        [Fact]
        public void CombiChannelJoinsThePeriodsAndFiltersOfItsSiteChannels()
        {
            using var server = new PageServer(new Dictionary<string, string>());
            string ch1 = Page(Show("06:00", "07:00", "News"), Show("07:00", "08:00", "Cartoons"), Show("08:00", "09:00", "Film"), Show("22:00", "23:00", "Late"));
            string ch2 = Page(Show("08:00", "09:00", "Sport Live"), Show("09:00", "10:00", "Talk"), Show("22:00", "23:00", "Late"));
            string folder = ExampleFolder(server, ch1,
                config: s => s.Replace("<timespan>0</timespan>", "<timespan>1</timespan>").Replace("<channel update=\"f\" site=\"fakesite\" site_id=\"ch1\" xmltv_id=\"Fake.One\">Fake One</channel>",
                    "<channel update=\"f\" site=\"fakesite\" site_id=\"ch1\" xmltv_id=\"Fake.Mix\" period=\"06:00-08:00\" exclude=\"Cartoons\">Mix</channel>\n" +
                    "<channel update=\"f\" site=\"fakesite\" site_id=\"ch2\" xmltv_id=\"Fake.Mix\" period=\"08:00-10:00\" include=\"Sport\">Mix</channel>"),
                ini: s => s.Replace("maxdays=1", "maxdays=2"));
            Serve(server, ch1, day: 1);
            Serve(server, ch2, "ch2");
            Serve(server, ch2, "ch2", 1);

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.DoesNotContain("Unable to update channel", GrabHarness.Log(folder));
            var mix = Shows(Guide(folder), "Fake.Mix");
            Assert.Equal(new[] { "News", "Sport Live", "News", "Sport Live" }, mix.Select(p => p["title"].InnerText));
            Assert.Equal(new[] { Stamp(6, 0), Stamp(8, 0), Stamp(6, 0, 1), Stamp(8, 0, 1) }, mix.Select(p => p.GetAttribute("start")));
        }

        [Fact]
        public void AChannelWhoseIndexPageFailsKeepsItsGuide()
        {
            using var server = new PageServer(new Dictionary<string, string>());
            string folder = ExampleFolder(server, Page(Show("06:00", "07:00", "News")));
            GrabHarness.Run(folder);
            server.Pages.Clear();

            Assert.Equal(0, GrabHarness.Run(folder));

            Assert.Contains("no index page data received from Fake.One", GrabHarness.Log(folder));
            Assert.Contains("Existing guide data restored!", GrabHarness.Log(folder));
            Assert.Equal(new[] { "News" }, Titles(folder));
        }
    }
}
