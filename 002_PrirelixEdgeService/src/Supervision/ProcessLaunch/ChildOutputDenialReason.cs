/*
 * Reasons a line of child output is denied: it is unclassified, or it matches a secret, PIN,
 * token, payment or exception pattern.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum ChildOutputDenialReason
    {
        UnclassifiedChildOutput,
        SecretPatternDetected,
        PinPatternDetected,
        TokenPatternDetected,
        PaymentPatternDetected,
        ExceptionPatternDetected,
    }
}
