/*
 * Pins down the OnError helpers by recording, in ran, the name of each action they run in order.
 * Fails records its name and then throws an InvalidOperationException whose message is that name,
 * and Completes only records its name. Each test gets a fresh list, so the expected sequence shows
 * exactly which actions ran and how many times.
 */
using System;
using System.Collections.Generic;
using BaseLibrary;
using Xunit;

namespace Tests
{
    public class OnErrorTests
    {
        private readonly List<string> ran = new List<string>();

        private Action Fails(string name)
        {
            return () => { ran.Add(name); throw new InvalidOperationException(name); };
        }

        private Action Completes(string name)
        {
            return () => ran.Add(name);
        }

        [Fact]
        public void ResumeNextSwallowsFailuresAndRunsEveryActionInOrder()
        {
            OnError.ResumeNext(Fails("single"));
            // The params overload keeps going past b's failure and still runs c.
            OnError.ResumeNext(Completes("a"), Fails("b"), Completes("c"));

            Assert.Equal(new[] { "single", "a", "b", "c" }, ran);
        }

        [Fact]
        public void RetryStopsAtTheFirstSuccess()
        {
            var tries = 0;
            // The first call makes tries 1 and throws; the second makes it 2 and returns, so
            // retrying stops at 2 of the 5 allowed attempts.
            OnError.Retry(() => { if (++tries < 2) throw new InvalidOperationException(); }, 5, TimeSpan.Zero);

            Assert.Equal(2, tries);
        }

        [Fact]
        public void RetryThrowsEveryFailureTogetherAndRunsNothingWithoutRetries()
        {
            var error = Assert.Throws<AggregateException>(() => OnError.Retry(Fails("try"), 3, TimeSpan.Zero));
            // Three attempts mean three collected failures in a single AggregateException.
            Assert.Equal(3, error.InnerExceptions.Count);

            // With zero retries the action never runs and nothing is thrown.
            OnError.Retry(Fails("never"), 0, TimeSpan.Zero);
            Assert.Equal(new[] { "try", "try", "try" }, ran);
        }

        [Fact]
        public void FallbackStopsAtTheFirstActionThatCompletes()
        {
            OnError.Fallback(Fails("a"), Completes("b"), Completes("c"));
            // An empty fallback list neither runs anything nor throws.
            OnError.Fallback();

            Assert.Equal(new[] { "a", "b" }, ran);
        }

        [Fact]
        public void FallbackLetsTheLastExceptionReachTheCallerWhenAllFail()
        {
            var error = Assert.Throws<InvalidOperationException>(() => OnError.Fallback(Fails("a"), Fails("b")));

            Assert.Equal("b", error.Message);
        }

        [Fact]
        public void ReturnDefaultGivesTheValueOrTheDefaultWhenTheFunctionThrows()
        {
            Assert.Equal("value", OnError.ReturnDefault(() => "value", "default"));
            // The type argument is explicit because a lambda that only throws gives no return type
            // to infer.
            Assert.Equal("default", OnError.ReturnDefault<string>(() => throw new InvalidOperationException(), "default"));
        }
    }
}
