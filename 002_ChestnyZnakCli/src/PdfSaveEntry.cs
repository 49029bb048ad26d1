/*
 * Pairs a target folder and file name with the items saved to that PDF.
 */
namespace ChestnyZnakCli;

public sealed record PdfSaveEntry<T>(string Folder, string FileName, IReadOnlyList<T> Items);
