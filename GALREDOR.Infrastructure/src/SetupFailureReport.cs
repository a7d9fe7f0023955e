/*
 * Builds a fixed-format text diagnostic from a setup stage, probe result, recovery outcome and two
 * exceptions. Exceptions appear only as a type category, HResult, matched reason code and throw
 * site, never as their message text. Reason is public and is shared with the startup failure text.
 * Both write methods create a new file and never overwrite one.
 */
using System.Globalization;
using GALREDOR.Core;

namespace GALREDOR.Infrastructure;

/// <summary>
/// A redacted, machine-readable setup failure summary. It deliberately contains no profile,
/// passphrase, request, receipt contents, server address, or destructive recovery payload.
/// </summary>
public sealed class SetupFailureReport
{
    /// <summary>
    /// Any value outside the six known checkpoint names is printed as "None".
    /// </summary>
    public string Checkpoint { get; set; } = "None";
    public SetupStage Stage { get; set; }
    /// <summary>
    /// Null is printed as "none".
    /// </summary>
    public int? ProbeExitCode { get; set; }
    public bool ProbeTimedOut { get; set; }
    /// <summary>
    /// Null is printed as "not-attempted", otherwise as True or False.
    /// </summary>
    public bool? RecoverySucceeded { get; set; }
    public Exception? Error { get; set; }
    public Exception? RecoveryError { get; set; }

    /// <summary>Formats a safe diagnostic envelope using stable status vocabulary only.</summary>
    public string Format()
    {
        // Lines are CRLF-terminated in a fixed order; Stage is printed by enum name and Windows by
        // OS version.
        return "OPS setup diagnostic v1\r\n" +
            "Stage=" + Stage + "\r\n" +
            "Windows=" + Environment.OSVersion.Version + "\r\n" +
            "ProbeExit=" + (ProbeExitCode?.ToString(CultureInfo.InvariantCulture) ?? "none") + "\r\n" +
            "ProbeTimeout=" + ProbeTimedOut + "\r\n" +
            "Error=" + Code(Error) + "\r\n" +
            "Recovery=" + (RecoverySucceeded?.ToString() ?? "not-attempted") + "\r\n" +
            "RecoveryError=" + Code(RecoveryError) + "\r\n" +
            "Reason=" + Reason(Error) + "\r\n" +
            "Origin=" + Origin(Error) + "\r\n" +
            "Checkpoint=" + SafeCheckpoint(Checkpoint) + "\r\n";
    }

    /// <summary>Maps exact internal protocol messages to stable, non-secret support codes.</summary>
    public static string Reason(Exception? error) =>
    error is null ? "None" : error is ApplicationProcessRunningException app ? "ProcessRunning:" + app.ProcessName :
    error.Message switch
    {
        "Another content operation is running" => "Busy",
        "Another content process is running" => "Busy",
        "Existing program directory is not an empty setup target" => "ProgramDirectoryOccupied",
        "Personal data belongs to an existing installation" => "DataAlreadyBound",
        "Program recovery destination occupied" => "ProgramRecoveryOccupied",
        "Program recovery directory changed" or "Conflicting program recovery receipt preserved" => "ProgramRecoveryChanged",
        "Program recovery must complete before startup" => "ProgramRecoveryPending",
        "Missing installation or data directory" => "BoundDirectoryMissing",
        "Missing or ambiguous installation binding" or "Missing installation association" => "ProgramBindingMissing",
        "Incomplete installation binding" => "DataBindingMissing",
        "Conflicting installation binding receipts" => "BindingConflict",
        "Installation binding identity mismatch" => "BindingIdentityMismatch",
        "Installation association changed" => "BindingChanged",
        "Installation and personal data paths overlap physically" or
        "Installation and data roots must be separate directories" => "OverlappingDirectories",
        "Explicit data adoption must complete before initialization" => "AdoptionIncomplete",
        "Unrecognized data binding preserved" => "DataBindingUnrecognized",
        "Pending app update must finish before setup" or
        "Finish or cancel the prepared app update before setup" => "PendingUpdate",
        "Uninstall must complete before setup" => "PendingRemoval",
        "Confirmed application removal must finish before normal startup or reinstallation" => "PendingRemoval",
        "Interrupted app/helper installation requires setup recovery" => "PendingSetup",
        "Legacy uninstall requires recovery review" => "LegacyRemoval",
        "Setup cannot downgrade an installed application" => "NewerVersionInstalled",
        "Unowned application/helper directory requires explicit migration" => "UnownedProgramFiles",
        "Changed component file preserved" => "ChangedProgramFile",
        "Missing persisted field" => "PersistedFieldMissing",
        "Unknown persisted fields" => "PersistedFieldsUnknown",
        "Unknown persisted format" => "PersistedFormatUnsupported",
        "Staging must use target volume" => "StagingVolume",
        "Unsafe directory handle." or "Reparse points are not writable targets." => "LinkedDirectory",
        _ => error is UnauthorizedAccessException ? "AccessDenied" : "Unclassified"
    };

