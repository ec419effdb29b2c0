/*
 * Checks Basic authentication on the protected customer and vehicle resources. The credentials
 * Send uses by default get through; a wrong password, a mechanic whose end date has passed, or no
 * credentials all get 401 with a Basic challenge; and a signed-in mechanic lacking the permission
 * claim gets 403 when posting.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    public class SignInTests : ApiTest
    {
        [Fact]
        public async Task SignIn_AnActiveMechanicReachesTheProtectedResources()
        {
            var response = await Send(HttpMethod.Get, "api/customer");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        [Theory]
        [InlineData("alice", "wrong")]
        [InlineData("carol", "pw")]
        [InlineData(null, null)]
        public async Task SignIn_WrongPasswordEndedMechanicOrNoCredentials_Gives401WithBasicChallenge(string user, string password)
        {
            // carol is added in every case, and her end date was yesterday, so the "carol"/"pw"
            // case is refused even though the password is right.
            AddUser("carol", "pw", DateTime.Now.AddDays(-1), "a20", "a90");

            var response = await Send(HttpMethod.Get, "api/customer", user: user, password: password);

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("Basic", response.Headers.WwwAuthenticate.Single().Scheme);
        }

        [Theory]
        [InlineData("api/customer")]
        [InlineData("api/vehicle")]
        public async Task Post_WithoutThePermissionClaim_Gives403(string url)
        {
            // bob's end date is a year ahead and no values follow it, so he authenticates but must
            // be turned away with 403 rather than 401.
            AddUser("bob", "pw", DateTime.Now.AddYears(1));
            InsertCustomer(1, "Ada", "Lovelace");
            // Customer 1 exists as the vehicle's owner, so the refusal can only come from the
            // missing claim and not from a bad owner.
            var body = url == "api/customer" ? CustomerBody("") : VehicleBody("", 1);

            var response = await Send(HttpMethod.Post, url, body, "bob", "pw");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }
    }
}
