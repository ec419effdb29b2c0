using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;
using Autofac;
using VELRITOR.Model;
using VELRITOR.Service;
using NORSATEC.Infrastructure;
using NORSATEC.Filters;

namespace NORSATEC.Controllers
{
    /// <summary>
    /// Controller for customer records. Reads are open to any caller the base class admits, while
    /// adding and updating also require the "a20" claim set to "Yes".
    /// </summary>
    public class CustomerController : DallanorAuthorizedAPIController
    {
        private ReadWriteDBService<Customer> svc;

        /// <summary>
        /// The link and state factories depend on the current Request, so they are built in
        /// Initialize rather than in the constructor.
        /// </summary>
        private CustomerStateFactory stateFactory;

        private CustomerLinkFactory linkFactory;

        private const string AddUpdateCustomerPermission = "a20";

        /// <summary>
        /// Initialize Data Context for Customer 
        /// </summary>
        /// <param name="Service"></param>
        public CustomerController(ReadWriteDBService<Customer> Service)
        {
            this.svc = Service;
        }

        /// <summary>
        /// Initialize linkfactory and statefactory
        /// </summary>
        /// <param name="controllerContext"></param>
        protected override void Initialize(System.Web.Http.Controllers.HttpControllerContext controllerContext)
        {
            // The base call must run first, because Request is only populated once the controller
            // context has been applied.
            base.Initialize(controllerContext);
            linkFactory = new CustomerLinkFactory(Request);
            stateFactory = new CustomerStateFactory(linkFactory);
        }
        
        /// <summary>
        /// Gets a list of customer
        /// </summary>
        /// <returns>Http 200 OK  with json data about customer</returns>
        public async Task<HttpResponseMessage> Get()
        {
            var result = await svc.GetNewest(getRequestTopCount(100));

            return Request.CreateResponse(HttpStatusCode.OK, createCustomerState(result));
        }

        /// <summary>
        /// Every read and update response goes through this method, so a single customer is also
        /// returned as a one-item collection with a "self" link.
        /// </summary>
        private StateModels.CustomersState createCustomerState(IEnumerable<Customer> result)
        {
            return new StateModels.CustomersState()
            {
                Customers = result.Select(i => stateFactory.Create(i)),
                Links =
                {
                    new StateModels.Link()
                    {
                        // The "self" link echoes the exact request URI, including any search
                        // query.
                        Href = Request.RequestUri,
                        Rel = "self"
                    }
                }
            };
        }

        /// <summary>
        /// Gets a list of customers matching the search text
        /// </summary>
        /// <param name="searchText">text to search</param>
        /// <returns>Http 200 OK  with json data about customer</returns>
        public async Task<HttpResponseMessage> Get(string searchText)
        {
            // The search text is unescaped a second time. For example, "a%2520b" is decoded by
            // routing to "a%20b" and then here to "a b".
            var result = await svc.Search(Uri.UnescapeDataString(searchText), getRequestTopCount(100));

            return Request.CreateResponse(HttpStatusCode.OK, createCustomerState(result));
        }

        /// <summary>
        /// Gets details for customer
        /// </summary>
        /// <param name="id">id of customer</param>
        /// <returns>Http 200 OK  with json data about customer</returns>
        public async Task<HttpResponseMessage> Get(int id)
        {
            var result = await svc.GetById(id);
            if (result == null)
                return new HttpResponseMessage(HttpStatusCode.NotFound);

            // A single customer is wrapped in a list so it has the same response shape as the list
            // endpoints.
            return Request.CreateResponse(HttpStatusCode.OK, createCustomerState(new List<Customer>() { result }));
        }

        /// <summary>
        ///  Adding new customer
        /// </summary>
        /// <param name="customerRequest"> request containing information about the customer</param>
        /// <returns> Http 201 Created  </returns>
        /// <exception cref="InvalidOperationException">customerRequest is not valid type</exception>
        [ClaimsAuthorizationActionFilter(ClaimType = AddUpdateCustomerPermission, ClaimValue = "Yes")]
        public async Task<HttpResponseMessage> Post( dynamic customerRequest)
        {
            Customer newCustomer = await svc.AddNew(CustomerDBService.CreateCustomerFromDynamic(customerRequest));

            var resp = Request.CreateResponse(HttpStatusCode.Created);
            // The Location header points at the new customer through the "DefaultApi" route, so it
            // depends on the Id that AddNew returns.
            resp.Headers.Location = linkFactory.Self(newCustomer.Id.ToString(), "DefaultApi").Href;

            return resp;
        }

        /// <summary>
        /// Updating Customer
        /// </summary>
        /// <param name="id">id of the customer to update</param>
        /// <param name="customerUpdate">request containing information to update the customer</param>
        /// <returns> Http 200 OK  with json data about customer</returns>
        [ClaimsAuthorizationActionFilter(ClaimType = AddUpdateCustomerPermission, ClaimValue = "Yes")]
        public async Task<HttpResponseMessage> Put(int id, dynamic customerUpdate)
        {
            // The route id, not the body's, decides which customer is changed.
            Customer modifiedCust = CustomerDBService.CreateCustomerFromDynamic(customerUpdate);
            modifiedCust.Id = id;
            await svc.Update(modifiedCust);

            return Request.CreateResponse(HttpStatusCode.OK, createCustomerState(new List<Customer>() { modifiedCust }));
        }
    }
}
