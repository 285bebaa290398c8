/*
 * Sends an email over SMTP from an EmailSettings object. The constructor rejects settings that
 * have no server name (or the default "none") or no sender. SendEMail then requires a recipient
 * list, builds a new client through createClient and a message through createMessage, and sends it
 * in one call. Errors from the send reach the caller, but errors while filling the message are
 * swallowed inside createMessage.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace Melretro.SQLsafe.Shared
{
    public class EmailHelper
    {
        private EmailSettings _emailSettings;

        public EmailHelper(EmailSettings settings)
        {
            _emailSettings = settings;

            //validate settings
            if (String.IsNullOrEmpty(_emailSettings.SmtpServerName) || _emailSettings.SmtpServerName.CompareTo("none") == 0)
            {
                // "none" is the server name EmailSettings starts with, so a settings object whose
                // server was never set fails here.
                throw new System.Exception("SMTP Server Name is required to send emails.");
            }
            if (String.IsNullOrEmpty(_emailSettings.FromAddr))
            {
                throw new System.Exception("Sender is required to send emails.");
            }
        }

        public void SendEMail(string subject, string body)
        {
            // Recipients are checked on each send rather than in the constructor, so a helper can
            // be built while ToList is still empty.
            if (String.IsNullOrEmpty(_emailSettings.ToList))
            {
                throw new System.Exception("An email recipient is required to send emails.");
            }

            try
            {
                SmtpClient client = createClient();
                client.Send(createMessage(subject, body));
            }
            catch (Exception e)
            {
                throw e;
            }
        } //End SendEMail

        public SmtpClient createClient()
        {
            SmtpClient client;
            // A port of 0 uses the host-only constructor and so SmtpClient's default port;
            // EmailSettings itself starts at 25.
            if (_emailSettings.SmtpServerPort != 0)
            {
                client = new SmtpClient(_emailSettings.SmtpServerName, _emailSettings.SmtpServerPort);
            }
            else
            {
                client = new SmtpClient(_emailSettings.SmtpServerName);
            }

            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            
            if(_emailSettings.UseSSL)
            {
                client.EnableSsl = true;
            }

            // Default credentials are switched off, so below either explicit credentials are set
            // or none are sent.
            client.UseDefaultCredentials = false;
            //"UserName" and "Password"
            if (!String.IsNullOrEmpty(_emailSettings.UserName))
            {
                // A user name such as CORP\mailer is split at the backslash: part 0 becomes the
                // credential domain (CORP) and part 1 the user (mailer). Any further
                // backslash-separated parts are ignored.
                string[] parsed = _emailSettings.UserName.Split('\\');
                if (parsed.Length > 1)
                {
                    client.Credentials = new NetworkCredential(parsed[1], _emailSettings.PlainTextPassword, parsed[0]);
                }
                else
                {
                    client.Credentials = new NetworkCredential(_emailSettings.UserName, _emailSettings.PlainTextPassword);
                }
            }
            else
            {
                client.Credentials = null;
            }
            return client;
        } //End createClient

        /// <summary>
        /// Any exception while filling the message, such as a malformed From or To address, is
        /// caught silently, and the message is returned with only the fields set before that step.
        /// </summary>
        private MailMessage createMessage(string subject, string body)
        {
            MailMessage message = new MailMessage();

            try
            { 
                //Set Send and reply to
                message.From = new MailAddress(_emailSettings.FromAddr);
                if (!String.IsNullOrEmpty(_emailSettings.ReplyToAddr))
                {
                    message.ReplyToList.Add(_emailSettings.ReplyToAddr);
                }
                message.Sender = message.From; 

                message.Subject = subject;
                message.Body = body;

                //set TO email
                string TO = _emailSettings.ToList.Replace(';', ',');
                 
                message.To.Add(TO);

            }
            catch (Exception)
            {
            }

            return message;
        } //End createMessage

    } //End EmailHelper Class
    
}
