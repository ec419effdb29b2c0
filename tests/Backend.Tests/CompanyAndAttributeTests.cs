/*
 * Tests the read-only company and attributes endpoints by seeding rows straight into the tables
 * with Sql and checking the JSON the API returns.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    public class CompanyAndAttributeTests : ApiTest
    {
        [Fact]
        public async Task GetCompany_ReturnsItsInformationAndSupportStatus()
        {
            Sql("INSERT INTO machine (companyname, printkey) VALUES ('Northside Auto', 'SN-1')");
            Sql("INSERT INTO GlobalVars2 (COMPstreet, COMPcity, COMPpostal) VALUES ('9 King St', 'Toronto', 'M5V1A1')");
            Sql("INSERT INTO globalvars (COMPcountry) VALUES ('Canada')");
            // REC holds an XML reply. A support end date six months ahead and a last contact one
            // day back are what this test expects to give isSupported true.
            Sql("INSERT INTO LLUSettings (REC) VALUES (@p0)", string.Format(
                "<LLUResponse><UpdateResponse><SupportEndDate>{0:yyyy-MM-dd}</SupportEndDate><LastComm>{1:s}</LastComm></UpdateResponse></LLUResponse>",
                DateTime.Now.AddMonths(6), DateTime.Now.AddDays(-1)));

            var company = await GetJson("api/company");

            Assert.Equal("Northside Auto", (string)company["companyName"]);
            Assert.Equal("Toronto", (string)company["city"]);
            Assert.Equal("Canada", (string)company["country"]);
            Assert.True((bool)company["isSupported"]);
        }

        [Fact]
        public async Task GetAttributes_ListsTheValuesOfThatKeyInOrder()
        {
            foreach (var city in new[] { "Toronto", "Barrie", "Ottawa" })
                Sql("INSERT INTO city (city) VALUES (@p0)", city);

            // The key sits in the path as "key=city", not in a query string.
            var cities = await GetJson("api/attributes/key=city");

            // The cities were inserted as Toronto, Barrie, Ottawa, so this checks that the list
            // comes back sorted, not in insert order.
            Assert.Equal(new[] { "Barrie", "Ottawa", "Toronto" }, cities.Values<string>());
        }

        [Fact]
        public async Task GetAttributes_KeyOutsideTheThree_IsRefused()
        {
            var response = await Send(HttpMethod.Get, "api/attributes/key=colour");

            // A key outside the allowed ones ends in a 500, not a 400.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }
    }
}
