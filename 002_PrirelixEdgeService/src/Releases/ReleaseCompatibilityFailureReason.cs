/*
 * Reasons a release is judged incompatible: invalid input, contract or profile; a platform
 * mismatch; unmet agent, service, schema or protocol versions; or a missing capability.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ReleaseCompatibilityFailureReason
    {
        InvalidInput,
        InvalidReleaseContract,
        InvalidRuntimeProfile,
        TargetPlatformMismatch,
        AgentVersionUnsatisfied,
        WindowsServiceVersionUnsatisfied,
        SchemaVersionUnsatisfied,
        ProtocolVersionUnsatisfied,
        RequiredCapabilityMissing,
    }
}
