/*
 * Declares three generic interfaces whose properties name the show and episode elements, all typed
 * by the parameter T so the same list of names can serve any value type. IShowInfo covers the main
 * show fields plus nine custom values, ITempValues holds nine extra values, and IEpisodeInfo
 * covers episode fields plus nine scratch values and variable_element. Attributes placed on single
 * properties mark per-element traits, so adding an element means adding a property here with the
 * right attributes. The interfaces hold no state or logic of their own.
 */
using WGconsole;

namespace Xmltv
{
    /// <summary>
    /// Scrubbable elements of a show.
    /// </summary>
    interface IShowInfo<T>
    {
        /// <summary>
        /// Every member here is get-only except description, so an implementer must supply a value
        /// for each name listed.
        /// </summary>
        T title
        {
            get;
        }

        /// <summary>
        /// Of all the IShowInfo members, only titleoriginal carries SingleElement.
        /// </summary>
        [SingleElement]
        T titleoriginal
        {
            get;
        }

        /// <summary>
        /// Of all the IShowInfo members, only titlelanguage carries DisableGenericIniModify.
        /// </summary>
        [DisableGenericIniModify]
        T titlelanguage
        {
            get;
        }

        T showicon
        {
            get;
        }

        T director
        {
            get;
        }

        T actor
        {
            get;
        }

        T presenter
        {
            get;
        }

        T producer
        {
            get;
        }

        T writer
        {
            get;
        }

        T composer
        {
            get;
        }

        T commentator
        {
            get;
        }

        T rating
        {
            get;
        }

        T ratingicon
        {
            get;
        }

        T subtitle
        {
            get;
        }

        /// <summary>
        /// The only IShowInfo member that also declares a setter, so callers can write description
        /// back through this interface; the IEpisodeInfo description is get-only.
        /// </summary>
        T description
        {
            get; 
            set; 
        }

        T category
        {
            get;
        }

        T productiondate
        {
            get;
        }

        T starrating
        {
            get;
        }

        T episode
        {
            get;
        }

        T videoaspect
        {
            get;
        }

        T videoquality
        {
            get;
        }

        T subtitles
        {
            get;
        }

        T premiere
        {
            get;
        }

        T previousshown
        {
            get;
        }

        T Url
        {
            get;
        }

        T country
        {
            get;
        }

        /// <summary>
        /// CustomValue1 through CustomValue9 each carry both EnablePrevious and TempElement, while
        /// the ExtraValue and ScratchValue members below lack EnablePrevious.
        /// </summary>
        [EnablePrevious]
        [TempElement]
        T CustomValue1
        {
            get;
        }

        [EnablePrevious]
        [TempElement]
        T CustomValue2
        {
            get;
        }

        [EnablePrevious]
        [TempElement]
        T CustomValue3
        {
            get;
        }

        [EnablePrevious]
        [TempElement]
        T CustomValue4
        {
            get;
        }

        [EnablePrevious]
        [TempElement]
        T CustomValue5
        {
            get;
        }

        [EnablePrevious]
        [TempElement]
        T CustomValue6
        {
            get;
        }

        [EnablePrevious]
        [TempElement]
        T CustomValue7
        {
            get;
        }

        [EnablePrevious]
        [TempElement]
        T CustomValue8
        {
            get;
        }

        [EnablePrevious]
        [TempElement]
        T CustomValue9
        {
            get;
        }
    }

    /// <summary>
    /// Reduced set of iniscrub functionality
    /// </summary>
    interface ITempValues<T>
    {
        /// <summary>
        /// ExtraValue1 through ExtraValue9 carry no attributes at all, unlike the CustomValue
        /// members of IShowInfo.
        /// </summary>
        T ExtraValue1
        {
            get;
        }

        T ExtraValue2
        {
            get;
        }

        T ExtraValue3
        {
            get;
        }

        T ExtraValue4
        {
            get;
        }

        T ExtraValue5
        {
            get;
        }

        T ExtraValue6
        {
            get;
        }

        T ExtraValue7
        {
            get;
        }

        T ExtraValue8
        {
            get;
        }

        T ExtraValue9
        {
            get;
        }
    }

    /// <summary>
    /// Reduced set of iniscrub functionality
    /// </summary>
    interface IEpisodeInfo<T>
    {
        /// <summary>
        /// OnlyScrubIfNotSet appears on title, subtitle, episodetitlelist, episode_id,
        /// episodenumlist, productiondate, actor, director and producer; the members from episode
        /// onward that lack it are starrating, commentsummary, description and the rest.
        /// </summary>
        [OnlyScrubIfNotSet]
        T title
        {
            get;
        }

        [OnlyScrubIfNotSet]
        T subtitle
        {
            get;
        }

        /// <summary>
        /// IsEpisodeList marks three members: episodetitlelist, episodenumlist and episodeabsolute.
        /// </summary>
        [OnlyScrubIfNotSet]
        [IsEpisodeList]
        T episodetitlelist
        {
            get;
        }

        [OnlyScrubIfNotSet]
        T episode_id
        {
            get;
        }

        [OnlyScrubIfNotSet]
        [IsEpisodeList]
        T episodenumlist
        {
            get;
        }

        /// <summary>
        /// episode carries neither OnlyScrubIfNotSet nor IsEpisodeList, unlike the list members
        /// around it.
        /// </summary>
        T episode
        {
            get;
        }

        /// <summary>
        /// episodeabsolute is the one IsEpisodeList member without OnlyScrubIfNotSet.
        /// </summary>
        [IsEpisodeList]
        T episodeabsolute
        {
            get;
        }

        [OnlyScrubIfNotSet]
        T productiondate
        {
            get;
        }

        [OnlyScrubIfNotSet]
        T actor
        {
            get;
        }

        [OnlyScrubIfNotSet]
        T director
        {
            get;
        }

        [OnlyScrubIfNotSet]
        T producer
        {
            get;
        }

        T starrating
        {
            get;
        }

        T starratingvotes
        {
            get;
        }

        T commentsummary
        {
            get;
        }

        T review
        {
            get;
        }

        T Plot
        {
            get;
        }

        T description
        {
            get;
        }

        T showicon
        {
            get;
        }

        T category
        {
            get;
        }

        T country
        {
            get;
        }

        /// <summary>
        /// ScratchValue1 through ScratchValue9 carry TempElement only, with no EnablePrevious.
        /// </summary>
        [TempElement]
        T ScratchValue1
        {
            get;
        }

        [TempElement]
        T ScratchValue2
        {
            get;
        }

        [TempElement]
        T ScratchValue3
        {
            get;
        }

        [TempElement]
        T ScratchValue4
        {
            get;
        }

        [TempElement]
        T ScratchValue5
        {
            get;
        }

        [TempElement]
        T ScratchValue6
        {
            get;
        }

        [TempElement]
        T ScratchValue7
        {
            get;
        }

        [TempElement]
        T ScratchValue8
        {
            get;
        }

        [TempElement]
        T ScratchValue9
        {
            get;
        }

        /// <summary>
        /// variable_element also carries TempElement, so it sits with the scratch values rather
        /// than the show fields.
        /// </summary>
        [TempElement]
        T variable_element
        {
            get;
        }
    }
}
