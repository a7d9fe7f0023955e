/*
 * Collects diagnostics for an uninstall and writes a failure archive outside the folders being
 * removed, then tries to upload it. Capture builds an instance from the install and data roots,
 * loading local events, support history and, when identity files exist, a device client. Loading
 * failures are swallowed, so an instance is always returned, possibly with nothing loaded. Failed
 * has SaveFailure write a zip under local application data, falls back to the temp folder, and
 * passes TryUpload as the send step. Callers update Stage as the uninstall advances and dispose
 * the instance to release the device client.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class UninstallDiagnostics : IDisposable
{
    private readonly SupportDiagnostics support;
    private readonly string installationRoot, dataRoot;
    private DeviceClient? device;
    private readonly List<DiagnosticRecord> events = new();
    /// <summary>
    /// The version strings are fixed at construction and shared by the failure record and the
    /// export.
    /// </summary>
    private readonly DiagnosticContext context = new() { OPSVersion = typeof(UninstallDiagnostics).Assembly.GetName().Version!.ToString(), WindowsVersion = Environment.OSVersion.Version.ToString() };
    /// <summary>
    /// Set freely by callers. SaveFailure resets any value outside its known stage list to
    /// Validate.
    /// </summary>
    public string Stage { get; set; } = "Validate";
    private UninstallDiagnostics(string install, string data)
    {
        installationRoot = Path.GetFullPath(install); dataRoot = Path.GetFullPath(data);
        support = new(Path.Combine(data, "logs", "support"), context.OPSVersion);
    }
    public static string? ExportExistingFailure(string install, string data)
    {
        using var diagnostic = Capture(install, data);
        // The stage is read from the install root before saving, so the archive names that
        // uninstall phase instead of the default Validate.
        diagnostic.Stage = OPSUninstall.DiagnosticPhase(install);
        // A prior attempt is detected only by an earlier Configuration/Cleanup record, the same
        // shape SaveFailure writes. The exception here is created only to label the archive.
        bool priorFailure = diagnostic.events.Any(e => e.Workflow == DiagnosticWorkflow.Configuration && e.Action == DiagnosticAction.Cleanup);
        return diagnostic.Failed(new IOException(priorFailure ? "Previous uninstall attempt failed" : "Uninstall failure details unavailable"));
    }
    public static UninstallDiagnostics Capture(string install, string data)
    {
        var result = new UninstallDiagnostics(install, data);
        try
        {
            // The lease is held only while state is read and is released when Capture returns. If
            // it cannot be acquired or the data format is not current, nothing is loaded.
            using var _ = ApplicationInstallationLease.Acquire(install, data);
            _.RequireCurrentDataFormat();
            // Events and history each have their own catch, so a failure in one still lets the
            // later steps run.
            try { result.events.AddRange(LocalDiagnostics.Open(Path.Combine(data, "logs")).Snapshot()); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            try { result.support.LoadHistory(); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            string identityRoot=Path.Combine(data,"identity");
            // A device client is created only when both identity files exist and connection.json
            // decodes and validates. Otherwise device stays null and TryUpload returns false.
            if(File.Exists(Path.Combine(identityRoot,"identity.dat")) && File.Exists(Path.Combine(identityRoot,"session.dat")))
            {
                var configuration=Wire.Decode<OPSConfiguration>(File.ReadAllBytes(Path.Combine(data,"connection.json")));
                configuration.Validate();
                result.device=new(new ProtectedLocalState(identityRoot),configuration,null);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        return result;
    }
    public string? Failed(Exception error)
    {
        try
        {
            // Returns the archive path, or null if neither location could be written.
            return SaveFailure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALREDOR-Diagnose"), error, TryUpload);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            try { return SaveFailure(Path.Combine(Path.GetTempPath(), "GALREDOR-Diagnose"), error, TryUpload); }
            catch (Exception fallback) when (fallback is not OutOfMemoryException) { return null; }
        }
    }
    internal string SaveFailure(string directory, Exception error, Func<byte[], bool>? send = null)
    {
        directory = Path.GetFullPath(directory);
        // Both paths use forward slashes so mixed separators still reveal an overlap. An archive
        // inside a root being removed would be deleted with it.
        foreach (var root in new[]{installationRoot,dataRoot})
            if (ContentClient.Overlaps(root.Replace('\\','/'), directory.Replace('\\','/')))
                throw new IOException("Uninstall diagnosis must remain outside removed roots");
        // Only known stage names reach the support snapshot, for example "UninstallCleanup".
        if (Stage is not ("Validate" or "Content" or "Settings" or "App" or "Helper" or "Windows" or "Export" or "Clone" or "Verify" or "Cleanup")) Stage = "Validate";
        support.Snapshot(false, new SupportOperation(){InstallationStage="Uninstall"+Stage});
        var operation = Guid.NewGuid().ToString("N");
        support.Failure(DiagnosticWorkflow.Configuration, operation, error);
        // The failure kind follows the exception type: access denied, other IO errors as device
        // fault, and anything else as protocol error.
        var failure = new DiagnosticRecord { OperationId = operation, Workflow = DiagnosticWorkflow.Configuration, Action = DiagnosticAction.Cleanup, Level = DiagnosticLevel.Error, Failure = error is UnauthorizedAccessException ? DiagnosticFailure.AccessDenied : error is IOException ? DiagnosticFailure.DeviceFault : DiagnosticFailure.ProtocolError, HResult = error.HResult, Context = context };
        // Keeps the newest 511 events so that, with the failure record, the export holds at most
        // 512. With 600 events it skips the first 89.
        var selected = events.Skip(Math.Max(0, events.Count - 512 + 1)).Concat(new[] { failure });
        using var _ = NativeFiles.PinOrCreateAncestors(directory);
        // The name combines local time with the operation id, so two failures in the same second
        // get different files.
        string path = Path.Combine(directory, "GALREDOR-Deinstallationsabbruch-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + operation + ".zip");
        var payload = LocalDiagnostics.Export(path, context, selected, null, null, support.Snapshot());
        // Upload errors are swallowed and the path is returned either way, so the local archive
        // does not depend on the upload.
        try { send?.Invoke(payload); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        return path;
    }
    private bool TryUpload(byte[] payload)
    {
        if (device == null || !device.HasDevice) return false;
        // The upload is awaited synchronously for at most 8 seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var id = Wire.RandomId();
        var receipt = device.UploadApprovedDiagnosticAsync(device.ApprovedDiagnosticOwner, id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), payload, timeout.Token).GetAwaiter().GetResult();
        // Success requires the receipt to echo the generated id and to carry a hash equal to
        // Wire.Hash of this exact payload.
        return receipt.Id == id && receipt.Sha256 == Wire.Hash(payload);
    }
    public void Dispose() { device?.Dispose(); device = null; }
}
