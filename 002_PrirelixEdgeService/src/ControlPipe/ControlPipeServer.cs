/*
 * Hosts the control pipe as a background service. StartAsync creates the first pipe instance
 * synchronously, so a DACL or identity failure fails host startup. It then starts an accept loop
 * that waits for a client on one instance, hands that instance to a per-connection task and
 * creates the next instance. Unrecoverable failures are logged as terminal and stop the whole
 * application. StopAsync cancels the shared token and waits for the loop, which in turn waits for
 * every open connection.
 */
using System.Security.Principal;
using System.IO.Pipes;
using Microsoft.Extensions.Hosting;
using Prirelix.Edge.Contracts.Diagnostics;

namespace Prirelix.Edge.Service.ControlPipe;

internal sealed class ControlPipeServer : IHostedService, IDisposable
{
    private static readonly TimeSpan InstancesBusyRetryDelay = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Passed as the maximum number of server instances, so at most 16 instances exist at once;
    /// creating one more raises the busy error that AcceptLoopAsync retries.
    /// </summary>
    private const int MaxConcurrentConnections = 16;

    private readonly ControlPipeConnectionHandler connectionHandler;
    private readonly string pipeName;
    private readonly IControlPipeEventSink eventSink;
    private readonly IHostApplicationLifetime applicationLifetime;
    private readonly Func<string, NamedPipeServerStream> listenerFactory;
    /// <summary>
    /// Seams for creating and waiting on listeners; the public and name-only constructors supply
    /// the Windows implementations below.
    /// </summary>
    private readonly Func<NamedPipeServerStream, CancellationToken, Task> waitForConnection;
    /// <summary>
    /// One token serves the accept loop and every connection it starts; both StopAsync and Dispose
    /// cancel it.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();

    /// <summary>
    /// Null until StartAsync succeeds, which lets StopAsync return at once when the server never
    /// started.
    /// </summary>
    private Task? acceptLoop;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked so that Dispose runs only once.
    /// </summary>
    private int disposed;

    public ControlPipeServer(
        IControlRequestDispatcher dispatcher,
        StructuredLogger logger,
        IHostApplicationLifetime applicationLifetime)
        : this(
            dispatcher,
            "Prirelix.Edge.Control.v1",
            new StructuredControlPipeEventSink(logger),
            applicationLifetime,
            CreateWindowsListener,
            WaitForWindowsConnectionAsync)
    {
    }

    /// <summary>
    /// Uses the null sink and a no-op lifetime, so failures here are neither logged nor stop any
    /// host.
    /// </summary>
    internal ControlPipeServer(IControlRequestDispatcher dispatcher, string pipeName)
        : this(
            dispatcher,
            pipeName,
            NullControlPipeEventSink.Instance,
            NullHostApplicationLifetime.Instance,
            CreateWindowsListener,
            WaitForWindowsConnectionAsync)
    {
    }

    internal ControlPipeServer(
        IControlRequestDispatcher dispatcher,
        string pipeName,
        IControlPipeEventSink eventSink,
        IHostApplicationLifetime applicationLifetime,
        Func<string, NamedPipeServerStream> listenerFactory,
        Func<NamedPipeServerStream, CancellationToken, Task> waitForConnection)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        connectionHandler = new ControlPipeConnectionHandler(dispatcher);
        this.pipeName = pipeName;
        this.eventSink = eventSink ?? throw new ArgumentNullException(nameof(eventSink));
        this.applicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
        this.listenerFactory = listenerFactory ?? throw new ArgumentNullException(nameof(listenerFactory));
        this.waitForConnection = waitForConnection ?? throw new ArgumentNullException(nameof(waitForConnection));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        NamedPipeServerStream initialListener;
        try
        {
            initialListener = CreateListener();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            var category = ClassifyCreationFailure(exception);
            ReportTerminalFailure(ControlPipeLifecycleAction.ListenerCreate, category);
            // The failure is logged and the application is asked to stop before the exception
            // leaves StartAsync.
            throw new ControlPipeUnavailableException(category);
        }

