namespace Prirelix.Edge.Contracts.Releases;

/// <summary>Fixed constants and vocabulary exposed by the release contract.</summary>
public static class ReleaseContractV1
{
    /// <summary>The supported major schema version.</summary>
    public const int SchemaVersion = 1;

    /// <summary>The largest integer preserved exactly by browser and JavaScript JSON number parsing.</summary>
    public const long MaximumCanonicalInteger = 9007199254740991;

    /// <summary>A migration that requires no prepare step or upgrade command.</summary>
    public const string NoMigration = "none";

    /// <summary>A migration whose changes preserve prior-release data and rollback ability.</summary>
    public const string RollbackSafeMigration = "rollback-safe";

    /// <summary>A migration whose failed attempt requires restored data before rollback.</summary>
    public const string RestoreRequiredMigration = "restore-required";

    /// <summary>A migration that cannot be rolled back after its upgrade command starts.</summary>
    public const string ForwardOnlyMigration = "forward-only";
}
