/*
 * Non-generic contract for attaching outcome callbacks; each method returns an IPromise so calls
 * can be chained.
 */
using System;

namespace RocketHelpers.Promises
{
    public interface IPromise
    {
        IPromise TryCancel();
        IPromise Then(Action executor);
        IPromise Cancelled(Action executor);
        IPromise Catch(Action<Exception> executor);
        IPromise Finally(Action executor);
    }
}
