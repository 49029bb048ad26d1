/*
 * Handles the actions of the utilisation-report dialog: checking codes, computing an expiry date,
 * confirming the activity place for urban reports, creating one or more reports, and fixed-step
 * wheel scrolling of the codes grid. Sending reuses the last check result only when the code list
 * is unchanged and the group has no package measure; otherwise it checks the codes again. It then
 * splits the codes into expiry groups plus date-less batches, builds the attributes for every
 * group before any report exists, and creates the reports one at a time. Each created report
 * clears the cached check fields and is added to the shared _reports list with its code keys,
 * saved and archived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ChestnyZnakCli;

// Диалоги отсылки отчётов в СУЗ
public partial class SuzUtilisationWindow : Window
{
	// срок годности по дате производства и сроку хранения; для единицы «из каталога» — срок из каталога
	private DateTime? CalculateExpirationDate(bool requireValid = false)
	{
		// No unit, or the None unit, gives null, so no expiry is derived.
		if (ShelfLifeUnitCombo?.SelectedItem is not ShelfLifeUnitItem unit
			|| unit.Code == ShelfLifeUnitCodes.None)
			return null;
		// The Catalog unit returns the stored _catalogExpiration, which SendButton_Click sets per
		// group.
		if (unit.Code == ShelfLifeUnitCodes.Catalog)
			return _catalogExpiration;
		if (ProductionDatePicker.SelectedDate is not { } date)
		{
			// A missing date or quantity throws only when requireValid is true; otherwise null
			// lets the form stay half-filled while editing.
			if (requireValid)
				throw new InvalidOperationException("Укажите дату производства.");
			return null;
		}
		if (!int.TryParse(ShelfLifeQuantityTextBox.Text.Trim(), out int quantity) || quantity <= 0)
		{
			if (requireValid)
				throw new InvalidOperationException("Укажите срок хранения товара в положительных днях, месяцах или годах.");
			return null;
		}
		// This bound applies even without requireValid; without it, large values passed to
		// AddYears or AddMonths would leave the DateTime range and throw
		// ArgumentOutOfRangeException.
		if (quantity > 100_000)
			throw new InvalidOperationException("Срок хранения может быть не больше 100000 единиц.");

		// The time part is dropped, so 15.03 14:30 plus 10 days gives 25.03 00:00; AddMonths
		// clamps to the month end, so 31.01 plus 1 month gives 28.02 or 29.02.
		date = date.Date;
		return unit.Code switch
		{
			ShelfLifeUnitCodes.Days => date.AddDays(quantity),
			ShelfLifeUnitCodes.Months => date.AddMonths(quantity),
			ShelfLifeUnitCodes.Years => date.AddYears(quantity),
			_ => null
		};
	}

	// сверка ФИАС дома со списком зарегистрированных мест деятельности организации
	// (только для нужного вида отчёта и строительных групп)
	private async Task<bool> CheckRegisteredPlaceAsync()
	{
		// Only URBAN reports from a 12-digit INN in the three construction groups are checked;
		// everything else passes at once.
		if (_utilisationType != "URBAN" || _organisationInn.Length != 12
			|| _productGroup is not (ProductGroups.ConstructionObjectReconstruction
				or ProductGroups.UtilityNetwork or ProductGroups.StroyarmRemont))
			return true;

		if (_trueApiClient == null)
			throw new InvalidOperationException(
				"Для проверки РНПТ при городской отчётности необходимо войти в облако «Честного знака».");
		StatusText.Text = "Проверяю РНПТ при городской отчётности...";
		Dictionary<Guid, string> registered = await _trueApiClient.GetRegisteredPlacesAsync(
			_organisationInn, _productGroup);
		// An entered GUID that is already registered passes, and the field is rewritten in D
		// format (hyphenated, no braces).
		if (Guid.TryParse(FiasTextBox.Text.Trim(), out Guid entered) && registered.ContainsKey(entered))
		{
			FiasTextBox.Text = entered.ToString("D");
			return true;
		}
		// The section is expanded before any throw or menu, so the user sees the field to fix.
		AdditionalAttributes.IsExpanded = true;
		if (registered.Count == 0)
			throw new InvalidOperationException(
				$"У организации ИНН {_organisationInn} нет зарегистрированных мест осуществления деятельности для группы «{ProductGroups.ToRu(_productGroup)}». Зарегистрируйте объект в «Честном знаке» или выберите его РНПТ в поле «ФИАС дома».");
		// единственное зарегистрированное место и пустое поле — подставляем его
		if (registered.Count == 1 && string.IsNullOrWhiteSpace(FiasTextBox.Text))
		{
			FiasTextBox.Text = registered.Keys.Single().ToString("D");
			return true;
		}
		// список мест открывается контекстным меню у поля ФИАС: клик по пункту подставляет его
		ContextMenu menu = new() { PlacementTarget = FiasTextBox };
		// Items are sorted by place name; a place with no name shows only its GUID.
		foreach ((Guid id, string name) in registered.OrderBy(p => p.Value))
		{
			MenuItem item = new()
			{
				Header = string.IsNullOrWhiteSpace(name) ? id.ToString() : $"{name} — {id:D}"
			};
			item.Click += (_, _) => FiasTextBox.Text = id.ToString("D");
			menu.Items.Add(item);
		}
		FiasTextBox.ContextMenu = menu;
		menu.IsOpen = true;
		StatusText.Text = "Зарегистрированные места есть — выберите РНПТ в открывшемся списке для брачки «ФИАС дома».";
		// False stops sending without an error; the user picks a place and presses Send again.
		return false;
	}

	private async void SendButton_Click(object sender, RoutedEventArgs e)
	{
		// _busy blocks a second run while an earlier async run is still awaiting.
		if (_busy)
			return;
		// Counts the reports created by this click; the catch blocks and finally use it to word
		// the status and to decide whether to watch.
		int createdThisRun = 0;
		try
		{
			SetBusy(true, "Отправляю отчёт об использовании...");
			CodeCheckSummary check = _checkedSummary != null && _checkedCodes != null
				&& !SuzPackageMeasure.Supports(_productGroup) && ReadCodes().SequenceEqual(_checkedCodes)
				? _checkedSummary
				: await CheckCodesAsync(confirmNominals: true);
			if (check.Errors.Count > 0)
				throw new InvalidOperationException(BuildCodeErrorMessage(check.Errors));
			if (check.CodesForReport.Count == 0)
			{
				StatusText.Text = "Нет новых кодов для отправки отчёта об использовании.";
				return;
			}
			// A false result means the place menu is open, so nothing is created yet.
			if (!await CheckRegisteredPlaceAsync())
				return;

			// коды, для которых даты не указываются, идут отдельными отчётами без срока годности
			var omitted = await ConstructionCodesWithoutDatesAsync(check.CodesForReport);
			// Only codes that need a date go through expiry grouping; an empty set gives no
			// groups.
			List<string> expirationCodes = check.CodesForReport.Where(c => !omitted.Contains(c)).ToList();
			List<(DateTime? Expiration, List<string> Codes)> groups = expirationCodes.Count > 0
				? await GroupCodesByExpirationAsync(expirationCodes)
				: [];
			// проверяем весь комплект прежде, чем выпускать хоть один отчёт
			await ValidateAllExpirationGroupsAsync(groups);
			// Date-less codes are added after validation, in chunks of MaxCodesPerReport, each
			// with a null expiry.
			groups.AddRange(omitted.Chunk(MaxCodesPerReport)
				.Select(batch => ((DateTime?)null, batch.ToList())));

			// реквизиты собираем для каждой группы заранее, до создания первого отчёта
			List<Dictionary<string, object?>> reportAttributes = groups.Select(g =>
			{
				// Set before BuildAttributes for each group, because the Catalog branch of
				// CalculateExpirationDate reads this field.
				_catalogExpiration = g.Expiration;
				SuzUtilisationProfiles.ValidateCodes(_profile, g.Codes);
				// для этих групп признак передаётся, когда у всех кодов группы подходящий тип упаковки
				bool allKarpechatYes = _productGroup is ProductGroups.UtilityNetwork
					or ProductGroups.StroyarmRemont
					&& g.Codes.All(c =>
						(_reportCodeInfo.GetValueOrDefault(CodeKey(c))?.GeneralPackageType
						?? _reportCodeInfo.GetValueOrDefault(CodeKey(c))?.PackageType)
						is ReportPackageTypes.Indication or ReportPackageTypes.Economic);
				// Date-less batches hold only omitted codes, so the first code marks the whole
				// group.
				return BuildAttributes(omitted.Contains(g.Codes[0]), allKarpechatYes);
			}).ToList();
			// новый отчёт начинает новую серию: список ведём только в этой серии
			if (!HasPendingReports)
			{
				// With no pending reports, the list and sent-code map start empty for the new
				// series.
				_reports.Clear();
				_sentCodeKeys.Clear();
			}
			// Marks where this series begins, so ReportsChanged receives only the IDs from that
			// point on.
			_currentBatchStart = _reports.Count;
			// reports is the same list as _reports, so the Add below updates the field.
			List<(string Id, DateTime? Expiration, int Codes, string Status, string? Gln)> reports = _reports;
			_plannedReportCount = groups.Count;
			for (int index = 0; index < groups.Count; index++)
			{
				(DateTime? expiration, List<string> codes) = groups[index];
				_catalogExpiration = expiration;
				if (_profile != null)
					SuzUtilisationProfiles.ValidateCodes(_profile, codes);
				string groupText = groups.Count <= 1
					? "одного отчёта"
					: $" №{index + 1} из {groups.Count} (срок годности {expiration:dd.MM.yyyy})";
				SetBusy(true, $"Создаю отчёт об использовании из {codes.Count} кодов" + groupText + "...");
				Dictionary<string, object?> attributes = reportAttributes[index];
				SuzUtilisationResponse created;
				try
				{
					created = await _client.CreateUtilisationReportAsync(_productGroup, codes, _utilisationType,
						attributes);
					// A missing ID throws inside the try, so the attributes are logged and the
					// loop stops while earlier reports stay recorded.
					_reportId = created.ReportId ?? throw new InvalidOperationException("СУЗ не вернула код отчёта.");
					createdThisRun++;
					// проверка израсходована отчётом — следующий отчёт потребует новой проверки кодов
					_codesReadyForReport = false;
					_checkedSummary = null;
					_checkedCodes = null;
					_checkedEntries = null;
				}
				catch (Exception ex)
				{
					// в журнал пишем, какие реквизиты ушли в отчёт
					string viewopt = attributes.Count == 0 ? "пустого мусора" : "viewopt = " + string.Join(", ", attributes.Keys.Order());
					AppErrorLog.Write(ex, $"SuzUtilisationWindow.SendButton_Click: группа {_productGroup}, вид отчёта {_utilisationType}, кодов {codes.Count}, {viewopt}");
					throw;
				}
				// Entry: ID, expiry, code count, status and a null last item.
				reports.Add((_reportId, expiration, codes.Count, ReportStatuses.InProgress, null));
				// запоминаем коды созданного отчёта
				_sentCodeKeys[_reportId] = codes.Select(CodeKey).ToArray();
				SaveReceiptIds();
				_trueApiClient?.ArchiveUtilisation(_reportId, _productGroup,
					FormatReportStatus(ReportStatuses.InProgress, null), null, true);
				ReportsChanged?.Invoke(reports.Skip(_currentBatchStart).Select(r => r.Id).ToList(),
					ReportStatuses.InProgress, null);
				ShowReports(reports);
			}
			_reportStatus = ReportStatuses.InProgress;
			// новый отчёт меняет остатки кодов
			(Application.Current.MainWindow as MainWindow)?.NotifyBalanceMayHaveChanged();

			// The count shown is createdThisRun, not the size of the whole series.
			StatusText.Text = $"СУЗ принял, что код использования создан ({createdThisRun}). Можно сразу сделать ещё отчёт.";
		}
		catch (OperationCanceledException)
		{
			// A cancel after some reports still reports how many exist; finally watches them.
			StatusText.Text = createdThisRun > 0
				? $"Отправка прервана до создания отчёта об использовании: в этом окне уже создано ({createdThisRun})."
				: "Отправка прервана до создания отчёта об использовании. Можно нажать «Перепроверить коды» или создать отчёт снова.";
		}
		catch (Exception ex)
		{
			StatusText.Text = createdThisRun > 0
				? $"Создано ({createdThisRun}), но очередной отчёт не создался: {ex.Message} Можно создать его снова, файл коды не менялся."
				: "Отчёт не создан: " + ex.Message;
			AppErrorLog.Write(ex, "SuzUtilisationWindow.SendButton_Click: группа " + _productGroup + ")");
			MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Information);
		}
		finally
		{
			SetBusy(false);
			// Pending reports are watched whenever at least one was created, even if a later one
			// failed.
			if (createdThisRun > 0)
				WatchPendingReports();
		}
	}

	// колесо мыши прокручивает таблицу кодов на постоянный шаг: 3 строки или 48 пикселей
	private void CodesGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
	{
		if (FindScrollViewer(CodesGrid) is not { } scroll || scroll.ScrollableHeight <= 0)
			return;
		// With item scrolling the offset counts rows, so the step is 3 rows; otherwise it counts
		// pixels and the step is 48.
		double lines = scroll.CanContentScroll && VirtualizingPanel.GetScrollUnit(CodesGrid) == ScrollUnit.Item
			? 3 : 48;
		// Only the sign of Delta is used: a positive value (wheel up) lowers the offset by one
		// fixed step, however large the delta.
		scroll.ScrollToVerticalOffset(scroll.VerticalOffset - Math.Sign(e.Delta) * lines);
		// Marking the event handled stops the grid's own wheel scrolling.
		e.Handled = true;
	}

	private static ScrollViewer? FindScrollViewer(DependencyObject root)
	{
		// Depth-first search that goes into each child before its next sibling and returns the
		// first ScrollViewer found, or null when there is none.
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(root, i);
			if (child is ScrollViewer viewer)
				return viewer;
			if (FindScrollViewer(child) is { } found)
				return found;
		}
		return null;
	}

	private async void CheckCodesButton_Click(object sender, RoutedEventArgs e)
	{
		if (_busy)
			return;
		try
		{
			SetBusy(true, "Проверяю коды с маркировкой...");
			// окно уже показывает созданный отчёт — обновляем его статус перед проверкой кодов
			if (_receiptFile == null && !string.IsNullOrWhiteSpace(_reportId))
				await ShowStatusAsync();
			CodeCheckSummary summary = await CheckCodesAsync(confirmNominals: false);
			// The ready flag needs no errors and at least one new code.
			_codesReadyForReport = summary.Errors.Count == 0 && summary.CodesForReport.Count > 0;
			if (summary.Errors.Count > 0)
			{
				StatusText.Text = $"Проверено кодов: {summary.Total} шт. " + BuildCodeErrorMessage(summary.Errors);
				return;
			}
			// When applied info covers every line, the file needs no new check.
			StatusText.Text = summary.AppliedInfo.Count == summary.Total
				? "В выбранном файле все строки уже проверены СУЗ. Можно сразу делать отчёт."
				: $"Проверено кодов: {summary.CodesForReport.Count} шт. Можно делать отчёт.";
		}
		catch (Exception ex)
		{
			_codesReadyForReport = false;
			StatusText.Text = "Проверка кодов прервана: " + AppErrorLog.ForUser(ex);
		}
		finally
		{
			SetBusy(false);
		}
	}
}
