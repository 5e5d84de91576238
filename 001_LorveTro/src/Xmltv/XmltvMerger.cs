/*
 * Loads an XMLTV guide file into a working copy and an untouched copy, repairing a missing closing
 * tag and removing a DOCTYPE line through a temporary file when needed. It rebuilds the channel
 * elements from the configured channel groups, normalises each site's time offset, and prunes
 * programmes that are too old or that fall inside the update window. It then drops overlapping or
 * out-of-order shows, recording a repair range for each. Finally it splits both copies into
 * per-channel documents that callers read through the properties and refresh with RefreshChannel
 * or ResetChannel. When the file does not exist, it builds an empty guide with channel entries
 * only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using WG.common.logger;
using WG.Common;

namespace Xmltv
{
internal class XmltvMerger
{
    /// <summary>
    /// Working guide: the imported tv root whose channels are rebuilt from config and whose
    /// programmes are offset-normalised, pruned and de-overlapped.
    /// </summary>
    private readonly XmlDocument _source;
    /// <summary>
    /// True once a usable guide exists, either loaded from a file with a tv root or newly created.
    /// It stays false when the file parses to no /tv element.
    /// </summary>
    private readonly bool _pass;
    /// <summary>
    /// Per-channel documents keyed by xmltv id, each rooted at a channel element holding
    /// programmes. Assigned only on the success paths, so it remains null when the input has no tv
    /// root.
    /// </summary>
    private readonly Dictionary<string, XmlDocument> _channels;
    /// <summary>
    /// Second import of the loaded tv root. The only change made to it is the removal of programmes
    /// older than the keep-past limit.
    /// </summary>
    private readonly XmlDocument _original;
    /// <summary>
    /// Per-channel documents built from _original, each rooted at a tv element holding the file's
    /// own channel element and its programmes.
    /// </summary>
    private readonly Dictionary<string, XmlDocument> _channelsOriginal;
    /// <summary>
    /// Repair ranges per channel id. The inner keys run 0, 1, 2… in insertion order, which the
    /// later loop relies on when it indexes them by position.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, string>> _repairs;
    public Dictionary<string, XmlDocument> XChannelsOriginal
    {
        get
        {
            return this._channelsOriginal;
        }
    }
    public XmlDocument XSource
    {
        get
        {
            return this._source;
        }
    }
    /// <summary>
    /// Callers check this before using the documents, because a failed load leaves _channels null.
    /// </summary>
    public bool Pass
    {
        get
        {
            return this._pass;
        }
    }
    public Dictionary<string, XmlDocument> XChannels
    {
        get
        {
            return this._channels;
        }
    }
    /// <summary>
    /// Appends "start,nextStart" under the next sequential key for the channel. The first repair
    /// for a channel creates its inner dictionary with key 0, so the keys stay contiguous from
    /// zero.
    /// </summary>
    private void AddRepair(string channelId, string repair)
    {
        int count;
        Dictionary<int, string> repairs = new Dictionary<int, string>();
        if (this._repairs.ContainsKey(channelId))
        {
            count = this._repairs[channelId].Count;
            this._repairs[channelId].Add(count, repair);
            return;
        }
        repairs.Add(0, repair);
        this._repairs[channelId] = repairs;
    }
    /// <summary>
    /// Does all loading and processing in a fixed order. Channels are rebuilt before offsets are
    /// read, pruning runs before the overlap check, and the per-channel splits are made last, so
    /// they reflect every earlier change.
    /// </summary>
    public XmltvMerger(ConfigFile config)
    {
        this._repairs = new Dictionary<string, Dictionary<int, string>>();
        this._pass = false;
        this._source = new XmlDocument();
        this._original = new XmlDocument();
        this._channelsOriginal = new Dictionary<string, XmlDocument>();
        string inputFile = config.XmltvFile;
        if (File.Exists(config.XmltvFile))
        {
            Log.LogLine(Log.Lvl.Info, string.Concat(new[]
            {
                        "xmltv input file - ",
                        config.XmltvFile,
                        " - found"
                    }));
            inputFile = config.XmltvFile;
            // The whole file is read as lines so that a truncated file can be patched textually
            // before XML parsing, which would otherwise fail.
            string[] lines = File.ReadAllLines(config.XmltvFile);
            int index = 0;
            if (lines.Length != 0)
            {
                index = lines.Length;
                string line = lines[index - 1];
                // Only the last line is tested, so a closing tag followed by a trailing blank line
                // also counts as corrupt and goes through recovery.
                if (!line.Contains("</tv>"))
                {
                    Log.LogLine(Log.Lvl.Alert, "corrupt xmltv input file - " + config.XmltvFile);
                    Log.LogLine(Log.Lvl.Alert, "  .. attempt to recover the file .. ");
                    File.Delete(Path.Combine(config.ConfigFolder, "temp.xml"));
                    using (StreamWriter streamWriter = new StreamWriter(Path.Combine(config.ConfigFolder, "temp.xml"), true, Encoding.GetEncoding("UTF-8")))
                    {
                        // Walks back from the last line to the last complete channel or programme
                        // end tag, copies everything up to it and appends "</tv>". If no such line
                        // exists, temp.xml stays empty and inputFile still points at the original
                        // file.
                        for (int i = index - 1; i > 0; i--)
                        {
                            line = lines[i];
                            if (line.Contains("</programme>") || line.Contains("</channel>"))
                            {
                                index = 0;
                                while (index <= i)
                                {
                                    streamWriter.WriteLine(lines[index]);
                                    index++;
                                }
                                streamWriter.WriteLine("</tv>");
                                inputFile = Path.Combine(config.ConfigFolder, "temp.xml");
                                Log.LogLine(Log.Lvl.Trace, config.XmltvFile + " successfully recovered!!");
                                break;
                            }
                        }
                    }
                    // Re-reads from whichever file is now current, so the DOCTYPE scan below sees
                    // the recovered content.
                    lines = File.ReadAllLines(inputFile);
                }
            }
            int doctypeLine = 0;
            bool hasDoctype = false;
            if (lines.Length != 0)
            {
                index = 0;
                do
                {
                    if (lines[index].Contains("<!DOCTYPE"))
                    {
                        hasDoctype = true;
                        doctypeLine = index;
                    }
                    index++;
                } while (index < lines.Length - 1 && !lines[index].TrimStart().StartsWith("<tv"));
            }
            // The DOCTYPE line is dropped by rewriting all other lines to temp.xml. Because lines
            // is already in memory, deleting a temp.xml made by recovery first does no harm.
            if (hasDoctype)
            {
                File.Delete(Path.Combine(config.ConfigFolder, "temp.xml"));
                using StreamWriter streamWriter = new StreamWriter(Path.Combine(config.ConfigFolder, "temp.xml"), true, Encoding.GetEncoding("UTF-8"));
                index = 0;
                while (index < lines.Length)
                {
                    if (index != doctypeLine)
                    {
                        streamWriter.WriteLine(lines[index]);
                    }
                    index++;
                }
                inputFile = Path.Combine(config.ConfigFolder, "temp.xml");
            }
            XmlDocument inputDocument = new XmlDocument();
            try
            {
                // A parse failure is only logged. The document then stays empty, SelectSingleNode
                // returns null, and the "not a proper xmltv file" branch runs.
                inputDocument.Load(inputFile);
            }
            catch (Exception ex)
            {
                Log.LogLine(Log.Lvl.Error, "corrupt Xmltv input file - " + config.XmltvFile);
                Log.LogLine(Log.Lvl.Error, ex.Message);
            }
            if (hasDoctype)
            {
                // Only the temp file made for the DOCTYPE case is removed here; a temp.xml written
                // by recovery alone is left in place.
                File.Delete(Path.Combine(config.ConfigFolder, "temp.xml"));
            }
            XmlNode tvNode = inputDocument.SelectSingleNode("/tv");
            if (tvNode != null)
            {
                _pass = true;
                // The same tv node is imported twice, so edits to _source do not affect _original.
                XmlNode importedTv = _source.ImportNode(tvNode, true);
                _source.AppendChild(importedTv);
                this._original.AppendChild(this._original.ImportNode(tvNode, true));
                // Every existing channel element is dropped from the working copy and replaced by
                // entries built from config. _original keeps the file's channels.
                foreach (XmlNode node in new Isolator(_source.SelectNodes("//channel")))
                {
                    node.ParentNode.RemoveChild(node);
                }
                string lastXmltvId = "";
                string lang = "";
                foreach (ChannelGroup group in config.ChannelGroups)
                {
                    foreach (ChannelConfig channel in group.Channels)
                    {
                        // Only consecutive duplicates are skipped. An id that reappears after a
                        // different one produces a second channel element.
                        if (!(channel.XmltvId == lastXmltvId))
                        {
                            string site = "empty";
                            string siteUrl = "";
                            try
                            {
                                site = channel.Site;
                                siteUrl = config.Sites[site].SiteUrl;
                            }
                            catch
                            {
                            }
                            lastXmltvId = channel.XmltvId;
                            try
                            {
                                // lang is declared outside the loop, so when this lookup throws,
                                // the channel gets the previous channel's language.
                                lang = config.Sites[channel.Site].SiteIniCultureInfo.TwoLetterISOLanguageName;
                            }
                            catch
                            {
                            }
                            XmlElement channelElement = _source.CreateElement("channel");
                            channelElement.SetAttribute("id", channel.XmltvId);
                            XmlNodeList programmes = _source.SelectNodes("/tv/programme");
                            // Channels go before the first programme. If there are no programmes,
                            // the reference node is null and InsertBefore appends at the end.
                            _source.DocumentElement.InsertBefore(channelElement, programmes[0]);
                            XmlElement displayName = _source.CreateElement("display-name");
                            displayName.SetAttribute("lang", lang);
                            displayName.InnerText = channel.Name;
                            channelElement.AppendChild(displayName);
                            if ("" != siteUrl)
                            {
                                XmlElement urlElement = _source.CreateElement("url");
                                urlElement.InnerText = "http://www." + siteUrl;
                                channelElement.AppendChild(urlElement);
                            }
                        }
                    }
                }
                // Captured after the rebuild, so it lists the config-derived channels that drive
                // the overlap check and the split below.
                XmlNodeList channelNodes = _source.SelectNodes("//channel");
                Log.LogRaw(Log.Lvl.Trace, "processing " + config.XmltvFile + " ");
                Log.LogRaw(Log.Lvl.Trace, ".");
                bool offsetChanged = false;
                int changeCount = 0;
                // One slot per site to start with; it grows one element at a time if more distinct
                // changes are found.
                string[] offsetChanges = new string[config.Sites.Count];
                string xmltvId = "";
                int channelIndex = -1;
                foreach (ChannelGroup group in config.ChannelGroups)
                {
                    foreach (ChannelConfig channel in group.Channels)
                    {
                        // Channels with SameAs set are skipped in offset handling, but they still
                        // take part in pruning below.
                        if (channel.SameAs == null)
                        {
                            if (channelIndex < config.TotalChannelCnt)
                            {
                                channelIndex++;
                            }
                            string site = "empty";
                            try
                            {
                                site = channel.Site;
                            }
                            catch
                            {
                            }
                            xmltvId = channel.XmltvId;
                            string siteOffset = null;
                            try
                            {
                                siteOffset = config.Sites[site].TimeOffsetUtc;
                            }
                            catch
                            {
                            }
                            XmlNodeList programmes;
                            // A combi channel shares its xmltv id with others, so its programmes
                            // are picked out by a desc containing the site name followed by ")".
                            if (!channel.IsCombiChannel)
                            {
                                // An id containing a double quote is wrapped in single quotes
                                // instead, because XPath 1.0 string literals cannot escape their
                                // own delimiter.
                                if (xmltvId.Contains('"'))
                                {
                                    programmes = _source.SelectNodes("/tv/programme[@channel = '" + xmltvId + "']");
                                }
                                else
                                {
                                    programmes = _source.SelectNodes("/tv/programme[@channel = \"" + xmltvId + "\"]");
                                }
                            }
                            else if (xmltvId.Contains('"'))
                            {
                                programmes = _source.SelectNodes("/tv/programme[@channel = '" + xmltvId + "' and contains(desc,'" + site + ")')]");
                            }
                            else
                            {
                                programmes = _source.SelectNodes("/tv/programme[@channel = \"" + xmltvId + "\" and contains(desc,\"" + site + ")\")]");
                            }
                            string foundOffset = String.Empty;
                            if (programmes.Count != 0)
                            {
                                try
                                {
                                    // The offset is taken from the first programme only: start
                                    // "yyyyMMddHHmmss +0100" gives " +0100", including the leading
                                    // space. With no second token the index throws and the site's
                                    // configured offset is used.
                                    foundOffset = " " + programmes[0].Attributes["start"].Value.Split(' ')[1];
                                }
                                catch
                                {
                                    foundOffset = siteOffset;
                                }
                            }
                            else
                            {
                                foundOffset = siteOffset;
                            }
                            // A site with no configured offset adopts the detected one, and this
                            // write changes the shared config object too.
                            if (siteOffset == null && site != "empty")
                            {
                                siteOffset = foundOffset;
                                config.Sites[site].TimeOffsetUtc = foundOffset;
                            }
                            // Detected and configured offsets must match exactly, including the
                            // leading space, or every programme of the channel is rewritten.
                            if (foundOffset != siteOffset)
                            {
                                offsetChanged = true;
                                string change = site + "," + foundOffset + "," + siteOffset;
                                if (Array.IndexOf<string>(offsetChanges, change) == -1)
                                {
                                    if (changeCount == offsetChanges.Length)
                                    {
                                        // The array grows by one only when it is full. Slots left
                                        // unused stay null and are skipped when logged.
                                        Array.Resize(ref offsetChanges, changeCount + 1);
                                    }
                                    offsetChanges[changeCount] = change;
                                    changeCount++;
                                }
                                foreach (XmlNode programme in programmes)
                                {
                                    string start = programme.Attributes["start"].Value;
                                    // The configured offset is appended directly to the bare
                                    // timestamp, so it must carry its own leading space, as
                                    // foundOffset does.
                                    start = start.Split(' ')[0] + siteOffset;
                                    programme.Attributes["start"].Value = start;
                                    string stop = programme.Attributes["stop"].Value;
                                    stop = stop.Split(' ')[0] + siteOffset;
                                    programme.Attributes["stop"].Value = stop;
                                }
                            }
                        }
                    }
                }
                Log.LogRaw(Log.Lvl.Trace, ".");
                string pastDate = "";
                string endDate = "";
                int removedCount = 0;
                foreach (ChannelGroup group in config.ChannelGroups)
                {
                    foreach (ChannelConfig channel in group.Channels)
                    {
                        string site = channel.Site;
                        SiteIniConfig siteConfig = config.Sites[site];
                        DateTime utcNow = DateTime.UtcNow;
                        // Local "now" for the site is UTC minus the site's Offset. All date
                        // strings below are yyyyMMdd in that local time.
                        DateTime siteNow = utcNow.Add(-siteConfig.Offset);
                        string today = siteNow.ToString("yyyyMMdd");
                        ConfigFile.UpdateType updateT = ConfigFile.UpdateType.incremental;
                        // The group setting wins unless it is from_cfg, in which case the
                        // channel's own update type applies.
                        if (group.Settings.UpdateT != ConfigFile.UpdateType.from_cfg)
                        {
                            updateT = group.Settings.UpdateT;
                        }
                        else
                        {
                            updateT = channel.UpdateT;
                        }
                        // Unless the license mode is "all", the type can only be raised, along
                        // incremental < light < smart < full. For example, mode "s" turns
                        // incremental or light into smart and leaves full unchanged.
                        if (config.License.Benefits.Update_Mode != "all")
                        {
                            switch (updateT)
                            {
                                case ConfigFile.UpdateType.incremental:
                                    if (config.License.Benefits.Update_Mode == "l")
                                    {
                                        updateT = ConfigFile.UpdateType.light;
                                    }
                                    if (config.License.Benefits.Update_Mode == "s")
                                    {
                                        updateT = ConfigFile.UpdateType.smart;
                                    }
                                    if (config.License.Benefits.Update_Mode == "f")
                                    {
                                        updateT = ConfigFile.UpdateType.full;
                                    }
                                    break;
                                case ConfigFile.UpdateType.light:
                                    if (config.License.Benefits.Update_Mode == "s")
                                    {
                                        updateT = ConfigFile.UpdateType.smart;
                                    }
                                    if (config.License.Benefits.Update_Mode == "f")
                                    {
                                        updateT = ConfigFile.UpdateType.full;
                                    }
                                    break;
                                case ConfigFile.UpdateType.smart:
                                    if (config.License.Benefits.Update_Mode == "f")
                                    {
                                        updateT = ConfigFile.UpdateType.full;
                                    }
                                    break;
                            }
                        }
                        // A site with a Start value but no IndexStop always runs as full.
                        if (siteConfig.IndexStop == null && siteConfig.Start != null)
                        {
                            updateT = ConfigFile.UpdateType.full;
                        }
                        // The incremental default makes endDate equal today, so the window [today,
                        // endDate) below is empty and no current shows are removed.
                        endDate = siteNow.ToString("yyyyMMdd");
                        utcNow = siteNow.AddDays((double)(-(double)group.Settings.KeepPastDays));
                        pastDate = utcNow.ToString("yyyyMMdd");
                        // The window length is 1, 2 or 30 days. With smart and KeepPastDays 3,
                        // shows starting today and tomorrow are removed, and so are those starting
                        // more than three days before today.
                        switch (updateT)
                        {
                            case ConfigFile.UpdateType.light:
                                utcNow = siteNow.AddDays(1.0);
                                endDate = utcNow.ToString("yyyyMMdd");
                                break;
                            case ConfigFile.UpdateType.smart:
                                utcNow = siteNow.AddDays(2.0);
                                endDate = utcNow.ToString("yyyyMMdd");
                                break;
                            case ConfigFile.UpdateType.full:
                                utcNow = siteNow.AddDays(30.0);
                                endDate = utcNow.ToString("yyyyMMdd");
                                break;
                        }
                        XmlNodeList programmes;
                        XmlNodeList oldOriginals;
                        if (channel.XmltvId.Contains('"'))
                        {
                            // XPath 1.0 turns both sides of < and >= into numbers, so the
                            // eight-digit date prefixes compare as integers.
                            programmes = _source.SelectNodes("/tv/programme[substring(@start,1,8) < '" + pastDate + "' and @channel = '" + channel.XmltvId + "']");
                            foreach (XmlNode programme in new Isolator(programmes))
                            {
                                programme.ParentNode.RemoveChild(programme);
                            }
                            // Clears shows inside the update window from the working copy, so that
                            // fresh data can take their place without duplicates.
                            programmes = _source.SelectNodes("/tv/programme[substring(@start,1,8) >= '" + today + "' and substring(@start,1,8) < '" + endDate + "' and @channel = '" + channel.XmltvId + "']");
                            foreach (XmlNode programme in new Isolator(programmes))
                            {
                                programme.ParentNode.RemoveChild(programme);
                            }
                            // Only the past-limit pruning is applied to the untouched copy; shows
                            // in the update window stay in _original.
                            oldOriginals = _original.SelectNodes("/tv/programme[substring(@start,1,8) < '" + pastDate + "' and @channel = '" + channel.XmltvId + "']");
                        }
                        else
                        {
                            programmes = _source.SelectNodes("/tv/programme[substring(@start,1,8) < \"" + pastDate + "\" and @channel = \"" + channel.XmltvId + "\"]");
                            foreach (XmlNode programme in new Isolator(programmes))
                            {
                                programme.ParentNode.RemoveChild(programme);
                            }
                            programmes = _source.SelectNodes("/tv/programme[substring(@start,1,8) >= \"" + today + "\" and substring(@start,1,8) < \"" + endDate + "\" and @channel = \"" + channel.XmltvId + "\"]");
                            foreach (XmlNode programme in new Isolator(programmes))
                            {
                                programme.ParentNode.RemoveChild(programme);
                            }
                            oldOriginals = _original.SelectNodes("/tv/programme[substring(@start,1,8) < \"" + pastDate + "\" and @channel = \"" + channel.XmltvId + "\"]");
                        }
                        foreach (XmlNode programme in new Isolator(oldOriginals))
                        {
                            programme.ParentNode.RemoveChild(programme);
                        }
                        // Only the update-window removals are counted; shows dropped for being too
                        // old are not included in the logged total.
                        removedCount += programmes.Count;
                    }
                }
                Log.LogLine(Log.Lvl.Info, Convert.ToString(removedCount) + " superfluous shows removed");
                Log.LogRaw(Log.Lvl.Trace, ".");
                foreach (XmlNode channelNode in channelNodes)
                {
                    string id = channelNode.Attributes["id"]?.Value;
                    string site = "empty";
                    // The xmltv id is mapped back to its config channel to find the site whose
                    // offset is used in the log messages.
                    ChannelConfig channel = config.FindChannel(id);
                    if (channel == null)
                    {
                        Log.LogLine(Log.Lvl.Error, ("Could not find existing channel (xmltv_id=" + id) + ") in the config file");
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.Trace, ("Found existing channel (xmltv_id=" + id) + ") in the config file");
                    }
                    site = channel.Site;
                    string siteOffset = config.Sites[site].TimeOffsetUtc;
                    XmlNodeList programmes;
                    if (id.Contains('"'))
                    {
                        programmes = _source.SelectNodes("/tv/programme[@channel = '" + id + "']");
                    }
                    else
                    {
                        programmes = _source.SelectNodes("/tv/programme[@channel = \"" + id + "\"]");
                    }
                    // overlapCount counts the later shows still to be skipped, position is the
                    // index of the next show, and latestIndex/latestStart track the previous show
                    // in list order.
                    int position = 0;
                    int overlapCount = 0;
                    int latestIndex = -1;
                    long latestStart = 0L;
                    foreach (XmlNode programme in programmes)
                    {
                        // The first 12 characters, yyyyMMddHHmm, are parsed as a long, so times
                        // compare numerically and the seconds and offset are ignored.
                        string start = programme.Attributes["start"].Value.Substring(0, 12);
                        string stop = programme.Attributes["stop"].Value;
                        stop = stop.Substring(0, 12);
                        string nextStart = stop;
                        long startValue = long.Parse(start);
                        string channelId = programme.Attributes["channel"]?.Value;
                        position++;
                        if (overlapCount == 0)
                        {
                            if (position < programmes.Count)
                            {
                                long followingStart;
                                // Counts the following shows whose start lies in [start, stop) of
                                // the current show. For example, with A 0600–0700, B at 0630 and C
                                // at 0700, B counts and C ends the scan, leaving nextStart at C's
                                // start.
                                do
                                {
                                    followingStart = long.Parse(programmes[position + overlapCount].Attributes["start"].Value.Substring(0, 12));
                                    nextStart = programmes[position + overlapCount].Attributes["start"].Value.Substring(0, 12);
                                    overlapCount++;
                                } while (followingStart < long.Parse(stop) && followingStart >= long.Parse(start) && position + overlapCount < programmes.Count);
                                // The last counted step is the show that ended the scan, so one is
                                // taken back. In the example this leaves overlapCount = 1.
                                overlapCount--;
                            }
                            if (overlapCount > 0)
                            {
                                // Removes the current show plus the overlapCount overlapping ones
                                // (A and B in the example) from the working tv root.
                                for (int i = 0; i <= overlapCount; i++)
                                {
                                    importedTv.RemoveChild(programmes[position - 1 + i]);
                                }
                                // The recorded repair range runs from the removed show's start to
                                // the first start that does not overlap, for example A's 0600 to
                                // C's 0700.
                                AddRepair(channelId, start + "," + nextStart);
                                Log.LogLine(Log.Lvl.Info, "removed " + Convert.ToInt32(overlapCount + 1) + " overlapping shows in " + channelId + " starting after " + WG.Common.Utils.ConvertToTime(start + siteOffset, true, null));
                            }
                            else if (latestIndex != -1 && startValue < latestStart)
                            {
                                // latestIndex + 1 is the current show's index, so a show that
                                // starts earlier than the one before it is the one removed.
                                importedTv.RemoveChild(programmes[latestIndex + 1]);
                                AddRepair(channelId, start + "," + nextStart);
                                Log.LogLine(Log.Lvl.Info, "removed a show that is not in time increasing order in " + channelId + " starting after " + WG.Common.Utils.ConvertToTime(start + siteOffset, true, null));
                            }
                        }
                        else
                        {
                            // Shows already removed as part of an overlap group are passed over,
                            // one per iteration, until the count reaches zero.
                            overlapCount--;
                        }
                        // Advances to the current show so that the next iteration compares against
                        // its start.
                        latestIndex++;
                        latestStart = long.Parse(programmes[latestIndex].Attributes["start"].Value.Substring(0, 12));
                    }
                }
                Log.LogRaw(Log.Lvl.Trace, ".");
                // Matches any of the five markers anywhere in the description text.
                foreach (XmlNode programme in _source.SelectNodes("/tv/programme[contains(desc,'(n)') or contains(desc,'(g)') or contains(desc,'(c)') or contains(desc,'(r)') or contains(desc,'(f)')]"))
                {
                    string desc = programme["desc"].InnerText;
                    // Always cuts the final three characters and trims, on the assumption that the
                    // marker ends the description.
                    desc = desc.Remove(desc.Length - 3).Trim();
                    programme["desc"].InnerText = desc;
                }
                Log.LogRaw(Log.Lvl.Trace, ".");
                // Each document holds the channel's surviving programmes, plus a repairs element
                // when ranges were recorded for it.
                _channels = new Dictionary<string, XmlDocument>();
                foreach (XmlNode channelNode in channelNodes)
                {
                    string id = channelNode.Attributes["id"].InnerText;
                    _channels[id] = new XmlDocument();
                    XmlElement channelElement = _channels[id].CreateElement("channel");
                    channelElement.SetAttribute("id", id);
                    _channels[id].AppendChild(channelElement);
                    XmlNodeList programmes;
                    if (id.Contains('"'))
                    {
                        programmes = _source.SelectNodes("/tv/programme[@channel = '" + id + "']");
                    }
                    else
                    {
                        programmes = _source.SelectNodes("/tv/programme[@channel = \"" + id + "\"]");
                    }
                    foreach (XmlNode programme in programmes)
                    {
                        XmlNode newChild = _channels[id].ImportNode(programme, true);
                        _channels[id].DocumentElement.AppendChild(newChild);
                    }
                    // Each stored "start,nextStart" string becomes a repair element with start and
                    // stop attributes, in the order the repairs were added.
                    if (_repairs.ContainsKey(id))
                    {
                        XmlElement repairsElement = _channels[id].CreateElement("repairs");
                        _channels[id].DocumentElement.AppendChild(repairsElement);
                        for (int j = 0; j < _repairs[id].Count; j++)
                        {
                            XmlElement repairElement = _channels[id].CreateElement("repair");
                            string repairStart = _repairs[id][j].Split(',')[0];
                            string repairStop = _repairs[id][j].Split(',')[1];
                            repairElement.SetAttribute("start", repairStart);
                            repairElement.SetAttribute("stop", repairStop);
                            repairsElement.AppendChild(repairElement);
                        }
                    }
                    Log.LogRaw(Log.Lvl.Trace, ".");
                }
                // Built from the file's own channel elements, not the rebuilt ones, so ids that
                // exist only in config get no entry here.
                foreach (XmlNode channelNode in _original.SelectNodes("/tv/channel"))
                {
                    string id = channelNode.Attributes["id"].InnerText;
                    _channelsOriginal[id] = new XmlDocument();
                    XmlElement tvElement = _channelsOriginal[id].CreateElement("tv");
                    XmlNode importedChannel = _channelsOriginal[id].ImportNode(channelNode, true);
                    tvElement.AppendChild(importedChannel);
                    XmlNodeList programmes;
                    if (id.Contains('"'))
                    {
                        programmes = _original.SelectNodes("/tv/programme[@channel = '" + id + "']");
                    }
                    else
                    {
                        programmes = _original.SelectNodes("/tv/programme[@channel = \"" + id + "\"]");
                    }
                    foreach (XmlNode programme in programmes)
                    {
                        XmlNode importedProgramme = _channelsOriginal[id].ImportNode(programme, true);
                        tvElement.AppendChild(importedProgramme);
                    }
                    _channelsOriginal[id].AppendChild(tvElement);
                }
                // Logs each distinct site offset change as "from" (detected) and "to"
                // (configured).
                if (offsetChanged)
                {
                    for (int j = 0; j < offsetChanges.Length; j++)
                    {
                        string change = offsetChanges[j];
                        if (change != null)
                        {
                            string[] parts = change.Split(',');
                            Log.LogLine(Log.Lvl.Trace, string.Concat(new[]
                            {
                                "time offset change detected for site ",
                                parts[0],
                                " from:",
                                parts[1],
                                " to:",
                                parts[2]
                            }));
                        }
                    }
                    return;
                }
            }
            else
            {
                // The file exists but has no tv root, so _pass is false and _channels stays null.
                Log.LogLine(Log.Lvl.Error, "input file " + config.XmltvFile + " is not a proper xmltv file ");
                Log.LogLine(Log.Lvl.Error, "try another file or run again without input file");
                Log.LogLine(Log.Lvl.Error, "job finished, see log file for instructions");
                _pass = false;
                return;
            }
        }
        else
        {
            // A fresh guide gets one channel element per run of consecutive equal ids, and a
            // matching empty per-channel document.
            Log.LogLine(Log.Lvl.Trace, "input file " + config.XmltvFile + " not found   ... created a new one ... ");
            XmlElement tvElement = _source.CreateElement("tv");
            tvElement.SetAttribute("generator-info-name", ProgramInfo.NameVersionAuthor);
            _source.AppendChild(tvElement);
            _channels = new Dictionary<string, XmlDocument>();
            string lastXmltvId = "";
            foreach (ChannelGroup group in config.ChannelGroups)
            {
                foreach (ChannelConfig channel in group.Channels)
                {
                    // This lookup is not guarded, unlike the load path, so a channel whose site is
                    // missing from Sites throws here.
                    string twoLetterISOLanguageName = config.Sites[channel.Site].SiteIniCultureInfo.TwoLetterISOLanguageName;
                    XmlElement channelElement = _source.CreateElement("channel");
                    string xmltvId = channel.XmltvId;
                    if (xmltvId != lastXmltvId)
                    {
                        channelElement.SetAttribute("id", xmltvId);
                        lastXmltvId = xmltvId;
                        _source.DocumentElement.AppendChild(channelElement);
                        XmlElement displayName = _source.CreateElement("display-name");
                        displayName.SetAttribute("lang", twoLetterISOLanguageName);
                        displayName.InnerText = channel.Name;
                        channelElement.AppendChild(displayName);
                        XmlElement urlElement = _source.CreateElement("url");
                        // This path uses the site key itself in the url, whereas the load path
                        // uses the site's SiteUrl.
                        urlElement.InnerText = "http://www." + channel.Site;
                        channelElement.AppendChild(urlElement);
                        _channels[channel.XmltvId] = new XmlDocument();
                        XmlElement channelRoot = _channels[xmltvId].CreateElement("channel");
                        channelRoot.SetAttribute("id", xmltvId);
                        _channels[xmltvId].AppendChild(channelRoot);
                    }
                }
            }
            // The new guide has no programmes yet, so each original-copy document holds only a tv
            // element with the channel.
            foreach (XmlNode channelNode in _source.SelectNodes("/tv/channel"))
            {
                string id = channelNode.Attributes["id"].InnerText;
                _channelsOriginal[id] = new XmlDocument();
                XmlElement originalTv = _channelsOriginal[id].CreateElement("tv");
                XmlNode importedChannel = _channelsOriginal[id].ImportNode(channelNode, true);
                originalTv.AppendChild(importedChannel);
                XmlNodeList programmes;
                if (id.Contains('"'))
                {
                    programmes = _source.SelectNodes("/tv/programme[@channel = '" + id + "']");
                }
                else
                {
                    programmes = _source.SelectNodes("/tv/programme[@channel = \"" + id + "\"]");
                }
                foreach (XmlNode programme in programmes)
                {
                    XmlNode importedProgramme = _channelsOriginal[id].ImportNode(programme, true);
                    originalTv.AppendChild(importedProgramme);
                }
                _channelsOriginal[id].AppendChild(originalTv);
            }
            _pass = true;
        }
    }

    /// <summary>
    /// Replaces the channel's programme children with copies of the programmes for that id from the
    /// given tv document. A repairs element in the channel document is kept. Throws if the id has
    /// no per-channel document.
    /// </summary>
    public void RefreshChannel(XmlDocument source, string channelId)
    {
        XmlDocument channelDocument = this._channels[channelId];
        foreach (XmlNode programme in new Isolator(channelDocument.SelectNodes("/channel/programme")))
        {
            programme.ParentNode.RemoveChild(programme);
        }
        XmlNodeList programmes = source.SelectNodes("/tv/programme[@channel = \"" + channelId + "\"]");
        foreach (XmlNode programme in programmes)
        {
            XmlNode newChild = channelDocument.ImportNode(programme, true);
            channelDocument.DocumentElement.AppendChild(newChild);
        }
        this._channels[channelId] = channelDocument;
    }
    /// <summary>
    /// Same steps as RefreshChannel, but applied to the merger's channel document and reading
    /// programmes from the writer's XTarget document.
    /// </summary>
    public static void ResetChannel(XmltvMerger merger, XmltvWriter writer, string channelId)
    {
        XmlDocument channelDocument = merger.XChannels[channelId];
        foreach (XmlNode programme in new Isolator(channelDocument.SelectNodes("/channel/programme")))
        {
            programme.ParentNode.RemoveChild(programme);
        }
        XmlNodeList programmes = writer.XTarget.SelectNodes("/tv/programme[@channel = \"" + channelId + "\"]");
        foreach (XmlNode programme in programmes)
        {
            XmlNode newChild = channelDocument.ImportNode(programme, true);
            channelDocument.DocumentElement.AppendChild(newChild);
        }
        merger.XChannels[channelId] = channelDocument;
    }
}
}
