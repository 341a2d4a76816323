/*
 * Carries one service connection change, with the runtime status and an optional overview, into
 * MainWindowViewModel.ApplyServiceConnection.
 */
using Prirelix.Edge.Contracts.Control;

namespace Prirelix.Edge.Host.Shell.ServiceConnection;

internal sealed record EdgeServiceConnectionChangedEventArgs(
    EdgeServiceConnectionState State,
    RuntimeStatusPayloadV1? RuntimeStatus,
    RuntimeOverviewPayloadV1? RuntimeOverview = null);