        // Not awaited: the loop runs in the background, and its task is kept only so StopAsync can
        // wait on it.
        acceptLoop = AcceptLoopAsync(initialListener, cancellation.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        cancellation.Cancel();
        if (acceptLoop is null)
        {
            return;
        }

        try
        {
            // The host's token limits only this wait; if it fires first, the cancellation is
            // swallowed and the loop may still be finishing.
            await acceptLoop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task AcceptLoopAsync(NamedPipeServerStream initialListener, CancellationToken stoppingToken)
    {
        var connections = new List<Task>();
        // While an instance is held in listener, the loop owns it and the finally block disposes
        // it; once it is handed to HandleConnectionAsync, the variable is set to null and the
        // connection task disposes it.
        NamedPipeServerStream? listener = initialListener;

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                if (listener is null)
                {
                    try
                    {
                        listener = CreateListener();
                    }
                    catch (IOException exception) when (IsPipeBusy(exception))
                    {
                        // Busy means every allowed instance already exists, so the loop waits 50
                        // ms and retries instead of giving up.
                        await DelayAsync(InstancesBusyRetryDelay, stoppingToken).ConfigureAwait(false);
                        continue;
                    }
                    catch (Exception exception) when (!IsFatal(exception))
                    {
                        ReportTerminalFailure(
                            ControlPipeLifecycleAction.ListenerCreate,
                            ClassifyCreationFailure(exception));
                        // Any other creation failure ends the loop; the finally block still waits
                        // for the open connections.
                        return;
                    }
                }

                var hasConnection = await TryWaitForConnectionAsync(listener, stoppingToken)
                    .ConfigureAwait(false);
                if (!hasConnection)
                {
                    // After a failed or cancelled wait the instance is dropped, and a fresh one is
                    // created on the next pass.
                    listener.Dispose();
                    listener = null;
                    continue;
                }

                // Pruning finished tasks first keeps the list close to the number of live
                // connections rather than every client ever served.
                connections.RemoveAll(static task => task.IsCompleted);
                connections.Add(HandleConnectionAsync(listener, stoppingToken));
                listener = null;
            }
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            // Anything that escapes the loop body is reported as a terminal listen failure and
            // stops the application.
            ReportTerminalFailure(ControlPipeLifecycleAction.ListenerListen, ClassifyCreationFailure(exception));
            return;
        }
        finally
        {
            listener?.Dispose();
            // Connections share stoppingToken, so after cancellation this waits until each handler
            // notices it and returns.
            await AwaitAllIgnoringFailuresAsync(connections).ConfigureAwait(false);
        }
    }

    private async Task<bool> TryWaitForConnectionAsync(
        NamedPipeServerStream listener,
        CancellationToken stoppingToken)
    {
        Task connection;
        try
        {
            connection = waitForConnection(listener, stoppingToken);
            // Reported as soon as the wait has started, before any client has connected.
            eventSink.Listening();
            await connection.ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Only a cancellation caused by shutdown is silent; an OperationCanceledException
            // while the token is not cancelled falls to the next catch as an accept failure.
            return false;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            eventSink.Failed(
                ControlPipeLifecycleAction.ListenerListen,
                ControlPipeFailureCategory.AcceptFailed,
                terminal: false);
            // This failure is non-terminal, and the 50 ms pause keeps a repeating accept error
            // from spinning the loop.
            await DelayAsync(InstancesBusyRetryDelay, stoppingToken).ConfigureAwait(false);
            return false;
        }
    }

    private async Task HandleConnectionAsync(
        NamedPipeServerStream connection,
        CancellationToken cancellationToken)
    {
        try
        {
            await connectionHandler.RunAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            try
            {
                eventSink.Failed(
                    ControlPipeLifecycleAction.ConnectionHandle,
                    ControlPipeFailureCategory.ConnectionFailed,
                    terminal: false);
            }
            catch (Exception logException) when (!IsFatal(logException))
            {
                // If even logging the failure throws, the application is stopped.
                applicationLifetime.StopApplication();
            }
        }
        finally
        {
            // The connection is always disposed here, because this task owns it.
            connection.Dispose();
        }
    }

