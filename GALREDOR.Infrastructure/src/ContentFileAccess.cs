/*
 * Sends file operations to a local file service over a named pipe when direct access is denied in
 * content folders. CreateNew tries the file system first and falls back to the service only for
 * paths that Candidate accepts. Call sends one length-prefixed request and reads one response
 * within 15 seconds. Connect accepts a pipe only if its server process matches the expected one.
 * File handles travel as raw integers and are wrapped in SafeFileHandle on the client side.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GALREDOR.Infrastructure {
 public sealed class ContentEvidenceException:IOException,GALREDOR.Protocol.ILocalDiagnosticFailure { public GALREDOR.Protocol.LocalFailureEvidence Evidence{get;}
 /// <summary>
 /// The stored Evidence is the result of an encode/decode round trip through Wire, not the argument
 /// object itself, and it is taken after validation.
 /// </summary>
 public ContentEvidenceException(GALREDOR.Protocol.LocalFailureEvidence evidence,Exception? inner=null):base("Content evidence rejected: "+evidence.Kind,inner){GALREDOR.Protocol.DiagnosticEvidence.Validate(evidence);Evidence=GALREDOR.Protocol.Wire.Decode<GALREDOR.Protocol.LocalFailureEvidence>(GALREDOR.Protocol.Wire.Encode<GALREDOR.Protocol.LocalFailureEvidence>(evidence));}}
 public static class ContentFileAccess {
  internal static string PipeName="GALREDOR.FileService.v1";
  internal static uint FixtureServerProcess;
  public const string ServiceName="GALREDOR.FileService",ServiceDirectoryName="GALREDOR FileService";
  [DllImport("kernel32.dll",EntryPoint="CreateFileW",SetLastError=true,CharSet=CharSet.Unicode)] static extern SafePipeHandle OpenPipe(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
  [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint pid);
  public static bool Enabled { get; set; }
  /// <summary>
  /// Matches whole path components only, ignoring case. "C:\Games\Mods\a.lua" has the component
  /// "Mods", so it matches; "C:\MyMods\a.lua" does not. When Enabled is false, every path is
  /// rejected.
  /// </summary>
  internal static bool Candidate(string path){if(!Enabled)return false;foreach(string c in Path.GetFullPath(path).Split(Path.DirectorySeparatorChar)) if(c.Equals(".GALREDOR",StringComparison.OrdinalIgnoreCase)||c.Equals("Bazar",StringComparison.OrdinalIgnoreCase)||c.Equals("CoreMods",StringComparison.OrdinalIgnoreCase)||c.Equals("Mods",StringComparison.OrdinalIgnoreCase))return true;return false;}
  internal static FileAccessResponse Call(FileAccessRequest request) => CallAsync(request).GetAwaiter().GetResult();
  /// <summary>
  /// One 15-second token covers connecting, writing and reading. Disposing the pipe on timeout
  /// unblocks a pending read. The filter turns timeouts, cancellations, and disposal or IO failures
  /// after the timeout into FileServiceUnavailableException, while other errors, including
  /// service-reported Win32Exceptions, pass through.
  /// </summary>
  private static async Task<FileAccessResponse> CallAsync(FileAccessRequest request){ using CancellationTokenSource timeout=new(TimeSpan.FromSeconds(15)); try{
   using NamedPipeClientStream pipe=await Connect(timeout.Token).ConfigureAwait(false);
   using CancellationTokenRegistration cancellation=timeout.Token.Register(pipe.Dispose);
   await FileAccessWire.Write(pipe,request,timeout.Token).ConfigureAwait(false);
   FileAccessResponse r=await FileAccessWire.Read<FileAccessResponse>(pipe,timeout.Token).ConfigureAwait(false);
   // A response with a version other than 1 is rejected. A nonzero Error is raised as a
   // Win32Exception carrying the service's reason.
   if(r.Version!=1)throw new IOException("Incompatible local file service");if(r.Error!=0)throw new Win32Exception(r.Error,"GALREDOR Systemdienst: "+r.ErrorReason);return r;
  }catch(Exception ex) when(ex is TimeoutException or OperationCanceledException || (timeout.IsCancellationRequested&&ex is ObjectDisposedException or IOException))
  {throw new FileServiceUnavailableException(ex);} }
  /// <summary>
  /// Tries up to 25 times, 100 ms apart. Only the two listed error codes lead to a retry; any other
  /// failure throws immediately. Running out of attempts throws TimeoutException.
  /// </summary>
  private static async Task<NamedPipeClientStream> Connect(CancellationToken ct){ for(int attempt=0;attempt<25;attempt++){ct.ThrowIfCancellationRequested();SafePipeHandle h=OpenPipe(@"\\.\pipe\"+PipeName,0x0012019Bu,0,IntPtr.Zero,3,0x40000000u|0x00100000u|0x00010000u,IntPtr.Zero);
   // The server process id must be nonzero and equal FixtureServerProcess when that is set,
   // otherwise the running service's id. On mismatch, the handle is disposed before the exception
   // leaves. On success, the stream takes ownership of the handle.
   if(!h.IsInvalid){try{if(!GetNamedPipeServerProcessId(h,out uint pid)||pid==0||pid!=(FixtureServerProcess!=0?FixtureServerProcess:FileServiceControl.RunningProcessId()))throw new UnauthorizedAccessException("Unexpected local file service owner");return new NamedPipeClientStream(PipeDirection.InOut,true,true,h);}catch{h.Dispose();throw;}}int err=Marshal.GetLastWin32Error();h.Dispose();if(err!=2&&err!=231)throw new Win32Exception(err,"Opening the local file-service pipe failed");await Task.Delay(100,ct).ConfigureAwait(false);} throw new TimeoutException();
  }
  /// <summary>
  /// Only one exact combination of access, share, creation and flags is forwarded. Any other
  /// combination fails with error 5 without contacting the service. A nonpositive returned handle
  /// is rejected.
  /// </summary>
  internal static SafeFileHandle OpenExisting(string path,uint access,uint share,uint creation,uint flags){ if(access!=0x80010000||share!=1||creation!=3||flags!=0x00200000)throw new Win32Exception(5);FileAccessResponse r=Call(new FileAccessRequest{Action="OpenForMove",Path=Path.GetFullPath(path)});if(r.Handle<=0)throw new IOException("Missing local file handle");
   return new SafeFileHandle((IntPtr)r.Handle,true);}
  /// <summary>
  /// The fallback runs only when direct creation is denied and the path is a candidate. The service
  /// receives DeleteOnClose, and the returned stream is opened for synchronous IO.
  /// </summary>
  public static FileStream CreateNew(string path,bool deleteOnClose=false){try{return new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,64*1024,deleteOnClose?FileOptions.DeleteOnClose:FileOptions.None);}catch(UnauthorizedAccessException) when(Candidate(path)){var r=Call(new FileAccessRequest{Action="CreateNew",Path=Path.GetFullPath(path),DeleteOnClose=deleteOnClose});if(r.Handle<=0)throw new IOException("Missing local staging handle");return new FileStream(new SafeFileHandle((IntPtr)r.Handle,true),FileAccess.ReadWrite,64*1024,false);}}
  internal static void CreateDirectory(string path){Call(new FileAccessRequest{Action="CreateDirectory",Path=Path.GetFullPath(path)});}
  /// <summary>
  /// The reference count keeps the handle from being closed while its raw value is in transit. It
  /// is released only if it was actually added.
  /// </summary>
  internal static void Rename(SafeFileHandle file,string destination){bool added=false;try{file.DangerousAddRef(ref added);Call(new FileAccessRequest{Action="Move",Path=Path.GetFullPath(destination),Handle=file.DangerousGetHandle().ToInt64()});}finally{if(added)file.DangerousRelease();}}
  /// <summary>
  /// Reports false for the listed failure types; any other exception still propagates.
  /// </summary>
  public static bool IsAvailable(){try{return Call(new FileAccessRequest{Action="Ping"}).Version==1;}catch(Exception ex) when(ex is IOException or Win32Exception or FileServiceUnavailableException){return false;}}
 }
 public sealed class FileServiceUnavailableException:UnauthorizedAccessException{internal FileServiceUnavailableException(Exception error):base("The local OPS file service is unavailable.",error){}}
 public sealed class FileAccessRequest { public int Version{get;set;}=1;public string Action{get;set;}="";public string Path{get;set;}="";public long Handle{get;set;}public bool DeleteOnClose{get;set;}public FileAccessConsumer Consumer{get;set;}}
 public sealed class FileAccessResponse { public int Version{get;set;}=1;public string BuildVersion{get;set;}=typeof(FileAccessServer).Assembly.GetName().Version!.ToString(3);public int Error{get;set;}public string ErrorReason{get;set;}="";public long Handle{get;set;}public SupportStorageReport? Storage{get;set;}public bool Configured{get;set;} }
 /// <summary>
 /// A frame is a 4-byte length in BitConverter's machine byte order, followed by the encoded
 /// payload of at most 32768 bytes.
 /// </summary>
 internal static class FileAccessWire { internal static async Task Write<T>(Stream pipe,T value,CancellationToken ct){byte[] bytes=Protocol.Wire.Encode(value);if(bytes.Length>32768)throw new InvalidDataException("Local command limit");byte[] prefix=BitConverter.GetBytes(bytes.Length);await pipe.WriteAsync(prefix,0,4,ct).ConfigureAwait(false);await pipe.WriteAsync(bytes,0,bytes.Length,ct).ConfigureAwait(false);await pipe.FlushAsync(ct).ConfigureAwait(false);}
 /// <summary>
 /// The length is checked against 2 to 32768 before the buffer is allocated, so a bad prefix cannot
 /// force a large allocation.
 /// </summary>
 internal static async Task<T> Read<T>(Stream pipe,CancellationToken ct){byte[] prefix=new byte[4];await ReadExactly(pipe,prefix,ct).ConfigureAwait(false);int length=BitConverter.ToInt32(prefix,0);if(length<2||length>32768)throw new InvalidDataException("Local command limit");byte[] bytes=new byte[length];await ReadExactly(pipe,bytes,ct).ConfigureAwait(false);return Protocol.Wire.Decode<T>(bytes);}
 /// <summary>
 /// ReadAsync may return fewer bytes than asked, so it loops. A zero-byte read means the peer
 /// closed early.
 /// </summary>
 private static async Task ReadExactly(Stream pipe,byte[] bytes,CancellationToken ct){int offset=0;while(offset<bytes.Length){int n=await pipe.ReadAsync(bytes,offset,bytes.Length-offset,ct).ConfigureAwait(false);if(n==0)throw new EndOfStreamException();offset+=n;}}
 }
 public sealed class ContentFolderAccessException:UnauthorizedAccessException
 { public DcsPathKind TargetKind{get;}
  internal ContentFolderAccessException(DcsPathKind kind,Exception inner):base("Windows denied access to the content preparation folder.",inner){TargetKind=kind;}
  /// <summary>
  /// Denial counts both as the managed exception and as a Win32Exception with native code 5.
  /// </summary>
  internal static bool Denied(Exception error){return error is UnauthorizedAccessException || (error is Win32Exception w && w.NativeErrorCode==5);}
  internal static void CheckWorkspace(string work,DcsPathKind kind)
  {
   // The probe file has a random name and is deleted on close. Only access denial is wrapped with
   // the folder kind; other failures pass through unchanged.
   try { using var pin=NativeFiles.PinOrCreateAncestors(work);using(var probe=ContentFileAccess.CreateNew(Path.Combine(work,".access-"+Guid.NewGuid().ToString("N")),true)){} }
   catch(Exception ex) when(Denied(ex)) { throw new ContentFolderAccessException(kind,ex); }
  }
 }
 internal sealed class ContentIdentityRecovery
 { public int Schema{get;set;}=1; public string Phase{get;set;}="Prepared"; public long StartedUtc{get;set;} public long? CompletedUtc{get;set;} public string StateIdentity{get;set;}=""; public ModGroupJournal Before{get;set;}=new(); public ModGroupJournal After{get;set;}=new(); public Dictionary<string,ModOverlayJournal> Children{get;set;}=new(); }
}
