using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using WG.Common;
using WG.common.logger;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        /// <summary>Container for the mdb-block configuration</summary>
        public partial class MdbConfig
        {
            public string[] MdbSiteMovies { get; }
            public string[] MdbSiteSeries { get; }
            public string LdbFile { get; } = "";
            /// <summary>n = no update, i = add new shows, r = refresh the local db and stop</summary>
            public string LdbUpdate { get; } = "";
            public bool LdbRetryNomatch { get; }
            public bool LdbAddNomatch { get; }
            public bool Movies2Select { get; }
            public bool Movies2Match { get; }
            public bool Series2Select { get; }
            public bool Series2Match { get; }
            public int MovieSelectDuration { get; }
            public int MovieSelectMinimum { get; }
            public string[] MovieSelectMustHave { get; }
            public string[] MovieSelectContains { get; }
            public string[] MovieSelectOptional { get; }
            public string[] MovieUnselect { get; }
            public int MovieMatchFactor { get; }
            public int MovieMatchMinimum { get; }
            public string[] MovieMatchMust { get; }
            public string[] MovieMatchOptional { get; }
            public int SerieSelectDuration { get; }
            public int SerieSelectMinimum { get; }
            public string[] SerieSelectMustHave { get; }
            public string[] SerieSelectContains { get; }
            public string[] SerieSelectOptional { get; }
            public string[] SerieUnselect { get; }
            public int SerieMatchFactor { get; }
            public int SerieMatchMinimum { get; }
            public string[] SerieMatchMust { get; }
            public string[] SerieMatchOptional { get; }
            public Dictionary<int, string> ExcludedChannels { get; } = new Dictionary<int, string>();
            public Dictionary<string, string[]> Episodenum_Pattern => episodeNumPatterns;

            /// <summary>Reads mdb.config.xml: the MDB settings and, in the same &lt;settings&gt;, the output rules (as rex.config.xml)</summary>
            public MdbConfig(string configFile)
            {
                rexDocument = new XmlDocument();
                try
                {
                    rexDocument.Load(configFile);
                }
                catch (Exception ex)
                {
                    Log.LogLine(Log.Lvl.ERR, "Corrupt MDB config file - " + configFile);
                    Log.LogLine(Log.Lvl.ERR, ex.Message);
                    Utils.Wait(5.0);
                    Environment.Exit(1);
                }
                settingsNode = rexDocument.SelectSingleNode("/settings");
                isRexValid = settingsNode != null;
                if (!isRexValid)
                {
                    Log.LogLine(Log.Lvl.ERR, "MDB config file - " + configFile + " - doesn't contain the MDB settings");
                    Log.LogLine(Log.Lvl.ERR, "Cannot run MDB postprocessor");
                    Utils.Wait(5.0);
                    Environment.Exit(1);
                }
                MdbSiteMovies = GetList(settingsNode, "mdbsite_movies") ?? new string[0];
                MdbSiteSeries = GetList(settingsNode, "mdbsite_series") ?? new string[0];
                mdbSites = MdbSiteMovies.Concat(MdbSiteSeries).Distinct().ToArray();
                XmlNode node = settingsNode.SelectSingleNode("ldb_file");
                if (node != null && node.InnerText.Trim() != "")
                {
                    LdbFile = Path.Combine(mdbFolder, Environment.ExpandEnvironmentVariables(node.InnerText.Trim()));
                }
                LdbUpdate = settingsNode.SelectSingleNode("ldb_update")?.InnerText.Trim().ToLower() ?? "";
                LdbRetryNomatch = GetFlag(settingsNode, "ldb_retry_nomatch");
                LdbAddNomatch = GetFlag(settingsNode, "ldb_add_nomatch");
                XmlNode select = settingsNode.SelectSingleNode("selectmovies");
                Movies2Select = select != null;
                MovieSelectDuration = GetNumber(select, "duration");
                MovieSelectMinimum = GetNumber(select, "minimum");
                MovieSelectMustHave = GetList(select, "musthave") ?? new string[0];
                MovieSelectContains = GetList(select, "contains");
                MovieSelectOptional = GetList(select, "optional");
                MovieUnselect = GetList(select, "unselect");
                XmlNode match = settingsNode.SelectSingleNode("matchmovies");
                Movies2Match = match != null;
                MovieMatchFactor = GetNumber(match, "factor");
                MovieMatchMinimum = GetNumber(match, "minimum");
                MovieMatchMust = GetList(match, "must") ?? new string[0];
                MovieMatchOptional = GetList(match, "optional") ?? new string[0];
                select = settingsNode.SelectSingleNode("selectseries");
                Series2Select = select != null;
                SerieSelectDuration = GetNumber(select, "duration");
                SerieSelectMinimum = GetNumber(select, "minimum");
                SerieSelectMustHave = GetList(select, "musthave") ?? new string[0];
                SerieSelectContains = GetList(select, "contains");
                SerieSelectOptional = GetList(select, "optional");
                SerieUnselect = GetList(select, "unselect");
                match = settingsNode.SelectSingleNode("matchseries");
                Series2Match = match != null;
                SerieMatchFactor = GetNumber(match, "factor");
                SerieMatchMinimum = GetNumber(match, "minimum");
                SerieMatchMust = GetList(match, "must") ?? new string[0];
                SerieMatchOptional = GetList(match, "optional") ?? new string[0];
                foreach (string channel in GetList(settingsNode, "excluded_channels") ?? new string[0])
                {
                    ExcludedChannels.Add(ExcludedChannels.Count, channel);
                }
                episodeNumPatterns = new Dictionary<string, string[]>();
                foreach (XmlNode item in settingsNode.SelectNodes("episodenum_pattern"))
                {
                    List<string> patterns = item.InnerText.Trim().Trim('"').Split(new string[] { "\",\"" }, StringSplitOptions.None).ToList();
                    string enumMode = item.Attributes["enum"]?.InnerText ?? "relative";
                    if (enumMode != "relative")
                    {
                        patterns.Add(enumMode);
                    }
                    episodeNumPatterns[item.Attributes["site"]?.InnerText ?? ""] = patterns.ToArray();
                }
                starRatingSubtractor = 0f;
                starRatingMultiplier = 1f;
                starRatingCeiling = 10f;
                node = settingsNode.SelectSingleNode("mdb-starrating");
                if (node != null)
                {
                    float.TryParse(node.Attributes["subtract"]?.Value ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out starRatingSubtractor);
                    float.TryParse(node.Attributes["multiply"]?.Value ?? "1", NumberStyles.Float, CultureInfo.InvariantCulture, out starRatingMultiplier);
                    float.TryParse(node.Attributes["max"]?.Value ?? "10", NumberStyles.Float, CultureInfo.InvariantCulture, out starRatingCeiling);
                }
                outputConfig = new ListingOptions(settingsNode);
            }

            /// <summary>The comma separated values of all the named child elements, null if there are none</summary>
            private static string[] GetList(XmlNode parent, string name)
            {
                XmlNodeList nodes = parent?.SelectNodes(name);
                if (nodes == null || nodes.Count == 0)
                {
                    return null;
                }
                return nodes.Cast<XmlNode>().SelectMany(node => node.InnerText.Split(','))
                    .Select(value => value.Trim()).Where(value => value != "").ToArray();
            }

            private static int GetNumber(XmlNode parent, string name)
            {
                int.TryParse(parent?.SelectSingleNode(name)?.InnerText.Trim(), out int number);
                return number;
            }

            private static bool GetFlag(XmlNode parent, string name)
            {
                string value = parent.SelectSingleNode(name)?.InnerText.Trim().ToLower();
                return value == "" || value == "true" || value == "y" || value == "yes" || value == "on";
            }
        }

        public partial class ListingOptions
        {
            /// <summary>Drops the rules that name an element (between ' ') that has no source value</summary>
            private static Dictionary<int, string[]> ValidateElementMap(string category, XmlNodeList nodes, Dictionary<int, string[]> map)
            {
                ElementRules rules = new ElementRules();
                Dictionary<int, string[]> valid = new Dictionary<int, string[]>();
                foreach (string[] parts in map.Values)
                {
                    string unknown = parts.Skip(1).SelectMany(part => Regex.Matches(part, "'([^'(\\[]+?)(/a\\+?)?(\\(.*?\\))?(\\[.*?\\])?'").Cast<Match>())
                        .Select(match => match.Groups[1].Value.Trim())
                        .FirstOrDefault(name => rules.GetValues(name)[0] == name);
                    if (unknown == null)
                    {
                        valid.Add(valid.Count, parts);
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.WAR, "Unknown element '" + unknown + "' in " + category + ".config element " + nodes[0].Name + ", line ignored!", Log.OutputType.LOG);
                    }
                }
                return valid;
            }
        }
    }
}
