using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// The machine policy of the file service: which Windows user may reach which DCS installation
/// roots, stored by FileServicePolicyStore as access.json.
/// </summary>
public sealed class FileAccessPolicy
{
    public int Version{get;set;}=1;
    public List<FileAccessConsumer> Consumers{get;set;}=[];
    public bool RemovalRequested{get;set;}
    /// <summary>
    /// A consumer needs a valid SID, the 64-hex installation id that Wire.RandomId makes, and at
    /// most 64 distinct, fully qualified roots, each with a recorded directory identity.
    /// </summary>
    public static void Validate(FileAccessConsumer consumer)
    {
        if(consumer==null||consumer.Roots==null)throw new InvalidDataException("Missing file-service consumer");
        try{_=new SecurityIdentifier(consumer.Sid);}catch(ArgumentException ex){throw new InvalidDataException("Invalid consumer SID",ex);}
        if(consumer.InstallationId==null||consumer.InstallationId.Length!=64||!consumer.InstallationId.All(char.IsAsciiHexDigit))throw new InvalidDataException("Invalid consumer installation");
        if(consumer.Roots.Count>64)throw new InvalidDataException("Consumer root limit");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var root in consumer.Roots)
            if(root==null||string.IsNullOrEmpty(root.Path)||root.Path.Length>1024||!Path.IsPathFullyQualified(root.Path)||Path.GetFullPath(root.Path)!=root.Path||string.IsNullOrEmpty(root.Identity)||root.Identity.Length>64||!seen.Add(root.Path))throw new InvalidDataException("Invalid consumer root");
    }
    internal FileAccessConsumer? Find(string sid,string installationId)=>Consumers.FirstOrDefault(c=>c.Sid==sid&&c.InstallationId==installationId);
}
public sealed class FileAccessConsumer
{
    public string Sid{get;set;}="";public string InstallationId{get;set;}="";public List<FileAccessRoot> Roots{get;set;}=[];
}
public sealed class FileAccessRoot
{
    public string Path{get;set;}="";public string Identity{get;set;}="";
}
/// <summary>
/// Finds the process of the installed file service through the service control manager.
/// </summary>
public static class FileServiceControl
{
    [DllImport("advapi32.dll",EntryPoint="OpenSCManagerW",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr OpenSCManager(string? machine,string? database,uint access);
    [DllImport("advapi32.dll",EntryPoint="OpenServiceW",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr OpenService(IntPtr manager,string name,uint access);
    [DllImport("advapi32.dll",SetLastError=true)] static extern bool QueryServiceStatusEx(IntPtr service,int level,byte[] buffer,int size,out int needed);
    [DllImport("advapi32.dll",SetLastError=true)] static extern bool CloseServiceHandle(IntPtr handle);
    /// <summary>
    /// Error 1060 means the service is not installed and 1062 that it is not running; both are
    /// thrown as Win32Exception, which Release reads.
    /// </summary>
    public static uint RunningProcessId()
    {
        IntPtr manager=OpenSCManager(null,null,0x0001);if(manager==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            IntPtr service=OpenService(manager,ContentFileAccess.ServiceName,0x0004);if(service==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // SERVICE_STATUS_PROCESS: the current state is the second DWORD and the process id
                // the eighth.
                var status=new byte[36];if(!QueryServiceStatusEx(service,0,status,status.Length,out _))throw new Win32Exception(Marshal.GetLastWin32Error());
                uint pid=BitConverter.ToUInt32(status,28);if(BitConverter.ToUInt32(status,4)!=4||pid==0)throw new Win32Exception(1062);return pid;
            }
            finally{CloseServiceHandle(service);}
        }
        finally{CloseServiceHandle(manager);}
    }
}
/// <summary>
/// The elevated side of ContentFileAccess: answers one request per pipe connection. Files and
/// directories are opened or created only inside the DCS roots the calling Windows user has
/// enrolled, and handles are duplicated into the calling process.
/// </summary>
public sealed class FileAccessServer
{
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe,out uint pid);
    [DllImport("kernel32.dll",SetLastError=true)] static extern SafeProcessHandle OpenProcess(uint access,bool inherit,uint pid);
    [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool DuplicateHandle(IntPtr sourceProcess,IntPtr source,IntPtr targetProcess,out IntPtr target,uint access,bool inherit,uint options);
    const int Instances=4;
    static readonly string[] ContentFolders=[".GALREDOR","Bazar","CoreMods","Mods"];
    readonly FileServicePolicyStore store;readonly string pipeName;
    public FileAccessServer():this(new FileServicePolicyStore(),ContentFileAccess.PipeName){}
    internal FileAccessServer(FileServicePolicyStore store,string pipeName){this.store=store;this.pipeName=pipeName;}
    /// <summary>
    /// Serves until the token is cancelled, with up to four pipe instances waiting at once.
    /// </summary>
    public Task RunAsync(CancellationToken ct)=>Task.WhenAll(Enumerable.Range(0,Instances).Select(_=>Task.Run(()=>Listen(ct),ct)));
    async Task Listen(CancellationToken ct)
    {
        while(!ct.IsCancellationRequested)
        {
            using var pipe=CreatePipe();
            try{await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);}catch(OperationCanceledException){return;}
            // The client's budget is 15 seconds per call, so a connection that stays silent longer
            // is dropped; the registered Dispose also breaks a blocked drain.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using var stop=timeout.Token.Register(pipe.Dispose);
            try
            {
                var request=await FileAccessWire.Read<FileAccessRequest>(pipe,timeout.Token).ConfigureAwait(false);
                await FileAccessWire.Write(pipe,Answer(pipe,request),timeout.Token).ConfigureAwait(false);pipe.WaitForPipeDrain();
            }
            catch(Exception ex)when(ex is IOException or InvalidDataException or System.Text.Json.JsonException or OperationCanceledException or ObjectDisposedException){}
        }
    }
    /// <summary>
    /// Authenticated users may read and write the pipe; only LocalSystem and Administrators may
    /// create further instances of it.
    /// </summary>
    NamedPipeServerStream CreatePipe()
    {
        var security=new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),PipeAccessRights.ReadWrite,AccessControlType.Allow));
        foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName,PipeDirection.InOut,Instances,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,32768,32768,security);
    }
    /// <summary>
    /// Every failure becomes a Win32 code in the response, which the client raises as the same
    /// Win32Exception.
    /// </summary>
    FileAccessResponse Answer(NamedPipeServerStream pipe,FileAccessRequest request)
    {
        var response=new FileAccessResponse();
        try
        {
            if(request.Version!=1)throw new Win32Exception(87,"Unsupported request version");
            SecurityIdentifier? caller=null;bool administrator=false;
            pipe.RunAsClient(()=>{using var identity=WindowsIdentity.GetCurrent(true)!;caller=identity.User;administrator=new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);});
            if(caller==null)throw new Win32Exception(5);
            switch(request.Action)
            {
                case "Ping":break;
                case "Storage":response.Storage=SupportStorage.MeasureServiceState(store.Root);break;
                case "CheckConsumer":
                {
                    // Configured means the stored entry holds exactly the roots, with the same
                    // identities, that the caller has now.
                    FileAccessPolicy.Validate(request.Consumer);if(request.Consumer.Sid!=caller.Value)throw new Win32Exception(5);
                    var known=store.Read().Find(request.Consumer.Sid,request.Consumer.InstallationId);
                    response.Configured=known!=null&&known.Roots.Count==request.Consumer.Roots.Count&&request.Consumer.Roots.All(r=>known.Roots.Any(k=>k.Path.Equals(r.Path,StringComparison.OrdinalIgnoreCase)&&k.Identity==r.Identity));break;
                }
                // Enrollment comes from the elevated setup (ApproveRequest), never from the user.
                case "Enroll":if(!administrator)throw new Win32Exception(5);store.Enroll(request.Consumer);response.Configured=true;break;
                case "Unregister":if(request.Consumer==null||request.Consumer.Sid!=caller.Value)throw new Win32Exception(5);store.Remove(request.Consumer.Sid,request.Consumer.InstallationId);break;
                case "CreateDirectory":using(Approve(caller,request.Path))Directory.CreateDirectory(request.Path);break;
                case "CreateNew":
                    using(Approve(caller,request.Path))
                    {
                        // GENERIC_READ|GENERIC_WRITE, no sharing, CREATE_NEW; delete-on-close needs DELETE.
                        using var file=NativeFiles.OpenUnbrokered(request.Path,0xC0000000u|(request.DeleteOnClose?0x00010000u:0),0,1,request.DeleteOnClose?0x04000000u:0);
                        if(file.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());response.Handle=Give(pipe,file);
                    }
                    break;
                case "OpenForMove":
                    // The same access, share, creation and flags ContentFileAccess.OpenExisting allows.
                    using(Approve(caller,request.Path))
                    {
                        using var file=NativeFiles.OpenUnbrokered(request.Path,0x80010000u,1,3,0x00200000u);
                        if(file.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());response.Handle=Give(pipe,file);
                    }
                    break;
                case "Move":
                {
                    // The caller's handle is taken over and its current location must be inside an
                    // approved root as well as the destination.
                    using var file=Take(pipe,request.Handle);using(Approve(caller,FinalPath(file)))using(Approve(caller,request.Path))NativeFiles.RenameLocal(file,request.Path);break;
                }
                default:throw new Win32Exception(50,"Unknown request");
            }
        }
        catch(Exception ex)when(ex is not OutOfMemoryException)
        {
            response.Error=ex switch{Win32Exception w=>w.NativeErrorCode,UnauthorizedAccessException=>5,FileNotFoundException=>2,DirectoryNotFoundException=>3,InvalidDataException=>13,IOException io when (io.HResult&0xFFFF0000)==0x80070000=>io.HResult&0xFFFF,_=>31};
            response.ErrorReason=ex.Message.Length>256?ex.Message[..256]:ex.Message;response.Handle=0;
        }
        return response;
    }
    /// <summary>
    /// The path must lie below a content folder of an enrolled root of this caller. The parent
    /// chain is pinned, which rejects junctions, and the root must still have its enrolled identity.
    /// </summary>
    IDisposable Approve(SecurityIdentifier caller,string path)
    {
        if(string.IsNullOrEmpty(path)||!Path.IsPathFullyQualified(path)||Path.GetFullPath(path)!=path)throw new Win32Exception(123);
        foreach(var root in store.Read().Consumers.Where(c=>c.Sid==caller.Value).SelectMany(c=>c.Roots))
        {
            var relative=Path.GetRelativePath(root.Path,path);
            if(relative=="."||relative.StartsWith("..",StringComparison.Ordinal)||Path.IsPathRooted(relative))continue;
            if(!relative.Split(Path.DirectorySeparatorChar).Any(c=>ContentFolders.Contains(c,StringComparer.OrdinalIgnoreCase)))continue;
            var chain=NativeFiles.PinAncestors(Path.GetDirectoryName(path)!);
            try{using var pin=new DirectoryPin(root.Path);if(pin.Identity!=root.Identity)throw new UnauthorizedAccessException("DCS identity changed");return chain;}
            catch{chain.Dispose();throw;}
        }
        throw new UnauthorizedAccessException("Path is outside the approved DCS content");
    }
    long Give(NamedPipeServerStream pipe,SafeFileHandle file)
    {
        using var client=Client(pipe);
        if(!DuplicateHandle(GetCurrentProcess(),file.DangerousGetHandle(),client.DangerousGetHandle(),out var target,0,false,2))throw new Win32Exception(Marshal.GetLastWin32Error());
        return target.ToInt64();
    }
    SafeFileHandle Take(NamedPipeServerStream pipe,long handle)
    {
        using var client=Client(pipe);
        if(handle<=0||!DuplicateHandle(client.DangerousGetHandle(),(IntPtr)handle,GetCurrentProcess(),out var own,0,false,2))throw new Win32Exception(handle<=0?6:Marshal.GetLastWin32Error());
        return new SafeFileHandle(own,true);
    }
    static SafeProcessHandle Client(NamedPipeServerStream pipe)
    {
        // PROCESS_DUP_HANDLE on the process at the other end of this pipe instance.
        if(!GetNamedPipeClientProcessId(pipe.SafePipeHandle,out uint pid))throw new Win32Exception(Marshal.GetLastWin32Error());
        var process=OpenProcess(0x0040,false,pid);if(process.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());return process;
    }
    [DllImport("kernel32.dll",EntryPoint="GetFinalPathNameByHandleW",SetLastError=true,CharSet=CharSet.Unicode)] static extern uint GetFinalPathNameByHandle(SafeFileHandle file,char[] buffer,uint size,uint flags);
    static string FinalPath(SafeFileHandle file)
    {
        var buffer=new char[32768];uint n=GetFinalPathNameByHandle(file,buffer,(uint)buffer.Length,0);if(n==0||n>=buffer.Length)throw new Win32Exception(Marshal.GetLastWin32Error());
        var path=new string(buffer,0,(int)n);return path.StartsWith(@"\\?\UNC\",StringComparison.Ordinal)?@"\\"+path[8..]:path.StartsWith(@"\\?\",StringComparison.Ordinal)?path[4..]:path;
    }
}
