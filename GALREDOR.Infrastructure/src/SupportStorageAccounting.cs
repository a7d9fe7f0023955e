namespace GALREDOR.Infrastructure {
  /// <summary>Local storage root role and its path.</summary>
  public sealed class SupportStorageRoot {
    /// <summary>
    /// Role defaults to "LegacyData" when nothing sets it.
    /// </summary>
    public string Role{get;set;}="LegacyData";public string Path{get;set;}="";
  }
  /// <summary>Informational authentication scope.</summary>
  public sealed class SupportStorageScope {
    public string Role{get;set;}="";public string ProfileId{get;set;}="";public string State{get;set;}="Pending";
  }
  /// <summary>One logical authentication copy and its category/version class.</summary>
  public sealed class SupportStorageVersion {
    /// <summary>
    /// Version and Copy default to "Unknown" and "Unclassified" until they are classified.
    /// </summary>
    public string Role{get;set;}="";public string ProfileId{get;set;}="";public string Category{get;set;}="";public string Version{get;set;}="Unknown";public string Copy{get;set;}="Unclassified";
    /// <summary>
    /// Allocated bytes are counted apart from logical bytes, so the two may differ.
    /// </summary>
    public long Files{get;set;}public long LogicalBytes{get;set;}public long AllocatedBytes{get;set;}
  }
}
