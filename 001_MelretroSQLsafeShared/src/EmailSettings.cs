/*
 * Holds the SMTP settings read by EmailHelper, with the password kept in two linked forms. Setting
 * EncryptedPassword decrypts into the plain text, and setting PlainTextPassword encrypts into the
 * stored form, so either property can be read after the other is assigned. Empty values are copied
 * across unchanged, and if the encryption helper throws, both fields end up holding the given
 * value. The full constructor expects the encrypted password and trims the last character of the
 * recipient list.
 */
using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Shared
{
    public class EmailSettings
    {
        public string EncryptedPassword
        {
            get { return _encryptedPassword; }
            set
            {
                try
                {
                    _encryptedPassword = value;
                    if (string.IsNullOrEmpty(_encryptedPassword))
                    {
                        _plainTextPassword = _encryptedPassword;
                    }
                    else
                    {
                        _plainTextPassword = EncryptionHelper.QuickDecrypt(_encryptedPassword);
                    }
                }
                catch
                {
                    // If decryption throws, the given text is used as the password as is.
                    _plainTextPassword = _encryptedPassword;
                }
            }
        }

        public string PlainTextPassword
        {
            get { return _plainTextPassword; }
            set
            {
                try
                {
                    _plainTextPassword = value;
                    if (string.IsNullOrEmpty(_plainTextPassword))
                    {
                        _encryptedPassword = _plainTextPassword;
                    }
                    else
                    {
                        _encryptedPassword = EncryptionHelper.QuickEncrypt(_plainTextPassword);
                    }
                }
                catch
                {
                    // If encryption throws, the plain text is stored in the encrypted field
                    // unchanged.
                    _encryptedPassword = _plainTextPassword;
                }
            }
        }

        /// <summary>
        /// EmailHelper treats "none" as a missing server.
        /// </summary>
        public string SmtpServerName = "none";
        public int SmtpServerPort = 25;
        public bool UseSSL = false;
        public string UserName = "";
        private string _encryptedPassword = "";
        private string _plainTextPassword = "";
        public string FromAddr = "";
        public string ReplyToAddr = "";
        public string ToList = "";
        public string CCList = "";
        public string Footer = "";

        public EmailSettings()
        {
        }

        public EmailSettings(string smtpServerName, int smtpServerPort, bool useSSL,
                    string userName, string encryptedPassword, string fromAddr,
                    string replyToAddr, string toList, string ccList, string footer)
        {
            this.SmtpServerName = smtpServerName;
            this.SmtpServerPort = smtpServerPort;
            this.UseSSL = useSSL;
            this.UserName = userName;
            // The assignment goes through the property so that PlainTextPassword is decrypted at
            // the same time.
            this.EncryptedPassword = encryptedPassword;
            this.FromAddr = fromAddr;
            this.ReplyToAddr = replyToAddr;
            this.ToList = toList.Substring(0, toList.Length - 1);
            this.CCList = ccList;
            this.Footer = footer;
        }
    } //End EmailSettings class

} //End Shared namespace
