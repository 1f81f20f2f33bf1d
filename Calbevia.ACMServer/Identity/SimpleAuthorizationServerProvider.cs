/*
 * Issues OAuth tokens by the resource owner password grant, against the one user name and password
 * in VideoOSACMServerSettings.Current.TokenSettings. Client authentication always passes.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;
using Calbevia.ACMServer.Settings;

namespace Calbevia.ACMServer.Identity
{
    /// <summary>
    /// Resource-owner password grant: the token is issued for the user name and password of the settings' AccessTokenSettings.
    /// </summary>
    public class SimpleAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            // Every client is accepted with no client id or secret check, so only the user
            // credentials of the grant decide.
            context.Validated();
            return Task.CompletedTask;
        }

        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            var tokenSettings = VideoOSACMServerSettings.Current.TokenSettings;
            // An empty or null user name is refused, even when the configured one is also empty.
            // Both values are compared exactly, with case-sensitive ordinal string equality.
            if (string.IsNullOrEmpty(context.UserName) || context.UserName != tokenSettings.UserName || context.Password != tokenSettings.Password)
            {
                context.SetError("invalid_grant", "The user name or password is incorrect.");
                return Task.CompletedTask;
            }
            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
            identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
            // The identity carries only the name claim, under the authentication type of the
            // server options.
            context.Validated(identity);
            return Task.CompletedTask;
        }
    }
}
