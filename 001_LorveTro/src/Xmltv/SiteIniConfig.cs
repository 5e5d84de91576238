using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;
using WG.common.timezone;
using WGconsole;

namespace Xmltv;

internal class SiteIniConfig
{
	public WG.Common.SiteIniHeader Header { get; private set; } = new WG.Common.SiteIniHeader();

	public bool License_Block { get; set; }

	public bool NoStartinIndex => noStartInIndex;

	public bool NoStopinIndex => noStopInIndex;

	public List<string> Decryption_Errors
	{
		get
		{
			return decryptionErrors;
		}
		set
		{
			decryptionErrors = value;
		}
	}

	public bool Decryption_Fails
	{
		get
		{
			return decryptionFails;
		}
		set
		{
			decryptionFails = value;
		}
	}

	public bool Format_Timespan_New => formatTimespanNew;

	public string[] SubPageList { get; set; }

	public string SubPageStopString { get; set; }

	public string SubPageFormatType { get; set; }

	public string[] SubPageHeaderList { get; set; }

	public string SiteUrl
	{
		get
		{
			if (siteUrl != null)
			{
				return siteUrl;
			}
			return "";
		}
	}

	public TimeZones.Zone Zone { get; set; }

	public TimeSpan DstAddition { get; set; }

	public string TimeOffsetUtc { get; set; }

	public string TimeOffsetStd { get; set; }

	public string TimeOffsetDst { get; set; }

	public bool Dst { get; set; }

	public TimeSpan Offset => offsetToUtc;

	public TimeSpan Site_Offset => siteOffset;

	public TimeSpan Local_Offset => localOffset;

	public CultureInfo SiteIniCultureInfo => siteIniCultureInfo;

	public string LangOverrule => langOverrule;

	public Encoding[] Encoder { get; set; } = new Encoding[3];


	public int MaxDays => maxDays;

	public int MaxPages => maxPages;

	public int TitleMatch { get; set; } = 90;


	public int FirstShow => firstShow;

	public int FirstDay => firstDay;

	public string RatingSystem => ratingSystem;

	public string EpisodeNumSystem => episodeNumSystem;

	public string ChannelNamePrefix => channelNamePrefix;

	public string[] EpisodePatterns => episodePatterns;

	public string EpisodePatternNumberFormat => episodePatternNumberFormat;

	public bool DebugEpisodePattern => debugEpisodePattern;

	public string SubtitlesType => subtitlesType;

	public bool KeepTabs => keepTabs;

	public int Retry => retry;

	public int TimeOut => timeOut;

	public int ChanDelay => chanDelay;

	public int IndexDelay => indexDelay;

	public int ShowDelay => showDelay;

	public bool SkipOverrule => skipOverrule;

	public TimeSpan HourSkip => hourSkip;

	public TimeSpan MinuteSkip => minuteSkip;

	public bool NoSkip => noSkip;

	public string GrabEngine => grabEngine;

	public string SecurityProtocol => securityProtocol;

	public string LoadCookie => loadCookie;

	public CookieCollection Cookies => cookies;

	public string[] CookieDomains => cookieDomains;

	public bool KeepIndexPage => keepIndexPage;

	public bool NoPageOverlap => noPageOverlap;

	public string Compression => compression;

	public bool AllowLastDayOverflow => allowLastDayOverflow;

	public CultureInfo DateCultureInfo => dateCultureInfo;

	public string DateString => dateString;

	public string DateFormatType => dateFormatType;

	public string DateNumberType => dateNumberType;

	public TimeSpan DateNumberOffset => dateNumberOffset;

	public bool DateFormatTypeListSwitch => dateFormatTypeListSwitch;

	public int ListOffset => listOffset;

	public string[] UrlIndex
	{
		get
		{
			return urlIndex;
		}
		set
		{
			urlIndex = value;
		}
	}

	public string[] UrlIndexPostBack
	{
		get
		{
			return urlIndexPostBack;
		}
		set
		{
			urlIndexPostBack = value;
		}
	}

	public string[] UrlIndexHeaders => urlIndexHeaders;

	public string[] UrlIndexPreload => urlIndexPreload;

	public bool IsUrlIndexPreload => isUrlIndexPreload;

	public string[] UrlPreloadHeaders => urlPreloadHeaders;

	public bool IsUrlIndexPostBack => isUrlIndexPostBack;

	public string[] UrlIndexMethodSequence => urlIndexMethodSequence;

	public string[] UrlIndexHeaderList
	{
		get
		{
			return urlIndexHeaderList;
		}
		set
		{
			urlIndexHeaderList = value;
		}
	}

	public string[] DateFormat => dateFormat;

	public string[] PageFormat
	{
		get
		{
			return pageFormat;
		}
		set
		{
			pageFormat = value;
		}
	}

	public string[] ShowUrl => showUrl;

	public string[] ShowUrlHeaders => showUrlHeaders;

	public string[] ShowUrlPreload => showUrlPreload;

	public string[] ShowUrlPreloadHeaders => showUrlPreloadHeaders;

	public bool ShowUrlPostBack => showUrlPostBack;

	public string[] IndexSubdetailUrl => indexSubdetailUrl;

	public string[] IndexSubdetailUrlHeaders => indexSubdetailUrlHeaders;

	public bool IndexSubdetailUrlPostBack => indexSubdetailUrlPostBack;

	public string[] SubdetailUrl => subdetailUrl;

	public string[] SubdetailUrlHeaders => subdetailUrlHeaders;

	public bool SubdetailUrlPostBack => indexSubdetailUrlPostBack;

	public string[] UrlChannelLogo => urlChannelLogo;

	public Dictionary<int, string[]> IndexShowSplit => indexShowSplit;

	public Dictionary<int, string[]> Sort_By => sortBy;

	public string[] IndexDate => indexDate;

	public string[] IndexStart => indexStart;

	public string[] IndexStop => indexStop;

	public string[] IndexDuration => indexDuration;

	public string[] IndexVariableElement => indexVariableElement;

	public ExtraListInfo IndexGlobals => indexGlobals;

	public Dictionary<int, string[]> IndexSiteChannel => indexSiteChannel;

	public Dictionary<int, string[]> IndexSiteId => indexSiteId;

	public string[] IndexSiteChannelAllocs => indexSiteChannelAllocs;

	public string[] IndexSiteIdAllocs => indexSiteIdAllocs;

	public string[] Start => startScrub;

	public string[] Stop => stopScrub;

	public string[] Duration => durationScrub;

	public string StartPattern => startPattern;

	public string StopPattern => stopPattern;

	public bool DebugStartPattern => debugStartPattern;

	public bool DebugStopPattern => debugStopPattern;

	public bool HasDetailStop => hasDetailStop;

	public bool TimesFromDetail => timesFromDetail;

	public ProgramArrayInfo Index => indexElements;

	public ProgramArrayInfo Detail => detailElements;

	public ProgramArrayInfo Subdetail => subdetailElements;

	public IShowInfo<string> IndexFormat => indexFormat;

	public IShowInfo<string> DetailFormat => detailFormat;

	public IShowInfo<string> SubdetailFormat => subdetailFormat;

	public Dictionary<int, string> Operations => operations;

	public bool IndexPageOnly => indexPageOnly;

	public string IndexPage
	{
		get
		{
			return indexPage;
		}
		set
		{
			indexPage = value;
		}
	}

	public bool HasCredentials => hasCredentials;

	public string Status => status;

	public string Folder => folder;

	public string FileName => fileName;

	private readonly string grabEngine = "httpclient";

	private readonly string securityProtocol = "";

	private readonly string[] urlChannelLogo = new string[1] { "|" };

	private readonly ExtraListInfo indexGlobals = new ExtraListInfo();

	private readonly string[] indexSiteIdAllocs = new string[1] { "site_id" };

	private readonly string[] indexSiteChannelAllocs = new string[2] { "xmltv_id", "channel_name" };

	private readonly bool formatTimespanNew = true;

	private readonly ProgramArrayInfo indexElements = new ProgramArrayInfo();

	private readonly ProgramArrayInfo detailElements = new ProgramArrayInfo();

	private readonly ProgramArrayInfo subdetailElements = new ProgramArrayInfo();

	private readonly ProgramInfo2 indexFormat = new ProgramInfo2();

	private readonly ProgramInfo2 detailFormat = new ProgramInfo2();

	private readonly ProgramInfo2 subdetailFormat = new ProgramInfo2();

	private string subPagePrefix;

	public string subPageStartValue;

	private string subPageNumberFormat;

	public bool subPageComposerUsed;

	private readonly string siteUrl;

	private TimeSpan offsetToUtc;

	private TimeSpan siteOffset;

	private TimeSpan localOffset;

	private readonly CultureInfo siteIniCultureInfo;

	private readonly string langOverrule;

	private readonly int maxDays;

	private readonly int maxPages;

	private readonly int firstShow;

	private readonly int firstDay;

	private readonly string ratingSystem;

	private readonly string channelNamePrefix;

	private readonly string episodeNumSystem;

	private readonly string[] episodePatterns;

	private readonly string episodePatternNumberFormat;

	private readonly bool debugEpisodePattern;

	private readonly string subtitlesType;

	private readonly bool keepTabs;

	private readonly int retry;

	private readonly int timeOut;

	private readonly int chanDelay;

	private readonly int indexDelay;

	private readonly int showDelay;

	private readonly bool skipOverrule;

	private TimeSpan hourSkip;

	private TimeSpan minuteSkip;

	private readonly bool noSkip;

	private readonly string loadCookie;

	private readonly CookieCollection cookies;

	private readonly string[] cookieDomains;

	private readonly bool keepIndexPage;

	private readonly bool noPageOverlap;

	private readonly string compression;

	private readonly bool allowLastDayOverflow;

	private string dateString;

	private string dateFormatType;

	private CultureInfo dateCultureInfo;

	private string dateNumberType;

	private TimeSpan dateNumberOffset;

	private bool dateFormatTypeListSwitch;

	private int listOffset;

	private string[] urlIndex;

	private string[] urlIndexPostBack;

	private string[] dateFormat;

	private bool secondWeek;

	private string[] pageFormat;

	private readonly string[] urlIndexHeaders;

	private readonly string[] urlIndexPreload;

	private readonly string[] urlPreloadHeaders;

	private readonly bool isUrlIndexPostBack;

	private readonly bool isUrlIndexPreload;

	private readonly string[] urlIndexMethodSequence;

	private string[] urlIndexHeaderList;

	private readonly string[] showUrl;

	private readonly string[] showUrlHeaders;

	private readonly string[] showUrlPreload;

	private readonly string[] showUrlPreloadHeaders;

	private readonly bool showUrlPostBack;

	private readonly string[] indexSubdetailUrl;

	private readonly string[] indexSubdetailUrlHeaders;

	private readonly bool indexSubdetailUrlPostBack;

	private readonly Dictionary<int, string[]> indexShowSplit;

	private readonly Dictionary<int, string[]> sortBy;

	private readonly string[] indexDate;

	private readonly string[] indexStart;

	private readonly string[] indexStop;

	private readonly string[] indexDuration;

	private readonly string[] indexVariableElement;

	private readonly Dictionary<int, string[]> indexSiteChannel;

	private readonly Dictionary<int, string[]> indexSiteId;

	private readonly string[] startScrub;

	private readonly string[] stopScrub;

	private readonly string[] durationScrub;

	private readonly string startPattern;

	private readonly string stopPattern;

	private readonly bool debugStartPattern;

	private readonly bool debugStopPattern;

	private readonly bool noStartInIndex;

	private readonly bool noStopInIndex;

	private readonly bool hasDetailStop;

	private readonly bool timesFromDetail;

	private readonly bool hasIndexShowUrl;

	private readonly string[] subdetailUrl;

	private readonly string[] subdetailUrlHeaders;

	private List<string> decryptionErrors;

	private bool decryptionFails;

	private readonly int channelScrubCount;

	private readonly bool hasDebugArguments;

	private readonly Dictionary<int, string> operations;

	private readonly bool indexPageOnly;

	private string indexPage;

	private readonly bool hasCredentials;

	private string status;

	private readonly string folder;

	private readonly string fileName;

	public SiteIniConfig()
	{
		Header = new WG.Common.SiteIniHeader();
		TitleMatch = 90;
		firstShow = 0;
		firstDay = 0;
		retry = 0;
		timeOut = 0;
		indexDelay = 0;
		showDelay = 0;
		listOffset = 0;
		cookies = null;
		folder = "";
		fileName = "";
	}

