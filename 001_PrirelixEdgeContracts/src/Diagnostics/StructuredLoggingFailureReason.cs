namespace Prirelix.Edge.Contracts.Diagnostics;

/// <summary>Stable, diagnosable reasons for structured logging failures.</summary>
public enum StructuredLoggingFailureReason
{
    /// <summary>The service, operation, or metadata key was malformed.</summary>
    InvalidMetadata = 0,

    /// <summary>The event name or cataloged message relationship was malformed.</summary>
    InvalidEvent = 1,

    /// <summary>A required correlation identifier was unavailable at a propagation boundary.</summary>
    CorrelationUnavailable = 2,

    /// <summary>The correlation identifier scope was malformed or unavailable.</summary>
    InvalidCorrelationScope = 3,

    /// <summary>The entry timestamp could not be captured safely.</summary>
    ClockUnavailable = 4,

    /// <summary>The closed metadata could not be encoded as UTF-8 JSON.</summary>
    SerializationFailure = 5,

    /// <summary>The caller-supplied sink rejected or failed to persist an entry.</summary>
    SinkFailure = 6,
}
