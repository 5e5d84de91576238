using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WG.Common;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        /// <summary>An MDB site ini: its site settings, urls, scrub strings and operations</summary>
        public partial class ShowRequest
        {
            #region fields
            private string siteUrl = "";
            private string grabEngine = "httpclient";
            private string episodeSystem = "";
            private string mdbInitType = "";
            private int matchFactor = 70;
            private CultureInfo act = CultureInfo.InvariantCulture;
            private readonly Encoding[] charsets = { Encoding.UTF8, Encoding.UTF8 };
            private string[] primarySearchUrl;
            private string[] primarySearchHeaders;
            private string[] mdbHeaders;
            private string[] mdbPage1Url, mdbPage2Url, mdbPage3Url, mdbPage4Url, mdbPage5Url, mdbPage6Url, mdbPage7Url, mdbPage8Url;
            private SubpageFormat subpage1Format, subpage2Format, subpage3Format, subpage4Format, subpage5Format, subpage6Format, subpage7Format, subpage8Format;
            private readonly Dictionary<int, string[]> primaryHeaderMap = new Dictionary<int, string[]>();
            private readonly Dictionary<int, string[]> mdbHeaderMap = new Dictionary<int, string[]>();
            private Dictionary<int, string[]> showIdScrubMap;
            private Dictionary<int, string> outputLines = new Dictionary<int, string>();
            private bool hasScope;
            private List<int> pageIndex;
            private SiteIniHeader siteIniHeader;
            private readonly MdbSettings mdbSettings = new MdbSettings();
            #endregion

            #region properties
            public MdbSettings Mdb => mdbSettings;
            public string GrabEngine => grabEngine;
            public string SiteUrl => siteUrl;
            public string EpisodeSystem => episodeSystem;
            public string MdbIniType => mdbInitType;
            public int StringMatch { get { return matchFactor; } set { matchFactor = value; } }
            public CultureInfo CultureInfo => act;
            public Encoding[] Encoder => charsets;
            public Dictionary<int, string> Operations { get { return outputLines; } set { outputLines = value; } }
            public Dictionary<int, string[]> MdbShowId => showIdScrubMap;
            public string[] UrlPrimarySearch => primarySearchUrl;
            public Dictionary<int, string[]> Dict_UrlPrimarySearchHeaders => primaryHeaderMap;
            public Dictionary<int, string[]> Dict_UrlMdbHeaders => mdbHeaderMap;
            public string[] UrlMdbP1 => mdbPage1Url;
            public string[] UrlMdbP2 => mdbPage2Url;
            public string[] UrlMdbP3 => mdbPage3Url;
            public string[] UrlMdbP4 => mdbPage4Url;
            public string[] UrlMdbP5 => mdbPage5Url;
            public string[] UrlMdbP6 => mdbPage6Url;
            public string[] UrlMdbP7 => mdbPage7Url;
            public string[] UrlMdbP8 => mdbPage8Url;
            public SubpageFormat UrlMdb1_Spl => subpage1Format;
            public SubpageFormat UrlMdb2_Spl => subpage2Format;
            public SubpageFormat UrlMdb3_Spl => subpage3Format;
            public SubpageFormat UrlMdb4_Spl => subpage4Format;
            public SubpageFormat UrlMdb5_Spl => subpage5Format;
            public SubpageFormat UrlMdb6_Spl => subpage6Format;
            public SubpageFormat UrlMdb7_Spl => subpage7Format;
            public SubpageFormat UrlMdb8_Spl => subpage8Format;

            /// <summary>The operation indexes of each scope (primarysearch, match, getelements; noscope for the rest)</summary>
            public Dictionary<string, List<int>> ScopeList
            {
                get
                {
                    var scopes = new Dictionary<string, List<int>>();
                    foreach (var operation in outputLines)
                    {
                        var match = Regex.Match(operation.Value, @"scope=(\w+)");
                        var scope = match.Success ? match.Groups[1].Value : "noscope";
                        if (!scopes.ContainsKey(scope))
                            scopes[scope] = new List<int>();
                        scopes[scope].Add(operation.Key);
                    }
                    return scopes;
                }
            }
            #endregion

            /// <summary>An empty request: no MDB ini, only the match settings (REX)</summary>
            public ShowRequest()
            {
            }

            /// <summary>
            /// Marks the executed operations as done ('*') in operations; those scoped to the placeholder stay to be run again.
            /// </summary>
            public static Dictionary<int, string> MergeOperations(Dictionary<int, string> executed, Dictionary<int, string> operations, string placeholder = null)
            {
                var merged = new Dictionary<int, string>();
                foreach (var operation in operations)
                {
                    var done = executed.ContainsValue(operation.Value) && (placeholder == null || ScopePlaceholder(operation.Value) != placeholder);
                    merged.Add(operation.Key, done ? "*" + operation.Value : operation.Value);
                }
                return merged;
            }

            /// <summary>Makes the operations scoped to the placeholder ready to be run again</summary>
            public static Dictionary<int, string> MergeOperations(Dictionary<int, string> operations, string placeholder)
            {
                return operations.ToDictionary(operation => operation.Key,
                    operation => ScopePlaceholder(operation.Value) == placeholder ? operation.Value.TrimStart('*') : operation.Value);
            }

            private static string ScopePlaceholder(string operation)
            {
                return Regex.Match(operation, @"scope=\w+,([^\s\)]+)").Groups[1].Value;
            }

            /// <summary>MDB inis older than V1.56.12 have no syntax that needs changing here</summary>
            private static string Update_line_version_1_56_12_andOlder(string line)
            {
                return line;
            }

            /// <summary>Locates the loop lines among the operations</summary>
            private static List<int> build_loop_line_locator(Dictionary<int, string> operations)
            {
                return operations.Where(operation => operation.Value.StartsWith("loop")).Select(operation => operation.Key).ToList();
            }
        }
    }

    internal static class ScopeHelper
    {
        /// <summary>Drops the scope lines (scope.range, end_scope) once their scope is applied to the operations</summary>
        public static Dictionary<int, string> RemoveScopes(Dictionary<int, string> operations)
        {
            var result = new Dictionary<int, string>();
            foreach (var operation in operations.Values)
            {
                if (!operation.StartsWith("scope.range") && !operation.StartsWith("end_scope"))
                    result.Add(result.Count, operation);
            }
            return result;
        }
    }
}
