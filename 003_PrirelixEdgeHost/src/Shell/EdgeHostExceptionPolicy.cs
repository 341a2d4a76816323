/*
 * Maps exceptions to exit codes, a fatal-or-not test and fixed error-code strings; an
 * already-running exit reports the same code as success.
 */
namespace Prirelix.Edge.Host.Shell;

internal static class EdgeHostExceptionPolicy
{
    internal const int SuccessExitCode = 0;
    internal const int AlreadyRunningExitCode = 0;
    internal const int UnhandledExceptionExitCode = 1;

    internal static bool IsFatal(Exception exception) => exception is
        OutOfMemoryException or StackOverflowException or AccessViolationException;

    /// <summary>
    /// Arms are tried in order, so subclasses take their base's code: FileNotFoundException yields
    /// EDGE_HOST_IO_FAILURE and ArgumentNullException yields EDGE_HOST_INVALID_ARGUMENT.
    /// </summary>
    internal static string Classify(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "EDGE_HOST_ACCESS_DENIED",
        System.IO.IOException => "EDGE_HOST_IO_FAILURE",
        InvalidOperationException => "EDGE_HOST_INVALID_OPERATION",
        ArgumentException => "EDGE_HOST_INVALID_ARGUMENT",
        NotSupportedException => "EDGE_HOST_NOT_SUPPORTED",
        _ => "EDGE_HOST_UNEXPECTED_FAILURE"
    };
}
