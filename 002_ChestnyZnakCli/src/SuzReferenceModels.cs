/*
 * Code-plus-display-name pairs returned by the group lookup builders.
 */
namespace ChestnyZnakCli;

public record ReleaseMethodTypeItem(string Code, string DisplayName);

public record UtilisationTypeItem(string Code, string DisplayName);
