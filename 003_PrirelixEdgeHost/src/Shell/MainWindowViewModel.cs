/*
 * Holds the shell window's state: which native status screen covers the web view, if any, and the
 * component list shown to the user. ApplyServiceConnection stores the connection state, status and
 * overview, rebuilds the component list and then picks the screen. SetWebViewReady and
 * SetWebViewUnavailable feed the web view's side into the same screen choice. ApplyStartupLogs
 * attaches log lines to components already in the list. Setters notify through ViewModelBase, so
 * bound views update.
 */
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Contracts.Runtime;
using Prirelix.Edge.Host.Shell.ServiceConnection;

namespace Prirelix.Edge.Host.Shell;

public sealed class MainWindowViewModel : ViewModelBase
{
    private string title;
    private NativeScreenPresentation? nativeScreen;
    private bool isWebViewVisible;
    /// <summary>
    /// SetWebViewReady sets this and nothing here clears it; a Healthy status hides the native
    /// screen only once this is true.
    /// </summary>
    private bool isWebViewReady;
    private bool isWebViewUnavailable;
    private EdgeServiceConnectionState serviceConnectionState;
    private RuntimeStatusPayloadV1? runtimeStatus;
    private RuntimeOverviewPayloadV1? runtimeOverview;
    private IReadOnlyList<RuntimeComponentPresentation> components;

    public MainWindowViewModel(BuildMetadata buildMetadata)
    {
        ArgumentNullException.ThrowIfNull(buildMetadata);
        title = FormatTitle(buildMetadata);
        nativeScreen = NativeScreenCatalog.Get(NativeScreenState.StartingPos);
        StatusHeading = HostUiCatalog.Get("Startup.StatusHeading");
        FullscreenHint = HostUiCatalog.Get("Startup.FullscreenHint");
        // The host entry comes first, and RefreshComponents reuses components[0] unchanged, so it
        // has to stay at index zero.
        components =
        [
            new RuntimeComponentPresentation(
                ModuleId: "edge-host",
                Name: HostUiCatalog.ComponentName("Prirelix.Edge.Host"),
                StateCode: "healthy",
                State: HostUiCatalog.StateName("healthy"),
                Version: buildMetadata.ComponentVersion,
                LogMessages: Array.Empty<string>()),
            new RuntimeComponentPresentation(
                ModuleId: "edge-service",
                Name: HostUiCatalog.ComponentName("Prirelix.Edge.Service"),
                StateCode: "connecting",
                State: HostUiCatalog.StateName("connecting"),
                Version: HostUiCatalog.Get("Value.Pending"),
                LogMessages: Array.Empty<string>())
        ];
    }
    public string Title
    {
        get => title;
        private set => SetField(ref title, value);
    }

    public NativeScreenPresentation? NativeScreen
    {
        get => nativeScreen;
        private set => SetField(ref nativeScreen, value);
    }

    /// <summary>
    /// This value is computed from NativeScreen and gets no notification of its own, so
    /// RefreshPresentation and ShowNativeScreen raise it by hand.
    /// </summary>
    public bool IsNativeScreenVisible => NativeScreen is not null;

    public string StatusHeading { get; }

    public string FullscreenHint { get; }

    public IReadOnlyList<RuntimeComponentPresentation> Components
    {
        get => components;
        private set => SetField(ref components, value);
    }

    public bool IsWebViewVisible
    {
        get => isWebViewVisible;
        private set => SetField(ref isWebViewVisible, value);
    }

    internal void SetWebViewReady()
    {
        isWebViewReady = true;
        RefreshPresentation();
    }

    internal void SetWebViewUnavailable()
    {
        isWebViewUnavailable = true;
        RefreshPresentation();
    }

    internal void ApplyServiceConnection(EdgeServiceConnectionChangedEventArgs change)
    {
        ArgumentNullException.ThrowIfNull(change);
        serviceConnectionState = change.State;
        runtimeStatus = change.RuntimeStatus;
        runtimeOverview = change.RuntimeOverview;
        RefreshComponents();
        RefreshPresentation();
    }

