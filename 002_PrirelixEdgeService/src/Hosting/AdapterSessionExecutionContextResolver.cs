/*
 * Wraps another execution-context resolver and adds adapter pipe environment variables for two
 * module ids, built from one shared session. A resolve first asks the inner resolver and fails
 * when it fails. Otherwise the backend and printers modules get their base environment merged with
 * the extra variables. Every other module gets the base context unchanged. The session is created
 * lazily under a lock and then reused for both module kinds.
 */
using System;
using System.Collections.Generic;
using Prirelix.Edge.Contracts.Releases;
using Prirelix.Edge.Service.Supervision.ProcessLaunch;

namespace Prirelix.Edge.Service.Hosting;

/// <summary>
/// Decorates the shipped execution-context resolver with per-instance adapter
/// pipe environment variables for modules that use the adapter pipe. The
/// session instance is created lazily on the first resolve call that needs it
/// and reused for the lifetime of this resolver.
/// </summary>
internal sealed class AdapterSessionExecutionContextResolver : ITrustedModuleExecutionContextResolver
{
    private const string PosCoreModuleId = "Prirelix.Edge.Backend";
    private const string WindowsPrintersModuleId = "Prirelix.Edge.Adapter.Windows";
    private readonly ITrustedModuleExecutionContextResolver inner;
    private readonly MachineDataPaths paths;
    private readonly Func<AdapterPipeSession> sessionFactory;
    private readonly object gate = new();
    private AdapterPipeSession? session;

    internal AdapterSessionExecutionContextResolver(
        ITrustedModuleExecutionContextResolver inner,
        MachineDataPaths paths,
        Func<AdapterPipeSession>? sessionFactory = null)
    {
        this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.sessionFactory = sessionFactory ?? AdapterPipeSession.CreateForWindowsPrinters;
    }

    public bool TryResolve(WindowsModuleV1 module, out TrustedModuleExecutionContext? context)
    {
        ArgumentNullException.ThrowIfNull(module);

        // A rejection by the inner resolver, or a null base context, returns false before any
        // session is created.
        if (!inner.TryResolve(module, out TrustedModuleExecutionContext? baseContext)
            || baseContext is null)
        {
            context = null;
            return false;
        }

        // Both module ids draw on the same session instance, so both environments are built from
        // one pipe name and token.
        IReadOnlyDictionary<string, string>? additionalEnvironment = module.Id switch
        {
            PosCoreModuleId =>
                paths.CreatePosEdgeEnvironment(GetOrCreateSession()),
            WindowsPrintersModuleId =>
                paths.CreateWindowsPrintersEnvironment(GetOrCreateSession()),
            _ => null
        };

        context = additionalEnvironment is null
            ? baseContext
            : Overlay(baseContext, additionalEnvironment);
        return true;
    }

    private AdapterPipeSession GetOrCreateSession()
    {
        lock (gate)
        {
            // Assigning under the lock means the factory runs once even with concurrent resolves.
            // If the factory throws, session stays null and the next call tries again.
            return session ??= sessionFactory();
        }
    }

    private static TrustedModuleExecutionContext Overlay(
        TrustedModuleExecutionContext baseContext,
        IReadOnlyDictionary<string, string> additionalEnvironment)
    {
        // The base environment is copied with ordinal keys and the added pairs are written over
        // it. An added key equal to a base key replaces the base value, and all other base keys
        // are kept.
        Dictionary<string, string> merged = new(baseContext.Environment, StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> pair in additionalEnvironment)
        {
            merged[pair.Key] = pair.Value;
        }

        return new TrustedModuleExecutionContext(
            baseContext.ModuleId,
            baseContext.ExecutablePath,
            baseContext.WorkingDirectory,
            merged);
    }
}
