/*
 * Builds a SQL Server connection string from connection.dat, one folder above the application
 * directory, and falls back to another provider if that fails. The file holds semicolon-separated
 * name:value pairs and may be encrypted. It is decrypted where possible, split, and the pairs at
 * fixed positions go into a SqlConnectionStringBuilder. Any failure is raised as
 * ApplicationException, which GetConnectionString catches so it can try the alternate.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using LNSReqParam;

namespace VELRITOR.Service
{
    public class ConnectionDatStringProvider : IConnectionStringProvider
    {

        IConnectionStringProvider alternate;

        public const string ConnectionDat = @"..\connection.dat";

        private const string HASH = "<HASH_KEY>";


        public ConnectionDatStringProvider(IConnectionStringProvider AlternateProvider)
        {
            this.alternate = AlternateProvider;
        }

        /// <summary>
        /// With no alternate given, a file failure ends in the nested provider's "Connection String
        /// Not Found" error.
        /// </summary>
        public ConnectionDatStringProvider()
        {
            this.alternate = new NullConnectionStringProvider();
        }

        public string GetConnectionString()
        {
            try
            {
                return readConnectionDat();
            }catch(ApplicationException)
            {
                if (alternate != null)
                    return alternate.GetConnectionString();
                // Reached only when null was passed as the alternate. The wrapped file error is
                // rethrown.
                throw;
            }
        }

        /// <summary>
        /// Positions of the fields in the split file. StationID is not used, and a file with fewer
        /// than five fields fails on indexing.
        /// </summary>
        enum connectionProperties { ServerAddress=0, UserID=1, Password=2,  Database=3,  IntegratedSecurity=4, StationID=5};

        string readConnectionDat()
        {
            try
            {
                var values = tryDecrypt(getConnectionFileContents()).Split(';');

                return buildConnectionString(values);
            }
            catch(Exception ex)
            {
                throw new ApplicationException("Unable to read connection.dat", ex);
            }
        }

        string buildConnectionString(string[] properties)
        {
            SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            sqlConnectionStringBuilder.DataSource = parseProperty(properties[(int)connectionProperties.ServerAddress]);
            sqlConnectionStringBuilder.UserID = parseProperty(properties[(int)connectionProperties.UserID]);
            sqlConnectionStringBuilder.Password = parseProperty(properties[(int)connectionProperties.Password]);
            sqlConnectionStringBuilder.IntegratedSecurity = Convert.ToBoolean(parseProperty(properties[(int)connectionProperties.IntegratedSecurity]));
            sqlConnectionStringBuilder.InitialCatalog = parseProperty(properties[(int)connectionProperties.Database]);
            return sqlConnectionStringBuilder.ConnectionString;
        }

        string parseProperty(string value)
        {
            // Keeps everything after the first colon, so "Password:a:b" gives "a:b". Text with no
            // colon is returned whole, because IndexOf returns -1.
            return value.Substring(value.IndexOf(":") + 1);
        }

        string getConnectionFileContents()
        {
            // Changes the current directory for the whole process so that the relative path
            // resolves against the application folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            return File.ReadAllText(ConnectionDat);
        }

        string tryDecrypt(string value)
        {
            try
            {
                return new clsMain().DecryptParams(value, HASH);         
            }
            catch
            {
                // Content that cannot be decrypted is used as plain text.
                return value;
            }
        }

        private class NullConnectionStringProvider : IConnectionStringProvider
        {
            public string GetConnectionString()
            {
                throw new ApplicationException("Connection String Not Found");
            }
        }

    }


}
