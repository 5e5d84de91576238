/*
 * Turns one show's XMLTV data and its scraped MDB values into the fields of currentShow.
 * ParseShowXml copies the child elements of a show node into those fields, and it joins repeated
 * elements with '|'. FillAndReport then walks the properties of IEpisodeInfo<string> by
 * reflection, composes each non-empty request.Mdb dictionary through ResolveUrls and
 * programFilter, and appends the results. Next it runs pending currentSite.Operations, converts
 * the episode number to request.EpisodeSystem, and reports whether any field holds data.
 * FillFromMdb and FillEpisodeLists use the same shared state (ConvertedScrubParts, LastError,
 * programFilter, currentSite.Operations) and feed newly fetched operations back into
 * currentSite.Operations through ShowRequest.MergeOperations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WG.Common.Extentions;
using WG.common.logger;
using WG.common.xmltv;
using System.Xml;

namespace Xmltv {
	partial class LocalDbRebuilder {
		public partial class ShowRecord {
			/// <summary>
			/// Reads the first match of each single-valued element, and every match of multi-valued
			/// ones such as titles, credits, country, date, category and comment summaries. Each
			/// field that is found writes a progress dot at Info level and its value at Verbose
			/// level.
			/// </summary>
			public void ParseShowXml(XmlNode xm_node) {
				// The array is replaced on every call, so its one slot stays null when the node
				// has no showid child.
				showIdArray = new string[1];
				XmlNodeList xml_node;
				XmlNode showid_node = xm_node.SelectSingleNode("showid");
				if (showid_node != null) {
					showIdArray[0] = showid_node.InnerText;
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "ShowId = " + showIdArray[0]);
				}

				xml_node = xm_node.SelectNodes("episodeid");
				if (xml_node.Count != 0) {
					currentShow.episode_id = xml_node[0].InnerText;
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "EpisodeId = " + currentShow.episode_id);
				}

				xml_node = xm_node.SelectNodes("episode-num");
				if (xml_node.Count != 0) {
					currentShow.episode = xml_node[0].InnerText;
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Episode = " + currentShow.episode);
				}

				xml_node = xm_node.SelectNodes("episode-num-absolute");
				if (xml_node.Count != 0) {
					currentShow.episodeabsolute = xml_node[0].InnerText;
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "EpisodeAbsolute = " + currentShow.episodeabsolute);
				}

				// Only title is reset before its loop; director, producer, actor, country,
				// productiondate, commentsummary and category are appended to whatever currentShow
				// already holds.
				currentShow.title = "";
				xml_node = xm_node.SelectNodes("titles/title");
				if (xml_node.Count != 0) {
					foreach (XmlNode titleNode in xml_node) {
						currentShow.title += "|" + titleNode.InnerText;
					}

					// Each title gets a leading separator, so one leading '|' is cut: titles "A"
					// and "B" give "|A|B", which becomes "A|B".
					if (currentShow.title.StartsWith("|")) {
						currentShow.title = currentShow.title.Substring(1, currentShow.title.Length - 1);
					}

					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Title = " + currentShow.title);
				}

				xml_node = xm_node.SelectNodes("sub-title");
				if (xml_node.Count != 0) {
					currentShow.subtitle = xml_node[0].InnerText;
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Subtitle = " + currentShow.subtitle);
				}

				xml_node = xm_node.SelectNodes("star-rating");
				if (xml_node.Count != 0) {
					currentShow.starrating = xml_node[0].InnerText;
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Starrating = " + currentShow.starrating);
					if (xml_node[0].Attributes["votes"] != null) {
						currentShow.starratingvotes = xml_node[0].Attributes["votes"].Value;
						Log.LogRaw(Log.Lvl.Info, ".");
						Log.LogLine(Log.Lvl.Verbose, "Starratingvotes = " + currentShow.starratingvotes);
					}
				}

				xml_node = xm_node.SelectNodes("description");
				if (xml_node.Count != 0) {
					currentShow.description = xml_node[0].InnerText;
					// The log shows at most 60 characters, with " ...." appended when the text was
					// cut; a 200-character description logs its first 60 characters plus the
					// marker. The stored value is left whole.
					int previewLength = currentShow.description.Length;
					string dummy = "";
					if (previewLength > 60) {
						previewLength = 60;
						dummy = " ....";
					}
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Description = " + currentShow.description.Substring(0, previewLength) + dummy);
				}

				xml_node = xm_node.SelectNodes("credits//director");
				if (xml_node.Count != 0) {
					foreach (XmlNode director_node in xml_node) {
						currentShow.director += "|" + director_node.InnerText;
					}

					if (currentShow.director.StartsWith("|")) {
						currentShow.director = currentShow.director.Substring(1, currentShow.director.Length - 1);
					}

					// All directors are stored, but only the first one in the joined list is
					// logged.
					string prime_director = currentShow.director.Split('|')[0];
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Director = " + prime_director);
				}

				xml_node = xm_node.SelectNodes("credits//producer");
				if (xml_node.Count != 0) {
					foreach (XmlNode producer_node in xml_node) {
						currentShow.producer += "|" + producer_node.InnerText;
					}

					if (currentShow.producer.StartsWith("|")) {
						currentShow.producer = currentShow.producer.Substring(1, currentShow.producer.Length - 1);
					}

					string prime_producer = currentShow.producer.Split('|')[0];
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Producer = " + prime_producer);
				}

				xml_node = xm_node.SelectNodes("credits//actor");
				if (xml_node.Count != 0) {
					foreach (XmlNode actor_node in xml_node) {
						currentShow.actor += "|" + actor_node.InnerText;
					}

					if (currentShow.actor.StartsWith("|")) {
						currentShow.actor = currentShow.actor.Substring(1, currentShow.actor.Length - 1);
					}

					string lead_actor = currentShow.actor.Split('|')[0];
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Lead Actor = " + lead_actor, false);
				}

				xml_node = xm_node.SelectNodes("country");
				if (xml_node.Count != 0) {
					foreach (XmlNode country_node in xml_node) {
						currentShow.country += "|" + country_node.InnerText;
					}

					// TrimStart removes every leading '|', not just one; with an empty prior
					// value, "DE" and "FR" give "|DE|FR" and then "DE|FR".
					currentShow.country = currentShow.country.TrimStart('|');
					Log.LogRaw(Log.Lvl.Info, ".");
					// The separator is shown as " , " only in the log line; the stored value keeps
					// '|'.
					Log.LogLine(Log.Lvl.Verbose, "Country of origin = " + currentShow.country.Replace("|", " , "));
				}

				xml_node = xm_node.SelectNodes("date");
				if (xml_node.Count != 0) {
					foreach (XmlNode date_node in xml_node) {
						currentShow.productiondate += "|" + date_node.InnerText;
					}

					if (currentShow.productiondate.StartsWith("|")) {
						currentShow.productiondate = currentShow.productiondate.Substring(1, currentShow.productiondate.Length - 1);
					}

					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Productiondate = " + currentShow.productiondate);
				}

				xml_node = xm_node.SelectNodes("commentsummaries//commentsummary");
				if (xml_node.Count != 0) {
					foreach (XmlNode commentsummary_node in xml_node) {
						// Here the separator trails each summary, so "a" and "b" give "a|b|", and
						// cutting at the last '|' yields "a|b".
						currentShow.commentsummary += commentsummary_node.InnerText + "|";
					}

					if (currentShow.commentsummary.Contains('|')) {
						currentShow.commentsummary = currentShow.commentsummary.Substring(0, currentShow.commentsummary.LastIndexOf("|"));
					}

					string first_commentsummary = currentShow.commentsummary.Split('|')[0];
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "First CommentSummary = " + first_commentsummary);
				}

				xml_node = xm_node.SelectNodes("review");
				if (xml_node.Count != 0) {
					currentShow.review = xml_node[0].InnerText;
					int previewLength = currentShow.review.Length;
					string dummy = "";
					if (previewLength > 60) {
						previewLength = 60;
						dummy = " ....";
					}
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Review = " + currentShow.review.Substring(0, previewLength) + dummy);
				}

				xml_node = xm_node.SelectNodes("plot");
				if (xml_node.Count != 0) {
					currentShow.Plot = xml_node[0].InnerText;
					int previewLength = currentShow.Plot.Length;
					string dummy = "";
					if (previewLength > 60) {
						previewLength = 60;
						dummy = " ....";
					}
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Plot = " + currentShow.Plot.Substring(0, previewLength) + dummy);
				}

				xml_node = xm_node.SelectNodes("icon");
				if (xml_node.Count != 0) {
					// Only the src attribute of the first icon element is used; an icon without
					// src leaves showicon untouched.
					if (xml_node[0].Attributes["src"] != null) {
						currentShow.showicon = xml_node[0].Attributes["src"].Value;
						int previewLength = currentShow.showicon.Length;
						string dummy = "";
						if (previewLength > 60) {
							previewLength = 60;
							dummy = " ....";
						}
						Log.LogRaw(Log.Lvl.Info, ".");
						Log.LogLine(Log.Lvl.Verbose, "Show Icon = " + currentShow.showicon.Substring(0, previewLength) + dummy);
					}
				}

				xml_node = xm_node.SelectNodes("category");
				if (xml_node.Count != 0) {
					foreach (XmlNode category_node in xml_node) {
						currentShow.category += "|" + category_node.InnerText;
					}

					currentShow.category = currentShow.category.TrimStart('|');
					Log.LogRaw(Log.Lvl.Info, ".");
					Log.LogLine(Log.Lvl.Verbose, "Category = " + currentShow.category.Replace("|", " , "));
				}

			}
			/// <summary>
			/// Handles only those IEpisodeInfo&lt;string&gt; properties that carry the TempElement
			/// attribute and have a non-empty request.Mdb dictionary. For each dictionary entry it
			/// resolves the parts, composes a value when ActualPage is non-empty, and merges it
			/// into currentShow. When operations are pending, it then runs the fetched operations
			/// whose value starts with "mdb_" plus the property name.
			/// </summary>
			public bool FillFromMdb(ShowRequest request, string site) {
				bool hasData = false;
				foreach (var info in typeof(IEpisodeInfo<string>).GetProperties()) {
					// Each property name of IEpisodeInfo<string> has to exist on currentShow's
					// type and on request.Mdb's type, and the Mdb property must be a
					// Dictionary<int, string[]>. Otherwise GetValue or the cast throws.
					var showProperty = currentShow.GetType().GetProperty(info.Name);
					var mdbProperty = request.Mdb.GetType().GetProperty(info.Name);
					Dictionary<int, string[]> mdbEntries = (Dictionary<int, string[]>) mdbProperty.GetValue(request.Mdb, null);
					if (mdbEntries != null) {
						if (mdbEntries.Count > 0) {
							bool TempElement = false;
							foreach (var custom_attri in info.GetPublicCustomAttributes(false).Cast<Attribute>()) {
								if (custom_attri is WGconsole.TempElement) {
									TempElement = true;
									break;
								}
							}

							if (TempElement) {
								foreach (var dic in (Dictionary<int, string[]>) mdbProperty.GetValue(request.Mdb, null)) {
									ConvertedScrubParts = ResolveUrls(dic.Value);
									// Entries whose resolved page is empty are skipped, so nothing
									// is composed or merged for them.
									if (ActualPage != "") {
										programFilter.ElementName = "mdb_" + info.Name;
										string currentValue = showProperty.GetValue(currentShow, null).ToString();
										string new_element_value = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
										// If the new value differs from the current one it is
										// appended after '|'; if equal, one copy is kept. Current
										// "X" and new "Y" give "X|Y"; current "X" and new "X" stay
										// "X".
										if (currentValue != new_element_value) {
											showProperty.SetValue(currentShow, currentValue + "|" + new_element_value, null);
										} else {
											showProperty.SetValue(currentShow, new_element_value, null);
										}

										// When the current value was empty, the append gives "|Y",
										// and this strips the leading separator to "Y".
										if (showProperty.GetValue(currentShow, null).ToString().StartsWith("|")) {
											showProperty.SetValue(currentShow, showProperty.GetValue(currentShow, null).ToString().Substring(1, showProperty.GetValue(currentShow, null).ToString().Length - 1), null);
										}

										if (currentSite.Operations.Count > 0) {
											// Every IEpisodeInfo<string> property name is passed
											// to FetchElements together with the caller's site.
											// Only results whose value begins with this property's
											// "mdb_" name are kept and renumbered from 0 for
											// RunScript.
											Dictionary<int, string> urlstoget = FetchElements(typeof(IEpisodeInfo<string>).GetProperties().Select(xc => xc.Name).ToList(), site, "");
											if (urlstoget.Count != 0) {
												Dictionary<int, string> propertyOperations = new Dictionary<int, string>();
												int propertyOperationCount = 0;
												foreach (var element in urlstoget) {
													if (element.Value.StartsWith("mdb_" + info.Name)) {
														propertyOperations[propertyOperationCount] = element.Value;
														propertyOperationCount++;
													}
												}

												programFilter.RunScript(propertyOperations, "Mdb", false);
												// The merged set replaces currentSite.Operations, so
												// later passes see the operations added here.
												currentSite.Operations = ShowRequest.MergeOperations(propertyOperations, currentSite.Operations);
											}
										}
									}
								}
							}
						}
					}
				}

				return hasData;
			}
			/// <summary>
			/// Merges every non-episode-list MDB property into currentShow, then runs follow-up
			/// operations and normalizes the episode number. It logs a preview of each non-empty
			/// field and returns true when at least one of the listed fields is non-empty.
			/// </summary>
			public bool FillAndReport(ShowRequest request, string site) {
				bool hasData = false;
				// Collects the properties skipped because they already had a value, so that they
				// can be taken out of the later element fetch.
				List<string> alreadySetNames = new List<string>();

				foreach (var info in typeof(IEpisodeInfo<string>).GetProperties()) {
					var showProperty = currentShow.GetType().GetProperty(info.Name);
					var mdbProperty = request.Mdb.GetType().GetProperty(info.Name);
					Dictionary<int, string[]> mdbEntries = (Dictionary<int, string[]>) mdbProperty.GetValue(request.Mdb, null);
					if (mdbEntries != null) {
						if (mdbEntries.Count > 0) {
							bool OnlyScrubIfNotSet = false;
							bool IsElist = false;
							// The attribute loop has no break, because both flags must be checked
							// on every property.
							foreach (var custom_attri in info.GetPublicCustomAttributes(false).Cast<Attribute>()) {
								if (custom_attri is WGconsole.IsEpisodeList) {
									IsElist = true;
								}

								if (custom_attri is WGconsole.OnlyScrubIfNotSet) {
									OnlyScrubIfNotSet = true;
								}
							}

							// A property marked OnlyScrubIfNotSet keeps its existing non-empty
							// value. Properties marked IsEpisodeList are left alone by this loop.
							if (OnlyScrubIfNotSet && showProperty.GetValue(currentShow, null).ToString() != "") {
								alreadySetNames.Add(info.Name);
							} else if (!IsElist) {
								foreach (var dic in (Dictionary<int, string[]>) mdbProperty.GetValue(request.Mdb, null)) {
									ConvertedScrubParts = ResolveUrls(dic.Value);
									programFilter.ElementName = "mdb_" + info.Name;
									string currentValue = showProperty.GetValue(currentShow, null).ToString();
									string new_element_value = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
									// Same merge rule as in FillFromMdb: append after '|' when the
									// value differs, then strip a leading separator left by an
									// empty start.
									if (currentValue != new_element_value) {
										showProperty.SetValue(currentShow, currentValue + "|" + new_element_value, null);
									} else {
										showProperty.SetValue(currentShow, new_element_value, null);
									}

									if (showProperty.GetValue(currentShow, null).ToString().StartsWith("|")) {
										showProperty.SetValue(currentShow, showProperty.GetValue(currentShow, null).ToString().Substring(1, showProperty.GetValue(currentShow, null).ToString().Length - 1), null);
									}
								}
							}
						}
					}

				}
				// The review goes through the filter chain once, after all MDB values have been
				// merged into it.
				currentShow.review = programFilter.ApplyFilterChain(currentShow.review, "", null);
				if (currentSite.Operations.Count > 0) {
					List<string> elementNames = typeof(IEpisodeInfo<string>).GetProperties().Select(xc => xc.Name).ToList();
					foreach (var setName in alreadySetNames) {
						elementNames.Remove("mdb_" + setName);
					}

					// When FetchElements returns work for "getelements", FillFromMdb runs for that
					// site before the returned operations are executed as an "Mdb" script.
					Dictionary<int, string> urlstoget = FetchElements(elementNames, "getelements", "");
					if (urlstoget.Count != 0) {
						FillFromMdb(request, "getelements");
						programFilter.RunScript(urlstoget, "Mdb", false);
					}

					// The merge runs even when urlstoget is empty.
					currentSite.Operations = ShowRequest.MergeOperations(urlstoget, currentSite.Operations);
				}

				// The episode number is first tried as xmltv_ns; a positive episode or series
				// means it was in that system. Otherwise onscreen is tried. When the detected
				// system differs from the requested one, the value is parsed again with the
				// detected system and rewritten in the requested format. If neither parse gives a
				// positive number, the re-parse uses an empty system name.
				if (request.EpisodeSystem == "onscreen" || request.EpisodeSystem == "xmltv_ns") {
					var parsedEpisode = EpisodeNum.Parse("xmltv_ns", currentShow.episode);
					string detectedSystem = "";
					if (parsedEpisode.Episode > 0 || parsedEpisode.Series > 0) {
						detectedSystem = "xmltv_ns";
					} else {
						parsedEpisode = EpisodeNum.Parse("onscreen", currentShow.episode);
						if (parsedEpisode.Episode > 0 || parsedEpisode.Series > 0) {
							detectedSystem = "onscreen";
						}
					}

					if (detectedSystem != request.EpisodeSystem) {
						parsedEpisode = EpisodeNum.Parse(detectedSystem, currentShow.episode);
						currentShow.episode = parsedEpisode.ToString(request.EpisodeSystem);
					}
				}

				// For the "series" site only the first of several '|'-joined episode ids is kept.
				if (site == "series") {
					currentShow.episode_id = currentShow.episode_id.Split('|')[0];
				}

				// From here on, each non-empty field is logged and sets hasData. Long values are
				// cut to 120 characters in the log (review to 60), while the stored values stay
				// unchanged.
				if (currentShow.episode_id != "") {
					Log.LogLine(Log.Lvl.Verbose, "EpisodeId = " + currentShow.episode_id);
					hasData = true;
				}

				if (currentShow.episode != "") {
					Log.LogLine(Log.Lvl.Verbose, "Episode = " + currentShow.episode);
					hasData = true;
				}

				if (currentShow.episodeabsolute != "") {
					Log.LogLine(Log.Lvl.Verbose, "EpisodeAbsolute = " + currentShow.episodeabsolute);
					hasData = true;
				}

				if (currentShow.title != "") {
					int previewLength = currentShow.title.Length;
					string dummy = "";
					if (previewLength > 120) {
						previewLength = 120;
						dummy = " ....";
					}

					Log.LogLine(Log.Lvl.Verbose, "Title(s) = " + currentShow.title.Substring(0, previewLength) + dummy);
					hasData = true;
				}

				if (currentShow.subtitle != "") {
					Log.LogLine(Log.Lvl.Verbose, "Subtitle = " + currentShow.subtitle);
					hasData = true;
				}

				if (currentShow.starrating != "") {
					Log.LogLine(Log.Lvl.Verbose, "Starrating = " + currentShow.starrating);
					hasData = true;
				}

				if (currentShow.description != "") {
					int previewLength = currentShow.description.Length;
					string dummy = "";
					if (previewLength > 120) {
						previewLength = 120;
						dummy = " ....";
					}

					Log.LogLine(Log.Lvl.Verbose, "Description = " + currentShow.description.Substring(0, previewLength) + dummy);
					hasData = true;
				}

				if (currentShow.actor != "") {
					int previewLength = currentShow.actor.Length;
					string dummy = "";
					if (previewLength > 120) {
						previewLength = 120;
						dummy = " ....";
					}

					Log.LogLine(Log.Lvl.Verbose, "Actor(s) = " + currentShow.actor.Substring(0, previewLength) + dummy);
					hasData = true;
				}

				if (currentShow.director != "") {
					int previewLength = currentShow.director.Length;
					string dummy = "";
					if (previewLength > 120) {
						previewLength = 120;
						dummy = " ....";
					}

					Log.LogLine(Log.Lvl.Verbose, "Director(s) = " + currentShow.director.Substring(0, previewLength) + dummy);
					hasData = true;
				}

				if (currentShow.producer != "") {
					int previewLength = currentShow.producer.Length;
					string dummy = "";
					if (previewLength > 120) {
						previewLength = 120;
						dummy = " ....";
					}

					Log.LogLine(Log.Lvl.Verbose, "Producer(s) = " + currentShow.producer.Substring(0, previewLength) + dummy);
					hasData = true;
				}

				if (currentShow.category != "") {
					Log.LogLine(Log.Lvl.Verbose, "Category = " + currentShow.category);
					hasData = true;
				}

				if (currentShow.productiondate != "") {
					Log.LogLine(Log.Lvl.Verbose, "Productiondate = " + currentShow.productiondate);
					hasData = true;
				}

				if (currentShow.starratingvotes != "") {
					Log.LogLine(Log.Lvl.Verbose, "Starratingvotes = " + currentShow.starratingvotes);
					hasData = true;
				}

				if (currentShow.commentsummary != "") {
					// Only the first summary of the '|'-joined list is logged.
					string first_commentsummary = currentShow.commentsummary.Split('|')[0];
					Log.LogLine(Log.Lvl.Verbose, "First CommentSummary = " + first_commentsummary);
					hasData = true;
				}

				if (currentShow.review != "") {
					int previewLength = currentShow.review.Length;
					string dummy = "";
					if (previewLength > 60) {
						previewLength = 60;
						dummy = " ....";
					}

					Log.LogLine(Log.Lvl.Verbose, "Review = " + currentShow.review.Substring(0, previewLength) + dummy);
					hasData = true;
				}

				if (currentShow.Plot != "") {
					int previewLength = currentShow.Plot.Length;
					string dummy = "";
					if (previewLength > 120) {
						previewLength = 120;
						dummy = " ....";
					}

					Log.LogLine(Log.Lvl.Verbose, "Plot = " + currentShow.Plot.Substring(0, previewLength) + dummy);
					hasData = true;
				}

				if (currentShow.showicon != "") {
					int previewLength = currentShow.showicon.Length;
					string dummy = "";
					if (previewLength > 120) {
						previewLength = 120;
						dummy = " ....";
					}

					Log.LogLine(Log.Lvl.Verbose, "ShowIcon = " + currentShow.showicon.Substring(0, previewLength) + dummy);
					hasData = true;
				}

				// An Info-level message is written only when every checked field is empty.
				if (!hasData) {
					Log.LogLine(Log.Lvl.Info, "No usefull data in MDB site!!");
				}

				return hasData;
			}
			/// <summary>
			/// Fills episodetitlelist and episodenumlist from their MDB dictionaries. It then
			/// rewrites the number list into onscreen form, setting matched to true when at least
			/// one entry parses with a non-negative series.
			/// </summary>
			private void FillEpisodeLists(ShowRequest request, out bool matched) {
				if (request.Mdb.episodetitlelist != null) {
					// An empty dictionary gets one entry of two empty strings, so the loop below
					// still runs once and composes a value for the list.
					if (request.Mdb.episodetitlelist.Count == 0) {
						request.Mdb.episodetitlelist.Add(0, new string[] {
							"",
							""
						});
					}
					foreach (var dic in request.Mdb.episodetitlelist) {
						ConvertedScrubParts = ResolveUrls(dic.Value);
						// This exact error text after resolving ends the loop and logs the current
						// show id at MdbRun as invalid. The value composed by an earlier entry is
						// kept.
						if (LastError == "The remote server returned a ProtocolError") {
							Log.LogLine(Log.Lvl.Verbose, "--> " + currentMatch.ShowIds[MdbRun] + " not a valid ShowId!");
							break;
						}

						programFilter.ElementName = "MdbEpisodeTitleList";
						// Each entry overwrites the field, so the last entry processed decides the
						// stored title list.
						currentShow.episodetitlelist = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
					}

					if (currentSite.Operations.Count > 0) {

						// The names passed are "mdb_episodetitlelist", plus "episodetitlelist"
						// when IEpisodeInfo<string> declares it.
						Dictionary<int, string> urlstoget = FilterOperations(
							new List<string> { "mdb_episodetitlelist" }.Concat(typeof(IEpisodeInfo<string>).GetProperties().Where(x => x.Name == "episodetitlelist")
							.Select(x => x.Name)).ToList(), "match", "#", "mdb_episodetitlelist");

						if (urlstoget.Count != 0) {
							FillFromMdb(request, "match");
							programFilter.RunScript(urlstoget, "Mdb", false);
						}

						currentSite.Operations = ShowRequest.MergeOperations(urlstoget, currentSite.Operations);
					}
				}

				// matched is assigned here, after the title-list work, so it is false for every
				// path that skips the number list.
				matched = false;

				if (request.Mdb.episodenumlist != null) {
					if (request.Mdb.episodenumlist.Count == 0) {
						request.Mdb.episodenumlist.Add(0, new string[] {
							"",
							""
						});
					}
					foreach (var dic in request.Mdb.episodenumlist) {
						ConvertedScrubParts = ResolveUrls(dic.Value);
						if (LastError == "The remote server returned a ProtocolError") {
							Log.LogLine(Log.Lvl.Verbose, "--> " + currentMatch.ShowIds[MdbRun] + " not a valid ShowId!");
							break;
						}

						programFilter.ElementName = "MdbEpisodeNumList";
						currentShow.episodenumlist = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
					}
					// Keeps the resolved parts of the last number-list entry processed, including
					// the one that ended the loop on error; their first element may carry the
					// pattern.
					string[] episodeListParts = ConvertedScrubParts;
					if (currentSite.Operations.Count > 0) {
						Dictionary<int, string> urlstoget = FetchElements(
							new List<string> { "mdb_episodenumlist" }.Concat(typeof(IEpisodeInfo<string>).GetProperties().Where(x => x.Name == "episodenumlist")
							.Select(x => x.Name)).ToList(), "match", "mdb_episodenumlist");

						if (urlstoget.Count != 0) {
							FillFromMdb(request, "match");
							programFilter.RunScript(urlstoget, "Mdb", false);
						}

						currentSite.Operations = ShowRequest.MergeOperations(urlstoget, currentSite.Operations);
					}

					if (currentShow.episodenumlist != "") {
						string episodePattern;
						// A pattern="..." text in the first resolved part overrides the default
						// onscreen pattern; an empty extraction skips normalization and leaves the
						// composed list unchanged.
						if (episodeListParts[0].Contains("pattern")) {
							episodePattern = ElementProcessor.ApplyOperation(episodeListParts[0], "pattern=\"(.*)\"", "", ElementProcessor.CaptureGroup.SingleText, ElementProcessor.CaseMode.Singleline, false, "|");
						} else {
							episodePattern = "S'S1'.Ep'E1'";
						}
						if (episodePattern != "") {
							string normalizedEpisodes = null;
							string normalizedEpisode = "";
							// Each '|' piece is trimmed, parsed as onscreen with the pattern, and
							// written back as onscreen text. A parse exception stores ".." in its
							// place, so positions are kept. For two pieces where the second fails,
							// the result is "<first>|..|", with a trailing separator.
							foreach (string listedEpisode in currentShow.episodenumlist.Split('|')) {
								try {
									var parsedEpisode = EpisodeNum.Parse("onscreen", listedEpisode.Trim(), episodePattern);
									normalizedEpisode = parsedEpisode.ToString("onscreen");
									if (parsedEpisode.Series >= 0) {
										matched = true;
									}
								} catch (Exception) {
									normalizedEpisode = "..";
								}
								// Only a rendering that comes out empty is left out of the rebuilt
								// list.
								if (normalizedEpisode != "") {
									normalizedEpisodes = normalizedEpisodes + normalizedEpisode + "|";
								}
							}
							currentShow.episodenumlist = normalizedEpisodes;
							// If no piece produced text the accumulator is still null, so it is
							// replaced with an empty string, keeping the field non-null for later
							// != "" checks.
							if (currentShow.episodenumlist == null) {
								currentShow.episodenumlist = "";
							}
						}
					}
				}
			}
		}
	}
}
