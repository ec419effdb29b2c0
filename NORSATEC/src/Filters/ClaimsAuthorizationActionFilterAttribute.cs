using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace NORSATEC.Filters
{
    /// <summary>
    /// Refuses with 403 a caller whose principal lacks the claim ClaimType with the value ClaimValue.
    /// </summary>
    public class ClaimsAuthorizationActionFilterAttribute : ActionFilterAttribute
    {
        public string ClaimType { get; set; }
        public string ClaimValue { get; set; }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var principal = actionContext.RequestContext.Principal as ClaimsPrincipal;
            if (principal == null || !principal.HasClaim(ClaimType, ClaimValue))
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden);
        }
    }
}
