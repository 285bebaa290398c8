// Stand-in for the outside licence-key library (BBS.License), which wraps native code: only the
// members 001's Licensing/LicenseHelper.cs and SqlSafeLicenseToken.cs call. It never validates a
// key: LoadKeyString refuses every key, an unloaded licence reads as an expired trial for no scope,
// and GetKeyString makes no key.
using System;
using System.Security.Cryptography;
using System.Text;

namespace BBS.License
{
    public sealed class BBSLic : IDisposable
    {
        /// <summary>
        /// Limit value that stands for "no limit".
        /// </summary>
        public const int Unlimited = -1;

        private DateTime expirationDate = DateTime.MinValue;
        private readonly DateTime creationDate = DateTime.Now;

        public short ProductID { get; set; }

        public Version ProductVersion { get; set; }

        public bool IsTrial { get; set; } = true;

        public int Limit1 { get; set; }

        public bool IsPermanent
        {
            get { return false; }
        }

        public bool IsEnterprise
        {
            get { return false; }
        }

        public bool IsExpired
        {
            get { return true; }
        }

        public int DaysToExpiration
        {
            get { return (int)Math.Floor((expirationDate - DateTime.Now).TotalDays); }
        }

        public DateTime ExpirationDate
        {
            get { return expirationDate; }
            set { expirationDate = value; }
        }

        public DateTime CreationDate
        {
            get { return creationDate; }
        }

        /// <summary>
        /// Refuses every key: the stand-in can read none.
        /// </summary>
        public LicErr LoadKeyString(string key)
        {
            return LicErr.InvalidKey;
        }

        /// <summary>
        /// The stand-in makes no key.
        /// </summary>
        public string GetKeyString(byte[] passwordHash)
        {
            throw new NotSupportedException("The licence-key library stand-in makes no keys.");
        }

        public void SetExpirationDate(uint year, uint month, uint day)
        {
            expirationDate = new DateTime((int)year, (int)month, (int)day);
        }

        public void MakePermanent()
        {
        }

        public void MakeEnterprise()
        {
        }

        public void SetScopeHash(string scope)
        {
        }

        /// <summary>
        /// No scope matches.
        /// </summary>
        public bool CheckScopeHash(string scope)
        {
            return false;
        }

        public static byte[] GetHash(string pass)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(pass ?? string.Empty));
            }
        }

        public void Dispose()
        {
        }
    }
}
