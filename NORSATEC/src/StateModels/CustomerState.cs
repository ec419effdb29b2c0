using System.Collections.Generic;

namespace NORSATEC.StateModels
{
    /// <summary>
    /// A customer as clients see it. In camel case the names are the ones that
    /// CustomerDBService.CreateCustomerFromDynamic reads, so a state can be sent back as a request.
    /// </summary>
    public class CustomerState
    {
        public int Id { get; set; }
        public string Company { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string Postal { get; set; }
        public string Email { get; set; }
        public string HomeTelephone { get; set; }
        public string BusinessTelephone { get; set; }
        public string CustomerType { get; set; }
        public List<Link> Links { get; } = new List<Link>();
    }
}
