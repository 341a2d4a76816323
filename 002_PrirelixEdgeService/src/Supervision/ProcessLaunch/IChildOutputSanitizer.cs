/*
 * Classifies one line of child process output and returns a sanitization result.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal interface IChildOutputSanitizer
    {
        ChildOutputSanitizationResult Classify(string line);
    }
}
