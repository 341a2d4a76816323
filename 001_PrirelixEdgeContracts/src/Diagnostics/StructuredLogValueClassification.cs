namespace Prirelix.Edge.Contracts.Diagnostics;

/// <summary>Declares how a metadata value may be used relative to redaction.</summary>
public enum StructuredLogValueClassification
{
    /// <summary>The value may contain sensitive data and is never serialized.</summary>
    Sensitive = 0,

    /// <summary>The value contains only traceable nonsensitive metadata.</summary>
    SafeMetadata = 1,
}
