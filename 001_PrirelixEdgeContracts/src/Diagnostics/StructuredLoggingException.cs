/*
 * Every logging contract failure carries the same fixed message, so callers can tell failures
 * apart only by the Reason value.
 */
#nullable enable

using System;

namespace Prirelix.Edge.Contracts.Diagnostics;

public sealed class StructuredLoggingException : Exception
{
    internal StructuredLoggingException(
        StructuredLoggingFailureReason reason
    ) : base("edge.logging.contractFailure")
    {
        Reason = reason;
    }

    public StructuredLoggingFailureReason Reason { get; }
}
