/*
 * Tracks a correlation id for each async flow as a chain of nested scopes held in an AsyncLocal,
 * so each logical call chain sees its own innermost id. BeginScope pushes a ScopeState onto the
 * chain and returns a disposable whose Dispose pops it through EndScope, while ResolveOrCreate
 * only reads the innermost id. New ids come from a pluggable generator, and each generated value
 * must pass StructuredLogValidation.IsSafeCorrelationId, with failures raised as
 * CorrelationUnavailable.
 */
#nullable enable

using System;
using System.Security.Cryptography;
using System.Threading;

namespace Prirelix.Edge.Contracts.Diagnostics;

public sealed class CorrelationContext
{
    private readonly Func<string> generateId;
    /// <summary>
    /// AsyncLocal values flow into child tasks, but writes made inside a child do not flow back, so
    /// a scope opened in awaited work does not leak into the caller.
    /// </summary>
    private readonly AsyncLocal<ScopeState?> current = new();

    public CorrelationContext() : this(CreateSecureId) { }

    internal CorrelationContext(Func<string> generateId)
    {
        this.generateId = generateId ??
            throw new StructuredLoggingException(StructuredLoggingFailureReason.CorrelationUnavailable);
    }

    public string? CurrentId => current.Value?.CorrelationId;

    public IDisposable BeginScope()
    {
        var parentId = current.Value?.CorrelationId;
        // A nested scope reuses its parent's id instead of generating one, so only the outermost
        // scope in a flow creates a new id.
        var correlationId = parentId ?? GenerateId();
        return BeginScopeCore(correlationId);
    }

    private IDisposable BeginScopeCore(string correlationId)
    {
        var previous = current.Value;
        var state = new ScopeState(correlationId, previous);
        current.Value = state;
        return new CorrelationScope(this, state);
    }

    /// <summary>
    /// With no active scope, each call generates a fresh id, so two records written outside any
    /// scope get different ids.
    /// </summary>
    internal string ResolveOrCreate()
    {
        return current.Value?.CorrelationId ?? GenerateId();
    }

    /// <summary>
    /// A non-fatal generator exception or an id that fails the safety check both surface as
    /// CorrelationUnavailable, and a StructuredLoggingException from inside is passed through
    /// unchanged.
    /// </summary>
    private string GenerateId()
    {
        try
        {
            var generated = generateId();
            if (!StructuredLogValidation.IsSafeCorrelationId(generated))
            {
                throw new StructuredLoggingException(
                    StructuredLoggingFailureReason.CorrelationUnavailable
                );
            }
            return generated;
        }
        catch (StructuredLoggingException)
        {
            throw;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw new StructuredLoggingException(
                StructuredLoggingFailureReason.CorrelationUnavailable
            );
        }
    }

    /// <summary>
    /// Ending the innermost scope restores its parent. If the scope sits deeper in the chain,
    /// meaning it was disposed out of order, InvalidCorrelationScope is thrown and the chain is
    /// left as it was. If the scope is not on the chain at all, for example on a second Dispose,
    /// nothing happens.
    /// </summary>
    private void EndScope(ScopeState state)
    {
        if (ReferenceEquals(current.Value, state))
        {
            current.Value = state.Parent;
            return;
        }
        var node = current.Value;
        while (node is not null)
        {
            if (ReferenceEquals(node, state))
            {
                throw new StructuredLoggingException(
                    StructuredLoggingFailureReason.InvalidCorrelationScope
                );
            }
            node = node.Parent;
        }
    }

    private static string CreateSecureId()
    {
        // Sixteen random bytes become thirty-two lowercase hex characters.
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;

    private sealed record ScopeState(
        string CorrelationId,
        ScopeState? Parent
    );

    private sealed class CorrelationScope : IDisposable
    {
        private CorrelationContext? owner;
        private ScopeState? state;

        public CorrelationScope(CorrelationContext owner, ScopeState state)
        {
            this.owner = owner;
            this.state = state;
        }

        public void Dispose()
        {
            owner!.EndScope(state!);
        }
    }
}
