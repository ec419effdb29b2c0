/*
 * Drives the vehicle endpoints end to end against the test database: listing, searching, reading
 * one, listing and searching one customer's vehicles, creating and updating. xUnit builds a new
 * instance for each test, so the constructor inserts the two owners before every test, since
 * vehicles need an existing customer. Most tests then add three vehicles and check the JSON, or
 * query tables directly with Sql.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    public class VehicleTests : ApiTest
    {
        public VehicleTests()
        {
            InsertCustomer(1, "Ada", "Lovelace");
            InsertCustomer(2, "Grace", "Hopper");
        }

        /// <summary>
        /// Vehicles 1 and 2 belong to customer 1 and vehicle 3 to customer 2; two of them are
        /// Fords, so a make search can match across owners.
        /// </summary>
        private void insertThreeVehicles()
        {
            InsertVehicle(1, 1, 2015, "Honda", "Civic");
            InsertVehicle(2, 1, 2020, "Ford", "F150");
            InsertVehicle(3, 2, 2018, "Ford", "Focus");
        }

        [Fact]
        public async Task GetVehicles_ReturnsTheNewestFirstWithTheirOwners()
        {
            insertThreeVehicles();

            var vehicles = (await GetJson("api/vehicle"))["vehicles"];

            // The order 3, 2, 1 follows descending id; ordering by model year would have given 2,
            // 3, 1.
            Assert.Equal(new[] { 3, 2, 1 }, vehicles.Select(v => (int)v["id"]));
            Assert.Equal(new[] { 2, 1, 1 }, vehicles.Select(v => (int)v["ownerId"]));
        }

        [Fact]
        public async Task SearchVehicles_MatchesTheirFields()
        {
            insertThreeVehicles();

            // The search text is lower case while the stored model is "Civic", so matching must
            // ignore case.
            var vehicles = (await GetJson("api/vehicle?searchtext=civic"))["vehicles"];

            Assert.Equal(new[] { 1 }, vehicles.Select(v => (int)v["id"]));
        }

        [Fact]
        public async Task GetVehicle_ReturnsThatVehicleWithItsSelfLink_OrGives404ForAnUnknownId()
        {
            insertThreeVehicles();

            var vehicle = await GetJson("api/vehicle/2");
            var unknown = await Send(HttpMethod.Get, "api/vehicle/9");

            Assert.Equal("F150", (string)vehicle["model"]);
            Assert.Equal(2020, (int)vehicle["year"]);
            Assert.True((bool)vehicle["km"]);
            // The first link must be the vehicle's own absolute URL.
            Assert.Equal("http://localhost/api/vehicle/2", (string)vehicle["links"][0]["href"]);
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        [Fact]
        public async Task GetCustomerVehicles_ReturnsOnlyThatCustomersVehicles()
        {
            insertThreeVehicles();

            var vehicles = (await GetJson("api/customer/1/vehicle"))["vehicles"];

            // Only vehicles 2 and 1 belong to customer 1, and they keep the newest-first order.
            Assert.Equal(new[] { 2, 1 }, vehicles.Select(v => (int)v["id"]));
        }

        [Fact]
        public async Task SearchCustomerVehicles_SearchesWithinThatCustomersVehicles()
        {
            insertThreeVehicles();

            var vehicles = (await GetJson("api/customer/1/vehicle?searchtext=ford"))["vehicles"];

            // "ford" matches vehicles 2 and 3, but only 2 belongs to customer 1.
            Assert.Equal(new[] { 2 }, vehicles.Select(v => (int)v["id"]));
        }

        [Fact]
        public async Task PostVehicle_SavesItUnderTheNextId()
        {
            // An empty id in the body leaves the id to the server, which with no vehicles yet must
            // assign 1.
            var response = await Send(HttpMethod.Post, "api/vehicle", VehicleBody("", 2));

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.Equal("http://localhost/api/vehicle/1", response.Headers.Location.ToString());
            // The body's km setting is stored as chkKM = 1 with chkMiles = 0, the two columns
            // holding opposite values.
            Assert.Equal("Civic", Sql("SELECT model FROM vehicle WHERE vehid = 1 AND cusid = 2 AND chkKM = 1 AND chkMiles = 0"));
        }

        [Fact]
        public async Task PutVehicle_ChangesItAndClearsItsFlagsAndQualifiers()
        {
            insertThreeVehicles();
            // A flag row and a qualifier row for vehicle 2 give the update something to clear.
            Sql("INSERT INTO lnflag (Type, id) VALUES (4, 2)");
            Sql("INSERT INTO VehQualifiers (vehid) VALUES (2)");
            var body = VehicleBody(2, 1, model: "F150 XLT");
            // Switching km off must flip the stored columns to chkKM = 0 and chkMiles = 1.
            body["km"] = false;

            var response = await Send(HttpMethod.Put, "api/vehicle/2", body);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("F150 XLT", Sql("SELECT model FROM vehicle WHERE vehid = 2 AND chkKM = 0 AND chkMiles = 1"));
            // Counts from both tables are summed, so a leftover row in either one fails the test.
            Assert.Equal(0, Convert.ToInt32(Sql("SELECT count(*) FROM lnflag")) + Convert.ToInt32(Sql("SELECT count(*) FROM VehQualifiers")));
        }

        [Fact]
        public async Task PutVehicle_UnknownId_Gives404()
        {
            var response = await Send(HttpMethod.Put, "api/vehicle/9", VehicleBody(9, 1));

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        /// <summary>
        /// With enf_ymm True an empty make is rejected with 500, with False the same body is
        /// created, and a body with a make but owner 7, who does not exist, fails with 500 under
        /// the default policy.
        /// </summary>
        [Theory]
        [InlineData("True", "", 1, HttpStatusCode.InternalServerError)]
        [InlineData("False", "", 1, HttpStatusCode.Created)]
        [InlineData(null, "Honda", 7, HttpStatusCode.InternalServerError)]
        public async Task PostVehicle_FollowsTheYearMakeModelPolicyAndNeedsAnExistingOwner(string enforceYearMakeModel, string make, int ownerId, HttpStatusCode expected)
        {
            if (enforceYearMakeModel != null) SetPolicy("enf_ymm", enforceYearMakeModel);

            var response = await Send(HttpMethod.Post, "api/vehicle", VehicleBody("", ownerId, make));

            Assert.Equal(expected, response.StatusCode);
            // The single value in the vehid table must be 1 after a creation and stay 0 after a
            // failure, so a rejected post must not change it.
            Assert.Equal(expected == HttpStatusCode.Created ? 1 : 0, Convert.ToInt32(Sql("SELECT vehid FROM vehid")));
        }
    }
}
