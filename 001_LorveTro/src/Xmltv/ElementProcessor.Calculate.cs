using System;
using System.Globalization;
using System.Linq;

namespace Xmltv
{
    internal partial class ElementProcessor
    {
        private string EvaluateExpression(string a, string b, string l, string p, bool s)
        {
            string @as = "";
            double by = 0.0;
            double ci = 0.0;
            bool @do = false;
            bool @if = false;
            bool @in = false;
            bool @is = false;
            string on = "";
            DateTime @or = new DateTime().AddDays(1.0);
            DateTime @add = new DateTime();
            TimeSpan @and = new TimeSpan(0L);
            TimeSpan bda = TimeSpan.FromHours(0.0);
            string text = channel.LocalDate.ToString("yyyy/MM/dd");
            string bdb = "";
            if (l.Contains("time") && !l.Contains("timespan"))
            {
                bdb = "HH:mm";
            }
            if (l.Contains("timespan"))
            {
                bdb = "days";
            }
            if (l.Contains("date") && l != "productiondate")
            {
                bdb = "yyyy/MM/dd";
            }
            if (l.Contains("time,") && !l.Contains("timespan") && !l.Contains("utctime"))
            {
                bdb = l.Replace("time,", "").Trim();
                l = "time";
            }
            if (l.Contains("utctime,"))
            {
                bdb = l.Replace("utctime,", "").Trim();
                l = "utctime";
            }
            if (l.Contains("date,") && !l.Contains("utcdate"))
            {
                bdb = l.Replace("date,", "").Trim();
                l = "date";
            }
            if (l.Contains("utcdate,"))
            {
                bdb = l.Replace("utcdate,", "").Trim();
                l = "utcdate";
            }
            if (l.Contains("timespan,"))
            {
                bdb = l.Replace("timespan,", "").Trim();
                l = "timespan";
            }
            bdb = bdb.Replace("!?space!?", " ");
            bdb = bdb.Replace("\"", "");
            bool bdc = false;
            if (b != "")
            {
                if (l.Contains("date"))
                {
                    on = DetectDateFormat(b.Split(new string[]
                    {
                        ">>"
                    }, StringSplitOptions.None)[0]);
                    bool flag;
                    ValidateDateFormat(on, out @in, out @is, out flag);
                }
                if (l.Contains("time") || l.Contains("date"))
                {
                    if (addDayOffset)
                    {
                        text = channel.LocalDate.Add(TimeSpan.FromDays(channel.Day)).ToString("yyyy/MM/dd");
                    }
                }
                if (b.Trim().LastIndexOf('#') != b.Trim().Length - 1 && b.Trim().LastIndexOf('@') != b.Trim().Length - 1)
                {
                    if (b.Contains(">> "))
                    {
                        string[] array = new string[]
                        {
                            ">> "
                        };
                        if (l.Contains("time") && l != "timespan" && b.Contains(":"))
                        {
                            b = text + " " + b;
                            if (!DateTime.TryParse(b.Split(array, StringSplitOptions.None)[0], out @or))
                            {
                                @or = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Substring(text.Length + 1).Split(array, StringSplitOptions.None)[0]), l, "HH:mm"));
                            }
                            @do = true;
                        }
                        else if (l.Contains("timespan"))
                        {
                            string[] array2 = b.Split(array, StringSplitOptions.RemoveEmptyEntries);
                            @if = true;
                            if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
                            {
                                string text2 = array2[0];
                                if (hasPreload)
                                {
                                    int num = (int.Parse(array2[0]) + 1) * 1440;
                                    text2 = num.ToString();
                                    if (s)
                                    {
                                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.DEBUG, "Special timespan mode for 'config_timespan_days'", WG.common.logger.Log.OutputType.LOGFILE);
                                        WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.DEBUG, "Its value is considered 'days' and 1 day is added", WG.common.logger.Log.OutputType.LOGFILE);
                                    }
                                }
                                @and = ParseTimeSpanText(text2, bdb);
                            }
                            else if (array2[0].Contains(":"))
                            {
                                @and = ParseTimeSpan(array2[0], bdb);
                            }
                            else if (!array2[0].Contains(".") && !array2[0].Contains(","))
                            {
                                bdc = true;
                                if (long.Parse(array2[0]) > 10000000L)
                                {
                                    @do = true;
                                    @if = false;
                                    @or = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(array, StringSplitOptions.None)[0]), "date", ""));
                                }
                                else
                                {
                                    l += "/minutes";
                                    @and = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(array, StringSplitOptions.None)[0]), l, bdb));
                                }
                            }
                            else
                            {
                                @and = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(array, StringSplitOptions.None)[0]), l, bdb));
                            }
                            if (array2.Length == 1)
                            {
                                b += "00:00:00 +";
                            }
                        }
                        else if ((l.Contains("date") && l != "productiondate") && @in && b.Contains(":"))
                        {
                            if (!DateTime.TryParse(b.Split(array, StringSplitOptions.None)[0], out @or))
                            {
                                @or = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(array, StringSplitOptions.None)[0]), l, "yyyy/MM/dd HH:mm"));
                            }
                            @do = true;
                        }
                        else if ((l.Contains("date") && l != "productiondate") && @in)
                        {
                            string[] array3 = b.Split(array, StringSplitOptions.RemoveEmptyEntries);
                            if (!DateTime.TryParse(array3[0], out @or))
                            {
                                @or = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(array, StringSplitOptions.None)[0]), l, "yyyy/MM/dd HH:mm"));
                            }
                            @do = true;
                            if (array3.Length == 1)
                            {
                                b += "00:00:00 +";
                            }
                        }
                        else if (l == "productiondate")
                        {
                            @as = ElementProcessor.ExtractProductionDate(b, s && !Silent);
                        }
                        else if (l == "chartodec")
                        {
                            @as = "";
                            string text3 = b.Split(array, StringSplitOptions.None)[0];
                            char[] array4 = text3.ToCharArray();
                            byte[] array5 = new byte[text3.Length];
                            for (int i = 0; i < array4.Length; i++)
                            {
                                array5[i] = (byte)(array4[i] & 255);
                            }
                            byte[] array6 = array5;
                            for (int j = 0; j < array6.Length; j++)
                            {
                                byte b2 = array6[j];
                                @as += $"{b2.ToString("D3")}";
                            }
                        }
                        else
                        {
                            by = WG.Common.Utils.ConvertToDouble(b.Split(array, StringSplitOptions.None)[0]);
                        }
                        b = b.Split(array, StringSplitOptions.None)[1];
                        if (bdc && @do)
                        {
                            @or = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(new char[0])[0]), "date", ""));
                            b = @or.ToString() + " " + b.Split(new char[0])[1];
                        }
                    }
                    else if (l.Contains("time") && l != "timespan" && b.Contains(":") && a != "")
                    {
                        a = text + " " + a;
                        if (!DateTime.TryParse(a, out @or))
                        {
                            @or = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(a.Substring(text.Length + 1)), l, "HH:mm"));
                        }
                        @do = true;
                    }
                    else if (l.Contains("date") && b.Contains(":") && a != "")
                    {
                        if (!DateTime.TryParse(a, out @or))
                        {
                            @or = DateTime.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(a), l, "yyyy/MM/dd HH:mm"));
                        }
                        @do = true;
                    }
                    else if (l.Contains("timespan") && a != "")
                    {
                        if (a.Contains(":"))
                        {
                            @and = ParseTimeSpan(a, bdb);
                        }
                        else if (!a.Contains(".") && !a.Contains(","))
                        {
                            l += "/minutes";
                            @and = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(a), l, bdb));
                        }
                        else
                        {
                            @and = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(a), l, bdb));
                        }
                        if (!b.Contains(".") && !b.Contains(","))
                        {
                            l += "/minutes";
                            string format = "";
                            if (bdb == "hours")
                            {
                                format = "h\\:m";
                            }
                            else if (bdb == "days")
                            {
                                format = "d\\:h\\:m";
                            }
                            TimeSpan timeSpan = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(new char[0])[0]), l, bdb));
                            b = timeSpan.ToString(format) + " " + b.Split(new char[0])[1];
                        }
                        else
                        {
                            string format2 = "";
                            if (bdb == "hours")
                            {
                                format2 = "h\\:m";
                            }
                            else if (bdb == "days")
                            {
                                format2 = "d\\:h\\:m";
                            }
                            TimeSpan timeSpan = TimeSpan.Parse(FormatTimeValue(WG.Common.Utils.ConvertToDouble(b.Split(new char[0])[0]), l, bdb));
                            b = timeSpan.ToString(format2) + " " + b.Split(new char[0])[1];
                        }
                        @if = true;
                    }
                    else
                    {
                        by = WG.Common.Utils.ConvertToDouble(a);
                    }
                    string[] array7 = new string[]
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
                    char[] array8 = new char[]
                    {
                        '@'
                    };
                    foreach (string text4 in array7)
                    {
                        if (b.Contains(text4))
                        {
                            int num2 = 0;
                            string text5 = b;
                            while (text5.Contains(text4))
                            {
                                num2 = text5.LastIndexOf(text4);
                                b = b.Insert(num2 + text4.Length, "@");
                                text5 = text5.Substring(0, num2);
                            }
                        }
                    }
                    string[] array9 = b.Split(array8, StringSplitOptions.RemoveEmptyEntries);
                    string text6 = "";
                    string[] array10 = array9;
                    for (int i = 0; i < array10.Length; i++)
                    {
                        string text7 = array10[i];
                        if (((l.Contains("time") && l != "timespan") && @do))
                        {
                            int num3 = 0;
                            int num4 = 0;
                            if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
                            {
                                bda = ParseTimeSpanText(text7.Substring(0, text7.Length - 1).Trim(), bdb);
                            }
                            else
                            {
                                string text8;
                                if (!text7.Contains(":"))
                                {
                                    text8 = FormatTimeValue(WG.Common.Utils.ConvertToDouble(text7), l, "HH:mm");
                                }
                                else
                                {
                                    text8 = text7.Substring(0, text7.Length - 1);
                                }
                                num3 = int.Parse(text8.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None)[0]);
                                num4 = int.Parse(text8.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None)[1]);
                                bda = new TimeSpan(num3, num4, 0);
                            }
                        }
                        else if (l.Contains("date") && @do)
                        {
                            int num3 = 0;
                            int num4 = 0;
                            int num5 = 0;
                            if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
                            {
                                bda = ParseTimeSpanText(text7.Substring(0, text7.Length - 1).Trim(), bdb);
                            }
                            else
                            {
                                string text9;
                                if (!text7.Contains(":"))
                                {
                                    text9 = FormatTimeValue(WG.Common.Utils.ConvertToDouble(text7), l, "dd:HH:mm");
                                }
                                else
                                {
                                    text9 = text7.Substring(0, text7.Length - 1);
                                }
                                num3 = int.Parse(text9.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None)[0]);
                                num4 = int.Parse(text9.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None)[1]);
                                if (text9.Split(new char[]
                                {
                                    ':'
                                }, StringSplitOptions.None).Length == 3)
                                {
                                    num5 = int.Parse(text9.Split(new char[]
                                    {
                                        ':'
                                    }, StringSplitOptions.None)[2]);
                                }
                                bda = new TimeSpan(num3, num4, num5, 0);
                            }
                        }
                        else if (l.Contains("timespan"))
                        {
                            if (@if)
                            {
                                string text10 = "";
                                if (ChannelToUpdate.ScrubStrings.Format_Timespan_New)
                                {
                                    text10 = text7.Substring(0, text7.Length - 1).Trim();
                                    bda = ParseTimeSpanText(text10, bdb);
                                }
                                else
                                {
                                    int num6 = 0;
                                    int num7 = 0;
                                    int num8 = 0;
                                    if (!text7.Contains(":"))
                                    {
                                        text10 = FormatTimeValue(WG.Common.Utils.ConvertToDouble(text7), l, "dd:HH:mm");
                                    }
                                    else
                                    {
                                        text10 = text7.Substring(0, text7.Length - 1);
                                    }
                                    if (text10.Split(new char[]
                                    {
                                        ':'
                                    }, StringSplitOptions.None).Length == 3)
                                    {
                                        if (bdb == "days")
                                        {
                                            num6 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[0]);
                                            num7 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[1]);
                                            num8 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[2]);
                                        }
                                        else
                                        {
                                            num7 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[0]);
                                            num8 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[1]);
                                        }
                                    }
                                    if (text10.Split(new char[]
                                    {
                                        ':'
                                    }, StringSplitOptions.None).Length == 2)
                                    {
                                        if (bdb == "days")
                                        {
                                            num6 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[0]);
                                            num7 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[1]);
                                        }
                                        else
                                        {
                                            num7 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[0]);
                                            num8 = int.Parse(text10.Split(new char[]
                                            {
                                                ':'
                                            }, StringSplitOptions.None)[1]);
                                        }
                                    }
                                    bda = new TimeSpan(num6, num7, num8, 0);
                                }
                            }
                            else if (@do)
                            {
                                @add = DateTime.Parse(text7.Substring(0, text7.LastIndexOf(" ")));
                            }
                        }
                        else
                        {
                            ci = WG.Common.Utils.ConvertToDouble(text7.Substring(0, text7.Length - 1));
                        }
                        if (text7.EndsWith("-") && !text7.Contains(">>"))
                        {
                            if (@do)
                            {
                                if (l.Contains("timespan"))
                                {
                                    @and = @or.Subtract(@add);
                                }
                                else
                                {
                                    @or -= bda;
                                }
                            }
                            else if (@if)
                            {
                                @and -= bda;
                                if (@and < new TimeSpan(0L))
                                {
                                    @and = new TimeSpan(0L);
                                }
                            }
                            else
                            {
                                by -= ci;
                            }
                        }
                        if (text7.EndsWith("+") && !text7.Contains(">>"))
                        {
                            if (@do)
                            {
                                @or += bda;
                            }
                            else if (@if)
                            {
                                @and += bda;
                            }
                            else
                            {
                                by += ci;
                            }
                        }
                        if (text7.Contains("*") && !text7.Contains(">>"))
                        {
                            by *= ci;
                        }
                        if (text7.Contains("/") && !text7.Contains(">>") && ci != 0.0)
                        {
                            by /= ci;
                        }
                        if (text7.Contains("and") && !text7.Contains(">>"))
                        {
                            try
                            {
                                by = int.Parse(by.ToString()) & int.Parse(ci.ToString());
                            }
                            catch
                            {
                                text6 = "Cannot perform \"and\" operation on " + by + " with " + ci;
                            }
                        }
                        if (text7.Contains("or") && !text7.Contains("xor") && !text7.Contains(">>"))
                        {
                            try
                            {
                                by = int.Parse(by.ToString()) | int.Parse(ci.ToString());
                            }
                            catch
                            {
                                text6 = "Cannot perform \"or\" operation on " + by + " with " + ci;
                            }
                        }
                        if (text7.Contains("xor") && !text7.Contains(">>"))
                        {
                            try
                            {
                                by = int.Parse(by.ToString()) ^ int.Parse(ci.ToString());
                            }
                            catch
                            {
                                text6 = "Cannot perform \"xor\" operation on " + by + " with " + ci;
                            }
                        }
                        if (text7.Contains("not") && !text7.Contains(">>"))
                        {
                            try
                            {
                                by = (float)(byte)~byte.Parse(by.ToString());
                            }
                            catch
                            {
                                text6 = "Cannot perform \"not\" operation on " + by;
                            }
                        }
                        if (text7.Contains("shiftl") && !text7.Contains(">>"))
                        {
                            try
                            {
                                by = int.Parse(by.ToString()) << int.Parse(ci.ToString());
                            }
                            catch
                            {
                                text6 = "Cannot perform \"shiftl\" operation on " + by + " with " + ci;
                            }
                        }
                        if (text7.Contains("shiftr") && !text7.Contains(">>"))
                        {
                            try
                            {
                                by = int.Parse(by.ToString()) >> int.Parse(ci.ToString());
                            }
                            catch
                            {
                                text6 = "Cannot perform \"shiftr\" operation on " + by + " with " + ci;
                            }
                        }
                        if (s && !Silent)
                        {
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Calculate " + text7, true, WG.common.logger.Log.OutputType.GUI);
                            if (text6 != "")
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     !! " + text6 + " !!", true, WG.common.logger.Log.OutputType.GUI);
                            }
                            if (@do)
                            {
                                if (!l.Contains("timespan"))
                                {
                                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatDate(@or, l, bdb), true, WG.common.logger.Log.OutputType.GUI);
                                }
                                else
                                {
                                    WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeSpan(@and, bdb), true, WG.common.logger.Log.OutputType.GUI);
                                }
                            }
                            else if (@if)
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeSpan(@and, bdb), true, WG.common.logger.Log.OutputType.GUI);
                            }
                            else
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeValue(by, l, bdb), true, WG.common.logger.Log.OutputType.GUI);
                            }
                        }
                    }
                }
                else
                {
                    string[] array11 = new string[]
                    {
                        ">> "
                    };
                    string[] array12 = b.Split(array11, StringSplitOptions.RemoveEmptyEntries);
                    string[] array13 = new string[1];
                    if (p == "string")
                    {
                        if (b.Trim().LastIndexOf('#') == b.Trim().Length - 1)
                        {
                            array13[0] = array12[0].Replace("#", "").Trim();
                            if (array12.Length > 1)
                            {
                                array13[0] = array12[1].Replace("#", "").Trim();
                                a = array12[0].Substring(0, array12[0].Length);
                            }
                            array13[0] = array13[0].Substring(1, array13[0].Length - 2);
                            by = (double)(a.Split(array13, StringSplitOptions.None).Length - 1);
                            if (s && !Silent)
                            {
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Calculate \"" + array13[0].Replace("!?double!?", "\"").Replace("!?single!?", "'") + "\" # (count)", true, WG.common.logger.Log.OutputType.GUI);
                                WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeValue(by, l, bdb), true, WG.common.logger.Log.OutputType.GUI);
                            }
                        }
                    }
                    else if (b.Trim().LastIndexOf('#') == b.Trim().Length - 1)
                    {
                        if (array12.Length > 1)
                        {
                            a = array12[0].Substring(0, array12[0].Length);
                        }
                        string[] array14;
                        switch (p)
                        {
                            case "char":
                                by = (double)a.Length;
                                break;
                            case "word":
                                a = a.Replace("|", " ");
                                by = (double)a.Split(new char[]
                                {
                                    ' '
                                }, StringSplitOptions.None).Length;
                                break;
                            case "sentence":
                                array14 = a.Split(new char[]
                                {
                                    '.',
                                    '?',
                                    '!',
                                    '|'
                                }, StringSplitOptions.RemoveEmptyEntries);
                                by = (double)array14.Length;
                                break;
                            case "paragraph":
                                a = a.Replace("\\a", "##a##").Replace("\n\r", "\a").Replace("\r\n", "\a");
                                array14 = a.Split(new char[]
                                {
                                    '\n',
                                    '\r',
                                    '\a'
                                }, StringSplitOptions.RemoveEmptyEntries);
                                by = (double)array14.Length;
                                break;
                            case "element":
                                array14 = a.Split(new char[]
                                {
                                    '|'
                                }, StringSplitOptions.None);
                                by = (double)array14.Length;
                                break;
                        }
                        if (s && !Silent)
                        {
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Calculate  # , type=" + p + " ; length", true, WG.common.logger.Log.OutputType.GUI);
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeValue(by, l, bdb), true, WG.common.logger.Log.OutputType.GUI);
                        }
                    }
                    if (b.Trim().LastIndexOf('@') == b.Trim().Length - 1)
                    {
                        array13[0] = array12[0].Replace("-@", "").Replace("@", "").Trim();
                        if (array12.Length > 1)
                        {
                            array13[0] = array12[1].Replace("-@", "").Replace("@", "").Trim();
                            a = array12[0].Substring(0, array12[0].Length);
                        }
                        if (array13[0] != "" && array13[0].Length > 1)
                        {
                            array13[0] = array13[0].Trim('"');
                        }
                        string text11 = "@ (index-of)";
                        if (b.Trim().EndsWith("-@"))
                        {
                            text11 = "-@ (last-index-of)";
                        }
                        string[] array15;
                        int i;
                        switch (p)
                        {
                            case "char":
                                by = (double)a.IndexOf(array13[0]);
                                if (text11 == "-@ (last-index-of)")
                                {
                                    by = (double)a.LastIndexOf(array13[0]);
                                    break;
                                }
                                break;
                            case "word":
                                {
                                    a = a.Replace("|", " ");
                                    array15 = a.Split(new char[]
                                    {
                                        ' '
                                    }, StringSplitOptions.None);
                                    if (text11 == "@ (index-of)")
                                    {
                                        int j = 0;
                                        while (j < array15.Length && !array15[j].Contains(array13[0]))
                                        {
                                            j++;
                                        }
                                        if (j == array15.Length)
                                        {
                                            j = -1;
                                        }
                                        by = (double)j;
                                        break;
                                    }
                                    for (i = array15.Length - 1; i > -1; i--)
                                    {
                                        if (array15[i].Contains(array13[0]))
                                        {
                                            break;
                                        }
                                    }
                                    by = (double)i;
                                    break;
                                }
                            case "sentence":
                                {
                                    array15 = a.Split(new char[]
                                    {
                                        '.',
                                        '?',
                                        '!',
                                        '|'
                                    }, StringSplitOptions.RemoveEmptyEntries);
                                    if (text11 == "@ (index-of)")
                                    {
                                        int k = 0;
                                        while (k < array15.Length && !array15[k].Contains(array13[0]))
                                        {
                                            k++;
                                        }
                                        if (k == array15.Length)
                                        {
                                            k = -1;
                                        }
                                        by = (double)k;
                                        break;
                                    }
                                    for (i = array15.Length - 1; i > -1; i--)
                                    {
                                        if (array15[i].Contains(array13[0]))
                                        {
                                            break;
                                        }
                                    }
                                    by = (double)i;
                                    break;
                                }
                            case "paragraph":
                                {
                                    a = a.Replace("\\a", "##a##").Replace("\n\r", "\a").Replace("\r\n", "\a");
                                    array15 = a.Split(new char[]
                                    {
                                        '\n',
                                        '\r',
                                        '\a'
                                    }, StringSplitOptions.RemoveEmptyEntries);
                                    if (text11 == "@ (index-of)")
                                    {
                                        array13[0] = array13[0].Replace("\\a", "##a##");
                                        int l2 = 0;
                                        while (l2 < array15.Length && !array15[l2].Contains(array13[0]))
                                        {
                                            l2++;
                                        }
                                        if (l2 == array15.Length)
                                        {
                                            l2 = -1;
                                        }
                                        by = (double)l2;
                                        break;
                                    }
                                    array13[0] = array13[0].Replace("\\a", "##a##");
                                    for (i = array15.Length - 1; i > -1; i--)
                                    {
                                        if (array15[i].Contains(array13[0]))
                                        {
                                            break;
                                        }
                                    }
                                    by = (double)i;
                                    break;
                                }
                            case "element":
                                {
                                    array15 = a.Split(new char[]
                                    {
                                        '|'
                                    }, StringSplitOptions.RemoveEmptyEntries);
                                    if (text11 == "@ (index-of)")
                                    {
                                        int l2 = 0;
                                        while (l2 < array15.Length && !array15[l2].Contains(array13[0]))
                                        {
                                            l2++;
                                        }
                                        if (l2 == array15.Length)
                                        {
                                            l2 = -1;
                                        }
                                        by = (double)l2;
                                        break;
                                    }
                                    for (i = array15.Length - 1; i > -1; i--)
                                    {
                                        if (array15[i].Contains(array13[0]))
                                        {
                                            break;
                                        }
                                    }
                                    by = (double)i;
                                    break;
                                }
                            default:
                                by = (double)a.IndexOf(array13[0]);
                                if (text11 == "-@ (last-index-of)")
                                {
                                    by = (double)a.LastIndexOf(array13[0]);
                                }
                                break;
                        }
                        if (s && !Silent)
                        {
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, string.Concat(new string[]
                            {
                                "     Calculate \"",
                                array13[0].Replace("!?double!?", "\"").Replace("!?single!?", "'"),
                                "\" ",
                                text11
                            }), true, WG.common.logger.Log.OutputType.GUI);
                            WG.common.logger.Log.LogLine(WG.common.logger.Log.Lvl.INFO, "     Result = " + FormatTimeValue(by, l, bdb), true, WG.common.logger.Log.OutputType.GUI);
                        }
                    }
                }
            }
            else
            {
                by = WG.Common.Utils.ConvertToDouble(a);
            }
            if (l != "productiondate" && l != "chartodec")
            {
                if (@do)
                {
                    if (!l.Contains("timespan"))
                    {
                        @as = FormatDate(@or, l, bdb);
                    }
                    else
                    {
                        @as = FormatTimeSpan(@and, bdb);
                    }
                }
                else if (@if)
                {
                    @as = FormatTimeSpan(@and, bdb);
                }
                else
                {
                    @as = FormatTimeValue(by, l, bdb);
                }
            }
            return @as;
        }

        private string FormatEpoch(DateTime a, string b)
        {
            string result = "";
            switch (b)
            {
                case "vba":
                    result = (a - new DateTime(1899, 12, 30)).Days.ToString();
                    break;
                case "unix":
                    result = ((a.Ticks - 621355968000000000L) / 10000000L).ToString();
                    break;
                case "java":
                    result = ((a.Ticks - 621355968000000000L) / 10000L).ToString();
                    break;
                case "ticks":
                    result = a.Ticks.ToString();
                    break;
            }
            return result;
        }

        private string FormatDate(DateTime a, string b, string l)
        {
            if (b.Contains("utc"))
            {
                a = a.Add(utcOffset);
            }
            string result;
            if (l != "vba" && l != "unix" && l != "java" && l != "ticks")
            {
                result = a.ToString(l, CultureInfo.CurrentCulture);
            }
            else
            {
                result = FormatEpoch(a, l);
            }
            return result;
        }

        private string FormatTimeSpan(TimeSpan a, string b)
        {
            string result = "";
            int num = a.Days;
            int num2 = a.Hours;
            int num3 = a.Minutes;
            if (b == "days")
            {
                result = num + ":" + num2 + ":" + num3;
            }
            if (b == "hours")
            {
                result = num2 + ":" + num3;
            }
            return result;
        }
    }
}
