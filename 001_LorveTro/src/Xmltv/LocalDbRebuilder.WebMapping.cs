/*
 * Turns a split list of URL parts into resolved strings, and downloads and caches up to eight
 * extra web pages for the current show. ResolveUrls walks the parts array. Most entries go through
 * ResolveParameter, which swaps placeholder names for values from the current show. When the
 * second entry names a page ("primary" or "p" plus one digit), the page text is put in LastError
 * instead of the result array. Pages are fetched once per show field: a page whose URL holds a
 * 'subpage' placeholder is fetched once per subpage and the pieces are joined.
 */
using System;
using System.Threading.Tasks;
using WG.common.logger;

namespace Xmltv
{
	internal partial class LocalDbRebuilder
	{
		public partial class ShowRecord
		{
			/// <summary>
			/// resolves the url parameters and loads the mdb pages
			/// </summary>
			public string[] ResolveUrls(string[] parts)
			{
				// The site's encoder entry is copied into the shared encoder settings before any
				// download in this method, so every page fetched below is decoded with the current
				// site's setting rather than one left over from a previous site.
				encoderSettings.Encoder[1] = currentSite.Encoder[1];

				// The result stays null when parts is null, so callers get null back instead of an
				// empty array.
				string[] res = null;
				if (parts != null)
				{
					// The array starts at full length, but pos counts only the slots actually
					// written, because a page-selector entry at index 1 adds nothing to it.
					res = new string[parts.Length];
					int pos = 0;
					for (int i = 0; i < parts.Length; ++i)
					{
						// Because && binds tighter than ||, this matches index 1 only when it is
						// "primary" or exactly two characters 'p' plus a digit. For example "p3"
						// matches, while "p10" and "pa" fall through and are resolved as ordinary
						// parameters. A selector such as "p9" matches here but has no case in the
						// switch, so it is dropped without output.
						if (i == 1 && (parts[1] == "primary" || parts[1].Length == 2 && parts[1][0] == 'p' && char.IsDigit(parts[1][1]))) // scrub lines: the page to scrub; url lines: a part of the url
						{
							switch (parts[1])
							{
								// The primary page is not downloaded here; its already-held text
								// is handed back through LastError.
								case "primary": LastError = primaryPage; break;
								case "p1":
									// An empty mdbP1Text means page 1 has not been fetched yet.
									// Once it holds text, later calls skip the download and reuse
									// the cached content.
									if (mdbP1Text == "")
									{
										// LoadPages prepares the page-1 state for the current
										// site. Page1HasData decides whether any download is
										// tried; if it is false, mdbP1Text stays empty and an
										// empty page is returned.
										LoadPages(currentSite, "p1");
										if (Page1HasData)
										{
											// A URL containing the literal 'subpage' is a template
											// to fetch once per subpage. ResolveParameter produces
											// that marker when it meets the "subpage" parameter,
											// so the placeholder survives resolution.
											if (UrlP1.Contains("'subpage'"))
											{
												int subpageCount = 0;
												// The subpage count comes either from a resolved
												// text parameter or from a fixed number. If the
												// resolved text does not parse, TryParse leaves
												// subpageCount at 0 and the loop below never runs.
												if (currentSite.UrlMdb1_Spl.CountText != "")
												{
													int.TryParse(ResolveParameter(currentSite.UrlMdb1_Spl.CountText), out subpageCount);
												}
												else { subpageCount = currentSite.UrlMdb1_Spl.Count; }
												// The count is capped at 60 subpages, so a very
												// large value means at most 60 downloads, with a
												// warning logged to file and console.
												if (subpageCount > 60)
												{
													Log.LogLine(Log.Lvl.Warning, "" + subpageCount + " seasons detected !! Limited to 60", Log.OutputType.FileAndConsole);
													subpageCount = 60;
												}
												// The buffer is reset before subpages are appended,
												// so the joined text holds only this show's
												// subpages.
												mdbP1Text = "";
												string subpageContent;
												int ISubPage = 1;
												while (ISubPage <= subpageCount)
												{
													subpageContent = "";
													// The subpage number is formatted with the site's
													// format string. For example, with Format "00" the
													// numbers 1, 2 and 3 become "01", "02" and "03".
													string ISubPagef = ISubPage.ToString(currentSite.UrlMdb1_Spl.Format);
													// Every 'subpage' occurrence in the match's page-1
													// URL is replaced by the formatted number, giving
													// one concrete URL per loop pass.
													string Url_p1_tmp = currentMatch.UrlP1.Replace("'subpage'", ISubPagef);
													// When the first page-1 URL entry contains "debug",
													// each subpage URL is written to the log file, with
													// a heading before the first one only.
													if (currentSite.UrlMdbP1[0].Contains("debug"))
													{
														if (ISubPage == 1)
														{
															Log.LogLine(Log.Lvl.Info, "Url_Mdp_1 Subpages :", Log.OutputType.File);
														}
														Log.LogLine(Log.Lvl.Info, Url_p1_tmp, Log.OutputType.File);
													}
													// The site's grab engine picks the download path:
													// "legacy" calls the synchronous downloader, and
													// "httpclient" calls the async one and blocks until
													// it finishes. Any other value leaves subpageContent
													// empty, so nothing is added for that subpage.
													if (currentSite.GrabEngine == "legacy")
													{
														subpageContent = channelCache.DownloadPages(new string[] { Url_p1_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													}
													else if (currentSite.GrabEngine == "httpclient")
													{
														// Wait blocks this thread until the download task
														// completes; Result then yields its text. A faulted
														// task surfaces here as an exception from Wait.
														Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { Url_p1_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
														downloadTask.Wait();
														subpageContent = downloadTask.Result;
													}
													// A download whose text holds this protocol-error
													// message stops the subpage loop. That subpage is
													// not appended, but text from earlier subpages is
													// kept. For example, with a count of 5 and a failure
													// on subpage 3, only subpages 1 and 2 remain.
													if (subpageContent.Contains("The remote server returned a ProtocolError"))
													{
														Log.LogLine(Log.Lvl.Warning, "Seasons webpage doesn't exist, process interrupted!", Log.OutputType.FileAndConsole); break;
													}
													// Subpage texts are joined with no separator, in
													// ascending subpage order.
													mdbP1Text += subpageContent;
													++ISubPage;
												}
											}
											else
											{
												// A URL without the placeholder is fetched once,
												// with the same engine choice as the subpage loop.
												if (currentSite.GrabEngine == "legacy")
												{
													mdbP1Text = channelCache.DownloadPages(new string[] { currentMatch.UrlP1 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
												}
												else if (currentSite.GrabEngine == "httpclient")
												{
													Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { currentMatch.UrlP1 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													downloadTask.Wait();
													mdbP1Text = downloadTask.Result;
												}
											}
										}
									}
									// Every '|' becomes "!?!?!" and every '\n' becomes '\r' on
									// each call, including calls that hit the cache. A repeat pass
									// changes nothing, since the replacements contain neither '|'
									// nor '\n'.
									mdbP1Text = mdbP1Text.Replace("|", "!?!?!");
									mdbP1Text = mdbP1Text.Replace("\n", "\r");
									// The prepared page text is returned to the caller through
									// LastError, not through the result array.
									LastError = mdbP1Text;
									break;
								// Page 2 follows the same path as page 1, using the page-2 URL,
								// subpage settings, debug flag and cache field.
								case "p2":
									if (mdbP2Text == "")
									{
										LoadPages(currentSite, "p2");
										if (Page2HasData)
										{
											// The placeholder test uses UrlP2, while the
											// per-subpage URL below is built from
											// currentMatch.UrlP2.
											if (UrlP2.Contains("'subpage'"))
											{
												int subpageCount = 0;
												if (currentSite.UrlMdb2_Spl.CountText != "")
												{
													int.TryParse(ResolveParameter(currentSite.UrlMdb2_Spl.CountText), out subpageCount);
												}
												else { subpageCount = currentSite.UrlMdb2_Spl.Count; }
												// Same cap of 60 subpages as for page 1.
												if (subpageCount > 60)
												{
													Log.LogLine(Log.Lvl.Warning, "" + subpageCount + " seasons detected !! Limited to 60", Log.OutputType.FileAndConsole);
													subpageCount = 60;
												}
												mdbP2Text = "";
												string subpageContent;
												int ISubPage = 1;
												while (ISubPage <= subpageCount)
												{
													subpageContent = "";
													string ISubPagef = ISubPage.ToString(currentSite.UrlMdb2_Spl.Format);
													string Url_p2_tmp = currentMatch.UrlP2.Replace("'subpage'", ISubPagef);
													if (currentSite.UrlMdbP2[0].Contains("debug"))
													{
														if (ISubPage == 1)
														{
															Log.LogLine(Log.Lvl.Info, "Url_Mdp_2 Subpages :", Log.OutputType.File);
														}
														Log.LogLine(Log.Lvl.Info, Url_p2_tmp, Log.OutputType.File);
													}
													if (currentSite.GrabEngine == "legacy")
													{
														subpageContent = channelCache.DownloadPages(new string[] { Url_p2_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													}
													else if (currentSite.GrabEngine == "httpclient")
													{
														Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { Url_p2_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
														downloadTask.Wait();
														subpageContent = downloadTask.Result;
													}
													// A protocol error ends the page-2 subpage loop,
													// keeping subpages already appended.
													if (subpageContent.Contains("The remote server returned a ProtocolError"))
													{
														Log.LogLine(Log.Lvl.Warning, "Seasons webpage doesn't exist, process interrupted!", Log.OutputType.FileAndConsole); break;
													}
													mdbP2Text += subpageContent;
													++ISubPage;
												}
											}
											else
											{
												if (currentSite.GrabEngine == "legacy")
												{
													mdbP2Text = channelCache.DownloadPages(new string[] { currentMatch.UrlP2 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
												}
												else if (currentSite.GrabEngine == "httpclient")
												{
													Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { currentMatch.UrlP2 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													downloadTask.Wait();
													mdbP2Text = downloadTask.Result;
												}
											}
										}
									}
									// Same character replacement as page 1, so page-2 text reaches
									// LastError in the same form.
									mdbP2Text = mdbP2Text.Replace("|", "!?!?!");
									mdbP2Text = mdbP2Text.Replace("\n", "\r");
									LastError = mdbP2Text;
									break;
								// Page 3 mirrors page 1, with its own URL, subpage count source,
								// format, debug flag and cache field.
								case "p3":
									if (mdbP3Text == "")
									{
										LoadPages(currentSite, "p3");
										if (Page3HasData)
										{
											if (UrlP3.Contains("'subpage'"))
											{
												int subpageCount = 0;
												if (currentSite.UrlMdb3_Spl.CountText != "")
												{
													// The count text is resolved first, so it can name a
													// scratch value such as mdb_temp_1 that holds the
													// number of subpages.
													int.TryParse(ResolveParameter(currentSite.UrlMdb3_Spl.CountText), out subpageCount);
												}
												else { subpageCount = currentSite.UrlMdb3_Spl.Count; }
												if (subpageCount > 60)
												{
													Log.LogLine(Log.Lvl.Warning, "" + subpageCount + " seasons detected !! Limited to 60", Log.OutputType.FileAndConsole);
													subpageCount = 60;
												}
												mdbP3Text = "";
												string subpageContent;
												int ISubPage = 1;
												while (ISubPage <= subpageCount)
												{
													subpageContent = "";
													string ISubPagef = ISubPage.ToString(currentSite.UrlMdb3_Spl.Format);
													string Url_p3_tmp = currentMatch.UrlP3.Replace("'subpage'", ISubPagef);
													if (currentSite.UrlMdbP3[0].Contains("debug"))
													{
														if (ISubPage == 1)
														{
															Log.LogLine(Log.Lvl.Info, "Url_Mdp_3 Subpages :", Log.OutputType.File);
														}
														Log.LogLine(Log.Lvl.Info, Url_p3_tmp, Log.OutputType.File);
													}
													if (currentSite.GrabEngine == "legacy")
													{
														subpageContent = channelCache.DownloadPages(new string[] { Url_p3_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													}
													else if (currentSite.GrabEngine == "httpclient")
													{
														Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { Url_p3_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
														downloadTask.Wait();
														subpageContent = downloadTask.Result;
													}
													// A protocol error stops the page-3 loop; earlier
													// subpages stay in mdbP3Text.
													if (subpageContent.Contains("The remote server returned a ProtocolError"))
													{
														Log.LogLine(Log.Lvl.Warning, "Seasons webpage doesn't exist, process interrupted!", Log.OutputType.FileAndConsole); break;
													}
													mdbP3Text += subpageContent;
													++ISubPage;
												}
											}
											else
											{
												if (currentSite.GrabEngine == "legacy")
												{
													mdbP3Text = channelCache.DownloadPages(new string[] { currentMatch.UrlP3 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
												}
												else if (currentSite.GrabEngine == "httpclient")
												{
													Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { currentMatch.UrlP3 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													downloadTask.Wait();
													mdbP3Text = downloadTask.Result;
												}
											}
										}
									}
									// The page-3 text is normalised and handed back through
									// LastError.
									mdbP3Text = mdbP3Text.Replace("|", "!?!?!");
									mdbP3Text = mdbP3Text.Replace("\n", "\r");
									LastError = mdbP3Text;
									break;
								// Page 4 mirrors page 1, with its own URL, subpage settings and
								// cache field.
								case "p4":
									if (mdbP4Text == "")
									{
										LoadPages(currentSite, "p4");
										if (Page4HasData)
										{
											if (UrlP4.Contains("'subpage'"))
											{
												int subpageCount = 0;
												if (currentSite.UrlMdb4_Spl.CountText != "")
												{
													int.TryParse(ResolveParameter(currentSite.UrlMdb4_Spl.CountText), out subpageCount);
												}
												else { subpageCount = currentSite.UrlMdb4_Spl.Count; }
												if (subpageCount > 60)
												{
													Log.LogLine(Log.Lvl.Warning, "" + subpageCount + " seasons detected !! Limited to 60", Log.OutputType.FileAndConsole);
													subpageCount = 60;
												}
												mdbP4Text = "";
												string subpageContent;
												int ISubPage = 1;
												while (ISubPage <= subpageCount)
												{
													subpageContent = "";
													// The page-4 format string controls the padding of
													// the subpage number in the URL.
													string ISubPagef = ISubPage.ToString(currentSite.UrlMdb4_Spl.Format);
													string Url_p4_tmp = currentMatch.UrlP4.Replace("'subpage'", ISubPagef);
													if (currentSite.UrlMdbP4[0].Contains("debug"))
													{
														if (ISubPage == 1)
														{
															Log.LogLine(Log.Lvl.Info, "Url_Mdp_4 Subpages :", Log.OutputType.File);
														}
														Log.LogLine(Log.Lvl.Info, Url_p4_tmp, Log.OutputType.File);
													}
													if (currentSite.GrabEngine == "legacy")
													{
														subpageContent = channelCache.DownloadPages(new string[] { Url_p4_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													}
													else if (currentSite.GrabEngine == "httpclient")
													{
														Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { Url_p4_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
														downloadTask.Wait();
														subpageContent = downloadTask.Result;
													}
													// A protocol error stops the page-4 loop, keeping
													// the subpages fetched before it.
													if (subpageContent.Contains("The remote server returned a ProtocolError"))
													{
														Log.LogLine(Log.Lvl.Warning, "Seasons webpage doesn't exist, process interrupted!", Log.OutputType.FileAndConsole); break;
													}
													mdbP4Text += subpageContent;
													++ISubPage;
												}
											}
											else
											{
												if (currentSite.GrabEngine == "legacy")
												{
													mdbP4Text = channelCache.DownloadPages(new string[] { currentMatch.UrlP4 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
												}
												else if (currentSite.GrabEngine == "httpclient")
												{
													Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { currentMatch.UrlP4 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													downloadTask.Wait();
													mdbP4Text = downloadTask.Result;
												}
											}
										}
									}
									// Page-4 text gets the same pipe and line-break replacement
									// before it is returned.
									mdbP4Text = mdbP4Text.Replace("|", "!?!?!");
									mdbP4Text = mdbP4Text.Replace("\n", "\r");
									LastError = mdbP4Text;
									break;
								// Page 5 mirrors page 1, with its own URL, subpage settings and
								// cache field.
								case "p5":
									if (mdbP5Text == "")
									{
										LoadPages(currentSite, "p5");
										if (Page5HasData)
										{
											if (UrlP5.Contains("'subpage'"))
											{
												int subpageCount = 0;
												if (currentSite.UrlMdb5_Spl.CountText != "")
												{
													int.TryParse(ResolveParameter(currentSite.UrlMdb5_Spl.CountText), out subpageCount);
												}
												else { subpageCount = currentSite.UrlMdb5_Spl.Count; }
												if (subpageCount > 60)
												{
													Log.LogLine(Log.Lvl.Warning, "" + subpageCount + " seasons detected !! Limited to 60", Log.OutputType.FileAndConsole);
													subpageCount = 60;
												}
												mdbP5Text = "";
												string subpageContent;
												int ISubPage = 1;
												while (ISubPage <= subpageCount)
												{
													subpageContent = "";
													string ISubPagef = ISubPage.ToString(currentSite.UrlMdb5_Spl.Format);
													string Url_p5_tmp = currentMatch.UrlP5.Replace("'subpage'", ISubPagef);
													// Debug logging for page 5 is switched on by the
													// first page-5 URL entry containing "debug".
													if (currentSite.UrlMdbP5[0].Contains("debug"))
													{
														if (ISubPage == 1)
														{
															Log.LogLine(Log.Lvl.Info, "Url_Mdp_5 Subpages :", Log.OutputType.File);
														}
														Log.LogLine(Log.Lvl.Info, Url_p5_tmp, Log.OutputType.File);
													}
													if (currentSite.GrabEngine == "legacy")
													{
														subpageContent = channelCache.DownloadPages(new string[] { Url_p5_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													}
													else if (currentSite.GrabEngine == "httpclient")
													{
														Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { Url_p5_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
														downloadTask.Wait();
														subpageContent = downloadTask.Result;
													}
													// A protocol error stops the page-5 loop; earlier
													// subpages are kept.
													if (subpageContent.Contains("The remote server returned a ProtocolError"))
													{
														Log.LogLine(Log.Lvl.Warning, "Seasons webpage doesn't exist, process interrupted!", Log.OutputType.FileAndConsole); break;
													}
													mdbP5Text += subpageContent;
													++ISubPage;
												}
											}
											else
											{
												if (currentSite.GrabEngine == "legacy")
												{
													mdbP5Text = channelCache.DownloadPages(new string[] { currentMatch.UrlP5 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
												}
												else if (currentSite.GrabEngine == "httpclient")
												{
													Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { currentMatch.UrlP5 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													downloadTask.Wait();
													mdbP5Text = downloadTask.Result;
												}
											}
										}
									}
									// Page-5 text is normalised and handed back through LastError.
									mdbP5Text = mdbP5Text.Replace("|", "!?!?!");
									mdbP5Text = mdbP5Text.Replace("\n", "\r");
									LastError = mdbP5Text;
									break;
								// Page 6 mirrors page 1, with its own URL, subpage settings and
								// cache field.
								case "p6":
									if (mdbP6Text == "")
									{
										LoadPages(currentSite, "p6");
										if (Page6HasData)
										{
											if (UrlP6.Contains("'subpage'"))
											{
												int subpageCount = 0;
												if (currentSite.UrlMdb6_Spl.CountText != "")
												{
													int.TryParse(ResolveParameter(currentSite.UrlMdb6_Spl.CountText), out subpageCount);
												}
												else { subpageCount = currentSite.UrlMdb6_Spl.Count; }
												if (subpageCount > 60)
												{
													Log.LogLine(Log.Lvl.Warning, "" + subpageCount + " seasons detected !! Limited to 60", Log.OutputType.FileAndConsole);
													subpageCount = 60;
												}
												mdbP6Text = "";
												string subpageContent;
												int ISubPage = 1;
												while (ISubPage <= subpageCount)
												{
													subpageContent = "";
													string ISubPagef = ISubPage.ToString(currentSite.UrlMdb6_Spl.Format);
													string Url_p6_tmp = currentMatch.UrlP6.Replace("'subpage'", ISubPagef);
													if (currentSite.UrlMdbP6[0].Contains("debug"))
													{
														if (ISubPage == 1)
														{
															Log.LogLine(Log.Lvl.Info, "Url_Mdp_6 Subpages :", Log.OutputType.File);
														}
														Log.LogLine(Log.Lvl.Info, Url_p6_tmp, Log.OutputType.File);
													}
													// The engine choice is made per subpage, so every
													// page-6 subpage is fetched with the same site
													// engine.
													if (currentSite.GrabEngine == "legacy")
													{
														subpageContent = channelCache.DownloadPages(new string[] { Url_p6_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													}
													else if (currentSite.GrabEngine == "httpclient")
													{
														Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { Url_p6_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
														downloadTask.Wait();
														subpageContent = downloadTask.Result;
													}
													if (subpageContent.Contains("The remote server returned a ProtocolError"))
													{
														Log.LogLine(Log.Lvl.Warning, "Seasons webpage doesn't exist, process interrupted!", Log.OutputType.FileAndConsole); break;
													}
													mdbP6Text += subpageContent;
													++ISubPage;
												}
											}
											else
											{
												if (currentSite.GrabEngine == "legacy")
												{
													mdbP6Text = channelCache.DownloadPages(new string[] { currentMatch.UrlP6 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
												}
												else if (currentSite.GrabEngine == "httpclient")
												{
													Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { currentMatch.UrlP6 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													downloadTask.Wait();
													mdbP6Text = downloadTask.Result;
												}
											}
										}
									}
									// Page-6 text gets the same replacement before being returned.
									mdbP6Text = mdbP6Text.Replace("|", "!?!?!");
									mdbP6Text = mdbP6Text.Replace("\n", "\r");
									LastError = mdbP6Text;
									break;
								// Page 7 mirrors page 1, with its own URL, subpage settings and
								// cache field.
								case "p7":
									if (mdbP7Text == "")
									{
										LoadPages(currentSite, "p7");
										if (Page7HasData)
										{
											if (UrlP7.Contains("'subpage'"))
											{
												int subpageCount = 0;
												if (currentSite.UrlMdb7_Spl.CountText != "")
												{
													int.TryParse(ResolveParameter(currentSite.UrlMdb7_Spl.CountText), out subpageCount);
												}
												else { subpageCount = currentSite.UrlMdb7_Spl.Count; }
												if (subpageCount > 60)
												{
													Log.LogLine(Log.Lvl.Warning, "" + subpageCount + " seasons detected !! Limited to 60", Log.OutputType.FileAndConsole);
													subpageCount = 60;
												}
												mdbP7Text = "";
												string subpageContent;
												int ISubPage = 1;
												while (ISubPage <= subpageCount)
												{
													subpageContent = "";
													string ISubPagef = ISubPage.ToString(currentSite.UrlMdb7_Spl.Format);
													string Url_p7_tmp = currentMatch.UrlP7.Replace("'subpage'", ISubPagef);
													if (currentSite.UrlMdbP7[0].Contains("debug"))
													{
														if (ISubPage == 1)
														{
															Log.LogLine(Log.Lvl.Info, "Url_Mdp_7 Subpages :", Log.OutputType.File);
														}
														Log.LogLine(Log.Lvl.Info, Url_p7_tmp, Log.OutputType.File);
													}
													if (currentSite.GrabEngine == "legacy")
													{
														subpageContent = channelCache.DownloadPages(new string[] { Url_p7_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													}
													else if (currentSite.GrabEngine == "httpclient")
													{
														Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { Url_p7_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
														downloadTask.Wait();
														subpageContent = downloadTask.Result;
													}
													// A protocol error stops the page-7 loop, keeping
													// earlier subpages.
													if (subpageContent.Contains("The remote server returned a ProtocolError"))
													{
														Log.LogLine(Log.Lvl.Warning, "Seasons webpage doesn't exist, process interrupted!", Log.OutputType.FileAndConsole); break;
													}
													mdbP7Text += subpageContent;
													++ISubPage;
												}
											}
											else
											{
												if (currentSite.GrabEngine == "legacy")
												{
													mdbP7Text = channelCache.DownloadPages(new string[] { currentMatch.UrlP7 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
												}
												else if (currentSite.GrabEngine == "httpclient")
												{
													Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { currentMatch.UrlP7 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													downloadTask.Wait();
													mdbP7Text = downloadTask.Result;
												}
											}
										}
									}
									// Page-7 text is normalised and handed back through LastError.
									mdbP7Text = mdbP7Text.Replace("|", "!?!?!");
									mdbP7Text = mdbP7Text.Replace("\n", "\r");
									LastError = mdbP7Text;
									break;
								// Page 8 is the last selector handled; it mirrors page 1 with its
								// own URL, subpage settings and cache field.
								case "p8":
									if (mdbP8Text == "")
									{
										LoadPages(currentSite, "p8");
										if (Page8HasData)
										{
											if (UrlP8.Contains("'subpage'"))
											{
												int subpageCount = 0;
												if (currentSite.UrlMdb8_Spl.CountText != "")
												{
													int.TryParse(ResolveParameter(currentSite.UrlMdb8_Spl.CountText), out subpageCount);
												}
												else { subpageCount = currentSite.UrlMdb8_Spl.Count; }
												if (subpageCount > 60)
												{
													Log.LogLine(Log.Lvl.Warning, "" + subpageCount + " seasons detected !! Limited to 60", Log.OutputType.FileAndConsole);
													subpageCount = 60;
												}
												mdbP8Text = "";
												string subpageContent;
												int ISubPage = 1;
												while (ISubPage <= subpageCount)
												{
													subpageContent = "";
													string ISubPagef = ISubPage.ToString(currentSite.UrlMdb8_Spl.Format);
													string Url_p8_tmp = currentMatch.UrlP8.Replace("'subpage'", ISubPagef);
													if (currentSite.UrlMdbP8[0].Contains("debug"))
													{
														if (ISubPage == 1)
														{
															Log.LogLine(Log.Lvl.Info, "Url_Mdp_8 Subpages :", Log.OutputType.File);
														}
														Log.LogLine(Log.Lvl.Info, Url_p8_tmp, Log.OutputType.File);
													}
													if (currentSite.GrabEngine == "legacy")
													{
														subpageContent = channelCache.DownloadPages(new string[] { Url_p8_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													}
													else if (currentSite.GrabEngine == "httpclient")
													{
														Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { Url_p8_tmp }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
														downloadTask.Wait();
														subpageContent = downloadTask.Result;
													}
													// A protocol error stops the page-8 loop; earlier
													// subpages are kept.
													if (subpageContent.Contains("The remote server returned a ProtocolError"))
													{
														Log.LogLine(Log.Lvl.Warning, "Seasons webpage doesn't exist, process interrupted!", Log.OutputType.FileAndConsole); break;
													}
													mdbP8Text += subpageContent;
													++ISubPage;
												}
											}
											else
											{
												if (currentSite.GrabEngine == "legacy")
												{
													mdbP8Text = channelCache.DownloadPages(new string[] { currentMatch.UrlP8 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
												}
												else if (currentSite.GrabEngine == "httpclient")
												{
													Task<string> downloadTask = channelCache.DownloadPageAsync(new string[] { currentMatch.UrlP8 }, "mdb", encoderSettings, currentSite.Dict_UrlMdbHeaders, ".", true);
													downloadTask.Wait();
													mdbP8Text = downloadTask.Result;
												}
											}
										}
									}
									// Page-8 text gets the same replacement before it is returned
									// through LastError.
									mdbP8Text = mdbP8Text.Replace("|", "!?!?!");
									mdbP8Text = mdbP8Text.Replace("\n", "\r");
									LastError = mdbP8Text;
									break;
							}
						}
						else
						{
							// Every entry that is not a page selector is resolved and packed into
							// the next free slot, so the output keeps the input order without
							// gaps.
							res[pos] = ResolveParameter(parts[i]);
							pos++;
						}
					}
					// The array is trimmed to the slots written. For example, parts {"a", "p1",
					// "b"} yields two resolved entries, for "a" and "b", while page 1's text goes
					// to LastError.
					Array.Resize(ref res, pos);
				}
				return res;
			}

			/// <summary>
			/// Maps a placeholder name, with single quotes stripped from both ends, to the matching
			/// value of the current show. Unknown names pass through unchanged. A known name whose
			/// value is empty comes back as the quoted name.
			/// </summary>
			private string ResolveParameter(string parameter)
			{
				// res starts as the untrimmed input, so an unknown name is returned exactly as
				// given. For example, "'abc'" stays "'abc'".
				string res = parameter;
				bool isTranslated = false;
				// Quotes are trimmed only for matching, so "'mdb_temp_1'" and "mdb_temp_1" select
				// the same case.
				parameter = parameter.Trim(new char[] { '\'' });
				switch (parameter)
				{
					case "mdb_show_id":
					// Both show-id spellings read the id at ShowIndex. A null id list gives an
					// empty string, which becomes the quoted name in the empty-value branch below.
					case "show_id": res = ShowIds == null ? "" : ShowIds[ShowIndex]; isTranslated = true; break;
					case "mdb_episode_id": res = CurrentShow.episode_id; isTranslated = true; break;
					case "mdb_episodeabsolute": res = CurrentShow.episodeabsolute; isTranslated = true; break;
					// "subpage" becomes the quoted marker that ResolveUrls later replaces with
					// each formatted subpage number.
					case "subpage": res = "'subpage'"; isTranslated = true; break;
					case "mdb_variable_element": res = CurrentShow.variable_element; isTranslated = true; break;
					case "mdb_temp_1": res = CurrentShow.ScratchValue1; isTranslated = true; break;
					case "mdb_temp_2": res = CurrentShow.ScratchValue2; isTranslated = true; break;
					case "mdb_temp_3": res = CurrentShow.ScratchValue3; isTranslated = true; break;
					case "mdb_temp_4": res = CurrentShow.ScratchValue4; isTranslated = true; break;
					case "mdb_temp_5": res = CurrentShow.ScratchValue5; isTranslated = true; break;
					case "mdb_temp_6": res = CurrentShow.ScratchValue6; isTranslated = true; break;
					case "mdb_temp_7": res = CurrentShow.ScratchValue7; isTranslated = true; break;
					case "mdb_temp_8": res = CurrentShow.ScratchValue8; isTranslated = true; break;
					case "mdb_temp_9": res = CurrentShow.ScratchValue9; isTranslated = true; break;
				}
				// An empty result is handled apart from other results. Untranslated input can only
				// reach this point as an empty string, and it stays empty.
				if (res == "")
				{
					// A translated name whose value is empty is returned quoted. For example, an
					// empty ScratchValue3 for "mdb_temp_3" gives "'mdb_temp_3'". The quoted form
					// keeps 'subpage' intact and lets an unfilled placeholder appear by name in
					// the result.
					if (!isTranslated) { res = parameter; }
					else if (parameter != "") { res = "'" + parameter + "'"; }
				}
				// Non-empty translated values are returned as they are, and so are unknown names.
				return res;
			}
		}
	}
}
