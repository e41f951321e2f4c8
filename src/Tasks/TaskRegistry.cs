/*
 * Tracks task contexts by task id. A task counts as active while it has no process yet or its
 * process has not exited. Finished entries stay stored but stop counting until they are removed.
 * TryAddWithinLimit checks capacity and adds under one lock, while TryAdd skips the limit
 * entirely.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SellerBot.Agent.Tasks;

public sealed class TaskRegistry
{
    private readonly ConcurrentDictionary<string, TaskExecutionContext> _tasks = new();
    private readonly object _capacityLock = new();

    public IReadOnlyCollection<string> ActiveTaskIds =>
        _tasks
            .Where(pair => IsExecutionActive(pair.Value))
            .Select(pair => pair.Key)
            .ToArray();
    public int Count => _tasks.Values.Count(IsExecutionActive);

    public bool TryAddWithinLimit(TaskExecutionContext context, int maxActive)
    {
        lock (_capacityLock)
        {
            // A maxActive below 1 is treated as 1. A duplicate task id returns false even when
            // there is room.
            if (_tasks.Values.Count(IsExecutionActive) >= Math.Max(1, maxActive))
                return false;

            return _tasks.TryAdd(context.TaskId, context);
        }
    }
    public bool TryAdd(TaskExecutionContext context) => _tasks.TryAdd(context.TaskId, context);
    public bool TryGet(string taskId, out TaskExecutionContext? context) => _tasks.TryGetValue(taskId, out context);
    public bool TryRemove(string taskId, out TaskExecutionContext? context) => _tasks.TryRemove(taskId, out context);

    private static bool IsExecutionActive(TaskExecutionContext context)
    {
        Process? process = context.Process;
        // A task without a process still holds its slot, which reserves capacity before launch.
        if (process is null)
            return true;

        try
        {
            return !process.HasExited;
        }
        catch (ObjectDisposedException)
        {
            // A disposed or unassociated process counts as finished.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
