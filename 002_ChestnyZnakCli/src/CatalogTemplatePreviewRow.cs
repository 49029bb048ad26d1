/*
 * Immutable record of four display strings for one template preview row; it has no logic.
 */
namespace ChestnyZnakCli;

public sealed record CatalogTemplatePreviewRow(
    string RequiredText,
    string GroupName,
    string Name,
    string Values);
