using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using WG.Common;
using WG.common.logger;

namespace Xmltv
{
    /// <summary>The mdb_ scrub strings of an MDB ini, one list per episode element</summary>
    internal class MdbSettings : EpisodeArrayInfo
    {
    }

    /// <summary>The mdb page urls (url_mdb_p1..p8), named as their operations</summary>
    internal class MdbFields<T>
    {
        public T URL_MDB_P1 { get; set; }
        public T URL_MDB_P2 { get; set; }
        public T URL_MDB_P3 { get; set; }
        public T URL_MDB_P4 { get; set; }
        public T URL_MDB_P5 { get; set; }
        public T URL_MDB_P6 { get; set; }
        public T URL_MDB_P7 { get; set; }
        public T URL_MDB_P8 { get; set; }
    }

    /// <summary>Keeps a property out of the mdb operation names</summary>
    internal sealed class Ignore : Attribute
    {
    }

    internal partial class LocalDbRebuilder
    {
        public partial class ShowRecord
        {
            /// <summary>The mdb_ elements of the show: the values the MDB ini scrubs and modifies</summary>
            public EpisodeInfo Mdb => currentShow;

            internal sealed partial class DelegateCache
            {
                public static readonly DelegateCache Instance = new DelegateCache();
                public static Func<object, bool> AttributeFilter3, AttributeFilter4, AttributeFilter5, AttributeFilter6, AttributeFilter7, AttributeFilter8, AttributeFilter9, AttributeFilter10;
            }
        }

        private sealed class FilterPredicates
        {
            public static readonly FilterPredicates Instance = new FilterPredicates();

            internal void OnSchemaValidation(object sender, ValidationEventArgs e)
            {
                Log.LogLine(e.Severity == XmlSeverityType.Error ? Log.Lvl.VERBOSE : Log.Lvl.DEBUG, "xmltv schema: " + e.Message, Log.OutputType.FILE);
            }
        }

        private static class XmlValidator
        {
            /// <summary>Validates a node of the xmltv document against the document's schemas</summary>
            public static void Validate(ValidationEventHandler handler, XmlNode node)
            {
                node.OwnerDocument.Validate(handler, node);
            }
        }

