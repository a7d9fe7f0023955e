/*
 * Identity fields of a content row and the notification hook that the other partial parts call;
 * Notify raises PropertyChanged by name and does nothing without subscribers.
 */
using System.ComponentModel;

namespace GALREDOR.Desktop;

// File owner: identity and change notification of content rows.
public partial class LiveryItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public string Id { get; set; } = "";
    public string Payload { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Aircraft { get; set; } = "";
}
