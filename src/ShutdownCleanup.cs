/*
 * Runs a named cleanup action and keeps its failure from propagating: each exception raises
 * FailureCount and goes to the optional report callback, whose own exceptions are swallowed.
 */
using System;

namespace InputStitch
{
    internal sealed class ShutdownCleanup
    {
        private readonly Action<string, Exception> report;

        internal int FailureCount { get; private set; }

        internal ShutdownCleanup(Action<string, Exception> report)
        {
            this.report = report;
        }

        internal void Run(string name, Action cleanup)
        {
            try { cleanup(); }
            catch (Exception ex)
            {
                FailureCount++;
                try
                {
                    if (report != null) report(name, ex);
                }
                catch { }
            }
        }
    }
}
