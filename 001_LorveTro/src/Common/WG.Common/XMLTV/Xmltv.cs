using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using WG.common.timezone;

namespace WG.common.xmltv
{
    // the XMLTV model (xmltv.dtd); every element writes itself with Export
    public class programme
    {
        public string Channel { get; set; }
        public XmltvDateTime Start { get; set; }
        public XmltvDateTime Stop { get; set; }
        public string DefaultLang { get; set; }
        public List<Title> Titles { get; set; } = new List<Title>();
        public List<SubTitle> SubTitles { get; set; } = new List<SubTitle>();
        public List<Description> Descriptions { get; set; } = new List<Description>();
        public Credits Credits { get; set; } = new Credits();
        public date date { get; set; }
        public List<Category> Categories { get; set; } = new List<Category>();
        public List<Icon> Icons { get; set; } = new List<Icon>();
        public List<Url> Urls { get; set; } = new List<Url>();
        public List<Country> Countries { get; set; } = new List<Country>();
        public List<EpisodeNum> EpisodeNums { get; set; } = new List<EpisodeNum>();
        public Video Video { get; set; }
        public PreviouslyShown PreviouslyShown { get; set; }
        public Premiere Premiere { get; set; }
        public List<Subtitles> Subtitles { get; set; } = new List<Subtitles>();
        public List<Rating> Ratings { get; set; } = new List<Rating>();
        public List<StarRating> StarRatings { get; set; } = new List<StarRating>();

        // gives every language element without lang the given language
        public void ApplyDefautlLanguage(string lang)
        {
            IEnumerable<BaseXmltv_ElementWithLang> all = Titles.Cast<BaseXmltv_ElementWithLang>().Concat(SubTitles).Concat(Descriptions).Concat(Categories).Concat(Countries);
            foreach (BaseXmltv_ElementWithLang element in all.Append(Premiere))
            {
                if (element != null && string.IsNullOrEmpty(element.Lang))
                {
                    element.Lang = lang;
                }
            }
        }

        public XmlElement Export(XmlDocument doc)
        {
            if (!string.IsNullOrEmpty(DefaultLang))
            {
                ApplyDefautlLanguage(DefaultLang);
            }
            XmlElement element = doc.CreateElement("programme");
            BaseXmltv_Element.SetAttr(element, "start", Start?.ToString(null, null));
            BaseXmltv_Element.SetAttr(element, "stop", Stop?.ToString(null, null));
            BaseXmltv_Element.SetAttr(element, "channel", Channel);
            IEnumerable<BaseXmltv_Element> children = Titles.Cast<BaseXmltv_Element>().Concat(SubTitles).Concat(Descriptions)
                .Append(Credits).Append(date).Concat(Categories).Concat(Icons).Concat(Urls).Concat(Countries).Concat(EpisodeNums)
                .Append(Video).Append(PreviouslyShown).Append(Premiere).Concat(Subtitles).Concat(Ratings).Concat(StarRatings);
            foreach (BaseXmltv_Element child in children)
            {
                XmlElement childElement = child?.Export(doc);
                if (childElement != null && (childElement.HasChildNodes || childElement.HasAttributes || child.Flag))
                {
                    element.AppendChild(childElement);
                }
            }
            return element;
        }
    }

    public class BaseXmltv_Element
    {
        protected readonly string name;

        public BaseXmltv_Element(string name, string value)
        {
            this.name = name;
            Value = value;
        }

        public string Value { get; set; }

        // written even when empty (premiere, previously-shown, subtitles)
        internal virtual bool Flag => false;

        internal static string Get(Dictionary<string, string> attributes, string key)
        {
            return attributes != null && attributes.TryGetValue(key, out string attributeValue) && !string.IsNullOrEmpty(attributeValue) ? attributeValue : null;
        }

        internal static void SetAttr(XmlElement element, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                element.SetAttribute(name, value);
            }
        }

        public virtual XmlElement Export(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement(name);
            if (!string.IsNullOrEmpty(Value))
            {
                element.InnerText = Value;
            }
            return element;
        }

