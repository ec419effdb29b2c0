/*
 * Reads the connection string named DALLANOR from the application configuration.
 */
using System.Configuration;

namespace VELRITOR.Service {
    public class SettingsConnectionStringProvider : IConnectionStringProvider {
        public string GetConnectionString() => ConfigurationManager.ConnectionStrings["DALLANOR"].ToString();
    }
}
