using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ChestnyZnakCli;

/// <summary>
/// The paste shortcuts, Ctrl+V and Shift+Insert. In a text editor they paste into the editor;
/// elsewhere the windows take them as a paste of a code list (ClipboardCodes.IsListPaste).
/// </summary>
public static class ClipboardPasteShortcut
{
    /// <summary>A text editor pastes by itself: text boxes (also inside editable combos, date pickers and grid cells) and password boxes.</summary>
    public static bool IsEditor(IInputElement? element) => element is TextBoxBase or PasswordBox;

    /// <summary>
    /// Makes both shortcuts gestures of the Paste command, so that every editor and command binding
    /// pastes on either of them. Calling it again adds nothing.
    /// </summary>
    public static void Enable()
    {
        AddGesture(new KeyGesture(Key.V, ModifierKeys.Control));
        AddGesture(new KeyGesture(Key.Insert, ModifierKeys.Shift));
    }

    private static void AddGesture(KeyGesture gesture)
    {
        var gestures = ApplicationCommands.Paste.InputGestures;
        if (!gestures.OfType<KeyGesture>().Any(g => g.Key == gesture.Key && g.Modifiers == gesture.Modifiers))
            gestures.Add(gesture);
    }
}
