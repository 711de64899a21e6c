/*
 * Rejects version-control check-ins that have no meaningful comment, as a server-side subscriber.
 * SubscribedTypes declares interest in CheckinNotification, and ProcessEvent inspects each such
 * event at its decision point, logging and denying when the comment is blank. Any other event, any
 * commented check-in, and any exception all end in ActionPermitted, so a failure inside the
 * handler never blocks a check-in.
 */
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.VersionControl.Server;
using System;
using System.Diagnostics;

namespace TFS.VersionControl.RequireChangesetComments
{
    public class TfsRequireChangesetCommentsEventHandler : ISubscriber
    {
        public Type[] SubscribedTypes()
        {
            return new Type[]
            {
                typeof (CheckinNotification)
            };
        }

        public EventNotificationStatus ProcessEvent(
            IVssRequestContext requestContext,
            NotificationType notificationType,
            object notificationEventArgs,
            out int statusCode,
            out string statusMessage,
            out Microsoft.TeamFoundation.Common.ExceptionPropertyCollection properties)
        {
            // C# requires every out parameter to be assigned before any return, including the
            // permit path at the end.
            statusCode = 0;
            properties = null;
            statusMessage = string.Empty;

            try
            {
                // Events that are not decision points, or whose payload is not a
                // CheckinNotification, fall through to ActionPermitted.
                if (notificationType == NotificationType.DecisionPoint && notificationEventArgs is CheckinNotification)
                {
                    var checkin = notificationEventArgs as CheckinNotification;

                    // Null, empty, or whitespace-only comments such as "   " are all treated as
                    // missing.
                    if (string.IsNullOrWhiteSpace(checkin.Comment))
                    {
                        TeamFoundationApplicationCore.Log(
                            $"Changeset by {checkin.ChangesetOwner.DisplayName} was rejected due to a missing comment. ({Name})",
                            2010, EventLogEntryType.Information);

                        // The rejection reason is passed back in statusMessage together with
                        // ActionDenied.
                        statusMessage = "Check-in was rejected.\n\nReason: Please provide a changeset comment.";

                        return EventNotificationStatus.ActionDenied;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging is wrapped again so that an error while recording the exception cannot
                // escape the handler.
                try
                {
                    DumpException(ex);
                }
                catch
                {
                }
            }

            return EventNotificationStatus.ActionPermitted;
        }

        private void DumpException(Exception ex)
        {
            TeamFoundationApplicationCore.LogException("An exception was thrown by the event handler.", ex);
        }

        /// <summary>
        /// This name is also appended to the rejection log entry.
        /// </summary>
        public string Name => "Require Changeset Comments Event Handler";

        public SubscriberPriority Priority => SubscriberPriority.High;
    }
}
