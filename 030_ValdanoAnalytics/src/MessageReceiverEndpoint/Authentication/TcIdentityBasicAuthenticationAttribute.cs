/*
 * Checks a Basic-authentication user name and password against one fixed pair. On a match it
 * builds a claims principal named after the user. On any mismatch it returns null instead of a
 * principal.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Valdano.Analytics.MessageReceiverEndpoint.Authentication
{
    public class TcIdentityBasicAuthenticationAttribute : TcAbstractIdentityBasicAuthentication
    {
        protected override async Task<IPrincipal> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // check username and password
            if (!((userName == "<analytics-user>") && (password == "<analytics-password>")))
            {
                return null;
            }

            var claim = new Claim(ClaimTypes.Name, userName);
            // The non-empty "Basic" authentication type makes ClaimsIdentity report
            // IsAuthenticated as true; without it the principal would count as anonymous.
            var claimsIdentity = new ClaimsIdentity(new List<Claim> { claim }, "Basic");

            return new ClaimsPrincipal(claimsIdentity);
        }
    }
}
