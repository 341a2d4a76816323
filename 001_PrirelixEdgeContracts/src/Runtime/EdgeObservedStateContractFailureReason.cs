namespace Prirelix.Edge.Contracts.Runtime;

/// <summary>Stable validation failure classifications for the observed-state wire contract.</summary>
public enum EdgeObservedStateContractFailureReason
{
    /// <summary>Input is not syntactically valid UTF-8 JSON without a byte-order mark.</summary>
    InvalidPayload = 0,

    /// <summary>The payload uses an unsupported major version or application type.</summary>
    UnsupportedSchemaVersion = 1,

    /// <summary>A required timestamp is not canonical RFC 3339 Zulu text.</summary>
    InvalidTimestamp = 2,

    /// <summary>The service identity is malformed or not the canonical Edge service semantics.</summary>
    InvalidServiceIdentity = 3,

    /// <summary>The overall status has an unknown value.</summary>
    InvalidOverallStatus = 4,

    /// <summary>Release information is malformed.</summary>
    InvalidRelease = 5,

    /// <summary>A module collection is absent, unbounded, duplicate, or malformed.</summary>
    InvalidModule = 6,
}
