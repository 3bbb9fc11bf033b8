using System.Threading;
using System.Threading.Tasks;

namespace McfSdkLib.Threading
{
    /// <summary>
    /// Task factories that run one task at a time, in the order the tasks were started: one per socket kind,
    /// so that the messages written to each socket keep their order.
    /// Tasks hide the scheduler, so work they start themselves goes to the default scheduler.
    /// </summary>
    internal static class LimitedConcurrencyLevelTaskFactoryHelper
    {
        internal static TaskFactory LowDelayTaskFactory { get; } = CreateSerialTaskFactory();

        internal static TaskFactory MaxThroughputTaskFactory { get; } = CreateSerialTaskFactory();

        internal static TaskFactory CreateSerialTaskFactory()
        {
            TaskScheduler scheduler = new ConcurrentExclusiveSchedulerPair(TaskScheduler.Default, 1).ExclusiveScheduler;
            return new TaskFactory(CancellationToken.None, TaskCreationOptions.HideScheduler, TaskContinuationOptions.HideScheduler, scheduler);
        }
    }
}
