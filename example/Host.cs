// The example host: it plays the server's part, creating the subscribers and raising events on them.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.VersionControl.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Server;
using TFS.VersionControl.RequireChangesetComments;
using TFS.WorkItemTracking.CcNotifications;

namespace Example
{
    /// <summary>
    /// Runs the two subscribers outside a real server. Main builds either a check-in event or the
    /// creation event of a work item from a server read from JSON, and Raise sends it only to
    /// subscribers whose subscribed types contain the event's exact runtime type. Raise calls those
    /// subscribers at the decision point first, and again as a notification only if none of them
    /// denied. The work-item path must call Start before Created, because Created reads the work
    /// item from the started server. The exit code is 0 when permitted, 1 when denied and 2 for
    /// arguments that match neither form.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// One shared instance of each subscriber, reused by every Raise call in the process.
        /// </summary>
        public static readonly ISubscriber[] Subscribers =
        {
            new TfsRequireChangesetCommentsEventHandler(),
            new TfsCcNotificationsEventHandler()
        };

        /// <summary>
        /// Raises the event on each subscriber of its type at the decision point, then, unless one
        /// denied, as a notification, and prints every answer. Returns whether the action is permitted.
        /// </summary>
        public static bool Raise(IVssRequestContext requestContext, object notificationEvent)
        {
            // Matching uses GetType, so a subscriber listing only a base type is not called for a
            // derived event; the array keeps the same subscribers for both passes.
            var subscribers = Subscribers.Where(s => s.SubscribedTypes().Contains(notificationEvent.GetType())).ToArray();
            var permitted = Notify(subscribers, requestContext, NotificationType.DecisionPoint, notificationEvent);
            if (permitted)
            {
                Notify(subscribers, requestContext, NotificationType.Notification, notificationEvent);
            }

            return permitted;
        }

        /// <summary>
        /// With no subscribers the loop never runs and the result stays true, so an event nobody
        /// subscribes to is permitted.
        /// </summary>
        private static bool Notify(ISubscriber[] subscribers, IVssRequestContext requestContext, NotificationType notificationType, object notificationEvent)
        {
            var permitted = true;
            foreach (var subscriber in subscribers)
            {
                int statusCode;
                string statusMessage;
                ExceptionPropertyCollection properties;
                // Only the status and message are used; the status code and properties are
                // discarded.
                var status = subscriber.ProcessEvent(requestContext, notificationType, notificationEvent, out statusCode, out statusMessage, out properties);
                Console.WriteLine(String.Format("{0} ({1}): {2} {3}", subscriber.Name, notificationType, status, statusMessage));
                // The non-short-circuit &= still calls and prints every later subscriber after a
                // denial: permitted then denied gives true & false = false.
                permitted &= status == EventNotificationStatus.ActionPermitted;
            }

            return permitted;
        }

        /// <summary>
        /// Reads a server's state from a JSON file and starts it; field values are read as text.
        /// </summary>
        public static StandInServer Start(string serverFile)
        {
            // The converter is registered for object, so every object-typed property, such as a
            // work item field's Value, is read as a string; a JSON number there makes GetString
            // throw.
            var options = new JsonSerializerOptions { Converters = { new TextConverter() } };
            var server = JsonSerializer.Deserialize<StandInServer>(File.ReadAllText(serverFile), options);
            // Registers the server under its URI so client connections opened by subscribers can
            // reach it; a new server with the same URI replaces the old one.
            server.Start();
            return server;
        }

        /// <summary>
        /// The event of the creation of one of the server's work items.
        /// </summary>
        public static WorkItemChangedEvent Created(StandInServer server, int id)
        {
            // GetWorkItem throws when no work item has the id, and the field indexer throws when
            // the field is missing; the string casts hold because the converter reads values as
            // text.
            var workItem = new WorkItemStore(server).GetWorkItem(id);
            return new WorkItemChangedEvent
            {
                ChangeType = ChangeTypes.New,
                CoreFields = new CoreFieldsType { IntegerFields = new[] { new IntegerField { ReferenceName = "System.Id", NewValue = id } } },
                PortfolioProject = (string)workItem.Fields["System.TeamProject"].Value,
                WorkItemTitle = (string)workItem.Fields["System.Title"].Value,
                DisplayUrl = String.Format("{0}/_workitems/edit/{1}", server.Uri.AbsoluteUri.TrimEnd('/'), id)
            };
        }

        private class TextConverter : JsonConverter<object>
        {
            public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                return reader.GetString();
            }

            public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
            {
                // Serializing with these options throws, so they can only be used to read the
                // server file.
                throw new NotSupportedException();
            }
        }

        public static int Main(string[] args)
        {
            // Sends trace output, including the server's log, to the console beside the printed
            // answers.
            Trace.Listeners.Add(new ConsoleTraceListener());
            // The owner is required and the comment is optional: a missing comment is null, and
            // arguments after the third are ignored.
            if (args.Length >= 2 && args[0] == "checkin")
            {
                var checkin = new CheckinNotification
                {
                    ChangesetOwner = new TeamFoundationIdentity { DisplayName = args[1] },
                    Comment = args.Length > 2 ? args[2] : null
                };
                // An unstarted server with no URI or state serves only as the request context.
                return Raise(new StandInServer(), checkin) ? 0 : 1;
            }

            if (args.Length == 3 && args[0] == "workitem")
            {
                var server = Start(args[1]);
                // A non-numeric id makes int.Parse throw before anything is raised.
                return Raise(server, Created(server, int.Parse(args[2]))) ? 0 : 1;
            }

            Console.Error.WriteLine("usage: checkin <owner> [comment] | workitem <server file> <id>");
            return 2;
        }
    }
}
