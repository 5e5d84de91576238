using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using WG.common.timezone;
using WG.common.xmltv;
using WG.common.logger;
using WG.Common;
using WG.Common.Extentions;

namespace Xmltv
{
	internal class Grabber
    {

        #region declarations

        private static readonly string osVersion = Convert.ToString(Environment.OSVersion);
        private static readonly string runtimeVersion = Convert.ToString(Environment.Version);
        /// <summary>
        /// config file folder
        /// </summary>
        public static string configFolder = "";
        /// <summary>
        /// User SiteIni file folder
        /// </summary>
        public static readonly string SiteIniUserFile = "siteini.user";
        /// <summary>
        /// Pack SiteIni file folder
        /// </summary>
        public static readonly string SiteIniPackFile = "siteini.pack";
        public static DateTime jobStart = DateTime.Now;
        public static ConfigFile Config;//hold the configuration file
        public static GlobalSettings ChannelSettings;//hold the group settings for each group
        public static bool PostProcessPending = true;
        public static UpdateSummary Totals = new UpdateSummary();
        public static SiteIniSummary DefaultSiteIniSummary = new SiteIniSummary();
        public static UpdateTimer Timings;
        private const int HeaderWidth = 80; //breedte van header boodschap, console output specific

        /// <summary>
        /// static access to Global Version.
        /// </summary>
        private static ConsoleVersion appVersion = Assembly.GetExecutingAssembly().GetName().Version;
        public static ConsoleVersion Version
        {
            set { appVersion = value; }
            get { return appVersion; }
        }
        #endregion

        #region main program
        private static void Main(string[] args)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-GB");

            var errorRes = 0;
            //grab the epg, store in the xml file
            try
            { errorRes = Run(args); }
            catch (Exception exc)
            {
                //Known (handled) exceptions category
                if (exc.GetType().IsSubclassOf(typeof(InvalidSyntaxException)) || exc.GetType() == typeof(InvalidSyntaxException))
                {
                    if (exc.GetType() == typeof(InvalidConfigException))
                    {
                        errorRes = 3000;
                        (exc as InvalidConfigException).LogExceptionDetails(Log.Lvl.FATALERROR);
                    }
                    else
                    if (exc.GetType() == typeof(InvalidSiteIniSyntaxException))
                    {
                        errorRes = 4000;
                        (exc as InvalidSiteIniSyntaxException).LogExceptionDetails(Log.Lvl.FATALERROR);
                    }
					else
					{
						errorRes = 2000;
						(exc as InvalidSyntaxException).LogExceptionDetails(Log.Lvl.FATALERROR);
					}

					//Unknown (unhandled) exceptions category
				}
			    else
				{
					errorRes = 1000;
					Log.LogLine(Log.Lvl.FATALERROR, "Unhandled Exception", true, Log.OutputType.BOTH);
				}
            }

            if (errorRes != 0)
            {
                Log.LogLine(Log.Lvl.FATALERROR, "For detailed info, see log file " + Log.GetLogFile(), Log.OutputType.SCREEN);
                Log.LogLine(Log.Lvl.FATALERROR, "Execution stopped", true, Log.OutputType.BOTH);
            }

            if (Config == null || (!Config.Mode.Contains('~'))) //v4.1.5 indicate suppression of final wait
            {
                Utils.Wait(5);
            }

            Environment.Exit(errorRes);
        }
        
