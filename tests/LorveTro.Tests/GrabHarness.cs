using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using WG.common.logger;
using WG.common.timezone;
using WG.Common;
using Xmltv;

namespace LorveTro.Tests
{
    /// <summary>
    /// Grabber.Run after its licence lines, per channel, in Run's order, calling the program's own methods.
    /// Not covered (inline in Run): url_preload, subpages, keepindexpage, index header postdata expansion, mode 'v'.
    /// </summary>
    internal static class GrabHarness
    {
        /// <summary>Exceptions Run would catch per channel (it logs them and restores the channel); tests can assert none.</summary>
        internal static List<Exception> Errors = new List<Exception>();

        /// <summary>Calls a private static method of Grabber, rethrowing its own exception.</summary>
        internal static T Call<T>(string name, params object[] args)
        {
            try { return (T)typeof(Grabber).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>Runs the grab of the config folder (holding LorveTro++.config.xml) behind the licence; returns the new guide.</summary>
        internal static XmltvWriter Grab(string folder)
        {
            if (ProgramInfo.Instance.GetType().GetField("coAuthors", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ProgramInfo.Instance) is List<string> { Count: 0 })
            {   // Run's banner: ProgramInfo names the generator in the guide
                ProgramInfo.SetFullName("LorveTro+Plus/w MDB & REX Postprocess");
                ProgramInfo.SetAuthor("Sam Sample");
                ProgramInfo.AddCoAuthor("Alex Example");
                ProgramInfo.SetVersion(typeof(Grabber).Assembly.GetName().Version);
            }
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-GB");//as Main
            Grabber.configFolder = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Grabber.Totals = new UpdateSummary();
            Errors.Clear();
            Log.SetLogFile(Grabber.configFolder + "LorveTro++.log.txt");
            Log.SetLogLevel(Log.Lvl.INFO);
            TimeZones.Initialize();
            var config = Grabber.Config = new ConfigFile(Path.Combine(folder, "LorveTro++.config.xml"), Licensed.Manager());
            Grabber.Timings = new UpdateTimer();
            Log.Enable = config.Logging;

            var mmsg = new XmltvMerger(config);
            if (!mmsg.Pass) return null;
            var xmldd = new XmltvWriter(mmsg.XSource, config);
            var done = 0;
            foreach (var w in config.ChannelGroups)
            {
                Grabber.ChannelSettings = w.Settings;
                foreach (var x in w.Channels.Take(config.TotalChannelCnt - done))
                {
                    done++;
                    var cmsg = new SiteGrabber(config, mmsg.XChannels, x);
                    var issi = new ElementProcessor(cmsg, false);
                    if (cmsg.Channel.UpdateT == ConfigFile.UpdateType.None || (cmsg.ScrubStrings.LoadCookie != null && cmsg.ScrubStrings.Cookies == null) || cmsg.ScrubStrings.Decryption_Fails) { }
                    else if (cmsg.AsChannel != "") Call<bool>("ProcessSameAsChannel", cmsg, xmldd);
                    else if (cmsg.ScrubStrings.License_Block) continue;
                    else
                    {
                        if (cmsg.Channel.IsCombiChannel && cmsg.Channel.IsCombiChannelFirst)
                            Call<object>("SyncChannelProgrammes", mmsg, xmldd, cmsg.Channel.XmltvId);
                        try
                        {
                            var oriGet = new PageDownloader(cmsg);
                            var page = IndexPages(cmsg, issi, oriGet, w.Settings);
                            if (cmsg.ScrubStrings.IndexSiteId != null)
                            {
                                var ccc = new ElementProcessor(cmsg, false);
                                ccc.ApplyIndexValues(page.Replace("|", "!??!"), cmsg.ScrubStrings);
                                xmldd.SaveSiteChannels(ccc.IndexSiteChannel, ccc.IndexSiteId, cmsg, ProgramInfo.NameVersionAuthor);
                                continue;
                            }
                            page = page.Replace("|", "!??!");
                            if (!cmsg.ScrubStrings.KeepTabs) page = page.Replace('\t', ' ');
                            if (page.Length == 0 || oriGet.Error) throw new GrabbingException(new LogMessageList());
                            Call<bool>("ProcessIndexPage", page, cmsg, xmldd);
                        }
                        catch (Exception exc)
                        {
                            Errors.Add(exc);
                            if (mmsg.XChannelsOriginal != null && mmsg.XChannelsOriginal.TryGetValue(cmsg.Channel.XmltvId, out var old) && old != null)
                                xmldd.ReplaceChannel(cmsg.Channel.XmltvId, old);
                        }
                    }
                    if (config.Mode.Contains('d')) xmldd.SaveDocumentWithSuffix("debug");
                    else xmldd.SaveDocument();
                }
            }
            return xmldd;
        }

        // Run's index page loop without preload/subpages: url per page, robots check, download by url kind
        static string IndexPages(SiteGrabber cmsg, ElementProcessor issi, PageDownloader oriGet, GlobalSettings settings)
        {
            var s = cmsg.ScrubStrings;
            var tmi = Math.Min(settings.Timespan + 1, s.MaxDays);
            var pages = s.MaxDays > 0 ? 1 + (s.MaxPages * (tmi - 1)) / s.MaxDays : 0;
            cmsg.Pages = pages;
            cmsg.UrlIndex = new string[pages];
            cmsg.UrlDate = new string[tmi];
            var cc = new StringBuilder();
            for (var yu = 0; yu < pages; yu++)
            {
                var bp = Math.Min((yu * s.MaxDays) / s.MaxPages, tmi - 1);
                cmsg.ActualUrlDate = DateTime.UtcNow.Add(-s.Offset).AddDays(bp);
                cmsg.Day = bp;
                issi.UrlIndex = s.BuildUrl("index", cmsg, bp, 1, false, issi);
                var mm = issi.ProcessUrlIndex(s);
                if (mm.StartsWith("//")) mm = "file:" + mm;
                cmsg.UrlIndex[yu] = mm;
                if (!Grabber.Config.Mode.Contains('!') && mm.StartsWith("http") && !mm.Contains("http://localhost") && yu == 0)
                    cmsg.Allowed = s.IsAllowedByRobots(mm, settings);
                var headers = Call<Dictionary<int, string[]>>("BuildIndexHeaders", cmsg, yu);
                var urlSet = mm.Replace("!??!", "|").Split('|');
                string text;
                if (mm.StartsWith("http"))
                    text = s.GrabEngine == "legacy" ? oriGet.DownloadPages(urlSet, "index", s, headers, "i", cmsg.Allowed)
                         : s.GrabEngine == "experimental" ? oriGet.DownloadPagesAsync(urlSet, "index", s, headers, "i", cmsg.Allowed).Result
                         : oriGet.DownloadPageAsync(urlSet, "index", s, headers, "i", cmsg.Allowed).Result;
                else if (mm.StartsWith("ftp")) text = PageDownloader.DownloadFtpPage(mm, cmsg, Grabber.Config);
                else if (mm.StartsWith("file") || mm.StartsWith(@"\\")) text = PageDownloader.LoadLocalFile(Grabber.Config.Sites[cmsg.Channel.Site].Folder, mm, s, "i");
                else text = PageDownloader.RunExternalProgram(mm, "i");
                if (string.IsNullOrEmpty(text)) break;
                cc.Append(text);
            }
            return cc.ToString();
        }

        /// <summary>Writes the config and site inis into a new temp folder; returns the folder.</summary>
        internal static string Folder(string config, params (string name, string text)[] files)
        {
            string folder = Directory.CreateTempSubdirectory("lt-grab").FullName;
            File.WriteAllText(Path.Combine(folder, "LorveTro++.config.xml"), config);
            foreach (var f in files) File.WriteAllText(Path.Combine(folder, f.name), f.text);
            return folder;
        }
    }

    /// <summary>HTTP server on 127.0.0.1 serving path → body (404 otherwise); records each request's path and headers.</summary>
    internal sealed class PageServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, string> Pages;
        public readonly List<(string Path, System.Collections.Specialized.NameValueCollection Headers)> Requests = new List<(string, System.Collections.Specialized.NameValueCollection)>();
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port + "/";

        public PageServer(Dictionary<string, string> pages)
        {
            Pages = pages;
            Port = FreePort();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                string path = ctx.Request.Url.AbsolutePath;
                lock (Requests) Requests.Add((path, ctx.Request.Headers));
                byte[] body = Pages.TryGetValue(path, out var text) ? Encoding.UTF8.GetBytes(text) : null;
                ctx.Response.StatusCode = body == null ? 404 : 200;
                ctx.Response.ContentType = "text/html; charset=utf-8";
                if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
