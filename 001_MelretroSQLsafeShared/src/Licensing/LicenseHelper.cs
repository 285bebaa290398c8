using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
using Melretro.SQLsafe.Shared.Compatibility;

namespace Melretro.SQLsafe.Shared.Licensing
{
    /// <summary>
    /// Provides methods to create and parse product licenses.
    /// </summary>
    public static class LicenseHelper
    {
        /// <summary>
        /// Validates a Management Service license to ensure the server can function properly with the license.
        /// </summary>
        /// <param name="info">The license info to be validated.</param>
        /// <exception cref="SQLsafeException">The license is not valid with the build of SQL Safe running, and will not work properly.</exception>
        /// <remarks>This method guarantees that the license is valid for management service server to function with it.</remarks>
        public static void ValidateManagementServiceLicense(ManagementServiceLicenseInfo info)
        {
            // If no license keys were provided throw.
            if (info.LicenseTokens.Count <= 0)
            {
                // An empty token list is rejected up front, so the loop below can use index 0 as
                // the reference without a bounds check.
                throw new SQLsafeException("A valid license key is required.");
            }

            // Use the first key as a reference. They should all be the same... yes, yes, we could do a lot more checking here, but ain't we all too busy?
            SqlSafeLicenseToken template = info.LicenseTokens[0];
            // The first token is compared with itself too; that pass always satisfies the
            // permanence and expiry-date checks, so only the earlier checks can fail on it.
            foreach (SqlSafeLicenseToken license in info.LicenseTokens)
            {
                // Make sure the license is valid. If an Enterprise license was used this passes automatically.
                if (!license.IsValid)
                {
                    // IsValid fails when the product type is not a defined enum value, or when the
                    // scope hash did not match and the key is not Enterprise.
                    throw new SQLsafeException(string.Format("License {0} is not valid for the repository hosted on {1}.", license.Key, info.RepositoryInstance));
                }

                // If the license is expired that's no good for anybody!
                if (license.IsExpired)
                {
                    throw new SQLsafeException(string.Format("License {0} is expired.", license.Key));
                }

                // If the license is invalid or for an older version of SQLsafe...
                if (new Version(license.Version.Major, license.Version.Minor, 0, 0) < SQLsafeVersion.Achelous)
                {
                    // Only major and minor are compared, so a 9.2 key passes a 9.2.x build
                    // whatever its build and revision numbers are.
                    throw new SQLsafeException(string.Format("License {0} is not valid for this SQL Safe release.", license.Key));
                }

                // Or it's not supported by the console...
                if (!license.IsUnlimited && license.Limit1 <= 0)
                {
                    // Limit1 of zero or less is refused unless the key carries the Unlimited
                    // sentinel, whose value is not itself treated as a count here.
                    throw new SQLsafeException(string.Format("License {0} is not supported by the SQL Safe Management Console.", license.Key));
                }

                // We need all of this bizzare logic because a license set can have some old keys that don't have some of the info (i.e. permanence) in them.
                // Otherwise we would just support one key at a time and be done with it all.

                // If a permanent license is being used then we can't have any that are temporary.
                if (template.IsPermanent != license.IsPermanent)
                {
                    // IsPermanent on a token also requires a production key, so a trial key never
                    // counts as permanent in this comparison.
                    throw new SQLsafeException("If a permanent license key is being used, all license keys must be permanent.");
                }
                // If all licenses are temporary, then they must have the same expiration time otherwise they can't be activated in the repository at the correct time.
                if (!template.IsPermanent && template.ExpirationDate != license.ExpirationDate)
                {
                    // Exact DateTime equality is used, so two temporary keys with the same day but
                    // different times of day are rejected.
                    throw new SQLsafeException("All license keys must use the same expiration date.");
                }
            }
        }

