/*
 * Answers a GET with 200 and whatever ICompanyDBService.GetCompanyInfo returns, serialized as
 * JSON; Autofac injects the service through the constructor.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using VELRITOR.Service;

namespace NORSATEC.Controllers
{
    /// <summary>
    /// The company's information with its support status.
    /// </summary>
    public class CompanyController : DallanorAuthorizedAPIController
    {
        private readonly ICompanyDBService svc;

        public CompanyController(ICompanyDBService Service)
        {
            svc = Service;
        }

        public async Task<HttpResponseMessage> Get()
        {
            return Request.CreateResponse(HttpStatusCode.OK, await svc.GetCompanyInfo());
        }
    }
}
