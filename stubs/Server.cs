// A plain stand-in for the host (the server that loads the plug-ins): the server that the example host
// runs, and the client connection that reaches it by its URI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Location.Server;

namespace Microsoft.TeamFoundation.Server
{
    /// <summary>
    /// The server's state: its URI, registry, identities and work items. It is also the request
    /// context that it hands to the subscribers, and the services that both hand out.
    /// </summary>
    public class StandInServer : IVssRequestContext, ILocationService, IIdentityManagementService, ITeamFoundationRegistry
    {
        private static readonly Dictionary<Uri, StandInServer> Started = new Dictionary<Uri, StandInServer>();

        public Uri Uri { get; set; }

        public Dictionary<string, string> Registry { get; set; } = new Dictionary<string, string>();

        public List<TeamFoundationIdentity> Identities { get; set; } = new List<TeamFoundationIdentity>();

        public List<WorkItem> WorkItems { get; set; } = new List<WorkItem>();

        /// <summary>
        /// The client connections that are open to the server.
        /// </summary>
        public int Connections { get; private set; }

        /// <summary>
        /// Makes the server reachable at its URI.
        /// </summary>
        public void Start()
        {
            lock (Started)
            {
                Started[Uri] = this;
            }
        }

        public static StandInServer Connect(Uri uri)
        {
            lock (Started)
            {
                StandInServer server;
                if (!Started.TryGetValue(uri, out server))
                {
                    throw new WebException(String.Format("No server answers at {0}.", uri), WebExceptionStatus.ConnectFailure);
                }

                server.Connections++;
                return server;
            }
        }

        public void Disconnect()
        {
            lock (Started)
            {
                Connections--;
            }
        }

        public T GetService<T>()
        {
            return (T)(object)this;
        }

        public AccessMapping GetServerAccessMapping(IVssRequestContext requestContext)
        {
            return new AccessMapping { AccessPoint = Uri.AbsoluteUri };
        }

        public Uri GetSelfReferenceUri(IVssRequestContext requestContext, AccessMapping accessMapping)
        {
            return new Uri(accessMapping.AccessPoint);
        }

        public TeamFoundationIdentity ReadIdentity(IdentitySearchFactor factor, string factorValue, MembershipQuery queryMembership, ReadIdentityOptions readOptions)
        {
            return Identities.FirstOrDefault(identity => String.Equals(
                factor == IdentitySearchFactor.AccountName ? identity.AccountName : identity.DisplayName,
                factorValue,
                StringComparison.OrdinalIgnoreCase));
        }

        public string GetValue(string path, string defaultValue)
        {
            string value;
            return Registry.TryGetValue(path, out value) ? value : defaultValue;
        }
    }
}

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// A client connection to the server known by the URI; it fails when none answers there.
    /// </summary>
    public class TfsTeamProjectCollection : IDisposable
    {
        private StandInServer server;

        public TfsTeamProjectCollection(Uri uri)
        {
            server = StandInServer.Connect(uri);
        }

        /// <summary>
        /// The stand-in's server holds its own configuration.
        /// </summary>
        public TfsTeamProjectCollection ConfigurationServer
        {
            get { return this; }
        }

        public T GetService<T>()
        {
            return typeof(T) == typeof(WorkItemStore) ? (T)(object)new WorkItemStore(server) : server.GetService<T>();
        }

        public void Dispose()
        {
            if (server != null)
            {
                server.Disconnect();
                server = null;
            }
        }
    }
}
