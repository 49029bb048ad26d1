namespace ChestnyZnakCli;

/// <summary>
/// The review's decision on one acceptance row: sent, left out of the document, or checked again.
/// </summary>
public enum WbCodeDecision
{
    Ready,
    Exclude,
    Retry,
}
