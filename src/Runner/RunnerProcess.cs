/*
 * Holds a Process and exposes its Id, read from that Process on each access.
 */
using System.Diagnostics;

namespace SellerBot.Agent.Runner;

public sealed class RunnerProcess
{
    public RunnerProcess(Process process)
    {
        Process = process;
    }

    public Process Process { get; }

    public int Id => Process.Id;
}
