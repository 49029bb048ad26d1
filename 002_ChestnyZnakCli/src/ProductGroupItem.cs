namespace ChestnyZnakCli;

/// <summary>
/// A product group in the group combos: its code for the API and its Russian name. Combos built
/// without a DisplayMemberPath (the sidebar's, the catalog's group filter) show <see cref="ToString"/>.
/// </summary>
public sealed class ProductGroupItem
{
    public ProductGroupItem(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}
