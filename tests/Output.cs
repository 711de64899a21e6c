/*
 * Captures, as one string, what an action writes to the console and to Trace, by pointing both at
 * the same StringWriter and restoring them in finally even if the action throws. Test
 * parallelization is disabled because this swaps process-wide state.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// What the example host prints and the server logs while an action runs.
    /// </summary>
    public static class Output
    {
        public static string Of(Action action)
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            var console = Console.Out;
            Trace.Listeners.Add(listener);
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
                Trace.Listeners.Remove(listener);
            }

            return output.ToString();
        }
    }
}
