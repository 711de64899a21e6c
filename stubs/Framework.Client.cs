// A plain stand-in for the host (the server that loads the plug-ins): only what the subscribers call.
namespace Microsoft.TeamFoundation.Framework.Client
{
    /// <summary>
    /// A user or group known to the server.
    /// </summary>
    public class TeamFoundationIdentity
    {
        public string DisplayName { get; set; }
    }
}
