using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Linq;

using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;

namespace Xmltv
{
    internal partial class ElementProcessor
    {
        private int episodeNumber;

        public bool Silent
        {
            get
            {
                return this.silent;
            }
            set
            {
                this.silent = value;
            }
        }

        public SiteGrabber ChannelToUpdate
        {
            get
            {
                return this.channel;
            }
            set
            {
                this.channel = value;
            }
        }


        public IShowInfo<string> Index
        {
            get
            {
                return this.indexData;
            }
        }


        public IShowInfo<string> Detail
        {
            get
            {
                return this.detailElements;
            }
        }


        public IShowInfo<string> Subdetail
        {
            get
            {
                return this.subdetailElements;
            }
        }


        public int DebugIndex
        {
            get
            {
                return this.episodeNumber;
            }
            set
            {
                this.episodeNumber = value;
            }
        }


        public bool IndexScrub
        {
            get
            {
                return this.indexScrub;
            }
            set
            {
                this.indexScrub = value;
            }
        }


        public string UrlIndex
        {
            get
            {
                return this.urlIndex;
            }
            set
            {
                this.urlIndex = value;
            }
        }


        public string UrlPreload
        {
            get
            {
                return this.urlPreload;
            }
            set
            {
                this.urlPreload = value;
            }
        }


        public string SubPageVar
        {
            get
            {
                return this.subPageVar;
            }
            set
            {
                this.subPageVar = value;
            }
        }


        public string IndexShowsplit
        {
            get
            {
                return this.accumulatedShows;
            }
        }


        public string UrlShow
        {
            get
            {
                return this.urlShow;
            }
        }


        public string UrlShowPreload
        {
            get
            {
                return this.indexUrlShowPreload;
            }
        }


        public string IndexUrlSub
        {
            get
            {
                return this.indexUrlSub;
            }
        }


        public string UrlChannelLogo
        {
            get
            {
                return this.urlChannelLogo;
            }
        }


        public string Date
        {
            get
            {
                return this.dateValue;
            }
            set
            {
                this.dateValue = value;
            }
        }


        public string Start
        {
            get
            {
                return this.indexStart;
            }
        }


        public string Stop
        {
            get
            {
                return this.indexStop;
            }
        }


        public string Duration
        {
            get
            {
                return this.indexDuration;
            }
        }


        public string IndexVariableElement
        {
            get
            {
                return this.indexVariableElement;
            }
        }


        public string IndexSiteChannel
        {
            get
            {
                return this.indexSiteChannel;
            }
        }


        public string IndexSiteId
        {
            get
            {
                return this.indexSiteId;
            }
        }


        public string StartAlternative
        {
            get
            {
                return this.start;
            }
        }


        public string StopAlternative
        {
            get
            {
                return this.stop;
            }
        }


        public string DurationAlternative
        {
            get
            {
                return this.duration;
            }
        }


        public string UrlSub
        {
            get
            {
                return this.urlSubdetail;
            }
        }


        public string PreviousStart
        {
            get
            {
                return this.previousStart;
            }
            set
            {
                this.previousStart = value;
            }
        }


        public string PreviousStop
        {
            get
            {
                return this.previousStop;
            }
            set
            {
                this.previousStop = value;
            }
        }


        public string PreviousDuration
        {
            get
            {
                return this.previousDuration;
            }
            set
            {
                this.previousDuration = value;
            }
        }


        public string Sort_By
        {
            get
            {
                return this.sortBy;
            }
            set
            {
                this.sortBy = value;
            }
        }


        public string ElementName
        {
            get
            {
                return this.elementNameValue;
            }
            set
            {
                this.elementNameValue = value;
            }
        }


        public bool Debug
        {
            get
            {
                return this.debugEnabled;
            }
        }

        private bool statusFlag;

        private bool silent;

        private SiteGrabber channel = new SiteGrabber();

        private readonly ProgramInfo2 indexData = new ProgramInfo2();

        private readonly ProgramInfo2 detailElements = new ProgramInfo2();

        private readonly ProgramInfo2 subdetailElements = new ProgramInfo2();

        private bool indexScrub = true;

        private string urlIndex = "";

        private string urlPreload = "";

