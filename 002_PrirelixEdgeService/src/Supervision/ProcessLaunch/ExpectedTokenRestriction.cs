/*
 * Expected restriction state of a token. Any is first, so it is the default value.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum ExpectedTokenRestriction
    {
        Any,
        Unrestricted,
        Restricted,
    }
}
