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
        private static System.Xml.Schema.XmlSchemaSet schemaSetStore;
        private static XmlDocument schemaDocument;
        public static string mdbFolder;
        public static string mdbConfigPath;
        public static ListingOptions outputConfig;
        public static MdbConfig mdbConfig;
        public static SiteIniConfig encoderSettings;
        public static ShowRequest currentSite;
        public static ShowRecord currentMatch;
        public static string rexFolder;
        public static string rexConfigPath;
        public static ListingOptions activeConfig;
        private readonly string version = "3.4.2";
        public XmltvWriter fileSaver = new XmltvWriter();
        public XmlDocument localDb = new XmlDocument();
        #endregion

        #region properties
        public static System.Xml.Schema.XmlSchemaSet schemaSet
        {
            get { return schemaSetStore; }
            set { schemaSetStore = value; }
        }
        public static System.Xml.XmlDocument xmlSchema
        {
            get { return schemaDocument; }
            set { schemaDocument = value; }
        }
        #endregion

        #region constructors

        public LocalDbRebuilder(string[] tok)
        {
            string[] array = new string[tok.Length];
            List<string> tokL = tok.ToList();
            string FirstMatchType = tokL.Where(p => p.Contains("|matchtype=series")).FirstOrDefault();
            string SecondMatchType = tokL.Where(p => p.Contains("|matchtype=movies")).FirstOrDefault();
            int i = 0;
            if (FirstMatchType != null)
            {
                array[0] = FirstMatchType;
                tokL.Remove(FirstMatchType);
                i = 1;
                if (SecondMatchType != null)
                {
                    array[1] = SecondMatchType;
                    tokL.Remove(SecondMatchType);
                    i = 2;
                }
            }
            else if (SecondMatchType != null)
            {
                array[0] = SecondMatchType;
                tokL.Remove(SecondMatchType);
                i = 1;
            }
            foreach (String item in tokL)
            {
                array[i] = item;
                i++;
            }
            foreach (String current in array)
            {
                if (current.Contains("|run=true"))
                {
                    SchemaPrefix = current.Split(new char[] { ',', '|' })[0].Trim();
                    DateTime now = DateTime.Now;
                    if (SchemaPrefix.ToUpper() == "MDB" || SchemaPrefix.ToUpper() == "REX")
                    {
                        Log.LogLine(Log.Lvl.MINIMAL, string.Format("Job ({1}) started at {0}", now.ToString(), SchemaPrefix.ToUpper() + " Version: " + this.version));
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.MINIMAL, string.Format("Job ({1}) started at {0}", now.ToString(), SchemaPrefix));
                    }
                    LoadEmbeddedSchemas(CustomSchemaResource, BaseSchemaResource);
                    string text = SchemaPrefix.ToUpper();
                    if (text == "MDB")
                    {
                        this.RunMdbPostprocess();
                    }
                    else if (text == "REX")
                    {
                        this.RunPostprocess();

                    }
                    else
                    {
                        RunExternalProgram(SchemaPrefix);
                    }
                    DateTime now2 = DateTime.Now;
                    TimeSpan dateTimeDiff = now2.Subtract(now);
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

        private void RunMdbPostprocess()
        {

            #region get settings mdbconfigfile
            mdbFolder = Path.Combine(Grabber.Config.ConfigFolder, "mdb");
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
            SiteGrabber config = new SiteGrabber(currentSite);
            programFilter = new ElementProcessor(config, currentSite.Encoder[0], currentSite.CultureInfo);
            #endregion

            #region startup message
            Log.LogLine(Log.Lvl.MINIMAL, "");
            Log.LogLine(Log.Lvl.MINIMAL, "Starting MDB Postprocess .. Version: " + this.version);
            #endregion

            encoderSettings.Encoder[1] = currentSite.Encoder[0];
            MatchStatistics result = new MatchStatistics();
            if (mdbConfig.LdbFile != "")
            {
                localDb = LocalDb.LoadOrCreateDocument(mdbConfig.LdbFile, mdbConfig.LdbUpdate);
                if (mdbConfig.LdbUpdate == "r")
                {
                    LocalDb.RebuildLocalDb(localDb, config);
                    Log.LogLine(Log.Lvl.VERBOSE, "");
                    Log.LogLine(Log.Lvl.MINIMAL, "Finished Ldb Refresh");
                    Utils.Wait(3.0);
                    Environment.Exit(1);
                }
                if (localDb != null)
                {
                    LocalDb.ResetStaleNoMatches(localDb, mdbConfig.LdbRetryNomatch);
                }
            }
            xmltvDocument = LoadXmltv(Grabber.Config.XmltvFile);
            xmltvDocument.Schemas = schemaSet;
            xmltvDocument.Validate(schemaValidation);
            if (xmltvDocument != null)
            {
                CandidateSelector xmltvStats = new CandidateSelector(xmltvDocument);
                result.SelectedMovies = xmltvStats.SelectedMovies.Count;
                result.SelectedSeries = xmltvStats.SelectedSeries.Count;
                Grabber.Timings.HandleCommand("Reset");
                int num = 5;
                int num2 = 0;
                bool flag = true;
                foreach (string current in xmltvStats.Selections.Keys)
                {
                    if (current == "movies")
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
                    if (current == "series")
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
                    
                    bool flag2 = false;
                    bool flag3 = false;
                    List<ShowRequest> list = new List<ShowRequest>();
                    bool flag4 = false;
                    using (Dictionary<int, XmlNode>.KeyCollection.Enumerator enumerator2 = xmltvStats.Selections[current].Keys.GetEnumerator())
                    {
                        while (enumerator2.MoveNext())
                        {
                            int current2 = enumerator2.Current;
                            if (flag4)
                            {
                                break;
                            }
                            Grabber.Timings.HandleCommand("Start");
                            config.ChannelCookieJar = new CookieContainer();
                            channelCache = new PageDownloader(config);
                            if (flag)
                            {
                                flag = false;
                                int length = localDb.InnerText.Length;
                                if (length > 5000 && length < 50000)
                                {
                                    num = 10;
                                }
                                if (length >= 50000)
                                {
                                    num = 20;
                                }
                            }
                            string text = "";
                            int num3 = 0;
                            int num4;
                            string value;
                            string[] array2;
                            switch (current)
                            {
                                case "movies":
                                    {
                                        flag2 = false;
                                        text = "Movie";
                                        num3 = mdbConfig.MovieMatchMinimum;
                                        if (!flag3)
                                        {
                                            for (int i = 0; i < mdbConfig.MdbSiteMovies.Length; i++)
                                            {
                                                ShowRequest movieSite = new ShowRequest(mdbConfig.MdbSiteMovies[i]);
                                                if (mdbConfig.MovieMatchFactor != 0)
                                                {
                                                    movieSite.StringMatch = mdbConfig.MovieMatchFactor;
                                                }
                                                value = movieSite.MdbIniType;
                                                switch (value)
                                                {
                                                    case "serie":
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteMovies[i] + ".ini, not suitable for movie matching!!");
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteMovies[i] + ".ini will not be used, select another!!\n");
                                                        break;
                                                    case "movie":
                                                        list.Add(movieSite);
                                                        flag3 = true;
                                                        break;
                                                    case "":
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteMovies[i] + ".ini, doesn't contain a mdbini type value,");
                                                        Log.LogLine(Log.Lvl.WARNING, "results may contain errors, upgrade to one of the latest mdbini's!!\n");
                                                        list.Add(movieSite);
                                                        flag3 = true;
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
                                        flag3 = false;
                                        text = "Serie";
                                        num3 = mdbConfig.SerieMatchMinimum;
                                        bool flag5 = false;
                                        string[] serieMatchMust = mdbConfig.SerieMatchMust;
                                        for (int j = 0; j < serieMatchMust.Length; j++)
                                        {
                                            string matchMust = serieMatchMust[j];
                                            if (matchMust == "episode-num")
                                            {
                                                flag5 = true;
                                                break;
                                            }
                                        }
                                        if (flag5)
                                        {
                                            episodeNumPatterns = ApplyEpisodePatterns(xmltvStats.SelectedSeries[current2], mdbConfig.Episodenum_Pattern, episodeNumPatterns);
                                        }
                                        if (!flag2)
                                        {
                                            for (int k = 0; k < mdbConfig.MdbSiteSeries.Length; k++)
                                            {
                                                ShowRequest seriesSite = new ShowRequest(mdbConfig.MdbSiteSeries[k]);
                                                if (mdbConfig.SerieMatchFactor != 0)
                                                {
                                                    seriesSite.StringMatch = mdbConfig.SerieMatchFactor;
                                                }
                                                value = seriesSite.MdbIniType;
                                                switch (value)
                                                {
                                                    case "serie":
                                                        list.Add(seriesSite);
                                                        flag2 = true;
                                                        break;
                                                    case "movie":
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteSeries[k] + ".ini, not suitable for serie matching!!");
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteSeries[k] + ".ini will not be used, select another!!\n");
                                                        break;
                                                    case "":
                                                        Log.LogLine(Log.Lvl.WARNING, mdbConfig.MdbSiteSeries[k] + ".ini, doesn't contain a mdbini type value,");
                                                        Log.LogLine(Log.Lvl.WARNING, "results may contain errors, upgrade to one of the latest mdbini's!!\n");
                                                        list.Add(seriesSite);
                                                        flag2 = true;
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
                            if (list.Count == 0)
                            {
                                Log.LogLine(Log.Lvl.WARNING, "no suitable mdbini for " + current + ", matching skipped!!\n");
                                flag4 = true;
                            }
                            else
                            {
                                currentMatch = new ShowRecord();
                                currentSite = list[0];
                                for (int j = 0; j < currentSite.Operations.Count; j++)
                                {
                                    currentSite.Operations[j] = currentSite.Operations[j].TrimStart(new char[]
                                    {
                                        '*'
                                    });
                                }
                                bool flag6 = false;
                                int num5 = 0;
                                bool flag7 = false;
                                bool flag8 = false;
                                string[] array = null;
                                ProgrammeInfo programmeInfo = new ProgrammeInfo();
                                XmlNode programme = xmltvStats.Selections[current][current2];
                                string title = programmeInfo.ParseEntry(programme);
                                string str = Utils.RemoveDiacritics(programmeInfo.Title);
                                string str2 = Utils.RemoveDiacritics(programmeInfo.Subtitle);
                                string str3 = Utils.RemoveDiacritics(programmeInfo.EpisodeNum);
                                Log.LogLine(Log.Lvl.MINIMAL, text + ": " + (current2 + 1) + "/" + xmltvStats.Selections[current].Count + " ..  " + str);
                                if (current == "series" && str2 != "")
                                {
                                    Log.LogLine(Log.Lvl.MINIMAL, "          Episode Name  : " + str2);
                                }
                                if (current == "series" && str3 != "" && episodeNumPatterns != null)
                                {
                                    if (!episodeNumPatterns.ToList<string>().Contains("absolute"))
                                    {
                                        Log.LogLine(Log.Lvl.MINIMAL, "          Episode Number: " + str3);
                                    }
                                    else
                                    {
                                        Log.LogLine(Log.Lvl.MINIMAL, "          Episode Number: " + str3 + " (\'absolute\'!!)");
                                    }
                                }
                                if (mdbConfig.LdbFile != "" && localDb != null)
                                {
                                    num4 = programmeInfo.FindBestShowMatch(localDb, null, current);
                                    if (num4 >= num3)
                                    {
                                        flag8 = true;
                                    }
                                    num5 = ProgrammeInfo.GetNoMatchCount(localDb, title);
                                }
                                if (num5 < 2)
                                {
                                    if (flag8)
                                    {
                                        Log.LogLine(Log.Lvl.NOTICE, title + " .. found Show_id " + programmeInfo.ShowId + "?");
                                        Log.LogLine(Log.Lvl.MINIMAL, "Match in local MDB, show_id = " + programmeInfo.ShowId);
                                        currentMatch.ParseShowXml(programmeInfo.LmdbNode);
                                        flag6 = true;
                                    }
                                    else
                                    {
                                        for (int l = 0; l < list.Count; l++)
                                        {
                                            if (l > 0)
                                            {
                                                currentSite = list[l];
                                            }
                                            if (l == 1)
                                            {
                                                currentMatch.ResetUrls();
                                            }
                                            flag7 = false;
                                            encoderSettings.Encoder[1] = currentSite.Encoder[0];
                                            currentMatch.UrlPrimary = programmeInfo.BuildUrl(currentSite.UrlPrimarySearch);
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
                                            currentMatch.PrimaryPage = currentMatch.PrimaryPage.Replace("|", "!?!?!");
                                            currentMatch.ResolveShowId(currentSite);
                                            if (l == 0)
                                            {
                                                array = currentMatch.ShowIds;
                                            }
                                            else if (l == 1)
                                            {
                                                array2 = array;
                                                for (int j = 0; j < array2.Length; j++)
                                                {
                                                    string text2 = array2[j];
                                                    if (text2 != "")
                                                    {
                                                        currentMatch.ShowId = currentMatch.ShowId.Replace(text2, "").Replace("||", "|");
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
                                            if (currentMatch.ShowId != "")
                                            {
                                                flag6 = true;
                                            }
                                            if (!flag6 && l == 0 && mdbConfig.MdbSite.Length == 2)
                                            {
                                                Log.LogLine(Log.Lvl.NOTICE, title);
                                                Log.LogLine(Log.Lvl.MINIMAL, "No showid found with " + mdbConfig.MdbSite[0]);
                                                Log.LogLine(Log.Lvl.NOTICE, "retry started with " + mdbConfig.MdbSite[1]);
                                            }
                                            if (flag6)
                                            {
                                                string str4 = "";
                                                array2 = currentMatch.ShowIds;
                                                for (int j = 0; j < array2.Length; j++)
                                                {
                                                    string str5 = array2[j];
                                                    str4 = str4 + ", " + str5;
                                                }
                                                Log.LogLine(Log.Lvl.MINIMAL, title + " .. found Show_id " + str4 + "?");

                                                int num6 = 0;
                                                if (mdbConfig.LdbFile != "" && localDb != null)
                                                {
                                                    do
                                                    {
                                                        num4 = 0;
                                                        num4 = programmeInfo.FindBestShowMatch(localDb, currentMatch.ShowIds[num6], current);
                                                        num6++;
                                                    }
                                                    while (num6 < currentMatch.ShowIds.Length && num4 < num3);
                                                    if (num4 >= num3)
                                                    {
                                                        flag8 = true;
                                                        if (l == 0)
                                                        {
                                                            l = 1;
                                                        }
                                                    }
                                                }
                                                if (flag8)
                                                {
                                                    Log.LogLine(Log.Lvl.MINIMAL, "Matching entry found in local MDB, showid = " + currentMatch.ShowIds[num6 - 1]);
                                                    currentMatch.ParseShowXml(programmeInfo.LmdbNode);
                                                    flag6 = true;
                                                }
                                                else
                                                {
                                                    num6 = 0;
                                                    do
                                                    {
                                                        currentMatch.MdbVariablesByName = new Dictionary<string, Dictionary<int, string>>();
                                                        currentSite.Operations = ShowRequest.MergeOperations(currentSite.Operations, "#");
                                                        num4 = 0;
                                                        if (num6 > 0)
                                                        {
                                                            currentMatch.ResetUrls();
                                                        }
                                                        currentMatch.MdbRun = num6;
                                                        currentMatch.LoadAllPages(currentSite);
                                                        num4 += currentMatch.MatchShowNode(currentSite, programme, current);
                                                        if (num4 > 0)
                                                        {
                                                            num4 += currentMatch.MatchOptionalFields(currentSite, programme, current);
                                                        }
                                                        num6++;
                                                        if (num6 == currentMatch.ShowIds.Length)
                                                        {
                                                            flag7 = true;
                                                        }
                                                    }
                                                    while (num4 < num3 && !flag7);
                                                    if (!flag7 || num4 >= num3)
                                                    {
                                                        currentSite.Operations = ShowRequest.MergeOperations(currentSite.Operations, "#");
                                                        foreach (KeyValuePair<string, Dictionary<int, string>> current3 in currentMatch.MdbVariablesByName)
                                                        {
                                                            currentSite.Operations = ShowRequest.MergeOperations(current3.Value, currentSite.Operations);
                                                        }
                                                        Log.LogLine(Log.Lvl.MINIMAL, "Matching in " + currentSite.SiteUrl + ", showid = " + currentMatch.ShowIds[num6 - 1]);
                                                        l = 1;
                                                        if (current == "series" & currentMatch.CurrentShow.episode_id == "")
                                                        {
                                                            currentMatch.ResolveEpisodeId(currentSite);
                                                            currentMatch.LoadAllPages(currentSite);
                                                        }
                                                        if (currentMatch.FillAndReport(currentSite, current))
                                                        {
                                                            flag6 = true;
                                                        }
                                                        else
                                                        {
                                                            flag6 = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Log.LogLine(Log.Lvl.MINIMAL, "No match in " + currentSite.SiteUrl + " !!");
                                                        if (l == 0 && mdbConfig.MdbSite.Length == 2)
                                                        {
                                                            Log.LogLine(Log.Lvl.NOTICE, "Retry started with " + mdbConfig.MdbSite[1]);
                                                        }
                                                        flag6 = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (flag6)
                                {
                                    switch (current)
                                    {
                                        case "movies":
                                            result.MatchedMovies++;
                                            break;
                                        case "series":
                                            result.MatchedSeries++;
                                            break;
                                    }
                                    ElementRules rules = new ElementRules(currentSite);
                                    bool flag10 = true;
                                    if (current == "movies" && currentMatch.MovieIsInLdbAsSerie)
                                    {
                                        flag10 = false;
                                    }
                                    if (flag10)
                                    {
                                        rules.Apply(programme, currentMatch, outputConfig);
                                    }
                                    if (mdbConfig.LdbFile != "" && mdbConfig.LdbUpdate != "" && mdbConfig.LdbUpdate != "n" && !flag8)
                                    {
                                        LocalDb.AddLocalShow(localDb, currentMatch, current);
                                        num2++;
                                        if (num2 >= num)
                                        {
                                            if (fileSaver.SaveDocumentTo(mdbConfig.LdbFile, localDb, false))
                                            {
                                                Log.LogLine(Log.Lvl.NOTICE, "\n     Unable to write to " + mdbConfig.LdbFile);
                                                Log.LogLine(Log.Lvl.NOTICE, "     File in use by other process? corrupt?");
                                                Log.LogLine(Log.Lvl.NOTICE, "     channel update not saved");
                                            }
                                            else
                                            {
                                                flag = true;
                                                num2 = 0;
                                                Log.LogLine(Log.Lvl.MINIMAL, "--> Local MDB saved");
                                            }
                                        }
                                    }
                                    if (num5 > 0)
                                    {
                                        LocalDb.RemoveNoMatch(localDb, title);
                                    }
                                }
                                else
                                {
                                    xmltvStats.NotSelected.Add(xmltvStats.NotSelected.Count, programme);
                                    result.AddNoMatch(current, title);
                                    if (mdbConfig.LdbFile != "" && mdbConfig.LdbUpdate != "" && mdbConfig.LdbUpdate != "n" && mdbConfig.LdbAddNomatch)
                                    {
                                        LocalDb.RecordNoMatch(localDb, title);
                                        num2++;
                                        if (num2 >= num)
                                        {
                                            if (fileSaver.SaveDocumentTo(mdbConfig.LdbFile, localDb, false))
                                            {
                                                Log.LogLine(Log.Lvl.NOTICE, "\n     Unable to write to " + mdbConfig.LdbFile);
                                                Log.LogLine(Log.Lvl.NOTICE, "     File in use by other process? corrupt?");
                                                Log.LogLine(Log.Lvl.NOTICE, "     channel update not saved");
                                            }
                                            else
                                            {
                                                flag = true;
                                                num2 = 0;
                                                Log.LogLine(Log.Lvl.MINIMAL, "--> Local MDB saved");
                                            }
                                        }
                                    }
                                    Log.LogLine(Log.Lvl.NOTICE, title + " .. no result!");
                                    Log.LogLine(Log.Lvl.MINIMAL, "no result!");
                                }
                                Grabber.Timings.HandleCommand("Stop");
                                if (Grabber.Timings.TimeSpanPerUpdate.TotalSeconds >= 0.0)
                                {
                                    Log.LogLine(Log.Lvl.MINIMAL, "Done in " + Math.Round(Grabber.Timings.TimeSpanPerUpdate.TotalSeconds, 2).ToString() + " sec\n");
                                    Grabber.Timings.HandleCommand("Reset");
                                }
                            }
                        }
                    }
                }
                if (num2 > 0)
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
                foreach (int current2 in xmltvStats.NotSelected.Keys)
                {
                    currentMatch = new ShowRecord();
                    ElementRules rules = new ElementRules();
                    XmlNode programme = xmltvStats.NotSelected[current2];
                    rules.Apply(programme, null, outputConfig);
                }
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
            result.LogSummary();
            Log.LogLine(Log.Lvl.VERBOSE, "");
            Log.LogLine(Log.Lvl.VERBOSE, "");
            Log.LogLine(Log.Lvl.MINIMAL, "Finished Postprocess MDB");
            Utils.Wait(3.0);
        }
        #endregion

    }
}
