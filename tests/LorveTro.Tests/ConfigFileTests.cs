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
            Assert.Throws<InvalidConfigException>(() => new ConfigFile(Path.Combine(folder, "LorveTro++.config.xml"), Licensed.Manager()));
        }
    }
}
