/*
 * Decides when Ctrl+V or Shift+Insert should be treated as pasting a list of codes rather than
 * typing into an editor. It also adds a handler for pastes into any TextBox that passes Unicode
 * text through StripAiParentheses, and GetText applies the same step to direct clipboard reads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ChestnyZnakCli;

public static class ClipboardCodes
{
    public static bool IsListPaste(Key key, ModifierKeys modifiers, IInputElement? focused) =>
        (key == Key.V && modifiers == ModifierKeys.Control || key == Key.Insert && modifiers == ModifierKeys.Shift) && !ClipboardPasteShortcut.IsEditor(focused);

    /// <summary>
    /// Both the event source and the keyboard focus must be non-editors; an event already handled
    /// is never taken.
    /// </summary>
    public static bool IsListPaste(KeyEventArgs e) =>
        !e.Handled && IsListPaste(e.Key, e.KeyboardDevice.Modifiers, e.OriginalSource as IInputElement) &&
        IsListPaste(e.Key, e.KeyboardDevice.Modifiers, Keyboard.FocusedElement);

    public static void Enable()
    {
        ClipboardPasteShortcut.Enable();
        // Each call registers another class handler for all TextBoxes, so this belongs in one
        // startup call.
        EventManager.RegisterClassHandler(typeof(TextBox), DataObject.PastingEvent, new DataObjectPastingEventHandler(OnPasting));
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        try
        {
            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)) return;
            string original = (string)e.DataObject.GetData(DataFormats.UnicodeText)!;
            string stripped = CodeTextNormalizer.StripAiParentheses(original);
            // Unchanged text keeps the original data object, so its other formats still apply.
            if (stripped == original) return;
            e.DataObject = new DataObject(DataFormats.UnicodeText, stripped);
            e.FormatToApply = DataFormats.UnicodeText;
        }
        catch { }
    }

    public static string GetText() => CodeTextNormalizer.StripAiParentheses(Clipboard.GetText());
}
