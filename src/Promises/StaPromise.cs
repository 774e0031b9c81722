/*
 * StaPromise runs an executor on a new thread set to a single-threaded apartment and reports the
 * outcome through a TaskCompletionSource. A normal return completes it, an
 * OperationCanceledException carrying the promise's own token cancels it, and any other exception
 * faults it. Callbacks chain as continuations from that task in registration order. TryCancel only
 * has an effect while the executor is running, since the token source exists only for that span.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RocketHelpers.Promises
{
    public class StaPromise : IPromise
    {
        private readonly TaskCompletionSource<object> _taskCompletionSource;
        private readonly Thread _thread;
        private Task _last;

        private CancellationTokenSource _cancellationTokenSource;

        private StaPromise(Action executor)
            : this(token =>
            {
                executor();
            })
        {
        }

        private StaPromise(Action<CancellationToken> executor)
        {
            _taskCompletionSource = new TaskCompletionSource<object>();
            _last = _taskCompletionSource.Task;

            _thread = new Thread(() =>
            {
                using (var cancellationTokenSource = new CancellationTokenSource())
                {
                    // Set from the worker thread; a TryCancel made before this assignment finds
                    // null and has no effect.
                    _cancellationTokenSource = cancellationTokenSource;

                    try
                    {
                        executor(_cancellationTokenSource.Token);
                        _taskCompletionSource.SetResult(null);
                    }
                    catch (OperationCanceledException e) when (e.CancellationToken == _cancellationTokenSource.Token)
                    {
                        _taskCompletionSource.SetCanceled();
                    }
                    catch (Exception e)
                    {
                        _taskCompletionSource.SetException(e);
                    }
                    finally
                    {
                        // Cleared before the using block disposes the source, so later TryCancel
                        // calls see null.
                        _cancellationTokenSource = null;
                    }
                }
            });

            // The apartment state has to be set before Start; changing it on a started thread
            // throws.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        public static IPromise Start(Action executor) => new StaPromise(executor);

        public static IPromise Start(Action<CancellationToken> executor) => new StaPromise(executor);


        public IPromise Cancelled(Action executor)
        {
            _last = _last.ContinueWith(t =>
            {
                // Checks the completion source's task rather than t, which is only the previous
                // link in the chain.
                if (_taskCompletionSource.Task.IsCanceled) executor();
            });
            return this;
        }

        public IPromise Catch(Action<Exception> executor)
        {
            _last = _last.ContinueWith(t =>
            {
                if (_taskCompletionSource.Task.IsFaulted) executor(_taskCompletionSource.Task.Exception);
            });
            return this;
        }

        public IPromise Finally(Action executor)
        {
            _last = _last.ContinueWith(t => executor());
            return this;
        }

        public IPromise Then(Action executor)
        {
            _last = _last.ContinueWith(t =>
            {
                if (_taskCompletionSource.Task.Status == TaskStatus.RanToCompletion) executor();
            });
            return this;
        }

        public IPromise TryCancel()
        {
            _cancellationTokenSource?.Cancel();
            return this;
        }
    }
}
