/*
 * Moves control envelopes over a byte stream as frames, each a four-byte little-endian length
 * followed by that many bytes of JSON. The public methods convert between envelopes and bytes
 * through ControlJsonSerializer and then hand the bytes to WriteFrameAsync or take them from
 * ReadFrameAsync. Both frame methods check the length with ValidateFrameLength. Reads use
 * ReadRemainderAsync to keep reading until a buffer is full, so a frame that arrives in several
 * pieces is still read whole. The class keeps no state, so each call handles exactly one frame.
 */
using System.Buffers.Binary;

namespace Prirelix.Edge.Contracts.Control;

/// <summary>
/// Reads and writes one JSON envelope in a four-byte little-endian length-prefixed frame.
/// </summary>
public static class ControlFrameCodec
{
    private const int FramePrefixBytes = 4;
    /// <summary>
    /// 1048576 bytes is 1 MiB. The serializer enforces the same limit, so any payload it produces
    /// fits in a frame.
    /// </summary>
    private const int MaximumPayloadBytes = 1048576;

    /// <summary>Writes a request envelope as one binary frame.</summary>
    public static async ValueTask WriteRequestAsync(
        Stream stream,
        ControlRequestEnvelope request,
        CancellationToken cancellationToken = default)
    {
        // Serialization is synchronous and takes no token, so cancellation is checked before and
        // after it rather than during it.
        cancellationToken.ThrowIfCancellationRequested();
        var payload = ControlJsonSerializer.SerializeRequest(request);
        cancellationToken.ThrowIfCancellationRequested();
        await WriteFrameAsync(stream, payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads one request frame, or returns null if there are no more frames.</summary>
    public static async ValueTask<ControlRequestEnvelope?> ReadRequestAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var payload = await ReadFrameAsync(stream, cancellationToken).ConfigureAwait(false);
        if (payload is null)
            return null;

        // Null means the stream ended cleanly between frames, so end of input is not treated as an
        // error.
        cancellationToken.ThrowIfCancellationRequested();
        var envelope = ControlJsonSerializer.DeserializeRequest(payload);
        cancellationToken.ThrowIfCancellationRequested();
        return envelope;
    }

    /// <summary>Writes a response envelope as one binary frame.</summary>
    public static async ValueTask WriteResponseAsync(
        Stream stream,
        ControlResponseEnvelope response,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var payload = ControlJsonSerializer.SerializeResponse(response);
        cancellationToken.ThrowIfCancellationRequested();
        await WriteFrameAsync(stream, payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads one response frame and verifies its request identifier.</summary>
    public static async ValueTask<ControlResponseEnvelope?> ReadResponseAsync(
        Stream stream,
        string expectedRequestId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var payload = await ReadFrameAsync(stream, cancellationToken).ConfigureAwait(false);
        if (payload is null)
            return null;

        cancellationToken.ThrowIfCancellationRequested();
        // The caller's request ID is passed on so that a response for another request fails as
        // CorrelationMismatch instead of being returned.
        var envelope = ControlJsonSerializer.DeserializeResponse(payload, expectedRequestId);
        cancellationToken.ThrowIfCancellationRequested();
        return envelope;
    }

    private static async ValueTask WriteFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanWrite)
            throw new ArgumentException("Stream must be writable.", nameof(stream));
        ValidateFrameLength(payload.Length);

        // A payload of 300 bytes (0x12C) gets the prefix 2C 01 00 00.
        var prefix = new byte[FramePrefixBytes];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, payload.Length);
        // The prefix and payload go out as two writes with no flush here, so flushing is left to
        // the stream.
        await stream.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<byte[]?> ReadFrameAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead)
            throw new ArgumentException("Stream must be readable.", nameof(stream));

        var prefix = new byte[FramePrefixBytes];
        var firstRead = await stream
            .ReadAsync(prefix.AsMemory(0, prefix.Length), cancellationToken)
            .ConfigureAwait(false);
        // Zero bytes before any prefix byte is a clean end of stream. Once any byte of a frame has
        // arrived, running out of input is an error.
        if (firstRead == 0)
            return null;

        var prefixRead = firstRead;
        prefixRead += await ReadRemainderAsync(stream, prefix.AsMemory(prefixRead), cancellationToken)
            .ConfigureAwait(false);
        // Two prefix bytes followed by end of stream gives prefixRead 2, which is not 4, so the
        // frame is reported as truncated.
        if (prefixRead != prefix.Length)
            throw new ControlProtocolException(ControlProtocolFailureReason.TruncatedFrame);

        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        // The length is checked before the buffer is allocated, so a bad prefix cannot cause a
        // huge allocation. FF FF FF FF reads as -1 and fails as InvalidFrameLength.
        ValidateFrameLength(payloadLength);

        var payload = new byte[payloadLength];
        var payloadRead = await ReadRemainderAsync(stream, payload, cancellationToken)
            .ConfigureAwait(false);
        if (payloadRead != payloadLength)
            throw new ControlProtocolException(ControlProtocolFailureReason.TruncatedFrame);

        return payload;
    }

    /// <summary>
    /// Stream.ReadAsync may return fewer bytes than asked for, so this loops until the destination
    /// is full or the stream ends. The caller finds a short count by comparing the total. An empty
    /// destination returns 0 at once.
    /// </summary>
    private static async ValueTask<int> ReadRemainderAsync(
        Stream stream,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        var totalBytesRead = 0;
        while (totalBytesRead < destination.Length)
        {
            var bytesRead = await stream
                .ReadAsync(destination.Slice(totalBytesRead), cancellationToken)
                .ConfigureAwait(false);
            if (bytesRead == 0)
                break;
            totalBytesRead += bytesRead;
        }

        return totalBytesRead;
    }

    private static void ValidateFrameLength(int payloadLength)
    {
        // Valid lengths run from 1 to 1048576, so an empty frame is rejected on both the write
        // side and the read side.
        if (payloadLength <= 0)
            throw new ControlProtocolException(ControlProtocolFailureReason.InvalidFrameLength);
        if (payloadLength > MaximumPayloadBytes)
            throw new ControlProtocolException(ControlProtocolFailureReason.FrameTooLarge);
    }
}
