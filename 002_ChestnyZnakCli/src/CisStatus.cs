namespace ChestnyZnakCli;

/// <summary>Code statuses of cises/info as the set assembly window compares them.</summary>
public static class CisStatus
{
    public const string Introduced = ApiDictionaries.StatusIntroduced;
    public const string Applied = ApiDictionaries.StatusApplied;
    public const string Emitted = ApiDictionaries.StatusEmitted;
    // Applied but its emission not paid yet: still at the emission stage, as the wizard's code
    // check groups it with EMITTED.
    public const string EmittedInt = ApiDictionaries.StatusNotYetEmitted;
}
