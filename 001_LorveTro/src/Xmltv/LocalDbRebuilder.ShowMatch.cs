/*
 * Rebuilds the local show database by taking each stored entry, matching it again against the
 * configured movie or series sites, and writing either a refreshed entry or an unchanged copy into
 * a separate "_rebuild" document that is saved in batches. The nested ProgrammeInfo side scores
 * candidate show entries of a database against a programme's title, sub-title and episode number
 * to pick the best one. Both halves work through shared outer fields. mdbConfig supplies files,
 * site lists and thresholds. currentSite must point at the active site before a ProgrammeInfo is
 * built. currentMatch carries the show record that site loading, matching and reporting act on.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WG.Common;
using WG.common.logger;
using WG.common.xmltv;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {


        #region "Local DataBase events"

        // LocalDatabase class handles databasing
        private partial class LocalDb
        {

            #region "database Functions"

            /// <summary>
            /// Load local database file
            /// </summary>
            public static XmlDocument LoadOrCreateDocument(string ldbFile, string ldbUpdate)
            {
                // Returns the parsed document when it has a "shows" root, a fresh in-memory
                // document with that root when the file is missing, and null when parsing fails or
                // the root is wrong. The success flag is checked only at the end, so the pruning
                // step below runs before that decision. Nothing is written to disk here; saving is
                // left to the caller.
                XmlDocument doc = new XmlDocument();
                bool docLoadSucces = true;
                if (File.Exists(ldbFile))
                {
                    try
                    {
                        doc.Load(ldbFile);
                    }
                    catch (Exception e)
                    {
                        docLoadSucces = false;
                        Log.LogLine(Log.Lvl.ERROR, "Corrupt LocalMDB file - " + ldbFile, true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.ERROR, e.Message, true, Log.OutputType.BOTH);
                    }
                    // This check also runs after a clean parse, so a well-formed XML file whose
                    // root element is not "shows" gets the same null result as an unreadable one.
                    if (doc.SelectSingleNode("/shows") == null)
                    {
                        docLoadSucces = false;
                        Log.LogLine(Log.Lvl.ERROR, "LocalMDB file - " + ldbFile + " - doesn't contain ShowDatabase data", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.ERROR, "Check file content!", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.ERROR, "Cannot run MDB postprocessor", true, Log.OutputType.BOTH);
                    }
                }
                else
                {
                    Log.LogLine(Log.Lvl.INFO, "LocalMDB file " + ldbFile + " not found   ... created a new one ... ", true, Log.OutputType.BOTH);
                    // A missing file is not an error: the new root gets the generator-info-name
                    // attribute, and the document stays in memory until a caller saves it.
                    XmlElement xroot = doc.CreateElement("shows");
                    xroot.SetAttribute("generator-info-name", ProgramInfo.NameVersionAuthor);
                    doc.AppendChild(xroot);
                    docLoadSucces = true;
                }


                // Update mode "i" drops stale entries; any other value leaves the loaded entries
                // as they are.
                if (ldbUpdate == "i")
                {
                    // remove entries from before today
                    XmlNode root = doc.SelectSingleNode("/shows");


                    #region "show entries"
                    // Today's date in yyyyMMdd form is the cutoff. XPath 1.0 turns both sides of
                    // '<' into numbers, so entry-date has to hold the same eight-digit form. A
                    // non-numeric entry-date yields NaN, the comparison is false, and that entry
                    // is kept. Entries dated today also stay, because the test is strict.
                    string onedayago = DateTime.Now.Date.ToString("yyyyMMdd");
                    var xnShow = doc.SelectNodes(string.Format("/shows/show[entry-date < '{0}']", onedayago));
                    foreach (XmlNode node in new Isolator(xnShow))
                    {
                        // Each selected show element is a direct child of the root, so RemoveChild
                        // on the root detaches it.
                        root.RemoveChild(node);
                    }

                    // no-match entries are pruned by the same date rule; child elements with any
                    // other name are left alone.
                    var xnNomatch = doc.SelectNodes(string.Format("/shows/no-match[entry-date < '{0}']", onedayago));
                    foreach (XmlNode node in new Isolator(xnNomatch))
                    {
                        root.RemoveChild(node);
                    }
                    #endregion
                }

                // A null return tells the caller that the database could not be used; callers have
                // to check for it before reading the document.
                if (docLoadSucces)
                {
                    return doc;
                }
                else
                {
                    return null;
                }
            }


            /// <summary>
            /// convert show to programme element with title, sub-title, episode-num, credits and date
            /// </summary>
            private static XmlDocument BuildProgramme(XmlNode show)
            {

                // Builds a standalone programme element from a stored show, so the matching code
                // can treat it like a fresh programme. Only InnerText values are copied, which
                // drops the attributes and nested markup of the source elements. The show must
                // have at least one titles/title element, and only the first of them becomes the
                // programme title.
                XmlDocument pDoc = new XmlDocument();
                pDoc.PreserveWhitespace = true;

                XmlNode sourceNode;
                XmlNode pcopyProgramme = pDoc.CreateElement("programme");
                pDoc.AppendChild(pcopyProgramme);

                XmlNode pcopyTitle = pDoc.CreateElement("title");
                sourceNode = show.SelectSingleNode("titles/title");
                pcopyTitle.InnerText = sourceNode.InnerText;
                pcopyProgramme.AppendChild(pcopyTitle);

                sourceNode = show.SelectSingleNode("sub-title");
                if (sourceNode != null)
                {
                    XmlNode pcopySubTitle = pDoc.CreateElement("sub-title");
                    pcopySubTitle.InnerText = sourceNode.InnerText;
                    pcopyProgramme.AppendChild(pcopySubTitle);
                }

                sourceNode = show.SelectSingleNode("episode-num");
                if (sourceNode != null)
                {
                    XmlNode pcopyEpisodeNum = pDoc.CreateElement("episode-num");
                    pcopyEpisodeNum.InnerText = sourceNode.InnerText;
                    pcopyProgramme.AppendChild(pcopyEpisodeNum);
                }

                // When credits exist, only the first actor and the first director are copied,
                // because SelectSingleNode returns the first match. A credits element with neither
                // still yields an empty credits element.
                sourceNode = show.SelectSingleNode("credits");
                if (sourceNode != null)
                {
                    XmlNode pcopyCredits = pDoc.CreateElement("credits");
                    pcopyProgramme.AppendChild(pcopyCredits);

                    sourceNode = show.SelectSingleNode("credits/actor");
                    if (sourceNode != null)
                    {
                        // actors
                        XmlNode pcopyActor = pDoc.CreateElement("actor");
                        pcopyActor.InnerText = sourceNode.InnerText;
                        pcopyCredits.AppendChild(pcopyActor);
                    }

                    sourceNode = show.SelectSingleNode("credits/director");
                    if (sourceNode != null)
                    {
                        // directors
                        XmlNode pcopyDirector = pDoc.CreateElement("director");
                        pcopyDirector.InnerText = sourceNode.InnerText;
                        pcopyCredits.AppendChild(pcopyDirector);
                    }
                }


                sourceNode = show.SelectSingleNode("date");
                if (sourceNode != null)
                {
                    XmlNode pcopyDate = pDoc.CreateElement("date");
                    pcopyDate.InnerText = sourceNode.InnerText;
                    pcopyProgramme.AppendChild(pcopyDate);
                }


                // The programme element stays owned by pDoc; the caller picks it out with
                // SelectSingleNode("programme").
                return pDoc;
            }


            /// <summary>
            /// rebuild local database file
            /// </summary>
            /// <param name="srcedoc">XmlDocument of source ldb file</param>
            /// <param name="grabber">site grabber</param>
            public static void RebuildLocalDb(XmlDocument srcedoc, SiteGrabber grabber)
            {
                // Reads every child of the source database root and re-matches shows against the
                // configured sites. Results go into a new document, which is saved every few
                // entries and once more at the end. Failed or skipped entries are copied
                // unchanged, so they are not lost from the rebuild file.
                Log.LogLine(Log.Lvl.INFO, "Starting Rebuild of Local DB " + mdbConfig.LdbFile, true, Log.OutputType.BOTH);
                // The rebuild file sits next to the configured file: "shows.xml" becomes
                // "shows_rebuild.xml". Replace acts on every ".xml" in the path, not just on the
                // extension.
                string ldbRebuildFile = mdbConfig.LdbFile.Replace(".xml", "_rebuild.xml");
                if (File.Exists(ldbRebuildFile))
                {
                    // Deleting the old rebuild file makes LoadOrCreateDocument start from an empty
                    // "shows" root, so output from an earlier run is not merged in; the "i"
                    // pruning then finds nothing to remove.
                    File.Delete(ldbRebuildFile);
                }
                XmlDocument dstedoc = LoadOrCreateDocument(ldbRebuildFile, mdbConfig.LdbUpdate);
                XmltvWriter rebuildWriter = new XmltvWriter();

                // database update settings
                int saveCountEvery = 5;
                // counter holds how many entries were appended to dstedoc since the last
                // successful save; it is compared against saveCountEvery after each entry.
                int counter = 0;
                // firstRebuild makes the next loop pass recompute saveCountEvery from the current
                // size of dstedoc; it is set again after every successful save.
                bool firstRebuild = true;

                // parsed site mdbini lists
                ShowRequest mdb;
                List<ShowRequest> ListSiteMoviesMdb = new List<ShowRequest>();
                List<ShowRequest> ListSiteSeriesMdb = new List<ShowRequest>();



                #region "parse site ini lists"
                // Only entries whose parsed MdbIniType is "movie" (or "serie" for the second list)
                // are kept, so a series ini listed among the movie sites is ignored. A null array
                // leaves its list empty, which later sends every entry of that type down the
                // failed path.
                if (mdbConfig.MdbSiteMovies != null)
                {
                    for (int ii = 0; ii < mdbConfig.MdbSiteMovies.Length; ii++)
                    {
                        mdb = new ShowRequest(mdbConfig.MdbSiteMovies[ii]);
                        if (mdb.MdbIniType == "movie")
                        {
                            ListSiteMoviesMdb.Add(mdb);
                        }
                    }
                }
                if (mdbConfig.MdbSiteSeries != null)
                {
                    for (int ii = 0; ii < mdbConfig.MdbSiteSeries.Length; ii++)
                    {
                        mdb = new ShowRequest(mdbConfig.MdbSiteSeries[ii]);
                        if (mdb.MdbIniType == "serie")
                        {
                            ListSiteSeriesMdb.Add(mdb);
                        }
                    }
                }
                #endregion
                // source event data - simple stats


                XmlNodeList srcTypeCount = srcedoc.SelectNodes("/shows/*");
                // Series are counted as show elements with an episodeid child, and no-matches by
                // element name. Movies are whatever remains of the root's children. Example: 10
                // children, 3 with episodeid and 2 no-match elements give 10 - 3 - 2 = 5 movies.
                int srcTypeSeriesCount = srcedoc.SelectNodes("/shows/show/episodeid").Count;
                int srcTypeNoMatchCount = srcedoc.SelectNodes("/shows/no-match").Count;
                int srcTypeMovieCount = srcTypeCount.Count - srcTypeSeriesCount - srcTypeNoMatchCount;
                Log.LogLine(Log.Lvl.INFO, "the source ldb contains " + srcTypeCount.Count + " entries, of which ...", true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.INFO, srcTypeMovieCount + " movies and", true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.INFO, srcTypeSeriesCount + " series and", true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.INFO, srcTypeNoMatchCount + " no matches", true, Log.OutputType.BOTH);


                // SRCNODE LOOP ... each in localdatabase file fit into this ####################
                string checkType = "movies";
                // These flags make the "no suitable mdbini" warning appear once per type; later
                // entries of that type only log a short "skipped" line.
                bool msgFlagEmptyMovies = true;
                bool msgFlagEmptySeries = true;
                int itemCount = 0;
                foreach (XmlNode srcnode in srcTypeCount)
                {
                    itemCount++;
                    // The checkType branch below sets one of these two flags. That decides whether
                    // the source node is copied or a rebuilt entry is added.
                    bool xferSucces = false;
                    bool xferFailed = false;

                    // set up rebuild 
                    Log.LogLine(Log.Lvl.TRACE, "", true, Log.OutputType.BOTH);

                    // save file logic
                    if (firstRebuild)
                    {
                        firstRebuild = false;
                        // The save interval grows with the text length of the rebuilt document
                        // (InnerText, not file size). Up to 5,000 characters it keeps its current
                        // value, which is 5 at the start. Above that and below 50,000 it becomes
                        // 10, and from 50,000 on it becomes 20. Example: 12,000 characters of text
                        // means a save after every 10 written entries.
                        int sourcefilelength = dstedoc.InnerText.Length;
                        if (sourcefilelength > 5 * 1000 && sourcefilelength < 50 * 1000)
                        {
                            // save after 10 items rebuild, big file hit
                            saveCountEvery = 10;
                        }
                        if (sourcefilelength >= 50 * 1000)
                        {
                            // save after 20 items rebuild, really a big file hit
                            saveCountEvery = 20;
                        }
                    }
                    // itemCount against the total number of root children gives the "Show n/total"
                    // progress line.
                    Log.LogLine(Log.Lvl.INFO, "Show " + itemCount + "/" + srcTypeCount.Count, true, Log.OutputType.BOTH);

                    // get info
                    List<string> showTitles = new List<string>();
                    XmlNode pgSrcNode = null;
                    string showSubTitle = "";
                    string showEpisodeNum = "";
                    string showEpisodeID = "";

                    // The element name picks the path: show entries are prepared for matching, and
                    // no-match entries go straight to copying.
                    switch (srcnode.Name)
                    {
                        case "show":
                            // Each show gets a new cookie container and a new PageDownloader in
                            // the shared channelCache field, so channelCache no longer refers to
                            // the downloader used for the previous entry.
                            grabber.ChannelCookieJar = new CookieContainer();
                            channelCache = new PageDownloader(grabber);
                            // pgSrcNode is the programme rebuilt from this stored entry; the
                            // series path hands it to MatchShowNode and MatchOptionalFields as the
                            // data to match.
                            pgSrcNode = BuildProgramme(srcnode).SelectSingleNode("programme");
                            // Every show element is expected to carry a showid child; it becomes
                            // the id the match record is built around.
                            string srcShowID = srcnode.SelectSingleNode("showid").InnerText;
                            foreach (XmlNode titleNode in srcnode.SelectNodes("titles/title"))
                            {
                                string cleanTitle = titleNode.InnerText;
                                // The greedy pattern removes everything from the first '(' to the
                                // last ')'. "Title (extra)" becomes "Title", and "A (x) B (y)"
                                // becomes "A".
                                cleanTitle = Regex.Replace(cleanTitle, @"\(.+\)", "").Trim();
                                showTitles.Add(cleanTitle);
                            }// srcNodeTitles
                            // An episodeid child marks a series episode; its sub-title and
                            // episode-num are carried into the match record. Without episodeid the
                            // show is treated as a movie.
                            if (srcnode.SelectSingleNode("episodeid") != null)
                            {
                                // found serie requeriments - lookup serie site ini
                                showEpisodeID = srcnode.SelectSingleNode("episodeid").InnerText;
                                if (srcnode.SelectSingleNode("sub-title") != null)
                                {
                                    showSubTitle = srcnode.SelectSingleNode("sub-title").InnerText;
                                }
                                if (srcnode.SelectSingleNode("episode-num") != null)
                                {
                                    showEpisodeNum = srcnode.SelectSingleNode("episode-num").InnerText;
                                }
                                checkType = "series";
                            }
                            else
                            {
                                // not a serie episode, process as movie without episodeID
                                checkType = "movies";
                            }
                            // match structure setup
                            var rebuild_xmatch = new ShowRecord();
                            // The fresh ShowRecord holds the stored show id, also as a one-element
                            // ShowIds array, plus the episode data. Assigning it to the shared
                            // currentMatch is what the site loading and title calls below act on.
                            rebuild_xmatch.ShowId = srcShowID;
                            rebuild_xmatch.ShowIds = new string[] { srcShowID };
                            currentMatch = rebuild_xmatch;
                            currentMatch.CurrentShow.episode_id = showEpisodeID;
                            currentMatch.XEpisodeNum = showEpisodeNum;
                            currentMatch.XSubTitle = showSubTitle;

                            // setup
                            xferSucces = false;
                            xferFailed = false;
                            break;

                        case "no-match":
                            checkType = "no-match";
                            break;
                    }

                    switch (checkType)
                    {



                        #region "movies localized rebuild runloop"
                        // Movies lookup - check if a title param matches a show title
                        case "movies":
                            // Movies are matched on titles alone. Each configured movie site is
                            // loaded for the show and its titles are compared with the stored
                            // titles, stopping at the first pair that passes.
                            Log.LogLine(Log.Lvl.INFO, "movie " + currentMatch.ShowId + " ...", true, Log.OutputType.BOTH);
                            if (ListSiteMoviesMdb.Count > 0)
                            {
                                foreach (ShowRequest mdbSite in ListSiteMoviesMdb)
                                {
                                    // exit if allready succesfull
                                    if (xferSucces) break;

                                    // select site
                                    currentSite = mdbSite;

                                    // load site data for the show
                                    currentMatch.LoadAllPages(currentSite);

                                    // collect titles
                                    currentMatch.GetTitles(currentSite);

                                    // start sequence
                                    foreach (string showTitle in showTitles)
                                    {
                                        // exit if allready succesfull
                                        if (xferSucces) break;

                                        // The site's title field may hold several titles joined by
                                        // '|', and each is cleaned of parenthesised text the same
                                        // way as the stored titles. Example: "Alpha|Alpha (extra)"
                                        // yields "Alpha" twice.
                                        foreach (string matchParamTitle in currentMatch.CurrentShow.title.Split('|'))
                                        {
                                            string cleanTitle = Regex.Replace(matchParamTitle, @"\(.+\)", "").Trim();

                                            // Process movies (titles only)
                                            double titleParamsMatch = Utils.TitleMatchLev(showTitle, cleanTitle);
                                            // The test is strictly greater than the site's
                                            // StringMatch: with a threshold of 80, a score of
                                            // exactly 80 does not count. The title checks in
                                            // ScoreShowNode use >= instead.
                                            if (titleParamsMatch > currentSite.StringMatch)
                                            {
                                                xferSucces = true;
                                                // After FillAndReport, the inner break ends the
                                                // title-part loop, and the xferSucces checks at the
                                                // top of the two outer loops end the rest.
                                                currentMatch.FillAndReport(currentSite, checkType);

                                                break;
                                            }
                                        }// each MovieMatchParam (titles)
                                    }// each ShowTitle (from source ldb)

                                }// each movie mdbini specified
                            }
                            // nothing found, send to console
                            if (ListSiteMoviesMdb.Count == 0)
                            {
                                // The first movie entry without any movie site logs the full
                                // warning, and later ones only log "skipped". In both cases the
                                // entry is marked failed and copied unchanged.
                                if (msgFlagEmptyMovies)
                                {
                                    Log.LogLine(Log.Lvl.WARN, "can't rebuild movie ldb, no suitable mdbini for movies specified", true, Log.OutputType.BOTH);
                                    msgFlagEmptyMovies = false;
                                }
                                else
                                {
                                    Log.LogLine(Log.Lvl.WARN, "skipped .. is movie", true, Log.OutputType.BOTH);
                                }
                                xferFailed = true;
                            }
                            else if (!xferSucces)
                            {
                                // A movie that no site matched is copied unchanged as well.
                                xferFailed = true;
                                Log.LogLine(Log.Lvl.INFO, "rebuild failed", true, Log.OutputType.BOTH);
                            }
                            break;
                        #endregion


                        #region "series localized rebuild runloop"
                        // Series lookup - check if a title param matches a show title
                        case "series":
                            // Series use the same title comparison, but each site is first given
                            // the rebuilt programme through MatchShowNode and MatchOptionalFields.
                            Log.LogLine(Log.Lvl.INFO, "serie " + currentMatch.ShowId + " episode " + currentMatch.CurrentShow.episode_id + " ...", true, Log.OutputType.BOTH);
                            if (ListSiteSeriesMdb.Count > 0)
                            {
                                // Unlike the movie loop, this site loop has no xferSucces check.
                                // Every series site is still loaded and matched after a success;
                                // only the title comparison is skipped.
                                foreach (ShowRequest mdbSite in ListSiteSeriesMdb)
                                {
                                    // select site
                                    currentSite = mdbSite;

                                    // load site data for the show
                                    currentMatch.LoadAllPages(currentSite);

                                    // collect titles
                                    currentMatch.GetTitles(currentSite);

                                    // match the source programme ##########
                                    currentMatch.MatchShowNode(currentSite, pgSrcNode, checkType);
                                    currentMatch.MatchOptionalFields(currentSite, pgSrcNode, checkType);

                                    // start sequence
                                    foreach (string showTitle in showTitles)
                                    {
                                        if (xferSucces) break;

                                        foreach (string matchParamTitle in currentMatch.CurrentShow.title.Split('|'))
                                        {
                                            string cleanTitle = Regex.Replace(matchParamTitle, @"\(.+\)", "").Trim();

                                            // Process titles - EpisodeID comes along
                                            double titleParamsMatch = Utils.TitleMatchLev(showTitle, cleanTitle);
                                            if (titleParamsMatch > currentSite.StringMatch)
                                            {
                                                xferSucces = true;
                                                currentMatch.FillAndReport(currentSite, checkType);
                                                // episode_id is set back to the stored value after
                                                // FillAndReport, so currentMatch carries the source
                                                // episode id when it is handed to AddLocalShow.
                                                currentMatch.CurrentShow.episode_id = showEpisodeID;

                                                break;
                                            }
                                        }// each MovieMatchParam (titles) for serie
                                    }// each ShowTitle for serie

                                }// each serie mdbini specified
                            }
                            // nothing found, send to console
                            if (ListSiteSeriesMdb.Count == 0)
                            {
                                if (msgFlagEmptySeries)
                                {
                                    Log.LogLine(Log.Lvl.WARN, "can't rebuild serie ldb, no suitable mdbini for series specified", true, Log.OutputType.BOTH);
                                    msgFlagEmptySeries = false;
                                }
                                else
                                {
                                    Log.LogLine(Log.Lvl.WARN, "skipped .. is serie", true, Log.OutputType.BOTH);
                                }
                                // Without any series site, series entries follow the same
                                // once-only warning and copy-unchanged path as movies.
                                xferFailed = true;
                            }
                            else if (!xferSucces)
                            {
                                xferFailed = true;
                                Log.LogLine(Log.Lvl.INFO, "rebuild failed", true, Log.OutputType.BOTH);
                            }
                            break;
                        #endregion


                        #region "NO MATCH"
                        // No match lookup
                        case "no-match":
                            // no-match entries are not re-matched here; they are copied to the
                            // rebuild file as they stand.
                            Log.LogLine(Log.Lvl.INFO, "no-match element .. ", true, Log.OutputType.BOTH);
                            Log.LogLine(Log.Lvl.INFO, "no rebuild ...", true, Log.OutputType.BOTH);
                            xferFailed = true;
                            xferSucces = false;
                            break;
                        #endregion

                    }

                    if (xferFailed)
                    {
                        // write to destination original file - on fail
                        XmlNode importNodeFailed = dstedoc.ImportNode(srcnode, true);
                        dstedoc.DocumentElement.AppendChild(importNodeFailed);
                        counter++;
                    }
                    if (xferSucces)
                    {
                        Log.LogLine(Log.Lvl.INFO, "rebuild success", true, Log.OutputType.BOTH);
                        // A successful entry is written from currentMatch by AddLocalShow instead
                        // of copying the source node; both paths count toward the save interval.
                        AddLocalShow(dstedoc, currentMatch, checkType);
                        counter++;
                    }
                    // write to destination file
                    if (counter >= saveCountEvery)
                    {
                        // A true result from SaveDocumentTo is handled as a failed write. The
                        // continue skips the reset below, so counter stays at or above
                        // saveCountEvery and the next entry tries the save again.
                        if (rebuildWriter.SaveDocumentTo(ldbRebuildFile, dstedoc, false))
                        {
                            Log.LogLine(Log.Lvl.DEBUG, "\n     Unable to write to " + ldbRebuildFile, true, Log.OutputType.BOTH);
                            Log.LogLine(Log.Lvl.DEBUG, "     File in use by other process? corrupt?", true, Log.OutputType.BOTH);
                            Log.LogLine(Log.Lvl.DEBUG, "     channel update not saved", true, Log.OutputType.BOTH);
                            continue;
                        }
                        // Resetting firstRebuild makes the next entry recompute the save interval
                        // from the now larger document.
                        firstRebuild = true;
                        counter = 0;
                        Log.LogLine(Log.Lvl.TRACE, "", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.INFO, "... rebuild ldb saved", Log.OutputType.BOTH);
                    }
                }//  ... each in localdatabase file fit into  ####################



                // save any dataleft
                if (counter > 0)
                {
                    // Entries appended after the last periodic save are written here. When counter
                    // is 0, the last periodic save already covered every entry, or there was
                    // nothing to write.
                    if (rebuildWriter.SaveDocumentTo(ldbRebuildFile, dstedoc, false))
                    {
                        Log.LogLine(Log.Lvl.DEBUG, "\n     Unable to write to " + ldbRebuildFile, true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.DEBUG, "     File in use by other process? corrupt?", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.DEBUG, "     channel update not saved", true, Log.OutputType.BOTH);
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.TRACE, "", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.INFO, "... rebuild ldb saved", Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.INFO, ldbRebuildFile, true, Log.OutputType.BOTH);
                    }

                }
            }
            #endregion "database Functions"

        }
        #endregion "Local DataBase events"


        /// <summary>
        /// class to handle match vars
        /// </summary>
        public partial class ProgrammeInfo
        {


            #region "Props"

            private string title;
            public string Title
            {
                get { return title; }
            }
            private string subTitle;
            public string Subtitle
            {
                get { return subTitle; }
            }

            private string productionDate;
            public string Productiondate
            {
                get { return productionDate; }
            }

            private string actor;
            public string Actor
            {
                get { return actor; }
            }

            private string director;
            public string Director
            {
                get { return director; }
            }

            private string episodeNum;
            public string EpisodeNum
            {
                get { return episodeNum; }
            }

            private string episodeSystem;
            public string EpisodeSystem
            {
                get { return episodeSystem; }
            }


            /// <summary>
            /// entryNode is the database candidate being scored. FindBestShowMatch and MatchSeries
            /// point it at a candidate before calling ScoreMatches, and afterwards it remains on
            /// the chosen candidate or on the last one tried.
            /// </summary>
            private XmlNode entryNode;
            // gets xmlnode of the last selected lmdb entry
            public XmlNode LmdbNode
            {
                get { return entryNode; }
            }

            /// <summary>
            /// showIdValue is copied from the showid of entryNode at the end of FindBestShowMatch.
            /// </summary>
            private string showIdValue;
            public string ShowId
            {
                get { return showIdValue; }
            }


            /// <summary>
            /// Holds a per-instance copy of the current site's search-header dictionary, taken at
            /// construction.
            /// </summary>
            private readonly Dictionary<int, string[]> urlPrimarySearchHeaders;
            public Dictionary<int, string[]> Dict_UrlPrimarySearchHeaders
            {
                get { return urlPrimarySearchHeaders; }
            }
            #endregion // "Props"

            /// <summary>
            /// default constructor
            /// </summary>
            public ProgrammeInfo()
            {
                // All text fields start as "" rather than null; the scoring code relies on this
                // when it tests for an empty title, sub-title and episode number.
                title = "";
                subTitle = "";
                productionDate = "";
                actor = "";
                director = "";
                episodeNum = "";
                episodeSystem = "";
                // currentSite must be set before any ProgrammeInfo is constructed. ToDictionary
                // builds a new dictionary, so adding or removing keys here does not touch the
                // site's dictionary. The string arrays themselves are the same objects, though.
                urlPrimarySearchHeaders = currentSite.Dict_UrlPrimarySearchHeaders.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }// ProgrammeInfo
            

            /// <summary>
            /// Get the number stored in the no-match entry of a search string
            /// </summary>
            public static int GetNoMatchCount(XmlDocument ldb, string searchString)
            {
                // Looks up a no-match entry by its searchstring child and returns the number
                // stored in it, or 0 when no such entry exists.
                int program_id = 0;
                // Double quotes are removed because the value is placed inside a double-quoted
                // XPath literal: 'say "hi"' is looked up as 'say hi'. A stored searchstring is
                // found only when it equals that quote-free form.
                searchString = searchString.Replace("\"", "");
                XmlNode noMatchNode = ldb.SelectSingleNode(string.Format("/shows/no-match[searchstring=\"{0}\"]", searchString));
                if (noMatchNode != null)
                {
                    // The count is read from the entry's second child node, so the element order
                    // inside a no-match entry matters; int.Parse throws when that text is not an
                    // integer.
                    program_id = int.Parse(noMatchNode.ChildNodes[1].InnerText);
                }
                return program_id;
            }// GetNoMatchCount


            /// <summary>
            /// use mdb params to match ShowID of local database
            /// </summary>
            public int FindBestShowMatch(XmlDocument localDatabase, string showId, string matchType)
            {
                // Selects the database candidates for a programme and scores them. It returns the
                // score and leaves entryNode and showIdValue on the chosen entry. Candidates are
                // series entries (with episodeid) or movie entries (without any episodeid
                // descendant), optionally narrowed to one show id.
                int matchResultPercent = 0;
                // if showid param supplied from source header, find show match in LDB
                int matchMinimum = 0;
                // A matchType other than "movies" or "series" leaves the minimum at 0 and selects
                // no candidates, so the method returns 0.
                switch (matchType)
                {
                    case "movies":
                        matchMinimum = mdbConfig.MovieMatchMinimum;
                        break;
                    case "series":
                        matchMinimum = mdbConfig.SerieMatchMinimum;
                        break;
                }
                XmlNodeList xndbShows = null;
                // Without a show id, every entry of the right kind becomes a candidate.
                if (string.IsNullOrEmpty(showId))
                {
                    // if showid param is empty - all shows must be searched
                    if (matchType == "series")
                    {
                        xndbShows = localDatabase.SelectNodes("/shows/show[episodeid]");
                    }
                    if (matchType == "movies")
                    {
                        xndbShows = localDatabase.SelectNodes("/shows/show[not(descendant::episodeid)]");
                    }
                }
                else
                {
                    // showId is the pri_showid+sec_showid
                    showId = showId.Split('/')[0];
                    // Only the part before '/' is used: "123/45" becomes "123". It has to look
                    // like a plain number (optional sign and decimals, surrounding spaces
                    // allowed), because it is inserted into the XPath unquoted. "12a" is logged
                    // and skipped, which leaves no candidates.
                    if (!Regex.IsMatch(showId, @"^\s*-?\d+(\.\d+)?\s*$"))
                    {
                        Log.LogLine(Log.Lvl.DEBUG, "Irregular showid \"" + showId + "\" skipped", true, Log.OutputType.BOTH);
                    }
                    else
                    {
                        try
                        {
                            if (matchType == "series")
                            {
                                // Unquoted, showid={0} is a numeric comparison in XPath, so a
                                // stored showid of "0123" matches a request for 123.
                                xndbShows = localDatabase.SelectNodes(string.Format("/shows/show[showid={0} and episodeid]", showId));
                            }
                            if (matchType == "movies")
                            {
                                xndbShows = localDatabase.SelectNodes(string.Format("/shows/show[showid={0} and not(descendant::episodeid)]", showId));
                            }
                        }
                        catch
                        {
                            // An XPath error is logged the same way and also leaves no candidates.
                            Log.LogLine(Log.Lvl.DEBUG, "Irregular showid \"" + showId + "\" skipped", true, Log.OutputType.BOTH);
                        }
                    }
                }

                // determine possible matchups
                if (xndbShows != null && xndbShows.Count != 0)
                {
                    // Index for xndbShows to restart search at on fail
                    int i = 0;

                    // Series go through the multi-criteria MatchSeries, while movies are scored
                    // one candidate at a time.
                    switch (matchType)
                    {
                        // process single items on mdb group
                        case "series":
                            matchResultPercent = MatchSeries(xndbShows);
                            break;


                        // RETRY loop on bad match - process individual show for movies
                        case "movies":
                            // Candidates are tried in document order until one reaches
                            // matchMinimum. Example: with a minimum of 2 and candidate scores of
                            // 1, 3 and 5, the loop stops at the second candidate with 3. If none
                            // reaches the minimum, the score and entryNode of the last candidate
                            // are kept.
                            while (matchResultPercent < matchMinimum & i < xndbShows.Count)
                            {
                                matchResultPercent = 0;
                                entryNode = xndbShows[i];
                                matchResultPercent = ScoreMatches(matchResultPercent, matchType, false);
                                i++;
                            }
                            break;
                    }// switch
                    // capture showid
                    if (entryNode != null)
                    {
                        // showIdValue is refreshed from whichever entry entryNode points at, and
                        // that entry needs a showid child.
                        showIdValue = entryNode.SelectSingleNode("showid").InnerText;
                    }
                }//if
                return matchResultPercent;
            }// FindBestShowMatch



            private int MatchSeries(XmlNodeList xndbShows)
            {
                // Picks the best series candidate using the params listed in SerieMatchMust. With
                // sub-title required it ranks candidates by sub-title. Otherwise, or when that
                // falls short, an episode-num requirement ranks them by episode number. With
                // neither, it takes the first candidate reaching SerieMatchMinimum. Both ranking
                // branches turn a short count into -10 before calling ScoreMatches.
                int matchResultPercent = 0;
                int mdbEntryNodeIndex = 0;

                #region "bool match flags"

                // for processing on best match for any param in SerieMatchMust
                string[] movieMatchParams = mdbConfig.SerieMatchMust;
                bool matchMdbTitle = false;
                bool matchMdbSubTitle = false;
                bool matchMdbEpiNum = false;
                bool matchCondition = false;
                bool prematchSubtitleOnEmpty = false;

                // get match params first
                int matchCount = mdbConfig.SerieMatchMust.Length;
                // Params are recognised by prefix with ordinal comparison, so entries starting
                // with "title", "subtitle" or "episode-num" count even with a suffix. "subtitle"
                // does not start with "title", so the two stay apart.
                matchMdbTitle = Array.Exists(movieMatchParams, element => element.StartsWith("title", StringComparison.Ordinal));
                matchMdbSubTitle = Array.Exists(movieMatchParams, element => element.StartsWith("subtitle", StringComparison.Ordinal));
                matchMdbEpiNum = Array.Exists(movieMatchParams, element => element.StartsWith("episode-num", StringComparison.Ordinal));

                // reevalute match params on title source data
                if (subTitle == "")
                {
                    // An empty sub-title takes one off matchCount whether or not sub-title is
                    // required, and it skips the sub-title branch. If sub-title is required,
                    // episode-num is not, and the sub-title is empty, none of the three branches
                    // runs and the method returns 0.
                    prematchSubtitleOnEmpty = true;
                    matchCount--;
                }
                #endregion


                #region "match SubTitle params"
                // SubTitle
                if (matchMdbSubTitle && !prematchSubtitleOnEmpty)
                {

                    // get a container for best matches
                    float[] compareMatchResults = new float[2];
                    float[] bestMatchResults = new float[2];
                    // currHiMatch starts at the site's StringMatch, so a candidate replaces the
                    // best one only with an element-0 score strictly above it, and a score of 100
                    // ends the search. If no candidate gets above it, the first candidate, stored
                    // when i is 0, is kept.
                    float currHiMatch = currentSite.StringMatch;

                    // cycle through schedule entries for title match
                    for (int i = 0; i < xndbShows.Count; i++)
                    {
                        // select one show elements out of local interface data
                        XmlNode xedbShowNode = xndbShows[i];

                        // run title and subtitle on each xmltv block
                        compareMatchResults = ScoreShowNode(xedbShowNode, matchMdbSubTitle, matchMdbEpiNum, matchMdbTitle);
                        if (i == 0) bestMatchResults = compareMatchResults;

                        if (compareMatchResults[0] > currHiMatch)
                        {
                            // store best match
                            currHiMatch = compareMatchResults[0];
                            mdbEntryNodeIndex = i;
                            bestMatchResults = compareMatchResults;

                            // perfect match - we can leave the loop then
                            if (currHiMatch == 100) break;
                        }
                    }
                    entryNode = xndbShows[mdbEntryNodeIndex];
                    // The element count of the best candidate becomes the score. Example:
                    // requiring title, subtitle and episode-num with a sub-title present gives
                    // matchCount 3. A candidate matching title and sub-title has count 2, which is
                    // at least 3 - 1, so episode-num counts as met and the episode branch is
                    // skipped. A count of 1 gives -10 unless the episode branch then replaces it.
                    matchResultPercent = (int)bestMatchResults[1];

                    if (matchMdbEpiNum && matchResultPercent >= (matchCount - 1))
                    {
                        matchCondition = true;
                        matchCount--;
                    }
                    else if (matchResultPercent < matchCount)
                    {
                        matchResultPercent = -10;
                    }
                    matchResultPercent = ScoreMatches(matchResultPercent, "series", true);
                }// matching subtitle params ###############

                #endregion


                #region "match episode-num params"

                // Episode-num
                if (matchMdbEpiNum && !matchCondition && episodeNum != "")
                {

                    // get a container for best matches
                    bool noCondition = true;
                    // The episode branch always checks titles, because noCondition is passed as
                    // checkForce. It keeps the candidate with the highest element-0 score, which
                    // is the earliest one when scores tie, and stops early at 100.
                    float[] compareMatchResults = new float[2];
                    float[] bestMatchResults = new float[2];
                    for (int i = 0; i < xndbShows.Count; i++)
                    {
                        // select one show elements out of local interface data
                        XmlNode xedbShowNode = xndbShows[i];

                        // run title and subtitle on each xmltv block
                        compareMatchResults = ScoreShowNode(xedbShowNode, matchMdbSubTitle, matchMdbEpiNum, noCondition);

                        // keep the best scoring entry
                        if (i == 0 || compareMatchResults[0] > bestMatchResults[0])
                        {
                            mdbEntryNodeIndex = i;
                            bestMatchResults = compareMatchResults;
                        }

                        // get matches with all elements
                        if (compareMatchResults[0] == 100)
                        {
                            break;
                        }
                    }
                    entryNode = xndbShows[mdbEntryNodeIndex];
                    matchResultPercent = (int)bestMatchResults[1];
                    // Titles are counted here even when they are not required, so one is taken off
                    // the count when title is absent from SerieMatchMust. Example: requiring only
                    // episode-num with a sub-title present gives matchCount 1. Title plus episode
                    // gives 2 - 1 = 1, which passes, while title alone gives 0 and becomes -10.
                    if (!matchMdbTitle)
                    {
                        matchResultPercent--;
                    }
                    if (matchResultPercent < matchCount)
                    {
                        matchResultPercent = -10;
                    }
                    matchResultPercent = ScoreMatches(matchResultPercent, "series", true);
                }// matching episode-num params ###############

                #endregion


                #region "fall through on empty params"

                // without subtitle and episode-num params, take the first series entry that reaches the minimum

                if (!matchMdbEpiNum && !matchMdbSubTitle)
                {
                    // Without sub-title or episode-num requirements, candidates are tried in order
                    // until one reaches SerieMatchMinimum, as for movies. mdbEntryNodeIndex is
                    // still 0 here, because neither ranking branch ran.
                    while (matchResultPercent < mdbConfig.SerieMatchMinimum & mdbEntryNodeIndex < xndbShows.Count)
                    {
                        matchResultPercent = 0;
                        entryNode = xndbShows[mdbEntryNodeIndex];
                        // A candidate without episodeid scores 0 and is passed over.
                        if (entryNode.SelectSingleNode("episodeid") != null)
                        {
                            matchResultPercent = ScoreMatches(matchResultPercent, "series", false);
                        }
                        mdbEntryNodeIndex++;
                    }
                }// matching cascade params

                #endregion

                return matchResultPercent;

            }// MatchSeries 

            
            /// <summary>
            /// Compares source data to local database data allready loaded
            /// </summary>
            /// <param name="xedbShowNode">mdb node to compare with</param>
            /// <param name="checkMdbSubTitle">check subtitle</param>
            /// <param name="checkMdbEpiNum">check episode-num</param>
            /// <param name="checkForce">check titles</param>
            /// <returns>[0] .. percent of match between actual data and mdb - [1] .. number of matched elements</returns>
            private float[] ScoreShowNode(XmlNode xedbShowNode, bool checkMdbSubTitle, bool checkMdbEpiNum, bool checkForce)
            {

                // local container [0] = StringMatch result in percent
                // local container [1] = StringMatch conditions
                float[] subRunResults = new float[2];
                // Scores one database entry. Element 0 holds a similarity percent: the sub-title
                // score, or 100 for an episode hit. Element 1 counts matched elements: the title,
                // then the sub-title or episode. With checkForce the titles are checked first and
                // the best per-title result by count is returned; without it only the sub-title is
                // compared.
                float[] finalRunResults = new float[2];
                XmlNode xedbTestNode;

                // titleResultIndex records the position of the last stored title that matched;
                // position 0 sets currentMatch.FirstTitleMatch after the loop.
                int titleResultIndex = -1;
                if (checkForce && title != "")
                {
                    // match names of xml:tv title container element
                    XmlNodeList xnLMDBtitles = xedbShowNode.SelectNodes("titles/title");
                    // subRunResults holds the result for the current title position, and
                    // finalRunResults holds the best so far by count. The test at the top of each
                    // pass keeps the previous result before it is replaced. Titles are cut at the
                    // first '(' ("Name (extra)" is compared as "Name") and must score at least
                    // StringMatch.
                    int titleXmlPosition = 0;
                    foreach (XmlNode titleItem in xnLMDBtitles)
                    {
                        // new score betters ? save
                        if (subRunResults[1] > finalRunResults[1])
                        {
                            // save result
                            finalRunResults = subRunResults;
                        }

                        // make new titleslotindex result container
                        subRunResults = new float[2];
                        // lev:ratio check on titlecompare
                        if (Utils.TitleMatchLev(titleItem.InnerText.Split('(')[0].TrimEnd(), title) >= currentSite.StringMatch)
                        {
                            // match found in this entry set - save this result
                            titleResultIndex = titleXmlPosition;
                            // match true for this entry element, strcmp
                            subRunResults[1] = subRunResults[1] + 1;
                            // validate possin subtitle match on source data params
                            if (checkMdbSubTitle)
                            {
                                // A missing sub-title element leaves the score at 0. Reaching
                                // StringMatch adds one to the count and ends the title loop, so
                                // title plus sub-title gives a count of 2.
                                xedbTestNode = xedbShowNode.SelectSingleNode("sub-title");
                                if (xedbTestNode != null)
                                {
                                    // lev:ratio check on subtitlecompare
                                    subRunResults[0] = Utils.TitleMatchLev(xedbTestNode.InnerText, subTitle);
                                }
                                // minimum required subtitle result met ? take it && exit : try episo-num, titlematch comes along
                                if (subRunResults[0] >= currentSite.StringMatch)
                                {
                                    // OK  match found in this entry element, subtitle strcmp
                                    subRunResults[1] = subRunResults[1] + 1;
                                    break;
                                }
                            }// if (checkMdbSubTitle)

                            // validate possin episo-num match on source data params
                            if (checkMdbEpiNum && episodeNum != "")
                            {
                                // Episode checking needs an episode-num element in the database
                                // entry; without it, this title position scores only its title and
                                // the loop moves on.
                                XmlNode xnLmdbEpisodeNum 		        = xedbShowNode.SelectSingleNode("episode-num");
                                XmlNode xnLmdbEpisodeNumAbs 	        = xedbShowNode.SelectSingleNode("episode-num-absolute");


                                if (xnLmdbEpisodeNum != null)
                                {
                                    // use episode-num from ldb to match source
                                    WG.common.xmltv.EpisodeNum sourceEpisodeNumPusher = null;
                                    float convertPushRatio = 0;

                                    // for the ldb episode-num, the system with the highest ratio is taken
                                    string[] schedule_items = new[] { "onscreen", "xmltv_ns" };
                                    float bestSourceRatio = 0;
                                    WG.common.xmltv.EpisodeNum srcEpisodeNum = null;
                                    foreach (string item in schedule_items)
                                    {
                                        // The stored episode-num is parsed both as onscreen and as
                                        // xmltv_ns, and the parse with the higher SubPartsRatio
                                        // wins; because the test is >=, xmltv_ns wins a tie. If
                                        // neither parses, the title loop ends with only the title
                                        // counted.
                                        if (WG.common.xmltv.EpisodeNum.TryParse(item, xnLmdbEpisodeNum.InnerText, out sourceEpisodeNumPusher) 
                                         && sourceEpisodeNumPusher.SubPartsRatio >= bestSourceRatio)
                                        {
                                            bestSourceRatio = sourceEpisodeNumPusher.SubPartsRatio;
                                            srcEpisodeNum = sourceEpisodeNumPusher;
                                        }
                                    }// find highest ratio from schedule data
                                    if (srcEpisodeNum == null) break;

                                    // determine the comparison ratio to the scheduled data
                                    float scheduleRatio = 0;
                                    // scheduleRatio counts which of series, episode and part the
                                    // stored number has, from 0 to 3; a negative value means the
                                    // part is absent. Example: a stored number with series and
                                    // episode but no part gives 2.
                                    bool scheduleSeriesAvailable = srcEpisodeNum.Series >= 0;
                                    if (scheduleSeriesAvailable) scheduleRatio++;
                                    bool scheduleEpisodesAvailable = srcEpisodeNum.Episode >= 0;
                                    if (scheduleEpisodesAvailable) scheduleRatio++;
                                    bool schedulePartsAvailable = srcEpisodeNum.Part < 0 ? false : true;
                                    if (schedulePartsAvailable) scheduleRatio++;


                                    // for the source episode-num, the first qualifying pattern is the match
                                    if (episodeNumPatterns == null)
                                    {
                                        // no patterns - no parts
                                        episodeNumPatterns = new[] { "" };
                                    }

                                    // A null episodeNumPatterns is replaced by a single empty
                                    // pattern, and that array stays in the field for later calls.
                                    foreach (string pat in episodeNumPatterns)
                                    {
                                        try
                                        {
                                            // Each pattern parses the programme's own episode
                                            // number with its episodeSystem and reuses
                                            // srcEpisodeNum for the out value. From here on it
                                            // refers to the programme's number, not the stored
                                            // one.
                                            if (WG.common.xmltv.EpisodeNum.TryParse(episodeSystem, episodeNum, pat, out srcEpisodeNum))
                                            {
                                                #region supply test
                                                bool ldbSeriesAvailable = srcEpisodeNum.Series >= 0;
                                                bool ldbEpisodeAvailable = srcEpisodeNum.Episode >= 0;
                                                    
                                                // comparison logic based on same relation
                                                bool relationCondition = (ldbSeriesAvailable == scheduleSeriesAvailable)
                                                                       & (ldbEpisodeAvailable == scheduleEpisodesAvailable);

                                                // A pattern is accepted when 6 times its
                                                // SubPartsRatio reaches scheduleRatio, the two
                                                // numbers agree on having a series and an episode,
                                                // and the value is above convertPushRatio, which
                                                // starts at 0. Example: a SubPartsRatio of 0.5 gives
                                                // 3, which passes a scheduleRatio of 2. The first
                                                // accepted pattern ends the loop, and for xmltv_ns a
                                                // parsed but rejected pattern ends it too.
                                                float ldbRatio = 6*srcEpisodeNum.SubPartsRatio;
                                                if ((ldbRatio >= scheduleRatio)
                                                    & relationCondition
                                                    && ldbRatio > convertPushRatio)

                                                {
                                                    // convert ratio may vary
                                                    convertPushRatio = ldbRatio;

                                                    break;
                                                }
                                                else
                                                if (episodeSystem == "xmltv_ns")
                                                {
                                                    // xmltv_ns is not tested against the next episode_num_pattern
                                                    break;
                                                }
                                                #endregion
                                            }// QUALIFY TEST
                                        }
                                        catch (Exception ex)
                                        {
                                            // An exception from one pattern is logged, and the
                                            // next pattern is tried.
                                            Log.LogLine(Log.Lvl.WARN, "Episode-num pattern match error!", true, Log.OutputType.BOTH);
                                            Log.LogLine(Log.Lvl.WARN, ex.Message, true, Log.OutputType.BOTH);
                                        }
                                    }// SUPPLY TEST


                                    // we are now reworking the episode number for matching 
                                    // on_screen and xmltv_ns will be reworked

                                    if (srcEpisodeNum == null) break;
                                    // The programme's number is written out in both formats with
                                    // any '/' and the digits after it removed, so "5/24" loses
                                    // "/24". The episode values of both cleaned strings are then
                                    // parsed back for the absolute comparison.
                                    var cleanOnScreen = Regex.Replace(srcEpisodeNum.ToString("onscreen", null), @"/\d*", "");
                                    var cleanXmlTvNs = Regex.Replace(srcEpisodeNum.ToString("xmltv_ns", null), @"/\d*", "");
                                    int onscreenMatchAgainstSource = WG.common.xmltv.EpisodeNum.Parse("onscreen", cleanOnScreen, null).Episode;
                                    int xmlTvNsMatchAgainstSource =  WG.common.xmltv.EpisodeNum.Parse("xmltv_ns", cleanXmlTvNs, null).Episode;
                                    // lMdbOnScreenMatcher is the episode of the stored
                                    // episode-num-absolute, read as onscreen, or -1 when that
                                    // element is absent.
                                    int lMdbOnScreenMatcher = xnLmdbEpisodeNumAbs == null ? -1 : WG.common.xmltv.EpisodeNum.Parse("onscreen", xnLmdbEpisodeNumAbs.InnerText, null).Episode;
                                    // hasLdbXmlTVns is true when the programme's number has no
                                    // series; it allows the absolute comparison even when
                                    // convertPushRatio stays below scheduleRatio.
                                    bool hasLdbXmlTVns = srcEpisodeNum.Series < 0;

                                    // match the ldb episode-num against the reworked source numbers
                                    if (convertPushRatio >= scheduleRatio)
                                    {
                                        // When convertPushRatio reaches scheduleRatio (an accepted
                                        // pattern, or a stored number with no parts), the stored
                                        // episode-num text must equal one of the cleaned forms
                                        // exactly. A hit sets the score to 100, adds one to the
                                        // count and ends the title loop.
                                        if (xnLmdbEpisodeNum.InnerText == cleanOnScreen || xnLmdbEpisodeNum.InnerText == cleanXmlTvNs)
                                        {
                                            // yep .. got one
                                            subRunResults[0] = 100;
                                            subRunResults[1] = subRunResults[1] + 1;
                                            break;
                                        }
                                    }

                                    // match the episode numbers against the absolute ldb episode-num
                                    if (xnLmdbEpisodeNumAbs != null && (hasLdbXmlTVns || convertPushRatio >= scheduleRatio))
                                    {
                                        // The absolute check compares episode numbers only: a hit
                                        // is either cleaned form's episode being equal to the
                                        // stored absolute episode.
                                        if ((onscreenMatchAgainstSource == lMdbOnScreenMatcher)
                                         || (xmlTvNsMatchAgainstSource == lMdbOnScreenMatcher))
                                        {
                                            // yep .. got one
                                            subRunResults[0] = 100;
                                            subRunResults[1] = subRunResults[1] + 1;
                                            break;
                                        }
                                    }

                                    // Without a hit, the title loop still ends here, quietly when
                                    // the ratios were sufficient and with the warnings below
                                    // otherwise. So when the entry has episode-num, the first
                                    // matching title that gets this far decides the result.
                                    if (convertPushRatio >= scheduleRatio)
                                    {
                                        break;
                                    }

                                    Log.LogLine(Log.Lvl.WARN, "Insufficient episode-num elements to match", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.WARN, "Check episode-num pattern and xmltv input data", true, Log.OutputType.BOTH);
                                    break;
                                }// if ldb element <episode-num> found


                            }// if (checkMdbEpiNum)

                        }

                        // next entry in titles
                        titleXmlPosition++;
                    } // inner for


                    // store best result
                    if (subRunResults[1] > finalRunResults[1])
                    {
                        // The last title position's result is kept if its count beats the best so
                        // far.
                        finalRunResults = subRunResults;
                    }

                    // flag a match on the first title
                    if (titleResultIndex == 0)
                    {
                        // FirstTitleMatch on the shared currentMatch is set to true here and is
                        // not cleared by this method.
                        currentMatch.FirstTitleMatch = true;
                    }
                }// check params title - inital search must match
                if (!checkForce)
                {
                    // Without checkForce only sub-titles are compared: element 0 gets the
                    // similarity, and element 1 becomes 1 when that reaches StringMatch. A missing
                    // sub-title element returns 0 in both elements.
                    xedbTestNode = xedbShowNode.SelectSingleNode("sub-title");
                    if (xedbTestNode != null)
                    {
                        finalRunResults[0] = Utils.TitleMatchLev(xedbTestNode.InnerText, subTitle);
                        if (finalRunResults[0] >= currentSite.StringMatch)
                        {
                            finalRunResults[1] = 1;
                        }
                    }
                }
                return finalRunResults;
            }// ScoreShowNode

        }// ProgrammeInfo


    }// class
}// namespace
