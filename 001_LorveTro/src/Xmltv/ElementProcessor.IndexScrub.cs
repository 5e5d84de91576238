/*
 * Fills the index-level data for one show from index page text and normalises its episode numbers.
 * LoadIndex walks the site definition's Index properties by reflection and fills the matching
 * properties of indexData through ComposeString or CombineSelections. It then derives the show and
 * subdetail URLs, start, stop and duration strings, title language and production date, runs any
 * operation script, and reformats the episode value through MatchEpisodeNumber. ComposeScrubString
 * expands placeholders in a regex scrub string, runs it over the HTML and joins every group
 * capture that CollectCaptures gathers with '|'. SelectLinesByBlock keeps or drops blocks by
 * numeric position or by text rules. ElementName is set before each compose call so debug output
 * names the current element, and ComposeScrubString can switch debugEnabled on for later steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.IO;

using WG.Common;
using WG.Common.Extentions;
using WG.common.timezone;
using WG.common.logger;
using WG.common.xmltv;
using WGconsole;

namespace Xmltv
{
    internal partial class ElementProcessor
    {
        #region block: public methods
        /// <summary>
        /// Loads the index elements of one show from the index page data.
        /// </summary>
        /// <param name="iIndexIn">URL-data with date conversion applied {d} and other defines resolved</param>
        /// <param name="siteDefinition">Site definition</param>
        /// <param name="aHasSubdetailScripts">indexshowdetails script</param>
        public void LoadIndex(string iIndexIn, SiteIniConfig siteDefinition, bool aHasSubdetailScripts)
        {
            // The same index text becomes both the page source and the current source, and
            // IndexScrub is raised before any element is composed, so every call below runs with
            // this state in place.
            this.pageSource = iIndexIn;
            this.currentSource = this.pageSource;
            this.IndexScrub = true;
            // Each public property of the Index definition is handled in turn. The same property
            // name is later looked up on ProgramInfo2, so every Index property needs a counterpart
            // of that name there.
            foreach (PropertyInfo property in siteDefinition.Index.GetType().GetProperties())
            {
                // A property carrying the SingleElement attribute gets one composed string from
                // its first scrub definition. Every other property combines all of its
                // definitions.
                bool isSingleElement = false;
                // The "index_" prefix plus the property name labels the element in debug and log
                // output during this iteration.
                this.ElementName = "index_" + property.Name;
                foreach (var attr in property.GetPublicCustomAttributes(false))
                {
                    if (attr is SingleElement) { isSingleElement = true; break; }
                }
                object elementValue;
                if (isSingleElement)
                {
                    // Every Index property must hold a Dictionary<int, string[]>, or this cast
                    // fails. Only the entry under key 0 is used below.
                    Dictionary<int, string[]> sc = (Dictionary<int, string[]>)property.GetValue(siteDefinition.Index, null);
                    if (sc.Count < 1)
                    {
                        // With no scrub definition, null is passed, so the element is still
                        // composed from the page without a definition.
                        elementValue = this.ComposeString(iIndexIn, null, true);
                    }
                    else
                    {
                        elementValue = this.ComposeString(iIndexIn, sc[0], true);
                    }
                }
                else
                {
                    Dictionary<int, string[]> sc = (Dictionary<int, string[]>)property.GetValue(siteDefinition.Index, null);
                    if (sc.Count < 1)
                    {
                        // The null is cast to the dictionary type so that the dictionary overload
                        // of CombineSelections is the one chosen.
                        elementValue = this.CombineSelections(iIndexIn, (Dictionary<int, string[]>)null);
                    }
                    else
                    {
                        elementValue = this.CombineSelections(iIndexIn, sc);
                    }
                }
                // The composed value is written to the ProgramInfo2 property of the same name on
                // indexData.
                typeof(ProgramInfo2).GetProperty(property.Name).SetValue(indexData, elementValue, null);
            }

            // Each URL and timing element sets its own ElementName first, so a debug scrub reports
            // the correct element.
            this.ElementName = "index_urlshow_preload";
            this.indexUrlShowPreload = this.ComposeString(iIndexIn, siteDefinition.ShowUrlPreload, true);

            this.ElementName = "index_urlshow";
            this.urlShow = this.ComposeString(iIndexIn, siteDefinition.ShowUrl, true);

            this.ElementName = "index_urlsubdetail";
            this.indexUrlSub = this.ComposeString(iIndexIn, siteDefinition.IndexSubdetailUrl, true);

            this.ElementName = "index_start";
            this.indexStart = this.ComposeString(iIndexIn, siteDefinition.IndexStart, true);
            // Only the text before the first '|' is kept, trimmed. For example, "20:00 | 21:00"
            // becomes "20:00". A null result stays null.
            if (this.indexStart != null) { this.indexStart = this.indexStart.Split('|')[0].Trim(); }

            this.ElementName = "index_stop";
            this.indexStop = this.ComposeString(iIndexIn, siteDefinition.IndexStop, true);
            // Like the start value, only the first '|'-separated stop value is kept.
            if (this.indexStop != null) { this.indexStop = this.indexStop.Split('|')[0].Trim(); }

            this.ElementName = "index_duration";
            this.indexDuration = this.ComposeString(iIndexIn, siteDefinition.IndexDuration, true);
            // Like start and stop, only the first '|'-separated duration value is kept.
            if (this.indexDuration != null) { this.indexDuration = this.indexDuration.Split('|')[0].Trim(); }

            // Title language is set only when an original title was found, and it defaults to
            // "xx".
            if (this.indexData.titleoriginal != "")
            {
                this.indexData.titlelanguage = "xx";
                // This reads the first string of the titleoriginal definition under key 0. A found
                // original title therefore implies that definition exists.
                string titleOriginalArguments = siteDefinition.Index.titleoriginal[0][0];
                if (titleOriginalArguments.Contains("lang="))
                {
                    // The two characters after "lang=" become the language. For example,
                    // "...lang=de..." gives "de".
                    this.indexData.titlelanguage = titleOriginalArguments.Substring(titleOriginalArguments.IndexOf("lang=") + 5, 2);
                }
            }

            // Production date debugging is passed on only when debugEnabled is set and output is
            // not silent. ComposeScrubString may already have set debugEnabled while composing the
            // elements above.
            this.indexData.productiondate = ExtractProductionDate(this.Index.productiondate, this.debugEnabled && !this.Silent);

            // The operation script runs only when the site defines operations, after every index
            // element is filled, so the script can work on those values.
            if (siteDefinition.Operations.Count > 0)
            {
                //scrub show details page
                Dictionary<int, string> scriptLines = this.CombineSelections("indexshowdetails", siteDefinition.Operations);

                //do the xmltv mapping
                this.RunScript(scriptLines, "index", aHasSubdetailScripts);
            }

            // Episode matching runs last, so an episode value changed by the script is matched as
            // well.
            this.indexData.episode = this.MatchEpisodeNumber(this.indexData.episode,
                                        siteDefinition.EpisodePatterns,
                                        siteDefinition.EpisodePatternNumberFormat,
                                        siteDefinition.EpisodeNumSystem,
                                        siteDefinition.DebugEpisodePattern);
        }
        #endregion

        #region block: get string
        #region string EpisodeNum
        /// <summary>
        /// Takes a (probably onscreen) episode-num and tries to match it to specified patterns to create a full set of episode-num types
        /// </summary>
        /// <param name="aEpisodeNum"></param>
        /// <param name="aPatterns">an array of regex patterns defining an episode-num format</param>
        /// <param name="aToFormat">a string describing what format to output the episode-num to on screen</param>
        /// <returns></returns>
        private string MatchEpisodeNumber(string aEpisodeNum, string[] aPatterns, string aToFormat, string aNumSystem, bool aDebug)
        {
            // Null or empty input gives an empty string, not null.
            if (string.IsNullOrEmpty(aEpisodeNum)) { return ""; }

            // system is declared outside the loop. After the loop it holds the system of the last
            // non-blank entry that reached the system step, and the number-format override at the
            // end tests that value.
            string system = null;
            // Several episode-num values separated by '|' are matched one by one. Each result is
            // appended as "value(system=X)|".
            string[] episodeNums = aEpisodeNum.Split('|');
            string retVal = "";

            foreach (string episodeNum in episodeNums)
            {
                if (!string.IsNullOrWhiteSpace(episodeNum))
                {
                    system = aNumSystem;
                    string bestResult = episodeNum;
                    // A pattern result is accepted only when 6 × SubPartsRatio is at least 1, that
                    // is, when SubPartsRatio is at least 1/6.
                    float minSubPartRatio = 1.0f;
                    // bestRatio is 0 while nothing is accepted, -1 when no patterns exist, and
                    // otherwise the best weighted score found.
                    float bestRatio = 0.0f;
                    string bestPattern = "";
                    if (aDebug)
                    {
                        Log.LogLine(Log.Lvl.high, "Apply matching patterns to episode-num :", Log.OutputType.file);
                        Log.LogLine(Log.Lvl.high, "input (raw)      : " + episodeNum, Log.OutputType.file);
                    }
                    // "!??!" is turned back into '|'. SelectLinesByBlock uses the same marker for
                    // escaped pipes.
                    string inputEpisodeNum = episodeNum.Trim().Replace("!??!", "|");
                    string episodeDisplay;
                    Dictionary<string, string> sysAct;
                    // The entry is split into its display text and its attribute dictionary.
                    // attrEpisodeDisplay keeps the untouched display text for fallbacks and log
                    // output.
                    Utils.ParseElementAttributes(inputEpisodeNum, EpisodeNum.SupportedAttributes(), out episodeDisplay, out sysAct);
                    string attrEpisodeDisplay = episodeDisplay;
                    if (!string.IsNullOrWhiteSpace(episodeDisplay))
                    {
                        if (aDebug)
                        {
                            Log.LogLine(Log.Lvl.high, "  value          : " + attrEpisodeDisplay, Log.OutputType.file);
                        }
                        //Using Attributes (included in episode-num | system - will override index {system}
                        if (sysAct != null && sysAct.ContainsKey("system"))
                        {
                            system = sysAct["system"];
                            if (aDebug)
                            {
                                Log.LogLine(Log.Lvl.high, "  system(local)  : " + system, Log.OutputType.file);
                            }
                        }
                        else
                        {
                            // With neither a local nor a global system, "onscreen" is used.
                            if (system == null)
                            {
                                system = "onscreen";
                                if (aDebug)
                                {
                                    Log.LogLine(Log.Lvl.high, "  system(default): " + system, Log.OutputType.file);
                                }
                            }
                            if (aDebug)
                            {
                                Log.LogLine(Log.Lvl.high, "  system(global) : " + system, Log.OutputType.file);
                            }
                        }

                        if (aPatterns == null)
                        {
                            // Without patterns the score is set negative, so the later branches
                            // keep the input unchanged and log only in debug mode.
                            bestRatio = -1f;
                        }
                        else
                        {
                            //test each pattern
                            foreach (string rawPattern in aPatterns)
                            {
                                // Spaces are removed and the pattern is lowercased. The input gets
                                // the same treatment, so matching ignores case and spacing.
                                string pattern = rawPattern.Replace(" ", "").ToLowerInvariant();

                                //un-protect our special display characters in the pattern
                                pattern = pattern.Replace(@"'s1'", @"'S1'").Replace(@"'s0'", @"'S0'").
                                    Replace(@"'st1'", @"'St1'").Replace(@"'st0'", @"'St0'").
                                    Replace(@"'e1'", @"'E1'").Replace(@"'e0'", @"'E0'").
                                    Replace(@"'et1'", @"'Et1'").Replace(@"'et0'", @"'Et0'").
                                    Replace(@"'p1'", @"'P1'").Replace(@"'p0'", @"'P0'").
                                    Replace(@"'pt1'", @"'Pt1'").Replace(@"'pt0'", @"'Pt0'");
                                if (aDebug)
                                {
                                    Log.LogLine(Log.Lvl.high, "pattern          : " + rawPattern, Log.OutputType.file);
                                }
                                // The input is rebuilt from the original display text for every
                                // pattern, so one pattern's attempt does not affect the next.
                                inputEpisodeNum = attrEpisodeDisplay.Replace(" ", "").ToLowerInvariant();

                                EpisodeNum xepisodeNum;  // resulting episode num of match
                                // Parsing always treats the input as onscreen text. The target
                                // system is applied only when the result is formatted.
                                if (EpisodeNum.TryParse("onscreen", inputEpisodeNum, pattern, out xepisodeNum))
                                {
                                    // Found fields are weighted: Episode 6, Series 4, EpisodeTotal
                                    // 3, SeriesTotal 2, Part 2, PartTotal 1, for at most 18. For
                                    // example, series plus episode scores 10, and episode alone
                                    // scores 6.
                                    float episodeNumRatio = 6f * xepisodeNum.SubPartsRatio;
                                    float episodeNumMatch = 0.0f;

                                    if (xepisodeNum.Episode >= 0) episodeNumMatch += 6f;
                                    if (xepisodeNum.EpisodeTotal >= 0) episodeNumMatch += 3f;
                                    if (xepisodeNum.Series >= 0) episodeNumMatch += 4f;
                                    if (xepisodeNum.SeriesTotal >= 0) episodeNumMatch += 2f;
                                    if (xepisodeNum.Part >= 0) episodeNumMatch += 2f;
                                    if (xepisodeNum.PartTotal >= 0) episodeNumMatch += 1f;
                                    // The comparison is strict, so when two patterns score the
                                    // same, the first one wins.
                                    if (episodeNumRatio >= minSubPartRatio && episodeNumMatch > bestRatio)
                                    {
                                        bestRatio = episodeNumMatch;
                                        bestResult = xepisodeNum.ToString(system,null) ;
                                        bestPattern = rawPattern;
                                    }

                                    if (aDebug)
                                    {
                                        Log.LogLine(Log.Lvl.high, "result           : " + xepisodeNum.ToString(system,null), Log.OutputType.file);
                                    }
                                }
                                else
                                {
                                    Log.LogLine(Log.Lvl.warning, "Unknown episode-num pattern matching error", true, Log.OutputType.both);
                                    Log.LogLine(Log.Lvl.warning, "Episode remains unchanged " + attrEpisodeDisplay, true, Log.OutputType.both);
                                    // On a parse failure, the raw display text is kept only if no
                                    // pattern has been accepted yet.
                                    if (bestRatio == 0f) { bestResult = attrEpisodeDisplay; }
                                }
                            }

                        }

                        // A positive score below 4 occurs only when neither Episode (6) nor Series
                        // (4) was found. The result is still used, with a warning.
                        if (bestRatio < 4.0f && bestRatio > 0f)
                        {
                            Log.LogLine(Log.Lvl.warning, "Poor episode-num matching", true, Log.OutputType.both);
                            Log.LogLine(Log.Lvl.warning, "Matched episode-num: " + bestResult, true, Log.OutputType.both);
                            Log.LogLine(Log.Lvl.warning, "Best pattern       : " + bestPattern, true, Log.OutputType.both);
                            Log.LogLine(Log.Lvl.warning, "Input episode-num  : " + attrEpisodeDisplay, true, Log.OutputType.both);
                            if (aDebug)
                            {
                                Log.LogLine(Log.Lvl.high, "", Log.OutputType.file);
                                Log.LogLine(Log.Lvl.high, "best result      : " + bestResult, Log.OutputType.file);
                                Log.LogLine(Log.Lvl.high, "for pattern      : " + bestPattern + "\n", Log.OutputType.file);
                            }
                        }
                        else
                        if (bestRatio == 0f)
                        {
                            if (bestResult.Trim() != "(system=onscreen)" && bestResult.Trim() != "(system=xmltv_ns)")
                            {
                                bestResult = attrEpisodeDisplay;
                                Log.LogLine(Log.Lvl.warning, "No episode-num matching", true, Log.OutputType.both);
                                Log.LogLine(Log.Lvl.warning, "episode-num unchanged: " + bestResult, true, Log.OutputType.both);
                                if (aDebug)
                                {
                                    Log.LogLine(Log.Lvl.high, "", Log.OutputType.file);
                                    Log.LogLine(Log.Lvl.high, "No episode-num matching", Log.OutputType.file);
                                }
                            }
                        }
                        else
                        if (bestRatio < 0f)
                        {
                            if (aDebug)
                            {
                                Log.LogLine(Log.Lvl.warning, "No episode-num pattern defined", true, Log.OutputType.both);
                                Log.LogLine(Log.Lvl.warning, "episode-num unchanged: " + bestResult, true, Log.OutputType.both);
                            }
                        }
                        else
                        {
                            if (aDebug)
                            {
                                Log.LogLine(Log.Lvl.high, "best result      : " + bestResult, Log.OutputType.file);
                                Log.LogLine(Log.Lvl.high, "for pattern      : " + bestPattern, Log.OutputType.file);
                            }
                        }
                        // The chosen result is wrapped in an EpisodeNum with the chosen system. If
                        // that constructor throws, it is rebuilt as onscreen instead.
                        try
                        {
                            EpisodeNum ep = new WG.common.xmltv.EpisodeNum(bestResult, system);
                            retVal += ep.Value + "(system=" + ep.System + ")" + "|";
                        }
                        catch //system could not be applied, use onscreen
                        {
                            EpisodeNum ep = new WG.common.xmltv.EpisodeNum(bestResult, "onscreen");
                            retVal += ep.Value + "(system=" + ep.System + ")" + "|";
                        }
                    }
                }
            }

            //Number Format override for onscreen only
            if (system == "onscreen" && (aToFormat != null && aToFormat != "D"))
            {
                NumberFormatter formatter = new NumberFormatter();
                // Every run of digits in the joined result is reformatted with int.ToString. For
                // example, with "D2", "S1E5(system=onscreen)|" becomes "S01E05(system=onscreen)|".
                string match = @"\d+";
                MatchCollection Evaluator = Regex.Matches(retVal, match);
                formatter.items = new List<string>();
                foreach (Match m in Evaluator)
                {
                    int intValue;
                    if (int.TryParse(m.Value, out intValue)) // this should always be successful
                    {
                        formatter.items.Add(intValue.ToString(aToFormat));
                    }
                }
                // The formatter's index is reset to 0 before the Replace pass, which hands each
                // digit match to NextItem in order.
                formatter.index = 0;

                retVal = Regex.Replace(retVal, match, formatter.NextItem);


                // final exists only for the debug log. The returned value keeps its
                // "(system=onscreen)|" markers.
                string final = retVal.Replace("(system=onscreen)|", "");

                if (aDebug)
                {
                    Log.LogLine(Log.Lvl.high, "Apply number format " + aToFormat + " to best result :", Log.OutputType.file);
                    Log.LogLine(Log.Lvl.high, "final result     : " + final + "\n", Log.OutputType.file);
                }
            }

            return retVal;
        }
        #endregion
        /// <summary>
        /// Returns the blocks chosen by an includeblock or excludeblock definition, or the input
        /// array itself when neither keyword appears. With aStartOverride 1, blocks[0] is a header
        /// that is always kept at output[0], and block numbers count from the block after it.
        /// </summary>
        private string[] SelectLinesByBlock(string[] aInput, string aBlockDef, int aStartOverride)
        {
            string[] output = null;
            string[] blocks = aInput;

            if (aBlockDef.Contains("includeblock") ||
                aBlockDef.Contains("excludeblock"))
            {
                // Escaped ')', '|', '{' and quotes are replaced with markers, so the splits on ')'
                // and '|' below cannot cut through them. The text-rule branch restores them later.
                aBlockDef = aBlockDef.Replace(@"\)", "!?curver!?");
                aBlockDef = aBlockDef.Replace(@"\|", "!??!");
                aBlockDef = aBlockDef.Replace(@"\{", "!?curll!?");
                aBlockDef = aBlockDef.Replace("\\\"", "!?double!?");
                aBlockDef = aBlockDef.Replace("\\'", "!?single!?");

                if (aBlockDef.StartsWith("\"")) { aBlockDef = aBlockDef.Substring(1); }
                if (aBlockDef.EndsWith("\"")) { aBlockDef = aBlockDef.Substring(0, aBlockDef.Length - 1); }


                bool IsApplied = aBlockDef.Contains("includeblock");
                bool IsApplied2 = aBlockDef.Contains("excludeblock");
                // The definition must split into exactly two parts, the keyword side and the
                // listing. Otherwise the listing stays empty.
                string[] defs = aBlockDef.Split(new string[] { "includeblock=", "excludeblock=", ")" }, StringSplitOptions.RemoveEmptyEntries);
                string blockListing = "";
                if (defs.Length == 2) { blockListing = defs[1]; }
                if (blockListing != "")
                {
                    // The listing ends at the first option keyword that follows, such as
                    // "separator" or "max".
                    blockListing = blockListing.Split(new string[] { "separator", "max", "include", "exclude", "debug", "lang", "force", "sort", "timespan" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                }

                // A listing made only of digits, commas and '/' selects blocks by position.
                // Anything else is read as quoted text rules.
                bool NotList = false;
                foreach (char c in blockListing.Replace(",", "").Replace("/", "").ToCharArray())
                {
                    if (!char.IsNumber(c))
                    {
                        NotList = true;
                        break;
                    }
                }
                if (!NotList)
                {
                    int pattern = 0;
                    // "/N" repeats the listed positions every N blocks.
                    if (blockListing.Contains("/"))
                    {
                        pattern = int.Parse(blockListing.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries)[1]);
                        blockListing = blockListing.Substring(0, blockListing.IndexOf("/"));
                    }
                    string[] blist = blockListing.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    int[] roll = new int[blist.Length];
                    if (pattern != 0)
                    {
                        roll = new int[blocks.Length];
                    }
                    int increment = 0;
                    int rollOff = 0;
                    int idx = 0;
                    int rollCheck;
                    // For "1,3/5" with 12 blocks and no header, the loop yields positions 1, 3, 6,
                    // 8 and 11, then stops at 13. Without a period, rollOff runs past the list
                    // length to end the loop. The list is cut off at the first position that is
                    // not below blocks.Length.
                    do
                    {
                        rollCheck = int.Parse(blist[rollOff]) + (increment * pattern);
                        if (rollCheck < blocks.Length)
                        { //avoid index out of bounds
                            rollOff++;
                            if (rollOff == blist.Length)
                            {
                                if (pattern != 0)
                                {
                                    rollOff = 0;
                                    increment++;
                                }
                                else
                                {
                                    rollOff++;
                                }
                            }
                            idx++;
                            roll[idx - 1] = rollCheck;
                        }
                    }
                    while (rollCheck < blocks.Length & rollOff <= blist.Length);

                    // reconstruct array without empty
                    int[] roll2 = new int[idx];
                    for (int i = 0; i < roll2.Length; ++i)
                    {
                        roll2[i] = roll[i];
                    }
                    // Excludeblock selects the complement of the listed positions. For 6 blocks
                    // with no header and "2,4", the result is 1, 3, 5, 6. It then reuses the
                    // include path to build the output.
                    if (IsApplied2)
                    {
                        roll = new int[blocks.Length - aStartOverride - idx];
                        rollCheck = 1;
                        for (int i = 0; i < roll.Length; i++)
                        {
                            while (roll2.Contains(rollCheck))
                            {
                                rollCheck++;
                            }
                            roll[i] = rollCheck;
                            rollCheck++;
                        }
                        roll2 = roll;
                        IsApplied = true;
                    }

                    if (IsApplied)
                    {
                        //Get First String
                        output = new string[roll2.Length + aStartOverride];
                        for (int i = 0; i < roll2.Length; ++i)
                        {
                            // Positions are 1-based and shifted by aStartOverride, so with a
                            // header, position 1 maps to blocks[1].
                            output[i + aStartOverride] = blocks[roll2[i] - 1 + aStartOverride];
                        }
                        if (aStartOverride == 1)
                        {
                            output[0] = blocks[0];
                        }
                    }
                }
                else
                {
                    if (blockListing.StartsWith("\"")) { blockListing = blockListing.Substring(1); }
                    if (blockListing.EndsWith("\""))
                    {
                        blockListing = blockListing.Substring(0, blockListing.Length - 1);
                    }
                    // Quoted rules are split on "", " " or "?" separators. A rule containing & or
                    // ^ becomes an AND list, and each such rule replaces the previous one. All
                    // other rules are joined with '|' as alternatives.
                    string[] incrulestmp = null, excrulestemp = null;
                    string include = null, exclude;
                    string[] sep = { "\"\"", "\" \"", "\"?\"" };
                    string[] sep2 = { "\"&\"", "\" & \"", "\"^\"" };
                    string[] rules = blockListing.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string rule in rules)
                    {
                        if (rule.Contains("&") || rule.Contains("^"))
                        {
                            excrulestemp = rule.Split(sep2, StringSplitOptions.RemoveEmptyEntries);

                        }
                        else
                        {
                            if (include == null)
                            {
                                include = rule;
                            }
                            else
                            {
                                include += "|" + rule;
                            }
                        }
                    }
                    string[] sepon = { "|" };
                    if (include != null) { incrulestmp = include.Split(sepon, StringSplitOptions.RemoveEmptyEntries); }
                    if (incrulestmp != null)
                    {
                        for (int i = 0; i < incrulestmp.Length; i++)
                        {
                            // The escape markers are turned back into their characters only now,
                            // after all splitting is done.
                            incrulestmp[i] = incrulestmp[i].Replace("!?double!?", "\"").Replace("!?single!?", "'").Replace("!?curver!?", ")").Replace("!?curll!?", "{").Replace("!??!", "|");
                        }
                    }
                    if (excrulestemp != null)
                    {
                        for (int i = 0; i < excrulestemp.Length; i++)
                        {
                            excrulestemp[i] = excrulestemp[i].Replace("!?double!?", "\"").Replace("!?single!?", "'").Replace("!?curver!?", ")").Replace("!?curll!?", "{").Replace("!??!", "|");
                        }
                    }
                    // ok, lets filter!
                    include = "";
                    exclude = "";
                    //Get First String
                    if (aStartOverride == 1)
                    {
                        // With a header, both result strings start with blocks[0], so the header
                        // stays first in either output.
                        include = blocks[0];
                        exclude = blocks[0];
                    }
                    // A block is included if it contains any include rule, or, failing that, if it
                    // contains every AND rule. Each block not included is appended to exclude
                    // instead. Matching goes through Utils.Match in "contains" mode.
                    for (int i = aStartOverride; i < blocks.Length; i++)
                    {
                        bool OK = false, added = false;
                        if (incrulestmp != null)
                        {
                            foreach (string rule in incrulestmp)
                            {
                                if (Utils.Match(blocks[i], rule, "contains"))
                                {
                                    include += "|" + blocks[i];
                                    added = true;
                                    OK = true;
                                    if (added) { break; }
                                }
                            }
                        }
                        if (!added && excrulestemp != null)
                        {
                            bool contains = true;
                            foreach (string rule in excrulestemp)
                            {
                                if (!Utils.Match(blocks[i], rule, "contains"))
                                {
                                    contains = false;
                                }
                            }
                            if (contains)
                            {
                                OK = true;
                                include += "|" + blocks[i];
                            }
                        }

                        if (!OK)
                        {
                            exclude += "|" + blocks[i];
                        }
                    }

                    // now deal with include options
                    if (IsApplied) { output = include.Split(sepon, StringSplitOptions.None); }
                    // When both keywords are present, the exclude result wins because it is
                    // assigned second. Without a header, the joined string begins with '|', so
                    // output[0] is an empty string.
                    if (IsApplied2) { output = exclude.Split(sepon, StringSplitOptions.None); }
                }
            }
            else
            {
                // With no block keyword, the input array itself is returned.
                output = blocks;
            }
            return output;
        }

        #endregion
        #region block: get regex.match
        /// <summary>
        /// Collects the captures of all match groups, with optional debug output.
        /// </summary>
        /// <param name="aMatches">the matches to check</param>
        /// <param name="aSrc">the regex string</param>
        /// <param name="aDebug"></param>
        /// <returns></returns>
        private static Dictionary<int, Capture> CollectCaptures(MatchCollection aMatches, string aSrc, bool aDebug, bool aPreloadFiltered = false)
        {
            // Keys run from 0 without gaps, in order of match, then group, then capture, so
            // callers can index the results 0..Count-1.
            Dictionary<int, Capture> retVal = new Dictionary<int, Capture>();

            int iCount = 0;
            bool firstrun = false;
            if (aMatches.Count != 0)
            {
                foreach (Match m in aMatches)
                {
                    GroupCollection groupCollection = m.Groups;
                    int startIndex = 1;
                    // A regex without parentheses has only group 0, so the whole match is taken.
                    // Otherwise group 0 is skipped and only parenthesised groups count. For
                    // example, "<b>(.*?)</b>" over two bold items gives keys 0 and 1 holding the
                    // inner texts.
                    if (groupCollection.Count == 1)
                    {
                        startIndex = 0;
                        if (aDebug && !firstrun)
                        {
                            Log.LogLine(Log.Lvl.high, "!! No match group definition () in :" + aSrc, true, Log.OutputType.both);
                            Log.LogLine(Log.Lvl.high, "Found " + aMatches.Count.ToString() + " top level un-grouped match(es):", true, Log.OutputType.both);
                            firstrun = true;
                        }
                    }
                    else
                    {
                        if (aDebug && !firstrun)
                        {
                            Log.LogLine(Log.Lvl.high, "Found " + aMatches.Count.ToString() + " match(es):", true, Log.OutputType.both);
                            firstrun = true;
                        }
                    }
                    for (int j = startIndex; j < groupCollection.Count; j++)
                    {
                        // Every capture of a repeated group is added as its own entry, not just
                        // the group's last value.
                        foreach (Capture c in groupCollection[j].Captures)
                        {

                            if (aDebug)
                            {
                                Log.LogLine(Log.Lvl.high, c.Value, true, Log.OutputType.both);
                            }
                            retVal.Add(iCount, c);
                            iCount = iCount + 1;
                        }

                    }
                }
            }
            else { if (aDebug && !firstrun) { Log.LogLine(Log.Lvl.high, "!! No match found !!", true, Log.OutputType.both); } }

            return retVal;
        }
        #endregion

        /// <summary>
        /// Create the ScrubString.
        /// </summary>
        /// <param name="aHtml">The html body.</param>
        /// <param name="aScrubString">The scrub string to apply.</param>
        /// <param name="aDebug">True when called for an element; enables element debugging.</param>
        /// <returns></returns>
        public StringBuilder ComposeScrubString(string aHtml, string[] aScrubString, bool aDebug)
        {
            StringBuilder retVal = new StringBuilder("");

            // A valid scrub string has at least five parts: a type part, an empty part, a
            // non-empty regex, and two more empty parts. Anything else throws
            // InvalidSiteIniSyntaxException, with the parts echoed as {a|b|...}.
            if (aScrubString.Length < 5 || aScrubString[2] == "" || aScrubString[1] != "" || aScrubString[3] != "" || aScrubString[4] != "")
            {
                var messages = new LogMessageList();
                messages.LogLine(Log.Lvl.error, @"Incorrect Regex Scrubstring ending with :");
                string aScrub = "{";
                foreach (string s in aScrubString)
                {
                    aScrub += s + "|";
                };
                messages.LogLine(Log.Lvl.error, @"...." + aScrub.Substring(0, aScrub.LastIndexOf("|")) + "}");
                throw new InvalidSiteIniSyntaxException(messages);
            }

            string type = "";
            if (aScrubString.Length > 0)
            {
                // In the type part, 'index_variable_element' and each 'global_<property>'
                // placeholder are replaced from the channel being updated. A null Globals property
                // value makes ToString throw here.
                type = aScrubString[0].Replace("'index_variable_element'", this.ChannelToUpdate.VariableElement);
                foreach (var prop in typeof(ExtraStringInfo).GetProperties())
                {
                    type = type.Replace("'global_" + prop.Name + "'", prop.GetValue(this.ChannelToUpdate.Globals, null).ToString());
                }

                //replace the MDB string
                if (LocalDbRebuilder.currentMatch != null)
                {
                    // The 'mdb_' placeholders are replaced only while LocalDbRebuilder has a
                    // current match.
                    type = type.Replace("'mdb_variable_element'", LocalDbRebuilder.currentMatch.Mdb.variable_element);
                    foreach (var prop in typeof(IEpisodeInfo<string>).GetProperties())
                    {
                        type = type.Replace("'mdb_" + prop.Name + "'", prop.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString());
                    }
                }
            }
            bool debug = false;
            // The word "debug" anywhere in the type part turns on logging for this scrub, unless
            // output is silent.
            if (type.Contains("debug")) { debug = true; }
            if (debug && !this.Silent)
            {
                if (aDebug)
                {
                    // For an element call, debugEnabled stays on after this method returns. It
                    // then makes CollectCaptures verbose here and affects the production date step
                    // in LoadIndex.
                    this.debugEnabled = true;
                    Log.LogLine(Log.Lvl.high, "Debugging information SiteIni", true, Log.OutputType.both);
                    Log.LogLine(Log.Lvl.high, "Element:  " + this.ElementName.ToUpper(), true, Log.OutputType.both);
                }
                else
                {
                    Log.LogLine(Log.Lvl.high, "Start Scrub inside string composer", true, Log.OutputType.both);
                }
                Log.LogLine(Log.Lvl.high, "html source written to : " + this.htmlSourcePath, true, Log.OutputType.both);
                if (this.htmlSourcePath != null)
                {
                    // The HTML dump replaces any earlier file at htmlSourcePath and is written
                    // with the first entry of fileEncodings.
                    File.Delete(this.htmlSourcePath);
                    using (StreamWriter htmlFile = new StreamWriter(this.htmlSourcePath, true, fileEncodings[0])) { htmlFile.Write(aHtml); }
                }

                Log.LogLine(Log.Lvl.high, "scrub strings:", true, Log.OutputType.both);
                Log.LogLine(Log.Lvl.high, "     type & arguments : " + type, true, Log.OutputType.both);
                Log.LogLine(Log.Lvl.high, "     regex_expression : " + aScrubString[2], true, Log.OutputType.both);
            }

            string screg = aScrubString[2];
            // The regex gets the same placeholder expansion as the type part, after the "!??!"
            // markers are turned back into '|'.
            screg = screg.Replace("!??!", "|");
            screg = screg.Replace("'index_variable_element'", this.ChannelToUpdate.VariableElement);
            foreach (var prop in typeof(ExtraStringInfo).GetProperties())
            {
                screg = screg.Replace("'global_" + prop.Name + "'", prop.GetValue(this.ChannelToUpdate.Globals, null).ToString());
            }
            if (LocalDbRebuilder.currentMatch != null)
            {
                screg = screg.Replace("'mdb_variable_element'", LocalDbRebuilder.currentMatch.Mdb.variable_element);
                foreach (var prop in typeof(IEpisodeInfo<string>).GetProperties())
                {
                    screg = screg.Replace("'mdb_" + prop.Name + "'", prop.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString());
                }
            }
            if (screg != aScrubString[2])
            {
                if (debug && !this.Silent)
                {
                    Log.LogLine(Log.Lvl.high, "     expanded to      : " + screg, true, Log.OutputType.both);
                }
            }

            // Singleline lets '.' match line breaks, so a pattern can span lines of the HTML.
            Regex Evaluator = new Regex(screg, RegexOptions.Singleline);
            Dictionary<int, Capture> sl = CollectCaptures(Evaluator.Matches(aHtml), screg, this.debugEnabled);
            // Each capture is added with a leading '|', and the first '|' is removed at the end.
            // For example, captures "News" and "Sport" give "News|Sport", and no captures give an
            // empty builder.
            for (int i = 0; i < sl.Count; i++) { retVal.Append('|').Append(sl[i].Value); }

            if (sl.Count != 0)
            {
                if (debug && !this.Silent)
                {
                    // The leading '|' is skipped before splitting, so the logged list has no empty
                    // first item.
                    string[] items = retVal.ToString().Substring(1).Split('|');
                    Log.LogLine(Log.Lvl.high, "Element Value(s) :", true, Log.OutputType.both);

                    foreach (string aget in items)
                    {
                        Log.LogLine(Log.Lvl.high, "----------begin--element----------\n" + aget, true, Log.OutputType.both);
                        Log.LogLine(Log.Lvl.high, "----------end----element----------", true, Log.OutputType.both);
                    }
                }
            }

            if (retVal.Length > 0 && retVal[0] == '|') { retVal.Remove(0, 1); }
            return retVal;
        }
    }
}
