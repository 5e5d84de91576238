using System;
using System.Globalization;
using System.IO;
using WG.common.logger;
using WG.common.timezone;
using WG.common.xmltv;
using WG.Common;
using Xunit;

namespace LorveTro.Tests
{
    /// <summary>The rules the grab rests on (episode numbers, xmltv times across DST, log filtering, title matching).</summary>
    public class FoundationTests
    {
        // numbers are human (one-based): xmltv_ns writes them zero-based, totals as counts; onscreen as read
        [Theory]
        [InlineData("xmltv_ns", "1/5.4/10.", null, 2, 5, 5, 10, -1, "1/5.4/10.", "S2/5 E5/10")]
        [InlineData("xmltv_ns", ".0.0/2", null, -1, -1, 1, -1, 1, ".0.0/2", "E1 P1/2")]
        [InlineData("onscreen", "S02E05", null, 2, -1, 5, -1, -1, "1.4.", "S2 E5")]
        [InlineData("onscreen", "s03e07", "s'S1'e'E1'", 3, -1, 7, -1, -1, "2.6.", "S3 E7")]// as MatchEpisodeNumber lowers value and pattern
        [InlineData("onscreen", "3x07/12", "'S1'x'E0'/'Et1'", 3, -1, 7, 12, -1, "2.6/12.", "S3 E7/12")]
        public void EpisodeNumParsesAndFormatsBothSystems(string system, string value, string pattern, int series, int seriesTotal, int episode, int episodeTotal, int part, string xmltvNs, string onscreen)
        {
            var n = EpisodeNum.Parse(system, value, pattern);
            Assert.Equal((series, seriesTotal, episode, episodeTotal, part), (n.Series, n.SeriesTotal, n.Episode, n.EpisodeTotal, n.Part));
            Assert.Equal(xmltvNs, n.ToString("xmltv_ns"));
            Assert.Equal(onscreen, n.ToString("onscreen"));
            foreach (var back in new[] { EpisodeNum.Parse("xmltv_ns", xmltvNs), EpisodeNum.Parse("onscreen", n.ToString("onscreen", pattern), pattern) })// round trips
                Assert.Equal((n.Series, n.Episode, n.EpisodeTotal, n.Part), (back.Series, back.Episode, back.EpisodeTotal, back.Part));
        }

        // MatchEpisodeNumber falls back to onscreen when the value is no xmltv_ns episode-num
        [Theory]
        [InlineData("S01E02")]
        [InlineData("1.2")]
        [InlineData("..")]
        public void AValueThatIsNoXmltvNsIsRefused(string value)
        {
            Assert.Throws<FormatException>(() => new EpisodeNum(value, "xmltv_ns"));
        }

        // Europe/Amsterdam: summer time from 29 March 2026 01:00 UTC to 25 October 2026 01:00 UTC
        [Theory]
        [InlineData("20260329005900 +0000", "20260329015900 +0100")]
        [InlineData("20260329010000 +0000", "20260329030000 +0200")]
        [InlineData("20261025003000 +0000", "20261025023000 +0200")]
        [InlineData("20261025013000 +0000", "20261025023000 +0100")]
        [InlineData("20261025023000 +0100", "20261025023000 +0100")]
        [InlineData("20261025023000 +0200", "20261025023000 +0200")]
        public void XmltvTimesConvertAcrossDaylightSavingChanges(string xmltv, string local)
        {
            var zone = TimeZones.Database.GetZone("Europe/Amsterdam");
            Assert.Equal(DateTime.ParseExact(local.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture), Utils.ConvertToTime(xmltv, false, zone));
            Assert.Equal(local, new XmltvDateTime(xmltv).ToString(zone, null));
        }

        // ProcessIndexPage moves a start in the spring gap to the cutover plus the offset, a stop to a minute before the cutover
        [Fact]
        public void ATimeInTheSpringGapIsRepairedFromTheCutover()
        {
            var zone = TimeZones.Database.GetZone("Europe/Amsterdam");
            var inGap = new DateTime(2026, 3, 29, 2, 30, 0);
            Assert.True(zone.InTransition(inGap) && zone.IsDst(inGap));
            Assert.False(zone.InTransition(new DateTime(2026, 10, 25, 2, 30, 0)));
            var t = zone.GetOffsets(inGap);
            Assert.Equal((new DateTime(2026, 3, 29, 2, 0, 0), TimeSpan.FromHours(1)), (t.CutoverDate, t.DstOffset));
        }

        // Run sets INFO and logs most lines at VERBOSE: those must reach the file; less important lines than the level don't
        [Theory]
        [InlineData(Log.Lvl.INFO, Log.Lvl.VERBOSE, Log.OutputType.BOTH, true)]
        [InlineData(Log.Lvl.INFO, Log.Lvl.INFO, Log.OutputType.FILE, true)]
        [InlineData(Log.Lvl.INFO, Log.Lvl.ERROR, Log.OutputType.BOTH, true)]
        [InlineData(Log.Lvl.INFO, Log.Lvl.VERBOSE, Log.OutputType.SCREEN, false)]
        [InlineData(Log.Lvl.WARNING, Log.Lvl.VERBOSE, Log.OutputType.BOTH, false)]
        [InlineData(Log.Lvl.WARNING, Log.Lvl.ERROR, Log.OutputType.FILE, true)]
        public void LogLinesReachTheFileByLevel(Log.Lvl level, Log.Lvl line, Log.OutputType output, bool written)
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory("lt-log").FullName, "LorveTro++.log.txt");
            Log.SetLogFile(file);
            Log.SetLogLevel(level);
            try
            {
                Log.LogLine(line, "marker line", true, output);
            }
            finally
            {
                Log.SetLogLevel(Log.Lvl.INFO);
            }
            Assert.Equal(written, File.Exists(file) && File.ReadAllText(file).Contains("marker line"));
        }

        // ProcessIndexPage: an existing show is the same show when TitleMatchLev >= titlematchfactor (default 90)
        [Theory]
        [InlineData("Morning News", "Morning News", true)]
        [InlineData("The Simpsons", "the simpsons!", true)]
        [InlineData("Pokémon", "Pokemon", true)]
        [InlineData("Coronation Street", "Coronation Streets", true)]
        [InlineData("Morning News", "Evening News", false)]
        [InlineData("Film", "Cartoons", false)]
        public void TitlesMatchAroundTheTitleMatchFactor(string existing, string scrubbed, bool same)
        {
            Assert.Equal(same, Utils.TitleMatchLev(existing, scrubbed) >= new Xmltv.SiteIniConfig().TitleMatch);
        }
    }
}
