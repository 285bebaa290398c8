/*
 * Keeps, per policy, a sorted map from operation status codes to notification frequencies, where a
 * code with no entry counts as Never. The map is changed through SetEvent, UpdateEvents and the
 * two Apply overloads, and most changes raise Changed. Save writes the map to the database through
 * mc_SetPolicyAlertStatuses, and Load reads it back through mc_GetPolicyAlertStatuses.
 * Apply(keywords) and GetEventKeywords translate between the map and command-line mail options.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// Stores notification settings for a policy.
    /// </summary>
    [Serializable]
    public sealed class PolicyNotificationEventSettings
    {
        /// <summary>
        /// Identifies the policy in the stored procedure calls; Load and Apply(other) overwrite it.
        /// </summary>
        private Guid policyGuid;
        /// <summary>
        /// Sorted by status code, so Save, GetHashCode and GetEventKeywords all walk the entries in
        /// the same order.
        /// </summary>
        private SortedDictionary<OperationStatusCode, NotificationFrequency> settings;

        /// <summary>
        /// Raised by OnChanged; clearing in UpdateEvents(Never) and in Load does not raise it.
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// Chains to the public constructor to get a fresh dictionary, then copies each entry, so
        /// the clone's map is separate from this one's.
        /// </summary>
        private PolicyNotificationEventSettings(PolicyNotificationEventSettings other)
            : this(other.policyGuid)
        {
            foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> pair in other.settings)
            {
                settings[pair.Key] = pair.Value;
            }
        }

        public PolicyNotificationEventSettings(Guid policyGuid)
        {
            this.policyGuid = policyGuid;
            settings = new SortedDictionary<OperationStatusCode, NotificationFrequency>();
        }

        public bool IsAnyEventSet()
        {
            return settings.Count > 0;
        }

        /// <summary>
        /// Returns true if at least one stored entry has exactly the given frequency.
        /// </summary>
        public bool IsAnyEventSet(NotificationFrequency frequency)
        {
            foreach (NotificationFrequency setting in settings.Values)
            {
                if (frequency == setting)
                    return true;
            }
            return false;
        }

        public void UpdateEvents(NotificationFrequency frequency)
        {
            // Never empties the whole map and returns without raising Changed.
            if (frequency == NotificationFrequency.Never)
            {
                if (settings.Count > 0)
                    settings.Clear();
                return;
            }

            // The keys to change are gathered first because assigning into the dictionary while
            // enumerating its Keys would throw. Only codes already present are updated; no new
            // codes are added.
            List<OperationStatusCode> updated = new List<OperationStatusCode>();
            foreach (OperationStatusCode key in settings.Keys)
            {
                if (settings[key] != frequency)
                    updated.Add(key);
            }

            foreach (OperationStatusCode key in updated)
            {
                settings[key] = frequency;
            }
            // Changed is raised once, and only if some entry really changed.
            if (updated.Count > 0)
                OnChanged();
        }

        public NotificationFrequency GetEvent(OperationStatusCode code)
        {
            // A missing code reads as Never, matching how SetEvent and UpdateEvents drop entries.
            if (settings.ContainsKey(code))
                return settings[code];
            else
                return NotificationFrequency.Never;
        }

        public void SetEvent(OperationStatusCode code, NotificationFrequency frequency)
        {
            // Setting Never on a present code removes its entry instead of storing Never.
            if (frequency == NotificationFrequency.Never && settings.ContainsKey(code))
            {
                settings.Remove(code);
                OnChanged();
                return;
            }

            // Changed fires only when a code is added or its frequency differs, so repeating a
            // value is silent.
            if (!settings.ContainsKey(code) || settings[code] != frequency)
            {
                settings[code] = frequency;
                OnChanged();
            }
        }

        public void Save(SqlConnection connection, SqlTransaction transaction)
        {
            StringBuilder statuses = new StringBuilder();
            StringBuilder notifyLimits = new StringBuilder();

            // Builds two parallel comma-separated lists, one status code and one limit per entry.
            // For example, a Once entry followed by an Always entry gives "a,b" and "1,NULL",
            // where a and b are the numeric codes.
            foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> pair in settings)
            {
                if (pair.Value != NotificationFrequency.Never)
                {
                    statuses.AppendFormat("{0},", (int) pair.Key);
                    switch (pair.Value)
                    {
                        case NotificationFrequency.Once:
                            notifyLimits.Append("1,");
                            break;
                        case NotificationFrequency.Always:
                            notifyLimits.Append("NULL,");
                            break;
                        // Any frequency other than Never, Once or Always stops the save before
                        // anything is written.
                        default:
                            throw new InvalidOperationException("Unknown notification frequency.");
                    }
                }
            }
            // Removes the trailing comma; both lists stay empty when no entry is written.
            if (statuses.Length > 0)
                statuses.Length -= 1;
            if (notifyLimits.Length > 0)
                notifyLimits.Length -= 1;

            SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5,
                "mc_SetPolicyAlertStatuses", new SqlParameter[]
                {
                    SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, policyGuid),
                    SqlServerHelper.NewParameter("@status", SqlDbType.VarChar, statuses.ToString()),
                    SqlServerHelper.NewParameter("@notify_limit", SqlDbType.VarChar, notifyLimits.ToString())
                });
        }

        public void Load(Guid policyGuid, SqlConnection connection)
        {
            // Replaces the guid and empties the map first, so the result reflects only the rows
            // returned.
            this.policyGuid = policyGuid;
            settings.Clear();

            using (DataTable dt = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetPolicyAlertStatuses",
                new SqlParameter[] { SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, this.policyGuid) }))
            {
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        OperationStatusCode status = (OperationStatusCode) row["status"];
                        // A NULL limit maps back to Always, reversing Save; otherwise the stored
                        // number is cast to the frequency.
                        NotificationFrequency frequency = row.IsNull("notify_limit")
                            ? NotificationFrequency.Always
                            : (NotificationFrequency) row["notify_limit"];
                        // Goes through SetEvent, so Changed can fire once per row that adds or
                        // changes an entry.
                        SetEvent(status, frequency);
                    }
                }
            }
        }

        public PolicyNotificationEventSettings Clone()
        {
            return new PolicyNotificationEventSettings(this);
        }

        /// <summary>
        /// Copies the guid and every entry from the other object, and always raises Changed, even
        /// when nothing differs.
        /// </summary>
        public void Apply(PolicyNotificationEventSettings other)
        {
            policyGuid = other.policyGuid;
            settings.Clear();
            foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> pair in other.settings)
            {
                settings[pair.Key] = pair.Value;
            }
            OnChanged();
        }

        public void Apply(IEnumerable<string> keywords)
        {
            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnCancel))
                SetEvent(OperationStatusCode.Cancelled, NotificationFrequency.Always);
            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnSkip))
                SetEvent(OperationStatusCode.Skipped, NotificationFrequency.Always);
            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnSuccess))
                SetEvent(OperationStatusCode.Success, NotificationFrequency.Always);
            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnWarning))
                SetEvent(OperationStatusCode.SuccessWithWarning, NotificationFrequency.Always);
            // Runs last, so any option matched above, or any event set earlier, also turns on
            // Error notifications.
            if (IsAnyEventSet() || ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnError))
                SetEvent(OperationStatusCode.Error, NotificationFrequency.Always);
        }

        public override bool Equals(object obj)
        {
            PolicyNotificationEventSettings other = obj as PolicyNotificationEventSettings;
            // Equal only if the guids match and both maps hold the same codes with the same
            // frequencies.
            if (other != null && other.policyGuid == policyGuid && other.settings.Count == settings.Count)
            {
                foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> pair in settings)
                {
                    if (!other.settings.ContainsKey(pair.Key))
                        return false;
                    if (other.settings[pair.Key] != pair.Value)
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hashes only the ordered entries, not the guid. Objects that Equals treats as equal share
        /// the same entries, so they get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            StringBuilder str = new StringBuilder();
            foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> pair in settings)
            {
                str.Append(pair.Key);
                str.Append(',');
                str.Append(pair.Value);
            }
            return str.ToString().GetHashCode();
        }

        public IEnumerable<string> GetEventKeywords()
        {
            // Yields the first spelling of the matching mail option for each stored code, whatever
            // its frequency; codes outside these five produce nothing.
            foreach (OperationStatusCode code in settings.Keys)
            {
                switch (code)
                {
                    case OperationStatusCode.Success:
                        yield return CliOption.MailTo_OnSuccess[0];
                        break;
                    case OperationStatusCode.Error:
                        yield return CliOption.MailTo_OnError[0];
                        break;
                    case OperationStatusCode.Cancelled:
                        yield return CliOption.MailTo_OnCancel[0];
                        break;
                    case OperationStatusCode.Skipped:
                        yield return CliOption.MailTo_OnSkip[0];
                        break;
                    case OperationStatusCode.SuccessWithWarning:
                        yield return CliOption.MailTo_OnWarning[0];
                        break;
                }
            }
        }

        public IEnumerable<OperationStatusCode> GetEvents()
        {
            // Returns the dictionary's live key collection, so later changes to the map show
            // through it.
            return settings.Keys;
        }

        private void OnChanged()
        {
            // Copies the handler to a local first, so an unsubscribe between the null check and
            // the call cannot lead to invoking null.
            EventHandler changed = Changed;
            if (changed != null)
                changed(this, EventArgs.Empty);
        }
    }
}
