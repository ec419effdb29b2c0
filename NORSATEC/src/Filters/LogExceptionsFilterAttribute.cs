using System.Diagnostics;
using System.Web.Http.Filters;

namespace NORSATEC.Filters
{
    /// <summary>
    /// Logs every exception an action throws, through Trace. The answer is left to Web API.
    /// </summary>
    public class LogExceptionsFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            var request = actionExecutedContext.Request;
            Trace.TraceError("{0} {1}: {2}", request.Method, request.RequestUri, actionExecutedContext.Exception);
        }
    }
}
