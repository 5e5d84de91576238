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
            foreach (BaseXmltv_ElementWithLang e in all.Append(Premiere))
            {
                if (e != null && string.IsNullOrEmpty(e.Lang))
                {
                    e.Lang = lang;
                }
            }
        }

        public XmlElement Export(XmlDocument doc)
        {
            if (!string.IsNullOrEmpty(DefaultLang))
            {
                ApplyDefautlLanguage(DefaultLang);
            }
            XmlElement e = doc.CreateElement("programme");
            BaseXmltv_Element.SetAttr(e, "start", Start?.ToString(null, null));
            BaseXmltv_Element.SetAttr(e, "stop", Stop?.ToString(null, null));
            BaseXmltv_Element.SetAttr(e, "channel", Channel);
            IEnumerable<BaseXmltv_Element> children = Titles.Cast<BaseXmltv_Element>().Concat(SubTitles).Concat(Descriptions)
                .Append(Credits).Append(date).Concat(Categories).Concat(Icons).Concat(Urls).Concat(Countries).Concat(EpisodeNums)
                .Append(Video).Append(PreviouslyShown).Append(Premiere).Concat(Subtitles).Concat(Ratings).Concat(StarRatings);
            foreach (BaseXmltv_Element child in children)
            {
                XmlElement x = child?.Export(doc);
                if (x != null && (x.HasChildNodes || x.HasAttributes || child.Flag))
                {
                    e.AppendChild(x);
                }
            }
            return e;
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
            return attributes != null && attributes.TryGetValue(key, out string v) && !string.IsNullOrEmpty(v) ? v : null;
        }

        internal static void SetAttr(XmlElement e, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                e.SetAttribute(name, value);
            }
        }

        public virtual XmlElement Export(XmlDocument doc)
        {
            XmlElement e = doc.CreateElement(name);
            if (!string.IsNullOrEmpty(Value))
            {
                e.InnerText = Value;
            }
            return e;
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
            XmlElement e = base.Export(doc);
            SetAttr(e, "lang", Lang);
            return e;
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
            XmlElement e = base.Export(doc);
            SetAttr(e, "role", Role);
            SetAttr(e, "guest", Guest);
            return e;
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
            XmlElement e = base.Export(doc);
            foreach (BaseXmltv_Element c in Directors.Cast<BaseXmltv_Element>().Concat(Actors).Concat(Writers).Concat(Producers).Concat(Composers).Concat(Presenters).Concat(Commentators))
            {
                e.AppendChild(c.Export(doc));
            }
            return e;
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
            XmlElement e = doc.CreateElement("icon");
            SetAttr(e, "src", Value);
            SetAttr(e, "width", Width);
            SetAttr(e, "height", Height);
            return e;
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
            XmlElement e = doc.CreateElement(name);
            SetAttr(e, "system", System);
            e.AppendChild(new BaseXmltv_Element("value", Value).Export(doc));
            foreach (Icon icon in Icons)
            {
                e.AppendChild(icon.Export(doc));
            }
            return e;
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
            XmlElement e = base.Export(doc);
            foreach (BaseXmltv_Element c in new BaseXmltv_Element[] { Aspect, Quality })
            {
                if (!string.IsNullOrEmpty(c?.Value))
                {
                    e.AppendChild(c.Export(doc));
                }
            }
            return e;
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
            XmlElement e = base.Export(doc);
            SetAttr(e, "type", Type);
            return e;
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
            XmlElement e = base.Export(doc);
            SetAttr(e, "start", Start);
            SetAttr(e, "channel", Channel);
            return e;
        }
    }

    // an XMLTV time "yyyyMMddHHmmss +hhmm"; a missing offset means UTC
    public class XmltvDateTime
    {
        private readonly DateTime time;
        private readonly TimeSpan offset;

        public XmltvDateTime(string value)
        {
            Match m = Regex.Match(value ?? "", @"^\s*(\d{8,14})\s*(?:([+-])(\d\d):?(\d\d))?");
            if (!m.Success)
            {
                throw new FormatException("Invalid xmltv time: " + value);
            }
            time = DateTime.ParseExact(m.Groups[1].Value.PadRight(14, '0'), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (m.Groups[2].Success)
            {
                offset = new TimeSpan(int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value), 0);
                offset = m.Groups[2].Value == "-" ? offset.Negate() : offset;
            }
        }

        // as local time of the zone (null: keep the own offset); format is that of the date part
        public string ToString(TimeZones.Zone zone, string format)
        {
            DateTime local = time;
            TimeSpan off = offset;
            if (zone != null)
            {
                DateTime utc = time - offset;
                local = zone.ConvertToLocal(utc);
                off = local - utc;
            }
            return local.ToString(format ?? "yyyyMMddHHmmss", CultureInfo.InvariantCulture) + " " + (off < TimeSpan.Zero ? "-" : "+") + off.Duration().ToString("hhmm");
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
            if (TryParse(system, value, out EpisodeNum p))
            {
                Series = p.Series;
                SeriesTotal = p.SeriesTotal;
                Episode = p.Episode;
                EpisodeTotal = p.EpisodeTotal;
                Part = p.Part;
                PartTotal = p.PartTotal;
                SubPartsRatio = p.SubPartsRatio;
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
            EpisodeNum n = new EpisodeNum(value, (Dictionary<string, string>)null) { System = system };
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
            Match m = Regex.Match(text, regex, RegexOptions.IgnoreCase);
            int found = 0;
            for (int i = 0; i < Keys.Length; i++)
            {
                int v = -1;
                if (m.Success && m.Groups[Keys[i]].Success && m.Groups[Keys[i]].Value != "")
                {
                    v = int.Parse(m.Groups[Keys[i]].Value) + add[i];
                    found++;
                }
                switch (i)
                {
                    case 0: n.Series = v; break;
                    case 1: n.SeriesTotal = v; break;
                    case 2: n.Episode = v; break;
                    case 3: n.EpisodeTotal = v; break;
                    case 4: n.Part = v; break;
                    default: n.PartTotal = v; break;
                }
            }
            n.SubPartsRatio = found / 6f;
            return n;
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
            int[] v = { Series, SeriesTotal, Episode, EpisodeTotal, Part, PartTotal };
            Func<int, string> num = x => x < 0 ? "" : x.ToString();
            if (system == "xmltv_ns")
            {
                Func<int, string> part = i => (v[i] < 1 ? "" : (v[i] - 1).ToString()) + (v[i + 1] < 0 ? "" : "/" + v[i + 1]);
                return part(0) + "." + part(2) + "." + part(4);
            }
            if (system != "onscreen")
            {
                return Value;
            }
            if (string.IsNullOrWhiteSpace(numberFormat))
            {
                return string.Join(" ", new[] { 0, 2, 4 }.Where(i => v[i] >= 0).Select(i => "SEP"[i / 2] + num(v[i]) + (v[i + 1] < 0 ? "" : "/" + v[i + 1])));
            }
            return Regex.Replace(numberFormat, @"'(St|Et|Pt|S|E|P)([01])'", m =>
            {
                int x = v[Array.FindIndex(Keys, k => k.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))];
                return x < 0 ? "" : m.Groups[2].Value == "0" ? x.ToString("00") : x.ToString();
            }, RegexOptions.IgnoreCase);
        }

        public override XmlElement Export(XmlDocument doc)
        {
            XmlElement e = base.Export(doc);
            SetAttr(e, "system", System);
            return e;
        }
    }
}
