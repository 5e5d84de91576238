/*
 * Builds an XMLTV guide document in memory, edits it, and writes it or a per-site channel list to
 * disk. The constructor copies every channel element from a source document under a new tv root,
 * followed by each channel's programme elements, grouped in channel order. Later calls edit that
 * shared document. InsertProgramme calls FindInsertPosition, which stores an anchor node and a
 * mode in fields, then places the programme so each channel's programmes stay grouped and in time
 * order. SaveDocument and SaveDocumentTo write indented UTF-8 and keep retrying for up to 30
 * seconds while the file cannot be written.
 */
namespace Xmltv
{
    using WG.Common;
    using WG.common.logger;
    using WG.common.timezone;
    using WG.common.xmltv;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Xml;

    internal class XmltvWriter
    {
        /// <summary>
        /// Where the next programme goes relative to anchorNode; FindInsertPosition sets it and
        /// InsertProgramme reads it straight afterwards, so the two calls must stay paired.
        /// </summary>
        private enum InsertMode
        {
            After,
            Before,
            Append
        }

        // Fields
        private XmlDocument document;
        /// <summary>
        /// Output path used by SaveDocument and as the base name for SaveDocumentWithSuffix; it
        /// comes from the config in the constructor or is set through XFile.
        /// </summary>
        private string xmltvFile;
        /// <summary>
        /// Folder that receives the channel list files written by SaveSiteChannels.
        /// </summary>
        private readonly string configFolder;
        private InsertMode insertMode;
        /// <summary>
        /// Holds the node imported most recently while the constructor copies the source; no other
        /// member reads it.
        /// </summary>
        private readonly XmlNode importedNode;
        /// <summary>
        /// Programme that FindInsertPosition picked as the reference point; it only matters when
        /// insertMode is After or Before.
        /// </summary>
        private XmlNode anchorNode;

        // Methods
        public XmltvWriter()
        {
        }

        public XmltvWriter(XmlDocument source, ConfigFile config)
        {
            // Nodes are imported into a new document, so the source document itself is left
            // unchanged.
            this.document = new XmlDocument();
            XmlElement tvElement = this.document.CreateElement("tv");
            tvElement.SetAttribute("generator-info-name", ProgramInfo.NameVersionAuthor);
            tvElement.SetAttribute("generator-info-url", "http://www.tvguide-grabber.example");
            this.document.AppendChild(tvElement);
            // Channels are copied first, so every channel element comes before every programme in
            // the output.
            XmlNodeList channels = source.SelectNodes("//channel");
            foreach (XmlNode channel in channels)
            {
                this.importedNode = this.document.ImportNode(channel, true);
                this.document.DocumentElement.AppendChild(this.importedNode);
            }
            // A second pass groups programmes channel by channel, in the order the channels
            // appear, whatever order the source had.
            foreach (XmlNode channel in channels)
            {
                string channelId = channel.Attributes["id"].Value;
                // XPath 1.0 has no escape for quotes inside a string literal, so the id is wrapped
                // in double quotes unless it contains one. For example, id a"b becomes [@channel =
                // 'a"b'].
                XmlNodeList programmes = !channelId.Contains('"') ? source.SelectNodes("/tv/programme[@channel = \"" + channelId + "\"]") : source.SelectNodes("/tv/programme[@channel = '" + channelId + "']");
                foreach (XmlNode programme in programmes)
                {
                    this.importedNode = this.document.ImportNode(programme, true);
                    this.document.DocumentElement.AppendChild(this.importedNode);
                }
            }
            this.xmltvFile = config.XmltvFile;
            this.configFolder = config.ConfigFolder;
        }

