/*
 * Opens an artifact's content as a readable stream from its URI string.
 */
namespace Prirelix.Edge.Service.Releases
{
    internal interface IArtifactContentSource
    {
        Task<Stream> OpenReadAsync(string uri, CancellationToken cancellationToken);
    }
}
