namespace MetaCollect;

public enum TaskType
{
    CPU,
}

public class ParallelThreadHelper
{
    /// <summary>
    /// Waits until every task of the pool is finished.
    /// </summary>
    public Task RunParallel(List<(Task task, TaskType type)> taskPool)
    {
        // TaskType is not read. The returned task finishes only after all tasks end, and faults if
        // any of them faulted.
        return Task.WhenAll(taskPool.Select(item => item.task));
    }
}
