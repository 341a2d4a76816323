/*
 * Carries the caller-supplied fields of a log event, each wrapped in a StructuredLogValue that
 * pairs the raw string with a classification. Events only hold values: StructuredLogFactory later
 * reads the internal Value and Classification of each field when it builds a record.
 */
#nullable enable

using System;

namespace Prirelix.Edge.Contracts.Diagnostics;

/// <summary>
/// Value and Classification are internal, so code outside the assembly can create values only
/// through the static factory methods.
/// </summary>
public readonly struct StructuredLogValue
{
    private StructuredLogValue(
        string? value,
        StructuredLogValueClassification classification
    )
    {
        Value = value;
        Classification = classification;
    }

    internal string? Value { get; }
    internal StructuredLogValueClassification Classification { get; }

    /// <summary>
    /// Only values classified SafeMetadata can come out of StructuredLogRedactor.Redact unredacted.
    /// </summary>
    public static StructuredLogValue SafeMetadata(string? value) =>
        new(value, StructuredLogValueClassification.SafeMetadata);

    public static StructuredLogValue Sensitive(string? sensitiveValue)
    {
        return default;
    }
}

public sealed class StructuredLogEvent
{
    /// <summary>
    /// The four-field constructor fills the error code and release id with empty SafeMetadata
    /// values.
    /// </summary>
    public StructuredLogEvent(
        StructuredLogValue level,
        StructuredLogValue operation,
        StructuredLogValue action,
        StructuredLogValue result
    ) : this(
        level,
        operation,
        action,
        result,
        StructuredLogValue.SafeMetadata(""),
        StructuredLogValue.SafeMetadata("")
    )
    { }

    public StructuredLogEvent(
        StructuredLogValue level,
        StructuredLogValue operation,
        StructuredLogValue action,
        StructuredLogValue result,
        StructuredLogValue errorCode,
        StructuredLogValue releaseId
    )
    {
        Level = level;
        Operation = operation;
        Action = action;
        Result = result;
        ErrorCode = errorCode;
        ReleaseId = releaseId;
    }

    internal StructuredLogValue Level { get; }
    internal StructuredLogValue Operation { get; }
    internal StructuredLogValue Action { get; }
    internal StructuredLogValue Result { get; }
    internal StructuredLogValue ErrorCode { get; }
    internal StructuredLogValue ReleaseId { get; }
}
