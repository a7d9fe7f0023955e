/*
 * Keeps a machine-wide access policy (access.json) in a directory that only Administrators and
 * LocalSystem may write, and manages per-user consumers keyed by Windows SID and installation id,
 * each listing approved installation roots with their directory identity. The user side builds a
 * consumer, writes it as a request file under the data root, checks the installed setup executable
 * against recorded package evidence and launches it elevated. ApproveRequest is the
 * administrator-side step: it reads such a request, checks the file owner and sends Enroll to the
 * service. A local "file-service.state" binding tracks the phases Pending, Registered, Releasing
 * and Released across Configure and Release.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class FileServicePolicyStore
{
    /// <summary>
    /// Serializes Read, Enroll and Remove within one instance. Enroll and Remove call Read while
    /// already holding it, which works because C# lock is reentrant. Save takes no lock itself and
    /// is only reached under this gate.
    /// </summary>
    readonly object gate=new();
    public string Root{get;}
    public static string MachineRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"GALREDOR FileService");
    public FileServicePolicyStore():this(MachineRoot,false){}
    /// <summary>
    /// The fixture flag skips the ownership and ACL check, so such an instance can point at an
    /// ordinary directory. The public constructor always checks.
    /// </summary>
    internal FileServicePolicyStore(string root,bool fixture){Root=Path.GetFullPath(root);if(!fixture)RequireProtectedDirectory(Root);}
    public static void InitializeMachineDirectory(){InitializeProtectedDirectory(MachineRoot,false);}
    /// <summary>
    /// Unlike the machine directory, this one also grants Users read and execute.
    /// </summary>
    public static void InitializeBinaryDirectory(){InitializeProtectedDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"GALREDOR FileService"),true);}
    static void InitializeProtectedDirectory(string root,bool readable)
    {
        // An existing directory is never re-created or re-ACLed. It must already pass
        // RequireProtectedDirectory, otherwise this throws.
        RequireAdministrator();using var ancestors=NativeFiles.PinAncestors(Path.GetDirectoryName(root),false);if(Directory.Exists(root)){RequireProtectedDirectory(root);return;}
        // SetAccessRuleProtection(true,false) blocks inheritance from the parent and drops
        // inherited rules, so only the explicit rules added below apply.
        var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);var admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
        security.SetOwner(admins);foreach(var sid in new[]{admins,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)})security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        if(readable)security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        // The new directory is re-checked with the same rules applied to existing ones.
        new DirectoryInfo(root).Create(security);RequireProtectedDirectory(root);
    }
    public static void RequireProtectedDirectory(string root)
    {
        using var ancestors=NativeFiles.PinAncestors(root,false);var security=new DirectoryInfo(root).GetAccessControl();
        // The owner must be LocalSystem or Administrators, since an owner can change permissions
        // regardless of the ACL.
        var owner=security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier??throw new UnauthorizedAccessException("Missing service directory owner");
        if(!owner.IsWellKnown(WellKnownSidType.LocalSystemSid)&&!owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))throw new UnauthorizedAccessException("Untrusted service directory owner");
        const FileSystemRights writes=FileSystemRights.CreateFiles|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
        // Scans inherited and explicit rules alike. Any Allow rule for a SID other than
        // LocalSystem or Administrators that carries any bit of the writes mask rejects the
        // directory. Deny rules are not considered.
        foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==AccessControlType.Allow&&rule.IdentityReference is SecurityIdentifier sid&&!sid.IsWellKnown(WellKnownSidType.LocalSystemSid)&&!sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)&&(rule.FileSystemRights&writes)!=0)throw new UnauthorizedAccessException("Writable service directory");
    }
    internal static void RequireAdministrator()
    {
        // Checks the current process token for the Administrators role.
        using var identity=WindowsIdentity.GetCurrent();if(!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))throw new UnauthorizedAccessException("Administrative service setup required");
    }
    public FileAccessPolicy Read()
    {
        lock(gate)
        {
            using var ancestors=NativeFiles.PinAncestors(Root,false);
            // A missing file counts as a fresh default policy, not an error.
            var path=Path.Combine(Root,"access.json");if(!File.Exists(path))return new();
            // Policy files are capped at 1 MiB (1_048_576 bytes) here and in Save.
            using var file=ReadOnlyFilePin.Open(path);if(file.Length>1_048_576)throw new IOException("Service policy limit");
            // Read may return fewer bytes than asked for, so this loops. A zero return before the
            // buffer is full means the file is shorter than its reported length.
            var bytes=new byte[checked((int)file.Length)];int offset=0;while(offset<bytes.Length){int n=file.Read(bytes,offset,bytes.Length-offset);if(n==0)throw new EndOfStreamException();offset+=n;}
            // Accepts only version 1 with a non-null list of at most 256 consumers, each passing
            // Validate. Any failure rejects the whole file.
            var policy=Wire.Decode<FileAccessPolicy>(bytes);if(policy==null||policy.Version!=1||policy.Consumers==null||policy.Consumers.Count>256)throw new InvalidDataException("Invalid service policy");foreach(var consumer in policy.Consumers)FileAccessPolicy.Validate(consumer);return policy;
        }
    }
    public void Enroll(FileAccessConsumer consumer)
    {
        FileAccessPolicy.Validate(consumer);lock(gate)
        {
            foreach(var candidate in consumer.Roots)
            {
                // Each root must still look like an installation, and its current directory
                // identity must equal the one captured when the consumer was built. Otherwise
                // enrollment is refused before the policy is touched.
                if(!DcsDiscovery.IsPlausible(candidate.Path,DcsPathKind.Installation))throw new IOException("Approved target is not a DCS installation");
                using(NativeFiles.PinAncestors(candidate.Path,false))using(var pin=new DirectoryPin(candidate.Path,false,false))if(pin.Identity!=candidate.Identity)throw new IOException("DCS identity changed during approval");
            }
            // Once removal has been requested, no further enrollments are accepted.
            var policy=Read();if(policy.RemovalRequested)throw new IOException("File service removal is already pending");
            // Drops any entry with the same Sid and InstallationId, so re-enrolling replaces the
            // roots instead of adding a duplicate.
            policy.Consumers.RemoveAll(c=>c.Sid==consumer.Sid&&c.InstallationId==consumer.InstallationId);
            // Stores an object decoded from the consumer's wire form rather than the caller's
            // instance. If the add makes 257 entries, this throws before Save, so nothing is
            // persisted.
            policy.Consumers.Add(Wire.Decode<FileAccessConsumer>(Wire.Encode(consumer))!);if(policy.Consumers.Count>256)throw new IOException("Consumer limit");Save(policy);
        }
    }
    public bool Remove(string sid,string installationId)
    {
        lock(gate)
        {
            // RemovalRequested is set only when this call removed something and the list is now
            // empty. For example, removing the last consumer gives a count of 0 and returns true.
            // Save runs even if nothing matched. The returned flag may also be true from an
            // earlier call.
            var policy=Read();if(policy.Consumers.RemoveAll(c=>c.Sid==sid&&c.InstallationId==installationId)>0&&policy.Consumers.Count==0)policy.RemovalRequested=true;Save(policy);
            return policy.RemovalRequested;
        }
    }
    void Save(FileAccessPolicy policy)
    {
        using var ancestors=NativeFiles.PinAncestors(Root,false);
        // The temp file sits in Root itself, so the later Replace or Move stays on the same
        // volume.
        var target=Path.Combine(Root,"access.json");var temp=Path.Combine(Root,Guid.NewGuid().ToString("N")+".tmp");var bytes=Wire.Encode(policy);if(bytes.Length>1_048_576)throw new IOException("Service policy limit");
        // CreateNew refuses an existing name. Flush(true) pushes the bytes to disk before the
        // swap.
        using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}
        // The existing target is opened and closed through ReadOnlyFilePin first, so a failure of
        // that open aborts before the replace. No backup file is kept.
        if(File.Exists(target)){using(ReadOnlyFilePin.Open(target)){}File.Replace(temp,target,null);}else File.Move(temp,target);
    }
}
public sealed class FileServiceBinding
{
    /// <summary>
    /// Phase values used elsewhere in this file are "Pending", "Registered" (the default),
    /// "Releasing" and "Released".
    /// </summary>
    public string InstallationId{get;set;}="";public string Phase{get;set;}="Registered";
}
public static class FileServiceRegistration
{
    public static FileAccessConsumer Consumer(string installationId,string dataRoot)
    {
        using var identity=WindowsIdentity.GetCurrent();var consumer=new FileAccessConsumer{Sid=identity.User!.Value,InstallationId=installationId};
        // Candidates come from a Windows search plus any installation targets in the state
        // database, if it exists.
        var candidates=DcsDiscovery.SearchWindows(DcsPathKind.Installation,default,false).Candidates.Select(c=>c.Path).ToList();
        var statePath=Path.Combine(dataRoot,"state","ops.db");if(File.Exists(statePath)){using var storeHandle=new StateStore(statePath);candidates.AddRange(storeHandle.GetTargets(true).Where(t=>t.Kind==DcsPathKind.Installation).Select(t=>t.Path));}
        // Duplicates are removed case-insensitively and at most 64 paths are considered. Only
        // plausible ones are kept, each with its full path and the identity read while it is
        // pinned.
        foreach(var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase).Take(64))if(DcsDiscovery.IsPlausible(candidate,DcsPathKind.Installation))
            using(NativeFiles.PinAncestors(candidate,false))using(var pin=new DirectoryPin(candidate,false,false))consumer.Roots.Add(new FileAccessRoot{Path=Path.GetFullPath(candidate),Identity=pin.Identity});
        FileAccessPolicy.Validate(consumer);return consumer;
    }
    public static bool IsConfigured(FileAccessConsumer consumer)
    {
        try{var response=ContentFileAccess.Call(new FileAccessRequest{Action="CheckConsumer",Consumer=consumer});return response.Configured&&Version.TryParse(response.BuildVersion,out var build)&&build>=new Version(typeof(FileServiceRegistration).Assembly.GetName().Version!.ToString(3));}
        catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException){return false;}
    }
    public static bool Configure(string installRoot,string dataRoot,string installationId)=>Configure(installRoot,dataRoot,installationId,Consumer(installationId,dataRoot));
    internal static bool Configure(string installRoot,string dataRoot,string installationId,FileAccessConsumer consumer)
    {
        FileAccessPolicy.Validate(consumer);
        // The consumer must belong to the current Windows user and the given installation.
        using(var identity=WindowsIdentity.GetCurrent()){if(consumer.Sid!=identity.User?.Value||consumer.InstallationId!=installationId)throw new UnauthorizedAccessException("Configuration consumer differs from the current installation");}
        // Pending is written before any setup attempt. If configuration stops partway, Release
        // still finds a known phase.
        var stateStore=new ProtectedLocalState(Path.Combine(dataRoot,"state"));stateStore.Write("file-service.state",new FileServiceBinding{InstallationId=installationId,Phase="Pending"});
        if(!IsConfigured(consumer))
        {
            var setup=Path.Combine(installRoot,"app","file-service-setup.exe");
            var package=new ProtectedLocalState(Path.Combine(installRoot,"bootstrap-state")).Read<PackageEvidence>(PackageStaging.Key(installRoot,"cyvato-ops-app")+".package")??throw new IOException("Missing installed application evidence");
            var setupEvidence=package.Files.SingleOrDefault(f=>f.Path=="file-service-setup.exe"&&f.InstalledByOPS)??throw new IOException("Missing service installer evidence");
            // The setup executable must match the recorded identity, size and hash. setupPin stays
            // open until the method returns, covering the launch.
            using var setupPin=ReadOnlyFilePin.Open(setup);if(NativeFiles.Identity(setupPin.SafeFileHandle)!=setupEvidence.Identity||setupPin.Length!=setupEvidence.Size||Wire.Hash(setupPin)!=setupEvidence.Hash)throw new IOException("Service installer was changed");
            var requestDirectory=Path.Combine(dataRoot,"file-service-requests");
            using var requestAncestors=NativeFiles.PinOrCreateAncestors(requestDirectory);
            var requestPath=Path.Combine(requestDirectory,Wire.RandomId()+".json");
            // This 32 KiB cap matches the one ApproveRequest enforces.
            var payload=Wire.Encode(consumer);if(payload.Length>32_768)throw new IOException("Enrollment request limit");
            FileEvidence requestEvidence;
            using(var request=new FileStream(requestPath,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){
                // Evidence is taken from the still-open stream that wrote the payload.
                request.Write(payload,0,payload.Length);request.Flush(true);requestEvidence=LocalFileLedger.Evidence(request);
            }
            new LocalFileLedger(requestDirectory,null).Record(Path.GetFileName(requestPath),requestEvidence);
            try{
            using(var pinned=ReadOnlyFilePin.Open(requestPath)){
            // After reopening read-only, identity and hash are re-checked against the recorded
            // evidence before the path is handed to setup.
            if(NativeFiles.Identity(pinned.SafeFileHandle)!=requestEvidence.Identity||Wire.Hash(pinned)!=requestEvidence.Hash)throw new IOException("Enrollment request changed");
            // Verb "runas" with UseShellExecute requests elevation. The request path is passed
            // quoted.
            try{var start=new ProcessStartInfo(setup,"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /OPSREQUEST=\""+requestPath+"\"")
            {Verb="runas",UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(setup)!,WindowStyle=ProcessWindowStyle.Hidden};
            using var process=Process.Start(start)??throw new IOException("Service setup did not start");process.WaitForExit();
            // A nonzero exit returns false. The finally block still deletes the request.
            if(process.ExitCode!=0)return false;
            }catch(System.ComponentModel.Win32Exception ex)when(ex.NativeErrorCode==1223){return false;}
            }}finally{try{using var pinned=new OwnedFilePin(requestPath,requestEvidence);pinned.Delete();}catch(Exception ex)when(ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException){}}
        }
        // Even after a zero exit, the service must confirm the consumer. Otherwise the binding
        // stays Pending.
        if(!IsConfigured(consumer))throw new IOException("Local file-service enrollment was not confirmed");
        // The new binding takes the default "Registered" phase.
        stateStore.Write("file-service.state",new FileServiceBinding{InstallationId=installationId});return true;
    }
    public static void ApproveRequest(string path)
    {
        // Requires an elevated administrator. It pins the request file's parent chain and applies
        // the same 32 KiB limit as Configure.
        FileServicePolicyStore.RequireAdministrator();using var ancestors=NativeFiles.PinAncestors(Path.GetDirectoryName(Path.GetFullPath(path)),false);using var file=ReadOnlyFilePin.Open(path);if(file.Length>32_768)throw new IOException("Enrollment request limit");
        var bytes=new byte[checked((int)file.Length)];int offset=0;while(offset<bytes.Length){int n=file.Read(bytes,offset,bytes.Length-offset);if(n==0)throw new EndOfStreamException();offset+=n;}
        var consumer=Wire.Decode<FileAccessConsumer>(bytes)!;FileAccessPolicy.Validate(consumer);
        // Rejects a request whose file owner differs from the SID named inside it.
        if(new FileInfo(path).GetAccessControl().GetOwner(typeof(SecurityIdentifier))?.Value!=consumer.Sid)throw new UnauthorizedAccessException("Enrollment belongs to another Windows user");
        var wait=System.Diagnostics.Stopwatch.StartNew();
        // Polls every 100 ms and gives up after about 30 seconds.
        while(!ContentFileAccess.IsAvailable()){if(wait.Elapsed.TotalSeconds>30)throw new IOException("File service did not start");System.Threading.Thread.Sleep(100);}
        ContentFileAccess.Call(new FileAccessRequest{Action="Enroll",Consumer=consumer});
    }
    public static void Release(string dataRoot,string installationId)
    {
        // With no binding there is nothing to release.
        var stateStore=new ProtectedLocalState(Path.Combine(dataRoot,"state"));var state=stateStore.Read<FileServiceBinding>("file-service.state");if(state==null)return;
        if(state.InstallationId!=installationId)throw new IOException("Local file-service binding differs");
        // Released is terminal, so repeat calls return early. Any phase other than the four known
        // ones throws.
        if(state.Phase=="Released")return;if(state.Phase!="Registered"&&state.Phase!="Pending"&&state.Phase!="Releasing")throw new IOException("Unknown local file-service removal state");
        // Releasing is persisted before contacting the service, so a failure partway leaves a
        // phase that a later call accepts and retries.
        state.Phase="Releasing";stateStore.Write("file-service.state",state);
        using var identity=WindowsIdentity.GetCurrent();
        try{
            ContentFileAccess.Call(new FileAccessRequest{Action="Unregister",Consumer=new FileAccessConsumer{Sid=identity.User!.Value,InstallationId=installationId}});
        }catch(Exception ex)when(ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException){
            // After a failed call, the service is probed. If the probe fails with native code
            // 1060, the release counts as done. Otherwise the original exception is rethrown.
            try{FileServiceControl.RunningProcessId();}
            catch(System.ComponentModel.Win32Exception svc)when(svc.NativeErrorCode==1060){state.Phase="Released";stateStore.Write("file-service.state",state);return;}
            throw;
        }
        state.Phase="Released";stateStore.Write("file-service.state",state);
    }
}
