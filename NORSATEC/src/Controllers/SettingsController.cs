using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Caching;
using System.Web.Http;

namespace NORSATEC.Controllers
{
    public class SettingsController : VelriTorController
    {
        public HttpResponseMessage Get()
        {
            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);
            // <setting up caching>
            string settingsPage = (String)HttpRuntime.Cache["settingsPage"];
            if (settingsPage == null)
            {
                // Read the file to save to server cache so we can use the cache instead of reading from disk on successive requests.
                settingsPage = System.IO.File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + @"\static\index.html");
                // Add does not replace an existing entry, so a concurrent request that filled the
                // slot first keeps its copy. The entry expires an absolute 60 minutes after it was
                // added.
                HttpRuntime.Cache.Add("settingsPage", settingsPage, null, DateTime.Now.AddMinutes(60), Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
            }
            response.Content = new StringContent(settingsPage);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
            // Setup the response to be cached on client for 60 minutes (browser will store file in temp directory)
            response.Headers.CacheControl = new CacheControlHeaderValue();
            // Private stops shared proxies from storing the page. Only the browser keeps it for
            // the hour.
            response.Headers.CacheControl.Private = true;
            response.Headers.CacheControl.MaxAge = TimeSpan.FromMinutes(60);
            // </setting up caching>

            return response;
        }
    }


}
