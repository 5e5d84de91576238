/*
 * Turns the settings and channel-group XML elements of the config into objects. A ChannelGroup
 * starts from a copy of its parent GlobalSettings, or from defaults for the top-level settings
 * element. It rejects unknown child elements, overrides settings from the timespan, update,
 * user-agent, retry and proxy children, and builds a ChannelConfig for each channel element. It
 * then pushes the group update type onto its channels, resolves same_as references and flags combi
 * channels that share an xmltv_id. Errors throw InvalidConfigException with a line number read by
 * casting nodes to PositionXmlElement, so the XML must be loaded through PositionXmlDocument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;

namespace Xmltv {
  #region GlobalSettings
  /// <summary>
  /// Download and update options for one channel group. Each group works on its own copy, so
  /// setting a value in one group does not change its parent's object.
  /// </summary>
  internal class GlobalSettings {
    
    private int _timespan;
    private DateTime _timeOneShowOnly;
    private int _keepPastDays;
    private string _oneShowOnly;
    private ConfigFile.UpdateType _updateT;
    private int _channellistSegment;
    private string _channellistSegmentName;
    private string _userAgent;
    private int _retry;
    private int _timeOut;
    private int _chanDelay;
    private int _indexDelay;
    private int _showDelay;
    private ProxyConfig _proxy;

    public int Timespan {
      get { return _timespan; }
      set { _timespan = value; }
    }

    public DateTime TimeOneShowOnly {
      get { return _timeOneShowOnly; }
      set { _timeOneShowOnly = value; }
    }

    public int KeepPastDays {
      get { return _keepPastDays; }
      set { _keepPastDays = value; }
    }

    public string OneShowOnly {
      get { return _oneShowOnly; }
      set { _oneShowOnly = value; }
    }

    public ConfigFile.UpdateType UpdateT {
      get { return _updateT; }
      set { _updateT = value; }
    }

    public int ChannellistSegment {
      get { return _channellistSegment; }
      set { _channellistSegment = value; }
    }

    public string ChannellistSegmentName {
      get { return _channellistSegmentName; }
      set { _channellistSegmentName = value; }
    }

    public string UserAgent {
      get { return _userAgent; }
      set { _userAgent = value; }
    }

    public int Retry {
      get { return _retry; }
      set { _retry = value; }
    }

    public int TimeOut {
      get { return _timeOut; }
      set { _timeOut = value; }
    }

    public int ChanDelay {
      get { return _chanDelay; }
      set { _chanDelay = value; }
    }

    public int IndexDelay {
      get { return _indexDelay; }
      set { _indexDelay = value; }
    }

    public int ShowDelay {
      get { return _showDelay; }
      set { _showDelay = value; }
    }

    public ProxyConfig Proxy {
      get { return _proxy; }
      set { _proxy = value; }
    }

    //this sets the general defaults
    public GlobalSettings() {
      SetDefaults();
    }

    /// <summary>
    /// Copies every writable public property from source by reflection. This is a shallow copy:
    /// Proxy points at the same ProxyConfig, which DecodeProxy replaces rather than changes. A null
    /// source, as for the top-level settings element, falls back to the defaults.
    /// </summary>
    public GlobalSettings(GlobalSettings source) {
      if (source != null) {
        var properties = GetType().GetProperties();
        foreach (var info in properties) {
          if (info.CanWrite) {
            info.SetValue(this, info.GetValue(source, null), null);
          }
        }
      }
      else {
        SetDefaults();
      }
    }

    /// <summary>
    /// Fields not set here stay 0 or null, including Timespan, KeepPastDays, the delays and
    /// UserAgent. UpdateT empty marks that no update type was given, which ChannelGroup treats
    /// differently from none.
    /// </summary>
    private void SetDefaults() {
      _retry = 6;//retry at max 6 times if a download fails
      _timeOut = 10;//initial timeout is 10 sec.
      _updateT = ConfigFile.UpdateType.empty;
      _proxy   = new ProxyConfig();
    }
  }
  #endregion GlobalSettings

  #region ChannelConfig
  /// <summary>
  /// One channel element. Its text is the channel name, and its attributes, limited to a fixed set,
  /// hold the site, ids, filters and an update type. ChannelGroup can later change the site and
  /// update type for same_as and group-wide updates.
  /// </summary>
  internal class ChannelConfig {
    
    private readonly string _name;
    private ConfigFile.UpdateType _updateT;
    private string _userGroupName;
    private int _userGroupNumber;
    private string _site;
    private readonly string _siteId;
    private readonly string _xmltvId;
    private readonly string _siteChannel;
    private readonly XmlElement _xmlElm;
    private readonly string _period;
    private readonly string _exclude;
    private readonly string _include;
    private bool _isCombiChannel;
    private bool _isCombiChannelFirst;
    private readonly string _sameAs;
    private readonly string _offset;

    #region ops
    public string Name {
      get { return _name; }
    }

    public ConfigFile.UpdateType UpdateT {
      get { return _updateT; }
      set { _updateT = value; }
    }

    public string ChannelListCreationSegmentName {
      get { return _userGroupName; }
      set { _userGroupName = value; }
    }

    public int ChannelListCreationSegment {
      get { return _userGroupNumber; }
      set { _userGroupNumber = value; }
    }

    public string Site {
      get { return _site; }
    }

    public string SiteId {
      get { return _siteId; }
    }

    public string XmltvId {
      get { return _xmltvId; }
    }

    /// <summary>
    /// The other attribute properties are null when their attribute is absent; this one returns an
    /// empty string instead.
    /// </summary>
    public string SiteChannel {
      get { return _siteChannel ?? ""; }
    }

    public string Period {
      get { return _period; }
    }

    public string Exclude {
      get { return _exclude; }
    }

    public string Include {
      get { return _include; }
    }

    public bool IsCombiChannel {
      get { return _isCombiChannel; }
      set { _isCombiChannel = value; }
    }

    public bool IsCombiChannelFirst {
      get { return _isCombiChannelFirst; }
      set { _isCombiChannelFirst = value; }
    }

    public string SameAs {
      get { return _sameAs; }
    }

    public string Offset {
      get { return _offset; }
    }

    public XmlElement XmlElm {
      get { return _xmlElm; }
    }
    #endregion ops

    public ChannelConfig(XmlElement channel) {
      // A channel with no text is rejected. The cast to PositionXmlElement, used for the line
      // number, assumes the element came from PositionXmlDocument.
      if (String.IsNullOrEmpty(channel.InnerText))
        throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Channel must have a name")) { Line = ((PositionXmlElement)channel).LineNumber };

      _xmlElm = channel;
      _name = channel.InnerText;
      var att = channel.Attributes;

      // Any attribute outside this list aborts the whole config, so a new attribute has to be
      // added here as well as read below.
      foreach (XmlAttribute attr in att) {
        if (attr.Name != "update" && attr.Name != "site" && attr.Name != "site_id" && attr.Name != "xmltv_id" &&
            attr.Name != "site_channel" && attr.Name != "period" && attr.Name != "exclude" && attr.Name != "include" && attr.Name != "same_as" && attr.Name != "offset") {
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Channel element has invalid argume \"" + attr.Name + "\"")) { Line = ((PositionXmlElement)channel).LineNumber };
        }
      }

      XmlNode n = att.GetNamedItem("site");
      _site = "";
      if (n != null) {
        _site = n.InnerText;
      }
      // A missing site and an empty site both become the literal "empty".
      if (String.IsNullOrEmpty(_site)) {
        _site = "empty";
      }
      n = att.GetNamedItem("site_id");
      if (n != null) {
        _siteId = n.InnerText;
      }

      n = att.GetNamedItem("xmltv_id");
      if (n != null) {
        _xmltvId = n.InnerText;
      }

      n = att.GetNamedItem("site_channel");
      if (n != null) {
        _siteChannel = n.InnerText;
      }

      n = att.GetNamedItem("period");
      if (n != null) {
        _period = n.InnerText;
      }

      n = att.GetNamedItem("exclude");
      if (n != null) {
        _exclude = n.InnerText;
      }

      n = att.GetNamedItem("include");
      if (n != null) {
        _include = n.InnerText;
      }

      n = att.GetNamedItem("same_as");
      if (n != null) {
        _sameAs = n.InnerText;
      }

      n = att.GetNamedItem("offset");
      if (n != null) {
        _offset = n.InnerText;
      }

      n = att.GetNamedItem("update");
      if (n != null) {
        _updateT = ParseUpdateType(n.InnerText);

        // For channellist updates the text also carries a segment. "C2-News" gives number 2 from
        // the first c followed by a digit (searched in lowercase), and name "News" with its case
        // kept. Only one digit is read, so "c12" gives 1. Without a digit the number stays 0.
        if (_updateT == ConfigFile.UpdateType.channellist) {
          Match match = Regex.Match(n.Value.ToLowerInvariant(), @"c(\d).*");
          if (match.Success) {
            _userGroupNumber = Int32.Parse(match.Groups[1].Value);
          }

          match = Regex.Match(n.Value, @"c\d-(.+?)\z", RegexOptions.IgnoreCase);
          if (match.Success) {
            _userGroupName = match.Groups[1].Value;
          }
        }
      }
    }

    // change the site of this chhannel
    public void SetSite(string site) {
      _site = site;
    }

    // change the update type of this channel
    public void SetUpdateType(ConfigFile.UpdateType update) {
      _updateT = update;
    }

    //converts s all found update strings into a eummerated version
    public static ConfigFile.UpdateType ParseUpdateType(string ut) {
      // Matching ignores case by lowercasing, and ut must not be null. Any value starting with c
      // collapses to "c", so "C2-News", "ch" and "channellist" all map to channellist. An empty
      // string means none. An unrecognized word such as "daily" gives empty, which callers treat
      // as not set.
      ut = ut.ToLower(CultureInfo.InvariantCulture);
      if (ut.StartsWith("c")) {
        ut = "c";
      }
      ConfigFile.UpdateType updateType = ConfigFile.UpdateType.empty;
      switch (ut) {
        case "none":
        case "":
          updateType = ConfigFile.UpdateType.none;
          break;
        case "incremental":
        case "i":
          updateType = ConfigFile.UpdateType.incremental;
          break;
        case "light":
        case "l":
          updateType = ConfigFile.UpdateType.light;
          break;
        case "smart":
        case "s":
          updateType = ConfigFile.UpdateType.smart;
          break;
        case "full":
        case "force":
        case "f":
          updateType = ConfigFile.UpdateType.full;
          break;
        case "channellist":
        case "ch":
        case "channel":
        case "c":
          updateType = ConfigFile.UpdateType.channellist;
          break;
        default:
          updateType = ConfigFile.UpdateType.empty;
          break;
      }
      return updateType;
    }
  }
  #endregion ChannelConfig

  #region ChannelGroup
  internal class ChannelGroup {
    /// <summary>
    /// Static counter shared by all groups and never reset in this code: groups are numbered 0, 1,
    /// 2 in construction order.
    /// </summary>
    private static int _count;
    private string _chanGroupName;
    private readonly int _number;
    private readonly GlobalSettings _settings;
    private readonly List<ChannelConfig> _channels;
    private int _userGroupNumber;
    private string _userGroupName;

    #region ops
    public int AutoChannelCreationNumber {
      get { return _userGroupNumber; }
      set { _userGroupNumber = value; }
    }

    public string AutoChannelCreationName {
      get { return _userGroupName; }
      set { _userGroupName = value; }
    }

    public GlobalSettings Settings {
      get { return _settings; }
    }

    public List<ChannelConfig> Channels {
      get { return _channels; }
    }

    public string Name {
      get { return _chanGroupName; }
    }

    public int Number {
      get { return _number; }
    }
    #endregion ops

    //CTOR - constructor
    public ChannelGroup(GlobalSettings inSettings, XmlNode inNode) {
      //  --here we count the origanl construction
      //this defines the number of the constructed class elements
      _number = _count;
      _count++;

      //clone the settings to avoid modification
      _settings = new GlobalSettings(inSettings);
      _channels = new List<ChannelConfig>();

      //walk the child of this element
      XmlNodeList settingsElements = inNode.SelectNodes("./*");
      if (settingsElements != null)
        foreach (XmlNode node in settingsElements) {
          if (node.NodeType == XmlNodeType.Element) {
            // The settings element (no parent settings given) may also contain the general elements listed first;
            // a channel group may not. Any other sub-element must be one of the channel group elements.
            if (inSettings != null ||
              (node.Name != "filename" && node.Name != "mode" && node.Name != "postprocess" && node.Name != "logging" && node.Name != "skip" && node.Name != "channels" && node.Name != "decryptkey" && node.Name != "credentials" && node.Name != "license" && node.Name != "read_this")
              ) 
            {
              // These elements are allowed both in the settings element and in channel groups.
              // Anything else throws with the offending element's line, and the message names
              // settings or group depending on whether a parent was given.
              if (node.Name != "retry" && node.Name != "proxy" && node.Name != "user-agent" && node.Name != "timespan" && node.Name != "update" && node.Name != "channel") {
                InvalidConfigException ex;
                if (inSettings == null) {
                  ex = new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Settings element contains invalid sub-element \"" + node.Name + "\""));
                } else {
                  ex = new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "A channel group has an invalid sub-element \"" + node.Name + "\""));
                }
                ex.Line = ((PositionXmlElement)node).LineNumber;
                throw ex;
              }
            }
          }
        }

      //decode elemets
      Decoder(inNode);

      //apply the group update type to all channels not set to none
      if (_settings.UpdateT != ConfigFile.UpdateType.empty) {
        // A group update type overrides each channel's own update unless that channel says none.
        // The type may be the group's own or one inherited through the copied settings. For
        // example, with group "f" a channel with update="i" becomes full. The segment fields come
        // from this group's own update element, and stay 0 and null when the type was only
        // inherited.
        foreach (ChannelConfig myChan in _channels) {
          if (myChan.UpdateT != ConfigFile.UpdateType.none) {
            myChan.SetUpdateType(_settings.UpdateT);
            myChan.ChannelListCreationSegment = _userGroupNumber;
            myChan.ChannelListCreationSegmentName = _userGroupName;
          }
        }
      } else { //update == empty
        //normalize al channels with update val 0
        foreach (ChannelConfig myChan in _channels) {
          // Without a group update type, channels lacking a recognized update attribute become
          // none. After this step no channel in the group has update type empty.
          if (myChan.UpdateT == ConfigFile.UpdateType.empty) {
            myChan.SetUpdateType(ConfigFile.UpdateType.none);
          }
        }
      }

      //check and correct update type if SameAs is used
      foreach (ChannelConfig chan in _channels) {
        // same_as is resolved only inside this group. It matches the first channel whose xmltv_id
        // equals it and which has no same_as itself, and copies that channel's site and its
        // already-propagated update type. Chains are not followed: if A is same_as B and B is
        // same_as C, A finds no usable match, is logged and set to none.
        if (chan.SameAs != null) {
          bool matchFound = false;//no match found
          foreach (ChannelConfig chan2 in _channels) {
            if (chan2.XmltvId == chan.SameAs) {
              if (chan2.SameAs == null) {//test against recursive referring
                chan.SetSite(chan2.Site);
                chan.SetUpdateType(chan2.UpdateT);
                matchFound = true;
                break;
              }
            }
          }

          if (!matchFound) {
            Log.LogLine(Log.Lvl.ERROR, string.Format("The xmltv_id={0} for this same_as channel xmltv_id={1} could not be found!", chan.SameAs, chan.XmltvId));
            Log.LogLine(Log.Lvl.ERROR, string.Format("Skipping this channel"));
            chan.SetUpdateType(ConfigFile.UpdateType.none);
          }
        }
      }

      // Create ordered groups if response combi channel(s) and mark appropriately
      foreach (var myGroup in _channels.GroupBy(item => item.XmltvId).Where(grouping => grouping.Count() > 1)) {
        // Within each set of channels sharing an xmltv_id, those with period, include or exclude
        // become combi parts. Every member of a grouping has the same id, so only the first such
        // channel in document order is marked first. Example: three channels with xmltv_id X, the
        // first without filters. The first stays non-combi, the second is combi and first, and the
        // third is combi only.
        string _lastXmlId = "";
        foreach (var myChan in myGroup) {
          if ((!String.IsNullOrEmpty(myChan.Period) || !String.IsNullOrEmpty(myChan.Include) || !String.IsNullOrEmpty(myChan.Exclude))) {
            myChan.IsCombiChannel = true;
            myChan.IsCombiChannelFirst = false;
            if (_lastXmlId != myChan.XmltvId) {
              myChan.IsCombiChannelFirst = true;
              _lastXmlId = myChan.XmltvId;
            }
          }
        }
      }
    }

    //returns a single Channel with a search pattern
    public ChannelConfig FindChannelByXmltvId(string testId) {
      // Returns the first channel in document order with this xmltv_id, or null.
      ChannelConfig myChan = null;
      if (_channels.Count() > 0) {
        foreach (ChannelConfig channel in _channels) {
          if (channel.XmltvId == testId) {
            myChan = channel;
            break;
          }
        }
      }
      return myChan;
    }

    //retruns a single channel with a number
    public ChannelConfig GetChannelAt(int testNumber) {
      // Counts from zero in document order and returns null for a negative or too large index.
      ChannelConfig myChan = null;
      int parserNumber = -1;
      foreach (ChannelConfig channel in _channels) {
        parserNumber++;
        if (testNumber == parserNumber) {
          myChan = channel;
          break;
        }
      }
      return myChan;
    }

    //parsing the Gchannel specific xml elements
    private void Decoder(XmlNode myselement) {
      //get the name attribute
      XmlNodeList nl = myselement.SelectNodes("@name");
      // Decoder reads at most one of each of timespan, update, user-agent, retry and proxy into
      // _settings. A repeat throws with the line of the second occurrence. It then appends one
      // ChannelConfig per channel element in document order, which the first-match rules in the
      // constructor rely on.
      if (nl != null && nl.Count > 0) {
        if (nl.Count > 1) {
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Channel group contains more than 1 name attribute. Only 1 is supported.")) { Line = ((PositionXmlElement)nl[1]).LineNumber };
        }
        _chanGroupName = nl[0].InnerText;
      }

      //get the timespan element(s)
      nl = myselement.SelectNodes("./timespan");
      if (nl != null && nl.Count > 0) {
        if (nl.Count > 1) {
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Channel group contains more than 1 <timespan> element. Only 1 is supported.")) { Line = ((PositionXmlElement)nl[1]).LineNumber };
        }
        DecodeTS((XmlElement)nl[0]);
      }

      //get the update elements and subelemnts
      nl = myselement.SelectNodes("./update");
      if (nl != null && nl.Count > 0) {
        if (nl.Count > 1) {
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Channel group contains more than 1 <update> element. Only 1 is supported.")) { Line = ((PositionXmlElement)nl[1]).LineNumber };
        }
        DecodeUp((XmlElement)nl[0]); 
      }

      //get the user agent string
      nl = myselement.SelectNodes("./user-agent");
      if (nl != null && nl.Count > 0) {
        if (nl.Count > 1) {
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Channel group contains more than 1 <user-agent> element. Only 1 is supported.")) { Line = ((PositionXmlElement)nl[1]).LineNumber };
        }
        DecodeUa((XmlElement)nl[0]); 
      }

      //retrieve retry count
      nl = myselement.SelectNodes("./retry");
      if (nl != null && nl.Count > 0) {
        if (nl.Count > 1) {
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Channel group contains more than 1 <retry> element. Only 1 is supported.")) { Line = ((PositionXmlElement)nl[1]).LineNumber };
        }
        DecodeRetry((XmlElement)nl[0]); 
      }

      //retrieve proxy
      nl = myselement.SelectNodes("./proxy");
      if (nl != null && nl.Count > 0) {
        if (nl.Count > 1){
          throw new InvalidConfigException(new LogMessage(Log.Lvl.ERROR, "Channel group contains more than 1 <proxy> element. Only 1 is supported.")) { Line = ((PositionXmlElement)nl[1]).LineNumber };
        }
        DecodeProxy((XmlElement)nl[0]); 
      }

      //channels
      nl = myselement.SelectNodes("./channel");
      if (nl != null && nl.Count > 0) {
        foreach (XmlNode my in nl) {
          DecodeChan((XmlElement)my);
        }
      }
    }

    //decode timespan
    //convert s all found time span values into usable
    private void DecodeTS(XmlElement timespan) {
      // The text has the form "days[,date]". Days is clamped to 0..31 and a non-number becomes 0
      // with a warning: " 40 " gives 31 and "-3" gives 0. The date part is read only when there
      // are exactly two parts. The attributes are read afterwards, so an oneshowonly attribute
      // wins over the comma date.
      if (timespan == null) {
        return;
      }

      char[] charsToTrim = { ',' };
      // Split always returns at least one element, so words[0] exists even for empty text; that
      // text then fails to parse and becomes 0.
      string[] words = timespan.InnerText.Trim().Split(charsToTrim);
      int iVal;
      if (Int32.TryParse(words[0], out iVal)) {
        _settings.Timespan = iVal;
      } else {
        Log.LogLine(Log.Lvl.WARN, "WARNING : irregular timespan, value - " + words[0] + " - replaced by - 0 - !");
        _settings.Timespan = 0;
      }
      
      if (_settings.Timespan < 0) {
        _settings.Timespan = 0;
      }

      if (_settings.Timespan > 31) {
        _settings.Timespan = 31;
      }
      
      // there is a optional oneshowonly argument in the comma seperated timespan
      if (words.Length == 2) {
        DateTime dtVal;
        if (DateTime.TryParse(words[1], out dtVal)) {
          _settings.TimeOneShowOnly = dtVal;
        } else {
          Log.LogLine(Log.Lvl.WARN, "WARNING : irregular oneshowonly in timespan, value - " + words[1] + " - ignored!");
        }
      }

      if (timespan.HasAttributes) {
        //search for keeppastdays attribute
        XmlAttribute att = timespan.Attributes["keeppastdays"];
        // For keeppastdays, an absent attribute leaves the inherited value, and an empty or
        // non-numeric one sets 0. Values above 31 become 31; only the upper bound is applied.
        if (att != null) {
          var sVal = att.InnerXml;
          if (!String.IsNullOrEmpty(sVal)) {
            if (Int32.TryParse(sVal, out iVal)) {
              _settings.KeepPastDays = iVal;
            } else {
              Log.LogLine(Log.Lvl.WARN, "WARNING : irregular keeppastdays, value - " + sVal + " - replaced by - 0 - !");
              _settings.KeepPastDays = 0;
            }

            if (_settings.KeepPastDays > 31) {
              _settings.KeepPastDays = 31;
            }
          } else if (String.IsNullOrEmpty(sVal)) {
            _settings.KeepPastDays = 0;
          }
        }

        //search for oneshowonly attribute
        att = timespan.Attributes["oneshowonly"];
        if (att != null) {
          string strVal = att.InnerXml;
          if (!String.IsNullOrEmpty(strVal)) {
            DateTime dtVal;
            if (DateTime.TryParse(strVal, out dtVal)) {
              _settings.TimeOneShowOnly = dtVal;
            } else {
              Log.LogLine(Log.Lvl.WARN, "WARNING : irregular oneshowonly in timespan, value - " + strVal + " - ignored!");
            }
          }
        }
      } else {
        // A timespan element with no attributes at all resets KeepPastDays to 0. One that has
        // other attributes but no keeppastdays keeps the inherited value.
        _settings.KeepPastDays = 0;
      }
    }

    //decode update subelements
    private void DecodeUp(XmlElement update) {
      // An empty update element changes nothing. The segment number and name are taken from the
      // text whenever the patterns match, but the settings change only when the text is a
      // recognized update type. For example, "C2-News" sets UpdateT to channellist, segment 2 and
      // name "News".
      if (update != null && "" != update.InnerXml) {
        ConfigFile.UpdateType updateT = ChannelConfig.ParseUpdateType(update.InnerText);

        //decode c attribute of u node
        Match match = Regex.Match(update.InnerText.ToLowerInvariant(), @"c(\d).*");
        if (match.Success) {
          _userGroupNumber = Int32.Parse(match.Groups[1].Value);
        }

        match = Regex.Match(update.InnerText, @"c\d-(.+?)\z", RegexOptions.IgnoreCase);
        if (match.Success) {
          _userGroupName = match.Groups[1].Value;
        }

        if (updateT != ConfigFile.UpdateType.empty) {
          _settings.UpdateT = updateT;
          _settings.ChannellistSegment = _userGroupNumber;
          _settings.ChannellistSegmentName = _userGroupName;
        }
      }
    }

    private void DecodeChan(XmlElement channel) {
      if (channel == null) {
        return;
      }
      _channels.Add(new ChannelConfig(channel));
    }

    private void DecodeUa(XmlElement ua) {
      if (ua == null) {
        return;
      }
      string userAgent = ua.InnerText;
      // Only the exact, case-sensitive text "random" is replaced, by a word from Utils.RandomWord
      // with surrounding whitespace and any CR or LF removed. Any other text is used as is,
      // including an empty string.
      if (userAgent == "random") {
        userAgent = Utils.RandomWord(12, 24).Trim();
        //remove line breaks
        userAgent = Regex.Replace(userAgent, @"[\r\n]*", "", RegexOptions.Multiline);
      }
      _settings.UserAgent = userAgent;
    }

    /// <summary>
    /// Each value overrides the inherited one only when it parses as an integer; otherwise the
    /// copied value stays. Example: &lt;retry time-out="20"&gt;x&lt;/retry&gt; keeps Retry, sets
    /// TimeOut to 20 and leaves the delays unchanged.
    /// </summary>
    private void DecodeRetry(XmlElement retry) {
      if (retry == null) {
        return;
      }
        
      int iVal;
      if (Int32.TryParse(retry.InnerText, out iVal)) {
        _settings.Retry = iVal;
      }
      
      //optional attribute <retry time-out="##"
      XmlAttribute xAtt = retry.Attributes["time-out"];
      if (xAtt != null && Int32.TryParse(xAtt.InnerText, out iVal)) {
        _settings.TimeOut = iVal;
      }

      //optional attribute <retry channel-delay="##"
      xAtt = retry.Attributes["channel-delay"];
      if (xAtt != null && Int32.TryParse(xAtt.InnerText, out iVal)) {
        _settings.ChanDelay = iVal;
      }
      
      //optional attribute <retry index-delay="##"
      xAtt = retry.Attributes["index-delay"];
      if (xAtt != null && Int32.TryParse(xAtt.InnerText, out iVal)) {
        _settings.IndexDelay = iVal;
      }

      //optional attribute <retry show-delay="##"
      xAtt = retry.Attributes["show-delay"];
      if (xAtt != null && Int32.TryParse(xAtt.InnerText, out iVal)) {
        _settings.ShowDelay = iVal;
      }
    }

    /// <summary>
    /// Replaces the proxy object rather than changing it, so the parent's ProxyConfig, shared
    /// through the shallow settings copy, stays as it was.
    /// </summary>
    private void DecodeProxy(XmlElement prox) {
      _settings.Proxy = new ProxyConfig(prox);
    }
  }
  #endregion ChannelGroup
}
