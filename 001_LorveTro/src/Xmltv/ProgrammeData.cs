/*
 * Bundles one XMLTV programme object with the settings that go with it: guide id, rating system,
 * episode-number system, subtitles type, a type string and an integer-keyed replacement map.
 */
using System;
using System.Collections.Generic;
using WG.common.xmltv;
using System.Runtime.CompilerServices;

namespace Xmltv
{
    internal class ProgrammeData
    {
        private string idGuide;
        private string ratingSystem;
        private string episodeNumSystem;
        private string subtitlesType;
        private string type;
        private Dictionary<int, string> replaces;

        public string IdGuide
        {
            get { return idGuide; }
            set { idGuide = value; }
        }

        /// <summary>
        /// Read-only reference: the programme object is created once with the instance and never
        /// swapped, so callers fill it in by changing its members.
        /// </summary>
        public programme Programme
        {
            get { return programme; }
        }

        public string RatingSystem
        {
            get { return ratingSystem; }
            set { ratingSystem = value; }
        }

        public string EpisodeNumSystem
        {
            get { return episodeNumSystem; }
            set { episodeNumSystem = value; }
        }

        public string SubtitlesType
        {
            get { return subtitlesType; }
            set { subtitlesType = value; }
        }

        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public Dictionary<int, string> Replaces
        {
            get { return replaces; }
            set { replaces = value; }
        }
        private readonly programme programme = new programme();
        public ProgrammeData()
        {
            idGuide = null;
            ratingSystem = null;
            episodeNumSystem = null;
            subtitlesType = null;
            type = null;
            // Starts as an empty dictionary, not null, so callers can add entries at once; the
            // setter can still replace it or set it to null.
            replaces = new Dictionary<int, string>();
        }
    }
}
