/*
 * Extends the generic read-write service for vehicles with listing and text search limited to one
 * customer's vehicles, identified by customer id.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using VELRITOR.Infrastructure;
using VELRITOR.Infrastructure.Validators;
using VELRITOR.Model;

namespace VELRITOR.Service
{
    public interface IVehicleDBService : ReadWriteDBService<Vehicle>
    {
        Task<IEnumerable<Vehicle>> GetVehiclesByCustomer(int customerId);
        Task<IEnumerable<Vehicle>> SearchVehiclesByCustomer(int customerId, string searchText);
    }
}
