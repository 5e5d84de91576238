/*
 * Runs a console EPG grabber from start to finish. Main sets the culture, calls Run, and turns the
 * type of any exception that escapes into an exit code. Run finds the config folder and log file,
 * loads the configuration, and takes the existing guide data from the merger. It then walks the
 * channel groups and their channels: it builds index-page URLs and header sets
 * (BuildIndexHeaders), downloads pages and subpages with delays and robots.txt checks, and passes
 * the joined index text to ProcessIndexPage. ProcessIndexPage splits that text into shows,
 * resolves times and zone offsets, classifies each show against existing programmes, fetches
 * detail pages when allowed, and inserts programme records through one shared XmltvWriter. Static
 * fields carry the shared state: Config must be loaded first, ChannelSettings is set per group
 * before that group's channels run, and Totals collects per-site counters for the closing
 * statistics text.
 */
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
	/// <summary>
	/// All members are static, so Run, ProcessIndexPage and the logging helpers share one
	/// configuration, one current group setting, one timer and one set of run totals for the whole
	/// process.
	/// </summary>
	internal class Grabber
    {

        #region declarations

        /// <summary>
        /// Text form of the host OS description. Run checks it for "Microsoft Windows" to decide
        /// whether to look for a config folder automatically, and the statistics text copies it
        /// verbatim into every site entry.
        /// </summary>
        private static readonly string osVersion = Convert.ToString(Environment.OSVersion);
        /// <summary>
        /// Runtime version text; it is only written to the log next to the OS line.
        /// </summary>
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
        /// <summary>
        /// Set when the class is first used, which happens as Main starts. It serves as the job
        /// start time for the "Job started" line and for the elapsed time that Run's finally block
        /// reports.
        /// </summary>
        public static DateTime jobStart = DateTime.Now;
        /// <summary>
        /// Null until Run constructs it from the config XML. Main tests it for null because a
        /// failure before loading still reaches Main's final pause logic. Every other reader
        /// assumes it is already set.
        /// </summary>
        public static ConfigFile Config;//hold the configuration file
        /// <summary>
        /// Settings of the group whose channels are being processed. Run overwrites it at the start
        /// of each group, and ProcessIndexPage reads it for the one-show-only time, the show delay
        /// and the robots.txt checks on detail URLs. After the group loop Run resets it to the
        /// first group for post-processing.
        /// </summary>
        public static GlobalSettings ChannelSettings;//hold the group settings for each group
        /// <summary>
        /// Stays true unless post-processing is configured and its rebuilder object was constructed
        /// without throwing.
        /// </summary>
        public static bool PostProcessPending = true;
        /// <summary>
        /// Run-wide counters. Per-site entries in SiteIniSummaries are reached through the indexer
        /// with the channel's site name. The error fields used for the statistics text are set to 1
        /// as flags, while ChannelsInactive is incremented.
        /// </summary>
        public static UpdateSummary Totals = new UpdateSummary();
        public static SiteIniSummary DefaultSiteIniSummary = new SiteIniSummary();
        /// <summary>
        /// Created in Run right after the configuration loads. When Mode contains 'm' it is started
        /// and stopped around each processed show. LogChannelSummary reads its TimeSpanPerUpdate
        /// whatever the mode, so it must exist before any channel is processed.
        /// </summary>
        public static UpdateTimer Timings;
        /// <summary>
        /// Width used to centre every header line and to size the dashed separator line.
        /// </summary>
        private const int HeaderWidth = 80; //breedte van header boodschap, console output specific

        /// <summary>
        /// static access to Global Version.
        /// </summary>
        private static ConsoleVersion appVersion = Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Defaults to the executing assembly's version. ShowUsage reads it with a null-conditional
        /// call, so assigning null only drops the version from the usage text.
        /// </summary>
        public static ConsoleVersion Version
        {
            set { appVersion = value; }
            get { return appVersion; }
        }
        #endregion

        #region main program
        /// <summary>
        /// Entry point. Exit codes: 0 when Run completes, 1 when Run rejects the config folder
        /// argument, 2000, 3000 and 4000 for the syntax exception family (generic, config, site
        /// file), and 1000 for any other exception. Every path ends in Environment.Exit, after an
        /// optional five-second pause.
        /// </summary>
        private static void Main(string[] args)
        {
            // Sets the thread culture for the whole run. The dd/MM/yyyy text that ProcessIndexPage
            // formats and parses back with CurrentCulture, the double.Parse of hour offsets, and
            // all DateTime.ToString output therefore behave the same on every host, whatever its
            // regional settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-GB");

            // Stays 0 when Run returns normally. Run can also return a nonzero code without
            // throwing, and that value is assigned here as well.
            var errorRes = 0;
            //grab the epg, store in the xml file
            try
            { errorRes = Run(args); }
            catch (Exception exc)
            {
                //Known (handled) exceptions category
                if (exc.GetType().IsSubclassOf(typeof(InvalidSyntaxException)) || exc.GetType() == typeof(InvalidSyntaxException))
                {
                    // Exact type comparisons. A class derived from InvalidConfigException or
                    // InvalidSiteIniSyntaxException does not match here and falls through to the
                    // generic 2000 branch.
                    if (exc.GetType() == typeof(InvalidConfigException))
                    {
                        // Config file errors log their details as fatal and exit with 3000.
                        errorRes = 3000;
                        (exc as InvalidConfigException).LogExceptionDetails(Log.Lvl.FATALERROR);
                    }
                    else
                    if (exc.GetType() == typeof(InvalidSiteIniSyntaxException))
                    {
                        // Site file syntax errors log their details as fatal and exit with 4000.
                        errorRes = 4000;
                        (exc as InvalidSiteIniSyntaxException).LogExceptionDetails(Log.Lvl.FATALERROR);
                    }
					else
					{
						// Any other member of the InvalidSyntaxException family, including
						// subclasses not matched above, exits with 2000.
						errorRes = 2000;
						(exc as InvalidSyntaxException).LogExceptionDetails(Log.Lvl.FATALERROR);
					}

					//Unknown (unhandled) exceptions category
				}
			    else
				{
					// Exceptions outside the syntax family exit with 1000. Only a generic line is
					// logged here. For exceptions raised inside Run's main try block, the finally
					// block there has already logged the message and stack trace, unless the
					// message mentioned a missing timezone.
					errorRes = 1000;
					Log.LogLine(Log.Lvl.FATALERROR, "Unhandled Exception", true, Log.OutputType.BOTH);
				}
            }

            // Any failure code adds a pointer to the log file on screen and a stop line in both
            // outputs.
            if (errorRes != 0)
            {
                Log.LogLine(Log.Lvl.FATALERROR, "For detailed info, see log file " + Log.GetLogFile(), Log.OutputType.SCREEN);
                Log.LogLine(Log.Lvl.FATALERROR, "Execution stopped", true, Log.OutputType.BOTH);
            }

            // The pause is skipped only when the configuration loaded and its Mode contains '~'. A
            // run that failed before the config was read always pauses.
            if (Config == null || (!Config.Mode.Contains('~'))) //v4.1.5 indicate suppression of final wait
            {
                // The argument is in the same unit as the three-second idle at the end of Run.
                Utils.Wait(5);
            }

            // Ends the process with the code chosen above. This also happens when Run succeeded
            // and returned 0.
            Environment.Exit(errorRes);
        }
        
        /// <summary>
        /// Entrance to LorvetroPlus client w/ Mdb_ReX_PostProcess
        /// </summary>
        /// <param name="args">array of commandlineparameters</param>
        /// <returns>Error messagenumber</returns>
        private static int Run(string[] args)
        {
            var separatorLine = "";
            // A line of HeaderWidth dashes, printed as the last decorative header line.
            separatorLine = separatorLine.PadRight(HeaderWidth, '-');
            // Program identity is registered first because the console title and the header lines
            // below read NameVersion, NameVersionDetail, Author and CoAuthors from it.
            ProgramInfo.SetFullName("LorveTro+Plus/w MDB & REX Postprocess");
            ProgramInfo.SetAuthor("Sam Sample");
            ProgramInfo.AddCoAuthor("Alex Example");
            // The version comes from the executing assembly, the same source the statistics fields
            // use at the end of Run.
            ProgramInfo.SetVersion(Assembly.GetExecutingAssembly().GetName().Version);
            ProgramInfo.SetDetail("");
            //console title
            Console.Title = ProgramInfo.NameVersion + " -- " + ProgramInfo.Author;

            // display header
            var initLmsg = new LogMessageList();
            // Header lines are buffered in a LogMessageList instead of being logged directly,
            // because no log file has been chosen yet. The buffer is written once now and replayed
            // into the file after SetLogFile.
            initLmsg.LogLine(Log.Lvl.HEADER, "");
            initLmsg.LogLine(Log.Lvl.HEADER, ProgramInfo.NameVersionDetail.CenterString(HeaderWidth));
            initLmsg.LogLine(Log.Lvl.HEADER, "");
            initLmsg.LogLine(Log.Lvl.HEADER, ProgramInfo.Author.CenterString(HeaderWidth));
            // One centred line per co-author, in the order ProgramInfo returns them.
            foreach (var coAuthor in ProgramInfo.CoAuthors)
            {
                initLmsg.LogLine(Log.Lvl.HEADER, coAuthor.CenterString(HeaderWidth));
            }

            initLmsg.LogLine(Log.Lvl.HEADER, "");
            // Fixed credits text, centred like the other header lines.
            initLmsg.LogLine(Log.Lvl.HEADER, "thanks to Robin Placeholder, User0001, User0002 and all the contributing users".CenterString(HeaderWidth));
            initLmsg.LogLine(Log.Lvl.HEADER, separatorLine.CenterString(HeaderWidth));
            initLmsg.LogLine(Log.Lvl.HEADER, "");
            // First output of the buffered header. The same buffer is written again, to the file
            // only, once the log file is set.
            Log.LogMessages(initLmsg, Log.OutputType.BOTH);

            // Exactly one argument is taken as the config folder. No argument, or two or more,
            // falls through to automatic detection.
            if (args.Length == 1)
            {
                //append the trailing dirsep when needed
                if (!args[0].EndsWith(Path.DirectorySeparatorChar.ToString())) //v4.1.9 
                {
                    // Ensures a trailing separator, because later code builds paths by plain
                    // concatenation (configFolder + file name, configFolder + cookie name). An
                    // argument ending in "epg" becomes "epg" followed by the separator.
                    args[0] = args[0] + Path.DirectorySeparatorChar;
                }

                // Existence is tested after the separator is added. A missing folder returns 1
                // before any log file has been chosen.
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
                    // Detection only happens when the OS text names Windows. Elsewhere the usage
                    // text is shown and configFolder stays empty, so the log file name and
                    // Path.Combine for the config XML below become relative to the working
                    // directory.
                    var exists = false;

                    // The first existing candidate wins: the program's folder under the local
                    // application data directory, then a fixed folder under C:\ProgramData. If
                    // neither exists, the fixed folder is still assigned.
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
                    // Only prints usage text. Run carries on with an empty configFolder.
                    ShowUsage();
                }
            }

            // log file in the config folder
            var logFile = configFolder + "LorveTro++.log.txt";
            // Each run starts a new log file. File.Delete ignores a missing file but throws when
            // the folder itself does not exist. That exception occurs before the main try block,
            // so Main reports it as 1000.
            File.Delete(logFile);
            // From here on, log output aimed at the file goes to this path. The header buffer is
            // replayed into it next.
            Log.SetLogFile(logFile);
            Log.SetLogLevel(Log.Lvl.INFO);
            // Replays the buffered header into the new file only, since the screen already shows
            // it.
            Log.LogMessages(initLmsg, Log.OutputType.FILE);

            // Uses jobStart, set at class initialization, rather than the current time.
            Log.LogLine(Log.Lvl.HEADER, "Job started at " + jobStart, true, Log.OutputType.BOTH);

            // Holds an exception from the main try block so the finally block can log the elapsed
            // time first and then rethrow it.
            Exception err = null;
            try
            {
                //Host specifics:
                Log.LogLine(Log.Lvl.INFO, "", true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.INFO, "Running  on: " + osVersion, true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.INFO, "Environment: " + runtimeVersion, true, Log.OutputType.BOTH);
                //is it mono?

                Type type = Type.GetType("Mono.Runtime");
                // Type.GetType returns null when no Mono.Runtime type exists. Where it exists, its
                // non-public static GetDisplayName method is invoked by reflection, and the result
                // is logged as the runtime version.
                if (type != null)
                {
                    MethodInfo displayName = type.GetMethod("GetDisplayName", BindingFlags.NonPublic | BindingFlags.Static);
                    if (displayName != null)
                        Log.LogLine(Log.Lvl.INFO, "Mono version: " + displayName.Invoke(null, null), true, Log.OutputType.BOTH);
                }
                Log.LogLine(Log.Lvl.INFO, "", true, Log.OutputType.BOTH);

                // Time zone data is initialized before the config XML is parsed from configFolder.
                // The finally block suppresses the message and stack printout for exceptions
                // containing "Cannot find timezone=" but still rethrows them. ConfigFile syntax
                // exceptions pass through finally to Main, which maps them to exit codes.
                TimeZones.Initialize();

                //read the configuration from the xml file, and validate it
                Config = new ConfigFile(Path.Combine(configFolder, "LorveTro++.config.xml"));

                //check the license benefits
                _ = Config.License.Benefits.Delay_Show;
                // Discard assignments that only evaluate these license properties. Any work or
                // exception in their getters happens here, before grabbing starts, together with
                // the Delay_Show read just above.
                _ = Config.License.Benefits.Abuse;
                _ = Config.License.Hw_Update;

                // Created only after Config exists. ProcessIndexPage and ProcessSameAsChannel
                // start and stop it whenever Mode contains 'm'.
                Timings = new UpdateTimer();
                // Log.Enable gates the per-show and per-channel summaries written by
                // LogProgrammeChange and LogChannelSummary.
                Log.Enable = Config.Logging; //output switch variable initialisation

                // The merger supplies XSource as the writer's starting document, XChannels as the
                // per-channel documents every SiteGrabber matches against, and XChannelsOriginal
                // for restoring a channel after a failure.
                var merger = new XmltvMerger(Config);
                // When Pass is false no grabbing happens, but the post-processing and statistics
                // steps after the try block still run.
                if (merger.Pass)
                {
                    //create the xmltv object that will contain the new epg data
                    var writer = new XmltvWriter(merger.XSource, Config);

                    // update post processing from config file and always first write to file!
                    var xwrite = false;
                    // Grabbing runs when no post-processing is configured, or when at least one
                    // post-process entry contains "grab=true". A single entry without that text
                    // skips straight to the "no epg update requested" message. Element 0 is read
                    // first, so the array must have at least one element.
                    if (Config.PostProcess[0] != null)
                    {
                        foreach (var postProcessSetting in Config.PostProcess)
                        {
                            // A plain substring test, so "grab=true" anywhere in the entry counts.
                            if (postProcessSetting.Contains("grab=true"))
                            {
                                xwrite = true;
                            }
                        }
                    }
                    else
                    {
                        xwrite = true;
                    }

                    // All channel processing and the final show totals live inside this branch.
                    if (xwrite == true)
                    {
                        //Log a warning if benefits apply.
                        if (Config.License.Benefits.Index_Only || Config.License.Benefits.Details_Show != "full")
                        {
                            // License limits on detail grabbing are announced once per run, before
                            // any channel. ProcessIndexPage enforces Index_Only by never fetching
                            // detail pages.
                            Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                            Log.LogLine(Log.Lvl.VERBOSE, "showdetails limitations in effect for license '" + Config.License.Benefits.Name + "' !!", Log.OutputType.SCREEN);
                            Log.LogLine(Log.Lvl.VERBOSE, "see WGLicense.log.txt", Log.OutputType.SCREEN);
                        }

                        //update each group in turn
                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                        // Legend for the one-character progress marks. "i" is printed for index
                        // pages, and the other letters are the show types that ProcessIndexPage
                        // assigns (c changed, g gap, r replaced, n new), with "." for unchanged
                        // shows.
                        Log.LogLine(Log.Lvl.VERBOSE, "      i=index  .=same  c=change  g=gab  r=replace  n=new", true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);

                        // Counts channels across all groups, not per group. It drives the channel
                        // delay (none before the first counted channel), the TotalChannelCnt cap
                        // and the progress numbering. It is not incremented when a channel leaves
                        // through one of the continue statements below.
                        var channelCount = 0;
                        foreach (var channelGroup in Config.ChannelGroups)
                        {
                            Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                            Log.LogLine(Log.Lvl.VERBOSE, string.Format("Group ({0}) {1}:", channelGroup.Number, channelGroup.Name), true, Log.OutputType.BOTH);
                            // Timespan counts extra days, so a Timespan of 0 requests one day and
                            // 6 requests seven.
                            Log.LogLine(Log.Lvl.VERBOSE, "update requested for - " + System.Convert.ToString(channelGroup.Channels.Count) + " - out of - " + System.Convert.ToString(Config.TotalChannelCnt) + " - channels for " + System.Convert.ToString(channelGroup.Settings.Timespan + 1) + " day(s)", true, Log.OutputType.BOTH);

                            // DateTime.MinValue marks one-show-only mode as off. Any other value
                            // is the time of the single show that ProcessIndexPage keeps.
                            if (DateTime.MinValue != channelGroup.Settings.TimeOneShowOnly)
                            {
                                Log.LogLine(Log.Lvl.VERBOSE, "one-show-only mode for show around " + channelGroup.Settings.TimeOneShowOnly.ToString("t"), true, Log.OutputType.BOTH);
                            }

                            // ProcessIndexPage reads the group's settings through this static
                            // field, not through a parameter, so the field must be set before the
                            // group's channels run.
                            ChannelSettings = channelGroup.Settings;
                            foreach (var channelConfig in channelGroup.Channels)
                            {
                                // Once the cap is reached, this break only leaves the current
                                // group. Each later group hits the same check on its first
                                // channel, logs the message again and processes nothing.
                                if (channelCount >= Config.TotalChannelCnt)
                                {
                                    Log.LogLine(Log.Lvl.VERBOSE, "Maximum number of allowed channels " + Config.TotalChannelCnt + " reached!", Log.OutputType.BOTH);
                                    break;
                                }

                                // Per-channel state. It carries the channel config, the site file
                                // settings (ScrubStrings), the merged channel document (XChannel),
                                // URL and date arrays, and flags such as Allowed, cancelled and
                                // lastError. Both the index loop below and ProcessIndexPage read
                                // and change these, and a second ElementProcessor created here
                                // handles URL building and template expansion for the index pages.
                                var cmsg = new SiteGrabber(Config, merger.XChannels, channelConfig);
                                var modeTxt = "";
                                // Only converts the update type into log text. A value not listed
                                // leaves modeTxt empty.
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
                                ElementProcessor processor = new ElementProcessor(cmsg, false);

                                var cookieMissing = false;
                                // A configured cookie file whose cookie collection is null is
                                // treated as not found. The channel is not grabbed, but it still
                                // reaches the per-channel save and counter at the end of the loop.
                                if ((cmsg.ScrubStrings.LoadCookie != null) && (cmsg.ScrubStrings.Cookies == null))
                                {
                                    cookieMissing = true;
                                    Log.LogLine(Log.Lvl.ERROR, "", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, string.Format("({3,4}/{4,-4}) {1} -- chan. (xmltv_id={0}) -- mode {2}", cmsg.Channel.XmltvId, cmsg.Channel.Site.ToUpper(), modeTxt, channelCount + 1, Config.TotalChannelCnt), true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, "cannot find " + configFolder + cmsg.ScrubStrings.LoadCookie + " !", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, "loadcookie failed! ... cannot update this channel", true, Log.OutputType.BOTH);

                                    // A flag for the statistics text, not a count.
                                    Totals.SiteIniSummaries[cmsg.Channel.Site].CookieNotFound = 1;
                                }


                                // Three conditions must all hold to grab: an update type other
                                // than None, no missing cookie, and a site file that was
                                // decrypted. Otherwise only the skip messages in the else branch
                                // are logged.
                                if ((cmsg.Channel.UpdateT != ConfigFile.UpdateType.None) && (cookieMissing == false) && (cmsg.ScrubStrings.Decryption_Fails == false))
                                {
                                    // Delay before this channel: the group value, replaced by the
                                    // site file value when that is nonzero, then raised to the
                                    // license minimum when that is larger. Group 2, site 0 and
                                    // license 5 give 5 plus a "pause .." line; site 3 and license
                                    // 1 give 3.
                                    var customDelay = channelGroup.Settings.ChanDelay;
                                    if (cmsg.ScrubStrings.ChanDelay != 0)
                                    {
                                        customDelay = cmsg.ScrubStrings.ChanDelay;
                                    }

                                    // The first counted channel of the run never waits. Later
                                    // channels wait even when the previous one was skipped.
                                    if (channelCount != 0)
                                    {
                                        if (Config.License.Benefits.Delay_Channel > customDelay)
                                        {
                                            customDelay = Config.License.Benefits.Delay_Channel;
                                            Log.LogLine(Log.Lvl.HEADER, "pause ..", Log.OutputType.SCREEN);
                                        }
                                        Utils.Wait(customDelay); //make the program pauze, some servers can't handle fast subsequent requests
                                    }
                                    Log.LogLine(Log.Lvl.INFO, "", true, Log.OutputType.BOTH);

                                    // An empty AsChannel means the channel is grabbed from its own
                                    // site. A non-empty value makes it a copy of another channel,
                                    // handled by ProcessSameAsChannel in the else branch.
                                    if (cmsg.AsChannel == "")
                                    {
                                        Log.LogLine(Log.Lvl.VERBOSE, string.Format("({3,4}/{4,-4}) {1} -- chan. (xmltv_id={0}) -- mode {2}", cmsg.Channel.XmltvId, cmsg.Channel.Site.ToUpper(), modeTxt, channelCount + 1, Config.TotalChannelCnt), true, Log.OutputType.BOTH);

                                        // A license-blocked site file ends the channel through
                                        // continue. That skips the per-channel save and the
                                        // channelCount increment.
                                        if (cmsg.ScrubStrings.License_Block)
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "Cannot grab from " + channelConfig.Site + " , siteini blocked due to a license restriction", Log.OutputType.BOTH);
                                            Log.LogLine(Log.Lvl.CONSOLE, "", Log.OutputType.SCREEN);
                                            continue;
                                        }

                                        //Do we want to create a list of channels?
                                        if ((cmsg.Channel.IsCombiChannel) && (cmsg.Channel.IsCombiChannelFirst))
                                        {
                                            // For the first channel of a combination set, the
                                            // merged per-channel document is rebuilt from the
                                            // programmes the writer's target holds now. Matching
                                            // in ProcessIndexPage then runs against the latest
                                            // combined data.
                                            SyncChannelProgrammes(merger, writer, cmsg.Channel.XmltvId);
                                        }

                                        if (cmsg.Period != "")
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "        for the period " + cmsg.Period, true, Log.OutputType.BOTH);
                                        }

                                        //Are we handing a listchannel?
                                        var channelListCreated = false;
                                        // A site file with IndexSiteId produces a channel list
                                        // file instead of programmes. The loop below writes that
                                        // list, and the channel then ends through continue.
                                        var listChannel = (cmsg.ScrubStrings.IndexSiteId != null);

                                        var segName = cmsg.Channel.ChannelListCreationSegmentName; //v4.2.5 file name from channel element with autoupdate="channellist" atttribute

                                        // One downloader for every index page of this channel. Its
                                        // Error flag is read after the downloads to decide whether
                                        // the index data is usable.
                                        PageDownloader oriGet = new PageDownloader(cmsg);
                                        // Set to 1 at the start of every page; 0 only until then.
                                        var subPageNumber = 0;
                                        // Days requested. The site file's MaxDays may lower this
                                        // further below.
                                        var dayCount = channelGroup.Settings.Timespan + 1;

                                        // tuner variables
                                        var indexPage = new StringBuilder("");
                                        // Index text from all pages and subpages of this channel
                                        // is collected into indexPage and handed to
                                        // ProcessIndexPage as one string. When the site file keeps
                                        // its index page and an earlier channel of the same site
                                        // stored one, that text is reused and nothing is
                                        // downloaded. BuildUrl is still called once per day with
                                        // its result discarded, and an "i" is printed each time.
                                        // UrlDate is sized to dayCount just before.
                                        if (cmsg.ScrubStrings.KeepIndexPage && Config.Sites[cmsg.Channel.Site].IndexPage != null)
                                        {

                                            // reuse cached index page
                                            indexPage.Clear();
                                            indexPage.Append(Config.Sites[cmsg.Channel.Site].IndexPage);
                                            cmsg.UrlDate = new string[dayCount];
                                            for (int day = 0; day < dayCount; day++)
                                            {
                                                Log.LogRaw(Log.Lvl.VERBOSE, "i", Log.OutputType.SCREEN);
                                                cmsg.ScrubStrings.BuildUrl("index", cmsg, day, 1, false, processor);
                                            }
                                        }
                                        else
                                        {

                                            // standard get index page
                                            string stopString = "";
                                            // Default subpage limit. A list format replaces it
                                            // with the list length, and no subpages means one
                                            // fetch per page.
                                            var subPageMax = 8;
                                            // Subpages are active whenever the site file defines a
                                            // page format.
                                            var subPages = (cmsg.ScrubStrings.PageFormat != null);
                                            // Counts fetches within the current page and is reset
                                            // at the start of each page.
                                            var index = 0;


                                            // subPageNumber is still 0 here, so this branch is
                                            // taken whenever subpages are active. It first parses
                                            // the subpage format without a processor. After the
                                            // first subpage is fetched, the format is parsed again
                                            // with the processor (see the subPageComposerUsed
                                            // block inside the loop).
                                            if (subPages && subPageNumber == 0)
                                            {

                                                // init loop
                                                cmsg.ScrubStrings.ParseSubPageFormat(null);
                                                // init stopstring
                                                if (cmsg.ScrubStrings.SubPageFormatType != "list")
                                                {
                                                    // A non-list format stops fetching subpages once a
                                                    // fetched page contains this site file string.
                                                    stopString = cmsg.ScrubStrings.SubPageStopString;
                                                }
                                                else
                                                {
                                                    // For list formats the stop string is a random word.
                                                    // The stop-string test further down only runs for
                                                    // non-list formats, which take theirs from the site
                                                    // file.
                                                    stopString = Utils.RandomWord(24, 36);
                                                }
                                                // set subpagemax
                                                if (cmsg.ScrubStrings.SubPageFormatType == "list")
                                                {
                                                    // A list format fetches exactly one subpage per list
                                                    // entry.
                                                    subPageMax = cmsg.ScrubStrings.SubPageList.Length;
                                                }
                                            }
                                            else
                                            {
                                                subPageMax = 1;
                                            }

                                            // restrain days limit by channels setting
                                            var maxPages = cmsg.ScrubStrings.MaxPages;
                                            // Page count from the requested days, the site file's
                                            // MaxPages and MaxDays: dayCount is first capped at
                                            // MaxDays, then pages = 1 +
                                            // MaxPages*(dayCount-1)/MaxDays in integer arithmetic.
                                            // With MaxPages 2 and MaxDays 14, 8 days give 1 +
                                            // 14/14 = 2 pages and 7 days give 1 + 12/14 = 1 page.
                                            var maxDays = cmsg.ScrubStrings.MaxDays;
                                            if (dayCount > maxDays)
                                            {
                                                dayCount = maxDays;
                                            }

                                            var pages = 0;
                                            // MaxDays of 0 or less gives no pages, so no download
                                            // happens and the channel ends with the empty-index
                                            // error below.
                                            if (maxDays > 0)
                                            {
                                                pages = 1 + ((maxPages * (dayCount - 1)) / maxDays);
                                            }
                                            // Stored for the channel list writer.
                                            cmsg.Pages = pages; // needed when writing channel list
                                            // UrlIndex gets one URL per page and UrlDate one slot
                                            // per requested day.
                                            cmsg.UrlIndex = new string[pages];
                                            cmsg.UrlDate = new string[dayCount];


                                            // Assigning pages to page inside the loop ends it
                                            // early. This happens after an empty result without
                                            // subpages, and once a channel list has been written.
                                            for (var page = 0; page < pages; page++)
                                            {

                                                // index still holds the fetch count from the
                                                // previous page here. This check only logs an error;
                                                // it does not stop the fetching.
                                                if ((subPageMax < index) && subPages)
                                                {
                                                    Log.LogLine(Log.Lvl.ERROR, $"index subpage loop reached maximum number ({subPageMax})", true, Log.OutputType.BOTH);
                                                    Log.LogLine(Log.Lvl.ERROR, "see log file for details", true, Log.OutputType.BOTH);
                                                    Log.LogLine(Log.Lvl.INFO, "check website index page and subpage test string in siteini file!", true, Log.OutputType.BOTH);

                                                }
                                                // Subpages are numbered from 1 within each page. The
                                                // SubPageList lookup (subPageNumber - 1), the debug
                                                // headings and the header selection all use this
                                                // 1-based number.
                                                subPageNumber = 1; // for index pages with subpages noneindex-page. URLIndex
                                                index = 0;
                                                // ============================
                                                // retrieve the page from a website
                                                string textResult = "";
                                                // One iteration per subpage, or exactly one when
                                                // subpages are off. The loop ends when a fetch
                                                // returns no text or subPageNumber passes
                                                // subPageMax.
                                                do
                                                {
                                                    // Day offset served by this page:
                                                    // page*MaxDays/MaxPages, capped at the last
                                                    // requested day. With MaxDays 14 and MaxPages 2,
                                                    // page 0 is day 0 and page 1 is day 7.
                                                    var day = (page * cmsg.ScrubStrings.MaxDays) / cmsg.ScrubStrings.MaxPages;
                                                    if (day > dayCount - 1)
                                                    {
                                                        day = dayCount - 1;
                                                    }

                                                    // The URL date is the current UTC time minus the
                                                    // site file Offset, plus this page's day offset. It
                                                    // is stored with the day number for the URL builder.
                                                    cmsg.ActualUrlDate = DateTime.UtcNow.Add(-cmsg.ScrubStrings.Offset).AddDays(day);
                                                    cmsg.Day = day;

                                                    // On the first subpage of each page, a
                                                    // composer-based subpage setup is processed before
                                                    // the URL is built.
                                                    if (subPages && subPageNumber == 1)
                                                    {
                                                        if (cmsg.ScrubStrings.subPageComposerUsed)
                                                        {
                                                            processor.ProcessSubpages(cmsg.ScrubStrings);
                                                        }
                                                    }

                                                    // BuildUrl's result is also stored on the processor.
                                                    // ProcessUrlIndex then yields the index URL used for
                                                    // the rest of this iteration.
                                                    processor.UrlIndex = cmsg.ScrubStrings.BuildUrl("index", cmsg, day, subPageNumber, subPages, processor); // v4.2.5 videohub - experimental

                                                    string indexUrl = processor.ProcessUrlIndex(cmsg.ScrubStrings);

                                                    // Joins the DateFormat entries after the first, each
                                                    // preceded by "|", for the debug lines only. Entries
                                                    // x and y give "|x|y".
                                                    string formatValues = "";
                                                    for (int i = 1; i < cmsg.ScrubStrings.DateFormat.Length; i++)
                                                    {
                                                        formatValues = formatValues + "|" + cmsg.ScrubStrings.DateFormat[i];
                                                    }

                                                    // Set when the preload debug block has already
                                                    // printed the date format line, so the index debug
                                                    // block does not print it a second time.
                                                    var debugmode = false;
                                                    // A preload URL is built for the same day and
                                                    // subpage. It is requested before the index URL (see
                                                    // urlSet below), and its headers end up at key 0 of
                                                    // the header collection. Debug output is switched on
                                                    // by "debug" in the first element of the preload
                                                    // entry.
                                                    if (cmsg.ScrubStrings.UrlIndexPreload != null)
                                                    {
                                                        // preload index page or other resource
                                                        processor.UrlPreload = cmsg.ScrubStrings.BuildUrl("preload", cmsg, day, subPageNumber, subPages, processor);


                                                        // debugger helper
                                                        if (cmsg.ScrubStrings.UrlIndexPreload[0].Contains("debug"))
                                                        {
                                                            debugmode = true;
                                                            Log.LogLine(Log.Lvl.INFO, "debugging information siteini; urlpreload builder", true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "siteini entry :", true, Log.OutputType.BOTH);
                                                            string siteIniEntry = "";
                                                            for (int i = 1; i < cmsg.ScrubStrings.UrlIndexPreload.Length; i++)
                                                            {
                                                                siteIniEntry = siteIniEntry + cmsg.ScrubStrings.UrlIndexPreload[i] + "|";
                                                            }
                                                            Log.LogLine(Log.Lvl.INFO, "url_preload :", true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "   " + siteIniEntry.Trim('|'), true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "urldate format type: " + cmsg.ScrubStrings.DateFormat[0] + ", value: " + formatValues, true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "url_preload created:", true, Log.OutputType.BOTH);
                                                            Log.LogLine(Log.Lvl.INFO, "   " + processor.UrlPreload, true, Log.OutputType.BOTH);

                                                        }
                                                        // debugger helper
                                                    }

                                                    // A URL starting with "//" becomes a file: URL, so
                                                    // the download step below treats it as a file.
                                                    if (indexUrl.StartsWith("//"))
                                                    {
                                                        indexUrl = "file:" + indexUrl;
                                                    }

                                                    // Stored before BuildIndexHeaders runs, because that
                                                    // method reads this page's URL to count header
                                                    // columns.
                                                    cmsg.UrlIndex[page] = indexUrl;
                                                    // robots.txt is consulted once per channel: on the
                                                    // first fetch of the first page, for http URLs that
                                                    // do not point at localhost, and only when Mode
                                                    // lacks '!'. The result stays in Allowed for later
                                                    // pages and is passed to every download call.
                                                    if ((!Config.Mode.Contains('!')) && (indexUrl.StartsWith("http")) && (!indexUrl.Contains("http://localhost")) && (page == 0 && index == 0))
                                                    {
                                                        cmsg.Allowed = cmsg.ScrubStrings.IsAllowedByRobots(indexUrl, channelGroup.Settings);
                                                    }
                                                    // The downloads below still run, with Allowed passed
                                                    // to them. The warning repeats on every later fetch
                                                    // of this channel while Allowed is false.
                                                    if (!cmsg.Allowed)
                                                    {
                                                        Log.LogLine(Log.Lvl.WARNING, "", true, Log.OutputType.BOTH);
                                                        Log.LogLine(Log.Lvl.WARNING, "  !! -- WARNING : " + cmsg.Channel.Site + " doesn't allow epg grabbing !!", true, Log.OutputType.BOTH);
                                                        Log.LogLine(Log.Lvl.WARNING, "it is advised to disable this channel / site from your channel list", true, Log.OutputType.BOTH);
                                                        Log.LogLine(Log.Lvl.WARNING, "", true, Log.OutputType.BOTH);
                                                        // A flag for the statistics text, not a count.
                                                        Totals.SiteIniSummaries[cmsg.Channel.Site].RobotsDisallow = 1;
                                                    }


                                                    // An empty index URL skips header building and
                                                    // downloading and leaves textResult as it was. On a
                                                    // page's first fetch that is empty, which ends the
                                                    // fetching below.
                                                    if (indexUrl != "")
                                                    {
                                                        // debugger helper
                                                        if (cmsg.ScrubStrings.UrlIndex[0].Contains("debug"))
                                                        {

                                                            // Debug output is switched on by "debug" in the
                                                            // first element of the site file's url_index entry.
                                                            // Its heading lines appear only on the first subpage
                                                            // of the first page; the entry and URL lines repeat
                                                            // for every fetch.
                                                            if (page == 0 && subPageNumber < 2)
                                                            {
                                                                Log.LogLine(Log.Lvl.INFO, "debugging information siteini; urlindex builder", true, Log.OutputType.BOTH);
                                                                Log.LogLine(Log.Lvl.INFO, "siteini entry :", true, Log.OutputType.BOTH);
                                                            }

                                                            string siteIniEntry = "";
                                                            for (int i = 1; i < cmsg.ScrubStrings.UrlIndex.Length; i++)
                                                            {
                                                                siteIniEntry = siteIniEntry + cmsg.ScrubStrings.UrlIndex[i] + "|";
                                                            }
                                                            // The date format line is printed here only when the
                                                            // preload debug block has not already printed it.
                                                            if ((debugmode == false) && (page == 0 && subPageNumber < 2))
                                                            {
                                                                Log.LogLine(Log.Lvl.INFO, "urldate format type: " + cmsg.ScrubStrings.DateFormat[0] + ", value: " + formatValues, true, Log.OutputType.BOTH);
                                                            }
                                                            Log.LogLine(Log.Lvl.INFO, "   " + siteIniEntry.Trim('|'), true, Log.OutputType.BOTH);

                                                            // Subpage format details and the subpage list are
                                                            // printed once, on the first subpage of the first
                                                            // page.
                                                            if (subPages && page == 0 && subPageNumber == 1)
                                                            {
                                                                formatValues = "";
                                                                for (int i = 1; i < cmsg.ScrubStrings.PageFormat.Length; i++)
                                                                {
                                                                    formatValues = formatValues + "|" + cmsg.ScrubStrings.PageFormat[i];
                                                                }

                                                                Log.LogLine(Log.Lvl.INFO, "subpage format type: " + cmsg.ScrubStrings.PageFormat[0] + ", value: " + formatValues, true, Log.OutputType.BOTH);
                                                                if (cmsg.ScrubStrings.SubPageList != null)
                                                                {
                                                                    Log.LogLine(Log.Lvl.INFO, "subpage list:", true, Log.OutputType.BOTH);
                                                                    foreach (var element in cmsg.ScrubStrings.SubPageList)
                                                                    {
                                                                        Log.LogLine(Log.Lvl.INFO, element, true, Log.OutputType.BOTH);
                                                                    }
                                                                }
                                                            }
                                                            if (page == 0 && subPageNumber < 2)
                                                            {
                                                                Log.LogLine(Log.Lvl.INFO, "url_index created:", true, Log.OutputType.BOTH);
                                                            }
                                                            Log.LogLine(Log.Lvl.INFO, "   " + indexUrl, true, Log.OutputType.BOTH);

                                                        }
                                                        // debugger helper


                                                        // check index delay
                                                        var indexDelay = channelGroup.Settings.IndexDelay;
                                                        // Index delay uses the same precedence as the
                                                        // channel delay: the group value, the site file
                                                        // value when nonzero, and the license minimum when
                                                        // larger.
                                                        if (cmsg.ScrubStrings.IndexDelay != 0)
                                                        { indexDelay = cmsg.ScrubStrings.IndexDelay; }
                                                        if (Config.License.Benefits.Delay_Index > indexDelay)
                                                        {
                                                            indexDelay = Config.License.Benefits.Delay_Index;
                                                        }

                                                        // Waits before every page except the first. With
                                                        // subpages it waits before every fetch, including
                                                        // the first subpage of the first page.
                                                        if ((page != 0) | subPages)
                                                        {
                                                            Utils.Wait(indexDelay);
                                                        }

                                                        // build new urlindex header collection
                                                        var NewUrlIndexHeaderCollection = new Dictionary<int, string[]>();
                                                        // Header sets for this page, keyed from 0, built
                                                        // from the site file's index headers. The empty
                                                        // dictionary created just above is replaced.
                                                        NewUrlIndexHeaderCollection = BuildIndexHeaders(cmsg, page);

                                                        // process the UrlPreload header extra element
                                                        var headerSetCount = NewUrlIndexHeaderCollection.Count;
                                                        // One more slot when a preload URL exists, because
                                                        // the preload request also needs a header set.
                                                        if (processor.UrlPreload != "") headerSetCount++;

                                                        // build subpage headers collection from siteini headerlist
                                                        if (subPages)
                                                        {
                                                            // With subpages, the index header list, when
                                                            // present, replaces the subpage header list.
                                                            if (cmsg.ScrubStrings.UrlIndexHeaderList != null)
                                                            {
                                                                cmsg.ScrubStrings.SubPageHeaderList = cmsg.ScrubStrings.UrlIndexHeaderList;
                                                            }

                                                            // determine adjustmentfactor
                                                            var postBackAdjustment = 0;
                                                            // With a postback or a preload, key 0 of the final
                                                            // collection holds the first request's headers and
                                                            // the subpage's own set goes to key 1. These two
                                                            // adjustments keep the numbering aligned with that
                                                            // layout.
                                                            if (cmsg.ScrubStrings.IsUrlIndexPostBack)
                                                            {
                                                                postBackAdjustment = 1;
                                                            }
                                                            var preloadAdjustment = 0;

                                                            if (cmsg.ScrubStrings.UrlIndexPreload != null)
                                                            {
                                                                preloadAdjustment++;
                                                            }

                                                            var subPageHeaderList = cmsg.ScrubStrings.SubPageHeaderList;

                                                            var subHeader = subPageNumber;
                                                            // An empty first list entry selects the header set
                                                            // by subpage number, plus one for a postback, capped
                                                            // at the number of sets. The list must have at least
                                                            // two entries.
                                                            if (subPageHeaderList[1] == "")
                                                            {
                                                                subHeader = subHeader + postBackAdjustment;
                                                                if (subHeader > NewUrlIndexHeaderCollection.Count)
                                                                {
                                                                    subHeader = NewUrlIndexHeaderCollection.Count;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Otherwise the list entry for this subpage is used.
                                                                // "-" on a later subpage repeats the previous entry,
                                                                // and a position past the end of the list leaves the
                                                                // target empty.
                                                                var targetSubHeader = "";
                                                                if (subPageHeaderList.Length > subPageNumber + postBackAdjustment)
                                                                {
                                                                    targetSubHeader = subPageHeaderList[subPageNumber + postBackAdjustment];
                                                                }
                                                                if (targetSubHeader == "-" && subPageNumber != 1)
                                                                {
                                                                    targetSubHeader = subPageHeaderList[subPageNumber + postBackAdjustment - 1];
                                                                }

                                                                var site = cmsg.ScrubStrings.FileName;

                                                                // The chosen entry must be a 1-based set number.
                                                                // Non-numeric or empty text gives 1, zero gives 1,
                                                                // and a number above the set count gives the count.
                                                                // Every correction except the empty case is logged
                                                                // to the file.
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
                                                            // Converts to a 0-based key, shifted up by one when
                                                            // a preload exists. Without preload or postback, a
                                                            // list entry "2" on subpage 1 selects key 1.
                                                            subHeader = subHeader + preloadAdjustment - 1;

                                                            // reorder collection based on subdetail.headerlist setting
                                                            var TempHeaderCollection = new Dictionary<int, string[]>(NewUrlIndexHeaderCollection);
                                                            // The selected set is copied out of a snapshot, and
                                                            // the collection is rebuilt with one entry, or with
                                                            // two when a preload or postback needs the first set
                                                            // at key 0.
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

                                                        // Without subpages, the site file's header list maps
                                                        // request positions to header sets: entry i+1 is the
                                                        // 1-based set number for request i. For sets A and B
                                                        // and list entries "2" and "1", the requests get B
                                                        // and then A. Invalid values are corrected to 1 or
                                                        // to the set count, as in the subpage branch.
                                                        if (!subPages && cmsg.ScrubStrings.UrlIndexHeaderList != null)
                                                        {

                                                            // build urlindex headers collection from siteini headerlist
                                                            var headerList = cmsg.ScrubStrings.UrlIndexHeaderList;
                                                            var headerNumber = 0;
                                                            var headerValue = "";
                                                            var site = cmsg.ScrubStrings.FileName;


                                                            // reorder collection based on urlindex.headerlist setting
                                                            var TempHeaderCollection = new Dictionary<int, string[]>(NewUrlIndexHeaderCollection);
                                                            NewUrlIndexHeaderCollection.Clear();

                                                            // The loop runs to headerSetCount, which includes
                                                            // the preload slot, so the list needs that many
                                                            // entries after its first element.
                                                            for (int i = 0; i < headerSetCount; i++)
                                                            {
                                                                headerValue = headerList[i + 1];

                                                                if (!Int32.TryParse(headerValue, out headerNumber))
                                                                {
                                                                    headerNumber = 1;
                                                                    if (headerValue != "")
                                                                    {
                                                                        Log.LogLine(Log.Lvl.ERROR, "headerlist value :" + headerValue + " must be an integer!!", Log.OutputType.FILE);
                                                                        Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + headerNumber + " !", Log.OutputType.FILE);
                                                                        Log.LogLine(Log.Lvl.VERBOSE, "Correct the urlindex.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                    }
                                                                }
                                                                else
                                                                if (headerNumber == 0)
                                                                {
                                                                    headerNumber = 1;

                                                                    Log.LogLine(Log.Lvl.ERROR, "headerlist value : 0 not allowed!", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + headerNumber + " !", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "Correct the urlindex.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                }
                                                                else
                                                                if (headerNumber > TempHeaderCollection.Count)
                                                                {
                                                                    headerNumber = TempHeaderCollection.Count;

                                                                    Log.LogLine(Log.Lvl.ERROR, "headerlist value : " + headerValue + " bigger than number of headersets", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "value replaced by : " + TempHeaderCollection.Count + " !", Log.OutputType.FILE);
                                                                    Log.LogLine(Log.Lvl.VERBOSE, "Correct the urlindex.headers {list|...} in " + site, Log.OutputType.FILE);
                                                                }
                                                                // headerNumber is 1-based and the snapshot keys are
                                                                // 0-based.
                                                                NewUrlIndexHeaderCollection.Add(i, TempHeaderCollection[headerNumber - 1]);

                                                            }
                                                        }

                                                        // read index header collection for looping
                                                        var TempHeaderCollection1 = new Dictionary<int, string[]>(NewUrlIndexHeaderCollection);

                                                        // start collection url headers postdata modification and expansion of variable-elements
                                                        string[] PostDataSet = null;
                                                        // The original sets are snapshotted into
                                                        // TempHeaderCollection1 before this loop, because
                                                        // the loop overwrites entries of the live collection
                                                        // and, with a preload, shifts them by one key.
                                                        string[] headerSet = null;


                                                        //process a headerset
                                                        var debugUrlIndex = false;

                                                        // Count is read again on every pass, and with a
                                                        // preload the first store adds a new key, which
                                                        // lengthens the loop by one. With one index set plus
                                                        // a preload: pass 0 expands the index set and stores
                                                        // it at key 1; pass 1 finds no snapshot entry, takes
                                                        // UrlPreloadHeaders, and as the last slot stores
                                                        // them at key 0. This matches the preload-then-index
                                                        // order of urlSet.
                                                        for (int headerSetIndex = 0; headerSetIndex < NewUrlIndexHeaderCollection.Count; headerSetIndex++)
                                                        {
                                                            if (headerSetIndex < TempHeaderCollection1.Count)
                                                            {
                                                                headerSet = TempHeaderCollection1[headerSetIndex];
                                                            }
                                                            else
                                                            {
                                                                // Positions beyond the snapshot belong to the
                                                                // preload request.
                                                                headerSet = cmsg.ScrubStrings.UrlPreloadHeaders;
                                                            }

                                                            if (headerSet != null)
                                                            {
                                                                // A fresh array per set. When headerSet is null,
                                                                // PostDataSet keeps the previous pass's array (null
                                                                // on the first pass), and that array is what gets
                                                                // stored.
                                                                PostDataSet = new string[headerSet.Length];
                                                                // Any exception while reading the first url_index
                                                                // element, such as a missing entry, is ignored and
                                                                // only leaves debug output off.
                                                                try
                                                                {
                                                                    if (cmsg.ScrubStrings.UrlIndex[0].Contains("debug"))
                                                                    {
                                                                        debugUrlIndex = true;
                                                                    }
                                                                }
                                                                catch
                                                                { }
                                                                if (debugUrlIndex == false)
                                                                {
                                                                    // Debug output can also be requested through a site
                                                                    // file operation whose text starts with "url_index"
                                                                    // and contains "(debug".
                                                                    foreach (var element in cmsg.ScrubStrings.Operations.Values)
                                                                    {
                                                                        if (element.StartsWith("url_index") && (element.Contains("(debug")))
                                                                        {
                                                                            debugUrlIndex = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                }



                                                                for (int headerIndex = 0; headerIndex < PostDataSet.Length; headerIndex++)
                                                                {
                                                                    var header = headerSet[headerIndex];

                                                                    // For a postback, set 1 is the postback request
                                                                    // itself. Only its method header is replaced, by the
                                                                    // second method of the sequence in upper case; every
                                                                    // header is copied without placeholder expansion.
                                                                    if (headerSetIndex == 1 && cmsg.ScrubStrings.IsUrlIndexPostBack)
                                                                    {
                                                                        if (header.StartsWith("method="))
                                                                        {
                                                                            header = "method=" + cmsg.ScrubStrings.UrlIndexMethodSequence[1].ToUpper();
                                                                        }
                                                                        PostDataSet[headerIndex] = header;
                                                                    }
                                                                    else
                                                                    {
                                                                        var headerBuilder = new StringBuilder(header);

                                                                        // keep in main string builder
                                                                        if (header.StartsWith("postdata"))
                                                                        {
                                                                            // Post data headers always get the full placeholder
                                                                            // expansion. Channel-specific post data replaces the
                                                                            // site file's post data, but only in the first set.
                                                                            if (headerSetIndex == 0 && cmsg.UrlIndexPostData != null)
                                                                            { // override standard postdata headerpost if youre not using overruleheaderpost
                                                                                header = cmsg.UrlIndexPostData;
                                                                            }

                                                                            // The postdata debug heading is left out on the
                                                                            // first page of a postback.
                                                                            if (headerSetIndex == 0 && debugUrlIndex == true)
                                                                            {
                                                                                if (!cmsg.ScrubStrings.IsUrlIndexPostBack || page != 0)
                                                                                {
                                                                                    Log.LogLine(Log.Lvl.INFO, "url_index.header postdata:", true, Log.OutputType.BOTH);
                                                                                    Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                                                    Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                                                                }
                                                                            }


                                                                            // Placeholders are quoted names inside the header
                                                                            // text. 'urldate' becomes this day's URL date,
                                                                            // 'channel' the channel's site id, and the two
                                                                            // credential names the configured user and password.
                                                                            header = header.Replace("'urldate'", cmsg.UrlDate[day]);
                                                                            header = header.Replace("'channel'", cmsg.Channel.SiteId);
                                                                            header = header.Replace("'config_credentials_user'", cmsg.Credentials_User);
                                                                            header = header.Replace("'config_credentials_password'", cmsg.Credentials_Password);

                                                                            // Variable elements and globals are expanded only
                                                                            // when there is no postback or the first request of
                                                                            // the sequence is a POST.
                                                                            if (!cmsg.ScrubStrings.IsUrlIndexPostBack || cmsg.ScrubStrings.UrlIndexMethodSequence[0].ToUpper() == "POST")
                                                                            { // index page variable element for postbacks with method=GET in the first element not allowed !
                                                                                header = header.Replace("'index_variable_element'", cmsg.VariableElement);

                                                                                // Each public property N of ExtraStringInfo replaces
                                                                                // the placeholder 'global_N' with that property's
                                                                                // value on cmsg.Globals.
                                                                                foreach (var element in typeof(ExtraStringInfo).GetProperties())
                                                                                {
                                                                                    header = header.Replace("'global_" + element.Name + "'", element.GetValue(cmsg.Globals, null).ToString());
                                                                                }
                                                                            }

                                                                            // replace index temp marker
                                                                            if (header.Contains("'index_temp"))
                                                                            {
                                                                                // Markers beginning with 'index_temp are left to the
                                                                                // processor's template resolver.
                                                                                header = processor.ResolveTemplate(header, false);
                                                                            }

                                                                            // replace subpage marker
                                                                            if (header.Contains("'subpage'") && cmsg.ScrubStrings.SubPageList != null)
                                                                            {
                                                                                // SubPageList is 0-based while subPageNumber starts
                                                                                // at 1, so subpage 1 uses list entry 0.
                                                                                header = header.Replace("'subpage'", cmsg.ScrubStrings.SubPageList[subPageNumber - 1]);
                                                                            }

                                                                            PostDataSet[headerIndex] = header;

                                                                            if (debugUrlIndex == true)
                                                                            {
                                                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // Headers other than post data are expanded only
                                                                            // when they contain one of these markers. 'urldate'
                                                                            // and 'subpage' are not replaced in them.
                                                                            var hasGlobal = false;

                                                                            foreach (var element in typeof(ExtraStringInfo).GetProperties())
                                                                            {
                                                                                if (header.Contains("'global_" + element.Name + "'"))
                                                                                {
                                                                                    hasGlobal = true;
                                                                                    break;
                                                                                }
                                                                            }
                                                                            if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'config_credentials") | header.Contains("'channel'") | hasGlobal == true)
                                                                            {
                                                                                if (debugUrlIndex == true)
                                                                                {
                                                                                    if (!cmsg.ScrubStrings.IsUrlIndexPostBack || page != 0)
                                                                                    {
                                                                                        Log.LogLine(Log.Lvl.INFO, "url_index.header:", true, Log.OutputType.BOTH);
                                                                                        Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                                                        Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                                                                    }
                                                                                }

                                                                                // 'channel' is replaced first; the processor's
                                                                                // resolver then handles the remaining markers.
                                                                                headerBuilder.Replace("'channel'", cmsg.Channel.SiteId);
                                                                                header = processor.ResolveTemplate(headerBuilder.ToString(), false);

                                                                                if (debugUrlIndex == true)
                                                                                {
                                                                                    Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                                                }
                                                                            }
                                                                            PostDataSet[headerIndex] = header;
                                                                        }
                                                                    }
                                                                }

                                                            }

                                                            // With a preload, sets are stored one key higher,
                                                            // and the last pass's set (the preload headers) goes
                                                            // to key 0. Without a preload, each set stays at its
                                                            // own key.
                                                            if (processor.UrlPreload != "")
                                                            {
                                                                if (headerSetIndex == headerSetCount - 1)
                                                                {
                                                                    NewUrlIndexHeaderCollection[0] = PostDataSet;
                                                                }
                                                                else
                                                                {
                                                                    NewUrlIndexHeaderCollection[headerSetIndex + 1] = PostDataSet;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                NewUrlIndexHeaderCollection[headerSetIndex] = PostDataSet;
                                                            }

                                                        }

                                                        // the new collection of urlindex-headers with postdata expanded and variables expanded
                                                        indexUrl = indexUrl.Replace("!??!", "|");

                                                        // get the index page
                                                        string[] urlSet = null;
                                                        // "!??!" inside the index URL has just been turned
                                                        // back into "|", so it now separates URLs. Requests:
                                                        // with a preload, the preload URL comes first and
                                                        // then the index URL or URLs. A postback with a
                                                        // single URL "U" is sent twice, giving ["U","U"].
                                                        // Otherwise there is one request per "|" column.
                                                        if (cmsg.ScrubStrings.UrlIndexPreload != null)
                                                        {
                                                            urlSet = (processor.UrlPreload + "|" + indexUrl).Split('|');
                                                        }
                                                        else if (cmsg.ScrubStrings.IsUrlIndexPostBack)
                                                        {
                                                            urlSet = indexUrl.Split('|');
                                                            if (urlSet.Length == 1)
                                                                urlSet = (indexUrl + "|" + indexUrl).Split('|');
                                                        }
                                                        else
                                                        {
                                                            urlSet = indexUrl.Split('|');
                                                        }

                                                        // Debug dump of the final header sets. Each key
                                                        // indexes urlSet, so sets and URLs pair up by
                                                        // position.
                                                        if (debugUrlIndex == true)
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

                                                        // Download route by URL prefix: http(s) through the
                                                        // engine the site file names, ftp, file or UNC paths
                                                        // read from disk, and any other text handed to
                                                        // RunExternalProgram. An engine name other than the
                                                        // three listed leaves textResult as it was.
                                                        if (indexUrl.StartsWith("http"))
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
                                                                // Wait blocks until the async download finishes. An
                                                                // exception inside it surfaces as an
                                                                // AggregateException, and it is not handled inside
                                                                // this loop.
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
                                                        if (indexUrl.StartsWith("ftp"))
                                                        { // download from ftp
                                                            textResult = PageDownloader.DownloadFtpPage(indexUrl, cmsg, Config);
                                                        }
                                                        else
                                                        if (indexUrl.StartsWith("file") | indexUrl.StartsWith("//") | indexUrl.StartsWith(@"\\"))
                                                        {  //v4.1.7 mm.StartsWith("\\\\") is UNC
                                                            // The site's configured folder is passed along with
                                                            // the file or UNC URL.
                                                            textResult = PageDownloader.LoadLocalFile(Config.Sites[cmsg.Channel.Site].Folder, indexUrl, cmsg.ScrubStrings, "i");
                                                        }
                                                        else
                                                        { // local file or direct-epg text
                                                            // Text that is neither a URL nor a path is given to
                                                            // RunExternalProgram, and its output is used as the
                                                            // page.
                                                            textResult = PageDownloader.RunExternalProgram(indexUrl, "i"); // external call to site specific procedure
                                                        }
                                                    }

                                                    // Null is normalized to empty, which the checks
                                                    // below treat as "no data".
                                                    if (textResult == null)
                                                    {
                                                        textResult = "";
                                                    }

                                                    // An empty result without subpages ends the whole
                                                    // page loop. With subpages it only caps index; the
                                                    // do-while then ends because the text is empty, and
                                                    // the next page still runs.
                                                    if (textResult == "")
                                                    {
                                                        if (!subPages)
                                                        {
                                                            page = pages;
                                                        }
                                                        else
                                                        {
                                                            index = subPageMax;
                                                        }

                                                    }
                                                    // ============================
                                                    // grab subpages from webserver
                                                    if ((subPageNumber == 1) && cmsg.ScrubStrings.subPageComposerUsed)
                                                    {
                                                        // After the first subpage of a composer-based
                                                        // format, globals and variables are taken from that
                                                        // page's text, the subpage format is parsed again
                                                        // with them, and subPageMax becomes the new list
                                                        // length.
                                                        processor.ApplyGlobalsAndVariables(textResult, cmsg.ScrubStrings);
                                                        cmsg.ScrubStrings.ParseSubPageFormat(processor);
                                                        subPageMax = cmsg.ScrubStrings.SubPageList.Length;  // v. 4.2.8 cleanup after subpage updates!
                                                    }

                                                    // ============================
                                                    // process index result

                                                    var ok = false;
                                                    // With non-list subpages, a page containing the stop
                                                    // string is discarded and its text cleared, which
                                                    // ends the subpage loop. If the third subpage holds
                                                    // the stop string, two pages are kept. List subpages
                                                    // append any non-empty text, and without subpages
                                                    // every result is appended.
                                                    if (subPages)
                                                    {
                                                        if (cmsg.ScrubStrings.SubPageFormatType != "list")
                                                        {
                                                            if (textResult != "")
                                                            {
                                                                if ((string.IsNullOrEmpty(stopString)) || (!textResult.Contains(stopString)))
                                                                {
                                                                    indexPage.Append(textResult);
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
                                                                indexPage.Append(textResult);
                                                                ok = true;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        indexPage.Append(textResult);
                                                        ok = true;
                                                    }
                                                    // Channel list mode writes the list once the last
                                                    // subpage of the first page has delivered data, or
                                                    // as soon as the downloader reports an error; page =
                                                    // pages then stops further pages. Without subpages
                                                    // subPageMax is 1, so this happens right after the
                                                    // first page.
                                                    if (listChannel)
                                                    {
                                                        if (!ok) indexPage.Append(textResult);
                                                        if ((subPageNumber == subPageMax && page == 0 && indexPage.Length != 0) || oriGet.Error) // ignore other pages when robots disallowed or unable to identify page
                                                        {
                                                            var channelListProcessor = new ElementProcessor(cmsg, false);
                                                            // "|" separates multiple values in parsed fields, so
                                                            // literal pipes in page text are stored as "!??!".
                                                            // The values are restored with Replace("!??!", "|")
                                                            // when written.
                                                            indexPage.Replace("|", "!??!");
                                                            if (!cmsg.ScrubStrings.KeepTabs)
                                                            { // v4.2.7 indexpage preserves tabs
                                                                indexPage.Replace('\t', ' ');
                                                            }
                                                            channelListProcessor.ApplyIndexValues(indexPage.ToString(), cmsg.ScrubStrings);
                                                            // The list is built from the index values the
                                                            // processor extracted, tagged with the program name,
                                                            // version and author.
                                                            writer.SaveSiteChannels(channelListProcessor.IndexSiteChannel, channelListProcessor.IndexSiteId, cmsg, ProgramInfo.NameVersionAuthor);
                                                            channelListCreated = true;
                                                            page = pages;
                                                        }
                                                    }
                                                    else if (!subPages && !ok)
                                                    {
                                                        indexPage.Append(textResult);
                                                    }
                                                    // With subpages the downloader's Error flag is
                                                    // cleared after every fetch. The error check after
                                                    // the loop therefore only sees errors from channels
                                                    // without subpages.
                                                    if (subPages && subPageNumber > 0)
                                                    {
                                                        oriGet.Error = false;  // ignore errors (robots.txt, etc)
                                                    }
                                                    // Both counters advance even when the text was
                                                    // empty; the while condition then decides whether
                                                    // another subpage is fetched.
                                                    subPageNumber++;
                                                    index++;
                                                }
                                                while (((textResult != "") && (subPageNumber <= subPageMax)));
                                                // Reset so the next page's first fetch starts from
                                                // empty text.
                                                textResult = "";

                                                GC.Collect(); // clean up //v5.0.3
                                            }
                                        }

                                        // A written channel list ends the channel here. Programme
                                        // processing, the per-channel save and the channel counter
                                        // are all skipped.
                                        if (channelListCreated)
                                        {
                                            Log.LogLine(Log.Lvl.CONSOLE, "", Log.OutputType.SCREEN);
                                            Log.LogLine(Log.Lvl.VERBOSE, "Channellist file " + segName + " created.", true, Log.OutputType.BOTH);
                                            continue;
                                        }

                                        // Only failures from this point on are handled per channel
                                        // by the catch below. Exceptions during the downloads
                                        // above reach Run's outer handler and end the whole run.
                                        try
                                        {
                                            // Literal pipes are escaped as in the channel list
                                            // branch, and tabs become spaces unless the site file
                                            // keeps them.
                                            indexPage.Replace("|", "!??!");
                                            if (!cmsg.ScrubStrings.KeepTabs)
                                            { // v4.2.7 
                                                indexPage.Replace('\t', ' ');
                                            }
                                            // Processing needs non-empty index text and no
                                            // remaining download error.
                                            if ((indexPage.Length > 0) && (!oriGet.Error))
                                            {
                                                if (cmsg.ScrubStrings.KeepIndexPage == true)
                                                {
                                                    // Cached on the site so later channels of the same
                                                    // site reuse the text through the KeepIndexPage
                                                    // branch near the top. The site's urlindex
                                                    // operations are then run once on this channel's
                                                    // processor.
                                                    Config.Sites[cmsg.Channel.Site].IndexPage = indexPage.ToString();
                                                    // v4.3.1 Cache processed column position headers
                                                    if (cmsg.ScrubStrings.Operations.Count > 0)
                                                    {
                                                        var urlIndexOperations = processor.CombineSelections("urlindex", cmsg.ScrubStrings.Operations);
                                                        processor.RunScript(urlIndexOperations, "urlindex", false);
                                                    }
                                                    // v4.3.1
                                                }

                                                // Returns true when any show was added or changed.
                                                // With Mode 'v' and changes, the merger's channel
                                                // document is refreshed from the writer's target and
                                                // the same index text is processed a second time.
                                                var changesMade = ProcessIndexPage(indexPage.ToString(), cmsg, writer);
                                                if ((Config.Mode.Contains('v')) & changesMade == true)
                                                {
                                                    Log.LogLine(Log.Lvl.VERBOSE, "Verifying result and performing remaining updates", true, Log.OutputType.BOTH);
                                                    merger.RefreshChannel(writer.XTarget, cmsg.Channel.XmltvId);
                                                    ProcessIndexPage(indexPage.ToString(), cmsg, writer);
                                                }
                                            }
                                            else
                                            if ((indexPage.Length == 0) || (oriGet.Error))
                                            {
                                                // No index text, or a download error, counts the
                                                // channel as inactive, flags the site, and throws.
                                                // The catch below then restores the old data and
                                                // saves.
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
                                            // Every failure inside the try lands here. After
                                            // logging by exception type, the channel's previous
                                            // guide data is put back, the document is saved, and
                                            // continue moves on to the next channel without
                                            // counting this one.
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
                                                // A GrabbingException carries its own prepared
                                                // message list, which is logged as is.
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
                                                    // Memory in megabytes (bytes divided by 1024 twice),
                                                    // logged before and after a forced collection.
                                                    Log.LogLine(Log.Lvl.ERROR, $"GC.GetTotalMemory {GC.GetTotalMemory(false) / 1024 / 1024}MB before collect", true, Log.OutputType.BOTH);
                                                    GC.Collect();
                                                    Log.LogLine(Log.Lvl.ERROR, $"GC.GetTotalMemory {GC.GetTotalMemory(false) / 1024 / 1024}MB after collect", true, Log.OutputType.BOTH);

                                                }
                                            }

                                            // for some error we can restore the previous version of the epg data
                                            try
                                            {
                                                // Restores only when the original per-channel data
                                                // contains this channel. Otherwise whatever the
                                                // failed update already inserted stays in the
                                                // document.
                                                if ((merger.XChannelsOriginal != null) && (merger.XChannelsOriginal.ContainsKey(cmsg.Channel.XmltvId)))
                                                {
                                                    var x_channel = merger.XChannelsOriginal[cmsg.Channel.XmltvId];
                                                    if (x_channel != null)
                                                    {
                                                        // A null entry for the channel is skipped, though
                                                        // the "restored" line is still logged.
                                                        writer.ReplaceChannel(cmsg.Channel.XmltvId, x_channel);

                                                    }
                                                    Log.LogLine(Log.Lvl.VERBOSE, "Existing guide data restored!", true, Log.OutputType.BOTH);

                                                }
                                                else
                                                {
                                                    Log.LogLine(Log.Lvl.VERBOSE, "No guide data to restore", true, Log.OutputType.BOTH);
                                                }

                                            }
                                            catch (Exception restoreException)
                                            {

                                                // A failed restore is logged as a warning and does
                                                // not prevent the save below.
                                                Log.LogLine(Log.Lvl.WARNING, "Attempt to restore existing guide data failed! - no data to restore", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.WARNING, "Exception: " + restoreException, true, Log.OutputType.BOTH);
                                            }

                                            // Mode 'd' saves a copy with a debug suffix instead of
                                            // the main file. A failed normal save is logged and
                                            // not retried.
                                            if (Config.Mode.Contains('d'))
                                            {
                                                writer.SaveDocumentWithSuffix("debug");
                                            }
                                            else
                                            if (!writer.SaveDocument())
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
                                            // Without an offset, the channel only becomes an extra
                                            // display name of the other channel.
                                            Log.LogLine(Log.Lvl.VERBOSE, "channel " + cmsg.Channel.XmltvId + " same as -- " + cmsg.AsChannel, true, Log.OutputType.BOTH);
                                        }
                                        else
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "channel " + cmsg.Channel.XmltvId + " same as -- " + cmsg.AsChannel + " -- time offset " + cmsg.Offset + " hour(s)", true, Log.OutputType.BOTH);
                                        }

                                        // Copies or aliases the other channel inside the writer's
                                        // document. That channel must already be in the target
                                        // document when this runs.
                                        ProcessSameAsChannel(cmsg, writer);
                                    }
                                }
                                else
                                {
                                    // Channels skipped by update type None get a skip line. A
                                    // missing cookie was already reported above, and a failed
                                    // decryption gets its own line.
                                    if ((cookieMissing == false) && (cmsg.ScrubStrings.Decryption_Fails == false))
                                    {
                                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                                        Log.LogLine(Log.Lvl.VERBOSE, string.Format("({3,4}/{4,-4}) {1} -- chan. (xmltv_id={0}) -- skipped --> mode {2}", cmsg.Channel.XmltvId, cmsg.Channel.Site.ToUpper(), modeTxt, channelCount + 1, Config.TotalChannelCnt), true, Log.OutputType.BOTH); //v5.0.7
                                        Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                                    }
                                    else
                                    {
                                        if (cmsg.ScrubStrings.Decryption_Fails == true)
                                        {
                                            Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                                            Log.LogLine(Log.Lvl.VERBOSE, string.Format("({3,4}/{4,-4}) {1} -- chan. (xmltv_id={0}) -- skipped --> encrypted SiteIni", cmsg.Channel.XmltvId, cmsg.Channel.Site.ToUpper(), modeTxt, channelCount + 1, Config.TotalChannelCnt), true, Log.OutputType.BOTH);
                                            Log.LogLine(Log.Lvl.VERBOSE, "", true, Log.OutputType.BOTH);
                                        }
                                    }
                                }

                                // each channel update, save progress made by then to be sure of validity EPG !
                                if (Config.Mode.Contains('d'))
                                {
                                    // Saving after every channel that gets here keeps all finished
                                    // channels in the file if a later channel fails or the process
                                    // stops. Mode 'd' writes the debug-suffixed copy instead.
                                    writer.SaveDocumentWithSuffix("debug");
                                }
                                else
                                if (!writer.SaveDocument())
                                {
                                    Log.LogLine(Log.Lvl.ERROR, "     unable to write to " + Config.XmltvFile, true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, "     file in use by other process? corrupt?", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.ERROR, "     channel update not saved", true, Log.OutputType.BOTH);
                                }
                                // Reached for grabbed, copied and skipped channels alike, but not
                                // after a continue.
                                channelCount++;
                            }
                        }
                        //EPG data complete, so inform the user
                        Log.LogLine(Log.Lvl.INFO, "", true, Log.OutputType.BOTH);
                        // Show and channel totals are counted from the writer's target document
                        // after all groups.
                        Log.LogLine(Log.Lvl.INFO, System.Convert.ToString(writer.XTarget.SelectNodes("/tv/programme").Count) + " shows in " + System.Convert.ToString(writer.XTarget.SelectNodes("/tv/channel").Count) + " channels", true, Log.OutputType.BOTH);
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
                // Stored rather than rethrown at once, so the finally block can log the elapsed
                // time first.
                err = exc;
            }
            finally
            {
                // Elapsed time format: under a minute, seconds only; under an hour, minutes and
                // seconds; otherwise whole hours plus the minute and second components. 75 seconds
                // print as 1m 15s and 3725 seconds as 1h 2m 5s.
                var elapsed = DateTime.Now.Subtract(jobStart);
                if (elapsed.TotalMinutes < 1)
                {
                    Log.LogLine(Log.Lvl.HEADER, $"Job finished at {DateTime.Now.ToString()} done in {elapsed:%s}s", true, Log.OutputType.BOTH);
                }
                else if (elapsed.TotalHours < 1)
                {
                    Log.LogLine(Log.Lvl.HEADER, $"Job finished at {DateTime.Now.ToString()} done in {elapsed:%m}m {elapsed:%s}s", true, Log.OutputType.BOTH);
                }
                else
                {
                    Log.LogLine(Log.Lvl.HEADER, $"Job finished at {DateTime.Now.ToString()} done in {Math.Floor(elapsed.TotalHours)}h {elapsed:%m}m {elapsed:%s}s", true, Log.OutputType.BOTH);
                }
                if (err != null)
                {
                    // Timezone lookup failures skip the message and stack printout here. Every
                    // stored exception is rethrown to Main either way.
                    if (!err.Message.Contains("Cannot find timezone="))
                    {
                        Log.LogLine(Log.Lvl.FATALERROR, "\r\n" + err.Message, true, Log.OutputType.BOTH);
                        Log.LogLine(Log.Lvl.FATALERROR, "\r\n" + err.StackTrace, true, Log.OutputType.BOTH);
                    }
                    throw err;
                }
            }
            // Post-processing sees the first group's settings. This is reached whenever the main
            // try did not throw, including when the merger did not pass. The configuration must
            // have at least one group.
            ChannelSettings = Config.ChannelGroups[0].Settings;//first group

            if (Config.PostProcess[0] != null)
            {
                try
                {
                    // Constructing the rebuilder performs the post-processing. PostProcessPending
                    // is cleared only if the constructor returns.
                    var rebuilder = new LocalDbRebuilder(Config.PostProcess);
                    PostProcessPending = false;
                }
                catch (Exception exc)
                {
                    Log.LogLine(Log.Lvl.FATALERROR, "\r\n" + exc.Message, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.FATALERROR, "\r\n" + exc.StackTrace, Log.OutputType.FILE);
                    // Rethrown with the original stack to Main, which reports it as 1000 unless it
                    // belongs to the syntax family.
                    throw;
                }
            }
            // end of process if not gui call

            // determine version: development builds are excluded from the stats
            var isSvn = false;
            var devel = "0";
            var allow = true;
            var stats = Assembly.GetExecutingAssembly().GetName().Version;
            // A build revision from 1 to 999 marks a development build.
            if (stats.Revision < 1000 && stats.Revision != 0) // use today's revision number
            {
                isSvn = true;
            }

            // Statistics text is built only when allowed. Mode '#' or a development build turns it
            // off, and "##" turns it back on with devel set to 1. Revision 500 with Mode "v"
            // builds nothing; Mode "##" builds it with devel 1.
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
            // Seconds spent building the statistics; subtracted from the final wait.
            double idle = 0;
            if (allow == true)
            {
                var exportStart = DateTime.Now;
                string exportText = "";
                // Version fields shared by every site entry, written as unquoted numbers.
                string exportJson = "\"wgV1\":" + stats.Major
                                   + ",\"wgV2\":" + stats.Minor
                                   + ",\"wgV3\":" + stats.Build
                                   + ",\"wgV4\":" + stats.Revision;
                // One JSON-like object per site summary: version fields, site file name and
                // version, channel and inactive counts, devel flag and OS text, plus an "errors"
                // object when any error flag is set.
                foreach (var kvp in Totals.SiteIniSummaries)
                {
                    var name = "\"siteini_name\":\"" + kvp.Key + "\"";
                    var inuse = "\"channels\":" + kvp.Value.ChannelsMax;
                    var inactive = "\"inactive\":" + kvp.Value.ChannelsInactive;
                    var version = "\"siteini_version\":" + kvp.Value.Version;
                    var develEntry = "\"devel\":" + devel;

                    exportText = exportText + "{" + exportJson + "," + name + "," + version + "," + inuse + "," + inactive + "," + develEntry + ",\"OS\":\"" + osVersion + "\",";
                    // ChannelsInactive is not part of this sum, so inactive channels alone do not
                    // produce an errors object.
                    if ((kvp.Value.RobotsDisallow
                      + kvp.Value.CookieNotFound
                      + kvp.Value.NoIndexPage
                      + kvp.Value.NoShows
                      + kvp.Value.NoTitle
                      + kvp.Value.DateTimeError
                      + kvp.Value.RunTimeError) > 0)
                    {
                        // Each error key is listed only when its flag equals 1, in a fixed order.
                        var robotsDisallowItem = "";
                        if (kvp.Value.RobotsDisallow == 1)
                        {
                            var robotsDisallowJson = "\"robots_dissallow\":" + kvp.Value.RobotsDisallow;
                            robotsDisallowItem = robotsDisallowJson + ",";
                        }
                        var cookieNotFoundItem = "";
                        if (kvp.Value.CookieNotFound == 1)
                        {
                            var cookieNotFoundJson = "\"cookie_not_found\":" + kvp.Value.CookieNotFound;
                            cookieNotFoundItem = cookieNotFoundJson + ",";
                        }
                        var noIndexPageItem = "";
                        if (kvp.Value.NoIndexPage == 1)
                        {
                            var noIndexPageJson = "\"no_indexpage\":" + kvp.Value.NoIndexPage;
                            noIndexPageItem = noIndexPageJson + ",";
                        }
                        var noShowsItem = "";
                        if (kvp.Value.NoShows == 1)
                        {
                            var noShowsJson = "\"no_shows\":" + kvp.Value.NoShows;
                            noShowsItem = noShowsJson + ",";
                        }
                        var dateTimeErrorItem = "";
                        if (kvp.Value.DateTimeError == 1)
                        {
                            var dateTimeErrorJson = "\"datetime_error\":" + kvp.Value.DateTimeError;
                            dateTimeErrorItem = dateTimeErrorJson + ",";
                        }
                        var noTitleItem = "";
                        if (kvp.Value.NoTitle == 1)
                        {
                            var noTitleJson = "\"no_title\":" + kvp.Value.NoTitle;
                            noTitleItem = noTitleJson + ",";
                        }
                        var runTimeErrorItem = "";
                        if (kvp.Value.RunTimeError == 1)
                        {
                            var runTimeErrorJson = "\"runtime_error\":" + kvp.Value.RunTimeError;
                            runTimeErrorItem = runTimeErrorJson + ",";
                        }
                        // The last item's trailing comma is trimmed and the object closed with two
                        // braces. A site with only NoIndexPage set ends with
                        // "errors":{"no_indexpage":1}} followed by the separating comma.
                        var errorsJson = ("\"errors\":{" +robotsDisallowItem  + cookieNotFoundItem + noIndexPageItem + noShowsItem + dateTimeErrorItem + noTitleItem + runTimeErrorItem).TrimEnd(',') + "}}";
                        exportText = exportText + errorsJson +",";
                    }
                    else
                    {
                        // Without errors, the trailing comma after the OS entry is trimmed before
                        // the object closes.
                        exportText = exportText.TrimEnd(',') + "},";
                    }
                }
                // Site entries are comma-joined inside data=[...].
                exportText = "data=[" + exportText.TrimEnd(',') + "]";
                var downloader = new PageDownloader();
                idle = (DateTime.Now - exportStart).TotalSeconds;
            }
            // The pause is skipped when Mode contains '~'.
            if (!((Config.Mode.Contains('~')))) // if not suppress wait parameter
            {
                // The final pause lasts three seconds minus the time spent on the statistics, and
                // never less than zero: 1.2 seconds of work leave a 1.8-second wait. Main then
                // pauses again under the same '~' rule.
                double minimumIdle = 3;  // idle time of 3 seconds
                double remainingWait = minimumIdle - idle;
                if (remainingWait < 0) remainingWait = 0;
                Utils.Wait(remainingWait);
            }
            // Success. Main still exits through Environment.Exit with this 0.
            return 0;
        }
        #endregion

        #region other methods

        //--------------------------------------------------------------------------------
        private static void ShowUsage()
        {
            // Shown only on a non-Windows host started without an argument; Run continues
            // afterwards with an empty config folder.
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
        /// <param name="grabber">Channel Message object</param>
        /// <param name="index">index DateIndex</param>
        /// <returns>Index based dictionary collection of headerarrays</returns>
        private static Dictionary<int, string[]> BuildIndexHeaders(SiteGrabber grabber, int index)
        {
            // Site file header lines. "name=value" starts a header; a line starting with "="
            // continues the previous header with a value for the next header set; custom headers
            // use "customheader=Name=value". The method returns one array of "name=value" strings
            // per set.
            var urlIndexHeaders = grabber.ScrubStrings.UrlIndexHeaders;  // get the settings headers   
            
            var headerItems = new List<string>();
            
            // Reads the page URL that Run stored in UrlIndex before calling, so the index argument
            // must be a page already built. Its "|" columns decide the set count in the plain
            // case.
            var urlIndex = grabber.UrlIndex[index];
            var subPages = (grabber.ScrubStrings.PageFormat != null);  // v4.1.7 fixes earlier subpage construction

            // A postback sends two requests, so it needs two header sets unless subpages are
            // active.
            var isPostBack = grabber.ScrubStrings.IsUrlIndexPostBack; // url_index.headers containing method=POST to PostBack url else GET to a virtual index url
            var fnd = false;  // v4.1.7 fixes earlier subpage construction

            // Result: one header array per set, keyed 0, 1, ... in request order.
            var index_Headers = new Dictionary<int, string[]>(); //v5.0.1

            if (urlIndexHeaders != null)
            {
                // check if headersets are required
                var headerSetCount = 1;
                // headerCounter counts distinct header names. headerSetCount tracks the longest
                // run of "=" continuation lines plus one: "method=POST" followed by "=GET" gives
                // 2.
                var headerCounter = 0;
                var headerSetCounter = 1;
                var distinctHeaders = new Dictionary<string, string>();
                
                // First pass: collect the lines, let later duplicates replace earlier ones, and
                // count sets.
                foreach (var headerLine in urlIndexHeaders)
                {
                    if (headerLine.StartsWith("="))
                    {
                        // Consecutive continuation lines raise the counter; the next header line
                        // resets it to 1.
                        headerSetCounter++;  // headersetcounter to measure number of headsets
                        if (headerSetCounter > headerSetCount)
                        {
                            headerSetCount = headerSetCounter;
                        }
                        headerItems.Add(headerLine);  // header item
                        continue;
                    }
                    headerSetCounter = 1;
                    // The header name ends at the first "=". For custom headers the first "=" is
                    // hidden by swapping in "customheader¿", so the name ends at the second "="
                    // and "customheader=Accept=x" gets the name "customheader=Accept".
                    var separatorIndex = headerLine.IndexOf('=');
                    if (headerLine.StartsWith("customheader="))
                    {
                        separatorIndex = headerLine.Replace("customheader=", "customheader¿").IndexOf('=');
                    }

                    try
                    {
                        // Dictionary.Add throws on a name seen before. The catch then drops every
                        // collected line starting with that name, along with the continuation rows
                        // that follow it, and appends the new line. The last definition wins and
                        // moves to the end, and headerCounter still counts it once.
                        distinctHeaders.Add(headerLine.Substring(0, separatorIndex), "");  // sitespecific headers cache for those headers that have duplicates
                        headerItems.Add(headerLine);
                        headerCounter++;  // distinct headers
                    }
                    catch
                    {
                        // remove header(s) if already existing
                        for (var i = 0; i < headerItems.Count; i++)
                        {
                            if (headerItems[i].StartsWith(headerLine.Substring(0, separatorIndex)))
                            {
                                headerItems.RemoveAt(i);
                                while (headerItems.Count > i && headerItems[i].StartsWith("=")) // remove subsequent headersets
                                {
                                    headerItems.RemoveAt(i);
                                }
                            }
                        }
                        headerItems.Add(headerLine);
                    }
                }

                // Plain index requests get one set per "|" column of the page URL, so "A|B" needs
                // two sets. A postback without subpages always uses two sets. With subpages, the
                // count from the continuation rows stays.
                if (!subPages && !isPostBack && !fnd)  // v4.1.7  postback_url also
                {
                    headerSetCount = urlIndex.Split('|').Length; // referenced urlindex is already expanded so each column indicates a headerset
                }
                else
                if (((isPostBack | fnd) == true) & subPages == false)
                {
                    headerSetCount = 2; // set at 2 as we're going to ignore any trailing dateformat columns
                }

                // nextHeaderCounter maps each header name to its list of values, one per set,
                // keeping names in the order they were added.
                var TempHeaderList = new List<string>(headerSetCount);  // for recombining single header sets
                var nextHeaderCounter = new Dictionary<string, List<string>>(headerCounter); //for recombining columns to single header
                 
                var headerSetIndex = 0; // counter new headerset index
                string headerValue; // value for header from headerlist

                // Second pass: fill each name's value list up to headerSetCount entries. A new
                // list is started whenever the previous one is full.
                for (int i = 0; i < headerItems.Count; i++)
                {
                    headerValue = "";
                    if (headerSetIndex == headerSetCount) // renew headerset
                    {
                        TempHeaderList = new List<string>(headerSetCount);
                    }
                    var headerItem = headerItems[i];
                    // A header line. When no continuation row follows it, its value is repeated to
                    // fill every set.
                    if (!headerItem.StartsWith("=")) // mixed list of different headersets
                    {
                        // The split only finds the name. The value is taken by the regex (one
                        // space before "=" is allowed), so values that contain "=" stay whole:
                        // "referer=p=q" gives "p=q".
                        var headerParts = headerItem.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries); // split argument, if custom header the key includes its name
                        string key;

                        if (headerParts[0] == "customheader")
                        {
                            key = headerParts[0] + "=" + headerParts[1];
                            var match = Regex.Match(headerItem, @"\A" + key + @"\s?=(.+)");
                            if (match.Success)
                            {
                                headerValue = match.Groups[1].Value;
                            }
                        }
                        else
                        {
                            key = headerParts[0];
                            var match = Regex.Match(headerItem, @"\A" + key + @"\s?=(.+)");
                            if (match.Success)
                            {
                                headerValue = match.Groups[1].Value;
                            }
                        }
                        TempHeaderList.Add(headerValue);
                        // Add would throw for a repeated name, but the first pass has already
                        // removed duplicates.
                        nextHeaderCounter.Add(key, TempHeaderList); //refresh collection
                        headerSetIndex = 1;
                        if (i < headerItems.Count - 1)
                        {
                            if (!headerItems[i + 1].StartsWith("="))
                            {
                                if (headerSetIndex < headerSetCount)
                                {
                                    do
                                    {
                                        TempHeaderList.Add(headerValue);
                                        headerSetIndex++;
                                    }
                                    while (headerSetIndex < headerSetCount);
                                }
                            }
                        }
                        else
                        {
                            do
                            {
                                TempHeaderList.Add(headerValue);
                                headerSetIndex++;
                            }
                            while (headerSetIndex < headerSetCount);
                        }
                    }
                    else // this ad[x] is a row separator 
                    {
                        // Continuation rows are only used when more than one set is needed and a
                        // header comes before them; otherwise they are ignored.
                        if (headerSetCount > 1 && i > 0)
                        {
                            // "=-" adds the previous row with its first character removed, so
                            // after "=GET" it adds GET again. If a header line follows and sets
                            // remain, it adds that value once more.
                            if (headerItems[i] == "=-") // same as row before 
                            {
                                TempHeaderList.Add(headerItems[i - 1].Substring(1, headerItems[i - 1].Length - 1)); //exclude equal sign
                                headerSetIndex++;
                                if (i < headerItems.Count - 1)
                                {
                                    if (!headerItems[i + 1].StartsWith("="))
                                    {
                                        if (headerSetIndex < headerSetCount)
                                        {
                                            TempHeaderList.Add(headerItems[i - 1].Substring(1, headerItems[i - 1].Length - 1));
                                            headerSetIndex++;
                                        }
                                    }
                                }
                            }
                            else if (headerItems[i].StartsWith("="))  // duplicate previous headerline
                            {
                                // A "=value" row adds value for the next set. If a header line
                                // follows and sets remain, the rest are filled with the first
                                // set's value, so with three sets "method=POST" and "=GET" give
                                // POST, GET, POST.
                                TempHeaderList.Add(headerItems[i].Substring(1, headerItems[i].Length - 1));
                                headerSetIndex++;
                                if (i < headerItems.Count - 1)
                                {
                                    if (!headerItems[i + 1].StartsWith("="))
                                    {
                                        if (headerSetIndex < headerSetCount)
                                        {
                                            do                                                                      // v4.2.1 special construct to allow mixed gaps in headers for urlpreload
                                            {
                                                TempHeaderList.Add(TempHeaderList[0]);
                                                headerSetIndex++;
                                            }
                                            while (headerSetIndex < headerSetCount);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // Builds the arrays. For "method=POST", "=GET", "referer=x" and two sets, set 0 is
                // method=POST and referer=x, and set 1 is method=GET and referer=x.
                for (int setIndex = 0; setIndex < headerSetCount; setIndex++)
                {
                    var headerIndex = 0;
                    var headers = new string[headerCounter];
                    foreach (var kvp in nextHeaderCounter)
                    {
                        var name = kvp.Key;
                        var value = kvp.Value[setIndex];
                        headers[headerIndex] = name + "=" + value;
                        headerIndex++;
                    }
                    index_Headers.Add(setIndex, headers);
                }
            }
            else
            {
                // Without site file headers, one null set is returned when the page URL exists,
                // and an empty collection otherwise.
                if (urlIndex != null)
                {
                    index_Headers.Add(0, null);
                }
            }

            return index_Headers;
        }

        private static void SyncChannelProgrammes(XmltvMerger merger, XmltvWriter writer, string channelId)
        {
            // delete all programmes for a channel   // v4.2.8
            var channelDocument = merger.XChannels[channelId];
            
            // Every programme of the channel's merged document is removed before the document is
            // refilled.
            foreach (XmlNode programme in new Isolator(channelDocument.SelectNodes("/channel/programme")))
            {
                programme.ParentNode.RemoveChild(programme);
            }
            
            //add programs from the target tv/programme/, append them to the file
            
            foreach (XmlNode targetProgramme in writer.XTarget.SelectNodes
                ("/tv/programme[@channel = \"" + channelId + "\"]"))
            {
                // ImportNode with a deep copy is needed because the source nodes belong to the
                // writer's document. The copies are appended in the target's order, and the
                // document is stored back under the channel id.
                var importedProgramme = channelDocument.ImportNode(targetProgramme, true);
                channelDocument.DocumentElement.AppendChild(importedProgramme);
            }

            //update the xmldocument list
            merger.XChannels[channelId] = channelDocument;
            
        }

        /// <summary>
        /// Keep the times of the previous show for the next one
        /// </summary>
        /// <param name="previousShow"></param>
        /// <param name="target"></param>
        public static void CopyPreviousShow(ElementProcessor previousShow, ElementProcessor target)
        {
            // Called with the same processor as source and target before each show is loaded, so
            // the previous show's start, duration and stop survive in the Previous fields. When no
            // start was read, the earlier Previous values are left as they were.
            if (previousShow.Start != "")
            {
                target.PreviousStart = previousShow.Start;
                target.PreviousDuration = previousShow.Duration;
                target.PreviousStop = previousShow.Stop;
                target.CopyPreviousValues(previousShow);
            }
        }

        /// <summary>
        /// process mms and update the xmltv object
        /// </summary>
        /// <param name="grabber"></param>
        /// <param name="writer"></param>
        /// <returns></returns>
        private static bool ProcessSameAsChannel(SiteGrabber grabber, XmltvWriter writer)
        {
            // create transfer object for logging
            var logmms = new ChannelStats(grabber.XChannel, null);

            // During program execution times accumulate, show relative figures when transfer is complete.

            if (Config.Mode.Contains('m'))
            {
                // With Mode 'm' the copy is timed like a show update, and LogChannelSummary
                // reports the timing.
                Timings.HandleCommand("Start");
            }

            // Without an offset, the first display-name of the other channel is cloned, given this
            // channel's name and inserted after its last display-name. This channel's own channel
            // element is then removed. The other channel must exist in the target document.
            if (grabber.Offset == null)
            {
                // Add diplay-name to channel
                var sameAsChannel = writer.XTarget.DocumentElement.SelectSingleNode("/tv/channel[@id = \"" + grabber.AsChannel + "\"]");

                var displayNames = sameAsChannel.SelectNodes("display-name");

                var oldchild = displayNames[0];
                var lastdisplayname = displayNames[displayNames.Count - 1];
                var xmldisplayhulp = oldchild.Clone();
                xmldisplayhulp.InnerText = grabber.Channel.Name;

                sameAsChannel.InsertAfter(xmldisplayhulp, lastdisplayname);


                // Remove the combination channel element
                var tvNode = writer.XTarget.DocumentElement.SelectSingleNode("/tv");
                var combinationChannel = writer.XTarget.DocumentElement.SelectSingleNode("/tv/channel[@id = \"" + grabber.Channel.XmltvId + "\"]");

                tvNode.RemoveChild(combinationChannel); // delete combinationchannel
            }
            else // Channel combination is defined with offset hours
            {

                //update the file directly

                // delete all programmes for a channel 
                writer.RemoveChannelProgrammes(grabber.Channel.XmltvId);

                //add programs from the target tv/programme/, append them to the file
                var programmes = writer.XTarget.SelectNodes("/tv/programme[@channel = \"" + grabber.AsChannel + "\"]");
                XmlNode programme;
                var extra = "";

                // Each programme of the other channel is cloned, shifted by Offset hours,
                // relabelled with this channel's id and inserted. This channel's own programmes
                // were removed first. Offset is parsed under the en-GB culture set in Main, so
                // "1.5" means ninety minutes.
                for (var i = 0; i < programmes.Count; i++)
                {                           
                    // Import the old node and give it the new tag

                    programme = programmes[i].Clone();
                    // Make distinction between Summer and Wintertime
                   
                    var start = programme.Attributes["start"].Value;
                    // Text after a space in the start value, such as a zone offset, is kept and
                    // appended to both new times. Once set, it stays for later programmes whose
                    // start has no space.
                    if (start.Contains(' '))
                    {
                        extra = " " + start.Split(' ')[1];
                    }
                    var starttime = Utils.ConvertToTime(start);
                    starttime = starttime.AddHours(double.Parse(grabber.Offset));

                    var stop = programme.Attributes["stop"].Value;                    
                    var stoptime = Utils.ConvertToTime(stop);
                    stoptime = stoptime.AddHours(double.Parse(grabber.Offset));

                    // Times are rewritten in yyyyMMddHHmmss form. A start at 20:00 with Offset
                    // "-1" becomes 19:00, with the kept suffix appended.
                    start = starttime.ToString("yyyyMMddHHmmss") + extra;
                    stop = stoptime.ToString("yyyyMMddHHmmss") + extra;

                    programme.Attributes["start"].Value = start;
                    programme.Attributes["stop"].Value = stop;
                    programme.Attributes["channel"].Value = grabber.Channel.XmltvId;

                    writer.InsertProgramme(programme); // append to channel data (id="xmltvid")

                    // Every copied programme counts as changed.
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

            // Always reports success.
            return true;

        }

        /// <summary>
        /// analyse show and program them into the xmltv file
        /// </summary>
        /// <param name="indexPage"></param>
        /// <param name="siteGrabber"></param>
        /// <param name="xmltvWriter"></param>
        /// <returns></returns>
        private static bool ProcessIndexPage(string indexPage, SiteGrabber siteGrabber, XmltvWriter xmltvWriter)
        {
            GC.Collect();

            // Downloader for this channel's detail and subdetail pages. The element processor
            // parses index, detail and subdetail text into its Index, Detail and Subdetail values.
            var pageDownloader = new PageDownloader(siteGrabber);
            var elementProcessor = new ElementProcessor(siteGrabber, false);
            // Date and logo values are read from the whole index text before it is split into
            // shows.
            elementProcessor.ApplyDateAndLogo(indexPage, siteGrabber.ScrubStrings);


            var utcNow = DateTime.UtcNow; // v5.2.0 in preparation of Grabber v2.0.0

            // Starting date for time parsing: current UTC minus the site file Offset. The parser
            // keeps its own Date, which is read back after each show.
            var showDate = utcNow.Add(-siteGrabber.ScrubStrings.Offset);
            var dateTimeParser = new ElementProcessor.DateTimeParser(showDate.Date, siteGrabber);

            // robots.txt is checked at most once per channel for detail URLs.
            var robotsChecked = false;

            // The id attribute of the channel's merged document, written as the channel of every
            // programme this method creates.
            var channelId = siteGrabber.XChannel.DocumentElement.Attributes["id"].Value;
            var channelStats = new ChannelStats(siteGrabber.XChannel, elementProcessor);
            // Null when no shows were found; the method then goes straight to the error line and
            // the summary.
            var shows = elementProcessor.SplitIndexShows(indexPage, siteGrabber.ScrubStrings);


            // showlist not empty
            if (shows != null)
            {
                // Local copy, because the one-show-only check moves it forward one day when a show
                // starts after it, and that shift carries over to later shows.
                var timeOneShowOnly = ChannelSettings.TimeOneShowOnly;

                // FirstShow of -1 means unset. Otherwise the entries before it are not processed.
                var firstShow = 0;
                if (siteGrabber.ScrubStrings.FirstShow != -1)
                {
                    firstShow = siteGrabber.ScrubStrings.FirstShow;
                }

                // Add declarations for single and double shows
                var programmeData = new ProgrammeData();
                var previousProgrammeData = new ProgrammeData();

                // check each show in the list
                for (var showIndex = firstShow; showIndex < shows.Length; showIndex++)
                {

                    // The parser may move showIndex forward past entries it consumed, or to the
                    // end; the loop increment then continues from there.
                    elementProcessor.DebugIndex = showIndex; // v4.2.1 introduced for loop of indexpage

                    //init new show, and inherit from settings of next show
                    previousProgrammeData = programmeData;
                    programmeData = new ProgrammeData();
                    // Carries the previous show's times into the Previous fields before LoadIndex
                    // overwrites the current ones.
                    CopyPreviousShow(elementProcessor, elementProcessor);

                    //add defaultlanguage
                    if (siteGrabber.ScrubStrings.LangOverrule != null)
                    {
                        // Default language: the site file override first, then the site culture's
                        // two-letter code, and "en" otherwise.
                        programmeData.Programme.DefaultLang = siteGrabber.ScrubStrings.LangOverrule;
                    }
                    else if (siteGrabber.ScrubStrings.SiteIniCultureInfo != null)
                    {
                        programmeData.Programme.DefaultLang = siteGrabber.ScrubStrings.SiteIniCultureInfo.TwoLetterISOLanguageName;
                    }
                    else
                    {
                        programmeData.Programme.DefaultLang = "en";
                    }

                    // Site file defaults, used below for ratings without a system and subtitles
                    // without a type.
                    programmeData.RatingSystem = siteGrabber.ScrubStrings.RatingSystem;
                    programmeData.EpisodeNumSystem = siteGrabber.ScrubStrings.EpisodeNumSystem;
                    programmeData.SubtitlesType = siteGrabber.ScrubStrings.SubtitlesType;

                    var skipReason = "";
                    var _timeFound = false;


                    var show = shows[showIndex];

                    // Fills elementProcessor.Index and the raw time fields from this entry.
                    elementProcessor.LoadIndex(show, siteGrabber.ScrubStrings, false);


                    // Times are parsed from the index only when a start was read and the site file
                    // does not take times from the detail page. Otherwise dateTimeParser keeps its
                    // previous values until detail times are applied further down.
                    if (elementProcessor.Start != "" && (!siteGrabber.ScrubStrings.TimesFromDetail))
                    {

                        dateTimeParser.ParseShowTimes(showIndex, shows, elementProcessor, siteGrabber, channelStats);

                        if (dateTimeParser.Last)
                        {
                            // Setting showIndex to the length ends the loop after this show.
                            showIndex = shows.Length; // end de for-loop
                        }
                        else
                        {
                            // The parser can consume following entries; the loop increment then
                            // resumes after Occurrence.
                            showIndex = dateTimeParser.Occurrence; // v4.2.1
                        }

                    }

                    // logging start show 
                    var logStart = dateTimeParser.LogStart;

                    // fill date with updated value

                    showDate = dateTimeParser.Date;

                    // date of the current show, used for the channel period
                    var showDateText = showDate.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);

                    // crap detect, als je enkel zonder time in mmsg.Start een gat kan vullen, en hebt een lege time, vul deze time dan in

                    var skipShow = dateTimeParser.Crap;
                    // A show the parser rejected starts out skipped, with the parser's reason.
                    skipReason = dateTimeParser.StrCrap;
                    var periodWarning = "";
                    var xmltvStart = "";
                    var xmltvStop = "";

                    //handle override-timespan from ***.config.xml channel section
                    if (siteGrabber.Period != "")
                    {

                        // Period is "start-end", times of day applied to this show's date, which
                        // was formatted as dd/MM/yyyy under the culture Main set, so the parse
                        // reads it back correctly. An end not after the start means the period
                        // crosses midnight: "22:00-02:00" ends at 02:00 the next day.
                        var periodStart = DateTime.Parse(showDateText + " " + siteGrabber.Period.Split('-')[0].Trim(), CultureInfo.CurrentCulture);
                        var periodStop = DateTime.Parse(showDateText + " " + siteGrabber.Period.Split('-')[1].Trim(), CultureInfo.CurrentCulture);
                        if (periodStop <= periodStart)
                        {
                            periodStop = periodStop.AddDays(1);
                        }


                        //check overspannings

                        if (!(dateTimeParser.Start >= periodStart) || !(dateTimeParser.Stop <= periodStop))
                        {
                            // Shows not fully inside the period are skipped. The two checks below
                            // then keep a show that crosses one boundary, clipping it: with period
                            // 20:00-23:00, a show from 19:30 to 20:30 becomes 20:00 to 20:30 with
                            // a warning in front of its description.
                            skipShow = true;
                            skipReason = "; not within requested channel period";
                        }
                        if (dateTimeParser.Start < periodStart && dateTimeParser.Stop > periodStart)
                        {
                            dateTimeParser.Start = periodStart;
                            // Clearing skipShow here also overrides any earlier skip, including
                            // the parser's.
                            skipShow = false;
                            periodWarning = "WARNING : show starts before " + periodStart.ToString("t") + "!! ";
                            Log.LogLine(Log.Lvl.INFO, "   start time before requested period start (" + periodStart.ToString("t") + "), start time adapted", true, Log.OutputType.BOTH);
                        }
                        if (dateTimeParser.Start < periodStop && dateTimeParser.Stop > periodStop)
                        {
                            dateTimeParser.Stop = periodStop;
                            skipShow = false;
                            periodWarning = "WARNING : show ends after " + periodStop.ToString("t") + "!! ";
                            Log.LogLine(Log.Lvl.INFO, "   stop time after requested period end (" + periodStop.ToString("t") + "), stop time adapted", true, Log.OutputType.BOTH);
                        }
                    }

                    //showonlymode handling
                    if (DateTime.MinValue != timeOneShowOnly)
                    {
                        // One-show-only mode keeps only the show running at the target time.
                        // Target 21:00 and show 20:30-21:30 give 30 minutes to the target, within
                        // the hour-long show, so it is kept and forced. A show 22:00-23:00 gives a
                        // negative gap: the target moves to the next day, 23 hours exceed the
                        // duration, and the show is skipped.
                        var showDuration = dateTimeParser.Stop - dateTimeParser.Start;
                        var timeToOneShowOnly = timeOneShowOnly - dateTimeParser.Start;
                        if (timeToOneShowOnly < TimeSpan.FromTicks(0))
                        {
                            timeOneShowOnly = timeOneShowOnly.Add(TimeSpan.FromDays(1));
                            timeToOneShowOnly += TimeSpan.FromDays(1);
                        }
                        // if not in range ignore show
                        if (timeToOneShowOnly > showDuration)
                        {
                            skipShow = true;
                            skipReason = "show starting at " + dateTimeParser.Start + ",  one-show-only mode!";
                        }
                        else
                        {
                            // _timeFound forces the show to be written and refreshed even when a
                            // matching show already exists.
                            _timeFound = true;
                        }
                    }

                    var title = elementProcessor.Index.title;
                    if (title == "")
                    {
                        // A missing title always skips the show and flags the site in the
                        // statistics.
                        skipShow = true;
                        channelStats.Crap++;
                        skipReason = "show without a title at " + logStart;
                        Totals.SiteIniSummaries[siteGrabber.Channel.Site].NoTitle = 1;
                    }

                    // Exclude/include check for unwanted showtitles
                    if (siteGrabber.Excludes != null)
                    {
                        // Case-insensitive substring match. Every matching word counts one more
                        // skipped show, and the last match is the reason reported.
                        foreach (var excludeWord in siteGrabber.Excludes)
                        {
                            if (title.ToLower().Contains(excludeWord.ToLower()))
                            {
                                skipShow = true;
                                channelStats.Crap++;
                                skipReason = "; showtitle contains " + excludeWord;
                            }
                        }
                    }

                    // each showtitle needs to contain an includeword !!, otherwise ignored ( includes valid for whole channel, not overrulable )
                    if (siteGrabber.Includes != null)
                    {
                        // Every include word must occur. With "news" and "sport", a title needs
                        // both, and each missing word counts one.
                        foreach (var includeWord in siteGrabber.Includes)
                        {
                            if (!title.ToLower().Contains(includeWord.ToLower()))
                            {
                                skipShow = true;
                                channelStats.Crap++;
                                skipReason = "; showtitle doesn't contain " + includeWord;
                            }
                        }
                    }

                    //temp overrulle settings for noskip parameter per program, noskip by paramater default off

                    bool noskip;
                    TimeSpan hourskip, minuteskip;
                    // The site file's skip settings replace the config ones only when SkipOverrule
                    // is set. noskip turns off both duration checks.
                    if (siteGrabber.ScrubStrings.SkipOverrule)
                    {
                        noskip = siteGrabber.ScrubStrings.NoSkip;
                        hourskip = siteGrabber.ScrubStrings.HourSkip;
                        minuteskip = siteGrabber.ScrubStrings.MinuteSkip;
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
                        if (minuteskip != TimeSpan.FromMinutes(0) && (dateTimeParser.Stop - dateTimeParser.Start) <= minuteskip) //v4.3.4 can't be zero. it simply isn't !!
                        {
                            // Shows no longer than minuteskip are skipped unless already skipped.
                            // A zero minuteskip turns this check off.
                            if (!skipShow)
                            {
                                skipShow = true;
                                channelStats.Crap++;
                                skipReason = "show shorter than " + minuteskip.Minutes + " minute(s) at " + logStart + " title " + title;
                            }
                        }

                        // detect shows longer than hourskip
                        if ((dateTimeParser.Stop - dateTimeParser.Start) >= hourskip)
                        {
                            // Shows lasting hourskip or longer are skipped. This check has no zero
                            // guard, so it applies to whatever hourskip holds.
                            skipShow = true;
                            channelStats.Crap++;
                            skipReason = "show longer than " + hourskip.Hours + " hour(s) at " + logStart + " title " + title;
                        }
                    }

                    // SpecifyKind only labels the times as local; the clock values are not
                    // converted.
                    dateTimeParser.Start = DateTime.SpecifyKind(dateTimeParser.Start, DateTimeKind.Local);
                    dateTimeParser.Stop = DateTime.SpecifyKind(dateTimeParser.Stop, DateTimeKind.Local);

                    if (skipShow == false)
                    {
                        //some platforms refuse invalid times
                        var stopInTransition = siteGrabber.ScrubStrings.Zone.InTransition(dateTimeParser.Stop);
                        var startInTransition = siteGrabber.ScrubStrings.Zone.InTransition(dateTimeParser.Start);
                        if (stopInTransition && !startInTransition)
                        {
                            //set to one minute before the transition
                            var offsets = siteGrabber.ScrubStrings.Zone.GetOffsets(dateTimeParser.Stop);
                            if (siteGrabber.ScrubStrings.Zone.IsDst(dateTimeParser.Stop))
                            {
                                //works because dtmsg.Stop is a rule-generated time and not a literal
                                dateTimeParser.Stop = offsets.CutoverDate.AddMinutes(-1);
                                Log.LogLine(Log.Lvl.INFO, "Stop time " + xmltvStop + " is not valid in Daylight Saving Time!", true, Log.OutputType.BOTH);
                                Log.LogLine(Log.Lvl.INFO, "changed to last valid time " + dateTimeParser.Stop.ToString("dd/MM/yyyy HH:mm"), true, Log.OutputType.BOTH);
                                elementProcessor.Index.description += "-- Changed stoptime! -- ";
                            }
                        }
                        if (startInTransition)
                        {
                            if (!stopInTransition)
                            {
                                //set to the first valid time after the transition
                                var offsets = siteGrabber.ScrubStrings.Zone.GetOffsets(dateTimeParser.Start);
                                if (siteGrabber.ScrubStrings.Zone.IsDst(dateTimeParser.Start))
                                {
                                    dateTimeParser.Start = offsets.CutoverDate.Add(offsets.DstOffset);
                                    Log.LogLine(Log.Lvl.INFO, "Start time " + xmltvStart + " is not valid in Daylight Saving Time!", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "changed to next valid time " + dateTimeParser.Start.ToString("dd/MM/yyyy HH:mm"), true, Log.OutputType.BOTH);
                                    elementProcessor.Index.description += "-- Changed starttime! -- ";
                                }
                            }
                            else
                            {
                                //Impossible time.
                                skipShow = true;
                                skipReason = "a show scheduled in the DayLight Saving Time transition period\n      invalid start at " + dateTimeParser.Start +
                                      " and stop at " + dateTimeParser.Stop;
                            }
                        }
                    }

                    if (skipShow == true)
                    {
                        //  Skippable programs
                        if (skipReason != "")
                        {
                            Log.LogLine(Log.Lvl.INFO, "   skipped " + skipReason, true, Log.OutputType.BOTH);
                        }
                    }
                    else
                    {

                        // Add posibility to switch off local time output by commandline !!
                        DateTime detailTime;
                        // Mode is split on commas and spaces, and only a standalone "f" token
                        // turns local time off: "v, f" does, "vf" does not.
                        var useLocalTime = true; // default states a local time channel typing
                        foreach (var modeOption in Config.Mode.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (modeOption == "f") useLocalTime = false;
                        }

                        //if we don't know any offset, don't apply it and rebase UTC time to correct the listing.
                        if (siteGrabber.ScrubStrings.TimeOffsetDst == siteGrabber.ScrubStrings.TimeOffsetStd)
                        {
                            useLocalTime = false;
                        }


                        if (useLocalTime)
                        {
                            // Until the first DST change is seen, each time gets the DST or
                            // standard suffix from the zone. When a show's DST state differs from
                            // the site file's Dst flag, the flag is updated, cancelled is set, and
                            // the suffix after the 14 timestamp digits is stored in lastError.
                            if (!siteGrabber.cancelled)
                            {
                                // detect shows in 'Winter Period', and set afterwards flag
                                var _summerTime = siteGrabber.ScrubStrings.Zone.IsDst(dateTimeParser.Start);
                                if (_summerTime)
                                {
                                    xmltvStart = dateTimeParser.Start.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetDst;
                                }
                                else
                                {
                                    xmltvStart = dateTimeParser.Start.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetStd;
                                }
                                if (_summerTime != siteGrabber.ScrubStrings.Dst)
                                {
                                    siteGrabber.ScrubStrings.Dst = _summerTime;
                                    siteGrabber.cancelled = true; // local time output switch
                                    siteGrabber.lastError = xmltvStart.Substring(14, xmltvStart.Length - 14);

                                    Log.LogLine(Log.Lvl.INFO, "coming 'Day-Light-Saving-Time' change!", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "time-offset change for all shows after starttime " + xmltvStart, true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "starting with show : " + title + " at local time " + dateTimeParser.Start.ToString("dd/MM/yyyy HH:mm"), true, Log.OutputType.BOTH);
                                }



                                // The stop time gets the same treatment, so the switch can also be
                                // triggered by a show's end.
                                _summerTime = siteGrabber.ScrubStrings.Zone.IsDst(dateTimeParser.Stop);
                                if (_summerTime)
                                { // uur+0200
                                    xmltvStop = dateTimeParser.Stop.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetDst;
                                }
                                else
                                { // uur+0100
                                    xmltvStop = dateTimeParser.Stop.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetStd;
                                }
                                if (_summerTime != siteGrabber.ScrubStrings.Dst)
                                {
                                    siteGrabber.ScrubStrings.Dst = _summerTime;
                                    siteGrabber.cancelled = true; // local time output switch
                                    siteGrabber.lastError = xmltvStop.Substring(14, xmltvStop.Length - 14);

                                  
                                    Log.LogLine(Log.Lvl.INFO, "coming 'Day-Light-Saving-Time' change!", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "time-offset change for all shows after stoptime " + xmltvStop, true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "starting with show : " + title + " at local time " + dateTimeParser.Stop.ToString("dd/MM/yyyy HH:mm"), true, Log.OutputType.BOTH);
                                }
                            }
                            else
                            {
                                // use fixed summertime flag 
                                xmltvStart = dateTimeParser.Start.ToString("yyyyMMddHHmmss") + siteGrabber.lastError; //"+0200" or "+0100"
                                // Once cancelled is set on this SiteGrabber, every later show uses
                                // the stored suffix for both times without asking the zone, also
                                // on a second pass over the index.
                                xmltvStop = dateTimeParser.Stop.ToString("yyyyMMddHHmmss") + siteGrabber.lastError;
                            }
                        }
                        else
                        {
                            // Without local time, both times get the site file's UTC suffix.
                            xmltvStart = dateTimeParser.Start.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetUtc;
                            xmltvStop = dateTimeParser.Stop.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetUtc;
                        }

                        // Debug output when the site file's start or stop entry contains "debug".
                        if (siteGrabber.ScrubStrings.IndexStart != null && siteGrabber.ScrubStrings.IndexStart[0].Contains("debug"))
                        {
                            Log.LogLine(Log.Lvl.INFO, "xmltv starttime string:\n" + xmltvStart, true, Log.OutputType.BOTH);
                        }
                        if (siteGrabber.ScrubStrings.IndexStop != null && siteGrabber.ScrubStrings.IndexStop[0].Contains("debug"))
                        {
                            Log.LogLine(Log.Lvl.INFO, "xmltv stoptime string:\n" + xmltvStop, true, Log.OutputType.BOTH);
                        }


                        // If show isn't new look for show to correct of overlap!!
                        // each time a show is inserted/corrected check the combination channels too for the same show

                        var _found = false;

                        // Type letters: s default, c changed, g gap, r replaced or forced, n new.
                        // The type appears in progress output and in descriptions.
                        var showType = "s"; // used to reporting on the log, 2 programs on the same start-stop time

                        // look for previos found show at <<x>> time-slot

                        XmlNodeList existingShows = null;


                        // Existing shows are looked up in the merged channel document by exact
                        // start and stop, by start alone when the stop may still come from the
                        // detail page, or, when the index has no start but times come from detail
                        // pages, among programmes with an empty start. Otherwise nothing is looked
                        // up and the show counts as not found.
                        if (!siteGrabber.ScrubStrings.NoStartinIndex)
                        {
                            if (!siteGrabber.ScrubStrings.HasDetailStop)
                            {
                                existingShows = siteGrabber.XChannel.SelectNodes("/channel/programme[@start = \"" + xmltvStart + "\" and @stop = \"" + xmltvStop + "\"]");
                            }
                            else
                            {
                                if (siteGrabber.ScrubStrings != null)
                                {
                                    existingShows = siteGrabber.XChannel.SelectNodes("/channel/programme[@start = \"" + xmltvStart + "\"]");
                                }
                            }
                        }
                        else
                        {
                            if (siteGrabber.ScrubStrings.TimesFromDetail)
                            {
                                var emptyStart = "";
                                existingShows = siteGrabber.XChannel.SelectNodes("/channel/programme[@start = \"" + emptyStart + "\"]");
                                // Not possible to match on start & stop time; just match on title !!
                            }
                        }

                        // Compares titles with existing entries; a score of at least TitleMatch
                        // means the show is already present.
                        if (existingShows != null && existingShows.Count >= 1)
                        {
                            var matchlevel = 0f;
                            var existingTitle = "";
                            var deflang = siteGrabber.ScrubStrings.SiteIniCultureInfo.TwoLetterISOLanguageName;

                            // Several entries at the same time are thinned by title score. A
                            // candidate scoring above the best so far removes the entry just
                            // before it; a lower or equal one is removed itself.
                            if (existingShows.Count > 1)
                            {
                                Log.LogLine(Log.Lvl.INFO, "multiple entry of a show at " + xmltvStart, true, Log.OutputType.BOTH);
                                for (int nodeIndex = 0; nodeIndex < existingShows.Count; nodeIndex++)
                                {
                                    existingTitle = existingShows[nodeIndex].SelectSingleNode("title[@lang = '" + deflang + "']").InnerText;
                                    var candidateLevel = Utils.TitleMatchLev(existingTitle, title);
                                    if (candidateLevel > matchlevel)
                                    {
                                        if (nodeIndex > 0)
                                        {
                                            xmltvWriter.RemoveProgramme(existingShows[nodeIndex - 1]); // delete previously found show
                                        }
                                        matchlevel = candidateLevel;
                                    }
                                    else
                                    {
                                        xmltvWriter.RemoveProgramme(existingShows[nodeIndex]);
                                    }
                                }
                            }

                            // Prefers the title in the site culture's language. When no such title
                            // exists the property access throws, and the first title of any
                            // language is used instead.
                            try
                            {
                                existingTitle = existingShows[0].SelectSingleNode("title[@lang = \"" + deflang + "\"]").InnerText;
                            }
                            catch
                            {
                                if (existingShows[0].SelectSingleNode("title") != null)
                                {
                                    existingTitle = existingShows[0].SelectSingleNode("title").InnerText;
                                }
                            }

                            // Only the part before the first ":" is compared, so "Series: Episode"
                            // matches "Series".
                            existingTitle = existingTitle.Split(':')[0];
                            title = title.Split(':')[0];

                            // Titles marked "(?)" or "(!)" force an update. "(?)" is the marker
                            // this method appends when no detail title was found, so such shows
                            // are fetched again on later runs.
                            if (existingTitle.Contains("(?)") || existingTitle.Contains("(!)")) // v5.2.5 added special char to findshow at correct time
                            {
                                
                                _timeFound = true;
                            }
                            if (title.Contains("(?)") || title.Contains("(!)"))
                            {
                                _timeFound = true;
                            }

                            // The lang attribute syntax is stripped from both titles before
                            // scoring.
                            var attributeNames = new List<string>() { "lang" };
                            Utils.ParseElementAttributes(existingTitle, attributeNames, out existingTitle, out var _);
                            Utils.ParseElementAttributes(title, attributeNames, out title, out var _);

                            matchlevel = Utils.TitleMatchLev(existingTitle, title);
                            if (matchlevel >= siteGrabber.ScrubStrings.TitleMatch) // Processing logic changed v4.1.8
                            {
                                _found = true;
                            }

                        }

                        // New shows and forced updates are processed here. A found, unforced show
                        // only counts as unchanged, in the final else branch.
                        if (!_found || _timeFound)
                        {
                            if (Config.Mode.Contains('m'))
                            {
                                Timings.HandleCommand("Start");
                            }

                            var urlShowPreload = elementProcessor.UrlShowPreload; //v4.3.1 site urlshowpreload setting/expansion
                            var urlShow = elementProcessor.UrlShow;     // get urlshow from header info
                            string[] detailUrls;
                            // With a preload URL, the detail requests are the preload first and
                            // then the show URL, matching the header keys built below.
                            if (urlShowPreload != "")
                            {
                                detailUrls = new string[] { urlShowPreload, urlShow };
                            }
                            else
                            {
                                detailUrls = new string[] { urlShow };
                            }
                            var indexUrlSub = elementProcessor.IndexUrlSub; // v4.3 site urlshow sub setting, comma delimited.


                            // Overlap and gap handling applies only when the show falls inside the
                            // time range this channel's existing data already covers, and that
                            // range is not empty.
                            if (channelStats.LatestTo != channelStats.EarliestFrom && dateTimeParser.Start < channelStats.LatestTo && dateTimeParser.Stop > channelStats.EarliestFrom)
                            {
                                // any shows overlapping ? 
                                var overlappingShows = siteGrabber.XChannel.SelectNodes("/channel/programme[substring(@start,1,12) < \"" + xmltvStop.Substring(0, 12) + "\" and substring(@stop,1,12) > \"" + xmltvStart.Substring(0, 12) + "\"]");
                                // The XPath query compares the first 12 characters (yyyyMMddHHmm);
                                // XPath 1.0 converts both sides of < and > to numbers. An overlap
                                // is an existing start before the new stop together with an
                                // existing stop after the new start.
                                if (overlappingShows.Count > 0)
                                {
                                    // show overlap !! -> remove overlapping shows !! 

                                    showType = "c"; // only show processed => CHANGED
                                    // The overlapped shows are replaced by one, so the count drops
                                    // by their number and rises by one.
                                    channelStats.Shows = channelStats.Shows - overlappingShows.Count + 1;
                                    channelStats.Changed++;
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
                                    int overlapIndex = 0;
                                    foreach (XmlNode overlappingShow in overlappingShows)
                                    {

                                        var start = overlappingShow.Attributes["start"].InnerText;
                                        var stop = overlappingShow.Attributes["stop"].InnerText;
                                        var startTime = Utils.ConvertToTime(start);
                                        var stopTime = Utils.ConvertToTime(stop);
                                        var overlappingTitle = overlappingShow["title"].InnerText;

                                        // Ordinary channels record every overlapped show and
                                        // remove them all after the loop. Combination channels
                                        // check in order: an existing show inside the new times is
                                        // removed; one starting before the new start gets its stop
                                        // set to the new start; one starting before the new stop
                                        // and ending after it gets its start set to the new stop;
                                        // one starting before PrevStart and ending after the new
                                        // stop gets an empty record.
                                        if (!siteGrabber.Channel.IsCombiChannel) // v4.2.4 certain channels don't like the removal of (long) programs spanning a long period
                                        {
                                            programmeData.Replaces[overlapIndex] = "Replaces ----- start = " + Utils.ConvertToTime(start, false, siteGrabber.ScrubStrings.Zone) + " stop = " + Utils.ConvertToTime(stop, false, siteGrabber.ScrubStrings.Zone) + " title = " + overlappingTitle;
                                        }
                                        else
                                        {
                                            if (stopTime <= dateTimeParser.Stop && startTime >= dateTimeParser.Start)  // within bounds. new overrules old. (1 and 3 in drawing)
                                            {
                                                xmltvWriter.RemoveProgramme(overlappingShows[overlapIndex]); // takes care of dependant combo channels too
                                                programmeData.Replaces[overlapIndex] = "Replaces ----- start = " + Utils.ConvertToTime(start, false, siteGrabber.ScrubStrings.Zone) + " stop = " + Utils.ConvertToTime(stop, false, siteGrabber.ScrubStrings.Zone) + " title = " + overlappingTitle;
                                            }
                                            else
                                            if (stopTime > dateTimeParser.Start && startTime < dateTimeParser.Start) // overlap before. old overrules new => old end = new start. (2 and 4 in drawing)
                                            {
                                                xmltvWriter.UpdateProgrammeTimes(overlappingShow, "stop", xmltvStart);
                                                programmeData.Replaces[overlapIndex] = "";
                                            }
                                            else
                                            if ((startTime < dateTimeParser.Stop && stopTime > dateTimeParser.Stop)) // overlap after. new overrules old => new stop = old start. (5 and 8 in drawing)
                                            {
                                                xmltvWriter.UpdateProgrammeTimes(overlappingShow, "start", xmltvStop);

                                                programmeData.Replaces[overlapIndex] = "";
                                                // The node's start attribute is also changed here,
                                                // on top of the writer's update.
                                                overlappingShow.Attributes["start"].Value = xmltvStop;
                                            }
                                            else
                                            if (((startTime < dateTimeParser.PrevStart && stopTime > dateTimeParser.Stop))) // current show is matched to the end, while overlapping closes a gap. (8 in drawing)
                                            {
                                                programmeData.Replaces[overlapIndex] = "";
                                            }
                                        }
                                        overlapIndex++;
                                    }

                                    //own channel update
                                    if (!siteGrabber.Channel.IsCombiChannel)
                                    {
                                        foreach (XmlNode overlappingShow in overlappingShows)
                                        {
                                            xmltvWriter.RemoveProgramme(overlappingShow);
                                        }
                                    }
                                }
                                else if (overlappingShows.Count == 0)
                                {
                                    // show within limits but no overlaps
                                    showType = "g"; // gab is set 
                                    // No overlap inside the covered range is a gap, type g, or r
                                    // when the new times lie inside a repair window from the
                                    // channel's repairs list. Both are compared as 12-digit
                                    // yyyyMMddHHmm numbers.
                                    var repairs = siteGrabber.XChannel.SelectNodes("//repairs/repair");
                                    if (repairs.Count > 0)
                                    {
                                        foreach (XmlNode repair in repairs)
                                        {
                                            var repairStart = Int64.Parse(repair.Attributes["start"].Value);
                                            var repairStop = Int64.Parse(repair.Attributes["stop"].Value);

                                            if (Int64.Parse(xmltvStart.Substring(0, 12)) >= repairStart && Int64.Parse(xmltvStop.Substring(0, 12)) <= repairStop)
                                            {
                                                showType = "r";   // found in repairlist abb = repair
                                            }
                                        }

                                    }

                                    // one can calculated the stoptime from the starttime of the next show
                                    var nextShow = siteGrabber.XChannel.SelectSingleNode("/channel/programme[substring(@start,1,12) >= \"" + xmltvStop.Substring(0, 12) + "\"]"); // alway at least one found 

                                    // The log note names the first existing show starting at or
                                    // after the new stop.
                                    var nextShowTime = Utils.ConvertToTime(nextShow.Attributes["start"].InnerText, false, siteGrabber.ScrubStrings.Zone);
                                    var nextStart = nextShowTime.ToString();
                                    nextShowTime = Utils.ConvertToTime(nextShow.Attributes["stop"].InnerText, false, siteGrabber.ScrubStrings.Zone);
                                    var nextStop = nextShowTime.ToString();
                                    var nextTitle = nextShow["title"].InnerText;
                                    programmeData.Replaces[0] = "Added before - start = " + nextStart + " stop = " + nextStop + " title = " + nextTitle;
                                    Totals.NbrOfUpdates++; // add for general summary too !
                                    channelStats.Gabs++;
                                    channelStats.Shows++;
                                }

                            }
                            else
                            {

                                // Outside the covered range the show is new. With a site file
                                // Start value it is counted only from the second entry on;
                                // otherwise it counts by whether it lies after the latest or
                                // before the earliest existing time.
                                if (siteGrabber.ScrubStrings.Start != null)
                                {
                                    if (showIndex > 0)
                                    {
                                        channelStats.Added2Begin++;
                                        Totals.NbrOfNewShows++;
                                        channelStats.Shows++;
                                    }
                                }
                                else
                                {

                                    if (dateTimeParser.Start >= channelStats.LatestTo)
                                    {
                                        channelStats.Added2End++;
                                    }

                                    if (dateTimeParser.Stop <= channelStats.EarliestFrom)
                                    {
                                        channelStats.Added2Begin++;
                                    }
                                    // No overlaps found => show added for proper timeframe
                                    Totals.NbrOfNewShows++;
                                    channelStats.Shows++;

                                }
                                showType = "n"; // new show is      -> NEW

                            }

                            //indien forced show update
                            if (_timeFound) showType = "r";

                            // transfer values to channel data
                            programmeData.Programme.Channel = channelId;     
                            // The channel id and type letter are stored on the record; the type is
                            // used in reporting and as the progress mark.
                            programmeData.Type = showType; // property used in reporting !!

                            // should we grab the detail info for show ?
                            var grabDetail = true;
                            // Detail pages are skipped for index-only site files, for shows
                            // without a detail URL, and under index-only licenses.
                            if (siteGrabber.ScrubStrings.IndexPageOnly || urlShow == "")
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
                                string detailPage = null; // showdetail page
                                var subdetailPage = "";
                                // check showdelay
                                var showTimeDelay = ChannelSettings.ShowDelay;
                                if (siteGrabber.ScrubStrings.ShowDelay != 0)
                                { showTimeDelay = siteGrabber.ScrubStrings.ShowDelay; }
                                if (Config.License.Benefits.Delay_Show > showTimeDelay)
                                {
                                    showTimeDelay = Config.License.Benefits.Delay_Show;
                                }
                                // Show delay follows the same precedence as the other delays and
                                // runs before every detail fetch.
                                Utils.Wait(showTimeDelay);

                                // block site in case of a robots.txt block : cache test result for site : 
                                if ((!Config.Mode.Contains("!")) && (!robotsChecked) && (siteGrabber.Allowed) && (urlShow.StartsWith("http")) && (!urlShow.Contains("http://localhost")))
                                {
                                    // robots.txt is checked for the first detail URL, and for the
                                    // sub URL when present, once per channel, unless Mode has "!"
                                    // or the site is already disallowed. A disallowed result stays
                                    // for the rest of the channel.
                                    siteGrabber.Allowed = siteGrabber.ScrubStrings.IsAllowedByRobots(urlShow, ChannelSettings);
                                    if (indexUrlSub != "" && siteGrabber.Allowed)
                                    {
                                        siteGrabber.Allowed = siteGrabber.ScrubStrings.IsAllowedByRobots(indexUrlSub, ChannelSettings);
                                    }
                                    robotsChecked = true;
                                    if (!siteGrabber.Allowed)
                                    { // v4.1.7 suppress multiple messages for robots.txt restrictions
                                        Log.LogLine(Log.Lvl.WARNING, "", true, Log.OutputType.BOTH);
                                        Log.LogLine(Log.Lvl.WARNING, "  !! -- WARNING : " + siteGrabber.Channel.Site + " doesn't allow epg grabbing !!", true, Log.OutputType.BOTH);
                                        Log.LogLine(Log.Lvl.WARNING, "it is advised to disable this channel / site from your channel list", true, Log.OutputType.BOTH);
                                        Log.LogLine(Log.Lvl.WARNING, "", true, Log.OutputType.BOTH);
                                        Totals.SiteIniSummaries[siteGrabber.Channel.Site].RobotsDisallow = 1;
                                    }
                                }


                                // get http data from the web site, using provided encoding. build url_showpreload header collection

                                var detailHeaderSets = new Dictionary<int, string[]>();
                                // Detail header sets are keyed like detailUrls: preload headers at
                                // 0 and show headers at 1 when preload headers exist, otherwise
                                // show headers at 0. With neither, key 0 holds null.
                                var detailHeadersKey = 0;



                                string[] preloadHeaders = null;
                                if (siteGrabber.ScrubStrings.ShowUrlPreloadHeaders != null)
                                {
                                    // grab shows
                                    detailHeadersKey = 1;
                                    preloadHeaders = new string[(siteGrabber.ScrubStrings.ShowUrlPreloadHeaders.Length)];


                                    var debugmode = false;
                                    if (siteGrabber.ScrubStrings.ShowUrlPreload != null)
                                    {
                                        if (siteGrabber.ScrubStrings.ShowUrlPreload[0].Contains("debug"))
                                        {
                                            debugmode = true;
                                        }
                                    }
                                    foreach (var element in siteGrabber.ScrubStrings.Operations.Values)
                                    {
                                        if (element.StartsWith("index_urlshow_preload") && (element.Contains("(debug")))
                                        {
                                            debugmode = true;
                                            break;
                                        }
                                    }

                                    // Each preload header can be replaced by channel post data,
                                    // then goes through the template resolver only when it
                                    // contains a marker; other headers are copied unchanged.
                                    for (int headerIndex = 0; headerIndex < siteGrabber.ScrubStrings.ShowUrlPreloadHeaders.Length; headerIndex++)
                                    {
                                        var header = siteGrabber.ScrubStrings.ShowUrlPreloadHeaders[headerIndex];
                                        if (header.StartsWith("postdata=") && siteGrabber.UrlShowPreloadPostData != null)
                                        { // override standard postdata headerpost if youre not using overruleheaderpost
                                            header = siteGrabber.UrlShowPreloadPostData;
                                        }

                                        var usesGlobal = false;
                                        foreach (var element in siteGrabber.Globals.GetType().GetProperties())
                                        {
                                            if (header.Contains("'global_" + element.Name + "'"))
                                            {
                                                usesGlobal = true;
                                                break;
                                            }
                                        }

                                        if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'temp") | header.Contains("'config_credentials") | usesGlobal == true)
                                        {

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, "index_urlshow_preload.header:", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                            }

                                            // keep in main string builder //v4.3.1
                                            header = elementProcessor.ResolveTemplate(header, false);

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                            }
                                        }

                                        preloadHeaders[headerIndex] = header;
                                    }

                                    detailHeaderSets.Add(0, preloadHeaders);
                                }


                                // build detail headers array from url_showheaders
                                string[] detailHeaders = null;
                                if (siteGrabber.ScrubStrings.ShowUrlHeaders != null)
                                {
                                    detailHeaders = new string[(siteGrabber.ScrubStrings.ShowUrlHeaders.Length)];

                                    var debugmode = false;
                                    if (siteGrabber.ScrubStrings.ShowUrl != null)
                                    {
                                        if (siteGrabber.ScrubStrings.ShowUrl[0].Contains("debug"))
                                        {
                                            debugmode = true;
                                        }
                                    }
                                    foreach (var element in siteGrabber.ScrubStrings.Operations.Values)
                                    {
                                        if (element.StartsWith("index_urlshow") && !element.StartsWith("index_urlshow_preload") && (element.Contains("(debug")))
                                        {
                                            debugmode = true;
                                            break;
                                        }
                                    }

                                    // Same treatment as the preload headers, applied to the show
                                    // URL headers.
                                    for (int headerIndex = 0; headerIndex < siteGrabber.ScrubStrings.ShowUrlHeaders.Length; headerIndex++)
                                    {
                                        var header = siteGrabber.ScrubStrings.ShowUrlHeaders[headerIndex];
                                        if (header.StartsWith("postdata=") && siteGrabber.UrlShowPostData != null)
                                        { // override standard postdata headerpost if youre not using overruleheaderpost
                                            header = siteGrabber.UrlShowPostData;
                                        }

                                        var usesGlobal = false;
                                        foreach (var element in siteGrabber.Globals.GetType().GetProperties())
                                        {
                                            if (header.Contains("'global_" + element.Name + "'"))
                                            {
                                                usesGlobal = true;
                                                break;
                                            }
                                        }

                                        if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'temp") | header.Contains("'config_credentials") | usesGlobal == true)
                                        {

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, "index_urlshow.header:", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                            }

                                            // keep in main string builder //v4.3.1
                                            header = elementProcessor.ResolveTemplate(header, false);

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                            }
                                        }

                                        detailHeaders[headerIndex] = header;
                                    }


                                    detailHeaderSets.Add(detailHeadersKey, detailHeaders);  // this dictionary is only created when 'url_showheaders' is found.

                                }
                                else if (detailHeaderSets.Keys.Count == 0)
                                {
                                    // else add null value
                                    detailHeaderSets[0] = null;
                                }

                                // == build urlsubdetail headerset 4.3.8 ==

                                // build subdetail headers array from index_urlsubdetail headers
                                string[] subdetailHeaders = null;
                                // Subdetail headers: the index-based subdetail list fills key 0
                                // first, and a plain subdetail list, when present, overwrites key
                                // 0. With neither, key 0 holds null.
                                var subdetailHeaderSets = new Dictionary<int, string[]>();
                                if (siteGrabber.ScrubStrings.IndexSubdetailUrlHeaders != null)
                                {
                                    subdetailHeaders = new string[(siteGrabber.ScrubStrings.IndexSubdetailUrlHeaders.Length)];


                                    var debugmode = false;
									// Any exception while testing the first entry, for instance
									// when it is missing, only leaves debug output off.
									try { if(siteGrabber.ScrubStrings.IndexSubdetailUrl[0].Contains("debug")) debugmode = true;} catch { }
                                    if(debugmode==false){
                                        foreach (var element in siteGrabber.ScrubStrings.Operations.Values)
                                        {
                                            if (element.StartsWith("index_urlsubdetail") && (element.Contains("(debug")))
                                            {
                                                debugmode = true;
                                                break;
                                            }
                                        }
                                    }

                                    for (var static_Suburl = 0; static_Suburl < siteGrabber.ScrubStrings.IndexSubdetailUrlHeaders.Length; static_Suburl++)
                                    {
                                        var header = siteGrabber.ScrubStrings.IndexSubdetailUrlHeaders[static_Suburl];
                                        if (header.StartsWith("postdata=") && siteGrabber.UrlSubdetailPostData != null)
                                        { // override standard postdata headerpost if youre not using overruleheaderpost
                                            header = siteGrabber.UrlSubdetailPostData;
                                        }

                                        var usesGlobal = false;
                                        foreach (var element in siteGrabber.Globals.GetType().GetProperties())
                                        {
                                            if (header.Contains("'global_" + element.Name + "'"))
                                            {
                                                usesGlobal = true;
                                                break;
                                            }
                                        }

                                        if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'temp") | header.Contains("'subdetail_temp") | header.Contains("'config_credentials") | usesGlobal == true)
                                        {

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, "index_urlsubdetail.header:", true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                            }

                                            // keep in main string builder //v4.3.1
                                            header = elementProcessor.ResolveTemplate(header, false);

                                            if (debugmode == true)
                                            {
                                                Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                            }
                                        }
                                        subdetailHeaders[static_Suburl] = header;
                                    }
                                    subdetailHeaderSets.Add(0, subdetailHeaders);

                                }
                                    // build subdetail headers array from urlsubdetail headers
                                    if (siteGrabber.ScrubStrings.SubdetailUrlHeaders != null)
                                    {
                                        subdetailHeaders = new string[(siteGrabber.ScrubStrings.SubdetailUrlHeaders.Length)];


                                        var debugmode = false;
									    if (siteGrabber.ScrubStrings.SubdetailUrl != null) if (siteGrabber.ScrubStrings.SubdetailUrl[0].Contains("debug")) debugmode = true; 
                                        if(debugmode==false){
                                            foreach (var element in siteGrabber.ScrubStrings.Operations.Values)
                                            {
                                                if (element.StartsWith("urlsubdetail") && (element.Contains("(debug")))
                                                {
                                                    debugmode = true;
                                                    break;
                                                }
                                            }
                                        }

                                        for (var static_Suburl = 0; static_Suburl < siteGrabber.ScrubStrings.SubdetailUrlHeaders.Length; static_Suburl++)
                                        {
                                            var header = siteGrabber.ScrubStrings.SubdetailUrlHeaders[static_Suburl];
                                            if (header.StartsWith("postdata") && siteGrabber.UrlSubdetailPostData != null)
                                            { // override standard postdata headerpost if youre not using overruleheaderpost
                                                header = siteGrabber.UrlSubdetailPostData;
                                            }

                                            var usesGlobal = false;
                                            foreach (var element in siteGrabber.Globals.GetType().GetProperties())
                                            {
                                                if (header.Contains("'global_" + element.Name + "'"))
                                                {
                                                    usesGlobal = true;
                                                    break;
                                                }
                                            }

                                            if (header.Contains("'index_variable_element'") | header.Contains("'index_temp") | header.Contains("'temp") | header.Contains("'subdetail_temp") | header.Contains("'config_credentials") | usesGlobal == true)
                                            {

                                                if (debugmode == true)
                                                {
                                                    Log.LogLine(Log.Lvl.INFO, "urlsubdetail.header:", true, Log.OutputType.BOTH);
                                                    Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                    Log.LogLine(Log.Lvl.INFO, "\texpanded to :", true, Log.OutputType.BOTH);
                                                }

                                                // keep in main string builder //v4.3.1
                                                header = elementProcessor.ResolveTemplate(header, false);

                                                if (debugmode == true)
                                                {
                                                    Log.LogLine(Log.Lvl.INFO, header, true, Log.OutputType.BOTH);
                                                }
                                            }
                                            subdetailHeaders[static_Suburl] = header;
                                        }
                                        subdetailHeaderSets[0] = subdetailHeaders;

                                    }

                                    if (subdetailHeaderSets.Count == 0)
                                    {
                                        subdetailHeaderSets[0] = null;
                                    }



                                // https

                                if (urlShow.StartsWith("http"))
                                {
                                    // standard gettext from a website
                                    if (siteGrabber.ScrubStrings.GrabEngine == "legacy")
                                    {
                                        // Detail pages use the same engine choice as the index,
                                        // but there is no ftp route: a non-http URL that does not
                                        // start with "file" goes to RunExternalProgram.
                                        detailPage = pageDownloader.DownloadPages(detailUrls, "detail", siteGrabber.ScrubStrings, detailHeaderSets, programmeData.Type, siteGrabber.Allowed);
                                    }
                                    else
                                    if (siteGrabber.ScrubStrings.GrabEngine == "httpclient")
                                    {
                                        var getTask = pageDownloader.DownloadPageAsync(detailUrls, "detail", siteGrabber.ScrubStrings, detailHeaderSets, programmeData.Type, siteGrabber.Allowed);
                                        getTask.Wait();
                                        detailPage = getTask.Result;
                                    }
                                    else
                                    if (siteGrabber.ScrubStrings.GrabEngine == "experimental")
                                    {
                                        var getTask = pageDownloader.DownloadPagesAsync(detailUrls, "detail", siteGrabber.ScrubStrings, detailHeaderSets, programmeData.Type, siteGrabber.Allowed);
                                        getTask.Wait();
                                        detailPage = getTask.Result;
                                    }
                                }
                                else
                                if (urlShow.StartsWith("file"))
                                { // v4.1.8
                                    detailPage = PageDownloader.LoadLocalFile(Config.Sites[siteGrabber.Channel.Site].Folder, urlShow, siteGrabber.ScrubStrings, programmeData.Type);
                                }
                                else
                                {
                                    // local file or direct-epg text.
                                    detailPage = PageDownloader.RunExternalProgram(urlShow, programmeData.Type); // external call to site specific procedure
                                }


                                // Grab Detail SubLink sites
                                if (detailPage != null)
                                {
                                    // Sub URLs from the index replace detailPage. http entries
                                    // pass the whole list to the downloader, file and other
                                    // entries pass only themselves, and the last one processed
                                    // supplies the page that is parsed.
                                    var indexSubUrls = indexUrlSub.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (var indexSubUrl in indexSubUrls)
                                    {
                                        if (indexSubUrl.StartsWith("http"))
                                        {
                                            // standard gettext from a website
                                            if (siteGrabber.ScrubStrings.GrabEngine == "legacy")
                                            {
                                                detailPage = pageDownloader.DownloadPages(indexSubUrls, "detail", siteGrabber.ScrubStrings, detailHeaderSets, programmeData.Type, siteGrabber.Allowed);
                                            }
                                            else
                                            if (siteGrabber.ScrubStrings.GrabEngine == "httpclient")
                                            {
                                                var getTask = pageDownloader.DownloadPageAsync(indexSubUrls, "detail", siteGrabber.ScrubStrings, detailHeaderSets, programmeData.Type, siteGrabber.Allowed);
                                                getTask.Wait();
                                                detailPage = getTask.Result;
                                            }
                                        }
                                        else
                                        if (indexSubUrl.StartsWith("file"))
                                        { // v4.1.8
                                            detailPage = PageDownloader.LoadLocalFile(Config.Sites[siteGrabber.Channel.Site].Folder, indexSubUrl, siteGrabber.ScrubStrings, programmeData.Type);
                                        }
                                        else
                                        {
                                            // local file or direct-epg text.
                                            detailPage = PageDownloader.RunExternalProgram(indexSubUrl, programmeData.Type); // external call to site specific procedure
                                        }
                                    }
                                }

                                //==========================================================
                                // process returnresult of each separate grabbed page

                                if (detailPage != null)
                                {
                                    // v.4.2.7
                                    if (!siteGrabber.ScrubStrings.KeepTabs)
                                    {
                                        detailPage = Regex.Replace(detailPage, "\t", " ");
                                        subdetailPage = Regex.Replace(subdetailPage, "\t", " ");
                                    }
                                    detailPage = Regex.Replace(detailPage, "\\u007C", "!??!"); // v4.2.3
                                    subdetailPage = Regex.Replace(subdetailPage, "\\u007C", "!??!"); // v4.2.3
                                    
                                    // After parsing the detail page, IndexScrub false marks later
                                    // values as coming from detail rather than index text.
                                    elementProcessor.ParseDetail(detailPage, siteGrabber.ScrubStrings);
                                    elementProcessor.IndexScrub = false;  // indicate processing of detail instead of index page


                                    if (elementProcessor.UrlSub != "") // indicates availability of subdetails pages
                                    {
                                        // Subdetail URLs found on the detail page. With the legacy
                                        // engine the pages are concatenated; the other routes
                                        // replace subdetailPage, keeping the last one.
                                        var subdetailUrls = elementProcessor.UrlSub.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                                        foreach (var subdetailUrl in subdetailUrls)
                                        {
                                            if (subdetailUrl.StartsWith("http"))
                                            {
                                                // standard gettext from a website
                                                if (siteGrabber.ScrubStrings.GrabEngine == "legacy")
                                                {
                                                    subdetailPage = subdetailPage + pageDownloader.DownloadPages(new[] { subdetailUrl }, "subdetail", siteGrabber.ScrubStrings, subdetailHeaderSets, "", siteGrabber.Allowed);
                                                }
                                                else
                                                if (siteGrabber.ScrubStrings.GrabEngine == "httpclient")
                                                {
                                                    var getTask = pageDownloader.DownloadPageAsync(new[] { subdetailUrl }, "subdetail", siteGrabber.ScrubStrings, subdetailHeaderSets, "", siteGrabber.Allowed);
                                                    getTask.Wait();
                                                    subdetailPage = getTask.Result;
                                                }
                                            }
                                            else
                                            if (subdetailUrl.StartsWith("file"))
                                            { // v4.1.8
                                                subdetailPage = PageDownloader.LoadLocalFile(Config.Sites[siteGrabber.Channel.Site].Folder, subdetailUrl, siteGrabber.ScrubStrings, programmeData.Type);
                                            }
                                            else
                                            {
                                                // local file or direct-epg text.
                                                subdetailPage = PageDownloader.RunExternalProgram(subdetailUrl, programmeData.Type);   // external call to site specific procedure
                                            }
                                        }
                                    }
                                    // Without subdetail text only the subdetail values are reset;
                                    // detail values stay.
                                    if (subdetailPage != null && subdetailPage != "")
                                    {
                                        elementProcessor.ParseSubdetail(subdetailPage, siteGrabber.ScrubStrings);
                                    }
                                    else
                                        elementProcessor.ResetSubdetails();  // don't clear display and url settings 
                                }
                                else
                                {
                                    elementProcessor.ResetDetails();   // clear settings when there isn't a detailpage. index-settings apply now.
                                }

                            }
                            else
                            {
                                // Without a detail fetch, the show's type letter is printed as
                                // progress.
                                Log.LogRaw(Log.Lvl.VERBOSE, programmeData.Type, Log.OutputType.SCREEN);

                            }
                            // handle time when grabbed from secondary page

                            if (siteGrabber.ScrubStrings.TimesFromDetail || siteGrabber.ScrubStrings.HasDetailStop)
                            {

                                // Stop and start times found on the detail page replace the index
                                // ones through the parser.
                                if (siteGrabber.ScrubStrings.HasDetailStop)
                                {
                                    if (elementProcessor.StopAlternative != "" || elementProcessor.DurationAlternative != "")
                                        dateTimeParser.ApplyStopAlternative(elementProcessor, siteGrabber);
                                }

                                if (siteGrabber.ScrubStrings.TimesFromDetail && elementProcessor.StartAlternative != "")
                                    dateTimeParser.ApplyStartAlternative(elementProcessor, siteGrabber);

                                // sometime website returns detailpage in localformat instead of utc format
                                // try to work around it now, we expect one or the other.

                                if (dateTimeParser.StartFromDetail == true)
                                {
                                    // A detail time's offset is decided in two steps. The time is
                                    // converted using the suffix that matches the current Dst
                                    // flag, and the zone's DST state for the converted time picks
                                    // the suffix actually written.
                                    if (siteGrabber.ScrubStrings.Dst)
                                    {
                                        detailTime = Utils.ConvertToTime(dateTimeParser.Start.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetDst, false, siteGrabber.ScrubStrings.Zone);
                                    }
                                    else
                                    {
                                        detailTime = Utils.ConvertToTime(dateTimeParser.Start.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetStd, false, siteGrabber.ScrubStrings.Zone);
                                    }

                                    // take into account that zone might observe DST.
                                    if (siteGrabber.ScrubStrings.Zone.IsDst(detailTime))
                                    {
                                        xmltvStart = dateTimeParser.Start.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetDst;
                                    }
                                    else
                                    {
                                        xmltvStart = dateTimeParser.Start.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetStd;
                                    }
                                }

                                // take into account that zone might observe DST.
                                if (dateTimeParser.StopFromDetail == true)
                                {
                                    if (siteGrabber.ScrubStrings.Dst)
                                    {
                                        detailTime = Utils.ConvertToTime(dateTimeParser.Stop.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetDst, false, siteGrabber.ScrubStrings.Zone);
                                    }
                                    else
                                    {
                                        detailTime = Utils.ConvertToTime(dateTimeParser.Stop.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetStd, false, siteGrabber.ScrubStrings.Zone);
                                    }

                                    if (siteGrabber.ScrubStrings.Zone.IsDst(detailTime))
                                    {
                                        xmltvStop = dateTimeParser.Stop.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetDst;
                                    }
                                    else
                                    {
                                        xmltvStop = dateTimeParser.Stop.ToString("yyyyMMddHHmmss") + siteGrabber.ScrubStrings.TimeOffsetStd;
                                    }
                                }
                            }

                            // The start is fixed for the record here. The stop depends on where
                            // times came from.
                            programmeData.Programme.Start = new XmltvDateTime(xmltvStart);
                            showDate = dateTimeParser.Date;

                            // Start-only detail times: the previous show now gets this start as
                            // its stop, and this show ends at its own start for now, until the
                            // next show updates it.
                            if (dateTimeParser.StartFromDetail == true && dateTimeParser.StartOnly)
                            {
                                previousProgrammeData.Programme.Stop = new XmltvDateTime(xmltvStart);  // adjust previous show end time
                                programmeData.Programme.Stop = new XmltvDateTime(xmltvStart);  // adjust this show end time
                            }
                            else if (dateTimeParser.StartFromDetail == true && dateTimeParser.StartOnly == false)
                            {
                                // With start and stop from detail, the previous show is cut at
                                // this start when this show starts earlier. Any parse failure,
                                // such as on the first show, is ignored.
                                programmeData.Programme.Stop = new XmltvDateTime(xmltvStop);
                                // also adjust previous show endtime when different s/e times
                                try
                                {
                                    if (showIndex > 0 && long.Parse(programmeData.Programme.Start.ToString(null, null).Split()[0]) < long.Parse(previousProgrammeData.Programme.Start.ToString(null, null).Split()[0]))
                                    {
                                        previousProgrammeData.Programme.Stop = programmeData.Programme.Start;
                                    }
                                }
                                catch (Exception)
                                { }
                            }
                            else
                            {
                                programmeData.Programme.Stop = new XmltvDateTime(xmltvStop);
                            }


                            //perform matching detailpage title to indexpage title

                            var indexTitles = elementProcessor.Index.title.Trim('|').Split('|');
                            var detailTitles = elementProcessor.Detail.title.Trim('|').Split('|');
                            var subdetailTitles = elementProcessor.Subdetail.title.Trim('|').Split('|');


                            // no (sub)detail titles found / a (sub)detail title matches an index title
                            bool _noDetailTitles = false;
                            bool _titlesMatch = false;

                            // Without a detail fetch, detail and subdetail values are reset so the
                            // index values apply.
                            if (!grabDetail)
                            {
                                elementProcessor.ResetDetails();  // (OOB) transfer detailpage info to indexpage info
                                elementProcessor.ResetSubdetails();
                            }
                            else
                            {

                                // Titles are stripped of attribute syntax, and detail and
                                // subdetail titles form one candidate list.
                                var parsedIndexTitles = new List<string>();
                                var parsedDetailTitles = new List<string>();
                                var indexTitleValue = "";
                                var indexTitleAttributes = new Dictionary<string, string>();

                                foreach (var indexTitle in indexTitles)
                                {
                                    Utils.ParseElementAttributes(indexTitle, BaseXmltv_ElementWithLang.SupportedAttributes(), out indexTitleValue, out indexTitleAttributes);
                                    if (!string.IsNullOrWhiteSpace(indexTitleValue))
                                    {
                                        parsedIndexTitles.Add(indexTitleValue);
                                    }
                                }
                                foreach (var detailTitle in detailTitles)
                                {
                                    Utils.ParseElementAttributes(detailTitle, BaseXmltv_ElementWithLang.SupportedAttributes(), out var detailTitleValue, out var detailTitleAttributes);
                                    if (!string.IsNullOrWhiteSpace(detailTitleValue))
                                    {
                                        parsedDetailTitles.Add(detailTitleValue.Trim());
                                    }
                                }
                                foreach (var subdetailTitle in subdetailTitles)
                                {
                                    Utils.ParseElementAttributes(subdetailTitle, BaseXmltv_ElementWithLang.SupportedAttributes(), out var subdetailTitleValue, out var subdetailTitleAttributes);
                                    if (!string.IsNullOrWhiteSpace(subdetailTitleValue))
                                    {
                                        parsedDetailTitles.Add(subdetailTitleValue.Trim());
                                    }
                                }


                                // Title check rules, in order: no detail title at all, a forced
                                // update, TitleMatch of zero or less (check off), and otherwise
                                // any index title against the start of any detail title.
                                if (0 >= parsedDetailTitles.Count)
                                {
                                    _noDetailTitles = true;
                                }
                                else if (_timeFound)
                                {
                                    _titlesMatch = true;
                                }
                                // don't check for titlematch if matchlevel is 0 !!    v4.1.8
                                else if (siteGrabber.ScrubStrings.TitleMatch <= 0)
                                {
                                    _titlesMatch = true;
                                }
                                else
                                {
                                    foreach (string parsedIndexTitle in parsedIndexTitles)
                                    {
                                        foreach (string parsedDetailTitle in parsedDetailTitles)
                                        {
                                            // Each detail title is cut to the index title's length
                                            // plus ten before scoring. Index "News" against "News
                                            // at Ten - Late Edition" compares "News at Ten - ".
                                            string detailTitleStart;
                                            if (parsedDetailTitle.Length > (parsedIndexTitle.Length + 10))
                                            {
                                                detailTitleStart = parsedDetailTitle.Substring(0, parsedIndexTitle.Length + 10);
                                            }
                                            else
                                            {
                                                detailTitleStart = parsedDetailTitle;
                                            }
                                            if (Utils.TitleMatchLev(detailTitleStart, parsedIndexTitle) >= siteGrabber.ScrubStrings.TitleMatch)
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
                                    // A mismatch is only logged; the show is still written with
                                    // the detail titles.
                                    Log.LogLine(Log.Lvl.INFO, "   suspicious      title in index page", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "Can't match any (sub)detail title(s) with any index title(s):", true, Log.OutputType.BOTH);
                                    Log.LogLine(Log.Lvl.INFO, "       index title(s):", true, Log.OutputType.BOTH);
                                    foreach (string parsedIndexTitle in parsedIndexTitles)
                                    {
                                        Log.LogLine(Log.Lvl.INFO, $"                       \"{parsedIndexTitle}\"", true, Log.OutputType.BOTH);
                                    }
                                    Log.LogLine(Log.Lvl.INFO, " (sub)detail title(s):", true, Log.OutputType.BOTH);
                                    foreach (string parsedDetailTitle in parsedDetailTitles)
                                    {
                                        Log.LogLine(Log.Lvl.INFO, $"                       \"{parsedDetailTitle}\"", true, Log.OutputType.BOTH);
                                    }
                                }
                            }

                            // (OOB) Create title from all found details in order of encounter derived from Settings.ini and add attribute                    
                            var joinedValues = "";

                            // Titles come from detail and subdetail when detail titles exist.
                            // Otherwise the index, detail and subdetail values are all used.
                            if (grabDetail && !_noDetailTitles)
                            {
                                joinedValues = elementProcessor.Detail.title + "|" + elementProcessor.Subdetail.title;
                            }
                            else
                            {
                                joinedValues = elementProcessor.Index.title + "|" + elementProcessor.Detail.title + "|" + elementProcessor.Subdetail.title;
                            }				

                            foreach (var titleEntry in joinedValues.Split('|'))

                            {
                                if (titleEntry != "")
                                {
                                    // Each non-empty value is cleaned of invalid XML characters,
                                    // has its pipes restored and its attribute syntax parsed.
                                    Utils.ParseElementAttributes(Utils.StripNonValidXMLCharacters(titleEntry.Trim()).Replace("!??!", "|"),
                                        BaseXmltv_ElementWithLang.SupportedAttributes(), out var titleText, out var titleAttributes);
                                    if (_noDetailTitles)
                                    {
                                        // Without detail titles every title gets the "(?)" marker,
                                        // which forces a refetch on a later run.
                                        programmeData.Programme.Titles.Add(new Title(titleText + " (?)", titleAttributes));
                                    }
                                    else
                                    {
                                        programmeData.Programme.Titles.Add(new Title(titleText, titleAttributes));
                                    }
                                }
                            }
                            // add first orinalname encountered as optional
                            string originalTitle = string.Empty;
                            string originalTitleLanguage = string.Empty;
                            /*
                            in priority order
                            1. Detail
                            2. Subdetail
                            3. Index
                            */
                            if (!string.IsNullOrEmpty(elementProcessor.Detail.titleoriginal))
                            {
                                // Original title priority: detail, then subdetail, then index.
                                originalTitle = elementProcessor.Detail.titleoriginal;
                                originalTitleLanguage = elementProcessor.Detail.titlelanguage;
                            }
                            else if (!string.IsNullOrEmpty(elementProcessor.Subdetail.titleoriginal))
                            {
                                originalTitle = elementProcessor.Subdetail.titleoriginal;
                                originalTitleLanguage = elementProcessor.Subdetail.titlelanguage;

                            }
                            else if (!string.IsNullOrEmpty(elementProcessor.Index.titleoriginal))
                            {
                                originalTitle = elementProcessor.Index.titleoriginal;
                                originalTitleLanguage = elementProcessor.Index.titlelanguage;
                            }

                            // The original title's parts are joined with ". ". The title gets the
                            // source's title language unless it carries its own lang attribute.
                            if (!string.IsNullOrEmpty(originalTitle))
                            {
                                //guessing this is the original title.

                                Utils.ParseElementAttributes(Utils.StripNonValidXMLCharacters(originalTitle.Replace("|", ". ").Trim()).Replace("!??!", "|"),
                                     BaseXmltv_ElementWithLang.SupportedAttributes(), out var originalTitleText, out var originalTitleAttributes);
                                if (!originalTitleAttributes.ContainsKey("lang")) originalTitleAttributes.Add("lang", originalTitleLanguage);
                                programmeData.Programme.Titles.Add(new Title(originalTitleText, originalTitleAttributes));
                            }

                            // (OOB) Create subtitle from detail if available          

                            if (Config.License.Benefits.Enable_Subtitle)
                            {
                                // Subtitles from all three sources are merged per language into
                                // one element each, after ApplyDefautlLanguage runs with the
                                // default language.
                                joinedValues = elementProcessor.Index.subtitle + "|" + elementProcessor.Detail.subtitle + "|" + elementProcessor.Subdetail.subtitle;
                                if (joinedValues != "")
                                {
                                    foreach (var subtitleEntry in joinedValues.Split('|'))
                                    {
                                        if (subtitleEntry != "")
                                        {

                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(subtitleEntry.Trim()).Replace("!??!", "|"),
                                                BaseXmltv_ElementWithLang.SupportedAttributes(),
                                                out var subtitleText, out var subtitleAttributes);
                                            programmeData.Programme.SubTitles.Add(new SubTitle(subtitleText, subtitleAttributes));
                                        }
                                    }
                                    programmeData.Programme.ApplyDefautlLanguage(programmeData.Programme.DefaultLang);
                                    var languages = programmeData.Programme.SubTitles
                                        .Select(x => x.Lang)
                                        .Distinct()
                                        .ToList();

                                    var newSubTitles = new List<SubTitle>();
                                    foreach (var languageString in languages)
                                    {
                                        var language = languageString;
                                        var newTitle = Utils.MergeElements(programmeData.Programme.SubTitles
                                                .Where(t => t.Lang == language)
                                                .Select(t => t.Value)
                                                .ToList(), ".", " ",
                                            new List<string>() {"?", "!"}, false); //v5.0.7
                                        var element = new SubTitle(newTitle,
                                            new Dictionary<string, string>() {{"lang", language}});                                          
                                        newSubTitles.Add(element);
                                    }

                                    programmeData.Programme.SubTitles = newSubTitles;
                                }

                            }


                            //(OOB) Create description from detail if present with reference to station
                            if (Config.License.Benefits.Enable_Description)
                            {
                                // Descriptions are merged per language like subtitles, then
                                // decorated: the period warning goes in front, and after the text
                                // come a source note for combination channels and the show type in
                                // parentheses, unless Mode contains "n".
                                joinedValues = elementProcessor.Index.description + "|" + elementProcessor.Detail.description + "|" + elementProcessor.Subdetail.description;
                                if (joinedValues != "")
                                {
                                    foreach (var descriptionEntry in joinedValues.Split('|'))
                                    {
                                        if (descriptionEntry != "")
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(descriptionEntry.Trim()).Replace("!??!", "|"),
                                                BaseXmltv_ElementWithLang.SupportedAttributes(),
                                                out var descriptionText, out var descriptionAttributes);
                                            
                                            programmeData.Programme.Descriptions.Add(new Description(descriptionText, descriptionAttributes));
                                        }
                                    }


                                    var sourceSuffix = "";
                                    var typeSuffix = "";
                                    programmeData.Programme.ApplyDefautlLanguage((programmeData.Programme.DefaultLang));
                                    // The source note is " (SiteChannel/SiteUrl)" without its
                                    // empty parts, so a channel with only a site URL gets "
                                    // (url)". When both are empty, " ()" is dropped.
                                    if (siteGrabber.Channel.IsCombiChannel)
                                    {
                                        sourceSuffix = " (";
                                        if("" != siteGrabber.Channel.SiteChannel)
                                        {
                                            sourceSuffix = sourceSuffix + siteGrabber.Channel.SiteChannel;
                                            if ("" != siteGrabber.ScrubStrings.SiteUrl)
                                            {
                                                sourceSuffix = sourceSuffix + "/";
                                            }
                                        }
                                        sourceSuffix = sourceSuffix + siteGrabber.ScrubStrings.SiteUrl + ")";
                                        if (" ()" == sourceSuffix)
                                        {
                                            sourceSuffix = "";
                                        }
                                    }
                                    // A new show gets "(n)", a changed one "(c)".
                                    if (!Config.Mode.Contains("n"))
                                    {
                                        typeSuffix = "(" + programmeData.Type + ")";
                                    }

                                    var descriptionLanguages = programmeData.Programme.Descriptions
                                        .Select(x => x.Lang)
                                        .Distinct()
                                        .ToList();
                                    var newDescriptions = new List<Description>();
                                    foreach (var languageString in descriptionLanguages)
                                    {
                                        var language = languageString;
                                  
                                        var mergedDescription = Utils.MergeElements(programmeData.Programme.Descriptions
                                            .Where(t => t.Lang == language)
                                            .Select(t => t.Value)
                                            .ToList(), ".", " ",
                                            new List<string>() {"?", "!" }, true);

                                        var description = new Description(mergedDescription, new Dictionary<string, string>()
                                        {
                                            {"lang", language}                                                                                     
                                        });

                                        description.Value = (periodWarning + description.Value + sourceSuffix + typeSuffix).
                                            Replace("!??!", "|"); // v4.2.7 Replace the very last occurrence as a safeguard!

                                        newDescriptions.Add(description);
                                    }

                                    programmeData.Programme.Descriptions = newDescriptions;
                                }
                            }




                            // (OOB) Create category metadata if present from all detail's in order of encounter              
                            if (Config.License.Benefits.Enable_Others)
                            {
                                // Index, detail and subdetail values are concatenated in that
                                // order, so every multi-valued element below keeps the order of
                                // encounter across the three sources.
                                if (elementProcessor.Detail.category != "" || elementProcessor.Index.category != "" || elementProcessor.Subdetail.category != "")
                                {
                                    foreach (var categoryEntry in (elementProcessor.Index.category + "|" + elementProcessor.Detail.category + "|" + elementProcessor.Subdetail.category).Split('|'))
                                    {
                                        if (categoryEntry != "")
                                        {
                                            Utils.ParseElementAttributes(categoryEntry.Trim().Replace("!??!", "|"),
                                                BaseXmltv_ElementWithLang.SupportedAttributes(),
                                                out var categoryText, out var categoryAttributes);
                                            programmeData.Programme.Categories.Add(new Category(categoryText, categoryAttributes));
                                        }
                                    }
                                }


                                // (OOB) Create director credit metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.director != "" || elementProcessor.Index.director != "" || elementProcessor.Subdetail.director != "")
                                {
                                    foreach (var director in (elementProcessor.Index.director + "|" + elementProcessor.Detail.director + "|" + elementProcessor.Subdetail.director).Split('|'))
                                    {
                                        if (director != "") programmeData.Programme.Credits.Directors.Add(new Director(Utils.StripNonValidXMLCharacters(director.Trim()).Replace("!??!", "|")));
                                    }
                                }


                                // (OOB) Create actor credit metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.actor != "" || elementProcessor.Index.actor != "" || elementProcessor.Subdetail.actor != "")
                                {
                                    foreach (var actorEntry in (elementProcessor.Index.actor + "|" + elementProcessor.Detail.actor + "|" + elementProcessor.Subdetail.actor).Split('|'))
                                    {
                                        if (actorEntry != "")
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(actorEntry.Trim()).Replace("!??!", "|"),
                                                Actor.SupportedAttributes(),
                                                out var actorName, out var actorAttributes);

                                            programmeData.Programme.Credits.Actors.Add(new Actor(actorName, actorAttributes));
                                        }
                                    }
                                }

                                // (OOB) Create presenter credit metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.presenter != "" || elementProcessor.Index.presenter != "" || elementProcessor.Subdetail.presenter != "")
                                {
                                    foreach (var presenter in (elementProcessor.Index.presenter + "|" + elementProcessor.Detail.presenter + "|" + elementProcessor.Subdetail.presenter).Split('|'))
                                    {
                                        if (presenter != "") programmeData.Programme.Credits.Presenters.Add(new Presenter(Utils.StripNonValidXMLCharacters(presenter.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Create producer credit metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.producer != "" || elementProcessor.Index.producer != "" || elementProcessor.Subdetail.producer != "")
                                {
                                    foreach (var producer in (elementProcessor.Index.producer + "|" + elementProcessor.Detail.producer + "|" + elementProcessor.Subdetail.producer).Split('|'))
                                    {
                                        if (producer != "") programmeData.Programme.Credits.Producers.Add(new Producer(Utils.StripNonValidXMLCharacters(producer.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Create writer credit metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.writer != "" || elementProcessor.Index.writer != "" || elementProcessor.Subdetail.writer != "")
                                {
                                    foreach (var writer in (elementProcessor.Index.writer + "|" + elementProcessor.Detail.writer + "|" + elementProcessor.Subdetail.writer).Split('|'))
                                    {
                                        if (writer != "") programmeData.Programme.Credits.Writers.Add(new Writer(Utils.StripNonValidXMLCharacters(writer.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Create composer credit metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.composer != "" || elementProcessor.Index.composer != "" || elementProcessor.Subdetail.composer != "")
                                {
                                    foreach (var composer in (elementProcessor.Index.composer + "|" + elementProcessor.Detail.composer + "|" + elementProcessor.Subdetail.composer).Split('|'))
                                    {
                                        if (composer != "") programmeData.Programme.Credits.Composers.Add(new Composer(Utils.StripNonValidXMLCharacters(composer.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Create commentator credit metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.commentator != "" || elementProcessor.Index.commentator != "" || elementProcessor.Subdetail.commentator != "")
                                {
                                    foreach (var commentator in (elementProcessor.Index.commentator + "|" + elementProcessor.Detail.commentator + "|" + elementProcessor.Subdetail.commentator).Split('|'))
                                    {
                                        if (commentator != "") programmeData.Programme.Credits.Commentators.Add(new Commentator(Utils.StripNonValidXMLCharacters(commentator.Trim()).Replace("!??!", "|")));
                                    }
                                }



                                // (OOB) Create age rating metadata if present from all detail's in order of encounter   

                                if (elementProcessor.Detail.rating != "" || elementProcessor.Index.rating != "" || elementProcessor.Subdetail.rating != "")
                                {
                                    // Ratings and icons pair by position in the joined lists,
                                    // empty positions included: ratings "|12|" and icons "|a|"
                                    // give rating 12 the icon a.
                                    var ratings =
                                        (elementProcessor.Index.rating + "|" + elementProcessor.Detail.rating + "|" + elementProcessor.Subdetail.rating)
                                        .Split('|');
                                    string[] ratingIcons = null;
                                    if (elementProcessor.Detail.ratingicon != "" || elementProcessor.Index.ratingicon != "" || elementProcessor.Subdetail.ratingicon != "")
                                    {
                                        ratingIcons = (elementProcessor.Index.ratingicon + "|" + elementProcessor.Detail.ratingicon + "|" + elementProcessor.Subdetail.ratingicon).Split('|');
                                    }

                                    var database = 0;
                                    foreach (var ratingEntry in ratings)
                                    {
                                        if (ratingEntry != "")
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(ratingEntry.Trim()).Replace("!??!", "|"),
                                                RatingGeneric.SupportedAttributes(),
                                                out var ratingValue, out var ratingAttributes);

                                            var rating = new Rating(ratingValue, ratingAttributes);
                                            // A rating without its own system attribute gets the
                                            // site file's rating system.
                                            if (ratingAttributes == null || !ratingAttributes.ContainsKey("system"))
                                            {
                                                if (programmeData.RatingSystem != null)
                                                {
                                                    rating.System = programmeData.RatingSystem;
                                                }
                                            }

                                            if (ratingIcons != null && database < ratingIcons.Length)
                                            {

                                                Utils.ParseElementAttributes(
                                                    Utils.StripNonValidXMLCharacters(ratingIcons[database].Trim()),
                                                    Icon.SupportedAttributes(), out var iconSource, out var iconAttributes);

                                                rating.Icons.Add(new Icon(iconSource, iconAttributes));
                                            }

                                            programmeData.Programme.Ratings.Add(rating);
                                        }

                                        // Advances for empty entries too, which keeps icons
                                        // aligned with their positions.
                                        database++;
                                    }
                                }

                                //productondate, select first occurrance

                                if (elementProcessor.Detail.productiondate != "") programmeData.Programme.date = new date(elementProcessor.Detail.productiondate);
                                else if (elementProcessor.Subdetail.productiondate != "") programmeData.Programme.date = new date(elementProcessor.Subdetail.productiondate);
                                else if (elementProcessor.Index.productiondate != "") programmeData.Programme.date = new date(elementProcessor.Index.productiondate);

                                // (OOB) Create starrating metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.starrating != "" || elementProcessor.Index.starrating != "" || elementProcessor.Subdetail.starrating != "")
                                {
                                    // Star ratings get the same default system as ratings.
                                    var starRatings =
                                        (elementProcessor.Index.starrating + "|" + elementProcessor.Detail.starrating + "|" +
                                         elementProcessor.Subdetail.starrating).Split('|');
                                    var starRatingIndex = 0;
                                    foreach (var starRatingEntry in starRatings)
                                    {
                                        if (starRatingEntry != "")
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(starRatingEntry.Trim()).Replace("!??!", "|"),
                                                RatingGeneric.SupportedAttributes(),
                                                out var starRatingValue, out var starRatingAttributes);



                                            var starRating = new StarRating(starRatingValue, starRatingAttributes);
                                            if (starRatingAttributes == null || !starRatingAttributes.ContainsKey("system"))
                                            {
                                                if (programmeData.RatingSystem != null)
                                                {
                                                    starRating.System = programmeData.RatingSystem;
                                                }
                                            }

                                            programmeData.Programme.StarRatings.Add(starRating);

                                        }

                                        starRatingIndex++;
                                    }
                                }

                                // (OOB) Create episode-num metadata if present from all detail's in order of encounter

                                if (elementProcessor.Detail.episode != "" || elementProcessor.Index.episode != "" || elementProcessor.Subdetail.episode != "")
                                {
                                    foreach (var episodeEntry in (elementProcessor.Index.episode + "|" + elementProcessor.Detail.episode + "|" + elementProcessor.Subdetail.episode).Split('|'))
                                    {
                                        if ("" != episodeEntry)
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(episodeEntry).Replace("!??!", "|"),
                                                EpisodeNum.SupportedAttributes(),
                                                out var episodeValue, out var episodeAttributes);

                                            programmeData.Programme.EpisodeNums.Add(new EpisodeNum(episodeValue, episodeAttributes));
                                        }
                                    }
                                }



                                // (OOB) Show icon, if present

                                if (elementProcessor.Detail.showicon != "" || elementProcessor.Index.showicon != "" || elementProcessor.Subdetail.showicon != "")
                                {
                                    foreach (var showIconEntry in (elementProcessor.Index.showicon + "|" + elementProcessor.Detail.showicon + "|" + elementProcessor.Subdetail.showicon).Split('|'))
                                    {
                                        if ("" != showIconEntry)
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(showIconEntry).Replace("!??!", "|"),
                                                Icon.SupportedAttributes(),
                                                out var showIconSource, out var showIconAttributes);

                                            programmeData.Programme.Icons.Add(new Icon(showIconSource, showIconAttributes));
                                        }
                                    }
                                }

                                // (OOB) Includes extra Urls in detail

                                if (elementProcessor.Detail.Url != "" || elementProcessor.Index.Url != "" || elementProcessor.Subdetail.Url != "")
                                {
                                    foreach (var url in (elementProcessor.Index.Url + "|" + elementProcessor.Detail.Url + "|" + elementProcessor.Subdetail.Url).Split('|'))
                                    {
                                        if ("" != url) programmeData.Programme.Urls.Add(new Url(Utils.StripNonValidXMLCharacters(url.Trim()).Replace("!??!", "|")));
                                    }
                                }

                                // (OOB) Includes extra country in detail

                                if (elementProcessor.Detail.country != "" || elementProcessor.Index.country != "" || elementProcessor.Subdetail.country != "")
                                {
                                    foreach (var countryEntry in (elementProcessor.Index.country + "|" + elementProcessor.Detail.country + "|" + elementProcessor.Subdetail.country).Split('|'))
                                    {
                                        // A country entry is added only when it is non-empty and
                                        // ApplyOperation with this leading-parenthesis pattern
                                        // returns an empty string for it.
                                        var leadingAttributes = ElementProcessor.ApplyOperation(countryEntry, @"\A(\(.+?=.*?\))", "", ElementProcessor.CaptureGroup.Sub, ElementProcessor.CaseMode.NoReverse, false, "|");
                                        if ("" != countryEntry && "" == leadingAttributes)
                                        {
                                            Utils.ParseElementAttributes(
                                                Utils.StripNonValidXMLCharacters(countryEntry.Trim()).Replace("!??!", "|"),
                                                BaseXmltv_ElementWithLang.SupportedAttributes(),
                                                out var countryName, out var countryAttributes);
                                            programmeData.Programme.Countries.Add(new Country(countryName, countryAttributes));
                                        }
                                    }
                                }

                                // (OOB) Video format element

                                var video = new Video(null);
                                var videoAspect = "";
                                var aspect = "";
                                var videoQuality = "";
                                var quality = "";
                                var subtitles = "";

                                if (elementProcessor.Detail.videoaspect != "")
                                {
                                    videoAspect = elementProcessor.Detail.videoaspect;
                                }
                                else
                                if (elementProcessor.Subdetail.videoaspect != "")
                                {
                                    videoAspect = elementProcessor.Subdetail.videoaspect;
                                }
                                else
                                if (elementProcessor.Index.videoaspect != "")
                                {
                                    videoAspect = elementProcessor.Index.videoaspect;
                                }

                                var aspectValues = videoAspect.Split('|');
                                foreach (var aspectValue in aspectValues)
                                {
                                    if (!string.IsNullOrWhiteSpace(aspectValue))
                                    {
                                        aspect = Utils.StripNonValidXMLCharacters(aspectValue.Replace("!??!", "|"));
                                        break;
                                    }
                                }
                                video.Aspect = new Aspect(aspect);  // first non-empty value only

                                if (elementProcessor.Detail.videoquality != "")
                                {
                                    videoQuality = elementProcessor.Detail.videoquality;
                                }
                                else
                                if (elementProcessor.Subdetail.videoquality != "")
                                {
                                    videoQuality = elementProcessor.Subdetail.videoquality;
                                }
                                else
                                if (elementProcessor.Index.videoquality != "")
                                {
                                    videoQuality = elementProcessor.Index.videoquality;
                                }

                                var qualityValues = videoQuality.Split('|');
                                foreach (var qualityValue in qualityValues)
                                {
                                    if (!string.IsNullOrWhiteSpace(qualityValue))
                                    {
                                        quality = Utils.StripNonValidXMLCharacters(qualityValue.Replace("!??!", "|"));
                                        break;
                                    }
                                }
                                video.Quality = new Quality(quality);

                                programmeData.Programme.Video = video;


                                // (OOB) subtitles

                                subtitles = "";

                                if (elementProcessor.Detail.subtitles != "")
                                {
                                    subtitles = elementProcessor.Detail.subtitles;
                                }
                                else if (elementProcessor.Subdetail.subtitles != "")
                                {
                                    subtitles = elementProcessor.Subdetail.subtitles;

                                }
                                else if (elementProcessor.Index.subtitles != "")
                                {
                                    subtitles = elementProcessor.Index.subtitles;
                                }

                                if (subtitles != "")
                                {
                                    // Only the value "true" adds a subtitles element. A missing
                                    // type attribute takes the site file's subtitles type.
                                    Utils.ParseElementAttributes(subtitles, Subtitles.SupportedAttributes(), out var subtitlesFlag, out var subtitlesAttributes);
                                    if (subtitlesFlag == "true")
                                    {
                                        var subtitlesElement = new Subtitles(subtitlesAttributes);
                                        if ((subtitlesAttributes == null || !subtitlesAttributes.ContainsKey("type")))
                                        {
                                            subtitlesElement.Type = programmeData.SubtitlesType;
                                        }

                                        programmeData.Programme.Subtitles.Add(subtitlesElement);
                                    }
                                }

                                // (OOB) premiere

                                var premiere = "";

                                if (elementProcessor.Detail.premiere != "")
                                {
                                    premiere = elementProcessor.Detail.premiere;
                                }
                                else
                                if (elementProcessor.Subdetail.premiere != "")
                                {
                                    premiere = elementProcessor.Subdetail.premiere;
                                }
                                else
                                if (elementProcessor.Index.premiere != "")
                                {
                                    premiere = elementProcessor.Index.premiere;
                                }

                                if (premiere != "")
                                {

                                    Utils.ParseElementAttributes(premiere, BaseXmltv_ElementWithLang.SupportedAttributes(), out var premiereFlag, out var premiereAttributes);
                                    // A premiere value other than "true" clears the element.
                                    if (premiereFlag == "true")
                                    {
                                        programmeData.Programme.Premiere = new Premiere(null, premiereAttributes);
                                    }
                                    else
                                    {
                                        programmeData.Programme.Premiere = null;
                                    }
                                }

                                // (OOB) previously shown

                                var previouslyShown = "";
                                if (elementProcessor.Detail.previousshown != "")
                                {
                                    previouslyShown = elementProcessor.Detail.previousshown;
                                }
                                else
                                if (elementProcessor.Subdetail.previousshown != "")
                                {
                                    previouslyShown = elementProcessor.Subdetail.previousshown;
                                }
                                else
                                if (elementProcessor.Index.previousshown != "")
                                {
                                    previouslyShown = elementProcessor.Index.previousshown;
                                }

                                if (previouslyShown != "")
                                {

                                    Utils.ParseElementAttributes(previouslyShown, PreviouslyShown.SupportedAttributes(), out var previouslyShownFlag, out var previouslyShownAttributes);
                                    // A previously-shown value other than "true" clears the
                                    // element.
                                    if (previouslyShownFlag == "true")
                                    {
                                        programmeData.Programme.PreviouslyShown = new PreviouslyShown(previouslyShownAttributes);
                                    }
                                    else
                                    {
                                        programmeData.Programme.PreviouslyShown = null;
                                    }
                                }

                            }

                            // title placeholder when it is empty
                            if (programmeData.Programme.Titles.Count == 0)
                                programmeData.Programme.Titles.Add(new Title("??", new Dictionary<string, string>()));

                            // Schrijf data weg in de buffers !!
                            if (dateTimeParser.StartFromDetail == true)
                            {
                                // With start times from detail pages, the previous show is written
                                // now that its stop is known. The current show is written here
                                // only when it is the last entry and not start-only.
                                if (showIndex > 0 && previousProgrammeData.Programme.Start != null)
                                    xmltvWriter.InsertProgramme(previousProgrammeData);

                                if (!dateTimeParser.StartOnly && showIndex == shows.Length - 1)
                                    xmltvWriter.InsertProgramme(programmeData);
                            }
                            else
                            {
                                xmltvWriter.InsertProgramme(programmeData);
                            }


                            // Auto-correct time measurement
                            if (Config.Mode.Contains("m"))
                            {
                                Timings.HandleCommand("Stop");
                            }

                            // show inserted, but not from the source file
                            if (programmeData.Type != "n" && !_timeFound)
                            {
                                // Every processed show other than a plain new one is logged as a
                                // correction, unless it was forced.
                                LogProgrammeChange(programmeData, "epg correction : ");
                            }

                            // forced show update
                            if (_timeFound)
                            {
                                // Forced updates are labelled by whether the group runs
                                // one-show-only mode.
                                if (DateTime.MinValue != ChannelSettings.TimeOneShowOnly)
                                {
                                    LogProgrammeChange(programmeData, "forced update, one-show-only mode : ");
                                }
                                else
                                {

                                    LogProgrammeChange(programmeData, "forced update : ");
                                }
                            }
                        }
                        else
                        {
                            // Found and not forced: nothing is written and a dot marks progress.
                            Log.LogRaw(Log.Lvl.VERBOSE, ".", Log.OutputType.SCREEN);
                            channelStats.UnChanged++;
                        }

                    }
                }
            }


            else
            {
                Log.LogLine(Log.Lvl.ERROR, "Cannot find any shows on the Index Page !", true, Log.OutputType.BOTH);
            }

            // Transfers text logo data 
            if (!string.IsNullOrEmpty(channelStats.Logo))
            {
                // A logo found in the index text becomes the channel's icon.
                Utils.ParseElementAttributes(channelStats.Logo, Icon.SupportedAttributes(), out var logoSource, out var logoAttributes);
                xmltvWriter.AddChannelIcon(channelStats.Name, new Icon(logoSource, logoAttributes)); // v4.1.3
            }
            
            // Show update summary

            XmlNodeList channelProgrammes;
            // XPath 1.0 has no escape for quotes, so a name containing a double quote goes in
            // single quotes.
            if (channelStats.Name.Contains("\""))
            {
                //chanvalue with " delimited string, use single quotes
                channelProgrammes = xmltvWriter.XTarget.SelectNodes("/tv/programme[@channel = '" + channelStats.Name + "']");
            }
            else
            {
                channelProgrammes = xmltvWriter.XTarget.SelectNodes("/tv/programme[@channel = \"" + channelStats.Name + "\"]");
            }

            // The summary count is the number of programmes the writer's document now holds for
            // this channel; it replaces the running count.
            channelStats.Shows = channelProgrammes.Count;
            // The per-update time line appears only with Mode 'm' and logging off. It prints the
            // first four characters of the seconds value, so 1.23456 shows as 1.23, and the timer
            // is then reset.
            if ((Config.Mode.Contains('m')) && (!Log.Enable)) // ongeldige configuratiesituatie, vang af
            {
                if (Timings.TimeSpanPerUpdate.TotalSeconds > 0 && (channelStats.Added2Begin + channelStats.Added2End + channelStats.Gabs + channelStats.Changed) > 0)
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
            LogChannelSummary(channelStats, "   Summary for update of       ", Timings.TimeSpanPerUpdate);

            // Channel not updated but present in the channel list
            if ((channelStats.Shows == 0) || shows == null)
            {
                // A channel with no programmes afterwards, or with no shows on its index page,
                // counts as inactive for its site.
                Totals.SiteIniSummaries[siteGrabber.Channel.Site].ChannelsInactive++;
            }

            // True when any gap, change or new show was recorded; Run uses this to decide on the
            // verification pass.
            return channelStats.Gabs + channelStats.Changed + channelStats.Added2Begin + channelStats.Added2End > 0;
        }

        /// <summary>
        /// Show log to console and LogViewer file.
        /// </summary>
        /// <param name="programmeData"></param>
        /// <param name="title"></param>
        public static void LogProgrammeChange(ProgrammeData programmeData, string title)
        {
            // Output goes to screen and file when logging is configured and to the file otherwise.
            // Nothing is written while Log.Enable is false.
            var outtype = Log.OutputType.BOTH;
            if (Config.Logging == false) outtype = Log.OutputType.FILE;

            if (Log.Enable)
            {
                if (title != null)
                {
                    Log.LogLine(Log.Lvl.VERBOSE, "   " + title, outtype);
                }

                // Type s has no heading line.
                if (programmeData.Type == "g")
                {
                    Log.LogLine(Log.Lvl.VERBOSE, " MISSING show added,", outtype);
                }

                if (programmeData.Type == "r")
                {
                    Log.LogLine(Log.Lvl.VERBOSE, " show REPLACED (forced update / overlap or timeorder error in EPG", outtype);
                }

                if (programmeData.Type == "c")
                {
                    Log.LogLine(Log.Lvl.VERBOSE, " CHANGED show corrected,", outtype);
                }

                if (programmeData.Type == "n")
                {
                    Log.LogLine(Log.Lvl.VERBOSE, " NEW show added,", outtype);
                }

                // Needs at least one title, which ProcessIndexPage guarantees by adding "??" when
                // none was found.
                Log.LogLine(Log.Lvl.VERBOSE, "      show with ---- start = " + Utils.ConvertToTime(programmeData.Programme.Start.ToString(null, null)) + " stop = " + Utils.ConvertToTime(programmeData.Programme.Stop.ToString(null, null)) + " title = " + programmeData.Programme.Titles.First(), outtype);

                // Empty Replaces entries are skipped.
                for (int i = 0; i < programmeData.Replaces.Count; i++)
                {
                    if (programmeData.Replaces[i] != "")
                    {
                        Log.LogLine(Log.Lvl.VERBOSE, "      " + programmeData.Replaces[i], outtype);
                    }
                }
            }
        }

        /// <summary>
        /// Logging helper
        /// </summary>
        /// <param name="stats"></param>
        /// <param name="caption"></param>
        /// <param name="time"></param>
        public static void LogChannelSummary(ChannelStats stats, string caption, TimeSpan time)
        {
            if (Log.Enable)
            {
                Log.LogLine(Log.Lvl.VERBOSE, caption + stats.Name, true, Log.OutputType.BOTH);
                // The gap, changed and new lines appear only when something changed. The elapsed
                // line also needs a positive time.
                if (stats.Gabs + stats.Changed + stats.Added2Begin + stats.Added2End == 0)
                {
                    Log.LogLine(Log.Lvl.VERBOSE, "     no changes, no update necessary !", true, Log.OutputType.BOTH);
                }
                else
                {
                    Log.LogLine(Log.Lvl.VERBOSE, "     missing shows added       " + stats.Gabs, true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.VERBOSE, "     changed shows updated     " + stats.Changed, true, Log.OutputType.BOTH);
                    Log.LogLine(Log.Lvl.VERBOSE, "     new shows added           " + (stats.Added2Begin + stats.Added2End), true, Log.OutputType.BOTH);
                }
                Log.LogLine(Log.Lvl.VERBOSE, "     unchanged shows inspected " + stats.UnChanged, true, Log.OutputType.BOTH);
                Log.LogLine(Log.Lvl.VERBOSE, "     total after update        " + stats.Shows + "\n", true, Log.OutputType.BOTH);
                if ((stats.Added2Begin + stats.Added2End + stats.Changed + stats.Gabs) > 0 && time.TotalSeconds > 0)
                {

                    // F2 gives two decimals, so 0.5 seconds prints as 0.50.
                    string elapsedSeconds = time.TotalSeconds.ToString("F2"); // v5.1.9 Two measurements only.
                    Log.LogLine(Log.Lvl.VERBOSE, "     elapstime / updated show  " + elapsedSeconds + " seconds", true, Log.OutputType.BOTH);
                }
            }
        }
        #endregion
    }
}
