/*
 * Keeps a persisted queue of user requests in queue.json under the user-work directory. Every
 * public operation runs through Serial, so file reads and writes happen strictly one after
 * another. Each operation rereads and fully validates the file before changing and rewriting it.
 * Completion is first-in-first-out, with narrow exceptions: owner discards, update completions,
 * bypassing disabled work, and a pause ahead of local work.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class UserWork
{
	public string Id { get; set; } = Wire.RandomId();
	public string Subject { get; set; } = "";
	public string Kind { get; set; } = "";
	public string Target { get; set; } = "";
	public string Extra { get; set; } = "";
	public bool Value { get; set; }
}

public sealed class UserWorkState
{
	public int Schema { get; set; } = 1;
	public List<UserWork> Pending { get; set; } = [];
}

public sealed class UserWorkQueue
{
	private readonly ProtectedLocalState state;
	private readonly object gate = new();
	private Task tail = Task.CompletedTask;
	public UserWorkQueue(string dataRoot) => state = new(Path.Combine(dataRoot, "user-work"));
	/// <summary>
	/// A missing file reads as an empty queue. A wrong schema, more than 10000 entries, null
	/// entries or duplicate ids throw, which makes every later operation fail until the file is
	/// corrected.
	/// </summary>
	private UserWorkState Read()
	{
		var value = state.Read<UserWorkState>("queue.json") ?? new();
		if (value.Schema != 1 || value.Pending is null || value.Pending.Count > 10000 ||
			value.Pending.Any(p => p is null) || value.Pending.Select(p => p.Id).Distinct().Count() != value.Pending.Count)
			throw new InvalidDataException("Invalid user queue");
		foreach (var item in value.Pending) Validate(item);
		return value;
	}
	private static readonly string[] kinds =
	[
		"Official", "Mod", "Pause", "Local", "RemoveLocal", "Import", "Clean", "Refresh", "Update"
	];
	private static readonly string[] imports =
	[
		"Mod|SavedGames", "Mod|DcsInstallation", "Mod|Mixed",
		"Livery|SavedGames", "Livery|DcsInstallation", "Livery|Mixed",
		"Mission|SavedGames"
	];
	/// <summary>
	/// The Id goes through AdministrationRules.Hash only for its checks; the result is discarded.
	/// Subject must be 1–128 chars, Target at most 32768 and Extra at most 1000. An Import needs a
	/// rooted Target and an Extra such as "Livery|Mixed" from the list.
	/// </summary>
	private static void Validate(UserWork item)
	{
		AdministrationRules.Hash(item.Id);
		if (string.IsNullOrEmpty(item.Subject) || item.Subject.Length > 128 ||
			item.Target is null || item.Target.Length > 32768 ||
			item.Extra is null || item.Extra.Length > 1000 || !kinds.Contains(item.Kind))
			throw new InvalidDataException("Invalid user request");
		if (item.Kind == "Pause" && item.Target is not "Installation" and not "SavedGames")
			throw new InvalidDataException("Invalid pause target");
		if (item.Kind == "Import")
		{
			if (!Path.IsPathRooted(item.Target) || !imports.Contains(item.Extra))
				throw new InvalidDataException("Invalid import request");
		}
	}
	/// <summary>
	/// Each job is chained after the previous tail under the lock. Because
	/// TaskContinuationOptions.None runs the continuation regardless of outcome, one failed job
	/// does not stop later ones; its exception appears only in its own returned task.
	/// </summary>
	Task<T> Serial<T>(Func<T> work)
	{
		Task<T> next;
		lock (gate) tail = next = tail.ContinueWith(_ => work(),
			CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
		return next;
	}
	public Task<UserWork[]> List() => Serial(() => Read().Pending.ToArray());
	public Task Add(UserWork item)
	{
		// The item is copied and validated before queuing. An invalid item therefore throws
		// directly from Add instead of through the task.
		var copy = Wire.Decode<UserWork>(Wire.Encode(item));
		Validate(copy);
		return Serial(() =>
		{
			var value = Read();
			// Re-adding an existing id adds nothing but still rewrites the file, so retries are
			// harmless. The 10000 limit applies only to new ids.
			if (!value.Pending.Any(p => p.Id == copy.Id))
			{
				if (value.Pending.Count >= 10000) throw new IOException("Queue full");
				value.Pending.Add(copy);
			}
			state.Write("queue.json", value);
			return true;
		});
	}
	public Task Complete(string id) => Acknowledge(id, false);
	/// <summary>
	/// An unknown id succeeds silently. A known id may sit anywhere in the queue but must be an
	/// Update owned by the given subject.
	/// </summary>
	public Task CompleteUpdate(string id, string subject) => Serial(() =>
	{
		var value = Read();
		var current = value.Pending.SingleOrDefault(p => p.Id == id);
		if (current is null) return true;
		if (current.Kind != "Update" || current.Subject != subject)
			throw new UnauthorizedAccessException("Not this account's update request");
		value.Pending.Remove(current);
		state.Write("queue.json", value);
		return true;
	});
	/// <summary>
	/// The settings are copied before the job is queued. The target must belong to the subject and
	/// be allowed. Every earlier item must also be the subject's, and either disallowed or, when
	/// the target is a Pause, an Import/Local/RemoveLocal. So [Import(A), Pause(A)] lets the Pause
	/// go, while [Official(A, allowed), Mod(A)] throws.
	/// </summary>
	public Task CompleteEnabled(string id, string subject, ModuleConfiguration settings)
	{
		var configuration = Wire.Decode<ModuleConfiguration>(Wire.Encode(settings));
		return Serial(() =>
		{
			var value = Read();
			var index = value.Pending.FindIndex(p => p.Id == id);
			if (index < 0) return true;
			if (value.Pending[index].Subject != subject || !configuration.AllowsWork(value.Pending[index].Kind)
				|| value.Pending.Take(index).Any(p => p.Subject != subject || configuration.AllowsWork(p.Kind) &&
					(value.Pending[index].Kind != "Pause" || p.Kind is not ("Import" or "Local" or "RemoveLocal"))))
				throw new InvalidOperationException("Only disabled same-account work may be bypassed");
			value.Pending.RemoveAt(index);
			state.Write("queue.json", value);
			return true;
		});
	}
	public Task CompletePauseAheadOfLocal(string id) => Acknowledge(id, true);
	/// <summary>
	/// An empty queue succeeds for any id. Otherwise only the head may be removed, unless
	/// pauseAhead is set and the item is a Pause whose predecessors are all same-subject Import,
	/// Local or RemoveLocal work. An unknown id throws.
	/// </summary>
	Task Acknowledge(string id, bool pauseAhead) => Serial(() =>
	{
		var value = Read();
		if (value.Pending.Count == 0) return true;
		var index = value.Pending.FindIndex(p => p.Id == id);
		if (index < 0 || (index != 0 && (!pauseAhead || value.Pending[index].Kind != "Pause" ||
			value.Pending.Take(index).Any(p => p.Subject != value.Pending[index].Subject || p.Kind is not (
				"Import" or "Local" or "RemoveLocal")))))
			throw new InvalidOperationException("FIFO completion required");
		value.Pending.RemoveAt(index);
		state.Write("queue.json", value);
		return true;
	});
	/// <summary>
	/// Returns false when the id is absent and throws when another subject owns it.
	/// </summary>
	public Task<bool> Discard(string id, string subject) => Serial(() =>
	{
		var value = Read();
		var current = value.Pending.SingleOrDefault(p => p.Id == id);
		if (current is null) return false;
		if (current.Subject != subject) throw new UnauthorizedAccessException(
			"Queued request belongs to another user");
		value.Pending.Remove(current);
		state.Write("queue.json", value);
		return true;
	});
}
