/*
 * Extends a policy schedule with updating from job schedule info and cloning into a concrete
 * schedule.
 */
namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public interface IPolicyOperationSchedule : IPolicySchedule
    {
        void UpdateJobScheduleInfo(PolicyJobScheduleInfo info);
        PolicyOperationSchedule Clone();
    }
}
