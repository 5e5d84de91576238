using System.IO;
using Xmltv;
using Xunit;

namespace LorveTro.Tests
{
    public class ConfigFileTests
    {
        [Fact]
        public void UnknownChannelAttributeIsAnInvalidConfig()
        {
            string folder = Directory.CreateTempSubdirectory("lt-cfg").FullName;
            File.WriteAllText(Path.Combine(folder, "LorveTro++.config.xml"),
                "<settings><filename>guide.xml</filename><channel update=\"f\" site=\"s\" site_id=\"1\" xmltv_id=\"A\" colour=\"red\">A</channel></settings>");
            Assert.Throws<InvalidConfigException>(() => new ConfigFile(Path.Combine(folder, "LorveTro++.config.xml")));
        }

        // Run grabs when a token holds "grab=true", LocalDbRebuilder runs those with "|run=true", the REX config reads "run=" up to "|grab"
        [Theory]
        [InlineData("<postprocess grab=\"y\" run=\"y\">mdb</postprocess>", "mdb|run=true|grab=true")]
        [InlineData("<postprocess grab=\"on\" run=\"true\">rex</postprocess>", "rex|run=true|grab=true")]
        [InlineData("<postprocess run=\"on\">rex</postprocess>", "rex|run=true|grab=false")]
        [InlineData("<postprocess grab=\"yes\" run=\"n\">mdb</postprocess><postprocess>rex</postprocess>", "mdb|run=false|grab=true,rex|run=true|grab=false")]
        [InlineData("", null)]
        public void PostprocessElementsBecomeRunAndGrabTokens(string postprocess, string tokens)
        {
            string folder = Directory.CreateTempSubdirectory("lt-cfg").FullName;
            File.WriteAllText(Path.Combine(folder, "LorveTro++.config.xml"), "<settings><filename>guide.xml</filename>" + postprocess + "</settings>");
            var config = new ConfigFile(Path.Combine(folder, "LorveTro++.config.xml"));
            Assert.Equal(tokens, config.PostProcess[0] == null ? null : string.Join(",", config.PostProcess));
        }
    }
}
