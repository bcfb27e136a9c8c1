using System;
using System.Collections.Generic;

namespace InputStitch
{
    internal sealed class OutputOwnershipException : Exception
    {
        public OutputOwnershipException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Snapshot fields start non-null, so readers need no null checks on an unfilled snapshot.
    /// </summary>
    internal sealed class OutputSourceSnapshot
    {
        public string SourceId = "";
        public bool Suspended;
        public List<InputSpec> Contributions = new List<InputSpec>();
    }

    internal sealed class OutputOwnershipSnapshot
    {
        public long Version;
        public string LastReason = "";
        public List<OutputSourceSnapshot> Sources = new List<OutputSourceSnapshot>();
        public List<InputSpec> Merged = new List<InputSpec>();
    }
}