        /// <summary>
        /// Validates a Management Service license to ensure the server can function properly with the license.
        /// </summary>
        /// <param name="info">The license info to be validated.</param>
        /// <exception cref="SQLsafeException">The license is not valid with the build of SQL Safe running, and will not work properly.</exception>
        /// <remarks>This method guarantees that the license is valid for server to function with it.</remarks>        
		public static void ValidateManagementServiceAddInstancesWithExpireLicense(ManagementServiceLicenseInfo info)
        {
            // If no license keys were provided throw.
            if (info.LicenseTokens.Count <= 0)
            {
                // Same checks as ValidateManagementServiceLicense except that expiry is never
                // tested, so an expired but otherwise consistent set passes.
                throw new SQLsafeException("A valid license key is required.");
            }

            // Use the first key as a reference. They should all be the same... yes, yes, we could do a lot more checking here, but ain't we all too busy?
            SqlSafeLicenseToken template = info.LicenseTokens[0];
            // The first token is compared with itself too, so it can only fail the validity,
            // version and limit checks.
            foreach (SqlSafeLicenseToken license in info.LicenseTokens)
            {
                // Make sure the license is valid. If an Enterprise license was used this passes automatically.
                if (!license.IsValid)
                {
                    throw new SQLsafeException(string.Format("License {0} is not valid for the repository hosted on {1}.", license.Key, info.RepositoryInstance));
                }
              
                // If the license is invalid or for an older version of SQLsafe...
                if (new Version(license.Version.Major, license.Version.Minor, 0, 0) < SQLsafeVersion.Achelous)
                {
                    // Only major and minor take part in the version comparison.
                    throw new SQLsafeException(string.Format("License {0} is not valid for this SQL Safe release.", license.Key));
                }

                // Or it's not supported by the console...
                if (!license.IsUnlimited && license.Limit1 <= 0)
                {
                    // Limit1 of zero or less is refused unless the key carries the Unlimited
                    // sentinel.
                    throw new SQLsafeException(string.Format("License {0} is not supported by the SQL Safe Management Console.", license.Key));
                }

                // We need all of this bizzare logic because a license set can have some old keys that don't have some of the info (i.e. permanence) in them.
                // Otherwise we would just support one key at a time and be done with it all.

                // If a permanent license is being used then we can't have any that are temporary.
                if (template.IsPermanent != license.IsPermanent)
                {
                    // Trial tokens never report IsPermanent, so mixing a trial key with a
                    // permanent production key fails here.
                    throw new SQLsafeException("If a permanent license key is being used, all license keys must be permanent.");
                }
                // If all licenses are temporary, then they must have the same expiration time otherwise they can't be activated in the repository at the correct time.
                if (!template.IsPermanent && template.ExpirationDate != license.ExpirationDate)
                {
                    // Exact DateTime equality, including time of day, is required across all
                    // temporary keys.
                    throw new SQLsafeException("All license keys must use the same expiration date.");
                }
            }
        }

