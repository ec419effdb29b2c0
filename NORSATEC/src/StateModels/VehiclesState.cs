/*
 * A collection of vehicle states with links of its own.
 */
using System.Collections.Generic;

namespace NORSATEC.StateModels
{
    public class VehiclesState
    {
        public IEnumerable<VehicleState> Vehicles { get; set; }
        public List<Link> Links { get; } = new List<Link>();
    }
}
