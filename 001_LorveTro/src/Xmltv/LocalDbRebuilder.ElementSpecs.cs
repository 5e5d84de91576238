/*
 * Turns one XMLTV programme element into pipe-joined text lists and hands them back when asked for
 * by element spec. ReadProgrammeNode walks the programme and escapes literal pipes in its text. It
 * then appends each child's text to a field, and a parallel field holds that item's lang, system,
 * role or type attribute. GetValuesWithKind parses a spec made of a name, an optional "/a" or
 * "/a+" marker and a parenthesized separator, then picks the matching field pair. It returns
 * either the values and attributes as two joined strings or one string with the attributes
 * inlined. ParseElementSpec separately splits a layout spec into its bracketed options, its
 * separator and a layout holding a placeholder, and the fields are shared state read in whatever
 * condition the last fill left them.
 */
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
            /// <summary>
            /// Static, so this and the three fields below are shared by every ElementRules
            /// instance.
            /// </summary>
            private static char altSeparator = '␟';

            /// <summary>
            /// The alternate separator character as a one-character string.
            /// </summary>
            private static string emptyMarker = altSeparator.ToString();

            /// <summary>
            /// Holds the separator chosen by the most recent GetValuesWithKind call, on any
            /// instance; it starts as a pipe.
            /// </summary>
            private static string currentSeparator = "|";

            private static bool hasMdbData = false;

            /// <summary>
            /// Splits a spec into its bracketed options. When one option mentions max_elements, it
            /// also yields a separator and a layout holding the placeholder "( #@# )". Example:
            /// "actor (, ) [max_elements=3,sort]" gives options ["max_elements=3","sort"],
            /// separator ", " and layout "actor ( #@# ) [max_elements=3,sort]". Without
            /// max_elements only options changes from its default.
            /// </summary>
            private void ParseElementSpec(string spec, out bool hasMaxElements, out string layout, out string[] options, out string separator)
            {
                hasMaxElements = false;
                layout = spec;
                options = null;
                separator = "|";
                // Takes everything after the first '[', drops every ']' and splits on commas. With
                // no '[' IndexOf gives -1, so the whole spec is split. Blanks after commas are
                // kept in the pieces.
                string[] rawOptions = spec.Substring(spec.IndexOf("[") + 1).Replace("]", "").Split(',');
                // Sized to all raw pieces; with max_elements, slot 0 is reserved for that option
                // and the others follow in order below.
                options = new string[rawOptions.Length];
                for (int i = 0; i < rawOptions.Length; i++)
                {
                    // Only the first piece containing max_elements is taken; the loop stops there.
                    if (rawOptions[i].Contains("max_elements"))
                    {
                        hasMaxElements = true;
                        options[0] = rawOptions[i];
                        break;
                    }
                }
                if (hasMaxElements)
                {
                    int nextOptionIndex = 1;
                    // The regex '.' matches any character but '\n', so newlines become carriage
                    // returns to let a separator span a line break; the converted text is also
                    // what ends up in layout.
                    spec = spec.Replace("\n", "\r");
                    // Captures as the separator the text between a '(' and a ')' that stands right
                    // before '[', with at most one whitespace character between ')' and '['.
                    Match match = Regex.Match(spec, "\\((.+?)\\)\\s??\\[");
                    if (match.Success && match.Groups.Count > 1)
                    {
                        separator = match.Groups[1].Value;
                        // Every occurrence of "(separator)" in the spec is replaced, not only the
                        // one before '['.
                        layout = spec.Replace("(" + separator + ")", "( #@# )");
                    }
                    else
                    {
                        // Without a parenthesized separator the placeholder is inserted right
                        // before the last '[' and separator stays "|".
                        layout = spec.Insert(spec.LastIndexOf("["), "( #@# )");
                    }
                    // With only the max_elements option there is nothing more to copy.
                    if (options.Length > 1)
                    {
                        // Copies the remaining pieces after slot 0 in their original order. Every
                        // piece containing max_elements is skipped here, so if two pieces
                        // contained it the final slot stays null.
                        for (int j = 0; j < rawOptions.Length; j++)
                        {
                            if (!rawOptions[j].Contains("max_elements"))
                            {
                                options[nextOptionIndex] = rawOptions[j];
                                nextOptionIndex++;
                            }
                        }
                        return;
                    }
                }
                else
                {
                    // Without max_elements the raw pieces are returned as they are, layout is the
                    // untouched spec and separator stays "|".
                    options = rawOptions;
                }
            }

            /// <summary>
            /// Removes one trailing occurrence of suffix, not repeated ones: ("a||", "|") gives
            /// "a|".
            /// </summary>
            private static string TrimSuffixText(string text, string suffix)
            {
                if (text.EndsWith(suffix))
                {
                    return text.Substring(0, text.Length - suffix.Length);
                }
                return text;
            }

            /// <summary>
            /// Single-character form used to drop the last pipe each accumulation loop leaves. It
            /// removes only one, which keeps the empty slot of a final item that had no attribute.
            /// </summary>
            private static string TrimSuffixChar(string text, char suffix)
            {
                if (text.EndsWith(suffix))
                {
                    return text.Substring(0, text.Length - 1);
                }
                return text;
            }

            /// <summary>
            /// Removes one leading occurrence of prefix when present; other text is returned
            /// unchanged.
            /// </summary>
            private static string TrimPrefixText(string text, string prefix)
            {
                if (text.StartsWith(prefix))
                {
                    return text.Substring(prefix.Length);
                }
                return text;
            }

            /// <summary>
            /// Removes one leading prefix character when present.
            /// </summary>
            private static string TrimPrefixChar(string text, char prefix)
            {
                if (text.StartsWith(prefix))
                {
                    return text.Substring(1);
                }
                return text;
            }

            /// <summary>
            /// Walks the subtree depth first and rewrites only nodes of type Text. Attribute values
            /// are not in ChildNodes, and CDATA or whitespace nodes have other node types, so all
            /// of these keep their pipes.
            /// </summary>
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
                // Literal pipes in element text become "!??!" so the pipe can serve as the item
                // separator in every list built below; attribute values are not escaped.
                ReplaceInTextNodes(programme, "|", "!??!");
                XmlNode childNode;
                // Stays false here, so an episode-num system is kept only when "system=" appears
                // in the element's own markup.
                bool includeDefaultedSystem = false;
                // Each title adds its text to titleText and its lang to presenterName, and a title
                // without lang still adds an empty slot, so both split to the same count. Example:
                // titles "A" (lang en) and "B" (no lang) give "A|B" and "en||", which the trim
                // turns into "en|".
                foreach (XmlNode titleNode in programme.SelectNodes("./title"))
                {
                    titleText = titleText + titleNode.InnerText + "|";
                    XmlAttribute langAttribute = titleNode.Attributes["lang"];
                    if (langAttribute != null)
                    {
                        presenterName = presenterName + langAttribute.Value + "|";
                    }
                    else
                    {
                        presenterName += "|";
                    }
                }
                // Only one trailing pipe is removed, so "en||" becomes "en|" and still splits into
                // two slots.
                titleText = TrimSuffixChar(titleText, '|');
                presenterName = TrimSuffixChar(presenterName, '|');
                // Same pairing for sub-titles: texts go to composerName and langs to
                // commentatorName, with empty slots for missing langs.
                foreach (XmlNode subTitleNode in programme.SelectNodes("./sub-title"))
                {
                    composerName = composerName + subTitleNode.InnerText + "|";
                    XmlAttribute langAttribute = subTitleNode.Attributes["lang"];
                    if (langAttribute != null)
                    {
                        commentatorName = commentatorName + langAttribute.Value + "|";
                    }
                    else
                    {
                        commentatorName += "|";
                    }
                }
                composerName = TrimSuffixChar(composerName, '|');
                commentatorName = TrimSuffixChar(commentatorName, '|');
                // Descriptions pair their texts in descText with langs in descTextSeparated,
                // padded the same way.
                foreach (XmlNode descNode in programme.SelectNodes("./desc"))
                {
                    descText = descText + descNode.InnerText + "|";
                    XmlAttribute langAttribute = descNode.Attributes["lang"];
                    if (langAttribute != null)
                    {
                        descTextSeparated = descTextSeparated + langAttribute.Value + "|";
                    }
                    else
                    {
                        descTextSeparated += "|";
                    }
                }
                descText = TrimSuffixChar(descText, '|');
                descTextSeparated = TrimSuffixChar(descTextSeparated, '|');
                // Only the first credits element is read.
                childNode = programme.SelectSingleNode("./credits");
                if (childNode != null)
                {
                    // InnerText concatenates the text of every credit child with no separator, so
                    // credits is one run-together string.
                    credits = childNode.InnerText;
                    // Each role is gathered only when at least one such child exists; within a
                    // role the names are pipe-joined.
                    if (childNode.SelectSingleNode("./director") != null)
                    {
                        foreach (XmlNode directorNode in childNode.SelectNodes("./director"))
                        {
                            directorText = directorText + directorNode.InnerText + "|";
                        }
                        directorText = TrimSuffixChar(directorText, '|');
                    }
                    if (childNode.SelectSingleNode("./actor") != null)
                    {
                        // Actor names go to age and roles to actorRoleText, with an empty slot for
                        // an actor without role so positions match.
                        foreach (XmlNode actorNode in childNode.SelectNodes("./actor"))
                        {
                            age = age + actorNode.InnerText + "|";
                            XmlAttribute roleAttribute = actorNode.Attributes["role"];
                            if (roleAttribute != null)
                            {
                                actorRoleText = actorRoleText + roleAttribute.Value + "|";
                            }
                            else
                            {
                                actorRoleText += "|";
                            }
                        }
                        age = TrimSuffixChar(age, '|');
                        actorRoleText = TrimSuffixChar(actorRoleText, '|');
                    }
                    if (childNode.SelectSingleNode("./presenter") != null)
                    {
                        foreach (XmlNode presenterNode in childNode.SelectNodes("./presenter"))
                        {
                            presenter = presenter + presenterNode.InnerText + "|";
                        }
                        presenter = TrimSuffixChar(presenter, '|');
                    }
                    if (childNode.SelectSingleNode("./writer") != null)
                    {
                        foreach (XmlNode writerNode in childNode.SelectNodes("./writer"))
                        {
                            // Writer names are accumulated into aspectRatio.
                            aspectRatio = aspectRatio + writerNode.InnerText + "|";
                        }
                        aspectRatio = TrimSuffixChar(aspectRatio, '|');
                    }
                    if (childNode.SelectSingleNode("./composer") != null)
                    {
                        foreach (XmlNode composerNode in childNode.SelectNodes("./composer"))
                        {
                            composer = composer + composerNode.InnerText + "|";
                        }
                        composer = TrimSuffixChar(composer, '|');
                    }
                    if (childNode.SelectSingleNode("./commentator") != null)
                    {
                        foreach (XmlNode commentatorNode in childNode.SelectNodes("./commentator"))
                        {
                            commentator = commentator + commentatorNode.InnerText + "|";
                        }
                        commentator = TrimSuffixChar(commentator, '|');
                    }
                    if (childNode.SelectSingleNode("./producer") != null)
                    {
                        foreach (XmlNode producerNode in childNode.SelectNodes("./producer"))
                        {
                            // Producer names are accumulated into countryText.
                            countryText = countryText + producerNode.InnerText + "|";
                        }
                        countryText = TrimSuffixChar(countryText, '|');
                    }
                }
                // Categories pair their texts in categoryText with langs in categoryTextSeparated,
                // padded like titles.
                foreach (XmlNode categoryNode in programme.SelectNodes("./category"))
                {
                    categoryText = categoryText + categoryNode.InnerText + "|";
                    XmlAttribute langAttribute = categoryNode.Attributes["lang"];
                    if (langAttribute != null)
                    {
                        categoryTextSeparated = categoryTextSeparated + langAttribute.Value + "|";
                    }
                    else
                    {
                        categoryTextSeparated += "|";
                    }
                }
                categoryText = TrimSuffixChar(categoryText, '|');
                categoryTextSeparated = TrimSuffixChar(categoryTextSeparated, '|');
                // Rating texts go to previouslyShownText and systems to audioText. A rating
                // without system adds no slot, so audioText can be shorter than the value list and
                // its entries need not line up by index.
                foreach (XmlNode ratingNode in programme.SelectNodes("./rating"))
                {
                    previouslyShownText = previouslyShownText + ratingNode.InnerText + "|";
                    XmlAttribute systemAttribute = ratingNode.Attributes["system"];
                    if (systemAttribute != null)
                    {
                        audioText = audioText + systemAttribute.Value + "|";
                    }
                }
                previouslyShownText = TrimSuffixChar(previouslyShownText, '|');
                audioText = TrimSuffixChar(audioText, '|');
                // Star-rating texts go to starRatingList and systems to actorList, with the same
                // unpadded system list as ratings.
                foreach (XmlNode starRatingNode in programme.SelectNodes("./star-rating"))
                {
                    starRatingList = starRatingList + starRatingNode.InnerText + "|";
                    XmlAttribute systemAttribute = starRatingNode.Attributes["system"];
                    if (systemAttribute != null)
                    {
                        actorList = actorList + systemAttribute.Value + "|";
                    }
                }
                starRatingList = TrimSuffixChar(starRatingList, '|');
                actorList = TrimSuffixChar(actorList, '|');
                // Only the first icon is read, and only when it carries a src attribute.
                childNode = programme.SelectSingleNode("./icon");
                if (childNode != null && childNode.Attributes["src"] != null)
                {
                    showIconSource = childNode.Attributes["src"].Value;
                }
                // Episode numbers go to directorList and systems to episodeNumSystem; an element
                // without a system attribute adds nothing to episodeNumSystem.
                foreach (XmlNode episodeNumNode in programme.SelectNodes("./episode-num"))
                {
                    directorList = directorList + episodeNumNode.InnerText + "|";
                    XmlAttribute systemAttribute = episodeNumNode.Attributes["system"];
                    if (systemAttribute != null)
                    {
                        // The system is recorded only when "system=" appears in the element's
                        // markup or includeDefaultedSystem is set; otherwise an empty slot keeps
                        // the position.
                        if ((episodeNumNode.OuterXml.Contains("system=")) || includeDefaultedSystem)
                        {
                            episodeNumSystem = episodeNumSystem + systemAttribute.Value + "|";
                        }
                        else
                        {
                            episodeNumSystem += "|";
                        }
                    }
                }
                directorList = TrimSuffixChar(directorList, '|');
                episodeNumSystem = TrimSuffixChar(episodeNumSystem, '|');
                // Only the first date element is read, and its text is kept as is.
                childNode = programme.SelectSingleNode("./date");
                if (childNode != null)
                {
                    date = childNode.InnerText;
                }
                // Review texts go to countryList and types to reviewType; a review without type
                // adds no slot.
                foreach (XmlNode reviewNode in programme.SelectNodes("./review"))
                {
                    countryList = countryList + reviewNode.InnerText + "|";
                    XmlAttribute typeAttribute = reviewNode.Attributes["type"];
                    if (typeAttribute != null)
                    {
                        reviewType = reviewType + typeAttribute.Value + "|";
                    }
                }
                countryList = TrimSuffixChar(countryList, '|');
                reviewType = TrimSuffixChar(reviewType, '|');
                // Subtitles become one value: the first element's type, or "subtitled" when it has
                // none.
                childNode = programme.SelectSingleNode("./subtitles");
                if (childNode != null)
                {
                    if (childNode.Attributes["type"] != null)
                    {
                        ratingList = childNode.Attributes["type"].Value;
                    }
                    else
                    {
                        ratingList = "subtitled";
                    }
                }
                // premiere and previously-shown are stored only as fixed flag strings when
                // present; their contents are not read.
                childNode = programme.SelectSingleNode("./premiere");
                if (childNode != null)
                {
                    categoryList = "premiere";
                }
                childNode = programme.SelectSingleNode("./previously-shown");
                if (childNode != null)
                {
                    dateList = "previously-shown";
                }
                // '//' finds the first aspect at any depth below a video child.
                childNode = programme.SelectSingleNode("./video//aspect");
                if (childNode != null)
                {
                    aspect = childNode.InnerText;
                }
                // The first video quality text is stored in iconList.
                childNode = programme.SelectSingleNode("./video//quality");
                if (childNode != null)
                {
                    iconList = childNode.InnerText;
                }
                // Countries pair their texts in countryText2 with langs in composerList, padded
                // like titles.
                foreach (XmlNode countryNode in programme.SelectNodes("./country"))
                {
                    countryText2 = countryText2 + countryNode.InnerText + "|";
                    XmlAttribute langAttribute = countryNode.Attributes["lang"];
                    if (langAttribute != null)
                    {
                        composerList = composerList + langAttribute.Value + "|";
                    }
                    else
                    {
                        composerList += "|";
                    }
                }
                countryText2 = TrimSuffixChar(countryText2, '|');
                composerList = TrimSuffixChar(composerList, '|');
                // Only the first url is read, into commentatorList.
                childNode = programme.SelectSingleNode("./url");
                if (childNode != null)
                {
                    commentatorList = childNode.InnerText;
                }
            }

            /// <summary>
            /// Splits a pipe list of "name (role)" entries into parallel name and role lists. The
            /// first parenthesized part, with an optional "role=" prefix, becomes the role, and
            /// every parenthesized part is removed from the name along with blanks before it.
            /// Example: "John (role=Host)|Jane" gives names "John|Jane" and roles "Host|".
            /// </summary>
            private void SplitRoleNames(string value, out string names, out string roles)
            {
                List<string> elements = value.Split('|').ToList();
                List<string> roleList = new List<string>();
                string pattern = "\\s*?\\((?:role=)*\\s*(.+?)\\)";
                for (int index = 0; index < elements.Count; index++)
                {
                    // Groups[1].Value is empty when nothing matches, which gives an entry without
                    // parentheses an empty role and keeps both lists the same length.
                    string role = Regex.Match(elements[index], pattern).Groups[1].Value;
                    roleList.Add(role);
                    elements[index] = Regex.Replace(elements[index], pattern, "");
                }
                roles = string.Join("|", roleList);
                names = string.Join("|", elements);
            }

            /// <summary>
            /// Returns the same pair as GetValuesWithKind and discards the kind.
            /// </summary>
            public string[] GetValues(string value)
            {
                string kind;
                return GetValuesWithKind(value, out kind);
            }

            /// <summary>
            /// Resolves a spec to a two-element array: [0] holds the values joined with the
            /// separator and [1] the matching attributes joined the same way. With "/a",
            /// BuildLookupValue inlines the attributes into [0] and [1] stays empty. kind receives
            /// the element name, normalized for some aliases, and an unknown name leaves [0] as the
            /// whole original spec.
            /// </summary>
            public string[] GetValuesWithKind(string spec, out string kind)
            {
                string[] result = new string[2];
                string value = spec;
                string attributeText = "";
                string separator = "|";
                // Single quotes are removed before splitting on '('. A spec with more than one '('
                // gives more than two parts and keeps the pipe separator.
                string[] specParts = spec.Replace("'", "").Split('(');
                if (specParts.Length == 2)
                {
                    // The text between '(' and ')' is passed through WrapMarker, and its result
                    // becomes the separator.
                    separator = WrapMarker(specParts[1].Replace(")", ""));
                }
                // Published through the static field, so code in any instance sees the separator
                // of the last resolved spec.
                currentSeparator = separator;
                bool withAttribute = false;
                bool openEnded = false;
                // Example: "actor/a+(, )" sets withAttribute, sets openEnded because the piece
                // after the first '/' ends with '+', and leaves "actor" as the name.
                if (specParts[0].Contains("/a"))
                {
                    withAttribute = true;
                    openEnded = specParts[0].Split('/')[1].EndsWith("+");
                    specParts[0] = specParts[0].Split('/')[0];
                }
                // Set before the switch; alias cases overwrite it so all spellings of one element
                // report the same kind.
                kind = specParts[0];

                // Pairs the pipe-split values with the pipe-split attributes by position and joins
                // them with separator. Each non-empty attribute follows its value as "(en)", or as
                // "(name=en)" using attributeName when openEnded. Missing trailing attributes
                // count as empty and extra ones are ignored. Example: values "A|B|C", attributes
                // "en|", separator ", " gives "A(en), B, C".
                string BuildLookupValue(string values, string attributes, string attributeName)
                {
                    string joined = "";
                    // An empty values string still splits into one empty item, so attributes "en"
                    // with no values produce "(en)".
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
                        // The separator goes only between items, never after the last.
                        if (j < items.Length - 1)
                        {
                            joined = joined + separator;
                        }
                    }
                    return joined;
                }

                // List cases replace the stored pipes with the chosen separator, while
                // single-valued cases return their field untouched. The mdb- fields are read from
                // the partial class's other state, not from ReadProgrammeNode.
                switch (specParts[0])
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
                            // Without "/a" the values and attributes come back as two strings;
                            // with it the attributes are inlined and [1] stays empty, a pattern
                            // every paired case repeats.
                            value = episodeNum.Replace("|", separator);
                            attributeText = episodeNumSeparated.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(episodeNum, episodeNumSeparated, EpisodeNum.SupportedAttributes()[0]);
                        break;
                    case "mdb-title":
                        if (!withAttribute)
                        {
                            value = title.Replace("|", separator);
                            attributeText = originalTitle.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(title, originalTitle, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "mdb-subtitle":
                        if (!withAttribute)
                        {
                            value = subTitle.Replace("|", separator);
                            attributeText = alternateSubTitle.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(subTitle, alternateSubTitle, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "mdb-starrating":
                        if (!withAttribute)
                        {
                            value = starRating.Replace("|", separator);
                            attributeText = starRatingMaxText.Replace("|", separator);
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
                            attributeText = previewText.Replace("|", separator);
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
                            attributeText = descriptionSeparated.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(description, descriptionSeparated, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    // mdb-showicon ignores "/a" and always returns its two lists separately.
                    case "mdb-showicon":
                        value = showIcon.Replace("|", separator);
                        attributeText = extraDescription.Replace("|", separator);
                        break;
                    case "mdb-category":
                        if (!withAttribute)
                        {
                            value = category.Replace("|", separator);
                            attributeText = categoryJoined.Replace("|", separator);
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
                            // When no roles are stored, actorRole is rebuilt from actor by keeping
                            // only its pipes: "A|B|C" becomes "||", one empty role per actor. The
                            // field keeps that value for later calls.
                            if (string.IsNullOrEmpty(actorRole))
                            {
                                actorRole = Regex.Replace(actor, "[^|]", "");
                            }
                            attributeText = actorRole.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(actor, actorRole, Actor.SupportedAttributes()[0]);
                        break;
                    case "mdb-country":
                        if (!withAttribute)
                        {
                            value = country.Replace("|", separator);
                            attributeText = countrySeparated.Replace("|", separator);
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
                            attributeText = presenterName.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(titleText, presenterName, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "sub-title":
                    case "subtitle":
                        if (!withAttribute)
                        {
                            value = composerName.Replace("|", separator);
                            attributeText = commentatorName.Replace("|", separator);
                        }
                        else
                        {
                            value = BuildLookupValue(composerName, commentatorName, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        }
                        // The alias cases use if/else instead of an early break because kind must
                        // be normalized after either branch; sub-title and subtitle both report
                        // "subtitle".
                        kind = "subtitle";
                        break;
                    case "description":
                    case "desc":
                        if (!withAttribute)
                        {
                            value = descText.Replace("|", separator);
                            attributeText = descTextSeparated.Replace("|", separator);
                        }
                        else
                        {
                            value = BuildLookupValue(descText, descTextSeparated, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        }
                        // Both desc and description report kind "description".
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
                            attributeText = actorRoleText.Replace("|", separator);
                            break;
                        }
                        // Unlike mdb-actor, this case uses actorRoleText as it is and never
                        // generates empty roles.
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
                            attributeText = categoryTextSeparated.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(categoryText, categoryTextSeparated, BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                        break;
                    case "rating":
                        if (!withAttribute)
                        {
                            value = previouslyShownText.Replace("|", separator);
                            attributeText = audioText.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(previouslyShownText, audioText, RatingGeneric.SupportedAttributes()[0]);
                        break;
                    // date and productiondate read the same field, but kind keeps whichever
                    // spelling was given.
                    case "productiondate":
                    case "date":
                        value = date;
                        break;
                    case "starrating":
                    case "star-rating":
                        if (!withAttribute)
                        {
                            value = starRatingList.Replace("|", separator);
                            attributeText = actorList.Replace("|", separator);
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
                            attributeText = episodeNumSystem.Replace("|", separator);
                        }
                        else
                        {
                            value = BuildLookupValue(directorList, episodeNumSystem, EpisodeNum.SupportedAttributes()[0]);
                        }
                        // All three episode spellings report kind "episode"; the mdb-episode names
                        // are not normalized.
                        kind = "episode";
                        break;
                    // The values come from placeholderValue, which ReadProgrammeNode does not
                    // fill, while the attributes are the icon's src.
                    case "showicon":
                        if (!withAttribute)
                        {
                            value = placeholderValue.Replace("|", separator);
                            attributeText = showIconSource.Replace("|", separator);
                            break;
                        }
                        value = BuildLookupValue(placeholderValue, showIconSource, Icon.SupportedAttributes()[0]);
                        break;
                    case "review":
                        if (!withAttribute)
                        {
                            value = countryList.Replace("|", separator);
                            attributeText = reviewType.Replace("|", separator);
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
                            attributeText = composerList.Replace("|", separator);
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
                    // Returns the flag string set when a previously-shown element was present, or
                    // whatever dateList already held.
                    case "previousshown":
                    case "previously-shown":
                        value = dateList;
                        kind = "previousshown";
                        break;
                }

                // attributeText stays empty for single-valued cases and for every "/a" request.
                result[0] = value;
                result[1] = attributeText;
                return result;
            }

            /// <summary>
            /// Describes one element by name and how often it may occur. Both properties have
            /// private setters, so only the constructor sets them, and every instance starts as
            /// Once.
            /// </summary>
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

                /// <summary>
                /// None is the first member, so a default OccurrenceKind value is None, not Once.
                /// </summary>
                public enum OccurrenceKind
                {
                    None,
                    Once,
                    Optional,
                    Multiple,
                }
            }

            /// <summary>
            /// Default is declared with Equal's underlying value, so the two compare equal and
            /// cannot be told apart once stored.
            /// </summary>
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
