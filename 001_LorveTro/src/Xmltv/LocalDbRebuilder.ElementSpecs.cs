using System.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WG.common.xmltv;


namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        private partial class ElementRules
        {
            private static char altSeparator = '␟';

            private static string emptyMarker = altSeparator.ToString();

            private static string currentSeparator = "|";

            private static bool hasMdbData = false;

            private void ParseElementSpec(string spec, out bool hasMaxElements, out string layout, out string[] options, out string separator)
            {
                hasMaxElements = false;
                layout = spec;
                options = null;
                separator = "|";
                string[] array = spec.Substring(spec.IndexOf("[") + 1).Replace("]", "").Split(',');
                options = new string[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    if (array[i].Contains("max_elements"))
                    {
                        hasMaxElements = true;
                        options[0] = array[i];
                        break;
                    }
                }
                if (hasMaxElements)
                {
                    int num = 1;
                    spec = spec.Replace("\n", "\r");
                    Match match = Regex.Match(spec, "\\((.+?)\\)\\s??\\[");
                    if (match.Success && match.Groups.Count > 1)
                    {
                        separator = match.Groups[1].Value;
                        layout = spec.Replace("(" + separator + ")", "( #@# )");
                    }
                    else
                    {
                        layout = spec.Insert(spec.LastIndexOf("["), "( #@# )");
                    }
                    if (options.Length > 1)
                    {
                        for (int j = 0; j < array.Length; j++)
                        {
                            if (!array[j].Contains("max_elements"))
                            {
                                options[num] = array[j];
                                num++;
                            }
                        }
                        return;
                    }
                }
                else
                {
                    options = array;
                }
            }

            private static string TrimSuffixText(string text, string suffix)
            {
                if (text.EndsWith(suffix))
                {
                    return text.Substring(0, text.Length - suffix.Length);
                }
                return text;
            }

            private static string TrimSuffixChar(string text, char suffix)
            {
                if (text.EndsWith(suffix))
                {
                    return text.Substring(0, text.Length - 1);
                }
                return text;
            }

            private static string TrimPrefixText(string text, string prefix)
            {
                if (text.StartsWith(prefix))
                {
                    return text.Substring(prefix.Length);
                }
                return text;
            }

            private static string TrimPrefixChar(string text, char prefix)
            {
                if (text.StartsWith(prefix))
                {
                    return text.Substring(1);
                }
                return text;
            }

            private static void ReplaceInTextNodes(XmlNode node, string oldValue, string newValue)
            {
                if (node.NodeType == XmlNodeType.Text)
                {
                    node.Value = node.Value.Replace(oldValue, newValue);
                }
                foreach (XmlNode child in node.ChildNodes)
                {
                    ReplaceInTextNodes(child, oldValue, newValue);
                }
            }

            private void ReadProgrammeNode(XmlNode programme)
            {
                ReplaceInTextNodes(programme, "|", "!??!");
                XmlNode xmlNode;
                bool flag = false;
                foreach (XmlNode item in programme.SelectNodes("./title"))
                {
                    titleText = titleText + item.InnerText + "|";
                    XmlAttribute xmlAttribute = item.Attributes["lang"];
                    if (xmlAttribute != null)
                    {
                        presenterName = presenterName + xmlAttribute.Value + "|";
                    }
                    else
                    {
                        presenterName += "|";
                    }
                }
                titleText = TrimSuffixChar(titleText, '|');
                presenterName = TrimSuffixChar(presenterName, '|');
                foreach (XmlNode item2 in programme.SelectNodes("./sub-title"))
                {
                    composerName = composerName + item2.InnerText + "|";
                    XmlAttribute xmlAttribute2 = item2.Attributes["lang"];
                    if (xmlAttribute2 != null)
                    {
                        commentatorName = commentatorName + xmlAttribute2.Value + "|";
                    }
                    else
                    {
                        commentatorName += "|";
                    }
                }
                composerName = TrimSuffixChar(composerName, '|');
                commentatorName = TrimSuffixChar(commentatorName, '|');
                foreach (XmlNode item3 in programme.SelectNodes("./desc"))
                {
                    descText = descText + item3.InnerText + "|";
                    XmlAttribute xmlAttribute3 = item3.Attributes["lang"];
                    if (xmlAttribute3 != null)
                    {
                        descTextSeparated = descTextSeparated + xmlAttribute3.Value + "|";
                    }
                    else
                    {
                        descTextSeparated += "|";
                    }
                }
                descText = TrimSuffixChar(descText, '|');
                descTextSeparated = TrimSuffixChar(descTextSeparated, '|');
                xmlNode = programme.SelectSingleNode("./credits");
                if (xmlNode != null)
                {
                    credits = xmlNode.InnerText;
                    if (xmlNode.SelectSingleNode("./director") != null)
                    {
                        foreach (XmlNode item4 in xmlNode.SelectNodes("./director"))
                        {
                            directorText = directorText + item4.InnerText + "|";
                        }
                        directorText = TrimSuffixChar(directorText, '|');
                    }
                    if (xmlNode.SelectSingleNode("./actor") != null)
                    {
                        foreach (XmlNode item5 in xmlNode.SelectNodes("./actor"))
                        {
                            age = age + item5.InnerText + "|";
                            XmlAttribute xmlAttribute4 = item5.Attributes["role"];
                            if (xmlAttribute4 != null)
                            {
                                actorRoleText = actorRoleText + xmlAttribute4.Value + "|";
                            }
                            else
                            {
                                actorRoleText += "|";
                            }
                        }
                        age = TrimSuffixChar(age, '|');
                        actorRoleText = TrimSuffixChar(actorRoleText, '|');
                    }
                    if (xmlNode.SelectSingleNode("./presenter") != null)
                    {
                        foreach (XmlNode item6 in xmlNode.SelectNodes("./presenter"))
                        {
                            presenter = presenter + item6.InnerText + "|";
                        }
                        presenter = TrimSuffixChar(presenter, '|');
                    }
                    if (xmlNode.SelectSingleNode("./writer") != null)
                    {
                        foreach (XmlNode item7 in xmlNode.SelectNodes("./writer"))
                        {
                            aspectRatio = aspectRatio + item7.InnerText + "|";
                        }
                        aspectRatio = TrimSuffixChar(aspectRatio, '|');
                    }
                    if (xmlNode.SelectSingleNode("./composer") != null)
                    {
                        foreach (XmlNode item8 in xmlNode.SelectNodes("./composer"))
                        {
                            composer = composer + item8.InnerText + "|";
                        }
                        composer = TrimSuffixChar(composer, '|');
                    }
                    if (xmlNode.SelectSingleNode("./commentator") != null)
                    {
                        foreach (XmlNode item9 in xmlNode.SelectNodes("./commentator"))
                        {
                            commentator = commentator + item9.InnerText + "|";
                        }
                        commentator = TrimSuffixChar(commentator, '|');
                    }
                    if (xmlNode.SelectSingleNode("./producer") != null)
                    {
                        foreach (XmlNode item10 in xmlNode.SelectNodes("./producer"))
                        {
                            countryText = countryText + item10.InnerText + "|";
                        }
                        countryText = TrimSuffixChar(countryText, '|');
                    }
                }
                foreach (XmlNode item11 in programme.SelectNodes("./category"))
                {
                    categoryText = categoryText + item11.InnerText + "|";
                    XmlAttribute xmlAttribute5 = item11.Attributes["lang"];
                    if (xmlAttribute5 != null)
                    {
                        categoryTextSeparated = categoryTextSeparated + xmlAttribute5.Value + "|";
                    }
                    else
                    {
                        categoryTextSeparated += "|";
                    }
                }
                categoryText = TrimSuffixChar(categoryText, '|');
                categoryTextSeparated = TrimSuffixChar(categoryTextSeparated, '|');
                foreach (XmlNode item12 in programme.SelectNodes("./rating"))
                {
                    previouslyShownText = previouslyShownText + item12.InnerText + "|";
                    XmlAttribute xmlAttribute6 = item12.Attributes["system"];
                    if (xmlAttribute6 != null)
                    {
                        audioText = audioText + xmlAttribute6.Value + "|";
                    }
                }
                previouslyShownText = TrimSuffixChar(previouslyShownText, '|');
                audioText = TrimSuffixChar(audioText, '|');
                foreach (XmlNode item13 in programme.SelectNodes("./star-rating"))
                {
                    starRatingList = starRatingList + item13.InnerText + "|";
                    XmlAttribute xmlAttribute7 = item13.Attributes["system"];
                    if (xmlAttribute7 != null)
                    {
                        actorList = actorList + xmlAttribute7.Value + "|";
                    }
                }
                starRatingList = TrimSuffixChar(starRatingList, '|');
                actorList = TrimSuffixChar(actorList, '|');
                xmlNode = programme.SelectSingleNode("./icon");
                if (xmlNode != null && xmlNode.Attributes["src"] != null)
                {
                    showIconSource = xmlNode.Attributes["src"].Value;
                }
                foreach (XmlNode item14 in programme.SelectNodes("./episode-num"))
                {
                    directorList = directorList + item14.InnerText + "|";
                    XmlAttribute xmlAttribute8 = item14.Attributes["system"];
                    if (xmlAttribute8 != null)
                    {
                        if ((item14.OuterXml.Contains("system=")) || flag)
                        {
                            episodeNumSystem = episodeNumSystem + xmlAttribute8.Value + "|";
                        }
                        else
                        {
                            episodeNumSystem += "|";
                        }
                    }
                }
                directorList = TrimSuffixChar(directorList, '|');
                episodeNumSystem = TrimSuffixChar(episodeNumSystem, '|');
                xmlNode = programme.SelectSingleNode("./date");
                if (xmlNode != null)
                {
                    date = xmlNode.InnerText;
                }
                foreach (XmlNode item15 in programme.SelectNodes("./review"))
                {
                    countryList = countryList + item15.InnerText + "|";
                    XmlAttribute xmlAttribute9 = item15.Attributes["type"];
                    if (xmlAttribute9 != null)
                    {
                        reviewType = reviewType + xmlAttribute9.Value + "|";
                    }
                }
                countryList = TrimSuffixChar(countryList, '|');
                reviewType = TrimSuffixChar(reviewType, '|');
                xmlNode = programme.SelectSingleNode("./subtitles");
                if (xmlNode != null)
                {
                    if (xmlNode.Attributes["type"] != null)
                    {
                        ratingList = xmlNode.Attributes["type"].Value;
                    }
                    else
                    {
                        ratingList = "subtitled";
                    }
                }
                xmlNode = programme.SelectSingleNode("./premiere");
                if (xmlNode != null)
                {
                    categoryList = "premiere";
                }
                xmlNode = programme.SelectSingleNode("./previously-shown");
                if (xmlNode != null)
                {
                    dateList = "previously-shown";
                }
                xmlNode = programme.SelectSingleNode("./video//aspect");
                if (xmlNode != null)
                {
                    aspect = xmlNode.InnerText;
                }
                xmlNode = programme.SelectSingleNode("./video//quality");
                if (xmlNode != null)
                {
                    iconList = xmlNode.InnerText;
                }
                foreach (XmlNode item16 in programme.SelectNodes("./country"))
                {
                    countryText2 = countryText2 + item16.InnerText + "|";
                    XmlAttribute xmlAttribute10 = item16.Attributes["lang"];
                    if (xmlAttribute10 != null)
                    {
                        composerList = composerList + xmlAttribute10.Value + "|";
                    }
                    else
                    {
                        composerList += "|";
                    }
                }
                countryText2 = TrimSuffixChar(countryText2, '|');
                composerList = TrimSuffixChar(composerList, '|');
                xmlNode = programme.SelectSingleNode("./url");
                if (xmlNode != null)
                {
                    commentatorList = xmlNode.InnerText;
                }
            }

            private void SplitRoleNames(string value, out string names, out string roles)
            {
                List<string> elements = value.Split('|').ToList();
                List<string> list = new List<string>();
                string pattern = "\\s*?\\((?:role=)*\\s*(.+?)\\)";
                for (int num = 0; num < elements.Count; num++)
                {
                    string role = Regex.Match(elements[num], pattern).Groups[1].Value;
                    list.Add(role);
                    elements[num] = Regex.Replace(elements[num], pattern, "");
                }
                roles = string.Join("|", list);
                names = string.Join("|", elements);
            }

            public string[] GetValues(string value)
            {
                string kind;
                return GetValuesWithKind(value, out kind);
            }

            public string[] GetValuesWithKind(string spec, out string kind)
            {
                string[] result = new string[2];
                string value = spec;
                string text = "";
                string separator = "|";
                string[] array2 = spec.Replace("'", "").Split('(');
                if (array2.Length == 2)
                {
                    separator = WrapMarker(array2[1].Replace(")", ""));
                }
                currentSeparator = separator;
                bool withAttribute = false;
                bool openEnded = false;
                if (array2[0].Contains("/a"))
                {
                    withAttribute = true;
                    openEnded = array2[0].Split('/')[1].EndsWith("+");
                    array2[0] = array2[0].Split('/')[0];
                }
                kind = array2[0];

                string BuildLookupValue(string values, string attributes, string attributeName)
                {
                    string joined = "";
                    string[] items = values.Split('|');
                    string[] itemAttributes = new string[items.Length];
                    string[] given = attributes.Split('|');
                    string suffix;
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (i >= given.Length)
                        {
                            itemAttributes[i] = "";
                        }
                        else
                        {
                            itemAttributes[i] = given[i];
                        }
                    }
                    for (int j = 0; j < items.Length; j++)
                    {
                        if (itemAttributes[j] == "")
                        {
                            suffix = "";
                        }
                        else if (!openEnded)
                        {
                            suffix = "(" + itemAttributes[j] + ")";
                        }
                        else
                        {
                            suffix = "(" + attributeName + "=" + itemAttributes[j] + ")";
                        }
                        joined = joined + items[j] + suffix;
                        if (j < items.Length - 1)
                        {
                            joined = joined + separator;
                        }
                    }
                    return joined;
                }

                switch (array2[0])
                {
                    case "mdb-showid":
                        value = showId;
                        break;
                    case "mdb-episodeid":
                        value = episodeId;
                        break;
                    case "mdb-episodenum":
                    case "mdb-episode":
                        if (!withAttribute)
                        {
                            value = episodeNum.Replace("|", separator);
                            text = episodeNumSeparated.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(episodeNum, episodeNumSeparated, EpisodeNum.SupportedAttributes()[0]);
                        break;
                    case "mdb-title":
                        if (!withAttribute)
                        {
                            value = title.Replace("|", separator);
                            text = originalTitle.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(title, originalTitle, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "mdb-subtitle":
                        if (!withAttribute)
                        {
                            value = subTitle.Replace("|", separator);
                            text = alternateSubTitle.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(subTitle, alternateSubTitle, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "mdb-starrating":
                        if (!withAttribute)
                        {
                            value = starRating.Replace("|", separator);
                            text = starRatingMaxText.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(starRating, starRatingMaxText, RatingGeneric.SupportedAttributes()[0]);
                        break;
                    case "mdb-starratingvotes":
                        value = starRatingVotes;
                        break;
                    case "mdb-commentsummary":
                        value = commentSummary.Replace("|", separator);
                        break;
                    case "mdb-review":
                        if (!withAttribute)
                        {
                            value = review.Replace("|", separator);
                            text = previewText.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(review, previewText, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "mdb-plot":
                        value = plot.Replace("|", separator);
                        break;
                    case "mdb-description":
                        if (!withAttribute)
                        {
                            value = description.Replace("|", separator);
                            text = descriptionSeparated.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(description, descriptionSeparated, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "mdb-showicon":
                        value = showIcon.Replace("|", separator);
                        text = extraDescription.Replace("|", separator);
                        break;
                    case "mdb-category":
                        if (!withAttribute)
                        {
                            value = category.Replace("|", separator);
                            text = categoryJoined.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(category, categoryJoined, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "mdb-director":
                        value = director.Replace("|", separator);
                        break;
                    case "mdb-producer":
                        value = producer.Replace("|", separator);
                        break;
                    case "mdb-actor":
                        if (!withAttribute)
                        {
                            value = actor.Replace("|", separator);
                            if (string.IsNullOrEmpty(actorRole))
                            {
                                actorRole = Regex.Replace(actor, "[^|]", "");
                            }
                            text = actorRole.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(actor, actorRole, Actor.SupportedAttributes()[0]);
                        break;
                    case "mdb-country":
                        if (!withAttribute)
                        {
                            value = country.Replace("|", separator);
                            text = countrySeparated.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(country, countrySeparated, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "mdb-productiondate":
                        value = productionDate;
                        break;
                    case "title":
                        if (!withAttribute)
                        {
                            value = titleText.Replace("|", separator);
                            text = presenterName.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(titleText, presenterName, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "sub-title":
                    case "subtitle":
                        if (!withAttribute)
                        {
                            value = composerName.Replace("|", separator);
                            text = commentatorName.Replace("|", separator);
                        }
                        else
                        {
                            value = BuildLookupValue(composerName, commentatorName, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        }
                        kind = "subtitle";
                        break;
                    case "description":
                    case "desc":
                        if (!withAttribute)
                        {
                            value = descText.Replace("|", separator);
                            text = descTextSeparated.Replace("|", separator);
                        }
                        else
                        {
                            value = BuildLookupValue(descText, descTextSeparated, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        }
                        kind = "description";
                        break;
                    case "credits":
                        value = credits.Replace("|", separator);
                        break;
                    case "director":
                        value = directorText.Replace("|", separator);
                        break;
                    case "actor":
                        if (!withAttribute)
                        {
                            value = age.Replace("|", separator);
                            text = actorRoleText.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(age, actorRoleText, Actor.SupportedAttributes()[0]);
                        break;
                    case "presenter":
                        value = presenter.Replace("|", separator);
                        break;
                    case "writer":
                        value = aspectRatio.Replace("|", separator);
                        break;
                    case "composer":
                        value = composer.Replace("|", separator);
                        break;
                    case "commentator":
                        value = commentator.Replace("|", separator);
                        break;
                    case "producer":
                        value = countryText.Replace("|", separator);
                        break;
                    case "category":
                        if (!withAttribute)
                        {
                            value = categoryText.Replace("|", separator);
                            text = categoryTextSeparated.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(categoryText, categoryTextSeparated, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "rating":
                        if (!withAttribute)
                        {
                            value = previouslyShownText.Replace("|", separator);
                            text = audioText.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(previouslyShownText, audioText, RatingGeneric.SupportedAttributes()[0]);
                        break;
                    case "productiondate":
                    case "date":
                        value = date;
                        break;
                    case "starrating":
                    case "star-rating":
                        if (!withAttribute)
                        {
                            value = starRatingList.Replace("|", separator);
                            text = actorList.Replace("|", separator);
                        }
                        else
                        {
                            value = BuildLookupValue(starRatingList, actorList, RatingGeneric.SupportedAttributes()[0]);
                        }
                        kind = "starrating";
                        break;
                    case "episodenum":
                    case "episode-num":
                    case "episode":
                        if (!withAttribute)
                        {
                            value = directorList.Replace("|", separator);
                            text = episodeNumSystem.Replace("|", separator);
                        }
                        else
                        {
                            value = BuildLookupValue(directorList, episodeNumSystem, EpisodeNum.SupportedAttributes()[0]);
                        }
                        kind = "episode";
                        break;
                    case "showicon":
                        if (!withAttribute)
                        {
                            value = placeholderValue.Replace("|", separator);
                            text = showIconSource.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(placeholderValue, showIconSource, Icon.SupportedAttributes()[0]);
                        break;
                    case "review":
                        if (!withAttribute)
                        {
                            value = countryList.Replace("|", separator);
                            text = reviewType.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(countryList, reviewType, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "aspect":
                        value = aspect;
                        break;
                    case "quality":
                        value = iconList;
                        break;
                    case "country":
                        if (!withAttribute)
                        {
                            value = countryText2.Replace("|", separator);
                            text = composerList.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(countryText2, composerList, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "url":
                        value = commentatorList;
                        break;
                    case "subtitles":
                        value = ratingList;
                        break;
                    case "premiere":
                        value = categoryList;
                        break;
                    case "previousshown":
                    case "previously-shown":
                        value = dateList;
                        kind = "previousshown";
                        break;
                }

                result[0] = value;
                result[1] = text;
                return result;
            }

            public class ElementDef
            {
                private string name;
                private OccurrenceKind occurrence;

                public string Name
                {
                    get { return this.name; }
                    private set { this.name = value; }
                }

                public OccurrenceKind Occurrence
                {
                    get { return this.occurrence; }
                    private set { this.occurrence = value; }
                }

                public ElementDef(string name)
                {
                    this.Name = name;
                    this.Occurrence = OccurrenceKind.Once;
                }

                public enum OccurrenceKind
                {
                    None,
                    Once,
                    Optional,
                    Multiple,
                }
            }

            public enum MatchMode
            {
                Exact,
                Partial,
                Equal,
                NotEqual,
                Default = Equal,
            }
        }
    }
}
