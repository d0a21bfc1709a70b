/*
 * Awaits a task but stops waiting with OperationCanceledException once the token is cancelled; the
 * task itself keeps running.
 */
using System.Threading;
using System.Threading.Tasks;

namespace XR.Utility
{
    public static class TaskExtensions
    {
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            // Disposing the registration removes the callback once the wait ends.
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                {
                    throw new System.OperationCanceledException(cancellationToken);
                }
            }

            // Awaiting again returns the result or rethrows the task's exception.
            return await task;
        }
    }
}
