/*
 * Promise adapts Promise<int> to the non-generic IPromise: the executor is wrapped to return a
 * dummy 0, and every registration or cancel is forwarded to the inner promise while the wrapper
 * itself is returned. Any and All combine a sequence of IPromise values into one InvokablePromise
 * by registering callbacks on each input. Any settles with the first success or failure to arrive
 * and cancels only when every input was cancelled. All waits for every input to finish and
 * succeeds only if all of them succeeded, otherwise failing with an AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RocketHelpers.Promises
{
    public class Promise : IPromise
    {
        /// <summary>
        /// Inner generic promise; Then ignores its int result, so that value is never read.
        /// </summary>
        private readonly Promise<int> _promise;

        private Promise(Promise<int> promise) => _promise = promise;

        public static Promise Start(Action executor) => Start(executor, PromiseOptions.None);

        public static Promise Start(Action executor, PromiseOptions options) =>
            Start(token =>
            {
                executor.Invoke();
            }, options);

        public static Promise Start(Action<CancellationToken> executor) => Start(executor, PromiseOptions.None);

        public static Promise Start(Action<CancellationToken> executor, PromiseOptions options) =>
            new Promise(Promise<int>.Start(token =>
            {
                executor.Invoke(token);
                return 0;
            }, options));


        public IPromise Then(Action executor)
        {
            _promise.Then(result =>
            {
                executor.Invoke();
            });
            return this;
        }

        public IPromise Cancelled(Action executor)
        {
            _promise.Cancelled(executor);
            return this;
        }

        public IPromise Catch(Action<Exception> executor)
        {
            _promise.Catch(executor);
            return this;
        }

        public IPromise Finally(Action executor)
        {
            _promise.Finally(executor);
            return this;
        }

        public IPromise TryCancel()
        {
            _promise.TryCancel();
            return this;
        }

        /// <summary>
        /// Equality and hashing follow the wrapped promise, which compares by its task.
        /// </summary>
        public override int GetHashCode() => _promise.GetHashCode();

        public override bool Equals(object obj)
        {
            if (!(obj is Promise other)) return false;
            return _promise.Equals(other._promise);
        }


        public static IPromise Any(IEnumerable<IPromise> promises)
        {
            // Materialized once so that Count and the foreach go over the same items.
            promises = promises.ToList();

            var result = new InvokablePromise();
            var syncRoot = new object();

            IPromise firstCompleted = null;

            var remaining = promises.Count();
            // An empty input can never succeed or fail, so the result is cancelled at once.
            if (remaining == 0) result.TryCancel();

            foreach (var promise in promises)
                promise.Then(() =>
                    {
                        // The lock and firstCompleted let only the first success or failure settle
                        // the result; e.g. if input B fails before input A succeeds, the result
                        // fails with B's exception.
                        lock (syncRoot)
                        {
                            if (firstCompleted != null) return;
                            firstCompleted = promise;
                            result.OnSuccess();
                        }
                    })
                    .Catch(exception =>
                    {
                        lock (syncRoot)
                        {
                            if (firstCompleted != null) return;
                            firstCompleted = promise;
                            result.OnFailure(exception);
                        }
                    })
                    .Cancelled(() =>
                    {
                        // Only cancellations decrement this, so the result is cancelled only when
                        // all inputs were cancelled; a mix of cancels and one success still
                        // settles through Then.
                        if (Interlocked.Decrement(ref remaining) == 0) result.TryCancel();
                    });

            return result;
        }

        public static IPromise All(IEnumerable<IPromise> promises)
        {
            promises = promises.ToList();

            var result = new InvokablePromise();
            var exceptions = new List<Exception>();
            var successCount = 0;

            var totalCount = promises.Count();
            var remaining = totalCount;
            // No inputs means nothing can fail, so the result succeeds immediately.
            if (totalCount == 0) result.OnSuccess();

            foreach (var promise in promises)
                promise.Then(() => Interlocked.Increment(ref successCount))
                    .Catch(exception =>
                    {
                        lock (exceptions)
                        {
                            exceptions.Add(exception);
                        }
                    })
                    .Finally(() =>
                    {
                        // Only the input whose Finally brings remaining to zero settles the
                        // result; for Promise and StaPromise inputs Finally runs after the Then or
                        // Catch chained before it, so successCount is already updated.
                        if (Interlocked.Decrement(ref remaining) != 0) return;

                        if (successCount == totalCount)
                        {
                            result.OnSuccess();
                            return;
                        }

                        // Reached when any input failed or was cancelled; a cancelled input adds
                        // no exception, so the aggregate can be empty.
                        var aggregateException = new AggregateException(exceptions);
                        result.OnFailure(aggregateException);
                    });

            return result;
        }
    }
}
