namespace GALREDOR.Infrastructure;

/// <summary>
/// What a coordinated group transition may do and which journal schemas record it; the schemas
/// are the ones ValidateSwitch and Validate(group) accept for that kind.
/// </summary>
internal sealed class ContentTransitionPolicy(ContentTransitionKind kind)
{
    /// <summary>Only a migration may move package roots to separate new locations.</summary>
    public bool Migration => kind == ContentTransitionKind.Migration;
    public bool Relocation => kind is ContentTransitionKind.Relocation or ContentTransitionKind.InstanceRelocation or ContentTransitionKind.ContentRelocation;
    public bool Selection => kind is ContentTransitionKind.Selection or ContentTransitionKind.InstanceSelection or ContentTransitionKind.ContentSelection;
    /// <summary>Shared content is always bound per target instance.</summary>
    public bool Instances => kind is ContentTransitionKind.InstanceRelocation or ContentTransitionKind.InstanceVersion or ContentTransitionKind.InstanceSelection || SharedContent;
    public bool SharedContent => kind is ContentTransitionKind.ContentVersion or ContentTransitionKind.ContentSelection or ContentTransitionKind.ContentRelocation;

    /// <summary>
    /// Group schema: 5 shared content, 3 an empty selection, 2 an empty group, 4 instances and 1 a
    /// plain mod group. An empty instance candidate is bound plainly, so it takes 3 or 2.
    /// </summary>
    public int CandidateSchema(int count) => SharedContent ? 5 : count == 0 ? (Selection ? 3 : 2) : Instances ? 4 : 1;

    /// <summary>
    /// Switch schema: 4 migration, 5 relocation, 6 selection, 7 instance relocation, 8 shared
    /// version, 9 shared selection, 10 shared relocation; other version changes are 2, or 3 when
    /// either side is empty.
    /// </summary>
    public int JournalSchema(int previousCount, int candidateCount) => kind switch
    {
        ContentTransitionKind.Migration => 4,
        ContentTransitionKind.Relocation => 5,
        ContentTransitionKind.Selection or ContentTransitionKind.InstanceSelection => 6,
        ContentTransitionKind.InstanceRelocation => 7,
        ContentTransitionKind.ContentVersion => 8,
        ContentTransitionKind.ContentSelection => 9,
        ContentTransitionKind.ContentRelocation => 10,
        _ => previousCount == 0 || candidateCount == 0 ? 3 : 2
    };
}
