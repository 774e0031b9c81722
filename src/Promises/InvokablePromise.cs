/*
 * A promise that callers settle by hand with OnSuccess, OnFailure or TryCancel, while Then, Catch,
 * Cancelled and Finally register handlers. Each registration adds a continuation to the end of
 * _last, so handlers run one after another in the order they were added. Each handler checks the
 * state of the shared completion source, not the continuation before it, to decide whether it
 * runs.
 */
using System;
using System.Threading.Tasks;

namespace RocketHelpers.Promises
{
    public class InvokablePromise : IPromise
    {
        private readonly TaskCompletionSource<object> _taskCompletionSource;
        /// <summary>
        /// Tail of the handler chain. It starts as the completion source's task, so the first
        /// handler waits until the promise is settled.
        /// </summary>
        private Task _last;

        public InvokablePromise()
        {
            _taskCompletionSource = new TaskCompletionSource<object>();
            _last = _taskCompletionSource.Task;
        }

        /// <summary>
        /// The TrySet calls only take effect the first time, so any settle call after the first
        /// does nothing.
        /// </summary>
        public void OnSuccess() => _taskCompletionSource.TrySetResult(null);

        public void OnFailure(Exception exception) => _taskCompletionSource.TrySetException(exception);


        public IPromise Cancelled(Action executor)
        {
            _last = _last.ContinueWith(t =>
            {
                if (_taskCompletionSource.Task.IsCanceled) executor();
            });
            return this;
        }

        public IPromise Catch(Action<Exception> executor)
        {
            _last = _last.ContinueWith(t =>
            {
                if (_taskCompletionSource.Task.IsFaulted) executor(_taskCompletionSource.Task.Exception.InnerException);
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
            _taskCompletionSource.TrySetCanceled();
            return this;
        }
    }
}
