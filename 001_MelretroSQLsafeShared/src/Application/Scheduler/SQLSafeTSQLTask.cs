/*
 * Runs a policy job step's text as one T-SQL batch against the server described by the step's
 * Config, synchronously inside Execute. Failures are logged and swallowed and the task is marked
 * completed either way, so IsFinished turns true as soon as Execute returns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    public class SQLSafeTSQLTask : BaseJobTask
    {
        private bool _isCompleted;

        public override void Execute()
        {
            base.IsStarted = true;

            Logger.Debug("Starting Execution of Policy : " + JobId);

            try
            {
                using (var connection = new SqlConnection(this.GetConnectionString()))
                {
                    var command = connection.CreateCommand();
                    command.CommandType = CommandType.Text;
                    // CommandTimeout is counted in seconds, so a batch may run a little over eight
                    // hours before it is cancelled.
                    command.CommandTimeout = 30000;
                    command.CommandText = CurrentJobInfo.StepData.Value;
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Error executing Policy Task", ex);
            }

            this._isCompleted = true;
        }

        public override bool IsFinished()
        {
            return base.IsStarted && this._isCompleted;
        }

        /// <summary>
        /// Builds the server as Host\InstanceName, or as whichever of the two is set: Host db01
        /// with instance SQL2 gives db01\SQL2, and the instance alone gives SQL2. With both empty
        /// it returns an empty string, on which Open throws and Execute logs the error. Windows
        /// authentication yields Trusted_Connection; otherwise the stored user name and password go
        /// into the string.
        /// </summary>
        private string GetConnectionString()
        {
            var instanceName = string.Empty;
            Logger.Debug(string.Format("T-SQL Task Call for GetConnectionString() : {0} - {1}",CurrentJobInfo.Config.Host,CurrentJobInfo.Config.InstanceName));
            if (this.CurrentJobInfo.Config != null)
            {
                if (!string.IsNullOrEmpty(this.CurrentJobInfo.Config.Host))
                {
                    instanceName = this.CurrentJobInfo.Config.Host;
                }

                if (!string.IsNullOrEmpty(this.CurrentJobInfo.Config.InstanceName))
                {
                    if (!string.IsNullOrEmpty(instanceName))
                    {
                        instanceName = string.Format("{0}\\{1}", instanceName, this.CurrentJobInfo.Config.InstanceName);
                    }
                    else
                    {
                        instanceName = this.CurrentJobInfo.Config.InstanceName;
                    }
                }

                if (string.IsNullOrEmpty(instanceName))
                {
                    return string.Empty;
                }
            }

            if (CurrentJobInfo.Config.UseWindowsAuthentication)
            {
                return string.Format("Server={0};Database={1};Trusted_Connection=True;", instanceName, this.CurrentJobInfo.Config.Database);
            }
            return string.Format("Server={0};Database={1};User Id={2};Password={3};", instanceName, this.CurrentJobInfo.Config.Database, this.CurrentJobInfo.Config.Username, this.CurrentJobInfo.Config.Password);
        }
    }
}
