/*
 * Checks model logic that runs without the HTTP host: how a customer's telephone is split into
 * area code and number, when a company counts as supported, and how the connection-string provider
 * reads a plain-text file before falling back to the provider it wraps. The provider test writes
 * the file at ApiTest.ConnectionDat, reads it, deletes it and then reads again. That order matters
 * because the file is shared state, and the second read only tests the fallback once the file is
 * gone.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using VELRITOR.Model;
using VELRITOR.Service;
using Xunit;

namespace Backend.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// The cases expect separators to be dropped, the last seven digits to become the number
        /// with a hyphen after three, and the digits before them to become the area code, for
        /// example "1-905-555 6789" gives "1905" and "555-6789", and an area code that is empty
        /// when nothing precedes the seven digits.
        /// </summary>
        [Theory]
        [InlineData("1-905-555 6789", "1905", "555-6789")]
        [InlineData("416-555-1234", "416", "555-1234")]
        [InlineData("555 1234", "", "555-1234")]
        public void Customer_SplitsTelephoneIntoAreaCodeAndNumber(string telephone, string areaCode, string number)
        {
            var customer = new Customer { HomeTelephone = telephone };

            Assert.Equal(areaCode, customer.HomeTelephoneAreaCode);
            Assert.Equal(number, customer.HomeTelephoneNoAreaCode);
        }

        /// <summary>
        /// Both dates are relative to now: support ending in 30 days with contact 2 days ago is
        /// supported, support that ended yesterday is not, and neither is contact 7 days ago, so a
        /// full week since contact is already too long.
        /// </summary>
        [Theory]
        [InlineData(30, 2, true)]
        [InlineData(-1, 2, false)]
        [InlineData(30, 7, false)]
        public void Company_IsSupportedWhileSupportRunsAndItCommunicatedWithinAWeek(int supportEndsInDays, int daysSinceCommunication, bool expected)
        {
            var company = new Company
            {
                CompanyName = "Northside Auto",
                SupportEndDate = DateTime.Now.AddDays(supportEndsInDays),
                LastCommunication = DateTime.Now.AddDays(-daysSinceCommunication)
            };

            Assert.Equal(expected, company.isSupported);
        }

        [Fact]
        public void Company_WithNoDatesIsNotSupported()
        {
            // A company with neither date set must come out unsupported rather than throw.
            Assert.False(new Company { CompanyName = "Northside Auto" }.isSupported);
        }

        [Fact]
        public void ConnectionDat_IsReadAsPlainText_AndTheConfigStringServesWhenThereIsNone()
        {
            // Wrapping the configured-string provider gives the file reader something to return
            // when no file exists.
            var provider = new ConnectionDatStringProvider(new ConfigConnectionString());
            // The file holds Key:Value pairs split by semicolons, which the provider must turn
            // into a string that SqlConnectionStringBuilder parses into server, user, password and
            // database.
            File.WriteAllText(ApiTest.ConnectionDat, "Server:db.test,1433;User:shop;Password:pw;Database:Garage;Integrated:false");
            try
            {
                var fromFile = new SqlConnectionStringBuilder(provider.GetConnectionString());
                Assert.Equal(new[] { "db.test,1433", "shop", "pw", "Garage" }, new[] { fromFile.DataSource, fromFile.UserID, fromFile.Password, fromFile.InitialCatalog });
            }
            finally
            {
                // Deleting in finally keeps the file from leaking into other tests even when the
                // assertion fails, and leaves no file for the fallback check below.
                File.Delete(ApiTest.ConnectionDat);
            }

            // With the file gone, the wrapped provider's string must be returned unchanged.
            Assert.Equal(ConfigConnectionString.Value, provider.GetConnectionString());
        }

        /// <summary>
        /// The configured string. Inside the test host, Mono's System.Web hides the test's own
        /// config file once HttpRuntime has run, so the value is given here.
        /// </summary>
        private class ConfigConnectionString : IConnectionStringProvider
        {
            public const string Value = "Data Source=127.0.0.1,14330;Initial Catalog=DALLANOR";

            public string GetConnectionString() => Value;
        }
    }
}
