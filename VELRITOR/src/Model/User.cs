/*
 * Holds a username and a string-to-string permissions map, which the constructor starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace VELRITOR.Model
{
    public class User
    {
        public User()
        {
            Permissions = new Dictionary<string, string>();
        }

        public string Username { get; set; }
        public Dictionary<string, string> Permissions { get; set; }
    }
}