        /// <summary>
        /// Determines whether a license for SQL Safe is valid.
        /// </summary>
        /// <param name="serverInstance">The name SQL Safe instance to use as a reference for validation. On Enterprise licenses, this parameter is ignored.</param>
        /// <param name="licenseKey">The license to validate.</param>
        /// <param name="isTrial">Whether or not a production license is valid. Always <b>False</b> for Lite edition.</param>
        /// <param name="isPermanent">Whether or not the license is permanent. Always <b>False</b> for Lite edition.</param>
        /// <param name="daysToExpiration">The number of days until the license expires. If the license is permanent it is assigned <see cref="Int32.MaxValue">Int32.MaxValue</see>.</param>
        /// <param name="isExpired">Whether or not the license is expired. Always <b>False</b> for Lite edition.</param>
        /// <param name="isFreeEdition">Whether or not the license is for the Free Edition of SQL Safe.</param>
        /// <returns>True if the license is valid, False otherwise.</returns>
        public static bool IsLicenseValid(string serverInstance, string licenseKey, out bool isTrial, out bool isPermanent, out int daysToExpiration, out bool isExpired, out bool isFreeEdition)
        {
            // Outputs are set first because every early return below must leave the out parameters
            // assigned.
            isTrial = false;
            isPermanent = false;
            // MinValue marks "not computed" on the invalid paths; valid paths overwrite it.
            daysToExpiration = int.MinValue;
            isExpired = false;
            isFreeEdition = false;

            // BBSLic wraps native code and must be disposed, so every path stays inside this using
            // block.
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                BBS.License.LicErr err = lic.LoadKeyString(licenseKey);

                // An Expired error on a permanent key is let through by IsBBSLicErrOK; other load
                // errors end here as invalid.
                if(!IsBBSLicErrOK(err, lic))
                {
                    return false;
                }

                // Free keys return before the scope-hash check, so they are valid on any instance
                // and report as never expiring.
                if(lic.ProductID == (short)SQLsafeProductType.Free)
                {
                    // Always valid!
                    isTrial = false;
                    isPermanent = true;
                    daysToExpiration = Int32.MaxValue;
                    isExpired = false;
                    isFreeEdition = true;
                    return true;
                }
                else if(lic.ProductID != (short)SQLsafeProductType.Enterprise)
                {
                    // Invalid 
                    return false;
                }

                // Now it must be Enterprise... 
                if (!lic.CheckScopeHash(serverInstance) && !lic.IsEnterprise)
                {
                    // Invalid
                    return false;
                }

                // Only Enterprise keys reach this point; serverInstance matters only for them when
                // the key is not enterprise-wide.
                isTrial = lic.IsTrial;
                isPermanent = lic.IsPermanent;
                if (lic.IsPermanent)
                {
                    daysToExpiration = Int32.MaxValue;
                }
                else
                {
                    // The library's count is passed through unchanged and may be negative for a
                    // lapsed key.
                    daysToExpiration = lic.DaysToExpiration;
                }
                isExpired = lic.IsExpired;

                // Valid!
                return true;                
            }
        }

        /// <summary>
        /// Determines whether a license for SQL Safe is valid.
        /// </summary>
        /// <param name="serverInstance">The name SQL Safe instance to use as a reference for validation. On Enterprise licenses, this parameter is ignored.</param>
        /// <param name="licenseKey">The license to validate.</param>
        /// <returns><b>True</b> if the license is valid, <b>False</b> otherwise.</returns>
        public static bool IsLicenseValid(string serverInstance, string licenseKey)
        {
            // One bool is reused for every ignored out parameter; C# allows the same variable for
            // several out arguments, and the last write wins.
            bool ignored;
            int ignored2;
            return IsLicenseValid(serverInstance, licenseKey, out ignored, out ignored, out ignored2, out ignored, out ignored);
        }


        /// <summary>
        /// Determines whether a license for SQL Safe is valid and not expired.
        /// </summary>
        /// <param name="serverInstance">The name SQL Safe instance to use as a reference for validation. On Enterprise licenses, this parameter is ignored.</param>
        /// <param name="licenseKey">The license to validate.</param>
        /// <returns><b>True</b> if the license is valid and not expired, <b>False</b> otherwise.</returns>
        public static bool IsLicenseValidAndNotExpired(string serverInstance, string licenseKey)
        {
            bool ignored;
            bool expired;
            int ignored2;
            // Only the expiry flag is kept; a Free key is never expired, so it passes.
            bool valid = IsLicenseValid(serverInstance, licenseKey, out ignored, out ignored, out ignored2, out expired, out ignored);
            return valid && !expired;
        }

