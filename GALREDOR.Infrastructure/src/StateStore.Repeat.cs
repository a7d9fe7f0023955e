// Repeat of the top-level WithdrawalRegistryTarget (WithdrawalRegistryTarget.cs), moved out of StateStore.cs;
// kept out of the build (see GALREDOR.Infrastructure.csproj), the top-level class with properties is the one built.
namespace GALREDOR.Infrastructure;

public sealed partial class StateStore
{
    internal sealed class WithdrawalRegistryTarget{public string Id="";public string Path="";public string Kind="";public int Enabled;}
}
