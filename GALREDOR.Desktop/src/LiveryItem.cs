namespace GALREDOR.Desktop;

// File owner: install and remove action visibility of content rows.
public partial class LiveryItem
{
    /// <summary>
    /// Exactly one of the install and remove actions is visible, depending on Removed.
    /// </summary>
    public bool Removed { get; set; }
    public System.Windows.Visibility InstallVisibility => Removed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility RemoveVisibility => Removed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
}
