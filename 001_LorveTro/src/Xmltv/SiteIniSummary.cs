/*
 * Holds integer counters for one site configuration. They cover the channel total and inactive
 * channels, a version number, and how often each kind of problem was recorded: robots disallow,
 * cookie not found, no index page, no shows, date/time error, no title and run-time error. It is
 * pure data, and counting is left to the code that sets the properties.
 */
using System;

namespace Xmltv
{
    internal class SiteIniSummary
    {
        private int channelsMax;
        private int channelsInactive;
        private int version;
        private int robotsDisallow;
        private int cookieNotFound;
        private int noIndexPage;
        private int noShows;
        private int dateTimeError;
        private int noTitle;
        private int runTimeError;

        public int ChannelsMax
        {
            get { return channelsMax; }
            set { channelsMax = value; }
        }

        public int ChannelsInactive
        {
            get { return channelsInactive; }
            set { channelsInactive = value; }
        }

        public int Version
        {
            get { return version; }
            set { version = value; }
        }

        public int RobotsDisallow
        {
            get { return robotsDisallow; }
            set { robotsDisallow = value; }
        }

        public int CookieNotFound
        {
            get { return cookieNotFound; }
            set { cookieNotFound = value; }
        }

        public int NoIndexPage
        {
            get { return noIndexPage; }
            set { noIndexPage = value; }
        }

        public int NoShows
        {
            get { return noShows; }
            set { noShows = value; }
        }

        public int DateTimeError
        {
            get { return dateTimeError; }
            set { dateTimeError = value; }
        }

        public int NoTitle
        {
            get { return noTitle; }
            set { noTitle = value; }
        }

        public int RunTimeError
        {
            get { return runTimeError; }
            set { runTimeError = value; }
        }

        /// <summary>
        /// Each counter is set to zero explicitly; version is not listed but, as an int field, it
        /// starts at zero too, so a fresh summary reads all zeros.
        /// </summary>
        public SiteIniSummary()
        {
            channelsMax = 0;
            channelsInactive = 0;
            robotsDisallow = 0;
            cookieNotFound = 0;
            noIndexPage = 0;
            noShows = 0;
            dateTimeError = 0;
            noTitle = 0;
            runTimeError = 0;
        }
    }
}
