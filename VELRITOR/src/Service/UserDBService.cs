/*
 * Logs a user in by finding a matching user name and password for a mechanic whose end date has
 * not passed, then loads that user's privilege and permission pairs. GetUser runs the two queries
 * in that order through the shared IDBService, because the permission query is keyed by the user
 * the first query finds. When no row matches, the result is null and no permissions are read.
 */
using VELRITOR.Model;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading.Tasks;

namespace VELRITOR.Service
{
    public class UserDBService : IUserDBService
    {
        private IDBService service;

        public UserDBService(IDBService Service) => service = Service;
        public async Task<User> GetUser(string userName, string password)
        {
            var user = await createUser(userName, password);
            await appendPermissions(user);
            return user;

        }

        private async Task appendPermissions(User user) {
           
            // A failed login leaves user null, so this query is skipped and GetUser returns null.
            if (user != null) {
                using (SqlCommand cmd = new SqlCommand()) {
                    cmd.Parameters.AddWithValue("@username", user.Username);
                    cmd.CommandText = "SELECT priv, perm FROM userpriv WHERE userid = @username";
                    using (var reader = await service.GetReader(cmd)) {
                        while (reader.Read()) {
                            var permission = CreatePermissions(reader);
                            // Each row adds one pair, with priv as the first argument and perm as
                            // the second.
                            user.Permissions.Add(permission.Item1, permission.Item2);
                        }
                    }
                }
            
            }
        }
        private async Task<User> createUser(string userName, string password) {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandText = @"SELECT userprofile.userid FROM userprofile INNER JOIN mechanic ON mechanic.userid = userprofile.userid 
                                WHERE mechanic.enddate >= getdate() AND userprofile.userid = @username AND userpassword = @password";
                cmd.Parameters.AddWithValue("@username", userName);
                cmd.Parameters.AddWithValue("@password", password);
                User user = null;

                using (var reader = await service.GetReader(cmd))
                {
                    // Only the first matching row is used.
                    if (reader.Read())
                        user = CreateModel(reader);
                }
                return user;
            }
        }

        /// <summary>
        /// A NULL in either column makes GetString throw.
        /// </summary>
        private Tuple<string, string> CreatePermissions(IDataReader reader) => new Tuple<string, string>(reader.GetString(0), reader.GetString(1));

        private User CreateModel(IDataReader reader) => new User { Username = reader.GetString(0) };

    }
}
