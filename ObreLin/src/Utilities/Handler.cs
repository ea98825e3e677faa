/*
 * Posts callbacks, optionally delayed and cancellable, onto the synchronization context of the
 * thread that created the handler (the UI thread in the program), or onto the thread pool when
 * that thread has none.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObreLin.Utilities
{
    public class Handler
    {
        private readonly SynchronizationContext mContext = SynchronizationContext.Current;

        public void Post(Action action, int delayMs = 0, CancellationToken token = default)
        {
            Post<object>(_ => action(), null, delayMs, token);
        }

        public void Post<T>(Action<T> action, T arg, int delayMs = 0, CancellationToken token = default)
        {
            void run(object _)
            {
                if (!token.IsCancellationRequested) action(arg);
            }

            if (delayMs <= 0)
            {
                Dispatch(run);
                return;
            }
            Task.Delay(delayMs, token).ContinueWith(t => Dispatch(run), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        private void Dispatch(SendOrPostCallback run)
        {
            if (mContext != null)
                mContext.Post(run, null);
            else
                ThreadPool.QueueUserWorkItem(s => run(s));
        }
    }
}
