/*
 * Listens for work item change notifications and e-mails the people named in a custom receivers
 * field when a work item is created. ProcessEvent filters the event, connects back to its own
 * collection to load the work item and reads the SMTP settings from the server registry. For each
 * receiver it resolves an address through GetEmailAddress and GetMailAddressForUser, builds the
 * text with PrepareMail and sends it with SendMail. Problems go to the server log through
 * LogWarning or DumpException instead of being thrown. Every path returns ActionPermitted, so the
 * handler does not block the change.
 */
using System.Reflection;
using System;
using System.Linq;
using System.IO;
using System.Net.Mail;
using System.Net;

using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Server;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Location.Server;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using BaseLibrary;

namespace TFS.WorkItemTracking.CcNotifications
{
    /// <summary>
    /// Implements ISubscriber: SubscribedTypes limits delivery to WorkItemChangedEvent, and Name
    /// also prefixes each logged warning.
    /// </summary>
    public class TfsCcNotificationsEventHandler : ISubscriber
    {
        /// <summary>
        /// Reference name of the work item field that holds the receivers list; work items without
        /// this field are skipped without any log entry.
        /// </summary>
        private const string FIELD_REFERENCENAME = "TFS.CcNotificationReceivers";

        /// <summary>
        /// Filled on the first read of AssemblyVersion; null means it has not been computed yet.
        /// </summary>
        private string _assemblyVersion;

        public string AssemblyVersion
        {
            get
            {
                if (_assemblyVersion == null)
                {
                    _assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }

                return _assemblyVersion;
            }
        }

        public Type[] SubscribedTypes()
        {
            return new Type[]
            {
                typeof( WorkItemChangedEvent )
            };
        }

