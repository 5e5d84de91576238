/*
 * Runs the post-processing jobs named in a list of "|"-separated tokens, and for the MDB job
 * matches selected XMLTV programmes against show data so their elements can be enriched. The
 * constructor puts a series-matchtype token first and a movies-matchtype token second, then
 * handles each token marked "|run=true": it loads the embedded schemas, sends the job to
 * RunMdbPostprocess, RunPostprocess or an external program, and logs how long it took.
 * RunMdbPostprocess reads mdb.config.xml, can load and rebuild a local show database, validates
 * the XMLTV document, and then takes each programme first to the local database and then to the
 * configured search sites. Matches get element rules and may be added to the local database, which
 * is saved in batches. The static fields currentSite, currentMatch, mdbConfig and encoderSettings
 * are shared state that this loop reassigns as it moves between sites and programmes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using WG.Common;
using WG.common.logger;
using WG.common.timezone;
using WG.common.xmltv;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        #region fields
        /// <summary>
        /// Backing store for the static schemaSet property. RunMdbPostprocess attaches that set to
        /// the XMLTV document before validating it.
        /// </summary>
        private static System.Xml.Schema.XmlSchemaSet schemaSetStore;
        /// <summary>
        /// Backing store for the static xmlSchema property.
        /// </summary>
        private static XmlDocument schemaDocument;
        /// <summary>
        /// Set by RunMdbPostprocess to the "mdb" subfolder of the grabber config folder. The run
        /// exits if that folder does not exist.
        /// </summary>
        public static string mdbFolder;
        /// <summary>
        /// Full path of mdb.config.xml inside mdbFolder. It is loaded into mdbConfig only when the
        /// file exists.
        /// </summary>
        public static string mdbConfigPath;
        public static ListingOptions outputConfig;
        public static MdbConfig mdbConfig;
        /// <summary>
        /// Created fresh for each MDB run. Its Encoder[1] is overwritten with the active site's
        /// first encoder before each download, so pages are decoded the way that site expects.
        /// </summary>
        public static SiteIniConfig encoderSettings;
        /// <summary>
        /// Starts as a default ShowRequest used to build the grabber configuration. During matching
        /// it is reassigned to whichever configured MDB site is being searched.
        /// </summary>
        public static ShowRequest currentSite;
        /// <summary>
        /// Holds the result for the programme being matched. It is replaced with a new ShowRecord
        /// for each programme and again for each unselected programme at the end.
        /// </summary>
        public static ShowRecord currentMatch;
        public static string rexFolder;
        public static string rexConfigPath;
        public static ListingOptions activeConfig;
        /// <summary>
        /// Written into the job-start log line and the MDB startup message.
        /// </summary>
        private readonly string version = "3.4.2";
        /// <summary>
        /// Every save of the local database and of the XMLTV output goes through SaveDocumentTo. A
        /// return value of true is handled as a failed write.
        /// </summary>
        public XmltvWriter fileSaver = new XmltvWriter();
        /// <summary>
        /// Starts as an empty document, not null. When no local database file is configured, the
        /// save-interval check reads an InnerText length of 0 and keeps the default interval of 5.
        /// </summary>
        public XmlDocument localDb = new XmlDocument();
        #endregion

        #region properties
        /// <summary>
        /// Static accessor over schemaSetStore. Because it is static, it is shared by all instances
        /// and read by RunMdbPostprocess when validating.
        /// </summary>
        public static System.Xml.Schema.XmlSchemaSet schemaSet
        {
            get { return schemaSetStore; }
            set { schemaSetStore = value; }
        }
        /// <summary>
        /// Static accessor over schemaDocument.
        /// </summary>
        public static System.Xml.XmlDocument xmlSchema
        {
            get { return schemaDocument; }
            set { schemaDocument = value; }
        }
        #endregion

        #region constructors

        /// <summary>
        /// Orders the tokens and runs each one marked "|run=true". For example, ["a",
        /// "x|matchtype=movies", "y|matchtype=series"] becomes ["y|matchtype=series",
        /// "x|matchtype=movies", "a"]. Only the first token containing each matchtype marker is
        /// moved forward; the rest keep their order. A null token would throw at the Contains
        /// checks.
        /// </summary>
        public LocalDbRebuilder(string[] tok)
        {
            // Sized to the input length so that the moved matchtype tokens plus the remaining
            // tokens fill it exactly.
            string[] orderedTokens = new string[tok.Length];
            List<string> tokL = tok.ToList();
            string FirstMatchType = tokL.Where(p => p.Contains("|matchtype=series")).FirstOrDefault();
            string SecondMatchType = tokL.Where(p => p.Contains("|matchtype=movies")).FirstOrDefault();
            // i is the next free slot after the series and movies tokens have been placed. It is
            // 0, 1 or 2, depending on which of them exist.
            int i = 0;
            if (FirstMatchType != null)
            {
                orderedTokens[0] = FirstMatchType;
                tokL.Remove(FirstMatchType);
                i = 1;
                if (SecondMatchType != null)
                {
                    orderedTokens[1] = SecondMatchType;
                    tokL.Remove(SecondMatchType);
                    i = 2;
                }
            }
            else if (SecondMatchType != null)
            {
                orderedTokens[0] = SecondMatchType;
                tokL.Remove(SecondMatchType);
                i = 1;
            }
            foreach (String item in tokL)
            {
                orderedTokens[i] = item;
                i++;
            }
            foreach (String token in orderedTokens)
            {
                if (token.Contains("|run=true"))
                {
                    // The job name is whatever comes before the first comma or pipe, trimmed. For
                    // example, "mdb, x|run=true" gives "mdb", which compares as "MDB" after
                    // ToUpper.
                    SchemaPrefix = token.Split(new char[] { ',', '|' })[0].Trim();
                    DateTime now = DateTime.Now;
                    // Only the built-in MDB and REX jobs report the version number in the start
                    // message.
                    if (SchemaPrefix.ToUpper() == "MDB" || SchemaPrefix.ToUpper() == "REX")
                    {
                        Log.LogLine(Log.Lvl.MINIMAL, string.Format("Job ({1}) started at {0}", now.ToString(), SchemaPrefix.ToUpper() + " Version: " + this.version));
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.MINIMAL, string.Format("Job ({1}) started at {0}", now.ToString(), SchemaPrefix));
                    }
                    // Schemas are reloaded for every job that runs, before it is dispatched, so
                    // the MDB run has schemaSet ready when it validates the XMLTV file.
                    LoadEmbeddedSchemas(CustomSchemaResource, BaseSchemaResource);
                    string postprocessName = SchemaPrefix.ToUpper();
                    if (postprocessName == "MDB")
                    {
                        this.RunMdbPostprocess();
                    }
                    else if (postprocessName == "REX")
                    {
                        this.RunPostprocess();

                    }
                    else
                    {
                        // Any prefix other than MDB or REX is passed to RunExternalProgram as it
                        // stands, case included.
                        RunExternalProgram(SchemaPrefix);
                    }
                    DateTime now2 = DateTime.Now;
                    TimeSpan dateTimeDiff = now2.Subtract(now);
                    // Picks a format from the elapsed time. Under one minute only the seconds
                    // component is shown; under one hour, minutes and seconds. Above that, hours
                    // come from Math.Floor(TotalHours) and so include whole days: 90 minutes gives
                    // TotalHours 1.5, which prints as "1h 30m 0s".
                    if (dateTimeDiff.TotalMinutes < 1.0)
                    {
                        Log.LogLine(Log.Lvl.MINIMAL, string.Format("Job ({2}) finished at {0} done in {1:%s}s", now2.ToString(), dateTimeDiff, SchemaPrefix));
                    }
                    else if (dateTimeDiff.TotalHours < 1.0)
                    {
                        Log.LogLine(Log.Lvl.MINIMAL, string.Format("Job ({2}) finished at {0} done in {1:%m}m {1:%s}s", now2.ToString(), dateTimeDiff, SchemaPrefix));
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.MINIMAL, string.Format("Job ({3}) finished at {0} done in {2}h {1:%m}m {1:%s}s", now2.ToString(), dateTimeDiff, Math.Floor(dateTimeDiff.TotalHours), SchemaPrefix));
                    }
                }
            }
        }

        /// <summary>
        /// Runs the MDB match for the XMLTV file. It loads the config, optionally loads the local
        /// database, and validates the XMLTV document. For each selected programme of each match
        /// type, it tries the local database first, then the configured sites, accepting a result
        /// only when its score reaches the configured minimum. It saves the local database in
        /// batches and applies rules to every programme. Finally it writes the XMLTV output and
        /// logs a summary. With LdbUpdate "r" it only rebuilds the local database and exits the
        /// process.
        /// </summary>
        private void RunMdbPostprocess()
        {

            #region get settings mdbconfigfile
            mdbFolder = Path.Combine(Grabber.Config.ConfigFolder, "mdb");
            // A missing mdb folder or a missing mdb.config.xml both end the process with exit code
            // 1 after a five-second pause. Nothing after that runs.
            if (Directory.Exists(mdbFolder))
            {
                mdbConfigPath = Path.Combine(mdbFolder, "mdb.config.xml");
                if (File.Exists(mdbConfigPath))
                {
                    mdbConfig = new MdbConfig(mdbConfigPath);
                }
                else
                {
                    Log.LogLine(Log.Lvl.FAULT, "");
                    Log.LogLine(Log.Lvl.FAULT, mdbConfigPath + " doesn't exist!");
                    Log.LogLine(Log.Lvl.FAULT, "");
                    Log.LogLine(Log.Lvl.FAULT, "Cannot run MDB postprocess");
                    Utils.Wait(5.0);
                    Environment.Exit(1);
                }
            }
            else
            {
                Log.LogLine(Log.Lvl.FAULT, "");
                Log.LogLine(Log.Lvl.FAULT, "Folder " + mdbFolder + " doesn't exist!");
                Log.LogLine(Log.Lvl.FAULT, "");
                Log.LogLine(Log.Lvl.FAULT, "Cannot run MDB postprocess");
                Utils.Wait(5.0);
                Environment.Exit(1);
            }
            encoderSettings = new SiteIniConfig();
            currentSite = new ShowRequest();
            #endregion

            #region setup selected WG grabSite
            // The grabber config built from the default currentSite is kept for the whole run. It
            // is also handed to LocalDb.RebuildLocalDb, and each programme's cookie jar and page
            // downloader are built from it.
            SiteGrabber config = new SiteGrabber(currentSite);
            programFilter = new ElementProcessor(config, currentSite.Encoder[0], currentSite.CultureInfo);
            #endregion

            #region startup message
            Log.LogLine(Log.Lvl.MINIMAL, "");
            Log.LogLine(Log.Lvl.MINIMAL, "Starting MDB Postprocess .. Version: " + this.version);
            #endregion

            // Copies the site's primary encoder into the second encoder slot that the downloads
            // below use. The same copy is repeated for each site tried.
            encoderSettings.Encoder[1] = currentSite.Encoder[0];
            MatchStatistics result = new MatchStatistics();
            // An empty LdbFile turns off the local database: no lookup, no no-match tracking and
            // no saves.
            if (mdbConfig.LdbFile != "")
            {
                localDb = LocalDb.LoadOrCreateDocument(mdbConfig.LdbFile, mdbConfig.LdbUpdate);
                // "r" means refresh only. The database is rebuilt and the process exits with code
                // 1 without touching the XMLTV file.
                if (mdbConfig.LdbUpdate == "r")
                {
                    LocalDb.RebuildLocalDb(localDb, config);
                    Log.LogLine(Log.Lvl.VERBOSE, "");
                    Log.LogLine(Log.Lvl.MINIMAL, "Finished Ldb Refresh");
                    Utils.Wait(3.0);
                    Environment.Exit(1);
                }
                // Clears stale no-match records so titles that failed before can be retried.
                // LdbRetryNomatch is passed through to decide which records count as stale.
                if (localDb != null)
                {
                    LocalDb.ResetStaleNoMatches(localDb, mdbConfig.LdbRetryNomatch);
                }
            }
            // When the XMLTV file cannot be loaded, all matching and saving is skipped; only the
            // summary and finish messages are logged.
            xmltvDocument = LoadXmltv(Grabber.Config.XmltvFile);
            if (xmltvDocument != null)
            {
                xmltvDocument.Schemas = schemaSet;
                // Validation runs against the schema set loaded in the constructor and reports
                // through schemaValidation. It must happen before CandidateSelector reads the
                // document.
                xmltvDocument.Validate(schemaValidation);
                // CandidateSelector splits the programmes into per-match-type selections, each
                // keyed by an integer index. Programmes left out of matching are collected in
                // NotSelected and still get rules applied at the end.
                CandidateSelector xmltvStats = new CandidateSelector(xmltvDocument);
                result.SelectedMovies = xmltvStats.SelectedMovies.Count;
                result.SelectedSeries = xmltvStats.SelectedSeries.Count;
                Grabber.Timings.HandleCommand("Reset");
                // The local database is saved after this many new entries. It starts at 5 and is
                // recalculated from the database size on the first programme and after each
                // successful save.
                int saveInterval = 5;
                int unsavedCount = 0;
                bool recalculateSaveInterval = true;
                foreach (string matchType in xmltvStats.Selections.Keys)
                {
                    // Movies are matched only when both SelectMovies and MatchMovies are
                    // configured. Each missing setting gets its own warning, and then the whole
                    // movies group is skipped.
                    if (matchType == "movies")
                    {
                        if (!mdbConfig.Movies2Select || !mdbConfig.Movies2Match)
                        {
                            if (!mdbConfig.Movies2Match)
                            {
                                Log.LogLine(Log.Lvl.WARNING, "No \'MatchMovies\' specified , movies matching skipped !!");
                            }
                            if (!mdbConfig.Movies2Select)
                            {
                                Log.LogLine(Log.Lvl.WARNING, "No \'SelectMovies\' specified , movies matching skipped !!");
                            }
                            continue;
                        }
                    }
                    // Series follow the same rule with SelectSeries and MatchSeries.
                    if (matchType == "series")
                    {
                        if (!mdbConfig.Series2Select || !mdbConfig.Series2Match)
                        {
                            if (!mdbConfig.Series2Match)
                            {
                                Log.LogLine(Log.Lvl.WARNING, "No \'MatchSeries\' specified , series matching skipped !!");
                            }
                            if (!mdbConfig.Series2Select)
                            {
                                Log.LogLine(Log.Lvl.WARNING, "No \'SelectSeries\' specified , series matching skipped !!");
                            }
                            continue;
                        }
                    }
                    
                    // These flags, the site list and the skip flag are reset for each match type.
                    // The sites for that type are loaded once, on its first programme, and reused
                    // for the rest.
                    bool seriesSitesLoaded = false;
                    bool movieSitesLoaded = false;
                    List<ShowRequest> mdbSites = new List<ShowRequest>();
                    bool skipMatching = false;
                    using (Dictionary<int, XmlNode>.KeyCollection.Enumerator indexEnumerator = xmltvStats.Selections[matchType].Keys.GetEnumerator())
                    {
                        while (indexEnumerator.MoveNext())
                        {
                            int programmeIndex = indexEnumerator.Current;
                            // Set when no usable site was found. The check sits at the top of the
                            // loop, so the rest of this match type is abandoned from the next
                            // programme on.
                            if (skipMatching)
                            {
                                break;
                            }
                            Grabber.Timings.HandleCommand("Start");
                            // A new cookie jar and page downloader for each programme, so cookies
                            // and cached pages from one programme's searches do not carry over to
                            // the next.
                            config.ChannelCookieJar = new CookieContainer();
                            channelCache = new PageDownloader(config);
                            // Size thresholds use the local database's InnerText length. Above
                            // 5000 and below 50000 characters the interval becomes 10; at 50000 or
                            // more it becomes 20. For example, 12000 characters gives 10. Exactly
                            // 5000 keeps the previous value.
                            if (recalculateSaveInterval)
                            {
                                recalculateSaveInterval = false;
                                int length = localDb.InnerText.Length;
                                if (length > 5000 && length < 50000)
                                {
                                    saveInterval = 10;
                                }
                                if (length >= 50000)
                                {
                                    saveInterval = 20;
                                }
                            }
                            string showTypeLabel = "";
                            int matchMinimum = 0;
                            int matchScore;
                            string value;
                            string[] showIds;
                            switch (matchType)
                            {
                                case "movies":
                                    {
                                        // Clearing the other type's flag means a later series
                                        // group reloads its sites instead of trusting a stale
                                        // flag.
                                        seriesSitesLoaded = false;
                                        showTypeLabel = "Movie";
                                        matchMinimum = mdbConfig.MovieMatchMinimum;
                                        // Sites load only until at least one is accepted. If none
                                        // is, the flag stays false and mdbSites stays empty, which
                                        // triggers the skip below.
                                        if (!movieSitesLoaded)
                                        {
                                            for (int i = 0; i < mdbConfig.MdbSiteMovies.Length; i++)
                                            {
                                                ShowRequest movieSite = new ShowRequest(mdbConfig.MdbSiteMovies[i]);
                                                // A factor of 0 leaves the site's own StringMatch
                                                // value in place.
                                                if (mdbConfig.MovieMatchFactor != 0)
                                                {
                                                    movieSite.StringMatch = mdbConfig.MovieMatchFactor;
                                                }
                                                value = movieSite.MdbIniType;
                                                // Only ini files of type "movie", or with no type,
                                                // are accepted for movies. An empty type is still
                                                // used but with a warning; "serie" and any other
                                                // value are rejected.
                                                switch (value)
                                                {
                                                    case "serie":
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteMovies[i] + ".ini, not suitable for movie matching!!");
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteMovies[i] + ".ini will not be used, select another!!\n");
                                                        break;
                                                    case "movie":
                                                        mdbSites.Add(movieSite);
                                                        movieSitesLoaded = true;
                                                        break;
                                                    case "":
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteMovies[i] + ".ini, doesn't contain a mdbini type value,");
                                                        Log.LogLine(Log.Lvl.WARNING, "results may contain errors, upgrade to one of the latest mdbini's!!\n");
                                                        mdbSites.Add(movieSite);
                                                        movieSitesLoaded = true;
                                                        break;
                                                    default:
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteMovies[i] + ".ini, not suitable for movie matching!!");
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteMovies[i] + ".ini will not be used, select another!!\n");
                                                        break;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case "series":
                                    {
                                        movieSitesLoaded = false;
                                        showTypeLabel = "Serie";
                                        matchMinimum = mdbConfig.SerieMatchMinimum;
                                        // The episode-number patterns are applied only when
                                        // SerieMatchMust lists "episode-num". The result is
                                        // recomputed for each programme and given the previous
                                        // patterns as input.
                                        bool matchEpisodeNum = false;
                                        string[] serieMatchMust = mdbConfig.SerieMatchMust;
                                        for (int j = 0; j < serieMatchMust.Length; j++)
                                        {
                                            string matchMust = serieMatchMust[j];
                                            if (matchMust == "episode-num")
                                            {
                                                matchEpisodeNum = true;
                                                break;
                                            }
                                        }
                                        if (matchEpisodeNum)
                                        {
                                            episodeNumPatterns = ApplyEpisodePatterns(xmltvStats.SelectedSeries[programmeIndex], mdbConfig.Episodenum_Pattern, episodeNumPatterns);
                                        }
                                        if (!seriesSitesLoaded)
                                        {
                                            for (int k = 0; k < mdbConfig.MdbSiteSeries.Length; k++)
                                            {
                                                ShowRequest seriesSite = new ShowRequest(mdbConfig.MdbSiteSeries[k]);
                                                if (mdbConfig.SerieMatchFactor != 0)
                                                {
                                                    seriesSite.StringMatch = mdbConfig.SerieMatchFactor;
                                                }
                                                value = seriesSite.MdbIniType;
                                                // Mirrors the movie rule: "serie" or an empty type
                                                // is accepted and everything else is rejected. The
                                                // continue in the default case moves to the next k,
                                                // just as break would.
                                                switch (value)
                                                {
                                                    case "serie":
                                                        mdbSites.Add(seriesSite);
                                                        seriesSitesLoaded = true;
                                                        break;
                                                    case "movie":
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteSeries[k] + ".ini, not suitable for serie matching!!");
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteSeries[k] + ".ini will not be used, select another!!\n");
                                                        break;
                                                    case "":
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteSeries[k] + ".ini, doesn't contain a mdbini type value,");
                                                        Log.LogLine(Log.Lvl.WARNING, "results may contain errors, upgrade to one of the latest mdbini's!!\n");
                                                        mdbSites.Add(seriesSite);
                                                        seriesSitesLoaded = true;
                                                        break;
                                                    default:
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteSeries[k] + ".ini, not suitable for series matching!!");
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteSeries[k] + ".ini will not be used, select another!!\n");
                                                        continue;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                default:
                                    break;
                            }
                            // The check runs for every programme, but it can only be true on the
                            // first programme of a match type, since later ones reuse the loaded
                            // list.
                            if (mdbSites.Count == 0)
                            {
                                Log.LogLine(Log.Lvl.WARNING, "no suitable mdbini for " + matchType + ", matching skipped!!\n");
                                skipMatching = true;
                            }
                            else
                            {
                                currentMatch = new ShowRecord();
                                // The first accepted site is always the starting point. Leading
                                // "*" characters are stripped from its operations before matching;
                                // stripping is repeated each programme and has no further effect
                                // once done.
                                currentSite = mdbSites[0];
                                for (int j = 0; j < currentSite.Operations.Count; j++)
                                {
                                    currentSite.Operations[j] = currentSite.Operations[j].TrimStart(new char[]
                                    {
                                        '*'
                                    });
                                }
                                bool matched = false;
                                int noMatchCount = 0;
                                bool allShowIdsTried = false;
                                bool foundInLocalDb = false;
                                string[] firstSiteShowIds = null;
                                ProgrammeInfo programmeInfo = new ProgrammeInfo();
                                XmlNode programme = xmltvStats.Selections[matchType][programmeIndex];
                                // ParseEntry returns the title that keys the no-match records and
                                // the log lines. The diacritic-free copies below are used only for
                                // display.
                                string title = programmeInfo.ParseEntry(programme);
                                string cleanTitle = Utils.RemoveDiacritics(programmeInfo.Title);
                                string cleanSubtitle = Utils.RemoveDiacritics(programmeInfo.Subtitle);
                                string cleanEpisodeNum = Utils.RemoveDiacritics(programmeInfo.EpisodeNum);
                                // The display adds 1 to the selection key, so key 0 is logged as
                                // "1/N".
                                Log.LogLine(Log.Lvl.MINIMAL, showTypeLabel + ": " + (programmeIndex + 1) + "/" + xmltvStats.Selections[matchType].Count + " ..  " + cleanTitle);
                                if (matchType == "series" && cleanSubtitle != "")
                                {
                                    Log.LogLine(Log.Lvl.MINIMAL, "          Episode Name  : " + cleanSubtitle);
                                }
                                if (matchType == "series" && cleanEpisodeNum != "" && episodeNumPatterns != null)
                                {
                                    // A pattern list containing "absolute" marks the episode
                                    // number as absolute in the log.
                                    if (!episodeNumPatterns.ToList<string>().Contains("absolute"))
                                    {
                                        Log.LogLine(Log.Lvl.MINIMAL, "          Episode Number: " + cleanEpisodeNum);
                                    }
                                    else
                                    {
                                        Log.LogLine(Log.Lvl.MINIMAL, "          Episode Number: " + cleanEpisodeNum + " (\'absolute\'!!)");
                                    }
                                }
                                // With no site id (null), this looks the programme up in the local
                                // database by its own fields. A score at or above the type's
                                // minimum counts as a local hit. It also reads how many times this
                                // title has been recorded as a no-match.
                                if (mdbConfig.LdbFile != "" && localDb != null)
                                {
                                    matchScore = programmeInfo.FindBestShowMatch(localDb, null, matchType);
                                    if (matchScore >= matchMinimum)
                                    {
                                        foundInLocalDb = true;
                                    }
                                    noMatchCount = ProgrammeInfo.GetNoMatchCount(localDb, title);
                                }
                                // Titles with two or more recorded no-matches are not searched at
                                // all. They fall through as unmatched and are counted as a
                                // no-match again.
                                if (noMatchCount < 2)
                                {
                                    if (foundInLocalDb)
                                    {
                                        Log.LogLine(Log.Lvl.NOTICE, title + " .. found Show_id " + programmeInfo.ShowId + "?");
                                        Log.LogLine(Log.Lvl.MINIMAL, "Match in local MDB, show_id = " + programmeInfo.ShowId);
                                        // The match is filled from the node programmeInfo holds
                                        // after the local lookup. No site is queried.
                                        currentMatch.ParseShowXml(programmeInfo.LmdbNode);
                                        matched = true;
                                    }
                                    else
                                    {
                                        // Tries each accepted site in order until one is chosen.
                                        // Setting siteIndex to 1 inside the body makes the next
                                        // increment jump to 2, so with one or two sites no further
                                        // site is tried after a match.
                                        for (int siteIndex = 0; siteIndex < mdbSites.Count; siteIndex++)
                                        {
                                            if (siteIndex > 0)
                                            {
                                                currentSite = mdbSites[siteIndex];
                                            }
                                            if (siteIndex == 1)
                                            {
                                                // URLs built for the first site are cleared before
                                                // the second site builds its own.
                                                currentMatch.ResetUrls();
                                            }
                                            allShowIdsTried = false;
                                            encoderSettings.Encoder[1] = currentSite.Encoder[0];
                                            currentMatch.UrlPrimary = programmeInfo.BuildUrl(currentSite.UrlPrimarySearch);
                                            // "legacy" downloads the search page synchronously.
                                            // "httpclient" uses the async download and blocks on
                                            // Wait, so matching stays sequential.
                                            if (currentSite.GrabEngine == "legacy")
                                            {
                                                currentMatch.PrimaryPage = channelCache.DownloadPages(new string[]
                                                {
                                                    currentMatch.UrlPrimary
                                                }, "Mdb",
                                                encoderSettings, programmeInfo.Dict_UrlPrimarySearchHeaders, ".", true);
                                            }
                                            else if (currentSite.GrabEngine == "httpclient")
                                            {
                                                Task<string> task = channelCache.DownloadPageAsync(new string[]
                                                {
                                                    currentMatch.UrlPrimary
                                                }, "Mdb",
                                                encoderSettings, programmeInfo.Dict_UrlPrimarySearchHeaders, ".", true);
                                                task.Wait();
                                                currentMatch.PrimaryPage = task.Result;
                                            }
                                            // The code below uses "|" as the separator inside
                                            // ShowId. Pipes in the downloaded page are therefore
                                            // replaced before ResolveShowId reads it.
                                            currentMatch.PrimaryPage = currentMatch.PrimaryPage.Replace("|", "!?!?!");
                                            currentMatch.ResolveShowId(currentSite);
                                            if (siteIndex == 0)
                                            {
                                                // The first site's ids are kept so the second site
                                                // can drop the ones already tried.
                                                firstSiteShowIds = currentMatch.ShowIds;
                                            }
                                            else if (siteIndex == 1)
                                            {
                                                // Removes each id found by the first site from the
                                                // second site's ShowId, collapses the doubled pipes
                                                // left behind, and trims the edges before splitting
                                                // again. For example, first ids ["12","34"] and
                                                // ShowId "12|56|34" end as ShowIds ["56"]. Replace
                                                // works on substrings, so a removed id also
                                                // disappears from inside any longer id that contains
                                                // it.
                                                showIds = firstSiteShowIds;
                                                for (int j = 0; j < showIds.Length; j++)
                                                {
                                                    string previousShowId = showIds[j];
                                                    if (previousShowId != "")
                                                    {
                                                        currentMatch.ShowId = currentMatch.ShowId.Replace(previousShowId, "").Replace("||", "|");
                                                    }
                                                }
                                                if (currentMatch.ShowId.StartsWith("|"))
                                                {
                                                    currentMatch.ShowId = currentMatch.ShowId.Substring(1);
                                                }
                                                if (currentMatch.ShowId.EndsWith("|"))
                                                {
                                                    currentMatch.ShowId = currentMatch.ShowId.Substring(0, currentMatch.ShowId.Length - 1);
                                                }
                                                currentMatch.ShowIds = currentMatch.ShowId.Trim(new char[]
                                                {
                                                    '|'
                                                }).Split(new char[]
                                                {
                                                    '|'
                                                });
                                            }
                                            // Any non-empty ShowId counts as a candidate here.
                                            // Whether it really matches is decided by the scoring
                                            // below.
                                            if (currentMatch.ShowId != "")
                                            {
                                                matched = true;
                                            }
                                            // The retry notice names mdbConfig.MdbSite and is
                                            // logged only when exactly two sites are configured
                                            // there.
                                            if (!matched && siteIndex == 0 && mdbConfig.MdbSite.Length == 2)
                                            {
                                                Log.LogLine(Log.Lvl.NOTICE, title);
                                                Log.LogLine(Log.Lvl.MINIMAL, "No showid found with " + mdbConfig.MdbSite[0]);
                                                Log.LogLine(Log.Lvl.NOTICE, "retry started with " + mdbConfig.MdbSite[1]);
                                            }
                                            if (matched)
                                            {
                                                // Builds a comma list for the log. It starts with ",
                                                // " because the separator comes before each id.
                                                string showIdList = "";
                                                showIds = currentMatch.ShowIds;
                                                for (int j = 0; j < showIds.Length; j++)
                                                {
                                                    string showId = showIds[j];
                                                    showIdList = showIdList + ", " + showId;
                                                }
                                                Log.LogLine(Log.Lvl.MINIMAL, title + " .. found Show_id " + showIdList + "?");

                                                int showIdIndex = 0;
                                                if (mdbConfig.LdbFile != "" && localDb != null)
                                                {
                                                    // Checks the local database for each found id in
                                                    // turn, stopping at the first one that reaches
                                                    // matchMinimum. showIdIndex ends one past the last
                                                    // id checked, hence the showIdIndex - 1 used below.
                                                    do
                                                    {
                                                        matchScore = 0;
                                                        matchScore = programmeInfo.FindBestShowMatch(localDb, currentMatch.ShowIds[showIdIndex], matchType);
                                                        showIdIndex++;
                                                    }
                                                    while (showIdIndex < currentMatch.ShowIds.Length && matchScore < matchMinimum);
                                                    if (matchScore >= matchMinimum)
                                                    {
                                                        foundInLocalDb = true;
                                                        if (siteIndex == 0)
                                                        {
                                                            // A local hit on the first site stops the site loop
                                                            // after this pass.
                                                            siteIndex = 1;
                                                        }
                                                    }
                                                }
                                                if (foundInLocalDb)
                                                {
                                                    Log.LogLine(Log.Lvl.MINIMAL, "Matching entry found in local MDB, showid = " + currentMatch.ShowIds[showIdIndex - 1]);
                                                    currentMatch.ParseShowXml(programmeInfo.LmdbNode);
                                                    matched = true;
                                                }
                                                else
                                                {
                                                    // Scores each found id against the site until one
                                                    // reaches matchMinimum or all have been tried. Each
                                                    // try starts with an empty variable map and, for
                                                    // later ids, cleared URLs. Optional fields add to
                                                    // the score only when the core show match scored
                                                    // above zero.
                                                    showIdIndex = 0;
                                                    do
                                                    {
                                                        currentMatch.MdbVariablesByName = new Dictionary<string, Dictionary<int, string>>();
                                                        currentSite.Operations = ShowRequest.MergeOperations(currentSite.Operations, "#");
                                                        matchScore = 0;
                                                        if (showIdIndex > 0)
                                                        {
                                                            currentMatch.ResetUrls();
                                                        }
                                                        // MdbRun tells the page loader which entry of
                                                        // ShowIds this pass is using.
                                                        currentMatch.MdbRun = showIdIndex;
                                                        currentMatch.LoadAllPages(currentSite);
                                                        matchScore += currentMatch.MatchShowNode(currentSite, programme, matchType);
                                                        if (matchScore > 0)
                                                        {
                                                            matchScore += currentMatch.MatchOptionalFields(currentSite, programme, matchType);
                                                        }
                                                        showIdIndex++;
                                                        if (showIdIndex == currentMatch.ShowIds.Length)
                                                        {
                                                            allShowIdsTried = true;
                                                        }
                                                    }
                                                    while (matchScore < matchMinimum && !allShowIdsTried);
                                                    // The loop ends either on a passing score or after
                                                    // the last id. That makes this condition the same as
                                                    // matchScore >= matchMinimum.
                                                    if (!allShowIdsTried || matchScore >= matchMinimum)
                                                    {
                                                        currentSite.Operations = ShowRequest.MergeOperations(currentSite.Operations, "#");
                                                        // Variables captured while loading pages are merged
                                                        // back into the site's operations. That happens
                                                        // before the episode lookup and FillAndReport, which
                                                        // run with those operations.
                                                        foreach (KeyValuePair<string, Dictionary<int, string>> mdbVariables in currentMatch.MdbVariablesByName)
                                                        {
                                                            currentSite.Operations = ShowRequest.MergeOperations(mdbVariables.Value, currentSite.Operations);
                                                        }
                                                        Log.LogLine(Log.Lvl.MINIMAL, "Matching in " + currentSite.SiteUrl + ", showid = " + currentMatch.ShowIds[showIdIndex - 1]);
                                                        siteIndex = 1;
                                                        // Series without an episode id get a second lookup:
                                                        // the episode id is resolved and the pages are
                                                        // reloaded before the show is filled.
                                                        if (matchType == "series" & currentMatch.CurrentShow.episode_id == "")
                                                        {
                                                            currentMatch.ResolveEpisodeId(currentSite);
                                                            currentMatch.LoadAllPages(currentSite);
                                                        }
                                                        // Final acceptance rests on FillAndReport. A false
                                                        // result leaves the programme unmatched even though
                                                        // its score passed.
                                                        if (currentMatch.FillAndReport(currentSite, matchType))
                                                        {
                                                            matched = true;
                                                        }
                                                        else
                                                        {
                                                            matched = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Log.LogLine(Log.Lvl.MINIMAL, "No match in " + currentSite.SiteUrl + " !!");
                                                        // On a failed first site, the loop goes on to the
                                                        // next site when one exists.
                                                        if (siteIndex == 0 && mdbConfig.MdbSite.Length == 2)
                                                        {
                                                            Log.LogLine(Log.Lvl.NOTICE, "Retry started with " + mdbConfig.MdbSite[1]);
                                                        }
                                                        matched = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (matched)
                                {
                                    switch (matchType)
                                    {
                                        case "movies":
                                            result.MatchedMovies++;
                                            break;
                                        case "series":
                                            result.MatchedSeries++;
                                            break;
                                    }
                                    ElementRules rules = new ElementRules(currentSite);
                                    bool applyRules = true;
                                    // A movie found in the local database as a series is counted
                                    // as matched, but its programme element is left unchanged.
                                    if (matchType == "movies" && currentMatch.MovieIsInLdbAsSerie)
                                    {
                                        applyRules = false;
                                    }
                                    if (applyRules)
                                    {
                                        rules.Apply(programme, currentMatch, outputConfig);
                                    }
                                    // New entries are written to the local database only when
                                    // updates are enabled (LdbUpdate not empty or "n") and the
                                    // match did not come from the database. A failed save leaves
                                    // unsavedCount as it is, so the next new entry tries to save
                                    // again.
                                    if (mdbConfig.LdbFile != "" && mdbConfig.LdbUpdate != "" && mdbConfig.LdbUpdate != "n" && !foundInLocalDb)
                                    {
                                        LocalDb.AddLocalShow(localDb, currentMatch, matchType);
                                        unsavedCount++;
                                        if (unsavedCount >= saveInterval)
                                        {
                                            if (fileSaver.SaveDocumentTo(mdbConfig.LdbFile, localDb, false))
                                            {
                                                Log.LogLine(Log.Lvl.NOTICE, "\n     Unable to write to " + mdbConfig.LdbFile);
                                                Log.LogLine(Log.Lvl.NOTICE, "     File in use by other process? corrupt?");
                                                Log.LogLine(Log.Lvl.NOTICE, "     channel update not saved");
                                            }
                                            else
                                            {
                                                // A successful save resets the batch count and makes
                                                // the next programme recompute the interval from the
                                                // database's new size.
                                                recalculateSaveInterval = true;
                                                unsavedCount = 0;
                                                Log.LogLine(Log.Lvl.MINIMAL, "--> Local MDB saved");
                                            }
                                        }
                                    }
                                    // A title that now matches loses its earlier no-match record.
                                    if (noMatchCount > 0)
                                    {
                                        LocalDb.RemoveNoMatch(localDb, title);
                                    }
                                }
                                else
                                {
                                    // Appends using the current count as the key, so unmatched
                                    // programmes join NotSelected in order and get the no-match
                                    // rule pass at the end.
                                    xmltvStats.NotSelected.Add(xmltvStats.NotSelected.Count, programme);
                                    result.AddNoMatch(matchType, title);
                                    // No-match records are written only when LdbAddNomatch is set
                                    // and updates are enabled. They feed the two-strike skip above
                                    // and are batched and saved like new shows.
                                    if (mdbConfig.LdbFile != "" && mdbConfig.LdbUpdate != "" && mdbConfig.LdbUpdate != "n" && mdbConfig.LdbAddNomatch)
                                    {
                                        LocalDb.RecordNoMatch(localDb, title);
                                        unsavedCount++;
                                        if (unsavedCount >= saveInterval)
                                        {
                                            if (fileSaver.SaveDocumentTo(mdbConfig.LdbFile, localDb, false))
                                            {
                                                Log.LogLine(Log.Lvl.NOTICE, "\n     Unable to write to " + mdbConfig.LdbFile);
                                                Log.LogLine(Log.Lvl.NOTICE, "     File in use by other process? corrupt?");
                                                Log.LogLine(Log.Lvl.NOTICE, "     channel update not saved");
                                            }
                                            else
                                            {
                                                recalculateSaveInterval = true;
                                                unsavedCount = 0;
                                                Log.LogLine(Log.Lvl.MINIMAL, "--> Local MDB saved");
                                            }
                                        }
                                    }
                                    Log.LogLine(Log.Lvl.NOTICE, title + " .. no result!");
                                    Log.LogLine(Log.Lvl.MINIMAL, "no result!");
                                }
                                Grabber.Timings.HandleCommand("Stop");
                                // Per-programme timing is logged and reset only when the measured
                                // span is not negative.
                                if (Grabber.Timings.TimeSpanPerUpdate.TotalSeconds >= 0.0)
                                {
                                    Log.LogLine(Log.Lvl.MINIMAL, "Done in " + Math.Round(Grabber.Timings.TimeSpanPerUpdate.TotalSeconds, 2).ToString() + " sec\n");
                                    Grabber.Timings.HandleCommand("Reset");
                                }
                            }
                        }
                    }
                }
                // Flushes the last partial batch. unsavedCount can only be non-zero when a local
                // database file is configured.
                if (unsavedCount > 0)
                {
                    if (fileSaver.SaveDocumentTo(mdbConfig.LdbFile, localDb, false))
                    {
                        Log.LogLine(Log.Lvl.NOTICE, "\n     Unable to write to " + mdbConfig.LdbFile);
                        Log.LogLine(Log.Lvl.NOTICE, "     File in use by other process? corrupt?");
                        Log.LogLine(Log.Lvl.NOTICE, "     channel update not saved");
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.MINIMAL, "     Local MDB file saved to:");
                        Log.LogLine(Log.Lvl.MINIMAL, mdbConfig.LdbFile);
                    }
                }
                // Programmes that were never selected, or that failed to match, get rules applied
                // with a null match. currentMatch is replaced with an empty record before each
                // one.
                foreach (int notSelectedIndex in xmltvStats.NotSelected.Keys)
                {
                    currentMatch = new ShowRecord();
                    ElementRules rules = new ElementRules();
                    XmlNode programme = xmltvStats.NotSelected[notSelectedIndex];
                    rules.Apply(programme, null, outputConfig);
                }
                // Writes the XMLTV document, with every rule applied, to the configured output
                // path. As with the database saves, true is handled as a failed write.
                if (fileSaver.SaveDocumentTo(outputConfig.XmltvFile, xmltvDocument, false))
                {
                    Log.LogLine(Log.Lvl.NOTICE, "\n     Unable to write to " + outputConfig.XmltvFile);
                    Log.LogLine(Log.Lvl.NOTICE, "     File in use by other process? corrupt?");
                    Log.LogLine(Log.Lvl.NOTICE, "     channel update not saved");
                }
                else
                {
                    Log.LogLine(Log.Lvl.MINIMAL, "     .. done");
                    Log.LogLine(Log.Lvl.MINIMAL, "     File written to : ");
                    Log.LogLine(Log.Lvl.MINIMAL, outputConfig.XmltvFile);
                }
            }
            // The summary is logged even when the XMLTV file could not be loaded. Control then
            // returns to the constructor, which logs the finish time.
            result.LogSummary();
            Log.LogLine(Log.Lvl.VERBOSE, "");
            Log.LogLine(Log.Lvl.VERBOSE, "");
            Log.LogLine(Log.Lvl.MINIMAL, "Finished Postprocess MDB");
            Utils.Wait(3.0);
        }
        #endregion

    }
}
