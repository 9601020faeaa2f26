/*
 * Repeating timer built on a cancellation source. After dueTime milliseconds it starts the
 * callback on the thread pool, then starts it again every period milliseconds until Dispose
 * cancels the source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.viewmodels.Helpers
{
    sealed class Timer : CancellationTokenSource, IDisposable
    {
        public Timer(Action callback, object state, int dueTime, int period)
            => Task.Delay(dueTime,Token).ContinueWith(async (t,s) =>
               {
                   while (true)
                   {
                       if (IsCancellationRequested)
                           break;
                       // The callback is started but not awaited, so each period is counted from
                       // one start to the next.
                       Task.Run(callback);
                       await Task.Delay(period);
                   }
               },
               Tuple.Create(callback,state),CancellationToken.None,
               TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);

        public void Dispose() => Cancel();
    }
}
