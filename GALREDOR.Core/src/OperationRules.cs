/*
 * Defines the allowed steps of an install operation; a stage may only move to the stages listed
 * for it.
 */
namespace GALREDOR.Core;

public enum OperationStage
{
    Planned,
    Downloading,
    Validated,
    WaitingForDcs,
    Prepared,
    Committing,
    /// <summary>
    /// Swapped and RollbackRequired share values with Committing and RecoveryRequired, so their
    /// transitions are identical.
    /// </summary>
    Swapped = Committing,
    Committed,
    RecoveryRequired,
    RollbackRequired = RecoveryRequired,
    RolledBack
}

public static class OperationRules
{
    /// <summary>
    /// Committed and RolledBack fall to the default and allow no further move, while Prepared may
    /// return to WaitingForDcs.
    /// </summary>
    public static bool CanTransition(OperationStage from, OperationStage to) => from switch
    {
        OperationStage.Planned => to == OperationStage.Downloading,
        OperationStage.Downloading => to == OperationStage.Validated,
        OperationStage.Validated => to is OperationStage.WaitingForDcs or OperationStage.Prepared,
        OperationStage.WaitingForDcs => to == OperationStage.Prepared,
        OperationStage.Prepared => to is OperationStage.Committing or OperationStage.WaitingForDcs,
        OperationStage.Committing => to is OperationStage.Committed or OperationStage.RecoveryRequired,
        OperationStage.RecoveryRequired => to == OperationStage.RolledBack,
        _ => false
    };
}
