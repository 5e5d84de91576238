/*
 * Applies scraper instructions to the element values this processor holds and decides whether
 * conditional operations run. ApplyElementUpdates routes a token name to a property on Index,
 * Detail, Subdetail, the globals, the current Mdb match or a named field, and replaces its value
 * with ProcessElement's result. TryApplyElementValue runs one step of an `each ... in ...` loop by
 * copying one '|'-separated value into a temp-element property. ExtractOptions replaces escape
 * sequences with placeholders and passes the text in parentheses through keyword and option
 * patterns. EvaluateCondition turns bracketed conditions into true/false tokens for
 * Utils.Rpn_bool, and EvaluateComparison tests each single comparison, decoding those same
 * placeholders on its right-hand value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;
using WGconsole;




namespace Xmltv

{

    internal partial class ElementProcessor

    {
        /// <summary>
        /// Finds where a token's value lives and replaces it with ProcessElement applied to the
        /// current value, so each operation works on what earlier operations left. Groups are tried
        /// in a fixed order: Index properties as "index_&lt;name&gt;", Detail properties by bare
        /// name, Subdetail properties as "subdetail_&lt;name&gt;", ExtraStringInfo properties as
        /// "global_&lt;name&gt;", IEpisodeInfo&lt;string&gt; properties as "mdb_&lt;name&gt;", then
        /// the switch of fixed names. A token such as "index_start" therefore reaches the switch
        /// only if Index has no property named start.
        /// </summary>
        private void ApplyElementUpdates(string token, string[] tokenValues, string startTime, bool isGlobal)
        {
            var matched = false;
            // matched starts false, so this first block always runs; the flag then gates each
            // later block.
            if (!matched)
            {
                // Properties are found by reflection on the runtime type of Index. The current
                // value is read through ToString and the string result is written back with
                // SetValue, so only string-typed properties can take it without an exception.
                foreach (var pi in this.Index.GetType().GetProperties())
                    if (token.Equals("index_" + pi.Name))
                    {
                        var result = ProcessElement(pi.GetValue(this.Index).ToString(), tokenValues, startTime);
                        pi.SetValue(this.Index, result);
                        matched = true;
                        break;
                    }
            }
            if (!matched)
            {
                // Detail properties match the token name with no prefix.
                foreach (var pi in this.Detail.GetType().GetProperties())
                    if (token.Equals(pi.Name))
                    {
                        var result = ProcessElement(pi.GetValue(this.Detail).ToString(), tokenValues, startTime);
                        pi.SetValue(this.Detail, result);
                        matched = true;
                        break;
                    }
            }
            if (!matched)
            {
                foreach (var pi in this.Subdetail.GetType().GetProperties())
                    if (token.Equals("subdetail_" + pi.Name))
                    {
                        var result = ProcessElement(pi.GetValue(this.Subdetail).ToString(), tokenValues, startTime);
                        pi.SetValue(this.Subdetail, result);
                        matched = true;
                        break;
                    }
            }
            if (!matched)
            {
                // Globals are read from the processor's own globalData. In a per-channel pass
                // (isGlobal false), a non-empty result is also copied to ChannelToUpdate.Globals,
                // so an empty result leaves the channel's existing value alone.
                foreach (var pi in typeof(ExtraStringInfo).GetProperties())
                    if (token.Equals("global_" + pi.Name))
                    {
                        pi.SetValue(this.globalData, ProcessElement(pi.GetValue(this.globalData).ToString(), tokenValues, startTime));
                        if (!isGlobal && pi.GetValue(this.globalData).ToString() != "")
                            pi.SetValue(this.ChannelToUpdate.Globals, pi.GetValue(this.globalData).ToString());
                        break;
                    }
            }
            // This branch needs a current match with a non-null Mdb. Property names come from the
            // IEpisodeInfo<string> interface but are looked up again on Mdb's runtime type,
            // because reading and writing go through that object.
            if (!matched && LocalDbRebuilder.currentMatch != null && LocalDbRebuilder.currentMatch.Mdb != null)
            {
                foreach (var pi in typeof(IEpisodeInfo<string>).GetProperties())
                    if (token.Equals("mdb_" + pi.Name))
                    {
                        var pix = LocalDbRebuilder.currentMatch.Mdb.GetType().GetProperty(pi.Name);
                        var result = ProcessElement(pix.GetValue(LocalDbRebuilder.currentMatch.Mdb).ToString(), tokenValues, startTime);
                        pix.SetValue(LocalDbRebuilder.currentMatch.Mdb, result);
                        matched = true;
                        break;
                    }
            }
            // Fixed names for fields that are not reflected properties. "index_start",
            // "index_stop", "start" and "stop" also set addDayOffset to true; this method never
            // sets it back to false.
            if (!matched)
                switch (token)
                {
                    case "index_showsplit":
                        this.accumulatedShows = ProcessElement(this.accumulatedShows, tokenValues, startTime);
                        break;
                    case "index_urlshow":
                        this.urlShow = ProcessElement(this.urlShow, tokenValues, startTime);
                        break;
                    case "index_urlshow_preload":
                        this.indexUrlShowPreload = ProcessElement(this.indexUrlShowPreload, tokenValues, startTime);
                        break;
                    case "index_urlsubdetail":
                        this.indexUrlSub = ProcessElement(this.indexUrlSub, tokenValues, startTime);
                        break;
                    case "index_start":
                        this.addDayOffset = true;
                        this.indexStart = ProcessElement(this.indexStart, tokenValues, startTime);
                        break;
                    case "index_stop":
                        this.addDayOffset = true;
                        this.indexStop = ProcessElement(this.indexStop, tokenValues, startTime);
                        break;
                    case "index_duration":
                        this.indexDuration = ProcessElement(this.indexDuration, tokenValues, startTime);
                        break;
                    case "index_site_channel":
                        this.indexSiteChannel = ProcessElement(this.indexSiteChannel, tokenValues, startTime);
                        break;
                    case "index_site_id":
                        this.indexSiteId = ProcessElement(this.indexSiteId, tokenValues, startTime);
                        break;
                    case "index_urlchannellogo":
                        this.urlChannelLogo = ProcessElement(this.urlChannelLogo, tokenValues, startTime);
                        break;
                    case "index_date":
                        this.dateValue = ProcessElement(this.dateValue, tokenValues, startTime);
                        break;
                    case "index_variable_element":
                        this.indexVariableElement = ProcessElement(this.indexVariableElement, tokenValues, startTime);
                        // As with globals, only a non-empty value in a per-channel pass is stored
                        // on ChannelToUpdate.
                        if (!isGlobal && this.indexVariableElement != "")
                            this.ChannelToUpdate.VariableElement = this.indexVariableElement;
                        break;
                    case "url_index":
                        this.urlIndex = ProcessElement(this.urlIndex, tokenValues, startTime);
                        break;
                    case "stop":
                        this.addDayOffset = true;
                        this.stop = ProcessElement(this.stop, tokenValues, startTime);
                        break;
                    case "duration":
                        this.duration = ProcessElement(this.duration, tokenValues, startTime);
                        break;
                    case "start":
                        this.addDayOffset = true;
                        this.start = ProcessElement(this.start, tokenValues, startTime);
                        break;
                    case "urlsubdetail":
                        this.urlSubdetail = ProcessElement(this.urlSubdetail, tokenValues, startTime);
                        break;
                    case "sort_by":
                        this.sortBy = ProcessElement(this.sortBy, tokenValues, startTime);
                        break;
                    // These cases read and write properties of the static
                    // LocalDbRebuilder.currentMatch, so they act on whichever match is current at
                    // the time of the call.
                    case "url_primarysearch":
                        LocalDbRebuilder.currentMatch.UrlPrimary = ProcessElement(LocalDbRebuilder.currentMatch.UrlPrimary, tokenValues, startTime);
                        break;
                    case "url_mdb_p1":
                        LocalDbRebuilder.currentMatch.UrlP1 = ProcessElement(LocalDbRebuilder.currentMatch.UrlP1, tokenValues, startTime);
                        break;
                    case "url_mdb_p2":
                        LocalDbRebuilder.currentMatch.UrlP2 = ProcessElement(LocalDbRebuilder.currentMatch.UrlP2, tokenValues, startTime);
                        break;
                    case "url_mdb_p3":
                        LocalDbRebuilder.currentMatch.UrlP3 = ProcessElement(LocalDbRebuilder.currentMatch.UrlP3, tokenValues, startTime);
                        break;
                    case "url_mdb_p4":
                        LocalDbRebuilder.currentMatch.UrlP4 = ProcessElement(LocalDbRebuilder.currentMatch.UrlP4, tokenValues, startTime);
                        break;
                    case "url_mdb_p5":
                        LocalDbRebuilder.currentMatch.UrlP5 = ProcessElement(LocalDbRebuilder.currentMatch.UrlP5, tokenValues, startTime);
                        break;
                    case "url_mdb_p6":
                        LocalDbRebuilder.currentMatch.UrlP6 = ProcessElement(LocalDbRebuilder.currentMatch.UrlP6, tokenValues, startTime);
                        break;
                    case "url_mdb_p7":
                        LocalDbRebuilder.currentMatch.UrlP7 = ProcessElement(LocalDbRebuilder.currentMatch.UrlP7, tokenValues, startTime);
                        break;
                    case "url_mdb_p8":
                        LocalDbRebuilder.currentMatch.UrlP8 = ProcessElement(LocalDbRebuilder.currentMatch.UrlP8, tokenValues, startTime);
                        break;
                    case "mdb_show_id":
                        LocalDbRebuilder.currentMatch.ShowId = ProcessElement(LocalDbRebuilder.currentMatch.ShowId, tokenValues, startTime);
                        break;

                }
        }

        /// <summary>
        /// Carries out one iteration of an `each "&lt;attribute&gt;" in "&lt;source&gt;"` loop: the
        /// source element's value is split on '|' and the entry at current_loopvalue is stored in
        /// the named attribute. Returns false when the source does not resolve, the index is past
        /// the last entry or greater than loop_max, or the attribute name is not allowed; any of
        /// these ends the loop. With source value "a|b|c" and loop_max 5, indexes 0 to 2 assign a,
        /// b and c, and index 3 returns false. update_mode only controls logging.
        /// </summary>
        private bool TryApplyElementValue(string text, int current_loopvalue, int loop_max, bool update_mode)
        {
            var loopisok = true;
            var found = false;
            // Single quotes become double quotes so both quoting styles fit the double-quote
            // patterns below.
            text = text.Replace("'", "\"");
            // The first pattern targets the quoted name after "each" and the second the quoted
            // name after "in"; both go through ApplyOperation with CaptureGroup.Whole.
            var fullAttName = ApplyOperation(text, @"each\s""([^""\\]*(?:\.[^""\\]*)*)""+\s*", "", CaptureGroup.Whole, CaseMode.Sensitive, false, "|");
            var fullDestElName = ApplyOperation(text, @"each\s.+?\sin\s""([^""\\]*(?:\.[^""\\]*)*)""", "", CaptureGroup.Whole, CaseMode.Sensitive, false, "|");
            var fullElVal = ResolveToken(fullDestElName);
            if (fullElVal == "" & update_mode)
                Log.LogLine(Log.Lvl.logall, "     warning: empty " + fullDestElName);
            // If ResolveToken hands back its own input, the name is not a known element, so the
            // loop is refused.
            if (fullElVal == fullDestElName)
            {
                Log.LogLine(Log.Lvl.error, fullDestElName + " not permitted!");
                loopisok = false;
            }
            // The split still runs after a refusal, but its result is used only while loopisok is
            // true.
            var fullElVals = fullElVal.Split('|');
            if (loopisok)
                if (current_loopvalue < fullElVals.Length && current_loopvalue <= loop_max)
                {
                    loopisok = true;
                    if (!found)
                    {
                        // Property groups are searched in turn. For the index, detail, subdetail
                        // and mdb groups, only properties carrying the TempElement attribute can
                        // receive loop values; the global_ search accepts any ExtraStringInfo
                        // property.
                        foreach (var pi in this.indexData.GetType().GetProperties())
                        {
                            foreach (var attr in pi.GetPublicCustomAttributes(false).Cast<Attribute>())
                            {
                                if (attr is TempElement)
                                {
                                    if ("index_" + pi.Name == fullAttName)
                                    {
                                        pi.SetValue(this.indexData, fullElVals[current_loopvalue]);
                                        found = true;
                                        break;
                                    }
                                }
                            }
                            if (found) break;
                        }
                    }
                    if (!found)
                    {
                        foreach (var pi in this.detailElements.GetType().GetProperties())
                        {
                            foreach (var attr in pi.GetPublicCustomAttributes(false).Cast<Attribute>())
                            {
                                if (attr is TempElement)
                                {
                                    // Detail properties answer to both the bare name and a
                                    // "detail_" prefix.
                                    if (pi.Name == fullAttName || "detail_" + pi.Name == fullAttName)
                                    {
                                        pi.SetValue(this.detailElements, fullElVals[current_loopvalue]);
                                        found = true;
                                        break;
                                    }
                                }
                            }
                            if (found) break;
                        }
                    }
                    if (!found)
                    {
                        foreach (var pi in this.subdetailElements.GetType().GetProperties())
                        {
                            foreach (var attr in pi.GetPublicCustomAttributes(false).Cast<Attribute>())
                            {
                                if (attr is TempElement)
                                {
                                    if ("subdetail_" + pi.Name == fullAttName)
                                    {
                                        pi.SetValue(this.subdetailElements, fullElVals[current_loopvalue]);
                                        found = true;
                                        break;
                                    }
                                }
                            }
                            if (found) break;
                        }
                    }
                    if (!found)
                    {
                        foreach (var pi in typeof(ExtraStringInfo).GetProperties())
                        {
                            if ("global_" + pi.Name == fullAttName)
                            {
                                // Global loop values go straight to ChannelToUpdate.Globals, not
                                // to globalData.
                                pi.SetValue(this.ChannelToUpdate.Globals, fullElVals[current_loopvalue]);
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        foreach (var pi in typeof(IEpisodeInfo<string>).GetProperties())
                        {
                            foreach (var attr in pi.GetPublicCustomAttributes(false).Cast<Attribute>())
                            {
                                if (attr is TempElement)
                                {
                                    if ("mdb_" + pi.Name == fullAttName)
                                    {
                                        // As in ApplyElementUpdates, the property is found again
                                        // on Mdb's runtime type before writing.
                                        var pix = LocalDbRebuilder.currentMatch.Mdb.GetType().GetProperty(pi.Name);
                                        pix.SetValue(LocalDbRebuilder.currentMatch.Mdb, fullElVals[current_loopvalue]);
                                        found = true;
                                        break;
                                    }
                                }
                            }
                            if (found) break;
                        }

                    }

                    // Variable-element names are handled directly. Any other unmatched name makes
                    // this iteration fail and is logged as an error.
                    if (!found)
                        switch (fullAttName)
                        {

                            case "index_variable_element":
                                this.ChannelToUpdate.VariableElement = fullElVals[current_loopvalue];
                                break;
                            case "mdb_variable_element":
                                LocalDbRebuilder.currentMatch.Mdb.variable_element = fullElVals[current_loopvalue];
                                break;
                            default:
                                loopisok = false;
                                Log.LogLine(Log.Lvl.error, fullAttName + " not permitted!");
                                Log.LogLine(Log.Lvl.logall, "Loop condition: " + false);
                                break;
                        }
                    if (loopisok & update_mode)
                    {
                        Log.LogLine(Log.Lvl.logall, "     " + fullAttName + " = " + fullElVals[current_loopvalue]);
                        Log.LogLine(Log.Lvl.logall, "     Loop condition: " + true);
                    }
                }
                else
                {
                    // Running out of values is the normal end of a loop, so it is logged only at
                    // logall level and only in update mode.
                    loopisok = false;
                    if (update_mode)
                        Log.LogLine(Log.Lvl.logall, "     no more elementvalues in " + fullDestElName);
                }


            return loopisok;
        }

        /// <summary>
        /// Returns the element-value part of a scraper argument list, taken from the text inside
        /// the parentheses. Escaped characters are first swapped for placeholders such as
        /// "!?curver!?", so escaped parentheses, pipes, braces and quotes are not taken as syntax.
        /// The placeholders stay in the result and are decoded later, for example on the right-hand
        /// value in EvaluateComparison. Returns "" when the text lacks either parenthesis.
        /// </summary>
        private string ExtractOptions(string scraperstring)
        {
            var ElValToUse = "";
            if (scraperstring.Contains(@"\)"))
                scraperstring = scraperstring.Replace(@"\)", "!?curver!?");
            if (scraperstring.Contains(@"\("))
                scraperstring = scraperstring.Replace(@"\(", "!?curvel!?");
            if (scraperstring.Contains(@"\|"))
                scraperstring = scraperstring.Replace(@"\|", "!??!");
            if (scraperstring.Contains(@"\{"))
                scraperstring = scraperstring.Replace(@"\{", "!?curll!?");
            if (scraperstring.Contains("\\\""))
                scraperstring = scraperstring.Replace("\\\"", "!?double!?");
            if (scraperstring.Contains(@"\'"))
                scraperstring = scraperstring.Replace(@"\'", "!?single!?");

            // Only the text between the first '(' and the next '(' is used, and every ')' in it is
            // dropped. For "(notnull max=5 x)" the text after keyword removal and trimming is
            // "max=5 x".
            if (scraperstring.Contains('(') & scraperstring.Contains(')'))
            {
                // "notnull" is removed before "null", so no stray "not" is left behind.
                ElValToUse = scraperstring.Split('(')[1].Replace(")", "").
                    Replace("notnull", "").
                    Replace("null", "").
                    Replace("anycase", "").
                    Trim();

                // Each ApplyOperation call gets a pattern for one option family, in this order:
                // debug levels, quoted options (tags, separator, link, target,
                // regexgroupseparator), numeric if/loop, unquoted settings such as max= or
                // format=, removeduplicates, keepfirst/keeplast, a sort direction with its type,
                // timezone, and pattern="...".
                ElValToUse = ApplyOperation(ElValToUse, @"(debug(?:\.\d+)*\s*)", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
                ElValToUse = ApplyOperation(ElValToUse, @"(?:tags|separator|link|target|regexgroupseparator)=(?:""[^""\\]*(?:\.[^""\\]*)*"")+\s*", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
                ElValToUse = ApplyOperation(ElValToUse, @"(?:if|loop)=(?:\d+)\s*", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
                ElValToUse = ApplyOperation(ElValToUse, @"(?:format|max|type|style|scope|span)=\S+\s*", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
                ElValToUse = ApplyOperation(ElValToUse, @"(?:removeduplicates)(?:=\S+)*\s*", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
                ElValToUse = ApplyOperation(ElValToUse, @"(keepfirst|keeplast)*\s*", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
                ElValToUse = ApplyOperation(ElValToUse, @"(?:ascending|descending),(?:string|integer|datetime)", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
                ElValToUse = ApplyOperation(ElValToUse, "(\"*?timezone=.+\"*?)\\s*", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
                ElValToUse = ApplyOperation(ElValToUse, "(pattern=\".+?(?:\"\".+?)*\")", "", CaptureGroup.Whole, CaseMode.Insensitive, false, "|");
            }

            return ElValToUse.Trim();
        }

        /// <summary>
        /// Decides whether an operation runs for attributeValue; an empty conditionString means it
        /// always runs. A plain condition goes to EvaluateComparison. A compound condition, where a
        /// bracketed condition is followed by whitespace and later a '!' or '&amp;', is cut into
        /// condition and operator tokens and handed to Utils.Rpn_bool. For "[~ 'x'] [= 'y'] &amp;"
        /// the pieces are "~ 'x'", " ", "= 'y'" and " &amp;", which become a true/false token,
        /// another true/false token and "&amp;".
        /// </summary>
        public bool EvaluateCondition(string attributeValue, string conditionString, bool logbool)
        {

            var thorough = false;
            if (conditionString == "")
                thorough = true;

            if (!thorough)
            {


                if (Regex.Matches(conditionString, @"(\[.+\]\s.*(!|&|!\?\?!|^))", RegexOptions.IgnoreCase).Count > 0)
                {
                    // Escaped brackets are parked as placeholders so they survive the split, then
                    // restored inside each condition. Spaces just inside brackets are removed so a
                    // condition piece never starts with a space. "!??!", the placeholder for an
                    // escaped pipe, becomes '|' so it can serve as an operator token.
                    conditionString = conditionString.Replace(@"\[", "!?hl?!").Replace(@"\]", "!?hr?!").Replace("[ ", "[").Replace(" ]", "]").Replace("!??!", "|");
                    var pieces = new List<string>(conditionString.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries));
                    var Tpieces = new List<string>();
                    for (var i = 0; i < pieces.Count; i++)
                    {
                        if (pieces[i] != " ")
                        {
                            // After the split, a piece that starts with a space lay between
                            // brackets and holds operators; any other piece is treated as a
                            // condition.
                            if (!pieces[i].StartsWith(" "))
                            {
                                pieces[i] = pieces[i].Replace("!?hl?!", "[").Replace("!?hr?!", "]");
                                if (logbool)
                                    Log.LogLine(Log.Lvl.logall, "   Condition [" + pieces[i] + "] :");
                                if (EvaluateComparison(pieces[i], attributeValue, thorough, logbool))
                                    Tpieces.Add("true");
                                else
                                    Tpieces.Add("false");
                            }
                            else
                            {
                                pieces[i] = pieces[i].Trim();
                                // A single-character operator is added as is; a run such as "& !"
                                // is split on whitespace into separate tokens.
                                if (pieces[i].Length == 1)
                                    Tpieces.Add(pieces[i]);
                                else
                                {
                                    var operatorTokens = pieces[i].Split();
                                    foreach (var s in operatorTokens)
                                    {
                                        Tpieces.Add(s);
                                    }
                                }
                            }
                        }
                    }

                    // Tokens are passed in their written order, and logbool is forwarded for
                    // logging.
                    thorough = Utils.Rpn_bool(Tpieces, logbool);
                }
                else
                    thorough = this.EvaluateComparison(conditionString, attributeValue, thorough, logbool);
            }
            // Silent suppresses this message as well as the per-comparison logging.
            if (!thorough & logbool & !Silent)
                Log.LogLine(Log.Lvl.logall, "Operation not applied!");
            return thorough;
        }

        /// <summary>
        /// Evaluates one comparison against an element value and returns true if it holds, starting
        /// from the found value passed in. The part is split on both quote characters. Three pieces
        /// mean `op 'right'`, with the left side taken from attributevalue; five pieces mean
        /// `'left' op 'right'`. Any other count leaves both sides and the operator empty. A side
        /// that ResolveToken returns unchanged is not a known element and becomes empty.
        /// </summary>
        private bool EvaluateComparison(string part, string attributevalue, bool found, bool logbool)
        {
            var value0 = ""; var value1 = "";
            var operation = "";
            var pipes2 = part.Split('\'', '"');
            // A part that ends in a single quote marks the right side as an element name to
            // resolve; one that ends in a double quote keeps it as literal text. For `~ "abc"` the
            // split gives "~ ", "abc", "" and value1 stays "abc". For `= 'title'`, value1 is
            // ResolveToken("title"), or "" if that does not resolve.
            var matchesEnd = (part.LastIndexOf("'") == part.Length - 1);
            if (pipes2.Length == 3)
            {
                // In the three-piece form, the left side is resolved from the lowercased, trimmed
                // attributevalue.
                value0 = ResolveToken(attributevalue.ToLower().Trim());
                if (value0 == attributevalue.ToLower().Trim())
                {
                    value0 = "";
                }
                operation = pipes2[0];
                if (matchesEnd)
                {
                    value1 = ResolveToken(pipes2[1].ToLower().Trim());
                    if (value1 == pipes2[1].ToLower().Trim())
                    {
                        value1 = "";
                    }
                }
                else
                {
                    value1 = pipes2[1];
                }
            }

            if (pipes2.Length == 5)
            {
                // In the five-piece form, the quoted left name is resolved without lowercasing or
                // trimming.
                value0 = ResolveToken(pipes2[1]);
                if (value0 == pipes2[1])
                {
                    value0 = "";
                }
                operation = pipes2[2];
                if (matchesEnd)
                {
                    value1 = ResolveToken(pipes2[3].ToLower().Trim());
                    if (value1 == pipes2[3].ToLower().Trim())
                    {
                        value1 = "";
                    }
                }
                else
                {
                    value1 = pipes2[3];
                }
            }

            // Placeholders set by ExtractOptions and the other escape placeholders are turned back
            // into their characters, on the right-hand value only.
            value1 = value1.Replace("!?vert!?", "|").Replace("!??!", "|").Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").
                Replace("!?line!?", "\n").Replace("!?tab!?", "\t").Replace("!?curver!?", ")").Replace("!?curvel!?", "(");

            // The operator defaults to '=', and each later check overrides an earlier one. So "~~"
            // wins over "~", ">=" over ">" and "<=" over "<", and "not >=" yields ">=" with
            // negation.
            var uit = "=";
            if (operation.Contains("~"))
                uit = "~";
            if (operation.Contains("~~"))
                uit = "~~";
            if (operation.Contains("=="))
                uit = "==";
            if (operation.Contains(">"))
                uit = ">";
            if (operation.Contains(">="))
                uit = ">=";
            if (operation.Contains("<"))
                uit = "<";
            if (operation.Contains("<="))
                uit = "<=";
            var notoper = "";
            // "not" anywhere in the operator text inverts the final result after all alternatives
            // are tested.
            if (operation.Contains("not"))
                notoper = "not";

            // The left value may hold several '|'-separated alternatives. found is never reset
            // inside the loop, so one matching alternative is enough. With value0 "News|Sport",
            // operator "~" and value1 "sport", the second alternative makes the result true.
            var values0 = value0.Trim('|').Split('|');
            var preferedvalue = value1;
            // preferedvalue is used only in the log output, where it shows 'empty' for an empty
            // right side.
            if (value1 == "")
                preferedvalue = "'empty'";
            foreach (var vd in values0)
            {
                switch (uit)
                {
                    // '=' and '~' lowercase both sides before calling Utils.Match with "full" or
                    // "contains". '==' and '~~' pass both sides unchanged with the "exact" modes.
                    case "=":
                        if (Utils.Match(vd.ToLower(), value1.ToLower(), "full"))
                            found = true;
                        if (logbool & !Silent)
                        {
                            Log.LogLine(Log.Lvl.logall, "     evaluation :");
                            if (vd != "")
                                Log.LogLine(Log.Lvl.logall, "     " + vd);
                            else
                                Log.LogLine(Log.Lvl.logall, "     Element: has no data");
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (equals) " + preferedvalue);
                            Log.LogLine(Log.Lvl.logall, "     Result = " + found);
                        }
                        break;
                    case "==":
                        if (Utils.Match(vd, value1, "full exact"))
                            found = true;
                        if (logbool & !Silent)
                        {
                            Log.LogLine(Log.Lvl.logall, "     evaluation :");
                            if (vd != "")
                                Log.LogLine(Log.Lvl.logall, "     " + vd);
                            else
                                Log.LogLine(Log.Lvl.logall, "     Element: has no data");
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (equals exact) " + preferedvalue);
                            Log.LogLine(Log.Lvl.logall, "     Result = " + found);
                        }
                        break;
                    case "~":
                        if (Utils.Match(vd.ToLower(), value1.ToLower(), "contains"))
                            found = true;
                        if (logbool & !Silent)
                        {
                            Log.LogLine(Log.Lvl.logall, "     evaluation :");
                            if (vd != "")
                                Log.LogLine(Log.Lvl.logall, "     " + vd);
                            else
                                Log.LogLine(Log.Lvl.logall, "     Element: has no data");
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (contains) " + preferedvalue);
                            Log.LogLine(Log.Lvl.logall, "     Result = " + found);
                        }
                        break;
                    case "~~":
                        if (Utils.Match(vd, value1, "contains exact"))
                            found = true;
                        if (logbool & !Silent)
                        {
                            Log.LogLine(Log.Lvl.logall, "     evaluation :");
                            if (vd != "")
                                Log.LogLine(Log.Lvl.logall, "     " + vd);
                            else
                                Log.LogLine(Log.Lvl.logall, "     Element: has no data");
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (contains exact) " + preferedvalue);
                            Log.LogLine(Log.Lvl.logall, "     Result = " + found);
                        }
                        break;
                    // Numeric operators compare both sides after Utils.ConvertToDouble, and the
                    // log shows the converted numbers.
                    case ">":
                        if (Utils.ConvertToDouble(vd) > Utils.ConvertToDouble(value1))
                            found = true;
                        if (logbool & !Silent)
                        {
                            Log.LogLine(Log.Lvl.logall, "     evaluation :");
                            if (vd != "")
                            {
                                Log.LogLine(Log.Lvl.logall, "     " + vd);
                                Log.LogLine(Log.Lvl.logall, "     Converted to number: " + Utils.ConvertToDouble(vd));
                            }
                            else
                                Log.LogLine(Log.Lvl.logall, "     Element: has no data");
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (more than)           " + preferedvalue);
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (Converted to number) " + Utils.ConvertToDouble(value1));
                            Log.LogLine(Log.Lvl.logall, "     Result = " + found);
                        }
                        break;
                    case ">=":
                        if (Utils.ConvertToDouble(vd) >= Utils.ConvertToDouble(value1))
                            found = true;
                        if (logbool & !Silent)
                        {
                            Log.LogLine(Log.Lvl.logall, "     evaluation :");
                            if (vd != "")
                            {
                                Log.LogLine(Log.Lvl.logall, "     " + vd);
                                Log.LogLine(Log.Lvl.logall, "     Converted to number: " + Utils.ConvertToDouble(vd));
                            }
                            else
                                Log.LogLine(Log.Lvl.logall, "     Element: has no data");
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (more or equal than)  " + preferedvalue);
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (Converted to number) " + Utils.ConvertToDouble(value1));
                            Log.LogLine(Log.Lvl.logall, "     Result = " + found);
                        }
                        break;
                    case "<":
                        if (Utils.ConvertToDouble(vd) < Utils.ConvertToDouble(value1))
                            found = true;
                        if (logbool & !Silent)
                        {
                            Log.LogLine(Log.Lvl.logall, "     evaluation :");
                            if (vd != "")
                            {
                                Log.LogLine(Log.Lvl.logall, "     " + vd);
                                Log.LogLine(Log.Lvl.logall, "     Converted to number: " + Utils.ConvertToDouble(vd));
                            }
                            else
                                Log.LogLine(Log.Lvl.logall, "     Element: has no data");
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (less than)           " + preferedvalue);
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (Converted to number) " + Utils.ConvertToDouble(value1));
                            Log.LogLine(Log.Lvl.logall, "     Result = " + found);
                        }
                        break;
                    case "<=":
                        if (Utils.ConvertToDouble(vd) <= Utils.ConvertToDouble(value1))
                            found = true;
                        if (logbool & !Silent)
                        {
                            Log.LogLine(Log.Lvl.logall, "     evaluation :");
                            if (vd != "")
                            {
                                Log.LogLine(Log.Lvl.logall, "     " + vd);
                                Log.LogLine(Log.Lvl.logall, "     Converted to number: " + Utils.ConvertToDouble(vd));
                            }
                            else
                                Log.LogLine(Log.Lvl.logall, "     Element: has no data");
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (less or equal than ) " + preferedvalue);
                            Log.LogLine(Log.Lvl.logall, "     " + uit + " (Converted to number) " + Utils.ConvertToDouble(value1));
                            Log.LogLine(Log.Lvl.logall, "     Result = " + found);
                        }
                        break;
                }
            }

            // Negation comes after the loop, so with found starting false, "not =" over several
            // alternatives is true only when none of them matched.
            if (notoper == "not")
            {
                found = !found;
                if (logbool & !Silent)
                    Log.LogLine(Log.Lvl.logall, "    'not' condition : Result = " + found);
            }
            return found;
        }

    }
}