        /// <summary>
        /// Writes a site channel list from two pipe-separated strings, pairing the items by index.
        /// With names "One|Two|Three" and ids "1|2", only two channel elements are written and the
        /// extra name is dropped.
        /// </summary>
        public void SaveSiteChannels(string channelNames, string siteIds, SiteGrabber grabber, string generatorName)
        {
            XmlDocument siteDocument = new XmlDocument();
            XmlElement siteElement = siteDocument.CreateElement("site");
            siteElement.SetAttribute("generator-info-name", generatorName);
            siteElement.SetAttribute("site", grabber.ScrubStrings.SiteUrl);
            siteDocument.AppendChild(siteElement);
            XmlElement channelsElement = siteDocument.CreateElement("channels");
            siteElement.AppendChild(channelsElement);
            string[] names = channelNames.Split(new char[] { '|' });
            string[] ids = siteIds.Split(new char[] { '|' });
            int length = ids.Length;
            if (names.Length < length)
            {
                length = names.Length;
            }
            // The prefix and a trailing space go only in front of xmltv_id; display name and
            // site_id are left unprefixed.
            string prefix = "";
            if (grabber.ScrubStrings.ChannelNamePrefix != null)
            {
                prefix = grabber.ScrubStrings.ChannelNamePrefix + " ";
            }
            for (int i = 0; i < length; i++)
            {
                string name = Utils.StripNonValidXMLCharacters(names[i]);
                string id = Utils.StripNonValidXMLCharacters(ids[i]);
                // Default mapping: the name fills display_name and xmltv_id, and the site id fills
                // site_id, unless the alloc lists below say otherwise.
                string displayName = name;
                string siteId = id;
                string xmltvId = name;
                // Each trimmed entry names a field that should take the channel name; unknown
                // entries are ignored.
                foreach (string alloc in grabber.ScrubStrings.IndexSiteChannelAllocs)
                {
                    switch (alloc.Trim())
                    {
                        case "display_name":
                            displayName = name;
                            break;
                        case "site_id":
                            siteId = name;
                            break;
                        case "xmltv_id":
                            xmltvId = name;
                            break;
                    }
                }
                // This loop runs after the name loop, so a field listed in both lists ends up
                // holding the site id.
                foreach (string alloc in grabber.ScrubStrings.IndexSiteIdAllocs)
                {
                    switch (alloc.Trim())
                    {
                        case "display_name":
                            displayName = id;
                            break;
                        case "site_id":
                            siteId = id;
                            break;
                        case "xmltv_id":
                            xmltvId = id;
                            break;
                    }
                }
                // A value that holds both quote kinds fits in no XPath literal form (see the quote
                // choice in the constructor). Its double quotes are therefore swapped for another
                // character so later single-quoted lookups still work; site_id is not altered.
                if (xmltvId.Contains('\'') && xmltvId.Contains('"'))
                {
                    xmltvId = xmltvId.Replace("\"", "¨");
                }
                if (displayName.Contains('\'') && displayName.Contains('"'))
                {
                    displayName = displayName.Replace("\"", "¨");
                }
                XmlElement channelElement = siteDocument.CreateElement("channel");
                channelElement.InnerText = displayName;
                channelElement.SetAttribute("update", "i");
                channelElement.SetAttribute("site", grabber.Channel.Site);
                channelElement.SetAttribute("site_id", siteId);
                channelElement.SetAttribute("xmltv_id", prefix + xmltvId);
                channelsElement.AppendChild(channelElement);
            }
            // The file gets a segment part only when ChannelListCreationSegment is positive, and a
            // segment name takes priority over the number. For example, site x with segment 2 and
            // no name gives x.channels.c2.xml.
            string segment = "";
            if (grabber.Channel.ChannelListCreationSegment > 0)
            {
                if (string.IsNullOrEmpty(grabber.Channel.ChannelListCreationSegmentName))
                {
                    segment = ".c" + grabber.Channel.ChannelListCreationSegment.ToString();
                }
                else
                {
                    segment = "." + grabber.Channel.ChannelListCreationSegmentName;
                }
            }
            string fileName = Path.Combine(this.configFolder, grabber.Channel.Site + ".channels" + segment + ".xml");
            // The success flag returned by SaveDocumentTo is not checked here.
            this.SaveDocumentTo(fileName, siteDocument, true);
        }

