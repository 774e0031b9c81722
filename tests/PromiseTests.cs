/*
 * xUnit tests for Promise, Promise<int> and InvokablePromise. Each test starts some work, chains
 * handlers, and waits on an event that Finally sets. It then asserts which handlers ran and what
 * values or exceptions they received.
 */
using System;
using System.Threading;
using RocketHelpers.Promises;
using Xunit;

namespace RocketHelpers.Tests
{
    public class PromiseTests
    {
        /// <summary>
        /// Limit for every wait. Wait returns false when the time runs out, so a Finally that never
        /// runs fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartRunsTheWorkThenThenOrCatchAndFinally(bool throws)
        {
            var thrown = new InvalidOperationException();
            var ran = false;
            var thenSawWork = false;
            Exception caught = null;
            var done = new ManualResetEventSlim();

            Promise.Start(() =>
            {
                ran = true;
                if (throws) throw thrown;
            }).Then(() => thenSawWork = ran).Catch(e => caught = e).Finally(done.Set);

            Assert.True(done.Wait(Timeout));
            Assert.Equal(!throws, thenSawWork);
            // Catch is expected to receive an AggregateException that wraps the thrown exception.
            // On success caught stays null, and the null-conditional gives null, which matches the
            // expected value.
            Assert.Same(throws ? thrown : null, (caught as AggregateException)?.InnerException);
        }

        [Fact]
        public void FinallySeesTheValueThatThenReceived()
        {
            // Repeated 300 times so that Finally running before Then has finished, which may show
            // only under some thread timings, has many chances to appear.
            for (var i = 1; i <= 300; i++)
            {
                // The for variable is shared across iterations, so each closure gets its own copy
                // to capture.
                var value = i;
                var got = 0;
                var seen = 0;
                var done = new ManualResetEventSlim();

                Promise<int>.Start(() => value).Then(v => got = v).Finally(() =>
                {
                    seen = got;
                    done.Set();
                });

                Assert.True(done.Wait(Timeout));
                Assert.Equal(value, seen);
            }
        }

        [Fact]
        public void TryCancelWhileRunningReachesCancelledAndNotThen()
        {
            var started = new ManualResetEventSlim();
            var thenRan = false;
            var cancelled = false;
            var done = new ManualResetEventSlim();

            var promise = Promise.Start(token =>
            {
                started.Set();
                while (true)
                {
                    // The loop can only end by throwing here, so the test depends on TryCancel
                    // signalling this token.
                    token.ThrowIfCancellationRequested();
                    Thread.Sleep(10);
                }
            }).Then(() => thenRan = true).Cancelled(() => cancelled = true).Finally(done.Set);

            Assert.True(started.Wait(Timeout));
            promise.TryCancel();

            Assert.True(done.Wait(Timeout));
            Assert.True(cancelled);
            Assert.False(thenRan);
        }

        [Fact]
        public void TryCancelAfterTheEndDoesNothing()
        {
            var done = new ManualResetEventSlim();
            var promise = Promise<int>.Start(() => 42);
            promise.Finally(done.Set);

            Assert.True(done.Wait(Timeout));
            // TryCancel on a promise that has already ended must still return the same instance.
            Assert.Same(promise, promise.TryCancel());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnyEndsAsTheFirstPromiseToEnd(bool firstSucceeds)
        {
            var release = new ManualResetEventSlim();
            var thenRan = false;
            Exception caught = null;
            var done = new ManualResetEventSlim();

            // The first promise ends at once, while the second blocks on release until after the
            // combined promise has ended. Listing second before first in the array shows that
            // array order does not decide the result.
            var first = Promise.Start(() =>
            {
                if (!firstSucceeds) throw new InvalidOperationException();
            });
            var second = Promise.Start(() =>
            {
                release.Wait();
                if (firstSucceeds) throw new InvalidOperationException();
            });

            Promise.Any(new IPromise[] {second, first}).Then(() => thenRan = true).Catch(e => caught = e)
                .Finally(done.Set);

            Assert.True(done.Wait(Timeout));
            // Releasing only after done is set proves that Any did not wait for the second
            // promise. It also lets the second promise's work finish.
            release.Set();
            Assert.Equal(firstSucceeds, thenRan);
            Assert.Equal(firstSucceeds, caught == null);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void AnyOfNoOrOnlyCancelledPromisesEndsCancelled(int count)
        {
            var promises = new IPromise[count];
            // TryCancel on an InvokablePromise returns the instance itself, so every element is
            // already cancelled. A count of zero covers an empty array.
            for (var i = 0; i < count; i++) promises[i] = new InvokablePromise().TryCancel();
            var cancelled = false;
            var done = new ManualResetEventSlim();

            Promise.Any(promises).Cancelled(() => cancelled = true).Finally(done.Set);

            Assert.True(done.Wait(Timeout));
            Assert.True(cancelled);
        }

        [Fact]
        public void AllReachesThenWhenEveryPromiseSucceeded()
        {
            for (var i = 0; i < 300; i++)
            {
                var thenRan = false;
                var done = new ManualResetEventSlim();

                // Repeated many times to catch races between the three promises ending and All
                // noticing the last one.
                Promise.All(new IPromise[] {Promise.Start(() => { }), Promise.Start(() => { }), Promise.Start(() => { })})
                    .Then(() => thenRan = true).Finally(done.Set);

                Assert.True(done.Wait(Timeout));
                Assert.True(thenRan);
            }
        }

        [Fact]
        public void AllOfNoPromisesReachesThen()
        {
            var thenRan = false;
            var done = new ManualResetEventSlim();

            Promise.All(new IPromise[0]).Then(() => thenRan = true).Finally(done.Set);

            Assert.True(done.Wait(Timeout));
            Assert.True(thenRan);
        }

        [Fact]
        public void AllReachesCatchWithEachFailure()
        {
            Exception caught = null;
            var done = new ManualResetEventSlim();

            // Two of the three promises fail. The assertion below expects one AggregateException
            // that holds both failures, not only the first.
            Promise.All(new IPromise[]
                {
                    Promise.Start(() => throw new InvalidOperationException()),
                    Promise.Start(() => { }),
                    Promise.Start(() => throw new ArgumentException())
                })
                .Catch(e => caught = e).Finally(done.Set);

            Assert.True(done.Wait(Timeout));
            Assert.Equal(2, Assert.IsType<AggregateException>(caught).InnerExceptions.Count);
        }
    }
}
