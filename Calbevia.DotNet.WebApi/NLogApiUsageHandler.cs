/*
 * Web API message handler that, only when debug logging is on, writes a detailed log entry for
 * each request and for its response. Before forwarding, SendAsync copies the method, URI, client
 * address, headers and body bytes into an ApiLoggingInfo. After the inner handler's task
 * completes, it adds the status, headers and body of the response to the same object. Each phase
 * is formatted into one multi-line debug entry. Textual bodies are logged as UTF-8 text, and other
 * bodies through HexDump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using Microsoft.Owin;
using Calbevia.DotNet.Logging;


namespace Calbevia.DotNet.WebApi
{
    public class NLogApiUsageHandler : DelegatingHandler
    {
        /// <summary>
        /// Returns the inner pipeline's task unchanged when debug logging is off; otherwise wraps
        /// it in a continuation that logs the response and then yields the same response.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            ApiLoggingInfo requestLoggingInfo = null;

            if (Logger.IsDebugEnabled)
            {
                // Reading the body here blocks until it is fully read; that is why this work
                // happens only at debug level.
                requestLoggingInfo = ExtractLoggingInfoFromRequest(request);
                LogRequestInfo(requestLoggingInfo);
            }

            //Make the base call for the routed execution and return the task of the specified result.
            var baseTask = base.SendAsync(request, cancellationToken);

            if (Logger.IsDebugEnabled)
            {
                // This continuation fills in the same ApiLoggingInfo instance created for the
                // request above, so both log entries share the method, URI and client address.
                baseTask = baseTask.ContinueWith(
                    responseMsg =>
                    {
                        // GetAwaiter().GetResult() rethrows the inner task's exception directly
                        // when that task failed, which faults the returned task without logging a
                        // response.
                        var responseLoggingInfo = ExtractLoggingInfoFromResponse(requestLoggingInfo, responseMsg.GetAwaiter().GetResult());
                        LogResponseInfo(responseLoggingInfo);

                        return responseMsg.Result;
                    });
            }

            return baseTask;
        }


        #region Common Logging Methods
        /// <summary>
        /// The key is matched exactly against the dictionaries built by ExtractHttpHeaders;
        /// Dictionary lookups there are case-sensitive.
        /// </summary>
        private readonly static string HttpContentType = "Content-Type";
        private static ILog Logger = LogManager.GetLogger(typeof(NLogApiUsageHandler));

        /// <summary>
        /// Get client ip
        /// </summary>
        private string GetClientIp(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                return ((RemoteEndpointMessageProperty)request.Properties[RemoteEndpointMessageProperty.Name]).Address;
            }
            else if (request.Properties.ContainsKey("MS_OwinContext"))
            {
                var owinContext = (OwinContext)request.Properties["MS_OwinContext"];
                return new System.Net.IPEndPoint(IPAddress.Parse(owinContext.Request.RemoteIpAddress), owinContext.Request.RemotePort.GetValueOrDefault()).ToString();
            }
            else
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Log API request info
        /// </summary>
        private void LogRequestInfo(ApiLoggingInfo info)
        {
            //Generate log infomation
            var logInfo = new StringBuilder();
            logInfo.AppendLine();
            // ToString(2) keeps the major and minor parts only, for example "1.1".
            logInfo.AppendFormat("HTTP Request v{0}", info.RequestMessageVersion.ToString(2));
            logInfo.AppendLine();
            logInfo.AppendFormat("From              : {0}", info.IPAddress);
            logInfo.AppendLine();
            logInfo.AppendFormat("HTTP Method       : {0}", info.HttpMethod);
            logInfo.AppendLine();
            logInfo.AppendFormat("Requested Uri     : {0}", info.UriAccessed);
            logInfo.AppendLine();

            var headerFormatString = "HTTP Headers      : {0} => {1}";
            var headerFormatStringTab = "                  : {0} => {1}";
            var headerIndex = 0;
            foreach (var h in info.RequestHeaders)
            {
                // Only the first header line carries the "HTTP Headers" label; later lines are
                // indented to line up. h.Value is a single string, so Join returns it unchanged,
                // including the trailing space added by ExtractHttpHeaders.
                logInfo.AppendFormat(headerIndex++ == 0 ? headerFormatString : headerFormatStringTab, h.Key, string.Join("|", h.Value));
                logInfo.AppendLine();
            }

            logInfo.AppendLine("Body Content      :");
            // Requests without content have no Content-Type entry and fall through to the hex dump
            // with a null body and length 0.
            if (info.RequestHeaders.ContainsKey(HttpContentType))
            {
                var contentType = info.RequestHeaders[HttpContentType];
                if (contentType.StartsWith("application/json", StringComparison.InvariantCultureIgnoreCase)
                    || contentType.StartsWith("application/xml", StringComparison.InvariantCultureIgnoreCase)
                    || contentType.StartsWith("text", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (info.RequestBodyContent != null)
                    {
                        logInfo.AppendLine(Encoding.UTF8.GetString(info.RequestBodyContent));
                    }
                    else
                    {
                        logInfo.AppendLine("Body Content is Empty!");
                    }
                }
                else
                {
                    // This method is only called while debug logging is enabled, so the hex dump
                    // branch is the one normally taken.
                    if (Logger.IsDebugEnabled)
                    {
                        logInfo.AppendLine(Calbevia.DotNet.Logging.HexDump.Generate(info.RequestBodyContent, 0,
                            info.RequestBodyContent != null ? info.RequestBodyContent.Length : 0, 16));
                    }
                    else
                    {
                        logInfo.AppendLine("Body Content Details at Log Trace Level");
                    }
                }
            }
            else
            {
                if (Logger.IsDebugEnabled)
                {
                    logInfo.AppendLine(Calbevia.DotNet.Logging.HexDump.Generate(info.RequestBodyContent, 0,
                        info.RequestBodyContent != null ? info.RequestBodyContent.Length : 0, 16));
                }
                else
                {
                    logInfo.AppendLine("Body Content Details at Log Trace Level");
                }
            }

            Logger.Debug(logInfo.ToString());
        }


        /// <summary>
        /// Log API response info
        /// </summary>
        private void LogResponseInfo(ApiLoggingInfo info)
        {
            //Generate log infomation
            var logInfo = new StringBuilder();
            logInfo.AppendLine();
            logInfo.AppendFormat("HTTP Response v{0}", info.ResponseMessageVersion.ToString(2));
            logInfo.AppendLine();
            logInfo.AppendFormat("From              : {0}", info.IPAddress);
            logInfo.AppendLine();
            logInfo.AppendFormat("HTTP Method       : {0}", info.HttpMethod);
            logInfo.AppendLine();
            logInfo.AppendFormat("Requested Uri     : {0}", info.UriAccessed);
            logInfo.AppendLine();
            logInfo.AppendFormat("Status Code       : {0}", info.ResponseStatusCode);
            logInfo.AppendLine();
            logInfo.AppendFormat("Is Success Code   : {0}", info.IsResponseSuccessStatusCode);
            logInfo.AppendLine();
            logInfo.AppendFormat("Reason Phrase     : {0}", info.ResponseReasonPhrase);
            logInfo.AppendLine();

            var headerFormatString = "HTTP Headers      : {0} => {1}";
            var headerFormatStringTab = "                  : {0} => {1}";
            var headerIndex = 0;
            foreach (var h in info.ResponseHeaders)
            {
                logInfo.AppendFormat(headerIndex++ == 0 ? headerFormatString : headerFormatStringTab, h.Key, string.Join("|", h.Value));
                logInfo.AppendLine();
            }

            logInfo.AppendLine("Body Content      :");
            // A response without content has no Content-Type entry, so it reaches the hex dump
            // branch with a null body and length 0.
            if (info.ResponseHeaders.ContainsKey(HttpContentType))
            {
                var contentType = info.ResponseHeaders[HttpContentType];
                if (contentType.StartsWith("application/json", StringComparison.InvariantCultureIgnoreCase)
                    || contentType.StartsWith("application/xml", StringComparison.InvariantCultureIgnoreCase)
                    || contentType.StartsWith("text", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (info.ResponseBodyContent != null)
                    {
                        logInfo.AppendLine(Encoding.UTF8.GetString(info.ResponseBodyContent));
                    }
                    else
                    {
                        logInfo.AppendLine("Body Content is Empty!");
                    }
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        logInfo.AppendLine(Calbevia.DotNet.Logging.HexDump.Generate(info.ResponseBodyContent, 0,
                            info.ResponseBodyContent != null ? info.ResponseBodyContent.Length : 0, 16));
                    }
                    else
                    {
                        logInfo.AppendLine("Body Content Details at Log Trace Level");
                    }
                }
            }
            else
            {
                if (Logger.IsDebugEnabled)
                {
                    logInfo.AppendLine(Calbevia.DotNet.Logging.HexDump.Generate(info.ResponseBodyContent, 0,
                        info.ResponseBodyContent != null ? info.ResponseBodyContent.Length : 0, 16));
                }
                else
                {
                    logInfo.AppendLine("Body Content Details at Log Trace Level");
                }
            }

            Logger.Debug(logInfo.ToString());
        }

        /// <summary>
        /// Extract Http Message headers
        /// </summary>
        protected Dictionary<string, string> ExtractHttpHeaders(HttpHeaders h,
            Dictionary<string, string> dictExisting = null)
        {
            var retDict = dictExisting != null ? dictExisting : new Dictionary<string, string>();

            foreach (var hItem in h.ToList())
            {
                if (hItem.Value != null)
                {
                    var valueString = string.Empty;
                    foreach (var v in hItem.Value)
                    {
                        // Multiple values are joined with a space after each one, for example
                        // Accept-Encoding "gzip" and "deflate" give "gzip deflate ".
                        valueString += v.ToString() + " ";
                    }

                    // Add throws if the name is already present, so the message headers and
                    // content headers that are merged must not share a name.
                    retDict.Add(hItem.Key, valueString);
                }
            }

            return retDict;
        }
        #endregion

        #region Request Logging Methods
        /// <summary>
        /// Extract Logging Info of HTTP Request
        /// </summary>
        private ApiLoggingInfo ExtractLoggingInfoFromRequest(HttpRequestMessage request)
        {
            var apiLogInfo = new ApiLoggingInfo();
            apiLogInfo.HttpMethod = request.Method.Method;
            apiLogInfo.UriAccessed = request.RequestUri.AbsoluteUri;
            apiLogInfo.IPAddress = GetClientIp(request);
            apiLogInfo.RequestMessageVersion = request.Version;

            // Message headers are collected first, and content headers are then added into the
            // same dictionary.
            var reqNoBodyHeaders = ExtractHttpHeaders(request.Headers);
            if (request.Content != null)
            {
                apiLogInfo.RequestHeaders = ExtractHttpHeaders(request.Content.Headers, reqNoBodyHeaders);
                // ReadAsByteArrayAsync buffers the content, so the controller can still read the
                // body afterwards. Wait() blocks the request thread until the bytes are available,
                // and a failed read surfaces here as an exception.
                request.Content.ReadAsByteArrayAsync().ContinueWith(task =>
                {
                    apiLogInfo.RequestBodyContent = task.Result;
                    return apiLogInfo;
                }).Wait();
            }
            else
            {
                apiLogInfo.RequestHeaders = reqNoBodyHeaders;
            }

            return apiLogInfo;
        }
        #endregion

        #region Response Logging Methods
        /// <summary>
        /// Extract Logging Info of HTTP response
        /// </summary>
        private ApiLoggingInfo ExtractLoggingInfoFromResponse(ApiLoggingInfo info, HttpResponseMessage response)
        {
            info.IsResponseSuccessStatusCode = response.IsSuccessStatusCode;
            info.ResponseMessageVersion = response.Version;
            info.ResponseReasonPhrase = response.ReasonPhrase;
            info.ResponseStatusCode = response.StatusCode;

            var resNoBodyHeaders = ExtractHttpHeaders(response.Headers);
            if (response.Content != null)
            {
                info.ResponseHeaders = ExtractHttpHeaders(response.Content.Headers, resNoBodyHeaders);
                // Blocks inside the SendAsync continuation until the response body is buffered, so
                // the bytes can be logged and the body can still be sent to the client.
                response.Content.ReadAsByteArrayAsync().ContinueWith(task =>
                {
                    info.ResponseBodyContent = task.Result;
                    return info;
                }).Wait();
            }
            else
            {
                info.ResponseHeaders = resNoBodyHeaders;
            }


            return info;
        }


        /// <summary>
        /// API Logging information container class
        /// </summary>
        private class ApiLoggingInfo
        {
            public Dictionary<string, string> RequestHeaders { get; set; }
            public Dictionary<string, string> ResponseHeaders { get; set; }
            public string HttpMethod { get; set; }
            public string UriAccessed { get; set; }
            public string IPAddress { get; set; }
            public byte[] RequestBodyContent { get; set; }
            public byte[] ResponseBodyContent { get; set; }
            public bool IsResponseSuccessStatusCode { get; set; }
            public System.Net.HttpStatusCode ResponseStatusCode { get; set; }
            public string ResponseReasonPhrase { get; set; }
            public Version RequestMessageVersion { get; set; }
            public Version ResponseMessageVersion { get; set; }
        }

        #endregion
    }
}