        /// <summary>
        /// Determines whether a license for SQL Safe is valid and not almost expired.
        /// </summary>
        /// <param name="serverInstance">The name SQL Safe instance to use as a reference for validation. On Enterprise licenses, this parameter is ignored.</param>
        /// <param name="licenseKey">The license to validate.</param>
        /// <param name="expirationThreashold">The minimum number of days between today and expiration.</param>
        /// <returns><b>True</b> if the license is valid and not close to expiring, <b>False</b> otherwise.</returns>
        public static bool IsLicenseValidAndNotAlmostExpired(string serverInstance, string licenseKey, int expirationThreashold)
        {
            bool ignored1;
            bool ignored2;
            // Contrary to their names, ignored1 holds isTrial and ignored2 holds isPermanent; both
            // are read below.
            bool ignored3;
            bool expired;
            int daysToExpiration;
            // Free keys come back permanent with MaxValue days, so they pass the threshold test
            // here.
            bool valid = IsLicenseValid(serverInstance, licenseKey, out ignored1, out ignored2, out daysToExpiration, out expired, out ignored3);
            if (valid)
            {
                // Valid licenses must meet some additional criteria to ensure they are valid enough to sign AgentBoost mutexes.
                if(!ignored2 && daysToExpiration <= expirationThreashold)
                {
                    // License almost expires.
                    return false;
                }

                // A trial key is refused even if it is far from expiry.
                if(ignored1)
                {
                    // License is trial
                    return false;
                }

                // check expired
                return !expired;
            }

            // Think about it... if the license is not valid, it's not valid.
            return false;            
        }

