using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;

namespace Xmltv {
  //reads LorveTro++.config.xml, checks the license and loads the siteini's of the channels
  internal class ConfigFile {
    //lower case names are used by the config classes, the PascalCase aliases by the grabber
    public enum UpdateType {
      empty, none, incremental, light, smart, full, channellist,
      from_cfg = empty, NotSpecified = empty, None = none, Incremental = incremental, Light = light, Smart = smart, Force = full, ChannelList = channellist
    }

    public string ConfigFolder { get; }
    public string XmltvFile { get; }
    public string Mode { get; } = "";
    public bool Logging { get; }
    public LicenseManager License { get; }
    public List<ChannelGroup> ChannelGroups { get; } = new List<ChannelGroup>();
    public int TotalChannelCnt { get; }
    public Dictionary<string, SiteIniConfig> Sites { get; } = new Dictionary<string, SiteIniConfig>();
    public Dictionary<string, string[]> Credentials { get; } = new Dictionary<string, string[]>();
    public string[] PostProcess { get; } = new string[1];//[0] == null : no postprocess
    public bool NoSkip { get; }
    public TimeSpan HourSkip { get; } = TimeSpan.FromHours(12);
    public TimeSpan MinuteSkip { get; } = TimeSpan.FromMinutes(1);
    public bool SiteIni_Debug { get; }

    public ConfigFile(string path) {
      License = LicenseFromConfig(path);//before the siteini's, their reader needs License.Benefits
      ConfigFolder = Path.GetDirectoryName(Path.GetFullPath(path));
      var doc = new PositionXmlDocument();
      using (XmlReader reader = XmlReader.Create(path)) {
        doc.Load(reader);
      }
      XmlElement root = doc.DocumentElement;
      try {
        if (root.Name != "settings") {
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Root element must be <settings>, not <" + root.Name + ">"));
        }
        //the settings element is the first channel group, each <channels> element the next
        ChannelGroups.Add(new ChannelGroup(null, root));
        foreach (XmlNode group in root.SelectNodes("channels")) {
          ChannelGroups.Add(new ChannelGroup(ChannelGroups[0].Settings, group));
        }

        XmltvFile = Text(root, "filename");
        if (String.IsNullOrEmpty(XmltvFile)) {
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Settings element must contain a <filename> element"));
        }
        XmltvFile = Path.Combine(ConfigFolder, XmltvFile);//absolute or relative to the config folder
        Mode = Text(root, "mode") ?? "";
        SiteIni_Debug = Mode.Contains('d');
        Logging = Text(root, "logging") == "on";

        //<skip>H,m</skip> or <skip>noskip</skip>
        string skip = Text(root, "skip");
        if (skip != null) {
          string[] skipParts = skip.Split(',');
          if (skipParts.Length == 2) {
            if (Int32.TryParse(skipParts[0], out int hours)) HourSkip = TimeSpan.FromHours(hours);
            if (Int32.TryParse(skipParts[1], out int minutes)) MinuteSkip = TimeSpan.FromMinutes(minutes);
          } else {
            NoSkip = skip == "noskip";
          }
        }

        //<credentials user=".." password="..">site or ftp url</credentials>
        foreach (XmlElement credential in root.SelectNodes("credentials")) {
          Credentials[credential.InnerText.Trim()] = new[] { credential.GetAttribute("user"), credential.GetAttribute("password") };
        }

        //<postprocess grab="y" run="y">name</postprocess>  -->  name|run=true|grab=true
        XmlNodeList postProcessNodes = root.SelectNodes("postprocess");
        if (postProcessNodes.Count > 0) {
          PostProcess = new string[postProcessNodes.Count];
        }
        for (int i = 0; i < postProcessNodes.Count; i++) {
          var post = (XmlElement)postProcessNodes[i];
          string name = post.InnerText.Trim();
          PostProcess[i] = name + "|run=" + Flag(post, "run", true).ToString().ToLower() + "|grab=" + Flag(post, "grab", false).ToString().ToLower() + (post.HasAttribute("matchtype") ? "|matchtype=" + post.GetAttribute("matchtype") : "");
        }

        //<decryptkey site="x">key</decryptkey>
        var userKeys = new Dictionary<string, string>();
        foreach (XmlElement key in root.SelectNodes("decryptkey")) {
          userKeys[key.GetAttribute("site")] = key.InnerText.Trim();
        }

        //load the siteini of every site used, from the config folder, siteini.user or siteini.pack
        int channelCnt = 0;
        foreach (ChannelGroup group in ChannelGroups) {
          foreach (ChannelConfig channel in group.Channels) {
            channelCnt++;
            if (!Grabber.Totals.SiteIniSummaries.ContainsKey(channel.Site)) {//the grabber counts per siteini
              Grabber.Totals.SiteIniSummaries.Add(channel.Site, new SiteIniSummary());
            }
            Grabber.Totals.SiteIniSummaries[channel.Site].ChannelsMax++;
            if (Sites.ContainsKey(channel.Site)) {
              continue;
            }
            string iniPath = Utils.LocateIni(ConfigFolder, channel.Site);
            if (!File.Exists(iniPath)) {
              throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Cannot find " + channel.Site + ".ini in " + ConfigFolder + ", " + Grabber.SiteIniUserFile + " or " + Grabber.SiteIniPackFile)) { Line = ((PositionXmlElement)channel.XmlElm).LineNumber };
            }
            userKeys.TryGetValue(channel.Site, out string userKey);
            var site = new SiteIniConfig(iniPath, userKey ?? "", License, channel.UpdateT == UpdateType.channellist, channel.ChannelListCreationSegment, null);
            site.License_Block = Sites.Count >= License.Benefits.SiteInis;
            Sites.Add(channel.Site, site);
            Grabber.Totals.SiteIniSummaries[channel.Site].Version = site.Header.Revision.Number;
          }
        }
        TotalChannelCnt = Math.Min(channelCnt, License.Benefits.Channels_Total);
      } catch (InvalidConfigException ex) {
        ex.File = path;
        throw;
      }
    }

