namespace GALREDOR.Desktop;

// File owner: selection state of mod rows.
public sealed class ModItem : LiveryItem
{
    private bool selected;
    public bool Selected => selected;
    /// <summary>Ids of the catalog entries this row stands for.</summary>
    public string[] Catalog { get; set; } = [];
    /// <summary>
    /// A removed mod always offers activation, whatever its selection.
    /// </summary>
    public string ActionLabel => !Removed && selected ? "Deaktivieren" : "Aktivieren";
    /// <summary>
    /// Setting the same value again raises no notifications.
    /// </summary>
    public void SetSelected(bool value)
    {
        if (selected == value) return;
        selected = value;
        Notify(nameof(Selected)); Notify(nameof(ActionLabel));
    }
}
