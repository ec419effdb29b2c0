/*
 * AuthenticateAsync decodes the Basic header and looks the user up through the IUserDBService from
 * the request's dependency scope. It then sets either a claims principal or a 401 error result.
 * ChallengeAsync afterwards wraps whatever result the pipeline produced, so that a 401 gains the
 * Basic challenge header. The filter keeps no state between requests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;
using System.Web.Http.Results;
using VELRITOR.Service;

namespace NORSATEC.Filters
{
    /// <summary>
    /// Signs the caller in from the Basic Authorization header. The user's permissions become the
    /// principal's claims, priv as type and perm as value. Bad credentials give 401, and every 401
    /// carries a Basic challenge.
    /// </summary>
    public class IdentityBasicAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        private const string Scheme = "Basic";

        /// <summary>
        /// Only one instance of this filter may be applied to a single controller or action.
        /// </summary>
        public bool AllowMultiple => false;

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var authorization = context.Request.Headers.Authorization;
            // Without Basic credentials no principal is set, and Authorize refuses the request.
            if (authorization == null || authorization.Scheme != Scheme) return;

            var credentials = parseCredentials(authorization.Parameter);
            if (credentials == null)
            {
                // A Basic header that cannot be parsed is refused outright rather than treated as
                // anonymous. ChallengeAsync fills in the empty challenge list.
                context.ErrorResult = new UnauthorizedResult(new AuthenticationHeaderValue[0], context.Request);
                return;
            }

            // The service is taken from the request's scope because the container does not create
            // this attribute, so the service lives only as long as that scope.
            var users = (IUserDBService)context.Request.GetDependencyScope().GetService(typeof(IUserDBService));
            var user = await users.GetUser(credentials.Item1, credentials.Item2);
            if (user == null)
            {
                context.ErrorResult = new UnauthorizedResult(new AuthenticationHeaderValue[0], context.Request);
                return;
            }

            var claims = user.Permissions.Select(p => new Claim(p.Key, p.Value));
            context.Principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme));
        }

        /// <summary>
        /// Gives user name and password from the header's parameter, or null when it does not hold
        /// base64 "user:password".
        /// </summary>
        private static Tuple<string, string> parseCredentials(string parameter)
        {
            if (string.IsNullOrEmpty(parameter)) return null;
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(parameter));
            }
            catch (FormatException)
            {
                return null;
            }
            // Only the first colon splits, so a password may contain colons: ann:a:b gives user
            // ann and password a:b. An empty user or password is passed on as empty.
            var colon = decoded.IndexOf(':');
            if (colon < 0) return null;
            return Tuple.Create(decoded.Substring(0, colon), decoded.Substring(colon + 1));
        }

        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
            context.Result = new ChallengeOnUnauthorizedResult(context.Result);
            return Task.FromResult(0);
        }

        private class ChallengeOnUnauthorizedResult : IHttpActionResult
        {
            private readonly IHttpActionResult inner;

            public ChallengeOnUnauthorizedResult(IHttpActionResult inner)
            {
                this.inner = inner;
            }

            public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            {
                var response = await inner.ExecuteAsync(cancellationToken);
                // Only 401 responses get the header, and the Basic challenge, without a realm, is
                // added to any challenges already present.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    response.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue(Scheme));
                return response;
            }
        }
    }
}
