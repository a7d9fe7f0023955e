using System.Windows;

namespace GALREDOR.Desktop;

public partial class MainWindow
{
    // The account button opens the menu; section changes and the guide close it again.
    void ToggleAccountMenu(object sender, RoutedEventArgs e) =>
        AccountMenu.Visibility = AccountMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
}
