/*
 * Declares an asynchronous lookup of the string items stored under a given key.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace VELRITOR.Service
{
    public interface IAttributeDBService
    {
        Task<IEnumerable<string>> GetItems(string key);
    }
}
