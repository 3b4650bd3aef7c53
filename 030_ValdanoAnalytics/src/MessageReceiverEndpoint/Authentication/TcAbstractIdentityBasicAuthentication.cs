using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;

namespace Valdano.Analytics.MessageReceiverEndpoint.Authentication
{
    /// <summary>
    /// Web API authentication filter for the HTTP Basic scheme: reads user name and password from the
    /// Authorization header and lets the derived class check them. A request without Basic credentials
    /// passes on unauthenticated; bad credentials answer 401. Every 401 carries a Basic challenge.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public abstract class TcAbstractIdentityBasicAuthentication : Attribute, IAuthenticationFilter
    {
        public bool AllowMultiple => false;

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var authorization = context.Request.Headers.Authorization;

            if (authorization == null || authorization.Scheme != "Basic")
            {
                return;
            }

            if (string.IsNullOrEmpty(authorization.Parameter))
            {
                context.ErrorResult = new TcAuthenticationFailureResult("Missing credentials", context.Request);
                return;
            }

            var userNameAndPassword = ExtractUserNameAndPassword(authorization.Parameter);
            if (userNameAndPassword == null)
            {
                context.ErrorResult = new TcAuthenticationFailureResult("Invalid credentials", context.Request);
                return;
            }

            var principal = await AuthenticateAsync(userNameAndPassword.Item1, userNameAndPassword.Item2, cancellationToken);
            if (principal == null)
            {
                context.ErrorResult = new TcAuthenticationFailureResult("Invalid username or password", context.Request);
            }
            else
            {
                context.Principal = principal;
            }
        }

        protected abstract Task<IPrincipal> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken);

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            context.Result = new TcAddChallengeOnUnauthorizedResult(new AuthenticationHeaderValue("Basic"), context.Result);
            return Task.FromResult(0);
        }

        private static Tuple<string, string> ExtractUserNameAndPassword(string authorizationParameter)
        {
            string decodedCredentials;
            try
            {
                decodedCredentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorizationParameter));
            }
            catch (FormatException)
            {
                return null;
            }

            var colonIndex = decodedCredentials.IndexOf(':');
            if (colonIndex < 0)
            {
                return null;
            }

            return Tuple.Create(decodedCredentials.Substring(0, colonIndex), decodedCredentials.Substring(colonIndex + 1));
        }

        private class TcAuthenticationFailureResult : IHttpActionResult
        {
            private readonly string mReasonPhrase;
            private readonly HttpRequestMessage mRequest;

            public TcAuthenticationFailureResult(string reasonPhrase, HttpRequestMessage request)
            {
                mReasonPhrase = reasonPhrase;
                mRequest = request;
            }

            public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            {
                var response = new HttpResponseMessage(HttpStatusCode.Unauthorized)
                {
                    RequestMessage = mRequest,
                    ReasonPhrase = mReasonPhrase
                };
                return Task.FromResult(response);
            }
        }

        private class TcAddChallengeOnUnauthorizedResult : IHttpActionResult
        {
            private readonly AuthenticationHeaderValue mChallenge;
            private readonly IHttpActionResult mInnerResult;

            public TcAddChallengeOnUnauthorizedResult(AuthenticationHeaderValue challenge, IHttpActionResult innerResult)
            {
                mChallenge = challenge;
                mInnerResult = innerResult;
            }

            public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            {
                var response = await mInnerResult.ExecuteAsync(cancellationToken);

                if (response.StatusCode == HttpStatusCode.Unauthorized &&
                    !response.Headers.WwwAuthenticate.Contains(mChallenge))
                {
                    response.Headers.WwwAuthenticate.Add(mChallenge);
                }

                return response;
            }
        }
    }
}
