/*
 * Turns a row's raw German state text and its color signal into what the view binds to: a coarse
 * status word, an optional detail line, a brush and a ready flag. SetState is the only writer of
 * both fields, and it notifies every property derived from them.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File owner: visible translations for installation state and status signal.
public partial class LiveryItem
{
    private string state = "Download ausstehend", color = "Yellow";
    public ContentRights Rights { get; set; }
    public string State => state;
    /// <summary>
    /// Red gives Fehler and Yellow gives In Bearbeitung, whatever the text. Otherwise the four
    /// listed states show Inaktiv and the rest show Aktiv, so Green with Entfernt shows Inaktiv.
    /// </summary>
    public string DisplayState => color switch { "Red" => "Fehler", "Yellow" => "In Bearbeitung", _ => state is "Entfernt" or "Modfreier Modus" or "Mods deaktiviert" or "Bereit · deaktiviert" ? "Inaktiv" : "Aktiv" };
    public string StateDetail => color switch { "Green" when state == "Modfreier Modus" || state == "Mods deaktiviert" => "Mods deaktiviert", "Green" => "", _ when state == "Vorbereitet · DCS beenden" => "Wartet auf DCS-Ende", _ => state };
    public System.Windows.Visibility StateDetailVisibility => StateDetail.Length == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public string Signal => color;
    public System.Windows.Media.Brush StatusBrush => color switch { "Green" => GALREDOR.Admin.StatusPalette.Success, "Yellow" => GALREDOR.Admin.StatusPalette.Warning, _ => GALREDOR.Admin.StatusPalette.Error };
    public bool Ready => color == "Green";
    public void SetState(string value, string signal)
    {
        // An unchanged pair returns early, so no redundant notifications fire.
        if (state == value && color == signal) return;
        state = value; color = signal;
        PropertyChanged?.Invoke(this, new("State"));
        PropertyChanged?.Invoke(this, new("StatusBrush"));
        Notify("DisplayState"); Notify("StateDetail"); Notify("StateDetailVisibility"); Notify("Ready");
    }
}
