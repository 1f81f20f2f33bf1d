using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;

namespace Calbevia.ACMServer.Exceptions
{
    /// <summary>
    /// An error of the ACM Server with the HTTP status that it answers
    /// </summary>
    public class ACMSException : Exception
    {
        /// <summary>
        /// Subclasses override StatusCode to pick the HTTP status. An ACMSException thrown as is
        /// answers 500.
        /// </summary>
        public ACMSException(string message) : base(message)
        {
        }

        public virtual HttpStatusCode StatusCode => HttpStatusCode.InternalServerError;

        public HttpError ToHttpError()
        {
            return new HttpError(Message);
        }
    }

    /// <summary>
    /// The requested resource does not exist
    /// </summary>
    public class ACMSEntityNotFoundException : ACMSException
    {
        public ACMSEntityNotFoundException(string message) : base(message)
        {
        }

        public override HttpStatusCode StatusCode => HttpStatusCode.NotFound;
    }

    public static class WebApiExceptionConfig
    {
        /// <summary>
        /// Turns the ACMS exceptions that controllers throw into their HTTP status with an HttpError body
        /// </summary>
        public static void RegisterExceptions(HttpConfiguration config)
        {
            config.Filters.Add(new ACMSExceptionFilterAttribute());
        }

        private class ACMSExceptionFilterAttribute : ExceptionFilterAttribute
        {
            public override void OnException(HttpActionExecutedContext context)
            {
                // Other exceptions are left alone, so the default Web API error handling still
                // answers them.
                if (context.Exception is ACMSException exception)
                {
                    // Only the message goes into the body. The stack trace and inner exceptions
                    // are not sent.
                    context.Response = context.Request.CreateResponse(exception.StatusCode, exception.ToHttpError());
                }
            }
        }
    }
}
