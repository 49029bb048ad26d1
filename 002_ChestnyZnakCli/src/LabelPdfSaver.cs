/*
 * Writes the selected label items to PDF, either as one file chosen in a save dialog or as several
 * files under a chosen folder, laid out by a plan built from the save mode and the folder and file
 * grouping choices. SaveAsync builds the plan, asks for the destination, and then either calls
 * LabelPdfExporter directly or hands the plan to SaveFilesAsync. SaveFilesAsync confirms
 * overwrites and writes the files in plan order. Cancellation comes from the owner's
 * PdfCancellation token and is reported in the owner's status line instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace ChestnyZnakCli;

/// <summary>
/// Сохраняет выбранные этикетки в PDF: одним файлом или раскладкой по папкам и файлам
/// по общему <see cref="PdfSavePlan"/>.
/// </summary>
public static class LabelPdfSaver
{
	/// <summary>
	/// План PDF-файлов этикеток. В режиме одного файла имя берётся по товарам партии; в режимах
	/// с папкой на товар папка называется по товару, в остальных — по выбранной группировке.
	/// </summary>
	internal static List<PdfSaveEntry<LabelCodeItem>> BuildPlan(
		IReadOnlyList<LabelCodeItem> items, PdfSaveMode mode,
		LabelBatchPreview.SplitChoice folderBy, LabelBatchPreview.SplitChoice fileBy)
	{
		// Product-based name: it is the single-file base name and also the folder key in the
		// per-product modes.
		static string Product(LabelCodeItem item) =>
			PdfSavePlan.BaseName(item.ProductName, item.Size, item.Gtin);
		if (mode == PdfSaveMode.SingleFile)
			return PdfSavePlan.Build(items, mode, null, null,
				PdfSavePlan.SingleFileBaseName(items, Product, ChestnyZnakService.MixedSuffix));
		// The per-product modes get one folder per product; other modes use the chosen folder
		// grouping, which is null when no choice is set.
		var folder = mode is PdfSaveMode.SeparateFolders or PdfSaveMode.SeparateFilesAndCharacteristics
			? Product : folderBy?.Key;
		// Only these two modes split files by the chosen key; in the other modes the file key
		// stays null.
		var file = mode is PdfSaveMode.FoldersAndFiles or PdfSaveMode.SeparateFilesAndCharacteristics
			? fileBy?.Key : null;
		return PdfSavePlan.Build(items, mode, folder, file, ChestnyZnakService.MixedSuffix);
	}

	/// <returns>Сообщение о сохранении или <c>null</c>, если сохранять нечего или сохранение отменено.</returns>
	public static async Task<string?> SaveAsync(List<LabelCodeItem> selected, LabelLayoutSettings layout,
		LabelBatchPreview owner, bool singleFileOnly,
		Action<IEnumerable<LabelCodeItem>>? recordPartial = null)
	{
		var cancellation = owner.PdfCancellation;
		// With singleFileOnly set, the owner's save mode is ignored.
		var plannedMode = singleFileOnly ? PdfSaveMode.SingleFile : owner.SaveMode;
		var plan = BuildPlan(selected, plannedMode, owner.FolderBy, owner.FileBy);
		// An empty plan returns null before any dialog opens.
		if (plan.Count == 0)
			return null;

		if (plannedMode == PdfSaveMode.SingleFile)
		{
			var save = new SaveFileDialog
			{
				Filter = "PDF-файлы (*.pdf)|*.pdf",
				FileName = plan[0].FileName
			};
			// ShowDialog returns bool?, so both Cancel and a null result end the save.
			if (save.ShowDialog(owner) != true)
				return null;

			try
			{
				await LabelPdfExporter.SaveAsync(save.FileName, selected, layout,
					n => owner.SetStatus($"Сохраняется PDF: {n} из {selected.Count}"),
					cancellation);
			}
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
			{
				// Only cancellation through the owner's token lands here; an
				// OperationCanceledException from any other source propagates.
				owner.SetStatus("Сохранение PDF отменено.");
				return null;
			}
			owner.ShowSavedPdf($"PDF: {selected.Count} шт. записаны в {save.FileName}",
				Path.GetDirectoryName(save.FileName));
			return "PDF: " + save.FileName;
		}

		var folderDialog = new OpenFolderDialog { Title = "Папка для PDF-файлов этикеток" };
		if (folderDialog.ShowDialog(owner) != true)
			return null;

		return await SaveFilesAsync(selected, layout, owner, plan, folderDialog.FolderName, recordPartial);
	}

	private static async Task<string?> SaveFilesAsync(List<LabelCodeItem> selected, LabelLayoutSettings layout,
		LabelBatchPreview owner, List<PdfSaveEntry<LabelCodeItem>> plan, string root,
		Action<IEnumerable<LabelCodeItem>>? recordPartial)
	{
		var cancellation = owner.PdfCancellation;
		// An entry with an empty folder is written straight into the chosen root.
		string FilePath(PdfSaveEntry<LabelCodeItem> entry) => entry.Folder.Length != 0
			? Path.Combine(root, entry.Folder, entry.FileName)
			: Path.Combine(root, entry.FileName);
		// All planned paths are checked up front, so one prompt covers every clash, and it
		// defaults to No.
		var existing = plan.Count(entry => File.Exists(FilePath(entry)));
		if (existing > 0 && MessageBox.Show(owner,
			$"В папке уже есть {existing} PDF-файлов с такими именами.{Environment.NewLine}Перезаписать их?",
			"Сохранение PDF", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
			return null;

		var completedEtiquettes = 0;
		var finishedFiles = 0;
		// Номера по порядку считаются заново в каждом файле; прежние возвращаются после записи.
		var positions = selected.ToDictionary(i => i, i => i.SequenceNumber);
		try
		{
			try
			{
				foreach (var entry in plan)
				{
					// Checked before each file, so a cancel between files stops before the next
					// one starts.
					cancellation.ThrowIfCancellationRequested();
					// Items are renumbered per file, e.g. items numbered 5, 9, 12 in the selection
					// print as 1, 2, 3 in their own file.
					for (var i = 0; i < entry.Items.Count; i++)
						entry.Items[i].SequenceNumber = i + 1;
					var path = FilePath(entry);
					Directory.CreateDirectory(Path.GetDirectoryName(path)!);
					// Captured so progress continues across files, e.g. 40 done and n = 3 shows
					// "43 из 100".
					var before = completedEtiquettes;
					await LabelPdfExporter.SaveAsync(path, entry.Items, layout,
						n => owner.SetStatus($"Сохраняется PDF: {before + n} из {selected.Count} — {entry.FileName}"),
						cancellation);
					// The counters move only after a file is fully written, so a file cut off by
					// cancellation is not counted.
					completedEtiquettes += entry.Items.Count;
					finishedFiles++;
				}
			}
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
			{
				var status = $"Сохранение PDF отменено: записано {finishedFiles} из {plan.Count} файлов, " +
					 $"{completedEtiquettes} из {selected.Count} этикеток.";
				if (finishedFiles > 0) owner.ShowSavedPdf(status, root);
				else owner.SetStatus(status);
				return null;
			}
		}
		finally
		{
			// Restoring in finally puts the original numbers back after success, cancellation or
			// an exception alike.
			foreach (var (item, position) in positions)
				item.SequenceNumber = position;
			// Если записана только часть файлов, их этикетки отдаются обратно вызывающему коду.
			if (finishedFiles > 0 && finishedFiles < plan.Count && recordPartial != null)
			{
				// Take(finishedFiles) works because files are written in plan order, so the first
				// entries are exactly the finished ones.
				await Task.Run(() => recordPartial(plan.Take(finishedFiles).SelectMany(e => e.Items)));
			}
		}

		// Folder names are counted without regard to case, so "A" and "a" count as one folder.
		var folders = plan.Select(entry => entry.Folder).Where(f => f.Length > 0)
			 .Distinct(StringComparer.OrdinalIgnoreCase).Count();
		// When every entry sits in the root, the folder count is left out of the message.
		var essence = folders <= 0
			? $"{plan.Count} файлов"
			: $"{plan.Count} файлов, {folders} папок";
		owner.ShowSavedPdf($"PDF: {selected.Count} этикеток ({essence}) записаны в {root}", root!);
		return "PDF: " + root;
	}
}
