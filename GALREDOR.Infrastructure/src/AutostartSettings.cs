/*
 * Reports and changes whether a command is registered to start automatically, through an injected
 * store, and refuses to touch an entry whose command is neither the current one nor a listed
 * earlier one. With the background check on, the command stays registered even when disabled, so
 * the separate session preference carries the choice and not the entry itself.
 */
using System.IO;
using System.Linq;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class AutostartSettings
{
    private readonly IAutostartStore store;
    private readonly string command;
    private readonly string[] previousCommands;
    private readonly bool backgroundCheck;

    public AutostartSettings(IAutostartStore store, string command, params string[] previousCommands)
        : this(store, command, false, previousCommands) { }

    public AutostartSettings(IAutostartStore store, string command,
        bool backgroundCheck, params string[] previousCommands)
    {
        // Only the session store can read the preference back, and Enabled needs that in this
        // mode.
        if (backgroundCheck && store is not ISessionAutostartStore)
            throw new ArgumentException("Session preference store required");
        this.store = store;
        this.command = command;
        this.backgroundCheck = backgroundCheck;
        this.previousCommands = previousCommands;
    }

    /// <summary>
    /// Null never matches, and case is ignored, so an earlier command written with different letter
    /// case still counts as ours.
    /// </summary>
    private bool Recognized(string? value) => value is not null && (
        string.Equals(value, command, StringComparison.OrdinalIgnoreCase) ||
        previousCommands.Any(previous => string.Equals(value, previous, StringComparison.OrdinalIgnoreCase)));

    public bool Enabled
    {
        get
        {
            var current = store.ReadCommand();
            if (!backgroundCheck) return Recognized(current);
            if (current is not null && !Recognized(current))
                throw new IOException("Unrecognized autostart entry preserved");
            // When no preference is saved, the result falls back to whether our command is
            // registered.
            return ((ISessionAutostartStore)store).ReadPreference()
                ?? Recognized(current);
        }
    }

    public void Apply(bool enabled)
    {
        var current = store.ReadCommand();
        // An entry that isn't ours is left in place, and the call fails before anything is
        // written.
        if (current is not null && !Recognized(current))
            throw new IOException("Unrecognized autostart entry preserved");
        // Keep autostart registered while the background check is requested,
        // independent of the enabled preference.
        store.WriteCommand(enabled || backgroundCheck ? command : null);
        // If saving the preference fails, the previous entry, which may be null, is written back
        // before rethrowing. Example: with the background check on, Apply(false) keeps the command
        // registered, and only the preference records false.
        try { store.WritePreference(enabled); }
        catch { store.WriteCommand(current); throw; }
    }
}