        /// <summary>
        /// Finds the first channel whose id contains channelId as a substring, so "News" also
        /// matches "News2". The icon goes before the channel's first url child so it precedes all
        /// url elements; if there is no url child, it is placed last.
        /// </summary>
        public void AddChannelIcon(string channelId, Icon icon)
        {
            XmlNode channel = this.document.SelectSingleNode("/tv/channel[contains(@id, \"" + channelId + "\")]");
            XmlElement iconElement = icon.Export(this.document);
            XmlNodeList urls = channel.SelectNodes("url");
            if (urls.Count > 0)
            {
                channel.InsertBefore(iconElement, urls.Item(0));
            }
            else
            {
                channel.InsertAfter(iconElement, channel.LastChild);
            }
        }

        /// <summary>
        /// Picks an anchor for a programme of channelId so that programmes stay grouped by channel
        /// and ordered by time. Only the first 12 characters of the XMLTV stamps (yyyyMMddHHmm) are
        /// compared. XPath 1.0 relational operators compare their operands as numbers, so these
        /// 12-digit stamps order chronologically.
        /// </summary>
        private void FindInsertPosition(string start, string stop, string channelId)
        {
            if (this.document.SelectNodes("/tv/programme").Count != 0)
            {
                // Earlier programmes are those that stop no later than the new start. Later
                // programmes are those that start no earlier than the new stop.
                string beforeQuery = "/tv/programme[@channel = \"" + channelId + "\" and substring(@stop,1,12) <= \"" + start.Substring(0, 12) + "\"]";
                string afterQuery = "/tv/programme[@channel = \"" + channelId + "\" and substring(@start,1,12) >= \"" + stop.Substring(0, 12) + "\"]";
                XmlNodeList earlier = this.document.SelectNodes(beforeQuery);
                XmlNodeList later = this.document.SelectNodes(afterQuery);
                // For example, with start 202401011200 and existing stops at 1100 and 1200, both
                // programmes match and the new one goes after the last of them in document order.
                if (earlier.Count != 0)
                {
                    this.anchorNode = earlier[earlier.Count - 1];
                    this.insertMode = InsertMode.After;
                }
                else if (later.Count != 0)
                {
                    // No programme of this channel ends by the new start, so the first programme
                    // starting at or after the new stop becomes the anchor, and the new programme
                    // goes before it.
                    this.anchorNode = later[0];
                    this.insertMode = InsertMode.Before;
                }
                else
                {
                    string otherId;
                    XmlNodeList programmes;
                    // The channel has no programme the new one fits around, because there are none
                    // or all of them overlap. The fallback uses channel order: after the last
                    // programme of the nearest preceding channel that has any, otherwise before
                    // the first programme of the nearest following one, otherwise append.
                    XmlNodeList channels = this.document.SelectNodes("/tv/channel");
                    int index = -1;
                    // Finds the channel's position in the document's channel list by comparing ids
                    // exactly.
                    do
                    {
                        index++;
                    }
                    while (channelId != channels[index].Attributes["id"].Value);
                    int channelIndex = index;
                    if (channelIndex > -1)
                    {
                        int count;
                        if (channelIndex != 0)
                        {
                            // Walks backwards until a channel with programmes is found or index 0
                            // has been checked.
                            do
                            {
                                index--;
                                otherId = channels[index].Attributes["id"].Value;
                                // Chooses the quote style in the same way as the constructor, so
                                // ids containing a double quote still match.
                                programmes = otherId.Contains('"') ? this.document.SelectNodes("/tv/programme[@channel = '" + otherId + "']") : this.document.SelectNodes("/tv/programme[@channel = \"" + otherId + "\"]");
                                count = programmes.Count;
                            }
                            while ((count == 0) && (index != 0));
                            if (count > 0)
                            {
                                this.anchorNode = programmes[count - 1];
                                this.insertMode = InsertMode.After;
                                return;
                            }
                        }
                        if (channelIndex + 1 < channels.Count)
                        {
                            // Scans forward from the next channel; the index is advanced after
                            // counting, so the loop stops at the first channel with programmes or
                            // after the last channel.
                            index = channelIndex + 1;
                            do
                            {
                                string nextId = channels[index].Attributes["id"].Value;
                                programmes = this.document.SelectNodes("/tv/programme[@channel = \"" + nextId + "\"]");
                                count = programmes.Count;
                                index++;
                            }
                            while ((count == 0) && (index != channels.Count));
                            if (count > 0)
                            {
                                this.anchorNode = programmes[0];
                                this.insertMode = InsertMode.Before;
                            }
                            else
                            {
                                this.insertMode = InsertMode.Append;
                            }
                        }
                        else
                        {
                            this.insertMode = InsertMode.Append;
                        }
                    }
                }
            }
            else
            {
                // The document has no programmes at all yet, so the new one simply goes at the end
                // of the root.
                this.insertMode = InsertMode.Append;
            }
        }

