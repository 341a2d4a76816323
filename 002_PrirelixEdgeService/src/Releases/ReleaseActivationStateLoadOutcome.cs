/*
 * Load result: the state is absent, loaded, or present but corrupt. NotFound is first, so it is
 * the default value.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal enum ReleaseActivationStateLoadOutcome
    {
        NotFound,
        Loaded,
        Corrupt,
    }
}
