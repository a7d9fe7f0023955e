using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GALREDOR.Presentation;

/// <summary>TextBlock that colors brand names inside its Value text.</summary>
public sealed class BrandTextBlock : TextBlock {
    /// <summary>
    /// The lookarounds stop matches inside longer words; CYVATO_ keeps its whole suffix as one
    /// match.
    /// </summary>
    private static readonly Regex Names = new(@"(?<![\p{L}\p{N}_])(?:Jalreria(?![\p{L}\p{N}_])|CYVATO_[\p{L}\p{N}_]*|CYVATO(?![\p{L}\p{N}_]))", RegexOptions.CultureInvariant);
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(string), typeof(BrandTextBlock), new PropertyMetadata("", Changed));

    public string Value {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
        ((BrandTextBlock)sender).RenderName();
    protected override void OnInitialized(System.EventArgs e) {
        base.OnInitialized(e);
        RenderName();
    }

    /// <summary>
    /// Keeps TextBlock's default Foreground and only adds a callback to it.
    /// </summary>
    static BrandTextBlock() {
        // Render again whenever the effective Foreground changes (notably when
        // a selection applies JgOnAccent), not only on explicit Foreground values.
        ForegroundProperty.OverrideMetadata(typeof(BrandTextBlock), new FrameworkPropertyMetadata(ForegroundProperty.GetMetadata(typeof(TextBlock)).DefaultValue, (sender, args) => {
            var block = (BrandTextBlock)sender;
            // Changes made before initialization are skipped; OnInitialized renders once then.
            if (block.IsInitialized) block.RenderName();
        }));
    }

    private void RenderName() {
        BrandTextBlock instance = this;
        string text = Value ?? "";
        instance.Inlines.Clear();
        // On the accent selection color the text stays plain, without brand colors.
        if (Foreground == TryFindResource("JgOnAccent")) instance.Inlines.Add(new Run(text));
        else AppendBrandText(instance.Inlines, text);
    }

    // Splits text into plain runs and theme-colored brand-name runs; in the long
    // form the number gets its own color.
    public static void AppendBrandText(InlineCollection inlines, string text) {
        int index = 0;
        foreach (Match match in Names.Matches(text)) {
            // A match at the start, or two matches next to each other, adds an empty run.
            inlines.Add(new Run(text[index..match.Index]));
            // The short form is replaced by the long name, not shown as written.
            if (match.Value == "Jalreria") {
                AddBrandRun(inlines, "Jagdgeschwader", "JgText");
                AddBrandRun(inlines, "78", "JgBrownText");
            } else AddBrandRun(inlines, match.Value, "JgText");
            index = match.Index + match.Length;
        }
        inlines.Add(new Run(text[index..]));
    }

    private static void AddBrandRun(InlineCollection inlines, string text, string resource) {
        var run = new Run(text);
        // A plain brush snapshot does not follow runtime theme replacement.
        run.SetResourceReference(TextElement.ForegroundProperty, resource);
        // Split text may be added without clearing first; RenderName clears before calling this.
        inlines.Add(run);
    }
}
