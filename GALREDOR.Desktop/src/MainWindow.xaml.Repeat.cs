// Out of the build (Compile Remove): a foreign update probe (UpdateProbeWorkflow, WindowsObservedSystemService, DirectoryNative, StartApplicationUpdate) that the rest of the program does not have; the update-offer poll runs TryAutomaticUpdateProbeAsync of MainWindow.UpdateProbeAndContentAccess.cs.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GALREDOR.Admin;
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Pb = GALREDOR.Protocol;

namespace GALREDOR.Desktop;
public partial class MainWindow:Window, INotifyPropertyChanged
{
/// <summary>
/// Returns true when official access was found revoked or an offer was handed to
/// StartApplicationUpdate. Every early exit returns false.
/// </summary>
async Task<bool> ProbeAutomaticApplicationUpdate(CancellationToken ct)
{
	// TryEnter yields null while another application operation holds the gate. The using releases
	// it when the method ends, including after the awaits.
	using var operation = applicationOperations.TryEnter();
	if(operation is null)return false;
	if(!CanProbeAutomaticUpdate()||signingOut||identity is null||configuration is null||moduleConfiguration is null)return false;
	var output = Path.Combine(dataRoot, "update-probe");
	var probe=new UpdateProbeWorkflow(identity,configuration,dataRoot,output);
	var result=await probe.RunAsync(moduleConfiguration.ApplicationVersion,null,ct);
	if(result.ProcessInterrupted)return false;
	// When an expired lease was kept, authentication restarts on the UI thread and no update
	// follows.
	if(result.ExpiredLeasePreserved)
	{
		Dispatcher.Invoke(()=>StartAuthentication(false));
		return false;
	}
	if(result.OfficialAccessRevoked)return true;
	// An offer without a summary, or one whose RequestId matches PendingOfficialAccessRemoval, is
	// not started.
	if(result.Offer?.Summary is not {} summary||moduleConfiguration.PendingOfficialAccessRemoval==summary.RequestId)return false;
	var system=new WindowsObservedSystemService();
	var managedRoot=system.ResolveAssignedInstallation(dataRoot);
	string? installed=null;
	// With a managed installation, its bin folder is passed to AssertSameIdentity together with
	// the probe output before it is used.
	if(managedRoot is not null)
	{
		installed=Path.Combine(managedRoot,"bin");
		DirectoryNative.AssertSameIdentity(installed,output);
	}
	// Prefers GALREDOR.exe in the installed bin folder and falls back to the copy in the probe
	// output.
	var executable=installed is null||!File.Exists(Path.Combine(installed,"GALREDOR.exe"))
		?Path.Combine(output,"GALREDOR.exe")
		:Path.Combine(installed,"GALREDOR.exe");
	// The handoff runs on the UI thread and is awaited before true is returned.
	_=await Dispatcher.InvokeAsync(()=>StartApplicationUpdate(summary!.RequestId,summary.MinimumLauncherVersion,summary.TargetVersion,executable,output,installed,managedRoot));
	return true;
}
}
