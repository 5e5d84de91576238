/*
 * Reads post-processing settings from XML into tables that later code can query. ListingOptions is
 * built either from a settings node already in hand (the mdb form) or from a config file it loads
 * itself (the rex form). Both forms resolve the target xmltv path first and then call
 * LoadSettings. LoadSettings fills the flags, section separators, star-rating values and one map
 * per xmltv element. Each map line passes ValidateConfigLine and is then split by ParseElementMap.
 * Most of these settings live in static fields, so the last instance loaded sets them for every
 * instance, while MdbConfig keeps read-only values per instance.
 */
using WG.Common;
using WG.Common.Extentions;
using WG.common.logger;
using WG.common.xmltv;
using WGconsole;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {

        public partial class ShowRecord
        {
            internal sealed partial class DelegateCache
            {
                /// <summary>
                /// Returns true when the attribute object is a TempElement or a type derived from
                /// it; a null attribute gives false.
                /// </summary>
                internal bool IsTempElement2(object attribute)
                {
                    return attribute is TempElement;
                }

                /// <summary>
                /// Builds a lookup key by prefixing the property name, e.g. a property named Title
                /// gives "mdb_Title".
                /// </summary>
                internal string GetMdbKeyA(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }

                /// <summary>
                /// Checks whether any attribute returned by GetPublicCustomAttributes(false) is a
                /// TempElement, using IsTempElementB as the test. The delegate is created on the
                /// first call and stored in AttributeFilter3, so later calls reuse it. An empty
                /// attribute list gives false.
                /// </summary>
                internal bool HasMdbAttributeA(PropertyInfo property)
                {
                    return property.GetPublicCustomAttributes(false).Any(AttributeFilter3 ?? (AttributeFilter3 = Instance.IsTempElementB));
                }

                /// <summary>
                /// Same type test as IsTempElement2; this is the predicate HasMdbAttributeA caches.
                /// </summary>
                internal bool IsTempElementB(object attribute)
                {
                    return attribute is TempElement;
                }

                /// <summary>
                /// Same "mdb_" key rule as GetMdbKeyA.
                /// </summary>
                internal string GetMdbKeyB(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }

                /// <summary>
                /// Same check as HasMdbAttributeA, but with IsTempElementC cached in
                /// AttributeFilter4. Each HasMdbAttribute method here uses the IsTempElement method
                /// one letter later and its own cache field.
                /// </summary>
                internal bool HasMdbAttributeB(PropertyInfo property)
                {
                    return property.GetPublicCustomAttributes(false).Any(AttributeFilter4 ?? (AttributeFilter4 = Instance.IsTempElementC));
                }

                /// <summary>
                /// Predicate cached by HasMdbAttributeB.
                /// </summary>
                internal bool IsTempElementC(object attribute)
                {
                    return attribute is TempElement;
                }

                internal string GetMdbKeyC(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }

                /// <summary>
                /// Uses IsTempElementD, cached in AttributeFilter5 on first call.
                /// </summary>
                internal bool HasMdbAttributeC(PropertyInfo property)
                {
                    return property.GetPublicCustomAttributes(false).Any(AttributeFilter5 ?? (AttributeFilter5 = Instance.IsTempElementD));
                }

                internal bool IsTempElementD(object attribute)
                {
                    return attribute is TempElement;
                }

                internal string GetMdbKeyD(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }

                /// <summary>
                /// Uses IsTempElementE, cached in AttributeFilter6 on first call.
                /// </summary>
                internal bool HasMdbAttributeD(PropertyInfo property)
                {
                    return property.GetPublicCustomAttributes(false).Any(AttributeFilter6 ?? (AttributeFilter6 = Instance.IsTempElementE));
                }

                internal bool IsTempElementE(object attribute)
                {
                    return attribute is TempElement;
                }

                internal string GetMdbKeyE(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }

                /// <summary>
                /// Uses IsTempElementF, cached in AttributeFilter7 on first call.
                /// </summary>
                internal bool HasMdbAttributeE(PropertyInfo property)
                {
                    return property.GetPublicCustomAttributes(false).Any(AttributeFilter7 ?? (AttributeFilter7 = Instance.IsTempElementF));
                }

                internal bool IsTempElementF(object attribute)
                {
                    return attribute is TempElement;
                }

                internal string GetMdbKeyF(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }

                /// <summary>
                /// Uses IsTempElementG, cached in AttributeFilter8 on first call.
                /// </summary>
                internal bool HasMdbAttributeF(PropertyInfo property)
                {
                    return property.GetPublicCustomAttributes(false).Any(AttributeFilter8 ?? (AttributeFilter8 = Instance.IsTempElementG));
                }

                internal bool IsTempElementG(object attribute)
                {
                    return attribute is TempElement;
                }

                internal string GetMdbKeyG(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }

                /// <summary>
                /// Uses IsTempElementH, cached in AttributeFilter9 on first call.
                /// </summary>
                internal bool HasMdbAttributeG(PropertyInfo property)
                {
                    return property.GetPublicCustomAttributes(false).Any(AttributeFilter9 ?? (AttributeFilter9 = Instance.IsTempElementH));
                }

                internal bool IsTempElementH(object attribute)
                {
                    return attribute is TempElement;
                }

                internal string GetMdbKeyH(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }

                /// <summary>
                /// Uses IsTempElementI, cached in AttributeFilter10 on first call.
                /// </summary>
                internal bool HasMdbAttributeH(PropertyInfo property)
                {
                    return property.GetPublicCustomAttributes(false).Any(AttributeFilter10 ?? (AttributeFilter10 = Instance.IsTempElementI));
                }

                internal bool IsTempElementI(object attribute)
                {
                    return attribute is TempElement;
                }

                internal string GetMdbKeyI(PropertyInfo property)
                {
                    return "mdb_" + property.Name;
                }
            }
        }

        /// <summary>
        /// Container for the rex-postprocess configuration
        /// </summary>
        public partial class ListingOptions
        {
            /// <summary>
            /// Maps a site key to the split episode-num pattern pieces. The key is empty when no
            /// site attribute is given, and a non-relative enum mode is appended as the last piece.
            /// Only the file-based constructor fills this field, so it stays null after the
            /// node-based one.
            /// </summary>
            private readonly Dictionary<string, string[]> episodeNumPatterns;

            /// <summary>
            /// Static, like the flags and maps below: LoadSettings overwrites them on every load,
            /// so all ListingOptions instances see the values of the last one built.
            /// </summary>
            private static bool enableTargetAttributeList;

            private static bool forceTargetAttribute;

            private static bool allowFull4Restricted;

            /// <summary>
            /// Maps the text before the comma of each sectionseparator entry to the text after it;
            /// it is rebuilt on every LoadSettings call.
            /// </summary>
            private static Dictionary<string, string> sectionSeparators;

            /// <summary>
            /// Each element map below is keyed 0, 1, 2 and so on, in the order the accepted config
            /// lines appear. Each value is the array ParseElementMap builds, with the attribute
            /// slot at index 0.
            /// </summary>
            private static Dictionary<int, string[]> titleMap;

            private static Dictionary<int, string[]> subTitleMap;

            private static Dictionary<int, string[]> descriptionMap;

            private static Dictionary<int, string[]> creditsMap;

            private static Dictionary<int, string[]> directorMap;

            private static Dictionary<int, string[]> actorMap;

            private static Dictionary<int, string[]> presenterMap;

            private static Dictionary<int, string[]> writerMap;

            private static Dictionary<int, string[]> producerMap;

            private static Dictionary<int, string[]> composerMap;

            private static Dictionary<int, string[]> commentatorMap;

            private static Dictionary<int, string[]> ratingMap;

            private static Dictionary<int, string[]> categoryMap;

            private static Dictionary<int, string[]> productionDateMap;

            private static Dictionary<int, string[]> starRatingMap;

            private static Dictionary<int, string[]> episodeMap;

            private static Dictionary<int, string[]> showIconMap;

            private static Dictionary<int, string[]> countryMap;

            private static Dictionary<int, string[]> urlMap;

            private static Dictionary<int, string[]> subtitlesMap;

            private static Dictionary<int, string[]> premiereMap;

            private static Dictionary<int, string[]> previousShownMap;

            private static Dictionary<int, string[]> videoMap;

            private static Dictionary<int, string[]> aspectMap;

            private static Dictionary<int, string[]> qualityMap;

            private static Dictionary<int, string[]> reviewMap;

            /// <summary>
            /// The /settings element of the loaded rex document; it stays null when the config file
            /// does not exist.
            /// </summary>
            private readonly XmlNode settingsNode;

            /// <summary>
            /// Set by ResolveFilePath in both constructors once the config is usable; it stays
            /// empty when the rex config is missing or has no settings root.
            /// </summary>
            private readonly string xmltvFilePath = "";

            private readonly XmlDocument rexDocument = new XmlDocument();

            /// <summary>
            /// Cleared when the rex file is missing, cannot be parsed or has no /settings root.
            /// Only a true value lets the file-based constructor resolve paths and load settings.
            /// </summary>
            private readonly bool isConfigValid = true;

            /// <summary>Gets the path of the target xmltv file.</summary>
            public string XmltvFile => this.xmltvFilePath;

            /// <summary>Gets the star-rating multiplier.</summary>
            public float StarRatingMultiply => starRatingMultiplier;

            /// <summary>Gets the value subtracted from the star-rating.</summary>
            public float StarRatingSubtract => starRatingSubtractor;

            /// <summary>Gets the maximum star-rating.</summary>
            public float StarRatingMax => starRatingCeiling;

            /// <summary>Gets the <see cref="T:System.Collections.Generic.Dictionary`2" /> of configured patterns for episode numbers</summary>
            /// <value>The episodenum_ pattern.</value>
            public Dictionary<string, string[]> Episodenum_Pattern => this.episodeNumPatterns;
            /// <summary>Get the enable_attributelist setting</summary>
            /// <value>
            /// <see langword="true" /> if enable targetattributelist is enabled; otherwise, <see langword="false" />.
            /// </value>
            public bool EnableTargetAttributeList => enableTargetAttributeList;

            /// <summary>Gets a value indicating whether to [force targetattribute].</summary>
            /// <value><c>true</c> if [force targetattribute]; otherwise, <c>false</c>.</value>
            public bool ForceTargetAttribute => forceTargetAttribute;

            /// <summary>Get the allow_full4restricted setting</summary>
            /// <value>
            /// <see langword="true" /> if allow full4restricted is enabled; otherwise, <see langword="false" />.
            /// </value>
            public bool AllowFull4Restricted => allowFull4Restricted;

            /// <summary>Get the setting of section separator</summary>
            /// <value>The section separator.</value>
            public Dictionary<string, string> SectionSeparatorSettings => sectionSeparators;

            /// <summary>Get the xml title setting</summary>
            /// <value>The title.</value>
            public Dictionary<int, string[]> XTitle => titleMap;

            /// <summary>Get the xml sub-title setting</summary>
            public Dictionary<int, string[]> XSubTitle => subTitleMap;

            /// <summary>Get the xml description setting</summary>
            public Dictionary<int, string[]> XDescription => descriptionMap;

            /// <summary>Get the xml credit setting</summary>
            public Dictionary<int, string[]> XCredits => creditsMap;

            /// <summary>Get the xml director setting</summary>
            public Dictionary<int, string[]> XDirector => directorMap;

            /// <summary>Get the xml actor setting</summary>
            public Dictionary<int, string[]> XActor => actorMap;

            /// <summary>Get the xml presenter setting</summary>
            public Dictionary<int, string[]> XPresenter => presenterMap;

            /// <summary>Get the xml writer setting</summary>
            public Dictionary<int, string[]> XWriter => writerMap;

            /// <summary>Get the xml producer setting</summary>
            public Dictionary<int, string[]> XProducer => producerMap;

            /// <summary>Get the xml composer setting</summary>
            public Dictionary<int, string[]> XComposer => composerMap;

            /// <summary>Get the xml commentator setting</summary>
            public Dictionary<int, string[]> XCommentator => commentatorMap;

            /// <summary>Get the xml rating setting</summary>
            public Dictionary<int, string[]> XRating => ratingMap;

            /// <summary>Get the xml category setting</summary>
            public Dictionary<int, string[]> XCategory => categoryMap;

            /// <summary>Get the xml production-date setting</summary>
            public Dictionary<int, string[]> XProductionDate => productionDateMap;

            /// <summary>Get the xml star-rating setting</summary>
            public Dictionary<int, string[]> XStarRating => starRatingMap;

            /// <summary>Get the xml episode setting for all systems</summary>
            public Dictionary<int, string[]> XEpisode => episodeMap;

            /// <summary>Get the xml showicon setting</summary>
            public Dictionary<int, string[]> XShowIcon => showIconMap;

            /// <summary>Get the xml country setting</summary>
            public Dictionary<int, string[]> XCountry => countryMap;

            /// <summary>Get the xml URL setting</summary>
            public Dictionary<int, string[]> XUrl => urlMap;

            /// <summary>Gets the XML subtitles.</summary>
            public Dictionary<int, string[]> XSubtitles => subtitlesMap;

            /// <summary>Gets the XML premiere.</summary>
            public Dictionary<int, string[]> XPremiere => premiereMap;

            /// <summary>Gets the XML previouslyshown.</summary>
            public Dictionary<int, string[]> XPreviousshown => previousShownMap;

            /// <summary>Gets the XML quality.</summary>
            public Dictionary<int, string[]> XQuality => qualityMap;

            /// <summary>Gets the XML video.</summary>
            public Dictionary<int, string[]> XVideo => videoMap;

            /// <summary>Gets the XML aspect.</summary>
            public Dictionary<int, string[]> XAspect => aspectMap;

            /// <summary>Gets the XML review.</summary>
            public Dictionary<int, string[]> XReview => reviewMap;

            /// <summary>Loads the settings below the given node.</summary>
            private static void LoadSettings(XmlNode settings)
            {
                // Starts a fresh separator table on each load, so entries from an earlier load
                // never linger. Add below throws if a key repeats within one setting.
                sectionSeparators = new Dictionary<string, string>();
                // Each flag is reset to false first. It is set only when its element is present
                // and its text is "true" in any letter case, or when the element has no text at
                // all. Any other text, such as "yes", leaves the flag false.
                enableTargetAttributeList = false;
                XmlNode node = settings.SelectSingleNode("enable_attributelist");
                if (node != null)
                {
                    if (node.InnerText.ToLower() == "true" || node.InnerText.ToLower() == "")
                    {
                        enableTargetAttributeList = true;
                    }
                }
                forceTargetAttribute = false;
                node = settings.SelectSingleNode("force_targetattribute");
                if (node != null)
                {
                    if (node.InnerText.ToLower() == "true" || node.InnerText.ToLower() == "")
                    {
                        forceTargetAttribute = true;
                    }
                }
                allowFull4Restricted = false;
                node = settings.SelectSingleNode("allow_full4restricted");
                if (node != null)
                {
                    if (node.InnerText.ToLower() == "true" || node.InnerText.ToLower() == "")
                    {
                        allowFull4Restricted = true;
                    }
                }
                // The separator setting is a colon-separated list of key,value pairs, and a
                // built-in list is used when the element is absent. For example, the text
                // "a,x:b,y" gives the entries a→x and b→y.
                node = settings.SelectSingleNode("sectionseparator");
                string[] separators;
                if (node != null)
                {
                    separators = node.InnerText.Split(':');
                }
                else
                {
                    separators = "1,s1:2a,s1:2b,␟:2c,␟".Split(':');
                }
                foreach (string separator in separators)
                {
                    // Each entry must contain a comma, because index 1 of the split is read
                    // directly; text after a second comma is dropped.
                    sectionSeparators.Add(separator.Split(',')[0], separator.Split(",")[1]);
                }
                // Each star-rating attribute is applied only when present and parsable. Spaces are
                // removed first, and the current culture's decimal separator applies.
                // NumberStyles.AllowDecimalPoint admits no sign, so a value such as "-1" is
                // rejected. Rejected or missing values keep the previous static value, starting
                // from the defaults 1, 0 and 10.
                node = settings.SelectSingleNode("rex-starrating");
                if (node != null)
                {
                    XmlAttribute attribute = node.Attributes["subtract"];
                    float value;
                    if (attribute != null && float.TryParse(attribute.Value.Replace(" ", ""), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out value))
                    {
                        starRatingSubtractor = value;
                    }
                    attribute = node.Attributes["multiply"];
                    if (attribute != null && float.TryParse(attribute.Value.Replace(" ", ""), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out value))
                    {
                        starRatingMultiplier = value;
                    }
                    attribute = node.Attributes["max"];
                    if (attribute != null && float.TryParse(attribute.Value.Replace(" ", ""), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out value))
                    {
                        starRatingCeiling = value;
                    }
                }
                // Each element's lines are parsed with the first name its xmltv type returns from
                // SupportedAttributes; elements read without an attribute pass an empty name
                // instead.
                titleMap = ParseElementMap(settings.SelectNodes("title"), BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                subTitleMap = ParseElementMap(settings.SelectNodes("sub-title"), BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                descriptionMap = ParseElementMap(settings.SelectNodes("desc"), BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                creditsMap = ParseElementMap(settings.SelectNodes("credits"), "");
                directorMap = ParseElementMap(settings.SelectNodes("director"), "");
                actorMap = ParseElementMap(settings.SelectNodes("actor"), Actor.SupportedAttributes()[0]);
                presenterMap = ParseElementMap(settings.SelectNodes("presenter"), "");
                writerMap = ParseElementMap(settings.SelectNodes("writer"), "");
                producerMap = ParseElementMap(settings.SelectNodes("producer"), "");
                composerMap = ParseElementMap(settings.SelectNodes("composer"), "");
                commentatorMap = ParseElementMap(settings.SelectNodes("commentator"), "");
                ratingMap = ParseElementMap(settings.SelectNodes("rating"), RatingGeneric.SupportedAttributes()[0]);
                categoryMap = ParseElementMap(settings.SelectNodes("category"), BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                productionDateMap = ParseElementMap(settings.SelectNodes("date"), "");
                starRatingMap = ParseElementMap(settings.SelectNodes("star-rating"), RatingGeneric.SupportedAttributes()[0]);
                episodeMap = ParseElementMap(settings.SelectNodes("episode-num"), EpisodeNum.SupportedAttributes()[0]);
                showIconMap = ParseElementMap(settings.SelectNodes("icon"), Icon.SupportedAttributes()[0]);
                countryMap = ParseElementMap(settings.SelectNodes("country"), BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                urlMap = ParseElementMap(settings.SelectNodes("url"), "");
                subtitlesMap = ParseElementMap(settings.SelectNodes("subtitles"), Subtitles.SupportedAttributes()[0]);
                premiereMap = ParseElementMap(settings.SelectNodes("premiere"), BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
                previousShownMap = ParseElementMap(settings.SelectNodes("previously-shown"), PreviouslyShown.SupportedAttributes()[0]);
                videoMap = ParseElementMap(settings.SelectNodes("video"), "");
                qualityMap = ParseElementMap(settings.SelectNodes("quality"), "");
                aspectMap = ParseElementMap(settings.SelectNodes("aspect"), "");
                reviewMap = ParseElementMap(settings.SelectNodes("review"), BaseXmltv_ElementWithLang.SupportedAttributes()[0]);
            }
            /// <summary>Evaluate and expand the configured target file name</summary>
            /// <returns>The path of the target xmltv file.</returns>
            private static string ResolveFilePath(string category, XmlNode settings)
            {
                // A missing <filename> logs an error, waits, and ends the process with exit code
                // 1, so callers never receive a path built from a null node.
                XmlNode fileNode = settings.SelectSingleNode("filename");
                if (fileNode == null)
                {
                    Log.LogLine(Log.Lvl.ERR, "No <filename> specification found.");
                    Log.LogLine(Log.Lvl.ERR, "Execution stopped");
                    Utils.Wait(5.0);
                    Environment.Exit(1);
                }
                // Environment variables written as %NAME% are expanded before any other handling.
                string path = Environment.ExpandEnvironmentVariables(fileNode.InnerXml);
                bool usesSourceFile = false;
                // The token 'source_file' is replaced by the grabber's own xmltv file name, with
                // every ".xml" and the config-folder prefix removed. For example, with
                // ConfigFolder C:\cfg and XmltvFile C:\cfg\guide.xml, "'source_file'_rex.xml"
                // becomes "guide_rex.xml".
                if (path.Contains("'source_file'"))
                {
                    string sourceName = Grabber.Config.XmltvFile.Replace(".xml", "").Replace(Grabber.Config.ConfigFolder + "\\", "");
                    path = path.Replace("'source_file'", sourceName);
                    usesSourceFile = true;
                }
                // Relative paths are anchored in the config folder, and also in its category
                // subfolder unless the token was used. For example, "out.xml" for category "rex"
                // becomes ConfigFolder\rex\out.xml. Building a Uri and taking LocalPath normalises
                // the result, e.g. collapsing ".." segments; rooted paths are left as written.
                if (!Path.IsPathRooted(path))
                {
                    if (usesSourceFile)
                    {
                        path = Path.Combine(Grabber.Config.ConfigFolder, path);
                    }
                    else
                    {
                        path = Path.Combine(Grabber.Config.ConfigFolder, category, path);
                    }
                    path = new Uri(path).LocalPath;
                }
                // The target must differ from the grabber's own xmltv file, checked by exact
                // case-sensitive string comparison. On a match, the rex and mdb categories are
                // redirected to their own folder under the same file name. Any other category is
                // only warned about and keeps its path.
                if (path == Grabber.Config.XmltvFile)
                {
                    Log.LogLine(Log.Lvl.WAR, "!! Warning : Target xmltv file must be different from   " + Grabber.Config.XmltvFile + " !!");
                    Log.LogLine(Log.Lvl.WAR, "             Path of the Target xmltvfile changed to    " + Path.Combine(Grabber.Config.ConfigFolder, category));
                    Log.LogLine(Log.Lvl.WAR, "             Change the <filename> in " + category + ".config.xml");
                    if (category == "rex")
                    {
                        path = Path.Combine(LocalDbRebuilder.rexFolder, Path.GetFileName(Grabber.Config.XmltvFile));
                    }
                    if (category == "mdb")
                    {
                        path = Path.Combine(LocalDbRebuilder.mdbFolder, Path.GetFileName(Grabber.Config.XmltvFile));
                    }
                }
                return path;
            }
            /// <summary>Check the input from mdb configfile</summary>
            private static bool ValidateConfigLine(string category, string line, out string cleaned)
            {
                // cleaned starts as the input, so the early returns hand the line back unchanged;
                // an empty line is accepted as it is.
                cleaned = line;
                if (line == "")
                {
                    return true;
                }
                string remaining = line;
                // Rejects a line whose first gap between a } and the next { holds more than
                // whitespace and has no quoted part. For example, "{'a'} x {'b'}" fails here,
                // while "{'a'} {'b'}" and "{'a'}' - '{'b'}" pass. Only the first such gap is
                // examined by this check.
                Match between = Regex.Match(remaining, "\\}((?!\\s*\\{)[^{]*)\\{");
                Match quoted = Regex.Match(between.Groups[1].Value, "\\s*('.*?')\\s*");
                if (between.Success && !quoted.Success)
                {
                    Log.LogLine(Log.Lvl.WAR, "Irregular " + category + ".config line \"" + line + "\" , line ignored!", Log.OutputType.LOG);
                    Log.LogLine(Log.Lvl.WAR, "text between separated elements \"}" + between.Groups[1].Value + "{\" is not supported", Log.OutputType.LOG);
                    return false;
                }
                // Drops runs of text without braces or quotes that sit after a } and before the
                // next { or at the end of the line. cleaned gets the same removal, so "{'a'}
                // {'b'} x" comes back as "{'a'}{'b'}".
                string pattern = "(?<=\\})[^{}']*(?=\\{)|(?<=\\})[^{}']*(?=\\{)|(?<=\\})[^{}']*(?=\\{)|(?<=\\})[^{}']*$";
                remaining = Regex.Replace(remaining, pattern, "");
                cleaned = Regex.Replace(line, pattern, "");
                // Every {...} group must contain at least one quoted part: "{'title'}" passes,
                // while "{title}" has nothing to expand and rejects the whole line.
                pattern = "{(.+?)}";
                MatchCollection matches = Regex.Matches(remaining, pattern);
                foreach (Match match in matches)
                {
                    if (match.Groups[1].Success && match.Groups[1].Value == Regex.Replace(match.Groups[1].Value, "'(.+?)'", ""))
                    {
                        Log.LogLine(Log.Lvl.WAR, "Irregular " + category + ".config line \"" + line + "\" , line ignored!", Log.OutputType.LOG);
                        Log.LogLine(Log.Lvl.WAR, "text between { } \"" + match.Groups[1].Value + "\" without element to expand is not supported", Log.OutputType.LOG);
                        return false;
                    }
                }
                // Every {...} group is removed, then every quoted part; anything left lies outside
                // both and rejects the line, e.g. "x{'a'}" leaves "x". Singleline lets a group
                // span the real line breaks that escapes were turned into.
                pattern = "{(.+?)}";
                RegexOptions options = RegexOptions.Singleline;
                remaining = Regex.Replace(remaining, pattern, "", options);
                pattern = "'(.+?)'";
                remaining = Regex.Replace(remaining, pattern, "");
                if (remaining != "")
                {
                    Log.LogLine(Log.Lvl.WAR, "irregular " + category + ".config line \"" + line + "\" , line ignored!", Log.OutputType.LOG);
                    Log.LogLine(Log.Lvl.WAR, "text \"" + remaining + "\" not within { } is not supported", Log.OutputType.LOG);
                    return false;
                }
                return true;
            }
            /// <summary>Gets the xmltv element.</summary>
            /// <param name="nodes">The configured nodes of the element.</param>
            /// <param name="attributeName">The supported attribute name</param>
            /// <returns>Dictionary&lt;System.Int32, System.String[]&gt;.</returns>
            private static Dictionary<int, string[]> ParseElementMap(XmlNodeList nodes, string attributeName)
            {
                // Returns an empty map when no nodes are configured, and ValidateElementMap is
                // then not called.
                Dictionary<int, string[]> map = new Dictionary<int, string[]>();
                if (nodes.Count != 0)
                {
                    int index = 0;
                    foreach (XmlNode node in nodes)
                    {
                        string text = node.InnerText;
                        // Written escape pairs such as \n become real control characters before
                        // validation; other backslash pairs survive to the placeholder step below.
                        text = text.Replace("\\n", "\n");
                        text = text.Replace("\\t", "\t");
                        text = text.Replace("\\r", "\r");
                        text = text.Replace("\\b", "\b");
                        // A rejected line is skipped without using an index, so keys stay
                        // consecutive, and the validated, cleaned text replaces the original.
                        if (!ValidateConfigLine(SchemaPrefix, text, out text))
                        {
                            Log.LogLine(Log.Lvl.WAR, "! Error(s) in " + SchemaPrefix + ".config, check log", Log.OutputType.CON);
                            continue;
                        }
                        // Escaped quotes, braces and brackets are swapped for placeholder words,
                        // so the quote and brace splitting below does not treat them as syntax.
                        // These placeholders are not turned back in this method.
                        text = text.Replace("\\'", "s###");
                        text = text.Replace("\\{", "lc###");
                        text = text.Replace("\\}", "rc###");
                        text = text.Replace("\\[", "lh###");
                        text = text.Replace("\\]", "rh###");
                        // Marker words are added inside each brace so that, after splitting on
                        // braces, the pieces "lcurl" and "rcurl" survive. They are restored to "{"
                        // and "}" below, which keeps group boundaries visible in the result.
                        text = text.Replace("{", "{lcurl");
                        text = text.Replace("}", "rcurl}");
                        // An empty line becomes one space so the split below still yields a second
                        // piece, which is then set back to empty.
                        if (text == "")
                        {
                            text = " ";
                        }
                        // The value of the supported attribute goes into index 0. When the line
                        // carries only other attributes, the first one is named in a warning and
                        // ignored.
                        string attributeValue = null;
                        if (node.Attributes[attributeName] != null)
                        {
                            attributeValue = node.Attributes[attributeName].Value;
                        }
                        else if (node.Attributes.Count != 0)
                        {
                            Log.LogLine(Log.Lvl.WAR, "argument name \"" + node.Attributes[0].Name + "\" not supported for element " + nodes[0].Name, Log.OutputType.LOG);
                        }
                        // An empty attribute value becomes a space so RemoveEmptyEntries does not
                        // drop it; it is reset to empty after the split, keeping it at index 0.
                        if (attributeValue == "")
                        {
                            attributeValue = " ";
                        }
                        // Marks quote pairs: "?!?" goes right after each opening quote and right
                        // before each closing one, and the position skips past the inserted text.
                        // After the split on quotes, the marked content is a piece of its own.
                        // Restoring "?!?" to a quote gives back the text with its quotes, so
                        // 'title' ends as the piece "'title'".
                        int position = 0;
                        bool opening = true;
                        while (position != -1)
                        {
                            position = text.IndexOf("'", position);
                            if (position != -1)
                            {
                                if (opening)
                                {
                                    opening = false;
                                    text = text.Insert(position + 1, "?!?");
                                    position += 3;
                                }
                                else
                                {
                                    opening = true;
                                    text = text.Insert(position, "?!?");
                                    position += 4;
                                }
                            }
                        }
                        // A missing attribute is recorded as "####" so that index 0 is always the
                        // attribute slot.
                        if (attributeValue == null)
                        {
                            attributeValue = "####";
                        }
                        // Worked example without an attribute: "{'title'}" has by now become
                        // "{lcurl'?!?title?!?'rcurl}", so this step gives
                        // "####'{lcurl'?!?title?!?'rcurl}". That splits into "####", "lcurl",
                        // "?!?title?!?" and "rcurl", which are restored to "####", "{", "'title'"
                        // and "}".
                        text = attributeValue + "'" + text;
                        string[] parts = text.Split(new char[3] { '\'', '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts[0] == " ")
                        {
                            parts[0] = "";
                        }
                        if (parts[1] == " ")
                        {
                            parts[1] = "";
                        }
                        position = 0;
                        foreach (string part in parts)
                        {
                            // Restores quotes and braces in every piece; the placeholder words for
                            // escaped characters stay as they are.
                            parts[position] = part.Replace("?!?", "'").Replace("lcurl", "{").Replace("rcurl", "}");
                            position++;
                        }
                        map.Add(index, parts);
                        index++;
                    }
                    // ValidateElementMap may drop entries; a shorter result only adds a console
                    // hint to check the log.
                    int countBefore = map.Count;
                    map = ValidateElementMap(SchemaPrefix, nodes, map);
                    if (map.Count != countBefore)
                    {
                        Log.LogLine(Log.Lvl.WAR, "! Error(s) in " + SchemaPrefix + ".config, check log", Log.OutputType.CON);
                    }
                }
                return map;
            }

            /// <summary>Initializes a new instance of the <see cref="ListingOptions" /> class.</summary>
            public ListingOptions(XmlNode settings)
            {
                // The mdb form takes an already selected settings node and resolves the target
                // path under the "mdb" category before the static settings are loaded.
                // Episodenum_Pattern stays null in this form.
                xmltvFilePath = ResolveFilePath("mdb", settings);
                LoadSettings(settings);
            }

            /// <summary>Initializes a new instance of the <see cref="ListingOptions" /> class.</summary>
            public ListingOptions(string configFile)
            {
                xmltvFilePath = "";
                rexDocument = new XmlDocument();
                isConfigValid = true;
                // The start banner is written only when no post-process is already marked as
                // pending.
                if (!Grabber.PostProcessPending)
                {
                    Log.LogLine(Log.Lvl.OK, "---------------- Starting REX postprocess -------------------");
                }
                if (File.Exists(configFile))
                {
                    try
                    {
                        // A file that fails to parse logs the error, waits, and ends the process
                        // with exit code 1.
                        rexDocument.Load(configFile);
                    }
                    catch (Exception ex)
                    {
                        isConfigValid = false;
                        Log.LogLine(Log.Lvl.ERR, "Corrupt REX config file - " + configFile);
                        Log.LogLine(Log.Lvl.ERR, ex.Message);
                        Utils.Wait(5.0);
                        Environment.Exit(1);
                    }
                    // A document without a /settings root leaves the config unusable but does not
                    // stop the process.
                    settingsNode = rexDocument.SelectSingleNode("/settings");
                    if (settingsNode == null)
                    {
                        isConfigValid = false;
                        Log.LogLine(Log.Lvl.ERR, "REX config file - " + configFile + " - doesn't contain the REX settings");
                        Log.LogLine(Log.Lvl.ERR, "Check file content!");
                        Log.LogLine(Log.Lvl.ERR, "Cannot run REX postprocessor");
                    }
                }
                else
                {
                    // When the file is missing, the error is logged only if a PostProcess entry
                    // starting with "rex" has a run value that begins with "y" or equals "true" or
                    // "on". Spaces are removed, the entry is split on "run=" and "|grab", and
                    // piece 1 is read, so every entry must contain one of these. For example, "rex
                    // run=yes | grab=x" gives "yes" and counts as enabled.
                    bool rexEnabled = false;
                    string[] postProcess = Grabber.Config.PostProcess;
                    foreach (string entry in postProcess)
                    {
                        string runValue = entry.Replace(" ", "").Split(new string[2] { "run=", "|grab" }, StringSplitOptions.None)[1];
                        if (entry.StartsWith("rex") && (runValue.StartsWith("y") || runValue == "true" || runValue == "on"))
                        {
                            rexEnabled = true;
                        }
                    }
                    // A missing file leaves the config unusable whether or not rex is enabled;
                    // only the logging differs.
                    isConfigValid = false;
                    if (rexEnabled)
                    {
                        Log.LogLine(Log.Lvl.ERR, "REX config file - " + configFile + " - doesn't exist");
                        Log.LogLine(Log.Lvl.ERR, "Check filename and location!");
                        Log.LogLine(Log.Lvl.ERR, "Cannot run REX postprocessor");
                    }
                }
                // Only a usable config resolves the rex target path, reads the episode-num
                // patterns and loads the shared settings. Otherwise XmltvFile stays empty and the
                // static settings keep whatever an earlier load set.
                if (isConfigValid)
                {
                    xmltvFilePath = ResolveFilePath("rex", settingsNode);
                    XmlNodeList patternNodes = settingsNode.SelectNodes("episodenum_pattern");
                    episodeNumPatterns = new Dictionary<string, string[]>();
                    enableTargetAttributeList = false;
                    forceTargetAttribute = false;
                    if (patternNodes.Count != 0)
                    {
                        foreach (XmlNode item in patternNodes)
                        {
                            // Each pattern is stored under its site attribute, or under the empty
                            // key when that attribute is absent; a later pattern with the same
                            // site replaces the earlier one.
                            string key = "";
                            string enumMode = "relative";
                            if (item.Attributes["site"] != null)
                            {
                                key = item.Attributes["site"].InnerText;
                            }
                            if (item.Attributes["enum"] != null)
                            {
                                enumMode = item.Attributes["enum"].InnerText;
                            }
                            // Surrounding double quotes are trimmed. An odd count of single quotes
                            // only logs a warning, and the pattern is still stored.
                            string pattern = item.InnerText.Trim('"');
                            Func<char, bool> isQuote = QuoteTests.quoteCharTest ?? (QuoteTests.quoteCharTest = QuoteTests.Instance.IsQuoteChar);
                            if (pattern.Count(isQuote) % 2 != 0)
                            {
                                Log.LogLine(Log.Lvl.WAR, "Irregular episode-num pattern \"" + pattern + "\" uneven number of char ' ", Log.OutputType.LOG);
                            }
                            // Pieces are separated by "," or by two quoted strings that are
                            // adjacent or separated by a space. For example, the text "a","b"
                            // trims to a","b and splits into a and b.
                            List<string> patternList = pattern.Split(new string[3] { "\",\"", "\"\"", "\" \"" }, StringSplitOptions.None).ToList();
                            if (enumMode != "relative")
                            {
                                patternList.Add(enumMode);
                            }
                            episodeNumPatterns[key] = patternList.ToArray();
                        }
                    }
                    // Runs after the pattern loop, so the flag resets above are replaced by what
                    // the file specifies.
                    LoadSettings(settingsNode);
                }
            }

            /// <summary>
            /// Static star-rating defaults of 1, 0 and 10; LoadSettings overwrites each one only
            /// when its attribute parses.
            /// </summary>
            private static float starRatingMultiplier = 1f;

            private static float starRatingSubtractor = 0f;

            private static float starRatingCeiling = 10f;

            [Serializable]
            internal sealed class QuoteTests
            {
                /// <summary>
                /// A single shared instance supplies the methods that the static delegate fields
                /// cache on first use, as done for the episode-num quote count.
                /// </summary>
                public static readonly QuoteTests Instance = new QuoteTests();

                public static Func<char, bool> quoteCharTest;

                public static Func<string, bool> quoteTextTest;

                /// <summary>
                /// Used to count single quotes in an episode-num pattern; an odd total triggers the
                /// warning in the constructor.
                /// </summary>
                internal bool IsQuoteChar(char value)
                {
                    return value == '\'';
                }

                /// <summary>
                /// True for text that begins with a single quote, the form quoted pieces keep after
                /// ParseElementMap.
                /// </summary>
                internal bool IsQuotedText(string value)
                {
                    return value.StartsWith("'");
                }
            }

            internal sealed class PrefixMatcher
            {
                /// <summary>
                /// Must be set before IsQuotedOrKnownPrefix is called with quoted text; it is read
                /// only in that case.
                /// </summary>
                public List<string> knownPrefixes;

                /// <summary>
                /// Returns true for text not starting with a quote, and for quoted text only when
                /// it starts with one of knownPrefixes. For example, with knownPrefixes ["'tit"],
                /// "plain" and "'title'" give true and "'desc'" gives false.
                /// </summary>
                internal bool IsQuotedOrKnownPrefix(string value)
                {
                    PrefixTarget target = new PrefixTarget();
                    target.text = value;
                    return !target.text.StartsWith("'") || knownPrefixes.Any(target.StartsWithText);
                }
            }

            internal sealed class PrefixTarget
            {
                /// <summary>
                /// Holds the text that each candidate prefix is tested against by StartsWithText.
                /// </summary>
                public string text;

                internal bool StartsWithText(string prefix)
                {
                    // Uses the string overload of StartsWith, which compares using the current
                    // culture.
                    return text.StartsWith(prefix);
                }
            }

            /// <summary>
            /// Two values in declaration order, Off as 0 and On as 1.
            /// </summary>
            internal enum RexCommandKind
            {
                Off,
                On
            }
        }

        /// <summary>Container for the mdb-block configuration</summary>
        public partial class MdbConfig
        {
            /// <summary>
            /// Unlike ListingOptions, MdbConfig keeps each setting in a read-only instance field,
            /// so values belong to one instance instead of being shared.
            /// </summary>
            private readonly string[] mdbSites;

            private readonly string[] subTitleSites;

            private readonly string[] titleSites;

            private readonly string xmltvFilePath;

            private readonly string configFolder;

            private readonly string sourceFile;

            private readonly bool enableAttributeList;

            private readonly bool forceTargetAttribute;

            /// <summary>
            /// Keyed by int here, whereas ListingOptions keys its separators by string.
            /// </summary>
            private readonly Dictionary<int, string> sectionSeparators;

            private readonly bool allowFull4Restricted;

            private readonly int maxTitleLines;

            private readonly int maxSubTitleLines;

            private readonly string[] descriptionSites;

            private readonly string[] creditsSites;

            private readonly string[] directorSites;

            private readonly string[] actorSites;

            private readonly string[] presenterSites;

            private readonly bool useLanguageAttribute;

            private readonly int maxActors;

            private readonly int maxCredits;

            private readonly string[] writerSites;

            private readonly string[] producerSites;

            private readonly string[] composerSites;

            private readonly string[] commentatorSites;

            private readonly string[] ratingSites;

            private readonly int categoryLimit;

            private readonly bool includeIcons;

            private readonly string[] categorySites;

            private readonly string[] dateSites;

            private readonly int starRatingLimit;

            private readonly int episodeLimit;

            private readonly bool hasCountries;

            private readonly string[] countrySites;

            private readonly string[] urlSites;

            private readonly int subtitlesLimit;

            private readonly Dictionary<string, string[]> episodeNumPatterns;

            private readonly float starRatingMultiplier;

            private readonly float starRatingSubtractor;

            private readonly float starRatingCeiling;

            private readonly XmlDocument rexDocument;

            private readonly bool isRexValid;

            private readonly XmlNode settingsNode;

            /// <summary>
            /// Reads this instance's own star-rating fields, not the static values in
            /// ListingOptions.
            /// </summary>
            public float StarRatingMultiply => starRatingMultiplier;

            public float StarRatingSubtract => starRatingSubtractor;

            public float StarRatingMax => starRatingCeiling;

            /// <summary>Gets the mdb site.</summary>
            /// <value>The mdb site.</value>
            public string[] MdbSite => mdbSites;
        }
    }
}
