using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
}

/// <summary>
/// Business rules for returns. Kept separate so they stay unit-testable without
/// instantiating a window.
/// </summary>
public static class ReturnDocumentRules
{
    /// <summary>
    /// Whether the chosen return reason needs a primary formal document. Two reasons
    /// always need one; a third needs one only when the sale was actually paid, which
    /// the caller encodes. Other reasons need no primary file.
    /// </summary>
    public static bool RequiresPrimaryDocument(string reason, bool paid)
        => reason == OsReasons.Code.s15
           || reason == OsReasons.Code.s9
           || (reason == OsReasons.Code.s24 && paid);
}
