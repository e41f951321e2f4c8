/*
 * Five values naming the kinds of runner output that are told apart.
 */
namespace SellerBot.Agent.Runner;

public enum RunnerOutputKind
{
    PlainLog,
    RunnerEvent,
    RunnerResult,
    TaskLog,
    TaskEvent,
}
