namespace GALREDOR.Infrastructure;

/// <summary>
/// Stages of a content operation.
/// </summary>
public enum ContentOperationPhase { Inspect, Repair, Prepare, Apply, Verify }
/// <summary>
/// Kinds of content transition, split by instance and content scope.
/// </summary>
enum ContentTransitionKind { Version, Migration, Relocation, Selection, InstanceRelocation, InstanceVersion, InstanceSelection, ContentVersion, ContentSelection, ContentRelocation }
public enum DcsPathKind { Installation, SavedGames }
