/*
 * Turns a validated record into one UTF-8 JSON object followed by a line feed, giving one line of
 * newline-delimited output per record. The record is validated again first, the eleven fields are
 * written in a fixed order, and any non-fatal writer failure becomes SerializationFailure.
 */
#nullable enable

using System;
using System.Buffers;
using System.Globalization;
using System.Text.Json;

namespace Prirelix.Edge.Contracts.Diagnostics;

public static class StructuredLogJson
{
    public static byte[] SerializeLine(StructuredLogRecord record)
    {
        // Validation runs outside the try, so its StructuredLoggingException reaches the caller
        // with its own reason instead of SerializationFailure.
        StructuredLogValidation.ValidateRecord(record);
        try
        {
            var buffer = new ArrayBufferWriter<byte>();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteString(
                    "timestamp",
                    record.Timestamp.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
                );
                writer.WriteString("level", record.Level);
                writer.WriteString("service", record.Service);
                writer.WriteString("component", record.Component);
                writer.WriteString("operation", record.Operation);
                writer.WriteString("action", record.Action);
                writer.WriteString("result", record.Result);
                writer.WriteString("error_code", record.ErrorCode);
                writer.WriteString("correlation_id", record.CorrelationId);
                writer.WriteString("release_id", record.ReleaseId);
                writer.WriteString("component_version", record.ComponentVersion);
                writer.WriteEndObject();
                // The writer must be flushed before the buffer is read, or bytes still held by the
                // writer would be missing from the line.
                writer.Flush();
            }
            // The array is one byte longer than the JSON so the last byte can hold the line feed;
            // a 120-byte object gives a 121-byte line.
            var line = new byte[buffer.WrittenCount + 1];
            buffer.WrittenSpan.CopyTo(line);
            line[^1] = 0x0a;
            return line;
        }
        catch (StructuredLoggingException)
        {
            throw;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new StructuredLoggingException(StructuredLoggingFailureReason.SerializationFailure);
        }
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
