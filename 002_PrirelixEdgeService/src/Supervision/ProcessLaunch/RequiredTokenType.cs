/*
 * Required token type. Primary is its only member, so it is also the default value.
 */
namespace Prirelix.Edge.Service.Supervision.ProcessLaunch
{
    internal enum RequiredTokenType
    {
        Primary,
    }
}
