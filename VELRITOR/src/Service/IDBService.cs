/*
 * Declares shared SQL Server helpers: creating connections, running a command into a data reader,
 * and appending search clauses to commands.
 */
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace VELRITOR.Service
{
    public interface IDBService
    {
        SqlConnection CreateConnection();
        Task<IDataReader> GetReader(SqlCommand cmd);
        void AppendSearchClauseToCommand(string searchString, string columns, SqlCommand dbCommand);
    }
}
