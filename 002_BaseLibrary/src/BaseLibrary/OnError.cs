/*
 * Runs delegates under fixed error policies: ignore and continue, retry with a pause, fall through
 * a list of alternatives, or substitute a default value. Each method catches every Exception type
 * and writes its message to Trace. It then goes on, gives up with a throw, or returns. No state is
 * shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BaseLibrary
{
    public static class OnError
    {
        public static void ResumeNext(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Only the message is traced. The exception's type and stack trace are dropped,
                // and the caller sees a normal return.
                Trace.WriteLine(String.Format("[{0}] Ignoring exception: {1}", "OnError.ResumeNext", ex.Message));
                //No retrying
            }
        }

        public static void ResumeNext(params Action[] actions)
        {
            // A failure in one action does not stop the rest: with actions a, b and c where b
            // throws, a and c still run.
            foreach (var action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(String.Format("[{0}] Ignoring exception: {1}", "OnError.ResumeNext", ex.Message));
                    //No retrying
                }
            }
        }

        /// <summary>
        /// With retries = 3 and every attempt failing, attempts 1 and 2 each sleep for delay.
        /// Attempt 3 then throws an AggregateException holding all three exceptions in order. If
        /// retries is zero or less, action is not called at all.
        /// </summary>
        public static void Retry(Action action, int retries, TimeSpan delay)
        {
            List<Exception> exceptions = new List<Exception>();
            for (int retry = 1; retry <= retries; retry++)
            {
                try
                {
                    action();
                    break; // Success! Break out of the loop
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                    if (retry == retries)
                    {
                        Trace.WriteLine(String.Format("[{0}] All attempts failed. Rethrowing exception: {1}", "OnError.Retry", ex.Message));
                        throw new AggregateException(exceptions);
                    }
                    if (delay != TimeSpan.Zero)
                    {
                        System.Threading.Thread.Sleep(delay);
                    }

                    // The pause happens before this trace line, so the message reports a wait that
                    // has already elapsed.
                    Trace.WriteLine(String.Format("[{0}] Retrying (after waiting for {1}).", "OnError.Retry", delay));
                }
            }
        }

        public static void Fallback(params Action[] actions)
        {
            // i is the 1-based position of the current action and is compared to actions.Length to
            // spot the last one. An empty array runs nothing and returns.
            var i = 0;
            foreach (var action in actions) //Try each action
            {
                i++;

                try
                {
                    action(); //Call action
                    break; //Success! Break out of the loop
                }
                catch (Exception ex)
                {
                    if (i == actions.Length)
                    {
                        Trace.WriteLine(String.Format("[{0}] All fallbacks failed: {1}", "OnError.Fallback", ex.Message));
                        // throw; keeps the original stack trace, while exceptions from earlier
                        // fallbacks are only traced, not carried along.
                        throw; //Rethrow last exception if we have reached the last fallback, i.e. all failed
                    }
                    Trace.WriteLine(String.Format("[{0}] Ignoring exception and will run fallback: {1}", "OnError.Fallback", ex.Message));
                }
            }
        }

        public static T ReturnDefault<T>(Func<T> function, T defaultValue)
        {
            try
            {
                return function();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("[{0}] Ignoring exception and returing default instead: {1}", "OnError.ReturnDefault", ex.Message));
                return defaultValue;
            }
        }
    }
}
