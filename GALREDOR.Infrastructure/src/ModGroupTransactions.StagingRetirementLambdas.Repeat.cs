// Decompiled copy of the lambdas of the retirement builder (ModGroupTransactions.StagingRetirementBuilder.cs); nothing uses it.
// Moved out of ContentIdentityRecoveryStatus.cs and kept out of the build (see GALREDOR.Infrastructure.csproj).
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions {
    private sealed partial class RetirementFilters {
        internal bool KeepsRetirement(ModRetirementJournal r) {
            VerifiedContentPlan plan = ValidateRetirement(r);
            // A retirement record stays only when a validated plan exists and matches both the
            // current floor revision and snapshot hash; a null plan from validation keeps nothing.
            return plan != null && plan.Revision == floor && plan.SnapshotHash == hash;
        }

        internal bool KeepsGroup(ModGroupJournal g) => keep.Contains(g.GroupId);

        /// <summary>
        /// Overlay leftovers are the inverse of kept groups: any overlay whose group is not kept
        /// qualifies.
        /// </summary>
        internal bool IsOverlayLeftover(ModOverlayJournal o) => !keep.Contains(o.GroupId);

        /// <summary>
        /// Compares file names only, so same-named files in different directories match alike.
        /// </summary>
        internal bool IsUnrecordedFile(string p)
            => !records.Contains(Path.GetFileName(p)) && !keptBaselines.Contains(Path.GetFileName(p));
    }
}
