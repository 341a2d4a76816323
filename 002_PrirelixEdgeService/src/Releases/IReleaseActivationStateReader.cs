/*
 * Loads the active or the previous release activation state. Each load returns a load result.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal interface IReleaseActivationStateReader
    {
        ReleaseActivationStateLoadResult LoadActive();

        ReleaseActivationStateLoadResult LoadPrevious();
    }
}
