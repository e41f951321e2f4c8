/*
 * Tests TaskRegistry.TryAddWithinLimit. A cap of 0 still admits the first task but not a second. A
 * repeated task id is refused whatever the cap. A task whose attached process has exited stops
 * holding a slot and leaves ActiveTaskIds.
 */
using System.Diagnostics;
using SellerBot.Agent.Tasks;
using static SellerBot.Agent.Tests.TestSupport;

namespace SellerBot.Agent.Tests;

public sealed class TaskRegistryTests
{
    private static TaskExecutionContext Context(string taskId) => new(Message(taskId), "dir", "result.json");

    [Fact]
    public void AdmitsUpToTheCapRejectsDuplicatesAndFreesTheSlotOfAnExitedRunner()
    {
        var registry = new TaskRegistry();
        var first = Context("a");

        Assert.True(registry.TryAddWithinLimit(first, 0));
        Assert.False(registry.TryAddWithinLimit(Context("b"), 0));
        Assert.False(registry.TryAddWithinLimit(Context("a"), 5));

        // "true" exits at once, so after WaitForExit the first task's process has already ended.
        using var exited = Process.Start("true");
        exited.WaitForExit();
        first.Process = exited;
        Assert.True(registry.TryAddWithinLimit(Context("b"), 1));
        Assert.Equal(["b"], registry.ActiveTaskIds);
    }
}
