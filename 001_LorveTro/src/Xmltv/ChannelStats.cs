/*
 * Collects statistics for one channel: its name, logo, the time span its programmes cover and a
 * set of integer counters. The XML constructor reads the name, the show count and the first start
 * and last stop from a channel document whose root holds programme elements. The counters start at
 * zero and are read and written only through plain properties, so any tallying happens in the
 * calling code.
 */
using System;
using System.Xml;
using WG.Common;

namespace Xmltv
{
    internal class ChannelStats
    {
        private string name;
        private string logo;
        private string tvgidsNumber;
        private DateTime earliestFrom;
        private DateTime latestTo;
        private int shows;
        private int unChanged;
        private int changed;
        private int gabs;
        private int crap;
        private int added2Begin;
        private int added2End;

        public ChannelStats()
        {
        }

        /// <summary>
        /// Sets only the logo, and only when the processor's logo URL is non-null; every other
        /// field keeps its default (null strings, DateTime.MinValue, zero counts).
        /// </summary>
        public ChannelStats(ElementProcessor elementProcessor)
        {
            if (elementProcessor.UrlChannelLogo != null)
            {
                logo = elementProcessor.UrlChannelLogo;
            }
        }

        public ChannelStats(XmlDocument channelDocument, ElementProcessor elementProcessor)
        {
            // The root element must carry an id attribute; without it the indexer yields null and
            // reading Value throws a NullReferenceException.
            name = channelDocument.DocumentElement.Attributes["id"].Value;
            shows = channelDocument.SelectNodes("/channel/programme").Count;
            if (shows > 0)
            {
                // First and last are taken in document order, so EarliestFrom and LatestTo are
                // correct only when the programmes are stored in time order.
                XmlNode firstShow = channelDocument.SelectSingleNode("/channel/programme[position() = 1]");
                earliestFrom = Utils.ConvertToTime(firstShow.Attributes["start"].Value, true, null);
                XmlNode lastShow = channelDocument.SelectSingleNode("/channel/programme[last()]");
                latestTo = Utils.ConvertToTime(lastShow.Attributes["stop"].Value, true, null);
            }
            else
            {
                // With no programmes both bounds fall to midnight of the current local day rather
                // than DateTime.MinValue.
                latestTo = DateTime.Today;
                earliestFrom = DateTime.Today;
            }
            unChanged = 0;
            changed = 0;
            gabs = 0;
            crap = 0;
            added2End = 0;
            added2Begin = 0;
            // Skipped when the processor is null or its logo URL is the empty string, which leaves
            // the logo null.
            if (elementProcessor != null && elementProcessor.UrlChannelLogo != "")
            {
                logo = elementProcessor.UrlChannelLogo;
            }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Logo
        {
            get { return logo; }
            set { logo = value; }
        }

        public string TvgidsNumber
        {
            get { return tvgidsNumber; }
            set { tvgidsNumber = value; }
        }

        public DateTime EarliestFrom
        {
            get { return earliestFrom; }
            set { earliestFrom = value; }
        }

        public DateTime LatestTo
        {
            get { return latestTo; }
            set { latestTo = value; }
        }

        public int Shows
        {
            get { return shows; }
            set { shows = value; }
        }

        public int UnChanged
        {
            get { return unChanged; }
            set { unChanged = value; }
        }

        public int Changed
        {
            get { return changed; }
            set { changed = value; }
        }

        public int Gabs
        {
            get { return gabs; }
            set { gabs = value; }
        }

        public int Crap
        {
            get { return crap; }
            set { crap = value; }
        }

        public int Added2Begin
        {
            get { return added2Begin; }
            set { added2Begin = value; }
        }

        public int Added2End
        {
            get { return added2End; }
            set { added2End = value; }
        }
    }
}