        /// <summary>
        /// Places an existing node that must already belong to this document; it needs start, stop
        /// and channel attributes. ReplaceChannel imports nodes before calling this.
        /// </summary>
        public void InsertProgramme(XmlNode programme)
        {
            string start = programme.Attributes["start"].Value;
            string stop = programme.Attributes["stop"].Value;
            string channelId = programme.Attributes["channel"].Value;
            this.FindInsertPosition(start, stop, channelId);
            switch (this.insertMode)
            {
                case InsertMode.After:
                    this.document.DocumentElement.InsertAfter(programme, this.anchorNode);
                    break;

                case InsertMode.Before:
                    this.document.DocumentElement.InsertBefore(programme, this.anchorNode);
                    break;

                case InsertMode.Append:
                    this.document.DocumentElement.AppendChild(programme);
                    break;
            }
        }

        public void InsertProgramme(ProgrammeData data)
        {
            // The times are turned into strings here because FindInsertPosition cuts their first
            // 12 characters.
            string start = data.Programme.Start.ToString(null, null);
            string stop = data.Programme.Stop.ToString(null, null);
            string channelId = data.Programme.Channel;
            this.FindInsertPosition(start, stop, channelId);
            // Export creates the element in this document, so it can be inserted without
            // importing.
            XmlElement xmlElement = data.Programme.Export(this.document);
            switch (this.insertMode)
            {
                case InsertMode.After:
                    this.document.DocumentElement.InsertAfter(xmlElement, this.anchorNode);
                    break;

                case InsertMode.Before:
                    this.document.DocumentElement.InsertBefore(xmlElement, this.anchorNode);
                    break;

                case InsertMode.Append:
                    this.document.DocumentElement.AppendChild(xmlElement);
                    break;
            }
        }

        /// <summary>
        /// Replaces a channel with its version from source. The old programmes are removed first so
        /// they cannot act as anchors. The channel element is then swapped in place, and each
        /// source programme is imported and positioned through InsertProgramme. Lookups here use
        /// single-quoted literals.
        /// </summary>
        public void ReplaceChannel(string channelId, XmlDocument source)
        {
            this.RemoveChannelProgrammes(channelId);
            XmlNode oldChild = this.XTarget.SelectSingleNode("/tv/channel[@id = '" + channelId + "']");
            XmlNode newChannel = this.XTarget.ImportNode(source.SelectSingleNode("/tv/channel[@id = '" + channelId + "']"), true);
            this.XTarget.DocumentElement.ReplaceChild(newChannel, oldChild);
            XmlNodeList programmes = source.SelectNodes("/tv/programme[@channel = '" + channelId + "']");
            foreach (XmlNode programme in programmes)
            {
                XmlNode imported = this.XTarget.ImportNode(programme, true);
                this.InsertProgramme(imported);
            }
        }

