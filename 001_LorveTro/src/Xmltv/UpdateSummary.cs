/*
 * Aggregates the results of a run: the number of updates, the number of new shows, the total and
 * per-update time, and a string-keyed map of per-site summaries.
 */
using System;
using System.Collections.Generic;

namespace Xmltv
{
    internal class UpdateSummary
    {
        private int nbrOfUpdates;
        private int nbrOfNewShows;
        private TimeSpan timeSpanAllUpdates;
        private TimeSpan timeSpanPerUpdate;
        /// <summary>
        /// Keys are whatever strings the callers choose; the class imposes no format on them.
        /// </summary>
        private Dictionary<string, SiteIniSummary> siteIniSummaries;

        public int NbrOfUpdates
        {
            get { return nbrOfUpdates; }
            set { nbrOfUpdates = value; }
        }

        public int NbrOfNewShows
        {
            get { return nbrOfNewShows; }
            set { nbrOfNewShows = value; }
        }

        public TimeSpan TimeSpanAllUpdates
        {
            get { return timeSpanAllUpdates; }
            set { timeSpanAllUpdates = value; }
        }

        public TimeSpan TimeSpanPerUpdate
        {
            get { return timeSpanPerUpdate; }
            set { timeSpanPerUpdate = value; }
        }

        public Dictionary<string, SiteIniSummary> SiteIniSummaries
        {
            get { return siteIniSummaries; }
            set { siteIniSummaries = value; }
        }

        public UpdateSummary()
        {
            nbrOfUpdates = 0;
            nbrOfNewShows = 0;
            // The map starts empty rather than null, and the two TimeSpans keep their default of
            // zero.
            SiteIniSummaries = new Dictionary<string, SiteIniSummary>();
        }
    }
}
