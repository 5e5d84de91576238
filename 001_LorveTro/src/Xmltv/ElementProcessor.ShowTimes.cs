using System;
using System.Globalization;
using System.Linq;

namespace Xmltv
{
	internal partial class ElementProcessor
	{
		private bool skipUnescape;

		/// <summary>
		/// modify {select|x}: keeps the values of a multi value element that contain x
		/// </summary>
		private static string SelectElements(string[] values, string expression)
		{
			return string.Join("|", values.Where(value => value.Contains(expression)));
		}

		public partial class DateTimeParser
		{
			/// <summary>
			/// Turns the scrubbed index_start/stop/duration of show 'index' (and index_date) into Start and Stop.
			/// A show with a start only lasts until the start of the next show in 'shows'.
			/// </summary>
			public void ParseShowTimes(int index, string[] shows, ElementProcessor element, SiteGrabber channel, ChannelStats stats)
			{
				label = "";
				crapFlag = false;
				minDate = currentStart;
				maxDate = currentStop;
				if (!isReady)
				{
					ApplyIndexDate(element, channel);
				}
				count = index;
				currentStart = ParseIndexTime(element.Start, element, formatText, allowNull, "starttime from index", channel, out bool dated);
				if (dated)
				{
					baseDay = currentStart.Date;
				}
				else if (isReady)
				{
					while (minDate - currentStart > TimeSpan.FromHours(4.0))
					{
						currentStart += TimeSpan.FromDays(1.0);
						baseDay += TimeSpan.FromDays(1.0);
					}
				}
				else if (firstShowIsNone && currentStart > originDate)
				{
					// firstshow=now : the first show is on air, so it started yesterday
					currentStart -= TimeSpan.FromDays(1.0);
					baseDay -= TimeSpan.FromDays(1.0);
				}
				isReady = true;
				dayOffset = (baseDay - DateTime.Today).Days;
				logStartText = currentStart.ToString("dd/MM/yyyy HH:mm");
				isHidden = element.Stop == "" && element.Duration == "";
				isUtc = false;
				if (element.Stop != "")
				{
					currentStop = ParseIndexTime(element.Stop, element, patternText, debugStopFlag, "stoptime from index", channel, out dated);
				}
				else if (element.Duration != "")
				{
					currentStop = currentStart + ParseDuration(element.Duration, channel);
				}
				else
				{
					isUtc = true;
					for (int next = index + 1; next < shows.Length && isUtc; next++)
					{
						ElementProcessor nextShow = new ElementProcessor(channel, true);
						nextShow.LoadIndex(shows[next], channel.ScrubStrings, false);
						if (nextShow.Start != "")
						{
							currentStop = ParseIndexTime(nextShow.Start, nextShow, formatText, false, "starttime of next show", channel, out dated);
							isUtc = false;
						}
					}
				}
				if (!dated)
				{
					while (currentStart - currentStop > TimeSpan.FromHours(4.0))
					{
						currentStop += TimeSpan.FromDays(1.0);
					}
				}
				dateCursor = currentStop;
				if (isUtc)
				{
					crapFlag = true;
					label = "last show without stop time at " + logStartText;
				}
				else if (currentStop <= currentStart)
				{
					crapFlag = true;
					label = "show with stop time before start time at " + logStartText;
				}
				if (crapFlag)
				{
					stats.Crap++;
				}
			}

			/// <summary>
			/// Dates the first show from index_date, if the site ini scrubs it
			/// </summary>
			private void ApplyIndexDate(ElementProcessor element, SiteGrabber channel)
			{
				count++;
				if (!string.IsNullOrEmpty(element.Date))
				{
					baseDay = ParseDateTimeOrFail(element.Date.Split('|')[0].Trim(), culture, "date from index_date", channel).Date;
					currentStart = baseDay;
					currentStop = baseDay;
					dayOffset = (baseDay - DateTime.Today).Days;
				}
			}

			/// <summary>
			/// A scrubbed time on the show's day; dated is true when the text has its own date (and index_date has no 'force')
			/// </summary>
			private DateTime ParseIndexTime(string text, ElementProcessor element, string pattern, bool debug, string context, SiteGrabber channel, out bool dated)
			{
				text = ScrubTimeString(text, element, pattern, debug);
				activeCulture = (pattern != null) ? culture : CultureInfo.CurrentCulture;
				DateTime time = ParseDateTimeOrFail(text, activeCulture, context, channel);
				dated = HasDatePart(text) && !forceDateFlag;
				return dated ? time : baseDay.Add(time.TimeOfDay);
			}
		}
	}
}
