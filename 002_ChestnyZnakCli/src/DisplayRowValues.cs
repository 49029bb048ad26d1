namespace ChestnyZnakCli;

/// <summary>A display row's cell texts keyed by column header, as the export formatters read them.</summary>
internal struct DisplayRowValues(Dictionary<string, string> values)
{
    public Dictionary<string, string> values = values;
}