    /// <summary>
    /// Gives "Type.Method" only when the throwing method's type is in this assembly; a null
    /// TargetSite or an exception thrown inside framework code yields "ExternalOrUnknown".
    /// </summary>
    static string Origin(Exception? error)
    {
        var site = error?.TargetSite; var declaring = site?.DeclaringType;
        return declaring is null || declaring.Assembly != typeof(SetupFailureReport).Assembly
            ? "ExternalOrUnknown" : declaring.Name + "." + site!.Name;
    }
    /// <summary>
    /// Whitelisting keeps arbitrary caller text out of the report.
    /// </summary>
    static string SafeCheckpoint(string value) => value is "SetupPreparing" or "SetupPrepared" or
        "SetupInstallingHelper" or "SetupInstallingApp" or "SetupFilesVerified" or "SetupAwaitingHealth" ? value : "None";

    /// <summary>
    /// Builds category:0xHRESULT, adding the decimal native code for Win32Exception; a
    /// Win32Exception with native error 5 ends in ":native=5".
    /// </summary>
    static string Code(Exception? error)
    {
        if (error is null) return "none";
        // This is checked before the category, matching Reason's own first case.
        if (error is ApplicationProcessRunningException app) return "ProcessRunning:" + app.ProcessName;
        // The order matters: FileNotFoundException falls under IO, and ArgumentNullException
        // reaches Argument only after all earlier checks.
        string kind = error is UnauthorizedAccessException ? "AccessDenied" :
            error is System.ComponentModel.Win32Exception ? "Win32" : error is InvalidDataException ? "InvalidData" :
            error is IOException ? "IO" : error is System.Security.Cryptography.CryptographicException ? "Crypto" :
            error is ArgumentException ? "Argument" : "Unexpected";
        // X8 prints negative HResults as eight two's-complement hex digits.
        return kind + ":0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture) +
            (error is System.ComponentModel.Win32Exception win32 ?
                ":native=" + win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture) : "");
    }

    public void WriteNew(string path)
    {
        // CreateNew makes this throw if the file already exists.
        WriteTextNew(path, Format());
    }

    public void WriteBindingDiagnosis(string path, string installRoot, string dataRoot)
    {
        // The binding diagnosis text is appended after the standard envelope.
        WriteTextNew(path, Format() +
            ApplicationInstallationLease.DiagnoseSetupBinding(installRoot, dataRoot));
    }

    static void WriteTextNew(string path, string text)
    {
        path = Path.GetFullPath(path);
        // The pin on the parent directory is disposed after the file stream, because using
        // declarations dispose in reverse order.
        using var pin = NativeFiles.PinAncestors(Path.GetDirectoryName(path)!, true);
        // CreateNew with FileShare.None never overwrites and blocks other access while writing.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        file.Write(bytes, 0, bytes.Length);
        // Flush(true) pushes the bytes through to disk before returning.
        file.Flush(true);
    }
}
