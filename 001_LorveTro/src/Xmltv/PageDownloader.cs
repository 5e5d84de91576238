/*
 * Fetches the raw text of pages for a site grabber from four kinds of source: local files, FTP
 * servers, HTTP(S) servers, and external programs that leave their answer in a response.txt file.
 * The HTTP work is done twice over: HttpClient in the two async methods and HttpWebRequest in
 * DownloadPages; each takes one or two URLs, and with two the first response is run through
 * ElementProcessor so its values can fill placeholders in the second request's header options and
 * can replace the second URL. Per-site state lives in the SiteGrabber given to the constructor:
 * HttpClient and handler, channel cookie jar, last method and target type, first-request flag and
 * first postback URL, all read before a request and written back after it. Every successful HTTP
 * response also rewrites hot_cookies.txt with the cookies seen. Retry counts and timeouts come
 * from the global channel settings unless the site sets a nonzero value, and the timeout grows
 * with each attempt.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using FluentFTP;
using SharpCompress.Archives;
using WG.common.logger;
using WG.common.xmltv;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Xml.Linq;
using System.Runtime;
using System.Linq;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Xmltv
{
	/// <summary>
	/// One instance serves one SiteGrabber: the instance download methods read its HTTP client,
	/// handler, cookie jar and request history and write them back, so consecutive calls for the
	/// same site share cookies and may reuse an already configured client. The static members use
	/// no instance state and are called for local files, FTP, external programs and cookie
	/// handling.
	/// </summary>
	internal class PageDownloader
	{
		private string redirectionMessage = "";
		/// <summary>
		/// Set only by the SiteGrabber constructor. DownloadPagesAsync, DownloadPageAsync and
		/// DownloadPages dereference it on their first steps, so an instance made with the
		/// parameterless constructor can only be used for the static helpers.
		/// </summary>
		private readonly SiteGrabber siteGrabber;
		/// <summary>
		/// Reset to false at the top of every attempt in the three HTTP download loops and set to
		/// true on timeouts, cancellations and 4xx or 5xx answers, so after a call it describes the
		/// last attempt only, not the whole sequence of retries.
		/// </summary>
		private bool error;

		public string RedirectionMessage => this.redirectionMessage;
        /// <summary>
        /// Callers read this after a download because a failed page can still come back as
        /// non-empty text, for example the "ProtocolError" message written into the content on a
        /// client error; the setter lets outside code clear or force the flag.
        /// </summary>
        public bool Error
        {
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// Leaves siteGrabber null; suitable only when the caller needs the static helpers, since
        /// every instance download method starts by reading siteGrabber members.
        /// </summary>
        public PageDownloader()
        {
        }

        /// <summary>
        /// The SiteGrabber is held by reference, so every client, handler and cookie jar stored
        /// into it by the download methods is visible to the rest of the program that holds the
        /// same object.
        /// </summary>
        public PageDownloader(SiteGrabber cfgThisSite)
        {
            siteGrabber = cfgThisSite;
        }

        /// <summary>
        /// Accepts a server certificate only when the TLS stack reported no policy errors; any
        /// other outcome, such as a name mismatch or an untrusted chain, is written to the log file
        /// and rejected, which makes the request fail. It serves both as the HttpClientHandler
        /// callback in the async paths and as the process-wide ServicePointManager callback in
        /// DownloadPages.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslErr)
        {
            if (sslErr == System.Net.Security.SslPolicyErrors.None) return true;

            Log.LogLine(Log.Lvl.Fatal, "SSL Certificate error: " + sslErr.ToString(), Log.OutputType.FileOnly);
            return false;
        }

        /// <summary>
        /// Resolves url to an existing local file in two tries, first as an absolute URI on its own
        /// and then joined to folder, and reads it whole with the site's first encoder slot. Every
        /// failure path logs to the screen and returns an empty string, so callers can only tell
        /// success by non-empty content.
        /// </summary>
        public static string LoadLocalFile(string folder, string url, SiteIniConfig siteIni, string progress)
        {
            string content = "";
            // A backslash form such as file:\\data\a.xml is refused outright with a hint to use
            // forward slashes; no read is attempted and the method returns the empty string.
            if (url.StartsWith(@"file:\\"))
            {
                Log.LogLine(Log.Lvl.Fatal, "Replace: file:\\\\ -> file:// in " + url, true, Log.OutputType.ScreenOnly);
            }
            else
            {
                Uri tmpUri = null;
                bool file_exists = false;
                if (Uri.TryCreate(url, UriKind.Absolute, out tmpUri) && File.Exists(tmpUri.LocalPath))
                {
                    file_exists = true;
                }
                if (!file_exists)
                {
                    string joined = Path.Combine(folder, url.Replace("file://", ""));
                    if (Uri.TryCreate(joined, UriKind.Absolute, out tmpUri) && File.Exists(tmpUri.LocalPath))
                    {
                        // The updated url feeds only the log messages below; the file itself is
                        // opened through tmpUri.
                        url = joined;
                    }
                }
                try
                {
                    // The existence test is repeated because tmpUri may hold a URI from either
                    // try, or null when neither string parsed, in which case the "doesn't exist"
                    // message is logged.
                    if (tmpUri != null && File.Exists(tmpUri.LocalPath))
                    {
                        Encoding urlIndexEncode = null;
                        // Slot 0 of the encoder list is the same slot the download methods use for
                        // type "index".
                        urlIndexEncode = siteIni.Encoder[0];
                        // The progress string is written without a newline just before the read,
                        // as the download methods do with their markers.
                        Log.LogRaw(Log.Lvl.Verbose, progress);
                        content = File.ReadAllText(tmpUri.LocalPath, urlIndexEncode);
                    }
                    else
                    {
                        Log.LogLine(Log.Lvl.Fatal, "file " + url + " doesn't exist", true, Log.OutputType.ScreenOnly);
                    }
                }
                catch(UriFormatException)
                {
                    Log.LogLine(Log.Lvl.Fatal, "Invalid URI path: " + url, true, Log.OutputType.ScreenOnly);
                }
            }
            return content;
        }

        /// <summary>
        /// Downloads one file over FTP with FluentFTP: picks credentials, then connects and reads
        /// the remote path named by site.Channel.SiteId into memory and decodes it as UTF-8. The
        /// loop retries while the result is empty, but FTP protocol errors end it at once; other
        /// exceptions, such as timeouts, allow another attempt.
        /// </summary>
        public static string DownloadFtpPage(string url, SiteGrabber site, ConfigFile configFile)
        {
            string content = "";
            int retryCount = Grabber.ChannelSettings.Retry;
            // A nonzero retry value on the site overrides the global channel setting; zero means
            // "use the global one".
            if (site.ScrubStrings.Retry != 0) retryCount = site.ScrubStrings.Retry;
            // Single-letter progress marker written to the verbose output before the FTP transfer.
            Log.LogRaw(Log.Lvl.Verbose, "i");

            // Anonymous login is the fallback when neither the config credential list nor a
            // url_index header supplies a user.
            string usr = "anonymous";
            string pass = "anonymous";

            // user and password in the credential collection of the config
            if (configFile.Credentials.ContainsKey(url))
            {
                // The credential dictionary is keyed by the exact URL string; its value holds the
                // user at index 0 and the password at index 1.
                usr = configFile.Credentials[url][0];
                pass = configFile.Credentials[url][1];
            }
            else
            {
                //look in url_index[].header & find anything with 'credentials='
                foreach (string header in site.ScrubStrings.UrlIndexHeaders ?? Array.Empty<string>())
                {
                    // A header such as credentials=bob:secret gives usr "bob" and pass "secret";
                    // credentials=bob gives usr "bob" and keeps the anonymous password. Only the
                    // text between the first and second '=' is used, and because the loop has no
                    // break, a later matching header overrides an earlier one.
                    if (header.StartsWith("credentials=") &&
                         header.Split('=')[1] != "")
                    {
                        usr = header.Split('=')[1].Split(new char[] { ',', ':' })[0];

                        //look for specified password
                        if (header.Contains(',') || header.Contains(':'))
                            pass = header.Split('=')[1].Split(new char[] { ',', ':' })[1];
                    }
                }
            }
            // attempts counts tries made; the loop below stops on non-empty content or when
            // attempts reaches retryCount.
            int attempts = 0;
            // Settings hold seconds; FluentFTP timeouts are in milliseconds, hence the factor
            // 1000.
            int intTimeOut = Grabber.ChannelSettings.TimeOut * 1000;
            if (site.ScrubStrings.TimeOut != 0) intTimeOut = site.ScrubStrings.TimeOut * 1000;
            do
            {
                attempts++;

                try
                {
                    // The timeout is multiplied by the attempt number and stored back, so growth
                    // compounds: with a 10 s base, attempt 1 uses 10,000 ms, attempt 2 uses 20,000
                    // ms and attempt 3 uses 3 × 20,000 = 60,000 ms.
                    intTimeOut = attempts * intTimeOut;

                    var ftpUri = new Uri(url); // FtpClient(url) keeps the :port in the host name and connects to 21
                    // A new client is built on every attempt, so a failed connection does not
                    // carry state into the next try.
                    var client = new FtpClient(ftpUri.Host, ftpUri.Port);
                    var ftpconfig = client.Config;
                    client.Credentials = new NetworkCredential(usr, pass);

                    ftpconfig.ConnectTimeout = intTimeOut;
                    ftpconfig.DataConnectionReadTimeout = intTimeOut;
                    ftpconfig.ReadTimeout = intTimeOut;
                    // FluentFTP also gets the retry count for its own internal retries, on top of
                    // this method's loop.
                    ftpconfig.RetryAttempts = retryCount;
                    client.Connect();
                    // The channel's SiteId is used as the remote file path on the server; the
                    // whole file is held in memory as bytes.
                    client.DownloadBytes(out byte[] dest, site.Channel.SiteId);
                    // Content is always decoded as UTF-8 here; the site's configured encodings are
                    // not consulted for FTP.
                    content = Encoding.UTF8.GetString(dest);
                }
                catch (FluentFTP.Exceptions.FtpCommandException ex)
                {
                    Log.LogLine(Log.Lvl.Fatal, "I/O error downloading page: " + ex.Message, true, Log.OutputType.ScreenOnly);
                    Log.LogLine(Log.Lvl.Fatal, "Ftp download interrupted", true, Log.OutputType.ScreenOnly);
                    // Setting attempts to retryCount ends the loop after this try, since the
                    // server answered and a retry would get the same reply.
                    attempts = retryCount;
                }
                catch (FluentFTP.Exceptions.FtpException ex)
                {
                    Log.LogLine(Log.Lvl.Fatal, "Ftp error downloading page: " + ex.Message, true, Log.OutputType.ScreenOnly);
                    Log.LogLine(Log.Lvl.Fatal, "Ftp download interrupted", true, Log.OutputType.ScreenOnly);
                    // Same rule as above: any other FluentFTP error is treated as final and stops
                    // the retries.
                    attempts = retryCount;
                }
                catch (Exception fex)
                {
                    Log.LogLine(Log.Lvl.Fatal, "Ftp timeout error downloading page: \n" + fex.Message + " (" + attempts * intTimeOut / 1000 + "sec)", true, Log.OutputType.ScreenOnly);
                    Log.LogLine(Log.Lvl.Fatal, "retry " + attempts + " of " + retryCount + " times", true, Log.OutputType.ScreenOnly);
                }
            }
            while (content == "" && attempts < retryCount);
            return content;
        }

        /// <summary>
        /// Flattens every cookie of the container, across all domains, into a new collection; the
        /// container itself is left as it was.
        /// </summary>
        public static CookieCollection GetCookieCollection(CookieContainer cookies)
        {
            CookieCollection bCookies = new CookieCollection();

            foreach (Cookie cookie in cookies.GetAllCookies())
            {
                bCookies.Add(cookie);
            }
            return bCookies;
        }

        /// <summary>
        /// Same copy as GetCookieCollection but handed back through an out parameter; used after
        /// each HTTP response and on redirects to merge the handler's cookies into the channel jar.
        /// </summary>
        private static void CopyCookies(CookieContainer cookies, out CookieCollection bCookies)
        {
            bCookies = new CookieCollection();

            foreach (Cookie cookie in cookies.GetAllCookies())
            {
                bCookies.Add(cookie);
            }
        }

        /// <summary>
        /// Container overload: copies the cookies into a collection first, then writes them with
        /// the collection overload.
        /// </summary>
        private static void SaveHotCookies(CookieContainer cookies, string field)
        {
            CopyCookies(cookies, out var bCookies);
            SaveHotCookies(bCookies, field);
        }

        /// <summary>
        /// Writes the given cookies in Netscape cookie-file layout to hot_cookies.txt in the config
        /// folder, replacing the file each time, so it only ever holds the cookies of the most
        /// recent save. Nothing is written when the collection is empty, which leaves any earlier
        /// file in place.
        /// </summary>
        private static void SaveHotCookies(CookieCollection bCookies, string field)
        {
            if (bCookies.Count > 0)
            {
                // The whole file is built in memory and written in one call at the end.
                using var sw = new StringWriter();

                // Lines starting with '#' are comments in this format, so the three header lines
                // and the source URL do not count as cookie records.
                sw.WriteLine("#  Hot_Cookies, saved for the purpose of an actual LorveTro run");
                sw.WriteLine("#  Saved by WG++ " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                sw.WriteLine("#  Response cookie from url :" + field);
                sw.WriteLine();

                foreach (Cookie cookie in bCookies.Cast<Cookie>())
                {
                    //Netscape Header:   domain_name  flag  path  secure_connection  expiration_date  name  value
                    //host    boolean path    boolean int     String  String

                    long expire = (cookie.Expires.Ticks - 621356004000000000) / 10000000;
                    // The expiry above is in whole seconds: the tick count minus a fixed tick
                    // offset, divided by 10,000,000 ticks per second. A session cookie has Expires
                    // equal to DateTime.MinValue (0 ticks), which gives a negative number and is
                    // clamped to 0 here.
                    if (expire < 0) expire = 0;

                    // One tab-separated record per cookie: domain, Discard as TRUE/FALSE in the
                    // flag column, path, Secure as TRUE/FALSE, expiry seconds, name and value,
                    // e.g. ".example.org\tFALSE\t/\tTRUE\t0\tsid\tabc".
                    string value = cookie.Domain + "\t" + cookie.Discard.ToString().ToUpper() + "\t" +
                                   cookie.Path + "\t" + cookie.Secure.ToString().ToUpper() + "\t" +
                                   expire.ToString() + "\t" +
                                   cookie.Name + "\t" + cookie.Value;

                    sw.WriteLine(value);

                }

                // The config folder is joined by plain concatenation, so it must already end with
                // a directory separator.
                File.WriteAllText(Grabber.configFolder + "hot_cookies.txt", sw.ToString());
            }
        }

        /// <summary>
        /// Runs a helper program and returns what it wrote to response.txt, not its console output.
        /// The program name is searched as given, then in every site folder, then in the config
        /// folder, then in the site.ini user folder under it; response.txt is then read from the
        /// folder where the search stopped and deleted afterwards unless SiteIni_Debug is on.
        /// </summary>
        public static string RunExternalProgram(string cmdline, string msg)
        {
            string returnFromScript;
            string strResponseFile;
            // The program is the first space-separated token, e.g. "grab.exe --day 1" gives
            // program "grab.exe" and parameters "--day 1"; a program path that contains spaces
            // cannot be given this way.
            string program = cmdline.Split(' ')[0];
            string filepath = "";

            // When cmdline contains no space nothing is removed, so params1 equals the program
            // name itself and is passed as its own argument.
            string params1 = cmdline.Replace(program + " ", "");
            string mscript = "";
            string scriptfolder = "";
            bool filefound = false;
            bool errorfound = false;
            // A program given as an existing path is used directly; errorfound set here only
            // serves to skip the folder search below.
            if (File.Exists(program))
            {
                errorfound = true;
                filefound = true;
                mscript = program;
                scriptfolder = System.IO.Path.GetDirectoryName(program);
            }

            if (!errorfound)
            {
                // Site folders are tried in the dictionary's enumeration order and the first
                // folder holding the program wins; each folder that misses is added to filepath
                // for the error message.
                foreach (var site in Grabber.Config.Sites)
                {
                    scriptfolder = site.Value.Folder + System.IO.Path.DirectorySeparatorChar;
                    mscript = scriptfolder + program;

                    if (File.Exists(mscript))
                    {
                        filefound = true;
                        break;
                    }
                    filepath += scriptfolder + " \n";
                }

                if (!filefound)
                {
                    // Second place searched: the config folder itself.
                    scriptfolder = Grabber.configFolder;
                    mscript = Path.Combine(scriptfolder, program);

                    if (File.Exists(mscript))
                    {
                        filefound = true;
                    }
                    else
                    {
                        filepath += scriptfolder + " \n";
                    }
                }
                if (!filefound)
                {

                    // Last place searched: the site.ini user subfolder of the config folder, since
                    // scriptfolder still holds the config folder at this point.
                    scriptfolder = Path.Combine(scriptfolder, Grabber.SiteIniUserFile);
                    mscript = Path.Combine(scriptfolder, program);

                    if (File.Exists(mscript))
                    {
                        filefound = true;
                    }
                    else
                    {
                        filepath += scriptfolder;
                    }
                }
            }

            if (filefound)
            {
                // The process is disposed when the block ends; it is started without the shell so
                // the file name is run directly with params1 as arguments.
                using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                {
                    try
                    {
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.Arguments = params1;
                        process.StartInfo.FileName = mscript;
                        process.Start();
                        // Standard output is read to the end before WaitForExit; waiting first
                        // could block forever once the child fills the redirected pipe. The text
                        // read is discarded, since results come back through response.txt.
                        process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        // A nonzero exit code is reported on screen with program and parameters;
                        // the response file below is still read afterwards.
                        if (process.ExitCode != 0)
                        {
                            var messages = new LogMessageList();
                            messages.LogLine(Log.Lvl.Fatal, string.Format("External program had exit code {0}", process.ExitCode));
                            messages.LogLine(Log.Lvl.Fatal, string.Format("  Program: {0}", mscript));
                            messages.LogLine(Log.Lvl.Fatal, string.Format("  Params : {0}", params1));
                            Log.LogMessages(messages, Log.OutputType.ScreenOnly);
                            returnFromScript = "";
                        }
                        else Log.LogRaw(Log.Lvl.Verbose, msg);
                    }
                    catch (Exception ex)
                    {
                        // Failures to start the program land here and are shown only at verbose
                        // level.
                        Log.LogLine(Log.Lvl.Verbose, "Exception" + ex.Message, true, Log.OutputType.ScreenOnly);
                    }
                }
            }
            else
            {
                Log.LogLine(Log.Lvl.Fatal, "Could not find file to run: " + program, true, Log.OutputType.ScreenOnly);
                Log.LogLine(Log.Lvl.Verbose, "Searched in :", true, Log.OutputType.ScreenOnly);
                Log.LogLine(Log.Lvl.Verbose, filepath.TrimEnd(), true, Log.OutputType.ScreenOnly);
            }

            // scriptfolder holds the folder where the program was found, or the last folder
            // searched when it was not, so that is where response.txt is looked for.
            strResponseFile = System.IO.Path.Combine(scriptfolder, "response.txt");

            // When no response file exists, the fixed text "some error !?" is returned instead of
            // an empty string, so callers see non-empty output even on failure.
            if (File.Exists(strResponseFile))
            {
                returnFromScript = File.ReadAllText(strResponseFile);
                // With SiteIni_Debug on the file is kept for inspection; otherwise it is removed
                // so a later run cannot read a stale answer.
                if (!Grabber.Config.SiteIni_Debug) File.Delete(strResponseFile);
            }
            else returnFromScript = "some error !?";

            return returnFromScript;
        }

        /// <summary>
        /// Maps a protocol name, case-insensitively, to the process-wide
        /// ServicePointManager.SecurityProtocol used by HttpWebRequest in DownloadPages. Unlike
        /// SetSslProtocols no dots are stripped, so "tls1.2" matches nothing; unknown names leave
        /// the current setting unchanged.
        /// </summary>
        private static void SetSecurityProtocol(string value)
        {
            switch (value.ToLower())
            {
                case "tls":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
                    break;
                case "tls11":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11;
                    break;
                case "tls12":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    break;
                case "tls13":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13;
                    break;
                case "default":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
                    break;
                case "systemdefault":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
                    break;
            }
        }

        /// <summary>
        /// Sets the TLS versions of one HttpClientHandler. Dots are removed before matching, so
        /// "TLS1.2" and "tls12" both select Tls12. "default" and every unknown name give
        /// SslProtocols.None, which leaves the choice of version to the operating system.
        /// </summary>
        private static void SetSslProtocols(string value, HttpClientHandler handler)
        {
            System.Security.Authentication.SslProtocols protocols;
            switch (value.ToLower().Replace(".", ""))
            {
                case "tls":
                    protocols = System.Security.Authentication.SslProtocols.Tls;
                    break;
                case "tls11":
                    protocols = System.Security.Authentication.SslProtocols.Tls11;
                    break;
                case "tls12":
                    protocols = System.Security.Authentication.SslProtocols.Tls12;
                    break;
                case "tls13":
                    protocols = System.Security.Authentication.SslProtocols.Tls13;
                    break;
                case "default":
                    protocols = System.Security.Authentication.SslProtocols.None;
                    break;
                default:
                    protocols = System.Security.Authentication.SslProtocols.None;
                    break;
            }
            handler.SslProtocols = protocols;
        }

        /// <summary>
        /// Turns every "!??!" back into "|" inside the option strings and returns the same array,
        /// so the arrays stored in indexPostData are changed in place. A null array is returned as
        /// null.
        /// </summary>
        private static string[] RestorePipes(string[] siteIndex)
        {
            string[] result = siteIndex;
            if (siteIndex != null)
            {
                for (int i = 0; i < siteIndex.Length; i++)
                {
                    // "!??!" is the marker that the two-page step puts in place of '|' before
                    // handing page text to ElementProcessor; restoring it here gives the request
                    // the real pipe characters.
                    siteIndex[i] = siteIndex[i].Replace("!??!", "|");
                }
            }
            return result;
        }

        /// <summary>
        /// Downloads one URL, or two when a first page must be read before the second, using
        /// HttpClient. For each URL it selects the header options from indexPostData, reuses or
        /// rebuilds the client, configures a fresh client once, sends by method (GET, POST, SOAP or
        /// MULTIPART), stores cookies, and decodes the body with ReadContent. Between the two pages
        /// the first response fills placeholders in the second page's options. Returns the
        /// HTML-decoded last page, followed by the first page when that one was a plain fetch.
        /// </summary>
        public async Task<string> DownloadPagesAsync(string[] indexs, string type, SiteIniConfig encoder, Dictionary<int, string[]> indexPostData, string userAgent, bool userAgentCustom)
        {
            string pageContent = "";
            string strToWork;
            bool blnPostRequest = false;
            string strPostBackData = "";
            bool blnUseManualCredentials = false;
            string returnString = "";
            string firstPageContent = "";
            bool allowAutoRedirect = true;
            // The client and handler kept on the SiteGrabber are reused by default; the rebuild
            // rule below may replace both and store the new pair back.
            HttpClient client = siteGrabber.HttpClient;
            HttpClientHandler handler = siteGrabber.HttpClientHandler;
            bool skipFirstPage = false;

            // For a two-URL postback the first URL is remembered on the SiteGrabber. When a later
            // call starts with that same URL, the first fetch is skipped and only the second page
            // is requested; the post-processing step after the first page still runs, on the empty
            // pageContent.
            if (indexs.Length == 2 && encoder.IsUrlIndexPostBack)
            {
                if (siteGrabber.FirstPostBackUrl == "")
                {
                    siteGrabber.FirstPostBackUrl = indexs[0];
                }
                else if (siteGrabber.FirstPostBackUrl == indexs[0])
                {
                    skipFirstPage = true;
                }
            }

            // pageIndex 0 is the first page and 1 the second; with a single URL only index 0 runs.
            for (int pageIndex = 0; pageIndex < indexs.Length; pageIndex++)
            {
                if (!skipFirstPage)
                {
                    strToWork = indexs[pageIndex];
                    Uri uri = new Uri(strToWork);

                    bool blnUseCustomCredentials = false;
                    string username = "";
                    string password = "";
                    string domain = "";
                    Encoding targetEncoding = null;

                    string PostData = "";
                    string ContentType = "application/x-www-form-urlencoded";

                    int custom_header_index = 0;

                    string[] siteIndexPostData = null;

                    // Option choice per page: for page 1 of a postback, a one-entry dictionary
                    // reuses entry 0 and otherwise entry 1 is used; page 1 without postback and
                    // with one entry gets no options (plain GET); in every other case the entry
                    // keyed by pageIndex is taken. blnPostRequest is only set by the "index" case
                    // of the switch below during page 0, so page 1 sees page 0's value.
                    if (indexPostData.Count > 0)
                    {
                        if ((pageIndex == 1) && blnPostRequest)
                        {
                            if (indexPostData.Count == 1) siteIndexPostData = RestorePipes(indexPostData[0]);
                            else if (indexPostData.Count > 1) siteIndexPostData = RestorePipes(indexPostData[pageIndex]);
                        }
                        else if ((pageIndex == 1) && indexPostData.Count == 1)
                        {
                            siteIndexPostData = null;
                        }
                        else
                        {
                            siteIndexPostData = RestorePipes(indexPostData[pageIndex]);
                        }
                    }

                    // Each page type reads its own slot of the site's encoder list. The switch is
                    // case-sensitive, hence both "Mdb" and "mdb"; "robots" always uses UTF-8, and
                    // only "index" records the postback and preload flags used later.
                    switch (type)
                    {
                        case "index":
                            targetEncoding = encoder.Encoder[0];
                            blnPostRequest = encoder.IsUrlIndexPostBack;
                            blnUseManualCredentials = encoder.IsUrlIndexPreload;
                            break;
                        case "detail":
                            targetEncoding = encoder.Encoder[1];
                            break;
                        case "subdetail":
                            targetEncoding = encoder.Encoder[2];
                            break;
                        case "Mdb":
                            targetEncoding = encoder.Encoder[1];
                            break;
                        case "mdb":
                            targetEncoding = encoder.Encoder[1];
                            break;
                        case "robots":
                            targetEncoding = Encoding.GetEncoding("utf-8");
                            break;
                    }

                    int retryCount = Grabber.ChannelSettings.Retry;
                    if (encoder.Retry != 0)
                        retryCount = encoder.Retry;

                    // The first page of a postback pair writes "p" as its progress marker; every
                    // other page writes the userAgent argument.
                    if (indexs.Length == 2 && pageIndex == 0 && encoder.IsUrlIndexPostBack)
                        Log.LogRaw(Log.Lvl.Verbose, "p");
                    else
                        Log.LogRaw(Log.Lvl.Verbose, userAgent);

                    bool redirect = false;
                    Uri redirectUri = null;
                    int attempts = 0;
                    // Base timeout in seconds, global unless the site sets a nonzero value; the
                    // client timeout becomes attempts times this value.
                    TimeSpan timeOut = TimeSpan.FromSeconds(Grabber.ChannelSettings.TimeOut);
                    if (encoder.TimeOut != 0)
                        timeOut = TimeSpan.FromSeconds(encoder.TimeOut);

                    // The loop runs again while the page is empty and tries remain, or whenever a
                    // redirect was recorded, because && binds tighter than || in the condition at
                    // the end.
                    do
                    {
                        attempts++;

                        // Cleared on every attempt so Error reflects only the last try.
                        error = false;
                        Dictionary<int, string> custom_headers = new Dictionary<int, string>();
                        // A fresh request and placeholder response per attempt; the real response
                        // is assigned before EnsureSuccessStatusCode runs, so the redirect branch
                        // of the catch can still read its headers.
                        HttpRequestMessage request = new HttpRequestMessage();
                        HttpResponseMessage response = new HttpResponseMessage();

                        // A redirect recorded on the previous attempt switches this attempt to the
                        // new location.
                        if (redirect)
                        {
                            uri = redirectUri;
                            strToWork = redirectUri.ToString();
                            redirect = false;
                        }

                        try
                        {
                            // Every request needs a method option: with no options the list
                            // becomes just "method=GET", and a list without any "method=" entry
                            // gets one appended. Array.Resize makes a copy, so the appended entry
                            // does not reach indexPostData.
                            if (siteIndexPostData == null)
                            {
                                siteIndexPostData = new string[] { "method=GET" };
                            }
                            else
                            {
                                bool methodFound = false;
                                foreach (string option in siteIndexPostData)
                                {
                                    if (option.Contains("method="))
                                        methodFound = true;
                                }
                                if (!methodFound)
                                {
                                    Array.Resize(ref siteIndexPostData, siteIndexPostData.Length + 1);
                                    siteIndexPostData[siteIndexPostData.Length - 1] = "method=GET";
                                }
                            }

                            // The stored client is replaced by a new handler and client when the
                            // options do not contain exactly "method=" plus the last method, the
                            // page type changed, this is a retry, or this is the second page.
                            // Example: last call GET for "index", now ["method=GET"], type
                            // "index", first attempt, page 0 keeps the old client with its headers
                            // and cookies.
                            if (siteGrabber.LastRequestMethod != null)
                            {
                                if (!siteIndexPostData.Contains("method=" + siteGrabber.LastRequestMethod) || siteGrabber.LastRequestTarget != type || attempts > 1 || pageIndex > 0)
                                {
                                    handler = new HttpClientHandler();
                                    client = new HttpClient(handler);
                                    siteGrabber.HttpClientHandler = handler;
                                    siteGrabber.HttpClient = client;
                                    // The flag makes the configuration block below run for the new
                                    // client; an HttpClientHandler cannot be reconfigured after
                                    // its first request.
                                    siteGrabber.FirstRequest = true;
                                }
                            }

                            // method starts from the previous request's method and is replaced by
                            // the "method=" option below.
                            string method = siteGrabber.LastRequestMethod;

                            foreach (string option in siteIndexPostData)
                            {
                                // Each option is "key=value"; splitting with RemoveEmptyEntries
                                // means an option with nothing after '=' has one piece and is
                                // ignored. optionValue removes "key=" wherever it appears.
                                string[] p_value = option.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                                string p_key = p_value[0].Trim();
                                string optionValue = option.Replace(p_key + "=", "");

                                if (p_value.Length > 1)
                                {
                                    switch (p_key)
                                    {
                                        case "method":
                                            // Taken verbatim and case-sensitively; the send switch
                                            // below knows only POST, SOAP, MULTIPART and GET.
                                            method = option.Replace("method=", "");
                                            break;

                                        case "contenttype":
                                            ContentType = option.Replace("contenttype=", "");
                                            break;

                                        // credentials=user,password,domain with ',' or ':' as
                                        // separators, e.g. "credentials=bob:pw:CORP" gives user
                                        // bob, password pw, domain CORP. Only the text between the
                                        // first and second '=' is read, and the values are applied
                                        // to the handler only on a first request.
                                        case "credentials":
                                            if (option.Split('=')[1] != "")
                                            {
                                                string[] creds = option.Split('=')[1].Split(new char[] { ',', ':' });
                                                for (int credIndex = 0; credIndex < creds.Length; credIndex++)
                                                {
                                                    if (credIndex == 0)
                                                    {
                                                        username = creds[credIndex];
                                                    }
                                                    if (credIndex == 1)
                                                    {
                                                        password = creds[credIndex];
                                                    }
                                                    if (credIndex == 2)
                                                    {
                                                        domain = creds[credIndex];
                                                    }
                                                }
                                                blnUseCustomCredentials = true;
                                            }
                                            break;

                                        // Header changes go to DefaultRequestHeaders of the
                                        // client, so they stay on a reused client for later
                                        // requests.
                                        case "accept":
                                            client.DefaultRequestHeaders.Accept.Clear();
                                            client.DefaultRequestHeaders.Add("Accept", optionValue);
                                            break;

                                        // With 100-continue in the option the remainder decides
                                        // the global Expect100Continue flag: "expect=100-continue"
                                        // and "expect=100-continue=true" give true,
                                        // "expect=100-continue=false" gives false. Any other value
                                        // is sent as a plain Expect header, replacing an existing
                                        // one.
                                        case "expect":
                                            bool exp = false;
                                            if (option.Contains("100-continue"))
                                            {
                                                string expect = option.Replace(" ", "").Replace("expect=", "").Trim().Replace("100-continue", "").Replace("=", "");
                                                if (expect == "true" || expect == "")
                                                    exp = true;
                                                if (expect == "false")
                                                    exp = false;

                                                ServicePointManager.Expect100Continue = exp;
                                            }
                                            else
                                            {
                                                if (client.DefaultRequestHeaders.Contains("Expect"))
                                                    client.DefaultRequestHeaders.Remove("Expect");
                                                client.DefaultRequestHeaders.Add("Expect", optionValue);
                                            }
                                            break;

                                        // Custom headers are numbered in the order met and applied
                                        // after this loop.
                                        case "customheader":
                                            custom_headers.Add(custom_header_index, optionValue);
                                            custom_header_index++;
                                            break;

                                        // postdata is used only when the method read so far is not
                                        // GET, so "method=" must come before "postdata=" in the
                                        // list; otherwise the previous request's method decides.
                                        // Text prepared from the first page in strPostBackData
                                        // replaces the option's own text.
                                        case "postdata":
                                            if (method != "GET")
                                            {
                                                if (strPostBackData == "")
                                                {
                                                    PostData = option.Replace("postdata=", "");
                                                }
                                                else
                                                {
                                                    PostData = strPostBackData.Replace("postdata=", "");
                                                }
                                            }
                                            break;

                                        // Only the literal "false" turns redirects off, and it
                                        // takes effect only when the handler is configured in the
                                        // first-request block.
                                        case "allowautoredirect":
                                            if (optionValue == "false")
                                                allowAutoRedirect = false;
                                            break;

                                        case "referer":
                                            if (client.DefaultRequestHeaders.Contains("Referer"))
                                                client.DefaultRequestHeaders.Remove("Referer");
                                            client.DefaultRequestHeaders.Add("Referer", option.Replace("referer=", ""));
                                            break;

                                        // Overrides the Host header sent with the request.
                                        case "host":
                                            client.DefaultRequestHeaders.Host = option.Replace("host=", "");
                                            break;

                                        default:
                                            break;
                                    }
                                }
                            }

                            // Each entry is "Name=value", e.g. "X-Api=abc" sets header X-Api to
                            // abc, replacing an earlier value. Empty values are skipped. The
                            // values true and false only matter for "keep-alive", where false asks
                            // to close the connection and true sets Connection: Keep-Alive; other
                            // headers with those values are not sent.
                            if (custom_headers.Count > 0)
                            {
                                foreach (KeyValuePair<int, string> pair in custom_headers)
                                {
                                    string key = pair.Value.Split(new string[] { "=" }, StringSplitOptions.None)[0].Trim();
                                    string value = "";
                                    value = pair.Value.Replace(key + "=", "").Trim();
                                    if (value != "")
                                    {
                                        bool bool_value = false;
                                        bool is_bool = false;
                                        if (value == "true" || value == "false")
                                        {
                                            is_bool = true;
                                        }
                                        if (value == "true")
                                        {
                                            bool_value = true;
                                        }
                                        else if (value == "false")
                                        {
                                            bool_value = false;
                                        }
                                        if (!is_bool)
                                        {
                                            if (client.DefaultRequestHeaders.Contains(key))
                                                client.DefaultRequestHeaders.Remove(key);
                                            client.DefaultRequestHeaders.Add(key, value);
                                        }
                                        else if (key.ToLower() == "keep-alive")
                                        {
                                            if (!bool_value)
                                            {
                                                client.DefaultRequestHeaders.ConnectionClose = true;
                                            }
                                            else
                                            {
                                                client.DefaultRequestHeaders.Connection.Clear();
                                                client.DefaultRequestHeaders.ConnectionClose = false;
                                                client.DefaultRequestHeaders.Connection.Add("Keep-Alive");
                                            }
                                        }
                                    }
                                }
                            }

                            // Handler and client settings are applied once per client, on its
                            // first request, since a handler cannot be changed once it has sent a
                            // request.
                            if (siteGrabber.FirstRequest)
                            {
                                // The channel jar, when it holds cookies, becomes the handler's
                                // container, so cookies from earlier pages and calls are sent.
                                if (siteGrabber.ChannelCookieJar.Count != 0)
                                    handler.CookieContainer = siteGrabber.ChannelCookieJar;

                                if (!allowAutoRedirect)
                                    handler.AllowAutoRedirect = false;

                                // without credentials use the DefaultCredentials from the NetworkCredentialCache
                                if (!blnUseCustomCredentials)
                                    handler.UseDefaultCredentials = true;
                                else if (domain == "")
                                    handler.Credentials = new NetworkCredential(username, password);
                                else
                                    handler.Credentials = new NetworkCredential(username, password, domain);

                                // Header added, not replaced, which is why this only runs on a
                                // fresh client; the custom agent from the settings is used when
                                // requested and present, otherwise a fixed default string.
                                if (userAgentCustom && Grabber.ChannelSettings.UserAgent != null)
                                    client.DefaultRequestHeaders.Add("User-Agent", Grabber.ChannelSettings.UserAgent);
                                else
                                    client.DefaultRequestHeaders.Add("User-Agent", "LorveTro+Plus");

                                // An empty setting leaves the handler's default TLS versions.
                                if (encoder.SecurityProtocol != "")
                                    SetSslProtocols(encoder.SecurityProtocol, handler);

                                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, sslErrors) => ValidateServerCertificate(message, certificate, chain, sslErrors);
                                // Timeout grows linearly with the attempt: with a 30 s base,
                                // attempt 1 waits 30 s, attempt 2 60 s, attempt 3 90 s. Every
                                // retry rebuilds the client, so this block always runs again with
                                // the new value.
                                client.Timeout = attempts * timeOut;

                                if (Grabber.ChannelSettings.Proxy.Valid)
                                {
                                    var proxy = new WebProxy();

                                    if (Grabber.ChannelSettings.Proxy.Proxy != "automatic")
                                    {
                                        if (Grabber.ChannelSettings.Proxy.Proxy.StartsWith("http"))
                                            proxy.Address = new Uri(Grabber.ChannelSettings.Proxy.Proxy);
                                        else
                                            proxy.Address = new Uri("https://" + Grabber.ChannelSettings.Proxy.Proxy);

                                        if (Grabber.ChannelSettings.Proxy.User != "" && Grabber.ChannelSettings.Proxy.Password != "")
                                        {
                                            proxy.Credentials = new NetworkCredential(Grabber.ChannelSettings.Proxy.User, Grabber.ChannelSettings.Proxy.Password);
                                        }
                                        handler.Proxy = proxy;
                                        handler.UseProxy = true;
                                    }
                                }

                                // A named compression enables that single decoder and advertises
                                // it in Accept-Encoding; an unrecognised name sets neither; no
                                // setting enables every decoder without advertising any.
                                if (encoder.Compression != null)
                                {
                                    if (encoder.Compression == "gzip" || encoder.Compression == "gz")
                                    {
                                        handler.AutomaticDecompression = DecompressionMethods.GZip;
                                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                                    }
                                    else if (encoder.Compression == "deflate")
                                    {
                                        handler.AutomaticDecompression = DecompressionMethods.Deflate;
                                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
                                    }
                                    else if (encoder.Compression == "br")
                                    {
                                        handler.AutomaticDecompression = DecompressionMethods.Brotli;
                                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));
                                    }
                                }
                                else
                                {
                                    handler.AutomaticDecompression = DecompressionMethods.All;
                                }
                            }

                            // Sends the request. For POST the charset is split out of ContentType:
                            // "application/x-www-form-urlencoded; charset=iso-8859-1" sends
                            // Latin-1 text with content type "application/x-www-form-urlencoded";
                            // without a charset UTF-8 is used.
                            switch (method)
                            {
                                case "POST":
                                    request.Method = HttpMethod.Post;
                                    request.RequestUri = uri;
                                    Encoding postEncoding = Encoding.UTF8;
                                    foreach (string part in ContentType.Split(';'))
                                    {
                                        if (!part.Contains("charset"))
                                            ContentType = part;
                                        else
                                            postEncoding = Encoding.GetEncoding(part.Replace("charset=", "").Trim());
                                    }
                                    request.Content = new StringContent(PostData, postEncoding, ContentType);
                                    response = await client.SendAsync(request);
                                    // Non-success status codes become HttpRequestException here,
                                    // carrying the status code into the catch below.
                                    response.EnsureSuccessStatusCode();
                                    break;

                                // SOAP posts PostData as an XML body. A value written as
                                // @"<Envelope/>" loses its trailing character and every @" pair,
                                // leaving <Envelope/>. LoadXml only validates the text; a parse
                                // error falls to the general catch and the attempt is retried.
                                case "SOAP":
                                    string strSoapReqField = "";
                                    XmlDocument sDoc = new XmlDocument();

                                    if (PostData.StartsWith("@"))
                                        strSoapReqField = PostData.Remove(PostData.Length - 1).Replace(@"@""", "");
                                    else
                                        strSoapReqField = PostData;

                                    sDoc.LoadXml(strSoapReqField);

                                    request.Method = HttpMethod.Post;
                                    request.RequestUri = uri;
                                    Encoding soapEncoding = Encoding.UTF8;
                                    foreach (string part in ContentType.Split(';'))
                                    {
                                        if (!part.Contains("charset"))
                                            ContentType = part;
                                    }
                                    // SOAP bodies are always sent as UTF-8; any charset in
                                    // ContentType is dropped.
                                    request.Content = new StringContent(strSoapReqField, soapEncoding, ContentType);
                                    response = await client.SendAsync(request);
                                    response.EnsureSuccessStatusCode();
                                    break;

                                // PostData "a=1|b=2" becomes two form fields a and b; each part
                                // needs an '=', only the text up to a second '=' is kept, and a
                                // repeated key makes Dictionary.Add throw, which lands in the
                                // general catch.
                                case "MULTIPART":
                                    var multipart = new MultipartFormDataContent();
                                    Dictionary<string, string> req = new Dictionary<string, string>();

                                    foreach (string kv in PostData.Split(new char[] { '|' }))
                                    {
                                        string key = kv.Split('=')[0].Trim();
                                        string value = kv.Split('=')[1].Trim();
                                        req.Add(key, value);
                                    }

                                    foreach (KeyValuePair<string, string> pair in req)
                                    {
                                        multipart.Add(new StringContent(pair.Value), pair.Key);
                                    }
                                    response = await client.PostAsync(uri, multipart);
                                    response.EnsureSuccessStatusCode();
                                    break;

                                // Plain GET; request.Method and RequestUri are set but the send
                                // goes through GetAsync with the URI.
                                case "GET":
                                    request.Method = HttpMethod.Get;
                                    request.RequestUri = uri;
                                    response = await client.GetAsync(uri);
                                    response.EnsureSuccessStatusCode();
                                    break;
                            }

                            // Cookies of the handler are merged into the channel jar after every
                            // success; when the copy is empty but the container still reports
                            // cookies, the container itself becomes the jar.
                            CopyCookies(handler.CookieContainer, out CookieCollection cookies);
                            if (cookies.Count == 0 && handler.CookieContainer.Count > 0)
                                siteGrabber.ChannelCookieJar = handler.CookieContainer;
                            else
                                siteGrabber.ChannelCookieJar.Add(cookies);

                            // Saves the cookies to hot_cookies.txt with the current URL in its
                            // header, on every successful response that carries any.
                            SaveHotCookies(cookies, strToWork);

                            Stream stream = await response.Content.ReadAsStreamAsync();

                            // Wraps the body in a decoder only when the response still lists a
                            // content encoding.
                            if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                            {
                                stream = new GZipStream(stream, CompressionMode.Decompress);
                            }
                            else if (response.Content.Headers.ContentEncoding.Contains("deflate"))
                            {
                                stream = new DeflateStream(stream, CompressionMode.Decompress);
                            }
                            else if (response.Content.Headers.ContentEncoding.Contains("br"))
                            {
                                stream = new BrotliStream(stream, CompressionMode.Decompress);
                            }

                            // The whole body is buffered so ReadContent can sniff the first bytes
                            // for an archive signature and rewind.
                            using (MemoryStream ms = new MemoryStream())
                            {
                                await stream.CopyToAsync(ms);
                                ms.Position = 0;
                                pageContent = ReadContent(ms, targetEncoding);

                                // After automatic redirects the final request URI differs from
                                // uri; it replaces UrlIndex[0] on the SiteGrabber, or becomes its
                                // only entry. The page already read is kept and no new request is
                                // made.
                                if (response.RequestMessage.RequestUri != uri)
                                {
                                    redirectUri = response.RequestMessage.RequestUri;
                                    if (siteGrabber.UrlIndex != null) siteGrabber.UrlIndex[0] = redirectUri.ToString();
                                    else siteGrabber.UrlIndex = new string[] { redirectUri.ToString() };
                                }

                                // Stored only after a successful response; the rebuild rule above
                                // compares against these on the next call.
                                siteGrabber.LastRequestMethod = method;
                                siteGrabber.LastRequestTarget = type;
                            }
                        }
                        catch (HttpRequestException hexception)
                        {
                            // robots failures are not errors: the exception text becomes the
                            // content, which is non-empty and ends the loop together with attempts
                            // set to the maximum.
                            bool IsError = false;
                            if (type == "robots")
                            {
                                pageContent = hexception.Message;
                                Log.LogLine(Log.Lvl.Warning, "no robots data found", true, Log.OutputType.ScreenOnly);
                                Log.LogLine(Log.Lvl.Warning, "skipped robots check", true, Log.OutputType.ScreenOnly);
                                attempts = retryCount;
                                IsError = true;
                            }

                            if (!IsError)
                            {
                                // No status code means the request never got an HTTP answer (DNS,
                                // connection or TLS failure); the content is cleared and retries
                                // stop.
                                if (!hexception.StatusCode.HasValue)
                                {
                                    Log.LogLine(Log.Lvl.Warning, "error downloading page: " + hexception.Message.Replace(", see inner exception.", "."), true, Log.OutputType.ScreenOnly);
                                    pageContent = "";
                                    attempts = retryCount;
                                }
                                else
                                {
                                    string status = "OK";
                                    int statusCode = (int)hexception.StatusCode.Value;
                                    // Example: 404 gives "client error", 503 "server error", 302
                                    // "redirect"; codes below 300 keep "OK" and match no case
                                    // below.
                                    if (statusCode >= 300 & statusCode < 400)
                                        status = "redirect";
                                    if (statusCode >= 400 & statusCode < 500)
                                        status = "client error";
                                    if (statusCode >= 500)
                                        status = "server error";

                                    switch (status)
                                    {
                                        case "redirect":
                                            // The Location header of the 3xx response is the next
                                            // target; for "index" pages it also replaces
                                            // UrlIndex[0]. redirect keeps the loop running
                                            // whatever the attempt count.
                                            redirectUri = response.Headers.Location;
                                            if (type == "index")
                                                siteGrabber.UrlIndex[0] = redirectUri.ToString();
                                            redirect = true;

                                            string currentMethod = "";
                                            int methodIndex = 0;
                                            // Finds the position of the method option and its
                                            // value, then rewrites it with GetRedirectMethod, e.g.
                                            // POST answered by 303 continues as GET.
                                            foreach (string option in siteIndexPostData)
                                            {
                                                string optionKey = option.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                                                string optionValue = option.Replace(optionKey + "=", "");
                                                if (optionKey == "method")
                                                {
                                                    currentMethod = optionValue;
                                                    break;
                                                }
                                                methodIndex++;
                                            }
                                            siteIndexPostData[methodIndex] = "method=" + GetRedirectMethod(response, currentMethod);

                                            // Cookies set by the redirecting response are merged
                                            // into the channel jar before following it.
                                            CopyCookies(handler.CookieContainer, out CookieCollection redirectCookies);
                                            siteGrabber.ChannelCookieJar.Add(redirectCookies);
                                            break;

                                        case "client error":
                                            // The error text becomes the page content, so the loop
                                            // ends with a non-empty result while error marks the
                                            // failure.
                                            pageContent = "The remote server returned a ProtocolError\n" + hexception.Message;
                                            // With a subpage stop string set, only the start
                                            // subpage logs the warning: stop string set, SubPage
                                            // "3", start value "1" gives no warning, since a
                                            // missing later subpage can mark the end of a list.
                                            if (siteGrabber.ScrubStrings.SubPageStopString == null || siteGrabber.ScrubStrings.SubPageStopString != null && siteGrabber.SubPage == siteGrabber.ScrubStrings.subPageStartValue)
                                            {
                                                Log.LogLine(Log.Lvl.Warning, "error downloading page: " + hexception.Message, true, Log.OutputType.ScreenOnly);
                                            }
                                            error = true;
                                            attempts = retryCount;
                                            break;

                                        case "server error":
                                            // Logged to file only; the content stays empty and
                                            // retries stop.
                                            Log.LogLine(Log.Lvl.Warning, "server error, code " + statusCode.ToString(), Log.OutputType.FileOnly);
                                            error = true;
                                            attempts = retryCount;
                                            break;
                                    }
                                }
                            }
                        }
                        catch (TaskCanceledException tcException) when (tcException.InnerException is TimeoutException)
                        {
                            Log.LogLine(Log.Lvl.Fatal, "error downloading page : TimeOut (" + (attempts * timeOut.TotalSeconds).ToString() + " sec)", true, Log.OutputType.ScreenOnly);
                            Log.LogLine(Log.Lvl.Fatal, "retry " + attempts + " of " + retryCount + " times", true, Log.OutputType.ScreenOnly);
                            error = true;
                        }
                        catch (TaskCanceledException tcException)
                        {
                            Log.LogLine(Log.Lvl.Fatal, "TaskCanceledException : " + tcException.Message, true, Log.OutputType.ScreenOnly);
                            error = true;
                        }
                        catch (Exception e)
                        {
                            Log.LogLine(Log.Lvl.Fatal, "error downloading page: " + e.Message, true, Log.OutputType.ScreenOnly);
                        }

                        // Cleared after the first attempt whether or not it succeeded, so a reused
                        // client skips the configuration block.
                        if (siteGrabber.FirstRequest)
                            siteGrabber.FirstRequest = false;

                        // Both are disposed each attempt, including the placeholder response when
                        // no request was sent.
                        response.Dispose();
                        request.Dispose();
                    }
                    while (pageContent == "" && attempts < retryCount || redirect);

                    // HTML entities in the raw page are decoded, e.g. "&amp;" becomes "&".
                    returnString = WebUtility.HtmlDecode(pageContent);
                }

                // Runs between the two pages: it prepares the second request from the first
                // response.
                if (pageIndex == 0 && indexs.Length == 2)
                {
                    // Cleared here so a skipped first page affects only the first pass of the
                    // loop.
                    skipFirstPage = false;
                    if (!blnPostRequest && !blnUseManualCredentials)
                    {
                        // Only a plain first page (neither postback nor preload) is kept for the
                        // result; "\n\r" separates the pieces.
                        firstPageContent += returnString + "\n\r";
                    }

                    // Optional pause between the two requests, taken from the site's index delay
                    // setting.
                    if (siteGrabber.ScrubStrings.IndexDelay != 0)
                        WG.Common.Utils.Wait(siteGrabber.ScrubStrings.IndexDelay);

                    bool urlIndexDebugFound = false;
                    // Pipes in the page are replaced by the "!??!" marker before ElementProcessor
                    // reads it; the postdata text gets them back below, and RestorePipes restores
                    // the other options before the second request.
                    pageContent = pageContent.Replace("|", "!??!");
                    ElementProcessor urlIndexVariableElement = new ElementProcessor(siteGrabber, false);
                    // ElementProcessor applies the site's global and variable rules to the first
                    // page; its ChannelToUpdate and UrlIndex values are read below.
                    urlIndexVariableElement.ApplyGlobalsAndVariables(pageContent, siteGrabber.ScrubStrings);

                    string currentDay;
                    // A Day beyond the list falls back to the first date, e.g. Day 5 with three
                    // dates uses UrlDate[0].
                    if (urlIndexVariableElement.ChannelToUpdate.Day < urlIndexVariableElement.ChannelToUpdate.UrlDate.Length)
                    {
                        currentDay = urlIndexVariableElement.ChannelToUpdate.UrlDate[urlIndexVariableElement.ChannelToUpdate.Day];
                    }
                    else
                    {
                        currentDay = urlIndexVariableElement.ChannelToUpdate.UrlDate[0];
                    }
                    //0=get 1= postback > replace string in postback
                    if (indexPostData.ContainsKey(1) && indexPostData[1] != null)
                    {
                        try
                        {
                            // The empty catch covers a missing or empty UrlIndex list, leaving
                            // debug output off.
                            if (siteGrabber.ScrubStrings.UrlIndex[0].Contains("debug")) urlIndexDebugFound = true;
                        }
                        catch { }

                        if (!urlIndexDebugFound)
                            foreach (string operation in siteGrabber.ScrubStrings.Operations.Values)
                            {
                                // Debug output is also enabled by any operation that starts with
                                // "url_index" and contains "(debug".
                                if (operation.StartsWith("url_index") && operation.Contains("(debug"))
                                {
                                    urlIndexDebugFound = true;
                                    break;
                                }
                            }

                        // Every option of the second request is expanded and written back into
                        // indexPostData[1], so the second pass, and any later call given the same
                        // dictionary, reads the expanded values.
                        for (int i = 0; i < indexPostData[1].Length; i++)
                        {
                            string option = indexPostData[1][i];
                            if (option.StartsWith("postdata"))
                            {
                                if (urlIndexDebugFound)
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, "POST_BACK function; url_index.header postdata:", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, option, true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, "expanded to :", true, Log.OutputType.ScreenOnly);
                                }

                                strPostBackData = option;
                                // 'urldate' and 'urldate_formatted' both receive the same
                                // currentDay string.
                                strPostBackData = strPostBackData.Replace("'urldate'", currentDay);
                                strPostBackData = strPostBackData.Replace("'urldate_formatted'", currentDay);
                                strPostBackData = strPostBackData.Replace("'channel'", siteGrabber.Channel.SiteId);
                                if (siteGrabber.ScrubStrings.SubPageList != null)
                                    strPostBackData = strPostBackData.Replace("'subpage'", siteGrabber.SubPage);
                                strPostBackData = strPostBackData.Replace("'index_variable_element'", siteGrabber.VariableElement);
                                // Every public property of ExtraStringInfo is read from
                                // siteGrabber.Globals and fills a matching placeholder, e.g. a
                                // property Foo with value x replaces 'global_Foo' with x.
                                foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                                {
                                    strPostBackData = strPostBackData.Replace("'global_" + propertyInfo.Name + "'", propertyInfo.GetValue(siteGrabber.Globals, null).ToString());
                                }

                                // The user and password placeholders are only replaced when the
                                // text names them.
                                if (strPostBackData.Contains("'config_credentials"))
                                    strPostBackData = strPostBackData.Replace("'config_credentials_user'", siteGrabber.Credentials_User)
                                                                     .Replace("'config_credentials_password'", siteGrabber.Credentials_Password);

                                if (urlIndexDebugFound)
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, strPostBackData, true, Log.OutputType.ScreenOnly);
                                }
                                // Pipes come back only after the debug print, so the logged text
                                // still shows the marker.
                                strPostBackData = strPostBackData.Replace("!??!", "|");
                                option = strPostBackData;
                            }
                            else
                            {
                                // Non-postdata options only get the variable element and global
                                // placeholders; dates, channel and subpage are not substituted
                                // here.
                                string originalOption = option;

                                option = option.Replace("'index_variable_element'", siteGrabber.VariableElement);
                                foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                                {
                                    option = option.Replace("'global_" + propertyInfo.Name + "'", propertyInfo.GetValue(siteGrabber.Globals, null).ToString());
                                }

                                if (urlIndexDebugFound && (originalOption != option))
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, "POST_BACK function; url_index.header :", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, originalOption, true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, "expanded to :", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, option, true, Log.OutputType.ScreenOnly);
                                }
                            }
                            indexPostData[1][i] = option;
                        }
                    }

                    //found url_index in doc
                    string[] urlIndexParts = urlIndexVariableElement.UrlIndex.Split('|');
                    string urlidxwrk = urlIndexParts[urlIndexParts.Length - 1];
                    if (indexs[pageIndex + 1] != urlidxwrk)
                    {
                        indexs[pageIndex + 1] = urlidxwrk;
                        if (urlIndexDebugFound)
                        {
                            Log.LogLine(Log.Lvl.FatalQuiet, "url_index modified :", true, Log.OutputType.ScreenOnly);
                            Log.LogLine(Log.Lvl.FatalQuiet, urlidxwrk, true, Log.OutputType.ScreenOnly);
                        }
                    }
                }
            }
            // Result is the last page, then "\n\r", then the kept first page; with nothing kept
            // only the last page is returned.
            if (firstPageContent != "") return (returnString + "\n\r" + firstPageContent);
            else return (returnString);
        }

		/// <summary>
		/// Returns the text of a buffered body, unpacking it first when it is an archive. The first
		/// six bytes are sniffed: a 7z signature goes through SharpCompress, a "PK" signature
		/// through ZipArchive, and anything else is read as text. From an archive only the first
		/// file entry is read; an archive with no file entry yields an empty string.
		/// </summary>
		private string ReadContent(MemoryStream ms, Encoding encoding)
		{
            ms.Position = 0;
            // Check if the file is a ZIP archive
            var buffer = new byte[6]; // 7z requires at least 6 bytes for signature
            var bytesRead = ms.Read(buffer, 0, buffer.Length);
            // Rewound so every branch below starts reading from the first byte.
            ms.Position = 0; // Reset position again for processing
            
            bool isSevenZip = bytesRead >= 6 &&
                            buffer[0] == 0x37 && buffer[1] == 0x7A && buffer[2] == 0xBC && buffer[3] == 0xAF &&
                            buffer[4] == 0x27 && buffer[5] == 0x1C;
                            
            if (!isSevenZip && bytesRead >= 2 &&
                          buffer[0] == 0x50 && buffer[1] == 0x4B) // "PK" signature for ZIP archive
            {
                // leaveOpen true keeps the memory stream usable by the caller's using block after
                // the archive is disposed.
                using var archive = new ZipArchive(ms, ZipArchiveMode.Read, true);
                // Directory entries have an empty Name, so this picks the first real file in
                // archive order.
                var entry = archive.Entries.FirstOrDefault(a => !string.IsNullOrEmpty(a.Name));

                if (entry != null)
                {
                    using var entryStream = entry.Open();
                    using var entryReader = new StreamReader(entryStream, encoding);
                    return entryReader.ReadToEnd();
                }
                return string.Empty;
            }
            else if (isSevenZip)
            {
                using var archive = ArchiveFactory.Open(ms);
                // SharpCompress detects the archive type itself; the first entry that is not a
                // directory is read with the target encoding.
                var entry = archive.Entries.FirstOrDefault(e => !e.IsDirectory);
                
                if (entry != null)
                {
                    using var entryStream = entry.OpenEntryStream();
                    using var entryReader = new StreamReader(entryStream, encoding);
                    return entryReader.ReadToEnd();
                }
                return string.Empty;
            }
            else
            {
                // Not a zip, read directly from the memory stream
                ms.Position = 0;
                // StreamReader looks for a byte-order mark by default, so a BOM in the body takes
                // precedence over the encoding passed in.
                using var reader = new StreamReader(ms, encoding);
                return reader.ReadToEnd();
            }
		}

        /// <summary>
        /// Follows the same sequence of steps as DownloadPagesAsync with the same arguments and
        /// effects on the SiteGrabber: option choice per page, client reuse or rebuild, one-time
        /// configuration, send by method, cookie merge, ReadContent decoding, and the placeholder
        /// expansion between the two pages.
        /// </summary>
        public async Task<string> DownloadPageAsync(string[] indexs, string type, SiteIniConfig encoder, Dictionary<int, string[]> indexPostData, string userAgent, bool userAgentCustom)
        {
            string pageContent = "";
            string strToWork;
            bool blnPostRequest = false;
            string strPostBackData = "";
            bool blnUseManualCredentials = false;
            string returnString = "";
            string firstPageContent = "";
            bool allowAutoRedirect = true;
            HttpClient client = siteGrabber.HttpClient;
            HttpClientHandler handler = siteGrabber.HttpClientHandler;
            bool skipFirstPage = false;

            // Remembers the first URL of a two-URL postback; the same first URL in a later call
            // skips straight to the second request.
            if (indexs.Length == 2 && encoder.IsUrlIndexPostBack)
            {
                if (siteGrabber.FirstPostBackUrl == "")
                {
                    siteGrabber.FirstPostBackUrl = indexs[0];
                }
                else if (siteGrabber.FirstPostBackUrl == indexs[0])
                {
                    skipFirstPage = true;
                }
            }

            for (int pageIndex = 0; pageIndex < indexs.Length; pageIndex++)
            {
                if (!skipFirstPage)
                {
                    strToWork = indexs[pageIndex];
                    Uri uri = new Uri(strToWork);

                    bool blnUseCustomCredentials = false;
                    string username = "";
                    string password = "";
                    string domain = "";
                    Encoding targetEncoding = null;

                    string PostData = "";
                    string ContentType = "application/x-www-form-urlencoded";

                    int custom_header_index = 0;

                    string[] siteIndexPostData = null;

                    // Page 1 of a postback reads entry 0 when the dictionary has one entry and
                    // entry 1 otherwise; page 1 without postback and one entry sends a plain GET.
                    if (indexPostData.Count > 0)
                    {
                        if ((pageIndex == 1) && blnPostRequest)
                        {
                            if (indexPostData.Count == 1) siteIndexPostData = RestorePipes(indexPostData[0]);
                            else if (indexPostData.Count > 1) siteIndexPostData = RestorePipes(indexPostData[pageIndex]);
                        }
                        else if ((pageIndex == 1) && indexPostData.Count == 1)
                        {
                            siteIndexPostData = null;
                        }
                        else
                        {
                            siteIndexPostData = RestorePipes(indexPostData[pageIndex]);
                        }
                    }

                    // Encoding slot per page type; "index" also sets the postback and preload
                    // flags consulted on page 1 and in the first-page step.
                    switch (type)
                    {
                        case "index":
                            targetEncoding = encoder.Encoder[0];
                            blnPostRequest = encoder.IsUrlIndexPostBack;
                            blnUseManualCredentials = encoder.IsUrlIndexPreload;
                            break;
                        case "detail":
                            targetEncoding = encoder.Encoder[1];
                            break;
                        case "subdetail":
                            targetEncoding = encoder.Encoder[2];
                            break;
                        case "Mdb":
                            targetEncoding = encoder.Encoder[1];
                            break;
                        case "mdb":
                            targetEncoding = encoder.Encoder[1];
                            break;
                        case "robots":
                            targetEncoding = Encoding.GetEncoding("utf-8");
                            break;
                    }

                    int retryCount = Grabber.ChannelSettings.Retry;
                    if (encoder.Retry != 0)
                        retryCount = encoder.Retry;

                    if (indexs.Length == 2 && pageIndex == 0 && encoder.IsUrlIndexPostBack)
                        Log.LogRaw(Log.Lvl.Verbose, "p");
                    else
                        Log.LogRaw(Log.Lvl.Verbose, userAgent);

                    bool redirect = false;
                    Uri redirectUri = null;
                    int attempts = 0;
                    TimeSpan timeOut = TimeSpan.FromSeconds(Grabber.ChannelSettings.TimeOut);
                    if (encoder.TimeOut != 0)
                        timeOut = TimeSpan.FromSeconds(encoder.TimeOut);

                    // Retries while the content is empty and tries remain, and always repeats
                    // after a recorded redirect.
                    do
                    {
                        attempts++;

                        error = false;
                        Dictionary<int, string> custom_headers = new Dictionary<int, string>();
                        HttpRequestMessage request = new HttpRequestMessage();
                        HttpResponseMessage response = new HttpResponseMessage();

                        if (redirect)
                        {
                            uri = redirectUri;
                            strToWork = redirectUri.ToString();
                            redirect = false;
                        }

                        try
                        {
                            // Guarantees a method option, defaulting to GET, before the options
                            // are read.
                            if (siteIndexPostData == null)
                            {
                                siteIndexPostData = new string[] { "method=GET" };
                            }
                            else
                            {
                                bool methodFound = false;
                                foreach (string option in siteIndexPostData)
                                {
                                    if (option.Contains("method="))
                                        methodFound = true;
                                }
                                if (!methodFound)
                                {
                                    Array.Resize(ref siteIndexPostData, siteIndexPostData.Length + 1);
                                    siteIndexPostData[siteIndexPostData.Length - 1] = "method=GET";
                                }
                            }

                            // A new handler and client are built for retries, second pages, a
                            // change of page type or a method that differs from the last
                            // request's.
                            if (siteGrabber.LastRequestMethod != null)
                            {
                                if (!siteIndexPostData.Contains("method=" + siteGrabber.LastRequestMethod) || siteGrabber.LastRequestTarget != type || attempts > 1 || pageIndex > 0)
                                {
                                    handler = new HttpClientHandler();
                                    client = new HttpClient(handler);
                                    siteGrabber.HttpClientHandler = handler;
                                    siteGrabber.HttpClient = client;
                                    siteGrabber.FirstRequest = true;
                                }
                            }

                            string method = siteGrabber.LastRequestMethod;

                            // Options are applied in list order, so a method option must precede
                            // postdata for the POST body to be picked up.
                            foreach (string option in siteIndexPostData)
                            {
                                string[] p_value = option.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                                string p_key = p_value[0].Trim();
                                string optionValue = option.Replace(p_key + "=", "");

                                if (p_value.Length > 1)
                                {
                                    switch (p_key)
                                    {
                                        case "method":
                                            method = option.Replace("method=", "");
                                            break;

                                        case "contenttype":
                                            ContentType = option.Replace("contenttype=", "");
                                            break;

                                        case "credentials":
                                            if (option.Split('=')[1] != "")
                                            {
                                                string[] creds = option.Split('=')[1].Split(new char[] { ',', ':' });
                                                for (int credIndex = 0; credIndex < creds.Length; credIndex++)
                                                {
                                                    if (credIndex == 0)
                                                    {
                                                        username = creds[credIndex];
                                                    }
                                                    if (credIndex == 1)
                                                    {
                                                        password = creds[credIndex];
                                                    }
                                                    if (credIndex == 2)
                                                    {
                                                        domain = creds[credIndex];
                                                    }
                                                }
                                                blnUseCustomCredentials = true;
                                            }
                                            break;

                                        case "accept":
                                            client.DefaultRequestHeaders.Accept.Clear();
                                            client.DefaultRequestHeaders.Add("Accept", optionValue);
                                            break;

                                        case "expect":
                                            bool exp = false;
                                            if (option.Contains("100-continue"))
                                            {
                                                string expect = option.Replace(" ", "").Replace("expect=", "").Trim().Replace("100-continue", "").Replace("=", "");
                                                if (expect == "true" || expect == "")
                                                    exp = true;
                                                if (expect == "false")
                                                    exp = false;

                                                ServicePointManager.Expect100Continue = exp;
                                            }
                                            else
                                            {
                                                if (client.DefaultRequestHeaders.Contains("Expect"))
                                                    client.DefaultRequestHeaders.Remove("Expect");
                                                client.DefaultRequestHeaders.Add("Expect", optionValue);
                                            }
                                            break;

                                        case "customheader":
                                            custom_headers.Add(custom_header_index, optionValue);
                                            custom_header_index++;
                                            break;

                                        case "postdata":
                                            if (method != "GET")
                                            {
                                                if (strPostBackData == "")
                                                {
                                                    PostData = option.Replace("postdata=", "");
                                                }
                                                else
                                                {
                                                    PostData = strPostBackData.Replace("postdata=", "");
                                                }
                                            }
                                            break;

                                        case "allowautoredirect":
                                            if (optionValue == "false")
                                                allowAutoRedirect = false;
                                            break;

                                        case "referer":
                                            if (client.DefaultRequestHeaders.Contains("Referer"))
                                                client.DefaultRequestHeaders.Remove("Referer");
                                            client.DefaultRequestHeaders.Add("Referer", option.Replace("referer=", ""));
                                            break;

                                        case "host":
                                            client.DefaultRequestHeaders.Host = option.Replace("host=", "");
                                            break;

                                        default:
                                            break;
                                    }
                                }
                            }

                            // Applies the collected custom headers; "keep-alive" with true or
                            // false toggles the Connection header instead of adding one.
                            if (custom_headers.Count > 0)
                            {
                                foreach (KeyValuePair<int, string> pair in custom_headers)
                                {
                                    string key = pair.Value.Split(new string[] { "=" }, StringSplitOptions.None)[0].Trim();
                                    string value = "";
                                    value = pair.Value.Replace(key + "=", "").Trim();
                                    if (value != "")
                                    {
                                        bool bool_value = false;
                                        bool is_bool = false;
                                        if (value == "true" || value == "false")
                                        {
                                            is_bool = true;
                                        }
                                        if (value == "true")
                                        {
                                            bool_value = true;
                                        }
                                        else if (value == "false")
                                        {
                                            bool_value = false;
                                        }
                                        if (!is_bool)
                                        {
                                            if (client.DefaultRequestHeaders.Contains(key))
                                                client.DefaultRequestHeaders.Remove(key);
                                            client.DefaultRequestHeaders.Add(key, value);
                                        }
                                        else if (key.ToLower() == "keep-alive")
                                        {
                                            if (!bool_value)
                                            {
                                                client.DefaultRequestHeaders.ConnectionClose = true;
                                            }
                                            else
                                            {
                                                client.DefaultRequestHeaders.Connection.Clear();
                                                client.DefaultRequestHeaders.ConnectionClose = false;
                                                client.DefaultRequestHeaders.Connection.Add("Keep-Alive");
                                            }
                                        }
                                    }
                                }
                            }

                            // One-time configuration of a fresh client: cookies, redirects,
                            // credentials, User-Agent, TLS versions, certificate check, timeout,
                            // proxy and decompression.
                            if (siteGrabber.FirstRequest)
                            {
                                if (siteGrabber.ChannelCookieJar.Count != 0)
                                    handler.CookieContainer = siteGrabber.ChannelCookieJar;

                                if (!allowAutoRedirect)
                                    handler.AllowAutoRedirect = false;

                                // without credentials use the DefaultCredentials from the NetworkCredentialCache
                                if (!blnUseCustomCredentials)
                                    handler.UseDefaultCredentials = true;
                                else if (domain == "")
                                    handler.Credentials = new NetworkCredential(username, password);
                                else
                                    handler.Credentials = new NetworkCredential(username, password, domain);

                                if (userAgentCustom && Grabber.ChannelSettings.UserAgent != null)
                                    client.DefaultRequestHeaders.Add("User-Agent", Grabber.ChannelSettings.UserAgent);
                                else
                                    client.DefaultRequestHeaders.Add("User-Agent", "LorveTro+Plus");

                                if (encoder.SecurityProtocol != "")
                                    SetSslProtocols(encoder.SecurityProtocol, handler);

                                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, sslErrors) => ValidateServerCertificate(message, certificate, chain, sslErrors);
                                // Timeout is attempts times the base, e.g. 20 s, 40 s, 60 s over
                                // three tries.
                                client.Timeout = attempts * timeOut;

                                if (Grabber.ChannelSettings.Proxy.Valid)
                                {
                                    var proxy = new WebProxy();

                                    if (Grabber.ChannelSettings.Proxy.Proxy != "automatic")
                                    {
                                        if (Grabber.ChannelSettings.Proxy.Proxy.StartsWith("http"))
                                            proxy.Address = new Uri(Grabber.ChannelSettings.Proxy.Proxy);
                                        else
                                            proxy.Address = new Uri("https://" + Grabber.ChannelSettings.Proxy.Proxy);

                                        if (Grabber.ChannelSettings.Proxy.User != "" && Grabber.ChannelSettings.Proxy.Password != "")
                                        {
                                            proxy.Credentials = new NetworkCredential(Grabber.ChannelSettings.Proxy.User, Grabber.ChannelSettings.Proxy.Password);
                                        }
                                        handler.Proxy = proxy;
                                        handler.UseProxy = true;
                                    }
                                }

                                if (encoder.Compression != null)
                                {
                                    if (encoder.Compression == "gzip" || encoder.Compression == "gz")
                                    {
                                        handler.AutomaticDecompression = DecompressionMethods.GZip;
                                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                                    }
                                    else if (encoder.Compression == "deflate")
                                    {
                                        handler.AutomaticDecompression = DecompressionMethods.Deflate;
                                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
                                    }
                                    else if (encoder.Compression == "br")
                                    {
                                        handler.AutomaticDecompression = DecompressionMethods.Brotli;
                                        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));
                                    }
                                }
                                else
                                {
                                    handler.AutomaticDecompression = DecompressionMethods.All;
                                }
                            }

                            // Dispatch on the method text; an unlisted method sends nothing,
                            // leaving the placeholder response.
                            switch (method)
                            {
                                case "POST":
                                    request.Method = HttpMethod.Post;
                                    request.RequestUri = uri;
                                    Encoding postEncoding = Encoding.UTF8;
                                    foreach (string part in ContentType.Split(';'))
                                    {
                                        if (!part.Contains("charset"))
                                            ContentType = part;
                                        else
                                            postEncoding = Encoding.GetEncoding(part.Replace("charset=", "").Trim());
                                    }
                                    request.Content = new StringContent(PostData, postEncoding, ContentType);
                                    response = await client.SendAsync(request);
                                    response.EnsureSuccessStatusCode();
                                    break;

                                case "SOAP":
                                    string strSoapReqField = "";
                                    XmlDocument sDoc = new XmlDocument();

                                    if (PostData.StartsWith("@"))
                                        strSoapReqField = PostData.Remove(PostData.Length - 1).Replace(@"@""", "");
                                    else
                                        strSoapReqField = PostData;

                                    sDoc.LoadXml(strSoapReqField);

                                    request.Method = HttpMethod.Post;
                                    request.RequestUri = uri;
                                    Encoding soapEncoding = Encoding.UTF8;
                                    foreach (string part in ContentType.Split(';'))
                                    {
                                        if (!part.Contains("charset"))
                                            ContentType = part;
                                    }
                                    request.Content = new StringContent(strSoapReqField, soapEncoding, ContentType);
                                    response = await client.SendAsync(request);
                                    response.EnsureSuccessStatusCode();
                                    break;

                                case "MULTIPART":
                                    var multipart = new MultipartFormDataContent();
                                    Dictionary<string, string> req = new Dictionary<string, string>();

                                    foreach (string kv in PostData.Split(new char[] { '|' }))
                                    {
                                        string key = kv.Split('=')[0].Trim();
                                        string value = kv.Split('=')[1].Trim();
                                        req.Add(key, value);
                                    }

                                    foreach (KeyValuePair<string, string> pair in req)
                                    {
                                        multipart.Add(new StringContent(pair.Value), pair.Key);
                                    }
                                    response = await client.PostAsync(uri, multipart);
                                    response.EnsureSuccessStatusCode();
                                    break;

                                case "GET":
                                    request.Method = HttpMethod.Get;
                                    request.RequestUri = uri;
                                    response = await client.GetAsync(uri);
                                    response.EnsureSuccessStatusCode();
                                    break;
                            }

                            // Merges the handler's cookies into the channel jar and saves them to
                            // hot_cookies.txt.
                            CopyCookies(handler.CookieContainer, out CookieCollection cookies);
                            if (cookies.Count == 0 && handler.CookieContainer.Count > 0)
                                siteGrabber.ChannelCookieJar = handler.CookieContainer;
                            else
                                siteGrabber.ChannelCookieJar.Add(cookies);

                            SaveHotCookies(cookies, strToWork);

                            Stream stream = await response.Content.ReadAsStreamAsync();

                            if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                            {
                                stream = new GZipStream(stream, CompressionMode.Decompress);
                            }
                            else if (response.Content.Headers.ContentEncoding.Contains("deflate"))
                            {
                                stream = new DeflateStream(stream, CompressionMode.Decompress);
                            }
                            else if (response.Content.Headers.ContentEncoding.Contains("br"))
                            {
                                stream = new BrotliStream(stream, CompressionMode.Decompress);
                            }

                            // The buffered body goes through ReadContent so zip and 7z payloads
                            // are unpacked before decoding.
                            using (MemoryStream ms = new MemoryStream())
                            {
                                await stream.CopyToAsync(ms);
                                ms.Position = 0;
                                pageContent = ReadContent(ms, targetEncoding);

                                if (response.RequestMessage.RequestUri != uri)
                                {
                                    redirectUri = response.RequestMessage.RequestUri;
                                    if (siteGrabber.UrlIndex != null) siteGrabber.UrlIndex[0] = redirectUri.ToString();
                                    else siteGrabber.UrlIndex = new string[] { redirectUri.ToString() };
                                }

                                siteGrabber.LastRequestMethod = method;
                                siteGrabber.LastRequestTarget = type;
                            }
                        }
                        catch (HttpRequestException hexception)
                        {
                            bool IsError = false;
                            if (type == "robots")
                            {
                                pageContent = hexception.Message;
                                Log.LogLine(Log.Lvl.Warning, "no robots data found", true, Log.OutputType.ScreenOnly);
                                Log.LogLine(Log.Lvl.Warning, "skipped robots check", true, Log.OutputType.ScreenOnly);
                                attempts = retryCount;
                                IsError = true;
                            }

                            if (!IsError)
                            {
                                if (!hexception.StatusCode.HasValue)
                                {
                                    Log.LogLine(Log.Lvl.Warning, "error downloading page: " + hexception.Message.Replace(", see inner exception.", "."), true, Log.OutputType.ScreenOnly);
                                    pageContent = "";
                                    attempts = retryCount;
                                }
                                else
                                {
                                    string status = "OK";
                                    int statusCode = (int)hexception.StatusCode.Value;
                                    if (statusCode >= 300 & statusCode < 400)
                                        status = "redirect";
                                    if (statusCode >= 400 & statusCode < 500)
                                        status = "client error";
                                    if (statusCode >= 500)
                                        status = "server error";

                                    switch (status)
                                    {
                                        case "redirect":
                                            redirectUri = response.Headers.Location;
                                            if (type == "index")
                                                siteGrabber.UrlIndex[0] = redirectUri.ToString();
                                            redirect = true;

                                            string currentMethod = "";
                                            int methodIndex = 0;
                                            foreach (string option in siteIndexPostData)
                                            {
                                                string optionKey = option.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                                                string optionValue = option.Replace(optionKey + "=", "");
                                                if (optionKey == "method")
                                                {
                                                    currentMethod = optionValue;
                                                    break;
                                                }
                                                methodIndex++;
                                            }
                                            siteIndexPostData[methodIndex] = "method=" + GetRedirectMethod(response, currentMethod);

                                            CopyCookies(handler.CookieContainer, out CookieCollection redirectCookies);
                                            siteGrabber.ChannelCookieJar.Add(redirectCookies);
                                            break;

                                        case "client error":
                                            pageContent = "The remote server returned a ProtocolError\n" + hexception.Message;
                                            if (siteGrabber.ScrubStrings.SubPageStopString == null || siteGrabber.ScrubStrings.SubPageStopString != null && siteGrabber.SubPage == siteGrabber.ScrubStrings.subPageStartValue)
                                            {
                                                Log.LogLine(Log.Lvl.Warning, "error downloading page: " + hexception.Message, true, Log.OutputType.ScreenOnly);
                                            }
                                            error = true;
                                            attempts = retryCount;
                                            break;

                                        case "server error":
                                            Log.LogLine(Log.Lvl.Warning, "server error, code " + statusCode.ToString(), Log.OutputType.FileOnly);
                                            error = true;
                                            attempts = retryCount;
                                            break;
                                    }
                                }
                            }
                        }
                        catch (TaskCanceledException tcException) when (tcException.InnerException is TimeoutException)
                        {
                            Log.LogLine(Log.Lvl.Fatal, "error downloading page : TimeOut (" + (attempts * timeOut.TotalSeconds).ToString() + " sec)", true, Log.OutputType.ScreenOnly);
                            Log.LogLine(Log.Lvl.Fatal, "retry " + attempts + " of " + retryCount + " times", true, Log.OutputType.ScreenOnly);
                            error = true;
                        }
                        catch (TaskCanceledException tcException)
                        {
                            Log.LogLine(Log.Lvl.Fatal, "TaskCanceledException : " + tcException.Message, true, Log.OutputType.ScreenOnly);
                            error = true;
                        }
                        catch (Exception e)
                        {
                            Log.LogLine(Log.Lvl.Fatal, "error downloading page: " + e.Message, true, Log.OutputType.ScreenOnly);
                        }

                        // The configuration block runs only on a client's first attempt.
                        if (siteGrabber.FirstRequest)
                            siteGrabber.FirstRequest = false;

                        response.Dispose();
                        request.Dispose();
                    }
                    while (pageContent == "" && attempts < retryCount || redirect);

                    // Entity-decoded page text becomes the candidate result.
                    returnString = WebUtility.HtmlDecode(pageContent);
                }

                // Prepares the second request from the first page: kept content, delay,
                // ElementProcessor run, placeholder expansion and URL replacement.
                if (pageIndex == 0 && indexs.Length == 2)
                {
                    skipFirstPage = false;
                    if (!blnPostRequest && !blnUseManualCredentials)
                    {
                        firstPageContent += returnString + "\n\r";
                    }

                    if (siteGrabber.ScrubStrings.IndexDelay != 0)
                        WG.Common.Utils.Wait(siteGrabber.ScrubStrings.IndexDelay);

                    bool urlIndexDebugFound = false;
                    pageContent = pageContent.Replace("|", "!??!");
                    ElementProcessor urlIndexVariableElement = new ElementProcessor(siteGrabber, false);
                    urlIndexVariableElement.ApplyGlobalsAndVariables(pageContent, siteGrabber.ScrubStrings);

                    string currentDay;
                    if (urlIndexVariableElement.ChannelToUpdate.Day < urlIndexVariableElement.ChannelToUpdate.UrlDate.Length)
                    {
                        currentDay = urlIndexVariableElement.ChannelToUpdate.UrlDate[urlIndexVariableElement.ChannelToUpdate.Day];
                    }
                    else
                    {
                        currentDay = urlIndexVariableElement.ChannelToUpdate.UrlDate[0];
                    }
                    //0=get 1= postback > replace string in postback
                    if (indexPostData.ContainsKey(1) && indexPostData[1] != null)
                    {
                        try
                        {
                            if (siteGrabber.ScrubStrings.UrlIndex[0].Contains("debug")) urlIndexDebugFound = true;
                        }
                        catch { }

                        if (!urlIndexDebugFound)
                            foreach (string operation in siteGrabber.ScrubStrings.Operations.Values)
                            {
                                if (operation.StartsWith("url_index") && operation.Contains("(debug"))
                                {
                                    urlIndexDebugFound = true;
                                    break;
                                }
                            }

                        // Expanded options are written back into indexPostData[1] for the second
                        // pass.
                        for (int i = 0; i < indexPostData[1].Length; i++)
                        {
                            string option = indexPostData[1][i];
                            if (option.StartsWith("postdata"))
                            {
                                if (urlIndexDebugFound)
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, "POST_BACK function; url_index.header postdata:", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, option, true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, "expanded to :", true, Log.OutputType.ScreenOnly);
                                }

                                strPostBackData = option;
                                strPostBackData = strPostBackData.Replace("'urldate'", currentDay);
                                strPostBackData = strPostBackData.Replace("'urldate_formatted'", currentDay);
                                strPostBackData = strPostBackData.Replace("'channel'", siteGrabber.Channel.SiteId);
                                if (siteGrabber.ScrubStrings.SubPageList != null)
                                    strPostBackData = strPostBackData.Replace("'subpage'", siteGrabber.SubPage);
                                strPostBackData = strPostBackData.Replace("'index_variable_element'", siteGrabber.VariableElement);
                                foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                                {
                                    strPostBackData = strPostBackData.Replace("'global_" + propertyInfo.Name + "'", propertyInfo.GetValue(siteGrabber.Globals, null).ToString());
                                }

                                if (strPostBackData.Contains("'config_credentials"))
                                    strPostBackData = strPostBackData.Replace("'config_credentials_user'", siteGrabber.Credentials_User)
                                                                     .Replace("'config_credentials_password'", siteGrabber.Credentials_Password);

                                if (urlIndexDebugFound)
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, strPostBackData, true, Log.OutputType.ScreenOnly);
                                }
                                strPostBackData = strPostBackData.Replace("!??!", "|");
                                option = strPostBackData;
                            }
                            else
                            {
                                string originalOption = option;

                                option = option.Replace("'index_variable_element'", siteGrabber.VariableElement);
                                foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                                {
                                    option = option.Replace("'global_" + propertyInfo.Name + "'", propertyInfo.GetValue(siteGrabber.Globals, null).ToString());
                                }

                                if (urlIndexDebugFound && (originalOption != option))
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, "POST_BACK function; url_index.header :", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, originalOption, true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, "expanded to :", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, option, true, Log.OutputType.ScreenOnly);
                                }
                            }
                            indexPostData[1][i] = option;
                        }
                    }

                    //found url_index in doc
                    string[] urlIndexParts = urlIndexVariableElement.UrlIndex.Split('|');
                    // The last '|' piece of the processed UrlIndex replaces the second URL when it
                    // differs.
                    string urlidxwrk = urlIndexParts[urlIndexParts.Length - 1];
                    if (indexs[pageIndex + 1] != urlidxwrk)
                    {
                        indexs[pageIndex + 1] = urlidxwrk;
                        if (urlIndexDebugFound)
                        {
                            Log.LogLine(Log.Lvl.FatalQuiet, "url_index modified :", true, Log.OutputType.ScreenOnly);
                            Log.LogLine(Log.Lvl.FatalQuiet, urlidxwrk, true, Log.OutputType.ScreenOnly);
                        }
                    }
                }
            }
            if (firstPageContent != "") return (returnString + "\n\r" + firstPageContent);
            else return (returnString);
        }

        /// <summary>
        /// Chooses the method to use after a 3xx answer: 302 and 303 switch to GET, any other code
        /// keeps the current method.
        /// </summary>
        private static string GetRedirectMethod(HttpResponseMessage response, string currentMethod)
        {
            var sc = response.StatusCode;

            // 302 and 303 continue with GET
            if (sc == HttpStatusCode.SeeOther || sc == HttpStatusCode.Found)
                return "GET";

            // 307 preserves the method
            if (sc == HttpStatusCode.TemporaryRedirect) // 307
                return currentMethod;

            // Codes such as 301 and 308 also keep the current method, e.g. a POST answered by 301
            // is posted again to the new location.
            return currentMethod;
        }

        /// <summary>
        /// Synchronous HttpWebRequest version of the one-or-two-page download. Each attempt builds
        /// a new request from the options; process-wide ServicePointManager settings are changed;
        /// cookies live directly in the channel jar; redirects are followed by re-entering the
        /// loop, and unclassified network errors pause before retrying. The first-page step matches
        /// the async one except that there is no index delay, 'urldate_formatted' is not replaced
        /// and the '|' marker is not turned back in the options.
        /// </summary>
        public string DownloadPages(string[] indexs, string type, SiteIniConfig encoder, Dictionary<int, string[]> indexPostData, string userAgent, bool userAgentCustom)
        {
            string pageContent = "";
            string strToWork;
            bool blnUseManualCredentials = false;
            bool blnPostRequest = false;
            string strPostBackData = "";
            // Declared outside the page loop, so once a SOAP or MULTIPART method is seen the flag
            // stays set for later pages and attempts of this call.
            bool blnSoapRequest = false;
            bool blnMultiRequest = false;
            string returnString = "";
            string firstPageContent = "";
            for (int pageIndex = 0; pageIndex < indexs.Length; pageIndex++)
            {
                strToWork = indexs[pageIndex];

                bool blnUseCustomCredentials = false;
                string username = "";
                string password = "";
                string domain = "";
                Encoding targetEncoding = null;

                string PostData = "";
                string ContentType = "application/x-www-form-urlencoded";

                int custom_header_index = 0;

                string[] siteIndexPostData = null;

                if (indexPostData.Count > 0)
                {
                    // Unlike the async methods these entries are used without RestorePipes, so
                    // option text still holds any "!??!" markers.
                    if ((pageIndex == 1) && blnPostRequest)
                    {
                        if (indexPostData.Count == 1) siteIndexPostData = indexPostData[0];
                        else if (indexPostData.Count > 1) siteIndexPostData = indexPostData[1];
                    }
                    else if ((pageIndex == 1) && indexPostData.Count == 1)
                    {
                        siteIndexPostData = null;
                    }
                    else
                    {
                        //index of postData spans each url (GET and POST, so isUrlIndexPostBack doenst work here
                        siteIndexPostData = indexPostData[pageIndex];
                    }
                }

                switch (type)
                {
                    case "index":
                        targetEncoding = encoder.Encoder[0];
                        blnPostRequest = encoder.IsUrlIndexPostBack;
                        blnUseManualCredentials = encoder.IsUrlIndexPreload;
                        break;
                    case "detail":
                        targetEncoding = encoder.Encoder[1];
                        break;
                    case "subdetail":
                        targetEncoding = encoder.Encoder[2];
                        break;
                    case "Mdb":
                        targetEncoding = encoder.Encoder[1];
                        break;
                    case "mdb":
                        targetEncoding = encoder.Encoder[1];
                        break;
                    case "robots":
                        targetEncoding = Encoding.GetEncoding("utf-8");
                        break;
                }

                int retryCount = Grabber.ChannelSettings.Retry;
                if (encoder.Retry != 0)
                    retryCount = encoder.Retry;

                // Replaced by the response's cookies after a successful request.
                var cookies = new CookieCollection();

                if (indexs.Length == 2 && pageIndex == 0 && encoder.IsUrlIndexPostBack)
                    Log.LogRaw(Log.Lvl.Verbose, "p");
                else
                    Log.LogRaw(Log.Lvl.Verbose, userAgent);
                
                bool redirect = false;

                // Stays null until a redirect supplies the next location.
                Uri uri = null;
                int attempts = 0;
                // HttpWebRequest timeouts are in milliseconds, hence seconds times 1000.
                int intTimeOut = Grabber.ChannelSettings.TimeOut * 1000;

                if (encoder.TimeOut != 0)
                    intTimeOut = encoder.TimeOut * 1000;

                do
                {
                    attempts++;

                    error = false;
                    Dictionary<int, string> custom_headers = new Dictionary<int, string>();

                    // On a redirect the next attempt requests the location stored in uri.
                    if (redirect)
                    {
                        strToWork = uri.ToString();
                        redirect = false;
                    }

                    try
                    {
                        // https://stackoverflow.com/questions/19528304/how-to-get-the-webresponse-http-status-code
                        // HttpWebRequest can throw an exception containing the WebResponse inside the Response property of the WebException
                        // so, cast the Response rather than the main Expression result.

                        if (encoder.SecurityProtocol != "")
                            SetSecurityProtocol(encoder.SecurityProtocol);
                        else
                        {
                            // With no protocol configured, several process-wide settings are made
                            // on every attempt: the certificate callback, Expect100Continue, a
                            // connection limit of 9999 and TLS 1.0 to 1.3. With a protocol
                            // configured, only SecurityProtocol changes and earlier global
                            // settings stay as they were.
                            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
                            ServicePointManager.Expect100Continue = true;
                            ServicePointManager.DefaultConnectionLimit = 9999;
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                        }

                        // A new request object per attempt, since an HttpWebRequest can be sent
                        // only once.
                        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(new Uri(strToWork));

                        if (Grabber.ChannelSettings.Proxy.Valid)
                        {
                            var proxy = new WebProxy();

                            if (Grabber.ChannelSettings.Proxy.Proxy != "automatic")
                            {
                                if (Grabber.ChannelSettings.Proxy.Proxy.StartsWith("http"))
                                    proxy.Address = new Uri(Grabber.ChannelSettings.Proxy.Proxy);
                                else
                                    proxy.Address = new Uri("http://" + Grabber.ChannelSettings.Proxy.Proxy);
                                if (Grabber.ChannelSettings.Proxy.User != null & Grabber.ChannelSettings.Proxy.Password != null)
                                {
                                    proxy.Credentials = new NetworkCredential(Grabber.ChannelSettings.Proxy.User, Grabber.ChannelSettings.Proxy.Password);
                                }
                                webRequest.Proxy = proxy;
                            }
                        }


                        // An empty jar gets a throwaway container; otherwise the channel jar
                        // object itself is handed to the request, so cookies set by the response
                        // are stored straight into it.
                        if (siteGrabber.ChannelCookieJar.Count == 0)
                        {
                            webRequest.CookieContainer = new CookieContainer();
                        }
                        else
                        {
                            webRequest.CookieContainer = siteGrabber.ChannelCookieJar;
                        }

                        // Form-urlencoded is the default until a contenttype option replaces it.
                        webRequest.ContentType = ContentType;
                        if (siteIndexPostData != null)
                        {
                            foreach (string option in siteIndexPostData)
                            {
                                /*
                                   * "method=GET|credentials=myuser,nicepassword|allowautoredirect=true|postdata=var=val,var1=val1&var2=val2" ...
                                   * */
                                string[] p_value = option.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                                string p_key = p_value[0].Trim();

                                if (p_value.Length > 1)
                                {
                                    switch (p_key)
                                    {
                                        case "method":
                                            // SOAP and MULTIPART are sent as POST with a flag that
                                            // selects how the body is written further down.
                                            webRequest.Method = option.Replace("method=", "");
                                            if (webRequest.Method == "SOAP")
                                            {
                                                webRequest.Method = "POST";
                                                blnSoapRequest = true;
                                            }
                                            if (webRequest.Method == "MULTIPART")
                                            {
                                                webRequest.Method = "POST";
                                                blnMultiRequest = true;
                                            }
                                            break;

                                        case "contenttype":
                                            // The literal "null" removes the Content-Type header
                                            // altogether.
                                            if (option.Replace("contenttype=", "") == "null")
                                                webRequest.ContentType = null;
                                            else
                                                webRequest.ContentType = option.Replace("contenttype=", "");
                                            break;

                                        case "accept":
                                            webRequest.Accept = option.Replace("accept=", "");
                                            break;

                                        case "expect":
                                            bool exp = false;
                                            if (option.Contains("100-continue"))
                                            {
                                                
                                                string expect = option.Replace(" ","").Replace("expect=", "").Trim().Replace("100-continue", "").Replace("=", "");
                                                if (expect == "true" || expect == "")
                                                    exp = true;
                                                if (expect == "false")
                                                    exp = false;

                                                // Sets the global Expect100Continue flag:
                                                // "expect=100-continue" or "...=true" gives true,
                                                // "...=false" false.
                                                ServicePointManager.Expect100Continue = exp;
                                            }
                                            else
                                            {
                                                // Any other expect value is sent as the request's
                                                // Expect header.
                                                webRequest.Expect = option.Replace("expect=", "");
                                            }
                                            break;

                                        case "customheader":
                                            // Collected in order and applied after the User-Agent
                                            // is set.
                                            custom_headers.Add(custom_header_index, option.Replace("customheader=", ""));
                                            custom_header_index++;
                                            break;

                                        case "allowautoredirect":
                                            // Boolean.Parse accepts only true or false in any
                                            // letter case; anything else throws FormatException,
                                            // which the general catch logs before another try.
                                            webRequest.AllowAutoRedirect = Boolean.Parse(option.Replace("allowautoredirect=", ""));
                                            break;

                                        case "referer":
                                            webRequest.Referer = option.Replace("referer=", "");
                                            break;

                                        case "host":
                                            webRequest.Host = option.Replace("host=", "");
                                            break;

                                        case "postdata":
                                            // HttpWebRequest starts as GET, so postdata is ignored
                                            // unless a "method=POST", SOAP or MULTIPART option
                                            // came earlier in the list.
                                            if (webRequest.Method == "POST")
                                            {
                                                if (strPostBackData == "")
                                                {
                                                    PostData = option.Replace("postdata=", "");
                                                }
                                                else
                                                {
                                                    PostData = strPostBackData.Replace("postdata=", "");
                                                }
                                            }
                                            break;

                                        case "credentials":
                                            // Same credentials=user,password,domain syntax as the
                                            // async path, but applied to the request at once.
                                            if (option.Split('=')[1] != "")
                                            {
                                                string[] creds = option.Split('=')[1].Split(new char[] { ',', ':' });
                                                for (int credIndex = 0; credIndex < creds.Length; credIndex++)
                                                {
                                                    if (credIndex == 0)
                                                    {
                                                        username = creds[credIndex];
                                                    }
                                                    if (credIndex == 1)
                                                    {
                                                        password = creds[credIndex];
                                                    }
                                                    if (credIndex == 2)
                                                    {
                                                        domain = creds[credIndex];
                                                    }
                                                }

                                                blnUseCustomCredentials = true;

                                                if (domain == "")
                                                    webRequest.Credentials = new NetworkCredential(username, password);
                                                else
                                                    webRequest.Credentials = new NetworkCredential(username, password, domain);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                        }
                        // if there are no credentials to be used, we need to use the DefaultCredentials from the NetworkCredentialCache
                        if (!blnUseCustomCredentials)
                        {
                            // Without explicit credentials the process's default network
                            // credentials are sent.
                            webRequest.UseDefaultCredentials = true;
                        }
                        if (userAgentCustom && Grabber.ChannelSettings.UserAgent != null)
                        {
                            webRequest.UserAgent = Grabber.ChannelSettings.UserAgent;
                        }
                        else
                        {
                            webRequest.UserAgent = "LorveTro+Plus";
                        }

                        if (custom_headers.Count != 0)
                        {
                            foreach (KeyValuePair<int, string> pair in custom_headers)
                            {
                                // "Name=value" entries set or replace a header; "true"/"false"
                                // values are added as "Name:True" or "Name:False", since
                                // bool.ToString capitalises, e.g. "Keep-Alive=false" adds
                                // "Keep-Alive:False".
                                string key = pair.Value.Split(new string[] { "=" }, StringSplitOptions.None)[0].Trim();
                                string value = "";
                                value = pair.Value.Replace(key + "=", "").Trim();
                                if (value != "")
                                {
                                    bool bool_value = false;
                                    bool is_bool = false;
                                    if (value == "true" || value == "false")
                                    {
                                        is_bool = true;
                                    }
                                    if (value == "true")
                                    {
                                        bool_value = true;
                                    }
                                    else if (value == "false")
                                    {
                                        bool_value = false;
                                    }
                                    if (!is_bool)
                                    {
                                        webRequest.Headers[key] = value;
                                    }
                                    else
                                    {
                                        webRequest.Headers.Add(key + ":" + bool_value.ToString());
                                    }
                                }
                            }
                        }
                        // A custom Cookie header such as "a=1; b=2" is also split into two cookies
                        // for the request's host with path "/" and added to the container; each
                        // part needs an '='.
                        if (webRequest.Headers.AllKeys.Contains("Cookie"))
                        {
                            CookieCollection cookieCollection = new CookieCollection();
                            foreach (string parts in webRequest.Headers["Cookie"].Split(';'))
                            {
                                Cookie cookie = new Cookie
                                {
                                    Domain = webRequest.Host,
                                    Path = "/",
                                    Name = parts.Split('=')[0].Trim(),
                                    Value = parts.Split('=')[1].Trim()
                                };
                                cookieCollection.Add(cookie);
                            }
                            webRequest.CookieContainer.Add(cookieCollection);
                        }
                       

                        // Milliseconds grow per attempt: a 20 s base gives 20,000, 40,000 and
                        // 60,000 ms over three tries.
                        webRequest.Timeout = attempts * intTimeOut;

                        //check if compression is needed
                        if (encoder.Compression == "gzip" || encoder.Compression == "gz")
                        {
                            webRequest.Headers["Accept-Encoding"] = "gzip";
                        }
                        else if (encoder.Compression == "deflate")
                        {
                            webRequest.Headers["Accept-Encoding"] = "deflate";
                        }
                        else if (encoder.Compression == "br")
                        {
                            webRequest.Headers["Accept-Encoding"] = "br";
                        }
                            
                        if (webRequest.Method == "POST" )
                        {
                            if (!blnSoapRequest && !blnMultiRequest)
                            {
                                // Plain POST bodies are encoded as ASCII, so any non-ASCII
                                // character is sent as '?'; ContentLength must be set before the
                                // request stream is opened.
                                Encoding enc = new ASCIIEncoding();
                                byte[] data = enc.GetBytes(PostData);

                                webRequest.ContentLength = data.Length;

                                using Stream requestStream = webRequest.GetRequestStream();
                                requestStream.Write(data, 0, data.Length);
                            }
                            else
                            {
                                // SOAP bodies are parsed, then written to the request stream by
                                // XmlDocument.Save, with the same @"..." unwrapping as the async
                                // path.
                                if (blnSoapRequest)
                                {
                                    string strSoapReqField = "";
                                    XmlDocument sDoc = new XmlDocument();

                                    if (PostData.StartsWith("@"))
                                        strSoapReqField = PostData.Remove(PostData.Length - 1).Replace(@"@""", "");
                                    else
                                        strSoapReqField = PostData;

                                    sDoc.LoadXml(strSoapReqField);

                                    using Stream requestStream = webRequest.GetRequestStream();
                                    sDoc.Save(requestStream);
                                }
                                if (blnMultiRequest)
                                {
                                    // Multipart pairs are split on '|' and '=' without trimming,
                                    // so spaces around names and values are kept.
                                    Dictionary<string, string> req = new Dictionary<string, string>();

                                    foreach (string kv in PostData.Split(new char[] { '|' }))
                                    {
                                        string key = kv.Split('=')[0];
                                        string value = kv.Split('=')[1];
                                        req.Add(key, value);
                                    }

                                    HttpWebRequestMultipart(webRequest, req);
                                }
                            }
                        }

                        using HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                        // GetResponse throws WebException for error statuses, which the catch
                        // below classifies.
                        Stream stream = response.GetResponseStream();
                        cookies = response.Cookies;

                        // Response cookies join the channel jar, and the whole jar, not just this
                        // response's cookies, is saved to hot_cookies.txt.
                        siteGrabber.ChannelCookieJar.Add(cookies);

                        SaveHotCookies(siteGrabber.ChannelCookieJar, strToWork);

                        // The response URI is compared with the request's Address; when they
                        // differ, Address is stored for the next attempt, UrlIndex[0] is updated
                        // and the body is left unread.
                        redirect = !response.ResponseUri.Equals(webRequest.Address);

                        if (redirect)
                        {
                            uri = webRequest.Address;
                            if (siteGrabber.UrlIndex != null) siteGrabber.UrlIndex[0] = uri.ToString();
                            else siteGrabber.UrlIndex = new string[] { uri.ToString() };
                        }

                        // process the result only when we didn't receive a redirect
                        if (!redirect)
                        {
                            //take good care of ContentEncoding, it should be set, but is sometimes(unzipped) missing 
                            if ( !String.IsNullOrEmpty(response.ContentEncoding) )
                            {
                                // The response header decides when present; otherwise the encoding
                                // that was requested decides, e.g. compression "gzip" with no
                                // Content-Encoding in the reply still goes through GZipStream.
                                if (response.ContentEncoding.ToLower().Contains("gzip"))
                                {
                                    stream = new GZipStream(stream, CompressionMode.Decompress);
                                }
                                else if (response.ContentEncoding.ToLower().Contains("deflate"))
                                {
                                    stream = new DeflateStream(stream, CompressionMode.Decompress);
                                }
                                else if (response.ContentEncoding.ToLower().Contains("br"))
                                {
                                    stream = new BrotliStream(stream, CompressionMode.Decompress);
                                }
                            }
                            else if (webRequest.Headers["Accept-Encoding"] == "gzip")
                            {
                                stream = new GZipStream(stream, CompressionMode.Decompress);
                            }
                            else if (webRequest.Headers["Accept-Encoding"] == "deflate")
                            {
                                stream = new DeflateStream(stream, CompressionMode.Decompress);
                            }
                            else if (webRequest.Headers["Accept-Encoding"] == "br")
                            {
                                stream = new BrotliStream(stream, CompressionMode.Decompress);
                            }
                            // Decodes with the page type's encoding; closing the stream also
                            // releases the connection.
                            using (StreamReader reader = new StreamReader(stream, targetEncoding))
                            {
                                pageContent = reader.ReadToEnd();
                                stream.Close();
                            }
                        }

                        int StatusCode = (int)response.StatusCode;
                        // A 301 or 302 that arrives as a normal response is raised as a
                        // WebException built from a message only, whose Status is UnknownError;
                        // the catch below passes over that status without logging.
                        if (StatusCode == 302 || StatusCode == 301) {
                            throw new WebException("redirect");
                        }
                    }
                    catch (WebException wexception)
                    {
                        bool IsError = false;
                        if (type == "robots")
                        {
                            
                                pageContent = wexception.Message;
                                Log.LogLine(Log.Lvl.Warning, "no robots data found", true, Log.OutputType.ScreenOnly);
                                Log.LogLine(Log.Lvl.Warning, "skipped robots check", true, Log.OutputType.ScreenOnly);


                            attempts = retryCount;
                            IsError = true;
                        }
                        
                        if (!IsError)
                        {

                            switch (wexception.Status)
                            {
                                case WebExceptionStatus.UnknownError:
                                    break;
                                case WebExceptionStatus.Timeout:
                                    // A timeout only logs and marks the error; attempts is left
                                    // alone, so the next try runs with a longer timeout.
                                    Log.LogLine(Log.Lvl.Warning, "error downloading page: " + wexception.Message + " (" + attempts * intTimeOut / 1000 + "sec)", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.Warning, "Retry " + attempts + " of " + retryCount + " times", true, Log.OutputType.ScreenOnly);
                                    error = true;
                                    IsError = true;
                                    break;
                                case WebExceptionStatus.ProtocolError:
                                    // With ProtocolError the HTTP response is attached to the
                                    // exception, which gives the status code.
                                    int statusCode = (int)((HttpWebResponse)wexception.Response).StatusCode;

                                    if (statusCode >= 300 & statusCode < 400)
                                    {
                                        // A 3xx carries its target in Location; redirect keeps the
                                        // loop running even though attempts is set to the maximum
                                        // just below.
                                        uri = new Uri(wexception.Response.Headers["Location"]);
                                        redirect = true;
                                        IsError = true;
                                    }
                                    else
                                    {

                                        // A 4xx or 5xx answer turns into content text, which ends
                                        // the loop with error set.
                                        pageContent = "The remote server returned a ProtocolError\n" + wexception.Message;
                                        error = true;
                                    }
                                    attempts = retryCount;
                                    break;
                                default:

                                    Log.LogLine(Log.Lvl.Warning, "error downloading page: " + wexception.Message, true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.Warning, "pausing " + attempts + " of " + retryCount + " times for " + attempts * intTimeOut / 1000 + " seconds before re-try.", true, Log.OutputType.ScreenOnly);
                                    // Other network errors wait attempts times the timeout before
                                    // the next try, e.g. 40 s on attempt 2 with a 20 s base; this
                                    // blocks the calling thread.
                                    Thread.Sleep(intTimeOut * attempts);
                                    error = true;
                                    break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Everything else, such as a malformed option, is logged with the attempt
                        // number and retried.
                        Log.LogLine(Log.Lvl.Fatal, "error downloading page: " + e.Message + " (" + attempts * intTimeOut / 1000 + "sec)", true, Log.OutputType.ScreenOnly);
                        Log.LogLine(Log.Lvl.Fatal, "retry " + attempts + " of " + retryCount + " times", true, Log.OutputType.ScreenOnly);
                        error = true;
                    }
                }
                while (pageContent == "" && attempts < retryCount || redirect);

                // The last attempt's content, entity-decoded, becomes the candidate result.
                returnString = WebUtility.HtmlDecode(pageContent);

                // Between the two pages: keeps a plain first page, runs ElementProcessor over the
                // escaped page and expands the second request's options in place.
                if (pageIndex == 0 && indexs.Length == 2)
                {
                    if (!blnPostRequest && !blnUseManualCredentials)
                    {
                        firstPageContent += returnString + "\n\r";
                    }
                    bool urlIndexDebugFound = false;
                    pageContent = pageContent.Replace("|", "!??!");
                    ElementProcessor urlIndexVariableElement = new ElementProcessor(siteGrabber, false);
                    urlIndexVariableElement.ApplyGlobalsAndVariables(pageContent, siteGrabber.ScrubStrings);

                    string currentDay;
                    if (urlIndexVariableElement.ChannelToUpdate.Day < urlIndexVariableElement.ChannelToUpdate.UrlDate.Length)
                    {
                        currentDay = urlIndexVariableElement.ChannelToUpdate.UrlDate[urlIndexVariableElement.ChannelToUpdate.Day];
                    }
                    else
                    {
                        currentDay = urlIndexVariableElement.ChannelToUpdate.UrlDate[0];
                    }
                    //0=get 1= postback > replace string in postback
                    if (indexPostData.ContainsKey(1) && indexPostData[1] != null)
                    {
                        try
                        {
                            if (siteGrabber.ScrubStrings.UrlIndex[0].Contains("debug")) urlIndexDebugFound = true;
                        }
                        catch { }

                        if (!urlIndexDebugFound)
                            foreach (string operation in siteGrabber.ScrubStrings.Operations.Values)
                            {
                                // Checks every url_index operation for "(debug" without stopping
                                // at the first match.
                                if (operation.StartsWith("url_index"))
                                {
                                    if (operation.Contains("(debug")) urlIndexDebugFound = true;
                                }
                            }

                        for (int i = 0; i < indexPostData[1].Length; i++)
                        {
                            string option = indexPostData[1][i];
                            if (option.StartsWith("postdata"))
                            {
                                if (urlIndexDebugFound)
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, "POST_BACK function; url_index.header postdata:", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, option, true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, "expanded to :", true, Log.OutputType.ScreenOnly);
                                }

                                strPostBackData = option;
                                strPostBackData = strPostBackData.Replace("'urldate'", currentDay);
                                // Unlike the async version only 'urldate' is filled;
                                // 'urldate_formatted' stays as written.
                                strPostBackData = strPostBackData.Replace("'channel'", siteGrabber.Channel.SiteId);
                                if (siteGrabber.ScrubStrings.SubPageList != null)
                                    strPostBackData = strPostBackData.Replace("'subpage'", siteGrabber.SubPage);
                                strPostBackData = strPostBackData.Replace("'index_variable_element'", siteGrabber.VariableElement);
                                foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                                {
                                    strPostBackData = strPostBackData.Replace("'global_" + propertyInfo.Name + "'", propertyInfo.GetValue(siteGrabber.Globals, null).ToString());
                                }

                                if (strPostBackData.Contains("'config_credentials"))
                                    strPostBackData = strPostBackData.Replace("'config_credentials_user'", siteGrabber.Credentials_User)
                                                                     .Replace("'config_credentials_password'", siteGrabber.Credentials_Password);

                                if (urlIndexDebugFound)
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, strPostBackData, true, Log.OutputType.ScreenOnly);
                                }
                                // Written back without turning "!??!" into '|', and this method
                                // applies no RestorePipes before the second request.
                                option = strPostBackData;
                            }
                            else
                            {
                                string originalOption = option;

                                option = option.Replace("'index_variable_element'", siteGrabber.VariableElement);
                                foreach (PropertyInfo propertyInfo in typeof(ExtraStringInfo).GetProperties())
                                {
                                    option = option.Replace("'global_" + propertyInfo.Name + "'", propertyInfo.GetValue(siteGrabber.Globals, null).ToString());
                                }

                                if (urlIndexDebugFound && (originalOption != option))
                                {
                                    Log.LogLine(Log.Lvl.FatalQuiet, "POST_BACK function; url_index.header :", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, originalOption, true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, "expanded to :", true, Log.OutputType.ScreenOnly);
                                    Log.LogLine(Log.Lvl.FatalQuiet, option, true, Log.OutputType.ScreenOnly);
                                }
                            }
                            indexPostData[1][i] = option;
                        }
                    }

                    //found url_index in doc
                    string[] urlIndexParts = urlIndexVariableElement.UrlIndex.Split('|');
                    // The last '|' piece of the processed UrlIndex becomes the second URL in the
                    // caller's array when it differs.
                    string urlidxwrk = urlIndexParts[urlIndexParts.Length - 1];
                    if (indexs[pageIndex + 1] != urlidxwrk)
                    {
                        indexs[pageIndex + 1] = urlidxwrk;
                        if (urlIndexDebugFound)
                        {
                            Log.LogLine(Log.Lvl.FatalQuiet, "url_index modified :", true, Log.OutputType.ScreenOnly);
                            Log.LogLine(Log.Lvl.FatalQuiet, urlidxwrk, true, Log.OutputType.ScreenOnly);
                        }
                    }
                }
            }
            // Same layout as the async versions: last page, then "\n\r" and the kept first page.
            if (firstPageContent != "") return (returnString + "\n\r" + firstPageContent);
            else return (returnString);
        }
        /// <summary>
        /// Sets a multipart content type with a fresh boundary and writes the fields into the
        /// request stream; the stream helper closes the stream, which finishes the body.
        /// </summary>
        private static void HttpWebRequestMultipart(HttpWebRequest webRequest, Dictionary<string, string> keyValues)
        {
            var boundary = HttpWebRequestMultipartBoundary();
            webRequest.ContentType = "multipart/form-data; boundary=" + boundary;

            var requestStream = webRequest.GetRequestStream();
            HttpWebRequestMultipartStream(keyValues, requestStream, boundary);
        }

        /// <summary>
        /// Each field is written as "--boundary", a Content-Disposition line naming the field, a
        /// blank line and the value, each ending in CRLF, e.g. key "day" and value "1". The closing
        /// "--boundary--" has no trailing CRLF. A null or empty dictionary returns at once, writing
        /// nothing and leaving the stream open.
        /// </summary>
        private static void HttpWebRequestMultipartStream(Dictionary<string, string> keyValues, Stream ms, string boundary)
        { 
            const string formdataTemplate = "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n";

            if (keyValues == null || keyValues.Count <= 0) return;
            foreach (string key in keyValues.Keys) {
                string formItem = string.Format(formdataTemplate, boundary, key, keyValues[key]);
                byte[] formItemBytes = Encoding.UTF8.GetBytes(formItem);
                ms.Write(formItemBytes, 0, formItemBytes.Length);
            }
            var footer = Encoding.UTF8.GetBytes("--" + boundary + "--");
            ms.Write(footer, 0, footer.Length);

            ms.Close();
        }

        /// <summary>
        /// Boundary is a run of dashes followed by the current tick count in hexadecimal, so each
        /// call at a different tick gets a different marker.
        /// </summary>
        private static string HttpWebRequestMultipartBoundary()
        {
            return "---------------------------" + DateTime.Now.Ticks.ToString("x");
        }
    }
}
