/*
 * Holds the settings for sending notification email over SMTP and turns them into a configured
 * System.Net.Mail SmtpClient. The string setters reject null, and the getters fall back to an
 * empty string, so callers read non-null text for every string except the password. The password
 * stays encrypted in its field: the public property encrypts on set and decrypts on get, while the
 * internal encrypted property moves the stored form unchanged for serialization. Copy duplicates
 * every field, so the copy carries the same encrypted password text.
 */
using Melretro.SQLsafe.Shared.Encryption;
using System;
using System.Net.Mail;
using System.Net;

namespace Melretro.SQLsafe.Shared.Service.Management
{
    [Serializable]
    public sealed class SmtpNotificationSettings
    {
        /// <summary>
        /// Port assigned by the parameterless constructor; the ServerPort setter accepts any value
        /// from 1 through int.MaxValue.
        /// </summary>
        public const int DefaultServerPort = 25;
        
        private bool smtpEnabled;
        private string messageSenderName;
        private string messageReplyToAddress;
        private MailPriority messagePriority;
        private string serverAddress;
        private int serverPort;
        private bool serverSSL;
        private bool serverAuthEnabled;
        private string serverAuthUsername;
        private string serverAuthPassword;

        /// <summary>
        /// Defaults leave notifications disabled, with SSL on, port 25, normal priority and an
        /// empty address, reply-to and credentials.
        /// </summary>
        public SmtpNotificationSettings()
        {
            smtpEnabled = false;
            messageSenderName = "SQL Safe Event Notification";
            messageReplyToAddress = string.Empty;
            messagePriority = MailPriority.Normal;
            serverAddress = string.Empty;
            serverPort = DefaultServerPort;
            serverSSL = true;
            serverAuthEnabled = false;
            serverAuthUsername = string.Empty;
            serverAuthPassword = string.Empty;
        }
        /// <summary>
        /// Field-by-field copy used by Copy; assigning serverAuthPassword directly carries the
        /// encrypted text over without a decrypt and re-encrypt round trip.
        /// </summary>
        private SmtpNotificationSettings(SmtpNotificationSettings original)
        {
            this.smtpEnabled = original.smtpEnabled;
            this.messageSenderName = original.messageSenderName;
            this.messageReplyToAddress = original.messageReplyToAddress;
            this.messagePriority = original.messagePriority;
            this.serverAddress = original.serverAddress;
            this.serverPort = original.serverPort;
            this.serverSSL = original.serverSSL;
            this.serverAuthEnabled = original.serverAuthEnabled;
            this.serverAuthUsername = original.serverAuthUsername;
            this.serverAuthPassword = original.serverAuthPassword;
        }

        public bool SmtpEnabled
        {
            get { return this.smtpEnabled; }
            set { this.smtpEnabled = value; }
        }

        public string MessageSenderName
        {
            // The null fallback covers a field that holds null even though the setter refuses
            // null, for example one restored through serialization.
            get { return this.messageSenderName ?? string.Empty; }
            set 
            { 
                ArgumentHelper.AssertNotNull(value, "MessageSenderName");
                this.messageSenderName = value; 
            }
        }

        public string MessageReplyToAddress
        {
            get { return this.messageReplyToAddress ?? string.Empty; }
            set 
            { 
                ArgumentHelper.AssertNotNull(value, "MessageReplyToAddress");
                this.messageReplyToAddress = value; 
            }
        }

        public MailPriority MessagePriority
        {
            get { return this.messagePriority; }
            set { this.messagePriority = value; }
        }

        public string ServerAddress
        {
            get { return this.serverAddress ?? string.Empty; }
            set 
            { 
                ArgumentHelper.AssertNotNull(value, "ServerAddress");
                this.serverAddress = value; 
            }
        }

        public int ServerPort
        {
            get { return this.serverPort; }
            set 
            { 
                // The accepted range is 1 through int.MaxValue, so 0 and negative ports are
                // refused.
                ArgumentHelper.AssertNotOutOfRange(value, 1, int.MaxValue, "ServerPort");
                this.serverPort = value; 
            }
        }

        public bool ServerSSL
        {
            get { return this.serverSSL; }
            set { this.serverSSL = value; }
        }

        public bool ServerAuthEnabled
        {
            get { return this.serverAuthEnabled; }
            set { this.serverAuthEnabled = value; }
        }

        public string ServerAuthUsername
        {
            get { return this.serverAuthUsername ?? string.Empty; }
            set 
            { 
                ArgumentHelper.AssertNotNull(value, "ServerAuthUsername");
                this.serverAuthUsername = value; 
            }
        }

        public string ServerAuthPassword
        {
            get 
            {
                // Decrypts the stored ciphertext on every read. An empty or null field returns
                // null rather than an empty string, unlike the other string getters, so callers
                // must handle null.
                if (!string.IsNullOrEmpty(this.serverAuthPassword))
                {
                    return Encryption.EncryptionHelper.QuickDecrypt(this.serverAuthPassword);
                }
                else
                {
                    return null;
                }
            }
            set 
            {
                // Null is refused, but an empty string is allowed. It clears the field instead of
                // being encrypted, which makes the getter return null afterwards.
                ArgumentHelper.AssertNotNull(value, "ServerAuthPassword");
                if (!string.IsNullOrEmpty(value))
                {
                    // The smtp password isn't super-security-critical, we can use our quick encryption method
                    this.serverAuthPassword = Encryption.EncryptionHelper.QuickEncrypt(value, false);
                }
                else
                {
                    this.serverAuthPassword = string.Empty;
                }
            }
        }

        // this is used for serialization
        internal string ServerAuthPasswordEncrypted
        {
            // Reads and writes the raw encrypted field with no encryption step, so a value written
            // here must already be in the form that QuickDecrypt reads back.
            get { return serverAuthPassword; }
            set { serverAuthPassword = value; }
        }
        
        
        /// <summary>
        /// Returns an independent instance. Every field is a value type or an immutable string, so
        /// changing the copy does not affect the source.
        /// </summary>
        public SmtpNotificationSettings Copy()
        {
            return new SmtpNotificationSettings(this);
        }



        /// <summary>
        /// Builds a new network-delivery client from the current settings on each call. If any step
        /// throws, it returns null instead of propagating the exception, so callers must check the
        /// result.
        /// </summary>
        public SmtpClient CreateClient()
        {
            try
            {
                SmtpClient client = new SmtpClient(ServerAddress, ServerPort);
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.EnableSsl = this.ServerSSL;
                client.UseDefaultCredentials = false;
                if (this.ServerAuthEnabled)
                {
                    // we might have a username and domain, if so we need to split it out
                    string[] parts = this.ServerAuthUsername.Split(new char[] { '\\' });
                    // A 'DOM\mailer' name splits into domain parts[0] 'DOM' and user parts[1]
                    // 'mailer'. Any parts after the second are ignored, and a name without a
                    // backslash is used whole with no domain.
                    if (parts.Length > 1)
                    {
                        client.Credentials = new NetworkCredential(parts[1], this.ServerAuthPassword, parts[0]);
                    }
                    else
                    {
                        client.Credentials = new NetworkCredential(this.ServerAuthUsername, this.ServerAuthPassword);
                    }
                }
                else
                {
                    // With UseDefaultCredentials already false, clearing Credentials leaves the
                    // client with no credentials to send.
                    client.Credentials = null;
                }

                return client;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
