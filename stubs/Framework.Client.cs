// A plain stand-in for the host (the server that loads the plug-ins): only what the subscribers call.
using System.Collections.Generic;
using Microsoft.TeamFoundation.Framework.Common;

namespace Microsoft.TeamFoundation.Framework.Client
{
    /// <summary>
    /// A user or group known to the server.
    /// </summary>
    public class TeamFoundationIdentity
    {
        public string AccountName { get; set; }

        public string DisplayName { get; set; }

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The property's value, or null when the identity has none.
        /// </summary>
        public object GetProperty(string name)
        {
            string value;
            return Properties.TryGetValue(name, out value) ? value : null;
        }
    }

    public interface IIdentityManagementService
    {
        /// <summary>
        /// The identity whose account or display name is the value, or null when none is.
        /// </summary>
        TeamFoundationIdentity ReadIdentity(IdentitySearchFactor factor, string factorValue, MembershipQuery queryMembership, ReadIdentityOptions readOptions);
    }

    public interface ITeamFoundationRegistry
    {
        string GetValue(string path, string defaultValue);
    }
}

namespace Microsoft.TeamFoundation.Framework.Common
{
    public enum IdentitySearchFactor
    {
        AccountName,
        DisplayName
    }

    public enum MembershipQuery
    {
        None
    }

    public enum ReadIdentityOptions
    {
        ExtendedProperties
    }
}
