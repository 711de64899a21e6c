/*
 * Tests the check-in comment subscriber through Host.Raise, with an unstarted StandInServer as the
 * request context. Checkin builds the event, asserts whether Raise permits it, and returns the
 * printed answers and trace log for the tests to search.
 */
using Example;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.VersionControl.Server;
using TFS.VersionControl.RequireChangesetComments;
using Xunit;

namespace Tests
{
    public class RequireChangesetCommentsTests
    {
        private static string Checkin(string owner, string comment, bool permitted)
        {
            var checkin = new CheckinNotification
            {
                ChangesetOwner = owner == null ? null : new TeamFoundationIdentity { DisplayName = owner },
                Comment = comment
            };

            return Output.Of(() => Assert.Equal(permitted, Host.Raise(new StandInServer(), checkin)));
        }

        /// <summary>
        /// Null, empty and whitespace-only comments are all expected to count as missing.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData(" \t ")]
        public void ACheckinWithoutACommentIsDeniedAndTheOwnerLogged(string comment)
        {
            var output = Checkin("jdoe", comment, false);

            Assert.Contains("ActionDenied Check-in was rejected.\n\nReason: Please provide a changeset comment.", output);
            Assert.Contains("[Information 2010] Changeset by jdoe was rejected due to a missing comment.", output);
            // A denial at the decision point means Raise makes no notification pass.
            Assert.DoesNotContain("(Notification)", output);
        }

        [Fact]
        public void ACommentedCheckinIsPermitted()
        {
            var output = Checkin("jdoe", "Fixed the build", true);

            Assert.Contains("(Notification): ActionPermitted", output);
            Assert.DoesNotContain("rejected", output);
        }

        [Fact]
        public void OnlyTheDecisionPointCanDeny()
        {
            int statusCode;
            string statusMessage;
            ExceptionPropertyCollection properties;
            // Calls the handler directly, because Raise would never reach the notification pass
            // with a denied check-in; even an empty event must be permitted here.
            var status = new TfsRequireChangesetCommentsEventHandler().ProcessEvent(
                new StandInServer(), NotificationType.Notification, new CheckinNotification(), out statusCode, out statusMessage, out properties);

            Assert.Equal(EventNotificationStatus.ActionPermitted, status);
        }

        [Fact]
        public void AFaultInsideIsLoggedAndTheCheckinPermitted()
        {
            // With neither owner nor comment, the handler is expected to log a
            // NullReferenceException and still permit the check-in.
            var output = Checkin(null, null, true);

            Assert.Contains("[Exception] An exception was thrown by the event handler.\nSystem.NullReferenceException", output);
        }
    }
}
