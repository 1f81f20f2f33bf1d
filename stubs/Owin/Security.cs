// Replacement for Katana's OAuth authorization server, bearer authentication and CORS middleware (Microsoft.Owin.Security.OAuth,
// Microsoft.Owin.Cors, not served). Tokens are random strings kept in memory with their identity and expiry.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public OAuthAuthorizationServerProvider Provider { get; set; }
        public string AuthenticationType { get; set; } = "Bearer";
    }

    public class OAuthBearerAuthenticationOptions
    {
    }

    public abstract class BaseValidatingContext
    {
        public bool IsValidated { get; private set; }
        public bool HasError => Error != null;
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        protected void Validate()
        {
            IsValidated = true;
        }

        public void SetError(string strError, string strErrorDescription = null)
        {
            Error = strError;
            ErrorDescription = strErrorDescription;
            IsValidated = false;
        }
    }

    /// <summary>
    /// This context has no ClientId, TryGetBasicCredentials or TryGetFormCredentials, unlike
    /// Katana's, so a provider can only accept or refuse the client without seeing its credentials.
    /// </summary>
    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        public bool Validated()
        {
            Validate();
            return true;
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingContext
    {
        internal OAuthGrantResourceOwnerCredentialsContext(OAuthAuthorizationServerOptions oOptions, string strUserName, string strPassword)
        {
            Options = oOptions;
            UserName = strUserName;
            Password = strPassword;
        }

        public OAuthAuthorizationServerOptions Options { get; }
        public string UserName { get; }
        public string Password { get; }
        public ClaimsIdentity Identity { get; private set; }

        public bool Validated(ClaimsIdentity oIdentity)
        {
            Identity = oIdentity;
            Validate();
            return true;
        }
    }

    /// <summary>
    /// Decides who gets a token: the default refuses every client and every grant
    /// </summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.CompletedTask;
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            context.SetError("unauthorized_client");
            return Task.CompletedTask;
        }
    }

    internal static class TokenStore
    {
        private static readonly ConcurrentDictionary<string, Tuple<ClaimsIdentity, DateTime>> s_oTokens = new ConcurrentDictionary<string, Tuple<ClaimsIdentity, DateTime>>();

        /// <summary>
        /// The token is only a key into this process's memory, unlike Katana's tokens, which carry
        /// the protected identity themselves; every token here ends when the process stops.
        /// </summary>
        public static string Issue(ClaimsIdentity oIdentity, TimeSpan tsExpiresAfter)
        {
            var abToken = new byte[32];
            using (var oRandom = RandomNumberGenerator.Create())
            {
                oRandom.GetBytes(abToken);
            }
            var strToken = Convert.ToBase64String(abToken).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            s_oTokens[strToken] = Tuple.Create(oIdentity, DateTime.UtcNow + tsExpiresAfter);
            return strToken;
        }

        public static ClaimsIdentity Find(string strToken)
        {
            if (s_oTokens.TryGetValue(strToken, out var oEntry))
            {
                if (oEntry.Item2 > DateTime.UtcNow)
                {
                    return oEntry.Item1;
                }
                s_oTokens.TryRemove(strToken, out _);
            }
            return null;
        }
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Owin
{
    public static class SecurityAppBuilderExtensions
    {
        /// <summary>
        /// Answers the resource-owner password grant at the token endpoint; an http request passes on unless AllowInsecureHttp
        /// </summary>
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions oOptions)
        {
            return app.Use(async (oContext, fnNext) =>
            {
                if (!string.Equals(oContext.Request.Path, oOptions.TokenEndpointPath.Value, StringComparison.OrdinalIgnoreCase) || oContext.Request.Method != "POST"
                    || (!oOptions.AllowInsecureHttp && oContext.Request.Uri.Scheme != Uri.UriSchemeHttps))
                {
                    await fnNext();
                    return;
                }
                string strBody;
                using (var oReader = new StreamReader(oContext.Request.Body, Encoding.UTF8))
                {
                    strBody = await oReader.ReadToEndAsync();
                }
                var oForm = HttpUtility.ParseQueryString(strBody);
                // Only the password grant is answered here; Katana's server also handles
                // authorization_code, refresh_token, client_credentials and custom grants.
                if (oForm["grant_type"] != "password")
                {
                    await WriteJson(oContext, 400, new { error = "unsupported_grant_type" });
                    return;
                }
                var oClient = new OAuthValidateClientAuthenticationContext();
                await oOptions.Provider.ValidateClientAuthentication(oClient);
                if (!oClient.IsValidated)
                {
                    await WriteJson(oContext, 400, new { error = oClient.Error ?? "invalid_client", error_description = oClient.ErrorDescription });
                    return;
                }
                var oGrant = new OAuthGrantResourceOwnerCredentialsContext(oOptions, oForm["username"], oForm["password"]);
                await oOptions.Provider.GrantResourceOwnerCredentials(oGrant);
                if (!oGrant.IsValidated)
                {
                    await WriteJson(oContext, 400, new { error = oGrant.Error ?? "invalid_grant", error_description = oGrant.ErrorDescription });
                    return;
                }
                var strToken = TokenStore.Issue(oGrant.Identity, oOptions.AccessTokenExpireTimeSpan);
                await WriteJson(oContext, 200, new { access_token = strToken, token_type = "bearer", expires_in = (long)oOptions.AccessTokenExpireTimeSpan.TotalSeconds });
            });
        }

        /// <summary>
        /// A valid unexpired bearer token makes its identity the request's user
        /// </summary>
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions oOptions)
        {
            // The options are ignored and have no members: unlike Katana there is no provider or
            // token format, so only tokens issued by this process's authorization server are
            // accepted.
            return app.Use((oContext, fnNext) =>
            {
                var strAuthorization = oContext.Request.Headers["Authorization"];
                if (strAuthorization != null && strAuthorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    var oIdentity = TokenStore.Find(strAuthorization.Substring(7).Trim());
                    if (oIdentity != null)
                    {
                        oContext.Request.User = new ClaimsPrincipal(oIdentity);
                    }
                }
                return fnNext();
            });
        }

        /// <summary>
        /// Allows every origin, method and header; answers preflight requests itself
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions oOptions)
        {
            // The options are ignored, so every origin is allowed whatever is passed, unlike
            // Katana, which follows the policy provider of the given options.
            return app.Use((oContext, fnNext) =>
            {
                var strOrigin = oContext.Request.Headers["Origin"];
                if (strOrigin == null)
                {
                    return fnNext();
                }
                oContext.Response.AddHeader("Access-Control-Allow-Origin", strOrigin);
                oContext.Response.AddHeader("Access-Control-Allow-Credentials", "true");
                var strPreflightMethod = oContext.Request.Headers["Access-Control-Request-Method"];
                if (oContext.Request.Method == "OPTIONS" && strPreflightMethod != null)
                {
                    oContext.Response.AddHeader("Access-Control-Allow-Methods", strPreflightMethod);
                    var strHeaders = oContext.Request.Headers["Access-Control-Request-Headers"];
                    if (strHeaders != null)
                    {
                        oContext.Response.AddHeader("Access-Control-Allow-Headers", strHeaders);
                    }
                    oContext.Response.StatusCode = 200;
                    return Task.CompletedTask;
                }
                return fnNext();
            });
        }

        private static async Task WriteJson(OwinContext oContext, int nStatus, object oBody)
        {
            var abBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(oBody, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            oContext.Response.StatusCode = nStatus;
            oContext.Response.ContentType = "application/json;charset=UTF-8";
            oContext.Response.AddHeader("Cache-Control", "no-cache");
            await oContext.Response.OutputStream.WriteAsync(abBody, 0, abBody.Length);
        }
    }
}
