/*
 * Defines the immutable record that StructuredLogFactory produces, and the redaction rule for
 * single field values. Records can only be constructed inside the assembly, so outside callers get
 * them from the factory. StructuredLogRedactor returns a value unchanged only when it is
 * classified SafeMetadata and StructuredLogValidation accepts it for the named field; every other
 * input becomes the fixed placeholder.
 */
#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Prirelix.Edge.Contracts.Diagnostics;

/// <summary>
/// All properties are get-only, so a record cannot change after it is created; Service, Component,
/// ErrorCode and ComponentVersion are declared nullable and the rest non-null.
/// </summary>
public sealed class StructuredLogRecord
{
    internal StructuredLogRecord(
        DateTimeOffset timestamp,
        string level,
        string? service,
        string? component,
        string operation,
        string action,
        string result,
        string? errorCode,
        string correlationId,
        string releaseId,
        string? componentVersion
    )
    {
        Timestamp = timestamp;
        Level = level;
        Service = service;
        Component = component;
        Operation = operation;
        Action = action;
        Result = result;
        ErrorCode = errorCode;
        CorrelationId = correlationId;
        ReleaseId = releaseId;
        ComponentVersion = componentVersion;
    }

    public DateTimeOffset Timestamp { get; }
    public string Level { get; }
    public string? Service { get; }
    public string? Component { get; }
    public string Operation { get; }
    public string Action { get; }
    public string Result { get; }
    public string? ErrorCode { get; }
    public string CorrelationId { get; }
    public string ReleaseId { get; }
    public string? ComponentVersion { get; }
}

public static class StructuredLogRedactor
{
    public const string RedactedValue = "[REDACTED]";

    [SuppressMessage(
        "Globalization",
        "CA1304:Specify CultureInfo",
        Justification = "Known safe constants, identifiers, guids, and validation patterns are ordinal and culture-neutral."
    )]
    [SuppressMessage(
        "Globalization",
        "CA1305:Specify IFormatProvider",
        Justification = "Known safe fields are matched with ordinal comparisons only."
    )]
    public static string Redact(
        string fieldName,
        string? value,
        StructuredLogValueClassification classification
    )
    {
        // The classification check runs first and short-circuits, so values that are not
        // SafeMetadata are redacted without consulting the field rules.
        return classification == StructuredLogValueClassification.SafeMetadata
            && StructuredLogValidation.TryResolveKnownFieldValue(fieldName, value, out var safeValue)
            ? safeValue
            : RedactedValue;
    }
}
