/*
 * Reads and edits runtime settings kept in two JSON files, a core configuration file and a Windows
 * printers file, and returns both as one RuntimeSettingsPayloadV1 snapshot. GetSettings reads both
 * files under the lock and fills a default for every key that is missing, blank or of the wrong
 * JSON type. Apply validates and normalizes the request before taking the lock. Under the lock it
 * reads both files, overwrites only the keys the request controls and writes both files with
 * rollback. It then returns a fresh read of what was stored. Each file is written to a flushed
 * temporary file that is then swapped in with DurableAtomicFile.Replace.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Service.Hosting;

namespace Prirelix.Edge.Service.ControlPipe.RuntimeOperations;

internal sealed class EdgeRuntimeSettingsStore
{
    /// <summary>
    /// These defaults apply only when reading; Apply never writes the HTTP address, so it always
    /// comes from the file or this value.
    /// </summary>
    private const string DefaultHttpAddress = "0.0.0.0:6354";
    private const string DefaultTerminalName = "Edge-terminal";
    private const string DefaultPrinterInstanceId = "prirelix-edge-adapter-windows-local";
    private readonly MachineDataPaths paths;
    /// <summary>
    /// One lock covers both reads and read-modify-write cycles, so two Apply calls cannot lose each
    /// other's keys and a reader never sees one file updated and the other not.
    /// </summary>
    private readonly Lock writeLock = new();

    internal EdgeRuntimeSettingsStore(MachineDataPaths paths) =>
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));

    internal RuntimeSettingsPayloadV1 GetSettings(DateTimeOffset generatedAt)
    {
        using var _ = writeLock.EnterScope();
        return ReadSettings(generatedAt);
    }

    internal RuntimeSettingsPayloadV1 Apply(RuntimeSettingsApplyRequestV1 request, DateTimeOffset generatedAt)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before the lock and before any file is read, so a rejected request
        // throws without touching disk.
        var validated = Validate(request);
        using var _ = writeLock.EnterScope();
        // Starting from the parsed existing objects keeps every key the request does not set, such
        // as POS_HTTP_ADDR, POS_ADAPTER_LISTEN_ADDR and WINDOWS_PRINTERS_STANDALONE.
        var core = ReadObject(paths.PosEdgeConfigurationPath);
        var printers = ReadObject(paths.WindowsPrintersConfigurationPath);
        core["POS_LOG_LEVEL"] = validated.LogLevel;
        core["POS_ADVERTISED_URL"] = validated.AdvertisedUrl;
        core["POS_CLOUD_SYNC_URL"] = validated.CloudSyncUrl;
        core["POS_SYNC_SENDER_ENABLED"] = validated.SyncSenderEnabled;
        core["POS_SYNC_SENDER_ID"] = validated.SyncSenderId;
        core["POS_SYNC_SENDER_BATCH_SIZE"] = validated.SyncSenderBatchSize;
        core["POS_SYNC_SENDER_POLL_INTERVAL"] = validated.SyncSenderPollInterval;
        core["POS_SYNC_SENDER_EMERGENCY_PENDING_THRESHOLD"] = validated.SyncSenderEmergencyPendingThreshold;
        core["POS_SYNC_SENDER_CLOUD_PACKAGE_BURST_THRESHOLD"] = validated.SyncSenderCloudPackageBurstThreshold;
        core["POS_SYNC_SENDER_CLOUD_PULL_INTERVAL"] = validated.SyncSenderCloudPullInterval;
        core["POS_SYNC_SENDER_RECLAIM_AFTER"] = validated.SyncSenderReclaimAfter;
        core["POS_SYNC_SENDER_SEND_TIMEOUT"] = validated.SyncSenderSendTimeout;
        core["POS_RECIPE_SUGGESTION_MAX_TIME_DELTA_MINUTES"] = validated.RecipeSuggestionMaxTimeDeltaMinutes;
        core["POS_PROVISIONING_POLL_INTERVAL"] = validated.ProvisioningPollInterval;
        core["LICENSE_SERVER_URL"] = validated.LicenseServerUrl;
        core["POS_EDGE_DISPLAY_NAME"] = validated.TerminalName;
        core["POS_PRINT_WORKER_ENABLED"] = validated.PrintWorkerEnabled;
        core["POS_PRINT_WORKER_ID"] = validated.PrintWorkerId;
        core["POS_PRINT_WORKER_POLL_INTERVAL"] = validated.PrintWorkerPollInterval;
        core["POS_PRINT_WORKER_SEND_TIMEOUT"] = validated.PrintWorkerSendTimeout;
        printers["WINDOWS_PRINTERS_INSTANCE_ID"] = validated.WindowsPrintersInstanceId;
        // The core file is written first; if the printers write then fails, the core file is
        // restored to its earlier bytes before the exception propagates.
        WriteAllOrRollback(
            (paths.PosEdgeConfigurationPath, Serialize(core)),
            (paths.WindowsPrintersConfigurationPath, Serialize(printers)));
        // The result comes from re-reading the files, so it shows the stored values with read-side
        // defaults and trimming applied rather than echoing the request.
        return ReadSettings(generatedAt);
    }

    /// <summary>
    /// The caller must already hold writeLock; both GetSettings and Apply do.
    /// </summary>
    private RuntimeSettingsPayloadV1 ReadSettings(DateTimeOffset generatedAt)
    {
        var core = ReadObject(paths.PosEdgeConfigurationPath);
        var printers = ReadObject(paths.WindowsPrintersConfigurationPath);
        return new RuntimeSettingsPayloadV1(
            SchemaVersion: 1,
            GeneratedAt: generatedAt.UtcDateTime.ToString("O"),
            PosCore: new PosCoreSettingsV1(
                HttpAddress: ReadString(core, "POS_HTTP_ADDR", DefaultHttpAddress),
                LogLevel: ReadString(core, "POS_LOG_LEVEL", "INFO").ToUpperInvariant(),
                AdvertisedUrl: ReadString(core, "POS_ADVERTISED_URL", string.Empty),
                CloudSyncUrl: ReadString(core, "POS_CLOUD_SYNC_URL", string.Empty),
                SyncSenderEnabled: ReadBool(core, "POS_SYNC_SENDER_ENABLED", false),
                SyncSenderId: ReadString(core, "POS_SYNC_SENDER_ID", "pos-sync-sender-main"),
                SyncSenderBatchSize: ReadInt(core, "POS_SYNC_SENDER_BATCH_SIZE", 25),
                SyncSenderPollInterval: ReadString(core, "POS_SYNC_SENDER_POLL_INTERVAL", "2s"),
                SyncSenderEmergencyPendingThreshold: ReadInt(core, "POS_SYNC_SENDER_EMERGENCY_PENDING_THRESHOLD", 100),
                SyncSenderCloudPackageBurstThreshold: ReadInt(core, "POS_SYNC_SENDER_CLOUD_PACKAGE_BURST_THRESHOLD", 2),
                SyncSenderCloudPullInterval: ReadString(core, "POS_SYNC_SENDER_CLOUD_PULL_INTERVAL", "30s"),
                SyncSenderReclaimAfter: ReadString(core, "POS_SYNC_SENDER_RECLAIM_AFTER", "5m"),
                SyncSenderSendTimeout: ReadString(core, "POS_SYNC_SENDER_SEND_TIMEOUT", "10s"),
                RecipeSuggestionMaxTimeDeltaMinutes: ReadInt(core, "POS_RECIPE_SUGGESTION_MAX_TIME_DELTA_MINUTES", 120),
                ProvisioningPollInterval: ReadString(core, "POS_PROVISIONING_POLL_INTERVAL", "3s"),
                LicenseServerUrl: ReadString(core, "LICENSE_SERVER_URL", string.Empty),
                TerminalName: ReadString(core, "POS_EDGE_DISPLAY_NAME", DefaultTerminalName),
                AdapterListenAddress: ReadString(core, "POS_ADAPTER_LISTEN_ADDR", string.Empty),
                WindowsPrintersAdapterEnabled: ReadBool(core, "POS_WINDOWS_PRINTERS_ADAPTER_ENABLED", true),
                PrintWorkerEnabled: ReadBool(core, "POS_PRINT_WORKER_ENABLED", true),
                PrintWorkerId: ReadString(core, "POS_PRINT_WORKER_ID", "pos-print-worker-main"),
                PrintWorkerPollInterval: ReadString(core, "POS_PRINT_WORKER_POLL_INTERVAL", "2s"),
                PrintWorkerSendTimeout: ReadString(core, "POS_PRINT_WORKER_SEND_TIMEOUT", "10s")),
            WindowsPrinters: new WindowsPrintersSettingsV1(
                ReadBool(printers, "WINDOWS_PRINTERS_STANDALONE", false) ? "standalone" : "service-managed",
                ReadString(printers, "WINDOWS_PRINTERS_CORE_ADDR", string.Empty),
                ReadString(printers, "WINDOWS_PRINTERS_INSTANCE_ID", DefaultPrinterInstanceId)));
    }

    private static RuntimeSettingsApplyRequestV1 Validate(RuntimeSettingsApplyRequestV1 request)
    {
        // Null counts as empty and is rejected; " warn " becomes "WARN" and passes.
        var logLevel = (request.LogLevel ?? string.Empty).Trim().ToUpperInvariant();
        if (logLevel is not ("TRACE" or "DEBUG" or "INFO" or "WARN" or "ERROR"))
        {
            throw new ArgumentException("EDGE_SETTINGS_LOG_LEVEL_INVALID", nameof(request.LogLevel));
        }
        string advertisedUrl = ValidateOptionalHttpUrl(request.AdvertisedUrl, nameof(request.AdvertisedUrl));
        string cloudSyncUrl = ValidateOptionalHttpUrl(request.CloudSyncUrl, nameof(request.CloudSyncUrl));
        // This check uses the normalized URL, so a whitespace-only cloud URL counts as missing
        // when the sender is enabled.
        if (request.SyncSenderEnabled && cloudSyncUrl.Length == 0)
        {
            throw new ArgumentException("EDGE_SETTINGS_CLOUD_URL_REQUIRED", nameof(request.CloudSyncUrl));
        }
        // Unlike the advertised and cloud URLs, the license server URL may not be empty.
        string licenseServerUrl = ValidateRequiredHttpUrl(request.LicenseServerUrl, nameof(request.LicenseServerUrl));
        string syncSenderId = ValidateToken(request.SyncSenderId, nameof(request.SyncSenderId), 128);
        int syncBatch = ValidateRange(request.SyncSenderBatchSize, nameof(request.SyncSenderBatchSize), 1, 10_000);
        int syncEmergency = ValidateRange(
            request.SyncSenderEmergencyPendingThreshold,
            nameof(request.SyncSenderEmergencyPendingThreshold),
            1,
            1_000_000);
        int syncBurst = ValidateRange(
            request.SyncSenderCloudPackageBurstThreshold,
            nameof(request.SyncSenderCloudPackageBurstThreshold),
            1,
            10_000);
        int suggestionMinutes = ValidateRange(
            request.RecipeSuggestionMaxTimeDeltaMinutes,
            nameof(request.RecipeSuggestionMaxTimeDeltaMinutes),
            1,
            10_080);
        string terminalName = ValidateDisplayText(request.TerminalName, nameof(request.TerminalName), 128);
        string printWorkerId = ValidateToken(request.PrintWorkerId, nameof(request.PrintWorkerId), 128);
        string printerInstanceId = ValidateToken(
            request.WindowsPrintersInstanceId,
            nameof(request.WindowsPrintersInstanceId),
            128);
        // The with-expression copies the request and replaces each validated field; boolean fields
        // such as SyncSenderEnabled and PrintWorkerEnabled pass through unchanged.
        return request with
        {
            LogLevel = logLevel,
            AdvertisedUrl = advertisedUrl,
            CloudSyncUrl = cloudSyncUrl,
            SyncSenderId = syncSenderId,
            SyncSenderBatchSize = syncBatch,
            SyncSenderPollInterval = ValidateDuration(
                request.SyncSenderPollInterval,
                nameof(request.SyncSenderPollInterval)),
            SyncSenderEmergencyPendingThreshold = syncEmergency,
            SyncSenderCloudPackageBurstThreshold = syncBurst,
            SyncSenderCloudPullInterval = ValidateDuration(
                request.SyncSenderCloudPullInterval,
                nameof(request.SyncSenderCloudPullInterval)),
            SyncSenderReclaimAfter = ValidateDuration(
                request.SyncSenderReclaimAfter,
                nameof(request.SyncSenderReclaimAfter)),
            SyncSenderSendTimeout = ValidateDuration(
                request.SyncSenderSendTimeout,
                nameof(request.SyncSenderSendTimeout)),
            RecipeSuggestionMaxTimeDeltaMinutes = suggestionMinutes,
            ProvisioningPollInterval = ValidateDuration(
                request.ProvisioningPollInterval,
                nameof(request.ProvisioningPollInterval)),
            LicenseServerUrl = licenseServerUrl,
            TerminalName = terminalName,
            PrintWorkerId = printWorkerId,
            PrintWorkerPollInterval = ValidateDuration(
                request.PrintWorkerPollInterval,
                nameof(request.PrintWorkerPollInterval)),
            PrintWorkerSendTimeout = ValidateDuration(
                request.PrintWorkerSendTimeout,
                nameof(request.PrintWorkerSendTimeout)),
            WindowsPrintersInstanceId = printerInstanceId
        };
    }

    private static string ValidateOptionalHttpUrl(string value, string parameterName)
    {
        // Empty or whitespace input is allowed and stored as an empty string, which ReadSettings
        // then reports as the empty default.
        string trimmed = (value ?? string.Empty).Trim();
        return trimmed.Length == 0 ? string.Empty : ValidateHttpUrl(trimmed, parameterName);
    }

    private static string ValidateRequiredHttpUrl(string value, string parameterName)
    {
        return ValidateHttpUrl((value ?? string.Empty).Trim(), parameterName);
    }

    private static string ValidateHttpUrl(string value, string parameterName)
    {
        // A value passes only if it is 1 to 2048 characters long, absolute, http or https, has a
        // non-blank host and carries no user-info part.
        if (value.Length is < 1 or > 2048 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new ArgumentException("EDGE_SETTINGS_URL_INVALID", parameterName);
        }
        return uri.AbsoluteUri.TrimEnd('/');
    }

    private static string ValidateDisplayText(string value, string parameterName, int maximumLength)
    {
        string trimmed = (value ?? string.Empty).Trim();
        // Rejects text that is empty after trimming, longer than maximumLength, or contains any
        // control character such as a tab or newline.
        if (trimmed.Length is < 1 || trimmed.Length > maximumLength || trimmed.Any(char.IsControl))
        {
            throw new ArgumentException("EDGE_SETTINGS_TEXT_INVALID", parameterName);
        }
        return trimmed;
    }

    private static string ValidateToken(string value, string parameterName, int maximumLength)
    {
        // Display-text rules run first, so an empty or over-long token reports
        // EDGE_SETTINGS_TEXT_INVALID rather than the token error.
        string trimmed = ValidateDisplayText(value, parameterName, maximumLength);
        // Only ASCII letters, digits, '-', '.' and '_' are allowed: "pos-print-worker-main"
        // passes, while "worker 1" fails on the space.
        if (trimmed.Any(static character =>
            !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_')))
        {
            throw new ArgumentException("EDGE_SETTINGS_TOKEN_INVALID", parameterName);
        }
        return trimmed;
    }

    private static int ValidateRange(int value, string parameterName, int minimum, int maximum)
    {
        // Both bounds are inclusive, so a batch size of 1 or 10_000 passes and 0 fails.
        if (value < minimum || value > maximum)
        {
            throw new ArgumentOutOfRangeException(parameterName, "EDGE_SETTINGS_NUMBER_INVALID");
        }
        return value;
    }

    private static string ValidateDuration(string value, string parameterName)
    {
        string trimmed = (value ?? string.Empty).Trim();
        // The value must be one or more number-unit pairs with no sign or spaces: "1h30m" and
        // "1.5s" pass, "30" fails for lack of a unit, and "-5s" fails on the sign. Both the micro
        // sign and the Greek mu are accepted for microseconds.
        if (trimmed.Length is < 2 or > 64 ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                trimmed,
                "^(?:[0-9]+(?:\\.[0-9]+)?(?:ns|us|µs|μs|ms|s|m|h))+$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            throw new ArgumentException("EDGE_SETTINGS_DURATION_INVALID", parameterName);
        }
        return trimmed;
    }

    private static JsonObject ReadObject(string path)
    {
        // A missing file reads as an empty object, so all defaults apply and Apply creates the
        // file with only the keys it sets.
        if (!File.Exists(path)) return [];
        byte[] bytes = File.ReadAllBytes(path);
        // A zero-byte file, a JSON null or any non-object root throws InvalidDataException;
        // malformed JSON instead throws from JsonNode.Parse.
        return (bytes.Length == 0 ? null : JsonNode.Parse(bytes)) as JsonObject ??
            throw new InvalidDataException("EDGE_SETTINGS_CONFIG_INVALID");
    }

    private static string ReadString(JsonObject root, string name, string fallback)
    {
        // A number, boolean or blank string stored under a string key falls back to the default; a
        // usable string is returned trimmed.
        return root[name] is JsonValue value && value.TryGetValue<string>(out string? result) &&
               !string.IsNullOrWhiteSpace(result)
            ? result.Trim()
            : fallback;
    }

    private static bool ReadBool(JsonObject root, string name, bool fallback)
    {
        // A value that does not convert to bool, including one stored as a JSON string, falls back
        // to the default.
        return root[name] is JsonValue value && value.TryGetValue<bool>(out var result) ? result : fallback;
    }

    private static int ReadInt(JsonObject root, string name, int fallback)
    {
        // A value that does not fit an int, such as a fractional number or a string, falls back to
        // the default.
        return root[name] is JsonValue value && value.TryGetValue<int>(out var result) ? result : fallback;
    }

    private static byte[] Serialize(JsonObject root)
    {
        // The output is indented UTF-8 without a byte-order mark, ending in the platform newline.
        return Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) +
                                      Environment.NewLine);
    }

    private static void WriteAllOrRollback(params (string Path, byte[] Content)[] files)
    {
        // All original bytes are captured before any write; null marks a file that did not exist
        // yet. Keys ignore case, so two entries differing only in case make ToDictionary throw
        // before anything is written.
        var original = files.ToDictionary(
            static file => file.Path,
            static file => File.Exists(file.Path) ? File.ReadAllBytes(file.Path) : null,
            StringComparer.OrdinalIgnoreCase);
        var written = new List<string>();
        try
        {
            foreach ((string path, byte[] content) in files)
            {
                WriteAtomic(path, content);
                written.Add(path);
            }
        }
        catch
        {
            // Only files whose write completed are undone, newest first: each is restored from its
            // captured bytes, or deleted if it did not exist before. The original exception is
            // then rethrown.
            foreach (string path in written.AsEnumerable().Reverse())
            {
                if (original[path] is { } content) WriteAtomic(path, content);
                else File.Delete(path);
            }
            throw;
        }
    }

    private static void WriteAtomic(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits next to the target with a GUID-based name, so concurrent writers
        // do not collide on it.
        string temporaryPath = path + "." + Guid.CreateVersion7().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails instead of overwriting an existing file, and WriteThrough together
            // with Flush(flushToDisk: true) pushes the bytes to disk before the replace.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.WriteThrough))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }
            Releases.DurableAtomicFile.Replace(temporaryPath, path);
        }
        finally
        {
            // This runs on success and on failure; File.Delete does not throw when the temporary
            // file is already gone after the replace.
            File.Delete(temporaryPath);
        }
    }
}