        private string subPageVar = "";

        private string accumulatedShows = "";

        private string urlShow = "";

        private string indexUrlShowPreload = "";

        private string indexUrlSub = "";

        private string urlChannelLogo = "";

        private string dateValue = "";

        private string indexStart = "";

        private string indexStop = "";

        private string indexDuration = "";

        private string indexVariableElement = "";

        private readonly ExtraStringInfo globalData = new ExtraStringInfo();

        private string indexSiteChannel = "";

        private string indexSiteId = "";

        private string start = "";

        private string stop = "";

        private string duration = "";

        private string urlSubdetail = "";

        private string previousStart = "";

        private string previousStop = "";

        private string previousDuration = "";

        private string sortBy = "";

        private readonly string htmlSourcePath;

        private static Encoding[] fileEncodings;

        private static CultureInfo cultureInfo;

        private static TimeSpan utcOffset;

        private string pageSource;

        private string detailSource;

        private string indexSource;

        private string currentSource;

        private string elementNameValue;

        private bool hasPreload;

        private string[] linkNames;

        private bool debugEnabled;

        private readonly Dictionary<string, ElementProcessor.CaseMode> modeByName = new Dictionary<string, ElementProcessor.CaseMode>
        {
            {
                "remove",
                ElementProcessor.CaseMode.Remove
            },
            {
                "substring",
                ElementProcessor.CaseMode.Substring
            },
            {
                "replace",
                ElementProcessor.CaseMode.Replace
            }
        };

        private readonly Dictionary<string, ElementProcessor.CaptureGroup> scrubUnits = new Dictionary<string, ElementProcessor.CaptureGroup>
        {
            {
                "regex",
                ElementProcessor.CaptureGroup.Regex
            },
            {
                "char",
                ElementProcessor.CaptureGroup.Char
            },
            {
                "sentence",
                ElementProcessor.CaptureGroup.Sentence
            },
            {
                "word",
                ElementProcessor.CaptureGroup.Word
            },
            {
                "paragraph",
                ElementProcessor.CaptureGroup.Paragraph
            },
            {
                "element",
                ElementProcessor.CaptureGroup.SeventhSlot
            }
        };

        public ElementProcessor()
        {
        }

        public ElementProcessor(SiteGrabber a, Encoding b, CultureInfo l)
        {
            this.htmlSourcePath = Path.Combine(Grabber.Config.ConfigFolder, "html.source.htm");
            ElementProcessor.fileEncodings = new Encoding[]
            {
                b
            };
            ElementProcessor.cultureInfo = l;
            this.channel = a;
        }
        
        public ElementProcessor(SiteGrabber a, bool b)
        {
            if (a.UrlIndex != null)
            {
                foreach (string text in a.UrlIndex)
                {
                    this.urlIndex = this.urlIndex + "|" + text;
                }
                this.urlIndex = this.urlIndex.Trim(new char[]
                {
                    '|'
                });
            }
            this.silent = b;
            this.htmlSourcePath = Path.Combine(Grabber.Config.ConfigFolder, "html.source.htm");
            ElementProcessor.fileEncodings = a.ScrubStrings.Encoder;
            ElementProcessor.cultureInfo = a.ScrubStrings.SiteIniCultureInfo;
            ElementProcessor.utcOffset = a.ScrubStrings.Offset;
            this.channel = a;
            this.PreviousStart = "0:00";
            this.PreviousStop = "0:00";
            this.PreviousDuration = "0:00";
            this.indexData.ClearValues();
            this.detailElements.ClearValues();
            this.subdetailElements.ClearValues();
        }
        
        public void CopyPreviousValues(ElementProcessor a)
        {
            foreach (PropertyInfo propertyInfo in this.indexData.GetType().GetProperties())
            {
                foreach (Attribute attribute in ((IEnumerable)propertyInfo.GetPublicCustomAttributes(false)).Cast<Attribute>())
                {
                    if (attribute is WGconsole.EnablePrevious)
                    {

                        this.indexData.StoreValue("previous_index_" + propertyInfo.Name, typeof(IShowInfo<string>).GetProperty(propertyInfo.Name).GetValue(a.Index, null).ToString());
                        this.detailElements.StoreValue("previous_detail_" + propertyInfo.Name, typeof(IShowInfo<string>).GetProperty(propertyInfo.Name).GetValue(a.Detail, null).ToString());
                        this.subdetailElements.StoreValue("previous_subdetail_" + propertyInfo.Name, typeof(IShowInfo<string>).GetProperty(propertyInfo.Name).GetValue(a.Subdetail, null).ToString());
                        break;
                    }
                }
            }
        }

