using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace SelviNia.Utilities
{
    public static class TaskHelper
    {
        /// <summary>
        /// A delay of 0 gives a task that is already complete, so the caller goes on at once.
        /// </summary>
        public static Task DelayTask(float seconds)
        {
            return Task.Delay(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// Ends with the task's own result or exception, or throws OperationCanceledException as
        /// soon as the source is cancelled, also when it already was. The task itself is not
        /// stopped.
        /// </summary>
        public static async Task WaitOrCancel(Task task, CancellationTokenSource source)
        {
            TaskCompletionSource<bool> cancelled = new TaskCompletionSource<bool>();
            using (source.Token.Register(() => cancelled.TrySetCanceled()))
            {
                if (await Task.WhenAny(cancelled.Task, task) == cancelled.Task)
                {
                    throw new OperationCanceledException(source.Token);
                }
            }
            await task;
        }

        public static async Task<T> WaitOrCancel<T>(Task<T> task, CancellationTokenSource source)
        {
            await WaitOrCancel((Task)task, source);
            return await task;
        }

        /// <summary>
        /// Logs an exception of the task instead of passing it on, and then ends with the default
        /// result, so the caller goes on.
        /// </summary>
        public static async Task LogExceptions(Task task)
        {
            try
            {
                await task;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        public static async Task<T> LogExceptions<T>(Task<T> task)
        {
            try
            {
                return await task;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return default;
            }
        }
    }
}
