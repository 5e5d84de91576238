/*
 * Turns scraped start, stop and duration strings into DateTime values tied to a base day, and
 * parses include/exclude selector arguments into index ranges or match strings. DateTimeParser is
 * built once from a date and the channel's scrub settings. ApplyStartAlternative then reshapes
 * each start string with ScrubTimeString, parses it with ParseDateTimeOrFail and rolls days
 * forward when times wrap past midnight. ApplyStopAlternative later works on the currentStart,
 * currentStop and dayOffset state that the start step leaves behind. ElementSelector,
 * FilterContext and NumberFormatter are separate helpers for element selection, text matching and
 * sequential replacement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using WG.common.logger;
using WG.Common;

namespace Xmltv
{
	internal partial class ElementProcessor
	{
		/// <summary>
		/// Only six distinct values exist, and every other name is an alias of one of them, so
		/// First, Whole and Ignore all compare equal to Regex.
		/// </summary>
		public enum CaptureGroup
		{
			Regex,
			mynumber,
			explodecharacter,
			explodeWords,
			explodesentence,
			explodeline,
			First = Regex, FirstHit = Regex, Sub = Regex, Whole = Regex, Ignore = Regex, SingleText = Regex,
			SeventhSlot = mynumber,
			Char = explodecharacter,
			Word = explodeWords,
			Sentence = explodesentence,
			Paragraph = explodeline
		}

		/// <summary>
		/// Only three distinct values exist, and the remaining names are aliases, so Sensitive and
		/// Ignore are both equal to keep.
		/// </summary>
		public enum CaseMode
		{
			keep,
			remove,
			replace,
			Capture = keep, Substring = keep, Trim = keep, Sensitive = keep, Ignore = keep, OnNoMatch = keep, NoReverse = keep, Singleline = keep,
			Remove = remove, Insensitive = remove,
			Replace = replace
		}

		public partial class DateTimeParser
		{
			/// <summary>
			/// Holds the currentStart value saved at the top of ApplyStartAlternative, before the
			/// new start overwrites it.
			/// </summary>
			public DateTime PrevStart => minDate;

			public DateTime PrevStop => maxDate;

			public bool Crap => crapFlag;

			public string StrCrap => label;

			public bool Last => isUtc;

			/// <summary>
			/// When this is zero, ApplyStartAlternative calls ApplyIndexDate before it parses a
			/// time-only start.
			/// </summary>
			public int Occurrence
			{
				get
				{
					return count;
				}
				set
				{
					count = value;
				}
			}

			public string LogStart => logStartText;

			public bool StopFromDetail => isFlagged;

			public bool StartFromDetail => isChecked;

			/// <summary>
			/// True until a stop or duration is resolved; while it is true, a time-only start may
			/// be rolled forward past the previous start.
			/// </summary>
			public bool StartOnly => isHidden;

			public DateTimeParser()
			{
				label = ""; 
			}

			/// <summary>
			/// Sets the base day to the given date's midnight minus FirstDay days. For example, a
			/// date at 10:30 with FirstDay 1 gives midnight of the previous day, and both current
			/// start and stop begin there.
			/// </summary>
			public DateTimeParser(DateTime date, SiteGrabber channel)
			{
				firstDay = channel.ScrubStrings.FirstDay;
				baseDay = date.Date.Add(TimeSpan.FromDays(-firstDay));
				currentStart = baseDay;
				currentStop = baseDay;
				firstShowIsNone = (channel.ScrubStrings.FirstShow == -1);
				originDate = channel.ScrubStrings.Zone.ConvertToLocal(DateTime.UtcNow);
				if (channel.ScrubStrings.IndexDate != null)
				{
					// Only the first IndexDate entry is checked for the word force.
					forceDateFlag = channel.ScrubStrings.IndexDate[0].Contains("force");
				}
				culture = channel.ScrubStrings.SiteIniCultureInfo;
				extraCount = 0;
				dayOffset = 0;
				isFlagged = false;
				isChecked = false;
				isHidden = true;
				label = "";
				formatText = channel.ScrubStrings.StartPattern;
				allowNull = channel.ScrubStrings.DebugStartPattern;
				patternText = channel.ScrubStrings.StopPattern;
				debugStopFlag = channel.ScrubStrings.DebugStopPattern;
			}

			/// <summary>
			/// Does nothing when there is no start string. The previous start and stop are saved
			/// into minDate and maxDate first, because the roll-forward checks below compare
			/// against them.
			/// </summary>
			public void ApplyStartAlternative(ElementProcessor element, SiteGrabber channel)
			{
				label = "";
				if (element.StartAlternative != "")
				{
					isChecked = true;
					minDate = currentStart;
					maxDate = currentStop;
					string startText = this.ScrubTimeString(element.StartAlternative, element, formatText, allowNull);
					bool debug = false;
					// Debug logging is on when the first Start entry, or any operation that starts
					// with start, contains debug.
					if (channel.ScrubStrings.Start != null)
					{
						debug = channel.ScrubStrings.Start[0].Contains("debug");
					}
					if (!debug)
					{
						foreach (KeyValuePair<int, string> operation in channel.ScrubStrings.Operations)
						{
							if (operation.Value.StartsWith("start") & operation.Value.Contains("debug"))
							{
								debug = true;
								break;
							}
						}
					}
					// For a time-only string, DateTime.Parse supplies a date of its own, and the
					// Add below swaps that date for baseDay while keeping the time of day.
					if (!HasDatePart(startText))
					{
						if (count == 0)
						{
							this.ApplyIndexDate(element, channel);
						}
						// When a pattern is set, ScrubTimeString has already rewritten the text in
						// the site culture, so the same culture must parse it; otherwise the
						// current culture is used.
						if (formatText != null)
						{
							activeCulture = culture;
						}
						else
						{
							activeCulture = CultureInfo.CurrentCulture;
						}
						currentStart = ParseDateTimeOrFail(startText, activeCulture, "starttime from detail", channel);
						if (debug)
						{
							Log.LogLine(Log.Lvl._1, "Converted to: \n" + currentStart.ToString(activeCulture), include_program_name: true);
						}
						currentStart = currentStart.Add(baseDay - currentStart.Date);
					}
					else
					{
						// A start that carries a full date becomes the new base day, and isDirty
						// then turns off the midnight roll-forward below.
						isDirty = true;
						if (formatText != null)
						{
							activeCulture = culture;
						}
						else
						{
							activeCulture = CultureInfo.CurrentCulture;
						}
						currentStart = ParseDateTimeOrFail(startText, activeCulture, "startdatetime from detail", channel);
						if (debug)
						{
							Log.LogLine(Log.Lvl._1, "Converted to: \n" + currentStart.ToString(activeCulture), include_program_name: true);
						}
						baseDay = currentStart.Date;
					}
					// A start more than four hours before the previous one is read as the next
					// day. For example, previous 23:30 and new 00:15 on the same base day differ
					// by 23h15m, so one day is added to the start, the base day and dayOffset.
					if (!isDirty && isHidden)
					{
						while (minDate - currentStart > TimeSpan.FromHours(4.0))
						{
							dayOffset++;
							currentStart += TimeSpan.FromDays(1.0);
							baseDay += TimeSpan.FromDays(1.0);
						}
					}
					if (element.StopAlternative != "")
					{
						isFlagged = true;
						isHidden = false;
						string stopText = this.ScrubTimeString(element.StopAlternative, element, patternText, debugStopFlag);
						if (patternText != null)
						{
							activeCulture = culture;
						}
						else
						{
							activeCulture = CultureInfo.CurrentCulture;
						}
						currentStop = ParseDateTimeOrFail(stopText, activeCulture, "stoptimetime from detail", channel);
						if (channel.ScrubStrings.Stop[0].Contains("debug"))
						{
							Log.LogLine(Log.Lvl._1, "Converted to: \n" + currentStop.ToString(activeCulture), include_program_name: true);
						}
						// A time-only stop gets dayOffset days added, then one more day for each
						// pass in which the start is still over four hours later. For example, a
						// start of 23:00 and a stop of 01:00 differ by 22 hours, so one day is
						// added.
						if (!HasDatePart(stopText))
						{
							currentStop += TimeSpan.FromDays(dayOffset);
							while (currentStart - currentStop > TimeSpan.FromHours(4.0))
							{
								dayOffset++;
								currentStop += TimeSpan.FromDays(1.0);
								baseDay += TimeSpan.FromDays(1.0);
							}
							// If the previous stop lies more than twelve hours after the new
							// start, one more day is added to the stop and the base day.
							if (maxDate - currentStart > TimeSpan.FromHours(12.0))
							{
								dayOffset++;
								currentStop += TimeSpan.FromDays(1.0);
								baseDay += TimeSpan.FromDays(1.0);
							}
						}
					}
					else if (element.DurationAlternative != "")
					{
						isHidden = false;
						duration = ParseDuration(element.DurationAlternative, channel);
						currentStop = currentStart + duration;
					}
					else
					{
						// With neither a stop nor a duration, the entry is treated as start only.
						isHidden = true;
					}
				}
			}

			/// <summary>
			/// Starts from the current stop and parses any stop string directly with the site
			/// culture, without scrubbing. A stop past dateCursor is clamped to dateCursor, and a
			/// changed stop at or before it is accepted. isFlagged reports whether currentStop was
			/// changed.
			/// </summary>
			public void ApplyStopAlternative(ElementProcessor element, SiteGrabber channel)
			{
				label = "";
				DateTime stop = currentStop;
				isFlagged = false;
				if (element.StopAlternative != "")
				{
					stop = ParseDateTimeOrFail(element.StopAlternative, culture, "stop from detailpage", channel);
					if (!HasDatePart(element.StopAlternative))
					{
						stop += TimeSpan.FromDays(dayOffset);
						while (currentStart - stop > TimeSpan.FromHours(4.0))
						{
							dayOffset++;
							stop += TimeSpan.FromDays(1.0);
						}
					}
				}
				else if (element.DurationAlternative != "")
				{
					TimeSpan span = ParseDuration(element.DurationAlternative, channel);
					stop = currentStart + span;
				}
				if (stop != currentStop && stop <= dateCursor)
				{
					currentStop = stop;
					isFlagged = true;
				}
				if (stop > dateCursor)
				{
					currentStop = dateCursor;
					isFlagged = true;
				}
			}

			/// <summary>
			/// Looks only at the text before the first colon and splits it on spaces and T. For
			/// example, "21:15" leaves "21", which is one token, so there is no date; "Mon 21:15"
			/// leaves "Mon 21", which is two tokens, so it has a date. Text with no colon is
			/// checked whole.
			/// </summary>
			private static bool HasDatePart(string text)
			{
				if (text.Split(':')[0].Split(new string[2]
				{
					" ",
					"T"
				}, StringSplitOptions.RemoveEmptyEntries).Length == 1)
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Escaped \y, \M and \d are removed first. The pattern counts as dated only if some y,
			/// M or d remains and one of them is M. For example, "dd/MM HH:mm" is true, while "d
			/// HH:mm" and "HH:mm" are false.
			/// </summary>
			private static bool HasMonthNamePattern(string pattern)
			{
				pattern = pattern.Replace("\\y", "").Replace("\\M", "").Replace("\\d", "");
				if (pattern.Contains('y') || pattern.Contains('M') || pattern.Contains('d'))
				{
					return pattern.Contains('M');
				}
				return false;
			}

			/// <summary>
			/// Rewrites the raw text so that ParseDateTimeOrFail can read it. With a pattern, the
			/// result is the site culture's short date-time ("g") or short time ("t"). If pattern
			/// parsing fails, the input is logged and returned unchanged.
			/// </summary>
			public string ScrubTimeString(string text, ElementProcessor element, string pattern, bool debug)
			{
				CultureInfo invariant = CultureInfo.InvariantCulture;
				if (debug && pattern != null)
				{
					Log.LogLine(Log.Lvl._1, "Apply matching patterns to timestring,");
					Log.LogLine(Log.Lvl._1, "input       : " + text);
					Log.LogLine(Log.Lvl._1, "pattern     : " + pattern);
				}
				bool addDay = false;
				// An hour of 24 is rewritten to 00 by FixHour24Text, and addDay records that a day
				// must be added back.
				if (text.Contains("24"))
				{
					string original = text;
					text = FixHour24Text(original, pattern, invariant);
					if (text != original)
					{
						addDay = true;
					}
				}
				if (pattern != null)
				{
					try
					{
						// The one extra day from addDay is applied only here, since a time-only
						// result has no date to carry it.
						if (HasMonthNamePattern(pattern))
						{
							DateTime parsed;
							try
							{
								// The site culture is tried first so that localized month names
								// parse, with the invariant culture as a fallback.
								parsed = DateTime.ParseExact(text, pattern, culture);
							}
							catch
							{
								parsed = DateTime.ParseExact(text, pattern, invariant);
							}
							if (addDay)
							{
								parsed = parsed.AddDays(1.0);
							}
							string result = parsed.ToString("g", culture);
							if (debug)
							{
								Log.LogLine(Log.Lvl._1, "pattern has date component");
								Log.LogLine(Log.Lvl._1, "result      : " + result);
							}
							return result;
						}
						string timeResult = DateTime.ParseExact(text, pattern, invariant).ToString("t", culture);
						if (debug)
						{
							Log.LogLine(Log.Lvl._1, "pattern has no date component");
							Log.LogLine(Log.Lvl._1, "result      : " + timeResult);
						}
						return timeResult;
					}
					catch (Exception ex)
					{
						Log.LogLine(Log.Lvl._3, "\n" + ex.Message, include_program_name: true);
						Log.LogLine(Log.Lvl._3, "timepattern   " + pattern + " doesnot fit to", include_program_name: true);
						Log.LogLine(Log.Lvl._3, "time scrubbed " + text, include_program_name: true);
						return text;
					}
				}
				// Without a pattern, text that parses as a plain integer (no sign-free decimals or
				// separators) goes through FormatTimeValue with the format yyyy/MM/dd HH:mm.
				if (double.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out double number))
				{
					try
					{
						text = element.FormatTimeValue(number, "time", "yyyy/MM/dd HH:mm");
					}
					catch (Exception ex)
					{
						Log.LogLine(Log.Lvl._3, "\n" + ex.Message, include_program_name: true);
						return text;
					}
				}
				return text;
			}

			/// <summary>
			/// Tries to parse the text, and while the failure message contains "is not supported in
			/// calendar", replaces one 24 with 00. Each attempt works on the original text and
			/// targets the next earlier occurrence, starting from the last. For example, "24:00"
			/// becomes "00:00". Any other parse error returns the current result as it is.
			/// </summary>
			private static string FixHour24Text(string text, string pattern, CultureInfo provider)
			{
				string result = text;
				bool parsed = false;
				Regex regex = new Regex("24");
				MatchCollection matches = regex.Matches(text);
				int remaining = matches.Count;
				do
				{
					try
					{
						if (pattern != null)
						{
							DateTime.ParseExact(result, pattern, provider);
						}
						else
						{
							DateTime.Parse(result);
						}
						parsed = true;
					}
					catch (Exception ex)
					{
						if (!ex.Message.Contains("is not supported in calendar"))
						{
							return result;
						}
						if (remaining > 0)
						{
							result = regex.Replace(text, "00", 1, matches[remaining - 1].Index);
							remaining--;
						}
					}
				}
				while (!parsed && remaining > 0);
				return result;
			}

			/// <summary>
			/// On failure, this marks the site's summary with DateTimeError = 1 and throws a
			/// GrabbingException that carries the culture, the error, the context label, the text
			/// and the local clock time.
			/// </summary>
			public static DateTime ParseDateTimeOrFail(string text, CultureInfo provider, string context, SiteGrabber channel)
			{
				try
				{
					string input = text;
					return DateTime.Parse(input, provider);
				}
				catch (Exception ex)
				{
					LogMessageList messages = new LogMessageList();
					messages.LogLine(Log.Lvl._4, "Current culture: " + provider);
					messages.LogLine(Log.Lvl._4, "time parsing error : " + ex.Message);
					messages.LogLine(Log.Lvl._4, context + " time scrubbed : " + text);
					messages.LogLine(Log.Lvl._4, "computer date/time format: " + DateTime.Now);
					Grabber.Totals.SiteIniSummaries[channel.Channel.Site].DateTimeError = 1;
					throw new GrabbingException(messages);
				}
			}

			/// <summary>
			/// A value with no colon, dot or comma is treated as a number and turned into a
			/// TimeSpan string by FormatTimeValue. Otherwise it goes to TimeSpan.Parse in the
			/// current culture. Any failure logs the error, marks the site, waits, and ends the
			/// process with exit code 1.
			/// </summary>
			private static TimeSpan ParseDuration(string text, SiteGrabber channel)
			{
				TimeSpan result = TimeSpan.Zero;
				try
				{
					if (!text.Contains(':') && !text.Contains('.') && !text.Contains(','))
					{
						ElementProcessor processor = new ElementProcessor();
						result = TimeSpan.Parse(processor.FormatTimeValue(Utils.ConvertToDouble(text), "timespan/minutes", "days"));
					}
					else
					{
						string normalized = text;
						// With two or more colons, the first colon becomes a dot, so the value
						// reads as days.hours:minutes. For example, "0:01:30" becomes "0.01:30",
						// which is 1h30m.
						if (text.IndexOf(":") != text.LastIndexOf(":"))
						{
							normalized = text.Insert(text.IndexOf(":"), ":").Replace("::", ".");
						}
						result = TimeSpan.Parse(normalized, CultureInfo.CurrentCulture);
					}
				}
				catch (Exception ex)
				{
					Log.LogLine(Log.Lvl._4, "timeSpan parsing error : " + ex.Message, include_program_name: true);
					Log.LogLine(Log.Lvl._4, "duration scrubbed " + text, include_program_name: true);
					Log.LogLine(Log.Lvl._4, "execution stopped", include_program_name: true);
					Grabber.Totals.SiteIniSummaries[channel.Channel.Site].DateTimeError = 1;
					Utils.Wait(5.0);
					Environment.Exit(1);
				}
				return result;
			}
		}

		public class ElementSelector
		{
			private readonly bool includeFlag;

			private readonly bool excludeFlag;

			private readonly bool bothFlag;

			private readonly int minElement;

			private readonly int maxElement;

			private readonly int excludeBelow;

			private readonly int excludeAbove;

			private readonly int excludeAbsolute;

			private readonly string[] matchValues;

			private readonly bool silentFlag;

			public bool Silent => silentFlag;

			public bool Include => includeFlag;

			public bool Exclude => excludeFlag;

			public bool Both => bothFlag;

			public int MinEl => minElement;

			public int MaxEl => maxElement;

			public int ExcBelow => excludeBelow;

			public int ExcAbove => excludeAbove;

			public int ExcAbs => excludeAbsolute;

			public string[] ToMatchArray => matchValues;

			/// <summary>
			/// Escaped characters are swapped for placeholders so that splitting and trimming
			/// cannot touch them, and the placeholders are restored in the match strings at the
			/// end. Mode es&amp;ee keeps the text before separator=. Mode separator keeps the text
			/// after it, or an empty string unless there is exactly one separator=.
			/// </summary>
			public ElementSelector(string argument, int total, string mode, bool allowBoth, bool silent, bool log)
			{
				silentFlag = silent;
				argument = argument.Replace("\\)", "!?curver!?");
				argument = argument.Replace("\\|", "!?vert!?");
				argument = argument.Replace("\\{", "!?curll!?");
				argument = argument.Replace("\\\"", "!?double!?");
				argument = argument.Replace("\\'", "!?single!?");
				string[] separators = new string[1]
				{
					"separator="
				};
				string[] parts = argument.Split(separators, StringSplitOptions.None);
				switch (mode)
				{
				case "es&ee":
					argument = parts[0];
					break;
				case "separator":
					argument = ((parts.Length != 2) ? "" : parts[1]);
					break;
				}
				int relative = 0;
				minElement = 0;
				maxElement = total;
				excludeAbove = total;
				excludeBelow = 0;
				excludeAbsolute = -1;
				bothFlag = false;
				// When both keywords appear, the earlier one sets the active flag. If allowBoth is
				// false, the flags are flipped so that the later keyword wins and Both stays
				// false.
				if (argument.Contains("include=") && argument.Contains("exclude="))
				{
					bothFlag = true;
					includeFlag = (argument.IndexOf("include=") < argument.IndexOf("exclude="));
					excludeFlag = (argument.IndexOf("include=") > argument.IndexOf("exclude="));
					if (!allowBoth)
					{
						includeFlag = !includeFlag;
						excludeFlag = !excludeFlag;
						bothFlag = false;
					}
					separators[0] = (includeFlag ? "include=" : "exclude=");
				}
				else
				{
					if (!Both && argument.Contains("include="))
					{
						includeFlag = true;
						excludeFlag = false;
						separators[0] = "include=";
					}
					if (!Both && argument.Contains("exclude="))
					{
						excludeFlag = true;
						includeFlag = false;
						separators[0] = "exclude=";
					}
				}
				if (includeFlag || excludeFlag)
				{
					// The value is the text after the keyword, with closing parentheses turned
					// into spaces. In Both mode it is cut at the other keyword and then at its
					// last quote.
					string value = argument.Split(separators, StringSplitOptions.None)[1].Replace(")", " ").Trim();
					if (Both && excludeFlag)
					{
						value = value.Substring(0, value.IndexOf("include=")).Trim();
						if (value.LastIndexOf("\"") != -1)
						{
							value = value.Substring(0, value.LastIndexOf("\""));
						}
					}
					if (Both && includeFlag)
					{
						value = value.Substring(0, value.IndexOf("exclude=")).Trim();
						if (value.LastIndexOf("\"") != -1)
						{
							value = value.Substring(0, value.LastIndexOf("\""));
						}
					}
					// Unquoted first and last become relative counts: "first3" is 3, "first" is 1,
					// "last2" is -2 and "last" is -1. Anything else gives 0.
					if (value.Contains("first") && !value.Contains("\""))
					{
						if (!int.TryParse(value.Replace("first", ""), out relative))
						{
							relative = 0;
						}
						if (value == "first")
						{
							relative = 1;
						}
					}
					if (value.Contains("last") && !value.Contains("\""))
					{
						if (!int.TryParse(value.Replace("last", "-"), out relative))
						{
							relative = 0;
						}
						if (value == "last")
						{
							relative = -1;
						}
					}
					if (!int.TryParse(value, out int absolute))
					{
						absolute = -1;
					}
					// Only values that are neither relative nor a plain integer become match
					// strings. They are split on "" or on " ", although a lone quoted space stays
					// as one entry.
					if (relative == 0 && absolute == -1)
					{
						if (value.Contains("\"\""))
						{
							separators[0] = "\"\"";
							matchValues = value.Split(separators, StringSplitOptions.None);
						}
						else if (value.Contains("\" \"") && value != "\" \"")
						{
							separators[0] = "\" \"";
							matchValues = value.Split(separators, StringSplitOptions.None);
						}
						else
						{
							matchValues = new string[1];
							matchValues[0] = value.Replace("\"", "");
						}
						for (int i = 0; i < matchValues.Length; i++)
						{
							matchValues[i] = matchValues[i].Replace("\"", "").Replace("!?curver!?", ")").Replace("!?vert!?", "|")
								.Replace("!?vert!?", "|")
								.Replace("!?curll!?", "{")
								.Replace("!?double!?", "\"")
								.Replace("!?single!?", "'");
						}
					}
					else
					{
						matchValues = null;
					}
					if (log && !Silent)
					{
						string kind = "";
						if (Include)
						{
							kind = "include";
						}
						if (Exclude)
						{
							kind = "exclude";
						}
						string valueType = "";
						string valueText = "";
						if (value != null)
						{
							valueType = "string";
							valueText = value;
						}
						if (value == null && absolute == -1)
						{
							valueType = "relative";
							valueText = relative.ToString();
						}
						if (absolute > -1)
						{
							valueType = "absolute";
							valueText = absolute.ToString();
						}
						Log.LogLine(Log.Lvl._1, "Argument -" + kind + "- , " + valueType + " value = " + valueText, include_program_name: true);
					}
					// For include with total 10: "first3" gives the range 0 to 3, "last2" gives 8
					// to 10, and the plain value "4" gives 3 to 4, a single element counted from
					// 1. maxElement is capped at total.
					maxElement = total;
					int lowerLimit = 0;
					if (Include)
					{
						if (relative > 0)
						{
							maxElement = relative;
						}
						if (relative < 0)
						{
							minElement = total + relative;
						}
						if (absolute > -1)
						{
							minElement = absolute - 1;
							maxElement = absolute;
						}
						if (lowerLimit > total)
						{
							minElement = total;
						}
						if (maxElement > total)
						{
							maxElement = total;
						}
					}
					int excludeLow = 0;
					int excludeHigh = total;
					// For exclude, first N sets excludeBelow, last N sets excludeAbove to total
					// minus N, and a plain integer is stored as excludeAbsolute as written.
					if (Exclude)
					{
						if (relative > 0)
						{
							excludeBelow = relative;
						}
						if (relative < 0)
						{
							excludeAbove = total + relative;
						}
						if (absolute > -1)
						{
							excludeAbsolute = absolute;
						}
						if (excludeLow > total)
						{
							excludeBelow = total;
						}
						if (excludeHigh > total)
						{
							excludeAbove = total;
						}
					}
				}
			}
		}

		/// <summary>
		/// Holds one pattern and culture for a set of string tests that each take the candidate
		/// text as their only argument.
		/// </summary>
		private sealed class FilterContext
		{
			public ElementProcessor parser;

			public string pattern;

			public CultureInfo culture;

			/// <summary>
			/// A match needs a Utils.TitleMatchLev score strictly above the channel's TitleMatch
			/// setting; the name check below uses that same threshold.
			/// </summary>
			internal bool MatchesTitleLevenshtein(string text)
			{
				return Utils.TitleMatchLev(text, pattern) > parser.ChannelToUpdate.ScrubStrings.TitleMatch;
			}

			internal bool MatchesNameLevenshtein(string text)
			{
				return Utils.NameMatchLev(text, pattern) > parser.ChannelToUpdate.ScrubStrings.TitleMatch;
			}

			/// <summary>
			/// The ignore-case tests lower both sides with the stored culture before comparing.
			/// </summary>
			internal bool EqualsIgnoreCase(string text)
			{
				return text.ToLower(culture) == pattern.ToLower(culture);
			}

			internal bool EqualsExact(string text)
			{
				return text == pattern;
			}

			internal bool ContainsIgnoreCase(string text)
			{
				return text.ToLower(culture).Contains(pattern.ToLower(culture));
			}

			internal bool ContainsExact(string text)
			{
				return text.Contains(pattern);
			}

			internal bool StartsWithIgnoreCase(string text)
			{
				return text.ToLower(culture).StartsWith(pattern.ToLower(culture));
			}

			internal bool StartsWithExact(string text)
			{
				return text.StartsWith(pattern);
			}

			internal bool EndsWithIgnoreCase(string text)
			{
				return text.ToLower(culture).EndsWith(pattern.ToLower(culture));
			}

			internal bool EndsWithExact(string text)
			{
				return text.EndsWith(pattern);
			}
		}

		private sealed class NumberFormatter
		{
			public List<string> items;

			public int index;

			/// <summary>
			/// The match is ignored; each call returns the next list entry and advances index. This
			/// lets it serve as a MatchEvaluator that replaces matches in order. More calls than
			/// there are items throws ArgumentOutOfRangeException.
			/// </summary>
			internal string NextItem(Match match)
			{
				return items[index++];
			}
		}
	}
}
