/*
 * Wraps workflows in nested scopes that share one operation id per async flow and sends Begin,
 * Complete, Cancel, Fail or Defer records to pluggable callbacks. Each failure is sorted into a
 * coarse kind and given a short list of the program's own stack frames. Begin pushes a Scope onto
 * an AsyncLocal stack. Run and RunAsync record the exception and rethrow it, and the scope's
 * Dispose then skips Complete and marks its parent failed. Write guards against reentry on the
 * same thread and swallows any exception from building or delivering a record.
 * FailureContext.Capture walks an exception chain into socket, web, cancellation and native error
 * facts, unless an exception in the chain already carries a context.
 */
using GALREDOR.Protocol;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.ComponentModel;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO;

namespace GALREDOR.Infrastructure;

public static class DiagnosticTrace {
	/// <summary>
	/// Receives each record that passes validation; when both Sink and LocalFailure are null, Write
	/// returns at once and builds nothing.
	/// </summary>
	public static Action<DiagnosticRecord>? Sink { get; set; }
	/// <summary>
	/// Gets the raw exception together with the workflow and operation id, before the record's
	/// failure kind is worked out; it is called only for writes that carry an error.
	/// </summary>
	public static Action<DiagnosticWorkflow, string, Exception>? LocalFailure { get; set; }
	/// <summary>
	/// Called only for error-free Complete writes; setting only this callback is not enough for
	/// Write to run, because the early return checks just Sink and LocalFailure.
	/// </summary>
	public static Action<DiagnosticWorkflow, string>? LocalCompletion { get; set; }
	/// <summary>
	/// Empty string when no scope is open in the current async flow.
	/// </summary>
	public static string CurrentOperationId => current.Value?.Id ?? "";
	public static Action? FlushLocalFailure { get; set; }
	/// <summary>
	/// Innermost open scope for this async flow; each scope restores its parent here when disposed.
	/// </summary>
	private static readonly AsyncLocal<Scope?> current = new();
	[ThreadStatic]
	private static bool recording;
	public sealed class Scope : IDisposable {
		/// <summary>
		/// Shared by a root scope and every scope nested under it, so all records of one top-level
		/// operation carry the same id.
		/// </summary>
		internal readonly string Id;
		private readonly PerformanceTrace.Measurement timing;
		private readonly Scope? parent;
		private readonly DiagnosticWorkflow workflow;
		private readonly DiagnosticLevel level;
		/// <summary>
		/// Set by Write when an error is recorded while this scope is current, or by a failed child
		/// on dispose; it suppresses the Complete record.
		/// </summary>
		internal bool Failed;
		private bool disposed;
		internal Scope(DiagnosticWorkflow workflow, DiagnosticLevel level) {
			timing = PerformanceTrace.Measure(workflow);
			this.workflow = workflow;
			this.level = level;
			parent = current.Value;
			// Example: a root scope draws a fresh 32-hex-digit id in "N" format, and a child begun
			// inside it reuses that id.
			Id = parent?.Id ?? Guid.NewGuid().ToString("N");
			// The scope becomes current before Begin is written, so the Begin record gets this
			// scope's id.
			current.Value = this;
			Write(workflow, DiagnosticAction.Begin, null, level);
		}
		public void Dispose() {
			// A second Dispose does nothing, so the parent is not restored twice.
			if (disposed) return;
			disposed = true;
			try {
				// A failed scope writes no Complete and only passes the flag up one level; because
				// each level does the same on its own dispose, the flag climbs to the root.
				if (!Failed) {
					Write(workflow, DiagnosticAction.Complete, null, level);
				} else if (parent is not null) parent.Failed = true;
			} finally {
				// Runs in finally so timing stops and the AsyncLocal slot goes back to the parent
				// even if the Complete write throws.
				timing.Dispose();
				current.Value = parent;
			}
		}
	}
	public static Scope Begin(DiagnosticWorkflow workflow, DiagnosticLevel level = DiagnosticLevel.Normal)
		=> new(workflow, level);
	//异步操作在完成或离开前记录结果。
	public static async Task RunAsync(DiagnosticWorkflow workflow, Func<Task> action,
		DiagnosticLevel level = DiagnosticLevel.Normal) {
		// The scope is disposed after the catch has written Fail or Cancel, so the failure is
		// logged under this scope's id and Dispose finds Failed set and skips Complete.
		using var scope = Begin(workflow, level);
		try { await action().ConfigureAwait(false); }
		catch (Exception exception) when (exception is not OutOfMemoryException) {
			Write(workflow, exception is OperationCanceledException
				? DiagnosticAction.Cancel : DiagnosticAction.Fail, exception);
			throw;
		}
	}
	public static async Task<T> RunAsync<T>(DiagnosticWorkflow workflow, Func<Task<T>> action,
		DiagnosticLevel level = DiagnosticLevel.Normal) {
		using var scope = Begin(workflow, level);
		try { return await action().ConfigureAwait(false); }
		catch (Exception exception) when (exception is not OutOfMemoryException) {
			Write(workflow, exception is OperationCanceledException
				? DiagnosticAction.Cancel : DiagnosticAction.Fail, exception);
			throw;
		}
	}
	public static T Run<T>(DiagnosticWorkflow workflow, Func<T> action,
		DiagnosticLevel level = DiagnosticLevel.Normal) {
		using var scope = Begin(workflow, level);
		try { return action(); } catch (Exception exception) when (exception is not OutOfMemoryException) {
			Write(workflow, exception is OperationCanceledException
				? DiagnosticAction.Cancel : DiagnosticAction.Fail, exception);
			throw;
		}
	}
	public static void Run(DiagnosticWorkflow workflow, Action action,
		DiagnosticLevel level = DiagnosticLevel.Normal) => Run(workflow, () => {
			action(); return true;
		}, level);
	public static void Write(DiagnosticWorkflow workflow, DiagnosticAction action,
		Exception? error = null, DiagnosticLevel level = DiagnosticLevel.Normal) {
		// Returns early on reentry on this thread, or when neither Sink nor LocalFailure is set.
		if (recording || (Sink is null && LocalFailure is null)) return;
		try {
			recording = true;
			var scope = current.Value;
			// An exception marked IDiagnosticDeferred turns whatever action the caller passed into
			// Defer.
			if (error is IDiagnosticDeferred) action = DiagnosticAction.Defer;
			// Cancellation and deferral also mark the scope failed, so those scopes skip Complete
			// too.
			if (error is not null && scope is not null) scope.Failed = true;
			// Without a scope, a one-off id is generated. With an error, cancellation and deferral
			// drop to Minimal and every other error is raised to Maximum; without an error the
			// caller's level is kept.
			var record = new DiagnosticRecord {
				OperationId = scope?.Id ?? Guid.NewGuid().ToString("N"),
				Workflow = workflow, Action = action,
				Level = error is null ? level :
					(error is OperationCanceledException or IDiagnosticDeferred ? DiagnosticLevel.Minimal : DiagnosticLevel.Maximum)
			};
			if (error is not null) {
				LocalFailure?.Invoke(workflow, record.OperationId, error);
				record.Remote = RemoteDiagnostics.Find(error);
				// The evidence goes through a Wire encode and decode round trip before it is
				// stored on the record.
				record.LocalEvidence = error is ILocalDiagnosticFailure local
					? Wire.Decode<LocalFailureEvidence>(Wire.Encode(local.Evidence)) : null;
				// The first match wins, so order matters. For example,
				// AuthorizationUnavailableException is an IOException but is caught by the Network
				// test before File. SQLite is matched by exact full type name, so subclasses fall
				// to Internal.
				record.Failure = error is OperationCanceledException ? DiagnosticFailure.Cancelled
					: error is UnauthorizedAccessException || record.Remote is { Status: >= 400 and < 500 }
						? DiagnosticFailure.Denied
					: error is CryptographicException ? DiagnosticFailure.Cryptography
					: error is InvalidDataException or ArgumentException or System.Text.Json.JsonException
						? DiagnosticFailure.Data
					: error is HttpRequestException or ServerApiException or AuthorizationUnavailableException
						|| record.Remote is { Status: >= 500 } ? DiagnosticFailure.Network
					: error is TimeoutException ? DiagnosticFailure.Timeout
					: error is IOException ? DiagnosticFailure.File
					: error is Win32Exception ? DiagnosticFailure.System
					: error.GetType().FullName == "Microsoft.Data.Sqlite.SqliteException"
						? DiagnosticFailure.Database : DiagnosticFailure.Internal;
				record.HResult = error.HResult;
				// Status comes from the exception types first and falls back to the remote
				// evidence only when neither gives one.
				record.HttpStatus = (error as ServerApiException)?.Status
					?? (error as RemoteRequestException)?.Status;
				record.HttpStatus ??= record.Remote?.Status;
				//跳过外部内核和构建安装，避免把机器路径写入遥测。
				foreach (var frame in new StackTrace(error, false).GetFrames() ?? []) {
					var method = frame.GetMethod(); var type = method?.DeclaringType;
					// Frames whose declaring type lies outside the GALREDOR namespace, or has no
					// full name, are skipped.
					if (type?.FullName == null || !type.FullName.StartsWith("GALREDOR.", StringComparison.Ordinal))
						continue;
					var symbol = $"{type.FullName}.{method!.Name}";
					// Symbols longer than 180 characters, or with characters other than letters,
					// digits, underscore, dot, angle brackets, backtick and plus, are dropped.
					if (symbol.Length <= 180 && Regex.IsMatch(symbol, @"\AGALREDOR\.[A-Za-z0-9_.<>`+]+\z"))
						record.Frames.Add(symbol);
					// Collection stops at 12 kept frames; skipped frames don't count toward the
					// limit.
					if (record.Frames.Count == 12) break;
				}
			}
			if (error is null && action == DiagnosticAction.Complete)
				LocalCompletion?.Invoke(workflow, record.OperationId);
			// Validate runs before the sink; if it throws, the catch below swallows it and the
			// sink gets nothing.
			DiagnosticRules.Validate(record);
			Sink?.Invoke(record);
		} catch {
			// No untrusted exception text can leak from diagnostic formatting.
		} finally { recording = false; }
	}
}

