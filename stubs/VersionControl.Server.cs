// A plain stand-in for the host (the server that loads the plug-ins): only what the subscribers call.
using Microsoft.TeamFoundation.Framework.Client;

namespace Microsoft.TeamFoundation.VersionControl.Server
{
    /// <summary>
    /// The event of one check-in.
    /// </summary>
    public class CheckinNotification
    {
        public string Comment { get; set; }

        public TeamFoundationIdentity ChangesetOwner { get; set; }
    }
}
