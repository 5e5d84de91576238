using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xmltv;

namespace LorveTro.Tests
{
    internal static class GrabHarness
    {
        /// <summary>Grabber.Run on the config folder as Main calls it in a new process (culture, totals); returns Run's error number.</summary>
        internal static int Run(string folder)
        {
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
            Grabber.Totals = new UpdateSummary();
            try { return (int)typeof(Grabber).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { folder } }); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>The log Run wrote in the config folder.</summary>
        internal static string Log(string folder) => File.ReadAllText(Path.Combine(folder, "LorveTro++.log.txt"));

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