        private partial class ElementRules
        {
            /// <summary>
            /// Evaluates the rule sections of an element: per section one value (items separated by |) and one attribute string.
            /// A section holds its target attribute ("####" for none), then 'element(separator)[filters]' fields and { text 'element' text } groups.
            /// </summary>
            private void ResolveSectionValues(string elementName, Dictionary<int, string[]> sections, char separator, out string[] values, out string[] attributes)
            {
                List<string> valueList = new List<string>();
                List<string> attributeList = new List<string>();
                RestrictedSectionFlags = new List<bool>();
                foreach (KeyValuePair<int, string[]> section in sections)
                {
                    string[] fields = section.Value;
                    RecordSectionFlag(section.Key, fields, RestrictedSectionFlags, out RestrictedSectionFlags);
                    string value = "", attribute = "", lastSeparator = null, group = null, groupAttribute = "", groupSeparator = "|";
                    bool groupEmpty = false;
                    for (int i = 1; i < fields.Length; i++)
                    {
                        string field = fields[i];
                        string partValue, partAttribute, partSeparator;
                        if (field.StartsWith("'"))
                        {
                            string[] filters = null;
                            if (field.Contains('['))
                            {
                                ParseElementSpec(field, out _, out _, out filters, out _);
                            }
                            currentSeparator = "|";
                            ParseFieldSpec(fields, i, elementName, filters, out _, out partValue, out partAttribute, out _, out partSeparator);
                            if (filters != null)
                            {
                                partValue = ApplyTextLimit(filters, partValue).Replace(" #@# ", partSeparator);
                            }
                            if (group != null)
                            {
                                groupEmpty |= partValue == "";
                                group += partValue;
                                groupAttribute = partAttribute;
                                groupSeparator = partSeparator;
                                continue;
                            }
                        }
                        else if (field.StartsWith("{"))
                        {
                            group = TrimSuffixChar(TrimPrefixChar(field, '{'), '}');
                            groupEmpty = false;
                            continue;
                        }
                        else if (group != null)
                        {
                            group += TrimSuffixChar(field, '}');
                            if (!field.EndsWith("}"))
                            {
                                continue;
                            }
                            partValue = groupEmpty ? "" : group;
                            partAttribute = groupAttribute;
                            partSeparator = groupSeparator;
                            group = null;
                        }
                        else
                        {
                            continue;
                        }
                        if (partValue == "" || partValue == placeholderValue && (partAttribute == "" || partAttribute == "?"))
                        {
                            continue;
                        }
                        if (lastSeparator == null)
                        {
                            value = partValue;
                            attribute = partAttribute;
                        }
                        else
                        {
                            string sectionSeparator = PickSeparatorValue(SectionSeparatorSettings2, lastSeparator, partSeparator);
                            if (sectionSeparator == emptyMarker && (lastSeparator != "|" || partSeparator != "|"))
                            {
                                value = value + emptyMarker + partValue;
                                attribute = attribute + emptyMarker + partAttribute;
                            }
                            else
                            {
                                SplitSections(value + sectionSeparator + partValue, attribute + sectionSeparator + partAttribute,
                                    new List<string> { sectionSeparator, lastSeparator, partSeparator }, out value, out attribute);
                            }
                        }
                        lastSeparator = partSeparator;
                    }
                    StripMarkersFromPair(value, attribute, out value, out attribute);
                    if (elementName == "title" && value != "" && !attribute.Contains('|'))
                    {
                        DeduplicateTitles(value.Split('|'), out string[] titles);
                        value = string.Join("|", titles.Skip(1));
                    }
                    if (fields[0] != "####")
                    {
                        attribute = ForceTargetAttribute2 || attribute == "" ? fields[0]
                            : Regex.Replace(attribute, "(?<=^|[|" + emptyMarker + "])\\??(?=[|" + emptyMarker + "]|$)", fields[0]);
                    }
                    valueList.Add(value);
                    attributeList.Add(attribute);
                }
                values = valueList.ToArray();
                attributes = attributeList.ToArray();
                if (!AllowFull4Restricted2)
                {
                    FilterRestrictedPairs(values, attributes, out values, out attributes);
                }
            }

            private sealed class DelegateCache
            {
                public static readonly DelegateCache Instance = new DelegateCache();
                public static Func<string, IEnumerable<string>> SplitItemsSelector, SplitItemsSelectorCopy;
                public static Predicate<string> NonEmptyPredicateCopy;

                internal IEnumerable<string> SplitItems(string value) => value.Split(altSeparator);
                internal IEnumerable<string> SplitItemsCopy(string value) => value.Split(altSeparator);
                internal bool IsNonEmptyCopy(string value) => value != "";
                internal bool HasCleanupTag(string filter) => filter.Trim().StartsWith("cleanup");
                internal string MatchText(Match match) => match.Value;
                internal string FirstOfPair((string, string) pair) => pair.Item1;
                internal string SecondOfPair((string, string) pair) => pair.Item2;
                internal string FirstOfPairCopy((string, string) pair) => pair.Item1;
                internal string FirstOfPairCopy2((string, string) pair) => pair.Item1;
                internal string FirstOfPairCopy3((string, string) pair) => pair.Item1;
            }

            /// <summary>Finds an entry whose name is similar (NameMatchLev) to names[index]</summary>
            private sealed class NameMatcher
            {
                public float threshold;
                public string[] names;
                public int index;

                internal bool IsSimilarName((string, string) entry)
                {
                    return Utils.NameMatchLev(entry.Item1, names[index]) >= threshold;
                }
            }

            private sealed class ExactMatcher
            {
                public string target;

                internal bool IsTarget(string value)
                {
                    return value == target;
                }
            }
        }
    }
}
