/*
 * Evaluates a small text expression and returns the result as formatted text. EvaluateExpression
 * first reads the conversion spec l to choose a format pattern, then picks one of three routes. If
 * b ends in neither '#' nor '@', it does arithmetic on a number, DateTime or TimeSpan. If b ends
 * in '#', it counts. If b ends in '@', it searches for an index. Arithmetic cuts b into
 * operand-plus-operator terms and applies them left to right, with no precedence. The final text
 * comes from FormatDate, FormatTimeSpan or FormatTimeValue, and FormatDate hands epoch patterns to
 * FormatEpoch. The instance state it reads includes channel, addDayOffset, hasPreload, utcOffset
 * and the Format_Timespan_New switch.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Xmltv
{
    internal partial class ElementProcessor
    {
        /// <summary>
        /// value is the left operand when b has no "&gt;&gt; "; otherwise the left operand is the
        /// text before "&gt;&gt; " inside b. b carries the operators and right operands, or a
        /// trailing '#' or '@' request. l selects the kind of result and may carry an explicit
        /// format after a comma. valueType only matters on the '#' and '@' routes. Exactly one of
        /// three accumulators holds the result: numericResult, dateTimeValue or timeSpanValue.
        /// isDateTime and isTimeSpan record which one, and the closing block formats that one.
        /// </summary>
        private string EvaluateExpression(string value, string b, string l, string valueType, bool debug)
        {
            string result = "";
            double numericResult = 0.0;
            double operand = 0.0;
            bool isDateTime = false;
            bool isTimeSpan = false;
            bool hasDateComponents = false;
            bool hasTimeComponents = false;
            string dateFormat = "";
            // Starts one day after DateTime.MinValue. Every branch that sets isDateTime overwrites
            // it before it is read.
            DateTime dateTimeValue = new DateTime().AddDays(1.0);
            DateTime operandDateTime = new DateTime();
            TimeSpan timeSpanValue = new TimeSpan(0L);
            // bda holds the time amount of the current term. The term loop rebuilds it before each
            // '+' or '-' that is applied to a DateTime or TimeSpan.
            TimeSpan bda = TimeSpan.FromHours(0.0);
            // Renders with the current culture, so the '/' becomes that culture's date separator.
            // The later DateTime.TryParse calls use the same culture to read it back.
            string localDateText = channel.LocalDate.ToString("yyyy/MM/dd");
            string formatPattern = "";
            // The checks run in sequence, so a later match overwrites an earlier one. For l =
            // "datetime", "HH:mm" is set first and then replaced by "yyyy/MM/dd". "timespan"
            // contains "time", which is why it is excluded here.
            if (l.Contains("time") && !l.Contains("timespan"))
            {
                formatPattern = "HH:mm";
            }
            if (l.Contains("timespan"))
            {
                formatPattern = "days";
            }
            if (l.Contains("date") && l != "productiondate")
            {
                formatPattern = "yyyy/MM/dd";
            }
            // An explicit format follows the comma. For l = "date,\"dd MM\"", l is cut back to the
            // bare keyword "date" and formatPattern becomes the quoted text. The quotes are
            // removed below. "utctime," and "timespan," also contain "time,", so they are excluded
            // here and handled by their own checks.
            if (l.Contains("time,") && !l.Contains("timespan") && !l.Contains("utctime"))
            {
                formatPattern = l.Replace("time,", "").Trim();
                l = "time";
            }
            if (l.Contains("utctime,"))
            {
                formatPattern = l.Replace("utctime,", "").Trim();
                l = "utctime";
            }
            if (l.Contains("date,") && !l.Contains("utcdate"))
            {
                formatPattern = l.Replace("date,", "").Trim();
                l = "date";
            }
            if (l.Contains("utcdate,"))
            {
                formatPattern = l.Replace("utcdate,", "").Trim();
                l = "utcdate";
            }
            if (l.Contains("timespan,"))
            {
                formatPattern = l.Replace("timespan,", "").Trim();
                l = "timespan";
            }
            // The format text cannot hold a literal space, so the placeholder is turned back into
            // one. Double quotes around the pattern are dropped so the pattern can go straight to
            // DateTime.ToString.
            formatPattern = formatPattern.Replace("!?space!?", " ");
            formatPattern = formatPattern.Replace("\"", "");
            // Set only when a timespan left operand is an integer without '.' or ','. Together
            // with isDateTime, it tells the code that the right side must also be converted from a
            // number to a date.
            bool isIntegerValue = false;
            // With an empty b there is nothing to apply, and value is read as a plain number in
            // the final else.
            if (b != "")
            {
                // Only the left part before ">>" is inspected. hasDateComponents then decides
                // which date branches below may parse the left operand as a DateTime.
                if (l.Contains("date"))
                {
                    dateFormat = DetectDateFormat(b.Split(new string[]
                    {
                        ">>"
                    }, StringSplitOptions.None)[0]);
                    bool validFormat;
                    ValidateDateFormat(dateFormat, out hasDateComponents, out hasTimeComponents, out validFormat);
                }
                if (l.Contains("time") || l.Contains("date"))
                {
                    // When the offset is on, bare times are anchored to the channel's local date
                    // plus channel.Day days rather than to the local date itself.
                    if (addDayOffset)
                    {
                        localDateText = channel.LocalDate.Add(TimeSpan.FromDays(channel.Day)).ToString("yyyy/MM/dd");
                    }
                }
                // Arithmetic route: the trimmed b ends in neither '#' nor '@'. A whitespace-only b
                // trims to empty, so both LastIndexOf and Length - 1 are -1. That case therefore
                // goes to the count/search route in the else branch.
                if (b.Trim().LastIndexOf('#') != b.Trim().Length - 1 && b.Trim().LastIndexOf('@') != b.Trim().Length - 1)
                {
                    // The left operand is embedded in b before ">> ". Each branch parses it
                    // according to l, and b is then cut down to the text after the separator.
                    if (b.Contains(">> "))
                    {
                        string[] valueSeparator = new string[]
                        {
                            ">> "
                        };
                        // The local date is prefixed so a bare "HH:mm" parses as a full DateTime
                        // on that day. If parsing fails, the text after that prefix is read as a
                        // number, turned into "HH:mm" by FormatTimeValue, and parsed again.
                        if (l.Contains("time") && l != "timespan" && b.Contains(":"))
                        {
                            b = localDateText + " " + b;
                            if (!DateTime.TryParse(b.Split(valueSeparator, StringSplitOptions.None)[0], out dateTimeValue))
                            {
                                dateTimeValue = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Substring(localDateText.Length + 1).Split(valueSeparator, StringSplitOptions.None)[0]), l, "HH:mm"));
                            }
                            isDateTime = true;
                        }
                        else if (l.Contains("timespan"))
                        {
                            // RemoveEmptyEntries leaves one element when nothing follows ">> ".
                            // The check at the end of this branch relies on that.
                            string[] expressionParts = b.Split(valueSeparator, StringSplitOptions.RemoveEmptyEntries);
                            isTimeSpan = true;
                            if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
                            {
                                string timeSpanText = expressionParts[0];
                                // In preload mode the left operand counts as whole days, and one
                                // extra day is added before it is turned into minutes. For
                                // example, "2" becomes (2 + 1) * 1440 = 4320, which is passed to
                                // ParseTimeSpanText as text.
                                if (hasPreload)
                                {
                                    int totalMinutes = (int.Parse(expressionParts[0]) + 1) * 1440;
                                    timeSpanText = totalMinutes.ToString();
                                    if (debug)
                                    {
                                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.DEBUG, "Special timespan mode for 'config_timespan_days'", WG.common.logger.Log.OutputType.LOGFILE);
                                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.DEBUG, "Its value is considered 'days' and 1 day is added", WG.common.logger.Log.OutputType.LOGFILE);
                                    }
                                }
                                timeSpanValue = ParseTimeSpanText(timeSpanText, formatPattern);
                            }
                            else if (expressionParts[0].Contains(":"))
                            {
                                timeSpanValue = ParseTimeSpan(expressionParts[0], formatPattern);
                            }
                            else if (!expressionParts[0].Contains(".") && !expressionParts[0].Contains(","))
                            {
                                isIntegerValue = true;
                                // Integers above this threshold are not durations. They are
                                // converted by FormatTimeValue under "date" and then held as a
                                // DateTime, so isTimeSpan is cleared again.
                                if (long.Parse(expressionParts[0]) > 10000000L)
                                {
                                    isDateTime = true;
                                    isTimeSpan = false;
                                    dateTimeValue = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(valueSeparator, StringSplitOptions.None)[0]), "date", ""));
                                }
                                else
                                {
                                    // The "/minutes" suffix goes to FormatTimeValue together with
                                    // the integer. It stays on l for the rest of the call, and the
                                    // later checks still match it through Contains("timespan").
                                    l += "/minutes";
                                    timeSpanValue = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(valueSeparator, StringSplitOptions.None)[0]), l, formatPattern));
                                }
                            }
                            else
                            {
                                timeSpanValue = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(valueSeparator, StringSplitOptions.None)[0]), l, formatPattern));
                            }
                            // With nothing after ">> ", "00:00:00 +" is appended so the right side
                            // becomes one term. The older parsing mode reads that term as 0 days,
                            // 0 hours and 0 minutes, so the left operand passes through unchanged.
                            if (expressionParts.Length == 1)
                            {
                                b += "00:00:00 +";
                            }
                        }
                        else if ((l.Contains("date") && l != "productiondate") && hasDateComponents && b.Contains(":"))
                        {
                            if (!DateTime.TryParse(b.Split(valueSeparator, StringSplitOptions.None)[0], out dateTimeValue))
                            {
                                dateTimeValue = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(valueSeparator, StringSplitOptions.None)[0]), l, "yyyy/MM/dd HH:mm"));
                            }
                            isDateTime = true;
                        }
                        else if ((l.Contains("date") && l != "productiondate") && hasDateComponents)
                        {
                            // The same date parse without a time of day. An empty right side is
                            // padded with a zero term, as in the timespan branch.
                            string[] expressionParts = b.Split(valueSeparator, StringSplitOptions.RemoveEmptyEntries);
                            if (!DateTime.TryParse(expressionParts[0], out dateTimeValue))
                            {
                                dateTimeValue = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(valueSeparator, StringSplitOptions.None)[0]), l, "yyyy/MM/dd HH:mm"));
                            }
                            isDateTime = true;
                            if (expressionParts.Length == 1)
                            {
                                b += "00:00:00 +";
                            }
                        }
                        else if (l == "productiondate")
                        {
                            // The production-date extractor gets the whole b and produces the
                            // result itself. The final formatting block skips this keyword.
                            result = ElementProcessor.ExtractProductionDate(b, debug && !Silent);
                        }
                        else if (l == "chartodec")
                        {
                            result = "";
                            string charText = b.Split(valueSeparator, StringSplitOptions.None)[0];
                            char[] chars = charText.ToCharArray();
                            byte[] charBytes = new byte[charText.Length];
                            for (int i = 0; i < chars.Length; i++)
                            {
                                charBytes[i] = (byte)(chars[i] & 255);
                            }
                            for (int j = 0; j < charBytes.Length; j++)
                            {
                                byte byteValue = charBytes[j];
                                result += $"{byteValue.ToString("D3")}";
                            }
                        }
                        else
                        {
                            // For all other kinds, the left operand is a plain number that the
                            // right-side operators work on.
                            numericResult = WG.Common.Utils.ConvertToDouble(b.Split(valueSeparator, StringSplitOptions.None)[0]);
                        }
                        // From here on, b holds only the operator text. If b had more than one ">>
                        // ", everything after the second one is dropped.
                        b = b.Split(valueSeparator, StringSplitOptions.None)[1];
                        // A large integer timespan left operand turned the result into a date
                        // difference. The first whitespace-separated token of the right side is
                        // converted to a DateTime the same way and written back as date text. The
                        // term loop can then read it with DateTime.Parse up to the last space.
                        if (isIntegerValue && isDateTime)
                        {
                            dateTimeValue = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(new char[0])[0]), "date", ""));
                            b = dateTimeValue.ToString() + " " + b.Split(new char[0])[1];
                        }
                    }
                    else if (l.Contains("time") && l != "timespan" && b.Contains(":") && value != "")
                    {
                        value = localDateText + " " + value;
                        if (!DateTime.TryParse(value, out dateTimeValue))
                        {
                            dateTimeValue = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(value.Substring(localDateText.Length + 1)), l, "HH:mm"));
                        }
                        isDateTime = true;
                    }
                    else if (l.Contains("date") && b.Contains(":") && value != "")
                    {
                        if (!DateTime.TryParse(value, out dateTimeValue))
                        {
                            dateTimeValue = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(value), l, "yyyy/MM/dd HH:mm"));
                        }
                        isDateTime = true;
                    }
                    else if (l.Contains("timespan") && value != "")
                    {
                        if (value.Contains(":"))
                        {
                            timeSpanValue = ParseTimeSpan(value, formatPattern);
                        }
                        else if (!value.Contains(".") && !value.Contains(","))
                        {
                            l += "/minutes";
                            timeSpanValue = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(value), l, formatPattern));
                        }
                        else
                        {
                            timeSpanValue = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(value), l, formatPattern));
                        }
                        // The two branches build the same text. The only difference is the
                        // "/minutes" suffix, which is added to l when the right operand has no '.'
                        // or ','.
                        if (!b.Contains(".") && !b.Contains(","))
                        {
                            l += "/minutes";
                            string format = "";
                            if (formatPattern == "hours")
                            {
                                format = "h\\:m";
                            }
                            else if (formatPattern == "days")
                            {
                                format = "d\\:h\\:m";
                            }
                            TimeSpan timeSpan = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(new char[0])[0]), l, formatPattern));
                            b = timeSpan.ToString(format) + " " + b.Split(new char[0])[1];
                        }
                        else
                        {
                            string format2 = "";
                            if (formatPattern == "hours")
                            {
                                format2 = "h\\:m";
                            }
                            else if (formatPattern == "days")
                            {
                                format2 = "d\\:h\\:m";
                            }
                            TimeSpan timeSpan = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(new char[0])[0]), l, formatPattern));
                            b = timeSpan.ToString(format2) + " " + b.Split(new char[0])[1];
                        }
                        isTimeSpan = true;
                    }
                    else
                    {
                        // Default case: value is the number that the operators work on.
                        numericResult = WG.Common.Utils.ConvertToDouble(value);
                    }
                    // Every operator except "shiftl" includes its leading space, so '-' inside a
                    // token such as a negative number does not start a new term.
                    string[] operators = new string[]
                    {
                        " +",
                        " -",
                        " *",
                        " /",
                        " and",
                        " or",
                        " xor",
                        " not",
                        " shiftr",
                        "shiftl"
                    };
                    char[] markerChars = new char[]
                    {
                        '@'
                    };
                    // A '@' marker is inserted after each operator, working right to left so that
                    // earlier indexes stay valid. For example, "2 + 3 *" becomes "2 +@ 3 *@",
                    // which gives the terms "2 +" and " 3 *". Each term is an operand followed by
                    // the operator applied to the running result.
                    foreach (string operatorToken in operators)
                    {
                        if (b.Contains(operatorToken))
                        {
                            int operatorIndex = 0;
                            string remainingText = b;
                            while (remainingText.Contains(operatorToken))
                            {
                                operatorIndex = remainingText.LastIndexOf(operatorToken);
                                b = b.Insert(operatorIndex + operatorToken.Length, "@");
                                remainingText = remainingText.Substring(0, operatorIndex);
                            }
                        }
                    }
                    // The terms are applied strictly in order. For example, "2 + 3 *" means
                    // (result + 2) * 3, not result + 2 * 3.
                    string[] terms = b.Split(markerChars, StringSplitOptions.RemoveEmptyEntries);
                    // errorMessage is not cleared between terms. Once set, it is logged again with
                    // each later term in debug mode.
                    string errorMessage = "";
                    for (int i = 0; i < terms.Length; i++)
                    {
                        string term = terms[i];
                        // For time results, the operand becomes an hours-and-minutes amount. The
                        // term minus its final operator character must read as "H:m"; otherwise
                        // the number is formatted as "HH:mm" first. For example, "01:30 +" gives
                        // bda = 1 h 30 min.
                        if (((l.Contains("time") && l != "timespan") && isDateTime))
                        {
                            int hours = 0;
                            int minutes = 0;
                            if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
                            {
                                // Under Format_Timespan_New, the trimmed operand text goes
                                // straight to ParseTimeSpanText with the result's format pattern,
                                // bypassing the manual split below.
                                bda = ParseTimeSpanText(term.Substring(0, term.Length - 1).Trim(), formatPattern);
                            }
                            else
                            {
                                string operandText;
                                if (!term.Contains(":"))
                                {
                                    operandText = FormatTimeValue(WG.Common.Utils.ConvertToDouble(term), l, "HH:mm");
                                }
                                else
                                {
                                    operandText = term.Substring(0, term.Length - 1);
                                }
                                hours = int.Parse(operandText.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None)[0]);
                                minutes = int.Parse(operandText.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None)[1]);
                                bda = new TimeSpan(hours, minutes, 0);
                            }
                        }
                        else if (l.Contains("date") && isDateTime)
                        {
                            int days = 0;
                            int hours = 0;
                            int minutes = 0;
                            if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
                            {
                                bda = ParseTimeSpanText(term.Substring(0, term.Length - 1).Trim(), formatPattern);
                            }
                            else
                            {
                                string operandText;
                                if (!term.Contains(":"))
                                {
                                    operandText = FormatTimeValue(WG.Common.Utils.ConvertToDouble(term), l, "dd:HH:mm");
                                }
                                else
                                {
                                    operandText = term.Substring(0, term.Length - 1);
                                }
                                days = int.Parse(operandText.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None)[0]);
                                hours = int.Parse(operandText.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None)[1]);
                                if (operandText.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None).Length == 3)
                                {
                                    minutes = int.Parse(operandText.Split(new char[]
                                    {
                                        ':'
                                    }, StringSplitOptions.None)[2]);
                                }
                                bda = new TimeSpan(days, hours, minutes, 0);
                            }
                        }
                        else if (l.Contains("timespan"))
                        {
                            if (isTimeSpan)
                            {
                                string operandText = "";
                                if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
                                {
                                    operandText = term.Substring(0, term.Length - 1).Trim();
                                    bda = ParseTimeSpanText(operandText, formatPattern);
                                }
                                else
                                {
                                    int days = 0;
                                    int hours = 0;
                                    int minutes = 0;
                                    if (!term.Contains(":"))
                                    {
                                        operandText = FormatTimeValue(WG.Common.Utils.ConvertToDouble(term), l, "dd:HH:mm");
                                    }
                                    else
                                    {
                                        operandText = term.Substring(0, term.Length - 1);
                                    }
                                    if (operandText.Split(new char[]
                                    {
                                        ':'
                                    }, StringSplitOptions.None).Length == 3)
                                    {
                                        if (formatPattern == "days")
                                        {
                                            days = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[0]);
                                            hours = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[1]);
                                            minutes = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[2]);
                                        }
                                        else
                                        {
                                            hours = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[0]);
                                            minutes = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[1]);
                                        }
                                    }
                                    if (operandText.Split(new char[]
                                    {
                                        ':'
                                    }, StringSplitOptions.None).Length == 2)
                                    {
                                        if (formatPattern == "days")
                                        {
                                            days = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[0]);
                                            hours = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[1]);
                                        }
                                        else
                                        {
                                            hours = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[0]);
                                            minutes = int.Parse(operandText.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[1]);
                                        }
                                    }
                                    bda = new TimeSpan(days, hours, minutes, 0);
                                }
                            }
                            else if (isDateTime)
                            {
                                operandDateTime = DateTime.Parse(term.Substring(0, term.LastIndexOf(" ")));
                            }
                        }
                        else
                        {
                            // Numeric operand: the term without its final character, which is the
                            // operator in the single-character cases.
                            operand = WG.Common.Utils.ConvertToDouble(term.Substring(0, term.Length - 1));
                        }
                        // Terms still holding ">>" are skipped by every operator. For a timespan
                        // result whose operands are dates, '-' produces the difference of the two
                        // dates rather than moving a date.
                        if (term.EndsWith("-") && !term.Contains(">>"))
                        {
                            if (isDateTime)
                            {
                                if (l.Contains("timespan"))
                                {
                                    timeSpanValue = dateTimeValue.Subtract(operandDateTime);
                                }
                                else
                                {
                                    dateTimeValue -= bda;
                                }
                            }
                            else if (isTimeSpan)
                            {
                                timeSpanValue -= bda;
                                // A duration is clamped at zero. For example, 0:30 minus 1:00
                                // yields 0:00 rather than a negative span.
                                if (timeSpanValue < new TimeSpan(0L))
                                {
                                    timeSpanValue = new TimeSpan(0L);
                                }
                            }
                            else
                            {
                                numericResult -= operand;
                            }
                        }
                        if (term.EndsWith("+") && !term.Contains(">>"))
                        {
                            if (isDateTime)
                            {
                                dateTimeValue += bda;
                            }
                            else if (isTimeSpan)
                            {
                                timeSpanValue += bda;
                            }
                            else
                            {
                                numericResult += operand;
                            }
                        }
                        if (term.Contains("*") && !term.Contains(">>"))
                        {
                            numericResult *= operand;
                        }
                        // Division by zero is skipped, so the result keeps its previous value.
                        if (term.Contains("/") && !term.Contains(">>") && operand != 0.0)
                        {
                            numericResult /= operand;
                        }
                        // The bitwise operators need both values to print as integers. A
                        // fractional result such as 5.5 fails int.Parse, so the error is recorded
                        // and the result is left as it was. For example, 6 and 3 gives 2.
                        if (term.Contains("and") && !term.Contains(">>"))
                        {
                            try
                            {
                                numericResult = int.Parse(numericResult.ToString()) & int.Parse(operand.ToString());
                            }
                            catch
                            {
                                errorMessage = "Cannot perform \"and\" operation on " + numericResult + " with " + operand;
                            }
                        }
                        // "xor" contains "or", so it is excluded here to keep xor from also
                        // running as a plain or.
                        if (term.Contains("or") && !term.Contains("xor") && !term.Contains(">>"))
                        {
                            try
                            {
                                numericResult = int.Parse(numericResult.ToString()) | int.Parse(operand.ToString());
                            }
                            catch
                            {
                                errorMessage = "Cannot perform \"or\" operation on " + numericResult + " with " + operand;
                            }
                        }
                        if (term.Contains("xor") && !term.Contains(">>"))
                        {
                            try
                            {
                                numericResult = int.Parse(numericResult.ToString()) ^ int.Parse(operand.ToString());
                            }
                            catch
                            {
                                errorMessage = "Cannot perform \"xor\" operation on " + numericResult + " with " + operand;
                            }
                        }
                        // "not" ignores the operand and complements the result as a byte. For
                        // example, 5 gives 250. Values outside 0 to 255, or fractional ones, fail
                        // byte.Parse.
                        if (term.Contains("not") && !term.Contains(">>"))
                        {
                            try
                            {
                                numericResult = (byte)~byte.Parse(numericResult.ToString());
                            }
                            catch
                            {
                                errorMessage = "Cannot perform \"not\" operation on " + numericResult;
                            }
                        }
                        // Shifts use the operand as the bit count. For example, 3 shifted left by
                        // 2 gives 12.
                        if (term.Contains("shiftl") && !term.Contains(">>"))
                        {
                            try
                            {
                                numericResult = int.Parse(numericResult.ToString()) << int.Parse(operand.ToString());
                            }
                            catch
                            {
                                errorMessage = "Cannot perform \"shiftl\" operation on " + numericResult + " with " + operand;
                            }
                        }
                        if (term.Contains("shiftr") && !term.Contains(">>"))
                        {
                            try
                            {
                                numericResult = int.Parse(numericResult.ToString()) >> int.Parse(operand.ToString());
                            }
                            catch
                            {
                                errorMessage = "Cannot perform \"shiftr\" operation on " + numericResult + " with " + operand;
                            }
                        }
                        // In debug mode each term is logged together with the running result. The
                        // result is formatted the same way as the final return, so the GUI shows
                        // each step.
                        if (debug && !Silent)
                        {
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Calculate " + term, true, WG.common.logger.Log.OutputType.GUI);
                            if (errorMessage != "")
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     !! " + errorMessage + " !!", true, WG.common.logger.Log.OutputType.GUI);
                            }
                            if (isDateTime)
                            {
                                if (!l.Contains("timespan"))
                                {
                                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatDate(dateTimeValue, l, formatPattern), true, WG.common.logger.Log.OutputType.GUI);
                                }
                                else
                                {
                                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeSpan(timeSpanValue, formatPattern), true, WG.common.logger.Log.OutputType.GUI);
                                }
                            }
                            else if (isTimeSpan)
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeSpan(timeSpanValue, formatPattern), true, WG.common.logger.Log.OutputType.GUI);
                            }
                            else
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeValue(numericResult, l, formatPattern), true, WG.common.logger.Log.OutputType.GUI);
                            }
                        }
                    }
                }
                else
                {
                    // Count/search route: b ends in '#' (count) or '@' (search). The text to work
                    // on is value, or the part of b before ">> " when one is present.
                    string[] valueSeparator = new string[]
                    {
                        ">> "
                    };
                    string[] expressionParts = b.Split(valueSeparator, StringSplitOptions.RemoveEmptyEntries);
                    string[] searchStrings = new string[1];
                    // For strings, '#' counts how often a quoted substring occurs. Any other
                    // valueType with '#' measures value in units of that type instead.
                    if (valueType == "string")
                    {
                        if (b.Trim().LastIndexOf('#') == b.Trim().Length - 1)
                        {
                            searchStrings[0] = expressionParts[0].Replace("#", "").Trim();
                            if (expressionParts.Length > 1)
                            {
                                searchStrings[0] = expressionParts[1].Replace("#", "").Trim();
                                value = expressionParts[0].Substring(0, expressionParts[0].Length);
                            }
                            // The first and last characters are dropped, since they are expected
                            // to be the enclosing quotes. Search text shorter than two characters
                            // makes Substring throw.
                            searchStrings[0] = searchStrings[0].Substring(1, searchStrings[0].Length - 2);
                            // Splitting on the search text yields one more piece than there are
                            // matches. For example, "a, b, c" searched for ", " splits into 3
                            // pieces, giving a count of 2.
                            numericResult = value.Split(searchStrings, StringSplitOptions.None).Length - 1;
                            if (debug && !Silent)
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Calculate \"" + searchStrings[0].Replace("!?double!?", "\"").Replace("!?single!?", "'") + "\" # (count)", true, WG.common.logger.Log.OutputType.GUI);
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeValue(numericResult, l, formatPattern), true, WG.common.logger.Log.OutputType.GUI);
                            }
                        }
                    }
                    else if (b.Trim().LastIndexOf('#') == b.Trim().Length - 1)
                    {
                        if (expressionParts.Length > 1)
                        {
                            value = expressionParts[0].Substring(0, expressionParts[0].Length);
                        }
                        string[] segments;
                        // An unknown valueType leaves numericResult at 0.
                        switch (valueType)
                        {
                            case "char":
                                numericResult = value.Length;
                                break;
                            case "word":
                                // '|' counts as a word gap. Empty entries are kept, so "one  two"
                                // with a double space counts 3.
                                value = value.Replace("|", " ");
                                numericResult = value.Split(new char[]
                                {
                                    ' '
                                }, StringSplitOptions.None).Length;
                                break;
                            case "sentence":
                                // Empty pieces are dropped. For example, "Hi. Ok?" counts 2
                                // sentences, and "Wait..." counts 1.
                                segments = value.Split(new char[]
                                {
                                    '.',
                                    '?',
                                    '!',
                                    '|'
                                }, StringSplitOptions.RemoveEmptyEntries);
                                numericResult = segments.Length;
                                break;
                            case "paragraph":
                                // Literal "\a" text is first replaced by "##a##" so it is not
                                // taken for a break. Then each "\r\n" or "\n\r" pair becomes one
                                // bell character, so a Windows line break counts once rather than
                                // twice.
                                value = value.Replace("\\a", "##a##").Replace("\n\r", "\a").Replace("\r\n", "\a");
                                segments = value.Split(new char[]
                                {
                                    '\n',
                                    '\r',
                                    '\a'
                                }, StringSplitOptions.RemoveEmptyEntries);
                                numericResult = segments.Length;
                                break;
                            case "element":
                                // Empty elements are kept here. For example, "a||b" counts 3. The
                                // element search below drops empty elements, so its indexes can
                                // differ from these counts.
                                segments = value.Split(new char[]
                                {
                                    '|'
                                }, StringSplitOptions.None);
                                numericResult = segments.Length;
                                break;
                        }
                        if (debug && !Silent)
                        {
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Calculate  # , type=" + valueType + " ; length", true, WG.common.logger.Log.OutputType.GUI);
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeValue(numericResult, l, formatPattern), true, WG.common.logger.Log.OutputType.GUI);
                        }
                    }
                    // A plain trailing '@' finds the first match and "-@" finds the last. Both
                    // markers are stripped from the search text before use.
                    if (b.Trim().LastIndexOf('@') == b.Trim().Length - 1)
                    {
                        searchStrings[0] = expressionParts[0].Replace("-@", "").Replace("@", "").Trim();
                        if (expressionParts.Length > 1)
                        {
                            searchStrings[0] = expressionParts[1].Replace("-@", "").Replace("@", "").Trim();
                            value = expressionParts[0].Substring(0, expressionParts[0].Length);
                        }
                        // Enclosing double quotes are trimmed only when the text has at least two
                        // characters, so a lone '"' can still be searched for.
                        if (searchStrings[0] != "" && searchStrings[0].Length > 1)
                        {
                            searchStrings[0] = searchStrings[0].Trim('"');
                        }
                        // searchMode is also the label written to the debug log.
                        string searchMode = "@ (index-of)";
                        if (b.Trim().EndsWith("-@"))
                        {
                            searchMode = "-@ (last-index-of)";
                        }
                        string[] segments;
                        int i;
                        switch (valueType)
                        {
                            case "char":
                                // Character mode returns a string index, which is -1 when the text
                                // is not found.
                                numericResult = value.IndexOf(searchStrings[0]);
                                if (searchMode == "-@ (last-index-of)")
                                {
                                    numericResult = value.LastIndexOf(searchStrings[0]);
                                    break;
                                }
                                break;
                            case "word":
                                {
                                    value = value.Replace("|", " ");
                                    segments = value.Split(new char[]
                                    {
                                        ' '
                                    }, StringSplitOptions.None);
                                    // For word, sentence, paragraph and element, the result is the
                                    // index of the first segment that contains the search text.
                                    // The text only has to be contained in the segment, not equal
                                    // it. No match gives -1.
                                    if (searchMode == "@ (index-of)")
                                    {
                                        int j = 0;
                                        while (j < segments.Length && !segments[j].Contains(searchStrings[0]))
                                        {
                                            j++;
                                        }
                                        if (j == segments.Length)
                                        {
                                            j = -1;
                                        }
                                        numericResult = j;
                                        break;
                                    }
                                    // The backward loop ends with i = -1 when no segment matches,
                                    // so a failed last-index search also returns -1.
                                    for (i = segments.Length - 1; i > -1; i--)
                                    {
                                        if (segments[i].Contains(searchStrings[0]))
                                        {
                                            break;
                                        }
                                    }
                                    numericResult = i;
                                    break;
                                }
                            case "sentence":
                                {
                                    segments = value.Split(new char[]
                                    {
                                        '.',
                                        '?',
                                        '!',
                                        '|'
                                    }, StringSplitOptions.RemoveEmptyEntries);
                                    if (searchMode == "@ (index-of)")
                                    {
                                        int k = 0;
                                        while (k < segments.Length && !segments[k].Contains(searchStrings[0]))
                                        {
                                            k++;
                                        }
                                        if (k == segments.Length)
                                        {
                                            k = -1;
                                        }
                                        numericResult = k;
                                        break;
                                    }
                                    for (i = segments.Length - 1; i > -1; i--)
                                    {
                                        if (segments[i].Contains(searchStrings[0]))
                                        {
                                            break;
                                        }
                                    }
                                    numericResult = i;
                                    break;
                                }
                            case "paragraph":
                                {
                                    value = value.Replace("\\a", "##a##").Replace("\n\r", "\a").Replace("\r\n", "\a");
                                    segments = value.Split(new char[]
                                    {
                                        '\n',
                                        '\r',
                                        '\a'
                                    }, StringSplitOptions.RemoveEmptyEntries);
                                    if (searchMode == "@ (index-of)")
                                    {
                                        // The search text is protected in the same way as value,
                                        // so a literal "\a" in it matches the "##a##" placeholder
                                        // inside the segments.
                                        searchStrings[0] = searchStrings[0].Replace("\\a", "##a##");
                                        int index = 0;
                                        while (index < segments.Length && !segments[index].Contains(searchStrings[0]))
                                        {
                                            index++;
                                        }
                                        if (index == segments.Length)
                                        {
                                            index = -1;
                                        }
                                        numericResult = index;
                                        break;
                                    }
                                    searchStrings[0] = searchStrings[0].Replace("\\a", "##a##");
                                    for (i = segments.Length - 1; i > -1; i--)
                                    {
                                        if (segments[i].Contains(searchStrings[0]))
                                        {
                                            break;
                                        }
                                    }
                                    numericResult = i;
                                    break;
                                }
                            case "element":
                                {
                                    // Empty elements are removed before searching. For example,
                                    // for "a||b", "b" is found at index 1 even though the count
                                    // route counts 3 elements.
                                    segments = value.Split(new char[]
                                    {
                                        '|'
                                    }, StringSplitOptions.RemoveEmptyEntries);
                                    if (searchMode == "@ (index-of)")
                                    {
                                        int index = 0;
                                        while (index < segments.Length && !segments[index].Contains(searchStrings[0]))
                                        {
                                            index++;
                                        }
                                        if (index == segments.Length)
                                        {
                                            index = -1;
                                        }
                                        numericResult = index;
                                        break;
                                    }
                                    for (i = segments.Length - 1; i > -1; i--)
                                    {
                                        if (segments[i].Contains(searchStrings[0]))
                                        {
                                            break;
                                        }
                                    }
                                    numericResult = i;
                                    break;
                                }
                            default:
                                // Any other valueType, including "string", searches the raw text.
                                numericResult = value.IndexOf(searchStrings[0]);
                                if (searchMode == "-@ (last-index-of)")
                                {
                                    numericResult = value.LastIndexOf(searchStrings[0]);
                                }
                                break;
                        }
                        if (debug && !Silent)
                        {
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, string.Concat(new string[]
                            {
                                "     Calculate \"",
                                searchStrings[0].Replace("!?double!?", "\"").Replace("!?single!?", "'"),
                                "\" ",
                                searchMode
                            }), true, WG.common.logger.Log.OutputType.GUI);
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeValue(numericResult, l, formatPattern), true, WG.common.logger.Log.OutputType.GUI);
                        }
                    }
                }
            }
            else
            {
                // With an empty b, value is just read as a number and formatted.
                numericResult = WG.Common.Utils.ConvertToDouble(value);
            }
            // productiondate and chartodec already hold finished text in result. Every other kind
            // is formatted from the accumulator that the flags point to.
            if (l != "productiondate" && l != "chartodec")
            {
                if (isDateTime)
                {
                    if (!l.Contains("timespan"))
                    {
                        result = FormatDate(dateTimeValue, l, formatPattern);
                    }
                    else
                    {
                        result = FormatTimeSpan(timeSpanValue, formatPattern);
                    }
                }
                else if (isTimeSpan)
                {
                    result = FormatTimeSpan(timeSpanValue, formatPattern);
                }
                else
                {
                    result = FormatTimeValue(numericResult, l, formatPattern);
                }
            }
            return result;
        }

        /// <summary>
        /// Converts a DateTime to an epoch count chosen by epochType. An unknown type returns an
        /// empty string.
        /// </summary>
        private string FormatEpoch(DateTime dateTime, string epochType)
        {
            string result = "";
            switch (epochType)
            {
                case "vba":
                    // Counts whole days since 1899-12-30 and drops the time of day. For example,
                    // 1900-01-01 gives 2.
                    result = (dateTime - new DateTime(1899, 12, 30)).Days.ToString();
                    break;
                case "unix":
                    // 621355968000000000 is the tick count of 1970-01-01. Dividing by 10,000,000
                    // ticks per second gives Unix seconds. For example, 1970-01-01 00:01:00 gives
                    // 60. Integer division truncates toward zero for earlier dates.
                    result = ((dateTime.Ticks - 621355968000000000L) / 10000000L).ToString();
                    break;
                case "java":
                    // The same offset divided by 10,000 ticks per millisecond, so 00:01:00 after
                    // the epoch gives 60000.
                    result = ((dateTime.Ticks - 621355968000000000L) / 10000L).ToString();
                    break;
                case "ticks":
                    result = dateTime.Ticks.ToString();
                    break;
            }
            return result;
        }

        /// <summary>
        /// conversion is the l keyword. Any keyword containing "utc" gets the instance's utcOffset
        /// added before formatting.
        /// </summary>
        private string FormatDate(DateTime dateTime, string conversion, string formatPattern)
        {
            if (conversion.Contains("utc"))
            {
                // The offset is added, not subtracted. For example, 10:00 with an offset of +2 h
                // prints as 12:00.
                dateTime = dateTime.Add(utcOffset);
            }
            string result;
            // Epoch keywords take the place of a format string. Any other pattern is a .NET custom
            // format, applied with the current culture, so '/' and ':' print as that culture's
            // separators.
            if (formatPattern != "vba" && formatPattern != "unix" && formatPattern != "java" && formatPattern != "ticks")
            {
                result = dateTime.ToString(formatPattern, CultureInfo.CurrentCulture);
            }
            else
            {
                result = FormatEpoch(dateTime, formatPattern);
            }
            return result;
        }

        /// <summary>
        /// Only "days" and "hours" produce output, and any other pattern returns an empty string.
        /// The fields are not zero-padded.
        /// </summary>
        private string FormatTimeSpan(TimeSpan timeSpan, string formatPattern)
        {
            string result = "";
            int days = timeSpan.Days;
            int hours = timeSpan.Hours;
            int minutes = timeSpan.Minutes;
            // For example, 1 day 2 h 5 min prints as "1:2:5".
            if (formatPattern == "days")
            {
                result = days + ":" + hours + ":" + minutes;
            }
            // TimeSpan.Hours is only the 0 to 23 component, so whole days are dropped. For
            // example, 26 h prints as "2:0".
            if (formatPattern == "hours")
            {
                result = hours + ":" + minutes;
            }
            return result;
        }
    }
}