        /// <summary>
        /// Locates this document's programme with the same channel and the same first 12 characters
        /// of start and stop as the given node. It then sets either start or stop to time and puts
        /// a warning in front of the description. Any other attribute name leaves the document
        /// unchanged.
        /// </summary>
        public void UpdateProgrammeTimes(XmlNode programme, string attribute, string time)
        {
            string channelId = programme.Attributes["channel"].InnerText;
            string start = programme.Attributes["start"].InnerText.Substring(0, 12);
            string stop = programme.Attributes["stop"].InnerText.Substring(0, 12);
            // The stamps on the right are unquoted, so each side is compared as a number; for
            // example, 202401011200 matches a start of 20240101120000 +0100.
            XmlNode node = this.document.SelectSingleNode("/tv/programme[substring(@start,1,12) = " + start + " and substring(@stop,1,12) = " + stop + " and @channel = \"" + channelId + "\"]");
            if (node != null)
            {
                string warning;
                if (attribute == "start")
                {
                    node.Attributes["start"].Value = time;
                    warning = "WARNING : show starts before " + Utils.ConvertToTime(time, true, null).ToString("t") + "!! ";
                    Log.LogLine(Log.Lvl.INFO, "      show time truncated of show " + node["title"].InnerText, true, Log.OutputType.FILE_DATE_TIME);
                    // Requires title and desc children on the matched programme; the warning text
                    // goes in front of the existing description.
                    node["desc"].InnerText = warning + node["desc"].InnerText;
                }
                else if (attribute == "stop")
                {
                    node.Attributes["stop"].Value = time;
                    warning = "WARNING : show ends after " + Utils.ConvertToTime(time, true, null).ToString("t") + "!! ";
                    Log.LogLine(Log.Lvl.INFO, "      show time truncated of show " + node["title"].InnerText, true, Log.OutputType.FILE_DATE_TIME);
                    node["desc"].InnerText = warning + node["desc"].InnerText;
                }
            }
        }

        public void RemoveChannelProgrammes(string channelId)
        {
            // The id goes in double quotes here, unlike ReplaceChannel, which uses single quotes.
            string xpath = "/tv/programme[@channel = \"" + channelId + "\"]";
            XmlNodeList programmes = this.document.SelectNodes(xpath);
            foreach (XmlNode programme in programmes)
            {
                this.document["tv"].RemoveChild(programme);
            }
        }

        /// <summary>
        /// RemoveAll clears attributes as well as children, so the id attribute is added back,
        /// leaving an empty channel element with only its id.
        /// </summary>
        public void ResetChannel(string channelId)
        {
            XmlNode channel = this.document.SelectSingleNode("/tv/channel[@id = \"" + channelId + "\"]");
            channel.RemoveAll();
            XmlAttribute idAttribute = this.document.CreateAttribute("id");
            idAttribute.Value = channelId;
            channel.Attributes.Append(idAttribute);
        }

        /// <summary>
        /// Uses the same matching rule as UpdateProgrammeTimes and removes only the first programme
        /// that matches; when nothing matches, the document is left unchanged.
        /// </summary>
        public void RemoveProgramme(XmlNode programme)
        {
            string channelId = programme.Attributes["channel"].InnerText;
            string start = programme.Attributes["start"].InnerText.Substring(0, 12);
            string stop = programme.Attributes["stop"].InnerText.Substring(0, 12);
            XmlNode oldChild = this.document.SelectSingleNode("/tv/programme[substring(@start,1,12) = " + start + " and substring(@stop,1,12) = " + stop + " and @channel = \"" + channelId + "\"]");
            if (oldChild != null)
            {
                this.document["tv"].RemoveChild(oldChild);
            }
        }

