using GALREDOR.Core;
using GALREDOR.Protocol;
using Xunit;

namespace GALREDOR.Tests;

public class EnumVocabularyTests
{
    [Fact]
    public void AliasesShareTheOriginalValueAndToStringKeepsTheOriginalName()
    {
        Assert.Equal(DiagnosticWorkflow.Backend, DiagnosticWorkflow.Refresh);
        Assert.Equal(DiagnosticWorkflow.Update, DiagnosticWorkflow.ApplicationUpdate);
        Assert.Equal(DiagnosticAction.Started, DiagnosticAction.Begin);
        Assert.Equal(DiagnosticLevel.Warning, DiagnosticLevel.Maximum);
        Assert.Equal(DiagnosticFailure.Access, DiagnosticFailure.Denied);
        string[] workflows = ["Application", "Authentication", "Membership", "Backend", "Catalog", "Download", "Publisher", "Livery", "Mod", "Installation", "Activation", "Ownership", "Restore", "Management", "Uninstall", "Update", "UpdateRollback", "Discovery", "Mapping", "Diagnostics", "General", "HttpResponse", "IntegrationCheck"];
        for (var i = 0; i < workflows.Length; i++) Assert.Equal(workflows[i], ((DiagnosticWorkflow)i).ToString());
        Assert.Equal("Failed", DiagnosticAction.Timeout.ToString());
        Assert.Equal(OperationStage.Committing, OperationStage.Swapped);
        Assert.Equal("RecoveryRequired", OperationStage.RollbackRequired.ToString());
        Assert.Equal(FileProvenance.OPSInstalled, FileProvenance.Installation);
    }

    [Fact]
    public void EveryWorkflowAndActionHasGermanText()
    {
        foreach (var workflow in Enum.GetValues<DiagnosticWorkflow>())
            foreach (var action in Enum.GetValues<DiagnosticAction>())
                Assert.DoesNotContain("  ", DiagnosticRules.Description(new DiagnosticRecord { OperationId = Guid.NewGuid().ToString("N"), Workflow = workflow, Action = action }));
        Assert.Equal("HTTP-Antwort: gestartet", DiagnosticRules.Description(new DiagnosticRecord { OperationId = Guid.NewGuid().ToString("N"), Workflow = DiagnosticWorkflow.HttpResponse, Action = DiagnosticAction.Start }));
    }

    [Fact]
    public void ClientChangeAliasesSelectTheirBitAndAllCoversEveryBit()
    {
        Assert.Equal(ClientChanges.Passwords, ClientChanges.PasswordCredential);
        var every = ClientChanges.None;
        foreach (var change in Enum.GetValues<ClientChanges>()) if (change != ClientChanges.All) every |= change;
        Assert.Equal(ClientChanges.All, every);
    }
}