    //returns the first channel with this xmltv_id, null if none
    public ChannelConfig FindChannel(string xmltvId) {
      foreach (ChannelGroup group in ChannelGroups) {
        ChannelConfig channel = group.FindChannelByXmltvId(xmltvId);
        if (channel != null) {
          return channel;
        }
      }
      return null;
    }

    //<license wg-username=".." registered-email=".." password="..">f|h</license> : f force license update, h hardware update
    private static LicenseManager LicenseFromConfig(string path) {
      var doc = new XmlDocument();
      doc.Load(path);
      var lic = (XmlElement)doc.SelectSingleNode("/settings/license");
      Dictionary<int, string[]> request = null;
      string flags = "";
      if (lic != null) {
        request = new Dictionary<int, string[]> { { 0, new[] { lic.GetAttribute("wg-username"), lic.GetAttribute("registered-email"), lic.GetAttribute("password") } } };
        flags = lic.InnerText.ToLower();
      }
      string logFile = Log.GetLogFile();
      try {
        return new LicenseManager(request, flags.Contains('f'), flags.Contains('h'), request != null);
      } finally {
        Log.SetLogFile(logFile);//the license manager switches to WGLicense.log.txt, also when it fails
      }
    }

    private static string Text(XmlNode node, string name) {
      return node.SelectSingleNode(name)?.InnerText.Trim();
    }

    //y(es), true or on : true ; absent : the default (no grab attribute : no grab)
    private static bool Flag(XmlElement element, string name, bool absent) {
      string value = element.GetAttribute(name).ToLower();
      return element.HasAttribute(name) ? value.StartsWith("y") || value == "true" || value == "on" : absent;
    }
  }
}
