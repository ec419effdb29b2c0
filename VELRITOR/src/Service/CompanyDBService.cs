/*
 * Loads the installation's company details as a single Company. GetCompanyInfo runs one query that
 * cross-joins the machine and global settings tables and reads two dates from XML stored in
 * LLUSettings. createModelFromReader then maps the first row by column name.
 */
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using VELRITOR.Model;

namespace VELRITOR.Service
{
    public class CompanyDBService : ICompanyDBService
    {

        private IDBService dbService;

        public CompanyDBService(IDBService Service)
        {
            dbService = Service;
        }

        public async Task<Company> GetCompanyInfo()
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = $@"SELECT TOP 1  [companyname],  T.COMPstreet, T.COMPcity , 
                                IsNull((SELECT (Convert(XML, [REC]).value('(/LLUResponse/UpdateResponse/SupportEndDate)[1]', 'DateTime')) FROM LLUSettings), '') As SupportEndDate,
                                IsNull((SELECT (Convert(XML, [REC]).value('(/LLUResponse/UpdateResponse/LastComm)[1]', 'DateTime')) FROM LLUSettings), '') as LastCommunication,
                                T.COMPpostal , G.COMPcountry , printkey FROM machine, GlobalVars2 as T , globalvars as G";
            using (IDataReader dataReader = await dbService.GetReader(cmd))
            {
                // When the query returns no row, an empty Company is returned instead of null, so
                // callers still get an object to read.
                if (dataReader.Read())
                    return createModelFromReader(dataReader);
                return new Company();
            }
        }

        /// <summary>
        /// Text columns go through GetValue and ToString, so a database null becomes an empty
        /// string. The two date columns use GetDateTime, which needs a non-null value; the IsNull
        /// wrapping in the query supplies one.
        /// </summary>
        private Company createModelFromReader(IDataReader dataReader)
        {
            return new Company()
            {
                CompanyName = dataReader.GetValue(dataReader.GetOrdinal("companyname")).ToString(),
                Street = dataReader.GetValue(dataReader.GetOrdinal("compstreet")).ToString(),
                City = dataReader.GetValue(dataReader.GetOrdinal("compcity")).ToString(),
                Postal = dataReader.GetValue(dataReader.GetOrdinal("comppostal")).ToString(),
                Country = dataReader.GetValue(dataReader.GetOrdinal("compcountry")).ToString(),
                LastCommunication = dataReader.GetDateTime(dataReader.GetOrdinal("LastCommunication")),
                SerialNumber = dataReader.GetValue(dataReader.GetOrdinal("printkey")).ToString(),
                SupportEndDate = dataReader.GetDateTime(dataReader.GetOrdinal("SupportEndDate"))
            };
        }
    }
}
