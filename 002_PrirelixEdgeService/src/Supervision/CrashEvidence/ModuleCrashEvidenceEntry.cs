using Prirelix.Edge.Service.Supervision.Restart;

namespace Prirelix.Edge.Service.Supervision.CrashEvidence;

/// <summary>
/// One crash as written to the evidence log, with the restart decision reduced to Restart or
/// CrashStormExceeded.
/// </summary>
internal sealed record ModuleCrashEvidenceEntry(
    DateTimeOffset DetectedAt,
    string ModuleId,
    uint? ExitCode,
    ModuleCrashEvidenceDecision Decision,
    int AttemptNumber,
    double? BackoffSeconds,
    ModuleCrashEvidencePhase Phase = ModuleCrashEvidencePhase.Runtime)
{
	/// <summary>
	/// Any decision kind other than Restart is recorded as CrashStormExceeded, and backoff is kept
	/// only for restarts, so such an entry always has null BackoffSeconds.
	/// </summary>
	internal static ModuleCrashEvidenceEntry Capture(
		DateTimeOffset detectedAt,
		string moduleId,
		uint? exitCode,
		ModuleRestartDecision decision,
		ModuleCrashEvidencePhase phase = ModuleCrashEvidencePhase.Runtime) =>
		new(
			detectedAt,
			moduleId,
			exitCode,
			decision.Kind == ModuleRestartDecisionKind.Restart
				? ModuleCrashEvidenceDecision.Restart
				: ModuleCrashEvidenceDecision.CrashStormExceeded,
			decision.AttemptNumber,
			decision.Kind == ModuleRestartDecisionKind.Restart
				? decision.Backoff.TotalSeconds
				: null,
			phase);
}
