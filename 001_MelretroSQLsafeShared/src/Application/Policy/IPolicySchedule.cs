using System;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    //
    // Summary:
    //     Defines behavior for a policy schedule.

    public interface IPolicySchedule
    {
        //
        // Summary:
        //     A SqlJobScheduleOccurrence value that indicates when the schedule is executed (on
        //     Demand, Daily, etc).
        SqlJobScheduleOccurrence Occurrence { get; set; }
        //
        // Summary:
        //     The frequency of the schedule, ex: Every thirty (30) minutes during the day from
        //     9am to 5pm.
        SqlJobScheduleFrequency Frequency { get; set; }
        //
        // Summary:
        //     True if the schedule has an end date, false otherwise.
        bool HasEndDate { get; set; }
        //
        // Summary:
        //     The active start date of the schedule.
        DateTime ActiveStartDate { get; set; }
        //
        // Summary:
        //     The active end date of the schedule if a schedule has an end date defined.
        DateTime ActiveEndDate { get; set; }

        //
        // Summary:
        //     Checks if the current time is within the outage period.
        //
        // Returns:
        //     True if the current system time is within the outage period.
        bool InOutagePeriod();
        //
        // Summary:
        //     Checks if the specified datetime is within the outage period.
        //
        // Parameters:
        //   datetime:
        //     The datetime as exists on the agent.
        //
        // Returns:
        //     True if the datetime is within the outage period, false otherwise.
        bool InOutagePeriod(DateTime datetime);
        //
        // Summary:
        //     Checks if the current time is within the outage period.
        //
        // Parameters:
        //   utcOffset:
        //     The UTC offset from the client.
        //
        // Returns:
        //     True if the current time is within the outage period.
        bool InOutagePeriod(int utcOffset);
        //
        // Summary:
        //     Checks if the specified datetime is within the outage period.
        //
        // Parameters:
        //   datetime:
        //     The datetime to verify for outage period interference.
        //
        //   utcOffset:
        //     The UTC offset from the client.
        //
        // Returns:
        //     True if the datetime is within the outage period, false otherwise.
        bool InOutagePeriod(DateTime datetime, int utcOffset);
        //
        // Summary:
        //     Returns the schedule frequency in its entirety as a TimeSpan instance.
        //
        // Returns:
        //     A TimeSpan instance representing the relational time for the schedule frequency.
        TimeSpan GetFrequencyTimeSpan();

        //
        // Summary:
        //     Returns the scheduled outage period as a descriptive string.
        //
        // Returns:
        //     A string to display in legible location in the application.
        string ToShortString();
        //
        // Summary:
        //     Gets the non local schedule.
        //
        // Parameters:
        //   utcOffset:
        //     The UTC offset from the client.
        //
        // Returns:
        //     PolicySchedule.
        PolicySchedule GetNonLocalSchedule(int utcOffset);
        //
        // Summary:
        //     Save the Schedule information.
        //
        // Parameters:
        //   connection:
        //     The SQL connection.
        //
        //   transaction:
        //     The SQL transaction.
        //
        //   operationId:
        //     The operation id.
        //
        //   policyId:
        //     The policy id.
        void Save(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId);
        /// <summary>
        /// Load counterpart of Save, keyed by the same operationId and policyId pair. It takes the
        /// same connection and transaction arguments as Save, so a load run inside that transaction
        /// reads the rows Save wrote before commit. SqlClient rejects a command on a connection
        /// with a pending local transaction unless that transaction is attached to the command, so
        /// pass the transaction that is open on the connection, not another one. The DataRow and
        /// SqlDataReader overloads fill the schedule from rows already fetched.
        /// </summary>
        void Load(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId);
        //
        // Summary:
        //     Load the schedule from a DataRow.
        //
        // Parameters:
        //   row:
        //     the data row
        void Load(DataRow row);
        //
        // Summary:
        //     Load the schedule from a SQL Reader.
        //
        // Parameters:
        //   reader:
        //     the sql datareader.
        void Load(SqlDataReader reader);
    }
}
