// Stand-in for SharePoint's Office Server user profiles (Microsoft.Office.Server), which no machine here has.
// The profiles are those the host provides in ~/App_Data/UserProfiles.txt: a header row of property names, then a row an account, tab-separated.
using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server
{
    public class ServerContext
    {
        public static ServerContext GetContext(SPSite site) => new ServerContext();
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileManager
    {
        public UserProfileManager(ServerContext context) { }

        public UserProfile GetUserProfile(string accountName)
        {
            // An unknown account throws ArgumentException here; SharePoint throws
            // UserNotFoundException instead.
            string[][] rows = File.ReadAllLines(HostingEnvironment.MapPath("~/App_Data/UserProfiles.txt")).Select(l => l.Split('\t')).ToArray();
            string[] row = rows.Skip(1).FirstOrDefault(r => r[0] == accountName);
            if (row == null)
                throw new ArgumentException("No user profile for " + accountName);
            return new UserProfile(rows[0], row);
        }
    }

    public class UserProfile
    {
        readonly string[] names, values;
        internal UserProfile(string[] names, string[] values) { this.names = names; this.values = values; }
        public UserProfileValue this[string property] => new UserProfileValue { Value = values[Array.IndexOf(names, property)] };
    }

    public class UserProfileValue
    {
        public object Value { get; internal set; }
    }
}
