// Replacement for OWIN/Katana's self-host (Owin, Microsoft.Owin, Microsoft.Owin.Hosting, not served): an IAppBuilder
// pipeline served by HttpListener on each of the start URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    /// <summary>
    /// Builds the request pipeline: each middleware gets the context and the next step
    /// </summary>
    public interface IAppBuilder
    {
        /// <summary>
        /// Only this context-and-next delegate form exists here; in Katana, IAppBuilder.Use takes
        /// an object middleware with arguments, and this delegate form is an extension method.
        /// </summary>
        IAppBuilder Use(Func<OwinContext, Func<Task>, Task> fnMiddleware);
    }

    internal class AppBuilder : IAppBuilder
    {
        private readonly List<Func<OwinContext, Func<Task>, Task>> m_aMiddleware = new List<Func<OwinContext, Func<Task>, Task>>();

        public IAppBuilder Use(Func<OwinContext, Func<Task>, Task> fnMiddleware)
        {
            m_aMiddleware.Add(fnMiddleware);
            return this;
        }

        public Task Invoke(OwinContext oContext, int nIndex = 0)
        {
            if (nIndex == m_aMiddleware.Count)
            {
                oContext.Response.StatusCode = 404;
                return Task.CompletedTask;
            }
            return m_aMiddleware[nIndex](oContext, () => Invoke(oContext, nIndex + 1));
        }
    }
}

namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string strValue)
        {
            Value = strValue;
        }

        public string Value { get; }
    }

    /// <summary>
    /// One request and its response
    /// </summary>
    public class OwinContext
    {
        internal OwinContext(HttpListenerContext oContext, string strPathBase)
        {
            ListenerContext = oContext;
            Request = new OwinRequest(oContext.Request, strPathBase);
            Response = oContext.Response;
        }

        internal HttpListenerContext ListenerContext { get; }

        public OwinRequest Request { get; }

        /// <summary>
        /// The context hands out the listener's own HttpListenerResponse, so callers write through
        /// its AddHeader, ContentType, OutputStream and Close; Katana's context exposes an
        /// IOwinResponse instead.
        /// </summary>
        public HttpListenerResponse Response { get; }
    }

    public class OwinRequest
    {
        private readonly HttpListenerRequest m_oRequest;

        internal OwinRequest(HttpListenerRequest oRequest, string strPathBase)
        {
            m_oRequest = oRequest;
            PathBase = strPathBase;
            Path = "/" + oRequest.Url.AbsolutePath.Substring(Math.Min(strPathBase.Length, oRequest.Url.AbsolutePath.Length)).TrimStart('/');
        }

        public string Method => m_oRequest.HttpMethod;
        /// <summary>
        /// The URI as the client sent it, still escaped (the listener's Url is unescaped)
        /// </summary>
        public Uri Uri => new Uri(m_oRequest.Url, m_oRequest.RawUrl);
        public string PathBase { get; }
        /// <summary>
        /// This is a plain string, unlike Katana's PathString, and it always starts with a slash:
        /// URL path /api/doors under base /api gives "doors" after the trim, so "/doors".
        /// </summary>
        public string Path { get; }
        public System.Collections.Specialized.NameValueCollection Headers => m_oRequest.Headers;
        public Stream Body => m_oRequest.InputStream;
        public string RemoteIpAddress => m_oRequest.RemoteEndPoint?.Address.ToString();
        public int? RemotePort => m_oRequest.RemoteEndPoint?.Port;

        /// <summary>
        /// The authenticated user, set by the bearer authentication
        /// </summary>
        public ClaimsPrincipal User { get; set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        /// <summary>
        /// Configures the startup's pipeline and serves it on each URL until disposed
        /// </summary>
        public static IDisposable Start<TStartup>(StartOptions oOptions)
        {
            var oApp = new global::Owin.AppBuilder();
            var oStartup = Activator.CreateInstance(typeof(TStartup), true);
            typeof(TStartup).GetMethod("Configuration").Invoke(oStartup, new object[] { oApp });
            return new Server(oApp, oOptions.Urls);
        }

        private class Server : IDisposable
        {
            private readonly HttpListener m_oListener = new HttpListener();
            private readonly global::Owin.AppBuilder m_oApp;
            private readonly List<string> m_astrPathBases;
            private int m_nRequestsInProgress;

            public Server(global::Owin.AppBuilder oApp, IEnumerable<string> astrUrls)
            {
                m_oApp = oApp;
                m_astrPathBases = astrUrls.Select(u => new Uri(u.Replace("://+", "://localhost").Replace("://*", "://localhost")).AbsolutePath.TrimEnd('/')).ToList();
                foreach (var strUrl in astrUrls)
                {
                    m_oListener.Prefixes.Add(strUrl.TrimEnd('/') + "/");
                }
                m_oListener.Start();
                Task.Run(AcceptLoop);
            }

            private async Task AcceptLoop()
            {
                while (m_oListener.IsListening)
                {
                    HttpListenerContext oContext;
                    try
                    {
                        oContext = await m_oListener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Interlocked.Increment(ref m_nRequestsInProgress);
                    _ = Task.Run(() => Handle(oContext));
                }
            }

            private async Task Handle(HttpListenerContext oListenerContext)
            {
                var strPath = oListenerContext.Request.Url.AbsolutePath;
                var strPathBase = m_astrPathBases.Where(b => strPath.StartsWith(b, StringComparison.OrdinalIgnoreCase)).OrderByDescending(b => b.Length).FirstOrDefault() ?? string.Empty;
                // Mono's listener hangs in Close on an idle https connection kept alive: each connection serves one request
                oListenerContext.Response.KeepAlive = false;
                try
                {
                    await m_oApp.Invoke(new OwinContext(oListenerContext, strPathBase)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    try
                    {
                        oListenerContext.Response.StatusCode = 500;
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    oListenerContext.Response.Close();
                }
                catch (Exception)
                {
                }
                Interlocked.Decrement(ref m_nRequestsInProgress);
            }

            public void Dispose()
            {
                Microsoft.AspNet.SignalR.GlobalHost.ConnectionManager.CloseAll();
                // Mono's listener throws in Close on an https response still being written: the closed event streams end first
                SpinWait.SpinUntil(() => Volatile.Read(ref m_nRequestsInProgress) == 0, TimeSpan.FromSeconds(5));
                m_oListener.Close();
            }
        }
    }
}
