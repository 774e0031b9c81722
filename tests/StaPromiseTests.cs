/*
 * Tests for StaPromise. They check that the work runs on an STA thread, that Then or Catch follows
 * the outcome of the work, and that cancelling while the work runs reaches Cancelled and not
 * Catch.
 */
using System;
using System.Threading;
using RocketHelpers.Promises;
using Xunit;

namespace RocketHelpers.Tests
{
    public class StaPromiseTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartRunsTheWorkOnAnStaThreadThenThenOrCatch(bool throws)
        {
            var thrown = new InvalidOperationException();
            // Starts as Unknown, so the STA assertion passes only if the work actually ran and
            // recorded its own thread's state.
            var apartmentState = ApartmentState.Unknown;
            var thenRan = false;
            Exception caught = null;
            var done = new ManualResetEventSlim();

            StaPromise.Start(() =>
            {
                apartmentState = Thread.CurrentThread.GetApartmentState();
                if (throws) throw thrown;
            }).Then(() => thenRan = true).Catch(e => caught = e).Finally(done.Set);

            Assert.True(done.Wait(Timeout));
            Assert.Equal(ApartmentState.STA, apartmentState);
            Assert.Equal(!throws, thenRan);
            Assert.Same(throws ? thrown : null, (caught as AggregateException)?.InnerException);
        }

        [Fact]
        public void TryCancelWhileRunningReachesCancelledAndNotCatch()
        {
            var started = new ManualResetEventSlim();
            var cancelled = false;
            var catchRan = false;
            var done = new ManualResetEventSlim();

            var promise = StaPromise.Start(token =>
            {
                started.Set();
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    Thread.Sleep(10);
                }
            }).Cancelled(() => cancelled = true).Catch(e => catchRan = true).Finally(done.Set);

            Assert.True(started.Wait(Timeout));
            promise.TryCancel();

            Assert.True(done.Wait(Timeout));
            Assert.True(cancelled);
            // The OperationCanceledException thrown through the token must be reported as a
            // cancellation, so Catch must not receive it.
            Assert.False(catchRan);
        }
    }
}
