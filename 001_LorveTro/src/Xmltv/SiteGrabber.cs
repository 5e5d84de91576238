/*
 * Holds the state that one grab of one channel carries across its requests: the site
 * configuration, the channel's XML document, its period, offset and include/exclude filters, and
 * the HTTP client and cookie jar, plus mutable paging, date and post-data values. Four
 * constructors set up different subsets. The parameterless one creates only the globals and cookie
 * jar, and the string one sets up HTTP only for "robots". The ShowRequest one builds a bare site
 * configuration holding just a title match, and the config one fills everything for a channel.
 * Most values are plain properties, so callers decide the order in which they change.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net.Http;
using System.Net;
using WG.common.logger;

namespace Xmltv
{
    internal class SiteGrabber
    {
        /// <summary>
        /// Set by the ShowRequest and config constructors only; it stays null in the others.
        /// </summary>
        private readonly SiteIniConfig scrubStrings;

        private readonly XmlDocument xChannel;

        private readonly string period;

        private readonly string asChannel;

        private readonly string offset;

        private readonly string[] excludes;

        private readonly string[] includes;

        private readonly string credentialsUser;

        private readonly string credentialsPassword;

        private string[] urlIndex;

        private int pages;

        private DateTime localDate;

        private int day;

        private string[] urlDate;

        private string subPage;

        private DateTime actualUrlDate;

        private DateTime showDate;

        private bool allowed;

        private string variableElement;

        private ExtraStringInfo globals;

        /// <summary>
        /// Stays null for every constructor except the config one.
        /// </summary>
        private readonly ChannelConfig channel;

        private string urlIndexPostData;

        private string urlShowPostData;

        private string urlShowPreloadPostData;

        private string urlSubdetailPostData;

        /// <summary>
        /// Public fields with no accessor; nothing in this class reads or writes them, so their
        /// values come entirely from outside code.
        /// </summary>
        public bool cancelled;

        public string lastError;

        private CookieContainer channelCookieJar;

        private HttpClientHandler httpClientHandler;

        private HttpClient httpClient;

        private string lastRequestMethod;

        private string lastRequestTarget;

        /// <summary>
        /// Every constructor that creates an HttpClient sets this to true and lastRequestTarget to
        /// the empty string; the parameterless constructor leaves it false.
        /// </summary>
        private bool firstRequest;

        private string firstPostBackUrl;

        public CookieContainer ChannelCookieJar
        {
            get { return channelCookieJar; }
            set { channelCookieJar = value; }
        }

        public HttpClientHandler HttpClientHandler
        {
            get { return httpClientHandler; }
            set { httpClientHandler = value; }
        }

        public HttpClient HttpClient
        {
            get { return httpClient; }
            set { httpClient = value; }
        }

        public string LastRequestMethod
        {
            get { return lastRequestMethod; }
            set { lastRequestMethod = value; }
        }

        public string LastRequestTarget
        {
            get { return lastRequestTarget; }
            set { lastRequestTarget = value; }
        }

        public bool FirstRequest
        {
            get { return firstRequest; }
            set { firstRequest = value; }
        }

        public SiteIniConfig ScrubStrings
        {
            get { return scrubStrings; }
        }

        public XmlDocument XChannel
        {
            get { return xChannel; }
        }

        public string Period
        {
            get { return period; }
        }

        public string AsChannel
        {
            get { return asChannel; }
        }

        public string Offset
        {
            get { return offset; }
        }

        public string[] Excludes
        {
            get { return excludes; }
        }

        public string[] Includes
        {
            get { return includes; }
        }

        public string Credentials_User
        {
            get { return credentialsUser; }
        }

        public string Credentials_Password
        {
            get { return credentialsPassword; }
        }

        public string[] UrlIndex
        {
            get { return urlIndex; }
            set { urlIndex = value; }
        }

        public int Pages
        {
            get { return pages; }
            set { pages = value; }
        }

        public DateTime LocalDate
        {
            get { return localDate; }
            set { localDate = value; }
        }

        public int Day
        {
            get { return day; }
            set { day = value; }
        }

        public string[] UrlDate
        {
            get { return urlDate; }
            set { urlDate = value; }
        }

        public string SubPage
        {
            get { return subPage; }
            set { subPage = value; }
        }

        public DateTime ActualUrlDate
        {
            get { return actualUrlDate; }
            set { actualUrlDate = value; }
        }

        public DateTime ShowDate
        {
            get { return showDate; }
            set { showDate = value; }
        }

        public bool Allowed
        {
            get { return allowed; }
            set { allowed = value; }
        }

        public string VariableElement
        {
            get { return variableElement; }
            set { variableElement = value; }
        }

        public ExtraStringInfo Globals
        {
            get { return globals; }
            set { globals = value; }
        }

        public string UrlIndexPostData
        {
            get { return urlIndexPostData; }
            set { urlIndexPostData = value; }
        }

        public string UrlShowPostData
        {
            get { return urlShowPostData; }
            set { urlShowPostData = value; }
        }

        public string UrlShowPreloadPostData
        {
            get { return urlShowPreloadPostData; }
            set { urlShowPreloadPostData = value; }
        }

        public string UrlSubdetailPostData
        {
            get { return urlSubdetailPostData; }
            set { urlSubdetailPostData = value; }
        }

        public ChannelConfig Channel
        {
            get { return channel; }
        }

        public string FirstPostBackUrl
        {
            get { return firstPostBackUrl; }
            set { firstPostBackUrl = value; }
        }

        /// <summary>
        /// Creates only the globals and cookie jar; the HttpClient, handler and all configuration
        /// stay null, and firstRequest stays false.
        /// </summary>
        public SiteGrabber()
        {
            globals = new ExtraStringInfo();
            channelCookieJar = new CookieContainer();
        }

        public SiteGrabber(string mode)
        {
            // Any other mode string leaves every field at its default, including null globals and
            // a null cookie jar.
            if (mode == "robots")
            {
                globals = new ExtraStringInfo();
                channelCookieJar = new CookieContainer();
                httpClientHandler = new HttpClientHandler();
                httpClient = new HttpClient(httpClientHandler);
                lastRequestTarget = "";
                firstRequest = true;
            }
        }

        public SiteGrabber(LocalDbRebuilder.ShowRequest request)
        {
            // Builds a fresh site configuration whose only set value is the title match from the
            // request; the channel, document and dates stay unset.
            scrubStrings = new SiteIniConfig();
            scrubStrings.TitleMatch = request.StringMatch;
            globals = new ExtraStringInfo();
            channelCookieJar = new CookieContainer();
            httpClientHandler = new HttpClientHandler();
            httpClient = new HttpClient(httpClientHandler);
            lastRequestTarget = "";
            firstRequest = true;
        }

        public SiteGrabber(ConfigFile config, Dictionary<string, XmlDocument> channelDocuments, ChannelConfig channelConfig)
        {
            channel = channelConfig;
            globals = new ExtraStringInfo();
            // day starts at 0 and allowed at true; both are changed later through their setters.
            day = 0;
            allowed = true;
            // The site configuration is looked up by the channel's site id, so that site must
            // already be present in config.Sites.
            scrubStrings = config.Sites[channelConfig.Site];
            channelCookieJar = new CookieContainer();
            if (scrubStrings.Cookies != null)
            {
                channelCookieJar.Add(scrubStrings.Cookies);
            }
            httpClientHandler = new HttpClientHandler();
            httpClient = new HttpClient(httpClientHandler);
            lastRequestTarget = "";
            firstRequest = true;
            if (scrubStrings.HasCredentials)
            {
                try
                {
                    // Expects at least two entries, user then password; any exception here, such
                    // as a missing site entry or an array shorter than two, is caught below.
                    string[] credentials = config.Credentials[channelConfig.Site];
                    this.credentialsUser = credentials[0];
                    this.credentialsPassword = credentials[1];
                }
                catch
                {
                    Log.LogLine(Log.Lvl.ANNOUNCE, "\nWARNING :", true, Log.OutputType.Both);
                    Log.LogLine(Log.Lvl.ANNOUNCE, "\tno credentials with site_id - " + channelConfig.Site + " - in " + Grabber.configFolder + "LorveTro++.xml", true, Log.OutputType.Both);
                    // After the warning both values become "??", and the grab goes on with those
                    // strings as user and password.
                    credentialsUser = "??";
                    credentialsPassword = "??";
                }

            }
            // The site offset is subtracted from the current UTC time: with an offset of 1:00 and
            // UTC 00:30, LocalDate is 23:30 of the previous day and ShowDate is midnight of that
            // previous day.
            LocalDate = DateTime.UtcNow.Add(-scrubStrings.Offset);
            ShowDate = LocalDate.Date;
            // AsChannel is never null after this, because a missing SameAs becomes the empty
            // string.
            if (channelConfig.SameAs != null)
            {
                this.asChannel = channelConfig.SameAs;
            }
            else
            {
                asChannel = "";
            }
            offset = channelConfig.Offset;
            // The dictionary indexer throws KeyNotFoundException when no document is registered
            // under the channel's XmltvId.
            xChannel = channelDocuments[channel.XmltvId];
            if (channelConfig.Period != null)
            {
                // Replaces every "24:00" with "00:00", so "18:00-24:00" becomes "18:00-00:00"; a
                // missing period becomes the empty string.
                this.period = channelConfig.Period.Replace("24:00", "00:00");
            }
            else
            {
                period = "";
            }
            // Split on '|' only when the value is non-empty, so "News|Sport" gives two entries; a
            // null or empty value leaves excludes null, and readers must handle a null array. The
            // same holds for includes below.
            if (channelConfig.Exclude != null)
            {
                if (channelConfig.Exclude != "")
                {
                    this.excludes = channelConfig.Exclude.Split(new char[]
                    {
                        '|'
                    });
                }
            }

            if (channelConfig.Include != null)
            {
                if (channelConfig.Include != "")
                {
                    includes = channelConfig.Include.Split(new char[]
                    {
                        '|'
                    });
                }
            }
            firstPostBackUrl = "";
        }

    }

}