        public EventNotificationStatus ProcessEvent(
            IVssRequestContext requestContext,
            NotificationType notificationType,
            object notificationEventArgs,
            out int statusCode,
            out string statusMessage,
            out ExceptionPropertyCollection properties)
        {
            // The out parameters are assigned up front so that the early returns inside the try
            // leave them set; no later step changes them.
            statusCode = 0;
            properties = null;
            statusMessage = string.Empty;

            /* Exception handling: If an exception is thrown here, TFS will
             * disable this event handler (and all other TFS event handlers
             * registered with the same project-wide event). To avoid this, we
             * make sure to catch all exceptions.
             */
            try
            {
                // Only plain notifications carrying a WorkItemChangedEvent are handled; any other
                // combination falls through to ActionPermitted.
                if (notificationType == NotificationType.Notification &&
                    notificationEventArgs is WorkItemChangedEvent)
                {
                    var workItemChangedEvent = (WorkItemChangedEvent)notificationEventArgs;

                    // Only newly created work items send mail; later edits are ignored. Single
                    // throws when the event has no System.Id field or more than one, and the outer
                    // catch then logs it through DumpException.
                    if (workItemChangedEvent.ChangeType == ChangeTypes.New)
                    {
                        // Get work item ID
                        int workItemID = (from field in workItemChangedEvent.CoreFields.IntegerFields where string.Compare
                                          (field.ReferenceName, "System.Id") == 0 select field.NewValue)
                            .Single();

                        // Connect to collection
                        var locationService = requestContext.GetService<Microsoft.VisualStudio.Services.Location.Server.ILocationService>();

                        // The collection is disposed when the enclosing ChangeType block ends. Its
                        // URI is the server's own address under its access mapping, so the client
                        // object model reaches the collection that raised the event.
                        using var collection = new TfsTeamProjectCollection(
                            locationService.GetSelfReferenceUri(
                                requestContext,
                                locationService.GetServerAccessMapping(requestContext)
                            )
                        );

                        // The work item is loaded through the client WorkItemStore to read the
                        // receivers field and the work item type name.
                        var workItemStore = collection.GetService<WorkItemStore>();

                        // Get work item
                        var workItem = workItemStore.GetWorkItem(workItemID);

                        // Check if the work item has a field for the receivers
                        if (workItem.Fields.Contains(FIELD_REFERENCENAME))
                        {
                            // The field value is cast to string; a blank or whitespace-only value
                            // means there is nobody to notify.
                            var receivers = (string)workItem.Fields[FIELD_REFERENCENAME].Value;

                            if (string.IsNullOrWhiteSpace(receivers))
                                return EventNotificationStatus.ActionPermitted;

                            string teamProjectName = workItemChangedEvent.PortfolioProject;
                            // The identity service resolves receivers that are not addresses. The
                            // registry, read from the configuration server, holds the server-wide
                            // e-mail settings.
                            var identitySvc = collection.GetService<IIdentityManagementService>();
                            ITeamFoundationRegistry registry = collection.ConfigurationServer.GetService<ITeamFoundationRegistry>();


                            // Missing keys come back as null, the default passed here.
                            string smtpEnabled = registry.GetValue("/Service/Integration/Settings/EmailEnabled", null);
                            string smtpHost = registry.GetValue("/Service/Integration/Settings/SmtpServer", null);
                            string smtpPortString = registry.GetValue("/Service/Integration/Settings/SmtpPort", null);
                            string fromAddress = registry.GetValue("/Service/Integration/Settings/EmailNotificationFromAddress", null);

                            string smtpEnableSsl = registry.GetValue("/Service/Integration/Settings/SmtpEnableSsl", null);
                            string smtpAnonymousAuth = registry.GetValue("/Service/Integration/Settings/SmtpAnonymousAuth", null);
                            string smtpUser = registry.GetValue("/Service/Integration/Settings/SmtpUser", null);
                            string smtpPassword = registry.GetValue("/Service/Integration/Settings/SmtpPassword", null);

                            // Mail is attempted only when EmailEnabled equals "True" (ignoring
                            // case) and host, port and sender are all non-empty. The SSL,
                            // anonymous, user and password settings are optional.
                            if (string.IsNullOrEmpty(smtpEnabled) || string.Compare(smtpEnabled, "True", true) != 0 ||
                                string.IsNullOrEmpty(smtpHost) || string.IsNullOrEmpty(smtpPortString) || string.IsNullOrEmpty(fromAddress))
                            {
                                string message = "Error sending e-mail using CC Notifications Event Handler " + AssemblyVersion + ". Reason: TFS AT is not configured for e-mail notifications. Please check your TFS is configured correctly.";
                                message += "\nEmailEnabled: " + smtpEnabled;
                                message += "\nSmtpServer: " + smtpHost;
                                message += "\nSmtpPort: " + smtpPortString;
                                message += "\nEmailNotificationFromAddress: " + fromAddress;
                                message += "\nSmtpEnableSsl: " + smtpEnableSsl;
                                message += "\nSmtpAnonymousAuth: " + smtpAnonymousAuth;
                                message += "\nSmtpUser: " + smtpUser;
                                // The password appears as asterisks when set and as empty
                                // otherwise, so its value does not reach the log.
                                message += "\nSmtpPassword: " + (string.IsNullOrEmpty(smtpPassword) ? string.Empty : "********");

                                LogWarning(message);

                                return EventNotificationStatus.ActionPermitted;
                            }

                            // Receivers might be comma separated - email to all of them
                            var emailRecipients = receivers.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                            // Receivers are split on commas and semicolons with empty entries
                            // dropped, so "a;b,,c" gives a, b and c, each trimmed before
                            // resolution. A receiver that resolves to null is skipped.
                            foreach (var emailRecipient in emailRecipients)
                            {
                                var emailAddress = this.GetEmailAddress(emailRecipient.Trim(), identitySvc);

                                if (emailAddress != null)
                                {
                                    string subject;
                                    string message;
                                    // Subject and body are rebuilt for each recipient, so the
                                    // template file is read once per recipient.
                                    PrepareMail(teamProjectName, workItemID, workItemChangedEvent.WorkItemTitle, workItem.Type.Name, workItemChangedEvent.DisplayUrl, out subject, out message);

                                    // The port and both flags are parsed inside this try. A
                                    // non-numeric port, or a flag that is neither "true" nor
                                    // "false", fails only this recipient: it is logged and the
                                    // loop moves on. An empty SSL or anonymous setting counts as
                                    // false.
                                    try
                                    {
                                        SendMail(
                                            smtpHost,
                                            int.Parse(smtpPortString),
                                            !string.IsNullOrEmpty(smtpEnableSsl) && bool.Parse(smtpEnableSsl),
                                            !string.IsNullOrEmpty(smtpAnonymousAuth) && bool.Parse(smtpAnonymousAuth),
                                            smtpUser,
                                            smtpPassword,
                                            fromAddress,
                                            emailAddress,
                                            subject,
                                            message
                                        );
                                    }
                                    catch (System.Exception ex)
                                    {
                                        LogWarning("Error sending e-mail. Exception message: " + ex.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging the exception can itself throw; that is swallowed so the method still
                // reaches its return.
                try
                {
                    DumpException(ex);
                }
                catch
                {
                    // Even the exception handling failed, give up :)
                }
            }

            return EventNotificationStatus.ActionPermitted;
        }

        private void PrepareMail(string teamProjectName, int workItemID, string workItemTitle, string workItemTypeName, string displayUrl, out string subject, out string message)
        {
            // For project "P", type "Bug", ID 42 and title "Crash", the subject is "P Work Item
            // Changed: Bug 42 - Crash" and the default body starts with "Bug 42 was changed.".
            subject = String.Format("{0} Work Item Changed: {1} {2} - {3}", teamProjectName, workItemTypeName, workItemID, workItemTitle);
            message = String.Format("{0} {1} was changed.\nURL: {2}", workItemTypeName, workItemID, displayUrl);

            // Use a template from C:\Tools\TfsCcNotifications\WorkItemChanged.txt
            var templateFilePath = @"C:\Tools\TfsCcNotifications\WorkItemChanged.txt";
            var templateFileFound = false;
            string templateText = null;
            // A read error is logged and leaves templateFileFound false, so the default body built
            // above is kept.
            try
            {
                templateFileFound = TryGetTextFromTemplate(templateFilePath, out templateText);
            }
            catch (Exception ex)
            {
                this.LogWarning(String.Format("Error reading the template file at '{0}'. Exception: {1}", templateFilePath, ex.ToString()));
            }

            // Only the body comes from the template; the subject stays the default. Each
            // placeholder is replaced at every occurrence, so "{Type} {ID}" becomes "Bug 42".
            if (templateFileFound)
            {
                templateText = templateText.Replace("{TeamProject}", teamProjectName);
                templateText = templateText.Replace("{ID}", workItemID.ToString());
                templateText = templateText.Replace("{Title}", workItemTitle);
                templateText = templateText.Replace("{Type}", workItemTypeName);
                templateText = templateText.Replace("{URL}", displayUrl);
                message = templateText;
            }
        }

        private static bool TryGetTextFromTemplate(string templateFilePath, out string text)
        {
            // A missing file is the normal no-template case and yields false without throwing.
            // Errors from ReadAllText propagate to PrepareMail, which logs them.
            if (!File.Exists(templateFilePath))
            {
                text = null;
                return false;
            }

            text = File.ReadAllText(templateFilePath);
            return true;
        }

        private string GetEmailAddress(string recipient, IIdentityManagementService identitySvc)
        {
            // Any string containing "@" is used unchanged. Other strings are treated as identity
            // names, looked up first as an account name and then as a display name.
            if (!recipient.Contains("@"))
            {
                // This is an identity claim - resolve to an e-mail address
                var identity = identitySvc.ReadIdentity(
                    IdentitySearchFactor.AccountName,
                    recipient,
                    MembershipQuery.None,
                    ReadIdentityOptions.ExtendedProperties
                );
                if (identity != null)
                {
                    var email = this.GetMailAddressForUser(identity);
                    if (email == null)
                    {
                        LogWarning(String.Format("Error sending e-mail, no e-mail address could be determined for identity '{0}'.", recipient));
                    }

                    // The result is returned even when null; the caller then skips this recipient.
                    return email;
                }

                identity = identitySvc.ReadIdentity(
                    IdentitySearchFactor.DisplayName,
                    recipient,
                    MembershipQuery.None,
                    ReadIdentityOptions.ExtendedProperties
                );
                if (identity != null)
                {
                    var email = this.GetMailAddressForUser(identity);
                    if (email == null)
                    {
                        LogWarning(String.Format("Error sending e-mail, no e-mail address could be determined for identity '{0}'.", recipient));
                    }

                    return email;
                }

                // Neither lookup found an identity.
                LogWarning(String.Format("Error sending e-mail, identity '{0}' is unknown.", recipient));
                return null;
            }
            else
            {
                //No match, assume this string is an e-mail address already
                return recipient;
            }
        }

        private string GetMailAddressForUser(TeamFoundationIdentity identity)
        {
            // CustomNotificationAddresses takes precedence over Mail. ReturnDefault turns a
            // failing property read into null, and a value that is not a string also becomes null
            // through the as cast.
            var customAddress = OnError.ReturnDefault(() => identity.GetProperty("CustomNotificationAddresses") as string, null);
            if (customAddress == null)
            {
                var mailAddress = OnError.ReturnDefault(() => identity.GetProperty("Mail") as string, null);
                if (mailAddress == null)
                {
                    LogWarning(String.Format("No mail address could be determined for user {0}\nProperty 'Mail' = {1}\nProperty 'CustomNotificationAddresses' = {2}",
                      identity.DisplayName, mailAddress, customAddress));
                }

                return mailAddress;
            }

            return customAddress;
        }

        private void SendMail(string smtpHost, int smtpPort, bool useSsl, bool sendAnonymous, string smtpUser, string smtpPassword, string fromAddress, string toAddress, string subject, string message)
        {
            // The client and the message are both disposed after Send returns or throws. Any
            // exception goes to the per-recipient catch in ProcessEvent.
            using (SmtpClient smtpClient = new SmtpClient())
            {
                using (MailMessage mailMessage = new MailMessage())
                {
                    mailMessage.From = new MailAddress(fromAddress);
                    mailMessage.To.Add(toAddress);
                    mailMessage.Subject = subject;
                    mailMessage.IsBodyHtml = false;
                    mailMessage.Body = message;

                    smtpClient.Host = smtpHost;
                    smtpClient.Port = smtpPort;
                    smtpClient.EnableSsl = useSsl;
                    
                    // The anonymous setting wins over configured credentials. When neither
                    // applies, the client keeps its default credential settings.
                    if (sendAnonymous)
                    {
                        smtpClient.UseDefaultCredentials = false; //Anonymous
                    }
                    else if (!string.IsNullOrEmpty(smtpUser) && !string.IsNullOrEmpty(smtpPassword))
                    {
                        smtpClient.UseDefaultCredentials = false;
                        smtpClient.Credentials = new NetworkCredential(smtpUser, smtpPassword);
                    }

                    smtpClient.Send(mailMessage);
                }
            }
        }

        private void LogWarning(string message)
        {
            TeamFoundationApplicationCore.Log(
                string.Format("[{0} {1}] {2}",
                this.Name,
                this.AssemblyVersion,
                message),
                0,
                System.Diagnostics.EventLogEntryType.Warning);
        }

        private void DumpException(Exception ex)
        {
            // Unlike LogWarning, this uses the exception logging helper with a fixed message and
            // no name or version prefix.
            TeamFoundationApplicationCore.LogException("An exception was thrown by the event handler.", ex);
        }

        public string Name
        {
            get { return "CC Notification Event Handler"; }
        }

        public SubscriberPriority Priority
        {
            get { return SubscriberPriority.Normal; }
        }
    }
}