        public void ResetDetails()
        {
            this.stop = "";
            this.duration = "";
            foreach (PropertyInfo propertyInfo in this.Index.GetType().GetProperties())
            {
                propertyInfo.SetValue(this.detailElements, "", null);
            }
            this.ResetSubdetails();
        }

        public void ResetSubdetails()
        {
            foreach (PropertyInfo propertyInfo in this.Index.GetType().GetProperties())
            {
                propertyInfo.SetValue(this.subdetailElements, "", null);
            }
        }

        public string CombineSelections(string a, Dictionary<int, string[]> b)
        {
            string text = "";
            if (b != null)
            {
                foreach (KeyValuePair<int, string[]> keyValuePair in b)
                {
                    string text2 = this.ComposeString(a, keyValuePair.Value, true);
                    if (text2 != "")
                    {
                        if (text == "")
                        {
                            text = text2;
                        }
                        else
                        {
                            text = text + '|' + text2;
                        }
                    }
                }
            }
            return text;
        }

        public void ParseSubdetail(string a, SiteIniConfig b)
        {
            this.indexSource = a;
            this.currentSource = this.indexSource;
            this.IndexScrub = false;
            foreach (PropertyInfo propertyInfo in b.Subdetail.GetType().GetProperties())
            {
                this.ElementName = propertyInfo.Name;
                object value = this.CombineSelections(a, (Dictionary<int, string[]>)propertyInfo.GetValue(b.Subdetail, null));
                typeof(ProgramInfo2).GetProperty(propertyInfo.Name).SetValue(this.subdetailElements, value, null);
            }
            if (this.subdetailElements.titleoriginal != "")
            {
                this.subdetailElements.titlelanguage = "xx";
                string text = b.Subdetail.titleoriginal[0][0];
                if (text.Contains("lang="))
                {
                    this.subdetailElements.titlelanguage = text.Substring(text.IndexOf("lang=") + 5, 2);
                }
            }
            this.subdetailElements.productiondate = ElementProcessor.ExtractProductionDate(this.Subdetail.productiondate, this.debugEnabled && !this.Silent);
            if (b.Operations.Count > 0)
            {
                Dictionary<int, string> dictionary = this.CombineSelections("showsubdetails", b.Operations);
                this.RunScript(dictionary, "subdetail", false);
            }
            this.subdetailElements.episode = this.MatchEpisodeNumber(this.subdetailElements.episode, b.EpisodePatterns, b.EpisodePatternNumberFormat, b.EpisodeNumSystem, b.DebugEpisodePattern);
        }

        public void ParseDetail(string a, SiteIniConfig b)
        {
            this.detailSource = a;
            this.currentSource = this.detailSource;
            this.IndexScrub = false;
            this.ElementName = "urlsubdetail";
            this.urlSubdetail = this.ComposeString(a, b.SubdetailUrl, true);
            this.ElementName = "startfromdetail";
            this.start = this.ComposeString(a, b.Start, true);
            this.ElementName = "stopfromdetail";
            this.stop = this.ComposeString(a, b.Stop, true);
            this.ElementName = "durationfromdetail";
            this.duration = this.ComposeString(a, b.Duration, true);
            foreach (PropertyInfo propertyInfo in b.Detail.GetType().GetProperties())
            {
                this.ElementName = propertyInfo.Name;
                object value = this.CombineSelections(a, (Dictionary<int, string[]>)propertyInfo.GetValue(b.Detail, null));
                typeof(ProgramInfo2).GetProperty(propertyInfo.Name).SetValue(this.detailElements, value, null);
            }
            if (this.detailElements.titleoriginal != "")
            {
                this.detailElements.titlelanguage = "xx";
                string text = b.Detail.titleoriginal[0][0];
                if (text.Contains("lang="))
                {
                    this.detailElements.titlelanguage = text.Substring(text.IndexOf("lang=") + 5, 2);
                }
            }
            this.detailElements.productiondate = ElementProcessor.ExtractProductionDate(this.Detail.productiondate, this.debugEnabled && !this.Silent);
            if (b.Operations.Count > 0)
            {
                Dictionary<int, string> dictionary = this.CombineSelections("showdetails", b.Operations);
                this.RunScript(dictionary, "detail", false);
            }
            this.detailElements.episode = this.MatchEpisodeNumber(this.detailElements.episode, b.EpisodePatterns, b.EpisodePatternNumberFormat, b.EpisodeNumSystem, b.DebugEpisodePattern);
        }

