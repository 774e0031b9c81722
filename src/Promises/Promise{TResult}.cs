/*
 * Promise<TResult> runs an executor as a Task<TResult> bound to its own cancellation token and
 * lets callers attach callbacks as a chain of continuations. Each registration appends to _last,
 * so callbacks run one after another in registration order, and each one checks the original
 * task's status to decide whether to fire. The constructor's first continuation disposes the token
 * source and nulls the field, after which TryCancel does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RocketHelpers.Promises
{
    public class Promise<TResult> : IPromise<TResult>
    {
        private CancellationTokenSource _cancellationTokenSource;
        private Task<TResult> _task;
        private Task _last;

        private Promise(Func<CancellationToken, TResult> executor, PromiseOptions options)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // Passing the token to the Task also makes the task Canceled if cancellation comes
            // before it starts, or if the executor throws OperationCanceledException for that
            // token; the options cast maps LongRunning to TaskCreationOptions.LongRunning.
            _task = new Task<TResult>(() => executor(_cancellationTokenSource.Token), _cancellationTokenSource.Token,
                (TaskCreationOptions) options);
            _last = _task;
            Finally(() => Interlocked.Exchange(ref _cancellationTokenSource, null).Dispose());
        }

        public static Promise<TResult> Start(Func<TResult> executor) => Start(executor, PromiseOptions.None);

        public static Promise<TResult> Start(Func<TResult> executor, PromiseOptions options) =>
            Start(token => executor(), options);

        public static Promise<TResult> Start(Func<CancellationToken, TResult> executor) =>
            Start(executor, PromiseOptions.None);

        public static Promise<TResult> Start(Func<CancellationToken, TResult> executor, PromiseOptions options)
        {
            var promise = new Promise<TResult>(executor, options);
            promise._task.Start();
            return promise;
        }


        public IPromise<TResult> Cancelled(Action executor)
        {
            _last = _last.ContinueWith(t =>
            {
                // Tests _task, not t, because t is the previous continuation in the chain rather
                // than the executor's task.
                if (_task.Status == TaskStatus.Canceled) executor();
            });
            return this;
        }

        public IPromise<TResult> Then(Action<TResult> executor)
        {
            _last = _last.ContinueWith(t =>
            {
                if (_task.Status == TaskStatus.RanToCompletion) executor(_task.Result);
            });
            return this;
        }

        public IPromise<TResult> Catch(Action<Exception> executor)
        {
            _last = _last.ContinueWith(t =>
            {
                if (_task.Status == TaskStatus.Faulted) executor(_task.Exception);
            });
            return this;
        }

        public IPromise<TResult> Finally(Action executor)
        {
            // Default ContinueWith runs whatever the antecedent's outcome, so the chain keeps
            // going even when an earlier callback throws.
            _last = _last.ContinueWith(t => executor());
            return this;
        }

        public IPromise<TResult> TryCancel()
        {
            _cancellationTokenSource?.Cancel();
            return this;
        }

        public override int GetHashCode() => _task.GetHashCode();

        public override bool Equals(object obj)
        {
            if (!(obj is Promise<TResult> other)) return false;
            return _task.Equals(other._task);
        }
    }
}
