/*
 * A collection of customer states with links of its own.
 */
using System.Collections.Generic;

namespace NORSATEC.StateModels
{
    public class CustomersState
    {
        public IEnumerable<CustomerState> Customers { get; set; }
        public List<Link> Links { get; } = new List<Link>();
    }
}
