/*
 * Holds client, tenant and domain identifiers, a last-run time and a list of per-tech user
 * entries, and converts the whole object to and from JSON with System.Text.Json. FindTech is the
 * lookup-or-create path into Users, so entries accumulate as new tech values are asked for.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TechIDManager.AzureAD
{
    public class DataStorage
    {
        public string ClientID { get; set; } = "";

        public List<User> Users { get; set; } = new List<User>();

        public string TenantID { get; set; } = "";
        public string DomainName { get; set; } = "";

        /// <summary>
        /// Stays DateTime.MinValue until assigned.
        /// </summary>
        public DateTime LastRun { get; set; } = DateTime.MinValue;

        public class User
        {
            public string Name { get; set; }
            public string ObjectId { get; set; }

            public string Tech { get; set; }

            public string PreviousUserName { get; set; }

            public bool Active { get; set; }
        }

        /// <summary>
        /// Linear, case-sensitive scan. When nothing matches, a new User carrying only Tech is
        /// appended to Users and returned, so a second call with the same value returns that same
        /// instance.
        /// </summary>
        public User FindTech(string tech)
        {
            foreach (var u in Users)
                if (u.Tech == tech)
                    return u;

            var rv = new User() { Tech = tech };
            Users.Add(rv);
            return rv;
        }

        public override string ToString()
        {
            return ToJson();
        }

        public string ToJson()
        {
            // Default System.Text.Json options: property names are kept as written and matched
            // case-sensitively when read back.
            return JsonSerializer.Serialize(this);
        }

        public void ToJson(System.IO.Stream output)
        {
            JsonSerializer.Serialize(output, this);
        }

        /// <summary>
        /// Any deserialization exception yields null instead of propagating, and the JSON text null
        /// also deserializes to null, so callers must check the result.
        /// </summary>
        public static DataStorage FromJson(System.IO.Stream input) {
            try
            {
                return JsonSerializer.Deserialize<DataStorage>(input);
            }
            catch (Exception)
            {
                return null;
            }
        }


        public static DataStorage FromJson(string input)
        {
            try
            {
                return JsonSerializer.Deserialize<DataStorage>(input);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

}
