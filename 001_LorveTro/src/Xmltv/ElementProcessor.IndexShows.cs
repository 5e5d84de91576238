/*
 * Turns a channel's index page into per-show fragments and fills index-level fields on this
 * partial ElementProcessor, plus helpers that convert numeric or text time values. SplitIndexShows
 * extracts '|'-separated show lists for each index_showsplit instruction. When there is more than
 * one section, MergeIndexSections parses start times with ParseStartTime, estimates per-section
 * day offsets with ComputeSectionOffsets and interleaves the sections. A single section can
 * instead be reordered by SortStartTimes. The Apply* and Process* methods fill shared fields such
 * as indexData, globalData and ChannelToUpdate, then filter site operations by scope with
 * CombineSelections and pass them to RunScript. ElementName, pageSource, currentSource, IndexScrub
 * and accumulatedShows are instance state that these methods set before extraction or script steps
 * run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;
using WGconsole;

namespace Xmltv
{
    /// <summary>
    /// Handles everything needed and concerning updating EPG-data.
    /// </summary>
    internal partial class ElementProcessor
    {
        #region utility functions
        /// <summary>
        /// utility function to convert an unparsed celldata (1st parameter), converting it according to instructions (2nd parameter) that can be found as a string[] inside source element tags.
        /// Available instructions: date, time, and timespan, time and timespan are converted to type DateTime,
        /// date is then converted in one of several formats (VBA, UNIX, Java, Ticks and regular format). Unparsed data returned in unchanged.
        /// </summary>
        /// <param name="value">cell value to convert</param>
        /// <param name="conversion">conversioncommand: date, time, timespan, hh:mm, hours or days</param>
        /// <returns>converted string</returns>
        public string FormatTimeValue(double value, string conversion, string formatPattern)
        {
            // Stays empty when a "timespan" conversion gets a pattern other than "days" or
            // "hours", so callers receive "" in that case.
            var formatted = "";
            bool utc = false, minutes = false;
            //Remove zone info, this gets appended to the string afterwards.
            if (conversion.StartsWith("utc"))
            {
                // A leading "utc" only marks the result for the utcOffset shift further down;
                // "utctime" continues as "time".
                conversion = conversion.Remove(0, 3);
                utc = true;
            }
            if (conversion.Contains("/minutes"))
            {
                // "/minutes" tells the timespan branch that the value counts minutes rather than
                // days or hours; "timespan/minutes" continues as "timespan".
                conversion = conversion.Replace("/minutes", "");
                minutes = true;
            }
            if (formatPattern.StartsWith("\"") && formatPattern.EndsWith("\""))
            {
                // A quoted pattern loses its quotes and the "!?space!?" marker becomes a real
                // space, so "\"yyyy!?space!?HH\"" becomes "yyyy HH".
                formatPattern = formatPattern.Trim('"').Replace("!?space!?", " ");
            }

            switch (conversion)
            {
                //Process s, output ToString(k)
                case "time":
                case "date":
                    {
                        // Default result, kept when the value falls in none of the ranges below
                        // (for example 500, or any value between 100000 and 1000000000), which the
                        // warning check at the end looks for.
                        DateTime dt = DateTime.Parse("1900/01/01 00:00");

                        // Values under 100, including zero and negatives, are read as hours of the
                        // day.
                        if (value < 100)
                        {
                            //Time (value < 100)
                            if (value >= 24)
                            {
                                // Whole days are dropped, so 49.5 becomes 1.5.
                                while (value >= 24)
                                {
                                    value -= 24;
                                }
                            }

                            // Hours become ticks at 10,000,000 per second: 1.5 gives
                            // 54,000,000,000 ticks, which is 1:30:00.
                            long ticks = Convert.ToInt64(value * 60 * 60 * 10000000);
                            TimeSpan ts = new TimeSpan(ticks);
                            //Remove excess time on the time and add a minute to 'round' to full minutes
                            if (ts.Seconds < 30)
                            {
                                // Under 30 seconds rounds down to the minute: 1:29:20 becomes
                                // 1:29:00.
                                ts = ts.Add(-(new TimeSpan(0, 0, ts.Seconds)));
                            }
                            else
                            {
                                // From 30 seconds up it rounds to the next minute: 1:29:40 becomes
                                // 1:30:00.
                                ts = ts.Add(new TimeSpan(0, 0, 60 - ts.Seconds));
                            }

                            // The day comes from current UTC minus the channel's offset, so near
                            // midnight the shift can select the previous or next date.
                            DateTime sn = DateTime.UtcNow;
                            sn = sn.Add(-channel.ScrubStrings.Offset);
                            sn = sn.Date;
                            // Today's date at midnight plus the rounded time of day.
                            dt = sn.Add(ts);
                        }
                        else if (value < 100000 && value > 15000)
                        {
                            //Excel Date (value > 15000 && value < 100000
                            var excelEpoch = DateTime.Parse("1900/01/01 00:00");
                            // Serial day count from 1900-01-01 less two days; a serial of 15001
                            // gives 1900-01-01 plus 14999 days.
                            dt = excelEpoch.AddDays(value - 2);
                        }
                        else if (value < 2000000000 && value > 1000000000)
                        {
                            //Unix Date (1000000000 < Value < 2000000000)
                            value *= 10000000;
                            // Seconds are scaled to ticks and 621355968000000000, the .NET tick
                            // count of 1970-01-01, is added; FromBinary with no kind bits yields
                            // an unspecified-kind DateTime.
                            value += 621355968000000000;
                            dt = DateTime.FromBinary(Convert.ToInt64(value));
                        }
                        else if (value < 2000000000000 && value > 1000000000000)
                        {
                            //Java Date (1000000000000 < Value < 2000000000000)
                            value *= 10000;
                            // Same as the Unix branch, but milliseconds scale by 10,000 to reach
                            // ticks.
                            value += 621355968000000000;
                            dt = DateTime.FromBinary(Convert.ToInt64(value));
                        }
                        else if (value > 599266080000000000)
                        {
                            //Special Ticks date (Value > 599266080000000000, .NET DateTime.Tick count for 2010-01-01)
                            dt = DateTime.FromBinary(Convert.ToInt64(value));
                        }

                        // Only a "time" result gets the utcOffset shift; a "date" result is left
                        // unshifted even with the utc prefix.
                        if ((conversion == "time") & (utc))
                        {
                            dt = dt.Add(utcOffset);
                        }
                        // Invariant culture keeps separators and month names the same whatever the
                        // machine's locale.
                        formatted = dt.ToString(formatPattern, CultureInfo.InvariantCulture);
                        if ((conversion == "date") & ((formatPattern == "vba") || (formatPattern == "unix") || (formatPattern == "java") || (formatPattern == "ticks")))
                        {
                            // For these four epoch-style patterns, the FormatEpoch result replaces
                            // the text produced just above.
                            formatted = FormatEpoch(dt, formatPattern);
                        }
                    }
                    break;
                case "timespan":
                    if (formatPattern == "days")
                    {
                        double result;
                        if (minutes)
                        {
                            // Minutes to ticks: 600,000,000 ticks are 60 seconds.
                            result = 600000000.0 * value; // 1 minute to ticks
                        }
                        else
                        {
                            // Days to ticks: 864,000,000,000 ticks are 24 hours.
                            result = 864000000000.0 * value; // 1 day to ticks
                        }
                        TimeSpan ts = new TimeSpan((long)result);
                        // Output has the form days:hours:minutes:0; 1.5 days gives "1:12:0:0", and
                        // with /minutes, 90 gives "0:1:30:0".
                        formatted = ts.Days + ":" + ts.Hours + ":" + ts.Minutes + ":0";
                    }
                    if (formatPattern == "hours")
                    {
                        double result;
                        if (minutes)
                        {
                            result = 600000000.0 * value; // 1 minute to ticks
                        }
                        else
                        {
                            // Hours to ticks: 36,000,000,000 ticks are 60 minutes.
                            result = 36000000000.0 * value; // 1 hour to ticks
                        }
                        TimeSpan ts = new TimeSpan((long)result);
                        // Same output shape as the days case; 2.25 hours gives "0:2:15:0".
                        formatted = ts.Days + ":" + ts.Hours + ":" + ts.Minutes + ":0";
                    }
                    break;
                default:

                    {
                        // should be numeric
                        Int64 rounded = Int64.Parse(value.ToString("F0"));
                        // A pattern containing "D" must format an integer, so the value is rounded
                        // first; with "D3", 7.6 becomes 8 and then "008".
                        if (conversion.Contains("D")) // decimals/rounded
                        {
                            formatted = rounded.ToString(conversion);
                        }
                        else // round number
                        {
                            // Any other numeric pattern formats the double as is; with "0.00", 7.5
                            // gives "7.50".
                            formatted = value.ToString(conversion);
                        }
                    }
                    break;
            }

            // The warning fires only when the format pattern renders the default date exactly as
            // "1900/01/01 00:00".
            if (formatted.ToString() == "1900/01/01 00:00")
                Log.LogLine(Log.Lvl.WARNING, "Result of datetime calculation " + formatted.ToString() + " might be wrong!");
            return formatted;
        }

        /// <summary>
        /// Overload to convert a cell element value read to a well-formed timespan value
        /// </summary>
        /// <param name="timeSpanText"></param>
        /// <param name="formatPattern"></param>
        /// <returns>well-formed timespan</returns>
        private TimeSpan ParseTimeSpan(string timeSpanText, string formatPattern)
        {
            // Reads "days" text as dd:hh[:mm] and "hours" text as hh:mm; any other pattern, or the
            // Format_Timespan_New flag on the channel's scrub strings, gives a zero span.
            TimeSpan ts = new TimeSpan(0);
            if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
            {
                return ts;
            }
            // Minutes default to zero, so a days value without a third part such as "1:02" still
            // builds 1 day 2 hours.
            int d, h, m = 0;
            string[] parts = timeSpanText.Split(':');
            if (formatPattern == "days")
            {
                // format: dd:hh:mm
                d = int.Parse(parts[0]);
                // A days value needs at least two parts; "1:02:30" gives 1 day, 2 hours and 30
                // minutes.
                h = int.Parse(parts[1]);
                if (parts.Length == 3)
                {
                    m = int.Parse(parts[2]);
                }
                ts = new TimeSpan(d, h, m, 0);
            }
            else if (formatPattern == "hours") // format: hh:mm
            {
                h = int.Parse(parts[0]);
                m = int.Parse(parts[1]);
                // "2:15" gives 2 hours 15 minutes.
                ts = new TimeSpan(h, m, 0);
            }
            return ts;
        }

        /// <summary>
        /// Overload to convert a cell element value read to a well-formed timespan value
        /// </summary>
        /// <param name="timeSpanText"></param>
        /// <param name="formatPattern"></param>
        /// <returns>well-formed timespan</returns>
        private TimeSpan ParseTimeSpanText(string timeSpanText, string formatPattern)
        {
            // Tries three text shapes in order: colon-separated, decimal, then a bare integer
            // count of minutes; text that matches none gives a zero span.
            int d = 0, h = 0, m = 0;

            TimeSpan ts = new TimeSpan(0);
            // Accepts "hh:mm" or "dd:hh:mm" with an optional leading minus, so "-1:30" and
            // "2:05:10" match but "1:30 h" does not.
            var regex = @"^-?\d+:\d+(:\d+)?$"; // hh:mm or dd:hh:mm
            if (Regex.IsMatch(timeSpanText, regex))
            {
                var timespanSplit = timeSpanText.Split(':');
                // Two parts are hours and minutes; three parts are days, hours and minutes.
                if (timespanSplit.Length == 2)
                {
                    h = int.Parse(timespanSplit[0]);
                    m = int.Parse(timespanSplit[1]);
                }
                else if (timespanSplit.Length == 3)
                {
                    d = int.Parse(timespanSplit[0]);
                    h = int.Parse(timespanSplit[1]);
                    m = int.Parse(timespanSplit[2]);
                }

                // fit TimeSpan c'tor limitations
                if ((m != 0) && (h < 0))
                {
                    // The TimeSpan constructor adds the components, so -1 hours plus 30 minutes
                    // would give -0:30; lowering the hour to -2 gives -2h + 30m = -1:30, which is
                    // what "-1:30" reads as.
                    h--;
                }                
                ts = new TimeSpan(d, h, m, 0);

                return ts;
            }

            // Matches digits followed by a dot, or a comma followed by digits, so a decimal such
            // as "1.5" or "1,5" lands here.
            regex = @"\d+\.|,\d+"; //Dot or Comma inclusive Regex 
            if (Regex.IsMatch(timeSpanText, regex))
            {
                // Round trip through FormatTimeValue: "1.5" with pattern "hours" becomes
                // "0:1:30:0", which TimeSpan.Parse reads as 1 hour 30 minutes.
                return TimeSpan.Parse(FormatTimeValue(Utils.ConvertToDouble(timeSpanText), "timespan", formatPattern));
            }

            regex = @"\A\d+$"; //Nummeric - Non-inclusive Regex
            if (Regex.IsMatch(timeSpanText, regex))
            {
                // A plain integer counts minutes, whatever the pattern; "90" gives "0:1:30:0" and
                // thus 1 hour 30 minutes.
                return TimeSpan.Parse(FormatTimeValue(Utils.ConvertToDouble(timeSpanText), "timespan/minutes", "days"));
            }
            return ts;
        }

        /// <summary>
        /// Overload to process index values 
        /// </summary>
        /// <param name="indexPage">value string (probably html page)</param>
        /// <param name="siteIni">list of index parsing instructions</param>
        /// <returns>array of individual AND scope related (show) starttimes</returns>
        public string[] SplitIndexShows(string indexPage, SiteIniConfig siteIni)
        {
            // Recorded in the shared ElementName field so later steps see which element is being
            // processed.
            ElementName = "index_showsplit";
            string[] bsSorted = null;
            char[] splitter = { '|' };

            // Both maps use the index_showsplit instruction key, so each section keeps its number
            // through merging.
            var lineSplit = new Dictionary<int, string>();
            var sdArray = new Dictionary<int, string[]>();

            if (siteIni.IndexShowSplit != null)
            {
                //Parse show starts from strings specified in index_showsplit commands
                foreach (var i in siteIni.IndexShowSplit.Keys)
                {
                    //cleaning
                    GC.Collect();

                    // ComposeString applies that instruction's steps to the page and returns the
                    // shows joined by '|'.
                    lineSplit[i] = ComposeString(indexPage, siteIni.IndexShowSplit[i], true);
                    // Empty '|'-separated pieces are dropped, so "a||b|" yields two shows.
                    if (lineSplit[i] != "")
                        sdArray[i] = lineSplit[i].Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                    else
                    {
                        // no shows found for this site, log this and mark the site
                        Log.Enable = Grabber.Config.Logging;
                        // No shows for this instruction: the key gets no section, and the site's
                        // summary is marked with NoShows = 1.
                        Log.LogLine(Log.Lvl.ERROR, "no shows in indexpage!");
                        Grabber.Totals.SiteIniSummaries[ChannelToUpdate.Channel.Site].NoShows = 1;
                    }
                }
                // Two or more sections are interleaved by start time in MergeIndexSections.
                if (sdArray.Keys.Count > 1)
                {
                    bsSorted = MergeIndexSections(sdArray, siteIni);
                }
                else if (sdArray.Keys.Count == 1)
                {
                    // A single section is used in its page order unless its instruction asks for
                    // sorting.
                    var onlyKey = new List<int>(sdArray.Keys)[0];
                    bsSorted = sdArray[onlyKey];
                    if (siteIni.IndexShowSplit[onlyKey][0].Contains("sort"))
                    {
                        // SortStartTimes empties the entries of this section array in place as it
                        // takes them, so bsSorted is its new array.
                        bsSorted = SortStartTimes(bsSorted, siteIni.IndexShowSplit[onlyKey][0], siteIni.IndexStart, debugEnabled);
                    }
                }
            }
            // now resort after fetching both indexpage and indexshowsplit_operations results , if so requested
            if (siteIni.Operations.Count > 0)
            {
                // Only operations scoped to "splitindex", or with no scope, are run on the show
                // list.
                var eleops = CombineSelections("splitindex", siteIni.Operations);
                if (bsSorted != null)
                {
                    // add sorted list of entries
                    StringBuilder sb = new StringBuilder(accumulatedShows);

                    // Shows are appended to the shared accumulatedShows text, each followed by
                    // '|', so the script sees a joined list it can edit.
                    foreach (string show in bsSorted)
                    {
                        sb.Append(show);
                        sb.Append('|');
                    }
                    accumulatedShows = sb.ToString();
                }
                RunScript(eleops, "splitindex", false);
                // The script's result is split again; without operations, the merged or sorted
                // array returns unchanged, and it is null when IndexShowSplit is null.
                bsSorted = accumulatedShows.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            }
            return bsSorted;
        }

        /// <summary>
        /// remove all calculations that would parse the indexpage for possibly different scopes and its elements
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="operations"></param>
        /// <returns></returns>
        public Dictionary<int, string> CombineSelections(string scope, Dictionary<int, string> operations)
        {
            // Output keys are renumbered from 0 in input order, so RunScript sees a dense
            // sequence.
            var lineSplitScope = new Dictionary<int, string>();
            var idx = 0;
            // Reads operations[0] to operations[Count-1], so the keys must run 0 to n-1 without
            // gaps.
            for (var i = 0; i < operations.Keys.Count; i++)
            {
                var operation = operations[i];
                if (operation.Contains("scope="))
                {
                    // Padding ")" lets the scope name end at a space: "...(scope=urlindex)"
                    // becomes "...(scope=urlindex )", and the substring is "scope=urlindex".
                    var scopeText = operation.Replace(")", " )");
                    var scopeStart = scopeText.IndexOf("scope=");
                    scopeText = scopeText.Substring(scopeStart, scopeText.IndexOf(" ", scopeStart) - scopeStart);
                    var scopeParts = scopeText.Split('=');
                    var scopeName = scopeParts[1];
                    if (scopeName == scope)
                    {
                        // The scope marker is removed before the operation is passed on, so the
                        // script does not see it again.
                        lineSplitScope.Add(idx, operation.Replace("scope=" + scope, ""));
                        idx++;
                    }
                }
                else
                {
                    // no scope, must be indexpage related range command
                    if (!operation.StartsWith("scope.range"))
                    {
                        // Operations with no scope are kept for every scope, except those starting
                        // with "scope.range".
                        lineSplitScope.Add(idx, operation);
                        idx++;
                    }
                }
            }
            return lineSplitScope;
        }

        /// <summary>
        /// Tries a "next day" threshold from 0 to 23.5 hours in half-hour steps and keeps the trial
        /// whose summed section spans are smallest and at most 3 days. It returns each section's
        /// adjusted span under its key, plus the winning threshold under key Count; all results are
        /// zero when the best total exceeds 36 hours.
        /// </summary>
        private Dictionary<int, TimeSpan> ComputeSectionOffsets(Dictionary<int, DateTime[]> sdArray)
        {
            Dictionary<int, TimeSpan> arOffsets = new Dictionary<int, TimeSpan>(); // to save best match offsets for each ini split
            var arSpans = new TimeSpan[sdArray.Count];
            DateTime olddt;
            // The ±14 days window only seeds the min/max search, so every start time near the
            // present replaces it on first compare.
            var earliest = DateTime.Now.AddDays(14);
            var latest = DateTime.Now.AddDays(-14);
            DateTime startutc;
            var ts = TimeSpan.FromDays(1);
            TimeSpan overlap, tTotalSpan;
            // Starting bound: a trial is accepted only if its total span is at most 3 days, then
            // the bound shrinks to each accepted total.
            var tMaximum = TimeSpan.FromDays(3);
            // Half-hour steps give 48 trials before xOffset reaches one day.
            var tSlide = TimeSpan.FromHours(0.5);
            var xOffset = TimeSpan.FromDays(0);
            bool bySequence;
            do
            {

                tTotalSpan = TimeSpan.FromDays(0);
                overlap = TimeSpan.FromDays(1);
                foreach (int key in sdArray.Keys)
                {
                    //Startupcheck
                    olddt = sdArray[key][0];

                    foreach (var dt in sdArray[key])
                    {

                        startutc = dt;
                        // A start time more than xOffset earlier than the previous one is read as
                        // the next day; olddt then holds the moved time, so later entries are
                        // compared against it.
                        if ((olddt - startutc) > xOffset)
                        {
                            startutc += new TimeSpan(24, 0, 0);
                        }
                        // biggest timestamp
                        if (startutc > latest)
                        {
                            latest = startutc;
                        }
                        // lowest timestamp
                        if (startutc < earliest)
                        {
                            earliest = startutc;
                        }
                        olddt = startutc;
                    }

                    // resulting span for the source range
                    arSpans[key] = latest - earliest;
                    // reinitialize for next round
                    earliest = DateTime.Now.AddDays(14);
                    latest = DateTime.Now.AddDays(-14);
                    // overlap starts at one day and loses each span; two sections of 10h and 12h
                    // leave 2h, and spans over a day make it negative.
                    overlap -= arSpans[key];
                    tTotalSpan += arSpans[key];
                }
                // find minimum overall spansize after applying current offset, but not smaller than the old span
                if (tTotalSpan <= tMaximum)
                {
                    foreach (var key in sdArray.Keys)
                    {
                        // Keys 0 to Count-1 receive the section spans of the best trial found so
                        // far.
                        arOffsets[key] = arSpans[key]; // remember offset, where range length is minimum
                    }
                    // The extra key Count holds the winning threshold, which MergeIndexSections
                    // reads as its backward-jump limit.
                    arOffsets[sdArray.Keys.Count] = xOffset; // and for merged shows list too
                    tMaximum = tTotalSpan; //new maximum found
                    ts = overlap; //save the smalles overlap found
                }
                // if we dont beat the 36hrs apart ranges test we also cannot get equal ot less than 24hrs apart 
                bySequence = tMaximum > TimeSpan.FromHours(36);
                // Advances the trial threshold; the loop stops before 24 hours.
                xOffset += tSlide; // start sliding through 24 hrs with given resolution/stepsize
                // aiming for best possible mix where the ranges have least overlap or even no overlap
            } while (xOffset < TimeSpan.FromDays(1));

            // When no trial got the total down to 36 hours, nothing is moved and every stored
            // value is zeroed.
            if (bySequence) // for worst case where there is no overlap possible or found, we dont move anything
            {
                // This loop also covers key Count, so the threshold entry is zeroed as well.
                for (var key = 0; key < arOffsets.Keys.Count; key++)
                {
                    arOffsets[key] = TimeSpan.FromHours(0);
                }
            }
            else
            {
                // to calc position of an entry inside a complete day we need to move them accordingly inside their sourcerange

                for (var key = 0; key < arOffsets.Keys.Count - 1; key++) // for all split ranges, not the merged pages
                {
                    // Each span grows by its share of the leftover day: spans 10h and 12h with
                    // total 22h and overlap 2h give the first one 10/22 × 2 ≈ 0.91h more; key
                    // Count is left out.
                    double corr = (arOffsets[key].TotalHours / tMaximum.TotalHours) * ts.TotalHours;
                    arOffsets[key] = arOffsets[key].Add(TimeSpan.FromHours(corr));
                }
            }
            return arOffsets;
        }

        /// <summary>
        /// Reads one show's start time; any text that is not two numeric parts returns the previous
        /// start time, so the sequence carries forward over unreadable entries.
        /// </summary>
        private DateTime ParseStartTime(string showText, DateTime previousStartTime, SiteIniConfig siteIni)
        {
            var dt = previousStartTime;
            var starttime = ComposeString(showText, siteIni.IndexStart, true);
            // Dots, commas and apostrophes all become colons, so "20.15", "20,15" and "20'15" all
            // turn into "20:15".
            starttime = starttime.Replace(".", ":").Replace(",", ":").Replace("'", ":");
            var instruction = true;

            char[] sep = { ':' };
            var resultSplit = starttime.Split(sep);
            if (resultSplit.Length == 2)
            {
                // Parsing goes ahead only for exactly two parts, both numeric once AM/PM is
                // stripped from the second; "8:30 PM" qualifies, "20:15:00" does not.
                instruction = !(double.TryParse(resultSplit[0].Trim(), out _) && double.TryParse(resultSplit[1].Replace("AM", "").Replace("PM", "").Trim(), out _));
            }

            if (!instruction)
            {
                // Convert.ToDateTime with time-only text gives today's date at that time, read
                // with the current culture.
                dt = Convert.ToDateTime(starttime, CultureInfo.CurrentCulture);
            }

            return dt;
        }

        /// <summary>
        /// Interleaves several show sections into one list in broadcast order, either guided by
        /// explicit separator= or timespan= parameters in the index_showsplit instructions or by
        /// the day offsets estimated from the parsed start times. It returns null when no shows
        /// exist or no usable time structure is found, and it sets the taken entries of sdArray to
        /// null as it goes.
        /// </summary>
        private string[] MergeIndexSections(Dictionary<int, string[]> sdArray, SiteIniConfig al)
        {
            string[] mergedShows = null;
            var totalNumber = 0;

            foreach (int i in sdArray.Keys)
            {
                // The merged array is sized to the total, so every show from every section gets
                // exactly one slot.
                totalNumber += sdArray[i].Length;
            }
            if (totalNumber != 0) // shows found
            {
                var idtArray = new Dictionary<int, DateTime[]>(); // now with date
                var referenceSort = new DateTime[totalNumber];
                DateTime[] dtArray2;
                bool head, fhead, debug;
                TimeSpan ts;
                Dictionary<int, TimeSpan> sectionOffsets;
                
                foreach (var key in sdArray.Keys)
                {
                    DateTime startutc;
                    // retrieve full date information for this split
                    startutc = new DateTime(0);

                    dtArray2 = new DateTime[sdArray[key].Length];

                    var idx = 0;
                    foreach (var s in sdArray[key])
                    {
                        // Each unreadable entry inherits the time of the entry before it.
                        dtArray2[idx] = ParseStartTime(s, startutc, al);
                        startutc = dtArray2[idx];
                        idx++;
                    }
                    idtArray[key] = dtArray2;
                }

                
                {
                    // fhead stays true only when every index_showsplit instruction has a timespan=
                    // parameter; one instruction without it turns explicit gap mode off.
                    fhead = true;
                    foreach (int i in al.IndexShowSplit.Keys)
                    {
                        if (!al.IndexShowSplit[i][0].Contains("timespan="))
                        {
                            fhead = false;
                        }
                    }

                    debug = false;
                    
                    {
                        ts = TimeSpan.FromHours(0);
                        
                        {
                            // The sum of all returned offsets is zero only when
                            // ComputeSectionOffsets found no usable structure or all spans came
                            // out zero.
                            sectionOffsets = ComputeSectionOffsets(idtArray);
                            foreach (int i in sectionOffsets.Keys)
                            {
                                ts = ts.Add(sectionOffsets[i]);
                            }
                            head = ts == TimeSpan.FromHours(0);
                            // Merging goes ahead when offsets were found or every section gave its
                            // own timespan=.
                            if (!head || fhead)
                            {
                                mergedShows = new string[totalNumber];
                                // Both arrays are indexed by instruction key, so keys must run 0
                                // to Count-1.
                                var splitsep = new string[al.IndexShowSplit.Keys.Count];
                                var diffTimes = new TimeSpan[al.IndexShowSplit.Keys.Count];
                                TimeSpan tmpDtDiff2 = TimeSpan.FromHours(0);

                                // check for parm itimespan, if given extract range from last parameter, ie itimespan=0.0555 (fraction of 24 hrs)
                                foreach (int i in al.IndexShowSplit.Keys)
                                {
                                    // Splitting an instruction on these markers leaves the
                                    // parameter's value as piece [1], with quotes then removed.
                                    string[] tmpParmSep = { "debug", "separator=", "timespan=", " ", ")" };
                                    if (al.IndexShowSplit[i][0].Contains("debug"))
                                    {
                                        debug = true;
                                    }

                                    if (al.IndexShowSplit[i][0].Contains("separator="))
                                    {
                                        // A separator makes the merge switch sections whenever the
                                        // next show's text contains it, in place of time-gap
                                        // logic.
                                        splitsep[i] = al.IndexShowSplit[i][0].Split(tmpParmSep, StringSplitOptions.None)[1].Replace("\"", "");
                                    }
                                    if (fhead)
                                    {
                                        // timespan= is read as hours, and the largest one becomes
                                        // the backward-jump limit for every section.
                                        diffTimes[i] = TimeSpan.FromHours(Utils.ConvertToDouble(al.IndexShowSplit[i][0].Split(tmpParmSep, StringSplitOptions.None)[1].Replace("\"", "")));
                                        if (diffTimes[i] > tmpDtDiff2)
                                        {
                                            tmpDtDiff2 = diffTimes[i];
                                        }
                                    }
                                    else
                                    {
                                        // Without explicit timespans, each section uses its
                                        // adjusted span from ComputeSectionOffsets.
                                        diffTimes[i] = sectionOffsets[i];
                                    }
                                }
                                TimeSpan tmpDtDiff = TimeSpan.FromHours(0);
                                if (tmpDtDiff2 != tmpDtDiff)
                                {
                                    tmpDtDiff = tmpDtDiff2;
                                }
                                else
                                {
                                    // calculate divider for list positions for default calculation
                                    tmpDtDiff = sectionOffsets[sectionOffsets.Keys.Count-1];
                                }

                                var reflist = 0;
                                var curr = 1;
                                var forced = 1;
                                var innertime = TimeSpan.FromDays(1);
                                var offset = TimeSpan.FromDays(0);
                                DateTime startutc;
                                bool forward;

                                forward = false;
                                // Section 0's first show always opens the merged list; nulling it
                                // marks it as taken.
                                mergedShows[0] = sdArray[0][0];
                                sdArray[0][0] = null;
                                {
                                    // Round-robin over sections until every show has a slot; curr
                                    // starts at 1 because section 0's first entry is already
                                    // taken.
                                    while (forced < totalNumber)
                                    {
                                        while (reflist < sdArray.Keys.Count)
                                        {
                                            if (sdArray[reflist].Length > 1)
                                            {
                                                // Skips entries already taken in an earlier pass;
                                                // the check is skipped for one-element sections.
                                                while (sdArray[reflist][curr] == null)
                                                {
                                                    curr++;
                                                    if (curr >= sdArray[reflist].Length)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            while (!forward && curr < sdArray[reflist].Length)
                                            {
                                                // The running offset holds the whole days added
                                                // after earlier midnight rollovers, and it carries
                                                // over into the following sections.
                                                startutc = idtArray[reflist][curr] + offset;
                                                mergedShows[forced] = sdArray[reflist][curr];
                                                referenceSort[forced] = startutc;
                                                // Nulling the taken entry is what lets the next pass
                                                // over this section resume after it.
                                                sdArray[reflist][curr] = null;
                                                curr++;
                                                forced++;
                                                if (curr < sdArray[reflist].Length)
                                                {
                                                    if (splitsep[reflist] == null)
                                                    {
                                                        // calculate innertime, ie var timediff
                                                        var inner = idtArray[reflist][curr] + offset;
                                                        // A backward jump larger than the limit counts as
                                                        // midnight: the next entry and every later one move
                                                        // a day ahead.
                                                        if (startutc - inner > tmpDtDiff)
                                                        {
                                                            inner += innertime;
                                                            offset += innertime;
                                                        }
                                                        // Any smaller backward step is treated as a next-day
                                                        // time for this comparison only.
                                                        if (inner - startutc < TimeSpan.Zero)
                                                        {
                                                            inner += innertime;
                                                        }
                                                        // A forward gap larger than one day minus the
                                                        // section's timespan means the next show belongs
                                                        // after shows from another section, so the walk
                                                        // moves to the next section.
                                                        if (inner - startutc > (innertime-diffTimes[reflist]))
                                                        {
                                                            forward = true;
                                                        }

                                                    }
                                                    else
                                                    {
                                                        // With a separator, the section is left as soon as
                                                        // the next show's text contains it.
                                                        forward = sdArray[reflist][curr].Contains(splitsep[reflist]);
                                                    }
                                                }

                                            }
                                            // Next section, starting the null scan from its first
                                            // entry; after the last section the loop returns to
                                            // section 0.
                                            forward = false;
                                            reflist++;
                                            curr = 0;
                                        }
                                        reflist = 0;
                                    }
                                }

                            }
                            else
                            {
                                // No structure and no explicit timespans: the caller receives null
                                // and the channel is reported as not updatable.
                                mergedShows = null;
                                Log.LogLine(Log.Lvl.ERROR, "No suitable time structure found to merge the indexpage pages!!");
                                Log.LogLine(Log.Lvl.ERROR, "Unable to update Channel, try again later");
                            }
                            // && binds before ||, so the section dump runs when debug is set and
                            // output is not silent, or whenever merging failed.
                            if (debug && !Silent || head)
                            {
                                if (!head)
                                {
                                    Log.LogLine(Log.Lvl.INFO, "Merging of the shows of indexpages fractions");
                                }
                                Log.LogLine(Log.Lvl.INFO, "Unsorted startimes in index page sections:");
                                string tmp;
                                foreach (var i in idtArray.Keys)
                                {
                                    tmp = "";
                                    Log.LogLine(Log.Lvl.INFO, "Indexpage section " + i.ToString());
                                    for (var j = 0; j < idtArray[i].Length; j++)
                                    {
                                        tmp += idtArray[i][j].ToShortTimeString() + " ";
                                        double test = Utils.ConvertToDouble(j.ToString()) / 20;
                                        var tmptest = test.ToString("F2", CultureInfo.InvariantCulture).Split('.')[1];
                                        // j / 20 printed with two decimals ends in "00" only at
                                        // multiples of 20, so a log line is written every 20
                                        // times.
                                        if (j != 0 && tmptest == "00")
                                        {
                                            Log.LogLine(Log.Lvl.INFO, tmp);
                                            tmp = "";
                                        }
                                    }
                                }
                                if (!head)
                                {
                                    Log.LogLine(Log.Lvl.INFO, "Sorted and merged startimes:");
                                    tmp = "";
                                    // Merged order of the time values recorded during the merge;
                                    // slot 0 holds the default DateTime because the first show's
                                    // time is never recorded.
                                    for (var i = 0; i < referenceSort.Length; i++)
                                    {
                                        tmp += referenceSort[i].ToShortTimeString() + " ";
                                        double test = Utils.ConvertToDouble(i.ToString()) / 20;
                                        if (i != 0 && test.ToString("F2", CultureInfo.InvariantCulture).Split('.')[1] == "00")
                                        {
                                            Log.LogLine(Log.Lvl.INFO, tmp);
                                            tmp = "";
                                        }
                                    }
                                }
                                Log.LogLine(Log.Lvl.INFO, "");
                            }
                        }
                    }
                }

            }
            return mergedShows;
        }

        /// <summary>
        /// Reorders one section whose start times wrap past midnight or jump backward. It takes
        /// shows in ascending time and, on an out-of-order entry, skips ahead to the next time at
        /// or above a threshold, then restarts from the first untaken show. It empties the caller's
        /// shows array in place as it takes entries.
        /// </summary>
        private string[] SortStartTimes(string[] shows, string sortCommand, string[] startInstructions, bool debug)
        {
            var result = new string[shows.Length];
            var unsortedTimes = new string[shows.Length];
            var resultTimes = new string[shows.Length];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = "";
            }

            // The debug time arrays are only filled, and later written out, when debug is on and
            // output is not silent.
            if (debug && !Silent)
            {
                for (var i = 0; i < resultTimes.Length; i++)
                {
                    resultTimes[i] = "";
                    unsortedTimes[i] = "";
                }
            }

            // A drop of up to 1 from the previous time still counts as in sequence.
            double maxstep = 1;
            // A drop of more than 20 counts as passing midnight, so 24 is added to the later
            // value.
            double step = 20;
            var fullHour = true;
            string[] stepsource = null;
            string type;

            if (sortCommand.Contains("@"))
            {
                string[] atsign = { "@" };
                string[] sep = {" ", ")"};
                string[] param = { "," };
                // The text after "@", up to a space or ")", is split on commas: "@fullhour" or
                // "@halfhour" selects rounding, and anything else such as "@6,12,18" becomes a
                // list of forced thresholds.
                stepsource = sortCommand.Split(atsign, StringSplitOptions.RemoveEmptyEntries)[1].Split(sep,StringSplitOptions.RemoveEmptyEntries)[0].Split(param,StringSplitOptions.RemoveEmptyEntries);
                type = stepsource[0];
                switch (type)
                {
                    case "fullhour":
                        {
                            stepsource = null;
                            fullHour = true;
                        }
                        break;
                    case "halfhour":
                        {
                            stepsource = null;
                            fullHour = false;
                        }
                        break;
                    default:
                        // use second,third and fourth params
                        break;
                }
            }

            // The time text has dots turned into colons and is read as a number; the +24 rollover
            // below treats it on an hour scale.
            double step1 = Utils.ConvertToDouble(ComposeString(shows[0], startInstructions, true).Replace(".", ":"));
            result[0] = shows[0];

            if (debug && !Silent)
            {
                resultTimes[0] = ComposeString(shows[0], startInstructions, true).Replace(".", ":");
                unsortedTimes[0] = resultTimes[0];
            }

            // An emptied entry in shows marks it as taken.
            shows[0] = "";
            var i1 = 1;
            var nextDay = false;
            var forced = 0;
            for (var i = 1; i < shows.Length; i++)
            {
                string holder2 = ComposeString(shows[i], startInstructions, true).Replace(".", ":");

                if (holder2 != "")
                {
                    var step2 = Utils.ConvertToDouble(holder2);
                    // With the default 20, a previous value of 23.5 followed by 0.5 becomes 24.5
                    // and is marked as next day.
                    if (step1 - step2 > step)
                    {
                        step2 += 24;
                        nextDay = true;
                    }
                    // In sequence, or at most 1 earlier, so the show is appended and becomes the
                    // new reference.
                    if (step2 > step1 - maxstep)
                    {
                        result[i1] = shows[i];
                        if (debug && !Silent)
                        {
                            resultTimes[i1] = holder2;
                            unsortedTimes[i] = holder2;
                        }
                        step1 = step2;
                        shows[i] = "";
                        i1++;
                    }
                    else
                    {
                        double stepControl = 0;
                        var maxforced = 100;

                        if (stepsource == null)
                        {
                            // Threshold is the previous time rounded, plus one: 20.2 gives 21 and
                            // 20.7 gives 22.
                            stepControl= double.Parse(step1.ToString("F0")) + maxstep;
                            if (!fullHour)
                            {
                                // In half-hour mode a threshold more than 0.5 above the previous
                                // time is lowered by 0.5, so 20.2 gives 20.5.
                                if((stepControl - step1) > 0.5)
                                {
                                    stepControl -= 0.5;
                                }
                            }
                        }
                        else
                        {
                            if(forced < stepsource.Length)
                            {
                                // Forced lists use their values in turn; once forced passes the
                                // list length, the threshold stays 0, and the while loop below
                                // skips nothing.
                                stepControl = Utils.ConvertToDouble(stepsource[forced]);
                            }
                            maxforced = stepsource.Length;
                        }


                        // Skips later entries whose time is below the threshold; they stay untaken
                        // for a later pass.
                        while (stepControl > step2 && i < shows.Length - 1)
                        {
                            i++;
                            step2 = Utils.ConvertToDouble(ComposeString(shows[i], startInstructions, true).Replace(".", ":"));
                        }
                        forced++;
                        // After a forced list is exhausted, after a next-day jump, or at the end
                        // of the list, the walk restarts at the first untaken show with a
                        // reference of 0.
                        if (forced == maxforced + 1 || nextDay || i == shows.Length - 1)
                        {
                            i = 0;
                            while (shows[i] == "")
                            {
                                i++;
                            }
                            step1 = 0;
                            nextDay = false;
                            forced = 0;
                        }

                        // Offsets the loop's i++ so the entry found here is examined next.
                        i--;
                    }
                }
                else
                {
                    // Shows without a readable start time are marked as taken and never reach the
                    // result, whose slot stays "".
                    shows[i] = "";
                }
            }

            if (debug && !Silent)
            {
                // Prints the command's text after its first "(", with ")" and "debug " removed.
                Log.LogLine(Log.Lvl.INFO, "index_showsplit sorting command: " + sortCommand.Split('(')[1].Replace(")", "").Replace("debug ", ""));
                Log.LogLine(Log.Lvl.INFO, "unsorted startimes:");
                var tmp = "";
                for (var i = 0; i < unsortedTimes.Length; i++)
                {
                    tmp += unsortedTimes[i] + " ";
                    double test = Utils.ConvertToDouble(i.ToString()) / 20;
                    if (i != 0 && test.ToString("F2", CultureInfo.InvariantCulture).Split('.')[1] == "00")
                    {
                        Log.LogLine(Log.Lvl.INFO, tmp);
                        tmp = "";
                    }
                }
                Log.LogLine(Log.Lvl.INFO, "sorted startimes:");
                tmp = "";
                for (var i = 0; i < resultTimes.Length; i++)
                {
                    tmp += resultTimes[i] + " ";
                    double test = Utils.ConvertToDouble(i.ToString()) / 20;
                    if (i != 0 && test.ToString("F2", CultureInfo.InvariantCulture).Split('.')[1] == "00")
                    {
                        Log.LogLine(Log.Lvl.INFO, tmp);
                        tmp = "";
                    }
                }
                Log.LogLine(Log.Lvl.INFO, "");
            }
            return result;
        }
        #endregion

        #region public update functions

        /// <summary>
        /// Parse index_site_channel and index_site_id fields.
        /// </summary>
        /// <param name="indexPage">indexpage</param>
        /// <param name="siteIni">site ini configuration</param>
        public void ApplyIndexValues(string indexPage, SiteIniConfig siteIni)
        {
            // Both shared source fields point at the index page before any extraction uses them.
            pageSource = indexPage;
            currentSource = pageSource;
            IndexScrub = false;

            ElementName = "index_site_channel";
            // The index_site_channel and index_site_id results are kept in shared fields for later
            // steps.
            indexSiteChannel = CombineSelections(pageSource, siteIni.IndexSiteChannel);
            ElementName = "index_site_id";
            indexSiteId = CombineSelections(pageSource, siteIni.IndexSiteId);

            // Only properties of the siteIni.Index object carrying a TempElement attribute are
            // extracted.
            foreach (var pi in siteIni.Index.GetType().GetProperties())
            {
                var attributes = pi.GetPublicCustomAttributes(false);

                foreach (var indexstream in attributes)
                {
                    if (indexstream is TempElement)
                    {
                        ElementName = "index_" + pi.Name;
                        // The result is written to the ProgramInfo2 property of the same name on
                        // indexData, so that type must have a matching property, or GetProperty
                        // returns null.
                        var selection = CombineSelections(pageSource, (Dictionary<int, string[]>)pi.GetValue(siteIni.Index, null));
                        // ReSharper disable once AssignNullToNotNullAttribute
                        typeof(ProgramInfo2).GetProperty(pi.Name).SetValue(indexData, selection, null);
                        break;
                    }
                }
            }

            if (siteIni.Operations.Count > 0)
            {
                // Operations scoped to "channellist", plus operations without a scope, run as the
                // "index" script.
                var eleops = CombineSelections("channellist", siteIni.Operations);
                RunScript(eleops, "index", true);
            }
        }


        /// <summary>
        /// Parse urlindex.
        /// </summary>
        /// <param name="siteIni">site ini configuration</param>
        public string ProcessUrlIndex(SiteIniConfig siteIni)
        {
            IndexScrub = false;

            // only has an effect when uses siteini_pack
            var urlindeP = false;
            foreach (var op in siteIni.Operations)
            {
                // Detected by a url_index operation or any operation scoped to urlindex.
                if (op.Value.StartsWith("url_index") ||
                    op.Value.Contains("scope=urlindex"))
                {
                    urlindeP = true;
                    break;
                }
            }

            if (urlindeP)
            {
                var ops = CombineSelections("urlindex", siteIni.Operations);
                RunScript(ops, "urlindex", false);
            }

            // Returns the UrlIndex value as it stands after the optional script; with no matching
            // operation it is returned unchanged.
            return UrlIndex;

        }


        /// <summary>
        /// Parse urlindex for special siteini.pack guides.
        /// </summary>
        /// <param name="siteIni">site ini configuration</param>
        public void ProcessSubpages(SiteIniConfig siteIni)
        {

            // only has an effect when uses siteini_pack and smart scraping
            var urlsubP = false;
            foreach (var op in siteIni.Operations)
            {
                // Only urlindex-scoped operations that write index_variable_element or a global_
                // value cause the subpage script to run.
                if (op.Value.Contains("scope=urlindex"))
                {
                    // handle index_variable_element only differently, along with any global
                    if (op.Value.StartsWith("index_variable_element")) // check nested updates, always use scope in ini!
                    {
                        urlsubP = true;
                        break;
                    }
                    // Global names are the property names of ExtraStringInfo prefixed with
                    // "global_".
                    foreach (var pi in typeof(ExtraStringInfo).GetProperties())
                    {
                        if (op.Value.StartsWith("global_" + pi.Name) && op.Value.Contains("scope=urlindex")) // check nested updates, always use scope in ini!
                        {
                            urlsubP = true;
                            break;
                        }
                    }
                }
            }

            if (urlsubP)
            {
                var ops = CombineSelections("urlindex", siteIni.Operations);
                // The same urlindex-scoped operations that ProcessUrlIndex uses run here under the
                // "subpage" script.
                RunScript(ops, "subpage", false);
            }
        }


        /// <summary>
        /// Parse all remaining fields of index.
        /// </summary>
        /// <param name="indexPage">indexpage</param>
        /// <param name="siteIni">site ini configuration</param>
        public void ApplyGlobalsAndVariables(string indexPage, SiteIniConfig siteIni)
        {
            IndexScrub = false;

            foreach (var pi in typeof(ExtraStringInfo).GetProperties())
            {
                ElementName = "global_" + pi.Name;
                // ReSharper disable once AssignNullToNotNullAttribute
                pi.SetValue(globalData, ComposeString(indexPage, ((List<string>)typeof(ExtraListInfo).GetProperty(pi.Name).GetValue(siteIni.IndexGlobals, null)).ToArray(), true), null);
                // Only non-empty results are copied to the channel, so an empty extraction keeps
                // the channel's earlier global value.
                if (pi.GetValue(globalData, null).ToString() != "")
                {
                    pi.SetValue(ChannelToUpdate.Globals, pi.GetValue(globalData, null), null);
                }
            }

            ElementName = "index_variable_element";
            indexVariableElement = ComposeString(indexPage, siteIni.IndexVariableElement, true);
            // Copied even when empty, unlike in ApplyDateAndLogo.
            ChannelToUpdate.VariableElement = indexVariableElement;

            foreach (var pi in siteIni.Index.GetType().GetProperties())
            {
                var attributes = pi.GetPublicCustomAttributes(false);

                foreach (var attr in attributes)
                {
                    if (attr is TempElement)
                    {
                        var selection = CombineSelections(indexPage, (Dictionary<int, string[]>)pi.GetValue(siteIni.Index, null));
                        // ReSharper disable once AssignNullToNotNullAttribute
                        typeof(ProgramInfo2).GetProperty(pi.Name).SetValue(indexData, selection, null);
                        break;
                    }
                }
            }

            if (siteIni.Operations.Count > 0)
            {

                var ops2 = new Dictionary<int, string>();
                if ((ConsoleVersion)ChannelToUpdate.ScrubStrings.Header.MinSw < (ConsoleVersion)"1.1.1.532") // before 1.1.1.532
                {
                    ops2 = CombineSelections("urlindex", siteIni.Operations);
                    RunScript(ops2, "index", false);

                }
                else
                {
                    ops2 = CombineSelections("postback", siteIni.Operations);
                    RunScript(ops2, "postback", false);

                }
            }

        }


        /// <summary>
        /// Parse index_urlchannellogo, index_date and all other index_ fields.
        /// </summary>
        /// <param name="indexPage">indexpage</param>
        /// <param name="siteIni">site ini configuration</param>
        public void ApplyDateAndLogo(string indexPage, SiteIniConfig siteIni)
        {
            // Points the shared source fields at the index page before the date and logo
            // extraction.
            pageSource = indexPage;
            currentSource = pageSource;
            IndexScrub = false;

            ElementName = "index_date";
            // The raw index_date and channel logo URL texts are kept in shared fields for later
            // steps.
            dateValue = ComposeString(indexPage, siteIni.IndexDate, true);
            ElementName = "index_urlchannellogo";
            urlChannelLogo = ComposeString(indexPage, siteIni.UrlChannelLogo, true);

            foreach (var pi in typeof(ExtraStringInfo).GetProperties())
            {
                ElementName = "global_" + pi.Name;
                // ReSharper disable once AssignNullToNotNullAttribute
                pi.SetValue(globalData, ComposeString(indexPage, ((List<string>)typeof(ExtraListInfo).GetProperty(pi.Name).GetValue(siteIni.IndexGlobals, null)).ToArray(), true), null);
                if (pi.GetValue(globalData, null).ToString() != "")
                {
                    pi.SetValue(ChannelToUpdate.Globals, pi.GetValue(globalData, null), null);
                }
            }

            ElementName = "index_variable_element";
            indexVariableElement = ComposeString(indexPage, siteIni.IndexVariableElement, true);
            // An empty variable element leaves the channel's earlier value in place.
            if (indexVariableElement != "")
            {
                ChannelToUpdate.VariableElement = indexVariableElement;
            }

            if (siteIni.Operations.Count > 0)
            {
                // Operations scoped to "datelogo", plus operations without a scope, run as the
                // "index" script.
                var datelogo = CombineSelections("datelogo", siteIni.Operations);
                RunScript(datelogo, "index", false);
            }
        }
        
        #endregion
    }
}
