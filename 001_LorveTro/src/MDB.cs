/*
 * Loads an MDB ini file into the settings of a ShowRequest, and separately sorts the programmes of
 * an XMLTV document into movie, series and not-selected candidates. The ShowRequest constructor
 * reads the ini line by line. It stores site options, search and page URL parts, subpage formats
 * and scrub rules in fields of the partial class, and it collects modify, loop, if and scope lines
 * in outputLines in file order. After the scan, outputLines passes through scope, end-index and
 * end-marker steps, and build_loop_line_locator then sets pageIndex. SubpageFormat turns one
 * subpage format line into count, start, step and format values. CandidateSelector applies the
 * movie and series rules from mdbConfig to every programme node and exposes the results as
 * integer-keyed dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        #region Nested type: ShowRequest

        public partial class ShowRequest
        {

            /// <summary>
            /// Builds the request from the ini named iniName, which Utils.LocateIni searches for
            /// under mdbFolder. Results are stored in fields of this partial class rather than
            /// returned. mdbSettings must already hold a Dictionary&lt;int,string[]&gt; for each
            /// IEpisodeInfo property named by an ini scrub line, because those dictionaries are
            /// fetched and appended to through reflection. Errors inside a site line are logged and
            /// skipped, while an unknown modify or scrub target stops the load with
            /// InvalidSyntaxException.
            /// </summary>
            public ShowRequest(string iniName)
            {
                var iniPath = Utils.LocateIni(mdbFolder, iniName);
                // The located path must end in iniName followed by ".ini", and any other result
                // counts as not found. The constructor then returns before siteIniHeader or any
                // other field is reset, so no postprocessor data is loaded and the object keeps
                // whatever state its fields already had.
                if (!iniPath.EndsWith((iniName + ".ini")))
                {
                    Log.LogLine(Log.Lvl.Error, "MDB ini file - " + iniPath + " - doesn't exist");
                    Log.LogLine(Log.Lvl.Error, "Check filename and location!");
                    Log.LogLine(Log.Lvl.Error, "Cannot run MDB postprocessor");
                    return;
                }

                // clean before use
                siteIniHeader = new SiteIniHeader();

                // The whole file is read into memory and walked with a StringReader. lineNumber
                // counts every physical line, skipped ones included, so the number attached to a
                // syntax error matches the line's position in the file.
                var iniText = File.ReadAllText(iniPath);
                // primaryHeader and mdbHeader build up text across repeated headers lines.
                // loopstart and ifstart become "start" once any loop or if line is seen, and that
                // later decides whether end indices are calculated.
                var primaryHeader = "";
                var mdbHeader = "";
                var loopstart = "";
                var ifstart = "";
                // grabEngine is reset to its default before parsing, and a grabengine= option on
                // the site line overrides it.
                grabEngine = "httpclient";
                // section remembers the name of the last section-setting line (url_*, subpage,
                // mdb_show_id or an mdb_ property scrub) so that mdb_temp modify lines can be
                // tagged with it.
                var section = "";
                string line;
                var sr = new StringReader(iniText);
                try
                {
                    var lineNumber = 0;
                    // mdbInitType is cleared so that an ini without an mdbinitype= option does not
                    // keep the value from a previous load.
                    mdbInitType = "";

                    try
                    {
                        while ((line = sr.ReadLine()) != null)
                        {
                            lineNumber = lineNumber + 1;
                            // recorded becomes true when the line matched an mdb_<property> scrub
                            // or modify rule. Only lines left unrecorded are tested against the
                            // unknown-element patterns further down.
                            var recorded = false;
                            // Everything from the last '}' onward is cut off. For example,
                            // "url_mdb_p1 {a|b}" becomes "url_mdb_p1 {a|b", so the closing brace
                            // never ends up in the last split element.
                            var lastIndex = line.LastIndexOf("}", StringComparison.Ordinal);
                            if (lastIndex != -1)
                                line = line.Substring(0, lastIndex);

                            // A line goes on only when siteIniHeader.parseLine returns true for
                            // it. A line starting with '*' is never parsed, whatever parseLine
                            // returns.
                            if (siteIniHeader.parseLine(line) && !line.StartsWith("*"))
                            {
                                //verify for older version sitebuilder commands
                                if (siteIniHeader.MinSw.CompareTo("V1.56.12") < 0)
                                    line = Update_line_version_1_56_12_andOlder(line);

                                // Escaped pipes are swapped for the placeholder "!??!" so that the
                                // Split('|') below does not break a value at them. The array
                                // elements carry the placeholder instead of the escape.
                                line = line.Replace("\\|", "!??!");
                                // line2 is everything after the first '{'. For example,
                                // "url_mdb_p1 {part1|part2" gives line2 "part1|part2" and ar
                                // {"part1","part2"}. Without a '{', IndexOf returns -1 and line2
                                // is the whole line.
                                var line2 = line.Substring(line.IndexOf("{") + 1,
                                    line.Length - line.IndexOf("{") - 1);
                                var ar = line2.Split('|');
                                // Lines whose braces hold nothing produce a single empty element
                                // and are ignored.
                                if (ar.Length > 1 || line2 != "")
                                {
                                    // Each '|'-separated segment of a site line can carry one or
                                    // more key=value options. Keys are found case-insensitively by
                                    // substring, and the value is the text between the first '='
                                    // and any following '='.
                                    if (line.StartsWith("site"))
                                    {
                                        foreach (var s1 in ar)
                                        {
                                            // Each segment has its own try, so a bad value such as
                                            // a non-numeric matchfactor only logs the line and
                                            // moves on to the next segment.
                                            try
                                            {
                                                if (s1.ToLower().Contains("url="))
                                                    siteUrl = s1.Split('=')[1];

                                                if (s1.ToLower().Contains("mdbinitype="))
                                                    mdbInitType = s1.Split('=')[1];

                                                // act receives the CultureInfo named by the option.
                                                // An unknown culture name throws and ends up in the
                                                // per-segment log.
                                                if (s1.ToLower().Contains("cultureinfo="))
                                                    act = new System.Globalization.CultureInfo(s1.Split('=')[1]);

                                                if (s1.ToLower().Contains("charset="))
                                                {
                                                    // A comma-separated list fills charsets from slot 0
                                                    // upward in list order, using Encoding.GetEncoding
                                                    // for each name.
                                                    var charsetlist = s1.Split('=')[1].Split(',');
                                                    for (var i = 0; i < charsetlist.Length; i++)
                                                        try
                                                        {
                                                            charsets[i] = Encoding.GetEncoding(charsetlist[i]);
                                                        }
                                                        catch (ArgumentException)
                                                        {
                                                            // This exception is thrown inside the per-segment
                                                            // try, so the catch below logs its message and
                                                            // parsing carries on. Slots filled before the bad
                                                            // name keep their encodings.
                                                            throw new InvalidSiteIniSyntaxException(
                                                                string.Format(
                                                                    "charset ({1}) at position ({0}), is not a valid for this platform",
                                                                    i + 1, charsetlist[i]));
                                                        }
                                                    // A single charset name fills both slot 0 and slot
                                                    // 1. For example, "charset=utf-8" gives charsets[0]
                                                    // and charsets[1] the same encoding.
                                                    if (charsetlist.Length == 1)
                                                        charsets[1] = charsets[0];
                                                }

                                                if (s1.ToLower().Contains("matchfactor="))
                                                    matchFactor = int.Parse(s1.Split('=')[1]);

                                                if (s1.ToLower().Contains("grabengine="))
                                                    grabEngine = s1.Split('=')[1];

                                                // The key is matched without '=', so a segment
                                                // containing "episodesystem" but no '=' makes
                                                // Split('=')[1] throw. That error is logged like any
                                                // other segment error.
                                                if (s1.ToLower().Contains("episodesystem"))
                                                    episodeSystem = s1.Split('=')[1];
                                            }
                                            catch (Exception ex)
                                            {
                                                // The logged text adds back the '}' that was
                                                // stripped from the line earlier.
                                                Log.LogLine(Log.Lvl.Basic, "the line " + line + "} contains errors");
                                                Log.LogLine(Log.Lvl.Basic, ex.Message);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // url_primarysearch lines set section and then act in one
                                        // of three ways, depending on whether they are a base,
                                        // modify or headers line.
                                        if (line.StartsWith("url_primarysearch"))
                                        {
                                            section = "url_primarysearch";
                                            // A base line replaces primarySearchUrl with its split
                                            // parts, so the last such line in the file wins.
                                            if (!line.StartsWith("url_primarysearch.modify") &&
                                                !line.StartsWith("url_primarysearch.headers"))
                                                primarySearchUrl = ar;

                                            // Modify lines are appended at index
                                            // outputLines.Count, which keeps them in file order
                                            // next to the flow-control lines.
                                            if (line.StartsWith("url_primarysearch.modify"))
                                                outputLines[outputLines.Count] = line;

                                            if (line.StartsWith("url_primarysearch.headers"))
                                            {
                                                // Every headers line adds its segments to
                                                // primaryHeader, each followed by '|', so several
                                                // headers lines build one combined list.
                                                foreach (var header in ar)
                                                    primaryHeader = primaryHeader + header + "|";

                                                // The list is split again with empty entries
                                                // dropped. For example, lines "h1|h2" and "h3" give
                                                // "h1|h2|h3|" and then {"h1","h2","h3"}. Key 0 is
                                                // overwritten each time with the full list so far.
                                                primarySearchHeaders = primaryHeader.Split(new[] { '|' },
                                                    StringSplitOptions.RemoveEmptyEntries);
                                                primaryHeaderMap[0] = primarySearchHeaders;
                                            }
                                        }
                                        else
                                        {
                                            // url_mdb.headers lines work like the primary-search
                                            // headers: segments build up in mdbHeader, and the
                                            // whole list is stored under key 0 of mdbHeaderMap.
                                            if (line.StartsWith("url_mdb.headers"))
                                            {
                                                foreach (var header in ar)
                                                    mdbHeader = mdbHeader + header + "|";

                                                mdbHeaders = mdbHeader.Split(new[] { '|' },
                                                    StringSplitOptions.RemoveEmptyEntries);
                                                mdbHeaderMap[0] = mdbHeaders;
                                            }
                                            else
                                            {
                                                // The url_mdb_p1 to url_mdb_p8 branches share one
                                                // pattern. A base line replaces that page's URL
                                                // parts, and a .modify line is appended to
                                                // outputLines. Because the chain uses else branches,
                                                // only the first prefix that matches is acted on.
                                                if (line.StartsWith("url_mdb_p1"))
                                                {
                                                    section = "url_mdb_p1";
                                                    if (!line.StartsWith("url_mdb_p1.modify"))
                                                        mdbPage1Url = ar;
                                                    else
                                                        outputLines[outputLines.Count] = line;
                                                }
                                                else
                                                {
                                                    if (line.StartsWith("url_mdb_p2"))
                                                    {
                                                        section = "url_mdb_p2";
                                                        if (!line.StartsWith("url_mdb_p2.modify"))
                                                            mdbPage2Url = ar;
                                                        else
                                                            outputLines[outputLines.Count] = line;
                                                    }
                                                    else
                                                    {
                                                        if (line.StartsWith("url_mdb_p3"))
                                                        {
                                                            section = "url_mdb_p3";
                                                            if (!line.StartsWith("url_mdb_p3.modify"))
                                                                mdbPage3Url = ar;
                                                            else
                                                                outputLines[outputLines.Count] = line;
                                                        }
                                                        else
                                                        {
                                                            if (line.StartsWith("url_mdb_p4"))
                                                            {
                                                                section = "url_mdb_p4";
                                                                if (!line.StartsWith("url_mdb_p4.modify"))
                                                                    mdbPage4Url = ar;
                                                                else
                                                                    outputLines[outputLines.Count] =
                                                                        line;
                                                            }
                                                            else
                                                            {
                                                                if (line.StartsWith("url_mdb_p5"))
                                                                {
                                                                    section = "url_mdb_p5";
                                                                    if (!line.StartsWith("url_mdb_p5.modify"))
                                                                        mdbPage5Url = ar;
                                                                    else
                                                                        outputLines[outputLines.Count] =
                                                                            line;
                                                                }
                                                                else
                                                                {
                                                                    if (line.StartsWith("url_mdb_p6"))
                                                                    {
                                                                        section = "url_mdb_p6";
                                                                        if (!line.StartsWith("url_mdb_p6.modify"))
                                                                            mdbPage6Url = ar;
                                                                        else
                                                                            outputLines[
                                                                                outputLines.Count] = line;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (line.StartsWith("url_mdb_p7"))
                                                                        {
                                                                            section = "url_mdb_p7";
                                                                            if (!line.StartsWith("url_mdb_p7.modify"))
                                                                                mdbPage7Url = ar;
                                                                            else
                                                                                outputLines[
                                                                                    outputLines.Count] = line;
                                                                        }
                                                                        else
                                                                        {
                                                                            if (line.StartsWith("url_mdb_p8"))
                                                                            {
                                                                                section = "url_mdb_p8";
                                                                                if (!line.StartsWith(
                                                                                    "url_mdb_p8.modify"))
                                                                                    mdbPage8Url = ar;
                                                                                else
                                                                                    outputLines[
                                                                                        outputLines.Count] =
                                                                                        line;
                                                                            }
                                                                            else
                                                                            {
                                                                                // The eight subpage format checks are independent
                                                                                // ifs in the fall-through branch. Each sets section
                                                                                // and replaces that page's SubpageFormat, built from
                                                                                // ar. For example, "subpage_mdb_p1.format {format=D2
                                                                                // count=3|1" gives a two-element ar.
                                                                                if (line.StartsWith(
                                                                                    "subpage_mdb_p1.format"))
                                                                                {
                                                                                    section = "subpage_mdb_p1";
                                                                                    subpage1Format =
                                                                                        new SubpageFormat(ar);
                                                                                }

                                                                                if (line.StartsWith(
                                                                                    "subpage_mdb_p2.format"))
                                                                                {
                                                                                    section = "subpage_mdb_p2";
                                                                                    subpage2Format =
                                                                                        new SubpageFormat(ar);
                                                                                }

                                                                                if (line.StartsWith(
                                                                                    "subpage_mdb_p3.format"))
                                                                                {
                                                                                    section = "subpage_mdb_p3";
                                                                                    subpage3Format =
                                                                                        new SubpageFormat(ar);
                                                                                }

                                                                                if (line.StartsWith(
                                                                                    "subpage_mdb_p4.format"))
                                                                                {
                                                                                    section = "subpage_mdb_p4";
                                                                                    subpage4Format =
                                                                                        new SubpageFormat(ar);
                                                                                }

                                                                                if (line.StartsWith(
                                                                                    "subpage_mdb_p5.format"))
                                                                                {
                                                                                    section = "subpage_mdb_p5";
                                                                                    subpage5Format =
                                                                                        new SubpageFormat(ar);
                                                                                }

                                                                                if (line.StartsWith(
                                                                                    "subpage_mdb_p6.format"))
                                                                                {
                                                                                    section = "subpage_mdb_p6";
                                                                                    subpage6Format =
                                                                                        new SubpageFormat(ar);
                                                                                }

                                                                                if (line.StartsWith(
                                                                                    "subpage_mdb_p7.format"))
                                                                                {
                                                                                    section = "subpage_mdb_p7";
                                                                                    subpage7Format =
                                                                                        new SubpageFormat(ar);
                                                                                }

                                                                                if (line.StartsWith(
                                                                                    "subpage_mdb_p8.format"))
                                                                                {
                                                                                    section = "subpage_mdb_p8";
                                                                                    subpage8Format =
                                                                                        new SubpageFormat(ar);
                                                                                }

                                                                                // mdb_show_id lines are handled here, and all other
                                                                                // lines go to the property-driven branch in the
                                                                                // else.
                                                                                if (line.StartsWith("mdb_show_id"))
                                                                                {
                                                                                    section = "mdb_show_id";
                                                                                    if (line.StartsWith(
                                                                                        "mdb_show_id.scrub"))
                                                                                    {
                                                                                        // showIdScrubMap is created on the first scrub line.
                                                                                        // Each later scrub line is added under key Count, so
                                                                                        // the keys run 0, 1, 2 in file order.
                                                                                        if (showIdScrubMap ==
                                                                                            null)
                                                                                            showIdScrubMap =
                                                                                            new Dictionary<int, string[]>
                                                                                            {
                                                                                                [0] = ar
                                                                                            };
                                                                                        else
                                                                                            showIdScrubMap[
                                                                                                    showIdScrubMap
                                                                                                        .Count] =
                                                                                                ar;
                                                                                    }

                                                                                    // Show-id modify lines are kept for later processing
                                                                                    // in outputLines.
                                                                                    if (line.StartsWith(
                                                                                        "mdb_show_id.modify"))
                                                                                        outputLines[
                                                                                            outputLines.
                                                                                                Count
                                                                                        ] = line;
                                                                                }
                                                                                else
                                                                                {
                                                                                    // The properties of IEpisodeInfo<string> define
                                                                                    // which mdb_<Name> elements can be scrubbed or
                                                                                    // modified. The loop stops at the first property
                                                                                    // whose scrub or modify prefix matches the line.
                                                                                    foreach (var pProperty in typeof
                                                                                        (IEpisodeInfo<string>)
                                                                                        .GetProperties())
                                                                                    {
                                                                                        // The property with the same name on mdbSettings is
                                                                                        // looked up, because that is where scrub rules for
                                                                                        // this element are stored.
                                                                                        var getProperty =
                                                                                            mdbSettings.GetType()
                                                                                                .GetProperty(
                                                                                                    pProperty.Name);
                                                                                        // The '.' after the name keeps a short property name
                                                                                        // from matching lines meant for a longer name that
                                                                                        // begins with it.
                                                                                        if (line.StartsWith(
                                                                                            "mdb_" + pProperty.Name +
                                                                                            "."))
                                                                                        {
                                                                                            if (line.StartsWith(
                                                                                                "mdb_" + pProperty.Name +
                                                                                                ".scrub"))
                                                                                            {
                                                                                                // Scrub lines for an mdb_temp element set section to
                                                                                                // "none", and every other element sets section to
                                                                                                // its own mdb_ name.
                                                                                                if (!line.StartsWith(
                                                                                                    "mdb_temp"))
                                                                                                    section = "mdb_" +
                                                                                                              pProperty
                                                                                                                  .
                                                                                                                  Name;
                                                                                                else
                                                                                                    section = "none";
                                                                                                // The existing dictionary is read from mdbSettings,
                                                                                                // the split parts are added under key Count (so keys
                                                                                                // stay 0, 1, 2 in file order), and the same instance
                                                                                                // is written back.
                                                                                                var getValue =
                                                                                                    (Dictionary
                                                                                                        <int,
                                                                                                            string[]>)
                                                                                                    getProperty
                                                                                                        .GetValue(mdbSettings,
                                                                                                            null);
                                                                                                getValue.Add(
                                                                                                    getValue.Count,
                                                                                                    ar);
                                                                                                getProperty.SetValue(
                                                                                                    mdbSettings, getValue,
                                                                                                    null);
                                                                                                // Marking the line as recorded keeps it from being
                                                                                                // reported as an unknown element, and the break
                                                                                                // stops the search over the other properties.
                                                                                                recorded = true;
                                                                                                break;
                                                                                            }

                                                                                            if (line.StartsWith(
                                                                                                "mdb_" +
                                                                                                pProperty.Name +
                                                                                                ".modify"))
                                                                                            {
                                                                                                var enabled = true;
                                                                                                // If the interface property carries
                                                                                                // WGconsole.DisableGenericIniModify, the modify line
                                                                                                // is consumed but not added to outputLines.
                                                                                                foreach (var attribute in pProperty.GetPublicCustomAttributes(false).Cast<Attribute>())
                                                                                                {
                                                                                                    if (!(attribute is WGconsole
                                                                                                            .DisableGenericIniModify))
                                                                                                        continue;
                                                                                                    enabled = false;
                                                                                                    break;
                                                                                                }

                                                                                                if (enabled)
                                                                                                {
                                                                                                    // An mdb_temp modify line is stored with " // " and
                                                                                                    // the current section appended. For example, after
                                                                                                    // "mdb_title.scrub {...", an mdb_temp modify line is
                                                                                                    // stored ending in " // mdb_title". After an
                                                                                                    // mdb_temp scrub line it ends in " // none".
                                                                                                    if (!line
                                                                                                            .StartsWith(
                                                                                                                "mdb_temp"))
                                                                                                        outputLines[
                                                                                                            outputLines
                                                                                                                .
                                                                                                                Count] =
                                                                                                                line;
                                                                                                    else
                                                                                                        outputLines[
                                                                                                            outputLines
                                                                                                                .
                                                                                                                Count] =
                                                                                                                line +
                                                                                                                " // " +
                                                                                                                section;
                                                                                                }

                                                                                                // The line counts as recorded even when the
                                                                                                // attribute stopped it from being stored, so the
                                                                                                // unknown-element check does not reject it.
                                                                                                recorded = true;
                                                                                                break;
                                                                                            }
                                                                                        }
                                                                                    }

                                                                                    // The flow-control checks run for every line that
                                                                                    // reaches this branch. loop, end_loop, if, else,
                                                                                    // end_if, scope and end_scope lines are appended to
                                                                                    // outputLines in order.
                                                                                    if (line.StartsWith("loop"))
                                                                                    {
                                                                                        outputLines[
                                                                                        outputLines.
                                                                                            Count] = line;
                                                                                        // Seeing any loop line means end indices must be
                                                                                        // calculated after the scan.
                                                                                        loopstart = "start";
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        if (line.StartsWith(
                                                                                            "end_loop"))
                                                                                            outputLines[
                                                                                            outputLines.
                                                                                                Count] = line;
                                                                                        else
                                                                                        {
                                                                                            if (line.StartsWith("if"))
                                                                                            {
                                                                                                outputLines[
                                                                                                outputLines.
                                                                                                    Count] = line;
                                                                                                // Seeing any if line also triggers the end-index
                                                                                                // calculation after the scan.
                                                                                                ifstart = "start";
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                if (line.StartsWith(
                                                                                                    "else"))
                                                                                                {
                                                                                                    // A bare "else" becomes "else {" and "else ("
                                                                                                    // becomes "else {(", so every stored else line has a
                                                                                                    // '{' after the keyword, like other command lines.
                                                                                                    if (line ==
                                                                                                        "else")
                                                                                                        line =
                                                                                                            line +
                                                                                                            " {";
                                                                                                    if (
                                                                                                        line
                                                                                                            .StartsWith(
                                                                                                                "else ("))
                                                                                                        line = line
                                                                                                            .Replace(
                                                                                                                "else (",
                                                                                                                "else {(");
                                                                                                    outputLines[
                                                                                                    outputLines
                                                                                                        .Count] =
                                                                                                        line;
                                                                                                }

                                                                                                // This check is a separate if, so an else line
                                                                                                // stored above still passes through it and through
                                                                                                // the scope checks without matching them.
                                                                                                if (line.StartsWith(
                                                                                                    "end_if"))
                                                                                                    outputLines[
                                                                                                    outputLines
                                                                                                        .Count] =
                                                                                                        line;
                                                                                                else
                                                                                                {
                                                                                                    if (line
                                                                                                        .StartsWith(
                                                                                                            "scope"))
                                                                                                    {
                                                                                                        outputLines
                                                                                                            [
                                                                                                            outputLines
                                                                                                                .Count] =
                                                                                                                line;
                                                                                                        // hasScope makes the constructor call
                                                                                                        // SiteIniConfig.ApplyScopeRanges after the scan.
                                                                                                        hasScope =
                                                                                                            true;
                                                                                                    }

                                                                                                    if (line
                                                                                                        .StartsWith(
                                                                                                            "end_scope"))
                                                                                                        outputLines
                                                                                                        [
                                                                                                        outputLines
                                                                                                            .Count] =
                                                                                                            line;

                                                                                                    // Only lines that matched no mdb_<property> rule are
                                                                                                    // tested. If modifySuffixPattern or
                                                                                                    // scrubSuffixPattern matches, the first captured
                                                                                                    // group names the element in the exception.
                                                                                                    if (!recorded)
                                                                                                    {
                                                                                                        var match =
                                                                                                            modifySuffixPattern
                                                                                                                .Match
                                                                                                                (line);
                                                                                                        // The exception leaves the read loop at once. The
                                                                                                        // handler below attaches the file path and the
                                                                                                        // current lineNumber.
                                                                                                        if (match
                                                                                                            .Success
                                                                                                        )
                                                                                                            throw new
                                                                                                                InvalidSyntaxException(
                                                                                                                    $"Unkown element to modify: {match.Groups[1].Value}");
                                                                                                        match =
                                                                                                        scrubSuffixPattern
                                                                                                            .Match
                                                                                                                (line);
                                                                                                        if (match
                                                                                                            .Success
                                                                                                        )
                                                                                                            throw new
                                                                                                                InvalidSyntaxException(
                                                                                                                    $"Unkown element to scrub: {match.Groups[1].Value}");
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // If no headers line was seen, key 0 is set to null, so key 0 exists in
                        // both header maps once parsing succeeds, with null meaning no headers.
                        if (primaryHeaderMap.Keys.Count == 0)
                            primaryHeaderMap[0] = null;

                        if (mdbHeaderMap.Keys.Count == 0)
                            mdbHeaderMap[0] = null;
                    }
                    catch (InvalidSyntaxException ex)
                    {
                        // The exception is given the ini path and the counted line before being
                        // rethrown, and the bare throw keeps its original stack trace.
                        ex.File = iniPath;
                        ex.Line = lineNumber;
                        throw;
                    }
                }
                finally
                {
                    // The StringReader is disposed whether parsing finished or threw.
                    sr?.Dispose();
                }

                // A successful load is logged with the revision taken from the ini header.
                Log.LogLine(Log.Lvl.Basic, $"found: {iniPath} -- Revision {siteIniHeader.Revision.NumberString}");


                // Check Siteini software version and advice upgrade when needed
                var consoleVersion = (ConsoleVersion)Assembly.GetExecutingAssembly().GetName().Version;

                // The ini's minimum software version is compared with the running assembly's
                // version. A too-old console only gets warnings and a Utils.Wait(5.0) pause, and
                // loading carries on.
                if ((ConsoleVersion)siteIniHeader.MinSw > consoleVersion)
                {
                    Log.LogLine(Log.Lvl.Warning, $"Incompatible version of {iniPath}");
                    Log.LogLine(Log.Lvl.Warning, $"SW {consoleVersion} should be >= SiteIni {siteIniHeader.MinSw}: ");
                    Log.LogLine(Log.Lvl.Warning, $"Upgrade your LorveTro+Plus version to {siteIniHeader.MinSw} or higher!! @http://www.epg-downloads.example/download");
                    Utils.Wait(5.0);
                }


                // connect the scopes 
                if (hasScope)
                {
                    // Scope ranges are applied only when at least one scope line was seen.
                    SiteIniConfig.ApplyScopeRanges(outputLines, iniName);
                }

                // RemoveScopes runs on every load and its result replaces outputLines.
                outputLines = ScopeHelper.RemoveScopes(outputLines);

                if ((loopstart == "start") || (ifstart == "start"))
                {
                    // End indices are calculated only if a loop or if line exists. This runs
                    // before RemoveEndMarkers, while the end_loop and end_if lines are still in
                    // outputLines.
                    Utils.CalcEndIndex(outputLines, iniName);
                }

                // Scope settings are validated for the "mdbini" context on the list left after
                // scope removal.
                SiteIniConfig.ValidateScopeSettings("scope", "mdbini", outputLines, iniName);

                // After end markers are removed, outputLines holds the lines that
                // build_loop_line_locator works on.
                outputLines = SiteIniConfig.RemoveEndMarkers(outputLines);

                // pageIndex is derived from the final outputLines, so it has to be built last.
                pageIndex = build_loop_line_locator(outputLines);
            }

            #region Nested type: SubpageFormat

            /// <summary>
            /// Describes how numbered subpages are walked: a numeric Start, Count and Step (or
            /// their quoted text forms), and a two-character Format.
            /// </summary>
            public class SubpageFormat
            {
                /// <summary>
                /// Count stays 0 when no numeric count is given. It is also 0 when CountText holds
                /// a quoted count.
                /// </summary>
                public int Count;
                public int Start;
                /// <summary>
                /// Step defaults to 1 and is set to 0 when the step is given as quoted text in
                /// StepText.
                /// </summary>
                public int Step = 1;
                public string StepText = "";
                public string CountText = "";
                /// <summary>
                /// Format keeps "D0" unless the options contain a two-character format followed by
                /// whitespace.
                /// </summary>
                public string Format = "D0";
                

                /// <summary>
                /// Expects exactly two elements: the option text, and the start value taken from
                /// the text after the '|'.
                /// </summary>
                public SubpageFormat(string[] subpageArray)
                {
                    if (subpageArray.Length == 2)
                    {
                        // A start value that does not parse leaves Start at 0, because TryParse
                        // writes 0 on failure.
                        int.TryParse(subpageArray[1], out Start);
                        // The two characters after "format=" must be followed by whitespace. For
                        // example, "format=D2 count=4 step=2" with start "1" gives Format "D2",
                        // Count 4, Step 2 and Start 1, while a trailing "format=D2" with nothing
                        // after it leaves "D0".
                        var match1 = Regex.Match(subpageArray[0], "format=(.{2})\\s");
                        if (match1.Success)
                            Format = match1.Groups[1].Value;

                        // check for exact number of steps in subpages
                        var match = Regex.Match(subpageArray[0], @"count=(\d+)");
                        if (match.Success)
                        {
                            Count = int.Parse(match.Groups[1].Value);
                        }
                        else
                        {
                            // A quoted count is kept with its quotes, so count='abc' gives
                            // CountText "'abc'". It runs lazily from the first quote to the next
                            // one, and Count becomes 0.
                            match = Regex.Match(subpageArray[0], @"count=('.+?')");
                            if (match.Success)
                            {
                                CountText = match.Groups[1].Value;
                                Count = 0;
                            }
                        }

                        // check for step size in subpages
                        match = Regex.Match(subpageArray[0], @"step=(\d+)");
                        if (match.Success)
                        {
                            Step = int.Parse(match.Groups[1].Value);
                        }
                        else
                        {
                            // A quoted step works like a quoted count: StepText keeps the quotes
                            // and Step becomes 0.
                            match = Regex.Match(subpageArray[0], @"step=('.+?')");
                            if (match.Success)
                            {
                                StepText = match.Groups[1].Value;
                                Step = 0;
                            }
                        }
                    }
                    else
                    {
                        // Any other element count, such as a line without '|' giving one element,
                        // leaves every field at its default and only logs an error.
                        Log.LogLine(Log.Lvl.Error, "irregular mdb subpage list !");
                    }
                }
            }

            #endregion
        }

        #endregion

        #region Nested type: CandidateSelector

        private partial class CandidateSelector
        {
            /// <summary>
            /// These properties return the selector's own dictionary instances, so callers see, and
            /// can change, the stored nodes.
            /// </summary>
            public Dictionary<int, XmlNode> SelectedMovies => selectedMovieNodes;
            public Dictionary<int, XmlNode> SelectedSeries => selectedSeriesNodes;
            public Dictionary<int, XmlNode> NotSelected => notSelectedNodes;
            public Dictionary<string, Dictionary<int, XmlNode>> Selections => selectionGroups;

            private Dictionary<int, XmlNode> selectedMovieNodes = new Dictionary<int, XmlNode>();
            private Dictionary<int, XmlNode> selectedSeriesNodes = new Dictionary<int, XmlNode>();
            private Dictionary<int, XmlNode> notSelectedNodes = new Dictionary<int, XmlNode>();
            /// <summary>
            /// selectionGroups maps "series" and "movies" to the matching dictionaries, but only
            /// for those that ended up non-empty.
            /// </summary>
            private Dictionary<string, Dictionary<int, XmlNode>> selectionGroups = new Dictionary<string, Dictionary<int, XmlNode>>();

            /// <summary>
            /// Walks every /tv/programme node once in document order. For nodes on channels that
            /// are not excluded, it extracts the title, sub-title, desc and category text. It then
            /// runs the movie test and the series test independently, so a node can land in both.
            /// Nodes picked by neither test, and every node on an excluded channel, go to
            /// notSelectedNodes. Each dictionary uses consecutive integer keys from 0.
            /// </summary>
            public CandidateSelector(XmlDocument xmlDoc)
            {
                Log.LogLine(Log.Lvl.Info, "Selecting serie and movie candidates:");
                Log.LogLine(Log.Lvl.Info, "      s=serie-candidate  m=movie-candidate  b=both");
                var channelNodelist = xmlDoc.SelectNodes("/tv/programme");

                var si = 0;

                // mins and mins2 are minimum programme lengths built from the configured minutes.
                // Every *2 variable is the series counterpart of the movie setting next to it.
                var mins = new TimeSpan(0, mdbConfig.MovieSelectDuration, 0);
                var mustHaveCount = mdbConfig.MovieSelectMinimum;
                var mustHaveList = mdbConfig.MovieSelectMustHave;
                var containsList = mdbConfig.MovieSelectContains;
                var optionList = mdbConfig.MovieSelectOptional;
                var unselectList = mdbConfig.MovieUnselect;
                // flagmovie and flagseries hold the verdict for the current programme.
                // flagsetmatch and flagsetmatch2 record that the node was actually added, which
                // drives the 'b' marker.
                var flagmovie = true;
                var matchcount = 0;
                var movies = 0;
                var flagsetmatch = false;
                var mins2 = new TimeSpan(0, mdbConfig.SerieSelectDuration, 0);
                var mustHaveCount2 = mdbConfig.SerieSelectMinimum;
                var mustHaveList2 = mdbConfig.SerieSelectMustHave;
                var containsList2 = mdbConfig.SerieSelectContains;
                var optionList2 = mdbConfig.SerieSelectOptional;
                var unselectList2 = mdbConfig.SerieUnselect;
                var flagseries = true;
                var matchcount2 = 0;
                var series = 0;
                var flagsetmatch2 = false;
                var bothCount = 0;
                var last_ch_detected = "";
                // detectedChars builds one progress line per channel from 'm', 's', '.' and 'b'
                // markers. Its starting value "\n" means nothing has been recorded yet.
                var detectedChars = "\n";
                foreach (XmlNode allNodes in channelNodelist)
                {
                    flagsetmatch = false;
                    flagsetmatch2 = false;
                    // Each programme needs a channel attribute, because .Value is read from it
                    // directly.
                    var channel = allNodes.Attributes["channel"].Value;
                    var channelDetect = false;

                    // When the channel changes, the previous channel's progress is logged (or an
                    // empty line if there was none), followed by the new channel id. If programmes
                    // of one channel are not consecutive, that channel is announced again.
                    if (channel != last_ch_detected)
                    {
                        last_ch_detected = channel;
                        if (detectedChars == "\n")
                        {
                            Log.LogLine(Log.Lvl.Info, "");
                        }
                        else
                        {
                            Log.LogLine(Log.Lvl.Info, detectedChars);
                        }
                        Log.LogLine(Log.Lvl.Info, last_ch_detected);
                        detectedChars = "\n";
                        channelDetect = true;
                    }

                    string xmlTv = null;
                    var title = "";
                    var subtitle = "";
                    var desc = "";
                    var category = "";
                    var key = "";
                    // Channels whose id appears among the values of mdbConfig.ExcludedChannels
                    // skip all tests, and xmlTv stays null for them.
                    if (!mdbConfig.ExcludedChannels.ContainsValue(last_ch_detected))
                    {
                        xmlTv = allNodes.InnerXml.ToLower();
                        // The lower-cased inner XML is split at '<'. For example,
                        // "<title>foo</title><desc>bar.</desc>" gives "", "title>foo", "/title>",
                        // "desc>bar." and "/desc>". The "title>foo" piece yields tag "<title>" and
                        // text "foo".
                        var ar2 = xmlTv.Split('<');
                        if (ar2.Length > 1)
                        {
                            foreach (var tagPart in ar2)
                            {
                                var tag = "";
                                var index = tagPart.IndexOf(">", StringComparison.Ordinal);
                                if (index == -1) index = tagPart.IndexOf("<", StringComparison.Ordinal);
                                if (index != -1)
                                {
                                    tag = "<" + tagPart.Substring(0, index + 1);
                                    // Tags shorter than 50 characters are replaced by a space in
                                    // xmlTv. Longer ones stay in the text that "all" rules search.
                                    if (tag.Length < 50)
                                        xmlTv = xmlTv.Replace(tag, " ");
                                    // Text of repeated elements is joined with spaces. For
                                    // example, two title elements give "first second".
                                    if (tag.StartsWith("<title"))
                                        title = title + ("<" + tagPart).Replace(tag, "") + " ";
                                    if (tag.StartsWith("<sub-title"))
                                        subtitle = subtitle + ("<" + tagPart).Replace(tag, "") + " ";
                                    if (tag.StartsWith("<desc"))
                                        desc = desc + ("<" + tagPart).Replace(tag, "") + " ";
                                    if (tag.StartsWith("<category"))
                                        category = category + ("<" + tagPart).Replace(tag, "") + " ";
                                }

                                // These normalisations sit inside the fragment loop, so they run
                                // once per fragment. TrimEnd removes the trailing space left by
                                // each append, and '.' and ',' in xmlTv become spaces before
                                // programFilter's "lower" chain runs.
                                title = title.TrimEnd().ToLowerInvariant();
                                subtitle = subtitle.TrimEnd().ToLowerInvariant();
                                desc = desc.TrimEnd().ToLowerInvariant();
                                category = category.TrimEnd().ToLowerInvariant();
                                xmlTv = xmlTv.Replace(".", " ").Replace(",", " ");
                                xmlTv = programFilter.ApplyFilterChain(xmlTv, "lower", null);
                            }
                        }


                        // The movie test runs only when Movies2Select is set. Its steps, in order,
                        // are unselect rules, required XPath elements, minimum duration, contains
                        // rules, optional credits and the minimum match count.
                        if (mdbConfig.Movies2Select)
                        {
                            matchcount = 0;
                            flagmovie = true;
                            if (unselectList != null)
                            {
                                // The first unselect entry that matches rejects the programme as a
                                // movie and ends the scan.
                                foreach (var s1 in unselectList)
                                {
                                    key = "all";
                                    var value = s1.ToLowerInvariant();
                                    // "title=news" gives key "title" and value "news". "=news" and
                                    // plain "news" both give key "all". The key is compared as
                                    // written, the value is lower-cased, and text after a second
                                    // '=' is dropped.
                                    if (s1.Contains("="))
                                    {
                                        key = s1.Split('=')[0];
                                        if (key == "")
                                            key = "all";
                                        value = s1.Split('=')[1].ToLowerInvariant();
                                    }

                                    // Only title, sub-title, desc, category and all are recognised
                                    // keys, and any other key never matches. Except for title and
                                    // all, a rule needs the field to be non-empty. An empty value
                                    // such as "title=" matches, because Contains("") is true.
                                    if ((key == "title") & (title.Contains(value)))
                                        flagmovie = false;
                                    else
                                    {
                                        if (key == "sub-title" & subtitle != "" & subtitle.Contains(value))
                                            flagmovie = false;
                                        else
                                        {
                                            if (key == "desc" & desc != "" & desc.Contains(value))
                                                flagmovie = false;
                                            else
                                            {
                                                if (key == "category" & category != "" & category.Contains(value))
                                                    flagmovie = false;
                                                else
                                                {
                                                    if (key == "all" & xmlTv.Contains(value))
                                                        flagmovie = false;
                                                }
                                            }
                                        }
                                    }

                                    if (flagmovie == false)
                                        break;
                                }
                            }

                            if (flagmovie)
                            {
                                // Each must-have entry is an XPath tested against the programme
                                // node. Every hit adds 1 to matchcount, and any miss rejects the
                                // programme, though the loop still counts the remaining entries.
                                foreach (var requiredElement in mustHaveList)
                                {
                                    if (allNodes.SelectSingleNode(requiredElement) == null)
                                    {
                                        flagmovie = false;
                                    }
                                    else
                                    {
                                        matchcount++;
                                    }
                                }
                            }

                            if (flagmovie)
                            {
                                // Programme length is stop minus start, both converted by
                                // Utils.ConvertToTime. For example, 20:00 to 21:30 is 90 minutes
                                // and fails a MovieSelectDuration of 100.
                                var pdate = Utils.ConvertToTime(allNodes.Attributes["start"].Value);
                                if (Utils.ConvertToTime(allNodes.Attributes["stop"].Value) - pdate < mins)
                                {
                                    flagmovie = false;
                                }
                            }

                            // A null contains list sets no requirement. Otherwise the flag starts
                            // false and the first matching entry sets it back to true.
                            if (flagmovie && containsList != null)
                            {
                                flagmovie = false;
                                foreach (var s1 in containsList)
                                {
                                    key = "all";
                                    var value = s1.ToLowerInvariant();
                                    if (s1.Contains("="))
                                    {
                                        key = s1.Split('=')[0];
                                        if (key == "")
                                            key = "all";
                                        value = s1.Split('=')[1].ToLowerInvariant();
                                    }

                                    if ((key == "title") & (title.Contains(value)))
                                        flagmovie = true;
                                    else
                                    {
                                        if (key == "sub-title" & subtitle != "" & subtitle.Contains(value))
                                            flagmovie = true;
                                        else
                                        {
                                            if (key == "desc" & desc != "" & desc.Contains(value))
                                                flagmovie = true;
                                            else
                                            {
                                                if (key == "category" & category != "" & category.Contains(value))
                                                    flagmovie = true;
                                                else
                                                {
                                                    if (key == "all" & xmlTv.Contains(value))
                                                        flagmovie = true;
                                                }
                                            }
                                        }
                                    }

                                    if (flagmovie)
                                        break;
                                }
                            }

                            if (flagmovie)
                            {
                                // Optional credits add whatever CountCredits returns to the count
                                // of must-have hits.
                                matchcount += CountCredits(optionList, allNodes);
                            }

                            // For example, two must-have hits plus 1 from CountCredits give 3,
                            // which meets a MovieSelectMinimum of 3. The node is stored under the
                            // next movie key, and 'm' is logged.
                            if ((matchcount >= mustHaveCount) & flagmovie)
                            {
                                selectedMovieNodes.Add(movies, allNodes);
                                movies++;
                                flagsetmatch = true;
                                detectedChars += "m";
                            }
                            else
                            {
                                // A rejected movie check logs '.', and clearing flagmovie lets the
                                // node reach notSelectedNodes below unless the series test picks
                                // it.
                                flagmovie = false;
                                detectedChars += ".";
                            }
                        }
                        else
                        {
                            // When movie selection is off, flagmovie is forced false so that only
                            // the series result decides the node's fate.
                            flagmovie = false;
                        }

                        // The series test repeats the movie steps with the Serie* settings. Its
                        // unselect loop scans all entries without a break, but entries only ever
                        // clear the flag, so the outcome is the same.
                        if (mdbConfig.Series2Select)
                        {
                            matchcount2 = 0;
                            flagseries = true;
                            if (unselectList2 != null)
                            {
                                foreach (var s1 in unselectList2)
                                {
                                    key = "all";
                                    var value = s1.ToLowerInvariant();
                                    if (s1.Contains("="))
                                    {
                                        key = s1.Split('=')[0];
                                        if (key == "")
                                            key = "all";
                                        value = s1.Split('=')[1].ToLowerInvariant();
                                    }

                                    if ((key == "title") & (title.Contains(value)))
                                        flagseries = false;
                                    else
                                    {
                                        if (key == "sub-title" & subtitle != "" & subtitle.Contains(value))
                                            flagseries = false;
                                        else
                                        {
                                            if (key == "desc" & desc != "" & desc.Contains(value))
                                                flagseries = false;
                                            else
                                            {
                                                if (key == "category" & category != "" & category.Contains(value))
                                                    flagseries = false;
                                                else
                                                {
                                                    if (key == "all" & xmlTv.Contains(value))
                                                        flagseries = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            if (flagseries)
                            {
                                foreach (var requiredElement in mustHaveList2)
                                {
                                    if (allNodes.SelectSingleNode(requiredElement) == null)
                                    {
                                        flagseries = false;
                                    }
                                    else
                                    {
                                        matchcount2++;
                                    }
                                }
                            }

                            if (flagseries)
                            {
                                var pdate = Utils.ConvertToTime(allNodes.Attributes["start"].Value);
                                if (Utils.ConvertToTime(allNodes.Attributes["stop"].Value) - pdate < mins2)
                                {
                                    flagseries = false;
                                }
                            }

                            if (flagseries && containsList2 != null)
                            {
                                flagseries = false;
                                foreach (var s1 in containsList2)
                                {
                                    key = "all";
                                    var value = s1.ToLowerInvariant();
                                    if (s1.Contains("="))
                                    {
                                        key = s1.Split('=')[0];
                                        if (key == "")
                                            key = "all";
                                        value = s1.Split('=')[1].ToLowerInvariant();
                                    }
                                    if ((key == "title") & (title.Contains(value)))
                                        flagseries = true;
                                    else
                                    {
                                        if (key == "sub-title" & subtitle != "" & subtitle.Contains(value))
                                            flagseries = true;
                                        else
                                        {
                                            if (key == "desc" & desc != "" & desc.Contains(value))
                                                flagseries = true;
                                            else
                                            {
                                                if (key == "category" & category != "" & category.Contains(value))
                                                    flagseries = true;
                                                else
                                                {
                                                    if (key == "all" & xmlTv.Contains(value))
                                                        flagseries = true;
                                                }
                                            }
                                        }
                                    }
                                    if (flagseries == true)
                                        break;
                                }
                            }

                            if (flagseries)
                            {
                                matchcount2 += CountCredits(optionList2, allNodes);
                            }

                            // A node that meets the series minimum is stored under the next series
                            // key, and 's' is logged.
                            if ((matchcount2 >= mustHaveCount2) & flagseries)
                            {
                                selectedSeriesNodes.Add(series, allNodes);
                                series++;
                                flagsetmatch2 = true;
                                detectedChars += "s";
                            }
                            else
                            {
                                flagseries = false;
                                detectedChars += ".";
                            }
                        }
                        else
                        {
                            flagseries = false;
                        }

                        // A node picked by both tests logs "msb" in total and is counted in
                        // bothCount.
                        if (flagsetmatch && flagsetmatch2)
                        {
                            detectedChars += "b";
                            bothCount++;
                        }
                    }
                    else
                    {
                        if (channelDetect)
                        {
                            // On an excluded channel's first programme, the progress text is
                            // replaced by this notice, which is logged at the next channel change
                            // or at the end. Later programmes of that channel add no markers.
                            detectedChars = "-- no MDB data requested, channel excluded in mdb.config";
                        }

                        // Excluded nodes go straight to notSelectedNodes. Because xmlTv stays null
                        // for them, the check below cannot add them a second time.
                        notSelectedNodes.Add(si, allNodes);
                        si++;
                    }


                    // A node picked by neither test gets one more '.', so a programme rejected by
                    // both enabled tests shows as "...".
                    if (xmlTv != null && !flagmovie && !flagseries)
                    {
                        notSelectedNodes.Add(si, allNodes);
                        si++;
                        detectedChars += ".";
                    }
                }

                // The progress line of the last channel is written here, because it is otherwise
                // logged only when the channel changes.
                Log.LogRaw(Log.Lvl.Info, detectedChars);
                // Empty result sets are left out of Selections, and series is added before movies.
                if (selectedSeriesNodes.Count != 0)
                    selectionGroups.Add("series", selectedSeriesNodes);
                if (selectedMovieNodes.Count != 0)
                    selectionGroups.Add("movies", selectedMovieNodes);
                // The inspected count covers every programme node, including those on excluded
                // channels.
                Log.LogLine(Log.Lvl.Info, $"\nNumber of Shows inspected : {channelNodelist.Count}");
                Log.LogLine(Log.Lvl.Info, $"Candidates found: {movies} movie / {series} serie / {bothCount} both");
                Log.LogLine(Log.Lvl.Info, "");
            }
        }

        #endregion
    }
}
