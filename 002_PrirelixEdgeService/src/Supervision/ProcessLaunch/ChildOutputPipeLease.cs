/*
 * Drains a child process's stdout and stderr pipes on two background tasks and classifies each
 * line through a sanitizer. Each line is appended as either its sanitized payload or a reason-only
 * marker, both to a JSONL log and to an operator-readable log. Start launches both readers after
 * construction; Dispose cancels, closes both pipe handles and waits up to five seconds for the
 * readers. Both streams of a lease share one sequence counter. Every write from every lease goes
 * through one static lock with a size cap per file.
 */
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal sealed class ChildOutputPipeLease : IDisposable
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes; a destination file stops accepting lines once a write
    /// would take it past this size.
    /// </summary>
    private const int MaximumSegmentBytes = 8 * 1024 * 1024;
    private readonly SafeKernelHandle standardOutput;
    private readonly SafeKernelHandle standardError;
    private readonly string moduleId;
    private readonly string path;
    private readonly string operatorPath;
    private readonly IChildOutputSanitizer sanitizer;
    private readonly CancellationTokenSource cancellation = new();
    private Task? outputReader;
    private Task? errorReader;
    /// <summary>
    /// Incremented atomically by both reader tasks, so numbers are unique across the stdout and
    /// stderr lines of one lease.
    /// </summary>
    private long sequence;

    internal ChildOutputPipeLease(string moduleId, string logsDirectory, SafeKernelHandle standardOutput,
        SafeKernelHandle standardError,
        IChildOutputSanitizer? sanitizer = null)
    {
        this.moduleId = moduleId;
        this.standardOutput = standardOutput;
        this.standardError = standardError;
        // When no sanitizer is given, SecretScanChildOutputSanitizer classifies the lines.
        this.sanitizer = sanitizer ?? new SecretScanChildOutputSanitizer();
        // Creating the directory here lets every later append open its file with FileMode.Append
        // without checking for the folder.
        Directory.CreateDirectory(logsDirectory);
        path = Path.Combine(logsDirectory, "managed-child-output-000001.jsonl");
        operatorPath = Path.Combine(logsDirectory, ResolveOperatorFileName(moduleId));
    }

    internal void Start()
    {
        // Each pipe gets its own task, so a line waiting on one stream never holds up reading of
        // the other.
        outputReader = Task.Run(() => Drain(standardOutput, "stdout", cancellation.Token));
        errorReader = Task.Run(() => Drain(standardError, "stderr", cancellation.Token));
    }

    public void Dispose()
    {
        // Cancellation is flagged first, so the read failure the close causes ends the reader
        // without a marker; closing the pipe handles then unblocks a ReadLine that cancellation
        // alone cannot interrupt.
        cancellation.Cancel();
        standardOutput.Dispose();
        standardError.Dispose();
        try
        {
            // A reader that was never started is replaced by a completed task. A reader that
            // faulted makes WaitAll throw, and the empty catch absorbs that.
            Task.WaitAll(new[] { outputReader ?? Task.CompletedTask, errorReader ?? Task.CompletedTask },
                TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
        }

        cancellation.Dispose();
    }

    private void Drain(SafeKernelHandle handle, string stream, CancellationToken cancellationToken)
    {
        try
        {
            // ownsHandle is false, so disposing the FileStream leaves the kernel handle open; the
            // lease's own Dispose is what closes it.
            using var pipeStream = new FileStream(new SafeFileHandle(handle.DangerousGetHandle(), false),
                FileAccess.Read, 4096, false);
            // throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException
            // instead of becoming a replacement character; byte-order marks are not detected and
            // the buffer size is the default.
            using var reader = new StreamReader(pipeStream, new UTF8Encoding(false, true), false, -1, false);
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = reader.ReadLine();
                // Null means the child closed its end of the pipe, which ends this reader without
                // a marker.
                if (line is null)
                {
                    break;
                }

                var decision = sanitizer.Classify(line);
                // A failed log write loses only that one line; catching it inside the loop keeps
                // the reader draining.
                try
                {
                    if (decision.IsAllowed)
                    {
                        WritePayload(stream, decision.SanitizedPayload!);
                    }
                    else
                    {
                        // Only a reason code is logged for a denied line; the line text is written
                        // to neither file.
                        WriteMarker(stream, "payload_dropped", DenialReasonText(decision.DenialReason!.Value));
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (DecoderFallbackException)
        {
            // Invalid UTF-8 stops reading this stream for good, leaving one marker that names the
            // encoding failure.
            TryWriteMarker(stream, "invalid_encoding", "unclassified_child_output");
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any other read failure before cancellation ends the reader with a reader_stopped
            // marker; a failing marker write is swallowed by TryWriteMarker.
            TryWriteMarker(stream, "reader_stopped", "unclassified_child_output");
        }
    }

    /// <summary>
    /// Maps the denial reason to the snake_case code stored in the marker; any value not listed
    /// becomes unclassified_child_output.
    /// </summary>
    private static string DenialReasonText(ChildOutputDenialReason reason) => reason switch
    {
        ChildOutputDenialReason.SecretPatternDetected => "secret_pattern_detected",
        ChildOutputDenialReason.PinPatternDetected => "pin_pattern_detected",
        ChildOutputDenialReason.TokenPatternDetected => "token_pattern_detected",
        ChildOutputDenialReason.PaymentPatternDetected => "payment_pattern_detected",
        ChildOutputDenialReason.ExceptionPatternDetected => "exception_pattern_detected",
        _ => "unclassified_child_output"
    };

    /// <summary>
    /// Static, so writes from every lease in the process, to both files, are serialized together
    /// and the size check stays paired with its append.
    /// </summary>
    private static readonly object SharedLogWriteGate = new();

    private void WriteMarker(string stream, string result, string reason)
    {
        var now = DateTimeOffset.UtcNow;
        // Only moduleId is escaped; stream, result and reason always come from fixed literals in
        // this class.
        var line = $"{{\"timestamp\":\"{now:O}\",\"module_id\":\"{EscapeJson(moduleId)}\",\"stream\":\"{stream}\",\"sequence\":{Interlocked.Increment(ref sequence)},\"result\":\"{result}\",\"reason\":\"{reason}\"}}\n";
        WriteLine(path, line);
        WriteLine(operatorPath, $"{now:O} [WARN] stream={stream} result={result} reason={reason}{Environment.NewLine}");
    }

    private void TryWriteMarker(string stream, string result, string reason)
    {
        try
        {
            WriteMarker(stream, result, reason);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void WritePayload(string stream, string payload)
    {
        var now = DateTimeOffset.UtcNow;
        var line = $"{{\"timestamp\":\"{now:O}\",\"module_id\":\"{EscapeJson(moduleId)}\",\"stream\":\"{stream}\",\"sequence\":{Interlocked.Increment(ref sequence)},\"result\":\"payload_published\",\"payload\":\"{EscapeJson(payload)}\"}}\n";
        WriteLine(path, line);
        // stderr payloads are tagged WARN and stdout payloads INFO; here the payload is written as
        // the sanitizer returned it, without JSON escaping.
        WriteLine(operatorPath, $"{now:O} [{(stream == "stderr" ? "WARN" : "INFO")}] {payload}{Environment.NewLine}");
    }

    private void WriteLine(string destination, string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line);
        lock (SharedLogWriteGate)
        {
            // Example: a file at 8,388,600 bytes and a 20-byte line give 8,388,620 > 8,388,608, so
            // the line is skipped without error. Each destination is checked on its own.
            if (File.Exists(destination) && new FileInfo(destination).Length + bytes.Length > MaximumSegmentBytes)
            {
                return;
            }
            // FileShare.Read lets others read the log while it is open; WriteThrough plus
            // Flush(true) pushes each line to disk before the lock is released.
            using var output = new FileStream(destination, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
            output.Write(bytes);
            output.Flush(true);
        }
    }

    /// <summary>
    /// The two listed module ids get their own operator log; any other id shares
    /// managed-child-output.log.
    /// </summary>
    private static string ResolveOperatorFileName(string moduleId) => moduleId switch
    {
        "Prirelix.Edge.Backend" => "Prirelix.Edge.Backend.Console.log",
        "Prirelix.Edge.Adapter.Windows" => "Prirelix.Edge.Adapter.Windows.log",
        _ => "managed-child-output.log"
    };

    private static string EscapeJson(string value)
    {
        StringBuilder builder = new(value.Length);
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (character < ' ')
                    {
                        builder.Append("\\u").Append(((int)character).ToString("x4"));
                    }
                    else
                    {
                        builder.Append(character);
                    }
                    break;
            }
        }

        return builder.ToString();
    }
}
