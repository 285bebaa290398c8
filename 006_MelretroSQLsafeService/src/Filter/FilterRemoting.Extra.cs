/*
 * Gives remote callers three calls beyond the filter interface: labelling a mounted virtual
 * database, reading a snapshot of the license state, and checking whether the license may be
 * deactivated. The first and last look up operations held by OperationManager, and the license
 * calls read the shared LicenseInfo state.
 */
using System;
using System.Collections.Generic;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing.VDB;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Service.Filter.Licensing;
using Melretro.SQLSafe.Licensing;

namespace Melretro.SQLsafe.Service.Filter
{
	/// <summary>
	/// Non IFilterRemoting interface implementation.
	/// </summary>
	partial class FilterRemoting
	{
		public void SetVdbDescription(Guid operationId, string desc)
		{
			ServiceHelper.NameRemotingThread("SetVdbDescription");

			// The as-cast yields null both for an unknown id and for an operation that is not a
			// mount, and either case is ignored without error.
			MountOperation op = OperationManager.GetOperation(operationId) as MountOperation;

			if (null != op)
			{
				op.SetDescription(desc);
			}
		}

        #region Licensing...

        public Melretro.SQLsafe.Shared.Licensing.VDB.CombinedLicenseInfo GetLicenseInfo(bool fRefresh)
        {
            // With fRefresh true the license is refreshed first, so the flags copied below reflect
            // the new state rather than the cached one.
            if (fRefresh)
                Melretro.SQLsafe.Service.Filter.Licensing.LicenseHelper.RefreshNow();

            return new CombinedLicenseInfo()
            {
                IsExpired = LicenseInfo.IsExpired,
                IsUnlimited = LicenseInfo.IsUnlimited,
                IsPermanent = LicenseInfo.IsPermanent,
                IsActivated = LicenseInfo.IsActivated,
                IsTrial = LicenseInfo.IsTrial,
                IsBeta = LicenseInfo.IsBeta,
                Limit = LicenseInfo.GetLimit,
                DaysToExpire = LicenseInfo.GetDaysToExpire,
            };
        }

        public bool AllowLicenseDeactivate()
        {
            // Returns true or throws, never false; the checks run in the order activation, list,
            // count, so with two mounts on an activated license the message reads "There are
            // currently 2 virtual database(s)".
            List<IRestartableOperation> outList = OperationManager.GetOperations().FindAll(delegate(IRestartableOperation item) { return item is MountOperation; });

            if (!LicenseInfo.IsActivated)
            {
                throw new Exception("The license is not activated. Deactivate has been canceled.");
            }

            if (null == outList)
            {
                throw new Exception("Could not access the virtual database repository.");
            }

            if (outList.Count > 0)
            {
                throw new Exception(string.Format("There are currently {0} virtual database(s). Please remove before continuing with the deactivate.", outList.Count));
            }

            return true;
        }
        #endregion Licensing...
    }
}
