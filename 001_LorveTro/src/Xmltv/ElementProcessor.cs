/*
 * Applies one configured operation to an element value and returns the changed text, which may
 * hold several items joined by '|'. parts[0] names the operation and its options, and parts[1] and
 * parts[2] carry up to two argument expressions. ProcessElement reads the options with regexes,
 * expands the expressions through ResolveTemplate, and turns "!?name!?" placeholders back into
 * literal characters. It then dispatches on the operation and finally joins the result with any
 * custom separator. When a cleanup removes duplicate items, ProcessLinkedElements removes the same
 * item positions from the other elements named with link=, so those lists stay aligned with the
 * cleaned list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Xmltv
{
    internal partial class ElementProcessor
    {
        /// <summary>
        /// applyMode decides which results are kept. "notnull" acts only on non-empty items or
        /// results, "null" fills empty items, and "anycase" always applies. The return value is the
        /// processed element text, and the debug log receives before and after views of it.
        /// </summary>
        public string ProcessElement(string value, string[] parts, string applyMode)
        {
            // These are the defaults used when the header omits an option. "F2" is the number
            // format handed to EvaluateExpression, and "|" is both the item separator and the
            // default join for regex groups.
            string format = "F2";
            string valueType = "string";
            string style = "none";
            string span = "all";
            string[] tags = null;
            string separator = "|";
            string regexGroupSeparator = "|";
            bool hasSeparator = false;
            bool removeDuplicates = false;
            string keepMode = "keepfirst";
            string timeZone = "";
            // The operation name is the header text before the first '(', trimmed. For example,
            // "calculate(format=F0)" yields "calculate".
            string operation = parts[0].Split('(')[0].Trim();
            string expression1 = "";
            string expression2 = "";
            // These instance flags are cleared on every call, so a value left over from an earlier
            // element cannot leak into this one. hasPreload is set below. skipUnescape is read
            // before the final placeholder pass.
            this.hasPreload = false;
            this.skipUnescape = false;
            // This is a plain substring test, so any header containing "type" runs the regex. The
            // value must be word characters followed by whitespace or ')', as in "type=regex)".
            if (parts[0].Contains("type"))
            {
                valueType = ApplyOperation(parts[0], @"type=(\w+)(?:\s|\))+", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
                // A failed type lookup is logged as fatal, but processing continues with an empty
                // valueType, which then counts as non-string everywhere below.
                if ("" == valueType)
                {
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Fatal, string.Format("could not get type from operations {0}", parts[0]));
                }
            }
            // "regexgroupseparator" also contains "separator", so the inner test tells the two
            // options apart. Only a plain separator= sets hasSeparator, which triggers the rejoin
            // at the end.
            if (parts[0].Contains("separator"))
            {
                if (!parts[0].Contains("regexgroupseparator")) {
                    hasSeparator = true;
                    separator = ApplyOperation(parts[0], "separator=\"(.+?)\"", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
                } else {
                    regexGroupSeparator = ApplyOperation(parts[0], "regexgroupseparator=\"(.+?)\"", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
                    // Placeholders in the group separator become literal characters, and "!??!"
                    // becomes '|'. As a result, regexGroupSeparator stays "|" exactly when the
                    // header asks for the default.
                    regexGroupSeparator = regexGroupSeparator.Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t").Replace("!??!", "|");
                    // Every backslash is stripped rather than interpreted, so a value such as "\n"
                    // typed with a backslash is reduced to plain "n" here.
                    if (regexGroupSeparator.Contains(@"\"))
                        regexGroupSeparator = regexGroupSeparator.Replace(@"\", "");
                }
            }
            if (parts[0].Contains("style"))
            {
                // The '=' is optional in this pattern, so both "style=x" and "stylex" match. The
                // captured value runs until whitespace or ')'.
                style = ApplyOperation(parts[0], "style=?(\\S+)(?:\\s|\\))+", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
            }
            if (parts[0].Contains("format"))
            {
                format = ApplyOperation(parts[0], "format=(\\S+)(?:\\s|\\))+", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
                // The preload flag needs every condition to hold. The format must start with
                // "timespan" in any case and end with exactly "days". There must be an expression.
                // The ScrubStrings switch must be on. Finally, the expression must mention
                // 'config_timespan_days' in single quotes.
                if (format.ToLower().StartsWith("timespan") && format.EndsWith("days") && parts.Length > 1
                    && ChannelToUpdate.ScrubStrings.Format_Timespan_New && parts[1].Contains("'config_timespan_days'"))
                {
                    this.hasPreload = true;
                }
            }
            // For duplicate removal the style variable is reused to hold "mode,percentage".
            // Element [0] is later passed to RemoveDuplicates as the comparison mode, and element
            // [1] as the match percentage.
            if (parts[0].Contains("removeduplicates"))
            {
                removeDuplicates = true;
                style = ApplyOperation(parts[0], "removeduplicates=?(\\S+)(?:\\s|\\))+", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
                // This covers the case where the option is given without a value. It then falls
                // back to an exact comparison with a 100 percent match.
                if (style == "")
                {
                    style = "equal,100";
                }
                // Any mode other than one containing equal, name or title is replaced by the same
                // "equal,100" default.
                if (!style.Contains("equal") & !style.Contains("name") & !style.Contains("title"))
                {
                    style = "equal,100";
                }
                // linkNames is an instance field and is assigned only on this branch. Each quoted
                // name from link="a""b" is split on '|' and has its quotes trimmed, and the names
                // are later handed to ProcessLinkedElements.
                this.linkNames = ApplyOperation(parts[0], "link=(?:(\"\\w+?\")+)(?:\\s|\\))+", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|").Split('|');
                for (int i = 0; i < this.linkNames.Length; i++)
                {
                    this.linkNames[i] = this.linkNames[i].Trim('\"');
                }
                // The result of this lookup overwrites the "all" default for span, whether or not
                // a span= option is present.
                span = ApplyOperation(parts[0], "span=(\\d+)(?:\\s|\\))+", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
                // The first occurrence of keepfirst or keeplast anywhere in the header wins. When
                // neither is present the mode stays keepfirst.
                keepMode = ApplyOperation(parts[0], @"(keepfirst|keeplast)", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
                if (keepMode == "")
                    keepMode = "keepfirst";
            }
            // Tags are written as one or more double-quoted strings. Each one is split out, has
            // its quotes trimmed and has its placeholders restored before being passed to
            // ApplyFilterChain.
            if (parts[0].Contains("tags"))
            {
                tags = ApplyOperation(parts[0], @"tags=(""[^""\\]*(\.[^""\\]*)*"")+\s*", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|").Split('|');
                for (int i = 0; i < tags.Length; i++)
                {
                    tags[i] = tags[i].Trim('\"').Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t");
                }
            }
            // This flag is passed to ResolveTemplate as its evaluate argument. It is true for
            // calculate, for substring, and for any non-string type.
            bool evaluateTemplate = operation == "calculate" || operation == "substring" || valueType != "string";
            // A calculate header that carries timezone= is rerouted to the "timezone" case, which
            // calls ShiftTimeZone. Template evaluation is switched off for that path.
            if (operation == "calculate" && parts[0].Contains("timezone="))
            {
                evaluateTemplate = false;
                timeZone = ApplyOperation(parts[0], "timezone=\"*?(\\w.+?)\"*?(?:\\s|\\))", "", CaptureGroup.FirstHit, CaseMode.Trim, false, "|");
                operation = "timezone";
            }
            // For a calculate on a non-empty value, the current value is made the left operand
            // through a "value>> " prefix, unless the expression already supplies its own
            // operands.
            if (operation == "calculate" & evaluateTemplate && value != "")
            {
                // With no expression part, expression1 stays as this bare "value>> " text, because
                // the ResolveTemplate step below only runs when parts has more than one entry.
                if (parts.Length == 1)                
                    expression1 = value + ">> ";
                if (parts.Length == 2)
                {
                    // if multi-value element, option should be for composer
                    bool blockApply = false;
                    // This blocks prefixing when the expression starts with a quoted operand that
                    // is followed by a second operand and an operator.
                    string blockRegEx = @"\A\'.+\'\s+?\'?.+?\'?\s+?(-|\+|\*|/|and|or|xor|shiftr|shiftl|not){1}?";
                    if (Regex.Matches(parts[1].TrimStart(), blockRegEx).Count > 0)
                        blockApply = true;
                    // This blocks prefixing when the whole expression is one quoted literal.
                    blockRegEx = @"\A\'.+\'\z";
                    if (Regex.Matches(parts[1].TrimStart(), blockRegEx).Count > 0)
                        blockApply = true;
                    // This blocks prefixing when the expression already names its own source with
                    // ">>" and is followed by an operand and an operator.
                    blockRegEx = @"\A\S+?\s+?>>\s+?\'?.+?\'?\s+?(-|\+|\*|/|and|or|xor|shiftr|shiftl|not){1}?";
                    if (Regex.Matches(parts[1].TrimStart(), blockRegEx).Count > 0)
	                	blockApply = true;
                    // Example: value "5" with parts[1] "* 60" matches none of the three patterns,
                    // so parts[1] becomes "5>> * 60". Because arrays are passed by reference, the
                    // caller's parts array sees this rewrite.
                    if (!blockApply)
                    {
                        parts[1] = value + ">> " + parts[1];
                        evaluateTemplate = false;
                    }
                }
            }

            // parts[2] is always composed without evaluation. parts[1] is evaluated only when
            // evaluateTemplate is still true.
            if (parts.Length > 1)
                expression1 = ResolveTemplate(parts[1], evaluateTemplate); // always do composer step, so {} are replaced
            if (parts.Length == 3)
                expression2 = ResolveTemplate(parts[2], false);
            // A bare debug operation, other than cleanup or calculate, logs the value here and
            // suppresses the "after" log, so the same text is not printed twice.
            bool suppressAfterLog = false;
            if (debugEnabled && !Silent)
            {
                if (parts.Length == 1)
                {
                    if (parts[0].Contains("debug"))
                    {
                        if (!parts[0].Contains("cleanup") && !parts[0].Contains("calculate"))
                            suppressAfterLog = true;
                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     Element value:");
                        if (value != "")
                        {
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, value);
                            // A multi-value element is also printed with one item per paragraph,
                            // by turning each '|' into "|" followed by a blank line.
                            if (value.Contains("|"))
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "Multi value element!");
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "Elements listed on separate lines for easy inspection:");
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "\n" + value.Replace("|", "|\n\n"));
                            }
                        }
                        else
                        {
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "empty element!");
                        }
                    }
                }
                else
                {
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     Element value before operation:");
                    if (value != "")
                    {
                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, value);
                    }
                    else
                    {
                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "empty");
                    }
                    // The expansion is logged only when the composer actually changed the
                    // expression text.
                    if (parts.Length > 1 && expression1 != parts[1])
                    {
                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     String composer result for Expression-1 :");
                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     Expression-1 expanded   : " + expression1.Replace("!?double!?", "\"").Replace("!?single!?", "'").Replace("!?esc!?", @"\"));
                    }
                    // The expression2 != "" test comes first, so parts[2] is only read when a
                    // third part was supplied.
                    if (expression2 != "" && expression2 != parts[2])
                    {
                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     String composer result for Expression-2 :");
                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     Expression-2  expanded  : " + expression2.Replace("!?double!?", "\"").Replace("!?single!?", "'").Replace("!?esc!?", @"\"));
                    }
                }
            }
            if (expression1 != null && expression2 != null)
            {
                // Each '|' alternative is unescaped on its own, and "!?vert!?" and "!??!" turn
                // into '|' only after the split. A literal pipe therefore stays inside its item in
                // expressionParts, even though the rejoined expression1 string no longer tells the
                // two kinds of pipe apart.
                string[] expressionParts = expression1.Split('|');
                expression1 = "";
                for (int i = 0; i < expressionParts.Length; i++)
                {
                    if (expressionParts[i].Contains("!?"))
                    {
                        // need to replace esc first as has 
                        // multiple s in string being replaced
                        var builder = new StringBuilder(expressionParts[i]);
                        if (expressionParts[i].Contains("!?esc!?"))
                        {
                            // An escape placeholder followed by a real newline, carriage return or
                            // tab becomes the two-character text backslash-n, backslash-r or
                            // backslash-t. Any other escape placeholder becomes a single
                            // backslash.
                            builder.Replace("!?esc!?\n", @"\n").Replace("!?esc!?\r", @"\r").Replace("!?esc!?\t", @"\t").Replace("!?esc!?", @"\");
                        }
                        if (expressionParts[i].Contains("!?curl"))
                        {
                            builder.Replace("!?curll!?", "{").Replace("!?curlr!?", "}");
                        }
                        if (expressionParts[i].Contains("!?vert!?"))
                        {
                            builder.Replace("!?vert!?", "|");
                        }
                        if (expressionParts[i].Contains("!?single!?"))
                        {
                            builder.Replace("!?single!?", "'");
                        }
                        if (expressionParts[i].Contains("!?double!?"))
                        {
                            builder.Replace("!?double!?", "\"");
                        }
                        if (expressionParts[i].Contains("!?single!?"))
                        {
                            builder.Replace("!?single!?", "'");
                        }
                        if (expressionParts[i].Contains("!?line!?"))
                        {
                            builder.Replace("!?line!?", "\n");
                        }
                        if (expressionParts[i].Contains("!?ret!?"))
                        {
                            builder.Replace("!?ret!?", "\r");
                        }
                        if (expressionParts[i].Contains("!?tab!?"))
                        {
                            builder.Replace("!?tab!?", "\t");
                        }
                        if (expressionParts[i].Contains("!??!"))
                        {
                            builder.Replace("!??!", "|");
                        }
                        expressionParts[i] = builder.ToString();
                    }
                    if (i == 0)
                    {
                        expression1 = expressionParts[i];
                    }
                    else
                    {
                        expression1 = expression1 + '|' + expressionParts[i];
                    }
                }
                if (expression2 != "")
                {
                    // expression2 gets the same per-item placeholder restore as expression1, and
                    // is then rejoined with '|'.
                    string[] expression2Parts = expression2.Split('|');
                    expression2 = "";
                    for (int i = 0; i < expression2Parts.Length; i++)
                    {
                        if (expression2Parts[i].Contains("!?"))
                        {
                            // need to replace esc first as has 
                            // multiple s in string being replaced
                            var builder = new StringBuilder(expression2Parts[i]);
                            if (expression2Parts[i].Contains("!?esc!?"))
                            {
                                builder.Replace("!?esc!?\n", @"\n").Replace("!?esc!?\r", @"\r").Replace("!?esc!?\t", @"\t").Replace("!?esc!?", @"\");
                            }
                            if (expression2Parts[i].Contains("!?curl"))
                            {
                                builder.Replace("!?curll!?", "{").Replace("!?curlr!?", "}");
                            }
                            if (expression2Parts[i].Contains("!?vert!?"))
                            {
                                builder.Replace("!?vert!?", "|");
                            }
                            if (expression2Parts[i].Contains("!?single!?"))
                            {
                                builder.Replace("!?single!?", "'");
                            }
                            if (expression2Parts[i].Contains("!?double!?"))
                            {
                                builder.Replace("!?double!?", "\"");
                            }
                            if (expression2Parts[i].Contains("!?single!?"))
                            {
                                builder.Replace("!?single!?", "'");
                            }
                            if (expression2Parts[i].Contains("!?line!?"))
                            {
                                builder.Replace("!?line!?", "\n");
                            }
                            if (expression2Parts[i].Contains("!?ret!?"))
                            {
                                builder.Replace("!?ret!?", "\r");
                            }
                            if (expression2Parts[i].Contains("!?tab!?"))
                            {
                                builder.Replace("!?tab!?", "\t");
                            }
                            if (expression2Parts[i].Contains("!??!"))
                            {
                                builder.Replace("!??!", "|");
                            }
                            expression2Parts[i] = builder.ToString();
                        }
                        if (i == 0)
                        {
                            expression2 = expression2Parts[i];
                        }
                        else
                        {
                            expression2 = expression2 + '|' + expression2Parts[i];
                        }

                    }
                }
                // result starts as the original value for remove and replace. values holds the '|'
                // items that addend, addstart, sort and select work on.
                string result = value;
                string[] values = value.Split('|');
                // This is the same array object as values, not a copy. Writes made while handling
                // one addition are seen by the next addition's loop, so the additions accumulate
                // on each item.
                string[] updatedValues = values;
                // A separator written as "!??!" means a literal pipe, and this is the only place
                // where the plain separator option has a placeholder restored.
                if (separator == "!??!")
                    separator = "|";
                int removedCount = 0;
                string operationResult = "";
                switch (operation)
                {
                    case "addend":
                        // For typed values the additions are not taken literally. They come from
                        // running a substring extraction of expression1 against the value, and the
                        // resulting '|' items replace expressionParts.
                        if (valueType != "string")
                        {
                            operationResult = ApplyNamedOperation(value, expression1, "", valueType, "substring", debugEnabled, "|");
                            expressionParts = operationResult.Split('|');
                        }
                        for (int i = 0; i < expressionParts.Length; i++)
                        {
                            string addition = expressionParts[i];
                            // Every addition except the last gets the separator appended. Example:
                            // value "a|b", additions "x" and "y", separator "-", anycase. After
                            // "x" the items are "ax-" and "bx-". After "y" they are "ax-y" and
                            // "bx-y".
                            if (addition != "" && i != expressionParts.Length - 1)
                                addition += separator;
                            int index = 0;
                            string[] adds;
                            for (int k = 0; k < (adds = values).Length; k++)
                            {
                                string item = adds[k];
                                if (applyMode == "notnull" && item != "")
                                {
                                    updatedValues[index] = item + addition;
                                }
                                // In "null" mode an empty item is replaced by the addition rather
                                // than having it appended. After the first addition the item is no
                                // longer empty, so later additions skip it.
                                if (applyMode == "null" && item == "")
                                {
                                    updatedValues[index] = addition;
                                }
                                if (applyMode == "anycase")
                                {
                                    updatedValues[index] = item + addition;
                                }
                                index++;
                            }
                        }
                        // The updated items are rejoined with '|'. Any custom separator is applied
                        // only at the end of the method.
                        var joinedEnd = new StringBuilder("");
                        for (int i = 0; i < updatedValues.Length; i++)
                        {
                            string item = updatedValues[i];
                            if (i == 0)
                            {
                                joinedEnd.Append(item);
                            }
                            else
                            {
                                joinedEnd.Append('|').Append(item);
                            }
                        }
                        value = joinedEnd.ToString();
                        break;
                    case "addstart":
                        // Additions are prepended in reverse order so they end up in written
                        // order. With additions "x" and "y" and separator "-", item "A" becomes
                        // "yA" and then "x-yA".
                        for (int i = expressionParts.Length - 1; i > -1; i--)
                        {
                            string addition = expressionParts[i];
                            if (addition != "" && i != expressionParts.Length - 1)
                                addition += separator;
                            int index = 0;
                            string[] adds;
                            for (int k = 0; k < (adds = values).Length; k++)
                            {
                                string item = adds[k];
                                if (applyMode == "notnull" && item != "")
                                {
                                    updatedValues[index] = addition + item;
                                }
                                if (applyMode == "null" && item == "")
                                {
                                    updatedValues[index] = addition;
                                }
                                if (applyMode == "anycase")
                                {
                                    updatedValues[index] = addition + item;
                                }
                                index++;
                            }
                        }
                        var joinedStart = new StringBuilder("");
                        for (int i = 0; i < updatedValues.Length; i++)
                        {
                            string item = updatedValues[i];
                            if (i == 0)
                            {
                                joinedStart.Append(item);
                            }
                            else
                            {
                                joinedStart.Append('|').Append(item);
                            }
                        }
                        value = joinedStart.ToString();
                        break;
                    // Without removeduplicates, cleanup runs ApplyFilterChain with the style and
                    // tags options. With it, duplicate '|' items are dropped.
                    case "cleanup":
                        if (removeDuplicates)
                        {
                            // The ScrubStrings title-match percentage is the default. A number
                            // after the comma overrides it, and a non-numeric number part makes
                            // TryParse set the percentage to 0.
                            int matchPercentage = ChannelToUpdate.ScrubStrings.TitleMatch;
                            if (style.Contains(","))
                                int.TryParse(style.Split(',')[1], out matchPercentage);
                            // From its use here, entry [0] of the returned array lists the removed
                            // positions separated by commas, and the later entries are the items
                            // that were kept.
                            string[] dedupResult = WG.Common.Utils.RemoveDuplicates(value.Split('|'), style.Split(',')[0], matchPercentage, true, span, keepMode);
                            string[] removedIndexes = dedupResult[0].Split(new string[] { "," }, StringSplitOptions.None);
                            if (debugEnabled)
                            {
                                if (dedupResult[0] != "")
                                {
                                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     Duplicates removed on index " + dedupResult[0]);
                                }
                                else
                                {
                                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     No duplicates found");
                                }
                            }
                            // The kept items start at index 1 and are rejoined with '|' into
                            // operationResult.
                            for (int i = 1; i < dedupResult.Length; i++)
                            {
                                if (1 == i)
                                {
                                    operationResult += dedupResult[i];
                                }
                                else
                                {
                                    operationResult = operationResult + '|' + dedupResult[i];
                                }
                            }
                            // Linked elements are edited only when something was actually removed.
                            // This also keeps an empty index list away from the number parsing in
                            // ProcessLinkedElements.
                            if (linkNames != null && dedupResult[0] != "")
                                ProcessLinkedElements(linkNames, removedIndexes);
                        }
                        else
                            operationResult = ApplyFilterChain(value, style, tags);
                        // In "notnull" mode an empty cleanup result leaves the value untouched. In
                        // "null" and "anycase" modes the result, even an empty one, always
                        // replaces the value.
                        if (applyMode == "notnull" && operationResult != "")
                        {
                            value = operationResult;
                        }
                        if (applyMode == "null" || applyMode == "anycase")
                        {
                            value = operationResult;
                        }

                        break;
                    case "remove":
                        // Each non-empty removal text is deleted everywhere in the value. For all
                        // but the final counted removal, the text is deleted together with the
                        // separator that follows it, so the joining separator goes with it.
                        if (valueType == "string")
                        {
                            string[] removals = expressionParts;
                            for (int j = 0; j < removals.Length; j++)
                            {
                                string removal = removals[j];
                                if (removal != "")
                                {
                                    if (removedCount < expressionParts.Length - 1)
                                    {
                                        result = result.Replace(removal + separator, "");
                                    }
                                    else
                                    {
                                        result = result.Replace(removal, "");
                                    }
                                    removedCount++;
                                }
                            }
                        }
                        else
                        {
                            // Typed values are handed to ApplyNamedOperation with the whole
                            // rejoined expression1 as the pattern.
                            result = ApplyNamedOperation(value, expression1, "", valueType, "remove", debugEnabled, "|");
                        }
                        // The result replaces the value unless the mode is "notnull" and the
                        // result came out empty.
                        if (applyMode != "notnull" || !(result == ""))
                        {
                            value = result;
                        }
                        break;
                    case "replace":
                        if (valueType == "string")
                        {
                            string[] searches = expressionParts;
                            for (int j = 0; j < searches.Length; j++)
                            {
                                string search = searches[j];
                                if (search != "")
                                {
                                    // Every non-empty search text is replaced by the whole of
                                    // expression2, including any '|' items it contains.
                                    result = result.Replace(search, expression2);
                                }
                            }
                        }
                        else
                        {
                            result = ApplyNamedOperation(value, expression1, expression2, valueType, "replace", debugEnabled, "|");
                        }
                        if (applyMode != "notnull" || !(result == ""))
                        {
                            value = result;
                        }
                        break;
                    case "substring":
                        if (valueType == "regex")
                        {
                            // Only regex substrings can join multiple capture groups with a custom
                            // regexgroupseparator. Every other case joins with '|'.
                            if (regexGroupSeparator != "|")
                            {
                                operationResult = ApplyNamedOperation(value, expression1, "", valueType, "substring", debugEnabled, regexGroupSeparator);
                            }
                            else
                            {
                                operationResult = ApplyNamedOperation(value, expression1, "", valueType, "substring", debugEnabled, "|");
                            }
                        }
                        else
                        {
                            operationResult = ApplyNamedOperation(value, expression1, "", valueType, "substring", debugEnabled, "|");
                        }
                        if (applyMode == "notnull" && operationResult != "")
                        {
                            value = operationResult;
                        }
                        if (applyMode == "null" || applyMode == "anycase")
                        {
                            value = operationResult;
                        }
                        break;
                    case "sort":
                        value = SortElements(values, ChannelToUpdate.ScrubStrings, parts[0]);
                        if (parts[0].Contains("debug"))
                        {
                            // debugEnabled is a member of the class, so turning it on here also
                            // enables the "after" log below. It is not reset in this method.
                            debugEnabled = true;
                        }
                        break;
                    case "set":

                        // For any type other than "run", the composed and unescaped expression1
                        // becomes the new value.
                        if (valueType != "run") {
                            value = expression1;
                        } else {
                            // use filename only if directly in Grabber directory, look through all sites sub-directories if not
                            string filename = "";
                            bool found_file = false;
                            bool existsInGrabberDir = false;
                            // File.Exists resolves a relative path against the process working
                            // directory. Only when the file is not found there is each configured
                            // site folder tried in turn, and the first folder that holds the file
                            // wins.
                            if (File.Exists(expression1)) {
                                existsInGrabberDir = true;
                                found_file = true;
                                filename = expression1;
                            }
                            if (!existsInGrabberDir) {
                                foreach (KeyValuePair<string, SiteIniConfig> kvp in Grabber.Config.Sites) {
                                    filename = kvp.Value.Folder + Path.DirectorySeparatorChar + expression1;
                                    if (File.Exists(filename)) {
                                        found_file = true;
                                        break;
                                    }
                                }
                            }

                            if (found_file) {
                                using (Process process = new Process()) {
                                    try {
                                        // Shell execution is off so that standard output can be
                                        // redirected. expression2 is passed as the argument
                                        // string.
                                        process.StartInfo.UseShellExecute = false;
                                        process.StartInfo.RedirectStandardOutput = true;
                                        process.StartInfo.Arguments = expression2;
                                        process.StartInfo.FileName = filename;
                                        process.Start();
                                        // The output is read to the end before WaitForExit.
                                        // Waiting first could block if the child process fills the
                                        // output pipe.
                                        value = process.StandardOutput.ReadToEnd();
                                        process.WaitForExit();
                                        // A non-zero exit code logs the program and its
                                        // parameters, and then empties the value even if some
                                        // output was read.
                                        if (process.ExitCode != 0) {
                                            WG.common.logger.LogMessageList messages = new WG.common.logger.LogMessageList();
                                            messages.LogLine(WG.common.logger.Log.Lvl.Error, string.Format("External program had exit code {0}", process.ExitCode));
                                            messages.LogLine(WG.common.logger.Log.Lvl.Error, string.Format("  Program: {0}", filename));
                                            messages.LogLine(WG.common.logger.Log.Lvl.Error, string.Format("  Params : {0}", expression2));
                                            WG.common.logger.Log.LogMessages(messages);

                                            value = "";
                                        }
                                    } catch (Exception ex) {
                                        // When the start fails or reading throws, only a warning
                                        // is logged and the value keeps whatever it held before.
                                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Warn, "Exception" + ex.Message);
                                    }
                                }
                            } else {
                                // If no file is found the value is left unchanged and an error is
                                // logged.
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Error, "Could not find file to run: " + expression1);
                            }
                        }
                        break;
                    case "select":
                        // Only the first '|' item of the expression is used as the selection
                        // argument.
                        value = SelectElements(values, expressionParts[0]);
                        break;
                    case "calculate":
                        // The number format comes from format= and defaults to "F2". For a
                        // calculate with a single part, expression1 here is the "value>> " text
                        // built above.
                        operationResult = EvaluateExpression(value, expression1, format, valueType, debugEnabled);
                        if (applyMode == "notnull" && operationResult != "")
                        {
                            value = operationResult;
                        }

                        if (applyMode == "null" || applyMode == "anycase")
                        {
                            value = operationResult;
                        }

                        break;
                    case "timezone":
                        operationResult = ShiftTimeZone(value, timeZone);
                        if (applyMode == "notnull" && operationResult != "")
                        {
                            value = operationResult;
                        }

                        if (applyMode == "null" || applyMode == "anycase")
                        {
                            value = operationResult;
                        }

                        break;
                }
            }
            // Remove, cleanup and sort keep their placeholders, as do regex substrings. The tested
            // condition is that the operation is not substring or the type is not regex. A helper
            // may have set skipUnescape during this call to skip the pass as well.
            if (!skipUnescape && "remove" != operation && "cleanup" != operation && "sort" != operation)
            {
                if (!("substring" == operation) || !("regex" == valueType))
                {
                    if (value.Contains("!?"))
                    {
                        var builder = new StringBuilder(value);
                        builder.Replace("!??!", "|").Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t");
                        value = builder.ToString();
                    }

                }
            }
            // This runs only when a plain separator= option was given. Doubled pipes are collapsed
            // and pipes at the ends are trimmed before the swap. Example: "|a||b|" becomes "a|b",
            // and with separator ", " the result is "a, b".
            if (hasSeparator)
            {
                if (value.Contains("|"))
                {
                    value = value.Replace("||", "|").TrimStart('|').TrimEnd('|');
                }

                value = value.Replace("|", separator);
            }
            // This log is skipped when the bare-debug branch above has already printed the value.
            if (debugEnabled && !Silent && !suppressAfterLog)
            {
                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "     Element value after operation:");
                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, value);
            }

            return value;
        }

        /// <summary>
        /// Removes the same item positions from every element named in elements. Each name is
        /// looked up first as an index_ property, then as a detail property, then with the
        /// subdetail_, global_ and mdb_ prefixes, and finally in a fixed list of named fields.
        /// </summary>
        public void ProcessLinkedElements(string[] elements, string[] removedIndexes)
        {
            // Each removed position is parsed with short.Parse, so every entry must be an integer
            // within the Int16 range. An empty or non-numeric entry throws.
            int[] indexes = new int[removedIndexes.Length];
            for (int i = 0; i < removedIndexes.Length; i++)
            {
                indexes[i] = short.Parse(removedIndexes[i]);
            }
            // The same index array is passed to RemoveElements for every linked element, so they
            // all lose the same positions.
            foreach (string element in elements)
            {
                if (debugEnabled)
                {
                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.Info, "  Linked element: " + element);
                }
                bool found = false;
                if (!found)
                {
                    // Index properties are addressed as "index_" plus the property name. The
                    // matched property must hold a non-null value that accepts a string, because
                    // its value is read with ToString and written back as text.
                    PropertyInfo[] properties = Index.GetType().GetProperties();
                    foreach (PropertyInfo propertyInfo in properties)
                    {
                        if (element.Equals("index_" + propertyInfo.Name))
                        {
                            string value = RemoveElements(propertyInfo.GetValue(Index, null).ToString(), indexes);
                            propertyInfo.SetValue(Index, value, null);
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    // Detail properties are matched by their bare name, with no prefix.
                    PropertyInfo[] properties = Detail.GetType().GetProperties();
                    foreach (PropertyInfo propertyInfo in properties)
                    {
                        if (element.Equals(propertyInfo.Name))
                        {
                            string value = RemoveElements(propertyInfo.GetValue(Detail, null).ToString(), indexes);
                            propertyInfo.SetValue(Detail, value, null);
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    // Subdetail properties are addressed as "subdetail_" plus the property name.
                    PropertyInfo[] properties = Subdetail.GetType().GetProperties();
                    foreach (PropertyInfo propertyInfo in properties)
                    {
                        if (element.Equals("subdetail_" + propertyInfo.Name))
                        {
                            string value = RemoveElements(propertyInfo.GetValue(Subdetail, null).ToString(), indexes);
                            propertyInfo.SetValue(Subdetail, value, null);
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    PropertyInfo[] properties = Subdetail.GetType().GetProperties();
                    foreach (PropertyInfo propertyInfo in properties)
                    {
                        if (element.Equals("global_" + propertyInfo.Name))
                        {
                            string value = RemoveElements(propertyInfo.GetValue(globalData, null).ToString(), indexes);
                            propertyInfo.SetValue(globalData, value, null);
                            found = true;
                            break;
                        }
                    }
                }
                // mdb_ names are tried only when a current match with an Mdb object exists. Names
                // are taken from the IEpisodeInfo<string> interface and resolved on the runtime
                // type of Mdb.
                if (!found && LocalDbRebuilder.currentMatch != null && LocalDbRebuilder.currentMatch.Mdb != null)
                {
                    PropertyInfo[] properties = typeof(IEpisodeInfo<string>).GetProperties();
                    foreach (PropertyInfo propertyInfo in properties)
                    {
                        if (element.Equals("mdb_" + propertyInfo.Name))
                        {
                            PropertyInfo property = LocalDbRebuilder.currentMatch.Mdb.GetType().GetProperty(propertyInfo.Name);
                            string value = RemoveElements(property.GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString(), indexes);
                            property.SetValue(LocalDbRebuilder.currentMatch.Mdb, value, null);
                            found = true;
                            break;
                        }
                    }
                }
                // Names that match no reflected property fall through to fixed fields. Some fields
                // answer to two spellings, such as "stop" and "index_stop".
                if (!found)
                {
                    switch (element)
                    {
                        case "index_showsplit":
                            accumulatedShows = RemoveElements(accumulatedShows, indexes);
                            break;
                        case "index_urlshow":
                            urlShow = RemoveElements(urlShow, indexes);
                            break;
                        case "index_urlsubdetail":
                            urlSubdetail = RemoveElements(urlSubdetail, indexes);
                            break;
                        case "index_urlchannellogo":
                            urlChannelLogo = RemoveElements(urlChannelLogo, indexes);
                            break;
                        case "index_date":
                            dateValue = RemoveElements(dateValue, indexes);
                            break;
                        case "index_start":
                            indexStart = RemoveElements(indexStart, indexes);
                            break;
                        case "index_stop":
                            indexStop = RemoveElements(indexStop, indexes);
                            break;
                        case "index_duration":
                            indexDuration = RemoveElements(indexDuration, indexes);
                            break;
                        case "index_site_id":
                            indexSiteId = RemoveElements(indexSiteId, indexes);
                            break;
                        case "index_site_channel":
                            indexSiteChannel = RemoveElements(indexSiteChannel, indexes);
                            break;
                        // The trimmed variable element is also copied to ChannelToUpdate, so that
                        // copy matches the cleaned list.
                        case "index_variable_element":
                            indexVariableElement = RemoveElements(indexVariableElement, indexes);
                            ChannelToUpdate.VariableElement = indexVariableElement;
                            break;
                        case "url_index":
                            urlIndex = RemoveElements(urlIndex, indexes);
                            break;
                        case "stop":
                            indexStop = RemoveElements(indexStop, indexes);
                            break;
                        case "duration":
                            indexDuration = RemoveElements(indexDuration, indexes);
                            break;
                        case "urlsubdetail":
                            urlSubdetail = RemoveElements(urlSubdetail, indexes);
                            break;
                        case "x_title":
                            LocalDbRebuilder.currentMatch.XTitle = RemoveElements(LocalDbRebuilder.currentMatch.XTitle, indexes);
                            break;
                        case "x_subtitle":
                            LocalDbRebuilder.currentMatch.XSubTitle = RemoveElements(LocalDbRebuilder.currentMatch.XSubTitle, indexes);
                            break;
                        case "x_productiondate":
                            LocalDbRebuilder.currentMatch.XProductionDate = RemoveElements(LocalDbRebuilder.currentMatch.XProductionDate, indexes);
                            break;
                        case "x_actor":
                            LocalDbRebuilder.currentMatch.XActor = RemoveElements(LocalDbRebuilder.currentMatch.XActor, indexes);
                            break;
                        case "x_director":
                            LocalDbRebuilder.currentMatch.XDirector = RemoveElements(LocalDbRebuilder.currentMatch.XDirector, indexes);
                            break;
                        case "url_primarysearch":
                            LocalDbRebuilder.currentMatch.UrlPrimary = RemoveElements(LocalDbRebuilder.currentMatch.UrlPrimary, indexes);
                            break;
                        case "url_mdb_p1":
                            LocalDbRebuilder.currentMatch.UrlP1 = RemoveElements(LocalDbRebuilder.currentMatch.UrlP1, indexes);
                            break;
                        case "url_mdb_p2":
                            LocalDbRebuilder.currentMatch.UrlP2 = RemoveElements(LocalDbRebuilder.currentMatch.UrlP2, indexes);
                            break;
                        case "url_mdb_p3":
                            LocalDbRebuilder.currentMatch.UrlP3 = RemoveElements(LocalDbRebuilder.currentMatch.UrlP3, indexes);
                            break;
                        case "url_mdb_p4":
                            LocalDbRebuilder.currentMatch.UrlP4 = RemoveElements(LocalDbRebuilder.currentMatch.UrlP4, indexes);
                            break;
                        case "url_mdb_p5":
                            LocalDbRebuilder.currentMatch.UrlP5 = RemoveElements(LocalDbRebuilder.currentMatch.UrlP5, indexes);
                            break;
                        case "url_mdb_p6":
                            LocalDbRebuilder.currentMatch.UrlP6 = RemoveElements(LocalDbRebuilder.currentMatch.UrlP6, indexes);
                            break;
                        case "show_id":
                            LocalDbRebuilder.currentMatch.ShowId = RemoveElements(LocalDbRebuilder.currentMatch.ShowId, indexes);
                            break;
                        case "mdb_variable_element":
                            LocalDbRebuilder.currentMatch.Mdb.variable_element = RemoveElements(LocalDbRebuilder.currentMatch.Mdb.variable_element, indexes);
                            break;
                    }
                }
            }
        }
    }
}
