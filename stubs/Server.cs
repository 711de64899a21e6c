// A plain stand-in for the host (the server that loads the plug-ins): the server that the example host runs.
using Microsoft.TeamFoundation.Framework.Server;

namespace Microsoft.TeamFoundation.Server
{
    /// <summary>
    /// The server's state; each request that it hands to the subscribers runs on it.
    /// </summary>
    public class StandInServer : IVssRequestContext
    {
    }
}
