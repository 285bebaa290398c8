/*
 * Runs a policy job step as a hidden SQLsafeCmd.exe process with the step data as its arguments,
 * and reports the step finished once no process with the recorded ID can be found.
 */
using System.Diagnostics;
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    public class SQLSafeCommandTask : BaseJobTask
    {
        private int processID;

        public SQLSafeCommandTask() : base() { }

        public override void Execute()
        {
            // A second Execute on the same task does nothing, so the step is launched only once.
            if (base.IsStarted)
            {
                return;
            }

            Logger.Debug(string.Format("Starting Execution of Policy : {0} at {1}", this.JobId, this.NextRunTime.ToString()));

            base.IsStarted = true;
            
            Process process = new Process();
            // The executable is looked up next to the assembly running this code, not in the
            // working directory.
            process.StartInfo.FileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "SQLsafeCmd.exe");
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.Arguments = this.CurrentJobInfo.StepData.Value;

            process.Start();

            this.processID = process.Id;

            if (this.processID >= 0)
            {
                Logger.Debug(string.Format("Triggered SQL Safe CLI for PolicyID : {0} | ProcessID : {1} | Script : {2}", this.JobId, this.processID, this.CurrentJobInfo.StepData.Value));
            }

        }

        public override bool IsFinished()
        {
            try
            {
                if (!base.IsStarted)
                {
                    return false;
                }

                // GetProcessById throws when no process has that ID any more, and the catch turns
                // that into finished.
                Process process = Process.GetProcessById(this.processID);

                if (process != null)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return true;
            }
        }
    }
}