    private static async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is swallowed so callers return to their own check on stoppingToken.
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static async Task AwaitAllIgnoringFailuresAsync(List<Task> connections)
    {
        try
        {
            // Faults of individual connection tasks are not rethrown, so the accept loop's finally
            // block does not throw for them.
            await Task.WhenAll(connections).ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;

    private NamedPipeServerStream CreateListener()
    {
        // A null from the factory becomes InvalidOperationException, which ClassifyCreationFailure
        // maps to ListenerUnavailable.
        var listener = listenerFactory(pipeName)
            ?? throw new InvalidOperationException("edge.control.pipe.listenerFactoryReturnedNull");
        try
        {
            eventSink.Created();
            return listener;
        }
        catch
        {
            // If logging the creation throws, the new instance is disposed before the error
            // propagates, so it is not left open.
            listener.Dispose();
            throw;
        }
    }

    private void ReportTerminalFailure(
        ControlPipeLifecycleAction action,
        ControlPipeFailureCategory category)
    {
        try
        {
            eventSink.Failed(action, category, terminal: true);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
        }
        finally
        {
            // Stopping the application sits in finally so that it happens even when the sink
            // throws.
            applicationLifetime.StopApplication();
        }
    }

    /// <summary>
    /// For example, UnauthorizedAccessException maps to SecurityBoundaryUnavailable,
    /// IdentityNotMappedException maps to SecurityIdentityUnavailable, and anything else maps to
    /// ListenerUnavailable.
    /// </summary>
    private static ControlPipeFailureCategory ClassifyCreationFailure(Exception exception) => exception switch
    {
        UnauthorizedAccessException => ControlPipeFailureCategory.SecurityBoundaryUnavailable,
        IdentityNotMappedException => ControlPipeFailureCategory.SecurityIdentityUnavailable,
        _ => ControlPipeFailureCategory.ListenerUnavailable,
    };

    /// <summary>
    /// Keeps the low 16 bits of HResult, where an HRESULT built from a Win32 error holds that code;
    /// for example, 0x800700E7 &amp; 0xFFFF is 0xE7, which is 231, so it counts as busy.
    /// </summary>
    private static bool IsPipeBusy(IOException exception) =>
        (exception.HResult & 0xFFFF) == 231;

    /// <summary>
    /// Each instance is bidirectional, byte-mode and asynchronous, so WaitForConnectionAsync can be
    /// cancelled, and is guarded by the DACL from ControlPipeSecurity.
    /// </summary>
    private static NamedPipeServerStream CreateWindowsListener(string pipeName) => NamedPipeServerStreamAcl.Create(
        pipeName,
        PipeDirection.InOut,
        MaxConcurrentConnections,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous,
        0,
        0,
        ControlPipeSecurity.CreateDacl());

    private static Task WaitForWindowsConnectionAsync(
        NamedPipeServerStream listener,
        CancellationToken cancellationToken) => listener.WaitForConnectionAsync(cancellationToken);

    /// <summary>
    /// Used only by the name-only constructor: its tokens never fire and StopApplication does
    /// nothing.
    /// </summary>
    private sealed class NullHostApplicationLifetime : IHostApplicationLifetime
    {
        internal static readonly NullHostApplicationLifetime Instance = new();

        private NullHostApplicationLifetime()
        {
        }

        public CancellationToken ApplicationStarted => CancellationToken.None;

        public CancellationToken ApplicationStopping => CancellationToken.None;

        public CancellationToken ApplicationStopped => CancellationToken.None;

        public void StopApplication()
        {
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Cancelling before disposing lets a loop that is still running see the stop request
        // rather than a disposed source.
        cancellation.Cancel();
        cancellation.Dispose();
    }
}

internal sealed class ControlPipeUnavailableException : Exception
{
    public ControlPipeUnavailableException(ControlPipeFailureCategory category)
        : base("edge.control.pipe.unavailable") => Category = category;

    /// <summary>
    /// Lets whoever catches the startup failure tell which category made the pipe unavailable.
    /// </summary>
    internal ControlPipeFailureCategory Category { get; }
}