    internal void ApplyStartupLogs(IReadOnlyDictionary<string, IReadOnlyList<string>> messagesByModule)
    {
        ArgumentNullException.ThrowIfNull(messagesByModule);
        // Only components already in the list get logs, and logs for module ids not yet present
        // are not stored. A later RefreshComponents keeps only the logs found on the current
        // entries.
        Components = Components.Select(component =>
            messagesByModule.TryGetValue(component.ModuleId, out var messages)
                ? component with { LogMessages = messages }
                : component).ToArray();
    }

    private void RefreshComponents()
    {
        var serviceVersion = runtimeOverview?.Service.ComponentVersion ?? HostUiCatalog.Get("Value.Pending");
        // The new list is built before Components is assigned, because FindLogs reads the old list
        // through the components field, and assigning first would lose each entry's logs. The
        // service StateCode is the enum name, such as "Connected", which IsHealthy still matches
        // because it ignores case.
        List<RuntimeComponentPresentation> refreshed =
        [
            components[0],
            new RuntimeComponentPresentation(
                ModuleId: "edge-service",
                Name: HostUiCatalog.ComponentName("Prirelix.Edge.Service"),
                StateCode: serviceConnectionState.ToString(),
                State: HostUiCatalog.StateName(serviceConnectionState.ToString()),
                Version: serviceVersion,
                LogMessages: FindLogs("edge-service"))
        ];

        // With no overview, only the host and service entries remain, so module entries from an
        // earlier overview disappear.
        if (runtimeOverview is not null)
        {
            refreshed.AddRange(runtimeOverview.Modules.Select(module => new RuntimeComponentPresentation(
                ModuleId: module.ModuleId,
                Name: HostUiCatalog.ComponentName(module.Component),
                StateCode: module.State,
                State: HostUiCatalog.StateName(module.State),
                Version: module.ComponentVersion,
                LogMessages: FindLogs(module.ModuleId))));
        }

        Components = refreshed;
    }

    private IReadOnlyList<string> FindLogs(string moduleId) =>
        components.FirstOrDefault(component => component.ModuleId == moduleId)?.LogMessages ?? Array.Empty<string>();

    private void RefreshPresentation()
    {
        if (isWebViewUnavailable)
        {
            ShowNativeScreen(NativeScreenState.WebViewUnavailable);
            return;
        }

        // Connection is checked second. Connecting shows StartingPos, and any other state that is
        // not Connected shows PosRuntimeUnavailable.
        if (serviceConnectionState != EdgeServiceConnectionState.Connected)
        {
            ShowNativeScreen(serviceConnectionState == EdgeServiceConnectionState.Connecting
                ? NativeScreenState.StartingPos
                : NativeScreenState.PosRuntimeUnavailable);
            return;
        }

        // Once connected, the overall status decides. The match is case-sensitive, and a null
        // status or an unlisted string falls to PosRuntimeUnavailable. Example: "Healthy" before
        // the web view is ready still shows StartingPos, and only "Healthy" with isWebViewReady
        // gives null, which reveals the web view.
        NativeScreenState? screenState = runtimeStatus?.OverallStatus switch
        {
            "Healthy" => isWebViewReady ? null : NativeScreenState.StartingPos,
            "Starting" or "Unknown" => NativeScreenState.StartingPos,
            "Degraded" => NativeScreenState.PosRuntimeDegraded,
            "Failed" => NativeScreenState.PosRuntimeUnavailable,
            _ => NativeScreenState.PosRuntimeUnavailable
        };

        if (screenState is { } state)
        {
            ShowNativeScreen(state);
            return;
        }

        NativeScreen = null;
        IsWebViewVisible = true;
        RaisePropertyChanged(nameof(IsNativeScreenVisible));
    }

    private void ShowNativeScreen(NativeScreenState state)
    {
        // NativeScreenPresentation is a record, so asking for the same state again yields an equal
        // value and SetField raises no change.
        NativeScreen = NativeScreenCatalog.Get(state);
        IsWebViewVisible = false;
        RaisePropertyChanged(nameof(IsNativeScreenVisible));
    }

    internal static string FormatTitle(BuildMetadata buildMetadata)
    {
        ArgumentNullException.ThrowIfNull(buildMetadata);
        // Example: Product "Shell", Component "Host" and ComponentVersion "x" give "Shell — Host
        // x".
        return $"{buildMetadata.Product} — {buildMetadata.Component} {buildMetadata.ComponentVersion}";
    }
}
