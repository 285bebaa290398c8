/*
 * Decides whether a resource condition on a SQL Server instance or its host holds, for the defrag
 * service. Eval takes a CheckInfo, gets the current figure through the helper that matches its
 * type, and passes it to one of two Check overloads. The int overload compares the figure against
 * the check's Value parsed as a number. The bool overload serves the job-name check. CheckInfo is
 * the immutable, serializable description of a check, and ResourceCheckException carries one.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Melretro.SQLsafe.Shared.Service.Defrag
{
	public static class ResourceCheck
	{
		public static bool Eval(CheckInfo info, SqlConnection connection)
		{
			// CpuServer reads a counter on the machine running this code and ignores the
			// connection; every other type queries the instance. Any type not listed here throws.
			switch (info.Type)
			{
				case CheckType.Sessions:
					return Check(GetSessionCount(connection), info);
				case CheckType.CpuInstance:
					return Check(GetCpuLoad(connection), info);
				case CheckType.CpuServer:
					return Check(GetCpuLoad(), info);
				case CheckType.MemoryLoad:
					return Check(GetMemoryLoad(connection), info);
				case CheckType.JobName:
					return Check(CheckForJobName(connection, info.Value), info);
				case CheckType.Jobs:
					return Check(GetJobCount(connection), info);
				case CheckType.Logins:
					return Check(GetLoginCount(connection), info);
				case CheckType.Transactions:
					return Check(GetTransactionCount(connection), info);
				case CheckType.TLogLoad:
					return Check(GetTlogLoad(connection), info);
			}

			throw new NotSupportedException(string.Format("Unsupported CheckType: {0}", info.Type));
		}

		private static bool Check(int actual, CheckInfo info)
		{
			int val = 0;

			// A Value that is not a whole number fails the check rather than throwing, so a bad
			// threshold reads as "condition not met".
			if (!int.TryParse(info.Value, out val))
			{
				Logger.DebugFormat("Value for {0} check is not a valid numeric value ({1}).", info.Type, info.Value);
				return false;
			}

			bool result = false;

			// Example: Sessions, GreaterThan, "10" with 12 active sessions gives true. An
			// unrecognised comparison gives false.
			switch (info.Comparison)
			{
				case CheckComparison.Equal:
					result = (actual == val);
					break;
				case CheckComparison.NotEqual:
					result = (actual != val);
					break;
				case CheckComparison.GreaterThan:
					result = (actual > val);
					break;
				case CheckComparison.GreaterThanEqual:
					result = (actual >= val);
					break;
				case CheckComparison.LessThan:
					result = (actual < val);
					break;
				case CheckComparison.LessThanEqual:
					result = (actual <= val);
					break;
				default:
					result = false;
					break;
			}

			Logger.DebugFormat("Check {0}, ({1} = {2})", info, actual, result);
			return result;
		}

		/// <summary>
		/// Value is not compared here; for JobName it is the name pattern. Equal is true when a
		/// running job matched, NotEqual when none did, and any other comparison gives false.
		/// </summary>
		private static bool Check(bool actual, CheckInfo info)
		{
			switch (info.Comparison)
			{
				case CheckComparison.Equal:
					return actual;
				case CheckComparison.NotEqual:
					return !actual;
				default:
					return false;
			}
		}

		private static int GetSessionCount(SqlConnection connection)
		{
			// Counts runnable sessions and suspended sessions with an open transaction, then
			// subtracts one. The UNION with 0 under MAX keeps the result from going below zero: a
			// count of 0 gives -1, and MAX returns 0.
			return SqlServerHelper.ExecuteScalar<int>(connection, @"
				SELECT MAX(t.value) as [active_sessions] FROM (
					SELECT COUNT(*) - 1 AS value FROM master..sysprocesses WHERE status = 'runnable' OR (status = 'suspended' AND open_tran <> 0)
					UNION
					SELECT 0 AS value
					) AS t
				");
		}

		private static int GetCpuLoad(SqlConnection connection)
		{
			// Samples the busy, idle and I/O tick counters, waits ten seconds and computes the
			// busy share of the ticks that passed, so each call blocks for about ten seconds.
			// Example: deltas of 30 busy, 60 idle and 10 I/O give 30 / 100 * 100 + 0.5, cast to
			// 30. The + .5 rounds to the nearest whole percent.
			return SqlServerHelper.ExecuteScalar<int>(connection, @"
				declare 
					@sample_cpu_busy float, 
					@sample_idle float,
					@sample_io_busy float,
					@current_cpu float,
					@current_idle float,
					@current_io float

				select
					@sample_cpu_busy = @@cpu_busy,
					@sample_idle = @@idle,
					@sample_io_busy = @@io_busy

				waitfor delay '00:00:10'

				select
					@current_cpu = @@cpu_busy - @sample_cpu_busy,
					@current_idle = @@idle - @sample_idle,
					@current_io = @@io_busy - @sample_io_busy

				select
					cast(((@current_cpu / (@current_cpu + @current_idle + @current_io) * 100) + .5) as int)
				");
		}

		private static int GetCpuLoad()
		{
			using (PerformanceCounter counter = new PerformanceCounter())
			{
				counter.CategoryName = "Processor";
				counter.CounterName = "% Processor Time";
				counter.InstanceName = "_Total";
				// The first NextValue on this rate counter only sets a baseline; the reading
				// returned two seconds later is the average over that interval.
				counter.NextValue();
				Thread.Sleep(2000);
				return (int)counter.NextValue();
			}
		}

		private static int GetTransactionCount(SqlConnection connection)
		{
			return SqlServerHelper.ExecuteScalar<int>(connection, @"
				select cntr_value from
					master..sysperfinfo where counter_name = 'Active Transactions' and instance_name = '_Total'
				");
		}

		private static int GetJobCount(SqlConnection connection)
		{
			// The temp table is dropped first in case an earlier run on this session left it
			// behind. The count stays 0 when the agent-enumeration setting is not enabled or no
			// job rows come back.
			return SqlServerHelper.ExecuteScalar<int>(connection, @"
				IF object_id('tempdb..#sqlagent_enum_jobs_temp') IS NOT NULL
					DROP TABLE #sqlagent_enum_jobs_temp

				create table #sqlagent_enum_jobs_temp (
					job_id uniqueidentifier not null, 
					last_run_date int not null, 
					last_run_time int not null, 
					next_run_date int not null, 
					next_run_time int not null, 
					next_run_schedule_id int not null, 
					requested_to_run int not null, 
					request_source int not null, 
					request_source_id sysname NULL,
					running int not null, 
					current_step int not null, 
					current_retry_attempt int not null, 
					job_state int not null) 


				declare @agentxpavailable int 
				declare @active_jobcount int

				set @active_jobcount = 0
				select @agentxpavailable = value from master..syscurconfigs where config = 16384 

				if (@agentxpavailable > 0) 
				begin 

					insert into #sqlagent_enum_jobs_temp 
						execute master..xp_sqlagent_enum_jobs 1, sa 

					if @@rowcount > 0 
					begin 
						select @active_jobcount = count(*) from #sqlagent_enum_jobs_temp where running = 1
					end
				end

				drop table #sqlagent_enum_jobs_temp

				select @active_jobcount
			");
		}

		/// <summary>
		/// Running job names come from the same agent enumeration as GetJobCount, joined to
		/// msdb..sysjobs.
		/// </summary>
		private static bool CheckForJobName(SqlConnection connection, string jobName)
		{
			using (SqlDataReader reader = SqlServerHelper.ExecuteQueryR(connection, @"
				set nocount on

				declare @agentxpavailable int 

				IF object_id('tempdb..#sqlagent_enum_jobs_temp') IS NOT NULL
					DROP TABLE #sqlagent_enum_jobs_temp

				create table #sqlagent_enum_jobs_temp (
					job_id uniqueidentifier not null, 
					last_run_date int not null, 
					last_run_time int not null, 
					next_run_date int not null, 
					next_run_time int not null, 
					next_run_schedule_id int not null, 
					requested_to_run int not null, 
					request_source int not null, 
					request_source_id sysname NULL,
					running int not null, 
					current_step int not null, 
					current_retry_attempt int not null, 
					job_state int not null) 

				select @agentxpavailable = value from master..syscurconfigs where config = 16384 

				if (@agentxpavailable > 0) 
				begin 

					insert into #sqlagent_enum_jobs_temp 
						execute master..xp_sqlagent_enum_jobs 1, sa 

					if @@rowcount > 0 
					begin 	
						select 
							'Job Name' = j.name
						from 
							#sqlagent_enum_jobs_temp r
							inner join msdb..sysjobs j on j.job_id = r.job_id
						where
							r.running = 1
					end
				end

				drop table #sqlagent_enum_jobs_temp				
			"))
			{
				while (reader.Read())
				{
					string s = reader.GetString(0);
					// The pattern is derived again from jobName for each row, because the trimmed
					// copy is changed below.
					string pattern = jobName;

					// A leading and trailing * means "contains", a leading * alone means "ends
					// with", a trailing * alone means "starts with", and otherwise the name must
					// match whole. All comparisons ignore case under the current culture. Example:
					// "*Backup*" matches "Nightly Backup Job".
					if (pattern.StartsWith("*"))
					{
						pattern = pattern.Remove(0, 1);

						if (pattern.EndsWith("*"))
						{
							pattern = pattern.Remove(pattern.Length - 1, 1);

							if (s.IndexOf(pattern, StringComparison.CurrentCultureIgnoreCase) > -1)
							{
								return true;
							}

							continue;
						}

						if (s.EndsWith(pattern, StringComparison.CurrentCultureIgnoreCase))
						{
							return true;
						}

						continue;
					}

					if (pattern.EndsWith("*"))
					{
						pattern = pattern.Remove(pattern.Length - 1, 1);

						if (s.StartsWith(pattern, StringComparison.CurrentCultureIgnoreCase))
						{
							return true;
						}

						continue;
					}

					if (s.Equals(pattern, StringComparison.CurrentCultureIgnoreCase))
					{
						return true;
					}
				}

				// No running job matched, or no rows were returned.
				return false;
			}
		}

		private static int GetMemoryLoad(SqlConnection connection)
		{
			// Takes physical memory from xp_msver and the server's total memory counter. The
			// counter is reported in KB, so dividing by 1024 gives MB, the unit xp_msver uses.
			// Example: 4194304 KB is 4096 MB; against 8192 MB that gives 50.
			return SqlServerHelper.ExecuteScalar<int>(connection, @"
				declare @mem_avail int
				declare @mem_used int

				IF object_id('tempdb..#mem_info') IS NOT NULL
					DROP TABLE #mem_info
					
				create table #mem_info (
					infoIndex int,
					infoName sysname,
					infoVal int,
					infoCharVal sysname
				)

				insert into #mem_info exec xp_msver 'PhysicalMemory' 
				select @mem_avail = infoVal from #mem_info where infoName = 'PhysicalMemory' 
				drop table #mem_info

				select @mem_used = cntr_value from master..sysperfinfo where counter_name like 'Total Server Memory%'

				set @mem_used = @mem_used / 1024

				select cast((((cast(@mem_used as float) / cast(@mem_avail as float)) * 100) + .5) as int)
				");
		}

		private static int GetLoginCount(SqlConnection connection)
		{
			// Counts distinct login names among sessions with spid 50 or above, leaving out
			// programs whose name contains SQLsafe.
			return SqlServerHelper.ExecuteScalar<int>(connection, @"
				select count(distinct loginame) from master.dbo.sysprocesses where spid >= 50 AND program_name NOT LIKE '%SQLsafe%'
				");
		}

		private static int GetTlogLoad(SqlConnection connection)
		{
			// Reads the log-used percentage summed over all databases.
			return SqlServerHelper.ExecuteScalar<int>(connection, @"
				select cntr_value from master..sysperfinfo where instance_name = '_Total' and counter_name = 'Percent Log Used'
				");
		}
	}

	/// <summary>
	/// Carries the check that triggered it; no message is passed to the base exception.
	/// </summary>
	public class ResourceCheckException : Exception
	{
		private readonly CheckInfo _checkInfo;

		public ResourceCheckException(CheckInfo checkInfo)
		{
			_checkInfo = checkInfo;
		}

		public CheckInfo CheckInfo
		{
			get { return _checkInfo; }
		}
	}

	/// <summary>
	/// Immutable once built. Value holds either a number or, for JobName, a name pattern.
	/// </summary>
	[Serializable]
	public sealed class CheckInfo
	{
		private readonly CheckType _type;
		private readonly CheckComparison _comparison;
		private readonly string _value;

		public CheckInfo(CheckType type, CheckComparison comparison, string value)
		{
			_type = type;
			_comparison = comparison;
			_value = value;
		}

		public CheckType Type
		{
			get { return _type; }
		}

		public CheckComparison Comparison
		{
			get { return _comparison; }
		}

		public string Value
		{
			get { return _value; }
		}

		/// <summary>
		/// Renders the check as, for example, "Sessions &gt; 10"; Check logs this form. An unknown
		/// comparison shows as "??".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(_type);
			switch (_comparison)
			{
				case CheckComparison.Equal:
					sb.Append(" = ");
					break;
				case CheckComparison.NotEqual:
					sb.Append(" != ");
					break;
				case CheckComparison.GreaterThan:
					sb.Append(" > ");
					break;
				case CheckComparison.GreaterThanEqual:
					sb.Append(" >= ");
					break;
				case CheckComparison.LessThan:
					sb.Append(" < ");
					break;
				case CheckComparison.LessThanEqual:
					sb.Append(" <= ");
					break;
				default:
					sb.Append(" ?? ");
					break;
			}
			sb.Append(_value);
			return sb.ToString();
		}
	}
}
