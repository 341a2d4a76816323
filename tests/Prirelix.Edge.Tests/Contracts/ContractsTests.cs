/*
 * Tests for the edge contracts: the control-pipe frame codec and JSON serializer, the structured
 * logger and its factory, and the release manifest and module set JSON. Each test builds its input
 * in memory and checks either a round trip or the Reason of the exception a bad input raises.
 * MemorySink collects the logger's output so the logging tests can inspect the written lines.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Contracts.Diagnostics;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Contracts.Runtime;

namespace Prirelix.Edge.Tests.Contracts;

public sealed class ControlFrameTests
{
    [Fact]
    public async Task RequestAndResponseFramesRoundTrip()
    {
        // A request and then a response are written to one stream and read back in the same order,
        // after rewinding.
        using var stream = new MemoryStream();
        await ControlFrameCodec.WriteRequestAsync(
            stream, new ControlRequestEnvelope(1, "req-1", ControlOperations.RuntimeStatusGet, JsonDocument.Parse("{}").RootElement));
        var response = new ControlResponseEnvelope(1, "req-1", true, JsonDocument.Parse("{\"a\":1}").RootElement, null);
        await ControlFrameCodec.WriteResponseAsync(stream, response);
        stream.Position = 0;

        var request = await ControlFrameCodec.ReadRequestAsync(stream);
        var read = await ControlFrameCodec.ReadResponseAsync(stream, "req-1");

        Assert.Equal(ControlOperations.RuntimeStatusGet, request!.Operation);
        Assert.True(read!.Ok);
        Assert.Equal(1, read.Payload!.Value.GetProperty("a").GetInt32());
        // With both frames consumed, the reader returns null at the end of the stream instead of
        // throwing.
        Assert.Null(await ControlFrameCodec.ReadRequestAsync(stream));
    }

    /// <summary>
    /// The first four bytes are the little-endian length, as the next test writes it. Two bytes
    /// cannot form a length. A length of 10 followed by one body byte is truncated. A length of 0
    /// is invalid. Bytes 1,0,16,0 give 1 + 16 × 65536 = 1,048,577, which is rejected as too large.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 10, 0 }, ControlProtocolFailureReason.TruncatedFrame)]
    [InlineData(new byte[] { 10, 0, 0, 0, (byte)'{' }, ControlProtocolFailureReason.TruncatedFrame)]
    [InlineData(new byte[] { 0, 0, 0, 0 }, ControlProtocolFailureReason.InvalidFrameLength)]
    [InlineData(new byte[] { 1, 0, 16, 0 }, ControlProtocolFailureReason.FrameTooLarge)]
    public async Task BrokenFramesAreRejected(byte[] frame, ControlProtocolFailureReason reason)
    {
        var exception = await Assert.ThrowsAsync<ControlProtocolException>(
            async () => await ControlFrameCodec.ReadRequestAsync(new MemoryStream(frame)));
        Assert.Equal(reason, exception.Reason);
    }

    [Fact]
    public async Task UnknownOperationAndCorrelationMismatchAreRejected()
    {
        // The frame itself is well formed; only the operation name is unknown, and reading the
        // request rejects it.
        var unknown = Encoding.UTF8.GetBytes(
            "{\"schema_version\":1,\"request_id\":\"req-1\",\"operation\":\"runtime.unknown\",\"payload\":{}}");
        // The frame is built by hand: a four-byte little-endian body length, then the UTF-8 body.
        var frame = new byte[4 + unknown.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, unknown.Length);
        unknown.CopyTo(frame, 4);
        var exception = await Assert.ThrowsAsync<ControlProtocolException>(
            async () => await ControlFrameCodec.ReadRequestAsync(new MemoryStream(frame)));
        Assert.Equal(ControlProtocolFailureReason.UnsupportedOperation, exception.Reason);

        // A response for req-2, read while expecting req-1, must fail correlation even though it
        // is otherwise valid.
        var response = ControlJsonSerializer.SerializeResponse(
            new ControlResponseEnvelope(1, "req-2", true, JsonDocument.Parse("{}").RootElement, null));
        exception = Assert.Throws<ControlProtocolException>(
            () => ControlJsonSerializer.DeserializeResponse(response, "req-1"));
        Assert.Equal(ControlProtocolFailureReason.CorrelationMismatch, exception.Reason);
    }
}

/// <summary>
/// Keeps each line a structured logger writes; a served pipe writes from another thread.
/// </summary>
internal sealed class MemorySink : IStructuredLogSink
{
    /// <summary>
    /// The list doubles as the lock object for Write.
    /// </summary>
    internal readonly List<string> Lines = [];

    public void Write(StructuredLogRecord record, ReadOnlyMemory<byte> utf8JsonLine)
    {
        lock (Lines)
        {
            // The whole line is kept, including its trailing newline, which the first logging test
            // checks.
            Lines.Add(Encoding.UTF8.GetString(utf8JsonLine.Span));
        }
    }
}

public sealed class StructuredLogTests
{
    /// <summary>
    /// Only the component varies between tests; the other metadata fields are fixed valid values.
    /// </summary>
    private static BuildMetadata Metadata(string component) =>
        new("Prirelix Edge", component, "1.2.3", new string('a', 40), DateTimeOffset.UnixEpoch, "net10.0");

    private static StructuredLogEvent Event(string releaseId = "") => new(
        StructuredLogValue.SafeMetadata("INFO"),
        StructuredLogValue.SafeMetadata("service.lifecycle"),
        StructuredLogValue.SafeMetadata("start"),
        StructuredLogValue.SafeMetadata("succeeded"),
        StructuredLogValue.SafeMetadata(""),
        StructuredLogValue.SafeMetadata(releaseId));

    [Fact]
    public void RecordIsWrittenToTheSinkAsOneJsonLine()
    {
        var sink = new MemorySink();
        var logger = new StructuredLogger(new StructuredLogFactory(Metadata("Prirelix.Edge.Service")), sink);

        // Write returns the record it logged, so its correlation id can be compared with the JSON.
        var record = logger.Write(Event("release-7"));

        // Exactly one line per record, ending in a newline and parseable as one JSON document.
        var line = Assert.Single(sink.Lines);
        Assert.EndsWith("\n", line);
        using var json = JsonDocument.Parse(line);
        Assert.Equal("Prirelix.Edge.Service", json.RootElement.GetProperty("service").GetString());
        Assert.Equal("release-7", json.RootElement.GetProperty("release_id").GetString());
        Assert.Equal(record.CorrelationId, json.RootElement.GetProperty("correlation_id").GetString());
    }

    [Fact]
    public void IdentityLongerThanPreservedLengthBecomesItsProjection()
    {
        // 129 characters is one over the 128 that are still kept as is, as the last check in this
        // test shows.
        var longRelease = new string('r', 129);
        var record = new StructuredLogFactory(Metadata(new string('c', 129))).Create(Event(longRelease));

        Assert.Equal("sha256:" + Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(longRelease))), record.ReleaseId);
        Assert.StartsWith("sha256:", record.Component);
        // "sha256:" is 7 characters and the lowercase hex SHA-256 is 64, giving 71.
        Assert.Equal(71, record.Component!.Length);
        Assert.Equal(new string('r', 128), new StructuredLogFactory(Metadata("c")).Create(Event(new string('r', 128))).ReleaseId);
        // A component containing a space is refused when the factory is built, before any record
        // is written.
        var exception = Assert.Throws<StructuredLoggingException>(() => new StructuredLogFactory(Metadata("bad id")));
        Assert.Equal(StructuredLoggingFailureReason.InvalidMetadata, exception.Reason);
    }
}

public sealed class ReleaseContractJsonTests
{
    /// <summary>
    /// The manifest's single artifact and every module share this id, so modules refer to an
    /// artifact that exists.
    /// </summary>
    private const string ArtifactId = "0190f3a0-0000-7000-8000-000000000001";

    private static ReleaseManifestV1 Manifest() => new(
        1,
        "0190f3a0-0000-7000-8000-000000000000",
        "1.0.0",
        "2026-01-02T03:04:05Z",
        new string('a', 40),
        [new ReleaseArtifactV1(ArtifactId, "pos-edge", "1.0.0", "windows", "amd64", "application/zip",
            "local-artifact:pos-edge.zip", new string('b', 64), 42, "local-build:unsigned", "local-build:sbom:pos-edge")],
        new ReleaseCompatibilityV1(),
        "forward-only");

    /// <summary>
    /// Builds an HTTP-health module that depends on the given ids; all other settings are fixed.
    /// </summary>
    private static WindowsModuleV1 Module(string id, params string[] dependencies) => new(
        id, ArtifactId, true, $"modules/{id}/{id}.exe", "data-root",
        new WindowsModuleHttpHealthV1("http://127.0.0.1:6354/health", 60, 10, 5, 2, 3),
        new WindowsModuleShutdownV1("process-signal", 15),
        new WindowsModuleRestartV1("on-failure", 1, 30, 5, 300),
        dependencies, []);

    [Fact]
    public void ServiceShapedManifestAndModuleSetRoundTrip()
    {
        // Parsing and then serializing again must give byte-identical JSON.
        var manifestJson = ReleaseContractJson.SerializeManifest(Manifest());
        var document = ReleaseContractJson.ParseVerifiedManifest(manifestJson);
        Assert.Equal("forward-only", document.Manifest.MigrationPolicy);
        Assert.Equal(manifestJson, ReleaseContractJson.SerializeManifest(document.Manifest));

        // The second module uses process health and depends on the first, covering both health
        // variants and a dependency in one set.
        var moduleSet = new WindowsModuleSetV1(1, [
            Module("Prirelix.Edge.Backend"),
            new WindowsModuleV1("Prirelix.Edge.Adapter.Windows", ArtifactId, true,
                "modules/Prirelix.Edge.Adapter.Windows/Prirelix.Edge.Adapter.Windows.exe", "data-root",
                new WindowsModuleProcessHealthV1(15, 5), new WindowsModuleShutdownV1("process-signal", 15),
                new WindowsModuleRestartV1("on-failure", 1, 30, 5, 300), ["Prirelix.Edge.Backend"], [])]);
        var moduleSetJson = ReleaseContractJson.SerializeModuleSet(moduleSet);
        var read = ReleaseContractJson.DeserializeModuleSet(moduleSetJson);
        Assert.Equal(["Prirelix.Edge.Backend"], read.Modules[1].Dependencies);
        // The concrete health variant must survive the round trip, not just the shared base type.
        Assert.IsType<WindowsModuleProcessHealthV1>(read.Modules[1].Health);
    }

    [Fact]
    public void ManifestWithUnknownPropertyAndModuleSetWithCycleAreRejected()
    {
        var manifestJson = Encoding.UTF8.GetString(ReleaseContractJson.SerializeManifest(Manifest()));
        // Insert(1, …) places the extra property right after the opening brace, so the JSON stays
        // otherwise valid.
        var extra = Encoding.UTF8.GetBytes(manifestJson.Insert(1, "\"unexpected\":1,"));
        var exception = Assert.Throws<ReleaseContractException>(() => ReleaseContractJson.ParseVerifiedManifest(extra));
        Assert.Equal(ReleaseContractFailureReason.InvalidManifest, exception.Reason);

        var cycle = ReleaseContractJson.SerializeModuleSet(new WindowsModuleSetV1(1, [Module("a.one", "b.two"), Module("b.two")]));
        // Only b.two has an empty dependency list, since a.one already lists b.two. Replacing it
        // with ["a.one"] closes the loop a.one → b.two → a.one.
        var cyclic = Encoding.UTF8.GetString(cycle).Replace("\"dependencies\":[]", "\"dependencies\":[\"a.one\"]");
        exception = Assert.Throws<ReleaseContractException>(
            () => ReleaseContractJson.DeserializeModuleSet(Encoding.UTF8.GetBytes(cyclic)));
        Assert.Equal(ReleaseContractFailureReason.DependencyCycle, exception.Reason);
    }
}
