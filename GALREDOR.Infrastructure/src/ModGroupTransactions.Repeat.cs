// Repeat of the ModGroupTransactions constructor, moved out of ModGroupTransactions.cs: every caller uses the
// constructor in ModGroupTransactions.ContentWithdrawalReviewAndConstructor.cs, so this primary-constructor header is kept out of the build
// (see GALREDOR.Infrastructure.csproj).
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions(string stateRoot, ProtectedLocalState state, IReadOnlyDictionary<string, PublicKey> keys,
    IGameGuard? game = null, Action<string>? checkpoint = null,
    string? stageRoot = null, ModCrossVolumeStaging? staging = null,
    StateStore? registry = null, Func<DcsInstallationHandle>? installationHandle = null)
{
    private readonly string stateRoot = stateRoot;
    private readonly ProtectedLocalState state = state;
    private readonly IReadOnlyDictionary<string, PublicKey> keys = keys;
    private readonly IGameGuard game = game ?? new NoGameGuard();
    private readonly Action<string>? checkpoint = checkpoint;
    private readonly VersionScope switchScope = new(stateRoot);
}
