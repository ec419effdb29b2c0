using System.Collections.Generic;

namespace NORSATEC.StateModels
{
    /// <summary>
    /// A vehicle as clients see it. In camel case the names are the ones that
    /// VehicleDBService.CreateVehicleFromDynamic reads, so a state can be sent back as a request.
    /// </summary>
    public class VehicleState
    {
        public int Id { get; set; }
        public int OwnerId { get; set; }
        public int Year { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Plate { get; set; }
        public string Vin { get; set; }
        public string AaiaCarId { get; set; }
        public string Ac { get; set; }
        public string AlldataCarId { get; set; }
        public string Colour { get; set; }
        public string Doors { get; set; }
        public string Driver { get; set; }
        public string Engine { get; set; }
        public bool Km { get; set; }
        public int Odometer { get; set; }
        public string Province { get; set; }
        public string Transmission { get; set; }
        public string UnitNumber { get; set; }
        public List<Link> Links { get; } = new List<Link>();
    }
}
