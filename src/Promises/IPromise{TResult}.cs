/*
 * Generic counterpart of IPromise whose Then callback receives the TResult value; every method
 * returns IPromise<TResult> so calls can be chained.
 */
using System;

namespace RocketHelpers.Promises
{
    public interface IPromise<TResult>
    {
        IPromise<TResult> TryCancel();
        IPromise<TResult> Then(Action<TResult> executor);
        IPromise<TResult> Cancelled(Action executor);
        IPromise<TResult> Catch(Action<Exception> executor);
        IPromise<TResult> Finally(Action executor);
    }
}