/// <summary>
/// Serializable facts about one failure: the step, a coarse cause, raw socket, web and native
/// codes, timing, cancellation origin and optional authorization evidence.
/// </summary>
public sealed class FailureContext {
	public FailureStep Step { get; set; }
	public FailureCause Cause { get; set; }
	public int? NativeError { get; set; }
	public int? SocketError { get; set; }
	public int? WebStatus { get; set; }
	/// <summary>
	/// Unix seconds at construction.
	/// </summary>
	public long ObservedUtc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
	public double? ElapsedMilliseconds { get; set; }
	public double? TimeoutMilliseconds { get; set; }
	public bool CallerCancelled { get; set; }
	public string CancellationSource { get; set; } = "Unknown";
	public string BlockingProcess { get; set; } = "";
	public AuthorizationEvidence? Authorization { get; set; }
	/// <summary>
	/// Makes two passes over the inner-exception chain. The first returns the Wire round trip of
	/// the first context an exception already carries. Otherwise the second pass builds a context,
	/// and inner exceptions overwrite a Cause set by outer ones.
	/// </summary>
	public static FailureContext Capture(Exception error) {
		//保留已构造上下文，不被外层异常覆盖。
		for (Exception? current = error; current is not null; current = current.InnerException)
			if (current is IFailureContext provided)
				return Wire.Decode<FailureContext>(Wire.Encode(provided.Context));
		var context = new FailureContext();
		for (Exception? current = error; current is not null; current = current.InnerException) {
			if (current is SocketException socket) {
				context.SocketError = (int)socket.SocketErrorCode;
				// HostNotFound and TryAgain count as DNS failures; every other socket code is a
				// plain socket failure.
				context.Cause = socket.SocketErrorCode is System.Net.Sockets.SocketError.HostNotFound
					or System.Net.Sockets.SocketError.TryAgain
					? FailureCause.DnsResolution : FailureCause.Socket;
			} else if (current is AuthenticationException) { context.Cause = FailureCause.Tls; }
			else if (current is System.Net.WebException web) {
				context.WebStatus = (int)web.Status;
				context.Cause = web.Status == System.Net.WebExceptionStatus.NameResolutionFailure
					? FailureCause.DnsResolution : web.Status is System.Net.WebExceptionStatus.TrustFailure
						or System.Net.WebExceptionStatus.SecureChannelFailure ? FailureCause.Tls
					: web.Status == System.Net.WebExceptionStatus.Timeout ? FailureCause.Timeout
					: FailureCause.Socket;
			} else if (current is TimeoutException) context.Cause = FailureCause.Timeout;
			else if (current is OperationCanceledException cancel) {
				context.Cause = FailureCause.Cancelled;
				// True only when the exception's own token was cancelled, which separates a
				// requested cancellation from one raised with an untriggered token.
				context.CallerCancelled = cancel.CancellationToken.IsCancellationRequested;
			}
			// SocketException derives from Win32Exception, so its code is read here too. For other
			// exceptions, an HResult whose top half is 0x8007 yields its low 16 bits. Example:
			// 0x80070020 gives 32, which maps to SharingViolation.
			int? native = current is Win32Exception win32 ? win32.NativeErrorCode
				: (current.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
					? current.HResult & 0xFFFF : null;
			// A recognised native code overrides the cause set earlier in the same step;
			// unrecognised codes are stored but leave Cause as it was.
			if (native is not null) {
				context.NativeError = native;
				if (native is 2 or 3) context.Cause = FailureCause.Missing;
				else if (native == 5) context.Cause = FailureCause.AccessDenied;
				else if (native is 32 or 33) context.Cause = FailureCause.SharingViolation;
				else if (native is 112 or 39) context.Cause = FailureCause.DiskFull;
			}
		}
		return context;
	}
}
/// <summary>
/// Carries a prebuilt context, so Capture returns that context instead of deriving Cancelled from
/// the chain.
/// </summary>
public sealed class ContextCancellationException : OperationCanceledException, IFailureContext {
	public FailureContext Context { get; }
	public ContextCancellationException(FailureContext context, Exception? inner, CancellationToken token)
		: base("Request cancelled.", inner, token) => Context = context;
}
public sealed class ContextIOException : IOException, IFailureContext {
	public FailureContext Context { get; }
	public ContextIOException(FailureContext context, Exception? inner = null) : base("OPS operation could not complete.", inner)
		=> Context = context;
}
/// <summary>
/// Its fixed context names the Authorization step and OnlineProofUnavailable; DiagnosticTrace.Write
/// classes it as Network.
/// </summary>
public sealed class AuthorizationUnavailableException : IOException, IFailureContext {
	public FailureContext Context { get; }
	/// <summary>
	/// Seconds until RetryUtc, clamped at zero. With no RetryUtc it is zero. Example: a RetryUtc 30
	/// s ahead gives 30 s, and one in the past gives 0.
	/// </summary>
	public TimeSpan RetryAfter => TimeSpan.FromSeconds(Math.Max(0,
		(Context.Authorization?.RetryUtc ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds())
		- DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
	public AuthorizationUnavailableException(AuthorizationEvidence evidence, Exception? inner = null)
		: base("Online authorization is temporarily unavailable.", inner) => Context = new FailureContext {
			Step = FailureStep.Authorization,
			Cause = FailureCause.OnlineProofUnavailable,
			Authorization = evidence
		};
}
