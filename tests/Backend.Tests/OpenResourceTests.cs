/*
 * Exercises the two resources that answer without credentials: the API home document in JSON Home
 * form and the settings page. Both requests pass user: null, which elsewhere produces a 401 on
 * protected resources, so these endpoints must not require sign-in.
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
    public class OpenResourceTests : ApiTest
    {
        [Fact]
        public async Task Home_ListsEveryResourceWithItsHintsAsJsonHome()
        {
            var response = await Send(HttpMethod.Get, "api", user: null);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/json-home", response.Content.Headers.ContentType.MediaType);
            var resources = (JObject)JObject.Parse(await response.Content.ReadAsStringAsync())["resources"];
            // The names are compared in order, so adding, removing or reordering any resource in
            // the home document breaks this assertion.
            Assert.Equal(new[] { "Company", "Customers", "Customer", "Customer Search", "Customer Vehicles", "Customer Vehicles Search",
                "Vehicles", "Vehicle", "Vehicle Search", "Settings", "Attributes" }, resources.Properties().Select(p => p.Name));
            // Resources addressed by id give an href-template with the placeholder left unfilled,
            // while collections such as Vehicles give a plain href; both are absolute URLs on the
            // localhost test host.
            Assert.Equal("http://localhost/api/customer/{id}", (string)resources["Customer"]["href-template"]);
            // The allow hint lists exactly the methods the single-customer resource accepts, so no
            // POST or DELETE may appear.
            Assert.Equal(new[] { "GET", "PUT" }, resources["Customer"]["hints"]["allow"].Values<string>());
            Assert.Equal("http://localhost/api/vehicle", (string)resources["Vehicles"]["href"]);
            Assert.Equal(new[] { "application/json" }, resources["Vehicles"]["hints"]["accept-post"].Values<string>());
        }

        [Fact]
        public async Task Settings_ReturnsThePageCachedPrivatelyForAnHour()
        {
            var response = await Send(HttpMethod.Get, "api/settings", user: null);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            // Private forbids shared caches from storing the page, and max-age must be exactly one
            // hour.
            Assert.True(response.Headers.CacheControl.Private);
            Assert.Equal(TimeSpan.FromHours(1), response.Headers.CacheControl.MaxAge);
            Assert.Contains("<title>Settings</title>", await response.Content.ReadAsStringAsync());
        }
    }
}
