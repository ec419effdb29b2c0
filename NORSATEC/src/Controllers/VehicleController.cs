/*
 * Serves vehicle records over an authenticated Web API: reads return the newest records, search
 * results, one record by id, or a customer's vehicles, and writes add or update a record from a
 * loosely typed body. Each read awaits the injected vehicle service, then passes every Vehicle
 * through the state factory, and list results also get a self link to the request URI. Initialize
 * must run before any action, because it builds both factories from the current request. Adding
 * and updating also need the permission claim checked by the filter.
 */
using VELRITOR.Model;
using VELRITOR.Service;
using NORSATEC.Filters;
using NORSATEC.Infrastructure;
using NORSATEC.StateModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;

namespace NORSATEC.Controllers
{

    public class VehicleController : DallanorAuthorizedAPIController
    {
        /// <summary>
        /// Injected through the constructor; every action reads and writes vehicles only through
        /// this service.
        /// </summary>
        private readonly IVehicleDBService svc;
        private VehicleLinkFactory linkFactory;
        private IStateFactory<Vehicle, VehicleState> stateFactory;

        //Claims
        private const string AddUpdateVehiclePermission = "a90";

        protected override void Initialize(HttpControllerContext controllerContext)
        {
            //set up up urlHelper (requires request to be available);
            base.Initialize(controllerContext);

            // Both factories need Request, which is available only after base.Initialize, so they
            // cannot be built in the constructor; the state factory shares this link factory.
            linkFactory = new VehicleLinkFactory(Request);
            stateFactory = new VehicleStateFactory(linkFactory);
        }

        //Constructor
        public VehicleController(IVehicleDBService Service)
        {
            svc = Service;
        }

        // GET All
        public async Task<HttpResponseMessage> Get()
        {
            // Stays at 100 unless the x-lank-topCount header holds a valid integer; a header of
            // "25" passes 25, while "abc" keeps 100.
            var result = await svc.GetNewest(getRequestTopCount(100));

            return Request.CreateResponse<VehiclesState>(
                HttpStatusCode.OK,
                createVehicleState(result));
        }

        private VehiclesState createVehicleState(IEnumerable<Vehicle> result)
        {
            // Vehicles is a deferred Select, so the state factory runs when the response is
            // enumerated; Links uses a collection initializer, which adds to the existing
            // collection instead of replacing it.
            return new VehiclesState
            {
                Vehicles = result.Select(i => stateFactory.Create(i)),
                Links = { new Link { Href = Request.RequestUri, Rel = "self" } }
            };
        }

        // GET Search
        public async Task<HttpResponseMessage> Get(string searchText)
        {
            var result = await svc.Search(searchText, getRequestTopCount(100));

            return Request.CreateResponse<VehiclesState>(
                HttpStatusCode.OK,
                createVehicleState(result));
        }

        // GET Single
        public async Task<HttpResponseMessage> Get(int id)
        {
            var result = await svc.GetById(id);
            // A null from the service means no such record, and the 404 carries no body.
            if (result == null)
                return new HttpResponseMessage(HttpStatusCode.NotFound);

            return Request.CreateResponse<VehicleState>(
                HttpStatusCode.OK,
                stateFactory.Create(result));
        }

        /// <summary>
        /// Shares its route template with the search action below, which also needs searchText.
        /// </summary>
        [Route("api/customer/{customerId}/vehicle")]
        public async Task<HttpResponseMessage> GetVehiclesByCustomer(int customerId)
        {
            var result = await svc.GetVehiclesByCustomer(customerId);

            return Request.CreateResponse<VehiclesState>(
                HttpStatusCode.OK,
                createVehicleState(result));
        }

        /// <summary>
        /// Without this attribute, Web API would not map GET to this method, because its name does
        /// not start with Get.
        /// </summary>
        [AcceptVerbs("Get")]
        [Route("api/customer/{customerId}/vehicle")]
        public async Task<HttpResponseMessage> SearchVehiclesByCustomerWithSearch(int customerId, string searchText)
        {
            var result = await svc.SearchVehiclesByCustomer(customerId, searchText);

            return Request.CreateResponse<VehiclesState>(
                HttpStatusCode.OK,
                createVehicleState(result));
        }

        // POST new
        [ClaimsAuthorizationActionFilter(ClaimType = AddUpdateVehiclePermission, ClaimValue = "Yes")]
        public async Task<HttpResponseMessage> Post([FromBody]dynamic vehicleNew)
        {
            //Create valid model from the body object
            Vehicle vehicle = VehicleDBService.CreateVehicleFromDynamic(vehicleNew);
            // The returned record's Id builds the Location header below.
            var newRecord = await svc.AddNew(vehicle);

            //Built a valid response
            var response = Request.CreateResponse(HttpStatusCode.Created);
            // The 201 response has no body; Location gives the new record's URL, built from the
            // DefaultApi route and the new id.
            response.Headers.Location = linkFactory.Self(newRecord.Id.ToString(), "DefaultApi").Href;
            return response;
        }

        // PUT Update
        [ClaimsAuthorizationActionFilter(ClaimType = AddUpdateVehiclePermission, ClaimValue = "Yes")]
        public async Task<HttpResponseMessage> Put(int id, [FromBody]dynamic vehicleUpdate)
        {
            //Get current record
            var record = await svc.GetById(id);
            //Is there anything to update?
            if (record != null)
            {
                // Applies the body's values onto the fetched record, which is then passed to
                // Update.
                VehicleDBService.UpdateVehicleFromDynamic(vehicleUpdate, record);
                //Send update request
                await svc.Update(record);
                // The reply has no body, so the updated record is not echoed back.
                return Request.CreateResponse(HttpStatusCode.OK);
            }
            else
                return new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }
}
