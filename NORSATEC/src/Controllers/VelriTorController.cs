using NORSATEC.Filters;
using System;
using System.Linq;
using System.Web.Http;

namespace NORSATEC.Controllers
{
    [LogExceptionsFilter]
    public abstract class VelriTorController : ApiController
    {
        private const string TopCountRequest = "x-lank-topCount";

        protected int getRequestTopCount(int count)
        {
            if (Request.Headers.Contains(TopCountRequest))
            {
                try
                {
                    // A non-numeric or out-of-range header value makes the conversion throw, and
                    // the caller's default is then returned unchanged. The name matches in any case.
                    count = Convert.ToInt32(Request.Headers.GetValues(TopCountRequest).FirstOrDefault());
                }
                catch
                {
                    //Ignore and keep default count
                }
            }
            return count;
        }
    }
    /// <summary>
    /// Every action in subclasses needs basic-auth identity and an authenticated user.
    /// </summary>
    [IdentityBasicAuthentication]
    [Authorize]
    public abstract class DallanorAuthorizedAPIController : VelriTorController
    {
    }
}
