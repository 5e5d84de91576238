/*
 * Holds the working state for one channel's programme scrape: three ProgramInfo2 stores for values
 * taken from the index, detail and subdetail pages, plus loose strings for URLs, times and earlier
 * values. ParseDetail and ParseSubdetail fill the detail and subdetail stores. They compose each
 * configured element from a fetched page, derive a title language and a production year, run the
 * configured operations through RunScript, and then match the episode number. RunScript interprets
 * an ordered list of operation lines with if/else/loop blocks and applies only lines whose element
 * name belongs to the given scope. The encoding array, culture and UTC offset are static, so every
 * constructor that sets them replaces them for all instances. CopyPreviousValues copies attributed
 * values from another processor under "previous_" keys, and ResetDetails empties the detail and
 * subdetail stores again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Linq;

using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;

namespace Xmltv
{
    internal partial class ElementProcessor
    {
        private int episodeNumber;

        public bool Silent
        {
            get
            {
                return this.silent;
            }
            set
            {
                this.silent = value;
            }
        }

        public SiteGrabber ChannelToUpdate
        {
            get
            {
                return this.channel;
            }
            set
            {
                this.channel = value;
            }
        }


        /// <summary>
        /// The values scraped from the index page, exposed through the IShowInfo&lt;string&gt;
        /// interface; Detail and Subdetail below do the same for the other two stores.
        /// </summary>
        public IShowInfo<string> Index
        {
            get
            {
                return this.indexData;
            }
        }


        public IShowInfo<string> Detail
        {
            get
            {
                return this.detailElements;
            }
        }


        public IShowInfo<string> Subdetail
        {
            get
            {
                return this.subdetailElements;
            }
        }


        /// <summary>
        /// Backed by episodeNumber. RunScript compares it with the N of a "debug.N" option, so
        /// debug output for an index scrub can be limited to one show number.
        /// </summary>
        public int DebugIndex
        {
            get
            {
                return this.episodeNumber;
            }
            set
            {
                this.episodeNumber = value;
            }
        }


        /// <summary>
        /// True by default. ParseDetail and ParseSubdetail set it to false, and RunScript uses it
        /// to decide whether a "debug.N" option filters by DebugIndex (index scrub) or always
        /// applies (detail pages).
        /// </summary>
        public bool IndexScrub
        {
            get
            {
                return this.indexScrub;
            }
            set
            {
                this.indexScrub = value;
            }
        }


        public string UrlIndex
        {
            get
            {
                return this.urlIndex;
            }
            set
            {
                this.urlIndex = value;
            }
        }


        public string UrlPreload
        {
            get
            {
                return this.urlPreload;
            }
            set
            {
                this.urlPreload = value;
            }
        }


        public string SubPageVar
        {
            get
            {
                return this.subPageVar;
            }
            set
            {
                this.subPageVar = value;
            }
        }


        /// <summary>
        /// Read-only view of accumulatedShows; no setter is exposed, so the string can only change
        /// inside the class.
        /// </summary>
        public string IndexShowsplit
        {
            get
            {
                return this.accumulatedShows;
            }
        }


        public string UrlShow
        {
            get
            {
                return this.urlShow;
            }
        }


        public string UrlShowPreload
        {
            get
            {
                return this.indexUrlShowPreload;
            }
        }


        public string IndexUrlSub
        {
            get
            {
                return this.indexUrlSub;
            }
        }


        public string UrlChannelLogo
        {
            get
            {
                return this.urlChannelLogo;
            }
        }


        public string Date
        {
            get
            {
                return this.dateValue;
            }
            set
            {
                this.dateValue = value;
            }
        }


        public string Start
        {
            get
            {
                return this.indexStart;
            }
        }


        public string Stop
        {
            get
            {
                return this.indexStop;
            }
        }


        public string Duration
        {
            get
            {
                return this.indexDuration;
            }
        }


        public string IndexVariableElement
        {
            get
            {
                return this.indexVariableElement;
            }
        }


        public string IndexSiteChannel
        {
            get
            {
                return this.indexSiteChannel;
            }
        }


        public string IndexSiteId
        {
            get
            {
                return this.indexSiteId;
            }
        }


        /// <summary>
        /// The start, stop and duration values that ParseDetail composes from the detail page, kept
        /// apart from the index-page Start/Stop/Duration values.
        /// </summary>
        public string StartAlternative
        {
            get
            {
                return this.start;
            }
        }


        public string StopAlternative
        {
            get
            {
                return this.stop;
            }
        }


        public string DurationAlternative
        {
            get
            {
                return this.duration;
            }
        }


        public string UrlSub
        {
            get
            {
                return this.urlSubdetail;
            }
        }


        /// <summary>
        /// The three previous-time properties are set to "0:00" by the SiteGrabber constructor. Any
        /// other caller must assign them.
        /// </summary>
        public string PreviousStart
        {
            get
            {
                return this.previousStart;
            }
            set
            {
                this.previousStart = value;
            }
        }


        public string PreviousStop
        {
            get
            {
                return this.previousStop;
            }
            set
            {
                this.previousStop = value;
            }
        }


        public string PreviousDuration
        {
            get
            {
                return this.previousDuration;
            }
            set
            {
                this.previousDuration = value;
            }
        }


        public string Sort_By
        {
            get
            {
                return this.sortBy;
            }
            set
            {
                this.sortBy = value;
            }
        }


        public string ElementName
        {
            get
            {
                return this.elementNameValue;
            }
            set
            {
                this.elementNameValue = value;
            }
        }


        /// <summary>
        /// Reflects the debug flag of the last operation line RunScript handled, because RunScript
        /// resets it to false at the start of every line.
        /// </summary>
        public bool Debug
        {
            get
            {
                return this.debugEnabled;
            }
        }

        private bool statusFlag;

        private bool silent;

        /// <summary>
        /// Starts as a fresh SiteGrabber so the field is never null for the parameterless
        /// constructor; the other constructors replace it with the supplied grabber.
        /// </summary>
        private SiteGrabber channel = new SiteGrabber();

        private readonly ProgramInfo2 indexData = new ProgramInfo2();

        private readonly ProgramInfo2 detailElements = new ProgramInfo2();

        private readonly ProgramInfo2 subdetailElements = new ProgramInfo2();

        private bool indexScrub = true;

        private string urlIndex = "";

        private string urlPreload = "";

        private string subPageVar = "";

        private string accumulatedShows = "";

        private string urlShow = "";

        private string indexUrlShowPreload = "";

        private string indexUrlSub = "";

        private string urlChannelLogo = "";

        private string dateValue = "";

        private string indexStart = "";

        private string indexStop = "";

        private string indexDuration = "";

        private string indexVariableElement = "";

        /// <summary>
        /// RunScript reads the property names of ExtraStringInfo: an element named "global_" plus
        /// one of those names passes the scope filters of several scopes.
        /// </summary>
        private readonly ExtraStringInfo globalData = new ExtraStringInfo();

        private string indexSiteChannel = "";

        private string indexSiteId = "";

        private string start = "";

        private string stop = "";

        private string duration = "";

        private string urlSubdetail = "";

        private string previousStart = "";

        private string previousStop = "";

        private string previousDuration = "";

        private string sortBy = "";

        /// <summary>
        /// Readonly and assigned only by the two constructors that take a SiteGrabber; the
        /// parameterless constructor leaves it null.
        /// </summary>
        private readonly string htmlSourcePath;

        /// <summary>
        /// Static, so all three settings are shared by every instance and reflect whichever
        /// constructor ran last; the encoding/culture constructor does not touch utcOffset.
        /// </summary>
        private static Encoding[] fileEncodings;

        private static CultureInfo cultureInfo;

        private static TimeSpan utcOffset;

        private string pageSource;

        private string detailSource;

        private string indexSource;

        private string currentSource;

        private string elementNameValue;

        private bool hasPreload;

        private string[] linkNames;

        private bool debugEnabled;

        /// <summary>
        /// Maps lower-case option words to CaseMode values; lookups are case-sensitive because the
        /// dictionary uses the default comparer.
        /// </summary>
        private readonly Dictionary<string, ElementProcessor.CaseMode> modeByName = new Dictionary<string, ElementProcessor.CaseMode>
        {
            {
                "remove",
                ElementProcessor.CaseMode.Remove
            },
            {
                "substring",
                ElementProcessor.CaseMode.Substring
            },
            {
                "replace",
                ElementProcessor.CaseMode.Replace
            }
        };

        /// <summary>
        /// Maps scrub unit words to CaptureGroup values; the word "element" maps to SeventhSlot.
        /// </summary>
        private readonly Dictionary<string, ElementProcessor.CaptureGroup> scrubUnits = new Dictionary<string, ElementProcessor.CaptureGroup>
        {
            {
                "regex",
                ElementProcessor.CaptureGroup.Regex
            },
            {
                "char",
                ElementProcessor.CaptureGroup.Char
            },
            {
                "sentence",
                ElementProcessor.CaptureGroup.Sentence
            },
            {
                "word",
                ElementProcessor.CaptureGroup.Word
            },
            {
                "paragraph",
                ElementProcessor.CaptureGroup.Paragraph
            },
            {
                "element",
                ElementProcessor.CaptureGroup.SeventhSlot
            }
        };

        /// <summary>
        /// Leaves the static settings, the previous-time strings and htmlSourcePath untouched, so
        /// an instance built this way relies on values set by earlier construction.
        /// </summary>
        public ElementProcessor()
        {
        }

        /// <summary>
        /// Wraps the single encoding in a one-element array so it has the same shape as the encoder
        /// list the SiteGrabber constructor copies.
        /// </summary>
        public ElementProcessor(SiteGrabber siteGrabber, Encoding encoding, CultureInfo culture)
        {
            this.htmlSourcePath = Path.Combine(Grabber.Config.ConfigFolder, "html.source.htm");
            ElementProcessor.fileEncodings = new Encoding[]
            {
                encoding
            };
            ElementProcessor.cultureInfo = culture;
            this.channel = siteGrabber;
        }
        
        /// <summary>
        /// Joins the grabber's index URLs into one '|'-separated string. For ["a", "b"] the loop
        /// builds "|a|b" and the trim leaves "a|b". A null or empty list leaves urlIndex as "".
        /// </summary>
        public ElementProcessor(SiteGrabber siteGrabber, bool isSilent)
        {
            if (siteGrabber.UrlIndex != null)
            {
                foreach (string url in siteGrabber.UrlIndex)
                {
                    this.urlIndex = this.urlIndex + "|" + url;
                }
                // Trim drops the leading '|' added by the first concatenation; it would also strip
                // a '|' at the very end of the last URL.
                this.urlIndex = this.urlIndex.Trim(new char[]
                {
                    '|'
                });
            }
            this.silent = isSilent;
            this.htmlSourcePath = Path.Combine(Grabber.Config.ConfigFolder, "html.source.htm");
            ElementProcessor.fileEncodings = siteGrabber.ScrubStrings.Encoder;
            ElementProcessor.cultureInfo = siteGrabber.ScrubStrings.SiteIniCultureInfo;
            ElementProcessor.utcOffset = siteGrabber.ScrubStrings.Offset;
            this.channel = siteGrabber;
            // The previous start, stop and duration begin at "0:00" rather than "", so code
            // reading them never meets an empty time on the first show.
            this.PreviousStart = "0:00";
            this.PreviousStop = "0:00";
            this.PreviousDuration = "0:00";
            // The three stores are emptied here, so a processor built from a SiteGrabber starts
            // with no carried-over values.
            this.indexData.ClearValues();
            this.detailElements.ClearValues();
            this.subdetailElements.ClearValues();
        }
        
        /// <summary>
        /// For every ProgramInfo2 property marked with EnablePrevious, copies the other processor's
        /// index, detail and subdetail values into this processor's stores under the keys
        /// "previous_index_&lt;name&gt;", "previous_detail_&lt;name&gt;" and
        /// "previous_subdetail_&lt;name&gt;".
        /// </summary>
        public void CopyPreviousValues(ElementProcessor previousProcessor)
        {
            // The property list comes from the concrete ProgramInfo2 type, but values are read
            // through IShowInfo<string>, so each attributed property name must also be declared on
            // that interface.
            foreach (PropertyInfo propertyInfo in this.indexData.GetType().GetProperties())
            {
                foreach (Attribute attribute in propertyInfo.GetPublicCustomAttributes(false).Cast<Attribute>())
                {
                    if (attribute is WGconsole.EnablePrevious)
                    {

                        this.indexData.StoreValue("previous_index_" + propertyInfo.Name, typeof(IShowInfo<string>).GetProperty(propertyInfo.Name).GetValue(previousProcessor.Index, null).ToString());
                        this.detailElements.StoreValue("previous_detail_" + propertyInfo.Name, typeof(IShowInfo<string>).GetProperty(propertyInfo.Name).GetValue(previousProcessor.Detail, null).ToString());
                        this.subdetailElements.StoreValue("previous_subdetail_" + propertyInfo.Name, typeof(IShowInfo<string>).GetProperty(propertyInfo.Name).GetValue(previousProcessor.Subdetail, null).ToString());
                        // Leaves the attribute loop after the first EnablePrevious match, so a
                        // property carrying the attribute twice is still copied only once.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the detail-page stop and duration and every detail property, then the subdetail
        /// store. The detail-page start value is kept.
        /// </summary>
        public void ResetDetails()
        {
            this.stop = "";
            this.duration = "";
            // The property list is taken from the index store's type. This works because all three
            // stores are ProgramInfo2 instances with identical properties.
            foreach (PropertyInfo propertyInfo in this.Index.GetType().GetProperties())
            {
                propertyInfo.SetValue(this.detailElements, "", null);
            }
            this.ResetSubdetails();
        }

        /// <summary>
        /// Sets every property of the subdetail store to the empty string; ResetDetails calls this
        /// as its last step.
        /// </summary>
        public void ResetSubdetails()
        {
            foreach (PropertyInfo propertyInfo in this.Index.GetType().GetProperties())
            {
                propertyInfo.SetValue(this.subdetailElements, "", null);
            }
        }

        /// <summary>
        /// Composes each scrub definition against the source and joins the non-empty results with
        /// '|'. For results "A", "", "B" the output is "A|B". A null dictionary yields "".
        /// </summary>
        public string CombineSelections(string source, Dictionary<int, string[]> scrubStrings)
        {
            string combined = "";
            if (scrubStrings != null)
            {
                foreach (KeyValuePair<int, string[]> keyValuePair in scrubStrings)
                {
                    // The trailing true is passed unchanged to ComposeString for every selection.
                    string value = this.ComposeString(source, keyValuePair.Value, true);
                    if (value != "")
                    {
                        if (combined == "")
                        {
                            combined = value;
                        }
                        else
                        {
                            // The separator is added only between non-empty values, so there is
                            // never a leading, trailing or doubled '|'.
                            combined = combined + '|' + value;
                        }
                    }
                }
            }
            return combined;
        }

        /// <summary>
        /// Fills the subdetail store from a subdetail page, then post-processes it. The page is
        /// kept in indexSource and currentSource, and IndexScrub is turned off so "debug.N" options
        /// always apply.
        /// </summary>
        public void ParseSubdetail(string subdetailPage, SiteIniConfig siteIniConfig)
        {
            this.indexSource = subdetailPage;
            this.currentSource = this.indexSource;
            this.IndexScrub = false;
            // Each property of the config's Subdetail object is composed and written to the
            // ProgramInfo2 property of the same name, so the two types must share property names.
            foreach (PropertyInfo propertyInfo in siteIniConfig.Subdetail.GetType().GetProperties())
            {
                this.ElementName = propertyInfo.Name;
                object value = this.CombineSelections(subdetailPage, (Dictionary<int, string[]>)propertyInfo.GetValue(siteIniConfig.Subdetail, null));
                typeof(ProgramInfo2).GetProperty(propertyInfo.Name).SetValue(this.subdetailElements, value, null);
            }
            // Title language defaults to "xx" whenever an original title was found. The two
            // characters after "lang=" in the first scrub string override it: "... lang=de ..."
            // gives "de".
            if (this.subdetailElements.titleoriginal != "")
            {
                this.subdetailElements.titlelanguage = "xx";
                // Indexes the scrub dictionary by key 0 and then its first string, so the
                // titleoriginal entry must have a key 0.
                string titleOriginalScrub = siteIniConfig.Subdetail.titleoriginal[0][0];
                if (titleOriginalScrub.Contains("lang="))
                {
                    this.subdetailElements.titlelanguage = titleOriginalScrub.Substring(titleOriginalScrub.IndexOf("lang=") + 5, 2);
                }
            }
            // Replaces the composed text with a bare four-digit year, or "" when none qualifies.
            // Logging follows whatever debug state the last RunScript line left.
            this.subdetailElements.productiondate = ElementProcessor.ExtractProductionDate(this.Subdetail.productiondate, this.debugEnabled && !this.Silent);
            // Operations are collected for the "showsubdetails" keyword and run under the
            // "subdetail" scope, so only element names starting with "subdetail" are changed.
            if (siteIniConfig.Operations.Count > 0)
            {
                Dictionary<int, string> operations = this.CombineSelections("showsubdetails", siteIniConfig.Operations);
                this.RunScript(operations, "subdetail", false);
            }
            // Episode matching runs after the operations, so an operation can rewrite the episode
            // text before the configured patterns see it.
            this.subdetailElements.episode = this.MatchEpisodeNumber(this.subdetailElements.episode, siteIniConfig.EpisodePatterns, siteIniConfig.EpisodePatternNumberFormat, siteIniConfig.EpisodeNumSystem, siteIniConfig.DebugEpisodePattern);
        }

        /// <summary>
        /// Fills the detail store and the detail-page URL and time strings from a detail page. It
        /// follows the same steps as ParseSubdetail: compose, title language, production year,
        /// operations, episode.
        /// </summary>
        public void ParseDetail(string detailPage, SiteIniConfig siteIniConfig)
        {
            this.detailSource = detailPage;
            this.currentSource = this.detailSource;
            this.IndexScrub = false;
            // ElementName is set before each compose so the name in use matches the value being
            // built.
            this.ElementName = "urlsubdetail";
            // The subdetail URL and the three times are composed with single scrub definitions
            // rather than through CombineSelections, so each yields one value without '|' joining.
            this.urlSubdetail = this.ComposeString(detailPage, siteIniConfig.SubdetailUrl, true);
            this.ElementName = "startfromdetail";
            this.start = this.ComposeString(detailPage, siteIniConfig.Start, true);
            this.ElementName = "stopfromdetail";
            this.stop = this.ComposeString(detailPage, siteIniConfig.Stop, true);
            this.ElementName = "durationfromdetail";
            this.duration = this.ComposeString(detailPage, siteIniConfig.Duration, true);
            // The same reflection mapping as in ParseSubdetail: each Detail config property feeds
            // the same-named ProgramInfo2 property of the detail store.
            foreach (PropertyInfo propertyInfo in siteIniConfig.Detail.GetType().GetProperties())
            {
                this.ElementName = propertyInfo.Name;
                object value = this.CombineSelections(detailPage, (Dictionary<int, string[]>)propertyInfo.GetValue(siteIniConfig.Detail, null));
                typeof(ProgramInfo2).GetProperty(propertyInfo.Name).SetValue(this.detailElements, value, null);
            }
            if (this.detailElements.titleoriginal != "")
            {
                this.detailElements.titlelanguage = "xx";
                string titleOriginalScrub = siteIniConfig.Detail.titleoriginal[0][0];
                if (titleOriginalScrub.Contains("lang="))
                {
                    this.detailElements.titlelanguage = titleOriginalScrub.Substring(titleOriginalScrub.IndexOf("lang=") + 5, 2);
                }
            }
            // Year extraction runs before the operations, so operations see the reduced year and
            // not the raw composed text.
            this.detailElements.productiondate = ElementProcessor.ExtractProductionDate(this.Detail.productiondate, this.debugEnabled && !this.Silent);
            if (siteIniConfig.Operations.Count > 0)
            {
                Dictionary<int, string> operations = this.CombineSelections("showdetails", siteIniConfig.Operations);
                this.RunScript(operations, "detail", false);
            }
            // The operations run under the "detail" scope, where any element name not containing
            // "index" passes the filter.
            this.detailElements.episode = this.MatchEpisodeNumber(this.detailElements.episode, siteIniConfig.EpisodePatterns, siteIniConfig.EpisodePatternNumberFormat, siteIniConfig.EpisodeNumSystem, siteIniConfig.DebugEpisodePattern);
        }

        /// <summary>
        /// Returns the last qualifying year found across the '|'-separated pieces. Within one piece
        /// the first four-character token that parses as a year from 1900 up to one year after the
        /// job's start year is taken.
        /// </summary>
        public static string ExtractProductionDate(string productionDate, bool logResult)
        {
            string result = "";
            // Each '|' piece is searched separately. The break below leaves only the inner loop,
            // so a later piece with a valid year replaces an earlier one.
            string[] productionDates = productionDate.Split(new char[]
            {
                '|'
            });
            bool found = false;
            result = "";
            foreach (string input in productionDates)
            {
                // Tokens come from NonDigitRegex.Split; only tokens exactly four characters long
                // are tried, so "0999" parses to 999 and is rejected by the 1900 bound.
                foreach (string digits in ElementProcessor.NonDigitRegex.Split(input))
                {
                    int year;
                    // The upper bound moves with the job: if the job started in year Y, Y+1 is
                    // accepted and Y+2 is not.
                    if (4 == digits.Length && int.TryParse(digits, out year) && year >= 1900 && year <= Grabber.jobStart.Year + 1)
                    {
                        result = digits;
                        found = true;
                        break;
                    }
                }
            }
            // When logging is on, a miss is reported only if there was input, so empty production
            // dates stay quiet.
            if (logResult)
            {
                if (found)
                {
                    Log.LogLine(Log.Lvl.info, "Production date found = " + result, true, Log.OutputType.console);
                }
                else if (productionDate != "")
                {
                    Log.LogLine(Log.Lvl.info, "No Production date found in:\n" + productionDate, true, Log.OutputType.console);
                }
            }
            return result;
        }

        public void RunScript(Dictionary<int, string> operations, string scope, bool isChannelList)
        {
            // addDayOffset is cleared here and again before every line, so a value set while
            // handling one line does not carry over to the next.
            this.addDayOffset = false;
            bool inLoop = false;
            bool loopConditionMet = true;
            // loopMax defaults to 100 passes when a loop header gives neither "max=" nor "each".
            int loopMax = 100;
            int loopIndex = 0;
            int loopLineCount = 0;
            int loopEnd = 0;
            bool debugLoop = false;
            string loopTag = "";
            int loopStart = -2;
            bool loopValid = false;
            string ifTag = "";
            int ifStart = -2;
            bool ifConditionMet = true;
            int ifEnd = -1;
            bool debugIf = false;
            int elseStart = -2;
            bool elseConditionMet = true;
            string elseArguments = "";
            bool debugElse = false;
            bool ifValid = false;
            bool isControlLine = false;
            // lineIndex is moved inside the body to skip blocks, jump to an else, or rewind a
            // loop. The for increment then moves one further, which is why several jumps target
            // one line before the destination.
            for (int lineIndex = 0; lineIndex < operations.Keys.Count; lineIndex++)
            {
                // The per-line debug flags are cleared here, so a "debug" option affects only the
                // line that carries it.
                this.debugEnabled = false;
                debugIf = false;
                isControlLine = false;
                this.addDayOffset = false;
                string operationLine = operations[lineIndex];
                // ifConditionMet is restored to true on each line unless the last else evaluation
                // came out false. The failed-if skipping below therefore lasts only until the next
                // line is processed.
                if (elseConditionMet)
                {
                    ifConditionMet = true;
                }
                int skipCount = 0;
                if (!ifValid && lineIndex == ifStart + 1)
                {
                    for (int i = lineIndex; i < ifEnd; i++)
                    {
                        if (operations.Keys.Count <= i)
                        {
                            break;
                        }
                        if (operations[i].Contains(ifTag))
                        {
                            skipCount++;
                        }
                    }
                    if (skipCount != 0)
                    {
                        // The subtraction of one makes up for the for increment after continue. A
                        // skipCount of 2 therefore advances exactly two lines.
                        lineIndex += skipCount - 1;
                        continue;
                    }
                }
                // The same skip for the line after an invalid loop header. The count carries over
                // from the if skip above, which is zero whenever that branch did not skip.
                if (!loopValid && lineIndex == loopStart + 1)
                {
                    for (int j = lineIndex; j < loopEnd; j++)
                    {
                        if (operations.Keys.Count <= j)
                        {
                            break;
                        }
                        if (operations[j].Contains(loopTag))
                        {
                            skipCount++;
                        }
                    }
                    if (skipCount != 0)
                    {
                        lineIndex += skipCount - 1;
                        continue;
                    }
                }
                // Inside the current if range, lines carrying the if tag are passed over when the
                // else condition failed, or, if there is no such failure, when the if condition
                // failed.
                if (!elseConditionMet && lineIndex <= ifEnd)
                {
                    if (operationLine.Contains(ifTag))
                    {
                        continue;
                    }
                }
                else if (!ifConditionMet && lineIndex <= ifEnd && operationLine.Contains(ifTag))
                {
                    continue;
                }
                // When the loop condition is false, the tagged body lines up to loopEnd are passed
                // over.
                if (!loopConditionMet && lineIndex <= loopEnd && operationLine.Contains(loopTag))
                {
                    continue;
                }
                // Turns backslash escapes typed in the config into real control characters before
                // any parsing.
                operationLine = operationLine.Replace("\\n", "\n");
                operationLine = operationLine.Replace("\\t", "\t");
                operationLine = operationLine.Replace("\\r", "\r");
                operationLine = operationLine.Replace("\\b", "\b");
                // Escaped quotes, braces and pipes become placeholder tokens so later splitting on
                // '{', '|' and quotes does not break on them. The debug output below converts the
                // placeholders back for display.
                operationLine = operationLine.Replace("\\'", "!?single!?");
                operationLine = operationLine.Replace("\\\"", "!?double!?");
                operationLine = operationLine.Replace("\\{", "!?curll!?");
                operationLine = operationLine.Replace("\\}", "!?curlr!?");
                // If the line contains a literal double backslash before a pipe, none of its
                // escaped pipes are replaced.
                if (!operationLine.Contains("\\\\|"))
                {
                    operationLine = operationLine.Replace("\\|", "!??!");
                }
                // For quoted time or date formats, spaces inside the quotes become "!?space!?" so
                // the format survives later splitting on spaces.
                if (operationLine.Contains("format="))
                {
                    if (operationLine.Contains("format=time,\"") || operationLine.Contains("format=date,\"") || operationLine.Contains("format=utctime,\"") || operationLine.Contains("format=utcdate,\""))
                    {
                        int firstQuote = operationLine.IndexOf("\"");
                        int lastQuote = operationLine.LastIndexOf("\"");
                        // The substring runs from after the first quote up to and including the
                        // last one. For format=date,"dd MM" it is dd MM" and becomes
                        // dd!?space!?MM".
                        string quotedFormat = operationLine.Substring(firstQuote + 1, lastQuote - firstQuote);
                        operationLine = operationLine.Replace(quotedFormat, quotedFormat.Replace(" ", "!?space!?"));
                    }
                }
                // Loop header. It is parsed only on the first pass (loopIndex 0); on later passes
                // only its condition is re-evaluated further down.
                if (operationLine.StartsWith("loop"))
                {
                    if (loopIndex == 0)
                    {
                        loopValid = true;
                        inLoop = true;
                        string[] separator = new string[]
                        {
                            "max="
                        };
                        loopStart = lineIndex;
                        string[] loopArguments = null;
                        // The header must contain '{' and at least two '|'-separated fields after
                        // it. The second field must parse as an integer, the number of body lines
                        // that follow.
                        if (operationLine.Contains('{'))
                        {
                            loopArguments = operationLine.Split(new char[]
                            {
                                '{'
                            })[1].Split(new char[]
                            {
                                '|'
                            });
                        }
                        loopLineCount = int.Parse(loopArguments[1]);
                        loopEnd = lineIndex + loopLineCount;
                        if (loopArguments[0].Contains("loop="))
                        {
                            // A body that would run past the last operation line makes the loop
                            // invalid. The break at 841 then ends the whole script, not just the
                            // loop.
                            if (loopEnd > operations.Count - 1)
                            {
                                loopValid = false;
                            }
                            // The tag is "loop=" plus its digits, taken only when followed by
                            // whitespace. Every body line must contain the same tag.
                            loopTag = Regex.Match(operationLine, "(loop=\\d+?)\\s").Groups[1].Value;
                            if (!loopValid)
                            {
                                break;
                            }
                            // A body line without the tag marks the loop invalid and moves
                            // lineIndex to loopEnd.
                            for (int k = loopStart + 1; k <= loopEnd; k++)
                            {
                                if (!operations[k].Contains(loopTag))
                                {
                                    loopValid = false;
                                    lineIndex = loopEnd;
                                    break;
                                }
                            }
                        }
                        if (loopValid)
                        {
                            if (operationLine.Contains("debug"))
                            {
                                debugLoop = true;
                            }
                            else
                            {
                                debugLoop = false;
                            }
                            // "max=" is read from the first field up to the next ')' or space,
                            // with single quotes trimmed, and passed through ResolveToken. A value
                            // that does not parse as an integer gives zero passes, and a message
                            // is logged.
                            if (loopArguments[0].Contains("max="))
                            {
                                string maxValue = loopArguments[0].Split(separator, StringSplitOptions.RemoveEmptyEntries)[1];
                                separator = new string[]
                                {
                                    ")",
                                    " "
                                };
                                maxValue = maxValue.Split(separator, StringSplitOptions.RemoveEmptyEntries)[0].Trim(new char[]
                                {
                                    '\''
                                });
                                maxValue = this.ResolveToken(maxValue);
                                if (!int.TryParse(maxValue, out loopMax))
                                {
                                    loopMax = 0;
                                    Log.LogLine(Log.Lvl.info, "Error in loop: max value is not an integer! max=0 assumed", true, Log.OutputType.console);
                                }
                            }
                            else if (loopArguments[0].Contains("each"))
                            {
                                // An "each" loop gets a cap of 10000 passes; TryApplyElementValue
                                // then decides per pass whether to continue.
                                loopMax = 10000;
                            }
                        }
                    }
                    // When the loop is in debug mode, every pass through the header logs its
                    // index, and the first pass also logs a start marker.
                    if (debugLoop)
                    {
                        if (loopIndex == 0)
                        {
                            Log.LogLine(Log.Lvl.info, "Loop start:", true, Log.OutputType.console);
                        }
                        Log.LogLine(Log.Lvl.info, "Loop with index: " + loopIndex.ToString(), true, Log.OutputType.console);
                    }
                }
                // If header. It records where the block starts and ends, checks that every line up
                // to ifEnd carries the "if=" tag, and finds a matching else line inside the block.
                if (operationLine.StartsWith("if"))
                {
                    ifStart = lineIndex;
                    string[] ifArguments = null;
                    ifValid = true;
                    if (operationLine.Contains('{'))
                    {
                        ifArguments = operationLine.Split(new char[]
                        {
                            '{'
                        })[1].Split(new char[]
                        {
                            '|'
                        });
                    }
                    // As with loops, the second '|' field after '{' must parse as the number of
                    // lines covered; ifEnd = header line + count.
                    int ifLineCount = int.Parse(ifArguments[1]);
                    ifEnd = lineIndex + ifLineCount;
                    if (ifArguments[0].Contains("if="))
                    {
                        if (ifEnd > operations.Count - 1)
                        {
                            ifValid = false;
                        }
                        ifTag = Regex.Match(operationLine, "(if=\\d+?)\\s").Groups[1].Value;
                        if (ifValid)
                        {
                            for (int n = ifStart + 1; n <= ifEnd; n++)
                            {
                                if (!operations[n].Contains(ifTag))
                                {
                                    ifValid = false;
                                    break;
                                }
                            }
                        }
                    }
                    // An invalid if header is skipped entirely. The skip block at the top of the
                    // loop then passes over its tagged lines on the next step.
                    if (!ifValid)
                    {
                        continue;
                    }
                    if (operationLine.Contains("debug"))
                    {
                        debugIf = true;
                        // A debug if turns Silent off for the rest of the processor's life, not
                        // just for this block.
                        this.Silent = false;
                    }
                    else
                    {
                        debugIf = false;
                    }
                    // Clamped here because a header without "if=" never had its range checked.
                    if (ifEnd > operations.Count - 1)
                    {
                        ifEnd = operations.Count - 1;
                    }
                    if (debugIf)
                    {
                        Log.LogLine(Log.Lvl.info, "If operation start:", true, Log.OutputType.console);
                    }
                    // Searches lines from the header up to, but not including, ifEnd for an "else"
                    // line with the same tag. If several match, the last one found wins.
                    for (int m = lineIndex; m < ifEnd; m++)
                    {
                        if (operations[m].StartsWith("else"))
                        {
                            if (ifTag == null || operations[m].Contains(ifTag))
                            {
                                elseStart = m;
                                if (operations[m].Contains("debug") || debugIf)
                                {
                                    debugElse = true;
                                }
                                if (operations[m].Contains('{'))
                                {
                                    elseArguments = operations[m].Split(new char[]
                                    {
                                        '{'
                                    })[1];
                                }
                                else
                                {
                                    elseArguments = "(" + operations[m].Split(new char[]
                                    {
                                        '('
                                    })[1];
                                }
                                // The if tag and its trailing space are removed from the else
                                // arguments, leaving only the else options for ExtractOptions.
                                elseArguments = elseArguments.Replace(ifTag + " ", "");
                            }
                        }
                    }
                }
                // Reaching the else line after the if branch ran jumps to ifEnd, so the else
                // branch is skipped.
                if (lineIndex == elseStart & ifConditionMet)
                {
                    lineIndex = ifEnd;
                }
                // The element name is the text before the first '{' and the first '.', trimmed:
                // "index_title.modify {...}" gives "index_title".
                bool elementInScope = false;
                string[] braceParts = operationLine.Split(new char[]
                {
                    '{'
                });
                string[] nameParts = braceParts[0].Split(new char[]
                {
                    '.'
                });
                string elementName = nameParts[0].Trim();
                this.elementNameValue = elementName;
                // Decides whether this line's element may be changed in the current scope. Names
                // beginning "global_" plus an ExtraStringInfo property pass in splitindex, index,
                // postback and urlindex. An unknown scope admits only control lines.
                switch (scope)
                {
                case "splitindex":
                    // splitindex accepts index names that mention showsplit, temp or variable.
                    if (elementName.StartsWith("index"))
                    {
                        if (elementName.Contains("showsplit") || elementName.Contains("temp") || elementName.Contains("variable"))
                        {
                            elementInScope = true;
                        }
                    }
                    if (!elementInScope)
                    {
                        foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                        {
                            if (elementName.Contains("global_" + propertyInfo.Name))
                            {
                                elementInScope = true;
                                break;
                            }
                        }
                    }
                    break;
                // index accepts every index name except showsplit ones.
                case "index":
                    if (elementName.StartsWith("index") && !elementName.Contains("showsplit"))
                    {
                        elementInScope = true;
                    }
                    if (!elementInScope)
                    {
                        foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                        {
                            if (elementName.Contains("global_" + propertyInfo.Name))
                            {
                                elementInScope = true;
                                break;
                            }
                        }
                    }
                    break;
                // postback accepts index_temp names and any name mentioning variable or url_index.
                case "postback":
                    if (elementName.StartsWith("index_temp") || elementName.Contains("variable") || elementName.Contains("url_index"))
                    {
                        elementInScope = true;
                    }
                    // For url_index lines, the 'urldate' and 'subpage' tokens are swapped for
                    // their formatted forms before the line is evaluated.
                    if (elementName.StartsWith("url_index"))
                    {
                        operationLine = operationLine.Replace("'urldate'", "'urldate_formatted'");
                        operationLine = operationLine.Replace("'subpage'", "'subpage_formatted'");
                    }
                    if (!elementInScope)
                    {
                        foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                        {
                            if (elementName.Contains("global_" + propertyInfo.Name))
                            {
                                elementInScope = true;
                                break;
                            }
                        }
                    }
                    break;
                // detail accepts any name that does not contain "index", which includes subdetail
                // names.
                case "detail":
                    if (!elementName.Contains("index"))
                    {
                        elementInScope = true;
                    }
                    break;
                // subdetail accepts only names starting with "subdetail".
                case "subdetail":
                    if (elementName.StartsWith("subdetail"))
                    {
                        elementInScope = true;
                    }
                    break;
                // urlindex accepts exactly url_index, index_temp names, variable names and global
                // names found by substring match.
                case "urlindex":
                {
                    bool isGlobalElement = false;
                    foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                    {
                        if (elementName.Contains("global_" + propertyInfo.Name))
                        {
                            isGlobalElement = true;
                            break;
                        }
                    }
                    if ((elementName == "url_index" || elementName.StartsWith("index_temp") || elementName.Contains("variable")) | isGlobalElement)
                    {
                        elementInScope = true;
                    }
                    break;
                }
                // subpage is the strictest scope: only index_variable_element or an exact
                // "global_<property>" name passes.
                case "subpage":
                {
                    bool isGlobalElement = false;
                    foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                    {
                        if (elementName == "global_" + propertyInfo.Name)
                        {
                            isGlobalElement = true;
                            break;
                        }
                    }
                    if (elementName == "index_variable_element" | isGlobalElement)
                    {
                        elementInScope = true;
                    }
                    break;
                }
                // Mdb and sort scopes apply every line regardless of element name.
                case "Mdb":
                    elementInScope = true;
                    break;
                case "sort":
                    elementInScope = true;
                    break;
                default:
                    break;
                }
                // Control lines always pass the scope filter so their conditions are evaluated.
                // isControlLine keeps them from applying updates.
                if (elementName == "if" || elementName == "else" || elementName == "loop")
                {
                    elementInScope = true;
                    isControlLine = true;
                }
                // Every line that passes the filter must contain '{'; otherwise rawArguments stays
                // null and is indexed below.
                if (elementInScope)
                {
                    this.ElementName = elementName;
                    string applyMode = "anycase";
                    bool conditionMet = false;
                    string[] rawArguments = null;
                    if (operationLine.Contains('{'))
                    {
                        rawArguments = operationLine.Split(new char[]
                        {
                            '{'
                        })[1].Split(new char[]
                        {
                            '|'
                        });
                    }
                    // The options in parentheses choose applyMode. Later checks override earlier
                    // ones: "(notnull anycase replace)" first gives notnull, then anycase with
                    // replace gives "null".
                    if (rawArguments[0].IndexOf("(") != -1)
                    {
                        if (rawArguments[0].Contains("null") && !rawArguments[0].Contains("notnull"))
                        {
                            applyMode = "null";
                        }
                        if (rawArguments[0].Contains("notnull"))
                        {
                            applyMode = "notnull";
                        }
                        if (rawArguments[0].Contains("anycase"))
                        {
                            if (rawArguments[0].Contains("add"))
                            {
                                applyMode = "anycase";
                            }
                            if (rawArguments[0].Contains("remove") || rawArguments[0].Contains("replace"))
                            {
                                applyMode = "null";
                            }
                        }
                        // Debug output is on for this line. With "debug.N" during an index scrub
                        // it stays on only when N equals DebugIndex; detail and subdetail runs
                        // keep it on.
                        if (rawArguments[0].Contains("debug"))
                        {
                            this.debugEnabled = true;
                            if (rawArguments[0].Contains("debug."))
                            {
                                string[] separator = new string[]
                                {
                                    "debug.",
                                    ")"
                                };
                                int debugIndex = Convert.ToInt32(Utils.ConvertToDouble(rawArguments[0].Split(separator, StringSplitOptions.None)[1]));
                                if (this.IndexScrub && debugIndex != this.DebugIndex)
                                {
                                    this.debugEnabled = false;
                                }
                            }
                        }
                    }
                    // argumentsText is everything after the first '{', including the line's
                    // closing '}'.
                    int argumentsStart = operationLine.IndexOf("{") + 1;
                    string argumentsText = operationLine.Substring(argumentsStart, operationLine.Length - argumentsStart);
                    string[] commandParts;
                    // With no inner {...} block the text is split on '|' directly. Otherwise the
                    // first inner block is protected from the split.
                    if (!argumentsText.Contains('{') || !argumentsText.Contains('}'))
                    {
                        commandParts = argumentsText.Split(new char[]
                        {
                            '|'
                        });
                    }
                    else
                    {
                        // Example: "replace|{x|y}|z}" gives the block "{x|y}". The text becomes
                        // "replace|scrubs|z}", splits into three parts, and the loop below
                        // restores "{x|y}" into the second part.
                        string scrubBlock = argumentsText.Substring(argumentsText.IndexOf("{"), argumentsText.IndexOf("}") - argumentsText.IndexOf("{") + 1);
                        argumentsText = argumentsText.Replace(scrubBlock, "scrubs");
                        commandParts = argumentsText.Split(new char[]
                        {
                            '|'
                        });
                        int partIndex = 0;
                        int scanIndex = 0;
                        // partIndex and scanIndex advance together, so each part is checked
                        // against its own index and the block is put back wherever "scrubs"
                        // appears.
                        while (scanIndex < commandParts.Length)
                        {
                            if (commandParts[scanIndex].Contains("scrubs"))
                            {
                                commandParts[partIndex] = commandParts[partIndex].Replace("scrubs", scrubBlock);
                            }
                            partIndex++;
                            scanIndex++;
                        }
                    }
                    // The debug dump turns the placeholder tokens back into their characters and
                    // prints the command, Expression-1 if present, and Expression-2 only when
                    // there are exactly three parts.
                    if (this.debugEnabled && !this.Silent && !isControlLine)
                    {
                        Log.LogLine(Log.Lvl.info, "Debugging information SiteIni", true, Log.OutputType.console);
                        Log.LogLine(Log.Lvl.info, "Element:  " + this.ElementName.ToUpper(), true, Log.OutputType.console);
                        Log.LogLine(Log.Lvl.info, "Modify", true, Log.OutputType.console);
                        Log.LogLine(Log.Lvl.info, "     command & arguments : " + commandParts[0].Replace("!?vert!?", "|").Replace("!??!", "|").Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?amp!?", "'").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t").Replace("!?space!?", " "), true, Log.OutputType.console);
                        if (commandParts.Length > 1)
                        {
                            Log.LogLine(Log.Lvl.info, "     Expression-1            : " + commandParts[1].Replace("!?vert!?", "|").Replace("!??!", "|").Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?amp!?", "'").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t").Replace("!?space!?", " "), true, Log.OutputType.console);
                        }
                        if (commandParts.Length == 3)
                        {
                            Log.LogLine(Log.Lvl.info, "     Expression-2            : " + commandParts[2].Replace("!?vert!?", "|").Replace("!??!", "|").Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?amp!?", "'").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t").Replace("!?space!?", " "), true, Log.OutputType.console);
                        }
                    }
                    // The condition text from ExtractOptions is removed from the command part, so
                    // ApplyElementUpdates receives only the command and its expressions.
                    string condition = this.ExtractOptions(rawArguments[0]);
                    if (condition != "")
                    {
                        commandParts[0] = commandParts[0].Replace(condition, "");
                    }
                    // Which flag the condition sets depends on the line: the if header sets
                    // ifConditionMet, the else header sets elseConditionMet, the loop header sets
                    // loopConditionMet, and any other line sets the local conditionMet.
                    if (lineIndex == ifStart)
                    {
                        if (debugIf)
                        {
                            Log.LogLine(Log.Lvl.info, "     'if' condition: " + condition, true, Log.OutputType.console);
                        }
                        ifConditionMet = this.EvaluateCondition(elementName, condition, debugIf);
                    }
                    else if (lineIndex == elseStart)
                    {
                        if (debugElse)
                        {
                            Log.LogLine(Log.Lvl.info, "     'else' condition: " + condition, true, Log.OutputType.console);
                        }
                        elseConditionMet = this.EvaluateCondition(elementName, condition, debugElse);
                    }
                    else if (lineIndex == loopStart)
                    {
                        if (debugLoop)
                        {
                            if (condition != "")
                            {
                                Log.LogLine(Log.Lvl.info, "     'loop' condition: " + condition, true, Log.OutputType.console);
                            }
                            else
                            {
                                Log.LogLine(Log.Lvl.info, "     'loop' without condition", true, Log.OutputType.console);
                            }
                        }
                        // Every loop header evaluation turns Silent off for this processor.
                        this.Silent = false;
                        // An "each" loop asks TryApplyElementValue, given the pass index and cap,
                        // whether this pass has a value. Other loops use the ordinary condition
                        // test.
                        if (!condition.StartsWith("each"))
                        {
                            loopConditionMet = this.EvaluateCondition(elementName, condition, debugLoop);
                        }
                        else
                        {
                            loopConditionMet = this.TryApplyElementValue(condition, loopIndex, loopMax, this.debugEnabled | debugLoop);
                        }
                    }
                    else
                    {
                        conditionMet = this.EvaluateCondition(elementName, condition, this.debugEnabled);
                    }
                    // Only ordinary lines whose condition holds change element values.
                    if (conditionMet && !isControlLine)
                    {
                        this.ApplyElementUpdates(elementName, commandParts, applyMode, isChannelList);
                    }
                }
                if (inLoop)
                {
                    if (loopConditionMet && loopIndex < loopMax)
                    {
                        if (lineIndex == loopEnd)
                        {
                            // Set to one before the header because the for increment follows.
                            lineIndex = loopStart - 1;
                            loopIndex++;
                        }
                    }
                    else
                    {
                        if (debugLoop)
                        {
                            if (loopConditionMet && loopIndex >= loopMax)
                            {
                                Log.LogLine(Log.Lvl.info, "     index of value max = " + loopMax.ToString() + " reached", true, Log.OutputType.console);
                            }
                            Log.LogLine(Log.Lvl.info, "End_loop", true, Log.OutputType.console);
                        }
                        inLoop = false;
                        loopIndex = 0;
                        // Ending a loop, because its condition failed or its cap was reached,
                        // skips any remaining body lines. loopIndex is reset so a later loop
                        // header is parsed again.
                        lineIndex = loopEnd;
                    }
                }
                // After a false if header, execution jumps to the else line when one was found, or
                // to the end of the block.
                if (lineIndex == ifStart)
                {
                    if (!ifConditionMet)
                    {
                        if (elseStart != -2)
                        {
                            // The jump lands on the else line itself, so the else check right
                            // below evaluates it within this same step.
                            lineIndex = elseStart;
                        }
                        else
                        {
                            lineIndex = ifEnd;
                        }
                    }
                    else if (debugIf)
                    {
                        Log.LogLine(Log.Lvl.info, "If operation applied", true, Log.OutputType.console);
                    }
                }
                // Outside a loop, the else is evaluated where it stands. Its own condition is used
                // if one is given; otherwise it runs exactly when the if did not.
                if (lineIndex == elseStart && !inLoop)
                {
                    if (debugElse)
                    {
                        Log.LogLine(Log.Lvl.info, "Else operation start:", true, Log.OutputType.console);
                    }
                    string elseCondition = this.ExtractOptions(elseArguments);
                    if (elseCondition != "")
                    {
                        if (debugElse)
                        {
                            Log.LogLine(Log.Lvl.info, "     'else' condition: " + elseCondition, true, Log.OutputType.console);
                        }
                        // The element name is passed as "" because the condition here comes from
                        // the else arguments, not from a named element line.
                        elseConditionMet = this.EvaluateCondition("", this.ExtractOptions(elseArguments), this.debugEnabled | debugElse);
                        if (elseConditionMet & debugElse)
                        {
                            Log.LogLine(Log.Lvl.info, "Else operation applied", true, Log.OutputType.console);
                        }
                    }
                    else
                    {
                        // With no explicit else condition, the else branch runs exactly when the
                        // if condition failed.
                        elseConditionMet = !ifConditionMet;
                        if (debugElse)
                        {
                            Log.LogLine(Log.Lvl.info, "     no 'else' condition specified, value : " + elseConditionMet.ToString(), true, Log.OutputType.console);
                        }
                    }
                    // A failed else skips to the end of the if block.
                    if (!elseConditionMet)
                    {
                        lineIndex = ifEnd;
                    }
                }
                // Closing an if block resets ifEnd and elseStart so the next header starts clean.
                if (lineIndex == ifEnd)
                {
                    ifEnd = -1;
                    elseStart = -2;
                    if (debugIf | debugElse)
                    {
                        Log.LogLine(Log.Lvl.info, "End_if", true, Log.OutputType.console);
                    }
                    // If the if block ends on the loop's last line, the jumps above bypassed the
                    // rewind at 1277. The loop is rewound here instead: loopEnd - (count + 1) is
                    // loopStart - 1.
                    if (loopConditionMet && loopIndex < loopMax && lineIndex == loopEnd)
                    {
                        lineIndex -= loopLineCount + 1;
                        loopIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Cleared by RunScript at the start and before every line, so it only holds a value set
        /// while one line is being handled.
        /// </summary>
        private bool addDayOffset;
    }
}
