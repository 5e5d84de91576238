/*
 * Resolves a show's title, show id and episode id, and picks which site script operations should
 * run for each of the three scopes: primarysearch, match and getelements. Each Resolve method
 * first converts the request's Mdb entries through ResolveUrls and builds a pipe-separated string
 * with programFilter. If the site has operations, it then calls FilterOperations with a list of
 * field names and a scope. It fills metadata for that scope, runs the selected operations and
 * merges them back into currentSite.Operations. All of these methods share state held on the
 * instance: currentSite, currentShow, programFilter, LastError, ConvertedScrubParts,
 * convertedScrubDictStore and showIdText.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Reflection;
using WG.common.logger;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        /// <summary>
        /// Handles metadata lookups and caching
        /// </summary>
        public partial class ShowRecord
        {
            /// <summary>
            /// Selects the operations of a scope that apply to the given element names
            /// </summary>
            /// <param name="data"></param>
            /// <param name="scope"></param>
            /// <param name="element"></param>
            /// <param name="placeholder"></param>
            /// <returns></returns>
            public static Dictionary<int, string> FilterOperations(List<string> data, string scope, string element, string placeholder = "")
            {
                // output ends up as one of three things: a scope's own operations, a slice
                // inferred from the neighbouring scopes, or the whole site operation list. The
                // final element filter below then narrows it.
                Dictionary<int, string> output = new Dictionary<int, string>();
                bool hadScopes = false;
                bool hasPrimarySearch = false;
                Dictionary<int, string> primarysearchMOD = new Dictionary<int, string>();
                int PS_End = -1;
                bool hasMatch = false;
                Dictionary<int, string> matchMOD = new Dictionary<int, string>();
                int M_Start = -1, M_End = -1;
                bool hasGetElements = false;
                Dictionary<int, string> getelementsMOD = new Dictionary<int, string>();
                int GE_Start = -1, GE_End = -1;

                // ScopeList maps a scope name to the operation indexes it covers. Only the first
                // and last index are used, as an inclusive range.
                foreach (var scopeitem in currentSite.ScopeList)
                {
                    switch (scopeitem.Key)
                    {
                        case "primarysearch":
                            if (scopeitem.Value.Count > 0)
                            {
                                hasPrimarySearch = true;
                                int PS_Start = scopeitem.Value.First();
                                PS_End = scopeitem.Value.Last();
                                int pscount = 0;
                                for (int j = PS_Start; j <= PS_End; j++)
                                {
                                    // The lazy regex captures the text before the first ".modify".
                                    // If it contains "temp", the operation is kept only when its
                                    // scope=primarysearch argument equals placeholder or is
                                    // missing. An operation with no ".modify" yields an empty
                                    // capture and is always kept.
                                    if (Regex.Match(currentSite.Operations[j], @"(.+?)\.modify").Groups[1].Value.Contains("temp"))
                                    {
                                        // Captures the text after "scope=primarysearch," up to the
                                        // next whitespace or ')'. For example,
                                        // "scope=primarysearch,abc)" gives "abc".
                                        string scopedValue = Regex.Match(currentSite.Operations[j], @"scope=primarysearch,([^\s\)]+)").Groups[1].Value;
                                        if (scopedValue == placeholder || scopedValue == "")
                                        {
                                            primarysearchMOD.Add(pscount, currentSite.Operations[j]);
                                        }
                                    }
                                    else
                                    {
                                        primarysearchMOD.Add(pscount, currentSite.Operations[j]);
                                    }
                                    // The counter advances even for dropped operations, so keys
                                    // keep their position within the block. With a block of
                                    // indexes 4..7 where 5 is dropped, the keys are 0, 2 and 3.
                                    pscount++;
                                }
                                hadScopes = true;
                            }
                            break;
                        case "match":
                            if (scopeitem.Value.Count > 0)
                            {
                                hasMatch = true;
                                M_Start = scopeitem.Value.First();
                                M_End = scopeitem.Value.Last();
                                int mcount = 0;
                                for (int m = M_Start; m <= M_End; m++)
                                {
                                    // Same temp-target rule as for primarysearch, here checked
                                    // against the scope=match argument.
                                    if (Regex.Match(currentSite.Operations[m], @"(.+?)\.modify").Groups[1].Value.Contains("temp"))
                                    {
                                        string scopedValue = Regex.Match(currentSite.Operations[m], @"scope=match,([^\s\)]+)").Groups[1].Value;
                                        if (scopedValue == placeholder || scopedValue == "")
                                        {
                                            matchMOD.Add(mcount, currentSite.Operations[m]);
                                        }
                                    }
                                    else
                                    {
                                        matchMOD.Add(mcount, currentSite.Operations[m]);
                                    }
                                    mcount++;

                                }
                                hadScopes = true;
                            }
                            break;
                        case "getelements":
                            if (scopeitem.Value.Count > 0)
                            {
                                hasGetElements = true;
                                GE_Start = scopeitem.Value.First();
                                GE_End = scopeitem.Value.Last();
                                int gecount = 0;
                                for (int e = GE_Start; e <= GE_End; e++)
                                {
                                    // Same temp-target rule, checked against the scope=getelements
                                    // argument.
                                    if (Regex.Match(currentSite.Operations[e], @"(.+?)\.modify").Groups[1].Value.Contains("temp"))
                                    {
                                        string scopedValue = Regex.Match(currentSite.Operations[e], @"scope=getelements,([^\s\)]+)").Groups[1].Value;
                                        if (scopedValue == placeholder || scopedValue == "")
                                        {
                                            getelementsMOD.Add(gecount, currentSite.Operations[e]);
                                        }
                                    }
                                    else
                                    {
                                        getelementsMOD.Add(gecount, currentSite.Operations[e]);
                                    }
                                    gecount++;
                                }
                                hadScopes = true;
                            }
                            break;
                        // When noscope lists as many indexes as there are operations, this clears
                        // the flag set by any scope visited before it. The full operation list is
                        // then used.
                        case "noscope":
                            if (scopeitem.Value.Count == currentSite.Operations.Count)
                            {
                                hadScopes = false;
                            }
                            break;
                    }
                }
                // With no scopes, output becomes the site's own operation dictionary rather than a
                // new one.
                if (!hadScopes) { output = currentSite.Operations; }
                switch (scope)
                {
                    // When the requested block is absent, its range is inferred from the other
                    // blocks. Here primarysearch is taken as everything before match, or else
                    // before getelements. If match starts at 5, operations 0..4 come back as keys
                    // 0..4.
                    case "primarysearch":
                        if (hasPrimarySearch) { output = primarysearchMOD; }
                        else if (hasMatch)
                        {
                            int count = 0;
                            for (int i = 0; i < M_Start; i++)
                            {
                                output.Add(count, currentSite.Operations[i]);
                                count++;
                            }
                        }
                        else if (hasGetElements)
                        {
                            int count = 0;
                            for (int i = 0; i < GE_Start; i++)
                            {
                                output.Add(count, currentSite.Operations[i]);
                                count++;
                            }
                        }
                        break;
                    // Match is inferred as the gap between primarysearch and getelements. With
                    // primarysearch at 0..3 and getelements starting at 9, that is operations
                    // 4..8. With only one neighbour, the gap runs to the start or the end of the
                    // list.
                    case "match":
                        if (hasMatch) { output = matchMOD; }
                        else if (hasPrimarySearch && hasGetElements)
                        {
                            int count = 0;
                            for (int i = PS_End + 1; i < GE_Start; i++)
                            {
                                output.Add(count, currentSite.Operations[i]);
                                count++;
                            }
                        }
                        else if (!hasPrimarySearch && hasGetElements)
                        {
                            int count = 0;
                            for (int i = 0; i < GE_Start; i++)
                            {
                                output.Add(count, currentSite.Operations[i]);
                                count++;
                            }
                        }
                        else if (hasPrimarySearch && !hasGetElements)
                        {
                            int count = 0;
                            for (int i = PS_End + 1; i < currentSite.Operations.Count; i++)
                            {
                                output.Add(count, currentSite.Operations[i]);
                                count++;
                            }
                        }
                        break;
                    // Getelements is inferred as everything after match, or else everything after
                    // primarysearch. A scope name other than these three leaves output unchanged.
                    case "getelements":
                        if (hasGetElements) { output = getelementsMOD; }
                        else if (hasMatch)
                        {
                            int count = 0;
                            for (int i = M_End + 1; i < currentSite.Operations.Count; i++)
                            {
                                output.Add(count, currentSite.Operations[i]);
                                count++;
                            }
                        }
                        else if (hasPrimarySearch)
                        {
                            int count = 0;
                            for (int i = PS_End + 1; i < currentSite.Operations.Count; i++)
                            {
                                output.Add(count, currentSite.Operations[i]);
                                count++;
                            }
                        }
                        break;
                }

                // Survivors are renumbered from 0 without gaps, unlike the block dictionaries
                // above.
                Dictionary<int, string> operations = new Dictionary<int, string>();
                int counter = 0;
                foreach (KeyValuePair<int, string> kvp in output)
                {
                    bool match = false;
                    // The prefix is the text before the first '.', normally the operation's target
                    // name.
                    string scopePrefix = kvp.Value.Split('.')[0];
                    // Operations whose prefix starts with a non-empty element are dropped. When
                    // element is empty, every operation goes on to the name check.
                    if (element == "" || !scopePrefix.StartsWith(element))
                    {
                        foreach (string value in data)
                        {
                            // Loop, if and else operations are kept whatever their name, so
                            // control blocks stay whole around the kept operations.
                            if (scopePrefix == value || scopePrefix.StartsWith("loop") || scopePrefix.StartsWith("if") || scopePrefix.StartsWith("else")
                            )
                            {
                                match = true; break;
                            }
                        }
                        if (match)
                        {
                            operations.Add(counter, kvp.Value);
                            counter++;
                        }
                    }

                }
                return operations;
            }

            /// <summary>
            /// Get the Titles from the Database.
            /// </summary>
            /// <param name="info"></param>
            /// <returns></returns>
            public string[] GetTitles(ShowRequest info)
            {
                // Passes "*" as the placeholder to ResolveTitles.
                return ResolveTitles(info, "*");
            }

            /// <summary>
            /// Get the Titles from the Database.
            /// </summary>
            /// <param name="info"></param>
            /// <param name="placeholder"></param>
            /// <returns></returns>
            public string[] ResolveTitles(ShowRequest info, string placeholder)
            {
                List<string> outtitles = new List<string>();
                // Adds one empty pair to the request's own title map, so the loop runs once even
                // when there are no titles.
                if (info.Mdb.title.Count == 0)
                {
                    info.Mdb.title.Add(0, new string[] { "", "" });
                }
                foreach (KeyValuePair<int, string[]> kvp in info.Mdb.title)
                {
                    // ConvertedScrubParts is the shared field that ComposeString reads on the next
                    // lines.
                    ConvertedScrubParts = ResolveUrls(kvp.Value);

                    // When LastError holds this exact message, the id is logged and the remaining
                    // titles are skipped. Any titles composed so far are kept.
                    if (LastError == "The remote server returned a ProtocolError")
                    {
                        Log.LogLine(Log.Lvl.ERROR, "--> " + currentMatch.ShowIds[MdbRun] + " not a valid ShowId!", true, Log.OutputType.Both);
                        break;
                    }
                    programFilter.ElementName = "MdbTitle";

                    // Titles are appended to currentShow.title with '|', after whatever it already
                    // holds.
                    if (currentShow.title != "")
                    {
                        currentShow.title += "|" + programFilter.ComposeString(LastError, ConvertedScrubParts, true);
                    }
                    else
                    {
                        currentShow.title = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
                    }
                }
                if (currentSite.Operations.Count > 0)
                {

                    // The accepted names are "mdb_title" plus each public property name of
                    // MdbFields<string> that lacks the Ignore attribute. The scope is "match".
                    // This method's placeholder goes in as the element argument, and "mdb_title"
                    // goes in as the placeholder argument.
                    Dictionary<int, string> mod = FilterOperations(new List<string>(new List<string> { "mdb_title" }.Concat(typeof(MdbFields<string>).GetProperties().Where(x => !x.CustomAttributes.Any(y => y.AttributeType == typeof(Ignore))).Select(pr => { return pr.Name; }))), "match", placeholder, "mdb_title");
                    if (mod.Count > 0)
                    {
                        // Metadata for the match scope is filled before the selected operations
                        // run.
                        FillFromMdb(info, "match");
                        programFilter.RunScript(mod, "Mdb", false);
                    }
                    // The site's operation list is replaced by the merged result. The filtered set
                    // is also stored under "title".
                    currentSite.Operations = ShowRequest.MergeOperations(mod, currentSite.Operations, placeholder);
                    MdbVariablesByName.Add("title", mod);
                }
                // Splits the title, drops blank or whitespace entries and removes repeats, keeping
                // the first occurrence. For example, "A||B|A" becomes ["A","B"], and the stored
                // title becomes "A|B".
                outtitles.AddRange(currentShow.title.Split('|'));
                outtitles.RemoveAll(string.IsNullOrWhiteSpace);
                outtitles = outtitles.Distinct().ToList();
                currentShow.title = String.Join("|", outtitles);
                return outtitles.ToArray();
            }

            /// <summary>
            /// Get the ShowIds
            /// </summary>
            /// <param name="info"></param>
            public void ResolveShowId(ShowRequest info)
            {
                // Resets the id text so values from an earlier show do not carry over.
                showIdText = "";

                // Each show id entry is resolved through ResolveUrls. CombineSelections then joins
                // the results into one string.
                convertedScrubDictStore = FilterTitleMap(info.MdbShowId);
                programFilter.ElementName = "Show_Id";
                showIdText = programFilter.CombineSelections(LastError, convertedScrubDictStore);
                if (currentSite.Operations.Count > 0)
                {

                    // Scope "primarysearch", element "mdb_show_id" and the default placeholder "".
                    // Operations whose prefix starts with "mdb_show_id" are excluded. Temp-target
                    // operations are kept only when they carry no scope value.
                    Dictionary<int, string> mod = FilterOperations(new List<string>(new List<string> { "mdb_show_id" }.Concat(typeof(MdbFields<string>).GetProperties().Where(x => !x.CustomAttributes.Any(y => y.AttributeType == typeof(Ignore))).Select(pr => { return pr.Name; }))), "primarysearch", "mdb_show_id");
                    if (mod.Count > 0)
                    {
                        FillFromMdb(info, "primarysearch");
                        programFilter.RunScript(mod, "Mdb", false);
                    }
                    currentSite.Operations = ShowRequest.MergeOperations(mod, currentSite.Operations);
                }
                // Splits on '|' and passes the parts through RemoveDuplicates with the given
                // options. The first entry it returns is skipped.
                showIdArray = WG.Common.Utils.RemoveDuplicates(showIdText.Split('|'), "equal", 100, false, "all", "keepfirst").Skip(1).ToArray();
                showIdText = "";

                // Rebuilds showIdText from showIdArray, leaving out empty entries. ["", "12", "",
                // "34"] gives "12|34", while showIdArray still holds the empty entries.
                foreach (string s in showIdArray)
                {
                    if (s != "")
                    {
                        if (showIdText == "")
                        {
                            showIdText = s;
                        }
                        else
                        {
                            showIdText += "|" + s;
                        }
                    }
                }
            }

            /// <summary>
            /// Get the EpisodeIds
            /// </summary>
            /// <param name="info"></param>
            public void ResolveEpisodeId(ShowRequest info)
            {
                // Cleared so that CombineSelections below sets the value afresh.
                currentShow.episode_id = "";

                // An empty pair makes sure FilterTitleMap has at least one entry to resolve.
                if (info.Mdb.episode_id.Count == 0)
                {
                    info.Mdb.episode_id.Add(0, new string[] { "", "" });
                }
                convertedScrubDictStore = FilterTitleMap(info.Mdb.episode_id);
                programFilter.ElementName = "Epsode_Id";
                currentShow.episode_id = programFilter.CombineSelections(LastError, convertedScrubDictStore);
                if (currentSite.Operations.Count > 0)
                {

                    // Accepts episode-related names plus the MdbFields<string> property names for
                    // the getelements scope. Element is empty, so no prefix is excluded.
                    Dictionary<int, string> mod = FilterOperations(new List<string>(new List<string> { "mdb_episode_id", "mdb_episodeabsolute", "mdb_episode", "mdb_subtitle" }.Concat(typeof(MdbFields<string>).GetProperties().Where(x => !x.CustomAttributes.Any(y => y.AttributeType == typeof(Ignore))).Select(pr => { return pr.Name; }))), "getelements", "");
                    if (mod.Count > 0)
                    {
                        FillFromMdb(info, "getelements");
                        programFilter.RunScript(mod, "Mdb", false);
                    }
                    // Merged without a placeholder argument, as in ResolveShowId.
                    currentSite.Operations = ShowRequest.MergeOperations(mod, currentSite.Operations);
                }
            }

            /// <summary>
            /// Resolves every entry of the given map.
            /// </summary>
            /// <returns></returns>
            public Dictionary<int, string[]> FilterTitleMap(Dictionary<int, string[]> data)
            {
                // Keys are copied from data, so the result has the same keys. An empty map gives
                // an empty result.
                Dictionary<int, string[]> result = new Dictionary<int, string[]>();
                foreach (var item in data)
                {
                    result[item.Key] = ResolveUrls(item.Value);
                }
                return result;
            }
        }
    }
}
