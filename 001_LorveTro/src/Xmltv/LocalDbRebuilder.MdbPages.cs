/*
 * Scores how closely an XMLTV show node matches the Mdb data of a ShowRequest, and loads the Mdb
 * page texts that data is drawn from. MatchShowNode checks the configured must-match fields and
 * returns the number matched, replaced by -10 when too few match. MatchOptionalFields adds one
 * point for each optional field (production date, director, actor) that agrees. Both compose Mdb
 * values through ResolveUrls and programFilter.ComposeString, run any site operations filtered for
 * that field, then merge those operations into currentSite.Operations and record them in
 * MdbVariablesByName. They share mutable state with the rest of the class, such as currentShow,
 * currentMatch, ConvertedScrubParts and the PageNText fields, so values written by one step are
 * read by later ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using WG.common.logger;
using WG.common.xmltv;
using static WG.Common.Utils;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        public partial class ShowRecord
        {
            /// <summary>
            /// Scores one xmltv show node against the request's Mdb data using the must-match
            /// fields for kind "movies" or "series". Each matching field adds one point, and the
            /// total becomes -10 when it ends below the required count. As side effects, the title,
            /// sub-title and episode-num checks write the chosen values into currentShow (joined
            /// title list, subtitle, episode) and may set currentMatch.FirstTitleMatch. Returns 0
            /// when the must list is empty.
            /// </summary>
            public int MatchShowNode(ShowRequest request, XmlNode show, string kind)
            {
                // One point per must field that matched; the episode-num case can add at most one
                // point, through either its exact match or its fallback.
                int score = 0;
                string[] mustFields = null;
                // Starts as the number of configured must fields. It is lowered by one when the
                // show has no sub-title and finally capped by SerieMatchMinimum before the
                // comparison with score.
                int required = 0;
                // Set by FillEpisodeLists to tell whether the Mdb episode list carries seasons;
                // stays false when no episode lists are requested.
                bool hasSeasons = false;
                switch (kind)
                {
                    case "movies":
                        mustFields = mdbConfig.MovieMatchMust;
                        required = mdbConfig.MovieMatchMust.Length;
                        break;
                    case "series":
                        {
                            // Series must fields are reordered so title, sub-title and episode-num
                            // are checked first, in that order, followed by the other configured
                            // fields in their original order. Example: configured [episode-num,
                            // actor, title] becomes [title, episode-num, actor]. The array has one
                            // slot per configured entry and each entry is placed exactly once, so
                            // the loop fills it completely.
                            string[] serieMust = mdbConfig.SerieMatchMust;
                            required = mdbConfig.SerieMatchMust.Length;
                            mustFields = new string[required];
                            List<string> remaining = serieMust.ToList();
                            int index = 0;
                            if (remaining.Contains("title"))
                            {
                                mustFields[index] = "title";
                                remaining.Remove("title");
                                index++;
                            }
                            if (remaining.Contains("sub-title"))
                            {
                                mustFields[index] = "sub-title";
                                remaining.Remove("sub-title");
                                index++;
                            }
                            if (remaining.Contains("episode-num"))
                            {
                                mustFields[index] = "episode-num";
                                remaining.Remove("episode-num");
                                index++;
                            }
                            foreach (string field in remaining)
                            {
                                mustFields[index] = field;
                                index++;
                            }
                            break;
                        }
                }
                // Titles come from ResolveTitles only when LdbUpdate is non-empty; otherwise they
                // are fetched lazily from GetTitles inside the title case.
                string[] titles = null;
                if (mdbConfig.LdbUpdate != "")
                {
                    titles = ResolveTitles(request, "#");
                }
                // Collects every non-empty Mdb title seen, joined by '|'; it is deduplicated into
                // currentShow.title after all must fields are checked.
                string allTitles = "";
                // Episode title and number lists are loaded only when the request defines at least
                // one of them. FillFromMdb with "primarysearch" runs first, then FillEpisodeLists
                // fills currentShow.episodetitlelist and episodenumlist and reports hasSeasons.
                if (request.Mdb.episodetitlelist != null || request.Mdb.episodenumlist != null)
                {
                    FillFromMdb(request, "primarysearch");
                    FillEpisodeLists(request, out hasSeasons);
                }
                // With no must fields the whole block is skipped and the method returns 0 without
                // touching currentShow.title.
                if (mustFields.Length != 0)
                {
                    foreach (string mustField in mustFields)
                    {
                        switch (mustField)
                        {
                            case "title":
                                {
                                    // A show can carry several title elements; any of them may
                                    // produce the match.
                                    XmlNodeList titleNodes = show.SelectNodes("title");
                                    string[] showTitles = new string[titleNodes.Count];
                                    for (int i = 0; i < titleNodes.Count; i++)
                                    {
                                        showTitles[i] = titleNodes[i].InnerText;
                                    }
                                    // Counts non-empty Mdb titles that failed before a match.
                                    // Empty titles skip the increment because of the continue
                                    // below.
                                    int misses = 0;
                                    if (request.Mdb.title != null && titles == null)
                                    {
                                        titles = GetTitles(request);
                                    }
                                    // Not reset between Mdb titles, so it holds the highest level
                                    // reached over all titles tried so far.
                                    float bestTitle = 0f;
                                    foreach (string title in titles ?? new string[0])
                                    {
                                        currentShow.title = title;
                                        if (string.IsNullOrEmpty(currentShow.title))
                                        {
                                            continue;
                                        }
                                        // The raw title, before any parenthesized suffix is cut,
                                        // goes into allTitles.
                                        if (allTitles != "")
                                        {
                                            allTitles = allTitles + "|" + currentShow.title;
                                        }
                                        else
                                        {
                                            allTitles = currentShow.title;
                                        }
                                        // A trailing parenthesized suffix is cut before comparing,
                                        // at the first '(' in the title. Example: "Name (2005)"
                                        // becomes "Name". Titles that do not end with ')' are left
                                        // as they are.
                                        if (currentShow.title.EndsWith(")") && currentShow.title.Contains('('))
                                        {
                                            currentShow.title = currentShow.title.Substring(0, currentShow.title.IndexOf("(")).Trim();
                                        }
                                        // One Mdb title may hold several '|'-separated variants;
                                        // every variant is compared with every show title and the
                                        // highest TitleMatchLev level is kept.
                                        string[] variants = currentShow.title.Trim('|').Split('|');
                                        foreach (string showTitle in showTitles)
                                        {
                                            foreach (string variant in variants)
                                            {
                                                float level = TitleMatchLev(variant, showTitle);
                                                if (level > bestTitle)
                                                {
                                                    bestTitle = level;
                                                }
                                            }
                                        }
                                        // At most one point for the title field: the loop stops at
                                        // the first Mdb title whose best level reaches the site's
                                        // StringMatch threshold.
                                        if (bestTitle >= currentSite.StringMatch)
                                        {
                                            score++;
                                            // FirstTitleMatch is set only when no earlier
                                            // non-empty Mdb title failed, i.e. the first usable
                                            // title matched.
                                            if (misses == 0)
                                            {
                                                currentMatch.FirstTitleMatch = true;
                                            }
                                            break;
                                        }
                                        misses++;
                                    }
                                    break;
                                }
                            case "sub-title":
                                {
                                    XmlNodeList subtitleNodes = show.SelectNodes("sub-title");
                                    // A show without a sub-title element does not count against
                                    // the match: the else branch lowers required by one instead.
                                    if (subtitleNodes.Count > 0)
                                    {
                                        string[] showSubtitles = new string[subtitleNodes.Count];
                                        for (int i = 0; i < subtitleNodes.Count; i++)
                                        {
                                            showSubtitles[i] = subtitleNodes[i].InnerText;
                                        }
                                        // The Mdb subtitle itself is used only when no episode
                                        // title list is requested; with an episode title list the
                                        // comparison below uses that list instead.
                                        if (request.Mdb.subtitle != null && request.Mdb.episodetitlelist == null)
                                        {
                                            // An empty subtitle dictionary gets one placeholder
                                            // entry of two empty strings, so the compose loop
                                            // below runs exactly once.
                                            if (request.Mdb.subtitle.Count == 0)
                                            {
                                                request.Mdb.subtitle.Add(0, new string[2]
                                                {
                                                    "",
                                                    ""
                                                });
                                            }
                                            // Each entry overwrites currentShow.subtitle, so with
                                            // several entries the value composed from the last
                                            // entry is kept.
                                            foreach (KeyValuePair<int, string[]> entry in request.Mdb.subtitle)
                                            {
                                                ConvertedScrubParts = ResolveUrls(entry.Value);
                                                // A protocol error from URL resolution logs the
                                                // current show id as not valid and leaves the loop,
                                                // keeping whatever subtitle was composed before.
                                                if (LastError == "The remote server returned a ProtocolError")
                                                {
                                                    Log.LogLine(Log.Lvl.ERROR, "--> " + currentMatch.ShowIds[MdbRun] + " not a valid ShowId!");
                                                    break;
                                                }
                                                programFilter.ElementName = "MdbSubTitle";
                                                // ElementName is set before each ComposeString call,
                                                // and LastError is passed along with the resolved
                                                // parts.
                                                currentShow.subtitle = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
                                            }
                                            // The operation names are "mdb_subtitle" plus the
                                            // lowercase name of every MdbFields<string> property
                                            // that starts with URL_MDB_, filtered at stage
                                            // "match".
                                            if (currentSite.Operations.Count > 0)
                                            {
                                                Dictionary<int, string> operations = FilterOperations(new List<string>
                                                {
                                                    "mdb_subtitle"
                                                }.Concat(from property in typeof(MdbFields<string>).GetProperties()
                                                         where property.Name.StartsWith("URL_MDB_")
                                                         select property.Name.ToLower()).ToList(), "match", "#", "mdb_subtitle");
                                                // FillFromMdb runs with "match" before RunScript, so
                                                // the script runs on refreshed Mdb values. The
                                                // operations are merged into currentSite.Operations
                                                // and stored under "subtitle" in MdbVariablesByName
                                                // even when none were selected.
                                                if (operations.Count != 0)
                                                {
                                                    FillFromMdb(request, "match");
                                                    programFilter.RunScript(operations, "Mdb", false);
                                                }
                                                currentSite.Operations = ShowRequest.MergeOperations(operations, currentSite.Operations, "#");
                                                MdbVariablesByName.Add("subtitle", operations);
                                            }
                                            // The composed subtitle may list several '|'-separated
                                            // candidates. Example: Mdb "Pilot|The Beginning"
                                            // against show sub-title "The Beginning" gives the
                                            // second the highest level; if it reaches StringMatch
                                            // the score rises by one and currentShow.subtitle
                                            // becomes "The Beginning", otherwise the subtitle is
                                            // emptied.
                                            if (currentShow.subtitle != "")
                                            {
                                                string[] mdbSubtitles = currentShow.subtitle.Trim('|').Split('|');
                                                float bestLevel = 0f;
                                                float level = 0f;
                                                string bestSubtitle = "";
                                                foreach (string showSubtitle in showSubtitles)
                                                {
                                                    foreach (string mdbSubtitle in mdbSubtitles)
                                                    {
                                                        level = TitleMatchLev(mdbSubtitle, showSubtitle);
                                                        if (level > bestLevel)
                                                        {
                                                            bestLevel = level;
                                                            bestSubtitle = mdbSubtitle;
                                                        }
                                                    }
                                                }
                                                if (bestLevel >= currentSite.StringMatch)
                                                {
                                                    score++;
                                                    currentShow.subtitle = bestSubtitle;
                                                }
                                                else
                                                {
                                                    currentShow.subtitle = "";
                                                }
                                            }
                                        }
                                        // Continues to the episode-title comparison only when no
                                        // subtitle matched, the request has an episode title list
                                        // and FillEpisodeLists produced a non-empty
                                        // currentShow.episodetitlelist; in every other case the
                                        // sub-title check ends here.
                                        if (!(currentShow.subtitle == "") || request.Mdb.episodetitlelist == null || !(currentShow.episodetitlelist != ""))
                                        {
                                            break;
                                        }
                                        // Same best-level search as above, but against each entry
                                        // of the episode title list.
                                        string[] episodeTitles = currentShow.episodetitlelist.Trim('|').Split('|');
                                        float bestEpisodeLevel = 0f;
                                        float episodeLevel = 0f;
                                        string bestEpisodeTitle = "";
                                        foreach (string showSubtitle in showSubtitles)
                                        {
                                            foreach (string episodeTitle in episodeTitles)
                                            {
                                                episodeLevel = TitleMatchLev(episodeTitle, showSubtitle);
                                                if (episodeLevel > bestEpisodeLevel)
                                                {
                                                    bestEpisodeLevel = episodeLevel;
                                                    bestEpisodeTitle = episodeTitle;
                                                }
                                                // A level of 100 between strings that are not
                                                // exactly equal sets both episodeLevel and the
                                                // running best back to 0, so any later positive
                                                // level replaces it; bestEpisodeTitle keeps the
                                                // title it last stored.
                                                if (episodeLevel == 100f & episodeTitle != showSubtitle)
                                                {
                                                    episodeLevel = 0f;
                                                    bestEpisodeLevel = episodeLevel;
                                                }
                                            }
                                        }
                                        // A best level at or above StringMatch adds a point and
                                        // stores that episode title as the subtitle; otherwise the
                                        // subtitle is emptied.
                                        if (bestEpisodeLevel >= currentSite.StringMatch)
                                        {
                                            score++;
                                            currentShow.subtitle = bestEpisodeTitle;
                                        }
                                        else
                                        {
                                            currentShow.subtitle = "";
                                        }
                                    }
                                    else
                                    {
                                        required--;
                                    }
                                    break;
                                }
                            case "episode-num":
                                {
                                    // Each episode-num element is parsed with the configured
                                    // patterns into onscreen text "S<n> E<n> P<n>", which is then
                                    // compared with the Mdb episode number list.
                                    XmlNodeList episodeNodes = show.SelectNodes("episode-num");
                                    string system = "";
                                    string[] episodeNums = new string[episodeNodes.Count];
                                    // Without an Mdb episode number list no point is possible and
                                    // only a warning naming the show id is written to the log
                                    // file.
                                    if (currentShow.episodenumlist != "")
                                    {
                                        // An entry stays null when no pattern produced an
                                        // acceptable parse for that element; null entries are
                                        // skipped in the comparison below.
                                        string[] onscreen = new string[episodeNodes.Count];
                                        EpisodeNum parsed = null;
                                        float ratio = 0f;
                                        // Shared by all elements: once one element marks the
                                        // numbering as absolute, it stays absolute for the rest of
                                        // this check.
                                        bool absolute = false;
                                        for (int i = 0; i < episodeNodes.Count; i++)
                                        {
                                            episodeNums[i] = episodeNodes[i].InnerText;
                                            // An element without a system attribute is treated as
                                            // "onscreen".
                                            system = episodeNodes[i].Attributes["system"]?.InnerText ?? "onscreen";
                                            float best = 0f;
                                            // Minimum parse ratio: 2 when the Mdb list has
                                            // seasons, 1 when it does not.
                                            float minimum = 2f;
                                            if (!hasSeasons)
                                            {
                                                minimum = 1f;
                                            }
                                            if (ratio > best)
                                            {
                                                best = ratio;
                                            }
                                            string bestText = "";
                                            int failures = 0;
                                            string patternsTried = "";
                                            // Spaces are removed before parsing, so "S1 E2" is
                                            // parsed as "S1E2".
                                            episodeNums[i] = episodeNums[i].Replace(" ", "");
                                            // When having a season in the xmltv value disagrees
                                            // with hasSeasons, numbering is treated as absolute
                                            // and the minimum drops to 1. Example: the show gives
                                            // "S2E14" while the Mdb list has no seasons.
                                            if (EpisodeNum.Parse(system, episodeNums[i]).Series >= 0 != hasSeasons)
                                            {
                                                absolute = true;
                                                minimum = 1f;
                                            }
                                            if (episodeNumPatterns != null)
                                            {
                                                // "absolute" or "ABSOLUTE" in the pattern list
                                                // forces absolute numbering; the words "absolute"
                                                // and "relative", in any case, are flags and are not
                                                // tried as patterns in the loop.
                                                if (episodeNumPatterns.ToList().Contains("absolute") || episodeNumPatterns.ToList().Contains("ABSOLUTE"))
                                                {
                                                    absolute = true;
                                                }
                                                foreach (string pattern in episodeNumPatterns)
                                                {
                                                    patternsTried = patternsTried + pattern + "      ";
                                                    if (!(pattern.ToLower() == "absolute") && !(pattern.ToLower() == "relative"))
                                                    {
                                                        try
                                                        {
                                                            parsed = EpisodeNum.Parse(system, episodeNums[i], pattern);
                                                            // ratio is 6 times the parsed SubPartsRatio. A parse
                                                            // is kept only when its ratio reaches the minimum,
                                                            // its episode is positive and its ratio beats the
                                                            // best so far for this element.
                                                            ratio = 6f * parsed.SubPartsRatio;
                                                            if (ratio >= minimum && parsed.Episode > 0 && ratio > best)
                                                            {
                                                                best = ratio;
                                                                // Builds the onscreen text from the parsed parts.
                                                                // Example: Series 2, Episode 5, Part -1 gives "S2
                                                                // E5"; Series -1, Episode 7 gives " E7", trimmed to
                                                                // "E7"; negative parts are left out.
                                                                bestText = parsed.ToString("onscreen");
                                                                onscreen[i] = "";
                                                                if (parsed.Series >= 0)
                                                                {
                                                                    onscreen[i] = "S" + parsed.Series;
                                                                }
                                                                if (parsed.Episode >= 0)
                                                                {
                                                                    onscreen[i] += " E" + parsed.Episode;
                                                                }
                                                                if (parsed.Part >= 0)
                                                                {
                                                                    onscreen[i] += " P" + parsed.Part;
                                                                }
                                                                onscreen[i] = onscreen[i].TrimStart();
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // failures restarts for each element; the warnings
                                                            // are logged once the count of failed parses reaches
                                                            // the number of entries in the pattern list,
                                                            // together with every pattern tried.
                                                            failures++;
                                                            if (failures >= episodeNumPatterns.Length)
                                                            {
                                                                Log.LogLine(Log.Lvl.WARN, "Episode-num pattern match error!");
                                                                Log.LogLine(Log.Lvl.WARN, "no match with patterns: " + patternsTried);
                                                                Log.LogLine(Log.Lvl.WARN, ex.Message);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Log.LogLine(Log.Lvl.NORMAL, "NO Episode-num pattern defined");
                                            }
                                            // When a parse reached the minimum, the element's text
                                            // is replaced by its onscreen form; otherwise warnings
                                            // about too few episode-num parts are logged.
                                            if (best >= minimum)
                                            {
                                                episodeNums[i] = bestText;
                                            }
                                            else
                                            {
                                                Log.LogLine(Log.Lvl.WARN, "Insufficient episode-num elements to match");
                                                Log.LogLine(Log.Lvl.WARN, "Check episode-num pattern and xmltv input data");
                                            }
                                        }
                                        // lastEpisodeBySeason records, per season, the highest
                                        // episode number met while scanning the Mdb list. season
                                        // and episode end up holding the values of the last
                                        // non-null candidate.
                                        string[] episodeList = currentShow.episodenumlist.Trim('|').Split('|');
                                        bool episodeMatched = false;
                                        Dictionary<int, int> lastEpisodeBySeason = new Dictionary<int, int>();
                                        int season = 0;
                                        int episode = 0;
                                        foreach (string candidate in onscreen)
                                        {
                                            if (candidate == null)
                                            {
                                                continue;
                                            }
                                            // Relative numbering: each candidate is compared as
                                            // text with the list entries, and scanning stops at
                                            // the first equal entry. Entries scanned before it
                                            // update the per-season maximum.
                                            if (!absolute)
                                            {
                                                foreach (string listed in episodeList)
                                                {
                                                    int listedSeason = int.Parse(Regex.Match(listed, "S(\\d+)").Groups[1].Value);
                                                    if (!lastEpisodeBySeason.ContainsKey(listedSeason))
                                                    {
                                                        lastEpisodeBySeason.Add(listedSeason, 0);
                                                    }
                                                    // Exact text equality, so the candidate must have
                                                    // the same "S<n> E<n>" form as the list entries.
                                                    if (listed == candidate)
                                                    {
                                                        episodeMatched = true;
                                                        score++;
                                                        currentShow.episode = listed;
                                                        break;
                                                    }
                                                    Match match = Regex.Match(listed, "E(\\d+)");
                                                    if (match.Success && int.Parse(match.Groups[1].Value) > lastEpisodeBySeason[listedSeason])
                                                    {
                                                        lastEpisodeBySeason[listedSeason] = int.Parse(match.Groups[1].Value);
                                                    }
                                                }
                                            }
                                            // Overwritten for each candidate, so the fallback
                                            // below uses the last non-null one.
                                            season = EpisodeNum.Parse("onscreen", candidate).Series;
                                            episode = EpisodeNum.Parse("onscreen", candidate).Episode;
                                        }
                                        // After an exact match, continue moves on to the next must
                                        // field, skipping the fallback and its second point.
                                        if (episodeMatched)
                                        {
                                            continue;
                                        }
                                        int maxEpisode = 0;
                                        if (lastEpisodeBySeason.ContainsKey(season))
                                        {
                                            maxEpisode = lastEpisodeBySeason[season];
                                        }
                                        int listCount = episodeList.Length;
                                        // The fallback treats the episode number as a position in
                                        // the whole list. It is allowed when numbering is
                                        // absolute, or when the season is above 1, the episode
                                        // exceeds the highest listed for that season and is below
                                        // the list length; the episode must also be positive.
                                        // Example: list S1 E1..E10 then S2 E1..E10 (20 entries),
                                        // show S2 E15: no exact match, maxEpisode 10, 15 > 10 and
                                        // 15 < 20, so entry 14, "S2 E5", is taken.
                                        if (!(((season > 1 && episode > maxEpisode && episode < listCount) || absolute) && episode > 0))
                                        {
                                            // No usable fallback: the episode is cleared and the
                                            // check moves to the next must field without a point.
                                            currentShow.episode = "";
                                            continue;
                                        }
                                        currentShow.episode = episodeList[episode - 1];
                                        // The season is read from the chosen list entry. If it
                                        // differs from the show's, the file log notes a suspicious
                                        // season, or a missing one when the show had no season
                                        // (negative Series).
                                        int foundSeason = EpisodeNum.Parse("onscreen", currentShow.episode).Series;
                                        if (season != foundSeason)
                                        {
                                            if (season >= 0)
                                            {
                                                Log.LogLine(Log.Lvl.WARN, "Suspicious Season S" + season + " in xmltv show , S" + foundSeason + " assumed !", Log.OutputType.FILE);
                                            }
                                            else
                                            {
                                                Log.LogLine(Log.Lvl.WARN, "Missing Season in xmltv show, S" + foundSeason + " assumed !", Log.OutputType.FILE);
                                            }
                                        }
                                        // A fallback match counts as the episode-num point.
                                        score++;
                                    }
                                    else
                                    {
                                        Log.LogLine(Log.Lvl.WARN, "No list of Episode Numbers for Show_id \"" + ShowIds[ShowIndex] + "\" in the Mdb site", Log.OutputType.FILE);
                                    }
                                    break;
                                }
                        }
                    }
                    // Appends every non-empty title again; repeats of the titles gathered in the
                    // title case are removed by Distinct below.
                    if (titles != null)
                    {
                        foreach (string title in titles)
                        {
                            currentShow.title = title;
                            if (currentShow.title != "")
                            {
                                if (allTitles != "")
                                {
                                    allTitles = allTitles + "|" + currentShow.title;
                                }
                                else
                                {
                                    allTitles = currentShow.title;
                                }
                            }
                        }
                    }
                    if (allTitles != null)
                    {
                        // Distinct keeps first-occurrence order, so "A|B|A|C" ends as "A|B|C" in
                        // currentShow.title. An empty allTitles leaves currentShow.title empty.
                        string[] distinctTitles = allTitles.Split('|').Distinct().ToArray();
                        currentShow.title = "";
                        foreach (string title in distinctTitles)
                        {
                            if (currentShow.title == "")
                            {
                                currentShow.title = title;
                            }
                            else
                            {
                                currentShow.title = currentShow.title + "|" + title;
                            }
                        }
                    }
                    // The cap uses SerieMatchMinimum for both kinds. Example: three must fields,
                    // minimum 2 and a show with a sub-title give required 2; a score of 1 then
                    // becomes -10.
                    if (required > mdbConfig.SerieMatchMinimum)
                    {
                        required = mdbConfig.SerieMatchMinimum;
                    }
                    // -10 marks the node as not matching.
                    if (score < required)
                    {
                        score = -10;
                    }
                }
                return score;
            }

            /// <summary>
            /// Adds one point for each optional field among productiondate, director and actor that
            /// agrees with the show; other field names add nothing. A field is skipped when the
            /// request has no Mdb value for it or the show lacks the matching element. Unlike
            /// MatchShowNode there is no threshold and the result is never negative.
            /// </summary>
            public int MatchOptionalFields(ShowRequest request, XmlNode show, string kind)
            {
                int score = 0;
                string[] optionalFields = null;
                switch (kind)
                {
                    case "movies":
                        optionalFields = mdbConfig.MovieMatchOptional;
                        break;
                    case "series":
                        optionalFields = mdbConfig.SerieMatchOptional;
                        break;
                }
                // For series the episode id is resolved and all eight Mdb pages are reloaded
                // before any optional field is composed.
                if (kind == "series")
                {
                    ResolveEpisodeId(request);
                    LoadAllPages(request);
                }
                foreach (string field in optionalFields)
                {
                    switch (field)
                    {
                        case "productiondate":
                            {
                                // Needs both an Mdb production date definition and a date element
                                // in the show.
                                if (request.Mdb.productiondate == null || show.SelectSingleNode("date") == null)
                                {
                                    break;
                                }
                                // An empty dictionary gets one placeholder entry of two empty
                                // strings, so the compose loop runs once.
                                if (request.Mdb.productiondate.Count == 0)
                                {
                                    request.Mdb.productiondate.Add(0, new string[2]
                                    {
                                        "",
                                        ""
                                    });
                                }
                                // Each entry overwrites currentShow.productiondate, so the last
                                // entry composed is kept.
                                foreach (KeyValuePair<int, string[]> entry in request.Mdb.productiondate)
                                {
                                    ConvertedScrubParts = ResolveUrls(entry.Value);
                                    programFilter.ElementName = "MdbProductionDate";
                                    currentShow.productiondate = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
                                }
                                // Operations are filtered at stage "getelements"; unlike the
                                // director and actor cases, FillFromMdb is not called before
                                // RunScript here.
                                if (currentSite.Operations.Count > 0)
                                {
                                    Dictionary<int, string> operations = FilterOperations(new List<string>
                                    {
                                        "mdb_productiondate"
                                    }.Concat(from property in typeof(MdbFields<string>).GetProperties()
                                             where property.Name.StartsWith("URL_MDB_")
                                             select property.Name.ToLower()).ToList(), "getelements", "#", "mdb_productiondate");
                                    if (operations.Count != 0)
                                    {
                                        programFilter.RunScript(operations, "Mdb", false);
                                    }
                                    currentSite.Operations = ShowRequest.MergeOperations(operations, currentSite.Operations, "#");
                                    MdbVariablesByName.Add("productiondate", operations);
                                }
                                // The composed value is passed through
                                // ElementProcessor.ExtractProductionDate, with its debug flag on
                                // only when programFilter.Debug is set and Silent is not.
                                currentShow.productiondate = ElementProcessor.ExtractProductionDate(currentShow.productiondate, programFilter.Debug && !programFilter.Silent);
                                string showDate = "";
                                XmlNode dateNode = show.SelectSingleNode("date");
                                if (dateNode != null)
                                {
                                    showDate = dateNode.InnerText;
                                }
                                // Plain string equality with the show's date text; no fuzzy level
                                // is used, so the two must have the same form, e.g. "2005" and
                                // "2005".
                                if (showDate == currentShow.productiondate)
                                {
                                    score++;
                                }
                                break;
                            }
                        case "director":
                            {
                                // Only the first director element under credits is compared, since
                                // SelectSingleNode returns one node.
                                if (request.Mdb.director == null || show.SelectSingleNode("credits//director") == null)
                                {
                                    break;
                                }
                                // Same placeholder entry as for production date, so the compose
                                // loop runs once.
                                if (request.Mdb.director.Count == 0)
                                {
                                    request.Mdb.director.Add(0, new string[2]
                                    {
                                        "",
                                        ""
                                    });
                                }
                                foreach (KeyValuePair<int, string[]> entry in request.Mdb.director)
                                {
                                    ConvertedScrubParts = ResolveUrls(entry.Value);
                                    programFilter.ElementName = "MdbDirector";
                                    currentShow.director = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
                                }
                                if (currentSite.Operations.Count > 0)
                                {
                                    Dictionary<int, string> operations = FilterOperations(new List<string>
                                    {
                                        "mdb_director"
                                    }.Concat(from property in typeof(MdbFields<string>).GetProperties()
                                             where property.Name.StartsWith("URL_MDB_")
                                             select property.Name.ToLower()).ToList(), "getelements", "#", "mdb_director");
                                    if (operations.Count != 0)
                                    {
                                        // FillFromMdb with "getelements" refreshes Mdb values
                                        // before the director script runs.
                                        FillFromMdb(request, "getelements");
                                        programFilter.RunScript(operations, "Mdb", false);
                                    }
                                    currentSite.Operations = ShowRequest.MergeOperations(operations, currentSite.Operations, "#");
                                    MdbVariablesByName.Add("director", operations);
                                }
                                string showDirector = "";
                                XmlNode directorNode = show.SelectSingleNode("credits//director");
                                if (directorNode != null)
                                {
                                    // Name parts handled by RemoveNoNameComponents are stripped
                                    // from the show's director; each '|'-separated Mdb director is
                                    // scored with NameMatchLev and the best level is checked
                                    // against StringMatch.
                                    showDirector = RemoveNoNameComponents(directorNode.InnerText);
                                    string[] mdbDirectors = currentShow.director.Trim('|').Split('|');
                                    float bestLevel = 0f;
                                    float level = 0f;
                                    foreach (string mdbDirector in mdbDirectors)
                                    {
                                        level = NameMatchLev(mdbDirector, showDirector);
                                        if (level > bestLevel)
                                        {
                                            bestLevel = level;
                                        }
                                    }
                                    if (bestLevel >= currentSite.StringMatch)
                                    {
                                        score++;
                                    }
                                }
                                break;
                            }
                        case "actor":
                            {
                                // Only the first actor element under credits is compared, for the
                                // same reason as the director.
                                if (request.Mdb.actor == null || show.SelectSingleNode("credits//actor") == null)
                                {
                                    break;
                                }
                                if (request.Mdb.actor.Count == 0)
                                {
                                    request.Mdb.actor.Add(0, new string[2]
                                    {
                                        "",
                                        ""
                                    });
                                }
                                foreach (KeyValuePair<int, string[]> entry in request.Mdb.actor)
                                {
                                    ConvertedScrubParts = ResolveUrls(entry.Value);
                                    programFilter.ElementName = "MdbActor";
                                    currentShow.actor = programFilter.ComposeString(LastError, ConvertedScrubParts, true);
                                }
                                if (currentSite.Operations.Count > 0)
                                {
                                    Dictionary<int, string> operations = FilterOperations(new List<string>
                                    {
                                        "mdb_actor"
                                    }.Concat(from property in typeof(MdbFields<string>).GetProperties()
                                             where property.Name.StartsWith("URL_MDB_")
                                             select property.Name.ToLower()).ToList(), "getelements", "#", "mdb_actor");
                                    if (operations.Count > 0)
                                    {
                                        // FillFromMdb with "getelements" refreshes Mdb values
                                        // before the actor script runs.
                                        FillFromMdb(request, "getelements");
                                        programFilter.RunScript(operations, "Mdb", false);
                                    }
                                    currentSite.Operations = ShowRequest.MergeOperations(operations, currentSite.Operations, "#");
                                    MdbVariablesByName.Add("actor", operations);
                                }
                                string showActor = "";
                                XmlNode actorNode = show.SelectSingleNode("credits//actor");
                                if (actorNode != null)
                                {
                                    showActor = RemoveNoNameComponents(actorNode.InnerText);
                                    string[] mdbActors = currentShow.actor.Trim('|').Split('|');
                                    float bestLevel = 0f;
                                    float level = 0f;
                                    foreach (string mdbActor in mdbActors)
                                    {
                                        // An Mdb actor entry may carry attributes;
                                        // ParseElementAttributes with Actor.SupportedAttributes
                                        // yields the name alone, which is trimmed before
                                        // comparing, and the attribute output is discarded.
                                        ParseElementAttributes(mdbActor, Actor.SupportedAttributes(), out var actorName, out var _);
                                        level = NameMatchLev(actorName.Trim(), showActor);
                                        if (level > bestLevel)
                                        {
                                            bestLevel = level;
                                        }
                                    }
                                    // One point when any Mdb actor reaches StringMatch against the
                                    // show's first actor.
                                    if (bestLevel >= currentSite.StringMatch)
                                    {
                                        score++;
                                    }
                                }
                                break;
                            }
                    }
                }
                return score;
            }

            /// <summary>
            /// Loads all eight Mdb pages by passing "all" to LoadPages.
            /// </summary>
            public void LoadAllPages(ShowRequest request)
            {
                LoadPages(request, "all");
            }

            /// <summary>
            /// The page selector is case-insensitive: "all" loads every page, and any other text
            /// loads each page whose "p1".."p8" occurs in it, e.g. "p1,p3". For each selected page
            /// the text is reset, its operation name "url_mdb_pN" is queued, and its resolved URL
            /// parts are concatenated. Afterwards the queued primarysearch operations run and the
            /// eight PageNHasData flags are recomputed.
            /// </summary>
            public void LoadPages(ShowRequest request, string pages)
            {
                pages = pages.ToLower();
                List<string> operationNames = new List<string>();
                // A substring test, so a selector such as "p1p2" selects both pages.
                if (pages.Contains("p1") || pages == "all")
                {
                    Page1Text = "";
                    operationNames.Add("url_mdb_p1");
                    if (request.UrlMdbP1 != null)
                    {
                        ConvertedScrubParts = ResolveUrls(request.UrlMdbP1);
                        foreach (string part in ConvertedScrubParts)
                        {
                            // Resolved parts containing "url" anywhere are left out of the page
                            // text.
                            if (!part.Contains("url"))
                            {
                                Page1Text += part;
                            }
                        }
                    }
                }
                if (pages.Contains("p2") || pages == "all")
                {
                    Page2Text = "";
                    operationNames.Add("url_mdb_p2");
                    if (request.UrlMdbP2 != null)
                    {
                        ConvertedScrubParts = ResolveUrls(request.UrlMdbP2);
                        foreach (string part in ConvertedScrubParts)
                        {
                            if (!part.Contains("url"))
                            {
                                Page2Text += part;
                            }
                        }
                    }
                }
                if (pages.Contains("p3") || pages == "all")
                {
                    Page3Text = "";
                    operationNames.Add("url_mdb_p3");
                    if (request.UrlMdbP3 != null)
                    {
                        ConvertedScrubParts = ResolveUrls(request.UrlMdbP3);
                        foreach (string part in ConvertedScrubParts)
                        {
                            if (!part.Contains("url"))
                            {
                                Page3Text += part;
                            }
                        }
                    }
                    // Only when p3 is named in the selector (not through "all") and the first
                    // UrlMdbP3 entry contains "debug" is the page 3 text written to the log file
                    // at ERROR level.
                    if (pages.Contains("p3") && request.UrlMdbP3 != null && request.UrlMdbP3[0].Contains("debug"))
                    {
                        Log.LogLine(Log.Lvl.ERROR, "url_mdb_p3 = " + Page3Text, Log.OutputType.FILE);
                    }
                }
                if (pages.Contains("p4") || pages == "all")
                {
                    Page4Text = "";
                    operationNames.Add("url_mdb_p4");
                    if (request.UrlMdbP4 != null)
                    {
                        ConvertedScrubParts = ResolveUrls(request.UrlMdbP4);
                        foreach (string part in ConvertedScrubParts)
                        {
                            if (!part.Contains("url"))
                            {
                                Page4Text += part;
                            }
                        }
                    }
                }
                if (pages.Contains("p5") || pages == "all")
                {
                    Page5Text = "";
                    operationNames.Add("url_mdb_p5");
                    if (request.UrlMdbP5 != null)
                    {
                        ConvertedScrubParts = ResolveUrls(request.UrlMdbP5);
                        foreach (string part in ConvertedScrubParts)
                        {
                            if (!part.Contains("url"))
                            {
                                Page5Text += part;
                            }
                        }
                    }
                }
                if (pages.Contains("p6") || pages == "all")
                {
                    Page6Text = "";
                    operationNames.Add("url_mdb_p6");
                    if (request.UrlMdbP6 != null)
                    {
                        ConvertedScrubParts = ResolveUrls(request.UrlMdbP6);
                        foreach (string part in ConvertedScrubParts)
                        {
                            if (!part.Contains("url"))
                            {
                                Page6Text += part;
                            }
                        }
                    }
                }
                if (pages.Contains("p7") || pages == "all")
                {
                    Page7Text = "";
                    operationNames.Add("url_mdb_p7");
                    if (request.UrlMdbP7 != null)
                    {
                        ConvertedScrubParts = ResolveUrls(request.UrlMdbP7);
                        foreach (string part in ConvertedScrubParts)
                        {
                            if (!part.Contains("url"))
                            {
                                Page7Text += part;
                            }
                        }
                    }
                }
                if (pages.Contains("p8") || pages == "all")
                {
                    Page8Text = "";
                    operationNames.Add("url_mdb_p8");
                    if (request.UrlMdbP8 != null)
                    {
                        ConvertedScrubParts = ResolveUrls(request.UrlMdbP8);
                        foreach (string part in ConvertedScrubParts)
                        {
                            if (!part.Contains("url"))
                            {
                                Page8Text += part;
                            }
                        }
                    }
                }
                // The queued page names plus the lowercase URL_MDB_ property names of
                // MdbFields<string> are filtered at stage "primarysearch", and any selected
                // operations are run.
                if (currentSite.Operations.Count > 0)
                {
                    operationNames = operationNames.Concat(from property in typeof(MdbFields<string>).GetProperties()
                                                           where property.Name.StartsWith("URL_MDB_")
                                                           select property.Name.ToLower()).ToList();
                    Dictionary<int, string> operations = FetchElements(operationNames, "primarysearch");
                    if (operations.Count != 0)
                    {
                        programFilter.RunScript(operations, "Mdb", false);
                    }
                }
                // A page has data when its text is non-empty and contains none of the quoted names
                // 'show_id', 'mdb_show_id', 'episode_id' or 'mdb_episode_id'. All eight flags are
                // recomputed on every call, so pages not selected keep their previous text and
                // their flag is derived from it.
                Page1HasData = (Page1Text != "") & !Page1Text.Contains("'show_id'") && !Page1Text.Contains("'mdb_show_id'") && !Page1Text.Contains("'episode_id'") && !Page1Text.Contains("'mdb_episode_id'");
                Page2HasData = (Page2Text != "") & !Page2Text.Contains("'show_id'") && !Page2Text.Contains("'mdb_show_id'") && !Page2Text.Contains("'episode_id'") && !Page2Text.Contains("'mdb_episode_id'");
                Page3HasData = (Page3Text != "") & !Page3Text.Contains("'show_id'") && !Page3Text.Contains("'mdb_show_id'") && !Page3Text.Contains("'episode_id'") && !Page3Text.Contains("'mdb_episode_id'");
                Page4HasData = (Page4Text != "") & !Page4Text.Contains("'show_id'") && !Page4Text.Contains("'mdb_show_id'") && !Page4Text.Contains("'episode_id'") && !Page4Text.Contains("'mdb_episode_id'");
                Page5HasData = (Page5Text != "") & !Page5Text.Contains("'show_id'") && !Page5Text.Contains("'mdb_show_id'") && !Page5Text.Contains("'episode_id'") && !Page5Text.Contains("'mdb_episode_id'");
                Page6HasData = (Page6Text != "") & !Page6Text.Contains("'show_id'") && !Page6Text.Contains("'mdb_show_id'") && !Page6Text.Contains("'episode_id'") && !Page6Text.Contains("'mdb_episode_id'");
                Page7HasData = (Page7Text != "") & !Page7Text.Contains("'show_id'") && !Page7Text.Contains("'mdb_show_id'") && !Page7Text.Contains("'episode_id'") && !Page7Text.Contains("'mdb_episode_id'");
                Page8HasData = (Page8Text != "") & !Page8Text.Contains("'show_id'") && !Page8Text.Contains("'mdb_show_id'") && !Page8Text.Contains("'episode_id'") && !Page8Text.Contains("'mdb_episode_id'");
            }

            /// <summary>
            /// Passes the names, stage and element to FilterOperations with "*" as the third
            /// argument, where the other callers in this class pass "#"; element defaults to empty.
            /// </summary>
            public static Dictionary<int, string> FetchElements(List<string> names, string stage, string element = "")
            {
                return FilterOperations(names, stage, "*", element);
            }
        }
    }
}
