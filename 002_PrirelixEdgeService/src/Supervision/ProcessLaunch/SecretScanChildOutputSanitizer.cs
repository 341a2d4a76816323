/*
 * Classifies one line of child process output. The line passes through unchanged unless it matches
 * a credential, payment, exception-trace or high-entropy pattern; on a match only a denial reason
 * is returned and the line is dropped. The checks run in a fixed order: PIN, token, secret,
 * payment, exception, entropy. The first match decides the reason, so a line holding both a bearer
 * token and a password is reported as a token.
 */
using System.Text.RegularExpressions;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

/// <summary>
/// High-precision deny-list for common assignment shapes.
/// </summary>
internal sealed class SecretScanChildOutputSanitizer: IChildOutputSanitizer
{
    /// <summary>
    /// Matches the word pin followed, within three non-digit characters, by three to eight digits,
    /// as in "PIN: 1234" or "pin=00112233".
    /// </summary>
    private static readonly Regex PinAssignment = new(
        @"\bpin\b\D{0,3}\d{3,8}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex JwtToken = new(
        @"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b",
        RegexOptions.Compiled);

    private static readonly Regex BearerHeader = new(
        @"\bbearer\s+\S{8,}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches the word token followed by ':' or '=' and at least four non-space characters, as in
    /// token=abcd.
    /// </summary>
    private static readonly Regex BareTokenAssignment = new(
        @"\btoken\b\s*[:=]\s*\S{4,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches prefixed names such as api_key, access-token or clientkey, followed by an assignment
    /// of at least four non-space characters.
    /// </summary>
    private static readonly Regex QualifiedCredentialAssignment = new(
        @"\b(session|pairing|license|node|api|access|refresh|auth|client)[_-]?(token|key)\b\s*[:=]\s*\S{4,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SecretAssignment = new(
        @"\b(password|passwd|pwd|secret|client[_-]?secret)\b\s*[:=]\s*\S+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches either four digit groups separated by spaces or dashes, or a plain run of 13 to 19
    /// digits. No checksum is tested, so any digit run of that length counts.
    /// </summary>
    private static readonly Regex PaymentCardNumber = new(
        @"\b\d{4}[ -]\d{4}[ -]\d{4}[ -]\d{1,7}\b|\b\d{13,19}\b",
        RegexOptions.Compiled);

    private static readonly Regex CardVerificationValue = new(
        @"\bcvv\b\D{0,3}\d{3,4}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Each alternative is anchored at the start of the line. It covers .NET exception type names,
    /// stack frames beginning with "at", "Unhandled exception", "panic:", traceback headers and
    /// goroutine headers.
    /// </summary>
    private static readonly Regex ExceptionSurface = new(
        @"^\s*(System|Microsoft|Prirelix)\.[A-Za-z0-9_.]*Exception\b|^\s*at\s+\S|^\s*Unhandled exception|^\s*panic:|^\s*Traceback \(most recent call last\):|^\s*goroutine\s+\d+\s+\[",
        RegexOptions.Compiled);

    /// <summary>
    /// Finds runs of 20 or more letters, digits and + / _ - characters. HasHighEntropyBlob then
    /// judges each run by counting its digits and letters.
    /// </summary>
    private static readonly Regex EntropyCandidate = new(
        @"[A-Za-z0-9+/_-]{20,}",
        RegexOptions.Compiled);

    public ChildOutputSanitizationResult Classify(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // An empty line is allowed at once, without running any pattern.
        if (line.Length == 0)
        {
            return ChildOutputSanitizationResult.Allow(line);
        }

        if (PinAssignment.IsMatch(line))
        {
            return ChildOutputSanitizationResult.Deny(
                ChildOutputDenialReason.PinPatternDetected);
        }

        if (JwtToken.IsMatch(line) ||
            BearerHeader.IsMatch(line) ||
            BareTokenAssignment.IsMatch(line) ||
            QualifiedCredentialAssignment.IsMatch(line))
        {
            return ChildOutputSanitizationResult.Deny(
                ChildOutputDenialReason.TokenPatternDetected);
        }

        if (SecretAssignment.IsMatch(line))
        {
            return ChildOutputSanitizationResult.Deny(
                ChildOutputDenialReason.SecretPatternDetected);
        }

        if (PaymentCardNumber.IsMatch(line) || CardVerificationValue.IsMatch(line))
        {
            return ChildOutputSanitizationResult.Deny(
                ChildOutputDenialReason.PaymentPatternDetected);
        }

        if (ExceptionSurface.IsMatch(line))
        {
            return ChildOutputSanitizationResult.Deny(
                ChildOutputDenialReason.ExceptionPatternDetected);
        }

        return HasHighEntropyBlob(line)
            ? ChildOutputSanitizationResult.Deny(
                ChildOutputDenialReason.SecretPatternDetected)
            : ChildOutputSanitizationResult.Allow(line);
    }

    /// <summary>
    /// A run is denied only if it holds at least six digits and at least six letters; + / _ - count
    /// as neither. A long word or a long number alone passes. For example, a1b2c3d4e5f6g7h8i9j0 has
    /// ten of each and is denied.
    /// </summary>
    private static bool HasHighEntropyBlob(string line)
    {
        foreach (Match candidate in EntropyCandidate.Matches(line))
        {
            var value = candidate.Value;
            var digits = 0;
            var letters = 0;
            foreach (var character in value)
            {
                if (char.IsDigit(character))
                {
                    digits++;
                }
                else if (char.IsLetter(character))
                {
                    letters++;
                }
            }

            if (digits >= 6 && letters >= 6)
            {
                return true;
            }
        }

        return false;
    }
}
