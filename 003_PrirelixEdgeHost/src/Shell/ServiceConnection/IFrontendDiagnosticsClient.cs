using System.IO.Pipes;
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Host.Shell.ServiceConnection;

internal interface IFrontendDiagnosticsClient
{
    /// <summary>
    /// Takes the envelope as an already serialized string; returns nothing, so callers get no
    /// delivery result.
    /// </summary>
    void Submit(string envelope);
}
