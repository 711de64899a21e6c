// A plain stand-in for the host (the server that loads the plug-ins): only what the subscribers call.
namespace Microsoft.TeamFoundation.Common
{
    /// <summary>
    /// Properties that a subscriber hands back to the server with its answer.
    /// </summary>
    public class ExceptionPropertyCollection
    {
    }
}