        public override string ToString()
        {
            return Value;
        }
    }

    public class BaseXmltv_ElementWithLang : BaseXmltv_Element
    {
        public BaseXmltv_ElementWithLang(string name, string value, Dictionary<string, string> attributes) : base(name, value)
        {
            Lang = Get(attributes, "lang");
        }

        public string Lang { get; set; }

        public static List<string> SupportedAttributes() => new List<string> { "lang" };

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = base.Export(doc);
            SetAttr(element, "lang", Lang);
            return element;
        }
    }

    public class Title : BaseXmltv_ElementWithLang { public Title(string value, Dictionary<string, string> attributes) : base("title", value, attributes) { } }
    public class SubTitle : BaseXmltv_ElementWithLang { public SubTitle(string value, Dictionary<string, string> attributes) : base("sub-title", value, attributes) { } }
    public class Description : BaseXmltv_ElementWithLang { public Description(string value, Dictionary<string, string> attributes) : base("desc", value, attributes) { } }
    public class Category : BaseXmltv_ElementWithLang { public Category(string value, Dictionary<string, string> attributes) : base("category", value, attributes) { } }
    public class Country : BaseXmltv_ElementWithLang { public Country(string value, Dictionary<string, string> attributes) : base("country", value, attributes) { } }
    public class Premiere : BaseXmltv_ElementWithLang { public Premiere(string value, Dictionary<string, string> attributes) : base("premiere", value, attributes) { } internal override bool Flag => true; }
    public class Director : BaseXmltv_Element { public Director(string value) : base("director", value) { } }
    public class Writer : BaseXmltv_Element { public Writer(string value) : base("writer", value) { } }
    public class Producer : BaseXmltv_Element { public Producer(string value) : base("producer", value) { } }
    public class Composer : BaseXmltv_Element { public Composer(string value) : base("composer", value) { } }
    public class Presenter : BaseXmltv_Element { public Presenter(string value) : base("presenter", value) { } }
    public class Commentator : BaseXmltv_Element { public Commentator(string value) : base("commentator", value) { } }
    public class Url : BaseXmltv_Element { public Url(string value) : base("url", value) { } }
    public class date : BaseXmltv_Element { public date(string value) : base("date", value) { } }
    public class Aspect : BaseXmltv_Element { public Aspect(string value) : base("aspect", value) { } }
    public class Quality : BaseXmltv_Element { public Quality(string value) : base("quality", value) { } }

    public class Actor : BaseXmltv_Element
    {
        public Actor(string value, Dictionary<string, string> attributes) : base("actor", value)
        {
            Role = Get(attributes, "role");
            Guest = Get(attributes, "guest");
        }

        public string Role { get; set; }
        public string Guest { get; set; }

        public static List<string> SupportedAttributes() => new List<string> { "role", "guest" };

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = base.Export(doc);
            SetAttr(element, "role", Role);
            SetAttr(element, "guest", Guest);
            return element;
        }
    }

    public class Credits : BaseXmltv_Element
    {
        public Credits() : base("credits", null) { }

        public List<Director> Directors { get; set; } = new List<Director>();
        public List<Actor> Actors { get; set; } = new List<Actor>();
        public List<Writer> Writers { get; set; } = new List<Writer>();
        public List<Producer> Producers { get; set; } = new List<Producer>();
        public List<Composer> Composers { get; set; } = new List<Composer>();
        public List<Presenter> Presenters { get; set; } = new List<Presenter>();
        public List<Commentator> Commentators { get; set; } = new List<Commentator>();

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = base.Export(doc);
            foreach (BaseXmltv_Element person in Directors.Cast<BaseXmltv_Element>().Concat(Actors).Concat(Writers).Concat(Producers).Concat(Composers).Concat(Presenters).Concat(Commentators))
            {
                element.AppendChild(person.Export(doc));
            }
            return element;
        }
    }

    // <icon src width height/>; the value is the src
    public class Icon : BaseXmltv_Element
    {
        public Icon(string value, Dictionary<string, string> attributes) : base("icon", string.IsNullOrEmpty(value) ? Get(attributes, "src") : value)
        {
            Width = Get(attributes, "width");
            Height = Get(attributes, "height");
        }

        public string Width { get; set; }
        public string Height { get; set; }

        public static List<string> SupportedAttributes() => new List<string> { "src", "width", "height" };

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("icon");
            SetAttr(element, "src", Value);
            SetAttr(element, "width", Width);
            SetAttr(element, "height", Height);
            return element;
        }
    }

    // <rating system><value/><icon/></rating>, <star-rating> alike
    public class RatingGeneric : BaseXmltv_Element
    {
        public RatingGeneric(string name, string value, Dictionary<string, string> attributes) : base(name, value)
        {
            System = Get(attributes, "system");
        }

        public string System { get; set; }
        public List<Icon> Icons { get; set; } = new List<Icon>();

        public static List<string> SupportedAttributes() => new List<string> { "system" };

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement(name);
            SetAttr(element, "system", System);
            element.AppendChild(new BaseXmltv_Element("value", Value).Export(doc));
            foreach (Icon icon in Icons)
            {
                element.AppendChild(icon.Export(doc));
            }
            return element;
        }
    }

    public class Rating : RatingGeneric { public Rating(string value, Dictionary<string, string> attributes) : base("rating", value, attributes) { } }
    public class StarRating : RatingGeneric { public StarRating(string value, Dictionary<string, string> attributes) : base("star-rating", value, attributes) { } }

    public class Video : BaseXmltv_Element
    {
        public Video(Dictionary<string, string> attributes) : base("video", null) { }

        public Aspect Aspect { get; set; }
        public Quality Quality { get; set; }

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = base.Export(doc);
            foreach (BaseXmltv_Element child in new BaseXmltv_Element[] { Aspect, Quality })
            {
                if (!string.IsNullOrEmpty(child?.Value))
                {
                    element.AppendChild(child.Export(doc));
                }
            }
            return element;
        }
    }

    public class Subtitles : BaseXmltv_Element
    {
        public Subtitles(Dictionary<string, string> attributes) : base("subtitles", null)
        {
            Type = Get(attributes, "type");
        }

        public string Type { get; set; }

        internal override bool Flag => true;

        public static List<string> SupportedAttributes() => new List<string> { "type" };

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = base.Export(doc);
            SetAttr(element, "type", Type);
            return element;
        }
    }

    public class PreviouslyShown : BaseXmltv_Element
    {
        public PreviouslyShown(Dictionary<string, string> attributes) : base("previously-shown", null)
        {
            Start = Get(attributes, "start");
            Channel = Get(attributes, "channel");
        }

        public string Start { get; set; }
        public string Channel { get; set; }

        internal override bool Flag => true;

        public static List<string> SupportedAttributes() => new List<string> { "start", "channel" };

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = base.Export(doc);
            SetAttr(element, "start", Start);
            SetAttr(element, "channel", Channel);
            return element;
        }
    }

    // an XMLTV time "yyyyMMddHHmmss +hhmm"; a missing offset means UTC
    public class XmltvDateTime
    {
        private readonly DateTime time;
        private readonly TimeSpan offset;

        public XmltvDateTime(string value)
        {
            Match match = Regex.Match(value ?? "", @"^\s*(\d{8,14})\s*(?:([+-])(\d\d):?(\d\d))?");
            if (!match.Success)
            {
                throw new FormatException("Invalid xmltv time: " + value);
            }
            time = DateTime.ParseExact(match.Groups[1].Value.PadRight(14, '0'), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (match.Groups[2].Success)
            {
                offset = new TimeSpan(int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value), 0);
                offset = match.Groups[2].Value == "-" ? offset.Negate() : offset;
            }
        }

        // as local time of the zone (null: keep the own offset); format is that of the date part
        public string ToString(TimeZones.Zone zone, string format)
        {
            DateTime local = time;
            TimeSpan localOffset = offset;
            if (zone != null)
            {
                DateTime utc = time - offset;
                local = zone.ConvertToLocal(utc);
                localOffset = local - utc;
            }
            return local.ToString(format ?? "yyyyMMddHHmmss", CultureInfo.InvariantCulture) + " " + (localOffset < TimeSpan.Zero ? "-" : "+") + localOffset.Duration().ToString("hhmm");
        }
    }

    // <episode-num system>; numbers are human (one-based), -1 when unknown
    public class EpisodeNum : BaseXmltv_Element
    {
        public EpisodeNum(string value, Dictionary<string, string> attributes) : base("episode-num", value)
        {
            System = Get(attributes, "system");
        }

        // throws when the value is not valid in the system
        public EpisodeNum(string value, string system) : base("episode-num", value)
        {
            System = system;
            if (TryParse(system, value, out EpisodeNum parsed))
            {
                Series = parsed.Series;
                SeriesTotal = parsed.SeriesTotal;
                Episode = parsed.Episode;
                EpisodeTotal = parsed.EpisodeTotal;
                Part = parsed.Part;
                PartTotal = parsed.PartTotal;
                SubPartsRatio = parsed.SubPartsRatio;
            }
            if (system == "xmltv_ns" && Parse(system, value).SubPartsRatio == 0)
            {
                throw new FormatException("'" + value + "' is not an xmltv_ns episode-num");
            }
        }

        public string System { get; set; }
        public int Series { get; set; } = -1;
        public int SeriesTotal { get; set; } = -1;
        public int Episode { get; set; } = -1;
        public int EpisodeTotal { get; set; } = -1;
        public int Part { get; set; } = -1;
        public int PartTotal { get; set; } = -1;
        // share of the six numbers found
        public float SubPartsRatio { get; set; }

        public static List<string> SupportedAttributes() => new List<string> { "system" };

        private static readonly string[] Keys = { "S", "St", "E", "Et", "P", "Pt" };

        // numberFormat (onscreen only) e.g. "S'S1'E'E1'": 'S' 'St' 'E' 'Et' 'P' 'Pt' followed by 1 (plain) or 0 (two digits)
        public static EpisodeNum Parse(string system, string value, string numberFormat = null)
        {
            EpisodeNum episodeNum = new EpisodeNum(value, (Dictionary<string, string>)null) { System = system };
            string text = Regex.Replace(value ?? "", @"\s", "");
            string regex;
            int[] add = { 0, 0, 0, 0, 0, 0 };
            if (system == "xmltv_ns")
            {
                regex = @"^(?<S>\d*)(?:/(?<St>\d*))?\.(?<E>\d*)(?:/(?<Et>\d*))?\.(?<P>\d*)(?:/(?<Pt>\d*))?$";
                add = new[] { 1, 0, 1, 0, 1, 0 };
            }
            else if (string.IsNullOrWhiteSpace(numberFormat))
            {
                regex = @"^(?:S(?<S>\d+)(?:/(?<St>\d+))?)?(?:E(?<E>\d+)(?:/(?<Et>\d+))?)?(?:P(?<P>\d+)(?:/(?<Pt>\d+))?)?$";
            }
            else
            {
                regex = string.Join("", Regex.Split(Regex.Replace(numberFormat, @"\s", ""), @"('(?:St|Et|Pt|S|E|P)[01]')", RegexOptions.IgnoreCase)
                    .Select(p => Regex.IsMatch(p, @"^'(St|Et|Pt|S|E|P)[01]'$", RegexOptions.IgnoreCase) ? "(?<" + Keys.First(k => k.Equals(p.Substring(1, p.Length - 3), StringComparison.OrdinalIgnoreCase)) + @">\d+)" : Regex.Escape(p)));
            }
            Match match = Regex.Match(text, regex, RegexOptions.IgnoreCase);
            int found = 0;
            for (int i = 0; i < Keys.Length; i++)
            {
                int number = -1;
                if (match.Success && match.Groups[Keys[i]].Success && match.Groups[Keys[i]].Value != "")
                {
                    number = int.Parse(match.Groups[Keys[i]].Value) + add[i];
                    found++;
                }
                switch (i)
                {
                    case 0: episodeNum.Series = number; break;
                    case 1: episodeNum.SeriesTotal = number; break;
                    case 2: episodeNum.Episode = number; break;
                    case 3: episodeNum.EpisodeTotal = number; break;
                    case 4: episodeNum.Part = number; break;
                    default: episodeNum.PartTotal = number; break;
                }
            }
            episodeNum.SubPartsRatio = found / 6f;
            return episodeNum;
        }

        public static bool TryParse(string system, string value, string numberFormat, out EpisodeNum result)
        {
            try
            {
                result = Parse(system, value, numberFormat);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        public static bool TryParse(string system, string value, out EpisodeNum result)
        {
            return TryParse(system, value, null, out result);
        }

        // xmltv_ns "s.e.p" zero-based with "/total"; onscreen "S1 E2 P1" or after numberFormat
        public string ToString(string system, string numberFormat = null)
        {
            int[] values = { Series, SeriesTotal, Episode, EpisodeTotal, Part, PartTotal };
            Func<int, string> formatNumber = x => x < 0 ? "" : x.ToString();
            if (system == "xmltv_ns")
            {
                Func<int, string> part = i => (values[i] < 1 ? "" : (values[i] - 1).ToString()) + (values[i + 1] < 0 ? "" : "/" + values[i + 1]);
                return part(0) + "." + part(2) + "." + part(4);
            }
            if (system != "onscreen")
            {
                return Value;
            }
            if (string.IsNullOrWhiteSpace(numberFormat))
            {
                return string.Join(" ", new[] { 0, 2, 4 }.Where(i => values[i] >= 0).Select(i => "SEP"[i / 2] + formatNumber(values[i]) + (values[i + 1] < 0 ? "" : "/" + values[i + 1])));
            }
            return Regex.Replace(numberFormat, @"'(St|Et|Pt|S|E|P)([01])'", match =>
            {
                int number = values[Array.FindIndex(Keys, k => k.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase))];
                return number < 0 ? "" : match.Groups[2].Value == "0" ? number.ToString("00") : number.ToString();
            }, RegexOptions.IgnoreCase);
        }

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement element = base.Export(doc);
            SetAttr(element, "system", System);
            return element;
        }
    }
}