        /// <summary>
        /// Entrance to LorvetroPlus client w/ Mdb_ReX_PostProcess
        /// </summary>
        /// <param name="args">array of commandlineparameters</param>
        /// <returns>Error messagenumber</returns>
        private static int Run(string[] args)
        {
            var hulp = "";
            hulp = hulp.PadRight(HeaderWidth, '-');
            ProgramInfo.SetFullName("LorveTro+Plus/w MDB & REX Postprocess");
            ProgramInfo.SetAuthor("Sam Sample");
            ProgramInfo.AddCoAuthor("Alex Example");
            ProgramInfo.SetVersion(Assembly.GetExecutingAssembly().GetName().Version);
            ProgramInfo.SetDetail("");
            //console title
            Console.Title = ProgramInfo.NameVersion + " -- " + ProgramInfo.Author;

            // display header
            var initLmsg = new LogMessageList();
            initLmsg.LogLine(Log.Lvl.HEADER, "");
            initLmsg.LogLine(Log.Lvl.HEADER, ProgramInfo.NameVersionDetail.CenterString(HeaderWidth));
            initLmsg.LogLine(Log.Lvl.HEADER, "");
            initLmsg.LogLine(Log.Lvl.HEADER, ProgramInfo.Author.CenterString(HeaderWidth));
            foreach (var ss in ProgramInfo.CoAuthors)
            {
                initLmsg.LogLine(Log.Lvl.HEADER, ss.CenterString(HeaderWidth));
            }

            initLmsg.LogLine(Log.Lvl.HEADER, "");
            initLmsg.LogLine(Log.Lvl.HEADER, "thanks to Robin Placeholder, User0001, User0002 and all the contributing users".CenterString(HeaderWidth));
            initLmsg.LogLine(Log.Lvl.HEADER, hulp.CenterString(HeaderWidth));
            initLmsg.LogLine(Log.Lvl.HEADER, "");
            Log.LogMessages(initLmsg, Log.OutputType.BOTH);

            if (args.Length == 1)
            {
                //append the trailing dirsep when needed
                if (!args[0].EndsWith(Path.DirectorySeparatorChar.ToString())) //v4.1.9 
                {
                    args[0] = args[0] + Path.DirectorySeparatorChar;
                }

                if (Directory.Exists(args[0]))
                {
                    configFolder = args[0];
                }
                else
                {
                    Log.LogLine(Log.Lvl.ERROR, "", true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.ERROR, args[0] + " doesn't exist!", true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.ERROR, "", true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.ERROR, "correct the commandline parameter to match an existing path!", true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.ERROR, "", true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.ERROR, "Excecution will stop!", true, Log.OutputType.BOTH);
                    return 1; //ERROR !!!! application stop
                }
            }
            else
            {
                // try to detect config file automatically
                if (osVersion.Contains("Microsoft Windows"))
                {
                    var exists = false;

                    var conFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\LorveTro+Plus\\";
                    if (!exists && Directory.Exists(conFile))
                    {
                        configFolder = conFile;
                        exists = true;
                    }
                    conFile = "C:\\ProgramData\\PrideRa\\LorveTro\\";
                    if (!exists && Directory.Exists(conFile))
                    {
                        configFolder = conFile;
                        exists = true;
                    }

                    if (!exists)
                    {
                        configFolder = "C:\\ProgramData\\PrideRa\\LorveTro\\"; // set a default name so it can try to write a log file at least
                    }
                }
                else
                {
                    ShowUsage();
                }
            }

            // log file in the config folder
            var logFile = configFolder + "LorveTro++.log.txt";
            File.Delete(logFile);
            Log.SetLogFile(logFile);
            Log.SetLogLevel(Log.Lvl.INFO);
            Log.LogMessages(initLmsg, Log.OutputType.FILE);

            Log.LogLine(Log.Lvl.HEADER, "Job started at " + jobStart, true, Log.OutputType.BOTH);

            Exception err = null;
            try
            {
                //Host specifics:
                Log.LogLine(Log.Lvl.INFO, "", true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.INFO, "Running  on: " + osVersion, true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.INFO, "Environment: " + runtimeVersion, true, Log.OutputType.BOTH);
                //is it mono?

                Type type = Type.GetType("Mono.Runtime");
                if (type != null)
                {
                    MethodInfo displayName = type.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
                    if (displayName != null)
                        Log.LogLine(Log.Lvl.INFO, "Mono version: " + displayName.Invoke(null, null), true, Log.OutputType.BOTH);
                }
                Log.LogLine(Log.Lvl.INFO, "", true, Log.OutputType.BOTH);

                TimeZones.Initialize();

                //read the configuration from the xml file, and validate it
                Config = new ConfigFile(Path.Combine(configFolder, "LorveTro++.config.xml"));

                //check the license benefits
                _ = Config.License.Benefits.Delay_Show;
                _ = Config.License.Benefits.Abuse;
                _ = Config.License.Hw_Update;

                Timings = new UpdateTimer();
                Log.Enable = Config.Logging; //output switch variable initialisation

                var mmsg = new XmltvMerger(Config);
                if (mmsg.Pass)
                {
                    //create the xmltv object that will contain the new epg data
                    var xmldd = new XmltvWriter(mmsg.XSource, Config);

                    // update post processing from config file and always first write to file!
                    var xwrite = false;
                    if (Config.PostProcess[0] != null)
                    {
                        foreach (var ps in Config.PostProcess)
                        {
                            if (ps.Contains("grab=true"))
                            {
                                xwrite = true;
                            }
                        }
                    }
                    else
                    {
                        xwrite = true;
                    }

                    if (xwrite == true)
                    {
                        //Log a warning if benefits apply.
                        if (Config.License.Benefits.Index_Only || Config.License.Benefits.Details_Show != "full")
                        {
                            Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                            Log.LogLine(Log.Lvl.VERBOSE, "showdetails limitations in effect for license '" + Config.License.Benefits.Name + "' !!", Log.OutputType.SCREEN);
                            Log.LogLine(Log.Lvl.VERBOSE, "see WGLicense.log.txt", Log.OutputType.SCREEN);
                        }

                        //update each group in turn
                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.VERBOSE, "      i=index  .=same  c=change  g=gab  r=replace  n=new", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);

                        var dcn = 0;
                        foreach (var w in Config.ChannelGroups)
                        {
                            Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                            Log.LogLine(Log.Lvl.VERBOSE, string.Format("Group ({0}) {1}:", w.Number, w.Name), true, Log.OutputType.BOTH);
                            Log.LogLine(Log.Lvl.VERBOSE, "update requested for - " + System.Convert.ToString(w.Channels.Count) + " - out of - " + System.Convert.ToString(Config.TotalChannelCnt) + " - channels for " + System.Convert.ToString(w.Settings.Timespan + 1) + " day(s)", true, Log.OutputType.BOTH);

                            if (DateTime.MinValue != w.Settings.TimeOneShowOnly)
                            {
                                Log.LogLine(Log.Lvl.VERBOSE, "one-show-only mode for show around " + w.Settings.TimeOneShowOnly.ToString("t"), true, Log.OutputType.BOTH);
                            }

                            ChannelSettings = w.Settings;
                            foreach (var x in w.Channels)
                            {
                                if (dcn >= Config.TotalChannelCnt)
                                {
                                    Log.LogLine(Log.Lvl.VERBOSE, "Maximum number of allowed channels " + Config.TotalChannelCnt + " reached!", Log.OutputType.BOTH);
                                    break;
                                }

                                var cmsg = new SiteGrabber(Config, mmsg.XChannels, x);
                                var modeTxt = "";
                                switch (cmsg.Channel.UpdateT)
                                {
                                    case ConfigFile.UpdateType.NotSpecified:
                                        modeTxt = "NotSpecified";
                                        break;
                                    case ConfigFile.UpdateType.None:
                                        modeTxt = "None";
                                        break;
                                    case ConfigFile.UpdateType.Incremental:
                                        modeTxt = "Incremental";
                                        break;
                                    case ConfigFile.UpdateType.Light:
                                        modeTxt = "Light";
                                        break;
                                    case ConfigFile.UpdateType.Smart:
                                        modeTxt = "Smart";
                                        break;
                                    case ConfigFile.UpdateType.Force:
                                        modeTxt = "Force";
                                        break;
                                    case ConfigFile.UpdateType.ChannelList:
                                        modeTxt = "ChannelList";
                                        break;
                                }

                                //initialise the variable needed to search for each show within the new guide for this channel
                                ElementProcessor issi = new ElementProcessor(cmsg, false);

                                var fg = false;
                                if ((cmsg.ScrubStrings.LoadCookie != null) && (cmsg.ScrubStrings.Cookies == null))
                                {
                                    fg = true;
                                    Log.LogLine(Log.Lvl.ERROR, "", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, string.Format("({3,4}/{4,-4}) {1} -- chan. (xmltv_id={0}) -- mode {2}", cmsg.Channel.XmltvId, cmsg.Channel.Site.ToUpper(), modeTxt, dcn + 1, Config.TotalChannelCnt), true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, "cannot find " + configFolder + cmsg.ScrubStrings.LoadCookie + " !", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, "loadcookie failed! ... cannot update this channel", true, Log.OutputType.BOTH);

                                    Totals.SiteIniSummaries[cmsg.Channel.Site].CookieNotFound = 1;
                                }


                                if ((cmsg.Channel.UpdateT != ConfigFile.UpdateType.None) && (fg == false) && (cmsg.ScrubStrings.Decryption_Fails == false))
                                {
                                    var customDelay = w.Settings.ChanDelay;
                                    if (cmsg.ScrubStrings.ChanDelay != 0)
                                    {
                                        customDelay = cmsg.ScrubStrings.ChanDelay;
                                    }

                                    if (dcn != 0)
                                    {
                                        if (Config.License.Benefits.Delay_Channel > customDelay)
                                        {
                                            customDelay = Config.License.Benefits.Delay_Channel;
                                            Log.LogLine(Log.Lvl.HEADER, "pause ..", Log.OutputType.SCREEN);
                                        }
                                        Utils.Wait(customDelay); //make the program pauze, some servers can't handle fast subsequent requests
                                    }
                                    Log.LogLine(Log.Lvl.INFO, "", true, Log.OutputType.BOTH);

                                    if (cmsg.AsChannel == "")
                                    {
                                        Log.LogLine(Log.Lvl.VERBOSE, string.Format("({3,4}/{4,-4}) {1} -- chan. (xmltv_id={0}) -- mode {2}", cmsg.Channel.XmltvId, cmsg.Channel.Site.ToUpper(), modeTxt, dcn + 1, Config.TotalChannelCnt), true, Log.OutputType.BOTH);

                                        if (cmsg.ScrubStrings.License_Block)
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "Cannot grab from " + x.Site + " , siteini blocked due to a license restriction", Log.OutputType.BOTH);
                                            Log.LogLine(Log.Lvl.CONSOLE, "", Log.OutputType.SCREEN);
                                            continue;
                                        }

                                        //Do we want to create a list of channels?
                                        if ((cmsg.Channel.IsCombiChannel) && (cmsg.Channel.IsCombiChannelFirst))
                                        {
                                            SyncChannelProgrammes(mmsg, xmldd, cmsg.Channel.XmltvId);
                                        }

                                        if (cmsg.Period != "")
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "        for the period " + cmsg.Period, true, Log.OutputType.BOTH);
                                        }

                                        //Are we handing a listchannel?
                                        var gg = false;
                                        var listChannel = (cmsg.ScrubStrings.IndexSiteId != null);

                                        var segName = cmsg.Channel.ChannelListCreationSegmentName; //v4.2.5 file name from channel element with autoupdate="channellist" atttribute

                                        PageDownloader oriGet = new PageDownloader(cmsg);
                                        var aha = 0;
                                        var tmi = w.Settings.Timespan + 1;

                                        // tuner variables
                                        var cc = new StringBuilder("");
                                        if (cmsg.ScrubStrings.KeepIndexPage && Config.Sites[cmsg.Channel.Site].IndexPage != null)
                                        {

                                            // reuse cached index page
                                            cc.Clear();
                                            cc.Append(Config.Sites[cmsg.Channel.Site].IndexPage);
                                            cmsg.UrlDate = new string[tmi];
                                            for (int c = 0; c < tmi; c++)
                                            {
                                                Log.LogRaw(Log.Lvl.VERBOSE, "i", Log.OutputType.SCREEN);
                                                cmsg.ScrubStrings.BuildUrl("index", cmsg, c, 1, false, issi);
                                            }
                                        }
                                        else
                                        {

                                            // standard get index page
                                            string stopString = "";
                                            var subPageMax = 8;
                                            var subPages = (cmsg.ScrubStrings.PageFormat != null);
                                            var index = 0;


                                            if (subPages && aha == 0)
                                            {

                                                // init loop
                                                cmsg.ScrubStrings.ParseSubPageFormat(null);
                                                // init stopstring
                                                if (cmsg.ScrubStrings.SubPageFormatType != "list")
                                                {
                                                    stopString = cmsg.ScrubStrings.SubPageStopString;
                                                }
                                                else
                                                {
                                                    stopString = Utils.RandomWord(24, 36);
                                                }
                                                // set subpagemax
                                                if (cmsg.ScrubStrings.SubPageFormatType == "list")
                                                {
                                                    subPageMax = cmsg.ScrubStrings.SubPageList.Length;
                                                }
                                            }
                                            else
                                            {
                                                subPageMax = 1;
                                            }

                                            // restrain days limit by channels setting
                                            var maxPages = cmsg.ScrubStrings.MaxPages;
                                            var maxDays = cmsg.ScrubStrings.MaxDays;
                                            if (tmi > maxDays)
                                            {
                                                tmi = maxDays;
                                            }

                                            var pages = 0;
                                            if (maxDays > 0)
                                            {
                                                pages = 1 + ((maxPages * (tmi - 1)) / maxDays);
                                            }
                                            cmsg.Pages = pages; // needed when writing channel list
                                            cmsg.UrlIndex = new string[pages];
                                            cmsg.UrlDate = new string[tmi];


                                            for (var yu = 0; yu < pages; yu++)
                                            {

                                                if ((subPageMax < index) && subPages)
                                                {
                                                    Log.LogLine(Log.Lvl.ERROR, $"index subpage loop reached maximum number ({subPageMax})", true, Log.OutputType.BOTH);
                                                    Log.LogLine(Log.Lvl.ERROR, "see log file for details", true, Log.OutputType.BOTH);
                                                    Log.LogLine(Log.Lvl.INFO, "check website index page and subpage test string in siteini file!", true, Log.OutputType.BOTH);

                                                }
                                                aha = 1; // for index pages with subpages noneindex-page. URLIndex
                                                index = 0;
                                                // ============================
                                                // retrieve the page from a website
                                                string textResult = "";
                                                do
                                                {
                                                    var bp = (yu * cmsg.ScrubStrings.MaxDays) / cmsg.ScrubStrings.MaxPages;
                                                    if (bp > tmi - 1)
                                                    {
                                                        bp = tmi - 1;
                                                    }

                                                    cmsg.ActualUrlDate = DateTime.UtcNow.Add(-cmsg.ScrubStrings.Offset).AddDays(bp);
                                                    cmsg.Day = bp;

                                                    if (subPages && aha == 1)
                                                    {
                                                        if (cmsg.ScrubStrings.subPageComposerUsed)
                                                        {
                                                            issi.ProcessSubpages(cmsg.ScrubStrings);
                                                        }
                                                    }

                                                    issi.UrlIndex = cmsg.ScrubStrings.BuildUrl("index", cmsg, bp, aha, subPages, issi); // v4.2.5 videohub - experimental

                                                    string mm = issi.ProcessUrlIndex(cmsg.ScrubStrings);

                                                    string a9 = "";
                                                    for (int yb = 1; yb < cmsg.ScrubStrings.DateFormat.Length; yb++)
                                                    {
                                                        a9 = a9 + "|" + cmsg.ScrubStrings.DateFormat[yb];
                                                    }

                                                    var debugmode = false;
                                                    if (cmsg.ScrubStrings.UrlIndexPreload != null)
                                                    {
                                                        // preload index page or other resource
                                                        issi.UrlPreload = cmsg.ScrubStrings.BuildUrl("preload", cmsg, bp, aha, subPages, issi);


                                                        // debugger helper
                                                        if (cmsg.ScrubStrings.UrlIndexPreload[0].Contains("debug"))
                                                        {
                                                            debugmode = true;
                                                            Log.LogLine(Log.Lvl.INFO, "debugging information siteini; urlpreload builder", true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "siteini entry :", true, Log.OutputType.BOTH);
                                                            string ss = "";
                                                            for (int ba = 1; ba < cmsg.ScrubStrings.UrlIndexPreload.Length; ba++)
                                                            {
                                                                ss = ss + cmsg.ScrubStrings.UrlIndexPreload[ba] + "|";
                                                            }
                                                            Log.LogLine(Log.Lvl.INFO, "url_preload :", true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "   " + ss.Trim('|'), true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "urldate format type: " + cmsg.ScrubStrings.DateFormat[0] + ", value: " + a9, true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "url_preload created:", true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "   " + issi.UrlPreload, true, Log.OutputType.BOTH);

                                                        }
                                                        // debugger helper
                                                    }

                                                    if (mm.StartsWith("//"))
                                                    {
                                                        mm = "file:" + mm;
                                                    }

                                                    cmsg.UrlIndex[yu] = mm;
                                                    if ((!Config.Mode.Contains('!')) && (mm.StartsWith("http")) && (!mm.Contains("http://localhost")) && (yu == 0 && index == 0))
                                                    {
                                                        cmsg.Allowed = cmsg.ScrubStrings.IsAllowedByRobots(mm, w.Settings);
                                                    }
                                                    if (!cmsg.Allowed)
                                                    {
                                                        Log.LogLine(Log.Lvl.WARNING, "", true, Log.OutputType.BOTH);
                                                        Log.LogLine(Log.Lvl.WARNING, "  !! -- WARNING : " + cmsg.Channel.Site + " doesn't allow epg grabbing !!", true, Log.OutputType.BOTH);
                                                        Log.LogLine(Log.Lvl.WARNING, "it is advised to disable this channel / site from your channel list", true, Log.OutputType.BOTH);
                                                        Log.LogLine(Log.Lvl.WARNING, "", true, Log.OutputType.BOTH);
                                                        Totals.SiteIniSummaries[cmsg.Channel.Site].RobotsDisallow = 1;
                                                    }


                                                    if (mm != "")
                                                    {
                                                        // debugger helper
                                                        if (cmsg.ScrubStrings.UrlIndex[0].Contains("debug"))
                                                        {

                                                            if (yu == 0 && aha < 2)
                                                            {
                                                                Log.LogLine(Log.Lvl.INFO, "debugging information siteini; urlindex builder", true, Log.OutputType.BOTH);
                                                                Log.LogLine(Log.Lvl.INFO, "siteini entry :", true, Log.OutputType.BOTH);
                                                            }

                                                            string ss = "";
                                                            for (int yb = 1; yb < cmsg.ScrubStrings.UrlIndex.Length; yb++)
                                                            {
                                                                ss = ss + cmsg.ScrubStrings.UrlIndex[yb] + "|";
                                                            }
                                                            if ((debugmode == false) && (yu == 0 && aha < 2))
                                                            {
                                                                Log.LogLine(Log.Lvl.INFO, "urldate format type: " + cmsg.ScrubStrings.DateFormat[0] + ", value: " + a9, true, Log.OutputType.BOTH);
                                                            }
                                                            Log.LogLine(Log.Lvl.INFO, "   " + ss.Trim('|'), true, Log.OutputType.BOTH);

                                                            if (subPages && yu == 0 && aha == 1)
                                                            {
                                                                a9 = "";
                                                                for (int yb = 1; yb < cmsg.ScrubStrings.PageFormat.Length; yb++)
                                                                {
                                                                    a9 = a9 + "|" + cmsg.ScrubStrings.PageFormat[yb];
                                                                }

                                                                Log.LogLine(Log.Lvl.INFO, "subpage format type: " + cmsg.ScrubStrings.PageFormat[0] + ", value: " + a9, true, Log.OutputType.BOTH);
                                                                if (cmsg.ScrubStrings.SubPageList != null)
                                                                {
                                                                    Log.LogLine(Log.Lvl.INFO, "subpage list:", true, Log.OutputType.BOTH);
                                                                    foreach (var element in cmsg.ScrubStrings.SubPageList)
                                                                    {
                                                                        Log.LogLine(Log.Lvl.INFO, element, true, Log.OutputType.BOTH);
                                                                    }
                                                                }
                                                            }
                                                            if (yu == 0 && aha < 2)
                                                            {
                                                                Log.LogLine(Log.Lvl.INFO, "url_index created:", true, Log.OutputType.BOTH);
                                                            }
                                                            Log.LogLine(Log.Lvl.INFO, "   " + mm, true, Log.OutputType.BOTH);

                                                        }
                                                        // debugger helper


                                                        // check index delay
                                                        var indexDelay = w.Settings.IndexDelay;
                                                        if (cmsg.ScrubStrings.IndexDelay != 0)
                                                        { indexDelay = cmsg.ScrubStrings.IndexDelay; }
                                                        if (Config.License.Benefits.Delay_Index > indexDelay)
                                                        {
                                                            indexDelay = Config.License.Benefits.Delay_Index;
                                                        }

                                                        if ((yu != 0) | subPages)
                                                        {
                                                            Utils.Wait(indexDelay);
                                                        }

                                                        // build new urlindex header collection
                                                        var NewUrlIndexHeaderCollection = new Dictionary<int, string[]>();
                                                        NewUrlIndexHeaderCollection = BuildIndexHeaders(cmsg, yu);

                                                        // process the UrlPreload header extra element
                                                        var nos = NewUrlIndexHeaderCollection.Count;
                                                        if (issi.UrlPreload != "") nos++;

                                                        // build subpage headers collection from siteini headerlist
                                                        if (subPages)
                                                        {
                                                            if (cmsg.ScrubStrings.UrlIndexHeaderList != null)
                                                            {
                                                                cmsg.ScrubStrings.SubPageHeaderList = cmsg.ScrubStrings.UrlIndexHeaderList;
                                                            }

                                                            // determine adjustmentfactor
                                                            var aaj = 0;
                                                            if (cmsg.ScrubStrings.IsUrlIndexPostBack)
                                                            {
                                                                aaj = 1;
                                                            }
                                                            var ll = 0;

                                                            if (cmsg.ScrubStrings.UrlIndexPreload != null)
                                                            {
                                                                ll++;
                                                            }

                                                            var rr = cmsg.ScrubStrings.SubPageHeaderList;

                                                            var subHeader = aha;
                                                            if (rr[1] == "")
                                                            {
                                                                subHeader = subHeader + aaj;
                                                                if (subHeader > NewUrlIndexHeaderCollection.Count)
                                                                {
                                                                    subHeader = NewUrlIndexHeaderCollection.Count;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                var targetSubHeader = "";
                                                                if (rr.Length > aha + aaj)
                                                                {
                                                                    targetSubHeader = rr[aha + aaj];
                                                                }
                                                                if (targetSubHeader == "-" && aha != 1)
                                                                {
                                                                    targetSubHeader = rr[aha + aaj - 1];
                                                                }

                                                                var site = cmsg.ScrubStrings.FileName;

                                                                if (!Int32.TryParse(targetSubHeader, out subHeader))
                                                                {
                                                                    subHeader = 1;
                                                                    if (targetSubHeader != "")
                                                                    {
                                                                        Log.LogLine(Log.Lvl.ERROR, "subpage headerlist value :" + targetSubHeader + " must be an integer!!", Log.OutputType.FILE);
                                                                        Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + subHeader + " !", Log.OutputType.FILE);
                                                                        Log.LogLine(Log.Lvl.VERBOSE, "Correct the subpage.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                    }
                                                                }
                                                                else
                                                                if (subHeader == 0)
                                                                {
                                                                    subHeader = 1;

                                                                    Log.LogLine(Log.Lvl.ERROR, "subpage headerlist value : 0 not allowed!", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + subHeader + " !", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "Correct the subpage.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                }
                                                                else
                                                                if (subHeader > NewUrlIndexHeaderCollection.Count)
                                                                {
                                                                    subHeader = NewUrlIndexHeaderCollection.Count;

                                                                    Log.LogLine(Log.Lvl.ERROR, "subpage headerlist value : " + targetSubHeader + " bigger than number of headersets", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + subHeader + " !", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "Correct the subpage.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                }
                                                            }
                                                            subHeader = subHeader + ll - 1;

                                                            // reorder collection based on subdetail.headerlist setting
                                                            var TempHeaderCollection = new Dictionary<int, string[]>(NewUrlIndexHeaderCollection);
                                                            NewUrlIndexHeaderCollection.Clear();

                                                            if (cmsg.ScrubStrings.UrlIndexPreload != null || cmsg.ScrubStrings.IsUrlIndexPostBack)
                                                            {
                                                                NewUrlIndexHeaderCollection.Add(0, TempHeaderCollection[0]);
                                                                NewUrlIndexHeaderCollection.Add(1, TempHeaderCollection[subHeader]);
                                                            }
                                                            else
                                                            {
                                                                NewUrlIndexHeaderCollection.Add(0, TempHeaderCollection[subHeader]);
                                                            }
                                                        }

                                                        if (!subPages && cmsg.ScrubStrings.UrlIndexHeaderList != null)
                                                        {

                                                            // build urlindex headers collection from siteini headerlist
                                                            var bub = cmsg.ScrubStrings.UrlIndexHeaderList;
                                                            var hnh = 0;
                                                            var yik = "";
                                                            var site = cmsg.ScrubStrings.FileName;


                                                            // reorder collection based on urlindex.headerlist setting
                                                            var TempHeaderCollection = new Dictionary<int, string[]>(NewUrlIndexHeaderCollection);
                                                            NewUrlIndexHeaderCollection.Clear();

                                                            for (int i = 0; i < nos; i++)
                                                            {
                                                                yik = bub[i + 1];

                                                                if (!Int32.TryParse(yik, out hnh))
                                                                {
                                                                    hnh = 1;
                                                                    if (yik != "")
                                                                    {
                                                                        Log.LogLine(Log.Lvl.ERROR, "headerlist value :" + yik + " must be an integer!!", Log.OutputType.FILE);
                                                                        Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + hnh + " !", Log.OutputType.FILE);
                                                                        Log.LogLine(Log.Lvl.VERBOSE, "Correct the urlindex.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                    }
                                                                }
                                                                else
                                                                if (hnh == 0)
                                                                {
                                                                    hnh = 1;

                                                                    Log.LogLine(Log.Lvl.ERROR, "headerlist value : 0 not allowed!", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + hnh + " !", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "Correct the urlindex.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                }
                                                                else
                                                                if (hnh > TempHeaderCollection.Count)
                                                                {
                                                                    hnh = TempHeaderCollection.Count;

                                                                    Log.LogLine(Log.Lvl.ERROR, "headerlist value : " + yik + " bigger than number of headersets", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + TempHeaderCollection.Count + " !", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "Correct the urlindex.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                }
                                                                NewUrlIndexHeaderCollection.Add(i, TempHeaderCollection[hnh - 1]);

                                                            }
                                                        }

                                                        // read index header collection for looping
                                                        var TempHeaderCollection1 = new Dictionary<int, string[]>(NewUrlIndexHeaderCollection);

                                                        // start collection url headers postdata modification and expansion of variable-elements
                                                        string[] PostDataSet = null;
                                                        string[] xnew = null;


                                                        //process a headerset
                                                        var tt = false;

                                                        for (int c = 0; c < NewUrlIndexHeaderCollection.Count; c++)
                                                        {
                                                            if (c < TempHeaderCollection1.Count)
                                                            {
                                                                xnew = TempHeaderCollection1[c];
                                                            }
                                                            else
                                                            {
                                                                xnew = cmsg.ScrubStrings.UrlPreloadHeaders;
                                                            }

                                                            if (xnew != null)
                                                            {
                                                                PostDataSet = new string[xnew.Length];
                                                                try
                                                                {
                                                                    if (cmsg.ScrubStrings.UrlIndex[0].Contains("debug"))
                                                                    {
                                                                        tt = true;
                                                                    }
                                                                }
                                                                catch
                                                                { }
                                                                if (tt == false)
                                                                {
                                                                    foreach (var element in cmsg.ScrubStrings.Operations.Values)
                                                                    {
                                                                        if (element.StartsWith("url_index") && (element.Contains("(debug")))
                                                                        {
                                                                            tt = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                }



                                                                for (int b = 0; b < PostDataSet.Length; b++)
                                                                {
                                                                    var header = xnew[b];

                                                                    if (c == 1 && cmsg.ScrubStrings.IsUrlIndexPostBack)
                                                                    {
                                                                        if (header.StartsWith("method="))
                                                                        {
                                                                            header = "method=" + cmsg.ScrubStrings.UrlIndexMethodSequence[1].ToUpper();
                                                                        }
                                                                        PostDataSet[b] = header;
                                                                    }
                                                                    else
                                                                    {
                                                                        var xnew1 = new StringBuilder(header);

                                                                        // keep in main string builder
                                                                        if (header.StartsWith("postdata"))
                                                                        {
                                                                            if (c == 0 && cmsg.UrlIndexPostData != null)
                                                                            { // override standard postdata headerpost if youre not using overruleheaderpost
                                                                                header = cmsg.UrlIndexPostData;
                                                                            }

                                                                            if (c == 0 && tt == true)
                                                                            {
                                                                                if (!cmsg.ScrubStrings.IsUrlIndexPostBack || yu != 0)
                                                                                {
                                                                                    Log.LogLine(Log.Lvl.INFO, "url_index.header postdata:", true, Log.OutputType.BOTH);
                                                                                    Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                                                    Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                                                                }
                                                                            }


                                                                            header = header.Replace("'urldate'", cmsg.UrlDate[bp]);
                                                                            header = header.Replace("'channel'", cmsg.Channel.SiteId);
                                                                            header = header.Replace("'config_credentials_user'", cmsg.Credentials_User);
                                                                            header = header.Replace("'config_credentials_password'", cmsg.Credentials_Password);

                                                                            if (!cmsg.ScrubStrings.IsUrlIndexPostBack || cmsg.ScrubStrings.UrlIndexMethodSequence[0].ToUpper() == "POST")
                                                                            { // index page variable element for postbacks with method=GET in the first element not allowed !
                                                                                header = header.Replace("'index_variable_element'", cmsg.VariableElement);

                                                                                foreach (var element in typeof(ExtraStringInfo).GetProperties())
                                                                                {
                                                                                    header = header.Replace("'global_" + element.Name + "'", element.GetValue(cmsg.Globals, null).ToString());
                                                                                }
                                                                            }

                                                                            // replace index temp marker
                                                                            if (header.Contains("'index_temp"))
                                                                            {
                                                                                header = issi.ResolveTemplate(header, false);
                                                                            }

                                                                            // replace subpage marker
                                                                            if (header.Contains("'subpage'") && cmsg.ScrubStrings.SubPageList != null)
                                                                            {
                                                                                header = header.Replace("'subpage'", cmsg.ScrubStrings.SubPageList[aha - 1]);
                                                                            }

                                                                            PostDataSet[b] = header;

                                                                            if (tt == true)
                                                                            {
                                                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            var ge = false;

                                                                            foreach (var element in typeof(ExtraStringInfo).GetProperties())
                                                                            {
                                                                                if (header.Contains("'global_" + element.Name + "'"))
                                                                                {
                                                                                    ge = true;
                                                                                    break;
                                                                                }
                                                                            }
                                                                            if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'config_credentials") | header.Contains("'channel'") | ge == true)
                                                                            {
                                                                                if (tt == true)
                                                                                {
                                                                                    if (!cmsg.ScrubStrings.IsUrlIndexPostBack || yu != 0)
                                                                                    {
                                                                                        Log.LogLine(Log.Lvl.INFO, "url_index.header:", true, Log.OutputType.BOTH);
                                                                                        Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                                                        Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                                                                    }
                                                                                }

                                                                                xnew1.Replace("'channel'", cmsg.Channel.SiteId);
                                                                                header = issi.ResolveTemplate(xnew1.ToString(), false);

                                                                                if (tt == true)
                                                                                {
                                                                                    Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                                                }
                                                                            }
                                                                            PostDataSet[b] = header;
                                                                        }
                                                                    }
                                                                }

                                                            }

                                                            if (issi.UrlPreload != "")
                                                            {
                                                                if (c == nos - 1)
                                                                {
                                                                    NewUrlIndexHeaderCollection[0] = PostDataSet;
                                                                }
                                                                else
                                                                {
                                                                    NewUrlIndexHeaderCollection[c + 1] = PostDataSet;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                NewUrlIndexHeaderCollection[c] = PostDataSet;
                                                            }

                                                        }

                                                        // the new collection of urlindex-headers with postdata expanded and variables expanded
                                                        mm = mm.Replace("!??!", "|");

                                                        // get the index page
                                                        string[] urlSet = null;
                                                        if (cmsg.ScrubStrings.UrlIndexPreload != null)
                                                        {
                                                            urlSet = (issi.UrlPreload + "|" + mm).Split('|');
                                                        }
                                                        else if (cmsg.ScrubStrings.IsUrlIndexPostBack)
                                                        {
                                                            urlSet = mm.Split('|');
                                                            if (urlSet.Length == 1)
                                                                urlSet = (mm + "|" + mm).Split('|');
                                                        }
                                                        else
                                                        {
                                                            urlSet = mm.Split('|');
                                                        }

                                                        if (tt == true)
                                                        {
                                                            Log.LogLine(Log.Lvl.INFO, "", Log.OutputType.FILE);
                                                            Log.LogLine(Log.Lvl.INFO, "UrlIndex Header-Set", Log.OutputType.FILE);
                                                            foreach (var element in NewUrlIndexHeaderCollection)
                                                            {
                                                                Log.LogLine(Log.Lvl.INFO, "For url : " + urlSet[element.Key], true, Log.OutputType.BOTH);
                                                                foreach (var item in element.Value)
                                                                {
                                                                    Log.LogLine(Log.Lvl.INFO, "\t" + item, Log.OutputType.FILE);
                                                                }
                                                            }
                                                            Log.LogLine(Log.Lvl.INFO, "", Log.OutputType.FILE);
                                                        }

                                                        if (mm.StartsWith("http"))
                                                        {

                                                            // standard gettext from a website
                                                            if (cmsg.ScrubStrings.GrabEngine == "legacy")
                                                            {
                                                                textResult = oriGet.DownloadPages(urlSet, "index", cmsg.ScrubStrings, NewUrlIndexHeaderCollection, "i", cmsg.Allowed);
                                                            }
                                                            else
                                                            if (cmsg.ScrubStrings.GrabEngine == "httpclient")
                                                            {
                                                                var getTask = oriGet.DownloadPageAsync(urlSet, "index", cmsg.ScrubStrings, NewUrlIndexHeaderCollection, "i", cmsg.Allowed);
                                                                getTask.Wait();
                                                                textResult = getTask.Result;
                                                            }
                                                            else
                                                            if (cmsg.ScrubStrings.GrabEngine == "experimental")
                                                            {
                                                                var getTask = oriGet.DownloadPagesAsync(urlSet, "index", cmsg.ScrubStrings, NewUrlIndexHeaderCollection, "i", cmsg.Allowed);
                                                                getTask.Wait();
                                                                textResult = getTask.Result;
                                                            }
                                                        }
                                                        else
                                                        if (mm.StartsWith("ftp"))
                                                        { // download from ftp
                                                            textResult = PageDownloader.DownloadFtpPage(mm, cmsg, Config);
                                                        }
                                                        else
                                                        if (mm.StartsWith("file") | mm.StartsWith("//") | mm.StartsWith(@"\\"))
                                                        {  //v4.1.7 mm.StartsWith("\\\\") is UNC
                                                            textResult = PageDownloader.LoadLocalFile(Config.Sites[cmsg.Channel.Site].Folder, mm, cmsg.ScrubStrings, "i");
                                                        }
                                                        else
                                                        { // local file or direct-epg text
                                                            textResult = PageDownloader.RunExternalProgram(mm, "i"); // external call to site specific procedure
                                                        }
                                                    }

                                                    if (textResult == null)
                                                    {
                                                        textResult = "";
                                                    }

                                                    if (textResult == "")
                                                    {
                                                        if (!subPages)
                                                        {
                                                            yu = pages;
                                                        }
                                                        else
                                                        {
                                                            index = subPageMax;
                                                        }

                                                    }
                                                    // ============================
                                                    // grab subpages from webserver
                                                    if ((aha == 1) && cmsg.ScrubStrings.subPageComposerUsed)
                                                    {
                                                        issi.ApplyGlobalsAndVariables(textResult, cmsg.ScrubStrings);
                                                        cmsg.ScrubStrings.ParseSubPageFormat(issi);
                                                        subPageMax = cmsg.ScrubStrings.SubPageList.Length;  // v. 4.2.8 cleanup after subpage updates!
                                                    }

                                                    // ============================
                                                    // process index result

                                                    var ok = false;
                                                    if (subPages)
                                                    {
                                                        if (cmsg.ScrubStrings.SubPageFormatType != "list")
                                                        {
                                                            if (textResult != "")
                                                            {
                                                                if ((string.IsNullOrEmpty(stopString)) || (!textResult.Contains(stopString)))
                                                                {
                                                                    cc.Append(textResult);
                                                                    ok = true;
                                                                }
                                                                else
                                                                {
                                                                    textResult = "";
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (textResult != "")
                                                            {
                                                                cc.Append(textResult);
                                                                ok = true;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        cc.Append(textResult);
                                                        ok = true;
                                                    }
                                                    if (listChannel)
                                                    {
                                                        if (!ok) cc.Append(textResult);
                                                        if ((aha == subPageMax && yu == 0 && cc.Length != 0) || oriGet.Error) // ignore other pages when robots disallowed or unable to identify page
                                                        {
                                                            var ccc = new ElementProcessor(cmsg, false);
                                                            cc.Replace("|", "!??!");
                                                            if (!cmsg.ScrubStrings.KeepTabs)
                                                            { // v4.2.7 indexpage preserves tabs
                                                                cc.Replace('\t', ' ');
                                                            }
                                                            ccc.ApplyIndexValues(cc.ToString(), cmsg.ScrubStrings);
                                                            xmldd.SaveSiteChannels(ccc.IndexSiteChannel, ccc.IndexSiteId, cmsg, ProgramInfo.NameVersionAuthor);
                                                            gg = true;
                                                            yu = pages;
                                                        }
                                                    }
                                                    else if (!subPages && !ok)
                                                    {
                                                        cc.Append(textResult);
                                                    }
                                                    if (subPages && aha > 0)
                                                    {
                                                        oriGet.Error = false;  // ignore errors (robots.txt, etc)
                                                    }
                                                    aha++;
                                                    index++;
                                                }
                                                while (((textResult != "") && (aha <= subPageMax)));
                                                textResult = "";

                                                GC.Collect(); // clean up //v5.0.3
                                            }
                                        }

                                        if (gg)
                                        {
                                            Log.LogLine(Log.Lvl.CONSOLE, "", Log.OutputType.SCREEN);
                                            Log.LogLine(Log.Lvl.VERBOSE, "Channellist file " + segName + " created.", true, Log.OutputType.BOTH);
                                            continue;
                                        }

                                        try
                                        {
                                            cc.Replace("|", "!??!");
                                            if (!cmsg.ScrubStrings.KeepTabs)
                                            { // v4.2.7 
                                                cc.Replace('\t', ' ');
                                            }
                                            if ((cc.Length > 0) && (!oriGet.Error))
                                            {
                                                if (cmsg.ScrubStrings.KeepIndexPage == true)
                                                {
                                                    Config.Sites[cmsg.Channel.Site].IndexPage = cc.ToString();
                                                    // v4.3.1 Cache processed column position headers
                                                    if (cmsg.ScrubStrings.Operations.Count > 0)
                                                    {
                                                        var dda = issi.CombineSelections("urlindex", cmsg.ScrubStrings.Operations);
                                                        issi.RunScript(dda, "urlindex", false);
                                                    }
                                                    // v4.3.1
                                                }

                                                var res = ProcessIndexPage(cc.ToString(), cmsg, xmldd);
                                                if ((Config.Mode.Contains('v')) & res == true)
                                                {
                                                    Log.LogLine(Log.Lvl.VERBOSE, "Verifying result and performing remaining updates", true, Log.OutputType.BOTH);
                                                    mmsg.RefreshChannel(xmldd.XTarget, cmsg.Channel.XmltvId);
                                                    ProcessIndexPage(cc.ToString(), cmsg, xmldd);
                                                }
                                            }
                                            else
                                            if ((cc.Length == 0) || (oriGet.Error))
                                            {
                                                var messages = new LogMessageList();
                                                messages.LogLine(Log.Lvl.ERROR, "no index page data received from " + cmsg.Channel.XmltvId);
                                                messages.LogLine(Log.Lvl.ERROR, "unable to update channel, try again later");
                                                Totals.SiteIniSummaries[cmsg.Channel.Site].ChannelsInactive++;
                                                Totals.SiteIniSummaries[cmsg.Channel.Site].NoIndexPage = 1;
                                                throw new GrabbingException(messages);
                                            }
                                        }

                                        catch (Exception exc)
                                        {
                                            Log.LogLine(Log.Lvl.ERROR, "Unable to update channel " + cmsg.Channel.XmltvId, true, Log.OutputType.BOTH);

                                            if (exc.GetType().IsSubclassOf(typeof(InvalidSyntaxException)) || exc.GetType() == typeof(InvalidSyntaxException))
                                            {
                                                if (exc.GetType() == typeof(InvalidConfigException))
                                                {
                                                    (exc as InvalidConfigException).LogExceptionDetails(Log.Lvl.FATALERROR);
                                                }
                                                else
                                                if (exc.GetType() == typeof(InvalidSiteIniSyntaxException))
                                                {
                                                    (exc as InvalidSiteIniSyntaxException).LogExceptionDetails(Log.Lvl.FATALERROR);
                                                }
												else
													(exc as InvalidSyntaxException).LogExceptionDetails(Log.Lvl.FATALERROR);
											}

                                            else
                                            if (exc.GetType() == typeof(GrabbingException))
                                            {
                                                var ex = exc as GrabbingException;
                                                Log.LogLine(Log.Lvl.FATALERROR, "Generic syntax exception:", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.FATALERROR, "   message: ", true, Log.OutputType.BOTH);
                                                Log.LogMessages(ex.Messages, Log.OutputType.BOTH);
                                            }
                                            else
                                            {
                                                Log.LogLine(Log.Lvl.FATALERROR, "See log file for details", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.FATALERROR, "Exception.Message: " + exc.Message, true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.FATALERROR, "Exception.StackTrace: " + exc.StackTrace, true, Log.OutputType.BOTH);
                                                if (exc is OutOfMemoryException)
                                                {
                                                    Log.LogLine(Log.Lvl.ERROR, $"GC.GetTotalMemory {GC.GetTotalMemory(false) / 1024 / 1024}MB before collect", true, Log.OutputType.BOTH);
                                                    GC.Collect();
                                                    Log.LogLine(Log.Lvl.ERROR, $"GC.GetTotalMemory {GC.GetTotalMemory(false) / 1024 / 1024}MB after collect", true, Log.OutputType.BOTH);

                                                }
                                            }

                                            // for some error we can restore the previous version of the epg data
                                            try
                                            {
                                                if ((mmsg.XChannelsOriginal != null) && (mmsg.XChannelsOriginal.ContainsKey(cmsg.Channel.XmltvId)))
                                                {
                                                    var x_channel = mmsg.XChannelsOriginal[cmsg.Channel.XmltvId];
                                                    if (x_channel != null)
                                                    {
                                                        xmldd.ReplaceChannel(cmsg.Channel.XmltvId, x_channel);

                                                    }
                                                    Log.LogLine(Log.Lvl.VERBOSE, "Existing guide data restored!", true, Log.OutputType.BOTH);

                                                }
                                                else
                                                {
                                                    Log.LogLine(Log.Lvl.VERBOSE, "No guide data to restore", true, Log.OutputType.BOTH);
                                                }

                                            }
                                            catch (Exception exc2)
                                            {

                                                Log.LogLine(Log.Lvl.WARNING, "Attempt to restore existing guide data failed! - no data to restore", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.WARNING, "Exception: " + exc2, true, Log.OutputType.BOTH);
                                            }

                                            if (Config.Mode.Contains('d'))
                                            {
                                                xmldd.SaveDocumentWithSuffix("debug");
                                            }
                                            else
                                            if (!xmldd.SaveDocument())
                                            {
                                                Log.LogLine(Log.Lvl.ERROR, "     unable to write to " + Config.XmltvFile, true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.ERROR, "     file in use by other process? corrupt?", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.ERROR, "     channel update not saved", true, Log.OutputType.BOTH);
                                            }
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        //Channel is a combination of another channel

                                        if (cmsg.Offset == null)
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "channel " + cmsg.Channel.XmltvId + " same as -- " + cmsg.AsChannel, true, Log.OutputType.BOTH);
                                        }
                                        else
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "channel " + cmsg.Channel.XmltvId + " same as -- " + cmsg.AsChannel + " -- time offset " + cmsg.Offset + " hour(s)", true, Log.OutputType.BOTH);
                                        }

                                        ProcessSameAsChannel(cmsg, xmldd);
                                    }
                                }
                                else
                                {
                                    if ((fg == false) && (cmsg.ScrubStrings.Decryption_Fails == false))
                                    {
                                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                                        Log.LogLine(Log.Lvl.VERBOSE, string.Format("({3,4}/{4,-4}) {1} -- chan. (xmltv_id={0}) -- skipped --> mode {2}", cmsg.Channel.XmltvId, cmsg.Channel.Site.ToUpper(), modeTxt, dcn + 1, Config.TotalChannelCnt), true, Log.OutputType.BOTH); //v5.0.7
                                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                                    }
                                    else
                                    {
                                        if (cmsg.ScrubStrings.Decryption_Fails == true)
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                                            Log.LogLine(Log.Lvl.VERBOSE, string.Format("({3,4}/{4,-4}) {1} -- chan. (xmltv_id={0}) -- skipped --> encrypted SiteIni", cmsg.Channel.XmltvId, cmsg.Channel.Site.ToUpper(), modeTxt, dcn + 1, Config.TotalChannelCnt), true, Log.OutputType.BOTH);
                                            Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                                        }
                                    }
                                }

                                // each channel update, save progress made by then to be sure of validity EPG !
                                if (Config.Mode.Contains('d'))
                                {
                                    xmldd.SaveDocumentWithSuffix("debug");
                                }
                                else
                                if (!xmldd.SaveDocument())
                                {
                                    Log.LogLine(Log.Lvl.ERROR, "     unable to write to " + Config.XmltvFile, true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, "     file in use by other process? corrupt?", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, "     channel update not saved", true, Log.OutputType.BOTH);
                                }
                                dcn++;
                            }
                        }
                        //EPG data complete, so inform the user
                        Log.LogLine(Log.Lvl.INFO, "", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.INFO, System.Convert.ToString(xmldd.XTarget.SelectNodes("/tv/programme").Count) + " shows in " + System.Convert.ToString(xmldd.XTarget.SelectNodes("/tv/channel").Count) + " channels", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.INFO, System.Convert.ToString(Totals.NbrOfUpdates) + " updated shows", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.INFO, System.Convert.ToString(Totals.NbrOfNewShows) + " new shows added", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);

                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.HEADER, "no epg update requested!", true, Log.OutputType.BOTH);
                    }
                }
            }
            catch (Exception exc)
            {
                err = exc;
            }
            finally
            {
                var tsk = DateTime.Now.Subtract(jobStart);
                if (tsk.TotalMinutes < 1)
                {
                    Log.LogLine(Log.Lvl.HEADER, $"Job finished at {DateTime.Now.ToString()} done in {tsk:%s}s", true, Log.OutputType.BOTH);
                }
                else if (tsk.TotalHours < 1)
                {
                    Log.LogLine(Log.Lvl.HEADER, $"Job finished at {DateTime.Now.ToString()} done in {tsk:%m}m {tsk:%s}s", true, Log.OutputType.BOTH);
                }
                else
                {
                    Log.LogLine(Log.Lvl.HEADER, $"Job finished at {DateTime.Now.ToString()} done in {Math.Floor(tsk.TotalHours)}h {tsk:%m}m {tsk:%s}s", true, Log.OutputType.BOTH);
                }
                if (err != null)
                {
                    if (!err.Message.Contains("Cannot find timezone="))
                    {
                        Log.LogLine(Log.Lvl.FATALERROR, "\r\n" + err.Message, true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.FATALERROR, "\r\n" + err.StackTrace, true, Log.OutputType.BOTH);
                    }
                    throw err;
                }
            }
            ChannelSettings = Config.ChannelGroups[0].Settings;//first group

            if (Config.PostProcess[0] != null)
            {
                try
                {
                    var cko1 = new LocalDbRebuilder(Config.PostProcess);
                    PostProcessPending = false;
                }
                catch (Exception exc)
                {
                    Log.LogLine(Log.Lvl.FATALERROR, "\r\n" + exc.Message, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.FATALERROR, "\r\n" + exc.StackTrace, Log.OutputType.FILE);
                    throw;
                }
            }
            // end of process if not gui call

            // determine version: development builds are excluded from the stats
            var isSvn = false;
            var devel = "0";
            var allow = true;
            var stats = Assembly.GetExecutingAssembly().GetName().Version;
            if (stats.Revision < 1000 && stats.Revision != 0) // use today's revision number
            {
                isSvn = true;
            }

            if ((Config.Mode.Contains('#')))
            {
                allow = false;
            }
            if (isSvn == true) allow = false; // set devel to active

            if ((Config.Mode.Contains("##")))
            {
                devel = "1";
                allow = true;
            }
            double idle = 0;
            if (allow == true)
            {
                var bb = DateTime.Now;
                string exportText = "";
                string exportJson = "\"wgV1\":" + stats.Major
                                   + ",\"wgV2\":" + stats.Minor
                                   + ",\"wgV3\":" + stats.Build
                                   + ",\"wgV4\":" + stats.Revision;
                foreach (var kvp in Totals.SiteIniSummaries)
                {
                    var name = "\"siteini_name\":\"" + kvp.Key + "\"";
                    var inuse = "\"channels\":" + kvp.Value.ChannelsMax;
                    var inactive = "\"inactive\":" + kvp.Value.ChannelsInactive;
                    var version = "\"siteini_version\":" + kvp.Value.Version;
                    var typ = "\"devel\":" + devel;

                    exportText = exportText + "{" + exportJson + "," + name + "," + version + "," + inuse + "," + inactive + "," + typ + ",\"OS\":\"" + osVersion + "\",";
                    if ((kvp.Value.RobotsDisallow
                      + kvp.Value.CookieNotFound
                      + kvp.Value.NoIndexPage
                      + kvp.Value.NoShows
                      + kvp.Value.NoTitle
                      + kvp.Value.DateTimeError
                      + kvp.Value.RunTimeError) > 0)
                    {
                        var r1 = "";
                        if (kvp.Value.RobotsDisallow == 1)
                        {
                            var ai1 = "\"robots_dissallow\":" + kvp.Value.RobotsDisallow;
                            r1 = ai1 + ",";
                        }
                        var r2 = "";
                        if (kvp.Value.CookieNotFound == 1)
                        {
                            var ai2 = "\"cookie_not_found\":" + kvp.Value.CookieNotFound;
                            r2 = ai2 + ",";
                        }
                        var r3 = "";
                        if (kvp.Value.NoIndexPage == 1)
                        {
                            var ai3 = "\"no_indexpage\":" + kvp.Value.NoIndexPage;
                            r3 = ai3 + ",";
                        }
                        var r4 = "";
                        if (kvp.Value.NoShows == 1)
                        {
                            var ai4 = "\"no_shows\":" + kvp.Value.NoShows;
                            r4 = ai4 + ",";
                        }
                        var r5 = "";
                        if (kvp.Value.DateTimeError == 1)
                        {
                            var ai5 = "\"datetime_error\":" + kvp.Value.DateTimeError;
                            r5 = ai5 + ",";
                        }
                        var r6 = "";
                        if (kvp.Value.NoTitle == 1)
                        {
                            var ai6 = "\"no_title\":" + kvp.Value.NoTitle;
                            r6 = ai6 + ",";
                        }
                        var r7 = "";
                        if (kvp.Value.RunTimeError == 1)
                        {
                            var ai7 = "\"runtime_error\":" + kvp.Value.RunTimeError;
                            r7 = ai7 + ",";
                        }
                        var s = ("\"errors\":{" +r1  + r2 + r3 + r4 + r5 + r6 + r7).TrimEnd(',') + "}}";
                        exportText = exportText + s +",";
                    }
                    else
                    {
                        exportText = exportText.TrimEnd(',') + "},";
                    }
                }
                exportText = "data=[" + exportText.TrimEnd(',') + "]";
                var atc = new PageDownloader();
                idle = (DateTime.Now - bb).TotalSeconds;
            }
            if (!((Config.Mode.Contains('~')))) // if not suppress wait parameter
            {
                double c1d = 3;  // idle time of 3 seconds
                double c2tim = c1d - idle;
                if (c2tim < 0) c2tim = 0;
                Utils.Wait(c2tim);
            }
            return 0;
        }
        #endregion

        #region other methods

        //--------------------------------------------------------------------------------
        private static void ShowUsage()
        {
            Log.LogLine(Log.Lvl.HEADER, "LorveTro+Plus " + Version?.ToString(), true, Log.OutputType.BOTH);
            Log.LogLine(Log.Lvl.HEADER, "", true, Log.OutputType.BOTH);
            Log.LogLine(Log.Lvl.HEADER, "Usage: LorveTro+Plus [OPTIONS...] [CONFIG_FOLDER]", true, Log.OutputType.BOTH);
            Log.LogLine(Log.Lvl.HEADER, "OPTIONS:", true, Log.OutputType.BOTH);
            Log.LogLine(Log.Lvl.HEADER, "", true, Log.OutputType.BOTH);
            Log.LogLine(Log.Lvl.HEADER, "CONFIG_FOLDER:", true, Log.OutputType.BOTH);
            Log.LogLine(Log.Lvl.HEADER, "  This is the absolute path to the configuration folder.", true, Log.OutputType.BOTH);
            Log.LogLine(Log.Lvl.HEADER, "  The configuration folder must contain at least a LorveTro++.config.xml file.", true, Log.OutputType.BOTH);
            Log.LogLine(Log.Lvl.HEADER, "", true, Log.OutputType.BOTH);
        }

        /// <summary>
        /// Builds a collection of headers for provided index
        /// </summary>
        /// <param name="cmsg">Channel Message object</param>
        /// <param name="index">index DateIndex</param>
        /// <returns>Index based dictionary collection of headerarrays</returns>
        private static Dictionary<int, string[]> BuildIndexHeaders(SiteGrabber cmsg, int index)
        {
            var xb = cmsg.ScrubStrings.UrlIndexHeaders;  // get the settings headers   
            
            var ad = new List<string>();
            
            var xc = cmsg.UrlIndex[index];
            var subPages = (cmsg.ScrubStrings.PageFormat != null);  // v4.1.7 fixes earlier subpage construction

            var ba = cmsg.ScrubStrings.IsUrlIndexPostBack; // url_index.headers containing method=POST to PostBack url else GET to a virtual index url
            var fnd = false;  // v4.1.7 fixes earlier subpage construction

            var index_Headers = new Dictionary<int, string[]>(); //v5.0.1

            if (xb != null)
            {
                // check if headersets are required
                var hsc = 1;
                var headerCounter = 0;
                var of = 1;
                var cmsdd = new Dictionary<string, string>();
                
                foreach (var ss in xb)
                {
                    if (ss.StartsWith("="))
                    {
                        of++;  // headersetcounter to measure number of headsets
                        if (of > hsc)
                        {
                            hsc = of;
                        }
                        ad.Add(ss);  // header item
                        continue;
                    }
                    of = 1;
                    var uuy1 = ss.IndexOf('=');
                    if (ss.StartsWith("customheader="))
                    {
                        uuy1 = ss.Replace("customheader=", "customheader¿").IndexOf('=');
                    }

                    try
                    {
                        cmsdd.Add(ss.Substring(0, uuy1), "");  // sitespecific headers cache for those headers that have duplicates
                        ad.Add(ss);
                        headerCounter++;  // distinct headers
                    }
                    catch
                    {
                        // remove header(s) if already existing
                        for (var i = 0; i < ad.Count; i++)
                        {
                            if (ad[i].StartsWith(ss.Substring(0, uuy1)))
                            {
                                ad.RemoveAt(i);
                                while (ad.Count > i && ad[i].StartsWith("=")) // remove subsequent headersets
                                {
                                    ad.RemoveAt(i);
                                }
                            }
                        }
                        ad.Add(ss);
                    }
                }

                if (!subPages && !ba && !fnd)  // v4.1.7  postback_url also
                {
                    hsc = xc.Split('|').Length; // referenced urlindex is already expanded so each column indicates a headerset
                }
                else
                if (((ba | fnd) == true) & subPages == false)
                {
                    hsc = 2; // set at 2 as we're going to ignore any trailing dateformat columns
                }

                var TempHeaderList = new List<string>(hsc);  // for recombining single header sets
                var nextHeaderCounter = new Dictionary<string, List<string>>(headerCounter); //for recombining columns to single header
                 
                var hn = 0; // counter new headerset index
                string s1; // value for header from headerlist

                for (int i = 0; i < ad.Count; i++)
                {
                    s1 = "";
                    if (hn == hsc) // renew headerset
                    {
                        TempHeaderList = new List<string>(hsc);
                    }
                    var uuy = ad[i];
                    if (!uuy.StartsWith("=")) // mixed list of different headersets
                    {
                        var uuyk = uuy.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries); // split argument, if custom header the key includes its name
                        string key;

                        if (uuyk[0] == "customheader")
                        {
                            key = uuyk[0] + "=" + uuyk[1];
                            var v = Regex.Match(uuy, @"\A" + key + @"\s?=(.+)");
                            if (v.Success)
                            {
                                s1 = v.Groups[1].Value;
                            }
                        }
                        else
                        {
                            key = uuyk[0];
                            var v = Regex.Match(uuy, @"\A" + key + @"\s?=(.+)");
                            if (v.Success)
                            {
                                s1 = v.Groups[1].Value;
                            }
                        }
                        TempHeaderList.Add(s1);
                        nextHeaderCounter.Add(key, TempHeaderList); //refresh collection
                        hn = 1;
                        if (i < ad.Count - 1)
                        {
                            if (!ad[i + 1].StartsWith("="))
                            {
                                if (hn < hsc)
                                {
                                    do
                                    {
                                        TempHeaderList.Add(s1);
                                        hn++;
                                    }
                                    while (hn < hsc);
                                }
                            }
                        }
                        else
                        {
                            do
                            {
                                TempHeaderList.Add(s1);
                                hn++;
                            }
                            while (hn < hsc);
                        }
                    }
                    else // this ad[x] is a row separator 
                    {
                        if (hsc > 1 && i > 0)
                        {
                            if (ad[i] == "=-") // same as row before 
                            {
                                TempHeaderList.Add(ad[i - 1].Substring(1, ad[i - 1].Length - 1)); //exclude equal sign
                                hn++;
                                if (i < ad.Count - 1)
                                {
                                    if (!ad[i + 1].StartsWith("="))
                                    {
                                        if (hn < hsc)
                                        {
                                            TempHeaderList.Add(ad[i - 1].Substring(1, ad[i - 1].Length - 1));
                                            hn++;
                                        }
                                    }
                                }
                            }
                            else if (ad[i].StartsWith("="))  // duplicate previous headerline
                            {
                                TempHeaderList.Add(ad[i].Substring(1, ad[i].Length - 1));
                                hn++;
                                if (i < ad.Count - 1)
                                {
                                    if (!ad[i + 1].StartsWith("="))
                                    {
                                        if (hn < hsc)
                                        {
                                            do                                                                      // v4.2.1 special construct to allow mixed gaps in headers for urlpreload
                                            {
                                                TempHeaderList.Add(TempHeaderList[0]);
                                                hn++;
                                            }
                                            while (hn < hsc);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                for (int di = 0; di < hsc; di++)
                {
                    var h1 = 0;
                    var x = new string[headerCounter];
                    foreach (var kvp in nextHeaderCounter)
                    {
                        var sa = kvp.Key;
                        var sb = kvp.Value[di];
                        x[h1] = sa + "=" + sb;
                        h1++;
                    }
                    index_Headers.Add(di, x);
                }
            }
            else
            {
                if (xc != null)
                {
                    index_Headers.Add(0, null);
                }
            }

            return index_Headers;
        }

        private static void SyncChannelProgrammes(XmltvMerger mmsb, XmltvWriter xmlmmsh, string a)
        {
            // delete all programmes for a channel   // v4.2.8
            var xc = mmsb.XChannels[a];
            
            foreach (XmlNode xcm in new Isolator(xc.SelectNodes("/channel/programme")))
            {
                xcm.ParentNode.RemoveChild(xcm);
            }
            
            //add programs from the target tv/programme/, append them to the file
            
            foreach (XmlNode xce in xmlmmsh.XTarget.SelectNodes
                ("/tv/programme[@channel = \"" + a + "\"]"))
            {
                var xcx = xc.ImportNode(xce, true);
                xc.DocumentElement.AppendChild(xcx);
            }

            //update the xmldocument list
            mmsb.XChannels[a] = xc;
            
        }

        /// <summary>
        /// Keep the times of the previous show for the next one
        /// </summary>
        /// <param name="ml"></param>
        /// <param name="target"></param>
        public static void CopyPreviousShow(ElementProcessor ml, ElementProcessor target)
        {
            if (ml.Start != "")
            {
                target.PreviousStart = ml.Start;
                target.PreviousDuration = ml.Duration;
                target.PreviousStop = ml.Stop;
                target.CopyPreviousValues(ml);
            }
        }

        /// <summary>
        /// process mms and update the xmltv object
        /// </summary>
        /// <param name="mmr"></param>
        /// <param name="xmlmmsm"></param>
        /// <returns></returns>
        private static bool ProcessSameAsChannel(SiteGrabber mmr, XmltvWriter xmlmmsm)
        {
            // create transfer object for logging
            var logmms = new ChannelStats(mmr.XChannel, (ElementProcessor)null);

            // During program execution times accumulate, show relative figures when transfer is complete.

            if (Config.Mode.Contains('m'))
            {
                Timings.HandleCommand("Start");
            }

            if (mmr.Offset == null)
            {
                // Add diplay-name to channel
                var xplus = xmlmmsm.XTarget.DocumentElement.SelectSingleNode("/tv/channel[@id = \"" + mmr.AsChannel + "\"]");

                var nl = xplus.SelectNodes("display-name");

                var oldchild = nl[0];
                var lastdisplayname = nl[nl.Count - 1];
                var xmldisplayhulp = oldchild.Clone();
                xmldisplayhulp.InnerText = mmr.Channel.Name;

                xplus.InsertAfter(xmldisplayhulp, lastdisplayname);


                // Remove the combination channel element
                var xe = xmlmmsm.XTarget.DocumentElement.SelectSingleNode("/tv");
                var xf = xmlmmsm.XTarget.DocumentElement.SelectSingleNode("/tv/channel[@id = \"" + mmr.Channel.XmltvId + "\"]");

                xe.RemoveChild(xf); // delete combinationchannel
            }
            else // Channel combination is defined with offset hours
            {

                //update the file directly

                // delete all programmes for a channel 
                xmlmmsm.RemoveChannelProgrammes(mmr.Channel.XmltvId);

                //add programs from the target tv/programme/, append them to the file
                var ex = xmlmmsm.XTarget.SelectNodes("/tv/programme[@channel = \"" + mmr.AsChannel + "\"]");
                XmlNode exa;
                var extra = "";

                for (var wq = 0; wq < ex.Count; wq++)
                {                           
                    // Import the old node and give it the new tag

                    exa = ex[wq].Clone();
                    // Make distinction between Summer and Wintertime
                   
                    var start = exa.Attributes["start"].Value;
                    if (start.Contains(' '))
                    {
                        extra = " " + start.Split(' ')[1];
                    }
                    var starttime = Utils.ConvertToTime(start);
                    starttime = starttime.AddHours(double.Parse(mmr.Offset));

                    var stop = exa.Attributes["stop"].Value;                    
                    var stoptime = Utils.ConvertToTime(stop);
                    stoptime = stoptime.AddHours(double.Parse(mmr.Offset));

                    start = starttime.ToString("yyyyMMddHHmmss") + extra;
                    stop = stoptime.ToString("yyyyMMddHHmmss") + extra;

                    exa.Attributes["start"].Value = start;
                    exa.Attributes["stop"].Value = stop;
                    exa.Attributes["channel"].Value = mmr.Channel.XmltvId;

                    xmlmmsm.InsertProgramme(exa); // append to channel data (id="xmltvid")

                    logmms.Changed++;
                    logmms.Shows++;

                    Log.LogRaw(Log.Lvl.VERBOSE, ".", Log.OutputType.SCREEN);
                }
            }

            if (Config.Mode.Contains('m'))
            {
                Timings.HandleCommand("Stop");
            }

            //Log logmms for new channel
            LogChannelSummary(logmms, "   Summary for update of       ", Timings.TimeSpanPerUpdate);

            return true;

        }

        /// <summary>
        /// analyse show and program them into the xmltv file
        /// </summary>
        /// <param name="xmlmsga"></param>
        /// <param name="cmsgb"></param>
        /// <param name="xmlmmsc"></param>
        /// <returns></returns>
        private static bool ProcessIndexPage(string xmlmsga, SiteGrabber cmsgb, XmltvWriter xmlmmsc)
        {
            GC.Collect();

            var mmsd = new PageDownloader(cmsgb);
            var mmse = new ElementProcessor(cmsgb, false);
            mmse.ApplyDateAndLogo(xmlmsga, cmsgb.ScrubStrings);


            var ivj = DateTime.UtcNow; // v5.2.0 in preparation of Grabber v2.0.0

            var idx = ivj.Add(-cmsgb.ScrubStrings.Offset);
            var mmsg = new ElementProcessor.DateTimeParser(idx.Date, cmsgb);

            var robotsChecked = false;

            var xchn = cmsgb.XChannel.DocumentElement.Attributes["id"].Value;
            var mmsi = new ChannelStats(cmsgb.XChannel, mmse);
            var yey = mmse.SplitIndexShows(xmlmsga, cmsgb.ScrubStrings);


            // showlist not empty
            if (yey != null)
            {
                var hgyhgt = ChannelSettings.TimeOneShowOnly;

                var o = 0;
                if (cmsgb.ScrubStrings.FirstShow != -1)
                {
                    o = cmsgb.ScrubStrings.FirstShow;
                }

                // Add declarations for single and double shows
                var mmst = new ProgrammeData();
                var mmsu = new ProgrammeData();

                // check each show in the list
                for (var mu = o; mu < yey.Length; mu++)
                {

                    mmse.DebugIndex = mu; // v4.2.1 introduced for loop of indexpage

                    //init new show, and inherit from settings of next show
                    mmsu = mmst;
                    mmst = new ProgrammeData();
                    CopyPreviousShow(mmse, mmse);

                    //add defaultlanguage
                    if (cmsgb.ScrubStrings.LangOverrule != null)
                    {
                        mmst.Programme.DefaultLang = cmsgb.ScrubStrings.LangOverrule;
                    }
                    else if (cmsgb.ScrubStrings.SiteIniCultureInfo != null)
                    {
                        mmst.Programme.DefaultLang = cmsgb.ScrubStrings.SiteIniCultureInfo.TwoLetterISOLanguageName;
                    }
                    else
                    {
                        mmst.Programme.DefaultLang = "en";
                    }

                    mmst.RatingSystem = cmsgb.ScrubStrings.RatingSystem;
                    mmst.EpisodeNumSystem = cmsgb.ScrubStrings.EpisodeNumSystem;
                    mmst.SubtitlesType = cmsgb.ScrubStrings.SubtitlesType;

                    var str = "";
                    var _timeFound = false;


                    var cia = yey[mu];

                    mmse.LoadIndex(cia, cmsgb.ScrubStrings, false);


                    if (mmse.Start != "" && (!cmsgb.ScrubStrings.TimesFromDetail))
                    {

                        mmsg.ParseShowTimes(mu, yey, mmse, cmsgb, mmsi);

                        if (mmsg.Last)
                        {
                            mu = yey.Length; // end de for-loop
                        }
                        else
                        {
                            mu = mmsg.Occurrence; // v4.2.1
                        }

                    }

                    // logging start show 
                    var ddyd = mmsg.LogStart;

                    // fill date with updated value

                    idx = mmsg.Date;

                    // date of the current show, used for the channel period
                    var bri = idx.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);

                    // crap detect, als je enkel zonder time in mmsg.Start een gat kan vullen, en hebt een lege time, vul deze time dan in

                    var has = mmsg.Crap;
                    str = mmsg.StrCrap;
                    var shd = "";
                    var uar = "";
                    var shj = "";

                    //handle override-timespan from ***.config.xml channel section
                    if (cmsgb.Period != "")
                    {

                        var periodStart = DateTime.Parse(bri + " " + cmsgb.Period.Split('-')[0].Trim(), CultureInfo.CurrentCulture);
                        var periodStop = DateTime.Parse(bri + " " + cmsgb.Period.Split('-')[1].Trim(), CultureInfo.CurrentCulture);
                        if (periodStop <= periodStart)
                        {
                            periodStop = periodStop.AddDays(1);
                        }


                        //check overspannings

                        if (!(mmsg.Start >= periodStart) || !(mmsg.Stop <= periodStop))
                        {
                            has = true;
                            str = "; not within requested channel period";
                        }
                        if (mmsg.Start < periodStart && mmsg.Stop > periodStart)
                        {
                            mmsg.Start = periodStart;
                            has = false;
                            shd = "WARNING : show starts before " + periodStart.ToString("t") + "!! ";
                            Log.LogLine(Log.Lvl.INFO, "   start time before requested period start (" + periodStart.ToString("t") + "), start time adapted", true, Log.OutputType.BOTH);
                        }
                        if (mmsg.Start < periodStop && mmsg.Stop > periodStop)
                        {
                            mmsg.Stop = periodStop;
                            has = false;
                            shd = "WARNING : show ends after " + periodStop.ToString("t") + "!! ";
                            Log.LogLine(Log.Lvl.INFO, "   stop time after requested period end (" + periodStop.ToString("t") + "), stop time adapted", true, Log.OutputType.BOTH);
                        }
                    }

                    //showonlymode handling
                    if (DateTime.MinValue != hgyhgt)
                    {
                        var mmd = mmsg.Stop - mmsg.Start;
                        var mmc = hgyhgt - mmsg.Start;
                        if (mmc < TimeSpan.FromTicks(0))
                        {
                            hgyhgt = hgyhgt.Add(TimeSpan.FromDays(1));
                            mmc += TimeSpan.FromDays(1);
                        }
                        // if not in range ignore show
                        if (mmc > mmd)
                        {
                            has = true;
                            str = "show starting at " + mmsg.Start + ",  one-show-only mode!";
                        }
                        else
                        {
                            _timeFound = true;
                        }
                    }

                    var shm = mmse.Index.title;
                    if (shm == "")
                    {
                        has = true;
                        mmsi.Crap++;
                        str = "show without a title at " + ddyd;
                        Totals.SiteIniSummaries[cmsgb.Channel.Site].NoTitle = 1;
                    }

                    // Exclude/include check for unwanted showtitles
                    if (cmsgb.Excludes != null)
                    {
                        foreach (var t in cmsgb.Excludes)
                        {
                            if (shm.ToLower().Contains(t.ToLower()))
                            {
                                has = true;
                                mmsi.Crap++;
                                str = "; showtitle contains " + t;
                            }
                        }
                    }

                    // each showtitle needs to contain an includeword !!, otherwise ignored ( includes valid for whole channel, not overrulable )
                    if (cmsgb.Includes != null)
                    {
                        foreach (var t in cmsgb.Includes)
                        {
                            if (!shm.ToLower().Contains(t.ToLower()))
                            {
                                has = true;
                                mmsi.Crap++;
                                str = "; showtitle doesn't contain " + t;
                            }
                        }
                    }

                    //temp overrulle settings for noskip parameter per program, noskip by paramater default off

                    bool noskip;
                    TimeSpan hourskip, minuteskip;
                    if (cmsgb.ScrubStrings.SkipOverrule)
                    {
                        noskip = cmsgb.ScrubStrings.NoSkip;
                        hourskip = cmsgb.ScrubStrings.HourSkip;
                        minuteskip = cmsgb.ScrubStrings.MinuteSkip;
                    }
                    else
                    {
                        noskip = Config.NoSkip;
                        hourskip = Config.HourSkip;
                        minuteskip = Config.MinuteSkip;
                    }

                    // disable skip of shows check in case of 'nogrp' setting
                    if (!noskip)
                    {

                        // detect shows shorter than minuteskip
                        if (minuteskip != TimeSpan.FromMinutes(0) && (mmsg.Stop - mmsg.Start) <= minuteskip) //v4.3.4 can't be zero. it simply isn't !!
                        {
                            if (!has)
                            {
                                has = true;
                                mmsi.Crap++;
                                str = "show shorter than " + minuteskip.Minutes + " minute(s) at " + ddyd + " title " + shm;
                            }
                        }

                        // detect shows longer than hourskip
                        if ((mmsg.Stop - mmsg.Start) >= hourskip)
                        {
                            has = true;
                            mmsi.Crap++;
                            str = "show longer than " + hourskip.Hours + " hour(s) at " + ddyd + " title " + shm;
                        }
                    }

                    mmsg.Start = DateTime.SpecifyKind(mmsg.Start, DateTimeKind.Local);
                    mmsg.Stop = DateTime.SpecifyKind(mmsg.Stop, DateTimeKind.Local);

                    if (has == false)
                    {
                        //some platforms refuse invalid times
                        var stopInTransition = cmsgb.ScrubStrings.Zone.InTransition(mmsg.Stop);
                        var startInTransition = cmsgb.ScrubStrings.Zone.InTransition(mmsg.Start);
                        if (stopInTransition && !startInTransition)
                        {
                            //set to one minute before the transition
                            var t = cmsgb.ScrubStrings.Zone.GetOffsets(mmsg.Stop);
                            if (cmsgb.ScrubStrings.Zone.IsDst(mmsg.Stop))
                            {
                                //works because dtmsg.Stop is a rule-generated time and not a literal
                                mmsg.Stop = t.CutoverDate.AddMinutes(-1);
                                Log.LogLine(Log.Lvl.INFO, "Stop time " + shj + " is not valid in Daylight Saving Time!", true, Log.OutputType.BOTH);
                                Log.LogLine(Log.Lvl.INFO, "changed to last valid time " + mmsg.Stop.ToString("dd/MM/yyyy HH:mm"), true, Log.OutputType.BOTH);
                                mmse.Index.description += "-- Changed stoptime! -- ";
                            }
                        }
                        if (startInTransition)
                        {
                            if (!stopInTransition)
                            {
                                //set to the first valid time after the transition
                                var t = cmsgb.ScrubStrings.Zone.GetOffsets(mmsg.Start);
                                if (cmsgb.ScrubStrings.Zone.IsDst(mmsg.Start))
                                {
                                    mmsg.Start = t.CutoverDate.Add(t.DstOffset);
                                    Log.LogLine(Log.Lvl.INFO, "Start time " + uar + " is not valid in Daylight Saving Time!", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "changed to next valid time " + mmsg.Start.ToString("dd/MM/yyyy HH:mm"), true, Log.OutputType.BOTH);
                                    mmse.Index.description += "-- Changed starttime! -- ";
                                }
                            }
                            else
                            {
                                //Impossible time.
                                has = true;
                                str = "a show scheduled in the DayLight Saving Time transition period\n      invalid start at " + mmsg.Start +
                                      " and stop at " + mmsg.Stop;
                            }
                        }
                    }

                    if (has == true)
                    {
                        //  Skippable programs
                        if (str != "")
                        {
                            Log.LogLine(Log.Lvl.INFO, "   skipped " + str, true, Log.OutputType.BOTH);
                        }
                    }
                    else
                    {

                        // Add posibility to switch off local time output by commandline !!
                        DateTime mmia;
                        var flag = true; // default states a local time channel typing
                        foreach (var e in Config.Mode.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (e == "f") flag = false;
                        }

                        //if we don't know any offset, don't apply it and rebase UTC time to correct the listing.
                        if (cmsgb.ScrubStrings.TimeOffsetDst == cmsgb.ScrubStrings.TimeOffsetStd)
                        {
                            flag = false;
                        }


                        if (flag)
                        {
                            if (!cmsgb.cancelled)
                            {
                                // detect shows in 'Winter Period', and set afterwards flag
                                var _summerTime = cmsgb.ScrubStrings.Zone.IsDst(mmsg.Start);
                                if (_summerTime)
                                {
                                    uar = mmsg.Start.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetDst;
                                }
                                else
                                {
                                    uar = mmsg.Start.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetStd;
                                }
                                if (_summerTime != cmsgb.ScrubStrings.Dst)
                                {
                                    cmsgb.ScrubStrings.Dst = _summerTime;
                                    cmsgb.cancelled = true; // local time output switch
                                    cmsgb.lastError = uar.Substring(14, uar.Length - 14);

                                    Log.LogLine(Log.Lvl.INFO, "coming 'Day-Light-Saving-Time' change!", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "time-offset change for all shows after starttime " + uar, true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "starting with show : " + shm + " at local time " + mmsg.Start.ToString("dd/MM/yyyy HH:mm"), true, Log.OutputType.BOTH);
                                }



                                _summerTime = cmsgb.ScrubStrings.Zone.IsDst(mmsg.Stop);
                                if (_summerTime)
                                { // uur+0200
                                    shj = mmsg.Stop.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetDst;
                                }
                                else
                                { // uur+0100
                                    shj = mmsg.Stop.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetStd;
                                }
                                if (_summerTime != cmsgb.ScrubStrings.Dst)
                                {
                                    cmsgb.ScrubStrings.Dst = _summerTime;
                                    cmsgb.cancelled = true; // local time output switch
                                    cmsgb.lastError = shj.Substring(14, shj.Length - 14);

                                  
                                    Log.LogLine(Log.Lvl.INFO, "coming 'Day-Light-Saving-Time' change!", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "time-offset change for all shows after stoptime " + shj, true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "starting with show : " + shm + " at local time " + mmsg.Stop.ToString("dd/MM/yyyy HH:mm"), true, Log.OutputType.BOTH);
                                }
                            }
                            else
                            {
                                // use fixed summertime flag 
                                uar = mmsg.Start.ToString("yyyyMMddHHmmss") + cmsgb.lastError; //"+0200" or "+0100"
                                shj = mmsg.Stop.ToString("yyyyMMddHHmmss") + cmsgb.lastError;
                            }
                        }
                        else
                        {
                            uar = mmsg.Start.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetUtc;
                            shj = mmsg.Stop.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetUtc;
                        }

                        if (cmsgb.ScrubStrings.IndexStart != null && cmsgb.ScrubStrings.IndexStart[0].Contains("debug"))
                        {
                            Log.LogLine(Log.Lvl.INFO, "xmltv starttime string:\n" + uar, true, Log.OutputType.BOTH);
                        }
                        if (cmsgb.ScrubStrings.IndexStop != null && cmsgb.ScrubStrings.IndexStop[0].Contains("debug"))
                        {
                            Log.LogLine(Log.Lvl.INFO, "xmltv stoptime string:\n" + shj, true, Log.OutputType.BOTH);
                        }


                        // If show isn't new look for show to correct of overlap!!
                        // each time a show is inserted/corrected check the combination channels too for the same show

                        var _found = false;

                        var abb = "s"; // used to reporting on the log, 2 programs on the same start-stop time

                        // look for previos found show at <<x>> time-slot

                        XmlNodeList x4s = null;


                        if (!cmsgb.ScrubStrings.NoStartinIndex)
                        {
                            if (!cmsgb.ScrubStrings.HasDetailStop)
                            {
                                x4s = cmsgb.XChannel.SelectNodes("/channel/programme[@start = \"" + uar + "\" and @stop = \"" + shj + "\"]");
                            }
                            else
                            {
                                if (cmsgb.ScrubStrings != null)
                                {
                                    x4s = cmsgb.XChannel.SelectNodes("/channel/programme[@start = \"" + uar + "\"]");
                                }
                            }
                        }
                        else
                        {
                            if (cmsgb.ScrubStrings.TimesFromDetail)
                            {
                                var m = "";
                                x4s = cmsgb.XChannel.SelectNodes("/channel/programme[@start = \"" + m + "\"]");
                                // Not possible to match on start & stop time; just match on title !!
                            }
                        }

                        if (x4s != null && x4s.Count >= 1)
                        {
                            var matchlevel = 0f;
                            var a0u = "";
                            var deflang = cmsgb.ScrubStrings.SiteIniCultureInfo.TwoLetterISOLanguageName;

                            if (x4s.Count > 1)
                            {
                                Log.LogLine(Log.Lvl.INFO, "multiple entry of a show at " + uar, true, Log.OutputType.BOTH);
                                for (int ab = 0; ab < x4s.Count; ab++)
                                {
                                    a0u = x4s[ab].SelectSingleNode("title[@lang = '" + deflang + "']").InnerText;
                                    var a9s = Utils.TitleMatchLev(a0u, shm);
                                    if (a9s > matchlevel)
                                    {
                                        if (ab > 0)
                                        {
                                            xmlmmsc.RemoveProgramme(x4s[ab - 1]); // delete previously found show
                                        }
                                        matchlevel = a9s;
                                    }
                                    else
                                    {
                                        xmlmmsc.RemoveProgramme(x4s[ab]);
                                    }
                                }
                            }

                            try
                            {
                                a0u = x4s[0].SelectSingleNode("title[@lang = \"" + deflang + "\"]").InnerText;
                            }
                            catch
                            {
                                if (x4s[0].SelectSingleNode("title") != null)
                                {
                                    a0u = x4s[0].SelectSingleNode("title").InnerText;
                                }
                            }

                            a0u = a0u.Split(':')[0];
                            shm = shm.Split(':')[0];

                            if (a0u.Contains("(?)") || a0u.Contains("(!)")) // v5.2.5 added special char to findshow at correct time
                            {
                                
                                _timeFound = true;
                            }
                            if (shm.Contains("(?)") || shm.Contains("(!)"))
                            {
                                _timeFound = true;
                            }

                            var fk = new List<string>() { "lang" };
                            Utils.ParseElementAttributes(a0u, fk, out a0u, out var _);
                            Utils.ParseElementAttributes(shm, fk, out shm, out var _);

                            matchlevel = Utils.TitleMatchLev(a0u, shm);
                            if (matchlevel >= cmsgb.ScrubStrings.TitleMatch) // Processing logic changed v4.1.8
                            {
                                _found = true;
                            }

                        }

                        if (!_found || _timeFound)
                        {
                            if (Config.Mode.Contains('m'))
                            {
                                Timings.HandleCommand("Start");
                            }

                            var fgj = mmse.UrlShowPreload; //v4.3.1 site urlshowpreload setting/expansion
                            var sht = mmse.UrlShow;     // get urlshow from header info
                            string[] hulp;
                            if (fgj != "")
                            {
                                hulp = new string[] { fgj, sht };
                            }
                            else
                            {
                                hulp = new string[] { sht };
                            }
                            var mxcb = mmse.IndexUrlSub; // v4.3 site urlshow sub setting, comma delimited.


                            if (mmsi.LatestTo != mmsi.EarliestFrom && mmsg.Start < mmsi.LatestTo && mmsg.Stop > mmsi.EarliestFrom)
                            {
                                // any shows overlapping ? 
                                var x4 = cmsgb.XChannel.SelectNodes("/channel/programme[substring(@start,1,12) < \"" + shj.Substring(0, 12) + "\" and substring(@stop,1,12) > \"" + uar.Substring(0, 12) + "\"]");
                                if (x4.Count > 0)
                                {
                                    // show overlap !! -> remove overlapping shows !! 

                                    abb = "c"; // only show processed => CHANGED
                                    mmsi.Shows = mmsi.Shows - x4.Count + 1;
                                    mmsi.Changed++;
                                    Totals.NbrOfUpdates++;
                                    /*

                                                show times dtmsg.Start and dtmsg.Stop

                                                1. |--------|         2.  |--------|
                                                      |--------|             |-------------------|

                                                3.        |------|         4.      |------|

                                                5.      |------|         6.         |------|

                                                7.       |-----|        8.     |-----------------|

                                            */

                                    // remove and expand remaining shows !!
                                    int loc2 = 0;
                                    foreach (XmlNode xmla in x4)
                                    {

                                        var durat = ((XmlNode)xmla.Attributes["start"]).InnerText;
                                        var stop = ((XmlNode)xmla.Attributes["stop"]).InnerText;
                                        var dur6 = Utils.ConvertToTime(durat);
                                        var stop6 = Utils.ConvertToTime(stop);
                                        var title6 = xmla["title"].InnerText;

                                        if (!cmsgb.Channel.IsCombiChannel) // v4.2.4 certain channels don't like the removal of (long) programs spanning a long period
                                        {
                                            mmst.Replaces[loc2] = "Replaces ----- start = " + Utils.ConvertToTime(durat, false, cmsgb.ScrubStrings.Zone) + " stop = " + Utils.ConvertToTime(stop, false, cmsgb.ScrubStrings.Zone) + " title = " + title6;
                                        }
                                        else
                                        {
                                            if (stop6 <= mmsg.Stop && dur6 >= mmsg.Start)  // within bounds. new overrules old. (1 and 3 in drawing)
                                            {
                                                xmlmmsc.RemoveProgramme(x4[loc2]); // takes care of dependant combo channels too
                                                mmst.Replaces[loc2] = "Replaces ----- start = " + Utils.ConvertToTime(durat, false, cmsgb.ScrubStrings.Zone) + " stop = " + Utils.ConvertToTime(stop, false, cmsgb.ScrubStrings.Zone) + " title = " + title6;
                                            }
                                            else
                                            if (stop6 > mmsg.Start && dur6 < mmsg.Start) // overlap before. old overrules new => old end = new start. (2 and 4 in drawing)
                                            {
                                                xmlmmsc.UpdateProgrammeTimes(xmla, "stop", uar);
                                                mmst.Replaces[loc2] = "";
                                            }
                                            else
                                            if ((dur6 < mmsg.Stop && stop6 > mmsg.Stop)) // overlap after. new overrules old => new stop = old start. (5 and 8 in drawing)
                                            {
                                                xmlmmsc.UpdateProgrammeTimes(xmla, "start", shj);

                                                mmst.Replaces[loc2] = "";
                                                ((XmlNode)xmla.Attributes["start"]).Value = shj;
                                            }
                                            else
                                            if (((dur6 < mmsg.PrevStart && stop6 > mmsg.Stop))) // current show is matched to the end, while overlapping closes a gap. (8 in drawing)
                                            {
                                                mmst.Replaces[loc2] = "";
                                            }
                                        }
                                        loc2++;
                                    }

                                    //own channel update
                                    if (!cmsgb.Channel.IsCombiChannel)
                                    {
                                        foreach (XmlNode xmla in x4)
                                        {
                                            xmlmmsc.RemoveProgramme(xmla);
                                        }
                                    }
                                }
                                else if (x4.Count == 0)
                                {
                                    // show within limits but no overlaps
                                    abb = "g"; // gab is set 
                                    var x4a = cmsgb.XChannel.SelectNodes("//repairs/repair");
                                    if (x4a.Count > 0)
                                    {
                                        foreach (XmlNode xma in x4a)
                                        {
                                            var x4s2 = Int64.Parse(((XmlNode)xma.Attributes["start"]).Value);
                                            var x4s3 = Int64.Parse(((XmlNode)xma.Attributes["stop"]).Value);

                                            if (Int64.Parse(uar.Substring(0, 12)) >= x4s2 && Int64.Parse(shj.Substring(0, 12)) <= x4s3)
                                            {
                                                abb = "r";   // found in repairlist abb = repair
                                            }
                                        }

                                    }

                                    // one can calculated the stoptime from the starttime of the next show
                                    var xmlh = cmsgb.XChannel.SelectSingleNode("/channel/programme[substring(@start,1,12) >= \"" + shj.Substring(0, 12) + "\"]"); // alway at least one found 

                                    var mmsc = Utils.ConvertToTime(xmlh.Attributes["start"].InnerText, false, cmsgb.ScrubStrings.Zone);
                                    var x4t1b = mmsc.ToString();
                                    mmsc = Utils.ConvertToTime(xmlh.Attributes["stop"].InnerText, false, cmsgb.ScrubStrings.Zone);
                                    var x4t2b = mmsc.ToString();
                                    var x4ts = xmlh["title"].InnerText;
                                    mmst.Replaces[0] = "Added before - start = " + x4t1b + " stop = " + x4t2b + " title = " + x4ts;
                                    Totals.NbrOfUpdates++; // add for general summary too !
                                    mmsi.Gabs++;
                                    mmsi.Shows++;
                                }

                            }
                            else
                            {

                                if (cmsgb.ScrubStrings.Start != null)
                                {
                                    if (mu > 0)
                                    {
                                        mmsi.Added2Begin++;
                                        Totals.NbrOfNewShows++;
                                        mmsi.Shows++;
                                    }
                                }
                                else
                                {

                                    if (mmsg.Start >= mmsi.LatestTo)
                                    {
                                        mmsi.Added2End++;
                                    }

                                    if (mmsg.Stop <= mmsi.EarliestFrom)
                                    {
                                        mmsi.Added2Begin++;
                                    }
                                    // No overlaps found => show added for proper timeframe
                                    Totals.NbrOfNewShows++;
                                    mmsi.Shows++;

                                }
                                abb = "n"; // new show is      -> NEW

                            }

                            //indien forced show update
                            if (_timeFound) abb = "r";

                            // transfer values to channel data
                            mmst.Programme.Channel = xchn;     
                            mmst.Type = abb; // property used in reporting !!

                            // should we grab the detail info for show ?
                            var grabDetail = true;
                            if (cmsgb.ScrubStrings.IndexPageOnly || sht == "")
                            {
                                grabDetail = false; //v4.1.3 // successfull indexpage with empty detail url
                            }

                            if (Config.License.Benefits.Index_Only)
                            {
                                grabDetail = false;
                            }

                            // (OOB) detail grabbing : use settings if found, otherwise defaults.
                            if (grabDetail)
                            {
                                string str1 = null; // showdetail page
                                var str2 = "";
                                // check showdelay
                                var showTimeDelay = ChannelSettings.ShowDelay;
                                if (cmsgb.ScrubStrings.ShowDelay != 0)
                                { showTimeDelay = cmsgb.ScrubStrings.ShowDelay; }
                                if (Config.License.Benefits.Delay_Show > showTimeDelay)
                                {
                                    showTimeDelay = Config.License.Benefits.Delay_Show;
                                }
                                Utils.Wait(showTimeDelay);

                                // block site in case of a robots.txt block : cache test result for site : 
                                if ((!Config.Mode.Contains("!")) && (!robotsChecked) && (cmsgb.Allowed) && (sht.StartsWith("http")) && (!sht.Contains("http://localhost")))
                                {
                                    cmsgb.Allowed = cmsgb.ScrubStrings.IsAllowedByRobots(sht, ChannelSettings);
                                    if (mxcb != "" && cmsgb.Allowed)
                                    {
                                        cmsgb.Allowed = cmsgb.ScrubStrings.IsAllowedByRobots(mxcb, ChannelSettings);
                                    }
                                    robotsChecked = true;
                                    if (!cmsgb.Allowed)
                                    { // v4.1.7 suppress multiple messages for robots.txt restrictions
                                        Log.LogLine(Log.Lvl.WARNING, "", true, Log.OutputType.BOTH);
                                        Log.LogLine(Log.Lvl.WARNING, "  !! -- WARNING : " + cmsgb.Channel.Site + " doesn't allow epg grabbing !!", true, Log.OutputType.BOTH);
                                        Log.LogLine(Log.Lvl.WARNING, "it is advised to disable this channel / site from your channel list", true, Log.OutputType.BOTH);
                                        Log.LogLine(Log.Lvl.WARNING, "", true, Log.OutputType.BOTH);
                                        Totals.SiteIniSummaries[cmsgb.Channel.Site].RobotsDisallow = 1;
                                    }
                                }


                                // get http data from the web site, using provided encoding. build url_showpreload header collection

                                var ee = new Dictionary<int, string[]>();
                                var ef = 0;



                                string[] aab = null;
                                if (cmsgb.ScrubStrings.ShowUrlPreloadHeaders != null)
                                {
                                    // grab shows
                                    ef = 1;
                                    aab = new string[(cmsgb.ScrubStrings.ShowUrlPreloadHeaders.Length)];


                                    var debugmode = false;
                                    if (cmsgb.ScrubStrings.ShowUrlPreload != null)
                                    {
                                        if (cmsgb.ScrubStrings.ShowUrlPreload[0].Contains("debug"))
                                        {
                                            debugmode = true;
                                        }
                                    }
                                    foreach (var element in cmsgb.ScrubStrings.Operations.Values)
                                    {
                                        if (element.StartsWith("index_urlshow_preload") && (element.Contains("(debug")))
                                        {
                                            debugmode = true;
                                            break;
                                        }
                                    }

                                    for (int di = 0; di < cmsgb.ScrubStrings.ShowUrlPreloadHeaders.Length; di++)
                                    {
                                        var header = cmsgb.ScrubStrings.ShowUrlPreloadHeaders[di];
                                        if (header.StartsWith("postdata=") && cmsgb.UrlShowPreloadPostData != null)
                                        { // override standard postdata headerpost if youre not using overruleheaderpost
                                            header = cmsgb.UrlShowPreloadPostData;
                                        }

                                        var lgh = false;
                                        foreach (var element in cmsgb.Globals.GetType().GetProperties())
                                        {
                                            if (header.Contains("'global_" + element.Name + "'"))
                                            {
                                                lgh = true;
                                                break;
                                            }
                                        }

                                        if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'temp") | header.Contains("'config_credentials") | lgh == true)
                                        {

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, "index_urlshow_preload.header:", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                            }

                                            // keep in main string builder //v4.3.1
                                            header = mmse.ResolveTemplate(header, false);

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                            }
                                        }

                                        aab[di] = header;
                                    }

                                    ee.Add(0, aab);
                                }


                                // build detail headers array from url_showheaders
                                string[] aaa = null;
                                if (cmsgb.ScrubStrings.ShowUrlHeaders != null)
                                {
                                    aaa = new string[(cmsgb.ScrubStrings.ShowUrlHeaders.Length)];

                                    var debugmode = false;
                                    if (cmsgb.ScrubStrings.ShowUrl != null)
                                    {
                                        if (cmsgb.ScrubStrings.ShowUrl[0].Contains("debug"))
                                        {
                                            debugmode = true;
                                        }
                                    }
                                    foreach (var element in cmsgb.ScrubStrings.Operations.Values)
                                    {
                                        if (element.StartsWith("index_urlshow") && !element.StartsWith("index_urlshow_preload") && (element.Contains("(debug")))
                                        {
                                            debugmode = true;
                                            break;
                                        }
                                    }

                                    for (int di = 0; di < cmsgb.ScrubStrings.ShowUrlHeaders.Length; di++)
                                    {
                                        var header = cmsgb.ScrubStrings.ShowUrlHeaders[di];
                                        if (header.StartsWith("postdata=") && cmsgb.UrlShowPostData != null)
                                        { // override standard postdata headerpost if youre not using overruleheaderpost
                                            header = cmsgb.UrlShowPostData;
                                        }

                                        var tkh = false;
                                        foreach (var element in cmsgb.Globals.GetType().GetProperties())
                                        {
                                            if (header.Contains("'global_" + element.Name + "'"))
                                            {
                                                tkh = true;
                                                break;
                                            }
                                        }

                                        if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'temp") | header.Contains("'config_credentials") | tkh == true)
                                        {

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, "index_urlshow.header:", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                            }

                                            // keep in main string builder //v4.3.1
                                            header = mmse.ResolveTemplate(header, false);

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                            }
                                        }

                                        aaa[di] = header;
                                    }


                                    ee.Add(ef, aaa);  // this dictionary is only created when 'url_showheaders' is found.

                                }
                                else if (ee.Keys.Count == 0)
                                {
                                    // else add null value
                                    ee[0] = null;
                                }

                                // == build urlsubdetail headerset 4.3.8 ==

                                // build subdetail headers array from index_urlsubdetail headers
                                string[] stdt = null;
                                var stde = new Dictionary<int, string[]>();
                                if (cmsgb.ScrubStrings.IndexSubdetailUrlHeaders != null)
                                {
                                    stdt = new string[(cmsgb.ScrubStrings.IndexSubdetailUrlHeaders.Length)];


                                    var debugmode = false;
									try { if(cmsgb.ScrubStrings.IndexSubdetailUrl[0].Contains("debug")) debugmode = true;} catch { }
                                    if(debugmode==false){
                                        foreach (var element in cmsgb.ScrubStrings.Operations.Values)
                                        {
                                            if (element.StartsWith("index_urlsubdetail") && (element.Contains("(debug")))
                                            {
                                                debugmode = true;
                                                break;
                                            }
                                        }
                                    }

                                    for (var static_Suburl = 0; static_Suburl < cmsgb.ScrubStrings.IndexSubdetailUrlHeaders.Length; static_Suburl++)
                                    {
                                        var header = cmsgb.ScrubStrings.IndexSubdetailUrlHeaders[static_Suburl];
                                        if (header.StartsWith("postdata=") && cmsgb.UrlSubdetailPostData != null)
                                        { // override standard postdata headerpost if youre not using overruleheaderpost
                                            header = cmsgb.UrlSubdetailPostData;
                                        }

                                        var hv2 = false;
                                        foreach (var element in cmsgb.Globals.GetType().GetProperties())
                                        {
                                            if (header.Contains("'global_" + element.Name + "'"))
                                            {
                                                hv2 = true;
                                                break;
                                            }
                                        }

                                        if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'temp") | header.Contains("'subdetail_temp") | header.Contains("'config_credentials") | hv2 == true)
                                        {

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, "index_urlsubdetail.header:", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                            }

                                            // keep in main string builder //v4.3.1
                                            header = mmse.ResolveTemplate(header, false);

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                            }
                                        }
                                        stdt[static_Suburl] = header;
                                    }
                                    stde.Add(0, stdt);

                                }
                                    // build subdetail headers array from urlsubdetail headers
                                    if (cmsgb.ScrubStrings.SubdetailUrlHeaders != null)
                                    {
                                        stdt = new string[(cmsgb.ScrubStrings.SubdetailUrlHeaders.Length)];


                                        var debugmode = false;
									    if (cmsgb.ScrubStrings.SubdetailUrl != null) if (cmsgb.ScrubStrings.SubdetailUrl[0].Contains("debug")) debugmode = true; 
                                        if(debugmode==false){
                                            foreach (var element in cmsgb.ScrubStrings.Operations.Values)
                                            {
                                                if (element.StartsWith("urlsubdetail") && (element.Contains("(debug")))
                                                {
                                                    debugmode = true;
                                                    break;
                                                }
                                            }
                                        }

                                        for (var static_Suburl = 0; static_Suburl < cmsgb.ScrubStrings.SubdetailUrlHeaders.Length; static_Suburl++)
                                        {
                                            var header = cmsgb.ScrubStrings.SubdetailUrlHeaders[static_Suburl];
                                            if (header.StartsWith("postdata") && cmsgb.UrlSubdetailPostData != null)
                                            { // override standard postdata headerpost if youre not using overruleheaderpost
                                                header = cmsgb.UrlSubdetailPostData;
                                            }

                                            var hv2 = false;
                                            foreach (var element in cmsgb.Globals.GetType().GetProperties())
                                            {
                                                if (header.Contains("'global_" + element.Name + "'"))
                                                {
                                                    hv2 = true;
                                                    break;
                                                }
                                            }

                                            if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'temp") | header.Contains("'subdetail_temp") | header.Contains("'config_credentials") | hv2 == true)
                                            {

                                                if (debugmode == true)
                                                {
                                                    Log.LogLine(Log.Lvl.INFO, "urlsubdetail.header:", true, Log.OutputType.BOTH);
                                                    Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                    Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                                }

                                                // keep in main string builder //v4.3.1
                                                header = mmse.ResolveTemplate(header, false);

                                                if (debugmode == true)
                                                {
                                                    Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                }
                                            }
                                            stdt[static_Suburl] = header;
                                        }
                                        stde[0] = stdt;

                                    }

                                    if (stde.Count == 0)
                                    {
                                        stde[0] = null;
                                    }



                                // https

                                if (sht.StartsWith("http"))
                                {
                                    // standard gettext from a website
                                    if (cmsgb.ScrubStrings.GrabEngine == "legacy")
                                    {
                                        str1 = mmsd.DownloadPages(hulp, "detail", cmsgb.ScrubStrings, ee, mmst.Type, cmsgb.Allowed);
                                    }
                                    else
                                    if (cmsgb.ScrubStrings.GrabEngine == "httpclient")
                                    {
                                        var getTask = mmsd.DownloadPageAsync(hulp, "detail", cmsgb.ScrubStrings, ee, mmst.Type, cmsgb.Allowed);
                                        getTask.Wait();
                                        str1 = getTask.Result;
                                    }
                                    else
                                    if (cmsgb.ScrubStrings.GrabEngine == "experimental")
                                    {
                                        var getTask = mmsd.DownloadPagesAsync(hulp, "detail", cmsgb.ScrubStrings, ee, mmst.Type, cmsgb.Allowed);
                                        getTask.Wait();
                                        str1 = getTask.Result;
                                    }
                                }
                                else
                                if (sht.StartsWith("file"))
                                { // v4.1.8
                                    str1 = PageDownloader.LoadLocalFile(Config.Sites[cmsgb.Channel.Site].Folder, sht, cmsgb.ScrubStrings, mmst.Type);
                                }
                                else
                                {
                                    // local file or direct-epg text.
                                    str1 = PageDownloader.RunExternalProgram(sht, mmst.Type); // external call to site specific procedure
                                }


                                // Grab Detail SubLink sites
                                if (str1 != null)
                                {
                                    var b0a = mxcb.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (var a8a in b0a)
                                    {
                                        if (a8a.StartsWith("http"))
                                        {
                                            // standard gettext from a website
                                            if (cmsgb.ScrubStrings.GrabEngine == "legacy")
                                            {
                                                str1 = mmsd.DownloadPages(b0a, "detail", cmsgb.ScrubStrings, ee, mmst.Type, cmsgb.Allowed);
                                            }
                                            else
                                            if (cmsgb.ScrubStrings.GrabEngine == "httpclient")
                                            {
                                                var getTask = mmsd.DownloadPageAsync(b0a, "detail", cmsgb.ScrubStrings, ee, mmst.Type, cmsgb.Allowed);
                                                getTask.Wait();
                                                str1 = getTask.Result;
                                            }
                                        }
                                        else
                                        if (a8a.StartsWith("file"))
                                        { // v4.1.8
                                            str1 = PageDownloader.LoadLocalFile(Config.Sites[cmsgb.Channel.Site].Folder, a8a, cmsgb.ScrubStrings, mmst.Type);
                                        }
                                        else
                                        {
                                            // local file or direct-epg text.
                                            str1 = PageDownloader.RunExternalProgram(a8a, mmst.Type); // external call to site specific procedure
                                        }
                                    }
                                }

                                //==========================================================
                                // process returnresult of each separate grabbed page

                                if (str1 != null)
                                {
                                    // v.4.2.7
                                    if (!cmsgb.ScrubStrings.KeepTabs)
                                    {
                                        str1 = Regex.Replace(str1, "\t", " ");
                                        str2 = Regex.Replace(str2, "\t", " ");
                                    }
                                    str1 = Regex.Replace(str1, "\\u007C", "!??!"); // v4.2.3
                                    str2 = Regex.Replace(str2, "\\u007C", "!??!"); // v4.2.3
                                    
                                    mmse.ParseDetail(str1, cmsgb.ScrubStrings);
                                    mmse.IndexScrub = false;  // indicate processing of detail instead of index page


                                    if (mmse.UrlSub != "") // indicates availability of subdetails pages
                                    {
                                        var c0e = mmse.UrlSub.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                                        foreach (var c2e in c0e)
                                        {
                                            if (c2e.StartsWith("http"))
                                            {
                                                // standard gettext from a website
                                                if (cmsgb.ScrubStrings.GrabEngine == "legacy")
                                                {
                                                    str2 = str2 + mmsd.DownloadPages(new[] { c2e }, "subdetail", cmsgb.ScrubStrings, stde, "", cmsgb.Allowed);
                                                }
                                                else
                                                if (cmsgb.ScrubStrings.GrabEngine == "httpclient")
                                                {
                                                    var getTask = mmsd.DownloadPageAsync(new[] { c2e }, "subdetail", cmsgb.ScrubStrings, stde, "", cmsgb.Allowed);
                                                    getTask.Wait();
                                                    str2 = getTask.Result;
                                                }
                                            }
                                            else
                                            if (c2e.StartsWith("file"))
                                            { // v4.1.8
                                                str2 = PageDownloader.LoadLocalFile(Config.Sites[cmsgb.Channel.Site].Folder, c2e, cmsgb.ScrubStrings, mmst.Type);
                                            }
                                            else
                                            {
                                                // local file or direct-epg text.
                                                str2 = PageDownloader.RunExternalProgram(c2e, mmst.Type);   // external call to site specific procedure
                                            }
                                        }
                                    }
                                    if (str2 != null && str2 != "")
                                    {
                                        mmse.ParseSubdetail(str2, cmsgb.ScrubStrings);
                                    }
                                    else
                                        mmse.ResetSubdetails();  // don't clear display and url settings 
                                }
                                else
                                {
                                    mmse.ResetDetails();   // clear settings when there isn't a detailpage. index-settings apply now.
                                }

                            }
                            else
                            {
                                Log.LogRaw(Log.Lvl.VERBOSE, mmst.Type, Log.OutputType.SCREEN);

                            }
                            // handle time when grabbed from secondary page

                            if (cmsgb.ScrubStrings.TimesFromDetail || cmsgb.ScrubStrings.HasDetailStop)
                            {

                                if (cmsgb.ScrubStrings.HasDetailStop)
                                {
                                    if (mmse.StopAlternative != "" || mmse.DurationAlternative != "")
                                        mmsg.ApplyStopAlternative(mmse, cmsgb);
                                }

                                if (cmsgb.ScrubStrings.TimesFromDetail && mmse.StartAlternative != "")
                                    mmsg.ApplyStartAlternative(mmse, cmsgb);

                                // sometime website returns detailpage in localformat instead of utc format
                                // try to work around it now, we expect one or the other.

                                if (mmsg.StartFromDetail == true)
                                {
                                    if (cmsgb.ScrubStrings.Dst)
                                    {
                                        mmia = Utils.ConvertToTime(mmsg.Start.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetDst, false, cmsgb.ScrubStrings.Zone);
                                    }
                                    else
                                    {
                                        mmia = Utils.ConvertToTime(mmsg.Start.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetStd, false, cmsgb.ScrubStrings.Zone);
                                    }

                                    // take into account that zone might observe DST.
                                    if (cmsgb.ScrubStrings.Zone.IsDst(mmia))
                                    {
                                        uar = mmsg.Start.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetDst;
                                    }
                                    else
                                    {
                                        uar = mmsg.Start.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetStd;
                                    }
                                }

                                // take into account that zone might observe DST.
                                if (mmsg.StopFromDetail == true)
                                {
                                    if (cmsgb.ScrubStrings.Dst)
                                    {
                                        mmia = Utils.ConvertToTime(mmsg.Stop.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetDst, false, cmsgb.ScrubStrings.Zone);
                                    }
                                    else
                                    {
                                        mmia = Utils.ConvertToTime(mmsg.Stop.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetStd, false, cmsgb.ScrubStrings.Zone);
                                    }

                                    if (cmsgb.ScrubStrings.Zone.IsDst(mmia))
                                    {
                                        shj = mmsg.Stop.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetDst;
                                    }
                                    else
                                    {
                                        shj = mmsg.Stop.ToString("yyyyMMddHHmmss") + cmsgb.ScrubStrings.TimeOffsetStd;
                                    }
                                }
                            }

                            mmst.Programme.Start = new XmltvDateTime(uar);
                            idx = mmsg.Date;

                            if (mmsg.StartFromDetail == true && mmsg.StartOnly)
                            {
                                mmsu.Programme.Stop = new XmltvDateTime(uar);  // adjust previous show end time
                                mmst.Programme.Stop = new XmltvDateTime(uar);  // adjust this show end time
                            }
                            else if (mmsg.StartFromDetail == true && mmsg.StartOnly == false)
                            {
                                mmst.Programme.Stop = new XmltvDateTime(shj);
                                // also adjust previous show endtime when different s/e times
                                try
                                {
                                    if (mu > 0 && long.Parse(mmst.Programme.Start.ToString((TimeZones.Zone)null, null).Split()[0]) < long.Parse(mmsu.Programme.Start.ToString((TimeZones.Zone)null, null).Split()[0]))
                                    {
                                        mmsu.Programme.Stop = mmst.Programme.Start;
                                    }
                                }
                                catch (Exception)
                                { }
                            }
                            else
                            {
                                mmst.Programme.Stop = new XmltvDateTime(shj);
                            }


                            //perform matching detailpage title to indexpage title

                            var fm3 = mmse.Index.title.Trim('|').Split('|');
                            var r8 = mmse.Detail.title.Trim('|').Split('|');
                            var c2f = mmse.Subdetail.title.Trim('|').Split('|');


                            // no (sub)detail titles found / a (sub)detail title matches an index title
                            bool _noDetailTitles = false;
                            bool _titlesMatch = false;

                            if (!grabDetail)
                            {
                                mmse.ResetDetails();  // (OOB) transfer detailpage info to indexpage info
                                mmse.ResetSubdetails();
                            }
                            else
                            {

                                var c0g = new List<string>();
                                var bji = new List<string>();
                                var abg = "";
                                var xmy = new Dictionary<string, string>();

                                foreach (var t in fm3)
                                {
                                    Utils.ParseElementAttributes(t, BaseXmltv_ElementWithLang.SupportedAttributes(), out abg, out xmy);
                                    if (!string.IsNullOrWhiteSpace(abg))
                                    {
                                        c0g.Add(abg);
                                    }
                                }
                                foreach (var t in r8)
                                {
                                    Utils.ParseElementAttributes(t, BaseXmltv_ElementWithLang.SupportedAttributes(), out var acd, out var czx);
                                    if (!string.IsNullOrWhiteSpace(acd))
                                    {
                                        bji.Add(acd.Trim());
                                    }
                                }
                                foreach (var t in c2f)
                                {
                                    Utils.ParseElementAttributes(t, BaseXmltv_ElementWithLang.SupportedAttributes(), out var b4h, out var b6f);
                                    if (!string.IsNullOrWhiteSpace(b4h))
                                    {
                                        bji.Add(b4h.Trim());
                                    }
                                }


                                if (0 >= bji.Count)
                                {
                                    _noDetailTitles = true;
                                }
                                else if (_timeFound)
                                {
                                    _titlesMatch = true;
                                }
                                // don't check for titlematch if matchlevel is 0 !!    v4.1.8
                                else if (cmsgb.ScrubStrings.TitleMatch <= 0)
                                {
                                    _titlesMatch = true;
                                }
                                else
                                {
                                    foreach (string c0h in c0g)
                                    {
                                        foreach (string bjk in bji)
                                        {
                                            string a0h;
                                            if (bjk.Length > (c0h.Length + 10))
                                            {
                                                a0h = bjk.Substring(0, c0h.Length + 10);
                                            }
                                            else
                                            {
                                                a0h = bjk;
                                            }
                                            if (Utils.TitleMatchLev(a0h, c0h) >= cmsgb.ScrubStrings.TitleMatch)
                                            {
                                                _titlesMatch = true;
                                                break;
                                            }
                                        }
                                        if (_titlesMatch == true)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (!_titlesMatch)
                                {
                                    Log.LogLine(Log.Lvl.INFO, "   suspicious      title in index page", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "Can't match any (sub)detail title(s) with any index title(s):", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "       index title(s):", true, Log.OutputType.BOTH);
                                    foreach (string bjr in c0g)
                                    {
                                        Log.LogLine(Log.Lvl.INFO, $"                       \"{bjr}\"", true, Log.OutputType.BOTH);
                                    }
                                    Log.LogLine(Log.Lvl.INFO, " (sub)detail title(s):", true, Log.OutputType.BOTH);
                                    foreach (string a0i in bji)
                                    {
                                        Log.LogLine(Log.Lvl.INFO, $"                       \"{a0i}\"", true, Log.OutputType.BOTH);
                                    }
                                }
                            }

                            // (OOB) Create title from all found details in order of encounter derived from Settings.ini and add attribute                    
                            var x0a = "";

                            if (grabDetail && !_noDetailTitles)
                            {
                                x0a = mmse.Detail.title + "|" + mmse.Subdetail.title;
                            }
                            else
                            {
                                x0a = mmse.Index.title + "|" + mmse.Detail.title + "|" + mmse.Subdetail.title;
                            }				

                            foreach (var c3b in x0a.Split('|'))

                            {
                                if (c3b != "")
                                {
                                    Utils.ParseElementAttributes(Utils.StripNonValidXMLCharacters(c3b.Trim()).Replace("!??!", "|"),
                                        BaseXmltv_ElementWithLang.SupportedAttributes(), out var a1a, out var a3a);
                                    if (_noDetailTitles)
                                    {
                                        mmst.Programme.Titles.Add(new Title(a1a + " (?)", a3a));
                                    }
                                    else
                                    {
                                        mmst.Programme.Titles.Add(new Title(a1a, a3a));
                                    }
                                }
                            }
                            // add first orinalname encountered as optional
                            string caa1 = string.Empty;
                            string cab1 = string.Empty;
                            /*
                            in priority order
                            1. Detail
                            2. Subdetail
                            3. Index
                            */
                            if (!string.IsNullOrEmpty(mmse.Detail.titleoriginal))
                            {
                                caa1 = mmse.Detail.titleoriginal;
                                cab1 = mmse.Detail.titlelanguage;
                            }
                            else if (!string.IsNullOrEmpty(mmse.Subdetail.titleoriginal))
                            {
                                caa1 = mmse.Subdetail.titleoriginal;
                                cab1 = mmse.Subdetail.titlelanguage;

                            }
                            else if (!string.IsNullOrEmpty(mmse.Index.titleoriginal))
                            {
                                caa1 = mmse.Index.titleoriginal;
                                cab1 = mmse.Index.titlelanguage;
                            }

                            if (!string.IsNullOrEmpty(caa1))
                            {
                                //guessing this is the original title.

                                Utils.ParseElementAttributes(Utils.StripNonValidXMLCharacters(caa1.Replace("|", ". ").Trim()).Replace("!??!", "|"),
                                     BaseXmltv_ElementWithLang.SupportedAttributes(), out var a1a, out var a3a);
                                if (!a3a.ContainsKey("lang")) a3a.Add("lang", cab1);
                                mmst.Programme.Titles.Add(new Title(a1a, a3a));
                            }

                            // (OOB) Create subtitle from detail if available          

                            if (Config.License.Benefits.Enable_Subtitle)
                            {
                                x0a = mmse.Index.subtitle + "|" + mmse.Detail.subtitle + "|" + mmse.Subdetail.subtitle;
                                if (x0a != "")
                                {
                                    foreach (var c3c in x0a.Split('|'))
                                    {
                                        if (c3c != "")
                                        {

                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(c3c.Trim()).Replace("!??!", "|"),
                                                BaseXmltv_ElementWithLang.SupportedAttributes(),
                                                out var a1b, out var a3b);
                                            mmst.Programme.SubTitles.Add(new SubTitle(a1b, a3b));
                                        }
                                    }
                                    mmst.Programme.ApplyDefautlLanguage(mmst.Programme.DefaultLang);
                                    var languages = mmst.Programme.SubTitles
                                        .Select(x => x.Lang)
                                        .Distinct()
                                        .ToList();

                                    var newSubTitles = new List<SubTitle>();
                                    foreach (var languageString in languages)
                                    {
                                        var language = languageString;
                                        var newTitle = Utils.MergeElements(mmst.Programme.SubTitles
                                                .Where(t => t.Lang == language)
                                                .Select(t => t.Value)
                                                .ToList(), ".", " ",
                                            new List<string>() {"?", "!"}, false); //v5.0.7
                                        var element = new SubTitle(newTitle,
                                            new Dictionary<string, string>() {{"lang", language}});                                          
                                        newSubTitles.Add(element);
                                    }

                                    mmst.Programme.SubTitles = newSubTitles;
                                }

                            }


                            //(OOB) Create description from detail if present with reference to station
                            if (Config.License.Benefits.Enable_Description)
                            {
                                x0a = mmse.Index.description + "|" + mmse.Detail.description + "|" + mmse.Subdetail.description;
                                if (x0a != "")
                                {
                                    foreach (var c3d in x0a.Split('|'))
                                    {
                                        if (c3d != "")
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(c3d.Trim()).Replace("!??!", "|"),
                                                BaseXmltv_ElementWithLang.SupportedAttributes(),
                                                out var a1c, out var a3c);
                                            
                                            mmst.Programme.Descriptions.Add(new Description(a1c, a3c));
                                        }
                                    }


                                    var e0c = "";
                                    var e3c = "";
                                    mmst.Programme.ApplyDefautlLanguage((mmst.Programme.DefaultLang));
                                    if (cmsgb.Channel.IsCombiChannel)
                                    {
                                        e0c = " (";
                                        if("" != cmsgb.Channel.SiteChannel)
                                        {
                                            e0c = e0c + cmsgb.Channel.SiteChannel;
                                            if ("" != cmsgb.ScrubStrings.SiteUrl)
                                            {
                                                e0c = e0c + "/";
                                            }
                                        }
                                        e0c = e0c + cmsgb.ScrubStrings.SiteUrl + ")";
                                        if (" ()" == e0c)
                                        {
                                            e0c = "";
                                        }
                                    }
                                    if (!Config.Mode.Contains("n"))
                                    {
                                        e3c = "(" + mmst.Type + ")";
                                    }

                                    var i5 = mmst.Programme.Descriptions
                                        .Select(x => x.Lang)
                                        .Distinct()
                                        .ToList();
                                    var uk1 = new List<Description>();
                                    foreach (var b in i5)
                                    {
                                        var a0d = b;
                                  
                                        var e0d = Utils.MergeElements(mmst.Programme.Descriptions
                                            .Where(t => t.Lang == a0d)
                                            .Select(t => t.Value)
                                            .ToList(), ".", " ",
                                            new List<string>() {"?", "!" }, true);

                                        var e1 = new Description(e0d, new Dictionary<string, string>()
                                        {
                                            {"lang", a0d}                                                                                     
                                        });

                                        e1.Value = (shd + e1.Value + e0c + e3c).
                                            Replace("!??!", "|"); // v4.2.7 Replace the very last occurrence as a safeguard!

                                        uk1.Add(e1);
                                    }

                                    mmst.Programme.Descriptions = uk1;
                                }
                            }




                            // (OOB) Create category metadata if present from all detail's in order of encounter              
                            if (Config.License.Benefits.Enable_Others)
                            {
                                if (mmse.Detail.category != "" || mmse.Index.category != "" || mmse.Subdetail.category != "")
                                {
                                    foreach (var cav in (mmse.Index.category + "|" + mmse.Detail.category + "|" + mmse.Subdetail.category).Split('|'))
                                    {
                                        if (cav != "")
                                        {
                                            Utils.ParseElementAttributes(cav.Trim().Replace("!??!", "|"),
                                                BaseXmltv_ElementWithLang.SupportedAttributes(),
                                                out var a1av, out var a3s);
                                            mmst.Programme.Categories.Add(new Category(a1av, a3s));
                                        }
                                    }
                                }


                                // (OOB) Create director credit metadata if present from all detail's in order of encounter

                                if (mmse.Detail.director != "" || mmse.Index.director != "" || mmse.Subdetail.director != "")
                                {
                                    foreach (var a1ae in (mmse.Index.director + "|" + mmse.Detail.director + "|" + mmse.Subdetail.director).Split('|'))
                                    {
                                        if (a1ae != "") mmst.Programme.Credits.Directors.Add(new Director(Utils.StripNonValidXMLCharacters(a1ae.Trim()).Replace("!??!", "|")));
                                    }
                                }


                                // (OOB) Create actor credit metadata if present from all detail's in order of encounter

                                if (mmse.Detail.actor != "" || mmse.Index.actor != "" || mmse.Subdetail.actor != "")
                                {
                                    foreach (var a1w in (mmse.Index.actor + "|" + mmse.Detail.actor + "|" + mmse.Subdetail.actor).Split('|'))
                                    {
                                        if (a1w != "")
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(a1w.Trim()).Replace("!??!", "|"),
                                                Actor.SupportedAttributes(),
                                                out var a1x, out var a3t);

                                            mmst.Programme.Credits.Actors.Add(new Actor(a1x, a3t));
                                        }
                                    }
                                }

                                // (OOB) Create presenter credit metadata if present from all detail's in order of encounter

                                if (mmse.Detail.presenter != "" || mmse.Index.presenter != "" || mmse.Subdetail.presenter != "")
                                {
                                    foreach (var a1y in (mmse.Index.presenter + "|" + mmse.Detail.presenter + "|" + mmse.Subdetail.presenter).Split('|'))
                                    {
                                        if (a1y != "") mmst.Programme.Credits.Presenters.Add(new Presenter(Utils.StripNonValidXMLCharacters(a1y.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Create producer credit metadata if present from all detail's in order of encounter

                                if (mmse.Detail.producer != "" || mmse.Index.producer != "" || mmse.Subdetail.producer != "")
                                {
                                    foreach (var a1a1 in (mmse.Index.producer + "|" + mmse.Detail.producer + "|" + mmse.Subdetail.producer).Split('|'))
                                    {
                                        if (a1a1 != "") mmst.Programme.Credits.Producers.Add(new Producer(Utils.StripNonValidXMLCharacters(a1a1.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Create writer credit metadata if present from all detail's in order of encounter

                                if (mmse.Detail.writer != "" || mmse.Index.writer != "" || mmse.Subdetail.writer != "")
                                {
                                    foreach (var a1a2 in (mmse.Index.writer + "|" + mmse.Detail.writer + "|" + mmse.Subdetail.writer).Split('|'))
                                    {
                                        if (a1a2 != "") mmst.Programme.Credits.Writers.Add(new Writer(Utils.StripNonValidXMLCharacters(a1a2.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Create composer credit metadata if present from all detail's in order of encounter

                                if (mmse.Detail.composer != "" || mmse.Index.composer != "" || mmse.Subdetail.composer != "")
                                {
                                    foreach (var a1a3 in (mmse.Index.composer + "|" + mmse.Detail.composer + "|" + mmse.Subdetail.composer).Split('|'))
                                    {
                                        if (a1a3 != "") mmst.Programme.Credits.Composers.Add(new Composer(Utils.StripNonValidXMLCharacters(a1a3.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Create commentator credit metadata if present from all detail's in order of encounter

                                if (mmse.Detail.commentator != "" || mmse.Index.commentator != "" || mmse.Subdetail.commentator != "")
                                {
                                    foreach (var a1a4 in (mmse.Index.commentator + "|" + mmse.Detail.commentator + "|" + mmse.Subdetail.commentator).Split('|'))
                                    {
                                        if (a1a4 != "") mmst.Programme.Credits.Commentators.Add(new Commentator(Utils.StripNonValidXMLCharacters(a1a4.Trim()).Replace("!??!", "|")));
                                    }
                                }



                                // (OOB) Create age rating metadata if present from all detail's in order of encounter   

                                if (mmse.Detail.rating != "" || mmse.Index.rating != "" || mmse.Subdetail.rating != "")
                                {
                                    var a1a5 =
                                        (mmse.Index.rating + "|" + mmse.Detail.rating + "|" + mmse.Subdetail.rating)
                                        .Split('|');
                                    string[] a1a6 = null;
                                    if (mmse.Detail.ratingicon != "" || mmse.Index.ratingicon != "" || mmse.Subdetail.ratingicon != "")
                                    {
                                        a1a6 = (mmse.Index.ratingicon + "|" + mmse.Detail.ratingicon + "|" + mmse.Subdetail.ratingicon).Split('|');
                                    }

                                    var database = 0;
                                    foreach (var a1a7 in a1a5)
                                    {
                                        if (a1a7 != "")
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(a1a7.Trim()).Replace("!??!", "|"),
                                                RatingGeneric.SupportedAttributes(),
                                                out var a1a8, out var a3aa);

                                            var r1 = new Rating(a1a8, a3aa);
                                            if (a3aa == null || !a3aa.ContainsKey("system"))
                                            {
                                                if (mmst.RatingSystem != null)
                                                {
                                                    r1.System = mmst.RatingSystem;
                                                }
                                            }

                                            if (a1a6 != null && database < a1a6.Length)
                                            {

                                                Utils.ParseElementAttributes(
                                                    Utils.StripNonValidXMLCharacters(a1a6[database].Trim()),
                                                    Icon.SupportedAttributes(), out var a1a9, out var a3ab);

                                                r1.Icons.Add(new Icon(a1a9, a3ab));
                                            }

                                            mmst.Programme.Ratings.Add(r1);
                                        }

                                        database++;
                                    }
                                }

                                //productondate, select first occurrance

                                if (mmse.Detail.productiondate != "") mmst.Programme.date = new date(mmse.Detail.productiondate);
                                else if (mmse.Subdetail.productiondate != "") mmst.Programme.date = new date(mmse.Subdetail.productiondate);
                                else if (mmse.Index.productiondate != "") mmst.Programme.date = new date(mmse.Index.productiondate);

                                // (OOB) Create starrating metadata if present from all detail's in order of encounter

                                if (mmse.Detail.starrating != "" || mmse.Index.starrating != "" || mmse.Subdetail.starrating != "")
                                {
                                    var a1y9 =
                                        (mmse.Index.starrating + "|" + mmse.Detail.starrating + "|" +
                                         mmse.Subdetail.starrating).Split('|');
                                    var a1z0 = 0;
                                    foreach (var a1z1 in a1y9)
                                    {
                                        if (a1z1 != "")
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(a1z1.Trim()).Replace("!??!", "|"),
                                                RatingGeneric.SupportedAttributes(),
                                                out var a1z2, out var a3d2);



                                            var d3b = new StarRating(a1z2, a3d2);
                                            if (a3d2 == null || !a3d2.ContainsKey("system"))
                                            {
                                                if (mmst.RatingSystem != null)
                                                {
                                                    d3b.System = mmst.RatingSystem;
                                                }
                                            }

                                            mmst.Programme.StarRatings.Add(d3b);

                                        }

                                        a1z0++;
                                    }
                                }

                                // (OOB) Create episode-num metadata if present from all detail's in order of encounter

                                if (mmse.Detail.episode != "" || mmse.Index.episode != "" || mmse.Subdetail.episode != "")
                                {
                                    foreach (var a1z3 in (mmse.Index.episode + "|" + mmse.Detail.episode + "|" + mmse.Subdetail.episode).Split('|'))
                                    {
                                        if ("" != a1z3)
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(a1z3).Replace("!??!", "|"),
                                                EpisodeNum.SupportedAttributes(),
                                                out var a1z4, out var a3d3);

                                            mmst.Programme.EpisodeNums.Add(new EpisodeNum(a1z4, a3d3));
                                        }
                                    }
                                }



                                // (OOB) Show icon, if present

                                if (mmse.Detail.showicon != "" || mmse.Index.showicon != "" || mmse.Subdetail.showicon != "")
                                {
                                    foreach (var a1ac in (mmse.Index.showicon + "|" + mmse.Detail.showicon + "|" + mmse.Subdetail.showicon).Split('|'))
                                    {
                                        if ("" != a1ac)
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(a1ac).Replace("!??!", "|"),
                                                Icon.SupportedAttributes(),
                                                out var a1ad, out var a3ae);

                                            mmst.Programme.Icons.Add(new Icon(a1ad, a3ae));
                                        }
                                    }
                                }

                                // (OOB) Includes extra Urls in detail

                                if (mmse.Detail.Url != "" || mmse.Index.Url != "" || mmse.Subdetail.Url != "")
                                {
                                    foreach (var a1af in (mmse.Index.Url + "|" + mmse.Detail.Url + "|" + mmse.Subdetail.Url).Split('|'))
                                    {
                                        if ("" != a1af) mmst.Programme.Urls.Add(new Url(Utils.StripNonValidXMLCharacters(a1af.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Includes extra country in detail

                                if (mmse.Detail.country != "" || mmse.Index.country != "" || mmse.Subdetail.country != "")
                                {
                                    foreach (var a1ag in (mmse.Index.country + "|" + mmse.Detail.country + "|" + mmse.Subdetail.country).Split('|'))
                                    {
                                        var tf = ElementProcessor.ApplyOperation(a1ag, @"\A(\(.+?=.*?\))", "", ElementProcessor.CaptureGroup.Sub, ElementProcessor.CaseMode.NoReverse, false, "|");
                                        if ("" != a1ag && "" == tf)
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(a1ag.Trim()).Replace("!??!", "|"),
                                                BaseXmltv_ElementWithLang.SupportedAttributes(),
                                                out var a1ah, out var a3as);
                                            mmst.Programme.Countries.Add(new Country(a1ah, a3as));
                                        }
                                    }
                                }

                                // (OOB) Video format element

                                var a3e = new Video(null);
                                var agq = "";
                                var a3g = "";
                                var a3h = "";
                                var agk = "";
                                var agl = "";

                                if (mmse.Detail.videoaspect != "")
                                {
                                    agq = mmse.Detail.videoaspect;
                                }
                                else
                                if (mmse.Subdetail.videoaspect != "")
                                {
                                    agq = mmse.Subdetail.videoaspect;
                                }
                                else
                                if (mmse.Index.videoaspect != "")
                                {
                                    agq = mmse.Index.videoaspect;
                                }

                                var b1ai = agq.Split('|');
                                foreach (var i in b1ai)
                                {
                                    if (!string.IsNullOrWhiteSpace(i))
                                    {
                                        a3g = Utils.StripNonValidXMLCharacters(i.Replace("!??!", "|"));
                                        break;
                                    }
                                }
                                a3e.Aspect = new Aspect(a3g);  // first non-empty value only

                                if (mmse.Detail.videoquality != "")
                                {
                                    a3h = mmse.Detail.videoquality;
                                }
                                else
                                if (mmse.Subdetail.videoquality != "")
                                {
                                    a3h = mmse.Subdetail.videoquality;
                                }
                                else
                                if (mmse.Index.videoquality != "")
                                {
                                    a3h = mmse.Index.videoquality;
                                }

                                var c2q = a3h.Split('|');
                                foreach (var b2q in c2q)
                                {
                                    if (!string.IsNullOrWhiteSpace(b2q))
                                    {
                                        agk = Utils.StripNonValidXMLCharacters(b2q.Replace("!??!", "|"));
                                        break;
                                    }
                                }
                                a3e.Quality = new Quality(agk);

                                mmst.Programme.Video = a3e;


                                // (OOB) subtitles

                                agl = "";

                                if (mmse.Detail.subtitles != "")
                                {
                                    agl = mmse.Detail.subtitles;
                                }
                                else if (mmse.Subdetail.subtitles != "")
                                {
                                    agl = mmse.Subdetail.subtitles;

                                }
                                else if (mmse.Index.subtitles != "")
                                {
                                    agl = mmse.Index.subtitles;
                                }

                                if (agl != "")
                                {
                                    Utils.ParseElementAttributes(agl, Subtitles.SupportedAttributes(), out var sv1, out var sv3);
                                    if (sv1 == "true")
                                    {
                                        var ml3 = new Subtitles(sv3);
                                        if ((sv3 == null || !sv3.ContainsKey("type")))
                                        {
                                            ml3.Type = mmst.SubtitlesType;
                                        }

                                        mmst.Programme.Subtitles.Add(ml3);
                                    }
                                }

                                // (OOB) premiere

                                var agm = "";

                                if (mmse.Detail.premiere != "")
                                {
                                    agm = mmse.Detail.premiere;
                                }
                                else
                                if (mmse.Subdetail.premiere != "")
                                {
                                    agm = mmse.Subdetail.premiere;
                                }
                                else
                                if (mmse.Index.premiere != "")
                                {
                                    agm = mmse.Index.premiere;
                                }

                                if (agm != "")
                                {

                                    Utils.ParseElementAttributes(agm, BaseXmltv_ElementWithLang.SupportedAttributes(), out var mv1, out var mv3);
                                    if (mv1 == "true")
                                    {
                                        mmst.Programme.Premiere = new Premiere(null, mv3);
                                    }
                                    else
                                    {
                                        mmst.Programme.Premiere = null;
                                    }
                                }

                                // (OOB) previously shown

                                var agn = "";
                                if (mmse.Detail.previousshown != "")
                                {
                                    agn = mmse.Detail.previousshown;
                                }
                                else
                                if (mmse.Subdetail.previousshown != "")
                                {
                                    agn = mmse.Subdetail.previousshown;
                                }
                                else
                                if (mmse.Index.previousshown != "")
                                {
                                    agn = mmse.Index.previousshown;
                                }

                                if (agn != "")
                                {

                                    Utils.ParseElementAttributes(agn, PreviouslyShown.SupportedAttributes(), out var nv1, out var nv3);
                                    if (nv1 == "true")
                                    {
                                        mmst.Programme.PreviouslyShown = new PreviouslyShown(nv3);
                                    }
                                    else
                                    {
                                        mmst.Programme.PreviouslyShown = null;
                                    }
                                }

                            }

                            // title placeholder when it is empty
                            if (mmst.Programme.Titles.Count == 0)
                                mmst.Programme.Titles.Add(new Title("??", new Dictionary<string, string>()));

                            // Schrijf data weg in de buffers !!
                            if (mmsg.StartFromDetail == true)
                            {
                                if (mu > 0 && mmsu.Programme.Start != null)
                                    xmlmmsc.InsertProgramme(mmsu);

                                if (!mmsg.StartOnly && mu == yey.Length - 1)
                                    xmlmmsc.InsertProgramme(mmst);
                            }
                            else
                            {
                                xmlmmsc.InsertProgramme(mmst);
                            }


                            // Auto-correct time measurement
                            if (Config.Mode.Contains("m"))
                            {
                                Timings.HandleCommand("Stop");
                            }

                            // show inserted, but not from the source file
                            if (mmst.Type != "n" && !_timeFound)
                            {
                                LogProgrammeChange(mmst, "epg correction : ");
                            }

                            // forced show update
                            if (_timeFound)
                            {
                                if (DateTime.MinValue != ChannelSettings.TimeOneShowOnly)
                                {
                                    LogProgrammeChange(mmst, "forced update, one-show-only mode : ");
                                }
                                else
                                {

                                    LogProgrammeChange(mmst, "forced update : ");
                                }
                            }
                        }
                        else
                        {
                            Log.LogRaw(Log.Lvl.VERBOSE, ".", Log.OutputType.SCREEN);
                            mmsi.UnChanged++;
                        }

                    }
                }
            }


            else
            {
                Log.LogLine(Log.Lvl.ERROR, "Cannot find any shows on the Index Page !", true, Log.OutputType.BOTH);
            }

            // Transfers text logo data 
            if (!string.IsNullOrEmpty(mmsi.Logo))
            {
                Utils.ParseElementAttributes(mmsi.Logo, Icon.SupportedAttributes(), out var osh1, out var osh2);
                xmlmmsc.AddChannelIcon(mmsi.Name, new Icon(osh1, osh2)); // v4.1.3
            }
            
            // Show update summary

            XmlNodeList xee;
            if (mmsi.Name.Contains("\""))
            {
                //chanvalue with " delimited string, use single quotes
                xee = xmlmmsc.XTarget.SelectNodes("/tv/programme[@channel = '" + mmsi.Name + "']");
            }
            else
            {
                xee = xmlmmsc.XTarget.SelectNodes("/tv/programme[@channel = \"" + mmsi.Name + "\"]");
            }

            mmsi.Shows = xee.Count;
            if ((Config.Mode.Contains('m')) && (!Log.Enable)) // ongeldige configuratiesituatie, vang af
            {
                if (Timings.TimeSpanPerUpdate.TotalSeconds > 0 && (mmsi.Added2Begin + mmsi.Added2End + mmsi.Gabs + mmsi.Changed) > 0)
                {
                    Log.LogLine(Log.Lvl.VERBOSE, Timings.TimeSpanPerUpdate.TotalSeconds.ToString().Substring(0, 4) + " sec/update", true, Log.OutputType.BOTH);
                    Timings.HandleCommand("Reset");
                }
                else
                {
                    Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                }
            }
            else
            {
                Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
            }

            //Output summary for whole channel update
            LogChannelSummary(mmsi, "   Summary for update of       ", Timings.TimeSpanPerUpdate);

            // Channel not updated but present in the channel list
            if ((mmsi.Shows == 0) || yey == null)
            {
                Totals.SiteIniSummaries[cmsgb.Channel.Site].ChannelsInactive++;
            }

            return mmsi.Gabs + mmsi.Changed + mmsi.Added2Begin + mmsi.Added2End > 0;
        }

        /// <summary>
        /// Show log to console and LogViewer file.
        /// </summary>
        /// <param name="mmsk"></param>
        /// <param name="titel"></param>
        public static void LogProgrammeChange(ProgrammeData mmsk, string titel)
        {
            var outtype = Log.OutputType.BOTH;
            if (Config.Logging == false) outtype = Log.OutputType.FILE;

            if (Log.Enable)
            {
                if (titel != null)
                {
                    Log.LogLine(Log.Lvl.VERBOSE, "   " + titel, outtype);
                }

                if (mmsk.Type == "g")
                {
                    Log.LogLine(Log.Lvl.VERBOSE, " MISSING show added,", outtype);
                }

                if (mmsk.Type == "r")
                {
                    Log.LogLine(Log.Lvl.VERBOSE, " show REPLACED (forced update / overlap or timeorder error in EPG", outtype);
                }

                if (mmsk.Type == "c")
                {
                    Log.LogLine(Log.Lvl.VERBOSE, " CHANGED show corrected,", outtype);
                }

                if (mmsk.Type == "n")
                {
                    Log.LogLine(Log.Lvl.VERBOSE, " NEW show added,", outtype);
                }

                Log.LogLine(Log.Lvl.VERBOSE, "      show with ---- start = " + Utils.ConvertToTime(mmsk.Programme.Start.ToString((TimeZones.Zone)null, null)) + " stop = " + Utils.ConvertToTime(mmsk.Programme.Stop.ToString((TimeZones.Zone)null, null)) + " title = " + mmsk.Programme.Titles.First(), outtype);

                for (int xhj = 0; xhj < mmsk.Replaces.Count; xhj++)
                {
                    if (mmsk.Replaces[xhj] != "")
                    {
                        Log.LogLine(Log.Lvl.VERBOSE, "      " + mmsk.Replaces[xhj], outtype);
                    }
                }
            }
        }

        /// <summary>
        /// Logging helper
        /// </summary>
        /// <param name="mmsl"></param>
        /// <param name="s"></param>
        /// <param name="time"></param>
        public static void LogChannelSummary(ChannelStats mmsl, string s, TimeSpan time)
        {
            if (Log.Enable)
            {
                Log.LogLine(Log.Lvl.VERBOSE, s + mmsl.Name, true, Log.OutputType.BOTH);
                if (mmsl.Gabs + mmsl.Changed + mmsl.Added2Begin + mmsl.Added2End == 0)
                {
                    Log.LogLine(Log.Lvl.VERBOSE, "     no changes, no update necessary !", true, Log.OutputType.BOTH);
                }
                else
                {
                    Log.LogLine(Log.Lvl.VERBOSE, "     missing shows added       " + mmsl.Gabs, true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.VERBOSE, "     changed shows updated     " + mmsl.Changed, true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.VERBOSE, "     new shows added           " + (mmsl.Added2Begin + mmsl.Added2End), true, Log.OutputType.BOTH);
                }
                Log.LogLine(Log.Lvl.VERBOSE, "     unchanged shows inspected " + mmsl.UnChanged, true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.VERBOSE, "     total after update        " + mmsl.Shows + "\n", true, Log.OutputType.BOTH);
                if ((mmsl.Added2Begin + mmsl.Added2End + mmsl.Changed + mmsl.Gabs) > 0 && time.TotalSeconds > 0)
                {

                    string agv = time.TotalSeconds.ToString("F2"); // v5.1.9 Two measurements only.
                    Log.LogLine(Log.Lvl.VERBOSE, "     elapstime / updated show  " + agv + " seconds", true, Log.OutputType.BOTH);
                }
            }
        }
        #endregion
    }
}
