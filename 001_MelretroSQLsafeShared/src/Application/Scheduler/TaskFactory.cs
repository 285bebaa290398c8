/*
 * Chooses the task class for a job step type: "TSQL" in any letter case gives a T-SQL task, and
 * every other value gives a command-line task.
 */
namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    public static class TaskFactory
    {
        public static BaseJobTask GetTask(string stepType)
        {
            if (stepType.Equals("TSQL", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return new SQLSafeTSQLTask();
            }
            else
            {
                return new SQLSafeCommandTask();
            }
        }
    }
}
