/*
 * View-model rows for the settings page: a module row with stored enabled and saving flags, and
 * area rows whose enabled and changeable values are read through delegates that the owner assigns.
 * Only Modmanagement and Backup & Recovery count as available, so every other module shows an
 * empty state and can never be changed. Area rows do not watch their sources, so the owner must
 * call Refresh after the values behind them change, or bindings go stale.
 */
using System;
using System.Collections.ObjectModel;

namespace GALREDOR.Desktop;

// File owner: official area enable/disable rows for module and backup facilities.
public sealed class ModuleSetting : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private bool enabled;
    private bool saving;
    public string Name { get; set; } = "";
    public ObservableCollection<OfficialAreaSetting> Areas { get; set; } = [];
    public bool Enabled
    {
        get => enabled;
        // State derives from Enabled, so both are notified.
        set { enabled = value; PropertyChanged?.Invoke(this, new(nameof(Enabled))); PropertyChanged?.Invoke(this, new(nameof(State))); }
    }
    public bool Saving
    {
        get => saving;
        set { saving = value; PropertyChanged?.Invoke(this, new(nameof(CanChange))); }
    }
    public bool IsAvailable => Name is "Modmanagement" or "Backup & Recovery";
    public bool CanChange => IsAvailable && !Saving;
    public string Icon => Name switch { "Modmanagement" => "\uE8F1", "Backup & Recovery" => "\uE753", "Performance Analyzer" => "\uE9D9", "Auto-Tuner" => "\uE9E9", _ => "\uEA3A" };
    public string State => IsAvailable ? Enabled ? "Aktiv" : "Deaktiviert" : "";
}
public sealed class OfficialAreaSetting : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public string Category { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Until they are assigned, both readers report false, so the area shows Deaktiviert and cannot
    /// be changed.
    /// </summary>
    internal Func<bool> ReadEnabled { get; set; } = () => false;
    internal Func<bool> ReadCanChange { get; set; } = () => false;
    public bool Enabled => ReadEnabled();
    public bool CanChange => ReadCanChange();
    public string State => Enabled ? "Aktiv" : "Deaktiviert";
    internal void Refresh()
    {
        foreach (var name in new[] { nameof(Enabled), nameof(CanChange), nameof(State) })
            PropertyChanged?.Invoke(this, new(name));
    }
}
