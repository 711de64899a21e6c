// A plain stand-in for the host (the server that loads the plug-ins): only what the subscribers call.
using System;
using System.Diagnostics;
using Microsoft.TeamFoundation.Common;

namespace Microsoft.TeamFoundation.Framework.Server
{
    public enum NotificationType
    {
        DecisionPoint,
        Notification
    }

    public enum EventNotificationStatus
    {
        ActionPermitted,
        ActionDenied
    }

    public enum SubscriberPriority
    {
        Normal,
        High
    }

    /// <summary>
    /// One request to the server; the subscribers ask it for the server's services.
    /// </summary>
    public interface IVssRequestContext
    {
        T GetService<T>();
    }

    /// <summary>
    /// A plug-in that the server calls for each event of the types it subscribes to.
    /// </summary>
    public interface ISubscriber
    {
        string Name { get; }

        SubscriberPriority Priority { get; }

        Type[] SubscribedTypes();

        EventNotificationStatus ProcessEvent(
            IVssRequestContext requestContext,
            NotificationType notificationType,
            object notificationEventArgs,
            out int statusCode,
            out string statusMessage,
            out ExceptionPropertyCollection properties);
    }

    /// <summary>
    /// The server's event log, written to the trace listeners.
    /// </summary>
    public static class TeamFoundationApplicationCore
    {
        public static void Log(string message, int eventId, EventLogEntryType type)
        {
            Trace.WriteLine(String.Format("[{0} {1}] {2}", type, eventId, message));
        }

        public static void LogException(string message, Exception exception)
        {
            Trace.WriteLine(String.Format("[Exception] {0}\n{1}", message, exception));
        }
    }
}
