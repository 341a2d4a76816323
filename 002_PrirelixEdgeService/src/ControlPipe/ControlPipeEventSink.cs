/*
 * Two implementations of the control-pipe lifecycle sink: one turns listener and connection events
 * into structured log entries, and the other discards them. Listener creation and listening are
 * logged at INFO with the action name and a success outcome. Failures are logged at ERROR when
 * terminal and at WARN otherwise, together with a stable error code for the category. Both name
 * lookups throw ArgumentOutOfRangeException for enum values they do not list, and this happens
 * before anything is written.
 */
using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.ControlPipe;

internal sealed class StructuredControlPipeEventSink : IControlPipeEventSink
{
    private readonly StructuredLogger logger;

    public StructuredControlPipeEventSink(StructuredLogger logger)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Created() => WriteSuccess(ControlPipeLifecycleAction.ListenerCreate);

    public void Listening() => WriteSuccess(ControlPipeLifecycleAction.ListenerListen);

    /// <summary>
    /// The server passes terminal as true only when it is about to stop the application, which is
    /// why such failures get the higher level.
    /// </summary>
    public void Failed(
        ControlPipeLifecycleAction action,
        ControlPipeFailureCategory category,
        bool terminal) => logger.Write(new StructuredLogEvent(
        StructuredLogValue.SafeMetadata(terminal ? "ERROR" : "WARN"),
        StructuredLogValue.SafeMetadata("control.pipe.lifecycle"),
        StructuredLogValue.SafeMetadata(ActionName(action)),
        StructuredLogValue.SafeMetadata("failure"),
        StructuredLogValue.SafeMetadata(ErrorCode(category)),
        StructuredLogValue.SafeMetadata("")));

    private void WriteSuccess(ControlPipeLifecycleAction action) => logger.Write(new StructuredLogEvent(
        StructuredLogValue.SafeMetadata("INFO"),
        StructuredLogValue.SafeMetadata("control.pipe.lifecycle"),
        StructuredLogValue.SafeMetadata(ActionName(action)),
        StructuredLogValue.SafeMetadata("success")));

    /// <summary>
    /// The action name is the third field of every entry and is shared by success and failure
    /// entries.
    /// </summary>
    private static string ActionName(ControlPipeLifecycleAction action) => action switch
    {
        ControlPipeLifecycleAction.ListenerCreate => "listener.create",
        ControlPipeLifecycleAction.ListenerListen => "listener.listen",
        ControlPipeLifecycleAction.ConnectionHandle => "connection.handle",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    private static string ErrorCode(ControlPipeFailureCategory category) => category switch
    {
        ControlPipeFailureCategory.SecurityBoundaryUnavailable => "CONTROL_PIPE_SECURITY_BOUNDARY_UNAVAILABLE",
        ControlPipeFailureCategory.SecurityIdentityUnavailable => "CONTROL_PIPE_SECURITY_IDENTITY_UNAVAILABLE",
        ControlPipeFailureCategory.ListenerUnavailable => "CONTROL_PIPE_LISTENER_UNAVAILABLE",
        ControlPipeFailureCategory.AcceptFailed => "CONTROL_PIPE_ACCEPT_FAILED",
        ControlPipeFailureCategory.ConnectionFailed => "CONTROL_PIPE_CONNECTION_FAILED",
        _ => throw new ArgumentOutOfRangeException(nameof(category)),
    };
}

internal sealed class NullControlPipeEventSink : IControlPipeEventSink
{
    /// <summary>
    /// There is a single shared instance, and the private constructor forces its use; a sink with
    /// no state can serve every server that opts out of logging.
    /// </summary>
    internal static readonly NullControlPipeEventSink Instance = new();

    private NullControlPipeEventSink()
    {
    }

    public void Created()
    {
    }

    public void Listening()
    {
    }

    public void Failed(
        ControlPipeLifecycleAction action,
        ControlPipeFailureCategory category,
        bool terminal)
    {
    }
}
