/*
 * Tests the work-item notification subscriber through Host, using the server from server.json with
 * its SMTP port pointed at an in-process netDumbster server, so the sent mail can be inspected.
 * xUnit builds a new instance for each test, so each test gets its own server and SMTP listener.
 * It then changes registry values or the first work item's receivers, raises the creation event of
 * work item 1, and checks the printed output and the received mail. Dispose stops the listener and
 * deletes the template file, so a template written by one test does not reach the next.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Server;
using netDumbster.smtp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The example's server (example/server.json), with mail pointed at an SMTP server of the test's own.
    /// </summary>
    public class CcNotificationsTests : IDisposable
    {
        /// <summary>
        /// The template test writes this fixed path; File.Delete in Dispose does not throw when the
        /// file is absent.
        /// </summary>
        private const string TemplateFile = @"C:\Tools\TfsCcNotifications\WorkItemChanged.txt";

        private readonly SimpleSmtpServer smtp = SimpleSmtpServer.Start();
        /// <summary>
        /// Host.Start replaces whatever server was registered at the same URI, so subscriber
        /// connections reach this test's instance.
        /// </summary>
        private readonly StandInServer server = Host.Start("server.json");

        public CcNotificationsTests()
        {
            // Points mail at the test's listener, whichever port it was given.
            server.Registry["/Service/Integration/Settings/SmtpPort"] = smtp.Configuration.Port.ToString();
        }

        public void Dispose()
        {
            smtp.Dispose();
            File.Delete(TemplateFile);
        }

        /// <summary>
        /// A null receivers value keeps the loaded field; the value is written to WorkItems[0]
        /// while the event is for id 1, so the first work item must have id 1.
        /// </summary>
        private string Create(string receivers = null, ChangeTypes changeType = ChangeTypes.New)
        {
            if (receivers != null)
            {
                server.WorkItems[0].Fields["TFS.CcNotificationReceivers"].Value = receivers;
            }

            var created = Host.Created(server, 1);
            // Created always sets New, so other change types are set afterwards.
            created.ChangeType = changeType;
            // Every call also asserts that the handler permits, including when sending fails.
            return Output.Of(() => Assert.True(Host.Raise(server, created)));
        }

        private string[] MailedTo()
        {
            // Flattens recipients across all mails and sorts them, so neither sending order nor
            // grouping of addresses affects the comparison.
            return smtp.ReceivedEmail.SelectMany(mail => mail.ToAddresses).Select(address => address.Address).OrderBy(address => address).ToArray();
        }

        [Fact]
        public void ANewWorkItemMailsEachReceiverAtItsResolvedAddress()
        {
            Create();

            Assert.Equal(new[] { "ann@example.com", "jdoe@example.com", "mary@example.com" }, MailedTo());
            Assert.All(smtp.ReceivedEmail, mail => Assert.Equal("Backend Work Item Changed: Bug 1 - Build fails on Linux", mail.Subject));
            Assert.Contains("URL: http://localhost:8080/tfs/DefaultCollection/_workitems/edit/1", smtp.ReceivedEmail[0].MessageParts[0].BodyData);
            // Zero means every client connection the handler opened was disposed.
            Assert.Equal(0, server.Connections);
        }

        [Fact]
        public void MissingSslAndAnonymousSettingsCountAsOff()
        {
            server.Registry.Remove("/Service/Integration/Settings/SmtpEnableSsl");
            server.Registry.Remove("/Service/Integration/Settings/SmtpAnonymousAuth");

            Create("ann@example.com");

            Assert.Equal(new[] { "ann@example.com" }, MailedTo());
        }

        [Fact]
        public void MailNotSetUpLogsTheSettingsWithThePasswordMaskedAndSendsNothing()
        {
            server.Registry["/Service/Integration/Settings/EmailEnabled"] = "False";
            server.Registry["/Service/Integration/Settings/SmtpPassword"] = "secret";

            var output = Create();

            Assert.Contains("is not configured for e-mail notifications", output);
            // The newlines require each setting on its own line, in this order.
            Assert.Contains("\nEmailEnabled: False\nSmtpServer: localhost\n", output);
            Assert.Contains("\nSmtpPassword: ********", output);
            Assert.DoesNotContain("secret", output);
            Assert.Empty(MailedTo());
        }

        [Fact]
        public void AnEditSendsNothing()
        {
            Create(changeType: ChangeTypes.Change);

            Assert.Empty(MailedTo());
        }

        [Fact]
        public void ReceiversWithoutAnAddressAreLoggedAndSkipped()
        {
            server.Identities.Add(new TeamFoundationIdentity { AccountName = "nomail", DisplayName = "No Mail" });

            // Names an unknown account, an identity without an address, an empty entry and a plain
            // address; only the plain address should receive mail.
            var output = Create("nobody;nomail;;ann@example.com");

            Assert.Contains("identity 'nobody' is unknown", output);
            Assert.Contains("no e-mail address could be determined for identity 'nomail'", output);
            Assert.Equal(new[] { "ann@example.com" }, MailedTo());
        }

        [Fact]
        public void CustomNotificationAddressesWinOverMail()
        {
            // Relies on the first identity being the one that resolves from jdoe.
            server.Identities[0].Properties["CustomNotificationAddresses"] = "john@example.com";

            Create("jdoe");

            Assert.Equal(new[] { "john@example.com" }, MailedTo());
        }

        [Fact]
        public void TheTemplateFilesPlaceholdersAreReplaced()
        {
            // Expects the unrecognized {Unknown} placeholder to stay unchanged.
            File.WriteAllText(TemplateFile, "{Type} {ID} of {TeamProject}: {Title} {URL} {Unknown}");

            Create("ann@example.com");

            Assert.Equal(
                "Bug 1 of Backend: Build fails on Linux http://localhost:8080/tfs/DefaultCollection/_workitems/edit/1 {Unknown}",
                smtp.ReceivedEmail.Single().MessageParts[0].BodyData.TrimEnd());
        }

        [Fact]
        public void AnUnparsablePortIsLoggedAndTheHandlerStillPermits()
        {
            // A port that cannot be parsed should be logged as a FormatException while Create
            // still asserts that Raise permits.
            server.Registry["/Service/Integration/Settings/SmtpPort"] = "twenty-five";

            var output = Create("ann@example.com");

            Assert.Contains("Error sending e-mail. Exception message: System.FormatException", output);
            Assert.Empty(MailedTo());
        }
    }
}
