/*
 * Maps a Customer field by field to the CustomerState sent to clients and adds one self link built
 * from the customer's id.
 */
using NORSATEC.StateModels;
using VELRITOR.Model;

namespace NORSATEC.Infrastructure
{
    public class CustomerStateFactory : IStateFactory<Customer, CustomerState>
    {
        private readonly CustomerLinkFactory links;

        public CustomerStateFactory(CustomerLinkFactory linkFactory)
        {
            links = linkFactory;
        }

        public CustomerState Create(Customer item)
        {
            // Links has no setter, so the initializer adds to the list that CustomerState already
            // holds. For id 7 the href ends in api/customer/7 through the DefaultApi route.
            return new CustomerState
            {
                Id = item.Id,
                Company = item.Company,
                FirstName = item.FirstName,
                LastName = item.LastName,
                Street = item.Street,
                City = item.City,
                Province = item.Province,
                Postal = item.Postal,
                Email = item.Email,
                HomeTelephone = item.HomeTelephone,
                BusinessTelephone = item.BusinessTelephone,
                CustomerType = item.CustomerType,
                Links = { links.Self(item.Id.ToString(), "DefaultApi") }
            };
        }
    }
}
