using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SmartManagement.Client.Wpf.Services.Input;

/// <summary>
/// Commits any pending edit on the focused text control before a command runs.
/// 
/// A text box / combobox usually writes back to its binding only when it loses
/// focus. A toolbar / ribbon button can run its command before that happens, so
/// the command would read the stale previous value.
/// 
/// Rather than guard every toolbar button, we commit the pending edit on every
/// button click and on every shortcut keystroke, so every command sees typed data.
/// </summary>
public static class PendingEditCommitter
{
    /// <summary>
    /// Call once. Each call adds another pair of class handlers for the life of the process, and
    /// every commit would then run once per registration.
    /// </summary>
    public static void Register()
    {
        // Every button click — toolbar, ribbon, grid command bar, dialog OK button.
        // handledEventsToo is true so e.Handled=true set elsewhere cannot prevent the commit.
        EventManager.RegisterClassHandler(
            typeof(ButtonBase),
            ButtonBase.ClickEvent,
            new RoutedEventHandler((_, _) => Commit()),
            handledEventsToo: true);

        // Keyboard shortcuts (Ctrl/Alt combinations and function keys) on any window.
        EventManager.RegisterClassHandler(
            typeof(Window),
            UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(OnPreviewKeyDown),
            handledEventsToo: true);
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held (or for F10) the real key is reported as SystemKey — normalise.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Enter commits a single-line TextBox; a multiline one (AcceptsReturn) uses it
        // for a new line.
        if (key == Key.Enter &&
            Keyboard.FocusedElement is TextBox textBox &&
            !textBox.AcceptsReturn)
        {
            // Return so an Enter pressed with Ctrl or Alt commits only once.
            Commit();
            return;
        }

        // Ctrl or Alt combinations and function keys are shortcuts; pressing Ctrl or
        // Alt alone is not.
        var mods = Keyboard.Modifiers;
        var ctrlOrAlt = (mods & (ModifierKeys.Control | ModifierKeys.Alt)) != 0;
        // F1 to F24 are contiguous values in Key, so a range check covers them all.
        var specialKey = key >= Key.F1 && key <= Key.F24;
        var modifierKey = key == Key.LeftCtrl || key == Key.RightCtrl ||
                          key == Key.LeftAlt || key == Key.RightAlt;
        // While Ctrl or Alt is held, Modifiers already reports it, so without this check pressing
        // the modifier key alone would commit.
        if ((ctrlOrAlt || specialKey) && !modifierKey)
        {
            Commit();
        }
    }

    /// <summary>
    /// Flushes the currently displayed value into its binding.
    /// </summary>
    public static void Commit()
    {
        var focused = Keyboard.FocusedElement;

        // The text box keeps the caret; its focus target is the editing field.
        if (focused is TextBox focusedTextBox)
        {
            // A DatePicker edits through an inner TextBox; the typed text must be
            // parsed into SelectedDate, which is what the caller reads.
            var picker = FindParent<DatePicker>(focusedTextBox);
            if (picker is not null)
            {
                if (string.IsNullOrWhiteSpace(focusedTextBox.Text))
                {
                    // Blank text clears the date rather than keeping the old one.
                    picker.SelectedDate = null;
                }
                else if (DateTime.TryParse(
                             focusedTextBox.Text,
                             System.Globalization.CultureInfo.CurrentCulture,
                             System.Globalization.DateTimeStyles.None,
                             out var parsedDate))
                {
                    picker.SelectedDate = parsedDate;
                }

                // Text that does not parse leaves SelectedDate unchanged, and the method still
                // returns so the TextBox binding below is never used for a DatePicker.
                return;
            }

            if (!focusedTextBox.IsReadOnly)
            {
                var binding = focusedTextBox.GetBindingExpression(TextBox.TextProperty);
                if (binding is not null)
                {
                    binding.UpdateSource();
                    // A TextBox without its own Text binding falls through, so an editable
                    // ComboBox's inner TextBox reaches the ComboBox check below.
                    return;
                }
            }
        }

        // When editable, the ComboBox's own TextBox is the real focus target.
        if (focused is DependencyObject dependencyObject)
        {
            var comboBox = FindParent<ComboBox>(dependencyObject);
            // Only an editable ComboBox holds typed text that can differ from its bound Text.
            if (comboBox is not null && comboBox.IsEditable)
            {
                var binding = comboBox.GetBindingExpression(ComboBox.TextProperty);
                binding?.UpdateSource();
            }
        }
    }

    private static T? FindParent<T>(DependencyObject? element)
        where T : DependencyObject
    {
        var current = element;

        while (current is not null)
        {
            // The element itself is checked first, so a focused ComboBox matches without walking
            // up.
            if (current is T match)
            {
                return match;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
