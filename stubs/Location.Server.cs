// A plain stand-in for the host (the server that loads the plug-ins): only what the subscribers call.
using System;
using Microsoft.TeamFoundation.Framework.Server;

namespace Microsoft.VisualStudio.Services.Location.Server
{
    /// <summary>
    /// An address at which the server is reached.
    /// </summary>
    public class AccessMapping
    {
        public string AccessPoint { get; set; }
    }

    public interface ILocationService
    {
        AccessMapping GetServerAccessMapping(IVssRequestContext requestContext);

        Uri GetSelfReferenceUri(IVssRequestContext requestContext, AccessMapping accessMapping);
    }
}
