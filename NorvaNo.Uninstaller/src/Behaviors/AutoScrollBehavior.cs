using Avalonia;
using Avalonia.Controls;

namespace NorvaNo.Uninstaller.Behaviors;

/// <summary>
/// Automatically scrolls the bound <see cref="TextBox"/> to its end after every text change.
/// </summary>
public static class AutoScrollBehavior
{
    public static readonly AttachedProperty<bool> AutoScrollProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>(
            "AutoScroll", typeof(AutoScrollBehavior));

    static AutoScrollBehavior()
    {
        // One class handler, registered once when the type is first used, serves every TextBox
        // that sets the attached property.
        AutoScrollProperty.Changed.AddClassHandler<TextBox>(OnAutoScrollChanged);
    }

    public static bool GetAutoScroll(TextBox element) =>
        element.GetValue(AutoScrollProperty);

    public static void SetAutoScroll(TextBox element, bool value) =>
        element.SetValue(AutoScrollProperty, value);

    private static void OnAutoScrollChanged(TextBox textBox, AvaloniaPropertyChangedEventArgs e)
    {
        // Only a change to true subscribes; any other value detaches, so setting the property to
        // false stops the scrolling.
        if (e.NewValue is true)
        {
            textBox.PropertyChanged += OnTextBoxPropertyChanged;
        }
        else
        {
            textBox.PropertyChanged -= OnTextBoxPropertyChanged;
        }
    }

    private static void OnTextBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only react to Text changes (ignore unrelated properties like focus/IsVisible).
        if (e.Property != TextBox.TextProperty) return;
        if (sender is not TextBox tb) return;
        // Scroll to end: set CaretIndex to the end of text. TextBox auto-scrolls
        // to follow the caret position.
        var len = tb.Text?.Length ?? 0;
        // Null text counts as length 0, so an empty log keeps the caret at the start.
        tb.CaretIndex = len;
    }
}
