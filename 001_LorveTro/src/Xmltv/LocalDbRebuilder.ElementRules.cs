/*
 * Rewrites one XMLTV programme node from configured section rules, and counts which optional
 * programme elements a node already has. CountCredits maps each requested name to a child of the
 * programme (or of its credits child) and counts the ones present. ElementRules.Apply validates
 * the node and calls ReadProgrammeNode. When a ShowRecord is supplied, it overwrites the instance
 * string fields with that show's cleaned values and rescales star ratings. For each element kind
 * with configured sections, it then resolves parallel value/attribute arrays and inserts them into
 * the node, or only removes empty elements. The static helpers below handle separator markers,
 * section flags and near-duplicate names inside pipe-joined value strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using WG.Common;
using WG.common.xmltv;

namespace Xmltv
{
    internal partial class LocalDbRebuilder
    {
        private partial class CandidateSelector
        {
            /// <summary>counts how many of the listed elements are present in a programme node</summary>
            private int CountCredits(string[] names, System.Xml.XmlNode programme)
            {
                // Incremented at most once per entry of names, so a name listed twice counts twice
                // and an unrecognised name adds nothing; a null names array returns 0.
                int found = 0; // track of nodes found
                if (names != null)
                {
                    // Looked up once; every person-role case below searches only inside this
                    // credits child, so those cases count nothing when the programme has no
                    // credits element.
                    XmlNode xCredit = programme.SelectSingleNode("credits");
                    foreach (string name in names) { 
                        switch(name) {
                            // "productiondate" and "date" both test the same date child, so names
                            // {"date","productiondate"} on a programme with a date yields 2.
                            case "productiondate":
                                if (programme.SelectSingleNode("date") != null)
                                {
                                    found++;
                                }
                                break;
                            case "date":
                                if (programme.SelectSingleNode("date") != null)
                                {
                                    found++;
                                }
                                break;
                            // The requested name "description" is matched against the XMLTV desc
                            // element.
                            case "description":
                                if (programme.SelectSingleNode("desc") != null)
                                {
                                    found++;
                                }
                                break;
                            // "subtitle" and "sub-title" are aliases of the same sub-title test,
                            // just as "episode" and "episode-num" are below.
                            case "subtitle":
                                if (programme.SelectSingleNode("sub-title") != null)
                                {
                                    found++;
                                }
                                break;
                            case "sub-title":
                                if (programme.SelectSingleNode("sub-title") != null)
                                {
                                    found++;
                                }
                                break;
                            case "rating":
                                if (programme.SelectSingleNode("rating") != null)
                                {
                                    found++;
                                }
                                break;
                            case "category":
                                if (programme.SelectSingleNode("category") != null)
                                {
                                    found++;
                                }
                                break;
                            case "episode":
                                if (programme.SelectSingleNode("episode-num") != null)
                                {
                                    found++;
                                }
                                break;
                            case "episode-num":
                                if (programme.SelectSingleNode("episode-num") != null)
                                {
                                    found++;
                                }
                                break;
                            // Example: names {"actor","director","title"} against a programme
                            // whose credits hold only an actor gives 1, because director is absent
                            // and "title" has no case.
                            case "actor":
                                if (xCredit != null && xCredit.SelectSingleNode("actor") != null)
                                {
                                    found++;
                                }
                                break;
                            case "director":
                                if (xCredit != null && xCredit.SelectSingleNode("director") != null)
                                {
                                    found++;
                                }
                                break;
                            case "producer":
                                if (xCredit != null && xCredit.SelectSingleNode("producer") != null)
                                {
                                    found++;
                                }
                                break;
                            case "writer":
                                if (xCredit != null && xCredit.SelectSingleNode("writer") != null)
                                {
                                    found++;
                                }
                                break;
                            case "presenter":
                                if (xCredit != null && xCredit.SelectSingleNode("presenter") != null)
                                {
                                    found++;
                                }
                                break;
                            case "composer":
                                if (xCredit != null && xCredit.SelectSingleNode("composer") != null)
                                {
                                    found++;
                                }
                                break;
                            case "commentator":
                                if (xCredit != null && xCredit.SelectSingleNode("commentator") != null)
                                {
                                    found++;
                                }
                                break;
                        }
                    }
                }
                // The result ranges from 0 up to the length of names.
                return found;
            }
        }

        private partial class ElementRules
        {
            /// <summary>
            /// These static copies are overwritten from the options at each Apply call, so every
            /// instance sees the settings of the most recent call.
            /// </summary>
            private static bool EnableTargetAttributeList2;
            private static bool ForceTargetAttribute2;
            private static bool AllowFull4Restricted2;
            /// <summary>
            /// Read by PickSeparatorValue-style lookups through the keys "1", "2a", "2b" and "2c".
            /// </summary>
            private static Dictionary<string, string> SectionSeparatorSettings2;
            /// <summary>
            /// Holds one flag per section in the order RecordSectionFlag appended them;
            /// FilterRestrictedPairs indexes it by value position.
            /// </summary>
            private static List<bool> RestrictedSectionFlags;
            /// <summary>
            /// Assigned only by the request constructor, and Apply reads its EpisodeSystem when a
            /// show supplies an episode, so that path needs an instance built with a request.
            /// </summary>
            private readonly LocalDbRebuilder.ShowRequest processingOptions;

            /// <summary>
            /// All text fields start as empty strings rather than null, so the "" comparisons and
            /// concatenations in Apply work before anything is assigned.
            /// </summary>
            private string showId = "";
            private string episodeId = "";
            private string episodeNum = "";
            private string episodeNumSeparated = "";
            private string title = "";
            private string originalTitle = "";
            private string subTitle = "";
            private string alternateSubTitle = "";
            private string starRating = "";
            private string starRatingMaxText = "";
            private string starRatingVotes = "";
            private string commentSummary = "";
            private string review = "";
            private string previewText = "";
            private string plot = "";
            private string description = "";
            private string descriptionSeparated = "";
            /// <summary>
            /// Unlike the other fields, showIcon starts as "dummy"; Apply sets it to "" when a show
            /// is given without an icon.
            /// </summary>
            private string showIcon = "dummy";
            private string extraDescription = "";
            private string category = "";
            private string categoryJoined = "";
            private string director = "";
            private string producer = "";
            private string country = "";
            private string countrySeparated = "";
            private string actor = "";
            private string actorRole = "";
            private string productionDate = "";
            private string titleText = "";
            private string presenterName = "";
            private string composerName = "";
            private string commentatorName = "";
            private string descText = "";
            private string descTextSeparated = "";
            private string credits = "";
            private string directorText = "";
            private string producerText = "";
            private string age = "";
            private string actorRoleText = "";
            private string presenter = "";
            private string aspectRatio = "";
            private string composer = "";
            private string commentator = "";
            private string countryText = "";
            private string categoryText = "";
            private string categoryTextSeparated = "";
            private string previouslyShownText = "";
            private string audioText = "";
            private string date = "";
            private string starRatingList = "";
            private string actorList = "";
            private string directorList = "";
            private string episodeNumSystem = "";
            private string placeholderValue = "dummy";
            private string showIconSource = "";
            private string countryText2 = "";
            private string composerList = "";
            private string commentatorList = "";
            private string ratingList = "";
            private string categoryList = "";
            private string dateList = "";
            private string aspect = "";
            private string iconList = "";
            private string countryList = "";
            /// <summary>
            /// The review type starts as "text" instead of empty.
            /// </summary>
            private string reviewType = "text";

            /// <summary>
            /// Leaves processingOptions null.
            /// </summary>
            public ElementRules()
            {
            }

            public ElementRules(LocalDbRebuilder.ShowRequest request)
            {
                processingOptions = request;
            }

            /// <summary>start the atttribute handling process</summary>
            public void Apply(System.Xml.XmlNode programme, LocalDbRebuilder.ShowRecord show, LocalDbRebuilder.ListingOptions options)
            {
                // Validation against the shared schemaValidation setting runs before any field is
                // read or any element is changed.
                XmlValidator.Validate(LocalDbRebuilder.schemaValidation, programme);
                // Runs before the show block, so any field the show sets below is assigned after
                // whatever this call stores.
                ReadProgrammeNode(programme);

                string[] titleValues, titleAttributes, subTitleValues, subTitleAttributes, starRatingValues, starRatingAttributes, descValues, descAttributes, actorValues, actorAttributes, directorValues, producerValues, categoryValues, categoryAttributes, dateValues, episodeValues, episodeAttributes, iconValues, iconAttributes, countryValues, countryAttributes, reviewValues, reviewAttributes;
                string elementName, attributeName, valueName;

                //check if we have data from memory db
                if (show != null)
                {
                    // hasMdbData is what RecordSectionFlag checks: with show data present, every
                    // section gets a false flag.
                    hasMdbData = true;

                    //add show ids  
                    if (show.ShowIds != null)
                        showId = show.ShowIds[0];
                    else
                        showId = "";

                    //Add episode id 
                    if (show.CurrentShow.episode_id != "")
                        episodeId = show.CurrentShow.episode_id.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze

                    //add episode
                    if (show.CurrentShow.episode != "")
                    {
                        // The request's EpisodeSystem is copied into episodeNumSeparated only when
                        // the show has an episode and the system is non-empty.
                        episodeNum = show.CurrentShow.episode.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze

                        if (processingOptions.EpisodeSystem != "")
                            episodeNumSeparated = processingOptions.EpisodeSystem;
                    }
                    else
                        episodeNum = "";

                    //add title
                    if (show.CurrentShow.title != "")
                        title = show.CurrentShow.title.StripNonValidXMLCharacters().Split('|')[0]; // Tidy up any odd data from Tvmaze
                    else
                        title = "";

                    //add sub-title
                    if (show.CurrentShow.subtitle != "")
                        subTitle = show.CurrentShow.subtitle.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze
                    else
                        subTitle = "";

                    //add starrating 
                    if (show.CurrentShow.starrating != "")
                    {
                        //Convert Rotten Tomato scores
                        int starNotation;
                        double ratingNumber;

                        // A value with a slash is read as numerator/scale, e.g. "4/5" gives
                        // ratingNumber 4 and starNotation 5. A value without one uses scale 10,
                        // e.g. "35" gives 35 on scale 10. A non-numeric scale falls back to 10 and
                        // a non-numeric numerator to 0, and double.TryParse follows the current
                        // culture.
                        if (show.CurrentShow.starrating.Contains("/"))
                        {
                            if (!int.TryParse(show.CurrentShow.starrating.Split('/')[1], out starNotation))
                                starNotation = 10; //4/5  (TVMaze)
                            if (!double.TryParse(show.CurrentShow.starrating.Split('/')[0], out ratingNumber))
                                ratingNumber = 0;
                        }
                        else
                        {
                            starNotation = 10;//35%  (RT)
                            if (!double.TryParse(show.CurrentShow.starrating, out ratingNumber))
                                ratingNumber = 0;
                        }

                        // check wether or not to do the star rating conversion and write back...
                        if (LocalDbRebuilder.mdbConfig.StarRatingSubtract == 0f && LocalDbRebuilder.mdbConfig.StarRatingMultiply == 1f && LocalDbRebuilder.mdbConfig.StarRatingMax == starNotation)
                        {
                            starRating = show.CurrentShow.starrating;
                        }
                        else
                        {
                            // Normalises to a 0–10 scale first, then subtracts, multiplies and
                            // rescales to StarRatingMax. Example: "4/5" with max 10, subtract 0,
                            // multiply 1 gives 4 × 2 = 8, then 8 × 1 = 8, stored as "8/10".
                            ratingNumber *= (10d / starNotation);

                            if (LocalDbRebuilder.mdbConfig.StarRatingSubtract != 0f)
                                ratingNumber -= LocalDbRebuilder.mdbConfig.StarRatingSubtract;

                            if (LocalDbRebuilder.mdbConfig.StarRatingMultiply != 1f)
                                ratingNumber *= LocalDbRebuilder.mdbConfig.StarRatingMultiply;

                            ratingNumber *= (LocalDbRebuilder.mdbConfig.StarRatingMax / 10f);

                            // A result above mdbConfig.StarRatingMax is replaced by
                            // options.StarRatingMax. Example: "35" on scale 10 with max 5 gives 35
                            // × 0.5 = 17.5, which is set to the options maximum.
                            if (ratingNumber > LocalDbRebuilder.mdbConfig.StarRatingMax)
                                ratingNumber = options.StarRatingMax;

                            if (ratingNumber < 0)
                                ratingNumber = 0;

                            ratingNumber = Math.Round(ratingNumber, 1); // round to one decimal to align with TVMaze
                            // The current culture decides the decimal separator, so 7.5 can be
                            // written as "7,5/10" on some systems.
                            starRating = ratingNumber.ToString(System.Globalization.CultureInfo.CurrentCulture) + "/" + LocalDbRebuilder.mdbConfig.StarRatingMax.ToString();
                        }
                    }

                    //add starrating votes
                    if (show.CurrentShow.starratingvotes != "")
                        starRatingVotes = show.CurrentShow.starratingvotes;

                    //add category 'genre'
                    if (show.CurrentShow.category != "")
                    {
                        // With no else branch, an empty show category keeps whatever category
                        // already held.
                        category = show.CurrentShow.category.StripNonValidXMLCharacters();
                    }

                    // categoryJoined is repeated so it has as many pipe-separated segments as
                    // category. The template is captured first so the loop appends one copy per
                    // extra category rather than doubling: category "Drama|Crime|News" with
                    // categoryJoined "x" gives "x|x|x".
                    if (category.Split('|').Length > 0)
                    {
                        string template = categoryJoined;
                        for (int i = 1; i < category.Split('|').Length; i++)
                            categoryJoined = categoryJoined + "|" + template;
                    }
                    else
                        category = "";

                    //add comment summary
                    if (show.CurrentShow.commentsummary != "")
                        commentSummary = show.CurrentShow.commentsummary.StripNonValidXMLCharacters();
                    else
                        commentSummary = "";

                    //add review
                    if (show.CurrentShow.review != "")
                        review = show.CurrentShow.review.StripNonValidXMLCharacters();
                    else
                        review = "";

                    //add plot
                    if (show.CurrentShow.Plot != "")
                        plot = show.CurrentShow.Plot.StripNonValidXMLCharacters();
                    else
                        plot = "";

                    //add description
                    if (show.CurrentShow.description != "")
                        description = show.CurrentShow.description.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze
                    else
                        description = "";

                    //add showicon
                    if (show.CurrentShow.showicon != "")
                        showIcon = show.CurrentShow.showicon.StripNonValidXMLCharacters();
                    else
                        showIcon = "";

                    //add director
                    if (show.CurrentShow.director != "")
                        director = show.CurrentShow.director.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze
                    else
                        director = "";

                    //add producer
                    if (show.CurrentShow.producer != "")
                        producer = show.CurrentShow.producer.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze
                    else
                        producer = "";

                    //add actor
                    if (show.CurrentShow.actor != "")
                    {
                        actor = show.CurrentShow.actor.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze
                        // Splits the cleaned actor text into names and roles, writing the names
                        // back into actor and the roles into actorRole.
                        SplitRoleNames(actor, out actor, out actorRole);
                    }
                    else
                        actor = "";

                    //add production (TvMaze) release date
                    if (show.CurrentShow.productiondate != "")
                    {
                        // Holds the show's production date, which the XProductionDate sections can
                        // later write as the programme's date element.
                        productionDate = show.CurrentShow.productiondate.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze
                    }
                    else
                        productionDate = "";

                    if (show.CurrentShow.country != "")
                    {
                        // Country is cleaned the same way as the other text fields; an empty show
                        // country clears it.
                        country = show.CurrentShow.country.StripNonValidXMLCharacters(); // Tidy up any odd data from Tvmaze
                    }
                    else
                        country = "";
                }
                else
                    hasMdbData = false;

                // Only the five suffixes "(n)", "(r)", "(g)", "(c)" and "(f)" are removed, after
                // trimming the end. The cut is made on the trimmed text, so "News (r)" becomes
                // "News " with its space kept.
                if (descText.TrimEnd().EndsWith(")"))
                {
                    if (descText.TrimEnd().EndsWith("(n)") || descText.TrimEnd().EndsWith("(r)") || descText.TrimEnd().EndsWith("(g)") || descText.TrimEnd().EndsWith("(c)") || descText.TrimEnd().EndsWith("(f)"))
                    {
                        descText = descText.TrimEnd().Substring(0, descText.TrimEnd().Length - 3);
                    }
                }

                // convert starrating to other rating system
                if (starRatingList != "")
                {
                    int starNotation;
                    string[] values = starRatingList.Split('|');
                    for (int i = 0; i < values.Length; i++)
                    {
                        //Convert Rotten Tomato scores
                        double ratingNumber;

                        // Uses the same parsing rules as the show rating above: a missing or
                        // non-numeric scale means 10, and a non-numeric numerator means 0.
                        if (values[i].Contains("/"))
                        {
                            if (!int.TryParse(values[i].Split('/')[1], out starNotation))
                                starNotation = 10; //4/5  (TVMaze)
                            if (!double.TryParse(values[i].Split('/')[0], out ratingNumber))
                                ratingNumber = 0;
                        }
                        else
                        {
                            starNotation = 10;//35%  (RT)
                            if (!double.TryParse(values[i], out ratingNumber))
                                ratingNumber = 0;
                        }

                        // check wether or not to do the star rating conversion and write back...
                        if (options.StarRatingSubtract == 0f && options.StarRatingMultiply == 1f && options.StarRatingMax == starNotation)
                        {
                            //do nothing
                        }
                        else
                        {
                            ratingNumber *= (10d / starNotation);

                            if (options.StarRatingSubtract != 0f)
                                ratingNumber -= options.StarRatingSubtract;

                            if (options.StarRatingMultiply != 1f)
                                ratingNumber *= options.StarRatingMultiply;

                            ratingNumber *= (options.StarRatingMax / 10f);

                            // The clamp runs before the floor at zero, so a large subtraction can
                            // only push the value down to 0, never below it.
                            if (ratingNumber > options.StarRatingMax)
                                ratingNumber = options.StarRatingMax;

                            if (ratingNumber < 0)
                                ratingNumber = 0;

                            ratingNumber = Math.Round(ratingNumber, 1); // round to one decimal to align with TVMaze
                            // Only converted entries are rewritten; pass-through entries keep
                            // their original text in values.
                            values[i] = ratingNumber.ToString(System.Globalization.CultureInfo.CurrentCulture) + "/" + options.StarRatingMax.ToString();

                        }
                    }

                    // Rejoining keeps the same number of entries and their order.
                    starRatingList = string.Join('|', values);
                }

                //modify program id (if required)
                if (LocalDbRebuilder.activeConfig != null)
                {
                    // The result is stored back into the shared static episodeNumPatterns, so each
                    // call builds on the patterns left by the previous one.
                    LocalDbRebuilder.episodeNumPatterns = LocalDbRebuilder.ApplyEpisodePatterns(programme, LocalDbRebuilder.activeConfig.Episodenum_Pattern, LocalDbRebuilder.episodeNumPatterns);
                }


                //check and add program elements according to xml inputs
                EnableTargetAttributeList2 = options.EnableTargetAttributeList;
                ForceTargetAttribute2 = options.ForceTargetAttribute;
                AllowFull4Restricted2 = options.AllowFull4Restricted;
                SectionSeparatorSettings2 = options.SectionSeparatorSettings;
                // Reset here because valueName is set only by the star-rating block.
                valueName = "";

                //string title
                if (options.XTitle.Count != 0)
                {
                    elementName = "title";
                    attributeName = GetElementAttribute(elementName);

                    // Produces parallel value and attribute arrays for the title sections, split
                    // with altSeparator.
                    ResolveSectionValues(elementName, options.XTitle, altSeparator, out titleValues, out titleAttributes);

                    //if a handling rule is defined, handle it
                    InsertElementAt(elementName, attributeName, titleValues, titleAttributes, programme, out programme);
                }

                //subtitle
                if (options.XSubTitle.Count != 0)
                {
                    elementName = "sub-title";
                    attributeName = GetElementAttribute(elementName);

                    ResolveSectionValues(elementName, options.XSubTitle, altSeparator, out subTitleValues, out subTitleAttributes);
                    // Sub-title uses the same resolve-then-insert path as the title.
                    InsertElementAt(elementName, attributeName, subTitleValues, subTitleAttributes, programme, out programme);
                }

                //desc
                if (options.XDescription.Count != 0)
                {
                    elementName = "desc";
                    attributeName = GetElementAttribute(elementName);

                    ResolveSectionValues(elementName, options.XDescription, altSeparator, out descValues, out descAttributes);
                    // The desc text is rewritten the same way; attributes come from the "desc"
                    // attribute name.
                    InsertElementAt(elementName, attributeName, descValues, descAttributes, programme, out programme);
                }
                //credits
                if (options.XCredits.Count != 0)
                {
                    elementName = "credits";
                    // Credits sections only clear empty elements; nothing is inserted for them.
                    RemoveEmptyElements(programme, elementName, options.XCredits);
                }

                //director
                if (options.XDirector.Count != 0)
                {
                    elementName = "director";
                    // Director, producer and date use the overload that throws the attributes
                    // away, so their elements are inserted from values alone.
                    ResolveSectionValues(elementName, options.XDirector, altSeparator, out directorValues);
                    InsertElement(elementName, directorValues, programme, out programme);
                }

                //actor
                if (options.XActor.Count != 0)
                {
                    elementName = "actor";
                    attributeName = GetElementAttribute(elementName);
                    
                    ResolveSectionValues(elementName, options.XActor, altSeparator, out actorValues, out actorAttributes);
                    // Actors go through the attribute-aware path, so resolved role attributes
                    // travel with each name.
                    InsertElementAt(elementName, attributeName, actorValues, actorAttributes, programme, out programme);
                }

                //producer
                if (options.XProducer.Count != 0)
                {
                    elementName = "producer";

                    ResolveSectionValues(elementName, options.XProducer, altSeparator, out producerValues);
                    InsertElement(elementName, producerValues, programme, out programme);
                }

                //presenter
                if (options.XPresenter.Count != 0)
                {
                    elementName = "presenter";
                    // Presenter, writer, composer, commentator and rating only have their empty
                    // elements removed.
                    RemoveEmptyElements(programme, elementName, options.XPresenter);
                }

                //writer
                if (options.XWriter.Count != 0)
                {
                    elementName = "writer";
                    RemoveEmptyElements(programme, elementName, options.XWriter);
                }

                //composer
                if (options.XComposer.Count != 0)
                {
                    elementName = "composer";
                    RemoveEmptyElements(programme, elementName, options.XComposer);
                }

                //commentator
                if (options.XCommentator.Count != 0)
                {
                    elementName = "commentator";
                    RemoveEmptyElements(programme, elementName, options.XCommentator);
                }

                //rating
                if (options.XRating.Count != 0)
                {
                    elementName = "rating";
                    RemoveEmptyElements(programme, elementName, options.XRating);
                }

                //category
                if (options.XCategory.Count != 0)
                {
                    elementName = "category";
                    attributeName = GetElementAttribute(elementName);

                    ResolveSectionValues(elementName, options.XCategory, altSeparator, out categoryValues, out categoryAttributes);
                    // Categories are resolved into value/attribute pairs and inserted in place.
                    InsertElementAt(elementName, attributeName, categoryValues, categoryAttributes, programme, out programme);
                }

                //productiondate
                if (options.XProductionDate.Count != 0)
                {
                    elementName = "date";

                    ResolveSectionValues(elementName, options.XProductionDate, altSeparator, out dateValues);
                    InsertElement(elementName, dateValues, programme, out programme);
                }

                //episode-num
                if (options.XEpisode.Count != 0)
                {
                    elementName = "episode-num";
                    attributeName = GetElementAttribute(elementName);

                    //you can have multiple source versions
                    ResolveSectionValues(elementName, options.XEpisode, altSeparator, out episodeValues, out episodeAttributes);
                    // Several episode-num sections can each supply their own value and system
                    // attribute.
                    InsertElementAt(elementName, attributeName, episodeValues, episodeAttributes, programme, out programme);
                }

                //icon/src (show icon)
                if (options.XShowIcon.Count != 0)
                {
                    // The icon is addressed by the path "programme/icon". Its attribute name is
                    // the first entry of Icon.SupportedAttributes instead of a GetElementAttribute
                    // lookup.
                    elementName = "programme/icon";
                    attributeName = Icon.SupportedAttributes()[0];

                    ResolveSectionValues(elementName, options.XShowIcon, altSeparator, out iconValues, out iconAttributes);
                    InsertElementAt(elementName, attributeName, iconValues, iconAttributes, programme, out programme);
                }

                //video
                if (options.XVideo.Count != 0)
                {
                    elementName = "video";
                    // Video, aspect and quality sections only trigger the removal of empty
                    // elements.
                    RemoveEmptyElements(programme, elementName, options.XVideo);
                }

                //aspect
                if (options.XAspect.Count != 0)
                {
                    elementName = "aspect";
                    RemoveEmptyElements(programme, elementName, options.XAspect);
                }

                //quality
                if (options.XQuality.Count != 0)
                {
                    elementName = "quality";
                    RemoveEmptyElements(programme, elementName, options.XQuality);
                }

                //star-rating (gtna) 
                if (options.XStarRating.Count != 0)
                {
                    elementName = "star-rating";
                    attributeName = GetElementAttribute(elementName);
                    valueName = "value";
                    ResolveSectionValues(elementName, options.XStarRating, altSeparator, out starRatingValues, out starRatingAttributes);
                    // Star-rating is the only element inserted through InsertElementWithRole,
                    // which receives "value" as valueName along with the attribute name.
                    InsertElementWithRole(elementName, valueName, attributeName, starRatingValues, starRatingAttributes, programme, out programme);
                }

                //country
                if (options.XCountry.Count != 0)
                {
                    elementName = "country";
                    attributeName = GetElementAttribute(elementName);

                    ResolveSectionValues(elementName, options.XCountry, altSeparator, out countryValues, out countryAttributes);
                    // Country values and attributes are inserted in place like the categories.
                    InsertElementAt(elementName, attributeName, countryValues, countryAttributes, programme, out programme);
                }

                //url
                if (options.XUrl.Count != 0)
                {
                    elementName = "url";
                    // Url, subtitles, premiere and previously-shown sections only clean out empty
                    // elements.
                    RemoveEmptyElements(programme, elementName, options.XUrl);
                }

                //subtitles
                if (options.XSubtitles.Count != 0)
                {
                    elementName = "subtitles";
                    RemoveEmptyElements(programme, elementName, options.XSubtitles);
                }

                //premiere
                if (options.XPremiere.Count != 0)
                {
                    elementName = "premiere";
                    RemoveEmptyElements(programme, elementName, options.XPremiere);
                }

                //previously-shown
                if (options.XPreviousshown.Count != 0)
                {
                    elementName = "previously-shown";
                    RemoveEmptyElements(programme, elementName, options.XPreviousshown);
                }

                //review
                if (options.XReview.Count != 0)
                {
                    elementName = "review";
                    attributeName = GetElementAttribute(elementName);

                    ResolveSectionValues(elementName, options.XReview, altSeparator, out reviewValues, out reviewAttributes);
                    // Review is the last block, so its insertion works on the node as all the
                    // earlier blocks left it.
                    InsertElementAt(elementName, attributeName, reviewValues, reviewAttributes, programme, out programme);
                }
            }

            /// <summary>
            /// Reads one field specification and returns its kind, value, attribute, separator and
            /// whether it is append-only.
            /// </summary>
            private void ParseFieldSpec(string[] fields, int startIndex, string elementName, string[] filters, out string kind, out string fieldValue, out string attributeValue, out bool appendOnly, out string separator)
            {
                // The scan stops at the first field starting with a quote. At least one such field
                // must exist at or after startIndex, otherwise fields[targetkey] is read past the
                // end.
                int targetkey = startIndex;

                for (; targetkey < fields.Length; targetkey++)
                {
                    //stop at the first quoted field
                    if (fields[targetkey].StartsWith('\''))
                        break;
                }

                appendOnly = false;
                string target;
                // With filters, the target is cut just before the first "[", which must be present
                // for the Substring call to work.
                if (filters != null)
                    target = fields[targetkey].Substring(0, fields[targetkey].IndexOf("["));
                else
                    target = fields[targetkey];

                // The first parenthesised text becomes the separator, e.g. a target ending in
                // "(;)" gives ";", wrapped as "<!?;?!>". Without one, currentSeparator is used.
                separator = Regex.Match(target, @"\((.+?)\)").Groups[1].Value;
                if (separator != "")
                    separator = WrapMarker(separator);
                else
                    separator = currentSeparator;

                // Splits the target into parts and reports the kind; only parts[0] and an optional
                // parts[1] are used below.
                string[] parts = GetValuesWithKind(target, out kind);

                //read the first part 
                fieldValue = parts[0];

                bool matched = false;
                if (parts.Length == 2)
                {
                    // The second part is kept as the attribute only when the kind resolves to the
                    // same attribute name as the element being built.
                    if (GetElementAttribute(kind) == GetElementAttribute(elementName))
                    {
                        // Empty attribute segments become "?" unless the target carries "/a", in
                        // which case the text is kept as written.
                        EncodeEmptySegments(parts[1], target.Contains("/a"), out attributeValue);
                        if (filters != null)
                        {
                            // Only filters passing HasCleanupTag are kept, and they shorten the
                            // attribute only when that attribute is a role.
                            string[] cleanupFilters = filters.Where(DelegateCache.Instance.HasCleanupTag).ToArray();
                            if (GetElementAttribute(kind) == "role")
                                attributeValue = ApplyTextLimit(cleanupFilters, attributeValue);
                        }
                    }
                    else
                    {
                        //replace the given identifiers with empty
                        string replacePattern = @"[^|]";
                        // Every character except pipes is removed, so a foreign attribute keeps
                        // only its segment layout: "en|fr" becomes "|".
                        attributeValue = Regex.Replace(parts[1], replacePattern, "");
                    }
                }
                else
                    attributeValue = "";

                // The episode-system check runs with the original fields[0] and the attribute
                // worked out above.
                matched = IsEpisodeSystemMatch(elementName, fields[0], attributeValue);
                // Without "/a", an unmatched field is merged with existing values in the Default
                // mode; with "/a", nothing is merged and the spec is only marked append-only.
                if (!target.Contains("/a"))
                {
                    if (!matched)
                        MergeElementValues(elementName, fields[0], attributeValue, fieldValue, out attributeValue, out fieldValue, MatchMode.Default);
                }
                else
                    appendOnly = true;
            }

            /// <summary>
            /// Appends one flag per section. result refers to the caller's list itself, so the Add
            /// calls change that list.
            /// </summary>
            private void RecordSectionFlag(int index, string[] fields, List<bool> flags, out List<bool> result)
            {
                result = flags;
                // With show data loaded, no section is restricted.
                if (hasMdbData)
                {
                    result.Add(false);
                    return;
                }

                // Joins all fields and collects every single-quoted token to see where the
                // section's data comes from.
                string joined = string.Join("", fields);
                string quotedPattern = "'([^']*)'";
                MatchCollection matches = Regex.Matches(joined, quotedPattern);
                int mdbCount = 0;
                foreach (Match match in matches)
                {
                    if (match.Groups[1].Value.StartsWith("mdb-"))
                        mdbCount++;
                }

                //only sections that consist of mdb fields alone are flagged
                if (mdbCount != 0 && mdbCount == matches.Count)
                {
                    result.Add(true);
                    return;
                }

                result.Add(false);
            }

            /// <summary>
            /// Keeps the value/attribute pairs whose section flag is false, preserving their order.
            /// attributes and RestrictedSectionFlags must each be at least as long as values.
            /// </summary>
            private void FilterRestrictedPairs(string[] values, string[] attributes, out string[] keptValues, out string[] keptAttributes)
            {
                // These first assignments are replaced below by the filtered arrays on every path.
                keptValues = values;
                keptAttributes = attributes;
                List<string> valueList = new List<string>();
                List<string> attributeList = new List<string>();
                for (int i = 0; i < values.Length; i++)
                {
                    if (!RestrictedSectionFlags[i])
                    {
                        valueList.Add(values[i]);
                        attributeList.Add(attributes[i]);
                    }
                }

                keptValues = valueList.ToArray();
                keptAttributes = attributeList.ToArray();
            }

            /// <summary>
            /// Runs the full resolution and discards the attributes, for elements inserted from
            /// values only.
            /// </summary>
            private void ResolveSectionValues(string elementName, Dictionary<int, string[]> sections, char separator, out string[] values)
            {
                string[] unusedAttributes;
                ResolveSectionValues(elementName, sections, separator, out values, out unusedAttributes);
            }

            /// <summary>
            /// Picks which of two section separators to use through the setting keys "1" (same
            /// marker), "2a" (neither is "|"), "2b" (only the second is "|") and "2c" (only the
            /// first is "|").
            /// </summary>
            private static string PickSeparatorValue(Dictionary<string, string> settings, string first, string second)
            {
                string result = first;
                string firstValue = UnwrapMarker(first);
                string secondValue = UnwrapMarker(second);

                // Two plain pipes always give emptyMarker, before any setting is read.
                if (first == "|" && second == "|")
                    return emptyMarker;

                // The comparison uses unwrapped text, so "<!?;?!>" and ";" count as equal and take
                // setting "1".
                if (firstValue == secondValue)
                    result = settings["1"];
                else
                {
                    // Each key must be present in settings, since the dictionary indexer throws
                    // for a missing key.
                    if (first != "|" && second != "|")
                        result = settings["2a"];
                    if (first != "|" && second == "|")
                        result = settings["2b"];
                    if (first == "|" && second != "|")
                        result = settings["2c"];
                }

                // "s1" and "s2" resolve to the first and second argument as given. Example: first
                // "<!?;?!>", second "|" and setting "2b" = "s1" returns "<!?;?!>". Any other
                // setting text is returned as it is.
                if (result == "s1")
                    result = first;
                if (result == "s2")
                    result = second;

                return result;
            }

            /// <summary>
            /// Replaces empty segments with "?" so each position keeps a visible placeholder. With
            /// "|" as currentSeparator, "a||b" becomes "a|?|b" and "" becomes "?".
            /// </summary>
            private static void EncodeEmptySegments(string value, bool keepAsIs, out string result)
            {
                result = value;
                if (!keepAsIs)
                {
                    result = "";
                    // The split and the join use the same separator, so the segment count is
                    // unchanged.
                    string[] parts = value.Split(currentSeparator);
                    string[] encoded = new string[parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i] != "")
                            encoded[i] = parts[i];
                        else
                            encoded[i] = "?";
                    }

                    result = string.Join(currentSeparator, encoded);
                }
            }

            /// <summary>
            /// Encloses a separator in "&lt;!?" and "?!&gt;", e.g. ";" becomes "&lt;!?;?!&gt;". "|"
            /// and emptyMarker are left alone, as is any text that already has either the opening
            /// or the closing marker.
            /// </summary>
            private static string WrapMarker(string value)
            {
                string result = value;
                if (value != "|" && value != emptyMarker && !value.StartsWith("<!?") && !value.EndsWith("?!>"))
                    result = "<!?" + value + "?!>";
                return result;
            }

            /// <summary>
            /// Unwraps only when both ends carry the markers. The Replace calls then remove every
            /// marker occurrence in the text, including inner ones.
            /// </summary>
            private static string UnwrapMarker(string value)
            {
                string result = value;
                if (value != "|" && value != emptyMarker && value.StartsWith("<!?") && value.EndsWith("?!>"))
                    result = value.Replace("<!?", "").Replace("?!>", "");
                return result;
            }

            private static void StripMarkersFromPair(string first, string second, out string firstResult, out string secondResult)
            {
                // The lazy pattern matches each wrapped separator separately. Distinct markers are
                // taken only from first, and each one is then unwrapped in both strings.
                string markerPattern = @"<!\?.*?\?!>";
                string[] markers = Regex.Matches(first, markerPattern).Cast<Match>().Select(DelegateCache.Instance.MatchText).Distinct().ToArray();

                firstResult = first;
                secondResult = second;
                foreach (string marker in markers)
                {
                    if (!string.IsNullOrEmpty(marker))
                    {
                        // Example: first "a<!?;?!>b" and second "x<!?;?!>y" become "a;b" and
                        // "x;y". A marker found only in second stays wrapped.
                        firstResult = firstResult.Replace(marker, UnwrapMarker(marker));
                        secondResult = secondResult.Replace(marker, UnwrapMarker(marker));
                    }
                }
            }

            /// <summary>
            /// Splits joined names and attributes into sections, collapses near-duplicate names,
            /// and rebuilds the strings. separators[0] is compared with the item separators in
            /// separators[1] and separators[2]; section i is split with separators[i + 1], so there
            /// must be at least one more entry than there are sections.
            /// </summary>
            private static void SplitSections(string valueText, string attributeText, List<string> separators, out string valueResult, out string attributeResult)
            {
                NameMatcher matcher = new NameMatcher();
                string sectionSeparator = emptyMarker;
                // Names at or above this similarity score are treated as the same entry when
                // duplicates are collapsed.
                matcher.threshold = 70f;
                int mode = 1;

                // Mode 2 applies when the first two separators agree and the third differs. Only
                // the last occurrence of separators[1] in the values becomes the section break,
                // while every occurrence in the attributes is replaced. With separators ", ", ",
                // ", " & ", "A, B, C" splits into sections "A, B" and "C".
                if (separators[0] == separators[1] && separators[1] != separators[2])
                {
                    mode = 2;
                    sectionSeparator = emptyMarker;
                    int lastIndex = valueText.LastIndexOf(separators[1]);
                    if (lastIndex != -1)
                        valueText = valueText.Remove(lastIndex, separators[1].Length).Insert(lastIndex, emptyMarker);
                    attributeText = attributeText.Replace(separators[1], emptyMarker);
                }

                // Mode 3 is the mirror case: only the first occurrence of separators[2] in the
                // values becomes the section break. Modes 2 and 3 cannot both apply, since
                // together they would need separators[1] equal to separators[2].
                if (separators[0] == separators[2] && separators[1] != separators[2])
                {
                    mode = 3;
                    sectionSeparator = emptyMarker;
                    int firstIndex = valueText.IndexOf(separators[2]);
                    if (firstIndex != -1)
                        valueText = valueText.Remove(firstIndex, separators[2].Length).Insert(firstIndex, emptyMarker);
                    attributeText = attributeText.Replace(separators[2], emptyMarker);
                }

                // Mode 4, equal item separators, excludes modes 2 and 3 because their conditions
                // need those two to differ. It is checked last, so the final mode is the one whose
                // condition matched.
                if (separators[1] == separators[2] && separators[0] != emptyMarker)
                {
                    mode = 4;
                    sectionSeparator = "";
                }

                string[] valueSections = valueText.Split(sectionSeparator);
                string[] attributeSections = attributeText.Split(sectionSeparator);
                List<string> attributes = new List<string>();
                List<string> names = new List<string>();
                List<string> rawAttributes = new List<string>();
                List<string> rawNames = new List<string>();
                string attributePattern = @"\((?:[^=]*=)?\s*([^()]+)\)";
                string itemSeparator = "|";

                for (int i = 0; i < valueSections.Length; i++)
                {
                    // Section i uses separators[i + 1], so in modes 2 and 3 the first section is
                    // split by separators[1] and the second by separators[2].
                    itemSeparator = separators[i + 1];
                    if (i > 0)
                    {
                        // Between sections an emptyMarker placeholder goes into all four lists, so
                        // the indexes stay aligned and the rebuild below can see where a new
                        // section starts.
                        names.Add(emptyMarker);
                        attributes.Add(emptyMarker);
                        rawNames.Add(emptyMarker);
                        rawAttributes.Add(emptyMarker);
                    }

                    string[] items = valueSections[i].Split(itemSeparator);
                    if (attributeSections.Length > i)
                    {
                        // When the attribute section is missing ("" or "?"), or in modes 2 and 3,
                        // attributes are read from parentheses in each item. "Jane Doe(role=Host)"
                        // gives the attribute "Host", the name "Jane Doe" and the untouched item
                        // as the raw name.
                        if (attributeSections[i] == "" || attributeSections[i] == "?" || mode == 2 || mode == 3)
                        {
                            foreach (string item in items)
                            {
                                if (item.Contains("(") && item.Contains(")"))
                                {
                                    string attribute = Regex.Match(item, attributePattern).Groups[1].Value;
                                    attributes.Add(attribute);
                                    names.Add(Regex.Replace(item, @"(\(.*?\))", ""));
                                    rawNames.Add(item);
                                    rawAttributes.Add("");
                                }
                                else
                                {
                                    attributes.Add("");
                                    names.Add(item);
                                    rawAttributes.Add("");
                                    rawNames.Add(item);
                                }
                            }
                        }
                        else
                        {
                            // Otherwise attributes are paired by position with the items, both
                            // split by the same separator.
                            attributes.AddRange(attributeSections[i].Split(itemSeparator));
                            names.AddRange(valueSections[i].Split(itemSeparator));
                            rawAttributes.AddRange(attributeSections[i].Split(itemSeparator));
                            rawNames.AddRange(valueSections[i].Split(itemSeparator));
                        }
                    }
                }

                // Mode 4 keeps the names but replaces every attribute with null, using the same
                // counts so the arrays stay parallel.
                if (mode == 4)
                {
                    attributes = new List<string>(new string[names.Count]);
                    rawAttributes = new List<string>(new string[rawNames.Count]);
                }

                matcher.names = names.ToArray();
                string[] attributeArray = attributes.ToArray();
                string[] rawNameArray = rawNames.ToArray();
                string[] rawAttributeArray = rawAttributes.ToArray();
                List<(string, string)> uniqueEntries = new List<(string, string)>();
                List<(string, string)> uniqueRawEntries = new List<(string, string)>();

                //keep one entry per similar name, preferring entries with a known attribute
                for (matcher.index = 0; matcher.index < matcher.names.Length; matcher.index++)
                {
                    (string, string) entry = (matcher.names[matcher.index], attributeArray[matcher.index]);
                    (string, string) rawEntry = (rawNameArray[matcher.index], rawAttributeArray[matcher.index]);
                    // The matcher compares the name at its current index against each kept entry.
                    // Any earlier entry at or above the threshold counts as the same name.
                    int existing = uniqueEntries.FindIndex(matcher.IsSimilarName);
                    if (existing != -1)
                    {
                        // The first of a group of similar names is kept. It is replaced only when
                        // its attribute is the "?" placeholder and the current entry has a real
                        // one, so "Ann(?)" followed by "Ann(Host)" keeps the Host entry.
                        if (uniqueEntries[existing].Item2 == "?" && attributeArray[matcher.index] != "?")
                        {
                            uniqueEntries[existing] = entry;
                            uniqueRawEntries[existing] = rawEntry;
                        }
                    }
                    else
                    {
                        uniqueEntries.Add(entry);
                        uniqueRawEntries.Add(rawEntry);
                    }
                }

                valueResult = valueText;
                attributeResult = attributeText;
                int separatorIndex;
                switch (mode)
                {
                    case 1:
                        // Mode 1 joins the kept raw entries with pipes and collapses each
                        // "|placeholder|" into the placeholder alone, so section breaks keep no
                        // extra pipes.
                        valueResult = string.Join('|', uniqueRawEntries.Select(DelegateCache.Instance.FirstOfPair)).Replace("|" + emptyMarker + "|", emptyMarker);
                        attributeResult = string.Join('|', uniqueRawEntries.Select(DelegateCache.Instance.SecondOfPair)).Replace("|" + emptyMarker + "|", emptyMarker);
                        break;
                    // Mode 2 rebuilds the text with the separator of the current section and moves
                    // to the next separator at each placeholder. Trailing characters of the last
                    // separator are trimmed, so "A, B, C & " ends as "A, B, C".
                    case 2:
                        valueResult = "";
                        separatorIndex = 1;
                        foreach (string name in uniqueRawEntries.Select(DelegateCache.Instance.FirstOfPairCopy))
                        {
                            if (name == emptyMarker)
                                separatorIndex++;
                            else
                                valueResult = valueResult + name + separators[separatorIndex];
                        }
                        valueResult = valueResult.TrimEnd(separators[separatorIndex].ToCharArray());
                        break;
                    case 3:
                        valueResult = "";
                        separatorIndex = 1;
                        foreach (string name in uniqueRawEntries.Select(DelegateCache.Instance.FirstOfPairCopy2))
                        {
                            if (name == emptyMarker)
                                separatorIndex++;
                            else
                                valueResult = valueResult + name + separators[separatorIndex];
                        }
                        // After the rebuild, mode 3 changes the last separators[1] into
                        // separators[2], so the final pair of names is joined by the second
                        // separator.
                        int lastSeparator = valueResult.LastIndexOf(separators[1]);
                        if (lastSeparator != -1)
                            valueResult = valueResult.Remove(lastSeparator, separators[1].Length).Insert(lastSeparator, separators[2]);
                        valueResult = valueResult.TrimEnd(separators[separatorIndex].ToCharArray());
                        break;
                    case 4:
                        // Mode 4 joins the kept names with the shared item separator and returns
                        // the attribute text exactly as it came in.
                        valueResult = string.Join(separators[1], uniqueRawEntries.Select(DelegateCache.Instance.FirstOfPairCopy3));
                        attributeResult = attributeText;
                        break;
                }
            }
        }
    }
}
