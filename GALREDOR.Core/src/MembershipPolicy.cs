/*
 * Computes the next membership access state from the previous state and the outcome of a
 * membership check. Definite results replace the state outright. Only an unavailable check looks
 * at the previous state: it keeps terminal states and otherwise grants a seven-day grace period
 * measured from the last positive check.
 */
namespace GALREDOR.Core;

public enum MembershipCheck { Authorized, Unavailable, Revoked, Logout }
public enum AccessState { SignInRequired, Authorized, Grace, GraceExpired, Revoked, LoggedOut }

public sealed class MembershipState
{
    public AccessState Access { get; }
    public DateTimeOffset? LastPositiveCheck { get; }
    public bool CanUseOPS => Access is AccessState.Authorized or AccessState.Grace;

    public MembershipState(AccessState access, DateTimeOffset? lastPositiveCheck)
    {
        Access = access; LastPositiveCheck = lastPositiveCheck;
    }
}

public static class MembershipPolicy
{
    /* Revocation has always priority. Network failure may preserve only a positive grace period. */
    public static MembershipState Evaluate(
        MembershipState previous, MembershipCheck result, DateTimeOffset now)
    {
        if (previous is null) throw new ArgumentNullException(nameof(previous));
        if (result == MembershipCheck.Authorized)
            return new MembershipState(AccessState.Authorized, now);
        if (result == MembershipCheck.Logout)
            return new MembershipState(AccessState.LoggedOut, null);
        if (result == MembershipCheck.Revoked)
            return new MembershipState(AccessState.Revoked, null);
        if (result != MembershipCheck.Unavailable) throw new ArgumentOutOfRangeException(nameof(result));

        // A revoked, logged-out or expired state is not revived by a failed check; only a new
        // Authorized result leaves it.
        if (previous.Access is AccessState.Revoked or AccessState.LoggedOut or AccessState.GraceExpired)
            return previous;
        if (previous.LastPositiveCheck is not { } last)
            return new MembershipState(AccessState.SignInRequired, null);

        // If the last check lies in the future, the first test fails and the result is
        // GraceExpired. A check six days ago gives Grace, and exactly seven days gives
        // GraceExpired.
        bool inGrace = now - last >= TimeSpan.Zero && now - last < TimeSpan.FromDays(7);
        return new MembershipState(
            inGrace ? AccessState.Grace : AccessState.GraceExpired,
            previous.LastPositiveCheck);
    }
}
