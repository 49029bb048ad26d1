namespace ChestnyZnakCli;

/// <summary>
/// In what form, and inside which package, a product's code must be entered for an operation
/// (OperationRequirement.CodeForm). Nothing builds an OperationRequirement yet, so no form is named.
/// </summary>
public enum MarkingCodeForm
{
}
