using System;
using System.Diagnostics;
using System.Threading;

namespace VALNEVIK.RedisLogger.Utilities
{
    internal interface IRetryAction
    {
        void Execute(Action action, Action recovery = null);
        T Execute<T>(Func<T> func, Action recovery = null);
    }

    internal interface IRetryDbAction
    {
        void Execute(Action action, Action recovery = null);
        T Execute<T>(Func<T> func, Action recovery = null);

        int ActionRetryCount { get; }
        int ActionRetryInterval { get; }
    }

    internal abstract class RetryActionBase : IRetryAction
    {
        protected int ActionRetryCount { get; private set; }
        protected int ActionRetryInterval { get; set; }

        /// <summary>
        /// The base RetryAction.
        /// </summary>
        /// <param name="actionRetryCount"></param>
        /// The number of times to retry the action before giving up and throwing an exception.
        /// <param name="actionRetryInterval">
        /// The time in milliseconds to wait between successive retries.  As more retries are attempted, the pause extends.
        /// </param>
        protected RetryActionBase(int actionRetryCount, int actionRetryInterval)
        {
            // Negative counts are clamped to zero; with the RedisLogger rule, zero or one still
            // allows exactly one attempt.
            ActionRetryCount = actionRetryCount > 0 ? actionRetryCount : 0;
            // A zero or negative interval falls back to 10 ms rather than retrying without a
            // pause.
            ActionRetryInterval = actionRetryInterval > 0 ? actionRetryInterval : 10;
        }

        // Defines the condition under which the action should be retried.
        // Implementations should override this method to specify custom conditions.
        protected abstract bool IsOkayToRetry(int tries, Exception ex);

        public virtual void Execute(Action action, Action recovery = null)
        {
            if(action == null)
                throw new ArgumentNullException("action");

            // Tries counts attempts made so far, starting at 1 for the first call.
            var tries = 1;

            for (; ; )
            {
                try
                {
                    action();
                    break;
                }
                catch (Exception e)
                {
                    if (!this.IsOkayToRetry(tries, e))
                    {
                        Trace.TraceError("RetryActionBase failed to execute operation after {0} tries.\n{1}", tries, e);
                        // Rethrows the last exception unchanged once retries are exhausted.
                        throw;
                    }
                    this.ExecuteRecoveryAction(e, recovery, tries);

                    ++tries;
                }
            }
        }

        public virtual T Execute<T>(Func<T> func, Action recovery = null)
        {
            if (func == null)
                throw new ArgumentNullException("func");

            var tries = 1;

            for (; ; )
            {
                try
                {
                    // Returning from inside the try ends the loop on the first success.
                    return func();
                }
                catch (Exception e)
                {
                    if (!this.IsOkayToRetry(tries, e))
                    {
                        Trace.TraceError("RetryActionBase failed to execute operation after {0} tries.\n{1}", tries, e);
                        throw;
                    }
                    this.ExecuteRecoveryAction(e, recovery, tries);

                    ++tries;
                }
            }
        }

        protected void ExecuteRecoveryAction(Exception e, Action recovery, int tries)
        {
            Trace.TraceWarning("RetryActionBase recovery. Retrying operation (tries: {0}).\n{1}", tries, e);
            // Rest a bit before retrying the command so we don't overwhelm the target (which is likely in a bad state).
            Thread.Sleep(tries * this.ActionRetryInterval);

            if (recovery != null)
            {
                // Recovery runs after the pause and before the next attempt; an exception thrown
                // here escapes the retry loop.
                recovery();
            }
        }
    }
}
