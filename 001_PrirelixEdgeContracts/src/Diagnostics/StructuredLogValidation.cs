/*
 * Validates and normalizes the fields of structured log records. The Resolve methods check an
 * incoming value's classification and the rules for its field name, redact a sensitive release_id,
 * and return the string to store. ValidateRecord rechecks a finished record and accepts only
 * fields already in resolved form. TryResolveKnownFieldValue dispatches the per-field rules by
 * name, and failures are raised as StructuredLoggingException with InvalidMetadata or
 * InvalidEvent.
 */
using System.Globalization;

namespace Prirelix.Edge.Contracts.Diagnostics;

internal static partial class StructuredLogValidation
{
    internal const int MaximumCorrelationIdLength = 128;

    /// <summary>
    /// Per-field length caps. MaximumResultLength also sets the count of hex digits in a sha256:
    /// identity projection.
    /// </summary>
    private const int MaximumPreservedIdentityLength = 128;
    private const int MaximumOperationLength = 128;
    private const int MaximumActionLength = 128;
    private const int MaximumResultLength = 64;
    private const int MaximumErrorCodeLength = 128;

    /// <summary>
    /// selectValue runs only after metadata passes the null test, because || short-circuits.
    /// </summary>
    internal static string ResolveBuildIdentity(
        Prirelix.Edge.Contracts.Runtime.BuildMetadata metadata,
        string fieldName,
        Func<Prirelix.Edge.Contracts.Runtime.BuildMetadata, string> selectValue)
    {
        if (metadata is null || !TryResolveKnownFieldValue(fieldName, selectValue(metadata), out var resolved))
        {
            throw Failure(StructuredLoggingFailureReason.InvalidMetadata);
        }
        return resolved;
    }

    /// <summary>
    /// Any classification other than SafeMetadata throws InvalidMetadata, whatever the value.
    /// </summary>
    internal static string ResolveComponentIdentity(string fieldName, StructuredLogValue value)
    {
        if (value.Classification != StructuredLogValueClassification.SafeMetadata ||
            !TryResolveKnownFieldValue(fieldName, value.Value, out var resolved))
        {
            throw Failure(StructuredLoggingFailureReason.InvalidMetadata);
        }
        return resolved;
    }

    internal static string ResolveEventValue(string fieldName, StructuredLogValue value)
    {
        // Only release_id may carry a Sensitive value, and it is replaced by the redactor's output
        // without being validated. A sensitive value for any other field falls through and throws
        // InvalidEvent.
        if (value.Classification == StructuredLogValueClassification.Sensitive &&
            fieldName == "release_id")
        {
            return StructuredLogRedactor.Redact(fieldName, value.Value, value.Classification);
        }
        if (value.Classification != StructuredLogValueClassification.SafeMetadata ||
            !TryResolveKnownFieldValue(fieldName, value.Value, out var resolved))
        {
            throw Failure(StructuredLoggingFailureReason.InvalidEvent);
        }
        return resolved;
    }

    internal static void ValidateRecord(StructuredLogRecord record)
    {
        // DateTimeOffset's default already has a zero offset, so it is rejected explicitly; the
        // offset test then requires UTC.
        if (record is null ||
            record.Timestamp == default ||
            record.Timestamp.Offset != TimeSpan.Zero ||
            !IsEventFieldValueValid("level", record.Level) ||
            !IsResolvedIdentity(record.Service, allowEmpty: false) ||
            !IsResolvedIdentity(record.Component, allowEmpty: false) ||
            !IsEventFieldValueValid("operation", record.Operation) ||
            !IsEventFieldValueValid("action", record.Action) ||
            !IsEventFieldValueValid("result", record.Result) ||
            !IsEventFieldValueValid("error_code", record.ErrorCode) ||
            !IsResolvedKnownFieldValueValid("correlation_id", record.CorrelationId) ||
            !IsEventFieldValueValid("release_id", record.ReleaseId) ||
            !IsResolvedIdentity(record.ComponentVersion, allowEmpty: false))
        {
            throw Failure(StructuredLoggingFailureReason.InvalidEvent);
        }
    }

    internal static bool TryResolveKnownFieldValue(string fieldName, string value, out string resolved)
    {
        // resolved starts empty, and the arms that only validate (timestamp, level, tokens,
        // error_code) leave it that way.
        resolved = string.Empty;
        if (value is null)
        {
            return false;
        }

        // Unknown field names reach the discard arm and fail, so a new record field needs its own
        // case here.
        var valid = fieldName switch
        {
            "timestamp" => IsCanonicalTimestamp(value),
            "level" => IsKnownLevel(value),
            "component" => TryResolveIdentity(value, allowEmpty: false, out resolved),
            "service" => TryResolveIdentity(value, allowEmpty: false, out resolved),
            "operation" => IsSafeToken(value, MaximumOperationLength),
            "action" => IsSafeToken(value, MaximumActionLength),
            "result" => IsSafeToken(value, MaximumResultLength),
            "error_code" => IsErrorCode(value),
            "correlation_id" => IsSafeCorrelationId(value),
            "release_id" => TryResolveIdentity(value, allowEmpty: true, out resolved),
            "component_version" => TryResolveIdentity(value, allowEmpty: false, out resolved),
            _ => false
        };
        // Passes the input through when a check validated it without producing a resolved form. An
        // empty but valid value, such as an empty error_code, keeps the empty string.
        if (valid && resolved.Length == 0 && value.Length > 0)
        {
            resolved = value;
        }
        return valid;
    }

