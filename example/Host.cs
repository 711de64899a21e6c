// The example host: it plays the server's part, creating the subscribers and raising events on them.
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.VersionControl.Server;
using TFS.VersionControl.RequireChangesetComments;

namespace Example
{
    public static class Host
    {
        public static readonly ISubscriber[] Subscribers =
        {
            new TfsRequireChangesetCommentsEventHandler()
        };

        /// <summary>
        /// Raises the event on each subscriber of its type at the decision point, then, unless one
        /// denied, as a notification, and prints every answer. Returns whether the action is permitted.
        /// </summary>
        public static bool Raise(IVssRequestContext requestContext, object notificationEvent)
        {
            var subscribers = Subscribers.Where(s => s.SubscribedTypes().Contains(notificationEvent.GetType())).ToArray();
            var permitted = Notify(subscribers, requestContext, NotificationType.DecisionPoint, notificationEvent);
            if (permitted)
            {
                Notify(subscribers, requestContext, NotificationType.Notification, notificationEvent);
            }

            return permitted;
        }

        private static bool Notify(ISubscriber[] subscribers, IVssRequestContext requestContext, NotificationType notificationType, object notificationEvent)
        {
            var permitted = true;
            foreach (var subscriber in subscribers)
            {
                int statusCode;
                string statusMessage;
                ExceptionPropertyCollection properties;
                var status = subscriber.ProcessEvent(requestContext, notificationType, notificationEvent, out statusCode, out statusMessage, out properties);
                Console.WriteLine(String.Format("{0} ({1}): {2} {3}", subscriber.Name, notificationType, status, statusMessage));
                permitted &= status == EventNotificationStatus.ActionPermitted;
            }

            return permitted;
        }

        public static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            if (args.Length >= 2 && args[0] == "checkin")
            {
                var checkin = new CheckinNotification
                {
                    ChangesetOwner = new TeamFoundationIdentity { DisplayName = args[1] },
                    Comment = args.Length > 2 ? args[2] : null
                };
                return Raise(new StandInServer(), checkin) ? 0 : 1;
            }

            Console.Error.WriteLine("usage: checkin <owner> [comment]");
            return 2;
        }
    }
}
