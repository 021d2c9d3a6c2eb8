/*
 * Sends one mail message over SMTP with stored account settings and reports the outcome through
 * two events. The constructor captures the creating thread's SynchronizationContext, and every
 * event is posted through it instead of being raised on the sending thread. SendEmail checks the
 * setup and the message, builds a fresh SmtpClient, sets the port and credentials and starts an
 * asynchronous send. A true return with "Success" means only that the send was started; the final
 * outcome arrives later through SendComplete. Each client is disposed either in
 * Client_SendCompleted or on a failure path.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Mail;

namespace GalsaNia.Shared
{
    public class SendEmailHelper
    {
        public event EventHandler<AsyncCompletedEventArgs> SendComplete;
        public event EventHandler<StringEventArgs> SendError;
        /// <summary>
        /// With no current context, a plain SynchronizationContext is used, whose Post queues the
        /// callback to the thread pool.
        /// </summary>
        private readonly SynchronizationContext creationContext;
        private readonly string smtpHost;
        private readonly int port;
        private readonly string userName;
        private readonly string password;
        private readonly bool useDefaultCredentials;
        private readonly bool useSsl;

        public SendEmailHelper(EmailAlertAccountSettings settings)
        {
            creationContext = SynchronizationContext.Current ?? new SynchronizationContext();
            smtpHost = settings.SmtpHost;
            port = settings.Port;
            useDefaultCredentials = settings.UseDefaultNetworkCredentials;
            useSsl = settings.UseSsl;
            // Logon and Password pass through EncryptionHelper.DecryptString once here, and only
            // the returned values are used for sending.
            userName = EncryptionHelper.DecryptString(settings.Logon);
            password = EncryptionHelper.DecryptString(settings.Password);
        }

        public bool SendEmail(MailMessage message, out string result)
        {
            if (!SetupIsValid())
            {
                result = @"SendEmailHelper.SendMail cannot send - host and sender account information is invalid.";
                Trace.WriteLine(result);
                return false;
            }

            if (message.From == null || message.To == null)
            {
                result = "SendEmailHelper.SendMail: empty from or to.";
                Trace.WriteLine(result);
                return false;
            }

            var success = false;
            // Each call creates its own client, so concurrent SendEmail calls never share one
            // SmtpClient, which permits only one asynchronous send at a time.
            var client = new SmtpClient(smtpHost);
            // Port 0 leaves SmtpClient's default port in place.
            if (port != 0)
            {
                client.Port = port;
            }

            var credentialsSuccess = false;
            // When both are available, default network credentials take priority over the stored
            // logon and password.
            if (useDefaultCredentials)
            {
                client.Credentials = CredentialCache.DefaultNetworkCredentials;
                credentialsSuccess = true;
            }
            else if (!String.IsNullOrEmpty(userName) && !String.IsNullOrEmpty(password))
            {
                client.Credentials = new NetworkCredential(userName, password);
                credentialsSuccess = true;
            }

            if (credentialsSuccess)
            {
                try
                {
                    client.EnableSsl = useSsl;
                    client.SendCompleted += Client_SendCompleted;
                    // Exceptions thrown while the send is starting go to the catches below;
                    // delivery errors arrive later in Client_SendCompleted through e.Error.
                    client.SendAsync(message, null);
                    result = "Success";
                    success = true;
                } 
                catch (SmtpException ex)
                {
                    client.Dispose();
                    // The text is copied into a local so that the posted lambda reports the same
                    // message this method has already returned in result.
                    var text = ex.Message;
                    result = text;
                    if (SendError != null && creationContext != null)
                    {
                        creationContext.Post(e => SendError(this, new StringEventArgs(text)), null);
                    }
                }
                catch (Exception ex)
                {
                    client.Dispose();
                    var text = "SimServer.SendEmailHelper.SendEmail() failed: " + ex.Message;
                    result = text;
                    if (SendError != null && creationContext != null)
                    {
                        creationContext.Post(e => SendError(this, new StringEventArgs(text)), null);
                    }
                }
            }
            else
            {
                client.Dispose();
                result = "SimServer SendEmailHelper.SendEmail() did not send email: no credentials.";
            }
            return success;
        }

        private void Client_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((SmtpClient)sender).Dispose();
            if (SendComplete != null && creationContext != null)
            {
                creationContext.Post(ee => SendComplete(this, e), null);
            }
        }

        private bool SetupIsValid()
        {
            return !String.IsNullOrEmpty(smtpHost) && (useDefaultCredentials ||
                (!String.IsNullOrEmpty(userName) && !String.IsNullOrEmpty(password)));
        }
    }
}
