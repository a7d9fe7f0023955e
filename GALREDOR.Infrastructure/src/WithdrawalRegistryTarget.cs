namespace GALREDOR.Infrastructure;

/// <summary>One registry target entry considered during withdrawal.</summary>
public sealed class WithdrawalRegistryTarget
{
    /// <summary>
    /// Stored as an int, not a bool; this type puts no limit on its values.
    /// </summary>
    public int Enabled { get; set; }
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "";
}
