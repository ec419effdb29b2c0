/*
 * Maps a Vehicle to the VehicleState sent to clients, reducing the owner to its id and adding one
 * self link through the DefaultApi route for controller vehicle.
 */
using NORSATEC.StateModels;
using VELRITOR.Model;

namespace NORSATEC.Infrastructure
{
    public class VehicleStateFactory : IStateFactory<Vehicle, VehicleState>
    {
        private readonly VehicleLinkFactory links;

        public VehicleStateFactory(VehicleLinkFactory linkFactory)
        {
            links = linkFactory;
        }

        public VehicleState Create(Vehicle item)
        {
            // Owner must not be null, as its Id is read. Renaming a state property, such as the
            // Vin that VIN is copied to, changes the JSON name that clients see and send back.
            return new VehicleState
            {
                Id = item.Id,
                OwnerId = item.Owner.Id,
                Year = item.Year,
                Make = item.Make,
                Model = item.Model,
                Plate = item.Plate,
                Vin = item.VIN,
                AaiaCarId = item.AAIACarID,
                Ac = item.AC,
                AlldataCarId = item.AlldataCarID,
                Colour = item.Colour,
                Doors = item.Doors,
                Driver = item.Driver,
                Engine = item.Engine,
                Km = item.KM,
                Odometer = item.Odometer,
                Province = item.Province,
                Transmission = item.Transmission,
                UnitNumber = item.UnitNumber,
                Links = { links.Self(item.Id.ToString(), "DefaultApi") }
            };
        }
    }
}
