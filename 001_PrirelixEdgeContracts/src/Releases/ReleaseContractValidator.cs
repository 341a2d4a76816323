/*
 * Checks release manifests and Windows module sets against the version-one contract. At the first
 * broken rule it throws a ReleaseContractException carrying a failure reason, and otherwise it
 * returns silently. The manifest overload checks header fields, each artifact and compatibility.
 * The module-set overload checks each module and then the dependency graph. The combined overload
 * runs both and then requires every module's artifact to be listed in the manifest. Field checks
 * go through whole-string regex matches built once as static fields, plus hand-written scanners
 * for hex, media types, URIs and relative paths.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Prirelix.Edge.Contracts.Releases;

public static class ReleaseContractValidator
{
    private static readonly Regex UuidV7Pattern = ContractPattern(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-7[0-9a-fA-F]{3}-[89abAB][0-9a-fA-F]{3}-[0-9a-fA-F]{12}$");
    private static readonly Regex SemVerPattern = ContractPattern(
        @"^[0-9]+\.[0-9]+\.[0-9]+(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?$");
    /// <summary>
    /// Lowercase words joined by single hyphens: edge-agent passes, while edge--agent, -edge and
    /// Edge fail.
    /// </summary>
    private static readonly Regex ComponentPattern = ContractPattern("^[a-z][a-z0-9]*(-[a-z0-9]+)*$");
    private static readonly Regex PlatformPattern = ContractPattern("^[a-z][a-z0-9]*$");
    private static readonly Regex ArchitecturePattern = ContractPattern("^[a-z0-9][a-z0-9_]*$");
    /// <summary>
    /// A lowercase name, then /v and digits, for example edge-sync/v2.
    /// </summary>
    private static readonly Regex ProtocolPattern = ContractPattern("^[a-z][a-z0-9-]*/v[0-9]+$");
    /// <summary>
    /// Dot-separated lowercase segments where only segments after the first may contain hyphens, so
    /// net.http-proxy passes and net-x.http fails.
    /// </summary>
    private static readonly Regex CapabilityPattern = ContractPattern(
        "^[a-z][a-z0-9]*(\\.[a-z][a-z0-9-]*)*$");
    // Accepted external syntax is the RFC 3339 timestamp intersection with
    // JSON Schema's date-time format.
    private static readonly Regex Rfc3339Pattern = ContractPattern(
        "^(?<date>[0-9]{4}-(?:0[1-9]|1[0-2])-(?:0[1-9]|[12][0-9]|3[01]))" +
        @"[Tt](?<time>(?:[01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9])" +
        @"(?:\.[0-9]+)?(?:[Zz]|[+-](?:[01][0-9]|2[0-3]):[0-5][0-9])$");
    /// <summary>
    /// Compared ordinally, so casing must match exactly, and a null policy is simply not contained
    /// and fails.
    /// </summary>
    private static readonly HashSet<string> MigrationPolicies = new(StringComparer.Ordinal)
    {
        "none",
        "rollback-safe",
        "restore-required",
        "forward-only"
    };

    public static void Validate(ReleaseManifestV1 manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ValidateSchemaVersion(manifest.SchemaVersion);
        // These header checks share one reason. Compatibility must be non-null here because
        // ValidateCompatibility reads its members without checking.
        if (!IsUuidV7(manifest.ReleaseId) || !IsSemVer(manifest.ReleaseVersion) ||
            !IsCanonicalDateTime(manifest.CreatedAt) || !IsLowerHex(manifest.SourceCommit, 40) ||
            manifest.Artifacts is not { Count: > 0 } || manifest.Compatibility is null)
        {
            throw Failure(ReleaseContractFailureReason.InvalidManifest);
        }

        // Each artifact is validated before its ID is added, so a null artifact throws inside
        // ValidateArtifact instead of reaching the set. A repeated ID throws the same
        // InvalidArtifact reason.
        var artifactIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var artifact in manifest.Artifacts)
        {
            ValidateArtifact(artifact);
            if (!artifactIds.Add(artifact.ArtifactId))
            {
                throw Failure(ReleaseContractFailureReason.InvalidArtifact);
            }
        }

        // Compatibility is checked only after every artifact passes, so an artifact failure is
        // reported first.
        ValidateCompatibility(manifest.Compatibility);
        if (!MigrationPolicies.Contains(manifest.MigrationPolicy))
        {
            throw Failure(ReleaseContractFailureReason.InvalidMigrationPolicy);
        }
    }

    public static void Validate(WindowsModuleSetV1 moduleSet)
    {
        ArgumentNullException.ThrowIfNull(moduleSet);
        ValidateSchemaVersion(moduleSet.SchemaVersion);
        if (moduleSet.Modules is not { Count: > 0 })
        {
            throw Failure(ReleaseContractFailureReason.InvalidModuleSet);
        }

        // Keyed by Id with ordinal comparison so ValidateDependencies can resolve dependency
        // names. TryAdd fails on a duplicate Id, which is reported as InvalidModule.
        var modules = new Dictionary<string, WindowsModuleV1>(StringComparer.Ordinal);
        foreach (var module in moduleSet.Modules)
        {
            ValidateModule(module);
            if (!modules.TryAdd(module.Id, module))
            {
                throw Failure(ReleaseContractFailureReason.InvalidModule);
            }
        }

        // Runs only after every module passed on its own, so each Dependencies list is non-null
        // and free of duplicates and self-references.
        ValidateDependencies(modules);
    }

    public static void Validate(WindowsModuleSetV1 moduleSet, ReleaseManifestV1 manifest)
    {
        // Both documents are fully validated first, so Artifacts and Modules are known to be
        // non-null and non-empty for the cross-check.
        Validate(manifest);
        Validate(moduleSet);
        // Every module's ArtifactId must name an artifact in this manifest, though the manifest
        // may still carry artifacts no module uses.
        var artifactIds = manifest.Artifacts.Select(artifact => artifact.ArtifactId)
            .ToHashSet(StringComparer.Ordinal);
        if (moduleSet.Modules.Any(module => !artifactIds.Contains(module.ArtifactId)))
        {
            throw Failure(ReleaseContractFailureReason.MissingArtifact);
        }
    }

    private static void ValidateArtifact(ReleaseArtifactV1 artifact)
    {
        // SizeBytes must be at least 1 and at most the canonical integer limit. SignatureRef and
        // SbomRef only need to be non-empty tokens without whitespace or control characters.
        if (artifact is null || !IsUuidV7(artifact.ArtifactId) ||
            !Matches(ComponentPattern, artifact.Component) ||
            !IsSemVer(artifact.ComponentVersion) || !Matches(PlatformPattern, artifact.Platform) ||
            !Matches(ArchitecturePattern, artifact.Architecture) ||
            !IsMediaType(artifact.MediaType) || !IsAbsoluteArtifactUri(artifact.Uri) ||
            !IsLowerHex(artifact.Sha256, 64) || artifact.SizeBytes is <= 0 or > ReleaseContractV1.MaximumCanonicalInteger ||
            !IsReference(artifact.SignatureRef) || !IsReference(artifact.SbomRef))
        {
            throw Failure(ReleaseContractFailureReason.InvalidArtifact);
        }
    }

    private static void ValidateCompatibility(ReleaseCompatibilityV1 compatibility)
    {
        // Both minimum versions are optional but must be SemVer when present. The protocol and
        // capability lists may be null, yet if given must be non-empty and duplicate-free.
        if ((compatibility.MinimumAgentVersion is not null && !IsSemVer(compatibility.MinimumAgentVersion)) ||
            (compatibility.MinimumWindowsServiceVersion is not null &&
             !IsSemVer(compatibility.MinimumWindowsServiceVersion)) ||
            compatibility.MinimumSchemaVersion is <= 0 or > ReleaseContractV1.MaximumCanonicalInteger ||
            !ContainsUniqueMatches(compatibility.ProtocolVersions, ProtocolPattern) ||
            !ContainsUniqueMatches(compatibility.RequiredCapabilities, CapabilityPattern))
        {
            throw Failure(ReleaseContractFailureReason.InvalidCompatibility);
        }
    }

    private static void ValidateModule(WindowsModuleV1 module)
    {
        // Null members are rejected here because the health, shutdown and restart checks and the
        // loops below dereference them without checking.
        if (module is null || !IsIdentifier(module.Id) || !IsIdentifier(module.ArtifactId) ||
            module.Health is null || module.Shutdown is null || module.Restart is null ||
            module.Dependencies is null || module.Arguments is null)
        {
            throw Failure(ReleaseContractFailureReason.InvalidModule);
        }
        // Entrypoint must be a relative path inside the release, and the working directory must be
        // exactly the literal data-root.
        if (!IsRelativeReleasePath(module.Entrypoint) ||
            !string.Equals(module.WorkingDirectory, "data-root", StringComparison.Ordinal))
        {
            throw Failure(ReleaseContractFailureReason.InvalidPath);
        }

        ValidateHealth(module.Health);
        ValidateShutdown(module.Shutdown);
        ValidateRestart(module.Restart);
        // An argument containing a NUL character is rejected just like a null one.
        if (module.Arguments.Any(argument => argument is null || argument.Contains('\0')))
        {
            throw Failure(ReleaseContractFailureReason.InvalidModule);
        }

        var dependencies = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dependency in module.Dependencies)
        {
            // Module api with dependencies db and api fails on the self-reference, and db listed
            // twice fails on the second Add. Whether db exists is checked later in
            // ValidateDependencies.
            if (!IsIdentifier(dependency) || string.Equals(dependency, module.Id, StringComparison.Ordinal) ||
                !dependencies.Add(dependency))
            {
                throw Failure(ReleaseContractFailureReason.InvalidDependency);
            }
        }
    }

    private static void ValidateHealth(WindowsModuleHealthV1 health)
    {
        // Dispatch is by runtime type, and any other subtype, or null, lands in default and is
        // reported as unsupported.
        switch (health)
        {
            case WindowsModuleHttpHealthV1 http:
                // Each timing and threshold value must be strictly positive, and only values are
                // checked, not how they relate to each other.
                if (http.StartupTimeoutSeconds <= 0 || http.StabilizationSeconds <= 0 ||
                    http.IntervalSeconds <= 0 || http.RequestTimeoutSeconds <= 0 ||
                    http.FailureThreshold <= 0)
                {
                    throw Failure(ReleaseContractFailureReason.InvalidModule);
                }
                // The probe URL must be plain http to a loopback host, so a valid but non-loopback
                // URL counts as an unsupported policy rather than a malformed module.
                if (!IsLoopbackHttpUri(http.Url))
                {
                    throw Failure(ReleaseContractFailureReason.UnsupportedHealthPolicy);
                }
                break;
            case WindowsModuleProcessHealthV1 process:
                if (process.StartupTimeoutSeconds <= 0 || process.StabilizationSeconds <= 0)
                {
                    throw Failure(ReleaseContractFailureReason.InvalidModule);
                }
                break;
            default:
                throw Failure(ReleaseContractFailureReason.UnsupportedHealthPolicy);
        }
    }

    private static void ValidateShutdown(WindowsModuleShutdownV1 shutdown)
    {
        // The mode is checked before the timeout, so an unknown mode with a zero timeout reports
        // UnsupportedShutdownPolicy.
        if (!string.Equals(shutdown.Mode, "process-signal", StringComparison.Ordinal))
        {
            throw Failure(ReleaseContractFailureReason.UnsupportedShutdownPolicy);
        }
        if (shutdown.TimeoutSeconds <= 0)
        {
            throw Failure(ReleaseContractFailureReason.InvalidModule);
        }
    }

    private static void ValidateRestart(WindowsModuleRestartV1 restart)
    {
        if (!string.Equals(restart.Policy, "on-failure", StringComparison.Ordinal))
        {
            throw Failure(ReleaseContractFailureReason.UnsupportedRestartPolicy);
        }
        // Equal minimum and maximum backoff is allowed: 5 and 5 passes, while a minimum of 10 with
        // a maximum of 5 fails.
        if (restart.MinimumBackoffSeconds <= 0 ||
            restart.MaximumBackoffSeconds < restart.MinimumBackoffSeconds ||
            restart.MaximumRestarts <= 0 || restart.WindowSeconds <= 0)
        {
            throw Failure(ReleaseContractFailureReason.InvalidModule);
        }
    }

    private static void ValidateDependencies(
        IReadOnlyDictionary<string, WindowsModuleV1> modules)
    {
        // Kahn's topological sort: edges maps each module to the modules that depend on it, and
        // inDegree counts each module's unresolved dependencies.
        var edges = modules.Keys.ToDictionary(
            moduleId => moduleId,
            _ => new List<string>(),
            StringComparer.Ordinal);
        var inDegree = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var module in modules.Values)
        {
            inDegree.Add(module.Id, module.Dependencies.Count);
            foreach (var dependency in module.Dependencies)
            {
                // A dependency naming no module in the set fails here, before any cycle check.
                if (!edges.TryGetValue(dependency, out var dependents))
                {
                    throw Failure(ReleaseContractFailureReason.InvalidDependency);
                }
                dependents.Add(module.Id);
            }
        }

        // Modules with no dependencies seed the queue, and finishing one decrements each
        // dependent, enqueuing it at zero. The counts match the edges because ValidateModule
        // already rejected duplicate dependencies.
        var ready = new Queue<string>(inDegree.Where(item => item.Value == 0).Select(item => item.Key));
        var visited = 0;
        while (ready.TryDequeue(out var moduleId))
        {
            visited++;
            foreach (var dependent in edges[moduleId])
            {
                inDegree[dependent]--;
                if (inDegree[dependent] == 0)
                {
                    ready.Enqueue(dependent);
                }
            }
        }
        // Modules on or behind a cycle never reach zero. For example, if a depends on b and b on
        // a, both start at 1, the queue starts empty, and visited stays 0 against 2, so
        // DependencyCycle is thrown.
        if (visited != modules.Count)
        {
            throw Failure(ReleaseContractFailureReason.DependencyCycle);
        }
    }

    private static void ValidateSchemaVersion(int schemaVersion)
    {
        if (schemaVersion != ReleaseContractV1.SchemaVersion)
        {
            throw Failure(ReleaseContractFailureReason.UnsupportedSchemaVersion);
        }
    }

    /// <summary>
    /// Null means the list is absent and passes, while an empty list fails. All stops at the first
    /// value that misses the pattern or is already in the set.
    /// </summary>
    private static bool ContainsUniqueMatches(IReadOnlyList<string>? values, Regex pattern)
    {
        if (values is null)
        {
            return true;
        }
        var unique = new HashSet<string>(StringComparer.Ordinal);
        return values.Count > 0 &&
               values.All(value => Matches(pattern, value) && unique.Add(value));
    }

    private static bool IsIdentifier(string? value) => IsNonWhitespaceToken(value);
    private static bool IsReference(string? value) => IsNonWhitespaceToken(value);
    private static bool IsUuidV7(string? value) => Matches(UuidV7Pattern, value);
    private static bool IsSemVer(string? value) => Matches(SemVerPattern, value);

    /// <summary>
    /// The pattern checks only the shape, so the date and time are parsed again to reject
    /// impossible days such as 2023-02-30. Fractions and the offset are not parsed, and a leap
    /// second of 60 is rejected.
    /// </summary>
    internal static bool IsCanonicalDateTime(string? value)
    {
        if (value is null)
        {
            return false;
        }
        var match = Rfc3339Pattern.Match(value);
        // The date and time are rebuilt with an uppercase T because the pattern also accepts a
        // lowercase one, which the exact format string would refuse.
        return match.Success && match.Index == 0 && match.Length == value.Length &&
               DateTime.TryParseExact(
                   match.Groups["date"].Value + "T" + match.Groups["time"].Value,
                   "yyyy-MM-dd'T'HH:mm:ss",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out _);
    }

    /// <summary>
    /// Used for identifiers and references: null, empty, or any whitespace or control character
    /// fails.
    /// </summary>
    private static bool IsNonWhitespaceToken(string? value) =>
        !string.IsNullOrEmpty(value) && value.All(character =>
            !char.IsControl(character) && !char.IsWhiteSpace(character));

    private static bool Matches(Regex pattern, string? value)
    {
        if (value is null)
        {
            return false;
        }
        var match = pattern.Match(value);
        // The pattern's $ also matches before a trailing newline, so 1.2.3 followed by a newline
        // matches with length 5 of 6. Requiring the match to cover the whole string rejects it.
        return match.Success && match.Index == 0 && match.Length == value.Length;
    }

    /// <summary>
    /// Patterns are case-sensitive as written, matched without backtracking, and bounded by a
    /// one-second timeout.
    /// </summary>
    private static Regex ContractPattern(string pattern) =>
        new(
            pattern,
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
            TimeSpan.FromSeconds(1));

    /// <summary>
    /// Only digits and lowercase a to f count, so an uppercase hash fails. A SHA-256 must be
    /// exactly 64 such characters.
    /// </summary>
    private static bool IsLowerHex(string? value, int expectedLength) =>
        value is not null && value.Length == expectedLength &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static bool IsMediaType(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        var separator = value.IndexOf('/');
        // Exactly one slash with characters on both sides: application/json passes, while text/,
        // /json and a/b/c fail.
        return separator > 0 && separator == value.LastIndexOf('/') &&
               separator < value.Length - 1 &&
               value.All(character => character == '/' || IsMediaTypeToken(character));
    }

    private static bool IsMediaTypeToken(char value) =>
        IsAsciiLetterOrDigit(value) ||
        value is '!' or '#' or '$' or '&' or '+' or '-' or '.' or '^' or '_';

    internal static bool IsAbsoluteArtifactUri(string? value)
    {
        // Character-level checks run before Uri parsing, which is lenient about characters,
        // escapes and brackets. A second # is also refused.
        if (string.IsNullOrEmpty(value) ||
            !HasValidUriScheme(value) ||
            !ContainsOnlyRfc3986Characters(value) ||
            !HasValidPercentEscapes(value) ||
            !HasValidBracketPlacement(value) ||
            value.Count(character => character == '#') > 1)
        {
            return false;
        }

        // Uri reads a one-letter scheme followed by a colon as a Windows drive path, so that
        // scheme is widened to two letters only for parsing. IsWellFormedOriginalString then
        // rejects strings Uri would need to escape.
        return Uri.TryCreate(
            value.IndexOf(':') == 1 ? "xx" + value[1..] : value,
            UriKind.Absolute,
            out var uri) && uri.IsWellFormedOriginalString();
    }

    private static bool IsLoopbackHttpUri(string? value)
    {
        if (value is null || !value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            !IsAbsoluteArtifactUri(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal) ||
            !uri.IsLoopback)
        {
            return false;
        }
        // User info and a fragment are not allowed in the probe URL.
        return uri.Port is > 0 and <= 65535 && string.IsNullOrEmpty(uri.UserInfo) &&
               string.IsNullOrEmpty(uri.Fragment);
    }

    private static bool HasValidUriScheme(string value)
    {
        var separator = value.IndexOf(':');
        // A scheme starts with a letter and continues with letters, digits, plus, hyphen or dot up
        // to the first colon. No colon, or a colon at index 0, fails.
        if (separator <= 0 || !IsAsciiLetter(value[0]))
        {
            return false;
        }
        for (var index = 1; index < separator; index++)
        {
            if (!IsAsciiLetterOrDigit(value[index]) &&
                value[index] is not ('+' or '-' or '.'))
            {
                return false;
            }
        }
        return true;
    }

    private static bool ContainsOnlyRfc3986Characters(string value) =>
        value.All(character =>
            IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_' or '~' or ':' or '/' or '?' or '#' or '[' or ']' or '@' ||
            character is '!' or '$' or '&' or '\'' or '(' or ')' or '*' or '+' or ',' or ';' or '=' ||
            character == '%');

    private static bool HasValidPercentEscapes(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] != '%')
            {
                continue;
            }
            // Every percent sign needs two hex digits after it: %2F passes, while %2 at the end or
            // %zz fails. The index then skips both digits.
            if (index + 2 >= value.Length || !IsAsciiHex(value[index + 1]) ||
                !IsAsciiHex(value[index + 2]))
            {
                return false;
            }
            index += 2;
        }
        return true;
    }

    private static bool HasValidBracketPlacement(string value)
    {
        // Without // after the scheme colon there is no authority, and brackets are refused
        // anywhere.
        var authorityStart = value.IndexOf(':') + 1;
        if (authorityStart + 1 >= value.Length || value[authorityStart] != '/' ||
            value[authorityStart + 1] != '/')
        {
            return !value.Contains('[') && !value.Contains(']');
        }
        authorityStart += 2;
        var authorityEnd = value.AsSpan(authorityStart).IndexOfAny('/', '?', '#');
        var end = authorityEnd < 0 ? value.Length : authorityStart + authorityEnd;
        if (value.AsSpan(end).Contains('[') || value.AsSpan(end).Contains(']'))
        {
            return false;
        }
        var authority = value.AsSpan(authorityStart, end - authorityStart);
        var start = authority.IndexOf('[');
        var finish = authority.IndexOf(']');
        // The authority holds either no brackets, or one [ followed later by one ] with no second
        // of either.
        return (start < 0 && finish < 0) ||
               (start >= 0 && finish > start &&
                authority[(start + 1)..].IndexOf('[') < 0 &&
                authority[(finish + 1)..].IndexOf(']') < 0);
    }

    private static bool IsRelativeReleasePath(string? value)
    {
        // Absolute forms are refused: a leading slash, any backslash, and any colon, which also
        // excludes drive letters.
        if (string.IsNullOrEmpty(value) || value[0] == '/' || value.Contains('\\') ||
            value.Contains(':'))
        {
            return false;
        }
        var segments = value.Split('/');
        // Each slash-separated segment must be 1 to 255 characters, so a//b or a trailing slash
        // fails. The segments . and .., and any segment ending in a dot or a space, also fail.
        return segments.All(segment =>
            segment.Length is > 0 and <= 255 && segment is not ("." or "..") &&
            !segment.EndsWith(".", StringComparison.Ordinal) &&
            !segment.EndsWith(" ", StringComparison.Ordinal) &&
            !ContainsInvalidPathCharacter(segment) &&
            !IsWindowsDeviceName(segment));
    }

    private static bool ContainsInvalidPathCharacter(string segment)
    {
        for (var index = 0; index < segment.Length; index++)
        {
            var character = segment[index];
            // A high surrogate must be followed by a low one, and the pair is skipped. A lone
            // surrogate of either kind counts as invalid.
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= segment.Length || !char.IsLowSurrogate(segment[index + 1]))
                {
                    return true;
                }
                index++;
                continue;
            }
            if (char.IsLowSurrogate(character) || char.IsControl(character) ||
                character is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsWindowsDeviceName(string segment)
    {
        var extension = segment.IndexOf('.');
        // Only the part before the first dot is compared, case-insensitively, so nul.txt and
        // Con.log.gz both count as device names.
        var stem = (extension < 0 ? segment : segment[..extension]).ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CLOCK$" or "CONIN$" or "CONOUT$")
        {
            return true;
        }
        // Matches four-character stems of COM or LPT plus a port digit: COM1 and lpt9 match, while
        // COM0 and COM10 do not.
        return stem.Length == 4 && IsWindowsDevicePortNumber(stem[3]) &&
               (stem.StartsWith("COM", StringComparison.Ordinal) ||
                stem.StartsWith("LPT", StringComparison.Ordinal));
    }

    /// <summary>
    /// Superscript one, two and three also count as port digits.
    /// </summary>
    private static bool IsWindowsDevicePortNumber(char value) =>
        value is >= '1' and <= '9' or '¹' or '²' or '³';

    private static bool IsAsciiLetterOrDigit(char value) =>
        value is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z';

    private static bool IsAsciiLetter(char value) =>
        value is >= 'A' and <= 'Z' or >= 'a' and <= 'z';

    private static bool IsAsciiHex(char value) =>
        IsAsciiLetterOrDigit(value) && value is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f';

    private static ReleaseContractException Failure(ReleaseContractFailureReason reason) => new(reason);
}
