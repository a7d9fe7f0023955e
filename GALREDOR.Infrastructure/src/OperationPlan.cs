/*
 * Enumerations for content operation phases, content transition kinds and DcsPathKind targets;
 * most phase and path names alias a few underlying values, so Downloading and Repair, for example,
 * are the same stored value.
 */
namespace GALREDOR.Infrastructure;

public enum ContentOperationPhase { Inspect, Checking = Inspect, Repair, Downloading = Repair, TransferringContent = Repair, Prepare, Preparing = Prepare, Apply, Installing = Apply, Applying = Apply, Removing = Apply, RemovingPayloads = Apply, Verify, Complete = Verify }
enum ContentTransitionKind { Version, Migration, Relocation, Selection, InstanceRelocation, InstanceVersion, InstanceSelection, ContentVersion, ContentSelection, ContentRelocation }
public enum DcsPathKind { Installation, Root = Installation, ExistingInstallation = Installation, PrivateFolder = Installation, VirtualStore = Installation, SavedGames, FutureInstallation = SavedGames, SavedGamesTrack = SavedGames }
