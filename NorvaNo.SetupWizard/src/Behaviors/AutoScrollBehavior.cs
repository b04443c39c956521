/*
 * Adds an attached on/off switch for a TextBox that, while on, moves the caret to the end of the
 * text each time the Text property changes. Turning it on subscribes one shared static handler to
 * that box's PropertyChanged event, and turning it off removes it. The class handler is registered
 * once, in the static constructor.
 */
using Avalonia;
using Avalonia.Controls;

namespace NorvaNo.SetupWizard.Behaviors;

public static class AutoScrollBehavior
{
    public static readonly AttachedProperty<bool> AutoScrollProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>(
            "AutoScroll",
            typeof(AutoScrollBehavior),
            defaultValue: false);

    static AutoScrollBehavior()
    {
        AutoScrollProperty.Changed.AddClassHandler<TextBox>(OnAutoScrollChanged);
    }

    public static bool GetAutoScroll(TextBox element) => element.GetValue(AutoScrollProperty);
    public static void SetAutoScroll(TextBox element, bool value) => element.SetValue(AutoScrollProperty, value);

    private static void OnAutoScrollChanged(TextBox textBox, AvaloniaPropertyChangedEventArgs e)
    {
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
        if (e.Property == TextBox.TextProperty && sender is TextBox textBox)
        {
            var text = textBox.Text;
            var length = text?.Length ?? 0;
            // Putting the caret at the text length, for example index 12 for 12 characters, places
            // it after the last character; null text gives index 0.
            textBox.CaretIndex = length;
        }
    }
}
