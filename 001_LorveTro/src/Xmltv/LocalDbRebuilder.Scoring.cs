/*
 * Scores how closely a candidate entry node matches a programme read from an xmltv listing, builds
 * the primary search URL from a template, and parses an xmltv programme element into title, date,
 * subtitle, credits and episode number. ParseEntry fills the ProgrammeInfo fields (title,
 * productionDate, subTitle, actor, director, episodeNum) and copies them onto currentMatch, a
 * ShowRecord. ScoreMatches and BuildUrl then read those same fields. ScoreMatches compares them
 * against entryNode, using criteria lists from mdbConfig and the similarity threshold
 * currentSite.StringMatch. BuildUrl stores its URL on currentMatch, may run the site's Mdb
 * operations, and substitutes placeholders into the stored primary-search headers. ShowRecord
 * holds one match's URL, page and Mdb text slots, and ResetUrls clears those slots.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.Linq;
using System.Xml;
using WG.Common;
using WG.common.logger;

namespace Xmltv
{
    partial class LocalDbRebuilder
    {
        public partial class ProgrammeInfo
        {
            /// <summary>
            /// Adds points to the caller's score in two phases: required criteria, then optional
            /// criteria, with at most one point per criterion. If the required phase ends below the
            /// number of required criteria, the result is -10. Example: required
            /// {"title","sub-title"} with a starting score of 0. A matching title gives 1, a failed
            /// sub-title leaves 1 &lt; 2, so the score becomes -10 and the optional phase is
            /// skipped. If both match, the score is 2 and optional matches can raise it further.
            /// </summary>
            private int ScoreMatches(int score, string showType, bool skipRequired)
            {
                // required stays null for any showType other than "movies" or "series", and then
                // the whole required phase is skipped.
                string[] required = null;
                int requiredCount = 0; 
                //here's where we check if MustMatch actually has the required elements
                switch (showType)
                {
                    case "movies":
                        if (mdbConfig.MovieMatchMust != null)
                        {
                            required = mdbConfig.MovieMatchMust;
                            // requiredCount is compared with the running score, which starts from
                            // the caller's value rather than from zero, so a positive starting
                            // score lowers how many criteria must actually match.
                            requiredCount = mdbConfig.MovieMatchMust.Length;
                        }
                        break;
                    case "series":
                        if (mdbConfig.SerieMatchMust != null)
                        {
                            required = mdbConfig.SerieMatchMust;
                            requiredCount = mdbConfig.SerieMatchMust.Length;
                        }
                        break;
                }
                // skipRequired bypasses the required checks and the -10 penalty alike, so the
                // optional phase then depends only on the incoming score being positive.
                if (required != null && !skipRequired)
                {
                    foreach (string criterion in required)
                    { 
                        switch (criterion)
                        {
                            case "productiondate":
                                // A required "productiondate" adds no point in this phase.
                                continue; //obviously it is in two of the sources(x & ldb)
                            case "title":
                                int bestIndex = -1;
                                if (title != "")
                                {
                                    float bestScore = 0.0f;
                                    // Every titles/title of the candidate entry is compared with
                                    // the xmltv title, and the index of the most similar one is
                                    // kept.
                                    XmlNodeList titleNodes = entryNode.SelectNodes("titles/title");
                                    int index = 0;
                                    foreach (XmlNode titleNode in titleNodes)
                                    {
                                        string candidate = titleNode.InnerText;
                                        // A trailing parenthesised part is cut before comparing,
                                        // e.g. "Heat (1995)" becomes "Heat".
                                        if (candidate.EndsWith(")") && candidate.Contains('('))
                                        {
                                            candidate = candidate.Substring(0, candidate.IndexOf("(")).Trim();
                                        }
                                        float similarity = Utils.TitleMatchLev(candidate, title);
                                        // Strictly greater means that ties keep the earlier title,
                                        // and a title with similarity 0 never becomes best. If
                                        // every title scores 0, bestIndex stays -1.
                                        if (similarity > bestScore)
                                        {
                                            bestScore = similarity;
                                            bestIndex = index; 
                                        }
                                        index++;
                                    }
                                    // Only the best title counts, so the title criterion adds at
                                    // most one point however many titles pass the threshold.
                                    if (bestScore >= currentSite.StringMatch)
                                    {
                                        score++;
                                    }
                                    // Marks that the most similar title is the entry's first
                                    // listed one. This method only ever sets the flag to true,
                                    // never back to false.
                                    if (bestIndex == 0)
                                    {
                                        currentMatch.FirstTitleMatch = true;
                                    } 
                                }
                                break;
                            case "sub-title":
                                if (subTitle != "")
                                {
                                    XmlNode subTitleNode = entryNode.SelectSingleNode("sub-title");
                                    // Only the first sub-title node is compared. An entry without
                                    // one simply scores nothing for this criterion.
                                    if (subTitleNode != null && Utils.TitleMatchLev(subTitleNode.InnerText, subTitle) >= currentSite.StringMatch)
                                    {
                                        score++;
                                    }
                                }
                                break;
                        }
                    }
                    // Any shortfall against the number of required criteria replaces the score
                    // with -10, which also keeps the optional phase from running.
                    if (score < requiredCount)
                    {
                        score = -10;
                    }
                }
                // The optional phase runs only on a positive score, so a -10 penalty or a zero
                // start leaves the score unchanged.
                if (score > 0)
                { // alternative criteria
                    string[] optional = null;
                    switch (showType)
                    {
                        case "movies":
                            optional = mdbConfig.MovieMatchOptional;
                            break;
                        case "series":
                            optional = mdbConfig.SerieMatchOptional;
                            break; 
                    }
                    foreach (string option in optional)
                    {
                        switch (option)
                        {
                            case "productiondate":
                                // The entry's date text is normalised by ExtractProductionDate and
                                // must then equal the xmltv date exactly. Its second argument is
                                // true only when Debug is on and Silent is off.
                                if (productionDate != "")
                                {
                                    XmlNode dateNode = entryNode.SelectSingleNode("date");
                                    if (dateNode != null)
                                    {
                                        string dateText = dateNode.InnerText;
                                        if (ElementProcessor.ExtractProductionDate(dateText, programFilter.Debug && !programFilter.Silent) == productionDate)
                                        {
                                            score++;
                                        }
                                    }
                                }
                                break;
                            case "actor":
                                if (actor != "")
                                {
                                    XmlNodeList actorNodes = entryNode.SelectNodes("credits//actor");
                                    if (actorNodes.Count != 0)
                                    {
                                        string[] actorNames = new string[actorNodes.Count];
                                        // Removes a role in parentheses together with the
                                        // whitespace before it, e.g. "Al Pacino (Vincent Hanna)"
                                        // becomes "Al Pacino". Because .+ is greedy, everything
                                        // from the first "(" to the last ")" goes.
                                        string rolePattern = @"\s*?\(\s*.+\)";
                                        for (int i = 0; i < actorNodes.Count; i++)
                                        {
                                            actorNames[i] = Regex.Replace(actorNodes[i].InnerText, rolePattern, "");
                                        }
                                        float bestActor = 0.0f;
                                        float similarity = 0.0f;
                                        foreach (string actorName in actorNames)
                                        {
                                            similarity = Utils.NameMatchLev(actor, actorName);
                                            // Only the first actor from ParseEntry is compared,
                                            // against every listed actor. The loop stops at the
                                            // first name whose running best reaches the threshold,
                                            // so this adds at most one point.
                                            if (similarity > bestActor)
                                            {
                                                bestActor = similarity;
                                            }
                                            if (bestActor >= currentSite.StringMatch)
                                            {
                                                score++;
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                            case "director":
                                // Director names are compared as they stand, with no role
                                // stripping, and the same break rule limits this criterion to one
                                // point.
                                if (director != "")
                                { //empty strings are prevented
                                    XmlNodeList directorNodes = entryNode.SelectNodes("credits//director");
                                    if (directorNodes.Count != 0)
                                    {
                                        string[] directorNames = new string[directorNodes.Count];
                                        for (int i = 0; i < directorNodes.Count; i++)
                                        {
                                            directorNames[i] = directorNodes[i].InnerText;
                                        }
                                        float bestDirector = 0.0f;
                                        float similarity = 0.0f;
                                        foreach (string directorName in directorNames)
                                        {
                                            similarity = Utils.NameMatchLev(director, directorName);
                                            if (similarity > bestDirector)
                                            {
                                                bestDirector = similarity;
                                            }
                                            if (bestDirector >= currentSite.StringMatch)
                                            {
                                                score++;
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    } 
                }
                return score;
            }
            /// <summary>
            /// Concatenates template parts into the primary search URL, replacing the quoted
            /// placeholders 'title', 'productiondate' and 'credit' with this programme's values,
            /// and URL-encodes the parts selected in parts[0]. It then tidies '+' separators,
            /// stores the result on currentMatch, and may run the site's Mdb operations. Finally it
            /// fills placeholders into the stored search headers.
            /// </summary>
            public string BuildUrl(string[] parts)
            { //genenrates an url from info available in x grabber
                var url = "";
                var encode = false;
                int[] encodeIndexes = null; //url-encode index values
                int next; bool encodePart;
                // parts[0] such as "urlencode=1,3)" yields encodeIndexes {1,3}. A non-numeric
                // index makes int.Parse throw.
                if (parts[0].Contains("urlencode"))
                {
                    encode = true;
                    var indexes = parts[0].Replace(")", "").Split('=')[1].Split(',');
                    encodeIndexes = new int[indexes.Length];
                    for (next = 0; next < indexes.Length; next++)
                    {
                        encodeIndexes[next] = int.Parse(indexes[next].Trim());
                    }
                }
                next = 0; encodePart = false;
                for (var i = 0; i < parts.Length; i++)
                {
                    var part = parts[i];
                    // Encode indexes count from parts[1], so index 1 selects parts[2]. The cursor
                    // next only advances on a hit, so the indexes must be listed in ascending
                    // order for each of them to apply.
                    if (encode && next < encodeIndexes.Length && encodeIndexes[next] == i - 1)
                    {
                        encodePart = true;
                        next++;
                    }
                    else
                    {
                        encodePart = false;
                    }
                    // Any part containing "url" is skipped and appends nothing, which is how the
                    // urlencode directive in parts[0] stays out of the URL.
                    if (!part.Contains("url"))
                    {
                        switch (part)
                        {
                            case "'title'":
                                // Unencoded, the title goes in with every "?" removed. When
                                // encoded, "?" is removed from the encoded text instead.
                                part = title.Replace("?", "");
                                if (encodePart)
                                {
                                    part = WebUtility.UrlEncode(title).Replace("?", "");
                                }
                                url = url + part;
                                break;
                            case "'productiondate'":
                                // An empty production date appends nothing, so the '+' literals on
                                // either side of it meet; the default branch and the replacements
                                // below absorb that.
                                if (productionDate != "")
                                {
                                    part = productionDate;
                                    if (encodePart)
                                    {
                                        part = WebUtility.UrlEncode(productionDate);
                                    }
                                    url = url + part;
                                }
                                break;
                            case "'credit'":
                                // 'credit' prefers the director and falls back to the actor. If
                                // both are empty, part still equals the placeholder, is cleared,
                                // and nothing is appended.
                                if (director != "")
                                {
                                    part = director;
                                }
                                else if (actor != "")
                                {
                                    part = actor;
                                }
                                if (part == "'credit'")
                                {
                                    part = "";
                                }
                                if (part != "")
                                {
                                    if (encodePart)
                                    {
                                        part = WebUtility.UrlEncode(part);
                                    }
                                    url = url + part;
                                }
                                break;
                            default:
                                if (encodePart)
                                {
                                    part = WebUtility.UrlEncode(part);
                                    // A '+' literal, compared in its encoded form "%2B" here, is
                                    // dropped when the URL already ends with one. This keeps
                                    // skipped values from leaving doubled separators.
                                    if (part != WebUtility.UrlEncode("+") || !url.EndsWith(WebUtility.UrlEncode("+")))
                                    {
                                        url = url + part;
                                    }
                                }
                                else
                                {
                                    if (part != "+" || !url.EndsWith("+")) 
                                    {
                                        url = url + part;
                                    }
                                }
                                break;
                        }
                    }
                }
                // Final clean-up, e.g. "q=Heat++&y=" becomes "q=Heat+&y=" and then "q=Heat&y=". A
                // trailing encoded "%2B" before "&" is removed the same way.
                url = url.Replace("++", "+");
                url = url.Replace("+&", "&");
                url = url.Replace(WebUtility.UrlEncode("+") + "&", "&"); //sometimes ++ gets translated to %2b%2b in ldb, %2b%26 won't find a match...
                // Stored before the operations step, so the Mdb operations and FillFromMdb work
                // with this URL on currentMatch.
                currentMatch.UrlPrimary = url;
                // check for Maintenance Data Base operations
                if (currentSite.Operations.Count > 0)
                { 
                    // The element names requested are "url_primarysearch" plus "mdb_" followed by
                    // each public property of IEpisodeInfo<string> that carries the TempElement
                    // attribute.
                    Dictionary<int, string> operations = ShowRecord.FetchElements(new List<string>(new string[] { "url_primarysearch" }).Concat(typeof(IEpisodeInfo<string>).GetProperties().Where(prop => WG.Common.Extentions.TypeExtensions.GetPublicCustomAttributes(prop, false).Any(attribute => attribute is WGconsole.TempElement)).Select(prop => "mdb_" + prop.Name)).ToList(), "primarysearch", "url_primarysearch");
                    if (operations.Count > 0)
                    {
                        currentMatch.FillFromMdb(currentSite, "primarysearch");
                        programFilter.RunScript(operations, "Mdb", false);
                    }
                    // The merge runs whenever the site has operations, even if FetchElements
                    // returned none.
                    currentSite.Operations = ShowRequest.MergeOperations(operations, currentSite.Operations);
                }
                // Debug output is switched on by a substring check on the first UrlPrimarySearch
                // entry, so that array must have at least one element.
                if (currentSite.UrlPrimarySearch[0].Contains("debug"))
                {
                    Log.LogLine(Log.Lvl.Detail, "", Log.OutputType.Console);
                    Log.LogLine(Log.Lvl.Info, "UrlPrimarySearch :", Log.OutputType.Console);
                    Log.LogLine(Log.Lvl.Info, currentMatch.UrlPrimary, Log.OutputType.Console);
                }
                // READ and ASSEMBLE KEYS
                for (int i = 0; i < (Dict_UrlPrimarySearchHeaders[0]?.Length ?? 0); i++)
                {
                    // The loop bound treats a null header array as having zero headers. Each entry
                    // is read and possibly rewritten in place.
                    string header = Dict_UrlPrimarySearchHeaders[0][i];
                    // Only headers with exactly two single quotes, that is one quoted placeholder,
                    // are substituted. The result is written back into
                    // Dict_UrlPrimarySearchHeaders, so the stored header holds concrete values
                    // from then on.
                    if (header.Count(ch => ch == '\'') == 2)
                    {
                        header = header.Replace("'x_title'", title);
                        header = header.Replace("'title'", title);
                        header = header.Replace("'subtitle'", subTitle);
                        header = header.Replace("'x_subtitle'", subTitle);
                        // Same preference as in the URL: director, then actor. If both are empty,
                        // the 'credit' placeholder is left in the header.
                        if (header.Contains("'credit'"))
                        {
                            if (director != "")
                            {
                                header = header.Replace("'credit'", director);
                            }
                            else if (actor != "") 
                            {
                                header = header.Replace("'credit'", actor);
                            }
                        }
                        header = header.Replace("'x_actor'", actor);
                        header = header.Replace("'x_director'", director);
                        header = header.Replace("'productiondate'", productionDate);
                        header = header.Replace("'x_productiondate'", productionDate);
                        // Takes variable_element from the current EpisodeInfo on currentMatch.
                        header = header.Replace("'mdb_variable_element'", currentMatch.CurrentShow.variable_element);
                        Dict_UrlPrimarySearchHeaders[0][i] = header;
                    }
                    if (currentSite.UrlPrimarySearch[0].Contains("debug"))
                    {
                        if (i == 0)
                        {
                            Log.LogLine(Log.Lvl.Info, "UrlPrimarySearch headers :", Log.OutputType.Console);
                        }
                        Log.LogLine(Log.Lvl.Info, header, Log.OutputType.Console);
                    }
                }
                // Returns currentMatch.UrlPrimary, read after the operations step, not the local
                // url.
                return currentMatch.UrlPrimary;
            }

            /// <summary>
            /// Reads an xmltv programme element into the title, date, sub-title, first director,
            /// first actor and episode number fields. It strips a bracketed year from the title and
            /// copies the results onto currentMatch. It returns a readable one-line summary of the
            /// match inputs.
            /// </summary>
            public string ParseEntry(XmlNode entry)
            { //ugly, but works & XML's data model is not quite linear (elements can have 1 or more attributes(='options,expansions))
                string firstCredit = "";
                foreach (XmlNode child in entry.ChildNodes)
                {
                    // Repeated title, date or sub-title children overwrite each other, so the last
                    // one wins.
                    if (child.Name == "title") { title = child.InnerText; }
                    else if (child.Name == "date") { productionDate = child.InnerText; }
                    else if (child.Name == "sub-title") { subTitle = child.InnerText; }
                    else if (child.Name == "credits")
                    {
                        foreach (XmlNode credit in child.ChildNodes)
                        {
                            // Only the first director and the first actor are taken, and only
                            // while the field is still empty. A value already set before the call
                            // is kept.
                            if (credit.Name == "director" && director == "")
                            {
                                director = Utils.RemoveNoNameComponents(credit.InnerText);
                                // firstCredit is whichever of the two credits appears first in
                                // document order, and it is used only in the summary.
                                if (firstCredit == "")
                                {
                                    firstCredit = director;
                                }
                            }
                            if (credit.Name == "actor" && actor == "")
                            {
                                actor = Utils.RemoveNoNameComponents(credit.InnerText);
                                if (firstCredit == "")
                                {
                                    firstCredit = actor;
                                }
                            }
                        }
                    }
                    else if (child.Name == "episode-num")
                    {
                        episodeNum = child.InnerText;
                        // A missing system attribute gives an empty episodeSystem.
                        episodeSystem = child.Attributes["system"]?.InnerText ?? ""; //system attrib. can be xmltv or dd_progid
                    }
                }
                // if a year is recorded externally (ldb) and available in xmltv, it's usually in brackets preceded by a space: ' (yyyy)'
                if (productionDate != "" && title.Contains("(" + productionDate +")"))
                {
                    // Example: title "Heat (1995)" with date "1995" becomes "Heat ". The trailing
                    // space is kept. This only happens when the date text appears inside
                    // parentheses in exactly that form.
                    title = title.Replace(productionDate, "").Replace("()","");
                }
                // Builds e.g. "Heat " + "" + (1995) + "Al Pacino" (with the quote characters
                // included). The replacements remove "() + " when the date is empty and any "" +
                // left by an empty piece that is followed by a plus.
                string description = ("\"" + title + "\" + \"" + subTitle + "\" + (" + productionDate + ") + \"" + firstCredit + "\"").Replace("() + ", "").Replace("\"\" +", "");
                // The copies on currentMatch hold the title after the year was stripped.
                currentMatch.XTitle = title; currentMatch.XSubTitle = subTitle; currentMatch.XProductionDate = productionDate; currentMatch.XActor = actor; currentMatch.XDirector = director; currentMatch.XEpisodeNum = episodeNum;
                return description;
            }
        }
        public partial class ShowRecord
        {
            #region atributes & shortcuts
            /// <summary>
            /// Holds the URL BuildUrl assembles, through UrlPrimary.
            /// </summary>
            private string urlPrimary = ""; //primarysearch
            private string Page1Text = "";
            private bool Page1HasData = true;
            private string Page2Text = "";
            private bool Page2HasData = true;
            private string Page3Text = ""; private bool Page3HasData = true; private string Page4Text = ""; private bool Page4HasData = true; private string Page5Text = ""; private bool Page5HasData = true; private string Page6Text = ""; private bool Page6HasData = true;
            private string Page7Text = ""; private bool Page7HasData = true; private string Page8Text = ""; private bool Page8HasData = true; private string primaryPage = "";
            private string mdbP1Text = "";     private string mdbP2Text = "";

            private string mdbP3Text = "";

            private string mdbP4Text = ""; private string mdbP5Text = ""; private string mdbP6Text = ""; private string mdbP7Text = ""; private string mdbP8Text = ""; private string showIdText = ""; private string[] showIdArray = null; private string xTitleText = ""; private string xSubTitleText = ""; private string xProductionDateText = ""; private string xActorText = ""; private string xDirectorText = ""; private string xEpisodeNumText = "";

            /// <summary>
            /// ResetUrls replaces this object, so a reference obtained from CurrentShow before that
            /// call keeps pointing to the old EpisodeInfo.
            /// </summary>
            private EpisodeInfo currentShow = new EpisodeInfo();
            private bool firstTitleMatched = false;
            private bool movieInLdbAsSerie = false;
            #endregion
            #region accessors
            /// <summary>
            /// Returns the same array as the public field ConvertedScrubParts.
            /// </summary>
            public string[] ConvertedScrubstring
            { //adhoc
                get { return ConvertedScrubParts; }
            }
            public System.Collections.Generic.Dictionary<int, string[]> ConvertedScrubDict
            {
                get { return convertedScrubDictStore; }
            }
            public string ActualPage
            {
                get { return LastError; }
            }

            /// <summary>
            /// MdbRun is another name for the ShowIndex field; reading or writing either one
            /// changes both.
            /// </summary>
            public int MdbRun { get { return ShowIndex; } set { ShowIndex = value; } }

            public string[] ShowIds
            {
                get { return showIdArray; }
                set { showIdArray = value; }
            }
            public string ShowId
            {
                get { return showIdText; }
                set { showIdText = value; }
            }
            #endregion

            public string UrlPrimary { get { return urlPrimary; } set { urlPrimary = value; } }
            /// <summary>
            /// UrlP1 to UrlP8 expose Page1Text to Page8Text, which ResetUrls clears.
            /// </summary>
            public string UrlP1 { get { return Page1Text; } set { Page1Text = value; } }
            public string UrlP2 { get { return Page2Text; } set { Page2Text = value; } }
            public string UrlP3 { get { return Page3Text; } set { Page3Text = value; } }
            public string UrlP4 { get { return Page4Text; } set { Page4Text = value; } }
            public string UrlP5 { get { return Page5Text; } set { Page5Text = value; } }
            public string UrlP6 { get { return Page6Text; } set { Page6Text = value; } }
            public string UrlP7 { get { return Page7Text; } set { Page7Text = value; } }
            public string UrlP8 { get { return Page8Text; } set { Page8Text = value; } }

            public string PrimaryPage { get { return primaryPage; } set { primaryPage = value; } }

            public string MdbP1 { get { return mdbP1Text; } set { mdbP1Text = value; } }
            public string MdbP2 { get { return mdbP2Text; } set { mdbP2Text = value; } }
            public string MdbP3 { get { return mdbP3Text; } set { mdbP3Text = value; } }
            public string MdbP4 { get { return mdbP4Text; } set { mdbP4Text = value; } }
            public string MdbP5 { get { return mdbP5Text; } set { mdbP5Text = value; } }
            public string MdbP6 { get { return mdbP6Text; } set { mdbP6Text = value; } }
            public string MdbP7 { get { return mdbP7Text; } set { mdbP7Text = value; } }
            public string MdbP8 { get { return mdbP8Text; } set { mdbP8Text = value; } }

            /// <summary>
            /// XTitle and the following X properties receive the values ParseEntry read from the
            /// xmltv entry.
            /// </summary>
            public string XTitle { get { return xTitleText; } set { xTitleText = value; } } //X detected
            public string XSubTitle { get { return xSubTitleText; } set { xSubTitleText = value; } }
            public string XProductionDate { get { return xProductionDateText; } set { xProductionDateText = value; } }
            public string XActor { get { return xActorText; } set { xActorText = value; } }
            public string XDirector { get { return xDirectorText; } set { xDirectorText = value; } }
            public string XEpisodeNum { get { return xEpisodeNumText; } set { xEpisodeNumText = value; } }

            public string[] ConvertedScrubParts;
            private System.Collections.Generic.Dictionary<int, string[]> convertedScrubDictStore;
            private string LastError;

            /// <summary>
            /// Set true by ScoreMatches when a candidate's first listed title is its best match.
            /// </summary>
            public bool FirstTitleMatch { get { return firstTitleMatched; } set { firstTitleMatched = value; } }

            public EpisodeInfo CurrentShow { get { return currentShow; } }  

            public bool MovieIsInLdbAsSerie { get { return movieInLdbAsSerie; } set { movieInLdbAsSerie = value; } }

            private int ShowIndex;

            public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, string>> MdbVariablesByName;

            /// <summary>
            /// Clears the eight page URLs and the eight Mdb texts and starts a fresh EpisodeInfo.
            /// UrlPrimary, PrimaryPage, the X values, ShowId, ShowIds, FirstTitleMatch and
            /// MovieIsInLdbAsSerie are left as they were.
            /// </summary>
            public void ResetUrls()
            {
                Page1Text = "";
                Page2Text = "";
                Page3Text = "";
                Page4Text = "";
                Page5Text = "";
                Page6Text = "";
                Page7Text = "";
                Page8Text = "";
                mdbP1Text = "";
                mdbP2Text = "";
                mdbP3Text = "";
                mdbP4Text = "";
                mdbP5Text = "";
                mdbP6Text = "";
                mdbP7Text = "";
                mdbP8Text = "";
                currentShow = new EpisodeInfo();
            }
        }
    }
}
