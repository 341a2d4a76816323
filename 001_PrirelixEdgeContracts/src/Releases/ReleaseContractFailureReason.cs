namespace Prirelix.Edge.Contracts.Releases;

/// <summary>Stable, closed release validation failure kinds in validation precedence order.</summary>
public enum ReleaseContractFailureReason
{
    /// <summary>Input is not valid UTF-8 JSON without a byte-order mark or duplicate property.</summary>
    MalformedJson = 0,

    /// <summary>The required schema_version is missing or a major version other than 1.</summary>
    UnsupportedSchemaVersion = 1,

    /// <summary>The manifest text contract is malformed.</summary>
    InvalidManifest = 2,

    /// <summary>The artifact text or size contract is malformed.</summary>
    InvalidArtifact = 3,

    /// <summary>A compatibility range is malformed or inconsistent with lifecycle status.</summary>
    InvalidCompatibility = 4,

    /// <summary>The migration plan is malformed or its prepare state is inconsistent.</summary>
    InvalidMigrationPolicy = 5,

    /// <summary>The module collection has an invalid count, text, or duplicate identity.</summary>
    InvalidModuleSet = 6,

    /// <summary>A module entry is malformed.</summary>
    InvalidModule = 7,

    /// <summary>A referenced artifact is missing.</summary>
    MissingArtifact = 8,

    /// <summary>A module dependency is duplicate or refers to an unknown same-scope module.</summary>
    InvalidDependency = 9,

    /// <summary>The same-scope dependency graph contains one or more cycles.</summary>
    DependencyCycle = 10,

    /// <summary>A release target or module launch path is not a safe bundle-relative POSIX path.</summary>
    InvalidPath = 11,

    /// <summary>A strict v1-only health discriminator is not recognized by this contract.</summary>
    UnsupportedHealthPolicy = 12,

    /// <summary>A strict v1-only shutdown discriminator is not recognized by this contract.</summary>
    UnsupportedShutdownPolicy = 13,

    /// <summary>A strict v1-only restart discriminator is not recognized by this contract.</summary>
    UnsupportedRestartPolicy = 14,
}
