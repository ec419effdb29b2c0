/*
 * Gives every test class a fresh database and an in-process copy of the Web API, so each test
 * starts from empty tables plus one seeded user. xUnit builds a new instance for each test, so the
 * constructor runs once per test: it starts a TDS server over a new database file built from
 * schema.sql, writes connection.dat to point at it, and hosts the API behind an HttpClient.
 * Dispose then deletes connection.dat and the database files. The helpers seed rows with Sql,
 * build JSON bodies, and send Basic-authenticated requests.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using NORSATEC;
using SqlServer;
using VELRITOR.Service;
using Xunit;

// Every test writes the one connection.dat, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Each test gets a SQL Server stand-in with a fresh database, reached through a plain
    /// connection.dat as the program reaches it, and the API in memory on WebApiConfig.Register.
    /// The user alice (password secret) may add and update customers and vehicles.
    /// </summary>
    public abstract class ApiTest : IDisposable
    {
        /// <summary>
        /// One level above the base directory and shared by every test instance; Dispose deletes it
        /// so no test reads the previous test's port.
        /// </summary>
        public static readonly string ConnectionDat = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "connection.dat");

        protected readonly HttpClient Client;
        /// <summary>
        /// The GUID gives each test its own file under the temp folder, so tables never carry rows
        /// over between tests.
        /// </summary>
        private readonly string databaseFile = Path.Combine(Path.GetTempPath(), "backend-test-" + Guid.NewGuid() + ".db");

        protected ApiTest()
        {
            // The server is built over this test's database file, and the schema.sql copied next
            // to the test binaries creates its tables.
            var standIn = new TdsServer(0, databaseFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            standIn.Start();
            // Must be written before the first Sql call (AddUser below), because Sql builds its
            // connection string from this file; the port is read after Start rather than taken
            // from the 0 passed in.
            File.WriteAllText(ConnectionDat, "Server:127.0.0.1," + standIn.Port + ";User:sa;Password:test;Database:DALLANOR;Integrated:false");

            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            Client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
            // The default user of Request and Send, valid for a year, with the two privilege codes
            // as given.
            AddUser("alice", "secret", DateTime.Now.AddYears(1), "a20", "a90");
        }

        public void Dispose()
        {
            Client.Dispose();
            // File.Delete does nothing for a missing file, so a database that never produced
            // "-wal" or "-shm" companions still disposes without error.
            File.Delete(ConnectionDat);
            foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(databaseFile + suffix);
        }

        /// <summary>Runs SQL against the test's database, the values bound as @p0, @p1, ...</summary>
        protected object Sql(string sql, params object[] values)
        {
            // Opens a new connection per call, closed by the using blocks, and reads
            // connection.dat again each time.
            using (var connection = new SqlConnection(new ConnectionDatStringProvider().GetConnectionString()))
            using (var cmd = new SqlCommand(sql, connection))
            {
                // Values bind by position: values[0] becomes @p0, so the SQL must number its
                // parameters in the same order, e.g. AddUser passes user then password for @p0 and
                // @p1.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                // Returns the first column of the first row, or null when no row comes back;
                // callers ignore it for INSERTs and convert it for SELECTs.
                return cmd.ExecuteScalar();
            }
        }

        protected void AddUser(string user, string password, DateTime endDate, params string[] permissions)
        {
            // A usable user spans three tables; with no permissions passed, no userpriv rows are
            // written.
            Sql("INSERT INTO userprofile (userid, userpassword) VALUES (@p0, @p1)", user, password);
            Sql("INSERT INTO mechanic (userid, enddate) VALUES (@p0, @p1)", user, endDate);
            foreach (var permission in permissions)
                Sql("INSERT INTO userpriv (userid, priv, perm) VALUES (@p0, @p1, 'Yes')", user, permission);
        }

        protected void SetPolicy(string key, string value)
        {
            // Inserts rather than updates, so setting the same key twice leaves two rows.
            Sql("INSERT INTO miscdict ([key], keyvalue) VALUES (@p0, @p1)", key, value);
        }

        protected void InsertCustomer(int id, string firstName, string lastName, string homeAreaCode = "", string homeTelephone = "")
        {
            // Company and email are left empty, the type is fixed to Retail, and area code and
            // telephone default to empty strings.
            Sql("INSERT INTO customer (cusid, company, fname, lname, ahtel, htel, email, custType, TStamp) VALUES (@p0, '', @p1, @p2, @p3, @p4, '', 'Retail', 1)",
                id, firstName, lastName, homeAreaCode, homeTelephone);
        }

        protected void InsertVehicle(int id, int ownerId, short year, string make, string model)
        {
            // The plate comes from the id (id 7 gets "P7"); the odometer is 1000, with chkKM 1 and
            // chkMiles 0.
            Sql("INSERT INTO vehicle (vehid, cusid, year, make, model, plate, odometer, chkKM, chkMiles, TStamp) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 1000, 1, 0, 1)",
                id, ownerId, year, make, model, "P" + id);
        }

        /// <summary>A customer request body with every field CreateCustomerFromDynamic reads.</summary>
        protected static JObject CustomerBody(object id, string firstName = "Ada", string email = "ada@example.com", string customerType = "Retail")
        {
            // The id is an object so a POST can send "" and a PUT a number; JToken.FromObject
            // keeps the JSON type, "" as a string and 1 as an integer.
            return new JObject
            {
                ["id"] = JToken.FromObject(id), ["firstName"] = firstName, ["lastName"] = "", ["company"] = "",
                ["email"] = email, ["street"] = "1 Main St", ["city"] = "Toronto", ["province"] = "ON", ["postal"] = "M1M1M1",
                ["homeTelephone"] = "416-555-1234", ["businessTelephone"] = "", ["customerType"] = customerType
            };
        }

        /// <summary>A vehicle request body with every field CreateVehicleFromDynamic reads.</summary>
        protected static JObject VehicleBody(object id, int ownerId, string make = "Honda", string model = "Civic")
        {
            return new JObject
            {
                ["id"] = JToken.FromObject(id), ["ownerId"] = ownerId, ["year"] = 2015, ["make"] = make, ["model"] = model,
                ["plate"] = "ABC123", ["vin"] = "", ["aaiaCarId"] = "", ["ac"] = "", ["alldataCarId"] = "", ["colour"] = "Red",
                ["doors"] = "4", ["driver"] = "", ["engine"] = "", ["km"] = true, ["odometer"] = 120000, ["province"] = "ON",
                ["transmission"] = "", ["unitNumber"] = ""
            };
        }

        protected static HttpRequestMessage Request(HttpMethod method, string url, JObject body = null, string user = "alice", string password = "secret")
        {
            var request = new HttpRequestMessage(method, url);
            // A null user sends no Authorization header; otherwise the header carries base64 of
            // "user:password" in UTF-8.
            if (user != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            if (body != null)
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            return request;
        }

        protected Task<HttpResponseMessage> Send(HttpMethod method, string url, JObject body = null, string user = "alice", string password = "secret")
        {
            // Builds a new request each time, since an HttpRequestMessage cannot be sent twice.
            return Client.SendAsync(Request(method, url, body, user, password));
        }

        protected async Task<JToken> GetJson(string url)
        {
            var response = await Send(HttpMethod.Get, url);
            // Fails the test on any status but 200 before parsing; JToken covers both array and
            // object bodies.
            Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
