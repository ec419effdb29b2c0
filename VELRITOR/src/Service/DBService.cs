/*
 * Keeps one connection string, read from the provider at construction, and opens a new connection
 * from it for each command. AppendSearchClauseToCommand adds parameterised LIKE conditions and an
 * ORDER BY to a command's text. GetReader then runs that command and returns a reader that owns
 * its connection, so disposing the reader closes it.
 */
using VELRITOR.Model;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VELRITOR.Service
{
    public class DBService : IDBService
    {
        private readonly string connectionString;

        public DBService(IConnectionStringProvider ConnectionStringProvider) => connectionString = ConnectionStringProvider.GetConnectionString();

        public void AppendSearchClauseToCommand(string searchString, string columns, SqlCommand dbCommand)
        {
            // Words are split on runs of white space, with none kept at either end, so that no
            // empty term is made: "%%" would match every row.
            var searchStrings = Regex.Split(searchString.Trim(), @"\s+");
            var splitColumns = columns.Split(',');
            StringBuilder searchClauseBuilder = new StringBuilder();
            var paramId = 0;

            foreach (var searchTerm in searchStrings)
            {
                foreach (string selectedColumn in splitColumns)
                {
                    searchClauseBuilder.AppendFormat(" or ({0} like @{1})", selectedColumn, paramId);
                }
                searchClauseBuilder.AppendFormat(" OR (ahtel + '-' + htel like @{0}) OR (abtel + '-' + btel like @{0}) ", paramId);

                SqlParameter searchParam = dbCommand.CreateParameter();
                searchParam.ParameterName = "@" + paramId;
                searchParam.Value = string.Format("{0}{1}{0}", "%", searchTerm);

                dbCommand.Parameters.Add(searchParam);
                paramId++;
            }
            searchClauseBuilder.AppendFormat(" ORDER BY {0} ", columns);
            // Substring(3) drops the " or" in front of the first fragment.
            dbCommand.CommandText += searchClauseBuilder.ToString().Substring(3);
        }

        public async Task<IDataReader> GetReader(SqlCommand cmd)
        {
            var connection = new SqlConnection(connectionString);
            using (cmd)
            {
                cmd.Connection = connection;
                try
                {
                    await connection.OpenAsync();
                    // CloseConnection closes the connection when the caller disposes the reader,
                    // and the using block disposes cmd on return.
                    return await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection);
                }
                catch
                {
                    // No reader owns the connection yet, so it is closed here.
                    connection.Dispose();
                    throw;
                }
            }
        }

        public SqlConnection CreateConnection() => new SqlConnection(connectionString);
    }
}
