/*
 * Holds shared task helpers: a pass-through to Task.Delay and one cached completed task reused by
 * task-returning methods.
 */
using System.Threading.Tasks;

namespace SimpleBGCProtocol
{
    public static class TaskUtils
    {
        public static Task Delay(int millisecondsDelay)
        {
            return Task.Delay(millisecondsDelay);
        }

        public static readonly Task CompletedTask = Task.FromResult(true);
    }
}
