/*
 * Runs tasks one after another: the enumerator creates each task only after the previous one has
 * finished. The returned task completes when the sequence ends, or faults if MoveNext throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LyncPcAudio.Util
{
    internal class TaskUtils
    {
        public static Task Iterate(IEnumerable<Task> asyncIterator)
        {
            if (asyncIterator == null)
            {
                throw new ArgumentNullException("asyncIterator");
            }
            IEnumerator<Task> enumerator = asyncIterator.GetEnumerator();
            if (enumerator == null)
            {
                throw new InvalidOperationException("Invalid enumerable - GetEnumerator returned null");
            }
            // The returned task is tcs.Task, and the continuation disposes the enumerator once it
            // completes in either way.
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            tcs.Task.ContinueWith((_) =>
            {
                enumerator.Dispose();
            },
              TaskContinuationOptions.ExecuteSynchronously);
            Action<Task> recursiveBody = null;
            // This runs as the continuation of each yielded task, and the finished task is never
            // checked, so iteration goes on after a task faults or is cancelled.
            recursiveBody = delegate(Task a)
            {
                try
                {
                    if (enumerator.MoveNext())
                    {
                        enumerator.Current.ContinueWith(
                            (Action<Task>) recursiveBody,
                            TaskContinuationOptions.ExecuteSynchronously);
                    }
                    else
                    {
                        tcs.TrySetResult(null);
                    }
                }
                catch (Exception exc)
                {
                    // An exception from the iterator body faults the returned task.
                    tcs.TrySetException(exc);
                }
            };
            // The first step runs at once with a null argument, so iterator code up to the first
            // yield runs on the caller's thread.
            recursiveBody(null);
            return tcs.Task;
        }
    }
}
