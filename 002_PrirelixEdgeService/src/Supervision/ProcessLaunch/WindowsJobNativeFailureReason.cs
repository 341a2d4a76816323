/*
 * Failure reasons for job operations: creation, configuration, assignment, verification,
 * termination, and thread resume.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum WindowsJobNativeFailureReason
    {
        JobCreationFailed,
        JobConfigurationFailed,
        JobAssignmentFailed,
        JobVerificationFailed,
        JobTerminationFailed,
        ThreadResumeFailed,
    }
}
