/*
 * Declares an asynchronous lookup of a User, with permissions, from a username and password.
 */
using System.Data.SqlClient;
using System.Threading.Tasks;
using VELRITOR.Model;

namespace VELRITOR.Service
{
    public interface IUserDBService
    {
        Task<User> GetUser(string userName, string password);
    }
}