    internal static bool IsSafeCorrelationId(string value) => IsSafeToken(value, MaximumCorrelationIdLength);

    private static bool IsEventFieldValueValid(string fieldName, string value)
    {
        // The redaction marker is accepted only for release_id, which matches the redaction path
        // in ResolveEventValue.
        if (value == "[REDACTED]" && fieldName == "release_id")
        {
            return true;
        }
        if (fieldName != "release_id")
        {
            return IsResolvedKnownFieldValueValid(fieldName, value);
        }
        return IsResolvedIdentity(value, allowEmpty: true);
    }

    /// <summary>
    /// Succeeds only when resolving the value yields the identical string, so a value that
    /// resolution would still rewrite is invalid in a record.
    /// </summary>
    private static bool IsResolvedKnownFieldValueValid(string fieldName, string value)
    {
        return TryResolveKnownFieldValue(fieldName, value, out var resolved) &&
               string.Equals(value, resolved, StringComparison.Ordinal);
    }

    private static bool IsResolvedIdentity(string? value, bool allowEmpty)
    {
        if (value is null)
        {
            return false;
        }
        if (value.Length == 0)
        {
            return allowEmpty;
        }
        // A canonical sha256: projection is accepted directly. Other values must be raw identities
        // of at most 128 UTF-16 code units.
        if (IsCanonicalIdentityProjection(value))
        {
            return true;
        }
        if (!IsRawIdentity(value) || value.Length > MaximumPreservedIdentityLength)
        {
            return false;
        }
        // A raw value spelled exactly "[REDACTED]" is rejected, which keeps that marker reserved
        // for redaction.
        return !IsReservedIdentityRepresentation(value);
    }

    private static bool IsRawIdentity(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (char.IsControl(character) || char.IsWhiteSpace(character))
            {
                return false;
            }
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    return false;
                }
                index++;
                continue;
            }
            if (char.IsLowSurrogate(character))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsReservedIdentityRepresentation(string value)
    {
        return value == "[REDACTED]" ||
               IsCanonicalIdentityProjection(value);
    }

    private static bool IsCanonicalIdentityProjection(string value)
    {
        // Expects "sha256:" followed by exactly 64 lower-case hex digits, 71 characters in all.
        // Upper-case hex or a shorter digest fails.
        if (value.Length != "sha256:".Length + MaximumResultLength ||
            !value.StartsWith("sha256:", StringComparison.Ordinal))
        {
            return false;
        }
        for (var index = "sha256:".Length; index < value.Length; index++)
        {
            if (value[index] is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsKnownLevel(string value) =>
        value is "TRACE" or "DEBUG" or "INFO" or "WARN" or "ERROR";

    /// <summary>
    /// An empty code is valid. Otherwise the code is at most 128 characters: an upper-case letter
    /// followed by A-Z, 0-9 or '_'.
    /// </summary>
    private static bool IsErrorCode(string value)
    {
        if (value.Length == 0)
        {
            return true;
        }
        if (value.Length > MaximumErrorCodeLength || value[0] is not (>= 'A' and <= 'Z'))
        {
            return false;
        }
        return value.Skip(1).All(character => character is
            >= 'A' and <= 'Z' or >= '0' and <= '9' or '_');
    }

    /// <summary>
    /// Only the exact form with seven fractional-second digits and a literal Z passes; fewer digits
    /// or a numeric offset fail.
    /// </summary>
    private static bool IsCanonicalTimestamp(string? value) =>
        value is not null && DateTimeOffset.TryParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out _);

    /// <summary>
    /// Tokens start with an ASCII letter or digit and continue with letters, digits, '-', '.', ':'
    /// or '_'. Null or over-length input fails first, and empty passes only when allowEmpty is set.
    /// </summary>
    private static bool IsSafeToken(string? value, int maximumLength, bool allowEmpty = false)
    {
        if (value is null || value.Length > maximumLength)
        {
            return false;
        }
        if (value.Length == 0)
        {
            return allowEmpty;
        }
        if (!IsAsciiLetterOrDigit(value[0]))
        {
            return false;
        }
        for (var index = 1; index < value.Length; index++)
        {
            var character = value[index];
            if (!IsAsciiLetterOrDigit(character) &&
                character is not ('-' or '.' or ':' or '_'))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsAsciiLetterOrDigit(char value) =>
        value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or
            AccessViolationException;

    private static StructuredLoggingException Failure(
        StructuredLoggingFailureReason reason) => new(reason);
}