	public SiteIniConfig(string path, string userKey, LicenseManager license, bool autoXmlChannels, int autoXmlIndex, string encryptedCopyPrefix)
	{
		DecryptionContext context = new DecryptionContext
		{
			License = license,
			UserKey = userKey
		};
		Header = new WG.Common.SiteIniHeader();
		TitleMatch = 90;
		indexPageOnly = true;
		Zone = TimeZones.Database.GetZone("WET");
		folder = Path.GetDirectoryName(path);
		fileName = Path.GetFileName(path);
		string content = "";

		bool autoXmlFound;
		int autoXmlStartLine;
		string autoXmlValue;
		int autoXmlEndLine;
		try
		{
			ReadSiteIni(path, out content, out decryptionErrors, out decryptionFails, ref context);
			if (encryptedCopyPrefix != null && fileName.StartsWith(encryptedCopyPrefix) && decryptionErrors.Count > 0 && decryptionErrors[0].Contains("encrypted"))
			{
				string copyPath = Path.Combine(folder, encryptedCopyPrefix + ".copy.ini");
				if (!File.Exists(copyPath))
				{
					File.WriteAllText(copyPath, content);
				}
			}
		}
		catch (Exception ex)
		{
			decryptionFails = true;
			decryptionErrors.Add("error");
			decryptionErrors.Add("fatal decryption error: " + ex.Message);
		}
		autoXmlFound = true;
		FindRegexMatch(content, "@auto_xml_channel_start", autoXmlIndex, out _, out _, out autoXmlStartLine, out autoXmlValue);
		if (autoXmlValue == "")
		{
			autoXmlFound = false;
		}
		FindRegexMatch(content, "@auto_xml_channel_end", autoXmlIndex, out _, out _, out autoXmlEndLine, out autoXmlValue);
		if (autoXmlValue == "")
		{
			autoXmlFound = false;
		}
		if (autoXmlChannels)
		{
			string[] contentLines = content.Split('\n');
			if (autoXmlFound)
			{
				for (int i = autoXmlStartLine + 1; i < autoXmlEndLine; i++)
				{
					if (contentLines[i].StartsWith("*"))
					{
						contentLines[i] = contentLines[i].Substring(1);
					}
				}
				content = "";
				foreach (string contentLine in contentLines)
				{
					content = content + contentLine + "\n";
				}
			}
		}
		string urlIndexHeaderText = "";
		string preloadHeaderText = "";
		string showUrlHeaderText = "";
		string showPreloadHeaderText = "";
		string subdetailHeaderText = "";
		bool siteFound = false;
		bool hasLoop = false;
		bool hasIf = false;
		bool scopeNeeded = false;
		operations = new Dictionary<int, string>();
		using (StringReader reader = new StringReader(content))
		{
			int lineNumber = 0;
			bool debugWarned = false;
			CommandParser syntaxCheck = new CommandParser();
			try
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					lineNumber++;
					line = line.Trim();
					if (decryptionErrors.Count < 2 && !syntaxCheck.Parse(lineNumber, line))
					{
						throw new InvalidSiteIniSyntaxException(syntaxCheck.error);
					}
					int closePos = line.LastIndexOf("}");
					if (closePos != -1)
					{
						line = line.Substring(0, closePos);
					}
					if (!Header.parseLine(line) || line == "" || line.StartsWith("*"))
					{
						continue;
					}
					if (!line.Contains("\\\\|"))
					{
						line = line.Replace("\\|", "!??!");
					}
					if (line.Contains("'config_credentials_user'") || line.Contains("'config_credentials_password'"))
					{
						hasCredentials = true;
					}
					string elementText = line.Substring(line.IndexOf("{") + 1);
					string[] elements = elementText.Split('|');
					if (elements.Length <= 1 && !(elementText != ""))
					{
						continue;
					}
					if (ElementProcessor.ApplyOperation(elementText, "\\(.*?debug.*?\\)", "", ElementProcessor.CaptureGroup.First, ElementProcessor.CaseMode.Capture, false, "|") != "")
					{
						if (context.License.Benefits.Debug)
						{
							hasDebugArguments = true;
						}
						else
						{
							line = ElementProcessor.ApplyOperation(line, "\\(.*?(debug\\s*).*?\\)", "", ElementProcessor.CaptureGroup.First, ElementProcessor.CaseMode.Replace, false, "|");
							if (!debugWarned)
							{
								Log.LogLine(Log.Lvl.WARN, "SiteIni debug arguments disabled due to License settings");
								Log.LogLine(Log.Lvl.INFO, "See WGLicense.log.txt for license details");
							}
							debugWarned = true;
						}
					}
					if (line.StartsWith("site"))
					{
						siteFound = true;
						foreach (string setting in elements)
						{
							try
							{
								if (setting.ToLower().Contains("url="))
								{
									siteUrl = setting.Split('=')[1];
								}
								if (setting.ToLower().Contains("timezone=") && setting.Length > 9)
								{
									string timezoneValue = setting.Split('=')[1];
									bool showTimezone = false;
									if (timezoneValue.EndsWith("?"))
									{
										showTimezone = true;
									}
									string timezoneId = TimeZones.ConvertOffsetToTimezone(timezoneValue);
									if (timezoneId == null)
									{
										timezoneId = timezoneValue;
										Zone = TimeZones.Database.GetZone(timezoneId);
										if (Zone == null)
										{
											LogMessageList messages = new LogMessageList();
											messages.LogLine(Log.Lvl.FATALERROR, "Cannot find timezone=" + timezoneId);
											messages.LogLine(Log.Lvl.FATALERROR, "Correct the timezone=" + timezoneId);
											messages.LogLine(Log.Lvl.FORCE, "use any of the following zone names:");
											messages.LogLine(Log.Lvl.FORCE, "UTC offset:\t\tDST date:\t\tzone name:");
											string[] zoneNames = TimeZones.Database.GetZoneNames();
											string dstDate = "";
											List<string> zoneList = new List<string>();
											foreach (string zoneName in zoneNames)
											{
												try
												{
													if (!zoneName.StartsWith("Etc"))
													{
														TimeZones.Zone listedZone = TimeZones.Database.GetZone(zoneName);
														TimeSpan baseOffset = listedZone.GetUtcOffset(listedZone.Now);
														string offsetText = baseOffset.ToString("hh\\:mm");
														if (baseOffset < TimeSpan.Zero)
														{
															offsetText = "UTC-" + offsetText;
														}
														else
														{
															offsetText = "UTC+" + offsetText;
														}
														List<DateTime> cutovers = listedZone.GetCutoverWindows(listedZone.Now, listedZone.Now.Add(TimeSpan.FromDays(365.0)));
														if (cutovers.Count == 0)
														{
															dstDate = "no DST\t";
														}
														else
														{
															dstDate = cutovers[0].ToShortDateString();
														}
														zoneList.Add(offsetText + "\t\t" + dstDate + "\t\t" + zoneName);
													}
												}
												catch
												{
													Log.LogLine(Log.Lvl.WARN, "Cannot extract timezone data for " + zoneName);
												}
											}
											zoneList.Sort();
											foreach (string item in zoneList)
											{
												messages.LogLine(Log.Lvl.FORCE, item);
											}
											throw new InvalidSiteIniSyntaxException(messages);
										}
									}
									else
									{
										Zone = TimeZones.Database.GetZone(timezoneId);
										Log.LogLine(Log.Lvl.WARN, "timezone=" + timezoneValue + " mapped with timezone_id \"" + timezoneId + "\"", include_program_name: true);
									}
									if (showTimezone)
									{
										Log.LogLine(Log.Lvl.FORCE, "\tTimezone name   :\t" + Zone.Name, include_program_name: true);
										TimeSpan zoneOffset = Zone.GetUtcOffset(Zone.Now);
										string offsetValue = "UTC" + ((zoneOffset < TimeSpan.Zero) ? "-" : "+") + zoneOffset.ToString("hh\\:mm");
										Log.LogLine(Log.Lvl.FORCE, "\tBase UTC Offset :\t" + offsetValue, include_program_name: true);
										zoneOffset = Zone.GetOffset(Zone.Now);
										offsetValue = "UTC" + ((zoneOffset < TimeSpan.Zero) ? "-" : "+") + zoneOffset.ToString("hh\\:mm");
										bool isDst = Zone.IsDst(Zone.Now);
										string dstState = "\t(no DST in effect)";
										if (isDst)
										{
											dstState = "\t(DST in effect)";
										}
										Log.LogLine(Log.Lvl.FORCE, "\tUTC Offset now  :\t" + offsetValue + dstState, include_program_name: true);
										List<DateTime> dstDates = Zone.GetCutoverWindows(Zone.Now, Zone.Now.Add(TimeSpan.FromDays(365.0)));
										if (dstDates.Count == 0)
										{
											Log.LogLine(Log.Lvl.FORCE, "\tDST dates       :\tno DST !", include_program_name: true);
										}
										else
										{
											Log.LogLine(Log.Lvl.FORCE, "\tnext DST dates  :\t" + dstDates[0].ToShortDateString() + " " + dstDates[0].ToShortTimeString() + " (local)", include_program_name: true);
											Log.LogLine(Log.Lvl.FORCE, "\t                :\t" + dstDates[1].ToShortDateString() + " " + dstDates[1].ToShortTimeString() + " (local)", include_program_name: true);
										}
										Log.LogLine(Log.Lvl.FORCE, "\tlocal time now  :\t" + Zone.Now.ToString(), include_program_name: true);
									}
								}
								if (setting.ToLower().Contains("maxdays="))
								{
									bool maxDaysError = false;
									if (!int.TryParse(setting.Split('=')[1].Split('.')[0], out maxDays))
									{
										maxDaysError = true;
										maxDays = 1;
									}
									if (maxDays < 1)
									{
										maxDaysError = true;
										maxDays = 1;
									}
									if (setting.Split('=')[1].Split('.').Length == 1)
									{
										maxPages = maxDays;
									}
									else if (!int.TryParse(setting.Split('=')[1].Split('.')[1], out maxPages))
									{
										maxDaysError = true;
										maxPages = maxDays;
									}
									if (maxPages < 1)
									{
										maxDaysError = true;
										maxPages = maxDays;
									}
									if (maxDaysError)
									{
										Log.LogLine(Log.Lvl.FORCE, "error in " + setting + " , correct the entry !!", include_program_name: true);
										Log.LogLine(Log.Lvl.FORCE, "    assumed .. maxdays = " + maxDays + "." + maxPages, include_program_name: true);
									}
								}
								if (setting.ToLower().Contains("cultureinfo="))
								{
									string cultureName = setting.Split('=')[1];
									LogMessageList cultureMessages = new LogMessageList();
									if (cultureName.ToLower().StartsWith("invariant"))
									{
										siteIniCultureInfo = CultureInfo.InvariantCulture;
									}
									bool showCulture = false;
									if (cultureName.EndsWith("?"))
									{
										showCulture = true;
										if ("?" != cultureName)
										{
											cultureName = cultureName.TrimEnd('?');
										}
									}
									if (!cultureName.ToLower().StartsWith("invariant"))
									{
										try
										{
											siteIniCultureInfo = new CultureInfo(cultureName);
										}
										catch (Exception cultureException)
										{
											if (cultureName == "")
											{
												cultureName = "?";
											}
											cultureMessages.LogLine(Log.Lvl.FATALERROR, "Correct the cultureinfo=" + cultureName);
											cultureMessages.LogLine(Log.Lvl.FATALERROR, "Exception.Message: " + cultureException.Message);
											cultureMessages.LogLine(Log.Lvl.FORCE, "use any of the following cultureinfo names:");
											cultureMessages.LogLine(Log.Lvl.FORCE, "cultureinfo name:\tDetails:\t");
											CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
											foreach (CultureInfo cultureInfo in cultures)
											{
												if (!(cultureInfo.Name == ""))
												{
													string paddedName = cultureInfo.Name;
													if (paddedName.Length < 16)
													{
														paddedName += "\t";
													}
													if (paddedName.Length < 13)
													{
														paddedName += "\t";
													}
													if (paddedName.Length < 10)
													{
														paddedName += "\t";
													}
													if (paddedName.Length < 7)
													{
														paddedName += "\t";
													}
													cultureMessages.LogLine(Log.Lvl.FORCE, paddedName + "\t" + cultureInfo.EnglishName);
												}
											}
											throw new InvalidSiteIniSyntaxException(cultureMessages);
										}
									}
									if (showCulture)
									{
										Log.LogLine(Log.Lvl.FORCE, "\tcultureinfo=" + cultureName + "\tdetails:", include_program_name: true);
										Log.LogLine(Log.Lvl.FORCE, "\tEnglish name   : " + siteIniCultureInfo.EnglishName, include_program_name: true);
										Log.LogLine(Log.Lvl.FORCE, "\tNative  name   : " + siteIniCultureInfo.NativeName, include_program_name: true);
										Log.LogLine(Log.Lvl.FORCE, "\tDateTime format: " + siteIniCultureInfo.DateTimeFormat.ShortDatePattern + " " + siteIniCultureInfo.DateTimeFormat.LongTimePattern, include_program_name: true);
										Log.LogLine(Log.Lvl.FORCE, "\tNumber   format: Decimal separator = " + siteIniCultureInfo.NumberFormat.NumberDecimalSeparator, include_program_name: true);
									}
								}
								if (setting.ToLower().Contains("langoverrule="))
								{
									langOverrule = setting.Split('=')[1];
									if ("" == langOverrule)
									{
										langOverrule = null;
									}
								}
								string[] charsets = null;
								if (setting.ToLower().Contains("charset="))
								{
									charsets = setting.Split('=')[1].Split(',');
									for (int j = 0; j < charsets.Length; j++)
									{
										try
										{
											try
											{
												Encoder[j] = Encoding.GetEncoding(charsets[j]);
											}
											catch
											{
												Encoder[j] = CodePagesEncodingProvider.Instance.GetEncoding(charsets[j]);
											}
										}
										finally
										{
											if (Encoder[j] == null)
											{
												throw new InvalidSiteIniSyntaxException($"charset ({charsets[j]}) at position ({j + 1}), is not a valid for this platform");
											}
										}
									}
									if (charsets.Length == 1)
									{
										Encoder[1] = Encoder[0];
										Encoder[2] = Encoder[0];
									}
								}
								if (setting.ToLower().Contains("titlematchfactor="))
								{
									TitleMatch = int.Parse(setting.Split('=')[1]);
								}
								if (setting.ToLower().Contains("firstshow=") && !int.TryParse(setting.Split('=')[1], out firstShow) && setting == "firstshow=now")
								{
									firstShow = -1;
								}
								if (setting.ToLower().Contains("firstday="))
								{
									string firstDayValue = setting.Split('=')[1];
									if (firstDayValue.Length == 7)
									{
										int weekDay = (int)DateTime.Today.DayOfWeek;
										if (weekDay == 0)
										{
											weekDay = 7;
										}
										firstDay = int.Parse(firstDayValue.ToCharArray()[weekDay - 1].ToString());
									}
									else if (firstDayValue.Length == 1)
									{
										firstDay = int.Parse(firstDayValue);
									}
								}
								if (setting.ToLower().Contains("ratingsystem="))
								{
									ratingSystem = setting.Split('=')[1];
								}
								if (setting.ToLower().Contains("channelnameprefix"))
								{
									channelNamePrefix = setting.Split('=')[1];
								}
								if (setting.ToLower().Contains("episodesystem="))
								{
									episodeNumSystem = setting.Split('=')[1];
								}
								if (setting.ToLower().Contains("episodenumberformat="))
								{
									episodePatternNumberFormat = setting.Split('=')[1];
								}
								if (setting.ToLower().Contains("subtitlestype="))
								{
									subtitlesType = setting.Split('=')[1];
								}
								if (setting.ToLower().Contains("keeptabs"))
								{
									keepTabs = true;
								}
								if (setting.ToLower().Contains("retry="))
								{
									char[] separator = new char[2] { ' ', '>' };
									string[] retryParts = setting.Split(separator);
									foreach (string retryPart in retryParts)
									{
										if (retryPart.Contains("retry"))
										{
											int.TryParse(retryPart.Split('<')[0], out retry);
										}
										if (retryPart.Contains("time-out"))
										{
											int.TryParse(retryPart.Split('=')[1].Replace("\"", ""), out timeOut);
										}
										if (retryPart.Contains("channel-delay"))
										{
											int.TryParse(retryPart.Split('=')[1].Replace("\"", ""), out chanDelay);
										}
										if (retryPart.Contains("index-delay"))
										{
											int.TryParse(retryPart.Split('=')[1].Replace("\"", ""), out indexDelay);
										}
										if (retryPart.Contains("show-delay"))
										{
											int.TryParse(retryPart.Split('=')[1].Replace("\"", ""), out showDelay);
										}
									}
								}
								if (setting.ToLower().Contains("keepindexpage"))
								{
									keepIndexPage = true;
								}
								if (setting.ToLower().Contains("grabengine="))
								{
									grabEngine = setting.Split('=')[1];
									if (grabEngine != "legacy" && grabEngine != "runexe" && grabEngine != "experimental")
									{
										grabEngine = "httpclient";
									}
								}
								if (setting.ToLower().Contains("securityprotocol="))
								{
									securityProtocol = setting.Split('=')[1];
									bool invalidProtocol = true;
									if (securityProtocol.ToLower() == "tls" || securityProtocol.ToLower() == "tls11" || securityProtocol.ToLower() == "tls12" || securityProtocol.ToLower() == "tls13" || securityProtocol.ToLower() == "default")
									{
										invalidProtocol = false;
									}
									if (invalidProtocol)
									{
										if (securityProtocol.Contains('?'))
										{
											Log.LogLine(Log.Lvl.WARN, "-- Possible SecurityProtocal values, see logfile", Log.OutputType.Console);
										}
										else
										{
											Log.LogLine(Log.Lvl.FATALERROR, "Invalid or empty SecurityProtocol value \"" + securityProtocol + "\" see logfile for options", Log.OutputType.Console);
										}
										Log.LogLine(Log.Lvl.INFO, "SecurityProtocol Types: Tls, Tls11, Tls12, Tls13, Default");
									}
								}
								if (setting.ToLower().Contains("loadcookie="))
								{
									char[] cookieSeparator = new char[2] { '=', ',' };
									loadCookie = setting.Split(cookieSeparator)[1];
									int partCount = setting.Split(cookieSeparator).Length;
									if (partCount > 2)
									{
										cookieDomains = new string[partCount - 2];
										for (int partIndex = 2; partIndex < partCount; partIndex++)
										{
											cookieDomains[partIndex - 2] = setting.Split(cookieSeparator)[partIndex].Trim();
										}
									}
									try
									{
										string cookiePath = Grabber.configFolder + loadCookie;
										if (loadCookie == "hot_cookies.txt")
										{
											if (!File.Exists(cookiePath))
											{
												File.Create(cookiePath).Dispose();
											}
										}
										cookies = LoadCookies(cookiePath, siteUrl);
									}
									catch (Exception cookieException)
									{
										string cookieMessage = cookieException.Message;
										Log.LogLine(Log.Lvl.FORCE, "WARNING : load cookie fails for " + siteUrl + "!", include_program_name: true);
										Log.LogLine(Log.Lvl.FORCE, cookieMessage, include_program_name: true);
									}
								}
								if (setting.ToLower().Contains("nopageoverlap"))
								{
									noPageOverlap = true;
								}
								if (setting.ToLower().Contains("skip"))
								{
									noSkip = false;
									skipOverrule = true;
									string[] skipParts = setting.Replace("skip=<skip>", "").Replace("</skip>", "").Split(',');
									try
									{
										if (skipParts.Length != 2)
										{
											hourSkip = TimeSpan.FromHours(12.0);
											minuteSkip = TimeSpan.FromMinutes(0.0);
											if (skipParts[0] == "noskip")
											{
												noSkip = true;
											}
										}
										else
										{
											if (int.TryParse(skipParts[0], out var skipValue))
											{
												hourSkip = TimeSpan.FromHours(skipValue);
											}
											else
											{
												hourSkip = TimeSpan.FromHours(12.0);
											}
											if (int.TryParse(skipParts[1], out skipValue))
											{
												minuteSkip = TimeSpan.FromMinutes(skipValue);
											}
											else
											{
												minuteSkip = TimeSpan.FromMinutes(0.0);
											}
										}
									}
									catch
									{
										noSkip = true;
										hourSkip = TimeSpan.FromHours(12.0);
										minuteSkip = TimeSpan.FromMinutes(0.0);
									}
								}
								if (setting.ToLower().Contains("compression="))
								{
									compression = setting.Split('=')[1];
								}
								if (setting.ToLower().Contains("allowlastdayoverflow"))
								{
									allowLastDayOverflow = true;
								}
							}
							catch (InvalidSyntaxException)
							{
								throw;
							}
							catch (Exception settingException)
							{
								AddStatus(settingException, "site");
							}
						}
					}
					if (!siteFound)
					{
						continue;
					}
					if (line.StartsWith("url_index"))
					{
						if (line.Contains("preload="))
						{
							string preloadText = line.Split(new string[1] { "\")|" }, StringSplitOptions.None)[0].Replace("preload=\"", "|");
							urlIndexPreload = preloadText.Split('|');
							isUrlIndexPreload = true;
							string indexText = line.Split(new string[1] { "\")|" }, StringSplitOptions.None)[1];
							if (urlIndexPreload[0].Contains("debug"))
							{
								indexText = "debug|" + indexText;
							}
							else
							{
								indexText = "XX|" + indexText;
							}
							urlIndex = indexText.Split('|');
						}
						else if (!line.StartsWith("url_index.modify") && !line.StartsWith("url_index.headers"))
						{
							urlIndex = elements;
						}
						else if (line.StartsWith("url_index.modify"))
						{
							operations[operations.Count] = line;
						}
						else if (line.StartsWith("url_index.headers") && !line.Contains("{list|"))
						{
							foreach (string element in elements)
							{
								urlIndexHeaderText = urlIndexHeaderText + element + "|";
							}
							if (urlIndexHeaderText.ToLower().Contains("post_back"))
							{
								isUrlIndexPostBack = true;
								Match match = Regex.Match(urlIndexHeaderText, "method=POST_BACK\\s*(\\((?:post|get)\\,(?:post|get|multipart)\\))\\|", RegexOptions.IgnoreCase);
								if (match.Value != "" && match.Groups.Count > 0)
								{
									urlIndexMethodSequence = match.Groups[1].Value.Replace("(", "").Replace(")", "").Split(',');
								}
								else
								{
									urlIndexMethodSequence = new string[2] { "get", "post" };
								}
								urlIndexHeaderText = Regex.Replace(urlIndexHeaderText, "\\((?:post|get)\\,(?:post|get|multipart)\\)", "", RegexOptions.IgnoreCase);
								urlIndexHeaderText = urlIndexHeaderText.Replace("POST_BACK", urlIndexMethodSequence[0].ToUpper()).Replace("post_back", urlIndexMethodSequence[0].ToUpper());
							}
							if (lineNumber > autoXmlStartLine && lineNumber < autoXmlEndLine && line.Contains("method") && !line.ToLower().Contains("post_back"))
							{
								isUrlIndexPostBack = false;
							}
							urlIndexHeaders = urlIndexHeaderText.Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						}
					}
					if (line.StartsWith("url_preload"))
					{
						if (!line.StartsWith("url_preload.headers"))
						{
							urlIndexPreload = elements;
							isUrlIndexPreload = true;
						}
						else if (line.StartsWith("url_preload.headers"))
						{
							foreach (string element in elements)
							{
								preloadHeaderText = preloadHeaderText + element + "|";
							}
							urlPreloadHeaders = preloadHeaderText.Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						}
					}
					if (line.StartsWith("urldate.format"))
					{
						dateFormat = elements;
						string formatType = dateFormat[0];
						if (formatType == "weekdaynumber")
						{
							if (dateFormat.Length == 3)
							{
								int lastDay = int.Parse(dateFormat[2].Split('=')[0]);
								int today = (int)DateTime.Today.DayOfWeek + int.Parse(dateFormat[1]);
								if (today > 6)
								{
									today -= 7;
								}
								int dayCount = lastDay - today + 1;
								if (maxDays > dayCount)
								{
									maxDays = dayCount;
								}
								if (maxPages > maxDays)
								{
									maxPages = maxDays;
								}
							}
						}
						else if (formatType == "weekdayname" && dateFormat.Length == 9)
						{
							string lastDayName = dateFormat[8].Split('=')[0];
							int today = (int)DateTime.Today.DayOfWeek;
							if (today == 0)
							{
								today = 7;
							}
							string[] weekDays = new string[14];
							for (int i = 1; i < 8; i++)
							{
								weekDays[i - 1] = dateFormat[i];
							}
							for (int i = 1; i < 8; i++)
							{
								weekDays[i + 6] = dateFormat[i];
							}
							int dayCount = 0;
							string dayName = "";
							while (dayName != lastDayName)
							{
								dayName = weekDays[today - 1 + dayCount];
								dayCount++;
							}
							if (maxDays > dayCount)
							{
								maxDays = dayCount;
							}
							if (maxPages > maxDays)
							{
								maxPages = maxDays;
							}
						}
					}
					if (line.StartsWith("subpage.format"))
					{
						pageFormat = elements;
					}
					if (line.StartsWith("subpage.headers"))
					{
						SubPageHeaderList = elements;
					}
					if (line.StartsWith("url_index.headers") && line.Contains("{list|"))
					{
						urlIndexHeaderList = elements;
					}
					if (line.StartsWith("index_urlshow") && !line.StartsWith("index_urlshow_preload"))
					{
						hasIndexShowUrl = true;
						if (!line.StartsWith("index_urlshow.modify") && !line.StartsWith("index_urlshow.headers"))
						{
							showUrl = elements;
						}
						else if (line.StartsWith("index_urlshow.modify"))
						{
							operations[operations.Count] = line;
						}
						else if (line.StartsWith("index_urlshow.headers"))
						{
							foreach (string element in elements)
							{
								showUrlHeaderText = showUrlHeaderText + element + "|";
							}
							if (showUrlHeaderText.ToLower().Contains("post_back"))
							{
								showUrlPostBack = true;
								showUrlHeaderText = showUrlHeaderText.Replace("_BACK", "").Replace("_back", "");
							}
							showUrlHeaders = showUrlHeaderText.Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						}
					}
					if (line.StartsWith("index_urlshow_preload"))
					{
						if (!line.StartsWith("index_urlshow_preload.headers") && !line.StartsWith("index_urlshow_preload.modify"))
						{
							showUrlPreload = elements;
						}
						else if (line.StartsWith("index_urlshow_preload.modify"))
						{
							operations[operations.Count] = line;
						}
						else if (line.StartsWith("index_urlshow_preload.headers"))
						{
							foreach (string element in elements)
							{
								showPreloadHeaderText = showPreloadHeaderText + element + "|";
							}
							showUrlPreloadHeaders = showPreloadHeaderText.Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						}
					}
					if (line.StartsWith("index_urlsubdetail"))
					{
						if (!line.StartsWith("index_urlsubdetail.modify") && !line.StartsWith("index_urlsubdetail.headers"))
						{
							indexSubdetailUrl = elements;
						}
						else if (line.StartsWith("index_urlsubdetail.modify"))
						{
							operations[operations.Count] = line;
						}
						else if (line.StartsWith("index_urlsubdetail.headers"))
						{
							foreach (string element in elements)
							{
								subdetailHeaderText = subdetailHeaderText + element + "|";
							}
							if (subdetailHeaderText.ToLower().Contains("post_back"))
							{
								indexSubdetailUrlPostBack = true;
								subdetailHeaderText = subdetailHeaderText.Replace("_BACK", "").Replace("_back", "");
							}
							indexSubdetailUrlHeaders = subdetailHeaderText.Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						}
					}
					if (line.StartsWith("index_urlchannellogo"))
					{
						if (!line.StartsWith("index_urlchannellogo.modify"))
						{
							urlChannelLogo = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("index_date"))
					{
						if (!line.StartsWith("index_date.modify"))
						{
							indexDate = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("index_start"))
					{
						if (!line.StartsWith("index_start.modify"))
						{
							indexStart = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("index_stop"))
					{
						if (!line.StartsWith("index_stop.modify"))
						{
							indexStop = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("index_duration"))
					{
						if (!line.StartsWith("index_duration.modify"))
						{
							indexDuration = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("index_variable_element"))
					{
						if (!line.StartsWith("index_variable_element.modify"))
						{
							indexVariableElement = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					PropertyInfo[] globalProperties = indexGlobals.GetType().GetProperties();
					foreach (PropertyInfo globalProperty in globalProperties)
					{
						if (!line.StartsWith("global_" + globalProperty.Name))
						{
							continue;
						}
						if (!line.StartsWith("global_" + globalProperty.Name + ".modify"))
						{
							List<string> values = new List<string>();
							values.AddRange(elements);
							globalProperty.SetValue(indexGlobals, values, null);
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("sort_by"))
					{
						if (line.StartsWith("sort_by.scrub"))
						{
							if (sortBy == null)
							{
								sortBy = new Dictionary<int, string[]>();
								sortBy[0] = elements;
							}
							else
							{
								sortBy[sortBy.Count] = elements;
							}
						}
						if (line.StartsWith("sort_by.modify"))
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("index_showsplit"))
					{
						if (line.StartsWith("index_showsplit.scrub"))
						{
							if (indexShowSplit == null)
							{
								indexShowSplit = new Dictionary<int, string[]>();
								indexShowSplit[0] = elements;
							}
							else
							{
								indexShowSplit[indexShowSplit.Count] = elements;
							}
						}
						if (line.StartsWith("index_showsplit.modify"))
						{
							operations[operations.Count] = line;
							if (!line.Contains("scope="))
							{
								scopeNeeded = true;
							}
						}
					}
					if (line.StartsWith("index_site_channel"))
					{
						channelScrubCount++;
						if (line.StartsWith("index_site_channel.scrub"))
						{
							if (indexSiteChannel == null)
							{
								indexSiteChannel = new Dictionary<int, string[]>();
							}
							indexSiteChannel.Add(indexSiteChannel.Count, elements);
							if (elements[0].Contains("alloc="))
							{
								string allocs = elements[0].Split(new string[2] { "alloc=", ")" }, StringSplitOptions.RemoveEmptyEntries)[1];
								indexSiteChannelAllocs = allocs.Split(',');
							}
						}
						if (line.StartsWith("index_site_channel.modify"))
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("index_site_id"))
					{
						channelScrubCount++;
						if (line.StartsWith("index_site_id.scrub"))
						{
							if (indexSiteId == null)
							{
								indexSiteId = new Dictionary<int, string[]>();
							}
							indexSiteId.Add(indexSiteId.Count, elements);
							if (elements[0].Contains("alloc="))
							{
								string allocs = elements[0].Split(new string[2] { "alloc=", ")" }, StringSplitOptions.RemoveEmptyEntries)[1];
								indexSiteIdAllocs = allocs.Split(',');
							}
						}
						if (line.StartsWith("index_site_id.modify"))
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("start"))
					{
						noStartInIndex = true;
						if (!line.StartsWith("start.modify"))
						{
							startScrub = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("stop"))
					{
						noStopInIndex = true;
						if (!line.StartsWith("stop.modify"))
						{
							stopScrub = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("duration"))
					{
						if (!line.StartsWith("duration.modify"))
						{
							durationScrub = elements;
						}
						else
						{
							operations[operations.Count] = line;
						}
					}
					if (line.StartsWith("urlsubdetail") || line.StartsWith("detail_urlsubdetail"))
					{
						if (!line.StartsWith("urlsubdetail.modify") && !line.StartsWith("urlsubdetail.headers"))
						{
							subdetailUrl = elements;
						}
						else if (line.StartsWith("urlsubdetail.modify"))
						{
							operations[operations.Count] = line;
						}
						else if (line.StartsWith("urlsubdetail.headers"))
						{
							foreach (string element in elements)
							{
								subdetailHeaderText = subdetailHeaderText + element + "|";
							}
							if (subdetailHeaderText.ToLower().Contains("post_back"))
							{
								subdetailHeaderText = subdetailHeaderText.Replace("_BACK", "").Replace("_back", "");
							}
							subdetailUrlHeaders = subdetailHeaderText.Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						}
					}
					if (line.Contains("start.scrub") || line.Contains("start.modify"))
					{
						if (line.Contains("pattern"))
						{
							startPattern = ElementProcessor.ApplyOperation(line, "pattern=\"(.+?)\"", "", ElementProcessor.CaptureGroup.First, ElementProcessor.CaseMode.Capture, false, "|");
							if (line.Contains("debug"))
							{
								debugStartPattern = true;
							}
						}
					}
					if (line.Contains("stop.scrub") || line.Contains("stop.modify"))
					{
						if (line.Contains("pattern"))
						{
							stopPattern = ElementProcessor.ApplyOperation(line, "pattern=\"(.+?)\"", "", ElementProcessor.CaptureGroup.First, ElementProcessor.CaseMode.Capture, false, "|");
							if (line.Contains("debug"))
							{
								debugStopPattern = true;
							}
						}
					}
					if (line.Contains("episode.scrub") || line.Contains("episode.modify"))
					{
						if (line.Contains("pattern"))
						{
							string patternText = ElementProcessor.ApplyOperation(line, "pattern=((?:\".+?\")+)(?:\\s|\\))", "", ElementProcessor.CaptureGroup.First, ElementProcessor.CaseMode.Capture, false, "|").Trim('"');
							string[] patternSeparators = new string[2] { "\"\"", "\",\"" };
							episodePatterns = patternText.Split(patternSeparators, StringSplitOptions.RemoveEmptyEntries);
							if (line.Contains("debug"))
							{
								debugEpisodePattern = true;
							}
							if (line.Contains("format=") && episodePatternNumberFormat == null)
							{
								episodePatternNumberFormat = ElementProcessor.ApplyOperation(line, "format=(D\\d{0,1})", "", ElementProcessor.CaptureGroup.First, ElementProcessor.CaseMode.Capture, false, "|");
								if (episodePatternNumberFormat == null || (episodePatternNumberFormat != "D" && episodePatternNumberFormat != "D1" && episodePatternNumberFormat != "D2"))
								{
									episodePatternNumberFormat = "D";
								}
							}
						}
					}
					PropertyInfo[] indexProperties = Index.GetType().GetProperties();
					foreach (PropertyInfo indexProperty in indexProperties)
					{
						if (!line.StartsWith("index_" + indexProperty.Name + "."))
						{
							continue;
						}
						Dictionary<int, string[]> scrubs = (Dictionary<int, string[]>)indexProperty.GetValue(indexElements, null);
						if (line.StartsWith("index_" + indexProperty.Name + ".scrub"))
						{
							scrubs.Add(scrubs.Count, elements);
							indexProperty.SetValue(indexElements, scrubs, null);
							break;
						}
						if (line.StartsWith("index_" + indexProperty.Name + ".modify"))
						{
							bool modifyAllowed = true;
							object[] attributes = indexProperty.GetPublicCustomAttributes(false);
							foreach (object attribute in attributes)
							{
								if (attribute is DisableGenericIniModify)
								{
									modifyAllowed = false;
									break;
								}
							}
							if (!modifyAllowed)
							{
								break;
							}
							operations[operations.Count] = line;
							break;
						}
						if (!line.StartsWith("index_" + indexProperty.Name + ".format"))
						{
							break;
						}
						bool formatAllowed = true;
						object[] formatAttributes = indexProperty.GetPublicCustomAttributes(false);
						foreach (object attribute in formatAttributes)
						{
							if (attribute is DisableGenericIniModify)
							{
								formatAllowed = false;
								break;
							}
						}
						if (!formatAllowed)
						{
							break;
						}
						string pattern = "^index_" + indexProperty.Name + "\\.format\\s*\\{\\s*xmltv\\s*\\|\"([^\"\\\\]*(?:\\\\.[^\"\\\\]*)*)\"\\s*$";
						Match formatMatch = Regex.Match(line, pattern);
						if (!formatMatch.Success)
						{
							break;
						}
						indexFormat.GetType().GetProperty(indexProperty.Name).SetValue(indexFormat, formatMatch.Groups[1].Value, null);
						break;
					}
					PropertyInfo[] detailProperties = Detail.GetType().GetProperties();
					foreach (PropertyInfo detailProperty in detailProperties)
					{
						if (!line.StartsWith(detailProperty.Name + ".") && !line.StartsWith("detail_" + detailProperty.Name + "."))
						{
							continue;
						}
						Dictionary<int, string[]> scrubs = (Dictionary<int, string[]>)detailProperty.GetValue(detailElements, null);
						if (line.StartsWith(detailProperty.Name + ".scrub") || line.StartsWith("detail_" + detailProperty.Name + ".scrub"))
						{
							indexPageOnly = false;
							scrubs.Add(scrubs.Count, elements);
							detailProperty.SetValue(detailElements, scrubs, null);
							break;
						}
						if (line.StartsWith(detailProperty.Name + ".modify") || line.StartsWith("detail_" + detailProperty.Name + ".modify"))
						{
							bool modifyAllowed = true;
							object[] attributes = detailProperty.GetPublicCustomAttributes(false);
							foreach (object attribute in attributes)
							{
								if (attribute is DisableGenericIniModify)
								{
									modifyAllowed = false;
									break;
								}
							}
							if (!modifyAllowed)
							{
								break;
							}
							operations[operations.Count] = line.Replace("detail_" + detailProperty.Name + ".modify", detailProperty.Name + ".modify");
							break;
						}
						if (!line.StartsWith(detailProperty.Name + ".format") && !line.StartsWith("detail_" + detailProperty.Name + ".format"))
						{
							break;
						}
						bool formatAllowed = true;
						object[] formatAttributes = detailProperty.GetPublicCustomAttributes(false);
						foreach (object attribute in formatAttributes)
						{
							if (attribute is DisableGenericIniModify)
							{
								formatAllowed = false;
								break;
							}
						}
						if (!formatAllowed)
						{
							break;
						}
						string pattern = "^(?:detail_)?" + detailProperty.Name + "\\.format\\s*\\{\\s*xmltv\\s*\\|\"([^\"\\\\]*(?:\\\\.[^\"\\\\]*)*)\"\\s*$";
						Match formatMatch = Regex.Match(line, pattern);
						if (!formatMatch.Success)
						{
							break;
						}
						detailFormat.GetType().GetProperty(detailProperty.Name).SetValue(detailFormat, formatMatch.Groups[1].Value, null);
						break;
					}
					PropertyInfo[] subdetailProperties = Subdetail.GetType().GetProperties();
					foreach (PropertyInfo subdetailProperty in subdetailProperties)
					{
						if (!line.StartsWith("subdetail_" + subdetailProperty.Name + "."))
						{
							continue;
						}
						Dictionary<int, string[]> scrubs = (Dictionary<int, string[]>)subdetailProperty.GetValue(subdetailElements, null);
						if (line.StartsWith("subdetail_" + subdetailProperty.Name + ".scrub"))
						{
							indexPageOnly = false;
							scrubs.Add(scrubs.Count, elements);
							subdetailProperty.SetValue(subdetailElements, scrubs, null);
							break;
						}
						if (line.StartsWith("subdetail_" + subdetailProperty.Name + ".modify"))
						{
							bool modifyAllowed = true;
							object[] attributes = subdetailProperty.GetPublicCustomAttributes(false);
							foreach (object attribute in attributes)
							{
								if (attribute is DisableGenericIniModify)
								{
									modifyAllowed = false;
									break;
								}
							}
							if (!modifyAllowed)
							{
								break;
							}
							operations[operations.Count] = line;
							break;
						}
						if (!line.StartsWith("subdetail_" + subdetailProperty.Name + ".format"))
						{
							break;
						}
						bool formatAllowed = true;
						object[] formatAttributes = subdetailProperty.GetPublicCustomAttributes(false);
						foreach (object attribute in formatAttributes)
						{
							if (attribute is DisableGenericIniModify)
							{
								formatAllowed = false;
								break;
							}
						}
						if (!formatAllowed)
						{
							break;
						}
						string pattern = "^subdetail_" + subdetailProperty.Name + "\\.format\\s*\\{\\s*xmltv\\s*\\|\"([^\"\\\\]*(?:\\\\.[^\"\\\\]*)*)\"\\s*$";
						Match formatMatch = Regex.Match(line, pattern);
						if (!formatMatch.Success)
						{
							break;
						}
						subdetailFormat.GetType().GetProperty(subdetailProperty.Name).SetValue(subdetailFormat, formatMatch.Groups[1].Value, null);
						break;
					}
					if (line.StartsWith("loop"))
					{
						operations[operations.Count] = line;
						hasLoop = true;
					}
					else if (line.StartsWith("end_loop"))
					{
						operations[operations.Count] = line;
					}
					else if (line.StartsWith("if"))
					{
						operations[operations.Count] = line;
						hasIf = true;
					}
					else if (line.StartsWith("else"))
					{
						line = line.Replace("else(", "else (");
						if (line == "else")
						{
							line += " {";
						}
						if (line.StartsWith("else ("))
						{
							line = line.Replace("else (", "else {(");
						}
						operations[operations.Count] = line;
					}
					else if (line.StartsWith("end_if"))
					{
						operations[operations.Count] = line;
					}
					else if (line.StartsWith("scope"))
					{
						operations[operations.Count] = line;
						scopeNeeded = true;
					}
					else if (line.StartsWith("end_scope"))
					{
						operations[operations.Count] = line;
					}
				}
			}
			catch (InvalidSyntaxException syntaxException)
			{
				syntaxException.File = path;
				syntaxException.Line = lineNumber;
				throw;
			}
		}
		Log.LogLine(Log.Lvl.FORCE, "");
		Log.LogLine(Log.Lvl.INFO, $"found: {path} -- Revision {Header.Revision.NumberString}", include_program_name: true);

		if (Decryption_Errors.Count != 0)
		{
			Log.LogLine(Log.Lvl.INFO, string.Format(Decryption_Errors[0]), include_program_name: true);
			if (Decryption_Errors.Count > 2 && Decryption_Errors[1] == "error")
			{
				Log.LogLine(Log.Lvl.WARN, "Unable to decrypt!!");
				Log.LogLine(Log.Lvl.INFO, "\nUnable to decrypt!! \nSee " + Grabber.configFolder + ".LorveTro++.log.txt for details", Log.OutputType.Console);
			}
			for (int i = 0; i < Decryption_Errors.Count; i++)
			{
				if (i > 1 && Decryption_Errors[1] == "error")
				{
					Log.LogLine(Log.Lvl.FATALERROR, Decryption_Errors[i]);
				}
				else if (i > 1 && Decryption_Errors[1] == "warning")
				{
					Log.LogLine(Log.Lvl.WARN, Decryption_Errors[i]);
				}
			}
		}
		ConsoleVersion consoleVersion = (ConsoleVersion)Assembly.GetExecutingAssembly().GetName().Version;
		if ((ConsoleVersion)Header.MinSw > consoleVersion)
		{
			Log.LogLine(Log.Lvl.WARN, $"Incompatible version of {path}", include_program_name: true);
			Log.LogLine(Log.Lvl.WARN, $"SW {consoleVersion} should be >= SiteIni {Header.MinSw}: ", include_program_name: true);
			Log.LogLine(Log.Lvl.WARN, $"Upgrade your LorveTro+Plus version to {Header.MinSw} or higher!! @http://www.epgtool.example/download", include_program_name: true);
			Utils.Wait(5.0);
		}
		if ((ConsoleVersion)Header.MinSw < (ConsoleVersion)"2.1.7.1")
		{
			formatTimespanNew = false;
		}

		CalculateTimeOffsets();

		if (noStopInIndex || durationScrub != null)
		{
			if (showUrl != null)
			{
				hasDetailStop = true;
			}
		}
		if (noStartInIndex && hasIndexShowUrl)
		{
			timesFromDetail = true;
			hasDetailStop = false;
		}
		if (scopeNeeded)
		{
			ApplyScopeRanges(operations, path);
		}
		if (hasLoop || hasIf)
		{
			Utils.CalcEndIndex(operations, path);
		}
		ValidateScopeSettings("scope", "siteini", operations, path);
		operations = ConvertClearOperations(operations);
		operations = RemoveEndMarkers(operations);
		if (PageFormat != null && SubPageHeaderList == null)
		{
			SubPageHeaderList = new string[2] { "list", "" };
		}
		if (channelScrubCount >= 2)
		{
			Log.LogLine(Log.Lvl.WARN, "", include_program_name: true);
			Log.LogLine(Log.Lvl.WARN, "!! SiteIni " + fileName + " in channelfile creation mode !!!", include_program_name: true);
			Log.LogLine(Log.Lvl.WARN, "", include_program_name: true);
		}
		if (hasDebugArguments)
		{
			Log.LogLine(Log.Lvl.WARN, "", include_program_name: true);
			Log.LogLine(Log.Lvl.WARN, "!! SiteIni " + fileName + " contains active debug arguments !!!", include_program_name: true);
			Log.LogLine(Log.Lvl.WARN, "!! Expect slower processing!!", include_program_name: true);
			Log.LogLine(Log.Lvl.WARN, "", include_program_name: true);
		}
	}

	private void CalculateTimeOffsets()
	{
		List<DateTime> cutoverWindows = Zone.GetCutoverWindows(Zone.Now, Zone.Now.Add(TimeSpan.FromDays(365.0)));
		TimeSpan utcOffset = Zone.GetUtcOffset(Zone.Now);
		TimeSpan offset = Zone.GetOffset(Zone.Now);
		Dst = Zone.IsDst(Zone.Now);
		if (cutoverWindows.Count != 0)
		{
			if (Dst)
			{
				DstAddition = offset - utcOffset;
			}
			else
			{
				DstAddition = Zone.GetOffsets(cutoverWindows[0].AddDays(1.0)).DstOffset;
			}
		}
		else
		{
			DstAddition = TimeSpan.Zero;
		}
		TimeOffsetUtc = offset.ToString("hhmm");
		if (offset < TimeSpan.Zero)
		{
			TimeOffsetUtc = " -" + TimeOffsetUtc;
		}
		else
		{
			TimeOffsetUtc = " +" + TimeOffsetUtc;
		}
		TimeOffsetStd = utcOffset.ToString("hhmm");
		if (utcOffset < TimeSpan.Zero)
		{
			TimeOffsetStd = " -" + TimeOffsetStd;
		}
		else
		{
			TimeOffsetStd = " +" + TimeOffsetStd;
		}
		if (cutoverWindows.Count > 0)
		{
			TimeOffsetDst = (utcOffset + DstAddition).ToString("hhmm");
			if (utcOffset + DstAddition < TimeSpan.Zero)
			{
				TimeOffsetDst = " -" + TimeOffsetDst;
			}
			else
			{
				TimeOffsetDst = " +" + TimeOffsetDst;
			}
		}
		else
		{
			TimeOffsetDst = TimeOffsetStd;
		}
		offsetToUtc = offset.Negate();
		siteOffset = offset;
		DateTimeOffset now = DateTimeOffset.UtcNow;
		TimeZoneInfo info = TimeZoneInfo.Local;
		localOffset = info.GetUtcOffset(now);
	}

	public Dictionary<int, string> ConvertClearOperations(Dictionary<int, string> operationList)
	{
		for (int i = 0; i < operationList.Keys.Count; i++)
		{
			string operation = operationList[i];
			if (operation.Contains("{clear"))
			{
				operation = operation.Replace("{clear", "{remove");
				operation = ((!operation.Contains('(')) ? (operation + "(type=element)|0") : (operation.Insert(operation.LastIndexOf(")"), " type=element") + "|0"));
				operationList[i] = operation;
			}
		}
		return operationList;
	}

	public static void ValidateScopeSettings(string kind, string iniType, Dictionary<int, string> operationList, string file)
	{
		if (kind == "scope")
		{
			for (int i = 0; i < operationList.Keys.Count; i++)
			{
				bool invalid = false;
				string operation = operationList[i];
				if (!operation.Contains("scope="))
				{
					continue;
				}
				string spaced = operation.Replace(")", " )");
				int scopePos = spaced.IndexOf("scope=");
				string scopeSetting = spaced.Substring(scopePos, spaced.IndexOf(" ", scopePos) - scopePos);
				string scope = scopeSetting.Split('=')[1].Split(',')[0];
				if (iniType == "siteini" & (scope != "urlindex") & (scope != "datelogo") & (scope != "splitindex") & (scope != "indexshowdetails") & (scope != "showdetails") & (scope != "showsubdetails") & (scope != "channellist") & (scope != "postback"))
				{
					invalid = true;
				}
				if (iniType == "mdbini" & (scope != "primarysearch") & (scope != "match") & (scope != "getelements"))
				{
					invalid = true;
				}
				if (invalid)
				{
					Log.LogLine(Log.Lvl.WARN, "WARNING : invalid scope setting -- " + scope + " -- detected in :", include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "\t" + file, include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "\t" + operation + "}", include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "this scope setting will be ignored!", include_program_name: true);
				}
			}
		}
	}

	public static void ApplyScopeRanges(Dictionary<int, string> operationList, string file)
	{
		int remaining = 0;
		string scope = "";
		string splitScope = "";
		for (int i = 0; i < operationList.Keys.Count; i++)
		{
			bool isTemp = false;
			string line = operationList[i];
			string elementName = Regex.Match(line, "(.+?)\\.modify").Groups[1].Value;
			string tempScope = Regex.Match(operationList[i], "//\\s(.+?)\\z").Groups[1].Value;
			if (elementName != "" && elementName.Contains("temp") && tempScope != "")
			{
				isTemp = true;
				line = operationList[i].Replace(" // " + tempScope, "");
			}
			bool isShowSplit = false;
			if (line.StartsWith("scope.range"))
			{
				if (!int.TryParse(line.Split('|')[1], out remaining) && line.Split('|')[1] == "end")
				{
					int j = i + 1;
					while (j < operationList.Count)
					{
						string next = operationList[j];
						if (next.StartsWith("end_scope"))
						{
							break;
						}
						if (next.StartsWith("scope.range"))
						{
							Log.LogLine(Log.Lvl.WARN, $"previous scope.range was not closed with end_scope ({next})!!", include_program_name: true);
							break;
						}
						if (next.StartsWith("end_loop"))
						{
							j++;
						}
						else if (next.StartsWith("end_if"))
						{
							j++;
						}
						else
						{
							remaining++;
							j++;
						}
					}
					if (j >= operationList.Count)
					{
						Log.LogLine(Log.Lvl.WARN, "scope.range without end_scope!!", include_program_name: true);
						Log.LogLine(Log.Lvl.WARN, "\tscope not applied for: " + line, include_program_name: true);
					}
				}
				try
				{
					scope = line.Split('{')[1].Split('(', ')')[1];
				}
				catch
				{
					scope = "";
				}
				if (scope != "")
				{
					scope = "scope=" + scope;
				}
			}
			else if (line.StartsWith("index_showsplit") && !line.Contains("scope="))
			{
				if (1 > remaining)
				{
					remaining = 1;
				}
				isShowSplit = true;
				splitScope = "scope=splitindex";
			}
			if (remaining <= 0 || !((line.Contains(".modify") || line.StartsWith("loop") || line.StartsWith("if") || line.StartsWith("else")) | isShowSplit))
			{
				continue;
			}
			if (line.Contains("scope="))
			{
				string existing = line.Replace(")", " )");
				int scopePos = existing.IndexOf("scope=");
				existing = existing.Substring(scopePos, existing.IndexOf(" ", scopePos) - scopePos);
				if (existing != scope)
				{
					operationList[i] = line.Replace(existing, scope);
					Log.LogLine(Log.Lvl.WARN, "conflicting scope setting detected in :", include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "\t" + file, include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "\t" + line + "}", include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "replaced by " + scope, include_program_name: true);
				}
			}
			else
			{
				int openPos = line.IndexOf("(");
				int pipePos = line.IndexOf("|");
				if (openPos != -1 && (pipePos > openPos || pipePos == -1))
				{
					int debugPos = line.IndexOf("debug");
					if (debugPos > openPos)
					{
						int debugLength = 5;
						if (line.Contains("debug."))
						{
							debugLength = line.Substring(debugPos).Split(new string[2] { " ", ")" }, StringSplitOptions.None)[0].Length;
						}
						openPos = debugPos + debugLength;
						line = line.Insert(openPos, " ");
					}
					if (isShowSplit)
					{
						operationList[i] = line.Insert(openPos + 1, splitScope + " ");
					}
					else if (isTemp)
					{
						if (tempScope != "")
						{
							if (tempScope != "none")
							{
								operationList[i] = line.Insert(openPos + 1, scope + "," + tempScope + " ");
							}
							else
							{
								operationList[i] = line.Insert(openPos + 1, scope + " ");
							}
						}
					}
					else
					{
						operationList[i] = line.Insert(openPos + 1, scope + " ");
					}
				}
				else
				{
					if (pipePos == -1)
					{
						pipePos = line.Length;
					}
					if (isShowSplit)
					{
						operationList[i] = line.Insert(pipePos, "(" + splitScope + ")");
					}
					else if (isTemp)
					{
						if (tempScope != "")
						{
							if (tempScope != "none")
							{
								operationList[i] = line.Insert(pipePos, "(" + scope + "," + tempScope + " )");
							}
							else
							{
								operationList[i] = line.Insert(pipePos, "(" + scope + ")");
							}
						}
					}
					else
					{
						operationList[i] = line.Insert(pipePos, "(" + scope + " )");
					}
				}
			}
			operationList[i] = operationList[i].Replace(" )|", ")|");
			remaining--;
		}
	}

	public static void CloseBlockStatements(Dictionary<int, string> operationList, string file)
	{
		Dictionary<string, string> blocks = new Dictionary<string, string>
		{
			{ "loop", "end_loop" },
			{ "if", "end_if" }
		};
		foreach (KeyValuePair<string, string> block in blocks)
		{
			int count = 0;
			int endStatement = 0;
			string current;
			string ifTarget = "";
			string loopTarget = "";
			for (int i = 0; i < operationList.Keys.Count; i++)
			{
				string line = operationList[i];
				if (line.StartsWith(block.Key))
				{
					if (block.Key == "loop")
					{
						loopTarget = "loop=" + i + " ";
						operationList[i] = Utils.Target(operationList[i], loopTarget);
					}
					if (block.Key == "if")
					{
						ifTarget = "if=" + i + " ";
						operationList[i] = Utils.Target(operationList[i], ifTarget);
					}
					if (!int.TryParse(line.Split('|')[1], out count))
					{
						endStatement = i;
						if (line.Split('|')[1] == "end")
						{
							int k = i + 1;
							do
							{
								current = operationList[k];
								if (block.Key == "loop")
								{
									if (current.Contains(".modify") || current.StartsWith("else") || current.StartsWith("if"))
									{
										operationList[k] = Utils.Target(operationList[k], loopTarget);
										count++;
									}
								}
								if (block.Key == "if" && (current.Contains(".modify") || current.StartsWith("loop") || current.StartsWith("else ")))
								{
									operationList[k] = Utils.Target(operationList[k], ifTarget);
									count++;
								}
								k++;
							}
							while (!current.StartsWith(block.Value) && k < operationList.Keys.Count);
							if (!current.StartsWith(block.Value) && k == operationList.Keys.Count)
							{
								Log.LogLine(Log.Lvl.WARN, "ERROR! " + block.Key + " without " + block.Value + " found in :", include_program_name: true);
								Log.LogLine(Log.Lvl.WARN, "\t" + file, include_program_name: true);
								Log.LogLine(Log.Lvl.WARN, "\t" + block.Key + " statement disabled!!", include_program_name: true);
								count = 0;
							}
						}
					}
					else
					{
						int k = i + 1;
						do
						{
							current = operationList[k];
							if (block.Key == "loop")
							{
								if (current.Contains(".modify") || current.StartsWith("else") || current.StartsWith("if"))
								{
									operationList[k] = Utils.Target(operationList[k], loopTarget);
									count++;
								}
							}
							if (block.Key == "if" && (current.Contains(".modify") || current.StartsWith("loop") || current.StartsWith("else ")))
							{
								operationList[k] = Utils.Target(operationList[k], ifTarget);
								count++;
							}
							k++;
						}
						while (k < i + count);
					}
				}
				if (endStatement > 0)
				{
					operationList[endStatement] = operationList[endStatement].Replace("|end", "|" + count);
					endStatement = 0;
				}
			}
		}
	}

	public static Dictionary<int, string> RemoveEndMarkers(Dictionary<int, string> operationList)
	{
		Dictionary<int, string> source = operationList;
		operationList = new Dictionary<int, string>();
		int index = 0;
		foreach (string value in source.Values)
		{
			if (!value.StartsWith("end_") && !value.StartsWith("scope.range"))
			{
				operationList.Add(index, value);
				index++;
			}
		}
		return operationList;
	}

	private CookieCollection LoadCookies(string cookieFile, string site)
	{
		CookieCollection cookieCollection = new CookieCollection();
		bool rewrite = false;
		char[] separator = new char[2] { '\t', ' ' };
		string fileContent = File.ReadAllText(cookieFile, Encoding.GetEncoding("UTF-8"));
		Log.LogLine(Log.Lvl.FORCE, "Reading cookie file: " + cookieFile, include_program_name: true);
		using (StringReader reader = new StringReader(fileContent))
		{
			using StringWriter writer = new StringWriter();
			writer.WriteLine("#  Cookies for domains related to " + site);
			writer.WriteLine("#  Updated by WG++ " + DateTime.Now.ToShortDateString());
			writer.WriteLine();
			while (true)
			{
				string line = reader.ReadLine();
				if (line == null)
				{
					break;
				}
				if (line.StartsWith("#") || !(line != ""))
				{
					continue;
				}
				Cookie cookie = new Cookie();
				bool domainMatches = false;
				string[] fields = line.Split(separator);
				if (fields.Length > 7 || fields.Length < 6)
				{
					Log.LogLine(Log.Lvl.WARN, "Parsing irregular cookie :", include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, line, include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "Does not contain the standaard 7 values, will ignore this cookie!", include_program_name: true);
					continue;
				}
				string domain = fields[0].Trim();
				if (domain.Contains(siteUrl))
				{
					domainMatches = true;
				}
				else if (cookieDomains != null)
				{
					foreach (string cookieDomain in cookieDomains)
					{
						if (cookieDomain == "*" || domain.Contains(cookieDomain))
						{
							domainMatches = true;
							break;
						}
					}
				}
				if (!domainMatches)
				{
					rewrite = true;
					continue;
				}
				string includeSubdomains = fields[1].Trim();
				string path = fields[2].Trim();
				string secure = fields[3].Trim();
				string expires;
				string name;
				string value;
				if (6 == fields.Length)
				{
					expires = "0";
					name = fields[4].Trim();
					value = fields[5].Trim();
				}
				else
				{
					expires = fields[4].Trim();
					name = fields[5].Trim();
					value = fields[6].Trim();
				}
				cookie.Domain = domain;
				cookie.Path = path;
				if (secure == "TRUE")
				{
					cookie.Secure = true;
				}
				else if (secure == "FALSE")
				{
					cookie.Secure = false;
				}
				else
				{
					Log.LogLine(Log.Lvl.WARN, "Irregular value (Secure) " + secure + " in cookie:", include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, line, include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "Value should be TRUE or FALSE, defaulting to FALSE", include_program_name: true);
					cookie.Secure = false;
				}
				if (!long.TryParse(expires.Split('.')[0], out var expirySeconds))
				{
					Log.LogLine(Log.Lvl.WARN, "Irregular value (Expires) " + expires + " in cookie:", include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, line, include_program_name: true);
					Log.LogLine(Log.Lvl.WARN, "Value should be a number, defaulting to " + (DateTime.Now.AddDays(1.0).Ticks - 621356004000000000L) / 10000000, include_program_name: true);
				}
				if (expirySeconds > 253402300799L)
				{
					expirySeconds = 253402300799L;
				}
				DateTime expiryDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
				expiryDate = expiryDate.AddSeconds(expirySeconds);
				DateTime siteNow = DateTime.Now.Add(-offsetToUtc);
				if (expires != "0" && expiryDate < siteNow)
				{
					expiryDate = DateTime.Now.Add(TimeSpan.FromDays(1.0));
					Log.LogLine(Log.Lvl.WARN, "Cookie expired for " + siteUrl, include_program_name: true);
					Log.LogLine(Log.Lvl.FORCE, "The program will attempt to correct this.", include_program_name: true);
					Log.LogLine(Log.Lvl.FORCE, "In case of remaining problems, refresh the cookiefile " + loadCookie, include_program_name: true);
					expires = ((expiryDate.Add(TimeSpan.FromDays(6.0)).Ticks - 621356004000000000L) / 10000000).ToString();
					rewrite = true;
				}
				if (expires != "0")
				{
					cookie.Expires = expiryDate;
				}
				cookie.Name = name;
				cookie.Value = value;
				cookieCollection.Add(cookie);
				writer.WriteLine(domain + "\t" + includeSubdomains + "\t" + path + "\t" + secure + "\t" + expires + "\t" + name + "\t" + value);
			}
			if (rewrite)
			{
				string contents = writer.ToString();
				File.Copy(cookieFile, cookieFile + ".old", overwrite: true);
				File.WriteAllText(cookieFile, contents);
			}
		}
		return cookieCollection;
	}

	private string AddStatus(Exception ex, string element)
	{
		if (status == null)
		{
			status = "element " + element + ": " + ex;
		}
		else
		{
			status = status + "\nelement " + element + ": " + ex;
		}
		return status;
	}

	public static void FindRegexMatch(string text, string pattern, int matchNumber, out int matchCount, out int matchIndex, out int lineNumber, out string value)
	{
		char newLine = '\n';
		if (!text.Contains("\r\n", StringComparison.CurrentCulture) || !text.Contains('\n', StringComparison.CurrentCulture))
		{
			if (text.IndexOf("\r") != -1)
			{
				newLine = '\r';
			}
		}
		matchIndex = 0;
		lineNumber = 0;
		value = "";
		MatchCollection matchCollection = Regex.Matches(text, pattern);
		matchCount = matchCollection.Count;
		if (matchCollection.Count > matchNumber)
		{
			if (matchCollection[matchNumber].Groups.Count > 1)
			{
				value = matchCollection[matchNumber].Groups[1].Value;
				matchIndex = matchCollection[matchNumber].Groups[1].Index;
			}
			else
			{
				value = matchCollection[matchNumber].Groups[0].Value;
				matchIndex = matchCollection[matchNumber].Groups[0].Index;
			}
		}
		for (int i = 0; i <= matchIndex - 1; i++)
		{
			if (text[i] == newLine)
			{
				lineNumber++;
			}
		}
	}

	public bool IsAllowedByRobots(string url, GlobalSettings settings)
	{
		string robots;
		Dictionary<int, string[]> headers = new Dictionary<int, string[]>();
		headers[0] = null;
		url = url.Split(new string[1] { "|" }, StringSplitOptions.RemoveEmptyEntries)[0];
		string separator = Path.DirectorySeparatorChar.ToString();
		string robotsFolder = Grabber.configFolder + "robots";
		if (!Directory.Exists(robotsFolder))
		{
			Directory.CreateDirectory(robotsFolder);
		}
		string[] urlParts = url.Split(new string[1] { "//" }, StringSplitOptions.RemoveEmptyEntries);
		if (urlParts.Length > 2)
		{
			url = "";
			for (int i = 0; i < urlParts.Length; i++)
			{
				if (i != 0)
				{
					url = url + urlParts[i] + "/";
				}
				else
				{
					url = url + urlParts[i] + "//";
				}
			}
		}
		url = url.Replace("//", "$$");
		if (!url.EndsWith("/"))
		{
			url += "/";
		}
		string host = url.Substring(0, url.IndexOf("/")).Replace("$$", "//");
		string robotsFile = robotsFolder + separator + host.Substring(host.IndexOf("//") + 2, host.Length - (host.IndexOf("//") + 2)) + ".robots";
		bool cached = false;
		if (File.Exists(robotsFile))
		{
			cached = true;
		}
		if (cached)
		{
			DateTime creationTime = File.GetCreationTime(robotsFile);
			if (DateTime.Now - creationTime > TimeSpan.FromDays(30.0))
			{
				File.Delete(robotsFile);
				cached = false;
			}
		}
		bool readable = true;
		if (!cached)
		{
			PageDownloader downloader = new PageDownloader(new SiteGrabber("robots")
			{
				ChannelCookieJar = new CookieContainer()
			});
			Task<string> download = downloader.DownloadPageAsync(new string[1] { host + "/robots.txt" }, "robots", this, headers, "", true);
			download.Wait();
			robots = download.Result;
			if ((robots == "" || !robots.ToLower().Contains("disallow:")) && !robots.ToLower().Contains("error"))
			{
				robots = "# No data!\n# Dummy robots-data created by LorveTro+Plus:\n\nUser-agent: *\nDisallow:";
			}
			else if (robots.ToLower().Contains("error"))
			{
				string errorText = robots;
				robots = "# No data!\n# " + errorText + "\n# Dummy robots-data created by LorveTro+Plus:\n\nUser-agent: *\nDisallow:";
			}
			try
			{
				using StreamWriter streamWriter = new StreamWriter(robotsFile, append: true, Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback("(?)"), new DecoderReplacementFallback("(error)")));
				streamWriter.WriteLine(robots);
			}
			catch (Exception ex)
			{
				Log.LogLine(Log.Lvl.FORCE, "error writing robots file " + robotsFile, include_program_name: true);
				Log.LogLine(Log.Lvl.FORCE, ex.Message, include_program_name: true);
				readable = false;
			}
		}
		bool result = true;
		if (readable)
		{
			Encoding encoding = Encoding.GetEncoding("utf-8");
			string[] robotsLines = File.ReadAllLines(robotsFile, encoding);
			robots = "";
			foreach (string robotsLine in robotsLines)
			{
				if (!robotsLine.StartsWith("#") & (robotsLine != ""))
				{
					robots = robots + robotsLine + "\n";
				}
			}
			robots = robots.ToLower();
			string[] agentSections = robots.Split(new string[1] { "user-agent" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string agentSection in agentSections)
			{
				if (agentSection.StartsWith("#"))
				{
					continue;
				}
				string agent = agentSection.Split('\n')[0].Replace(":", "").Trim();
				if (!(agent == "*") && !(agent == settings.UserAgent) && !(agent == "lorvetro+plus") && !(agent == "lorvetroplus"))
				{
					continue;
				}
				string[] rules = agentSection.Split(new string[2] { "disallow", "\n" }, StringSplitOptions.RemoveEmptyEntries);
				for (int k = 1; k < rules.Length; k++)
				{
					if (!rules[k].TrimStart().StartsWith(":"))
					{
						continue;
					}
					string disallowed = rules[k].Split('#')[0].Replace(":", "").Trim();
					if (disallowed.EndsWith("*"))
					{
						disallowed = disallowed.Substring(0, disallowed.Length - 1);
					}
					string[] wildcardParts = disallowed.Split('*');
					if (wildcardParts.Length == 1 && disallowed != "")
					{
						if (disallowed == "/" || url.Replace("$$", "//").Replace(host, "").StartsWith(disallowed))
						{
							result = false;
						}
					}
					else if (wildcardParts.Length == 2 && disallowed != "" && url.Replace(host, "").StartsWith(wildcardParts[0]) && url.Replace(host, "").Contains(wildcardParts[1]))
					{
						result = false;
					}
				}
			}
		}
		return result;
	}

	public void ParseSubPageFormat(ElementProcessor processor)
	{
		int count = 1;
		subPageNumberFormat = "F0";
		SubPageFormatType = pageFormat[0].Trim();
		if (!SubPageFormatType.StartsWith("list"))
		{
			if (SubPageFormatType.Contains("number"))
			{
				SubPageFormatType = "number";
				string arguments = pageFormat[0].Replace("number(", "").Replace(")", "");
				if (pageFormat[0].Contains("format="))
				{
					subPageNumberFormat = arguments.Split(new string[2] { "format=", " " }, StringSplitOptions.None)[1];
				}
			}
			else if (SubPageFormatType.Contains("letter"))
			{
				SubPageFormatType = "letter";
			}
			subPagePrefix = pageFormat[1];
			subPageStartValue = pageFormat[2];
			SubPageStopString = pageFormat[3];
			SubPageStopString = SubPageStopString.Replace("\\n", "\n");
			SubPageStopString = SubPageStopString.Replace("\\t", "\t");
			SubPageStopString = SubPageStopString.Replace("\\r", "\r");
			SubPageStopString = SubPageStopString.Replace("\\b", "\b");
			SubPageList = new string[1] { pageFormat[2] };
			return;
		}
		SubPageFormatType = "list";
		int step = 0;
		if (pageFormat[0].Contains("step=") && pageFormat[0].Contains("count="))
		{
			string arguments = pageFormat[0].Replace("list(", "").Replace(")", "");
			if (pageFormat[0].Contains("format="))
			{
				subPageNumberFormat = arguments.Split(new string[2] { "format=", " " }, StringSplitOptions.None)[1];
			}
			arguments = arguments.Replace("format=" + subPageNumberFormat, "").Trim();
			if (pageFormat[0].Contains("step="))
			{
				string stepText = arguments.Split(new string[2] { "step=", " " }, StringSplitOptions.None)[1];
				arguments = arguments.Replace("step=" + stepText, "").Trim();
				if (stepText.Contains("'"))
				{
					if (!subPageComposerUsed)
					{
						subPageComposerUsed = UsesTempElements(stepText);
					}
					if (subPageComposerUsed && processor != null)
					{
						stepText = processor.ResolveTemplate(stepText, false);
					}
				}
				if (!int.TryParse(stepText, out step))
				{
					step = 0;
					if (!stepText.Contains('\''))
					{
						Log.LogLine(Log.Lvl.FORCE, "subpage string composer for 'step':", include_program_name: true);
						Log.LogLine(Log.Lvl.FORCE, "WARNING : cannot parse " + stepText + " to an integer value", include_program_name: true);
					}
				}
			}
			if (pageFormat[0].Contains("count="))
			{
				string countText = arguments.Split(new string[2] { "count=", " " }, StringSplitOptions.None)[1];
				if (countText.Contains("'"))
				{
					if (!subPageComposerUsed)
					{
						subPageComposerUsed = UsesTempElements(countText);
					}
					if (subPageComposerUsed && processor != null)
					{
						countText = processor.ResolveTemplate(countText, false);
					}
				}
				if (!int.TryParse(countText, out count))
				{
					count = 1;
					if (!countText.Contains("'"))
					{
						Log.LogLine(Log.Lvl.FORCE, "subpage string composer for 'count':", include_program_name: true);
						Log.LogLine(Log.Lvl.FORCE, "WARNING : cannot parse " + countText + " to an integer value", include_program_name: true);
					}
				}
			}
			SubPageList = new string[count];
			string startText = pageFormat[1];
			if (startText.Contains("'"))
			{
				if (!subPageComposerUsed)
				{
					subPageComposerUsed = UsesTempElements(pageFormat[1]);
				}
				if (subPageComposerUsed && processor != null)
				{
					startText = processor.ResolveTemplate(pageFormat[1], false);
				}
			}
			if (!long.TryParse(startText, out var startValue))
			{
				startValue = 0L;
				if (!startText.Contains("'"))
				{
					Log.LogLine(Log.Lvl.FORCE, "subpage string composer for 'startvalue':", include_program_name: true);
					Log.LogLine(Log.Lvl.FORCE, "WARNING : cannot parse " + startText + " to an integer value", include_program_name: true);
				}
			}
			for (int i = 0; i < count; i++)
			{
				SubPageList[i] = (startValue + i * step).ToString(subPageNumberFormat);
			}
		}
		else
		{
			count = pageFormat.Length - 1;
			SubPageList = new string[count];
			for (int j = 1; j < pageFormat.Length; j++)
			{
				if (pageFormat[j].Contains('\''))
				{
					if (!subPageComposerUsed)
					{
						subPageComposerUsed = UsesTempElements(pageFormat[j]);
					}
					if (processor != null)
					{
						SubPageList[j - 1] = processor.ResolveTemplate(pageFormat[j], false);
						if (SubPageList[j - 1].Contains('|'))
						{
							SubPageList = SubPageList[j - 1].Split('|');
							count = SubPageList.Length;
							pageFormat = new string[count + 1];
							pageFormat[0] = SubPageFormatType;
							for (int k = 0; k < count; k++)
							{
								pageFormat[k + 1] = SubPageList[k];
							}
						}
					}
				}
				else
				{
					SubPageList[j - 1] = pageFormat[j];
				}
			}
		}
	}

	private bool UsesTempElements(string text)
	{
		PropertyInfo[] properties = typeof(ProgramInfo2).GetProperties();
		foreach (PropertyInfo property in properties)
		{
			foreach (Attribute attribute in property.GetPublicCustomAttributes(false).Cast<Attribute>())
			{
				if (attribute is TempElement)
				{
					if (!text.Contains("'index_" + property.Name + "'"))
					{
						break;
					}
					return true;
				}
			}
		}
		bool found = false;
		if (text.Contains("'index_variable_element'"))
		{
			found = true;
		}
		if (!found)
		{
			PropertyInfo[] globalProperties = typeof(ExtraStringInfo).GetProperties();
			foreach (PropertyInfo globalProperty in globalProperties)
			{
				if (text.Contains("'global_" + globalProperty.Name + "'"))
				{
					found = true;
					break;
				}
			}
		}
		return found;
	}

	public string BuildUrl(string urlType, SiteGrabber grabber, int day, int page, bool parseSubPages, ElementProcessor processor)
	{
		string url = "";
		string urlDate = "";
		if (grabber.ScrubStrings.UrlIndex != null)
		{
			if (dateFormat == null)
			{
				dateFormat = new string[2] { "daycounter", "0" };
			}
			if (!dateFormatTypeListSwitch || day == 0)
			{
				dateFormatType = dateFormat[0].Split('(')[0].Trim();
				dateString = dateFormat[1];
				if (dateFormatType == "datenumber")
				{
					dateNumberOffset = TimeSpan.FromHours(0.0);
					dateNumberType = dateFormat[1].ToLower();
					if (dateFormat.Length == 3)
					{
						if (dateFormat[2].Contains(":"))
						{
							if (!TimeSpan.TryParse(dateFormat[2], out dateNumberOffset))
							{
								dateNumberOffset = TimeSpan.FromHours(0.0);
							}
						}
						else
						{
							if (!double.TryParse(dateFormat[2], out var hours))
							{
								hours = 0.0;
							}
							dateNumberOffset = TimeSpan.FromHours(hours);
						}
					}
				}
				dateCultureInfo = siteIniCultureInfo;
				if (dateFormat.Length == 3 && dateFormat[0] != "list" && dateFormat[0] != "datenumber" && !dateFormat[2].Contains("=last"))
				{
					dateCultureInfo = new CultureInfo(dateFormat[2]);
				}
			}
			string subPageValue = "";
			if (parseSubPages && page == 1)
			{
				ParseSubPageFormat(processor);
			}
			bool repeat = false;
			switch (SubPageFormatType)
			{
			case "number":
			{
				int number = page + int.Parse(subPageStartValue) - 1;
				subPageValue = subPagePrefix + number.ToString(subPageNumberFormat);
				repeat = false;
				break;
			}
			case "letter":
			{
				char letter = subPageStartValue.ToCharArray()[0];
				for (int i = 1; i < page; i++)
				{
					letter++;
				}
				subPageValue = subPagePrefix + letter;
				repeat = false;
				break;
			}
			case "list":
				subPageValue = SubPageList[page - 1];
				break;
			}
			DateTime now = DateTime.UtcNow.Add(-grabber.ScrubStrings.Offset);
			do
			{
				switch (DateFormatType)
				{
				case "daycounter":
				{
					int dayCount = day + int.Parse(DateString);
					urlDate = dayCount.ToString();
					repeat = false;
					break;
				}
				case "datestring":
				{
					dateString = dateFormat[1 + listOffset].Replace("/", "\\/");
					if (dateFormat[0] == "list" && dateString.EndsWith("}"))
					{
						dateString = dateString.Substring(0, dateString.LastIndexOf("}"));
					}
					DateTime date = now.AddDays(day);
					urlDate = date.ToString(DateString, DateCultureInfo);
					repeat = false;
					break;
				}
				case "datenumber":
				{
					DateTime date = now.Add(DateNumberOffset).Add(TimeSpan.FromDays(day));
					long ticks = date.Ticks;
					long epochTicks = 621355968000000000L;
					switch (dateNumberType)
					{
					case "vba":
						urlDate = (now.Date - new DateTime(1900, 1, 1) + TimeSpan.FromDays(2 + day)).Days.ToString();
						break;
					case "unix":
						urlDate = ((ticks - epochTicks) / 10000000).ToString();
						break;
					case "java":
						urlDate = ((ticks - epochTicks) / 10000).ToString();
						break;
					case "ticks":
						urlDate = ticks.ToString();
						break;
					}
					break;
				}
				case "weekdaynumber":
				{
					DateTime date = now.Date.AddDays(day);
					int weekDay = (int)date.DayOfWeek + int.Parse(DateString);
					if (weekDay > 6)
					{
						weekDay -= 7;
					}
					urlDate = weekDay.ToString();
					repeat = false;
					break;
				}
				case "weekdayname":
				{
					DateTime date = now.Date.AddDays(day);
					int weekDay = (int)date.DayOfWeek;
					if (weekDay == 0)
					{
						weekDay = 7;
					}
					secondWeek = weekDay == 1 && day > 1 && dateFormat.Length > 7;
					if (secondWeek && dateFormat.Length > listOffset + 1 + 7)
					{
						weekDay += 7;
					}
					urlDate = dateFormat[weekDay + listOffset];
					if (dateFormat[0] == "list" && weekDay == 7 && urlDate.EndsWith("}"))
					{
						urlDate = urlDate.Substring(0, urlDate.LastIndexOf("}"));
					}
					repeat = false;
					break;
				}
				case "list":
					if (dateFormat[day + 1].Contains("{"))
					{
						dateFormatType = dateFormat[day + 1].Replace("{", "");
						dateFormatTypeListSwitch = true;
						dateString = dateFormat[day + 2].Replace("/", "\\/").Replace("}", "");
						try
						{
							dateCultureInfo = new CultureInfo(dateFormat[day + 3].Replace("}", ""));
						}
						catch
						{
						}
						listOffset = day + 1;
						repeat = true;
						break;
					}
					urlDate = dateFormat[day + 1];
					break;
				}
			}
			while (repeat);
			string[] urlParts = null;
			if (urlType == "index")
			{
				urlParts = grabber.ScrubStrings.UrlIndex;
			}
			if (urlType == "preload")
			{
				urlParts = grabber.ScrubStrings.UrlIndexPreload;
			}
			if (!repeat)
			{
				for (int j = 1; j < urlParts.Length; j++)
				{
					if (urlParts[j] != "channel" && urlParts[j] != "urldate" && urlParts[j] != "subpage")
					{
						url += urlParts[j];
					}
					else if (urlParts[j] == "channel")
					{
						url += grabber.Channel.SiteId;
					}
					else if (urlParts[j] == "urldate")
					{
						url += urlDate;
					}
					else if (urlParts[j] == "subpage")
					{
						url += subPageValue;
					}
				}
			}
			grabber.UrlDate[day] = urlDate;
			grabber.SubPage = subPageValue;
		}
		return url;
	}

	private static void ReadSiteIni(string path, out string content, out List<string> errors, out bool skip, ref DecryptionContext context)
	{
		bool decryptAllowed = false;
		bool newModeAllowed = false;
		bool userKeyAllowed = false;
		bool decrypt = true;
		if (context.License.Benefits.Decrypt_Mode != "legacy")
		{
			newModeAllowed = true;
		}
		if (context.License.Benefits.Decrypt_Type != 0)
		{
			decryptAllowed = true;
			if (context.License.Benefits.Decrypt_Type == 2)
			{
				userKeyAllowed = true;
			}
		}
		skip = false;
		errors = new List<string>();
		string siteKey = "";
		string key = "";
		bool encrypted = false;
		string mode = "";
		content = File.ReadAllText(path);
		List<string> lines = new List<string>(content.Split('\n'));
		FindRegexMatch(content, "(?:\\*\\s*\\@[S|s]ite:\\s*)(\\S+)", 0, out _, out _, out _, out string siteName);
		if (siteName != "")
		{
			siteKey = siteName;
		}
		FindRegexMatch(content, "(?:\\*\\s*\\@[R|r]evision\\s*\\d+\\W+)(\\[\\d{1,2}/\\d{1,2}/\\d{4}])", 0, out _, out _, out _, out string revisionDate);
		if (revisionDate != "")
		{
			siteKey += revisionDate;
		}
		FindRegexMatch(content, "(?:\\*\\s*\\@[R|r]evision\\s*\\d+\\W+\\[.+\\]\\s*)(.+)", 0, out _, out _, out _, out string revisionText);
		if (revisionText != "")
		{
			siteKey += revisionText.Replace("\r", "");
		}
		FindRegexMatch(content.Replace("\n", "?!?"), "(?:\\*{2}-+)(.+?)(?:\\*\\s@header_end)", 0, out _, out _, out _, out string header);
		header = header.Replace("?!?", "\n").Trim();
		int headerLength = header.Length;
		FindRegexMatch(content, "(\\*\\s*\\${2}encrypted\\s.*\\[\\d{2}\\W\\d{2}\\W\\d{4}\\]\\${0,1})", 0, out _, out _, out int encryptedLine, out string encryptedMarker);
		if (encryptedMarker != "")
		{
			encrypted = true;
		}
		if (encryptedMarker.EndsWith("$"))
		{
			mode = "new (V3)";
			siteKey += headerLength;
		}
		else
		{
			mode = "legacy (V2)";
		}
		FindRegexMatch(content, "[S|s]ite\\s*\\{.*}", 0, out int siteCount, out _, out _, out _);
		FindRegexMatch(content, "[S|s]ite\\s*\\{.*}", siteCount - 1, out _, out _, out int siteLine, out _);
		int dataStartLine = siteLine + 1;
		bool keyValid = true;
		if (encrypted)
		{
			errors.Add("encrypted in '" + mode + "' mode");
			if (decryptAllowed)
			{
				if (!mode.Contains("V3") | newModeAllowed)
				{
					if (encryptedMarker.Contains("w/userkey"))
					{
						errors[0] = ((!encryptedMarker.Contains("/expiry")) ? "encrypted with userkey in '" + mode + "' mode" : "encrypted with userkey and expiry date in '" + mode + "' mode");
						if (userKeyAllowed)
						{
							FindRegexMatch(content, "%&\\$€.+€\\$&%", 0, out _, out _, out int userKeyLine, out string userKeyMarker);
							if (userKeyMarker != "")
							{
								string decryptedUserKey = Utils.Encrypt.DecryptString(lines[userKeyLine].Replace("%&$€", "").Replace("€$&%", "").TrimEnd('\r'), Utils.EncodeSha1(siteKey));
								bool expired = false;
								bool expiresSoon = false;
								DateTime expiryDate = default(DateTime);
								FindRegexMatch(decryptedUserKey, "\\[/e=(\\d{18})\\]", 0, out _, out _, out _, out string expiryTicks);
								if (expiryTicks != "")
								{
									expiryDate = new DateTime(long.Parse(expiryTicks), DateTimeKind.Utc);
									int graceDays = 0;
									DateTime today = DateTime.Now.Date.AddDays(graceDays);
									if (expiryDate.Date.AddDays(-14.0) < today)
									{
										expiresSoon = true;
									}
									if (expiryDate.Date < today)
									{
										expired = true;
										expiresSoon = false;
									}
								}
								if (context.UserKey != "")
								{
									if (context.UserKey != decryptedUserKey.Replace("[/e=" + expiryTicks + "]", ""))
									{
										errors.Add("error");
										errors.Add("Incorrect Decryption userkey !!");
										errors.Add(siteName + ".ini cannot be used for grabbing");
										errors.Add("A request for the correct userkey can be posted on http://www.epgtool.example/forum \n");
										skip = true;
										keyValid = false;
									}
									else if (!expired)
									{
										key = Utils.EncodeSha1(siteKey + decryptedUserKey);
										lines.RemoveAt(userKeyLine);
										if (expiresSoon)
										{
											errors.Add("warning");
											errors.Add("Expiry period will end on " + expiryDate.Date.ToString("dd/MM/yyyy"));
											errors.Add("After that date " + siteName + ".ini cannot be used for grabbing");
											errors.Add("A request for an expiry period extension can be posted on http://www.epgtool.example/forum \n");
											for (int i = 0; i < 3; i++)
											{
												Console.Beep();
											}
										}
									}
									else
									{
										errors.Add("error");
										errors.Add(siteName + ".ini expiry period ended on " + expiryDate.Date.ToString("dd/MM/yyyy"));
										errors.Add("and cannot be used for grabbing anymore");
										errors.Add("A request for an expiry period renewal can be posted on http://www.epgtool.example/forum \n");
										skip = true;
										keyValid = false;
									}
								}
								else
								{
									errors.Add("error");
									errors.Add("Missing Decryption userkey for " + siteName + ".ini!!");
									errors.Add("Add Decryption userkey in config : <decryptkey site=\"" + siteName + "\">keyvalue</decryptkey>");
									errors.Add(siteName + ".ini cannot be used for grabbing");
									errors.Add("A request for the correct userkey can be posted on http://www.epgtool.example/forum \n");
									skip = true;
									keyValid = false;
								}
							}
						}
						else
						{
							errors.Add("warning");
							errors.Add("License '" + context.License.Benefits.Name + "' can not decrypt a siteini that needs a userkey !!");
							errors.Add("Consult WGLicense.log.txt for detail of the various license options");
							errors.Add(siteName + " skipped");
							skip = true;
							decrypt = false;
						}
					}
					else
					{
						key = Utils.EncodeSha1(siteKey);
					}
				}
				else
				{
					errors.Add("warning");
					errors.Add("License '" + context.License.Benefits.Name + "' can not decrypt this siteini !!");
					errors.Add("Consult WGLicense.log.txt for detail of the various license options");
					errors.Add(siteName + " skipped");
					skip = true;
					decrypt = false;
				}
				if (decrypt)
				{
					lines.RemoveAt(encryptedLine);
					dataStartLine--;
					content = "";
					for (int j = 0; j < dataStartLine; j++)
					{
						content = content + lines[j] + "\n";
					}
					if (keyValid)
					{
						for (int k = dataStartLine; k < lines.Count; k++)
						{
							if (lines[k] != "")
							{
								content = content + Utils.Encrypt.DecryptString(lines[k], key) + "\n";
							}
						}
					}
				}
			}
			else
			{
				errors.Add("warning");
				errors.Add("License '" + context.License.Benefits.Name + "' does not allow decryption !!");
				errors.Add("Consult WGLicense.log.txt for detail of the various license options");
				errors.Add(siteName + " skipped");
			}
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct DecryptionContext
	{
		public LicenseManager License;

		public string UserKey;
	}
}
