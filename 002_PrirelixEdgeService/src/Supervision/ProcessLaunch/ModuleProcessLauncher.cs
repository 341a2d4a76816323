/*
 * Starts a registered module's process suspended, after a fixed chain of checks. The module must
 * be in the registry, the security boundary must report ready, a security identity must resolve
 * and match the module, and an execution context must resolve. The module and context form a
 * launch plan that the process factory turns into a suspended process. A step that fails or throws
 * non-fatally ends in ModuleProcessLaunchException with a reason naming that step and no native
 * code.
 */
using Prirelix.Edge.Contracts.Releases;

namespace Prirelix.Edge.Service.Supervision.ProcessLaunch;

internal sealed class ModuleProcessLauncher
{
    private readonly ModuleRegistry registry;
    private readonly IServiceProcessSecurityBoundary securityBoundary;
    private readonly IModuleSecurityIdentityResolver identityResolver;
    private readonly ITrustedModuleExecutionContextResolver executionContextResolver;
    private readonly IRestrictedModuleProcessFactory processFactory;

    internal ModuleProcessLauncher(
        ModuleRegistry registry,
        IServiceProcessSecurityBoundary securityBoundary,
        IModuleSecurityIdentityResolver identityResolver,
        ITrustedModuleExecutionContextResolver executionContextResolver,
        IRestrictedModuleProcessFactory processFactory)
    {
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.securityBoundary = securityBoundary ?? throw new ArgumentNullException(nameof(securityBoundary));
        this.identityResolver = identityResolver ?? throw new ArgumentNullException(nameof(identityResolver));
        this.executionContextResolver = executionContextResolver
                                        ?? throw new ArgumentNullException(nameof(executionContextResolver));
        this.processFactory = processFactory ?? throw new ArgumentNullException(nameof(processFactory));
    }

    internal SuspendedModuleProcess LaunchSuspended(string moduleId)
    {
        ArgumentNullException.ThrowIfNull(moduleId);
        if (!registry.TryGet(moduleId, out var module))
        {
            throw Failure(ModuleProcessLaunchFailureReason.UnknownModule);
        }

        // A false result and a thrown exception both end as SecurityBoundaryUnavailable.
        if (!InvokeSafe(securityBoundary.IsReady, ModuleProcessLaunchFailureReason.SecurityBoundaryUnavailable))
        {
            throw Failure(ModuleProcessLaunchFailureReason.SecurityBoundaryUnavailable);
        }

        // TryResolve returning false becomes null, which ValidateIdentity then rejects.
        var identity = ResolveSafe(
            () => identityResolver.TryResolve(module, out var resolvedIdentity) ? resolvedIdentity : null,
            ModuleProcessLaunchFailureReason.SecurityIdentityUnavailable);
        ValidateIdentity(module.Id, identity);

        // A thrown exception and a false TryResolve both end as ExecutionContextUnavailable.
        var executionContext = ResolveSafe(
            () => executionContextResolver.TryResolve(module, out var resolvedContext)
                ? resolvedContext
                : null,
            ModuleProcessLaunchFailureReason.ExecutionContextUnavailable);
        if (executionContext is null)
        {
            throw Failure(ModuleProcessLaunchFailureReason.ExecutionContextUnavailable);
        }

        var plan = ModuleProcessLaunchPlan.Create(module, executionContext);
        try
        {
            // identity is non-null here because ValidateIdentity would have thrown; a null result
            // from the factory counts as ProcessCreationFailed.
            return processFactory.CreateSuspended(plan, identity!)
                   ?? throw Failure(ModuleProcessLaunchFailureReason.ProcessCreationFailed);
        }
        catch (ModuleProcessLaunchException)
        {
            // Launch exceptions, including the one raised just above for a null result, keep their
            // own reason instead of being rewritten by the general catch below.
            throw;
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw Failure(ModuleProcessLaunchFailureReason.ProcessCreationFailed);
        }
    }

    /// <summary>
    /// The identity must name exactly this module by ordinal comparison, and its account SID must
    /// differ from the service SID; otherwise InvalidSecurityIdentity is thrown.
    /// </summary>
    private static void ValidateIdentity(string moduleId, ModuleProcessSecurityIdentity? identity)
    {
        if (identity is null)
        {
            throw Failure(ModuleProcessLaunchFailureReason.SecurityIdentityUnavailable);
        }

        if (!string.Equals(moduleId, identity.ModuleId, StringComparison.Ordinal)
            || identity.AccountSid.Equals(identity.ServiceSid))
        {
            throw Failure(ModuleProcessLaunchFailureReason.InvalidSecurityIdentity);
        }
    }

    /// <summary>
    /// Exceptions from the operation map to failureReason; the returned bool is left for the caller
    /// to judge.
    /// </summary>
    private static bool InvokeSafe(Func<bool> operation, ModuleProcessLaunchFailureReason failureReason)
    {
        try
        {
            return operation();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw Failure(failureReason);
        }
    }

    private static T? ResolveSafe<T>(Func<T?> operation, ModuleProcessLaunchFailureReason failureReason)
        where T : class
    {
        try
        {
            return operation();
        }
        catch (Exception exception) when (!IsFatal(exception))
        {
            throw Failure(failureReason);
        }
    }

    private static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException;

    private static ModuleProcessLaunchException Failure(ModuleProcessLaunchFailureReason reason) => new(reason, null);
}
