// Replacement for Microsoft.AspNet.WebApi.Owin (not served): hands each request to System.Web.Http.HttpServer.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Hosting;

namespace Owin
{
    /// <summary>
    /// Every request is handed to the Web API server and fnNext is never called, so a route that
    /// matches nothing ends in Web API's 404, unlike the real adapter, which passes unmatched
    /// routes to the next middleware. The response body is always read whole and sent with its
    /// length.
    /// </summary>
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Serves the Web API configuration: the URL's path is the virtual path root, the request property MS_OwinContext holds the context
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration oConfiguration)
        {
            var oInvoker = new HttpMessageInvoker(new HttpServer(oConfiguration), true);
            return app.Use(async (oContext, fnNext) =>
            {
                var oRequest = new HttpRequestMessage(new HttpMethod(oContext.Request.Method), oContext.Request.Uri) { Version = oContext.ListenerContext.Request.ProtocolVersion };
                oRequest.Content = new StreamContent(oContext.Request.Body);
                foreach (string strName in oContext.Request.Headers)
                {
                    var astrValues = oContext.Request.Headers.GetValues(strName);
                    if (!oRequest.Headers.TryAddWithoutValidation(strName, astrValues))
                    {
                        oRequest.Content.Headers.TryAddWithoutValidation(strName, astrValues);
                    }
                }
                // the body is buffered first, as the Web API OWIN adapter does by default, so that handlers may read it too
                await oRequest.Content.LoadIntoBufferAsync();
                oRequest.Properties["MS_OwinContext"] = oContext;
                oRequest.Properties[HttpPropertyKeys.RequestContextKey] = new HttpRequestContext
                {
                    Principal = oContext.Request.User,
                    VirtualPathRoot = string.IsNullOrEmpty(oContext.Request.PathBase) ? "/" : oContext.Request.PathBase,
                    Configuration = oConfiguration,
                    IsLocal = oContext.ListenerContext.Request.IsLocal,
                };

                using (var oResponse = await oInvoker.SendAsync(oRequest, CancellationToken.None))
                {
                    oContext.Response.StatusCode = (int)oResponse.StatusCode;
                    foreach (var oHeader in oResponse.Headers.Concat(oResponse.Content?.Headers ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>()))
                    {
                        if (oHeader.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (oHeader.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            oContext.Response.ContentType = string.Join(", ", oHeader.Value);
                            continue;
                        }
                        oContext.Response.AddHeader(oHeader.Key, string.Join(", ", oHeader.Value));
                    }
                    if (oResponse.Content != null)
                    {
                        var abBody = await oResponse.Content.ReadAsByteArrayAsync();
                        oContext.Response.ContentLength64 = abBody.Length;
                        await oContext.Response.OutputStream.WriteAsync(abBody, 0, abBody.Length);
                    }
                }
            });
        }
    }
}
