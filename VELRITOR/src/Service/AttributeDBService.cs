/*
 * Returns every value of one lookup attribute as a sorted list of strings, read through the
 * injected database service. The key is used as both the column name and the table name, so it is
 * checked against a fixed list before it goes into the query text.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace VELRITOR.Service
{
    public class AttributeDBService : IAttributeDBService
    {
        private readonly IDBService dbService;
        public AttributeDBService(IDBService Service)
        {
            dbService = Service;
        }

        public async Task<IEnumerable<string>> GetItems(string key)
        {
            ValidateKey(key);

            List<string> result = new List<string>();

            // The key is inserted exactly as the caller wrote it, because the check ignores case.
            // For example, "city" gives SELECT city FROM city ORDER BY city.
            var query = string.Format("SELECT {0} FROM {0} ORDER BY {0}", key);

            using (SqlCommand cmd = new SqlCommand(query))
            {
                using (IDataReader reader = await dbService.GetReader(cmd))
                {
                    while (reader.Read())
                        result.Add(reader.GetString(0));                    
                }
            }

            return result;
        }

        static readonly string[] ValidKeys = new string[] { "customerType", "city", "province" };

        public static void ValidateKey(string key)
        {
            if (!ValidKeys.Contains(key, System.StringComparer.OrdinalIgnoreCase))
                throw new System.ApplicationException("Invalid Key.");
        }
    }
}