        /// <summary>
        /// Writes the document to xmltvFile and returns true on success. A failed attempt is
        /// retried at once, again and again, until one succeeds or 30000 ms have passed. The three
        /// warning lines are logged only once.
        /// </summary>
        public bool SaveDocument()
        {
            bool failed = true;
            bool warned = false;
            Stopwatch watch = new Stopwatch();
            do
            {
                // Start has no effect on a Stopwatch that is already running, so the elapsed time
                // counts from the first attempt.
                watch.Start();
                try
                {
                    string directoryName = Path.GetDirectoryName(this.xmltvFile);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    XmlTextWriter writer = new XmlTextWriter(this.xmltvFile, Encoding.UTF8)
                    {
                        Formatting = Formatting.Indented
                    };
                    // The XML declaration is written explicitly as a processing instruction before
                    // the document content.
                    writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                    this.document.WriteTo(writer);
                    writer.Close();
                    failed = false;
                }
                catch
                {
                    if (!warned)
                    {
                        Log.LogLine(Log.Lvl.ERROR, "cannot access " + this.xmltvFile, true, Log.OutputType.FILE_DATE_TIME);
                        Log.LogLine(Log.Lvl.ERROR, "file in use by an other process!", true, Log.OutputType.FILE_DATE_TIME);
                        Log.LogLine(Log.Lvl.ERROR, "will retry for 30 seconds", true, Log.OutputType.FILE_DATE_TIME);
                        warned = true;
                    }
                }
            }
            while (failed && (watch.ElapsedMilliseconds < 30000L));
            watch.Stop();
            if (failed)
            {
                Log.LogLine(Log.Lvl.FATAL, "giving up writing to " + this.xmltvFile, true, Log.OutputType.FILE_DATE_TIME);
                Log.LogLine(Log.Lvl.FATAL, "channel not updated!!", true, Log.OutputType.FILE_DATE_TIME);
            }
            return !failed;
        }

        /// <summary>
        /// Writes a copy next to xmltvFile with the suffix placed before the last ".xml". For
        /// example, guide.xml with suffix backup becomes guide-backup.xml. The path must contain
        /// ".xml"; this method creates no folder and does not retry.
        /// </summary>
        public void SaveDocumentWithSuffix(string suffix)
        {
            int index = this.xmltvFile.LastIndexOf(".xml");
            XmlTextWriter writer = new XmlTextWriter(this.xmltvFile.Substring(0, index) + "-" + suffix + ".xml", Encoding.UTF8)
            {
                Formatting = Formatting.Indented
            };
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
            this.document.WriteTo(writer);
            writer.Close();
        }

        /// <summary>
        /// Writes any document to any path, with the same folder creation and 30-second retry as
        /// SaveDocument and an optional declaration. It returns true only when every attempt
        /// failed.
        /// </summary>
        public bool SaveDocumentTo(string path, XmlDocument xmlDocument, bool writeDeclaration)
        {
            bool failed = true;
            bool warned = false;
            Stopwatch watch = new Stopwatch();
            do
            {
                watch.Start();
                try
                {
                    string directoryName = Path.GetDirectoryName(path);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    XmlTextWriter writer = new XmlTextWriter(path, Encoding.UTF8)
                    {
                        Formatting = Formatting.Indented
                    };
                    if (writeDeclaration)
                    {
                        writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
                    }
                    xmlDocument.WriteTo(writer);
                    writer.Close();
                    failed = false;
                }
                catch
                {
                    if (!warned)
                    {
                        Log.LogLine(Log.Lvl.ERROR, "cannot access " + path, true, Log.OutputType.FILE_DATE_TIME);
                        Log.LogLine(Log.Lvl.ERROR, "file in use by an other process!", true, Log.OutputType.FILE_DATE_TIME);
                        Log.LogLine(Log.Lvl.ERROR, "will retry for 30 seconds", true, Log.OutputType.FILE_DATE_TIME);
                        warned = true;
                    }
                }
            }
            while (failed && (watch.ElapsedMilliseconds < 30000L));
            watch.Stop();
            if (failed)
            {
                Log.LogLine(Log.Lvl.FATAL, "giving up writing to " + path, true, Log.OutputType.FILE_DATE_TIME);
                Log.LogLine(Log.Lvl.FATAL, "channel not updated!!", true, Log.OutputType.FILE_DATE_TIME);
            }
            return failed;
        }

        // Properties
        public XmlDocument XTarget
        {
            get
            {
                return this.document;
            }
            set
            {
                this.document = value;
            }
        }

        /// <summary>
        /// Changing this changes where SaveDocument and SaveDocumentWithSuffix write.
        /// </summary>
        public string XFile
        {
            get
            {
                return this.xmltvFile;
            }
            set
            {
                this.xmltvFile = value;
            }
        }
    }
}
