using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using VELRITOR.Service;

namespace NORSATEC.Controllers
{
    /// <summary>
    /// The list of values stored under one key: customerType, city or province.
    /// </summary>
    public class AttributesController : DallanorAuthorizedAPIController
    {
        private readonly IAttributeDBService svc;

        public AttributesController(IAttributeDBService Service)
        {
            svc = Service;
        }

        [Route("api/attributes/key={key}")]
        public async Task<HttpResponseMessage> Get(string key)
        {
            return Request.CreateResponse(HttpStatusCode.OK, await svc.GetItems(key));
        }
    }
}
