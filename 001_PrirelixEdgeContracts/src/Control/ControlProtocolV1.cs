using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>Closed, stable protocol failure classifications for diagnostics.</summary>
public enum ControlProtocolFailureReason
{
    /// <summary>The length prefix is missing or does not contain a uint32_le value.</summary>
    InvalidFrameLength = 0,

    /// <summary>The frame length exceeds the one-mebibyte v1 hard safety limit.</summary>
    FrameTooLarge = 1,

    /// <summary>The input ended before a complete prefix or declared payload was available.</summary>
    TruncatedFrame = 2,

    /// <summary>The payload is not valid strict UTF-8 JSON with the required members and shape.</summary>
    MalformedJson = 3,

    /// <summary>A required, duplicate, or incorrectly typed envelope member was supplied.</summary>
    InvalidEnvelope = 4,

    /// <summary>The correlated request used a schema version unsupported by this peer.</summary>
    UnsupportedSchemaVersion = 5,

    /// <summary>The peer advertised a capability for which this contract has no v1 operation.</summary>
    UnsupportedOperation = 6,

    /// <summary>the response correlation did not match the exact correlation_id of the request</summary>
    CorrelationMismatch = 7,
}

/// <summary>Constants shared by all Contracts V1 protocol serializers and parsers.</summary>
public static class ControlProtocolV1
{
    /// <summary>The only schema version understood by Contracts V1.</summary>
    public const int SchemaVersion = 1;

    /// <summary>The exact v1 pipe name; it never carries an instance-specific suffix.</summary>
    public const string PipeName = "Prirelix.Edge.Control.v1";

    /// <summary>Number of bytes in the unsigned 32-bit little-endian frame length prefix.</summary>
    public const int LengthPrefixSize = 4;

    /// <summary>The v1 hard limit of one mebibyte for the UTF-8 JSON payload.</summary>
    public const int MaximumPayloadBytes = 1_048_576;

    /// <summary>
    /// Upper bound on identifier length; the unit (characters or bytes) is not fixed by this
    /// declaration, so check the code that enforces it before relying on either.
    /// </summary>
    internal const int MaximumIdentifierLength = 128;

    /// <summary>
    /// Error codes get the same 128 ceiling as identifiers, but as a separate constant so either
    /// limit can change alone.
    /// </summary>
    internal const int MaximumErrorCodeLength = 128;

    /// <summary>
    /// Message keys are allowed twice the identifier limit, 256, presumably for dotted catalog
    /// paths; like the other limits it is internal, so peers cannot read it from the public
    /// contract.
    /// </summary>
    internal const int MaximumMessageKeyLength = 256;
}
