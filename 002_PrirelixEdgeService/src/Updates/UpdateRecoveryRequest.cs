/*
 * Carries what recovery needs for one update: ids, both releases and supervisors, POS core module
 * and migration class.
 */
using Prirelix.Edge.Service.Supervision.Orchestration;

namespace Prirelix.Edge.Service.Updates;

internal sealed record UpdateRecoveryRequest(
    string OperationId,
    string CurrentReleaseId,
    string TargetReleaseId,
    ModuleSupervisor CurrentSupervisor,
    ModuleSupervisor TargetSupervisor,
    string PosCoreModuleId,
    UpdateMigrationClass MigrationClass);
