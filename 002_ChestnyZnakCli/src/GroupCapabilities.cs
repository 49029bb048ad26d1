/*
 * Immutable record that pairs a group code with seven boolean flags; equality compares the code
 * and every flag by value.
 */
namespace ChestnyZnakCli;

public sealed record GroupCapabilities(
    string Code,
    bool ManualUtilisation,
    bool FormSets,
    bool OrderSetCodes,
    bool OrderBundleCodes,
    bool OrderGroupPackCodes,
    bool AggregateBoxes,
    bool AggregateGroupPacks);
