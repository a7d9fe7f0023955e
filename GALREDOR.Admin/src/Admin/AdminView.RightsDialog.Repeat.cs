/*
 * Builds and shows a modal dialog in code for a package's rights details and evidence, with an
 * optional package name and kind. Only a successful Confirm yields a RightsEdit; Cancel, Escape or
 * closing the window return null.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GALREDOR.Presentation;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    // Zentraler Dialog für Rechteangaben und Nachweis. Abbrechen liefert kein Ergebnis.
    RightsEdit? ShowRightsDialog(string package, ContentRights? rights, string evidence, ComboBox? kind)
    {
        // TextField appends its label and box to layout in call order, so the order of the calls
        // below is the order on screen.
        var layout = new StackPanel { Margin = new Thickness(14) }; TextBox TextField(string label, string value, int limit, bool multi = false)
        {
            layout.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });
            var box = Box(value); box.MaxLength = limit; box.AcceptsReturn = multi; box.TextWrapping = TextWrapping.Wrap;
            // Only the notice field is multiline. It is at least 100 high, with vertical scrolling
            // disabled.
            if (multi) { box.MinHeight = 100; box.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled; } layout.Children.Add(box); return box;
        }
        // The length limits are 160 for creator, 240 for source, 240 for basis, 1200 for notice
        // and 160 for evidence.
        var creator = TextField("Ersteller", rights?.Creator ?? "", 160); var source = TextField("Quelle", rights?.Source ?? "", 240); var basis = TextField("Rechtsgrundlage", rights?.DistributionBasis ?? "", 240); var notice = TextField("Hinweis", rights?.Notice ?? "", 1200, true); var proof = TextField("Nachweis", evidence, 160);
        // The caller's ComboBox is placed in this dialog's layout itself, so in WPF it must not
        // already have another parent.
        TextBox? packageName = null; if (kind != null) { packageName = TextField("Rechtebezogener Paketname", package, 120); layout.Children.Add(new TextBlock { Text = "Rechtebezogene Paketart", Margin = new Thickness(0, 8, 0, 4) }); layout.Children.Add(kind); }
        var message = new TextBlock { Foreground = System.Windows.Media.Brushes.DarkRed, TextWrapping = TextWrapping.Wrap }; layout.Children.Add(message);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment=System.Windows.HorizontalAlignment.Right, Margin=new Thickness(0,12,0,0)}; layout.Children.Add(actions);
        // Cancel is added before Confirm, so Confirm sits rightmost.
        var save = new Button{Content=BusinessText.Confirm,MinWidth=100,Padding=new Thickness(10,2,10,2),FontWeight=FontWeights.Normal}; var cancel = new Button{Content=BusinessText.Cancel,MinWidth=100,Padding=new Thickness(10,2,10,2),FontWeight=FontWeights.Normal,Margin=new Thickness(0,0,8,0)}; actions.Children.Add(cancel); actions.Children.Add(save);
        var window = new Window{Title = "Rechte und Nachweis", Content = layout, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, ShowInTaskbar=false, WindowStartupLocation=WindowStartupLocation.CenterOwner};
        // If this view is not hosted in a window, the application's main window becomes the owner.
        window.Owner = Window.GetWindow(this); if (window.Owner == null) window.Owner = Application.Current.MainWindow;
        // Only this handler sets result and DialogResult to true. On a failed check the dialog
        // stays open and shows the message instead.
        RightsEdit? result = null; save.Click += (_, _) => { try
        {
            // All fields are trimmed except the notice, which keeps its text as typed.
            var rights = new ContentRights { Creator = creator.Text.Trim(), Source = source.Text.Trim(), DistributionBasis = basis.Text.Trim(), Notice = notice.Text };
            // An edited package name must have 1 to 120 characters and no control characters; any
            // failure is reported with the same generic message.
            ContentRightsRules.Validate(rights); ContentRightsRules.Evidence(proof.Text.Trim()); var name = packageName?.Text.Trim() ?? package; if (packageName != null && (name.Length == 0 || name.Length > 120 || name.Any(char.IsControl))) throw new InvalidDataException();
            // With no kind box the kind stays null; the null-conditional access leaves it null
            // instead of reading a selection.
            result = new RightsEdit { Name = name, Rights = rights, Evidence = proof.Text.Trim(), Kind = (string?)kind?.SelectedItem }; window.DialogResult = true;
        } catch (InvalidDataException) { message.Text = "Eine Angabe ist zu lang oder enthält ungültige Zeichen."; } }; cancel.Click += (_, _) => window.DialogResult = false; window.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { window.DialogResult = false; e.Handled = true; } }; return window.ShowDialog() == true ? result : null;
    }
}
