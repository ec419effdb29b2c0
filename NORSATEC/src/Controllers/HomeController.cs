/*
 * Builds the API's entry-point document on every GET, with nothing cached between requests. A
 * single method creates an empty home document, derives an absolute API root from the request,
 * then appends one link per top-level resource. Each link pairs a relation name and URL template
 * with hints for the allowed HTTP methods, the body type accepted on POST where POST is allowed,
 * and the media types returned. The links appear in the document in the order they are added, and
 * the finished document is written straight into the response body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using Tavis;
using Tavis.Home;
using Tavis.IANA;

namespace NORSATEC.Controllers
{
    /// <summary>
    /// Publishes a home document that lists every top-level resource with its allowed methods and
    /// media types. Clients discover URL templates here rather than hard-coding them.
    /// </summary>
    public class HomeController : VelriTorController
    {
        public HttpResponseMessage Get()
        {
            // The document is created fresh for each request, so resources added here never carry
            // over to another call.
            var homedoc = new HomeDocument();
            // The root is built from the scheme, host and port only, plus "/api". Any
            // virtual-directory path in the request is dropped, so links assume the API sits at
            // the host root.
            var apiRootLink = Request.RequestUri.GetLeftPart(UriPartial.Authority) + "/api";

            // Company is read-only, so its hints allow GET alone and omit AcceptPostHint.
            var companyLink = new Link()
            {
                Relation = "Company",
                Target = new Uri(apiRootLink + "/company", UriKind.Absolute),
            };
            companyLink.AddHint<AllowHint>(h =>
            {
                h.AddMethod(HttpMethod.Get);
            });
            companyLink.AddHint<FormatsHint>(h => h.AddMediaType("application/json"));
            homedoc.AddResource(companyLink);

            // The customer collection is the only customer link that allows POST, which is how new
            // customers are created.
            var customersLink = new Link()
            {
                Relation = "Customers",
                Target = new Uri(apiRootLink + "/customer", UriKind.Absolute),
            };
            // This single AllowHint variable is reassigned before each resource that needs several
            // methods. Each link must get a fresh instance, or later AddMethod calls would change
            // hints already attached.
            var allowHint = new AllowHint();
            allowHint.AddMethod(HttpMethod.Get);
            allowHint.AddMethod(HttpMethod.Post);
            customersLink.AddHint(allowHint);
            // AcceptPostHint is added only to resources that allow POST, and it lists the body
            // type a POST accepts.
            customersLink.AddHint<AcceptPostHint>(p => p.AddMediaType("application/json"));
            // Collections advertise both plain JSON and the collection media type, while
            // single-item links advertise plain JSON only.
            customersLink.AddHint<FormatsHint>(h =>
            {
                h.AddMediaType("application/json");
                h.AddMediaType("application/vnd.collection+json");
            });
            homedoc.AddResource(customersLink);

            // The {id} placeholder is left in the target for the client to fill in; expanding it
            // with 42 gives /api/customer/42, the URL that GET and PUT act on.
            var customerEditLink = new Link()
            {
                Relation = "Customer",
                Target = new Uri(apiRootLink + "/customer/{id}", UriKind.Absolute),
            };
            // A fresh hint is needed here because the earlier one is already attached to the
            // customers link.
            allowHint = new AllowHint();
            allowHint.AddMethod(HttpMethod.Get);
            allowHint.AddMethod(HttpMethod.Put);
            customerEditLink.AddHint(allowHint);
            customerEditLink.AddHint<FormatsHint>(h => h.AddMediaType("application/json"));
            homedoc.AddResource(customerEditLink);

            // The {?searchtext} form adds a query parameter, so the value "smith" expands to
            // /api/customer?searchtext=smith, whose name matches the searchText argument of the
            // customer search action.
            var customerSearchLink = new Link()
            {
                Relation = "Customer Search",
                Target = new Uri(apiRootLink + "/customer{?searchtext}", UriKind.Absolute)
            };
            customerSearchLink.AddHint<AllowHint>(h =>
            {
                h.AddMethod(HttpMethod.Get);
            });
            customerSearchLink.AddHint<FormatsHint>(h =>
            {
                h.AddMediaType("application/json");
                h.AddMediaType("application/vnd.collection+json");
            });
            homedoc.AddResource(customerSearchLink);

            // The customer's vehicles are nested under the customer's id and are advertised as GET
            // only, so no creation method is listed for them.
            var customerVehicleLink = new Link()
            {
                Relation = "Customer Vehicles",
                Target = new Uri(apiRootLink + "/customer/{customerId}/vehicle", UriKind.Absolute)
            };
            customerVehicleLink.AddHint<AllowHint>(h =>
            {
                h.AddMethod(HttpMethod.Get);
            });
            customerVehicleLink.AddHint<FormatsHint>(h =>
            {
                h.AddMediaType("application/json");
                h.AddMediaType("application/vnd.collection+json");
            });
            homedoc.AddResource(customerVehicleLink);

            var customerVehicleSearchLink = new Link()
            {
                Relation = "Customer Vehicles Search",
                Target = new Uri(apiRootLink + "/customer/{customerId}/vehicle{?searchtext}", UriKind.Absolute)
            };
            customerVehicleSearchLink.AddHint<AllowHint>(h =>
            {
                h.AddMethod(HttpMethod.Get);
            });
            customerVehicleSearchLink.AddHint<FormatsHint>(h =>
            {
                h.AddMediaType("application/json");
                h.AddMediaType("application/vnd.collection+json");
            });
            homedoc.AddResource(customerVehicleSearchLink);

            // Vehicles mirror customers: the collection allows GET and POST, and a separate item
            // link allows GET and PUT.
            var vehiclesLink = new Link()
            {
                Relation = "Vehicles",
                Target = new Uri(apiRootLink + "/vehicle", UriKind.Absolute),
            };
            allowHint = new AllowHint();
            allowHint.AddMethod(HttpMethod.Get);
            allowHint.AddMethod(HttpMethod.Post);
            vehiclesLink.AddHint(allowHint);
            vehiclesLink.AddHint<AcceptPostHint>(p => p.AddMediaType("application/json"));
            vehiclesLink.AddHint<FormatsHint>(h =>
            {
                h.AddMediaType("application/json");
                h.AddMediaType("application/vnd.collection+json");
            });
            homedoc.AddResource(vehiclesLink);

            var vehicleEditLink = new Link()
            {
                Relation = "Vehicle",
                Target = new Uri(apiRootLink + "/vehicle/{id}", UriKind.Absolute)
            };
            // Reassigned again so the vehicle item link gets its own GET and PUT list, apart from
            // the vehicles collection hint.
            allowHint = new AllowHint();
            allowHint.AddMethod(HttpMethod.Get);
            allowHint.AddMethod(HttpMethod.Put);
            vehicleEditLink.AddHint(allowHint);
            vehicleEditLink.AddHint<FormatsHint>(h => h.AddMediaType("application/json"));
            homedoc.AddResource(vehicleEditLink);

            // The query template works as it does for customer search, only rooted at
            // /api/vehicle.
            var vehicleSearchLink = new Link()
            {
                Relation = "Vehicle Search",
                Target = new Uri(apiRootLink + "/vehicle{?searchtext}", UriKind.Absolute)
            };
            vehicleSearchLink.AddHint<AllowHint>(h =>
            {
                h.AddMethod(HttpMethod.Get);
            });
            vehicleSearchLink.AddHint<FormatsHint>(h =>
            {
                h.AddMediaType("application/json");
                h.AddMediaType("application/vnd.collection+json");
            });
            homedoc.AddResource(vehicleSearchLink);

            // Settings is advertised as GET only, so clients are not told of any way to change
            // settings through this document.
            var settingsLink = new Link()
            {
                Relation = "Settings",
                Target =  new Uri(apiRootLink + "/settings",  UriKind.Absolute)
            };
            settingsLink.AddHint<AllowHint>(h =>
            {                        
                h.AddMethod(HttpMethod.Get);
            });
            // Unlike every other resource, settings is advertised as HTML.
            settingsLink.AddHint<FormatsHint>(h => h.AddMediaType("text/html"));
            homedoc.AddResource(settingsLink);

            // Here the literal text "key=" sits inside the path, not the query, so the key "color"
            // expands to /api/attributes/key=color.
            var rootAttributesLink = new Link()
            {
                Relation = "Attributes",
                Target = new Uri(apiRootLink + "/attributes/key={key}", UriKind.Absolute)
            };
            rootAttributesLink.AddHint<AllowHint>(h =>
            {
                h.AddMethod(HttpMethod.Get);
            });
            rootAttributesLink.AddHint<FormatsHint>(h => h.AddMediaType("application/json"));
            // This is the last resource added, so it comes last among the document's resources.
            homedoc.AddResource(rootAttributesLink);


            // HomeContent serializes the document with its own home-document media type.
            // RequestMessage is set because the response is built by hand rather than through
            // Request.CreateResponse.
            return new HttpResponseMessage
            {
                RequestMessage = Request,
                Content = new HomeContent(homedoc)
            };
        }
    }
}
