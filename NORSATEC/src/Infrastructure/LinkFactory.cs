/*
 * Each subclass fixes a controller name, and Self puts that name and the id into a named route's
 * values to get an absolute link with rel self. A factory builds links only from the request it
 * was made with.
 */
using System;
using System.Net.Http;
using System.Web.Http.Routing;
using NORSATEC.StateModels;

namespace NORSATEC.Infrastructure
{
    /// <summary>
    /// Builds links to one controller's items on the current request, through the named route.
    /// </summary>
    public abstract class LinkFactory
    {
        private readonly UrlHelper urlHelper;
        private readonly string controllerName;

        protected LinkFactory(HttpRequestMessage request, string controllerName)
        {
            urlHelper = new UrlHelper(request);
            this.controllerName = controllerName;
        }

        /// <summary>
        /// With route DefaultApi and id 7, a VehicleLinkFactory gives an href ending in
        /// api/vehicle/7.
        /// </summary>
        public Link Self(string id, string routeName)
        {
            return new Link
            {
                Rel = "self",
                Href = new Uri(urlHelper.Link(routeName, new { controller = controllerName, id = id }))
            };
        }
    }

    public class CustomerLinkFactory : LinkFactory
    {
        public CustomerLinkFactory(HttpRequestMessage request) : base(request, "customer") { }
    }

    public class VehicleLinkFactory : LinkFactory
    {
        public VehicleLinkFactory(HttpRequestMessage request) : base(request, "vehicle") { }
    }
}