        public static string ExtractProductionDate(string a, bool b)
        {
            string result = "";
            string[] array = a.Split(new char[]
            {
                '|'
            });
            bool flag = false;
            result = "";
            foreach (string input in array)
            {
                foreach (string text in ElementProcessor.NonDigitRegex.Split(input))
                {
                    int num;
                    if (4 == text.Length && int.TryParse(text, out num) && num >= 1900 && num <= Grabber.jobStart.Year + 1)
                    {
                        result = text;
                        flag = true;
                        break;
                    }
                }
            }
            if (b)
            {
                if (flag)
                {
                    Log.LogLine(Log.Lvl.info, "Production date found = " + result, true, Log.OutputType.console);
                }
                else if (a != "")
                {
                    Log.LogLine(Log.Lvl.info, "No Production date found in:\n" + a, true, Log.OutputType.console);
                }
            }
            return result;
        }

        public void RunScript(Dictionary<int, string> a, string b, bool l)
        {
            this.addDayOffset = false;
            bool flag = false;
            bool flag2 = true;
            int num = 100;
            int num2 = 0;
            int num3 = 0;
            int num4 = 0;
            bool flag3 = false;
            string text = "";
            int num5 = -2;
            bool flag4 = false;
            string text2 = "";
            int num6 = -2;
            bool flag5 = true;
            int num7 = -1;
            bool flag6 = false;
            int num8 = -2;
            bool flag7 = true;
            string text3 = "";
            bool flag8 = false;
            bool flag9 = false;
            bool flag10 = false;
            for (int num9 = 0; num9 < a.Keys.Count; num9++)
            {
                this.debugEnabled = false;
                flag6 = false;
                flag10 = false;
                this.addDayOffset = false;
                string text4 = a[num9];
                if (flag7)
                {
                    flag5 = true;
                }
                int num10 = 0;
                if (!flag9 && num9 == num6 + 1)
                {
                    for (int i = num9; i < num7; i++)
                    {
                        if (a.Keys.Count <= i)
                        {
                            break;
                        }
                        if (a[i].Contains(text2))
                        {
                            num10++;
                        }
                    }
                    if (num10 != 0)
                    {
                        num9 += num10 - 1;
                        continue;
                    }
                }
                if (!flag4 && num9 == num5 + 1)
                {
                    for (int j = num9; j < num4; j++)
                    {
                        if (a.Keys.Count <= j)
                        {
                            break;
                        }
                        if (a[j].Contains(text))
                        {
                            num10++;
                        }
                    }
                    if (num10 != 0)
                    {
                        num9 += num10 - 1;
                        continue;
                    }
                }
                if (!flag7 && num9 <= num7)
                {
                    if (text4.Contains(text2))
                    {
                        continue;
                    }
                }
                else if (!flag5 && num9 <= num7 && text4.Contains(text2))
                {
                    continue;
                }
                if (!flag2 && num9 <= num4 && text4.Contains(text))
                {
                    continue;
                }
                text4 = text4.Replace("\\n", "\n");
                text4 = text4.Replace("\\t", "\t");
                text4 = text4.Replace("\\r", "\r");
                text4 = text4.Replace("\\b", "\b");
                text4 = text4.Replace("\\'", "!?single!?");
                text4 = text4.Replace("\\\"", "!?double!?");
                text4 = text4.Replace("\\{", "!?curll!?");
                text4 = text4.Replace("\\}", "!?curlr!?");
                if (!text4.Contains("\\\\|"))
                {
                    text4 = text4.Replace("\\|", "!??!");
                }
                if (text4.Contains("format="))
                {
                    if (text4.Contains("format=time,\"") || text4.Contains("format=date,\"") || text4.Contains("format=utctime,\"") || text4.Contains("format=utcdate,\""))
                    {
                        int num11 = text4.IndexOf("\"");
                        int num12 = text4.LastIndexOf("\"");
                        string text5 = text4.Substring(num11 + 1, num12 - num11);
                        text4 = text4.Replace(text5, text5.Replace(" ", "!?space!?"));
                    }
                }
                if (text4.StartsWith("loop"))
                {
                    if (num2 == 0)
                    {
                        flag4 = true;
                        flag = true;
                        string[] separator = new string[]
                        {
                            "max="
                        };
                        num5 = num9;
                        string[] array = null;
                        if (text4.Contains('{'))
                        {
                            array = text4.Split(new char[]
                            {
                                '{'
                            })[1].Split(new char[]
                            {
                                '|'
                            });
                        }
                        num3 = int.Parse(array[1]);
                        num4 = num9 + num3;
                        if (array[0].Contains("loop="))
                        {
                            if (num4 > a.Count - 1)
                            {
                                flag4 = false;
                            }
                            text = Regex.Match(text4, "(loop=\\d+?)\\s").Groups[1].Value;
                            if (!flag4)
                            {
                                break;
                            }
                            for (int k = num5 + 1; k <= num4; k++)
                            {
                                if (!a[k].Contains(text))
                                {
                                    flag4 = false;
                                    num9 = num4;
                                    break;
                                }
                            }
                        }
                        if (flag4)
                        {
                            if (text4.Contains("debug"))
                            {
                                flag3 = true;
                            }
                            else
                            {
                                flag3 = false;
                            }
                            if (array[0].Contains("max="))
                            {
                                string text6 = array[0].Split(separator, StringSplitOptions.RemoveEmptyEntries)[1];
                                separator = new string[]
                                {
                                    ")",
                                    " "
                                };
                                text6 = text6.Split(separator, StringSplitOptions.RemoveEmptyEntries)[0].Trim(new char[]
                                {
                                    '\''
                                });
                                text6 = this.ResolveToken(text6);
                                if (!int.TryParse(text6, out num))
                                {
                                    num = 0;
                                    Log.LogLine(Log.Lvl.info, "Error in loop: max value is not an integer! max=0 assumed", true, Log.OutputType.console);
                                }
                            }
                            else if (array[0].Contains("each"))
                            {
                                num = 10000;
                            }
                        }
                    }
                    if (flag3)
                    {
                        if (num2 == 0)
                        {
                            Log.LogLine(Log.Lvl.info, "Loop start:", true, Log.OutputType.console);
                        }
                        Log.LogLine(Log.Lvl.info, "Loop with index: " + num2.ToString(), true, Log.OutputType.console);
                    }
                }
                if (text4.StartsWith("if"))
                {
                    num6 = num9;
                    string[] array2 = null;
                    flag9 = true;
                    if (text4.Contains('{'))
                    {
                        array2 = text4.Split(new char[]
                        {
                            '{'
                        })[1].Split(new char[]
                        {
                            '|'
                        });
                    }
                    int num13 = int.Parse(array2[1]);
                    num7 = num9 + num13;
                    if (array2[0].Contains("if="))
                    {
                        if (num7 > a.Count - 1)
                        {
                            flag9 = false;
                        }
                        text2 = Regex.Match(text4, "(if=\\d+?)\\s").Groups[1].Value;
                        if (flag9)
                        {
                            for (int n = num6 + 1; n <= num7; n++)
                            {
                                if (!a[n].Contains(text2))
                                {
                                    flag9 = false;
                                    break;
                                }
                            }
                        }
                    }
                    if (!flag9)
                    {
                        continue;
                    }
                    if (text4.Contains("debug"))
                    {
                        flag6 = true;
                        this.Silent = false;
                    }
                    else
                    {
                        flag6 = false;
                    }
                    if (num7 > a.Count - 1)
                    {
                        num7 = a.Count - 1;
                    }
                    if (flag6)
                    {
                        Log.LogLine(Log.Lvl.info, "If operation start:", true, Log.OutputType.console);
                    }
                    for (int m = num9; m < num7; m++)
                    {
                        if (a[m].StartsWith("else"))
                        {
                            if (text2 == null || a[m].Contains(text2))
                            {
                                num8 = m;
                                if (a[m].Contains("debug") || flag6)
                                {
                                    flag8 = true;
                                }
                                if (a[m].Contains('{'))
                                {
                                    text3 = a[m].Split(new char[]
                                    {
                                        '{'
                                    })[1];
                                }
                                else
                                {
                                    text3 = "(" + a[m].Split(new char[]
                                    {
                                        '('
                                    })[1];
                                }
                                text3 = text3.Replace(text2 + " ", "");
                            }
                        }
                    }
                }
                if (num9 == num8 & flag5)
                {
                    num9 = num7;
                }
                bool flag11 = false;
                string[] array3 = text4.Split(new char[]
                {
                    '{'
                });
                string[] array4 = array3[0].Split(new char[]
                {
                    '.'
                });
                string text7 = array4[0].Trim();
                this.elementNameValue = text7;
                switch (b)
                {
                case "splitindex":
                    if (text7.StartsWith("index"))
                    {
                        if (text7.Contains("showsplit") || text7.Contains("temp") || text7.Contains("variable"))
                        {
                            flag11 = true;
                        }
                    }
                    if (!flag11)
                    {
                        foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                        {
                            if (text7.Contains("global_" + propertyInfo.Name))
                            {
                                flag11 = true;
                                break;
                            }
                        }
                    }
                    break;
                case "index":
                    if (text7.StartsWith("index") && !text7.Contains("showsplit"))
                    {
                        flag11 = true;
                    }
                    if (!flag11)
                    {
                        foreach (PropertyInfo propertyInfo2 in typeof(ExtraStringInfo).GetProperties())
                        {
                            if (text7.Contains("global_" + propertyInfo2.Name))
                            {
                                flag11 = true;
                                break;
                            }
                        }
                    }
                    break;
                case "postback":
                    if (text7.StartsWith("index_temp") || text7.Contains("variable") || text7.Contains("url_index"))
                    {
                        flag11 = true;
                    }
                    if (text7.StartsWith("url_index"))
                    {
                        text4 = text4.Replace("'urldate'", "'urldate_formatted'");
                        text4 = text4.Replace("'subpage'", "'subpage_formatted'");
                    }
                    if (!flag11)
                    {
                        foreach (PropertyInfo propertyInfo3 in typeof(ExtraStringInfo).GetProperties())
                        {
                            if (text7.Contains("global_" + propertyInfo3.Name))
                            {
                                flag11 = true;
                                break;
                            }
                        }
                    }
                    break;
                case "detail":
                    if (!text7.Contains("index"))
                    {
                        flag11 = true;
                    }
                    break;
                case "subdetail":
                    if (text7.StartsWith("subdetail"))
                    {
                        flag11 = true;
                    }
                    break;
                case "urlindex":
                {
                    bool flag12 = false;
                    foreach (PropertyInfo propertyInfo4 in typeof(ExtraStringInfo).GetProperties())
                    {
                        if (text7.Contains("global_" + propertyInfo4.Name))
                        {
                            flag12 = true;
                            break;
                        }
                    }
                    if ((text7 == "url_index" || text7.StartsWith("index_temp") || text7.Contains("variable")) | flag12)
                    {
                        flag11 = true;
                    }
                    break;
                }
                case "subpage":
                {
                    bool flag13 = false;
                    foreach (PropertyInfo propertyInfo5 in typeof(ExtraStringInfo).GetProperties())
                    {
                        if (text7 == "global_" + propertyInfo5.Name)
                        {
                            flag13 = true;
                            break;
                        }
                    }
                    if (text7 == "index_variable_element" | flag13)
                    {
                        flag11 = true;
                    }
                    break;
                }
                case "Mdb":
                    flag11 = true;
                    break;
                case "sort":
                    flag11 = true;
                    break;
                default:
                    break;
                }
                if (text7 == "if" || text7 == "else" || text7 == "loop")
                {
                    flag11 = true;
                    flag10 = true;
                }
                if (flag11)
                {
                    this.ElementName = text7;
                    string text8 = "anycase";
                    bool flag14 = false;
                    string[] array11 = null;
                    if (text4.Contains('{'))
                    {
                        array11 = text4.Split(new char[]
                        {
                            '{'
                        })[1].Split(new char[]
                        {
                            '|'
                        });
                    }
                    if (array11[0].IndexOf("(") != -1)
                    {
                        if (array11[0].Contains("null") && !array11[0].Contains("notnull"))
                        {
                            text8 = "null";
                        }
                        if (array11[0].Contains("notnull"))
                        {
                            text8 = "notnull";
                        }
                        if (array11[0].Contains("anycase"))
                        {
                            if (array11[0].Contains("add"))
                            {
                                text8 = "anycase";
                            }
                            if (array11[0].Contains("remove") || array11[0].Contains("replace"))
                            {
                                text8 = "null";
                            }
                        }
                        if (array11[0].Contains("debug"))
                        {
                            this.debugEnabled = true;
                            if (array11[0].Contains("debug."))
                            {
                                string[] separator = new string[]
                                {
                                    "debug.",
                                    ")"
                                };
                                int num15 = Convert.ToInt32(Utils.ConvertToDouble(array11[0].Split(separator, StringSplitOptions.None)[1]));
                                if (this.IndexScrub && num15 != this.DebugIndex)
                                {
                                    this.debugEnabled = false;
                                }
                            }
                        }
                    }
                    string text9 = text4;
                    int num16 = text4.IndexOf("{") + 1;
                    string text10 = text9.Substring(num16, text9.Length - num16);
                    string[] array12;
                    if (!text10.Contains('{') || !text10.Contains('}'))
                    {
                        array12 = text10.Split(new char[]
                        {
                            '|'
                        });
                    }
                    else
                    {
                        string text11 = text10.Substring(text10.IndexOf("{"), text10.IndexOf("}") - text10.IndexOf("{") + 1);
                        text10 = text10.Replace(text11, "scrubs");
                        array12 = text10.Split(new char[]
                        {
                            '|'
                        });
                        int num19 = 0;
                        string[] array13 = array12;
                        int num17 = 0;
                        while (num17 < array13.Length)
                        {
                            if (array13[num17].Contains("scrubs"))
                            {
                                array12[num19] = array12[num19].Replace("scrubs", text11);
                            }
                            num19++;
                            num17++;
                        }
                    }
                    if (this.debugEnabled && !this.Silent && !flag10)
                    {
                        Log.LogLine(Log.Lvl.info, "Debugging information SiteIni", true, Log.OutputType.console);
                        Log.LogLine(Log.Lvl.info, "Element:  " + this.ElementName.ToUpper(), true, Log.OutputType.console);
                        Log.LogLine(Log.Lvl.info, "Modify", true, Log.OutputType.console);
                        Log.LogLine(Log.Lvl.info, "     command & arguments : " + array12[0].Replace("!?vert!?", "|").Replace("!??!", "|").Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?amp!?", "'").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t").Replace("!?space!?", " "), true, Log.OutputType.console);
                        if (array12.Length > 1)
                        {
                            Log.LogLine(Log.Lvl.info, "     Expression-1            : " + array12[1].Replace("!?vert!?", "|").Replace("!??!", "|").Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?amp!?", "'").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t").Replace("!?space!?", " "), true, Log.OutputType.console);
                        }
                        if (array12.Length == 3)
                        {
                            Log.LogLine(Log.Lvl.info, "     Expression-2            : " + array12[2].Replace("!?vert!?", "|").Replace("!??!", "|").Replace("!?single!?", "'").Replace("!?double!?", "\"").Replace("!?amp!?", "'").Replace("!?curll!?", "{").Replace("!?curlr!?", "}").Replace("!?line!?", "\n").Replace("!?tab!?", "\t").Replace("!?space!?", " "), true, Log.OutputType.console);
                        }
                    }
                    string text12 = this.ExtractOptions(array11[0]);
                    if (text12 != "")
                    {
                        array12[0] = array12[0].Replace(text12, "");
                    }
                    if (num9 == num6)
                    {
                        if (flag6)
                        {
                            Log.LogLine(Log.Lvl.info, "     'if' condition: " + text12, true, Log.OutputType.console);
                        }
                        flag5 = this.EvaluateCondition(text7, text12, flag6);
                    }
                    else if (num9 == num8)
                    {
                        if (flag8)
                        {
                            Log.LogLine(Log.Lvl.info, "     'else' condition: " + text12, true, Log.OutputType.console);
                        }
                        flag7 = this.EvaluateCondition(text7, text12, flag8);
                    }
                    else if (num9 == num5)
                    {
                        if (flag3)
                        {
                            if (text12 != "")
                            {
                                Log.LogLine(Log.Lvl.info, "     'loop' condition: " + text12, true, Log.OutputType.console);
                            }
                            else
                            {
                                Log.LogLine(Log.Lvl.info, "     'loop' without condition", true, Log.OutputType.console);
                            }
                        }
                        this.Silent = false;
                        if (!text12.StartsWith("each"))
                        {
                            flag2 = this.EvaluateCondition(text7, text12, flag3);
                        }
                        else
                        {
                            flag2 = this.TryApplyElementValue(text12, num2, num, this.debugEnabled | flag3);
                        }
                    }
                    else
                    {
                        flag14 = this.EvaluateCondition(text7, text12, this.debugEnabled);
                    }
                    if (flag14 && !flag10)
                    {
                        this.ApplyElementUpdates(text7, array12, text8, l);
                    }
                }
                if (flag)
                {
                    if (flag2 && num2 < num)
                    {
                        if (num9 == num4)
                        {
                            num9 = num5 - 1;
                            num2++;
                        }
                    }
                    else
                    {
                        if (flag3)
                        {
                            if (flag2 && num2 >= num)
                            {
                                Log.LogLine(Log.Lvl.info, "     index of value max = " + num.ToString() + " reached", true, Log.OutputType.console);
                            }
                            Log.LogLine(Log.Lvl.info, "End_loop", true, Log.OutputType.console);
                        }
                        flag = false;
                        num2 = 0;
                        num9 = num4;
                    }
                }
                if (num9 == num6)
                {
                    if (!flag5)
                    {
                        if (num8 != -2)
                        {
                            num9 = num8;
                        }
                        else
                        {
                            num9 = num7;
                        }
                    }
                    else if (flag6)
                    {
                        Log.LogLine(Log.Lvl.info, "If operation applied", true, Log.OutputType.console);
                    }
                }
                if (num9 == num8 && !flag)
                {
                    if (flag8)
                    {
                        Log.LogLine(Log.Lvl.info, "Else operation start:", true, Log.OutputType.console);
                    }
                    string text13 = this.ExtractOptions(text3);
                    if (text13 != "")
                    {
                        if (flag8)
                        {
                            Log.LogLine(Log.Lvl.info, "     'else' condition: " + text13, true, Log.OutputType.console);
                        }
                        flag7 = this.EvaluateCondition("", this.ExtractOptions(text3), this.debugEnabled | flag8);
                        if (flag7 & flag8)
                        {
                            Log.LogLine(Log.Lvl.info, "Else operation applied", true, Log.OutputType.console);
                        }
                    }
                    else
                    {
                        flag7 = !flag5;
                        if (flag8)
                        {
                            Log.LogLine(Log.Lvl.info, "     no 'else' condition specified, value : " + flag7.ToString(), true, Log.OutputType.console);
                        }
                    }
                    if (!flag7)
                    {
                        num9 = num7;
                    }
                }
                if (num9 == num7)
                {
                    num7 = -1;
                    num8 = -2;
                    if (flag6 | flag8)
                    {
                        Log.LogLine(Log.Lvl.info, "End_if", true, Log.OutputType.console);
                    }
                    if (flag2 && num2 < num && num9 == num4)
                    {
                        num9 -= num3 + 1;
                        num2++;
                    }
                }
            }
        }

        private bool addDayOffset;
    }
}
