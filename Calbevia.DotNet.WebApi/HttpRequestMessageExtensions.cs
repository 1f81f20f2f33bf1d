using System.Net;
using System.Net.Http;
using System.Web.Http;
using Calbevia.ACMServer.Exceptions;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;

namespace Calbevia.DotNet.WebApi
{
    /// <summary>
    /// Provides the additional extension methods for <see cref="HttpRequestMessage"/>.
    /// </summary>
    public static class HttpRequestMessageExtensions
    {
        private static ILog Logger = LogManager.GetLogger(typeof(HttpRequestMessageExtensions));


        /// <summary>
        /// Provides the common resource not found error response logic
        /// </summary>
        public static HttpResponseMessage ResourceNotFoundResponse(this HttpRequestMessage req, string strMethodName, string id)
        {
            // Example: "GetUser" and "42" give "GetUser: There is no existing resource with
            // id:42".
            string msg = string.Format("{0}: There is no existing resource with id:{1}", strMethodName, id); 
            Logger.Error(msg);
            // The exception is only built, never thrown, to carry the logged message in the 404
            // body.
            return req.CreateResponse(HttpStatusCode.NotFound, new ACMSEntityNotFoundException(msg).ToHttpError());
        }

    }
}
