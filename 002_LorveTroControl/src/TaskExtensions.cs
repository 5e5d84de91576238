/*
 * Waits for a task up to a timeout and returns whether the task finished first.
 */
namespace LorveTroControl
{
    public static class TaskExtensions
    {
        public static async Task<bool> TimeoutAfter(this Task task, TimeSpan timeout)
        {
            var delay = Task.Delay(timeout);
            var completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (completed == task)
            {
                // Awaiting rethrows the task's exception if it faulted or was cancelled.
                await task.ConfigureAwait(false);
                return true;
            }
            return false;
        }
    }
}
