/*
 * Replaces quoted token names in template text with values taken from the current programme data,
 * channel settings and the matched database record. ResolveTemplate splits a template on single
 * quotes and sends each piece to ResolveToken, or to ComposeString when the piece holds a braced
 * composer expression. ResolveToken tries a fixed order of lookups: reflected properties of Index,
 * Detail and Subdetail, stored previous values, global strings, the current Mdb record, and then a
 * table of fixed names. A piece that matches nothing comes back unchanged, so literal text between
 * tokens passes through. Some start and stop tokens also set the addDayOffset field, a side effect
 * that the returned text does not show.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WG.Common.Extentions;
using WGconsole;

namespace Xmltv
{
	partial class ElementProcessor
	{
		/// <summary>
		/// Returns the value for one token name, or the name itself when nothing matches. Each
		/// stage runs only while Matched is false, so the first stage that knows the name wins. For
		/// example, a Detail property named start would shadow the fixed start token further down.
		/// Values read through reflection are turned into text with ToString.
		/// </summary>
		public string ResolveToken(string Variable)
		{
			// Output starts empty because the end of the method handles an empty result
			// differently for matched and unmatched names.
			string Output = "";
			bool Matched = false;
			//  Index
			if (!Matched)
			{
				// Index properties are reached with an index_ prefix, so index_Title reads
				// Index.Title. String.Equals makes every comparison here ordinal and
				// case-sensitive.
				foreach (PropertyInfo Prop in Index.GetType().GetProperties())
				{
					if (Variable.Equals("index_" + Prop.Name))
					{
						Output = Prop.GetValue(Index).ToString();
						Matched = true;
						break;
					}
				}
			}

			//  Detail
			if (!Matched)
			{
				// Detail properties are matched by their bare name, with no prefix.
				foreach (PropertyInfo Prop in Detail.GetType().GetProperties())
				{
					if (Variable.Equals(Prop.Name))
					{
						Output = Prop.GetValue(Detail).ToString();
						Matched = true;
						break;
					}
				}
			}
			//  SubDetail
			if (!Matched)
			{
				foreach (PropertyInfo Prop in Subdetail.GetType().GetProperties())
				{
					if (Variable.Equals("subdetail_" + Prop.Name))
					{
						Output = Prop.GetValue(Subdetail).ToString();
						Matched = true;
						break;
					}
				}
			}

			//  previous index_
			if (!Matched)
			{
				// A previous_ name matches only when the property carries the EnablePrevious
				// attribute. The value comes from the element store under the full prefixed key,
				// not from the property itself. After the inner break, the outer check stops the
				// property loop as well.
				foreach (PropertyInfo Prop in indexData.GetType().GetProperties())
				{
					if (Variable.Equals("previous_index_" + Prop.Name))
						foreach (Attribute CustomAttribute in Prop.GetPublicCustomAttributes(false))
							if (CustomAttribute is EnablePrevious)
							{
								indexData.TryGetStoredValue("previous_index_" + Prop.Name, out Output);
								Matched = true;
								break;
							}
					if (Matched) break;
				}
			}

			//  previous detail_
			if (!Matched)
			{
				foreach (PropertyInfo Prop in detailElements.GetType().GetProperties())
				{
					// Both previous_X and previous_detail_X are accepted, but both read the stored
					// key previous_detail_X, so the two spellings give the same value.
					if ((Variable.Equals("previous_" + Prop.Name)) || (Variable.Equals("previous_detail_" + Prop.Name)))
						foreach (Attribute CustomAttribute in Prop.GetPublicCustomAttributes(false))
							if (CustomAttribute is EnablePrevious)
							{
								detailElements.TryGetStoredValue("previous_detail_" + Prop.Name, out Output);
								Matched = true;
								break;
							}
					if (Matched) break;
				}
			}

			//  previous subdetail_
			if (!Matched)
			{
				foreach (PropertyInfo Prop in subdetailElements.GetType().GetProperties())
				{
					if (Variable.Equals("previous_subdetail_" + Prop.Name))
						foreach (Attribute CustomAttribute in Prop.GetPublicCustomAttributes(false))
							if (CustomAttribute is EnablePrevious)
							{
								subdetailElements.TryGetStoredValue("previous_subdetail_" + Prop.Name, out Output);
								Matched = true;
								break;
							}
					if (Matched) break;
				}
			}

			//  global_
			if (!Matched)
			{
				// Global names come from the ExtraStringInfo type. The value is read from
				// globalData and falls back to the channel's Globals only when the first value is
				// an empty string.
				foreach (PropertyInfo Prop in typeof(ExtraStringInfo).GetProperties())
				{
					if (Variable.Equals("global_" + Prop.Name))
					{
						Output = Prop.GetValue(globalData).ToString();
						if (Output == "") Output = Prop.GetValue(ChannelToUpdate.Globals).ToString();
						Matched = true;
						break;
					}
				}
			}
			//mdb
			if (!Matched && LocalDbRebuilder.currentMatch != null && LocalDbRebuilder.currentMatch.Mdb != null)
			{
				// Names are checked against the IEpisodeInfo<string> interface and then read by
				// the same name from the concrete Mdb object. This stage runs only when a current
				// match with an Mdb record exists.
				foreach (PropertyInfo Prop in typeof(IEpisodeInfo<string>).GetProperties())
				{
					if (Variable.Equals("mdb_" + Prop.Name))
					{
						Output = LocalDbRebuilder.currentMatch.Mdb.GetType().GetProperty(Prop.Name).GetValue(LocalDbRebuilder.currentMatch.Mdb, null).ToString();
						Matched = true;
						break;
					}
				}
			}

			// The fixed-name table switches first on length and then on one character position
			// that differs for every candidate of that length. An exact compare then confirms the
			// name. For length 13, position 7 is 'r' in index_urlshow, 'i' in index_site_id and
			// 's' in previous_stop.
			if (!Matched && Variable != null)
			{
				switch (Variable.Length)
				{
					case 14:
						switch (Variable[0])
						{
							case 'c':  //  config_site_id
								if (Variable == "config_site_id")
								{
									Output = channel.Channel.SiteId;
									Matched = true;
								}

								break;
							case 'i':  //  index_duration
								if (Variable == "index_duration")
								{
									Output = Duration;
									Matched = true;
								}
								break;
							case 'p':  //  previous_start
								if (Variable == "previous_start")
								{
									Output = PreviousStart;
									Matched = true;
								}
								break;
						}
						break;

					case 15:
						switch (Variable[0])
						{
							case 'c':  //  config_xmltv_id
								if (Variable == "config_xmltv_id")
								{
									Output = channel.Channel.XmltvId;
									Matched = true;
								}
								break;
							case 'i':  //  index_showsplit
								if (Variable == "index_showsplit")
								{
									Output = IndexShowsplit;
									Matched = true;
								}
								break;
						}
						break;

					case 19:
						// Position 7 separates config_display_name ('d') from config_site_channel
						// ('s').
						switch (Variable[7])
						{
							case 'd':  //  config_display_name
								if (Variable == "config_display_name")
								{
									Output = channel.Channel.Name;
									Matched = true;
								}
								break;
							case 's':  //  config_site_channel
								if (Variable == "config_site_channel")
								{
									Output = channel.Channel.SiteChannel;
									Matched = true;
								}
								break;
						}
						break;

					case 20:
						switch (Variable[0])
						{
							case 'c':  //  config_timespan_days
								if (Variable == "config_timespan_days")
								{
									int Days = Grabber.ChannelSettings.Timespan;
									Output = Days.ToString();
									Matched = true;
								}
								break;
							case 'i':  //  index_urlchannellogo
								if (Variable == "index_urlchannellogo")
								{
									Output = UrlChannelLogo;
									Matched = true;
								}
								break;
							case 'm':  //  mdb_variable_element
								if (Variable == "mdb_variable_element" && LocalDbRebuilder.currentMatch != null && LocalDbRebuilder.currentMatch.Mdb != null)
								{
									Output = LocalDbRebuilder.currentMatch.Mdb.variable_element;
									Matched = true;
								}
								break;
						}
						break;

					case 17:
						// Position 3 gives 'd' for urldate_formatted, 'p' for subpage_formatted,
						// 'e' for site_ratingsystem, 'v' for previous_duration and '_' for
						// url_primarysearch.
						switch (Variable[3])
						{
							case 'd':  //urldate_formatted
								if (Variable == "urldate_formatted")
								{
									// The channel's Day value selects which preformatted URL date
									// is returned.
									Output = channel.UrlDate[channel.Day];
									Matched = true;
								}
								break;
							case 'p':  //subpage_formatted
								if (Variable == "subpage_formatted")
								{
									Output = channel.SubPage;
									Matched = true;
								}
								break;
							case 'e':  //  site_ratingsystem
								if (Variable == "site_ratingsystem")
								{
									Output = channel.ScrubStrings.RatingSystem;
									Matched = true;
								}
								break;
							case 'v':  //  previous_duration
								if (Variable == "previous_duration")
								{
									Output = PreviousDuration;
									Matched = true;
								}
								break;
							case '_':  //  url_primarysearch
								if (Variable == "url_primarysearch")
								{
									Output = LocalDbRebuilder.currentMatch.UrlPrimary;
									Matched = true;
								}
								break;
						}
						break;

					case 7:
						// Position 3 gives 'n' for channel, 't' for sort_by, 'i' for x_title, 'c'
						// for x_actor, 'w' for show_id and 'd' for urldate.
						switch (Variable[3])
						{
							case 'n':  //  channel
								if (Variable == "channel")
								{
									Output = channel.Channel.SiteId;
									Matched = true;
								}

								break;
							case 't':  //  sort_by
								if (Variable == "sort_by")
								{
									Output = Sort_By;
									Matched = true;
								}
								break;
							case 'i':  //  x_title
								if (Variable == "x_title" && LocalDbRebuilder.currentMatch != null)
								{
									Output = LocalDbRebuilder.currentMatch.XTitle;
									Matched = true;
								}
								break;
							case 'c':  //x_actor
								if (Variable == "x_actor" && LocalDbRebuilder.currentMatch != null)
								{
									Output = LocalDbRebuilder.currentMatch.XActor;
									Matched = true;
								}
								break;
							case 'w':  //  show_id
								if (Variable == "show_id")
								{
									// When a list of show ids exists, MdbRun selects the entry for
									// the current run; otherwise the single ShowId is used.
									if (LocalDbRebuilder.currentMatch.ShowIds != null)
									{
										Output = LocalDbRebuilder.currentMatch.ShowIds[LocalDbRebuilder.currentMatch.MdbRun];
									}
									else
									{
										Output = LocalDbRebuilder.currentMatch.ShowId;
									}
									Matched = true;
								}

								break;
							case 'd':  //  urldate
								if (Variable == "urldate")
								{
									// The date tokens urldate, showdate, now and utcnow return
									// DateTime.Ticks as a decimal string, not a formatted date.
									Output = ChannelToUpdate.ActualUrlDate.Ticks.ToString();
									Matched = true;
								}
								break;
						}
						break;

					case 18:
						// Position 9 gives 'o' for site_episodesystem, 'i' for site_subtitlestype,
						// 's' for index_urlsubdetail and 'e' for index_site_channel.
						switch (Variable[9])
						{
							case 'o':  //  site_episodesystem
								if (Variable == "site_episodesystem")
								{
									Output = channel.ScrubStrings.EpisodeNumSystem;
									Matched = true;
								}
								break;
							case 'i':  //  site_subtitlestype
								if (Variable == "site_subtitlestype")
								{
									Output = channel.ScrubStrings.SubtitlesType;
									Matched = true;
								}
								break;
							case 's':  //  index_urlsubdetail
								if (Variable == "index_urlsubdetail")
								{
									Output = IndexUrlSub;
									Matched = true;
								}
								break;
							case 'e':  //  index_site_channel
								if (Variable == "index_site_channel")
								{
									Output = IndexSiteChannel;
									Matched = true;
								}
								break;
						}
						break;

					case 13:
						switch (Variable[7])
						{
							case 'r':  //  index_urlshow
								if (Variable == "index_urlshow")
								{
									Output = UrlShow;
									Matched = true;
								}
								break;
							case 'i':  //  index_site_id
								if (Variable == "index_site_id")
								{
									Output = IndexSiteId;
									Matched = true;
								}
								break;
							case 's':  //  previous_stop
								if (Variable == "previous_stop")
								{
									Output = PreviousStop;
									Matched = true;
								}
								break;
						}
						break;

					case 10:
						// Position 9 is the last character. Both index_date and x_subtitle end in
						// 'e', so that branch compares against both names.
						switch (Variable[9])
						{
							case 'e':  //  index_date
								if (Variable == "index_date")
								{
									Output = Date;
									Matched = true;
								}
								else if (Variable == "x_subtitle" && LocalDbRebuilder.currentMatch != null)
								{
									Output = LocalDbRebuilder.currentMatch.XSubTitle;
									Matched = true;
								}
								break;
							case 'p':  //  index_stop
								if (Variable == "index_stop")
								{
									// The start and stop tokens set the addDayOffset field as well
									// as returning a value. Nothing in this method sets the flag
									// back to false.
									addDayOffset = true;
									Output = Stop;
									Matched = true;
								}
								break;
							case 'r':  //  x_director
								if (Variable == "x_director" && LocalDbRebuilder.currentMatch != null)
								{
									Output = LocalDbRebuilder.currentMatch.XDirector;
									Matched = true;
								}
								break;
							case '1':  //  url_mdb_p1
								if (Variable == "url_mdb_p1")
								{
									Output = LocalDbRebuilder.currentMatch.UrlP1;
									Matched = true;
								}
								break;

							case '2':  //  url_mdb_p2
								if (Variable == "url_mdb_p2")
								{
									Output = LocalDbRebuilder.currentMatch.UrlP2;
									Matched = true;
								}
								break;

							case '3':  //  url_mdb_p3
								if (Variable == "url_mdb_p3")
								{
									Output = LocalDbRebuilder.currentMatch.UrlP3;
									Matched = true;
								}
								break;

							case '4':  //  url_mdb_p4
								if (Variable == "url_mdb_p4")
								{
									Output = LocalDbRebuilder.currentMatch.UrlP4;
									Matched = true;
								}
								break;

							case '5':  //  url_mdb_p5
								if (Variable == "url_mdb_p5")
								{
									Output = LocalDbRebuilder.currentMatch.UrlP5;
									Matched = true;
								}
								break;

							case '6':  //  url_mdb_p6
								if (Variable == "url_mdb_p6")
								{
									Output = LocalDbRebuilder.currentMatch.UrlP6;
									Matched = true;
								}
								break;
						}
						break;

					case 11:
						switch (Variable[0])
						{
							case 'i':  //  index_start
								if (Variable == "index_start")
								{
									addDayOffset = true;
									Output = Start;
									Matched = true;
								}
								break;
							case 'm':  //  mdb_show_id
								if (Variable == "mdb_show_id")
								{
									if (LocalDbRebuilder.currentMatch.ShowIds != null)
									{
										Output = LocalDbRebuilder.currentMatch.ShowIds[LocalDbRebuilder.currentMatch.MdbRun];
									}
									else
									{
										Output = LocalDbRebuilder.currentMatch.ShowId;
									}
									Matched = true;
								}
								break;
							case 's':  //  site_offset
								if (Variable == "site_offset")
								{
									Output = ChannelToUpdate.ScrubStrings.Site_Offset.ToString();
									Matched = true;
								}
								break;
						}
						break;

					case 8:
						switch (Variable[0])
						{
							case 'd':  //  duration
								if (Variable == "duration")
								{
									Output = DurationAlternative;
									Matched = true;
								}
								break;
							case 's':  //  showdate
								if (Variable == "showdate")
								{
									Output = ChannelToUpdate.ShowDate.Ticks.ToString();
									Matched = true;
								}
								break;
						}
						break;

					case 12:
						switch (Variable[0])
						{
							case 'u':  //  urlsubdetail
								if (Variable == "urlsubdetail")
								{
									Output = UrlSub;
									Matched = true;
								}
								break;
							case 'l':  //  local_offset
								if (Variable == "local_offset")
								{
									Output = ChannelToUpdate.ScrubStrings.Local_Offset.ToString();
									Matched = true;
								}
								break;
						}
						break;

					case 23:
						// Lengths with only one candidate switch on the whole string instead of a
						// single character.
						switch (Variable)
						{
							case "config_credentials_user":  //  config_credentials_user
								Output = channel.Credentials_User;
								Matched = true;
								break;
						}
						break;

					case 27:
						switch (Variable)
						{
							case "config_credentials_password":  //  config_credentials_password
								Output = channel.Credentials_Password;
								Matched = true;
								break;
						}
						break;

					case 22:
						switch (Variable)
						{
							case "index_variable_element":  //  index_variable_element
								if (ChannelToUpdate.VariableElement != null)
								{
									Output = ChannelToUpdate.VariableElement;
								}
								else
								{
									Output = "";
								}
								Matched = true;
								break;
						}
						break;

					case 9:
						switch (Variable)
						{
							case "url_index":  //  url_index
								Output = UrlIndex;
								Matched = true;
								break;
						}
						break;

					case 5:
						switch (Variable)
						{
							case "start":  //  start
								addDayOffset = true;
								Output = StartAlternative;
								Matched = true;
								break;
						}
						break;

					case 4:
						switch (Variable)
						{
							case "stop":  //  stop
								addDayOffset = true;
								Output = StopAlternative;
								Matched = true;
								break;
						}
						break;

					case 16:
						switch (Variable)
						{
							// Because of the when guard, x_productiondate stays unmatched without
							// a current match and falls through to pass-through handling.
							case "x_productiondate" when LocalDbRebuilder.currentMatch != null:  //  x_productiondate
								Output = LocalDbRebuilder.currentMatch.XProductionDate;
								Matched = true;
								break;
						}
						break;

					case 3:
						switch (Variable)
						{
							case "now":  //  now
								Output = DateTime.Now.Ticks.ToString();
								Matched = true;
								break;
						}
						break;

					case 6:
						switch (Variable)
						{
							case "utcnow":  //  utcnow
								Output = DateTime.UtcNow.Ticks.ToString();
								Matched = true;
								break;
						}
						break;
				}
			}



			// An episode_id token that matched but resolved empty returns its own name wrapped in
			// single quotes. An unmatched name returns itself, so unknown text "abc" comes back as
			// "abc". Any other matched token with an empty value stays empty.
			if (Output == "")
			{
				if (Variable.EndsWith("episode_id") && Matched)
				{
					Output = "'" + Variable + "'";
				}
				else if (!Matched)
				{
					Output = Variable;
				}
			}

			// A null value from a property or setting becomes an empty string before the offset
			// handling below reads it.
			if (Output == null) Output = "";

			// The offset tokens are reformatted as hours and minutes. A leading minus is set
			// aside, the rest is parsed as h:m:s with invariant culture, and the result is rebuilt
			// without padding or seconds. For example, "-5:30:0" gives offset 1, parses "5:30:0",
			// and returns "-5:30".
			if (Variable == "local_offset" || Variable == "site_offset")
			{
				int offset = 0;
				if (Output.Substring(0, 1) == "-") offset = 1;
				TimeSpan result = TimeSpan.ParseExact(Output.Substring(offset), "h\\:m\\:s", CultureInfo.InvariantCulture);
				Output = Output.Substring(0, offset) + $"{result.Hours}:{result.Minutes}";
			}

			return Output;
		}
		/// <summary>
		/// parses the string to see if it contains a variable to read
		/// </summary>
		/// <param name="template"></param>
		/// <param name="Test2"></param>
		/// <returns></returns>

		public string ResolveTemplate(string template, bool Test2)
		{
			// Templates that start with postdata keep their backslashes. In all other templates
			// each backslash becomes the marker !?esc!?, and this method does not turn the markers
			// back.
			if (!template.StartsWith("postdata"))
			{
				if (template.Contains('\\'))
				{
					template = template.Replace("\\", "!?esc!?");
				}
				if (template.Contains("\\n"))
				{
					template = template.Replace("\\n", "!?line!?");
				}
				if (template.Contains("\\r"))
				{
					template = template.Replace("\\r", "!?cr!?");
				}
				if (template.Contains("\\t"))
				{
					template = template.Replace("\\t", "!?tab!?");
				}
			}
			// Substitution needs at least two single quotes, one pair. Otherwise the template is
			// returned with only the marker replacements applied.
			int sf = 0;
			foreach (char c in template)
			{
				if (c == '\'') sf++;
			}
			if (sf > 1)
			{
				// Any backslash-escaped quote still present here becomes a marker so the split
				// below does not break on it. The composer branch turns the marker back into a
				// quote.
				template = template.Replace("\\'", "!?single!?");
				// Pieces alternate between literal text and token names. For example,
				// "a/'channel'/b" splits into "a/", "channel" and "/b". RemoveEmptyEntries drops
				// the empty pieces that '' or a leading quote would produce.
				string[] strArray = template.Split(new char[1] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
				template = "";
				for (int i = 0; i < strArray.Length; i++)
				{
					string s2 = strArray[i];
					// Every piece, literal or token, goes through ResolveToken. A literal comes
					// back unchanged unless it exactly equals a token name.
					strArray[i] = ResolveToken(s2);

					// For a piece containing braces, the ResolveToken result is replaced below by
					// either the composed string or the raw piece.
					if (s2.Contains('{') && s2.Contains('}'))
					{
						bool Composed = false;
						if (!s2.Contains("\\{") || !s2.Contains("\\}")) // not escaped inside
						{
							if (s2.Contains("single") || s2.Contains("multi") || s2.Contains("regex"))
							{
								// The composer text is the piece up to its first closing brace,
								// with quote markers restored.
								string composerText = s2.Replace("!?single!?", "'").Split('}', StringSplitOptions.None)[0];
								// The first character, the opening brace when the piece starts
								// with one, is dropped and the rest is split on '|'. For example,
								// "{single(x)|y}" becomes ["single(x)", "y"].
								string[] arr = composerText.Substring(1, (composerText.Length - 1)).Split('|', StringSplitOptions.None);
								strArray[i] = ComposeString(currentSource, arr, false);
								Composed = true;
							}
						}

						// A brace piece that was not composed keeps its raw text with every
						// backslash removed.
						if (!Composed) strArray[i] = s2.Replace("\\", "");
					}
					// With Test2 set, ">>" is appended when the first piece changed during
					// resolution, and a space is added too when it is the only piece.
					if (i == 0 && Test2)
					{
						if (s2 != strArray[0])
						{
							strArray[0] = strArray[0] + ">>";
							if (strArray.Length == 1)
							{
								strArray[0] += " ";
							}
						}
					}
					// The quotes themselves are not put back, so only the resolved pieces are
					// joined into the result.
					template += strArray[i];
				}
			}
			return template;
		}
	}
}
