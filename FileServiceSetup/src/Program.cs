using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using GALREDOR.Infrastructure;

/// <summary>
/// app\file-service-setup.exe: run elevated by FileServiceRegistration.Configure, it installs the
/// file service and enrolls a request; started by the service manager with --service, it is the
/// service and runs FileAccessServer.
/// </summary>
static class Program {
    const string Name = "file-service-setup";
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--service") { ServiceBase.Run(new FileService()); return 0; }
        // Configure passes /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /OPSREQUEST="<request>"; only the
        // request is read, and nothing is ever shown.
        var request = args.FirstOrDefault(a => a.StartsWith("/OPSREQUEST=", StringComparison.OrdinalIgnoreCase))?["/OPSREQUEST=".Length..].Trim('"');
        if (string.IsNullOrEmpty(request)) return 2;
        try
        {
            FileServicePolicyStore.InitializeMachineDirectory();
            FileServicePolicyStore.InitializeBinaryDirectory();
            var binaries = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ContentFileAccess.ServiceDirectoryName);
            var installed = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ContentFileAccess.ServiceName);
            // A running earlier copy holds its files open, so it is stopped before they are replaced.
            if (installed != null && installed.Status != ServiceControllerStatus.Stopped) { installed.Stop(); installed.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
            foreach (var file in ServiceFiles())
            {
                var target = Path.Combine(binaries, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), target, true);
            }
            if (installed == null) Sc("create", ContentFileAccess.ServiceName, "binPath=", "\"" + Path.Combine(binaries, Name + ".exe") + "\" --service", "start=", "auto");
            using (var service = new ServiceController(ContentFileAccess.ServiceName)) service.Start();
            // ApproveRequest waits for the started service and enrolls the request through it.
            FileServiceRegistration.ApproveRequest(request);
            return 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return 7; }
    }
    /// <summary>
    /// The files this program needs to run, as its deps.json names them: package assemblies lie
    /// flat in the app folder, the Windows-specific ones under runtimes\.
    /// </summary>
    static IEnumerable<string> ServiceFiles()
    {
        var files = new List<string> { Name + ".exe", Name + ".dll", Name + ".runtimeconfig.json", Name + ".deps.json" };
        using var deps = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, Name + ".deps.json")));
        foreach (var library in deps.RootElement.GetProperty("targets").EnumerateObject().SelectMany(t => t.Value.EnumerateObject()))
        {
            if (library.Value.TryGetProperty("runtime", out var runtime)) files.AddRange(runtime.EnumerateObject().Select(a => Path.GetFileName(a.Name)));
            if (library.Value.TryGetProperty("runtimeTargets", out var native)) files.AddRange(native.EnumerateObject().Where(a => a.Value.GetProperty("rid").GetString()!.StartsWith("win", StringComparison.Ordinal)).Select(a => a.Name));
        }
        return files.Distinct(StringComparer.OrdinalIgnoreCase);
    }
    static void Sc(params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in arguments) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!; process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException("Service registration failed: " + process.ExitCode);
    }
}
/// <summary>
/// The Windows service: FileAccessServer serves the pipe from start until the service is stopped.
/// </summary>
sealed class FileService : ServiceBase {
    readonly CancellationTokenSource stop = new();
    Task? server;
    public FileService() { ServiceName = ContentFileAccess.ServiceName; }
    protected override void OnStart(string[] args) { server = new FileAccessServer().RunAsync(stop.Token); }
    protected override void OnStop() { stop.Cancel(); try { server?.Wait(); } catch (AggregateException) { } }
}
