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
        /// <param name="s">cell value to convert</param>
        /// <param name="c">conversioncommand: date, time, timespan, hh:mm, hours or days</param>
        /// <returns>converted string</returns>
        public string FormatTimeValue(double s, string c, string k)
        {
            var r = "";
            bool utc = false, minutes = false;
            //Remove zone info, this gets appended to the string afterwards.
            if (c.StartsWith("utc"))
            {
                c = c.Remove(0, 3);
                utc = true;
            }
            if (c.Contains("/minutes"))
            {
                c = c.Replace("/minutes", "");
                minutes = true;
            }
            if (k.StartsWith("\"") && k.EndsWith("\""))
            {
                k = k.Trim('"').Replace("!?space!?", " ");
            }

            switch (c)
            {
                //Process s, output ToString(k)
                case "time":
                case "date":
                    {
                        DateTime dt = DateTime.Parse("1900/01/01 00:00");

                        if (s < 100)
                        {
                            //Time (value < 100)
                            if (s >= 24)
                            {
                                while (s >= 24)
                                {
                                    s -= 24;
                                }
                            }

                            long ms = Convert.ToInt64(s * 60 * 60 * 10000000);
                            TimeSpan ts = new TimeSpan(ms);
                            //Remove excess time on the time and add a minute to 'round' to full minutes
                            if (ts.Seconds < 30)
                            {
                                ts = ts.Add(-(new TimeSpan(0, 0, ts.Seconds)));
                            }
                            else
                            {
                                ts = ts.Add(new TimeSpan(0, 0, 60 - ts.Seconds));
                            }

                            DateTime sn = DateTime.UtcNow;
                            sn = sn.Add(-channel.ScrubStrings.Offset);
                            sn = sn.Date;
                            dt = sn.Add(ts);
                        }
                        else if (s < 100000 && s > 15000)
                        {
                            //Excel Date (value > 15000 && value < 100000
                            var d = DateTime.Parse("1900/01/01 00:00");
                            dt = d.AddDays(s - 2);
                        }
                        else if (s < 2000000000 && s > 1000000000)
                        {
                            //Unix Date (1000000000 < Value < 2000000000)
                            s *= 10000000;
                            s += 621355968000000000;
                            dt = DateTime.FromBinary(Convert.ToInt64(s));
                        }
                        else if (s < 2000000000000 && s > 1000000000000)
                        {
                            //Java Date (1000000000000 < Value < 2000000000000)
                            s *= 10000;
                            s += 621355968000000000;
                            dt = DateTime.FromBinary(Convert.ToInt64(s));
                        }
                        else if (s > 599266080000000000)
                        {
                            //Special Ticks date (Value > 599266080000000000, .NET DateTime.Tick count for 2010-01-01)
                            dt = DateTime.FromBinary(Convert.ToInt64(s));
                        }

                        if ((c == "time") & (utc))
                        {
                            dt = dt.Add(utcOffset);
                        }
                        r = dt.ToString(k, CultureInfo.InvariantCulture);
                        if ((c == "date") & ((k == "vba") || (k == "unix") || (k == "java") || (k == "ticks")))
                        {
                            r = FormatEpoch(dt, k);
                        }
                    }
                    break;
                case "timespan":
                    if (k == "days")
                    {
                        double result;
                        if (minutes)
                        {
                            result = 600000000.0 * s; // 1 minute to ticks
                        }
                        else
                        {
                            result = 864000000000.0 * s; // 1 day to ticks
                        }
                        TimeSpan ts = new TimeSpan((long)result);
                        r = ts.Days + ":" + ts.Hours + ":" + ts.Minutes + ":0";
                    }
                    if (k == "hours")
                    {
                        double result;
                        if (minutes)
                        {
                            result = 600000000.0 * s; // 1 minute to ticks
                        }
                        else
                        {
                            result = 36000000000.0 * s; // 1 hour to ticks
                        }
                        TimeSpan ts = new TimeSpan((long)result);
                        r = ts.Days + ":" + ts.Hours + ":" + ts.Minutes + ":0";
                    }
                    break;
                default:

                    {
                        // should be numeric
                        Int64 l = Int64.Parse(s.ToString("F0"));
                        if (c.Contains("D")) // decimals/rounded
                        {
                            r = l.ToString(c);
                        }
                        else // round number
                        {
                            r = s.ToString(c);
                        }
                    }
                    break;
            }

            if (r.ToString() == "1900/01/01 00:00")
                Log.LogLine(Log.Lvl.WARNING, "Result of datetime calculation " + r.ToString() + " might be wrong!");
            return r;
        }

        /// <summary>
        /// Overload to convert a cell element value read to a well-formed timespan value
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns>well-formed timespan</returns>
        private TimeSpan ParseTimeSpan(string a, string b)
        {
            TimeSpan ts = new TimeSpan(0);
            if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
            {
                return ts;
            }
            int d, h, m = 0;
            string[] x = a.Split(':');
            if (b == "days")
            {
                // format: dd:hh:mm
                d = int.Parse(x[0]);
                h = int.Parse(x[1]);
                if (x.Length == 3)
                {
                    m = int.Parse(x[2]);
                }
                ts = new TimeSpan(d, h, m, 0);
            }
            else if (b == "hours") // format: hh:mm
            {
                h = int.Parse(x[0]);
                m = int.Parse(x[1]);
                ts = new TimeSpan(h, m, 0);
            }
            return ts;
        }

        /// <summary>
        /// Overload to convert a cell element value read to a well-formed timespan value
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns>well-formed timespan</returns>
        private TimeSpan ParseTimeSpanText(string a, string b)
        {
            int d = 0, h = 0, m = 0;

            TimeSpan ts = new TimeSpan(0);
            var regex = @"^-?\d+:\d+(:\d+)?$"; // hh:mm or dd:hh:mm
            if (Regex.IsMatch(a, regex))
            {
                var timespanSplit = a.Split(':');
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
                    h--;
                }                
                ts = new TimeSpan(d, h, m, 0);

                return ts;
            }

            regex = @"\d+\.|,\d+"; //Dot or Comma inclusive Regex 
            if (Regex.IsMatch(a, regex))
            {
                return TimeSpan.Parse(FormatTimeValue(Utils.ConvertToDouble(a), "timespan", b));
            }

            regex = @"\A\d+$"; //Nummeric - Non-inclusive Regex
            if (Regex.IsMatch(a, regex))
            {
                return TimeSpan.Parse(FormatTimeValue(Utils.ConvertToDouble(a), "timespan/minutes", "days"));
            }
            return ts;
        }

        /// <summary>
        /// Overload to process index values 
        /// </summary>
        /// <param name="a">value string (probably html page)</param>
        /// <param name="b">list of index parsing instructions</param>
        /// <returns>array of individual AND scope related (show) starttimes</returns>
        public string[] SplitIndexShows(string a, SiteIniConfig b)
        {
            ElementName = "index_showsplit";
            string[] bsSorted = null;
            char[] splitter = { '|' };

            var lineSplit = new Dictionary<int, string>();
            var sdArray = new Dictionary<int, string[]>();

            if (b.IndexShowSplit != null)
            {
                //Parse show starts from strings specified in index_showsplit commands
                foreach (var i in b.IndexShowSplit.Keys)
                {
                    //cleaning
                    GC.Collect();

                    lineSplit[i] = ComposeString(a, b.IndexShowSplit[i], true);
                    if (lineSplit[i] != "")
                        sdArray[i] = lineSplit[i].Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                    else
                    {
                        // no shows found for this site, log this and mark the site
                        Log.Enable = Grabber.Config.Logging;
                        Log.LogLine(Log.Lvl.ERROR, "no shows in indexpage!");
                        Grabber.Totals.SiteIniSummaries[ChannelToUpdate.Channel.Site].NoShows = 1;
                    }
                }
                if (sdArray.Keys.Count > 1)
                {
                    bsSorted = MergeIndexSections(sdArray, b);
                }
                else if (sdArray.Keys.Count == 1)
                {
                    var onlyKey = new List<int>(sdArray.Keys)[0];
                    bsSorted = sdArray[onlyKey];
                    if (b.IndexShowSplit[onlyKey][0].Contains("sort"))
                    {
                        bsSorted = SortStartTimes(bsSorted, b.IndexShowSplit[onlyKey][0], b.IndexStart, debugEnabled);
                    }
                }
            }
            // now resort after fetching both indexpage and indexshowsplit_operations results , if so requested
            if (b.Operations.Count > 0)
            {
                var eleops = CombineSelections("splitindex", b.Operations);
                if (bsSorted != null)
                {
                    // add sorted list of entries
                    StringBuilder sb = new StringBuilder(accumulatedShows);

                    foreach (string t in bsSorted)
                    {
                        sb.Append(t);
                        sb.Append('|');
                    }
                    accumulatedShows = sb.ToString();
                }
                RunScript(eleops, "splitindex", false);
                bsSorted = accumulatedShows.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            }
            return bsSorted;
        }

        /// <summary>
        /// remove all calculations that would parse the indexpage for possibly different scopes and its elements
        /// </summary>
        /// <param name="c"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public Dictionary<int, string> CombineSelections(string c, Dictionary<int, string> d)
        {
            var lineSplitScope = new Dictionary<int, string>();
            var idx = 0;
            for (var i = 0; i < d.Keys.Count; i++)
            {
                var g = d[i];
                if (g.Contains("scope="))
                {
                    var l = g.Replace(")", " )");
                    var p = l.IndexOf("scope=");
                    l = l.Substring(p, l.IndexOf(" ", p) - p);
                    var t = l.Split('=');
                    var v = t[1];
                    if (v == c)
                    {
                        lineSplitScope.Add(idx, g.Replace("scope=" + c, ""));
                        idx++;
                    }
                }
                else
                {
                    // no scope, must be indexpage related range command
                    if (!g.StartsWith("scope.range"))
                    {
                        lineSplitScope.Add(idx, g);
                        idx++;
                    }
                }
            }
            return lineSplitScope;
        }

        private Dictionary<int, TimeSpan> ComputeSectionOffsets(Dictionary<int, DateTime[]> sdArray)
        {
            Dictionary<int, TimeSpan> arOffsets = new Dictionary<int, TimeSpan>(); // to save best match offsets for each ini split
            var arSpans = new TimeSpan[sdArray.Count];
            DateTime olddt;
            var mx = DateTime.Now.AddDays(14);
            var mn = DateTime.Now.AddDays(-14);
            DateTime startutc;
            var ts = TimeSpan.FromDays(1);
            TimeSpan z, tTotalSpan;
            var tMaximum = TimeSpan.FromDays(3);
            var tSlide = TimeSpan.FromHours(0.5);
            var xOffset = TimeSpan.FromDays(0);
            bool bySequence;
            do
            {

                tTotalSpan = TimeSpan.FromDays(0);
                z = TimeSpan.FromDays(1);
                foreach (int key in sdArray.Keys)
                {
                    //Startupcheck
                    olddt = sdArray[key][0];

                    foreach (var dt in sdArray[key])
                    {

                        startutc = dt;
                        if ((olddt - startutc) > xOffset)
                        {
                            startutc += new TimeSpan(24, 0, 0);
                        }
                        // biggest timestamp
                        if (startutc > mn)
                        {
                            mn = startutc;
                        }
                        // lowest timestamp
                        if (startutc < mx)
                        {
                            mx = startutc;
                        }
                        olddt = startutc;
                    }

                    // resulting span for the source range
                    arSpans[key] = mn - mx;
                    // reinitialize for next round
                    mx = DateTime.Now.AddDays(14);
                    mn = DateTime.Now.AddDays(-14);
                    z -= arSpans[key];
                    tTotalSpan += arSpans[key];
                }
                // find minimum overall spansize after applying current offset, but not smaller than the old span
                if (tTotalSpan <= tMaximum)
                {
                    foreach (var key in sdArray.Keys)
                    {
                        arOffsets[key] = arSpans[key]; // remember offset, where range length is minimum
                    }
                    arOffsets[sdArray.Keys.Count] = xOffset; // and for merged shows list too
                    tMaximum = tTotalSpan; //new maximum found
                    ts = z; //save the smalles overlap found
                }
                // if we dont beat the 36hrs apart ranges test we also cannot get equal ot less than 24hrs apart 
                bySequence = tMaximum > TimeSpan.FromHours(36);
                xOffset += tSlide; // start sliding through 24 hrs with given resolution/stepsize
                // aiming for best possible mix where the ranges have least overlap or even no overlap
            } while (xOffset < TimeSpan.FromDays(1));

            if (bySequence) // for worst case where there is no overlap possible or found, we dont move anything
            {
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
                    double corr = (arOffsets[key].TotalHours / tMaximum.TotalHours) * ts.TotalHours;
                    arOffsets[key] = arOffsets[key].Add(TimeSpan.FromHours(corr));
                }
            }
            return arOffsets;
        }

        private DateTime ParseStartTime(string a, DateTime b, SiteIniConfig l)
        {
            var dt = b;
            var starttime = ComposeString(a, l.IndexStart, true);
            starttime = starttime.Replace(".", ":").Replace(",", ":").Replace("'", ":");
            var instruction = true;

            char[] sep = { ':' };
            var resultSplit = starttime.Split(sep);
            if (resultSplit.Length == 2)
            {
                instruction = !(double.TryParse(resultSplit[0].Trim(), out _) && double.TryParse(resultSplit[1].Replace("AM", "").Replace("PM", "").Trim(), out _));
            }

            if (!instruction)
            {
                dt = Convert.ToDateTime(starttime, CultureInfo.CurrentCulture);
            }

            return dt;
        }

        private string[] MergeIndexSections(Dictionary<int, string[]> sdArray, SiteIniConfig al)
        {
            string[] r = null;
            var totalNumber = 0;

            foreach (int i in sdArray.Keys)
            {
                totalNumber += sdArray[i].Length;
            }
            if (totalNumber != 0) // shows found
            {
                var idtArray = new Dictionary<int, DateTime[]>(); // now with date
                var referenceSort = new DateTime[totalNumber];
                DateTime[] dtArray2;
                bool head, fhead, debug;
                TimeSpan ts;
                Dictionary<int, TimeSpan> z;
                
                foreach (var key in sdArray.Keys)
                {
                    DateTime startutc;
                    // retrieve full date information for this split
                    startutc = new DateTime(0);

                    dtArray2 = new DateTime[sdArray[key].Length];

                    var idx = 0;
                    foreach (var s in sdArray[key])
                    {
                        dtArray2[idx] = ParseStartTime(s, startutc, al);
                        startutc = dtArray2[idx];
                        idx++;
                    }
                    idtArray[key] = dtArray2;
                }

                
                {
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
                            z = ComputeSectionOffsets(idtArray);
                            foreach (int i in z.Keys)
                            {
                                ts = ts.Add(z[i]);
                            }
                            head = ts == TimeSpan.FromHours(0);
                            if (!head || fhead)
                            {
                                r = new string[totalNumber];
                                var splitsep = new string[al.IndexShowSplit.Keys.Count];
                                var diffTimes = new TimeSpan[al.IndexShowSplit.Keys.Count];
                                TimeSpan tmpDtDiff2 = TimeSpan.FromHours(0);

                                // check for parm itimespan, if given extract range from last parameter, ie itimespan=0.0555 (fraction of 24 hrs)
                                foreach (int i in al.IndexShowSplit.Keys)
                                {
                                    string[] tmpParmSep = { "debug", "separator=", "timespan=", " ", ")" };
                                    if (al.IndexShowSplit[i][0].Contains("debug"))
                                    {
                                        debug = true;
                                    }

                                    if (al.IndexShowSplit[i][0].Contains("separator="))
                                    {
                                        splitsep[i] = al.IndexShowSplit[i][0].Split(tmpParmSep, StringSplitOptions.None)[1].Replace("\"", "");
                                    }
                                    if (fhead)
                                    {
                                        diffTimes[i] = TimeSpan.FromHours(Utils.ConvertToDouble(al.IndexShowSplit[i][0].Split(tmpParmSep, StringSplitOptions.None)[1].Replace("\"", "")));
                                        if (diffTimes[i] > tmpDtDiff2)
                                        {
                                            tmpDtDiff2 = diffTimes[i];
                                        }
                                    }
                                    else
                                    {
                                        diffTimes[i] = z[i];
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
                                    tmpDtDiff = z[z.Keys.Count-1];
                                }

                                var reflist = 0;
                                var curr = 1;
                                var forced = 1;
                                var innertime = TimeSpan.FromDays(1);
                                var offset = TimeSpan.FromDays(0);
                                DateTime startutc;
                                bool forward;

                                forward = false;
                                r[0] = sdArray[0][0];
                                sdArray[0][0] = null;
                                {
                                    while (forced < totalNumber)
                                    {
                                        while (reflist < sdArray.Keys.Count)
                                        {
                                            if (sdArray[reflist].Length > 1)
                                            {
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
                                                startutc = idtArray[reflist][curr] + offset;
                                                r[forced] = sdArray[reflist][curr];
                                                referenceSort[forced] = startutc;
                                                sdArray[reflist][curr] = null;
                                                curr++;
                                                forced++;
                                                if (curr < sdArray[reflist].Length)
                                                {
                                                    if (splitsep[reflist] == null)
                                                    {
                                                        // calculate innertime, ie var timediff
                                                        var inner = idtArray[reflist][curr] + offset;
                                                        if (startutc - inner > tmpDtDiff)
                                                        {
                                                            inner += innertime;
                                                            offset += innertime;
                                                        }
                                                        if (inner - startutc < TimeSpan.Zero)
                                                        {
                                                            inner += innertime;
                                                        }
                                                        if (inner - startutc > (innertime-diffTimes[reflist]))
                                                        {
                                                            forward = true;
                                                        }

                                                    }
                                                    else
                                                    {
                                                        forward = sdArray[reflist][curr].Contains(splitsep[reflist]);
                                                    }
                                                }

                                            }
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
                                r = null;
                                Log.LogLine(Log.Lvl.ERROR, "No suitable time structure found to merge the indexpage pages!!");
                                Log.LogLine(Log.Lvl.ERROR, "Unable to update Channel, try again later");
                            }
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
            return r;
        }

        private string[] SortStartTimes(string[] a, string b, string[] l, bool p)
        {
            var result = new string[a.Length];
            var unsortedTimes = new string[a.Length];
            var resultTimes = new string[a.Length];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = "";
            }

            if (p && !Silent)
            {
                for (var i = 0; i < resultTimes.Length; i++)
                {
                    resultTimes[i] = "";
                    unsortedTimes[i] = "";
                }
            }

            double maxstep = 1;
            double step = 20;
            var fullHour = true;
            string[] stepsource = null;
            string type;

            if (b.Contains("@"))
            {
                string[] atsign = { "@" };
                string[] sep = {" ", ")"};
                string[] param = { "," };
                stepsource = b.Split(atsign, StringSplitOptions.RemoveEmptyEntries)[1].Split(sep,StringSplitOptions.RemoveEmptyEntries)[0].Split(param,StringSplitOptions.RemoveEmptyEntries);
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

            double step1 = Utils.ConvertToDouble(ComposeString(a[0], l, true).Replace(".", ":"));
            result[0] = a[0];

            if (p && !Silent)
            {
                resultTimes[0] = ComposeString(a[0], l, true).Replace(".", ":");
                unsortedTimes[0] = resultTimes[0];
            }

            a[0] = "";
            var i1 = 1;
            var nextDay = false;
            var forced = 0;
            for (var i = 1; i < a.Length; i++)
            {
                string holder2 = ComposeString(a[i], l, true).Replace(".", ":");

                if (holder2 != "")
                {
                    var step2 = Utils.ConvertToDouble(holder2);
                    if (step1 - step2 > step)
                    {
                        step2 += 24;
                        nextDay = true;
                    }
                    if (step2 > step1 - maxstep)
                    {
                        result[i1] = a[i];
                        if (p && !Silent)
                        {
                            resultTimes[i1] = holder2;
                            unsortedTimes[i] = holder2;
                        }
                        step1 = step2;
                        a[i] = "";
                        i1++;
                    }
                    else
                    {
                        double stepControl = 0;
                        var maxforced = 100;

                        if (stepsource == null)
                        {
                            stepControl= double.Parse(step1.ToString("F0")) + maxstep;
                            if (!fullHour)
                            {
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
                                stepControl = Utils.ConvertToDouble(stepsource[forced]);
                            }
                            maxforced = stepsource.Length;
                        }


                        while (stepControl > step2 && i < a.Length - 1)
                        {
                            i++;
                            step2 = Utils.ConvertToDouble(ComposeString(a[i], l, true).Replace(".", ":"));
                        }
                        forced++;
                        if (forced == maxforced + 1 || nextDay || i == a.Length - 1)
                        {
                            i = 0;
                            while (a[i] == "")
                            {
                                i++;
                            }
                            step1 = 0;
                            nextDay = false;
                            forced = 0;
                        }

                        i--;
                    }
                }
                else
                {
                    a[i] = "";
                }
            }

            if (p && !Silent)
            {
                Log.LogLine(Log.Lvl.INFO, "index_showsplit sorting command: " + b.Split('(')[1].Replace(")", "").Replace("debug ", ""));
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
        /// <param name="f">indexpage</param>
        /// <param name="c">site ini configuration</param>
        public void ApplyIndexValues(string f, SiteIniConfig c)
        {
            pageSource = f;
            currentSource = pageSource;
            IndexScrub = false;

            ElementName = "index_site_channel";
            indexSiteChannel = CombineSelections(pageSource, c.IndexSiteChannel);
            ElementName = "index_site_id";
            indexSiteId = CombineSelections(pageSource, c.IndexSiteId);

            foreach (var pi in c.Index.GetType().GetProperties())
            {
                var pp = pi.GetPublicCustomAttributes(false);

                foreach (var indexstream in pp)
                {
                    if (indexstream is TempElement)
                    {
                        ElementName = "index_" + pi.Name;
                        var t = CombineSelections(pageSource, (Dictionary<int, string[]>)pi.GetValue(c.Index, null));
                        // ReSharper disable once AssignNullToNotNullAttribute
                        typeof(ProgramInfo2).GetProperty(pi.Name).SetValue(indexData, t, null);
                        break;
                    }
                }
            }

            if (c.Operations.Count > 0)
            {
                var eleops = CombineSelections("channellist", c.Operations);
                RunScript(eleops, "index", true);
            }
        }


        /// <summary>
        /// Parse urlindex.
        /// </summary>
        /// <param name="c">site ini configuration</param>
        public string ProcessUrlIndex(SiteIniConfig c)
        {
            IndexScrub = false;

            // only has an effect when uses siteini_pack
            var urlindeP = false;
            foreach (var op in c.Operations)
            {
                if (op.Value.StartsWith("url_index") ||
                    op.Value.Contains("scope=urlindex"))
                {
                    urlindeP = true;
                    break;
                }
            }

            if (urlindeP)
            {
                var ops = CombineSelections("urlindex", c.Operations);
                RunScript(ops, "urlindex", false);
            }

            return UrlIndex;

        }


        /// <summary>
        /// Parse urlindex for special siteini.pack guides.
        /// </summary>
        /// <param name="c">site ini configuration</param>
        public void ProcessSubpages(SiteIniConfig c)
        {

            // only has an effect when uses siteini_pack and smart scraping
            var urlsubP = false;
            foreach (var op in c.Operations)
            {
                if (op.Value.Contains("scope=urlindex"))
                {
                    // handle index_variable_element only differently, along with any global
                    if (op.Value.StartsWith("index_variable_element")) // check nested updates, always use scope in ini!
                    {
                        urlsubP = true;
                        break;
                    }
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
                var ops = CombineSelections("urlindex", c.Operations);
                RunScript(ops, "subpage", false);
            }
        }


        /// <summary>
        /// Parse all remaining fields of index.
        /// </summary>
        /// <param name="f">indexpage</param>
        /// <param name="c">site ini configuration</param>
        public void ApplyGlobalsAndVariables(string f, SiteIniConfig c)
        {
            IndexScrub = false;

            foreach (var pi in typeof(ExtraStringInfo).GetProperties())
            {
                ElementName = "global_" + pi.Name;
                // ReSharper disable once AssignNullToNotNullAttribute
                pi.SetValue(globalData, ComposeString(f, ((List<string>)typeof(ExtraListInfo).GetProperty(pi.Name).GetValue(c.IndexGlobals, null)).ToArray(), true), null);
                if (pi.GetValue(globalData, null).ToString() != "")
                {
                    pi.SetValue(ChannelToUpdate.Globals, pi.GetValue(globalData, null), null);
                }
            }

            ElementName = "index_variable_element";
            indexVariableElement = ComposeString(f, c.IndexVariableElement, true);
            ChannelToUpdate.VariableElement = indexVariableElement;

            foreach (var pi in c.Index.GetType().GetProperties())
            {
                var pp = pi.GetPublicCustomAttributes(false);

                foreach (var attr in pp)
                {
                    if (attr is TempElement)
                    {
                        var t = CombineSelections(f, (Dictionary<int, string[]>)pi.GetValue(c.Index, null));
                        // ReSharper disable once AssignNullToNotNullAttribute
                        typeof(ProgramInfo2).GetProperty(pi.Name).SetValue(indexData, t, null);
                        break;
                    }
                }
            }

            if (c.Operations.Count > 0)
            {

                var ops2 = new Dictionary<int, string>();
                if ((ConsoleVersion)ChannelToUpdate.ScrubStrings.Header.MinSw < (ConsoleVersion)"1.1.1.532") // before 1.1.1.532
                {
                    ops2 = CombineSelections("urlindex", c.Operations);
                    RunScript(ops2, "index", false);

                }
                else
                {
                    ops2 = CombineSelections("postback", c.Operations);
                    RunScript(ops2, "postback", false);

                }
            }

        }


        /// <summary>
        /// Parse index_urlchannellogo, index_date and all other index_ fields.
        /// </summary>
        /// <param name="f">indexpage</param>
        /// <param name="c">site ini configuration</param>
        public void ApplyDateAndLogo(string f, SiteIniConfig c)
        {
            pageSource = f;
            currentSource = pageSource;
            IndexScrub = false;

            ElementName = "index_date";
            dateValue = ComposeString(f, c.IndexDate, true);
            ElementName = "index_urlchannellogo";
            urlChannelLogo = ComposeString(f, c.UrlChannelLogo, true);

            foreach (var pi in typeof(ExtraStringInfo).GetProperties())
            {
                ElementName = "global_" + pi.Name;
                // ReSharper disable once AssignNullToNotNullAttribute
                pi.SetValue(globalData, ComposeString(f, ((List<string>)typeof(ExtraListInfo).GetProperty(pi.Name).GetValue(c.IndexGlobals, null)).ToArray(), true), null);
                if (pi.GetValue(globalData, null).ToString() != "")
                {
                    pi.SetValue(ChannelToUpdate.Globals, pi.GetValue(globalData, null), null);
                }
            }

            ElementName = "index_variable_element";
            indexVariableElement = ComposeString(f, c.IndexVariableElement, true);
            if (indexVariableElement != "")
            {
                ChannelToUpdate.VariableElement = indexVariableElement;
            }

            if (c.Operations.Count > 0)
            {
                var datelogo = CombineSelections("datelogo", c.Operations);
                RunScript(datelogo, "index", false);
            }
        }
        
        #endregion
    }
}
