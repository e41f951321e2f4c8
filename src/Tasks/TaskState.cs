/*
 * The three states a tracked task can be in.
 */
namespace SellerBot.Agent.Tasks;

public enum TaskState
{
    Accepted,
    Running,
    Stopping,
}
