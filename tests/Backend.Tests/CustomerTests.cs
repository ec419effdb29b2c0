/*
 * Runs the customer endpoints end to end: listing, search, single fetch, create and update.
 * Customers are seeded straight into the table, and results are checked in the JSON and by reading
 * rows back through Sql. The create tests also read the cusid counter table, so a refused customer
 * must leave it unchanged. Validation rules are switched through miscdict policy rows written
 * before the request.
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
    public class CustomerTests : ApiTest
    {
        [Fact]
        public async Task GetCustomers_ReturnsTheNewestFirst()
        {
            InsertCustomer(1, "Ada", "Lovelace");
            InsertCustomer(2, "Grace", "Hopper");
            InsertCustomer(3, "Alan", "Turing");

            var state = await GetJson("api/customer");

            // Inserted with ids 1 to 3, so 3, 2, 1 means the list is ordered newest id first.
            Assert.Equal(new[] { 3, 2, 1 }, state["customers"].Select(c => (int)c["id"]));
            // The collection's first link is its own URL.
            Assert.Equal("http://localhost/api/customer", (string)state["links"][0]["href"]);
        }

        [Theory]
        [InlineData("2", 2)]
        [InlineData("many", 3)]
        public async Task GetCustomers_TopCountHeaderSetsHowMany_AndABadOneKeepsTheDefault(string topCount, int expected)
        {
            InsertCustomer(1, "Ada", "Lovelace");
            InsertCustomer(2, "Grace", "Hopper");
            InsertCustomer(3, "Alan", "Turing");
            var request = Request(HttpMethod.Get, "api/customer");
            // "2" cuts the list to two. "many" is not a number, so the default applies, and with
            // three rows all three come back, which means the default is at least three.
            request.Headers.Add("x-lank-topCount", topCount);

            var response = await Client.SendAsync(request);

            var state = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(expected, state["customers"].Count());
        }

        [Fact]
        public async Task SearchCustomers_MatchesNamesAndTelephones_AndExtraSpacesMatchNothingMore()
        {
            InsertCustomer(1, "Ada", "Lovelace", "416", "555-1234");
            InsertCustomer(2, "Grace", "Hopper", "905", "555-9876");

            var byName = await GetJson("api/customer?searchtext=hopp");
            // Matches customer 1's 416 area code plus the start of its number, but not customer 2
            // with 905 and 555-9876.
            var byTelephone = await GetJson("api/customer?searchtext=416-555");
            // Decodes to "grace  hopper " with a double and a trailing space; the extra spaces
            // must not widen the match beyond customer 2.
            var byWordsWithExtraSpaces = await GetJson("api/customer?searchtext=grace%20%20hopper%20");

            Assert.Equal(new[] { 2 }, byName["customers"].Select(c => (int)c["id"]));
            Assert.Equal(new[] { 1 }, byTelephone["customers"].Select(c => (int)c["id"]));
            Assert.Equal(new[] { 2 }, byWordsWithExtraSpaces["customers"].Select(c => (int)c["id"]));
        }

        [Fact]
        public async Task GetCustomer_ReturnsThatCustomerWithItsSelfLink_OrGives404ForAnUnknownId()
        {
            InsertCustomer(1, "Ada", "Lovelace", "416", "555-1234");
            InsertCustomer(2, "Grace", "Hopper");

            var customer = (await GetJson("api/customer/1"))["customers"].Single();
            var unknown = await Send(HttpMethod.Get, "api/customer/9");

            Assert.Equal("Lovelace", (string)customer["lastName"]);
            // Stored as area code "416" and number "555-1234", returned joined with the dash
            // dropped.
            Assert.Equal("4165551234", (string)customer["homeTelephone"]);
            Assert.Equal("http://localhost/api/customer/1", (string)customer["links"][0]["href"]);
            // Id 9 was never seeded.
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        [Fact]
        public async Task PostCustomer_SavesItUnderTheNextIdWithDiscountLevels()
        {
            Sql("INSERT INTO SalesClassInventoryIndexPricing (salesclass) VALUES ('A')");
            // Two sales classes, so the new customer should get two discount-level rows, both at
            // level 1.
            Sql("INSERT INTO SalesClassInventoryIndexPricing (salesclass) VALUES ('B')");

            // An empty id leaves numbering to the server; with no customers yet the first id is 1.
            var response = await Send(HttpMethod.Post, "api/customer", CustomerBody(""));

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.Equal("http://localhost/api/customer/1", response.Headers.Location.ToString());
            Assert.Equal("Ada", Sql("SELECT fname FROM customer WHERE cusid = 1"));
            // The body sent "416-555-1234", and only "555-1234" lands in htel, so the area code is
            // split off on save.
            Assert.Equal("555-1234", Sql("SELECT htel FROM customer WHERE cusid = 1"));
            Assert.Equal(2, Convert.ToInt32(Sql("SELECT count(*) FROM customerinventorydiscountLevels WHERE cusid = 1 AND discountlevel = 1")));
        }

        [Fact]
        public async Task PutCustomer_ChangesItAndReturnsIt()
        {
            InsertCustomer(1, "Ada", "Lovelace");
            var body = CustomerBody(1, firstName: "Augusta");

            var response = await Send(HttpMethod.Put, "api/customer/1", body);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Checks the raw response text, so it depends on the JSON being written without spaces
            // around the colon.
            Assert.Contains("\"firstName\":\"Augusta\"", await response.Content.ReadAsStringAsync());
            Assert.Equal("Augusta", Sql("SELECT fname FROM customer WHERE cusid = 1"));
        }

        [Theory]
        [InlineData(null, null, "", "ada@example.com", "Retail", HttpStatusCode.InternalServerError)]
        [InlineData(null, null, "Ada", "not-an-address", "Retail", HttpStatusCode.InternalServerError)]
        [InlineData("enf_email", "True", "Ada", "", "Retail", HttpStatusCode.InternalServerError)]
        [InlineData("enf_email", "False", "Ada", "", "Retail", HttpStatusCode.Created)]
        [InlineData("enf_cType", "True", "Ada", "ada@example.com", "", HttpStatusCode.InternalServerError)]
        [InlineData("enf_cType", "False", "Ada", "ada@example.com", "", HttpStatusCode.Created)]
        public async Task PostCustomer_FollowsTheValidatorAndItsPolicies(string policy, string enforce, string firstName, string email, string customerType, HttpStatusCode expected)
        {
            // Rows without a policy test the validator's own rules: an empty first name and a
            // malformed email are refused. enf_email and enf_cType decide whether an empty email
            // or customer type is refused ("True") or allowed ("False").
            if (policy != null) SetPolicy(policy, enforce);

            var response = await Send(HttpMethod.Post, "api/customer", CustomerBody("", firstName, email, customerType));

            Assert.Equal(expected, response.StatusCode);
            // A refused customer takes no number from the counter.
            Assert.Equal(expected == HttpStatusCode.Created ? 1 : 0, Convert.ToInt32(Sql("SELECT cusid FROM cusid")));
        }
    }
}
