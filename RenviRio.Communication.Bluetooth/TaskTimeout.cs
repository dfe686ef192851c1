/*
 * Extension methods that race a task, or a TaskCompletionSource's task, against a Task.Delay of
 * the given timeout. If the task wins, the delay is cancelled. If the delay wins, cancellation is
 * signalled to the work, and the original task is still awaited for its outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRio.Communication.Bluetooth
{
    public static class TaskTimeout
    {
        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout, CancellationTokenSource taskCancellationTokenSource)
        {
            using (var delayCancellationTokenSource = new CancellationTokenSource())
            {
                if (await Task.WhenAny(task, Task.Delay(timeout, delayCancellationTokenSource.Token)) == task)
                {
                    // Stops the pending delay timer before the using block disposes its token
                    // source.
                    delayCancellationTokenSource.Cancel();
                    return await task;
                }
                else
                {
                    // The task is only signalled here, not abandoned: the await below lasts until
                    // the task itself ends, and its result or exception is what the caller gets.
                    taskCancellationTokenSource.Cancel();
                    return await task;
                }
            }
        }

        public static async Task TimeoutAfter(this Task task, TimeSpan timeout, CancellationTokenSource taskCancellationTokenSource)
        {
            using (var delayCancellationTokenSource = new CancellationTokenSource())
            {
                if (await Task.WhenAny(task, Task.Delay(timeout, delayCancellationTokenSource.Token)) == task)
                {
                    delayCancellationTokenSource.Cancel();
                    await task;
                }
                else
                {
                    taskCancellationTokenSource.Cancel();
                    await task;
                }
            }
        }

        public static async Task<TResult> TimeoutAfter<TResult>(this TaskCompletionSource<TResult> tcs, TimeSpan timeout)
        {
            using (var delayCancellationTokenSource = new CancellationTokenSource())
            {
                if (await Task.WhenAny(tcs.Task, Task.Delay(timeout, delayCancellationTokenSource.Token)) == tcs.Task)
                {
                    delayCancellationTokenSource.Cancel();
                    return await tcs.Task;
                }
                else
                {
                    // If the source was completed after the race, TrySetCanceled does nothing and
                    // the real result is returned; otherwise the await throws
                    // TaskCanceledException.
                    tcs.TrySetCanceled();
                    return await tcs.Task;
                }
            }
        }
    }
}
