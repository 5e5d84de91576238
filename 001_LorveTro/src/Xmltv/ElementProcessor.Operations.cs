/*
 * Implements list-editing steps that act on one element's value, where the value holds several
 * entries joined by '|'. RemoveElements, SortElements, FilterElements and the index, regex and
 * explode modes of ApplyOperation each split that string, then keep, drop, reorder or rewrite
 * entries and join the survivors back with '|'. ApplyNamedOperation turns text type and mode names
 * into CaptureGroup and CaseMode values and hands off to ApplyOperation, which calls
 * SelectByIndexes for mynumber and for every explode mode. SortElements relies on instance state:
 * for each entry it writes the sortBy field, runs the element's sort_by operations and reads
 * Sort_By back, so two sorts must not interleave on one instance. The remaining methods shift a
 * start or stop time into a named time zone, guess a date format string for a timestamp and check
 * such a format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WG.common.logger;
using System.Linq;
using System.Runtime;
using WG.common.xmltv;
using System.Text.RegularExpressions;
using System.Collections;
using WG.common.timezone;

namespace Xmltv
{
    partial class ElementProcessor
    {
        #region Public methods

        #region Scrub Methods
        /// <summary>
        /// Drops the '|'-separated entries whose zero-based positions appear in remove_number and
        /// rejoins the rest in their original order. Example: "a|b|c" with {1} gives "a|c".
        /// Positions outside the range match nothing, and a repeated position is removed only once.
        /// An empty elem is returned untouched.
        /// </summary>
        public string RemoveElements(string elem, int[] remove_number)
        {
            // With debugEnabled the value is logged at minimalinfo both before and after the
            // change, so the two log lines bracket this one operation.
            if (debugEnabled)
            {
                Log.LogLine(Log.Lvl.minimalinfo, "     Element before the operation:");
                Log.LogLine(Log.Lvl.minimalinfo, elem);
            }
            if (elem != "")
            {
                // StringSplitOptions.None keeps empty entries, so positions stay aligned with the
                // original: "a||c" has three positions and index 1 is the empty one.
                string[] tmpstrings = elem.Split(new char[] { '|' }, StringSplitOptions.None);
                elem = "";
                for (int idx = 0; idx < tmpstrings.Length; idx++)
                {
                    bool skip = false;
                    foreach (int rn in remove_number)
                    {
                        if (rn == idx) { skip = true; }
                    }
                    if (!skip)
                    {
                        elem = elem + tmpstrings[idx] + "|";
                    }
                }
                // Every kept entry was appended with a trailing '|', so the last character is cut;
                // the length guard skips the cut when every entry was removed and elem is "".
                if (elem.Length > 0) elem = elem.Substring(0, elem.Length - 1);
            }
            if (debugEnabled)
            {
                Log.LogLine(Log.Lvl.minimalinfo, "     Element after the operation:");
                Log.LogLine(Log.Lvl.minimalinfo, elem);
            }
            return elem;

        }

        /// <summary>
        /// Reorders entries by a key derived for each entry and joins them with '|'. Keys go into a
        /// SortedDictionary, so an entry whose key cannot be parsed, or whose key is already taken,
        /// is logged and left out of the result; the first entry with a given key wins. Example
        /// with long keys: c→3, a→1, b→2 gives "a|b|c", or "c|b|a" when descending.
        /// </summary>
        private string SortElements(string[] all_elements, SiteIniConfig siteDefinition, string modus)
        {
            string newelement = "";
            string oconf = "ascending";
            // These are substring tests, so word order in modus does not matter; "string" is
            // tested before "datetime", so a modus containing both sorts as strings, and one
            // containing neither parses keys as long.
            if (modus.Contains("descending")) oconf = "descending";
            string toconf = "int";
            if (modus.Contains("string")) toconf = "string";
            else if (modus.Contains("datetime")) toconf = "datetime";
            string[] before_splits = null;
            Dictionary<int, string> splitoperations = new Dictionary<int, string>();
            int splitcount = 0;
            // If several Sort_By entries name this element as target in their first string, the
            // last one enumerated wins because each match overwrites before_splits.
            if (siteDefinition.Sort_By != null) { foreach (KeyValuePair<int, string[]> kvp in siteDefinition.Sort_By) { if (kvp.Value[0].Contains("target=\"" + this.ElementName + "\"") == true) { before_splits = kvp.Value; } } }

            // Collects every operation that starts with "sort_by" and targets this element, keyed
            // 0, 1, 2 and so on in enumeration order; this set is run as the sort script for each
            // entry.
            foreach (KeyValuePair<int, string> kvp in siteDefinition.Operations)
            {
                if (kvp.Value.StartsWith("sort_by") & kvp.Value.Contains("target=\"" + this.ElementName + "\""))
                {
                    splitoperations.Add(splitcount, kvp.Value);
                    splitcount++;
                }
            }


            switch (toconf)
            {
                case "int":
                    SortedDictionary<long, string> ids = new SortedDictionary<long, string>();
                    foreach (string element in all_elements)
                    {
                        if (before_splits != null)
                        {
                            // The key source is either the entry composed through the Sort_By
                            // definition or the raw entry. It is stored in sortBy, RunScript is
                            // then run, and the key is read from Sort_By afterwards.
                            sortBy = ComposeString(element, before_splits, true);
                        }
                        else
                        {
                            sortBy = element;
                        }
                        RunScript(splitoperations, "sort", false);
                        // long.TryParse uses the current culture; a key such as "12a" fails, and
                        // that entry is dropped from the output rather than placed at either end.
                        if (!long.TryParse(this.Sort_By, out long testSortByNumber))
                        {
                            Log.LogLine(Log.Lvl.minimalinfo, "Error while sorting " + this.ElementName + " !");
                            Log.LogLine(Log.Lvl.minimalinfo, "cannot convert " + this.Sort_By + " to integer");
                            Log.LogLine(Log.Lvl.minimalinfo, "Try sorting strings instead");
                            Log.LogLine(Log.Lvl.minimalinfo, "value skipped!!");
                        }
                        else
                        {
                            // SortedDictionary.Add throws on a duplicate key; the catch logs it
                            // and drops the later entry, so two entries with equal keys never both
                            // survive.
                            try { ids.Add(testSortByNumber, element); }
                            catch
                            {
                                Log.LogLine(Log.Lvl.minimalinfo, "Error while sorting " + this.ElementName + " !");
                                Log.LogLine(Log.Lvl.minimalinfo, "An element with Key =" + this.Sort_By + " + already exists.");
                                Log.LogLine(Log.Lvl.minimalinfo, "value skipped!!");
                            }
                        }
                    }
                    // addWithSeparator records whether anything has been written yet, so the first
                    // entry gets no leading '|'.
                    bool addWithSeparator = false;
                    // Stored in ascending order by default.
                    if (oconf == "ascending")
                    {
                        foreach (KeyValuePair<long, string> kvp in ids)
                        {
                            if (addWithSeparator == true)
                            {
                                newelement = newelement + "|" + kvp.Value;
                            }
                            else
                            {
                                addWithSeparator = true;
                                newelement = newelement + kvp.Value;
                            }

                        }
                    }
                    else if (oconf == "descending")
                    {
                        // Descending order is built by putting each later, larger key in front of
                        // the string so far: keys 1, 2, 3 for a, b, c give "a", then "b|a", then
                        // "c|b|a".
                        foreach (KeyValuePair<long, string> kvp in ids)
                        {
                            if (addWithSeparator == true)
                            {
                                newelement = kvp.Value + "|" + newelement;
                            }
                            else
                            {
                                addWithSeparator = true;
                                newelement = newelement + kvp.Value;
                            }
                        }
                    }
                    else
                    {
                        foreach (string element in all_elements)
                        {
                            if (addWithSeparator == true)
                            {
                                newelement = newelement + "|" + element;
                            }
                            else
                            {
                                addWithSeparator = true;
                                newelement = newelement + element;
                            }
                        }
                    }


                    break;
                case "string":
                    // String keys use the default comparer of SortedDictionary, which compares
                    // with the current culture, so case and accents are ordered by culture rules
                    // rather than by character code.
                    SortedDictionary<string, string> strings = new SortedDictionary<string, string>();
                    foreach (string element in all_elements)
                    {
                        if (before_splits != null)
                        {
                            sortBy = ComposeString(element, before_splits, true);
                        }
                        else
                        {
                            sortBy = element;
                        }
                        RunScript(splitoperations, "sort", false);

                        // Equal string keys keep only the first entry; the rest are logged and
                        // dropped, so a sort can shorten the list.
                        try { strings.Add(this.Sort_By, element); }
                        catch
                        {
                            Log.LogLine(Log.Lvl.minimalinfo, "Error while sorting " + this.ElementName + " !");
                            Log.LogLine(Log.Lvl.minimalinfo, "An element with Key =" + this.Sort_By + " + already exists.");
                            Log.LogLine(Log.Lvl.minimalinfo, "value skipped!!");
                        }

                    }
                    bool stringsortAdded = false;
                    if (oconf == "ascending")
                    {
                        foreach (KeyValuePair<string, string> kvp in strings)
                        {
                            if (stringsortAdded == true)
                            {
                                newelement = newelement + "|" + kvp.Value;
                            }
                            else
                            {
                                stringsortAdded = true;
                                newelement = newelement + kvp.Value;
                            }
                        }
                    }
                    else if (oconf == "descending")
                    {
                        foreach (KeyValuePair<string, string> kvp in strings)
                        {
                            if (stringsortAdded == true)
                            {
                                newelement = kvp.Value + "|" + newelement;
                            }
                            else
                            {
                                stringsortAdded = true;
                                newelement = newelement + kvp.Value;
                            }
                        }
                    }
                    else
                    {
                        foreach (string element in all_elements)
                        {
                            if (stringsortAdded == true)
                            {
                                newelement = newelement + "|" + element;
                            }
                            else
                            {
                                stringsortAdded = true;
                                newelement = newelement + element;
                            }
                        }

                    }

                    break;
                case "datetime":
                    SortedDictionary<DateTime, string> dates = new SortedDictionary<DateTime, string>();
                    foreach (string element in all_elements)
                    {
                        if (before_splits != null)
                        {
                            sortBy = ComposeString(element, before_splits, true);
                        }
                        else
                        {
                            sortBy = element;
                        }
                        RunScript(splitoperations, "sort", false);
                        // DateTime.TryParse reads the key with the current culture, so
                        // "03/04/2024" is March 4 or April 3 depending on the machine's settings;
                        // keys that fail to parse are dropped.
                        if (!DateTime.TryParse(this.Sort_By, out var testSortByDate))
                        {
                            Log.LogLine(Log.Lvl.minimalinfo, "Error while sorting " + this.ElementName + " !");
                            Log.LogLine(Log.Lvl.minimalinfo, "cannot convert " + this.Sort_By + " to datetime");
                            Log.LogLine(Log.Lvl.minimalinfo, "Try sorting strings instead");
                            Log.LogLine(Log.Lvl.minimalinfo, "value skipped!!");
                        }
                        else
                        {
                            // As with the other key types, a second entry with the same date and
                            // time is logged and left out.
                            try { dates.Add(testSortByDate, element); }
                            catch
                            {
                                Log.LogLine(Log.Lvl.minimalinfo, "Error while sorting " + this.ElementName + " !");
                                Log.LogLine(Log.Lvl.minimalinfo, "An element with Key =" + this.Sort_By + " + already exists.");
                                Log.LogLine(Log.Lvl.minimalinfo, "value skipped!!");
                            }
                        }
                    }
                    bool datesortAdded = false;
                    if (oconf == "ascending")
                    {
                        foreach (KeyValuePair<DateTime, string> kvp in dates)
                        {
                            if (datesortAdded == true)
                            {
                                newelement = newelement + "|" + kvp.Value;
                            }
                            else
                            {
                                datesortAdded = true;
                                newelement = newelement + kvp.Value;
                            }
                        }
                    }
                    else if (oconf == "descending")
                    {
                        foreach (KeyValuePair<DateTime, string> kvp in dates)
                        {
                            if (datesortAdded == true)
                            {
                                newelement = kvp.Value + "|" + newelement;
                            }
                            else
                            {
                                datesortAdded = true;
                                newelement = newelement + kvp.Value;
                            }
                        }
                    }
                    else
                    {
                        foreach (string element in all_elements)
                        {
                            if (datesortAdded == true)
                            {
                                newelement = newelement + "|" + element;
                            }
                            else
                            {
                                datesortAdded = true;
                                newelement = newelement + element;
                            }
                        }
                    }

                    break;
                default:
                    break;
            }
            return newelement;
        }

        /// <summary>
        /// Keeps or drops entries that match a pattern and joins the result with '|'. modus is
        /// "pattern [not] operator"; for example "\"news\" not ~" drops every entry that
        /// filter.ContainsIgnoreCase accepts for the pattern news. An unknown operator, a modus
        /// with fewer than two words, an empty pattern, or input without any non-empty entry all
        /// give "".
        /// </summary>
        public string FilterElements(string[] all_elements, string modus)
        {
            FilterContext filter = new FilterContext();
            filter.parser = this;
            string newelement = "";
            string[] found = null;
            bool has_content = false;
            if (all_elements != null)
            {
                // A lone "" entry, which is what splitting an empty string gives, counts as no
                // content; otherwise a single non-empty entry is enough to run the filter.
                if (!(all_elements.Length == 1 && all_elements[0] == ""))
                {
                    foreach (string element in all_elements)
                    {
                        if (element != "" && element != null)
                        {
                            has_content = true;
                            break;
                        }
                    }
                }
            }
            if (has_content)
            {
                // Culture for the predicates: the site's SiteIniCultureInfo when ScrubStrings has
                // one, the instance cultureInfo when ScrubStrings exists without it, and the
                // current culture when ScrubStrings is null.
                filter.culture = cultureInfo;
                if (ChannelToUpdate.ScrubStrings != null)
                {
                    if (ChannelToUpdate.ScrubStrings.SiteIniCultureInfo != null)
                    {
                        filter.culture = ChannelToUpdate.ScrubStrings.SiteIniCultureInfo;
                    }
                }
                else
                {
                    filter.culture = CultureInfo.CurrentCulture;
                }
                filter.pattern = "";
                string operation = "";
                bool isnot = false;
                string[] words = modus.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The operator is the last word, and "not" must sit right before it. The pattern
                // is everything before that " not" or " operator", so it may contain spaces:
                // "\"late news\" ~" gives the pattern late news.
                if (words.Length > 1)
                {
                    operation = words[words.Length - 1];
                    isnot = (words[words.Length - 2] == "not");
                    if (isnot)
                    {
                        // LastIndexOf picks the " not" closest to the operator, so a pattern that
                        // itself contains " not" keeps that text.
                        filter.pattern = modus.Substring(0, modus.LastIndexOf(" not")).TrimEnd(' ');
                    }
                    else
                    {
                        filter.pattern = modus.Substring(0, modus.LastIndexOf(" " + operation)).TrimEnd(' ');
                    }
                    // One quote is removed at each end, and each end is checked on its own, so an
                    // unbalanced leading or trailing quote is stripped as well.
                    if (filter.pattern.StartsWith("\"")) filter.pattern = filter.pattern.Substring(1);
                    if (filter.pattern.EndsWith("\"")) filter.pattern = filter.pattern.Substring(0, filter.pattern.Length - 1);
                }
                if (filter.pattern != "")
                {
                    switch (operation)
                    {
                        // Each operator selects one FilterContext predicate, all sharing the
                        // pattern and culture set above. An operator not listed here leaves found
                        // null, and the method returns "".
                        case "title?": found = Array.FindAll(all_elements, filter.MatchesTitleLevenshtein); break;
                        case "name?": found = Array.FindAll(all_elements, filter.MatchesNameLevenshtein); break;
                        case "=": found = Array.FindAll(all_elements, filter.EqualsIgnoreCase); break;
                        case "==": found = Array.FindAll(all_elements, filter.EqualsExact); break;
                        case "~": found = Array.FindAll(all_elements, filter.ContainsIgnoreCase); break;
                        case "~~": found = Array.FindAll(all_elements, filter.ContainsExact); break;
                        case "/=": found = Array.FindAll(all_elements, filter.StartsWithIgnoreCase); break;
                        case "/==": found = Array.FindAll(all_elements, filter.StartsWithExact); break;
                        case "=/": found = Array.FindAll(all_elements, filter.EndsWithIgnoreCase); break;
                        case "==/": found = Array.FindAll(all_elements, filter.EndsWithExact); break;
                    }
                    if (found != null)
                    {
                        bool addWithSeparator = false;
                        if (isnot == true)
                        {
                            foreach (string element in all_elements)
                            {
                                // Negation compares by value: an entry is dropped if an equal
                                // string was matched, so every duplicate of a matched entry goes
                                // too, and the survivors keep their input order.
                                if (Array.IndexOf(found, element) < 0)
                                {
                                    if (addWithSeparator == true)
                                    {
                                        newelement = newelement + "|" + element;
                                    }
                                    else
                                    {
                                        addWithSeparator = true;
                                        newelement = newelement + element;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Array.FindAll returns matches in input order, so the kept entries
                            // keep their relative order.
                            foreach (string element in found)
                            {
                                if (addWithSeparator == true)
                                {
                                    newelement = newelement + "|" + element;
                                }
                                else
                                {
                                    addWithSeparator = true;
                                    newelement = newelement + element;
                                }
                            }
                        }
                    }
                }
            }
            return newelement;
        }

        /// <summary>
        /// Joins a list with delimiter, replacing any item that is itself an IList&lt;T&gt; with
        /// its own recursive join using the same delimiter. Null items add nothing but still get a
        /// delimiter: with T as object, {"a", null, {"b","c"}} and "," give "a,,b,c". An empty list
        /// gives "".
        /// </summary>
        public static string JoinNested<T>(IList<T> ilist, string delimiter) { String joined = ""; for (int i = 0; i < ilist.Count; i++) { if (ilist[i] is IList<T>) { joined += JoinNested((IList<T>)ilist[i], delimiter); } else { joined += ilist[i]?.ToString(); } if (i != ilist.Count - 1) joined += delimiter; } return joined; }

        #region Scrub methods and variabels
        #region sort parameters
        /// <summary>
        /// Chooses positions in all_elements from whatneedmode, written "indexes", "indexes count"
        /// or "indexes count/size", then keeps, removes or replaces them and joins with '|'. Each
        /// index in the comma list starts a run of count positions, repeated every size positions
        /// when size is given. With a|b|c|d|e|f: "1" keeps b|c|d|e|f, "0 2" keeps a|b, "1 1/3"
        /// keeps b|e and "-1" keeps f.
        /// </summary>
        private static string SelectByIndexes(string[] all_elements, CaseMode thismode, string whatneedmode, string replacement)
        {
            string part = "";
            bool part2 = false;

            int[] numbers;
            int numelements = all_elements.Length;
            int skipnumber = 0;
            int lastset;

            int skip;
            // split whatneedmode on space;
            string[] cmd = whatneedmode.Split(' ', StringSplitOptions.None);
            // Create the array for the numbers 
            // split the first tag on , (comma) so something like 1,2 = 1 and 2

            numbers = new int[cmd[0].Split(',', StringSplitOptions.None).Length];
            for (int i = 0; i < cmd[0].Split(',').Length; i++)
            {
                // A comma part that is not an integer becomes index 0, so "x" selects starting
                // from the first entry.
                if (!int.TryParse(cmd[0].Split(',', StringSplitOptions.None)[i], out numbers[i])) numbers[i] = 0;
            }
            // a second tag is the count, or count / size of the set
            if (cmd.Length == 2)
            {
                if (cmd[1].Contains("/"))
                {
                    // Missing or non-numeric parts become 0, and count is capped at size, so "5/3"
                    // behaves like "3/3".
                    if (!int.TryParse(cmd[1].Split('/')[1], out skipnumber)) skipnumber = 0;
                    if (!int.TryParse(cmd[1].Split('/')[0], out skip)) skip = 0;
                    if (skip > skipnumber) skip = skipnumber;

                }
                else
                {
                    // A plain second word is only a run length: "2 3" takes the three positions
                    // starting at 2.
                    if (!int.TryParse(cmd[1], out skip)) skip = 0;
                }
            }
            else
            {
                // Without exactly two words the run length covers the whole array, so a single
                // index selects from there to the end.
                skip = numelements;
            }
            // the start of the last set
            int val = 0;
            // The base for negative indexes: size is subtracted until the value goes negative and
            // one size is added back, leaving numelements modulo size. With 7 entries in sets of 3
            // the values are 7, 4, 1, -2, and the result is 1. Without a size the base is
            // numelements, so -1 means the last entry.
            if (skipnumber != 0)
            {
                do
                {
                    lastset = numelements - val * skipnumber;
                    val++;
                } while (lastset >= 0);
                lastset += skipnumber;
            }
            else
            {
                lastset = numelements;
            }

            Dictionary<int, int> sourceelements;
            Dictionary<int, int> elements;
            Dictionary<int, int> elementstoremove;
            int elementsfound;
            int elementsnotfound;

            sourceelements = new Dictionary<int, int>();
            elements = new Dictionary<int, int>();
            elementstoremove = new Dictionary<int, int>();
            elementsfound = 0;
            // From here a missing size behaves as one set as long as the whole array; an empty
            // array leaves size 0 and selects nothing.
            if (skipnumber == 0) skipnumber = numelements;
            if (skipnumber != 0)
            {
                // check the numbers
                foreach (int numb in numbers)
                {
                    // a negative number counts back from the last set
                    if (numb < 0) { val = lastset + numb; }
                    else
                    {
                        val = numb;
                    }

                    // Each pass handles one set: it takes positions val to val+count-1 that fall
                    // inside the array, then moves val one size forward. A negative start adds
                    // nothing in its own pass but may reach the array after stepping forward.
                    for (int setIndex = 0; setIndex * skipnumber <= numelements; setIndex++)
                    {
                        if (val <= numelements)
                        {
                            for (int sc = 0; sc < skip; sc++)
                            {
                                if (val + sc < numelements && val >= 0)
                                {
                                    // sourceelements is keyed by a running counter, so overlapping
                                    // runs can add the same position more than once; the loop
                                    // below counts each position once.
                                    sourceelements.Add(elementsfound++, val + sc);
                                }
                            }
                        }
                        val = val + skipnumber;
                    }
                }

            }
            elementsfound = 0;
            elementsnotfound = 0;
            // Every position lands in exactly one of elements or elementstoremove, and both are
            // filled in ascending position order, so the order of the requested indexes does not
            // change the output order.
            for (int i = 0; i < numelements; i++)
            {
                if (!sourceelements.ContainsValue(i))
                {
                    elementstoremove.Add(elementsnotfound++, i);
                }
                else
                {
                    elements.Add(elementsfound++, i);
                }
            }

            if (CaseMode.keep == thismode)
            {
                foreach (KeyValuePair<int, int> element in elements)
                {
                    if (part2)
                    {
                        part = part + "|" + all_elements[element.Value];
                    }
                    else
                    {
                        part2 = true;
                        part = part + all_elements[element.Value];
                    }
                }
            }
            else if (CaseMode.remove == thismode)
            {
                foreach (KeyValuePair<int, int> element in elementstoremove)
                {
                    if (part2)
                    {
                        part = part + "|" + all_elements[element.Value];
                    }
                    else
                    {
                        part2 = true;
                        part = part + all_elements[element.Value];
                    }
                }
            }
            else if (CaseMode.replace == thismode)
            {
                // Replace writes into all_elements itself, so the caller's array is changed, and
                // then every entry is joined, replaced or not.
                foreach (KeyValuePair<int, int> element in elements)
                {
                    all_elements[element.Value] = replacement;
                }

                foreach (string element in all_elements)
                {
                    if (part2)
                    {
                        part = part + "|" + element;
                    }
                    else
                    {
                        part2 = true;
                        part = part + element;
                    }
                }
            }
            // A mode other than keep, remove or replace leaves part empty.
            return part;
        }
        /// <summary>
        /// The scrubber
        /// </summary>
        /// <param name="old_string">String on which to work</param>
        /// <param name="what">The expression, optionally preceded by the source and "&gt;&gt; "</param>
        /// <param name="replacement">String to replace with</param>
        /// <param name="pattern">The type of operation</param>
        /// <param name="mymodus">The mode of operation</param>
        /// <returns></returns>
        public string ApplyNamedOperation(string old_string, string what, string replacement, string pattern, string mymodus, bool pad, string OutputDelimiter = "|")
        {

            // Names are looked up in scrubUnits and modeByName; an unknown name is logged at error
            // level and replaced by the enum's zero value instead of failing, so the operation
            // still runs with that member.
            CaptureGroup captureGroup;
            CaseMode md;
            if (scrubUnits.ContainsKey(pattern))
            {
                captureGroup = scrubUnits[pattern];
            }
            else
            {
                Log.LogLine(Log.Lvl.errors, string.Format("Unknown type: {0}", pattern));
                captureGroup = 0;
            }

            if (modeByName.ContainsKey(mymodus))
            {
                md = modeByName[mymodus];
            }
            else
            {
                Log.LogLine(Log.Lvl.errors, string.Format("Unknown mode: {0}", mymodus));
                md = 0;
            }
            return ApplyOperation(old_string, what, replacement, captureGroup, md, pad, OutputDelimiter);
        }

        /// <summary>
        /// Runs one operation over each '|' entry of the input and joins the results with '|'.
        /// Regex mode keeps, removes or replaces matches within each entry; mynumber selects whole
        /// entries by index; the explode modes split each entry into characters, words, sentences
        /// or lines, select pieces by index and glue them back. A null or empty input gives "".
        /// </summary>
        public static string ApplyOperation(string regMatchString, string what, string replacement, CaptureGroup pattern, CaseMode md, bool pad = false, string OutputDelimiter = "|")
        {
            string output = "";
            bool outputAdded = false;
            char[] charSeparator;
            // In the form "source >> expression", the text before the last ">> " replaces
            // regMatchString as the input. With "a >> b >> 0" the source is "a >> b " with its
            // trailing space and the expression is "0".
            int sector = what.LastIndexOf(">> ");
            string expression = what;
            if (0 <= sector)
            {
                regMatchString = what.Substring(0, sector);
                // Replace removes every copy of source followed by ">> ", not only the leading
                // one.
                expression = what.Replace(regMatchString + ">> ", "");
            }

            if (!string.IsNullOrEmpty(regMatchString))
            {
                string[] what_array;
                if (regMatchString.Contains("|")) what_array = regMatchString.Split(new char[] { '|' }, StringSplitOptions.None);
                else
                {
                    what_array = new string[1];
                    what_array[0] = regMatchString;
                }

                // mynumber works on the entries themselves, so SelectByIndexes runs once over the
                // whole array rather than once per entry.
                if (CaptureGroup.mynumber == pattern)
                {
                    if (outputAdded == true)
                    {
                        output = output + "|" + SelectByIndexes(what_array, md, expression, replacement);
                    }
                    else
                    {
                        output = output + SelectByIndexes(what_array, md, expression, replacement);
                    }
                }
                else
                {

                    for (int hf = 0; hf < what_array.Length; hf++)
                    {
                        if (CaptureGroup.Regex == pattern)
                        {

                            if (expression.StartsWith("\"") & expression.EndsWith("\"")) expression = expression.Substring(1, expression.Length - 2);

                            // Singleline lets '.' match newlines, so one pattern can span several
                            // lines of a single entry.
                            Regex srex = new Regex(expression, RegexOptions.Singleline);
                            MatchCollection mestrings = srex.Matches(what_array[hf]);
                            // The captures used below come from CollectCaptures, keyed from 0,
                            // each giving an Index, Length and Value within the entry; pad and
                            // whether a delimiter is set are passed to it.
                            Dictionary<int, Capture> elements = CollectCaptures(mestrings, expression, pad, OutputDelimiter != "");
                            string word = "";

                            if (CaseMode.keep == md)
                            {
                                // A custom OutputDelimiter joins the successful numbered groups of
                                // each match with that delimiter and ends each match with '|', so
                                // every match becomes one output entry. Example: delimiter "-" and
                                // pattern (\d+)/(\d+) on "1/2 3/4" give "1-2|3-4|", which is
                                // trimmed to "1-2|3-4".
                                if (OutputDelimiter != "|")
                                {
                                    foreach (Match mat in mestrings)
                                    {
                                        if (mat.Groups.Count > 0)
                                        {
                                            for (int i = 1; i < mat.Groups.Count; i++)
                                            {
                                                if (mat.Groups[i].Success)
                                                {
                                                    if (outputAdded)
                                                    {
                                                        word = word + OutputDelimiter + mat.Groups[i].Value;
                                                    }
                                                    else
                                                    {
                                                        outputAdded = true;
                                                        word = mat.Groups[i].Value;
                                                    }
                                                }
                                            }
                                            outputAdded = false;
                                        }
                                        output = output + word + "|";
                                    }
                                }
                                else
                                {
                                    // With the default '|' delimiter each collected capture
                                    // becomes its own entry; outputAdded carries over between
                                    // input entries, so captures from different entries are
                                    // separated by '|' as well.
                                    for (int i = 0; i < elements.Count; i++)
                                    {
                                        if (outputAdded)
                                        {
                                            output = output + "|" + elements[i].Value;
                                        }
                                        else
                                        {
                                            outputAdded = true;
                                            output = output + elements[i].Value;
                                        }
                                    }
                                }
                            }
                            else if (CaseMode.remove == md)
                            {
                                word = what_array[hf];

                                // Removal walks from the highest key down, so with captures in
                                // position order, cutting a later span never shifts an earlier
                                // one; the length is clamped to the end of the word. Example:
                                // "abcdef" with captures at 1 (length 2) and 4 (length 1) gives
                                // "abcdf", then "adf".
                                for (int i = elements.Count - 1; i >= 0; i--)
                                {
                                    int matchlength = elements[i].Length;
                                    if (word.Length - elements[i].Index < matchlength) { matchlength = word.Length - elements[i].Index; }
                                    word = word.Remove(elements[i].Index, matchlength);
                                }
                                if (outputAdded)
                                {
                                    output = output + "|" + word;
                                }
                                else
                                {
                                    outputAdded = true;
                                    output = output + word;
                                }
                            }
                            else if (CaseMode.replace == md)
                            {
                                word = what_array[hf];

                                // The same backward walk inserts replacement where each span was:
                                // "abcdef" with those captures and replacement "_" gives "abcd_f",
                                // then "a_d_f".
                                for (int i = elements.Count - 1; i >= 0; i--)
                                {
                                    int matchlength = elements[i].Length;
                                    if (word.Length - elements[i].Index < matchlength) { matchlength = word.Length - elements[i].Index; }
                                    word = word.Remove(elements[i].Index, matchlength);
                                    word = word.Insert(elements[i].Index, replacement);
                                }
                                if (outputAdded)
                                {
                                    output = output + "|" + word;
                                }
                                else
                                {
                                    outputAdded = true;
                                    output = output + word;
                                }

                            }
                        }
                        else if (CaptureGroup.explodecharacter == pattern)
                        {
                            // Each character becomes one entry for SelectByIndexes, and removing
                            // the '|' separators afterwards glues the chosen characters back
                            // together: "abcdef" with "0 3" keeps "abc", and with "-2" keeps "ef".
                            string[] temporaryArray = new string[what_array[hf].Length];
                            int idx = 0;
                            foreach (char aChar in what_array[hf])
                            {
                                temporaryArray[idx++] = aChar.ToString();
                            }
                            if (outputAdded)
                            {
                                output = output + "|" + SelectByIndexes(temporaryArray, md, expression, replacement).Replace("|", "");
                            }
                            else
                            {
                                outputAdded = true;
                                output = output + SelectByIndexes(temporaryArray, md, expression, replacement).Replace("|", "");
                            }
                        }
                        else if (CaptureGroup.explodeWords == pattern)
                        {
                            // Splitting on spaces with RemoveEmptyEntries collapses runs of
                            // spaces, and the pieces are rejoined with single spaces: "the  quick
                            // fox" with "-1" keeps "fox", and with "0 2" keeps "the quick".
                            charSeparator = new char[] { ' ' };
                            string[] what_tmparray = what_array[hf].Split(charSeparator, StringSplitOptions.RemoveEmptyEntries);
                            if (outputAdded)
                            {
                                output = output + "|" + SelectByIndexes(what_tmparray, md, expression, replacement).Replace("|", " ");
                            }
                            else
                            {
                                outputAdded = true;
                                output = output + SelectByIndexes(what_tmparray, md, expression, replacement).Replace("|", " ");
                            }
                        }
                        else if (CaptureGroup.explodesentence == pattern)
                        {
                            charSeparator = new char[] { '.', '?', '!' };
                            // A marker is placed before each terminator, so after splitting on
                            // '.', '?' and '!' (which drops the terminators) the marker still ends
                            // its sentence and is turned back into punctuation after selection.
                            // Example: "Hi. Bye!" splits into "Hi##period##" and "
                            // Bye##exclamation##"; "0 1" gives "Hi.", and "-1" gives " Bye!" with
                            // its leading space.
                            what_array[hf] = what_array[hf].Replace(".", "##period##.").Replace("?", "##question##?").Replace("!", "##exclamation##!").TrimEnd(' ');
                            string[] what_tmparray = what_array[hf].Split(charSeparator, StringSplitOptions.RemoveEmptyEntries);
                            if (outputAdded)
                            {
                                output = output + "|" + SelectByIndexes(what_tmparray, md, expression, replacement).Replace("##period##", ".").Replace("##question##", "?").Replace("##exclamation##", "!").Replace("|", "");
                            }
                            else
                            {
                                outputAdded = true;
                                output = output + SelectByIndexes(what_tmparray, md, expression, replacement).Replace("##period##", ".").Replace("##question##", "?").Replace("##exclamation##", "!").Replace("|", "");
                            }
                        }
                        else if (CaptureGroup.explodeline == pattern)
                        {
                            charSeparator = new char[] { '\n', '\r', '\a' };
                            // Line breaks are tagged the same way. A bell character already in the
                            // text is first hidden as ##bell##, because '\a' then marks where each
                            // two-character break is split; a lone "\n" or "\r" splits on itself.
                            // StringSplitOptions.None keeps blank lines as positions. Example:
                            // "one\ntwo" splits into "one##n##" and "two", so "0 1" gives "one\n"
                            // with its break and "-1" gives "two".
                            what_array[hf] = what_array[hf].Replace("\a", "##bell##").Replace("\n\r", "##nr##\a").Replace("\r\n", "##rn##\a").Replace("\n", "##n##\n").Replace("\r", "##r##\r");
                            string[] what_tmparray = what_array[hf].Split(charSeparator, StringSplitOptions.None);
                            if (outputAdded)
                            {
                                output = output + "|" + SelectByIndexes(what_tmparray, md, expression, replacement).Replace("##nr##", "\n\r").Replace("##rn##", "\r\n").Replace("##n##", "\n").Replace("##r##", "\r").Replace("##bell##", "\a").Replace("|", "");
                            }
                            else
                            {
                                outputAdded = true;
                                output = output + SelectByIndexes(what_tmparray, md, expression, replacement).Replace("##nr##", "\n\r").Replace("##rn##", "\r\n").Replace("##n##", "\n").Replace("##r##", "\r").Replace("##bell##", "\a").Replace("|", "");
                            }
                        }

                    }
                }
            }

            // TrimEnd removes every trailing '|', including the one that closes the last match in
            // the custom-delimiter path and any empty entries at the end of the result.
            return output.TrimEnd('|');
        }
        #endregion

        #region ProgrammTitleUpdate

        /// <summary>
        /// Change an aircast time from a timezone to an other
        /// </summary>
        /// <param name="whatneedmode">
        /// contains the timezone to change to
        /// </param>
        private string ShiftTimeZone(string old_string, string whatneedmode)
        {
            // Empty input is returned unchanged before any parsing takes place.
            if (old_string == "") return old_string;

            DateTimeParser currenttimezone = new DateTimeParser();
            ElementProcessor processor = new ElementProcessor();

            // Is elements start or stop time?
            string par = null;
            // The pattern is chosen from the element name: StartPattern for names containing
            // "start" and StopPattern for names containing "stop". A name containing both takes
            // StopPattern because that check runs second. If neither applies, par stays null and
            // the result is written in the current culture's default "G" format.
            if (ElementName.Contains("start") && channel.ScrubStrings.StartPattern != null) { par = channel.ScrubStrings.StartPattern; }
            if (ElementName.Contains("stop") && channel.ScrubStrings.StopPattern != null) { par = channel.ScrubStrings.StopPattern; }

            // ScrubTimeString is given a new ElementProcessor rather than this instance, along
            // with the chosen pattern and the debug flag.
            string strippedtime = currenttimezone.ScrubTimeString(old_string, processor, par, debugEnabled);

            // Convert to datetime:
            CultureInfo cultures = ChannelToUpdate.ScrubStrings.DateCultureInfo;
            DateTime time;
            // A parse failure is logged as a warning and the original string is returned, so the
            // element keeps its value instead of the run stopping.
            try { time = DateTimeParser.ParseDateTimeOrFail(strippedtime, cultures, ElementName, channel); }
            catch { Log.LogLine(Log.Lvl.warnings, "Cannot convert " + old_string + " to datetime"); Log.LogLine(Log.Lvl.warnings, "Operation change to timezone " + whatneedmode + " not executed"); return old_string; }

            // offset of the requested timezone:
            TimeSpan sourceOffset = TimeZones.Database.GetZone(whatneedmode).GetOffset(time);
            // The shift is utcOffset plus the offset that the zone named by whatneedmode reports
            // for this time. Example: if utcOffset is -01:00 and the zone reports +02:00, 20:00
            // becomes 21:00.
            TimeSpan TimeCorrection = utcOffset + sourceOffset;
            time = time.Add(TimeCorrection);

            // Convert to string
            old_string = time.ToString(par);

            return old_string;
        }

        /// <summary>
        /// Returns the first listed custom format that parses the whole string exactly under
        /// InvariantCulture, "valid datetime number" for an integer accepted by one of the
        /// timestamp range checks, or "Invalid or unknown format". List order decides ambiguous
        /// input: "10/12/2024" is reported as "MM/dd/yyyy", while "13/12/2024" fails that format
        /// and is reported as "d/M/yyyy".
        /// </summary>
        public string DetectDateFormat(string timestampString)
        {
            if (string.IsNullOrWhiteSpace(timestampString))
            {
                return "Invalid or unknown format";
            }

            // Define the formats to check
            string[] formatsToCheck = new[]
            {
                "yyyy-MM-dd",      // 2024-12-10
                "MM/dd/yyyy",      // 12/10/2024
                "d/M/yyyy",        // 10/12/2024
                "dd-MM-yyyy",      // 10-12-2024
                "yyyy-MM-dd HH:mm:ss", // 2024-12-10 13:45:30
                "yyyy-MM-ddTHH:mm:ss", // 2024-12-10T13:45:30
                "d/M/yyyy HH:mm",       // 10/12/2024 13:45
                "d/M/yyyyTHH:mm",       // 10/12/2024T13:45
                "HH:mm:ss",        // 13:45:30
                "HH:mm",           // 13:45
                "dd/MM/yyyy",          // 10/12/2024
                "dd-MM-yyyy HH:mm:ss", // 10-12-2024 13:45:30
                "dd-MM-yyyyTHH:mm:ss", // 10-12-2024T13:45:30
                "yyyy/MM/dd",          // 2024/12/10
                "dd/MM/yyyy HH:mm:ss", // 10/12/2024 13:45:30
                "dd/MM/yyyyTHH:mm:ss", // 10/12/2024T13:45:30
                "yyyyMMdd",        // 20241210
                "yyyyMMddHHmmss",      // 20241210134530
                "yyyy-MM-ddTHH:mm:ss.fff", // 2024-12-10T13:45:30.123
                "yyyy-MM-dd HH:mm:ss.fff", // 2024-12-10 13:45:30.123
                "yyyy/MM/ddTHH:mm:ss", // 2024/12/10T13:45:30
                "MM/dd/yyyy HH:mm:ss", // 12/10/2024 13:45:30
                "MM/dd/yyyyTHH:mm:ss", // 12/10/2024T13:45:30
                "dd MMM yyyy",     // 10 Dec 2024
                "MMM dd, yyyy",    // Dec 10, 2024
                "dddd, dd MMMM yyyy", // Tuesday, 10 December 2024
                "dddd, MMMM dd, yyyy", // Tuesday, December 10, 2024
                "MMM dd yyyy HH:mm:ss", // Dec 10 2024 13:45:30
                "MMMM dd", // December 10
                "yyyy.MM.dd G 'at' HH:mm:ss zzz", // 2024.12.10 AD at 13:45:30 -08:00
                "HH:mm:ss.fff",    // 13:45:30.123
                "HH:mm:ss.f",      // 13:45:30.1
                "h:mm tt",         // 1:45 PM
                "HH:mm:ss tt",     // 01:45:30 PM
                "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'" // 2024-12-10T13:45:30Z
            };

            // Try each format
            foreach (var format in formatsToCheck)
            {
                // DateTimeStyles.None allows no surrounding whitespace, so " 13:45" matches none
                // of the formats and then falls through to the checks below.
                if (DateTime.TryParseExact(timestampString, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return $"{format}";
                }
            }

            // A date in another layout is not a known format
            if (DateTime.TryParse(timestampString, out _))
                return "Invalid or unknown format";
            // Try parsing it as a timestamp number
            if (long.TryParse(timestampString, out long rawTimestamp))
            {
                // Check whether it falls in the range of a known timestamp unit
                bool numberislargerthen = IsUnixSecondsInRange(rawTimestamp) ||
                        IsUnixSecondsUtcInRange(rawTimestamp) ||
                        IsUnixMillisecondsInRange(rawTimestamp) ||
                        IsTicksInRange(rawTimestamp);

                // An all-digit string gets here only if it matched no listed format and
                // DateTime.TryParse also failed; "20241210" is already caught as "yyyyMMdd". Any
                // other integer counts as a timestamp if at least one of the four range checks
                // accepts it.
                if (numberislargerthen) return "valid datetime number";
            }

            // If nothing matches, return "Unknown format"
            return "Invalid or unknown format";
        }

        /// <summary>
        /// Reports whether a format string, such as one returned by DetectDateFormat, contains date
        /// letters (d, M, y) and time letters (H, m, s), and whether it survives a round trip. The
        /// marker "valid datetime number" counts as both. The letter test is case-sensitive: "h:mm
        /// tt" counts as time only through 'm', and "MMMM dd" counts as date only.
        /// </summary>
        public void ValidateDateFormat(string formatString, out bool hasDateComponents, out bool hasTimeComponents, out bool valid)
        {
            // valid stays true for empty or whitespace input and for formats with no date or time
            // letters; only a failed round trip sets it to false.
            valid = true; // Assume valid until proven otherwise
            if (formatString == "valid datetime number")
            {
                hasDateComponents = true;
                hasTimeComponents = true;
                return;
            }
            hasDateComponents = false;
            hasTimeComponents = false;

            if (string.IsNullOrWhiteSpace(formatString))
                return;

            // Check for date-related components (y, M, d)
            hasDateComponents = formatString.Contains("d") || formatString.Contains("M") || formatString.Contains("y");

            // Check for time-related components (H, m, s)
            hasTimeComponents = formatString.Contains("H") || formatString.Contains("m") || formatString.Contains("s");

            if (hasDateComponents || hasTimeComponents)
            {
                try
                {
                    // Use a fixed DateTime value for testing
                    DateTime testDate = new DateTime(2000, 1, 1, 12, 0, 0); // Jan 1, 2000, 12:00:00
                    // Writes a fixed instant with the format and parses it back with the same
                    // format. A FormatException from either step marks the format invalid and
                    // clears both flags. Example: "yyyy-MM-dd" writes "2000-01-01" and reads it
                    // back without error.
                    DateTime.ParseExact(testDate.ToString(formatString, CultureInfo.InvariantCulture), formatString, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    valid = false; // The format string is invalid
                    hasDateComponents = false;
                    hasTimeComponents = false;
                }
            }
        }
        #endregion
        #endregion

        #endregion
        #endregion
    }
}