        /// <summary>
        /// Converts a Bamboo-based (pre-Anankē) SQL Safe license to a version capable of working in newer versions of SQL Safe using the key as a base.
        /// </summary>
        /// <param name="preAnankeLicense">A pre-Anankē Bamboo-based SQL Safe license to convert.</param>
        /// <returns></returns>
        public static string ConvertPreAnankeLicense(PreAnankeLicense preAnankeLicense)
        {
            // The null check comes before the native object is created, so nothing needs disposing
            // on this path.
            if (preAnankeLicense == null)
            {
                throw new ArgumentNullException("preAnankeLicense");
            }

            // First: Create the BBSLic instance... it's evil C++ .dll so if you don't wrap in a using block it will leak like crazy.
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                // Every converted key is stamped Enterprise, whatever edition the old key had.
                lic.ProductID = (short)SQLsafeProductType.Enterprise;

                // Create a product version from the execution information.
                Version nameVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // Only major.minor is stamped, which matches the major.minor comparison used when
                // validating.
                Version productVersion = new Version(nameVersion.Major, nameVersion.Minor);
                lic.ProductVersion = productVersion;

                // If the license is a trial, set it as such
                if (preAnankeLicense.IsTrialLicense())
                {
                    lic.IsTrial = true;                    
                }
                
                // If the license is permanent, set it as such
                if (preAnankeLicense.IsPermanentLicense())
                {
                    lic.MakePermanent();                    
                }
                else
                {
                    // Otherwise we need to set an expiration date... need to get around the "no more than a year into the future".
                    DateTime expirationDate = preAnankeLicense.Product.ExpirationDate;
                    // Later expiry dates are cut to this fixed cap, so a key converted after it
                    // has passed comes out already expired.
                    DateTime max = new DateTime(2017, 11, 5);

                    if(expirationDate > max)
                    {
                        // For 8.0.3.1 we're going to intentionally limit to Nov 5, 2017 because we're too lazy to re-do the key validation. 
                        expirationDate = max;
                    }

                    // Only the date part is stored; the time of day on the old expiry is dropped.
                    lic.SetExpirationDate((uint)expirationDate.Year, (uint)expirationDate.Month, (uint)expirationDate.Day);
                }

                // Next: set enterprise/scope
                if (preAnankeLicense.IsEnterprise)
                {
                    // Enterprise keys carry no scope hash; all others are bound to the old key's
                    // server name.
                    lic.MakeEnterprise();
                }
                else
                {
                    lic.SetScopeHash(preAnankeLicense.Server);
                }

                // Get the key string to return.
                return lic.GetKeyString(LicenseHelper.GetPasswordHashPrivate());
            }
        }

        /// <summary>
        /// Creates a trial licensed to a specific server.
        /// </summary>
        /// <param name="serverInstance">The server instance the license will be hashed to. Should usually be the output of SQLsafe registry 'GetServer'.</param>
        /// <returns></returns>
        public static string CreateTrialLicense(string serverInstance)
        {
            // Trial length is 14 days from the local clock; only year, month and day are written
            // below.
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                DateTime expirationDate = DateTime.Now.AddDays(14);

                lic.IsTrial = true;
                lic.SetExpirationDate((UInt32)expirationDate.Year, (UInt32)expirationDate.Month, (UInt32)expirationDate.Day);
                lic.SetScopeHash(serverInstance);
                // ProductID is set after the scope hash, as in the other generators; the shown
                // code does not show whether the order matters to the library.
                lic.ProductID = (short)SQLsafeProductType.Enterprise;

                // Create a product version from the execution info.
                Version nameVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version productVersion = new Version(nameVersion.Major, nameVersion.Minor);
                lic.ProductVersion = productVersion;

                // Get the key string to return.
                return lic.GetKeyString(LicenseHelper.GetPasswordHashPrivate());
            }
        }

        /// <summary>
        /// Gets whether or not a license is a Trial license, for a CMC specific instance scoped license only.
        /// </summary>
        /// <param name="licenseKey">License to check.</param>
        /// <returns>True if it's a CMC trial license.</returns>
        /// <exception cref="SQLsafeException">Thrown if the license is not valid or is expired.</exception>
        public static bool IsLicenseTrial(string licenseKey)
        {
            // Throws when the key fails to load instead of returning false.
            int ignored;
            return IsLicenseTrial(licenseKey, out ignored);
        }

        /// <summary>
        /// Gets whether or not a license is a Trial license, for a CMC specific instance scoped license only.
        /// </summary>
        /// <param name="licenseKey">License to check.</param>
        /// <param name="daysToExpiration">The number of days until this license expires</param>
        /// <returns>True if it's a CMC trial license.</returns>
        /// <exception cref="SQLsafeException">Thrown if the license is not valid or is expired.</exception>
        public static bool IsLicenseTrial(string licenseKey, out int daysToExpiration)
        {
            bool ignored;
            return IsLicenseTrial(licenseKey, out daysToExpiration, out ignored);
        }

        /// <summary>
        /// Gets whether or not a license is a Trial license, for a CMC specific instance scoped license only.
        /// </summary>
        /// <param name="licenseKey">License to check.</param>
        /// <param name="daysToExpiration">The number of days until this license expires</param>
        /// <param name="isExpired">Whether the license is expired.</param>
        /// <returns>True if it's a CMC trial license.</returns>
        /// <exception cref="SQLsafeException">Thrown if the license is not valid or is expired.</exception>
        public static bool IsLicenseTrial(string licenseKey, out int daysToExpiration, out bool isExpired)
        {
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                BBS.License.LicErr err = lic.LoadKeyString(licenseKey);

                if (!LicenseHelper.IsBBSLicErrOK(err, lic))
                {
                    throw new SQLsafeException("License is invalid or expired.");
                }

                // Outputs are filled before the trial test so non-trial keys report expiry as
                // well.
                daysToExpiration = lic.DaysToExpiration;
                isExpired = lic.IsExpired;

                if (lic.IsTrial)
                {
                    // Reassigns the value already set above; the result is the same.
                    daysToExpiration = lic.DaysToExpiration;
                    return true;
                }

                // Not a trial license
                return false;                
            }
        }

        /// <summary>
        /// Gets whether or not a license is not a Permanent license, for a CMC specific instance scoped license only.
        /// </summary>
        /// <param name="licenseKey">License to check.</param>
        /// <param name="daysToExpiration">The number of days until this license expires</param>
        /// <param name="isExpired">Whether the license is expired.</param>
        /// <returns>True if it's a CMC not permanent license.</returns>
        /// <exception cref="SQLsafeException">Thrown if the license is not valid or is expired.</exception>
        public static bool IsLicenseNotPermanent(string licenseKey, out int daysToExpiration, out bool isExpired)
        {
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                // Throws on a failed load, so callers must handle SQLsafeException rather than a
                // false result.
                BBS.License.LicErr err = lic.LoadKeyString(licenseKey);

                if (!LicenseHelper.IsBBSLicErrOK(err, lic))
                {
                    throw new SQLsafeException("License is invalid or expired.");
                }

                // Outputs are filled for every key that loads, permanent or not.
                daysToExpiration = lic.DaysToExpiration;
                isExpired = lic.IsExpired;

                if (!lic.IsPermanent)
                {
                    // Reassigns the value already set above.
                    daysToExpiration = lic.DaysToExpiration;
                    return true;
                }

                // Not a not permanent license
                return false;
            }
        }

        /// <summary>
        /// Computes a hash value specific to this machine and running program to be passed to a license utility encryption ("notify service trial").
        /// </summary>
        public static byte[] GetPasswordHash()
        {
            // We're just passin on the actual one in private code.
            return GetPasswordHashPrivate();
        }

        /// <summary>
        /// Computes a hash value specific to this machine and running program to be passed to a license utility encryption ("notify service trial").
        /// </summary>
        /// <remarks>This logic has to be kept the same even though it's duplicated in a few places in the core libraries...</remarks>
        private static byte[] GetPasswordHashPrivate()
        {
            // The hash comes from the machine name joined to the current process id, so it differs
            // between processes on the same machine.
            Process process = Process.GetCurrentProcess();

            // For example, machine "SRV01" with process id 4321 gives the input "SRV014321".
            string pass = process.MachineName + process.Id;
            return BBS.License.BBSLic.GetHash(pass);
        }

        /// <summary>
        /// In some cases (expired permanent licenses) the LicErr's will be (incorrectly) set. This call allows us to filter out any incorrectness (hopefully).
        /// </summary>        
        public static bool IsBBSLicErrOK(BBS.License.LicErr err, BBS.License.BBSLic lic)
        {
            // Just check for success!
            if(err == 0)
            {                
                // Zero means the load succeeded.
                return true;
            }

            // Expired, but permanent license... Don't know why, but it seems to happen! Also, a permanent license is never expired, so this would almost never happen together
            if(err == BBS.License.LicErr.Expired && lic.IsPermanent)
            {
                // Treated as OK because a permanent key should never count as expired; any other
                // error, or Expired on a temporary key, is a failure.
                return true;
            }

            // Written only in Debug builds, so release builds fail silently here.
            Debug.WriteLine("Invalid license encountered with error " + err);
            return false;
        }

        /// <summary>
        /// Used to generate a license that expires after one day.
        /// </summary>
        public static string GenerateOneDayBackupAgentLicense(string serverInstance)
        {
            // First: Create the BBSLic instance... it's evil C++ .dll so if you don't wrap in a using block it will leak like crazy.
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {                
                // Marked as a production key with a one-day life bound to one instance.
                lic.IsTrial = false;
                // Today is midnight, so the key runs out at the start of tomorrow, not 24 hours
                // from now.
                DateTime expirationDate = DateTime.Today.AddDays(1);
                lic.SetExpirationDate((UInt32)expirationDate.Year, (UInt32)expirationDate.Month, (UInt32)expirationDate.Day);
                lic.SetScopeHash(serverInstance);

                lic.ProductID = (short)SQLsafeProductType.Enterprise;

                 // Create a product version from the execution info.
                Version nameVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version productVersion = new Version(nameVersion.Major, nameVersion.Minor);
                lic.ProductVersion = productVersion;

                // Return a license that is good until tomorrow
                return lic.GetKeyString(LicenseHelper.GetPasswordHashPrivate());
            }
        }


        /// <summary>
        /// Builds a per-instance agent key from the repository's license set; returns an empty
        /// string when there is no info rather than throwing.
        /// </summary>
        public static string GenerateBackupAgentLicense(string serverInstance, ManagementServiceLicenseInfo info)
        {
            if (info == null)
            {
                // Callers must treat an empty string as "no key".
                return String.Empty;
            }

            // Go find the license for this server instance if it's specified.
            InstanceLicenseInfo instanceInfo = info.GetInstanceLicenseInfo(serverInstance);

            // Defaults to unlicensed, so an instance missing from the info gets an already-expired
            // key.
            bool licensed = false;

            // Just set it to "unlicenseable"
            if (instanceInfo != null)
            {
                // Licensed comes only from the per-instance entry.
                licensed = instanceInfo.Licensed;
            }

            // First: Create the BBSLic instance... it's evil C++ .dll so if you don't wrap in a using block it will leak like crazy.
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                // If any token in the set is a trial, the agent key is marked trial.
                lic.IsTrial = info.LicenseTokens.IsTrial;

                // Instead of failing, an unlicensed instance or an invalid set still gets a key,
                // one dated two days in the past.
                if (!licensed || !info.LicenseTokens.IsValid)
                {
                    // Invalid license::: set expiration to 2 days ago to effectively cancel the license.
                    DateTime expirationDate = DateTime.Now.AddDays(-2);
                    // For example, generated on the 10th it expires on the 8th, so it reads as
                    // expired at once.
                    lic.SetExpirationDate((UInt32)expirationDate.Year, (UInt32)expirationDate.Month, (UInt32)expirationDate.Day);
                }
                else
                {
                    // Licensed for this instance. Check the expiration.
                    if (info.LicenseTokens.IsPermanent)
                    {
                        // The collection reports permanent if any token is permanent; the
                        // validators above require all or none.
                        lic.MakePermanent();
                    }
                    else
                    {
                        // Uses the latest expiry across the set; validation keeps these equal for
                        // temporary sets.
                        DateTime expirationDate = info.LicenseTokens.ExpirationDate;
                        lic.SetExpirationDate((UInt32)expirationDate.Year, (UInt32)expirationDate.Month, (UInt32)expirationDate.Day);
                    }
                }

                // Scope is always bound to the requested instance, even for an enterprise-wide
                // set.
                lic.SetScopeHash(serverInstance);
                lic.ProductID = (short)SQLsafeProductType.Enterprise;

                // Create a product version from the execution info.
                Version nameVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version productVersion = new Version(nameVersion.Major, nameVersion.Minor);
                lic.ProductVersion = productVersion;

                // Get the key string to return.
                return lic.GetKeyString(LicenseHelper.GetPasswordHashPrivate());
            }
        }

        /// <summary>
        /// Trial expiry is tied to the creation date of the connection's current database, so
        /// re-running this does not extend the trial.
        /// </summary>
        public static string GenerateManagementServiceTrial(string instance, SqlConnection conn)
        {
            // sysdatabases.crdate is read for db_name(), the database the connection is currently
            // using.
            DateTime crDate = SqlServerHelper.ExecuteScalar<DateTime>(conn, "select crdate from master..sysdatabases where name = db_name()");
            using (BBS.License.BBSLic lic = new BBS.License.BBSLic())
            {
                // Unlike the other generators, the full DateTime goes straight to the
                // ExpirationDate property here.
                lic.ExpirationDate = crDate.AddDays(14.0);
                lic.IsTrial = true;
                lic.Limit1 = BBS.License.BBSLic.Unlimited;
                // A raw product id is set here instead of a SQLsafeProductType value.
                lic.ProductID = 1300;
                Version nameVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version productVersion = new Version(nameVersion.Major, nameVersion.Minor);
                lic.ProductVersion = productVersion;
                lic.SetScopeHash(instance);
                // The key is encoded with the current process's hash, so it differs between runs.
                return lic.GetKeyString(LicenseHelper.GetPasswordHashPrivate());
            }
        }
    }
}
