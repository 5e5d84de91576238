/*
 * Rewrites an XMLTV guide file by applying configured element rules to every programme and saving
 * the result. It also holds helpers that run external postprocess programs, load embedded schemas,
 * and keep a local show database and a no-match list as XML documents. RunPostprocess loads
 * rex.config.xml and the XMLTV file into the shared static xmltvDocument, then merges
 * episode-number patterns and applies ElementRules to each programme node. ApplyEpisodePatterns
 * reads channel urls from that same xmltvDocument, so the guide must be loaded before it runs. The
 * LocalDb methods edit caller-supplied documents in place and expect each no-match entry's
 * children in the order entry-date, attempts, searchstring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using WG.Common;
using WG.common.logger;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        /// <summary>
        /// Loads the REX configuration, rewrites every programme node of the guide through
        /// ElementRules, and writes the document to the configured output file. A missing rex
        /// folder or config file ends the whole process with exit code 1. A guide that cannot be
        /// loaded skips the rewrite, but the closing log lines still run.
        /// </summary>
        private void RunPostprocess()
        {
            // The configuration is always read from the "rex" subfolder of the grabber's config
            // folder.
            rexFolder = Path.Combine(Grabber.Config.ConfigFolder, "rex");
            if (Directory.Exists(rexFolder))
            {
                rexConfigPath = Path.Combine(rexFolder, "rex.config.xml");
                if (File.Exists(rexConfigPath))
                {
                    // Every later step reads activeConfig, including the episode patterns and the
                    // output path.
                    activeConfig = new ListingOptions(rexConfigPath);
                }
                else
                {
                    Log.LogLine(Log.Lvl.ERROR, "");
                    Log.LogLine(Log.Lvl.ERROR, rexConfigPath + " doesn't exist!");
                    Log.LogLine(Log.Lvl.ERROR, "");
                    Log.LogLine(Log.Lvl.ERROR, "Cannot run REX postprocess");
                    // The five-second pause comes before Environment.Exit, so the error lines stay
                    // visible before the process ends.
                    Utils.Wait(5);
                    Environment.Exit(1);
                }
            }
            else
            {
                Log.LogLine(Log.Lvl.ERROR, "");
                Log.LogLine(Log.Lvl.ERROR, "Folder " + rexFolder + " doesn't exist!");
                Log.LogLine(Log.Lvl.ERROR, "");
                Log.LogLine(Log.Lvl.ERROR, "Cannot run REX postprocess");
                Utils.Wait(5);
                Environment.Exit(1);
            }

            Log.LogLine(Log.Lvl.INFO, "Starting REX Postprocess");
            // LoadXmltv returns null for a missing file, an unparsable file or one without a /tv
            // root. The result replaces the shared xmltvDocument that ApplyEpisodePatterns later
            // reads.
            xmltvDocument = LoadXmltv(Grabber.Config.XmltvFile);
            if (xmltvDocument != null)
            {
                // Attaches schemaSet, which LoadEmbeddedSchemas builds, so later validation of the
                // guide uses the compiled schema.
                xmltvDocument.Schemas = schemaSet;
                // A fresh ShowRequest replaces currentSite before any rules run, with StringMatch
                // set to 70.
                currentSite = new ShowRequest()
                {
                    StringMatch = 70
                };
                var progressCount = 0;
                // The show node passed is null, so only pattern entries with an empty key are
                // merged here. Entries keyed to a channel url are skipped because there is no
                // programme to look up. The configured patterns end up ahead of the defaults.
                episodeNumPatterns = ApplyEpisodePatterns(null, activeConfig.Episodenum_Pattern, episodeNumPatterns);
                XmlNodeList programmeNodes = xmltvDocument.SelectNodes("//tv/programme");
                int count = programmeNodes.Count;
                // Progress dots are printed only for more than 100 programmes.
                bool showProgress = count > 100;
                Log.LogLine(Log.Lvl.INFO, count.ToString() + " shows to process ..");
                if (showProgress)
                {
                    Log.LogRaw(Log.Lvl.INFO, ".");
                }

                foreach (XmlNode node in programmeNodes)
                {
                    if (showProgress)
                    {
                        // The counter reaches 1000 only after 1000 nodes have been processed. For
                        // 2500 nodes, the first dot prints before the loop and further dots print
                        // before nodes 1001 and 2001, giving three dots.
                        if (progressCount == 1000)
                        {
                            progressCount = 0;
                            Log.LogRaw(Log.Lvl.INFO, ".");
                        }
                    }

                    // A new ElementRules instance handles each node. It edits the node inside
                    // xmltvDocument, so the save below writes the changes.
                    new ElementRules().Apply(node, null, activeConfig);
                    progressCount++;
                }

                // In this code a true return from SaveDocumentTo means the write failed. The
                // output goes to activeConfig.XmltvFile, which is not necessarily the file read
                // from Grabber.Config.XmltvFile.
                if (fileSaver.SaveDocumentTo(activeConfig.XmltvFile, xmltvDocument, false))
                {
                    // The failure is logged only at DEBUG level, so at normal levels a failed save
                    // shows no message.
                    Log.LogLine(Log.Lvl.DEBUG, "     Unable to write to " + activeConfig.XmltvFile);
                    Log.LogLine(Log.Lvl.DEBUG, "     File in use by other process? corrupt?");
                    Log.LogLine(Log.Lvl.DEBUG, "     channel update not saved");
                }
                else
                {
                    Log.LogLine(Log.Lvl.INFO, "     .. done");
                    Log.LogLine(Log.Lvl.INFO, "     File written to : ");
                    Log.LogLine(Log.Lvl.INFO, activeConfig.XmltvFile);
                }
            }

            Log.LogLine(Log.Lvl.INFO, "");
            Log.LogLine(Log.Lvl.INFO, "");
            Log.LogLine(Log.Lvl.VERBOSEINFO, "Finished Postprocess REX");
            Utils.Wait(3);
        }

        private static string SchemaPrefix = "";
        private static string CustomSchemaResource = "WGconsole.XmltvSchema.complex_schema_custom.xsd";
        private static string BaseSchemaResource = "WGconsole.XmltvSchema.complex_schema.xml";
        private static List<string> SchemaFiles = new List<string>();
        /// <summary>
        /// RunPostprocess's own validation and all three steps in LoadEmbeddedSchemas report
        /// through this one handler: reading the schema, compiling the set, and validating the
        /// document.
        /// </summary>
        public static ValidationEventHandler schemaValidation = new ValidationEventHandler(FilterPredicates.Instance.OnSchemaValidation);
        /// <summary>
        /// These are the default episode-number patterns. ApplyEpisodePatterns puts configured
        /// patterns in front of them, so the defaults are tried last.
        /// </summary>
        public static string[] episodeNumPatterns = new[]
        {
            "S'S1'E'E1'", "E'E1'"
        };

        /// <summary>
        /// Runs a command line given as program and arguments separated by spaces, and logs its
        /// standard output or its failure. A bare program name is searched for in this order: the
        /// path as given, the postprocess_plugins folder, every subfolder of it, then each site's
        /// folder. A name that includes a folder is used only if that exact file exists.
        /// </summary>
        private static void RunExternalProgram(string commandLine)
        {
            string output;
            var parts = commandLine.Split(' ');
            var program = parts[0];
            // The argument text is everything after the first token. For "tool.exe -a -b", program
            // is "tool.exe" and arguments is "-a -b".
            var arguments = commandLine.Substring(program.Length).Trim();
            var programPath = "";
            bool canExecute = true;
            bool isDotnetDll = false;
            // "dotnet" followed by a .dll runs that dll through the dotnet host. For "dotnet
            // plug.dll -x", program becomes "plug.dll" and arguments "-x". Any other second token
            // marks the command as not executable.
            if (parts[0] == "dotnet")
            {
                if (parts[1].EndsWith(".dll"))
                {
                    isDotnetDll = true;
                    program = parts[1];
                    arguments = arguments.Replace(program, "").Trim();
                }
                else
                {
                    canExecute = false;
                }
            }

            // For a bare name such as "plug.dll", GetDirectoryName returns an empty string, which
            // turns on the plugin and site folder search below.
            string searchFolder = Path.GetDirectoryName(program);
            bool hasFolder = false;
            bool found = false;
            if (searchFolder != "")
            {
                hasFolder = true;
            }

            if (File.Exists(program))
            {
                found = true;
                programPath = program;
            }
            else if (!hasFolder)
            {
                searchFolder = Grabber.Config.ConfigFolder + Path.DirectorySeparatorChar + "postprocess_plugins";
                if (Directory.Exists(searchFolder))
                {
                    programPath = searchFolder + Path.DirectorySeparatorChar + program;
                    if (File.Exists(programPath))
                    {
                        found = true;
                    }
                    else
                    {
                        // The recursive scan stops at the first subfolder holding the file, in the
                        // order Directory.GetDirectories returns them.
                        foreach (string subFolder in Directory.GetDirectories(searchFolder, "*", SearchOption.AllDirectories))
                        {
                            programPath = subFolder + Path.DirectorySeparatorChar + program;
                            if (File.Exists(programPath))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }

                // Site folders are tried only when the plugin folders failed. If every search
                // fails, searchFolder still names the last folder tried, and that folder is what
                // the not-found message reports.
                if (!found)
                {
                    foreach (KeyValuePair<string, SiteIniConfig> site in Grabber.Config.Sites)
                    {
                        searchFolder = site.Value.Folder + Path.DirectorySeparatorChar;
                        programPath = searchFolder + program;
                        if (File.Exists(programPath))
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }

            if (canExecute && found)
            {
                var process = new Process();
                try
                {
                    // Standard output can be redirected only when UseShellExecute is false.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    if (isDotnetDll)
                    {
                        process.StartInfo.Arguments = programPath + " " + arguments;
                        process.StartInfo.FileName = "dotnet";
                    }
                    else
                    {
                        process.StartInfo.Arguments = arguments;
                        process.StartInfo.FileName = programPath;
                    }

                    process.Start();
                    // All output is read before waiting, so the child cannot block on a full
                    // output pipe. ReadToEnd returns only when the child closes its output.
                    output = process.StandardOutput.ReadToEnd();
                    // If the child has not exited within ten seconds, reading ExitCode throws
                    // InvalidOperationException. The catch below logs that exception.
                    process.WaitForExit(10000);
                    if (process.ExitCode != 0)
                    {
                        // The failure lines are collected and logged together so they stay grouped
                        // in the log.
                        var messages = new LogMessageList();
                        messages.LogLine(Log.Lvl.ERROR,
                            string.Format("External program had exit code {0}", process.ExitCode));
                        messages.LogLine(Log.Lvl.ERROR, string.Format("  Program: {0}", commandLine));
                        messages.LogLine(Log.Lvl.ERROR, string.Format("  Params : {0}", arguments));
                        Log.LogMessages(messages);
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.INFO, "\n" + output);
                    }

                    return;
                }
                catch (Exception ex)
                {
                    Log.LogLine(Log.Lvl.INFO, "Exception " + ex.Message);
                    return;
                }
                finally
                {
                    if (process != null)
                    {
                        ((IDisposable)process).Dispose();
                    }
                }
            }

            // These checks run only when nothing was executed, and a command can produce both
            // messages.
            if (!canExecute)
            {
                Log.LogLine(Log.Lvl.ERROR, program + " cannot be executed with settings provided");
            }

            if (!found)
            {
                Log.LogLine(Log.Lvl.ERROR, program + " not found in " + searchFolder);
            }
        }

        /// <summary>
        /// Builds the ordered list of episode-number patterns for one programme. Entries with an
        /// empty key apply to all programmes. Any other key applies only when it occurs inside the
        /// url of the programme's channel. Matching entries go to the front, and duplicates are
        /// then removed keeping the first occurrence. For example, defaults {"A","B"} with {"":
        /// ["B","C"]} give ["B","C","A","B"], which becomes ["B","C","A"].
        /// </summary>
        public static string[] ApplyEpisodePatterns(
            XmlNode showNode,
            Dictionary<string, string[]> xmlPattern,
            string[] pattern)
        {
            string[] result = pattern;
            // With no configured entries, the input array itself is returned.
            if (xmlPattern.Count != 0)
            {
                List<string> patterns = pattern.ToList();
                foreach (KeyValuePair<string, string[]> entry in xmlPattern)
                {
                    if (entry.Key == "")
                    {
                        // Each InsertRange at index 0 puts a later dictionary entry ahead of the
                        // earlier ones.
                        patterns.InsertRange(0, entry.Value.ToList());
                    }
                    else if (showNode != null)
                    {
                        // Channel lookups go through the static xmltvDocument, not the document
                        // that owns showNode.
                        string channelId = showNode.Attributes["channel"].Value;
                        XmlNodeList channelNodes = xmltvDocument.SelectNodes("/tv/channel");
                        string channelUrl = "";
                        foreach (XmlNode channelNode in channelNodes)
                        {
                            if (channelNode.Attributes["id"].Value == channelId)
                            {
                                try
                                {
                                    // A channel without a url child leaves channelUrl empty, and
                                    // an empty url contains no non-empty key.
                                    channelUrl = channelNode.SelectSingleNode("url").InnerText;
                                }
                                catch
                                {
                                }

                                if (channelUrl.Contains(entry.Key))
                                {
                                    patterns.InsertRange(0, entry.Value.ToList());
                                    break;
                                }
                            }
                        }
                    }
                }

                // Distinct keeps the first copy of each pattern, so a pattern keeps its highest
                // priority.
                result = patterns.Distinct().ToArray();
            }

            return result;
        }

        public static PageDownloader channelCache = new PageDownloader();
        public static ElementProcessor programFilter = new ElementProcessor();
        public static XmlDocument xmltvDocument = new XmlDocument();

        /// <summary>
        /// Loads an XMLTV file and returns it only if it exists, parses, and has a /tv root
        /// element. Otherwise it logs why and returns null.
        /// </summary>
        public static XmlDocument LoadXmltv(string path)
        {
            var document = new XmlDocument();
            var valid = true;
            if (File.Exists(path))
            {
                try
                {
                    document.Load(path);
                }
                catch (Exception ex)
                {
                    valid = false;
                    Log.LogLine(Log.Lvl.ERROR, "Corrupt XMLTV file - " + path);
                    Log.LogLine(Log.Lvl.ERROR, ex.Message);
                }

                // After a failed Load the document is empty, so this check also fails and both
                // error messages are logged.
                if (document.SelectSingleNode("/tv") == null)
                {
                    valid = false;
                    Log.LogLine(Log.Lvl.ERROR, "XMLTV file - " + path + " - doesn't contain EPG data");
                    Log.LogLine(Log.Lvl.ERROR, "Check file content!");
                    Log.LogLine(Log.Lvl.ERROR, "Cannot run MDB postprocessor");
                }
            }
            else
            {
                valid = false;
                Log.LogLine(Log.Lvl.ERROR, "XMLTV file - " + path + " - doesn't exist");
                Log.LogLine(Log.Lvl.ERROR, "Check filename and location!");
                Log.LogLine(Log.Lvl.ERROR, "Cannot run MDB postprocessor");
            }

            if (valid)
            {
                return document;
            }

            return null;
        }

        /// <summary>
        /// Collects counts of selected and matched movies and series, plus the titles that found no
        /// match. LogSummary reports these counts together with the time elapsed since
        /// construction.
        /// </summary>
        private class MatchStatistics
        {
            public int MatchedMovies
            {
                get
                {
                    return matchedMovieCount;
                }
                set
                {
                    matchedMovieCount = value;
                }
            }

            public int MatchedSeries
            {
                get
                {
                    return matchedSeriesCount;
                }
                set
                {
                    matchedSeriesCount = value;
                }
            }

            public int SelectedMovies
            {
                get
                {
                    return selectedMovieCount;
                }
                set
                {
                    selectedMovieCount = value;
                }
            }

            public int SelectedSeries
            {
                get
                {
                    return selectedSeriesCount;
                }
                set
                {
                    selectedSeriesCount = value;
                }
            }

            public Dictionary<int, string> NoMatchMovies
            {
                get
                {
                    return noMatchMovieMap;
                }
            }

            public Dictionary<int, string> NoMatchSeries
            {
                get
                {
                    return noMatchSeriesMap;
                }
            }

            public MatchStatistics()
            {
                matchedMovieCount = 0;
                matchedSeriesCount = 0;
                selectedMovieCount = 0;
                selectedSeriesCount = 0;
                noMatchMovieMap = new Dictionary<int, string>();
                noMatchSeriesMap = new Dictionary<int, string>();
                startTime = DateTime.Now;
            }

            /// <summary>
            /// Each title is stored under the list's current count, so keys run 0, 1, 2 in the
            /// order added. Media types other than "movies" and "series" are not recorded.
            /// </summary>
            public void AddNoMatch(string mediaType, string searchString)
            {
                if (mediaType == "movies")
                    NoMatchMovies.Add(NoMatchMovies.Count, searchString);
                else if (mediaType == "series")
                    NoMatchSeries.Add(NoMatchSeries.Count, searchString);
            }

            public void LogSummary()
            {
                // Elapsed time is measured from construction, so it covers the whole life of this
                // instance.
                elapsedTime = DateTime.Now.Subtract(startTime);
                Log.LogLine(Log.Lvl.MINIMAL, "");
                Log.LogLine(Log.Lvl.MINIMAL, string.Format("Movies matched : {0} of {1}", MatchedMovies, SelectedMovies));
                Log.LogLine(Log.Lvl.MINIMAL, string.Format("Series matched : {0} of {1}", MatchedSeries, SelectedSeries));
                foreach (string title in NoMatchMovies.Values)
                    Log.LogLine(Log.Lvl.VERBOSE, "No match (movie) : " + title);
                foreach (string title in NoMatchSeries.Values)
                    Log.LogLine(Log.Lvl.VERBOSE, "No match (serie) : " + title);
                Log.LogLine(Log.Lvl.MINIMAL, string.Format("Matching done in {0:hh\\:mm\\:ss}", elapsedTime));
            }

            private int matchedMovieCount;
            private int matchedSeriesCount;
            private int selectedMovieCount;
            private int selectedSeriesCount;
            private readonly Dictionary<int, string> noMatchMovieMap;
            private readonly Dictionary<int, string> noMatchSeriesMap;
            private readonly DateTime startTime;
            private TimeSpan elapsedTime;
        }

        /// <summary>
        /// Captures the leading run of non-whitespace characters before ".modify". For
        /// "title.modify", group 1 is "title".
        /// </summary>
        private static readonly Regex modifySuffixPattern = new Regex("^([^\\s]*)\\.modify", RegexOptions.Compiled);
        /// <summary>
        /// Same as above for ".scrub". For "desc.scrub", group 1 is "desc".
        /// </summary>
        private static readonly Regex scrubSuffixPattern = new Regex("^([^\\s]*)\\.scrub", RegexOptions.Compiled);

        /// <summary>
        /// Reads an XSD from one manifest resource and compiles it into a new schemaSet, replacing
        /// any earlier one. It then loads a second resource into xmlSchema and validates it against
        /// that set. Because schemaValidation is supplied at each step, schema and validation
        /// problems go to that handler instead of being thrown.
        /// </summary>
        internal static void LoadEmbeddedSchemas(string schemaResource, string documentResource)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            using (Stream schemaStream = executingAssembly.GetManifestResourceStream(schemaResource))
            {
                using (XmlTextReader schemaReader = new XmlTextReader(schemaStream))
                {
                    XmlSchema schema = XmlSchema.Read(schemaReader, schemaValidation);
                    schemaSet = new XmlSchemaSet();
                    schemaSet.ValidationEventHandler += schemaValidation;
                    schemaSet.Add(schema);
                    schemaSet.Compile();
                }
            }

            using (Stream documentStream = executingAssembly.GetManifestResourceStream(documentResource))
            {
                using (XmlTextReader documentReader = new XmlTextReader(documentStream))
                {
                    xmlSchema = new XmlDocument();
                    xmlSchema.Load(documentReader);
                    xmlSchema.Schemas.Add(schemaSet);
                    xmlSchema.Validate(schemaValidation);
                }
            }
        }

        private partial class LocalDb
        {
            public static void RemoveNoMatch(XmlDocument noMatchDocument, string searchString)
            {
                // Double quotes are removed because the search string is placed inside a
                // double-quoted XPath literal. RecordNoMatch strips quotes the same way, so the
                // stored strings still match.
                searchString = searchString.Replace("\"", "");
                XmlNode showsNode = noMatchDocument.SelectSingleNode("shows");
                XmlNode noMatchNode =
                    noMatchDocument.SelectSingleNode(string.Format(@"/shows/no-match[searchstring=""{0}""]", searchString));
                // Only the first matching entry is removed. It must be a direct child of the root
                // "shows" element.
                if (noMatchNode != null) showsNode.RemoveChild(noMatchNode);
            }

            /// <summary>
            /// Gives no-match entries another chance. Each entry dated before the cutoff with more
            /// than one attempt gets today's date and its attempts reset to 1. The cutoff is
            /// midnight one month ago, or midnight today when resetAll is set. Entries dated today
            /// are never touched.
            /// </summary>
            public static void ResetStaleNoMatches(XmlDocument noMatchDocument, bool resetAll)
            {
                var resetDate = DateTime.Now;

                resetDate = resetDate.AddMonths(-1);
                resetDate = resetDate.Date;
                // Dates are stored as yyyyMMdd. XPath 1.0 compares "<" numerically, and that
                // format orders by date, so older entries compare smaller.
                var dateLimit = resetDate.ToString("yyyyMMdd");
                if (resetAll)
                {
                    resetDate = DateTime.Now;
                    resetDate = resetDate.Date;
                    dateLimit = resetDate.ToString("yyyyMMdd");
                }

                string xPathJustifyDate =
                    string.Format(@"/shows/no-match[entry-date < '{0}' and attempts > 1]", dateLimit);

                foreach (XmlNode noMatchNode in noMatchDocument.SelectNodes(xPathJustifyDate))
                {
                    // ChildNodes[0] is entry-date and ChildNodes[1] is attempts, in the order
                    // RecordNoMatch writes them.
                    var entryDateNode = noMatchNode.ChildNodes[0];
                    resetDate = DateTime.Now;
                    resetDate = resetDate.Date;
                    entryDateNode.InnerText = resetDate.ToString("yyyyMMdd");
                    noMatchNode.ChildNodes[1].InnerText = "1";
                }
            }

            /// <summary>
            /// Adds a no-match entry dated today with one attempt, or increases the attempt count
            /// of the existing entry with the same quote-stripped search string.
            /// </summary>
            public static void RecordNoMatch(XmlDocument noMatchDocument, string searchString)
            {
                searchString = searchString.Replace("\"", "");
                XmlNode noMatchNode =
                    noMatchDocument.SelectSingleNode(string.Format(@"/shows/no-match[searchstring=""{0}""]", searchString));
                if (noMatchNode == null)
                {
                    //add a new one
                    XmlElement noMatchElement = noMatchDocument.CreateElement("no-match");
                    try
                    {
                        XmlNode rootNode = noMatchDocument.DocumentElement;
                        // If the document has no root element, the append fails and is ignored.
                        // The new entry then stays outside the document and is not recorded.
                        rootNode.AppendChild(noMatchElement);
                    }
                    catch
                    {
                        // ignored
                    }

                    var entryDateElement = noMatchDocument.CreateElement("entry-date");
                    var dateTime = DateTime.Today;
                    dateTime = dateTime.Date;
                    entryDateElement.InnerText = dateTime.ToString("yyyyMMdd");
                    noMatchElement.AppendChild(entryDateElement);
                    var attemptsElement = noMatchDocument.CreateElement("attempts");
                    attemptsElement.InnerText = "1";
                    noMatchElement.AppendChild(attemptsElement);
                    var searchStringElement = noMatchDocument.CreateElement("searchstring");
                    searchStringElement.InnerText = searchString;
                    noMatchElement.AppendChild(searchStringElement);
                }
                else //increase attempt only
                {
                    // ChildNodes[1] is the attempts element. A non-numeric value there makes
                    // int.Parse throw.
                    var attemptsNow = int.Parse(noMatchNode.ChildNodes[1].InnerText);
                    noMatchNode.ChildNodes[1].InnerText = (attemptsNow + 1).ToString();
                }
            }

            /// <summary>
            /// Appends a show entry built from the current show's fields, unless the local database
            /// already holds a conflicting entry. The id used is the part of ShowIds[MdbRun] before
            /// the first '/', so "abc/2" is stored as "abc". For movies, a conflict is any show
            /// with that id and no episodeid. For series, it is a show with that id and the same
            /// sub-title. Other media types never conflict.
            /// </summary>
            public static void AddLocalShow(XmlDocument localDb, ShowRecord show, string mediaType)
            {
                bool duplicate = false;
                XmlNode xmlNodeShowId = localDb.SelectSingleNode(string.Format(@"/shows/show/showid[.={0}]",
                    Utils.XPathEscapeDoubleQuotes(show.ShowIds[show.MdbRun].Split('/')[0])));
                XmlNode xmlNodeSubtitle =
                    localDb.SelectSingleNode(string.Format(@"/shows/show[showid={0}]/sub-title[.={1}]",
                        Utils.XPathEscapeDoubleQuotes(show.ShowIds[show.MdbRun].Split('/')[0]),
                        Utils.XPathEscapeDoubleQuotes(show.CurrentShow.subtitle)));
                switch (mediaType)
                {
                    case "movies":
                    {
                        // The full scan runs only when at least one show already has the id.
                        if (xmlNodeShowId != null)
                            foreach (XmlNode showNode in localDb.SelectNodes("/shows/show"))
                            {
                                XmlNode showIdChild = showNode.SelectSingleNode("showid");
                                XmlNode episodeIdChild = showNode.SelectSingleNode("episodeid");
                                if (showIdChild != null && showIdChild.InnerText ==
                                    show.ShowIds[show.MdbRun].Split('/')[0] &&
                                    episodeIdChild == null)
                                    duplicate = true;
                            }

                        break;
                    }
                    case "series":
                        duplicate = xmlNodeShowId != null && xmlNodeSubtitle != null;
                        break;
                }

                if (!duplicate)
                {
                    Log.LogLine(Log.Lvl.INFO,
                        "Added to Local DB");
                    XmlElement showElement = localDb.CreateElement("show");
                    XmlNode rootNode = localDb.DocumentElement;
                    rootNode.AppendChild(showElement);
                    var entryDateElement = localDb.CreateElement("entry-date");
                    var dateTime = DateTime.Today;
                    dateTime = dateTime.Date;
                    entryDateElement.InnerText = dateTime.ToString("yyyyMMdd");
                    showElement.AppendChild(entryDateElement);
                    // The check reads show.ShowId, but the value written is the trimmed
                    // ShowIds[MdbRun] entry.
                    if ((show.ShowId) != "")
                    {
                        var showIdElement = localDb.CreateElement("showid");
                        showIdElement.InnerText = show.ShowIds[show.MdbRun].Split('/')[0];
                        showElement.AppendChild(showIdElement);
                    }

                    if ((show.CurrentShow.episode_id) != "")
                    {
                        var episodeIdElement = localDb.CreateElement("episodeid");
                        episodeIdElement.InnerText = Utils.StripNonValidXMLCharacters(show.CurrentShow.episode_id);
                        showElement.AppendChild(episodeIdElement);
                    }

                    if ((show.CurrentShow.episode) != "")
                    {
                        var episodeNumElement = localDb.CreateElement("episode-num");
                        episodeNumElement.InnerText = Utils.StripNonValidXMLCharacters(show.CurrentShow.episode);
                        showElement.AppendChild(episodeNumElement);
                    }

                    if ((show.CurrentShow.episodeabsolute) != "")
                    {
                        var episodeAbsoluteElement = localDb.CreateElement("episode-num-absolute");
                        episodeAbsoluteElement.InnerText = Utils.StripNonValidXMLCharacters(show.CurrentShow.episodeabsolute);
                        showElement.AppendChild(episodeAbsoluteElement);
                    }

                    if ((show.CurrentShow.title) != "")
                    {
                        var titlesElement = localDb.CreateElement("titles");
                        showElement.AppendChild(titlesElement);
                        // Multi-valued fields are separated by '|'. Trimming the separators first
                        // means "|A|B|" gives the two titles A and B and no empty ones.
                        foreach (string title in
                            Utils.StripNonValidXMLCharacters(show.CurrentShow.title).Trim('|').Split('|'))
                        {
                            var titleElement = localDb.CreateElement("title");
                            titleElement.InnerText = title;
                            titlesElement.AppendChild(titleElement);
                        }
                    }

                    if ((show.CurrentShow.subtitle) != "")
                    {
                        var subtitleElement = localDb.CreateElement("sub-title");
                        subtitleElement.InnerText = Utils.StripNonValidXMLCharacters(show.CurrentShow.subtitle);
                        showElement.AppendChild(subtitleElement);
                    }

                    if ((show.CurrentShow.Plot) != "")
                    {
                        var plotElement = localDb.CreateElement("plot");
                        plotElement.InnerText = Utils.StripNonValidXMLCharacters(show.CurrentShow.Plot);
                        showElement.AppendChild(plotElement);
                    }

                    // A credits element is created when any of the three lists is non-empty. Its
                    // children are written in the order directors, actors, producers.
                    if ((show.CurrentShow.actor) != "" || (show.CurrentShow.director) != "" ||
                        (show.CurrentShow.producer) != "")
                    {
                        var creditsElement = localDb.CreateElement("credits");
                        showElement.AppendChild(creditsElement);
                        if ((show.CurrentShow.director) != "")
                            foreach (string director in
                                Utils.StripNonValidXMLCharacters(show.CurrentShow.director).Trim('|').Split('|'))
                            {
                                var directorElement = localDb.CreateElement("director");
                                directorElement.InnerText = director;
                                creditsElement.AppendChild(directorElement);
                            }

                        if ((show.CurrentShow.actor) != "")
                            foreach (string actor in
                                Utils.StripNonValidXMLCharacters(show.CurrentShow.actor).Trim('|').Split('|'))
                            {
                                var actorElement = localDb.CreateElement("actor");
                                actorElement.InnerText = actor;
                                creditsElement.AppendChild(actorElement);
                            }

                        if ((show.CurrentShow.producer) != "")
                            foreach (string producer in
                                Utils.StripNonValidXMLCharacters(show.CurrentShow.producer).Trim('|').Split('|'))
                            {
                                var producerElement = localDb.CreateElement("producer");
                                producerElement.InnerText = producer;
                                creditsElement.AppendChild(producerElement);
                            }
                    }

                    if ((show.CurrentShow.country) != "")
                    {
                        var countryElement = localDb.CreateElement("country");
                        countryElement.InnerText = show.CurrentShow.country;
                        showElement.AppendChild(countryElement);
                    }

                    if ((show.CurrentShow.productiondate) != "")
                    {
                        var dateElement = localDb.CreateElement("date");
                        dateElement.InnerText = show.CurrentShow
                            .productiondate;
                        showElement.AppendChild(dateElement);
                    }

                    if ((show.CurrentShow.starrating) != "")
                    {
                        var starRatingElement = localDb.CreateElement("star-rating");
                        starRatingElement.InnerText = show.CurrentShow.starrating;
                        // The votes attribute is set only when a vote count exists. The rating
                        // itself is written either way.
                        if ((show.CurrentShow.starratingvotes) !=
                            "")
                            starRatingElement.SetAttribute("votes", show.CurrentShow.starratingvotes);
                        showElement.AppendChild(starRatingElement);
                    }

                    if ((show.CurrentShow.showicon) != "")
                    {
                        var iconElement = localDb.CreateElement("icon");
                        iconElement.SetAttribute("src", show.CurrentShow.showicon);
                        showElement.AppendChild(iconElement);
                    }

                    if ((show.CurrentShow.category) != "")
                    {
                        var categoryElement = localDb.CreateElement("category");
                        categoryElement.InnerText = show.CurrentShow.category;
                        showElement.AppendChild(categoryElement);
                    }

                    if ((show.CurrentShow.commentsummary) != "")
                    {
                        var summariesElement = localDb.CreateElement("commentsummaries");
                        showElement.AppendChild(summariesElement);
                        foreach (string summary in
                            Utils.StripNonValidXMLCharacters(show.CurrentShow.commentsummary).Trim('|')
                                .Split('|'))
                        {
                            var summaryElement = localDb.CreateElement("commentsummary");
                            summaryElement.InnerText = summary;
                            summariesElement.AppendChild(summaryElement);
                        }
                    }

                    if ((show.CurrentShow.review) != "")
                    {
                        var reviewElement = localDb.CreateElement("review");
                        reviewElement.InnerText = Utils.StripNonValidXMLCharacters(show.CurrentShow.review);
                        showElement.AppendChild(reviewElement);
                    }

                    if ((show.CurrentShow.description) != "")
                    {
                        var descriptionElement = localDb.CreateElement("description");
                        descriptionElement.InnerText = Utils.StripNonValidXMLCharacters(show.CurrentShow.description);
                        showElement.AppendChild(descriptionElement);
                    }
                }
                else
                {
                    // A rejected show is reported as a warning, with the kind of conflict logged
                    // at DEBUG level.
                    Log.LogLine(Log.Lvl.WARN,
                        "Warning ! Cannot add to local MDB, see logfile !!");
                    switch (mediaType)
                    {
                        case "movies":
                            Log.LogLine(Log.Lvl.DEBUG,
                                "\tWarning ! Conflicting show with same Showid in local DB!!");
                            break;
                        case "series":
                            Log.LogLine(Log.Lvl.DEBUG,
                                "\tWarning ! Conflicting show with same Showid and same Subtitle in local DB!!");
                            break;
                    }

                    Log.LogLine(Log.Lvl.DEBUG,
                        "\tCannot add to local DB!!");
                }
            }
        }
    }
}
