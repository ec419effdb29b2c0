/*
 * Holds a vehicle's identity, owner and descriptive details; string fields default to empty and KM
 * defaults to true.
 */
namespace VELRITOR.Model
{
    public class Vehicle
    {
        public int Id { get; set; }

        /// <summary>
        /// Zero counts as missing when the enf_ymm policy is enforced.
        /// </summary>
        public int Year { get; set; }

        /// <summary>
        /// Validation requires a non-null Owner whose Id the customer service can still find.
        /// </summary>
        public Customer Owner { get; set; }
        
        public string VIN { get; set; } = "";
        public string Make { get; set; } = "";
        public string Model { get; set; } = "";
        public string AlldataCarID { get; set; } = "";
        public string UnitNumber { get; set; } = "";
        public string Doors { get; set; } = "";
        public string Colour { get; set; } = "";
        public string Transmission {get; set; } = "";
        public string Driver {get; set; } = "";

        public bool KM { get; set; } = true;
        public string AC { get; set; } = "";
        public string AAIACarID { get; set; } = "";
        public string Engine { get; set; } = "";

        public int Odometer { get; set; }
        public string Province { get; set; } = "";
        public string Plate { get; set; } = "";

        public int TStamp { get; set; }
    }
}
