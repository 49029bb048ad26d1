namespace ChestnyZnakCli;

/// <summary>
/// What the codes dialog of a UPD row asks the wizard to do once it closes. None is the value while
/// the dialog is open or when it is closed without a choice.
/// </summary>
public enum EdoCodeDialogAction
{
    None,
    Replace,
    Delete
}
