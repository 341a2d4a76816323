/*
 * Builds validated StructuredLogRecord instances by combining identity fields, resolved once at
 * construction, with each event's fields, a UTC timestamp and the current correlation id.
 * FromAssembly reads build metadata from an assembly. ForComponent creates a sibling factory that
 * keeps the service, correlation context and clock but takes new component identity values. Create
 * resolves each event field through StructuredLogValidation, stamps the time and validates the
 * finished record, so each failure path shown ends in a StructuredLoggingException.
 */
#nullable enable

using System;
using System.Reflection;
using Prirelix.Edge.Contracts.Runtime;

namespace Prirelix.Edge.Contracts.Diagnostics;

public sealed class StructuredLogFactory
{
    private readonly string service;
    private readonly string? component;
    private readonly string? componentVersion;
    private readonly CorrelationContext correlationContext;
    private readonly TimeProvider timeProvider;

    /// <summary>
    /// Identity fields are resolved once here, so a factory's service, component and version stay
    /// fixed for its lifetime; when collaborators are omitted, it uses a new CorrelationContext and
    /// the system clock.
    /// </summary>
    internal StructuredLogFactory(
        BuildMetadata metadata,
        CorrelationContext? correlationContext = null,
        TimeProvider? timeProvider = null
    )
    {
        service = StructuredLogValidation.ResolveBuildIdentity(
            metadata,
            "service",
            value => value.Component
        );
        component = StructuredLogValidation.ResolveBuildIdentity(
            metadata,
            "component",
            value => value.Component
        );
        componentVersion = StructuredLogValidation.ResolveBuildIdentity(
            metadata,
            "component_version",
            value => value.ComponentVersion
        );
        // A context created here is not shared with any other factory, so its scopes are
        // independent of theirs.
        this.correlationContext = correlationContext ?? new CorrelationContext();
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The derived factory keeps the parent's resolved service string and shares the same
    /// CorrelationContext instance, so a scope begun through either factory affects records from
    /// both.
    /// </summary>
    private StructuredLogFactory(
        string service,
        StructuredLogValue component,
        StructuredLogValue componentVersion,
        CorrelationContext correlationContext,
        TimeProvider timeProvider
    )
    {
        this.service = service;
        this.component = StructuredLogValidation.ResolveComponentIdentity(
            "component",
            component
        );
        this.componentVersion = StructuredLogValidation.ResolveComponentIdentity(
            "component_version",
            componentVersion
        );
        this.correlationContext = correlationContext;
        this.timeProvider = timeProvider;
    }

    public static StructuredLogFactory FromAssembly(
        Assembly componentAssembly,
        CorrelationContext? correlationContext = null,
        TimeProvider? timeProvider = null
    )
    {
        try
        {
            return new StructuredLogFactory(
                BuildMetadataReader.Read(componentAssembly),
                correlationContext,
                timeProvider
            );
        }
        catch (StructuredLoggingException)
        {
            // Validation errors keep their own reason; any other non-fatal exception from reading
            // or resolving the metadata becomes InvalidMetadata.
            throw;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new StructuredLoggingException(
                StructuredLoggingFailureReason.InvalidMetadata
            );
        }
    }

    public StructuredLogRecord Create(StructuredLogEvent logEvent)
    {
        if (logEvent is null)
            throw new StructuredLoggingException(StructuredLoggingFailureReason.InvalidEvent);

        // Event fields are resolved before the clock is read, so an invalid event fails without
        // calling the time provider.
        var level = StructuredLogValidation.ResolveEventValue("level", logEvent.Level);
        var operation = StructuredLogValidation.ResolveEventValue("operation", logEvent.Operation);
        var action = StructuredLogValidation.ResolveEventValue("action", logEvent.Action);
        var result = StructuredLogValidation.ResolveEventValue("result", logEvent.Result);
        var errorCode = StructuredLogValidation.ResolveEventValue("error_code", logEvent.ErrorCode);
        var releaseId = StructuredLogValidation.ResolveEventValue("release_id", logEvent.ReleaseId);

        DateTimeOffset timestamp;
        try
        {
            // ToUniversalTime normalizes whatever offset the provider returns; a default timestamp
            // and any non-fatal clock exception are both reported as ClockUnavailable.
            timestamp = timeProvider.GetUtcNow().ToUniversalTime();
            if (timestamp == default)
                throw new StructuredLoggingException(StructuredLoggingFailureReason.ClockUnavailable);
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new StructuredLoggingException(StructuredLoggingFailureReason.ClockUnavailable);
        }

        // The correlation id is taken when the record is built: inside a scope it is the scope's
        // id, and outside any scope a new id is made for each record.
        var record = new StructuredLogRecord(
            timestamp,
            level!,
            service,
            component!,
            operation!,
            action!,
            result!,
            errorCode!,
            correlationContext.ResolveOrCreate(),
            releaseId!,
            componentVersion!
        );
        // The finished record is validated as a whole before it is returned.
        StructuredLogValidation.ValidateRecord(record);
        return record;
    }

    public StructuredLogFactory ForComponent(
        StructuredLogValue component,
        StructuredLogValue componentVersion
    ) => new(service, component, componentVersion, correlationContext, timeProvider);

    public IDisposable BeginCorrelationScope() =>
        correlationContext.BeginScope();

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
}
