using System;
using System.Diagnostics;
using Melretro.SQLsafe.Shared.Compatibility;

namespace Melretro.SQLsafe.Shared.Licensing
{
    /// <summary>
    /// Represents a license token for SQL Safe supporting the "IsProduction" style licenses.
    /// </summary>
    [Serializable]
    public sealed class SqlSafeLicenseToken
    {
        /// <summary>
        /// Gets the instance name that is associated with Enterprise licenses.
        /// </summary>
        public static string EnterpriseInstance = "SQLsafe_Enterprise";
        /// <summary>
        /// A shared sentinel; ToString compares by reference, so only this exact instance shows as
        /// N/A.
        /// </summary>
        public static readonly SqlSafeLicenseToken Empty = new SqlSafeLicenseToken();
       
        // product type...
        private SQLsafeProductType productType;       
        // enterprise?        
        private bool isEnterprise;
        // isproduction? ("is this a trial license")        
        private bool isProduction;
        // ispermanent?        
        private bool isPermanent;
        // expiration date        
        private DateTime expirationDate;
        // scope        
        private string scope;
        // limit1        
        private int limit1;
        // version        
        private Version version;
        // stupid thing ("created date")        
        private DateTime createdDate;
        // whether the scope actually hashed to this value        
        private bool scopeHashValid;
        // the key        
        private string key;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlSafeLicenseToken"/> class.
        /// </summary>
        private SqlSafeLicenseToken()
        {
            // Populate defaults
            isEnterprise = false;
            // The defaults describe a trial, non-permanent key that expires now.
            isProduction = false;
            isPermanent = false;
            // The expiry is taken at the moment of construction, so Empty's DaysToExpiration drops
            // below zero as time passes.
            expirationDate = DateTime.Now;
            scope = "Unknown";
            limit1 = 0;
            // Empty is left at productType 0; whether that is a defined edition decides whether
            // Empty.IsValid can pass.
            version = SQLsafeVersion.Current;
            createdDate = expirationDate;
            scopeHashValid = false;
            key = String.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlSafeLicenseToken"/> class by copying from a pre-existing <see cref="SqlSafeLicenseToken"/>.
        /// </summary>
        /// <param name="token">The token to copy</param>
        public SqlSafeLicenseToken(SqlSafeLicenseToken token)
        {
            // A shallow copy; the Version reference is shared, not cloned.
            productType = token.productType;
            isEnterprise = token.isEnterprise;
            isProduction = token.isProduction;
            isPermanent = token.isPermanent;
            expirationDate = token.expirationDate;
            scope = token.scope;
            limit1 = token.limit1;
            version = token.version;
            createdDate = token.createdDate;
            scopeHashValid = token.scopeHashValid;
            key = token.key;
        }

        /// <summary>
        /// Gets the type of the product that this token is licensing.
        /// </summary>
        public SQLsafeProductType ProductType
        {
            get
            {
                return productType;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token is an Enterprise licensed token.
        /// </summary>
        /// <value><see langword="true"/> if the license is for Enterprise; otherwise, <see langword="false"/>.</value>
        public bool IsEnterprise
        {
            get
            {
                return isEnterprise;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token is a production-level token.
        /// </summary>
        /// <value><see langword="true"/> if the license is a production license; otherwise, <see langword="false"/>.</value>
        public bool IsProduction
        {
            get
            {
                return isProduction;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token is a trial-level token.
        /// </summary>
        /// <value><see langword="true"/> if the license is a trial license; otherwise, <see langword="false"/>.</value>
        public bool IsTrial
        {
            get
            {
                // Derived from isProduction; no trial flag is stored separately.
                return !isProduction;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token is unlimited.
        /// </summary>
        /// <value><see langword="true"/> if the license is unlimited; otherwise, <see langword="false"/>.</value>
        public bool IsUnlimited
        {
            get
            {
                return BBS.License.BBSLic.Unlimited == limit1;
            }
        }
        /// <summary>
        /// Gets a value indicating whether this token represents a permanent license.
        /// </summary>
        /// <value><see langword="true"/> if the license is permanent; otherwise, <see langword="false"/>.</value>
        public bool IsPermanent
        {
            get
            {
                // Cannot be permanent and trial!
                return isPermanent && isProduction;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token represents an expired license.
        /// </summary>
        /// <value><see langword="true"/> if the license is expired; otherwise, <see langword="false"/>.</value>
        public bool IsExpired
        {
            get
            { 
                // Free keys never count as expired, whatever their date.
                return !IsObsolete && DaysToExpiration < 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token represents a license for an obsolete product.
        /// </summary>
        /// <value><see langword="true"/> if the license is obsolete; e.g. free edition; otherwise, <see langword="false"/>.</value>
        public bool IsObsolete
        {
            get 
            {
                // Free license is functionally obsolete.
                return productType == SQLsafeProductType.Free;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token is a valid license.
        /// </summary>
        /// <value><see langword="true"/> if the license is valid; otherwise, <see langword="false"/>.</value>
        public bool IsValid
        {
            get
            {
                try
                {
                    // Make sure it's a defined entity...
                    if(!Enum.IsDefined(typeof(SQLsafeProductType), productType))
                    {
                        return false;
                    }

                    // A scope-hash mismatch is only fatal for non-Enterprise keys.
                    if(!scopeHashValid && !isEnterprise)
                    {
                        return false;
                    }

                    // Whoaaa! We passed! ;)
                    return true;
                }
                catch(Exception)
                {
                    // Any exception counts as invalid rather than reaching the caller.
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token is supported by the Management Console.
        /// </summary>
        /// <value><see langword="true"/> if the license is supported by the console; otherwise, <see langword="false"/>.</value>
        public bool IsSupportedByConsole
        {
            get
            {
                // Only Enterprise keys that have not expired work with the console.
                return !IsExpired && productType == SQLsafeProductType.Enterprise;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token is supported by SQLsafe User Policies
        /// </summary>
        /// <value><see langword="true"/> if the license is supported by SQLsafe User Policies; otherwise, <see langword="false"/>.</value>
        public bool IsSupportedByPolicies
        {
            get
            {
                return productType == SQLsafeProductType.Enterprise;
            }
        }

        /// <summary>
        /// Gets the expiration date of this token.
        /// </summary>
        /// <value>The expiration date.</value>
        public DateTime ExpirationDate
        {
            get
            {
                return expirationDate;
            }
        }

        /// <summary>
        /// Gets the number of days to expiration for this license.
        /// </summary>
        /// <value>The number of days until this license expires.</value>
        public int DaysToExpiration
        {
            get
            {
                // Uses local time, consistent with the local expiry dates set by the generators.
                TimeSpan diff = expirationDate.Subtract(DateTime.Now);

                // We must round the number Down(or towards -INF) instead of rounding to the closest integer.
                return (int)Math.Floor(diff.TotalDays);
            }
        }

        /// <summary>
        /// Gets the licensed scope for this license (i.e. which SQL Safe instance it's valid for)
        /// </summary>
        /// <value>The scope.</value>
        public string Scope
        {
            get
            {
                return scope;
            }
        }

        /// <summary>
        /// Gets the license limit (i.e. number of SQL Server instances).
        /// </summary>
        /// <value>The limit.</value>
        public int Limit1
        {
            get
            {
                return limit1;
            }
        }

        /// <summary>
        /// Gets the license version for this license.
        /// </summary>
        /// <value>The version.</value>
        public Version Version
        {
            get
            {
                return version;
            }
        }

        /// <summary>
        /// Gets the date that this license was created.
        /// </summary>
        /// <value>The created date.</value>
        public DateTime CreatedDate
        {
            get
            {
                return createdDate;
            }
        }

        /// <summary>
        /// Gets the license key.
        /// </summary>
        /// <value>The key.</value>
        public string Key
        {
            get
            {
                return key;
            }
        }


        public string InstanceName
        {
            get
            {
                // Enterprise keys map to a fixed shared instance name instead of a scope.
                return isEnterprise ?
                    EnterpriseInstance :
                    Scope;
            }
        }
        /// <summary>
        /// Parses the specified license key and creates an equivalent <see cref="SqlSafeLicenseToken"/> instance.
        /// </summary>
        /// <param name="licenseKey">The license key to parse.</param>
        /// <returns>A <see cref="SqlSafeLicenseToken"/> instance representing the specified license key.</returns>
        public static SqlSafeLicenseToken GetToken(string licenseKey)
        {
            // An empty instance name means non-Enterprise keys normally end up with scopeHashValid
            // false and so read as invalid.
            return GetToken(licenseKey, String.Empty);            
        }

        /// <summary>
        /// Parses the specified license key and creates an equivalent <see cref="SqlSafeLicenseToken"/> instance.
        /// </summary>
        /// <param name="licenseKey">The license key to parse.</param>
        /// <param name="instanceName">Name of the instance for hash validation.</param>
        /// <returns>A <see cref="SqlSafeLicenseToken"/> instance representing the specified license key.</returns>
        public static SqlSafeLicenseToken GetToken(string licenseKey, string instanceName)
        {
            // First: Create the BBSLic instance... it's evil C++ .dll so if you don't wrap in a using block it will leak like crazy.
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                // BBSLic must be disposed; throwing inside the using still releases it.
                BBS.License.LicErr err = lic.LoadKeyString(licenseKey);

                if (!LicenseHelper.IsBBSLicErrOK(err, lic))
                {
                    throw new SQLsafeException("License is invalid or expired.");
                }

                // A permanent trial is rejected here, so every token that is built is either trial
                // or permanent, never both.
                if (lic.IsPermanent && lic.IsTrial)
                {
                    throw new SQLsafeException("License is a permanent trial license, which is not valid.");
                }

                SqlSafeLicenseToken token = new SqlSafeLicenseToken();
                // The id is cast without a check; IsValid rejects values not defined in the enum.
                token.productType = (SQLsafeProductType)lic.ProductID;

                token.isProduction = !lic.IsTrial;
                token.expirationDate = lic.ExpirationDate;
                token.isPermanent = lic.IsPermanent;
                token.isEnterprise = lic.IsEnterprise;
                // The hash is always checked, but for Enterprise keys its result is not used for
                // validity.
                token.scopeHashValid = lic.CheckScopeHash(instanceName);
                token.limit1 = lic.Limit1;

                if(token.isEnterprise)
                {
                    // Scope is only a display label; the true scope is known only when the hash
                    // matches.
                    token.scope = "Enterprise";
                }
                else if(token.scopeHashValid)
                {
                    token.scope = instanceName;
                }
                else
                {
                    token.scope = "Unknown";
                }

                token.version = lic.ProductVersion;
                token.createdDate = lic.CreationDate;
                token.key = licenseKey;
                
                return token;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this token is a valid license and not almost expired within the given days.
        /// </summary>
        /// <returns><see langword="true"/> if the license is valid and not close to expiring; otherwise, <see langword="false"/>.</returns>
        public bool IsValidAndNotAlmostExpired(int inDays)
        {
            if(IsValid)
            {
                // Reads the raw isPermanent field; GetToken rejects permanent trials, so this
                // matches IsPermanent for parsed tokens.
                if(!isPermanent && DaysToExpiration <= inDays)
                {
                    return false;
                }
                
                // A trial is rejected even with plenty of days left.
                if(!isProduction)
                {
                    return false;
                }

                // Free keys are rejected even though they never expire.
                if(IsObsolete)
                {
                    return false;
                }

                // check expired
                return !IsExpired;
            }

            // Think about it... if the license is not valid, it's not valid.
            return false;            
        }

        public bool IsInferiorTo(SqlSafeLicenseToken license)
        {
            // Nothing is inferior to a missing license.
            if (license == null)
            {
                return false;
            }

            // Each check returns, so earlier rules win: Free first, then expiry, then permanence,
            // then production versus trial, then date.
            if (productType == SQLsafeProductType.Free)
            {
                // Free edition is always inferior.
                // So if the other is not free it is better.
                return license.productType != SQLsafeProductType.Free;
            }

            // An expired license loses to any license that has not expired, even a shorter one.
            if (IsExpired)
            {
                // This is expired, can't be very inferior.
                // So if the other is not expired it is better.
                return !license.IsExpired;
            }
            else if (license.IsExpired)
            {
                // Other is expired, this one will still last longer.
                return false;
            }

            if (productType == license.productType)
            {
                // Between permanent keys of one type, only an enterprise-wide permanent key beats
                // a scoped one.
                if (isPermanent)
                {
                    // This one is permanent, so the other can't be better.
                    return (!isEnterprise) && license.isPermanent && license.isEnterprise;
                }
                else if (license.isPermanent)
                {
                    // This one is not permanent, so if the other is permanent it has won.
                    return true;
                }

                // With equal permanence and production status, the later expiry wins.
                if (isProduction == license.isProduction)
                {
                    // They are the same. Look at expiration date.
                    return expirationDate < license.expirationDate;
                }

                // A trial loses to a production key of the same type.
                return !isProduction;
            }

            switch (license.productType)
            {
                case SQLsafeProductType.Enterprise:
                    // Other is enterprise, so this one lost.
                    return true;

                case SQLsafeProductType.Free:
                    // Other is free, so this one won.
                    return false;

                // Free was already handled above, so with a Lite opponent this always returns
                // false.
                case SQLsafeProductType.Lite:
                    // Other is Lite, this one is free since we should have been handled if it were free.
                    return productType == SQLsafeProductType.Free;

                // Unknown product types never count as better.
                default:
                    return false;
            }
        }

        public SqlSafeLicenseToken ChangeProductType(SQLsafeProductType newProductType, string instanceName)
        {
            using (BBS.License.BBSLic bbslic = new BBS.License.BBSLic())
            {
                // The load error is ignored, so a key that fails to load is still re-encoded;
                // GetToken below throws if the result is not usable.
                bbslic.LoadKeyString(key);
                // The stored version is replaced with this build's major.minor as well as the
                // product type.
                bbslic.ProductID = (short)newProductType;

                // Create a product version from the execution info.
                Version nameVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                Version productVersion = new Version(nameVersion.Major, nameVersion.Minor);
                bbslic.ProductVersion = productVersion;                
                // Re-parsing gives a fresh token with its hash checked against instanceName.
                return SqlSafeLicenseToken.GetToken(bbslic.GetKeyString(GetPasswordHashPrivate()), instanceName);
            }
        }

        /// <summary>
        /// Creates a trial licensed to a specific server.
        /// </summary>
        /// <param name="instanceName">The server instance the license will be hashed to. Should usually be the output of SQLsafe registry 'GetServer'.</param>
        /// <param name="productType">The product type of the trial license.</param>
        /// <returns></returns>
        public static string CreateTrialLicense(string instanceName, SQLsafeProductType productType)
        {
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                // A 14-day trial from local time; only the date part is stored.
                DateTime expirationDate = DateTime.Now.AddDays(14);

                lic.IsTrial = true;
                lic.SetExpirationDate((UInt32)expirationDate.Year, (UInt32)expirationDate.Month, (UInt32)expirationDate.Day);
                lic.SetScopeHash(instanceName);
                // Any product type can be stamped, including ones IsValid would later reject.
                lic.ProductID = (short)productType;

                // Create a product version from the execution info.
                Version nameVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                Version productVersion = new Version(nameVersion.Major, nameVersion.Minor);
                lic.ProductVersion = productVersion;

                // Get the key string to return.
                return lic.GetKeyString(SqlSafeLicenseToken.GetPasswordHashPrivate());
            }
        }

        /// <summary>
        /// Computes a hash value specific to this machine and running program to be passed to a license utility encryption ("notify service trial").
        /// </summary>
        private static byte[] GetPasswordHashPrivate()
        {
            Process process = Process.GetCurrentProcess();

            // This must produce the same bytes as LicenseHelper's copy, since keys made by one are
            // read by the other.
            string pass = process.MachineName + process.Id;
            return BBS.License.BBSLic.GetHash(pass);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Reference comparison; a copy of Empty goes on to the checks below.
            if (this == Empty)
                return "N/A";

            if (!IsValid)
                return "Invalid License";

            // The wording follows IsExpired, which is never true for Free keys.
            string dateProblem = IsExpired ? "expired" : "expires";

            switch(productType)
            {
                case SQLsafeProductType.Free:
                    return "Free Edition (No Management Console support)";
                case SQLsafeProductType.Lite:
                    return "Lite Edition (No Management Console support)";
                case SQLsafeProductType.Enterprise:
                    if (IsTrial)
                        return string.Format("{0} Edition Trial ({1} {2})", productType, dateProblem, 
                            expirationDate.ToShortDateString());
                    // A permanent flag on a trial never gets here, because the trial branch
                    // returns first.
                    if (!IsPermanent)
                        return string.Format("{0} Edition ({1} {2})", productType, dateProblem,
                            expirationDate.ToShortDateString());
                    return string.Format("{0} Edition (no expiration date)", productType);
                default:
                    return "N/A";
            }            
        }

        /// <summary>
        /// Returns the license string without the product type name
        /// </summary>
        /// <returns></returns>
        public string ToString2()
        {
            if (this == Empty)
                return "N/A";

            if (!IsValid)
                return "Invalid license";

            string dateProblem = IsExpired ? "expired" : "expires";

            switch (productType)
            {
                case SQLsafeProductType.Free:
                    return "(No Management Console support)";
                case SQLsafeProductType.Lite:
                    return "(No Management Console support)";
                case SQLsafeProductType.Enterprise:
                    if (IsTrial)
                        return string.Format("Trial license ({0} {1})", dateProblem,
                            expirationDate.ToShortDateString());
                    if (!IsPermanent)
                        return string.Format("Production license ({0} {1})", dateProblem,
                            expirationDate.ToShortDateString());
                    // productType is passed but the format has no placeholder, so it is ignored.
                    return string.Format("Production license (never expires)", productType);
                default:
                    return "N/A";
            }        
        }
    }
}
