/*
 * Hosts pages inside the main window's workspace: an embedded overlay that temporarily replaces
 * the visible panels, lazily built pages for warehouse, SUZ orders, introduction and remarking,
 * and a write-off receipt opened straight from the menu. Each page first checks the organisation
 * auth or client and the selected product group, and the warehouse, SUZ, introduction and
 * remarking pages show a card with ConnectionRequiredMessage when these are missing. SUZ clients
 * are built from the OMS id and SUZ connection saved for the organisation's INN, with token get
 * and invalidate delegates bound to the auth captured at build time. A smoothed progress bar for
 * CIS info is driven by the render loop, between SetCisProgress and FinishCisProgress.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Security.Cryptography;

namespace ChestnyZnakCli;

public partial class MainWindow : Window
{
	/// <summary>
	/// Decides whether the workspace scroller may scroll: if the overlay or any hosted page with
	/// content is showing, both scrollbars are disabled and the scroller is snapped back to its
	/// top-left corner; otherwise scrolling is automatic. It runs on every overlay visibility
	/// change and after each overlay is shown.
	/// </summary>
	private void UpdateEmbeddedHeight()
	{
		// NaN restores automatic height, so the overlay sizes to its content again.
		EmbeddedOverlay.Height = double.NaN;
		bool contentVisible = EmbeddedOverlay.Visibility == Visibility.Visible
			|| (CatalogPanel.Visibility == Visibility.Visible && CatalogEditorHost.Visibility == Visibility.Visible)
			|| (IntroductionPanel.Visibility == Visibility.Visible && IntroductionPageHost.Content is not null)
			|| (OperationsPanel.Visibility == Visibility.Visible && OperationTabs.SelectedContent is not null)
			|| (RemarkingPanel.Visibility == Visibility.Visible && _remarkingPageContent is not null)
			|| (EdoPanel.Visibility == Visibility.Visible && EdoCreateOverlay.Visibility == Visibility.Visible && EdoWizardPageHost.Content is not null)
			|| NavCodes.IsChecked == true;
		WorkspaceScroller.VerticalScrollBarVisibility = contentVisible ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
		WorkspaceScroller.HorizontalScrollBarVisibility = contentVisible || NavCodes.IsChecked == true ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
		if (contentVisible) { WorkspaceScroller.ScrollToLeftEnd(); WorkspaceScroller.ScrollToTop(); }
	}

	/// <summary>
	/// Stays true while a page is held even if DismissEmbeddedForNavigation has collapsed the
	/// overlay.
	/// </summary>
	internal bool HasEmbeddedDocument => EmbeddedHost.Content is not null;
	public void ShowEmbedded(string title, UIElement content, Action? onBack, string? productGroup = null)
	{
		// The visibility handler is attached only once per window, so repeated calls do not stack
		// handlers.
		if (!_embeddedSizeHooked)
		{
			_embeddedSizeHooked = true;
			EmbeddedOverlay.IsVisibleChanged += (_, _) => UpdateEmbeddedHeight();
		}
		// A page already in the overlay is closed first, which also runs its back callback and
		// removes its workspace tab.
		if (EmbeddedHost.Content is not null) CloseEmbedded();
		HidePanelsBehindEmbedded();
		EmbeddedTitleText.Text = title;
		EmbeddedHost.Content = content;
		_embeddedBack = onBack;
		_embeddedProductGroup = productGroup;
		EmbeddedOverlay.Visibility = Visibility.Visible;
		SelectWorkspaceTab(OverlayTabKey, title);
		// Posted at Loaded priority so the scroll decision runs after the new content has been
		// laid out.
		Dispatcher.BeginInvoke(new Action(UpdateEmbeddedHeight), System.Windows.Threading.DispatcherPriority.Loaded);
	}
	public bool EmbeddedClosingByNavigation { get; private set; }
	/// <summary>
	/// Only hides the overlay; content, back callback and product group stay, so
	/// ReuseEmbeddedReport can show the same page again.
	/// </summary>
	private void DismissEmbeddedForNavigation()
	{
		if (EmbeddedOverlay is null) return;
		EmbeddedOverlay.Visibility = Visibility.Collapsed;
		RestorePanelsBehindEmbedded();
	}
	/// <summary>
	/// Fully tears down the overlay page, then runs its back callback; visibility is read before
	/// collapsing so that another tab is activated only when the overlay was actually on screen.
	/// </summary>
	public void CloseEmbedded()
	{
		bool wasVisible = EmbeddedOverlay.Visibility == Visibility.Visible;
		EmbeddedOverlay.Visibility = Visibility.Collapsed;
		EmbeddedHost.Content = null;
		_embeddedProductGroup = null;
		RestorePanelsBehindEmbedded();
		WorkspaceTabItem? overlayTab = WorkspaceTabItems.FirstOrDefault(x => x.Key == OverlayTabKey);
		if (overlayTab is not null) WorkspaceTabItems.Remove(overlayTab);
		// The callback is cleared before it is invoked, so a callback that closes the overlay
		// again finds nothing left to run.
		Action? back = _embeddedBack;
		_embeddedBack = null;
		back?.Invoke();
		// If no workspace tab is current after the close, the last remaining tab is activated
		// rather than leaving the workspace empty.
		if (wasVisible && string.IsNullOrEmpty(CurrentWorkspaceKey()) && WorkspaceTabItems.Count > 0)
			ActivateWorkspaceTab(WorkspaceTabItems[^1].Key);
	}
	private void EmbeddedBackButton_Click(object sender, RoutedEventArgs e) => CloseEmbedded();
	/// <summary>
	/// Raises the target that the bar animates towards; the target never goes down except through
	/// an instant call, which sets bar, target and shown value directly and clears the rate and
	/// finishing state.
	/// </summary>
	private void SetCisProgress(double value, bool instant = false)
	{
		DateTime now = DateTime.UtcNow;
		if (instant)
		{
			_cisTarget = _cisShown = value;
			_cisRate = 0;
			_cisFinishing = false;
			_cisLastTarget = now;
			CisInfoProgressBar.Value = value;
			return;
		}
		double dt = (now - _cisLastTarget).TotalSeconds;
		// Updates closer than 50 ms apart don't change the rate, which keeps tiny intervals from
		// inflating the division. The rate is smoothed: with a rate of 20 and a jump from 20 to 40
		// over 0.5 s (observed 40/s), the new rate is 20×0.6 + 40×0.4 = 28.
		if (value > _cisTarget && dt > 0.05)
		{
			double observed = (value - _cisTarget) / dt;
			_cisRate = _cisRate <= 0 ? observed : _cisRate * 0.6 + observed * 0.4;
		}
		_cisTarget = Math.Max(_cisTarget, value);
		_cisLastTarget = now;
		// The render handler is attached once and stays attached until the finishing run reaches
		// its target.
		if (!_cisRendering)
		{
			_cisRendering = true;
			_cisLastFrame = now;
			CompositionTarget.Rendering += AdvanceCisProgress;
		}
	}

	/// <summary>
	/// Called on every rendered frame; moves the shown value towards the target without passing it.
	/// </summary>
	private void AdvanceCisProgress(object? sender, EventArgs e)
	{
		DateTime now = DateTime.UtcNow;
		// Frame time is capped at 0.1 s so a stalled frame makes the bar step forward only a
		// little instead of jumping.
		double dt = Math.Min(0.1, (now - _cisLastFrame).TotalSeconds);
		_cisLastFrame = now;
		double distance = _cisTarget - _cisShown;
		if (distance > 0)
		{
			// Пока приходит поток результатов, шкала не ждёт ближайшего сервера:
			// она плавно переходит к новой дальней цели со скоростью потока.
			// После уведомления «Завершено» добегание ускорено, а не растягивается на секунду.
			double speed = _cisFinishing
				? Math.Max(60, distance * 4)
				: Math.Max(_cisRate, distance * MinScale);
			_cisShown = Math.Min(_cisTarget, _cisShown + speed * dt);
			CisInfoProgressBar.Value = _cisShown;
			return;
		}
		// With the target reached and finishing set, the handler detaches and half a second later
		// the bar is hidden and reset to 0; without finishing the handler stays attached and waits
		// for a new target.
		if (_cisFinishing)
		{
			CompositionTarget.Rendering -= AdvanceCisProgress;
			_cisRendering = false;
			DispatcherTimer hide = new() { Interval = TimeSpan.FromMilliseconds(500) };
			hide.Tick += (_, _) => { hide.Stop(); CisInfoProgressBar.Visibility = Visibility.Collapsed; SetCisProgress(0, true); };
			hide.Start();
		}
	}

	/// <summary>
	/// Finishing must be set before the final value, so the render loop uses the fast speed and
	/// detaches once 100 is reached.
	/// </summary>
	private void FinishCisProgress()
	{
		_cisFinishing = true;
		SetCisProgress(100);
	}
		// 'Где мои коды': страница накопленного кода. — отдельная
		// страница на запрошенной группе (группа выбирается в главном окне).
	private void ShowWarehousePage()
	{
		// A new warehouse page is built on each call for the connected INN and selected group;
		// printed codes are queued in the code pool and report requests open the SUZ utilisation
		// window.
		if (_orgAuth is null || _orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
		{
			WarehousePageHost.Content = new Border
			{
				Margin = new Thickness(0, 16, 0, 0),
				Padding = new Thickness(20),
				CornerRadius = new CornerRadius(12),
				Background = (Brush)FindResource("CardBrush"),
				BorderBrush = (Brush)FindResource("CardStrokeBrush"),
				BorderThickness = new Thickness(1),
				Child = new TextBlock { Text = ConnectionRequiredMessage, TextWrapping = TextWrapping.Wrap }
			};
			return;
		}
		string inn = ConnectedInnText.Text.Trim();
		NationalCatalogClient catalog = CreateNationalCatalogClient();
		WarehousePage page = new(inn, group.Code, catalog);
		page.Printed += codes => CodePoolStore.MarkPrintQueued(inn, codes, WarehousePrintSource);
		page.OpenReportRequested += report =>
			OpenWarehouseReport(page, inn, group.Code, catalog, report);
		WarehousePageHost.Content = page;
	}
	private void OpenWarehouseReport(
		WarehousePage page,
		string inn,
		string productGroup,
		NationalCatalogClient catalog,
		WarehouseReport report)
	{
		// Both the OMS id and the SUZ connection saved for this INN must parse as GUIDs; otherwise
		// only an information message is shown.
		string savedOmsId = Settings.LoadOmsIdForOrg(inn);
		string savedSuzConnection = Settings.LoadSuzConnectionForOrg(inn);
		if (_orgAuth is null || !InputValidation.TryNormalizeGuid(savedOmsId, out _)
			|| !InputValidation.TryNormalizeGuid(savedSuzConnection, out _))
		{
			MessageBox.Show(this, MissingSuzConnectionMessage,
				"Нет подключения к СУЗ за человека", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		// The auth is copied to a local so the token delegates keep using this connection even if
		// _orgAuth is later replaced.
		TrueApiAuth auth = _orgAuth;
		SuzClient client = new(
			_http,
			EnvironmentMode.SuzBaseUrl,
			savedOmsId,
			() => auth.GetSuzTokenAsync(savedSuzConnection),
			_selectedThumbprint,
			() => auth.InvalidateSuzTokenAsync(savedSuzConnection));
		// The newest report id is passed only while the report is not utilised, and the receipt
		// error text only for a receipt-error status; LastOrDefault gives null when there are no
		// ids.
		string? reportId = report.ReportIds.LastOrDefault();
		SuzUtilisationWindow window = new(
			client,
			productGroup,
			report.Codes,
			report.Status == StatusUtilised ? null : reportId,
			report.Status == StatusReceiptError ? ReceiptErrorText : null,
			null,
			_orgClient,
			_selectedThumbprint,
			inn,
			catalog,
			report.ReleaseMethod,
			report.ProductionDateValue,
			report.ReportIds)
		{ Owner = this };
		// Each report change is written to the warehouse store; on a receipt error the report's
		// codes are also marked applied, and the page is reloaded through the dispatcher.
		window.ReportsChanged += (ids, status, err) =>
		{
			WarehouseStore.UpdateFromSuz(inn, report.Id, ids, status, err);
			if (status == StatusReceiptError)
				CodePoolStore.MarkApplied(inn, report.Codes);
			Dispatcher.BeginInvoke(page.Reload);
		};
		window.ShowInWorkspace(page.Reload);
	}
	/// <summary>
	/// Throws instead of showing a card when nothing is connected. The cached page keeps the group
	/// it was created with.
	/// </summary>
	public async Task ShowSetOrdersAsync(Window owner)
	{
		if (_orgAuth is null || _orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
			throw new InvalidOperationException("Подключитесь к организации и выберите товарную группу.");
		string inn = ConnectedInnText.Text.Trim();
		// One page per connected organization: create-request progress
		// survives visiting another organization without carrying over.
		if (!_suzPages.TryGetValue(inn, out SuzOrderWindow? page))
			_suzPages[inn] = page = new SuzOrderWindow(
				_http,
				_orgAuth,
				_orgClient,
				_selectedThumbprint,
				inn,
				group.Code,
				ProductGroupCombo.Items.OfType<ProductGroupItem>().Select(x => x.Code).ToList());
		await page.ShowSetOrdersAsync(owner);
	}
	/// <summary>
	/// Builds a fresh, uncached page limited to the one given group, and only when the given INN
	/// matches the connected one.
	/// </summary>
	internal SuzOrderWindow CreateSetComponentOrderPage(
		string inn, string group, IReadOnlyList<SetCatalogPart> parts, Action<IReadOnlyList<string>> received)
	{
		if (_orgAuth is null || _orgClient is null || !InputValidation.InnsEqual(ConnectedInnText.Text.Trim(), inn))
			throw new InvalidOperationException("Подключение к СУЗ соответствующей организации не активно.");
		SuzOrderWindow page = new(_http, _orgAuth, _orgClient, _selectedThumbprint, inn, group, new[] { group });
		page.PrepareSetComponentOrder(parts, received);
		return page;
	}
	internal SuzClient CreateSetSuzClient(string inn, TrueApiClient? expectedClient = null)
	{
		// When a client is passed, it must be the same instance as the current one, so a caller
		// holding a client from an earlier connection gets an exception. The saved values are only
		// checked to be non-blank here.
		if (_orgAuth is null || expectedClient is not null && !ReferenceEquals(expectedClient, _orgClient)
			|| !InputValidation.InnsEqual(ConnectedInnText.Text.Trim(), inn))
			throw new InvalidOperationException("Подключение к СУЗ соответствующей организации не активно.");
		string savedOmsId = Settings.LoadOmsIdForOrg(inn);
		string savedSuzConnection = Settings.LoadSuzConnectionForOrg(inn);
		if (string.IsNullOrWhiteSpace(savedOmsId) || string.IsNullOrWhiteSpace(savedSuzConnection))
			throw new InvalidOperationException("Для выбранной организации не сохранено подключение к СУЗ за человека.");
		TrueApiAuth auth = _orgAuth;
		return new SuzClient(
			_http,
			EnvironmentMode.SuzBaseUrl,
			savedOmsId,
			() => auth.GetSuzTokenAsync(savedSuzConnection),
			_selectedThumbprint,
			() => auth.InvalidateSuzTokenAsync(savedSuzConnection));
	}
	/// <summary>
	/// Runs only while the SUZ navigation item is checked, and shares the per-INN page cache with
	/// ShowSetOrdersAsync.
	/// </summary>
	private void ShowSuzPage()
	{
		if (NavSuz.IsChecked != true)
			return;
		if (_orgAuth is null || _orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
		{
			SuzPageHost.Content = new Border
			{
				Margin = new Thickness(0, 16, 0, 0),
				Padding = new Thickness(20),
				CornerRadius = new CornerRadius(12),
				Background = (Brush)FindResource("CardBrush"),
				BorderBrush = (Brush)FindResource("CardStrokeBrush"),
				BorderThickness = new Thickness(1),
				Child = new TextBlock { Text = ConnectionRequiredMessage, TextWrapping = TextWrapping.Wrap }
			};
			return;
		}
		string inn = ConnectedInnText.Text.Trim();
		if (!_suzPages.TryGetValue(inn, out SuzOrderWindow? page))
			_suzPages[inn] = page = new SuzOrderWindow(
				_http,
				_orgAuth,
				_orgClient,
				_selectedThumbprint,
				ConnectedInnText.Text.Trim(),
				group.Code,
				ProductGroupCombo.Items.OfType<ProductGroupItem>().Select(x => x.Code).ToList());
		// A page already on screen is not replaced; its connection is refreshed from the saved
		// settings instead.
		if (!ReferenceEquals(SuzPageHost.Content, page))
			SuzPageHost.Content = page;
		else if (SuzPageHost.Content is SuzOrderWindow openOrders)
			openOrders.RefreshConnectionFromSettingsAsync(false);
	}
	/// <summary>
	/// Builds the introduction wizard once, seeding it with scanned codes from the results, taking
	/// CIS before SGTIN and dropping blank values.
	/// </summary>
	private void ShowIntroductionPage()
	{
		if (NavIntroduction.IsChecked != true)
			return;
		if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
		{
			IntroductionPageHost.Content = new Border
			{
				Padding = new Thickness(20),
				CornerRadius = new CornerRadius(12),
				Background = (Brush)FindResource("CardBrush"),
				BorderBrush = (Brush)FindResource("CardStrokeBrush"),
				BorderThickness = new Thickness(1),
				Child = new TextBlock { Text = ConnectionRequiredMessage, TextWrapping = TextWrapping.Wrap }
			};
			return;
		}
		// Existing content is kept as it is, whatever group is now selected.
		if (IntroductionPageHost.Content is not null)
			return;
		string sellerInn = ConnectedInnText.Text.Trim();
		IEnumerable<string> scannedCodes = _results
			.Select(result => result.Cis ?? result.Sgtin)
			.Where(code => !string.IsNullOrWhiteSpace(code))
			.Select(code => code!);
		DocumentWizardWindow page = new(
			_orgClient,
			_selectedThumbprint,
			group.Code,
			sellerInn,
			scannedCodes,
			CreateNationalCatalogClient());
		IntroductionPageHost.Content = page.DetachContentForWorkspace();
	}
	/// <summary>
	/// The remarking page is created once and its detached content kept, so switching away and back
	/// preserves its state.
	/// </summary>
	private void ShowRemarkingPage()
	{
		if (NavRemarking.IsChecked != true)
			return;
		if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
		{
			RemarkingPageHost.Content = new Border
			{
				Padding = new Thickness(20),
				CornerRadius = new CornerRadius(12),
				Background = (Brush)FindResource("CardBrush"),
				BorderBrush = (Brush)FindResource("CardStrokeBrush"),
				BorderThickness = new Thickness(1),
				Child = new TextBlock { Text = ConnectionRequiredMessage, TextWrapping = TextWrapping.Wrap }
			};
			return;
		}
		if (_remarkingPage is null)
		{
			_remarkingPage = new RemarkDocumentWindow(
				_orgClient,
				_selectedThumbprint,
				group.Code,
				ConnectedInnText.Text.Trim(),
				CreateNationalCatalogClient());
			_remarkingPageContent = _remarkingPage.DetachContentForWorkspace();
			RemarkingPageHost.Content = _remarkingPageContent;
		}
		else if (_remarkingPage.ProductGroupCode != group.Code)
		{
			RemarkingPageHost.Content = new Border
			{
				Padding = new Thickness(20),
				CornerRadius = new CornerRadius(12),
				Background = (Brush)FindResource("CardBrush"),
				BorderBrush = (Brush)FindResource("CardStrokeBrush"),
				BorderThickness = new Thickness(1),
				Child = new TextBlock { Text = "Передача в ремаркировку доступна только текущей товарной группе.", TextWrapping = TextWrapping.Wrap }
			};
		}
		else
			RemarkingPageHost.Content = _remarkingPageContent;
	}
	/// <summary>
	/// Switches the group selector to the requested group when it differs, throwing if that group
	/// is not loaded, then refuses if an existing remarking page belongs to another group.
	/// </summary>
	public void OpenRemarkingWorkspace(IEnumerable<string>? newCodes = null, string? productGroup = null)
	{
		if (_orgClient is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
			throw new InvalidOperationException(ConnectionRequiredMessage);
		if (!string.IsNullOrWhiteSpace(productGroup)
			&& !string.Equals(group.Code, productGroup, StringComparison.Ordinal))
		{
			ProductGroupItem? target = ProductGroupCombo.Items.OfType<ProductGroupItem>()
				.FirstOrDefault(item => string.Equals(item.Code, productGroup, StringComparison.Ordinal));
			if (target is null)
				throw new InvalidOperationException(
					$"Товарная группа {ProductGroups.ToRu(productGroup)} не загружена для подключённой организации.");
			ProductGroupCombo.SelectedItem = target;
			group = target;
		}
		if (_remarkingPage is not null && _remarkingPage.ProductGroupCode != group.Code)
			throw new InvalidOperationException("Выбранная организация или товарная группа сменились. Закройте сессию и начните действие заново.");
		// Checking the navigation item first is required, because ShowRemarkingPage does nothing
		// while it is unchecked.
		NavRemarking.IsChecked = true;
		ShowRemarkingPage();
		if (newCodes is not null)
			_remarkingPage?.AddNewCodes(newCodes);
	}
	/// <summary>
	/// A kept write-off receipt is recognised by its overlay title; it is shown again only if it
	/// was opened for the selected group, otherwise it is discarded and false is returned so a new
	/// one opens.
	/// </summary>
	private bool ReuseEmbeddedReport()
	{
		if (EmbeddedHost.Content is null || EmbeddedTitleText.Text != "Чек списания")
			return false;
		if (ProductGroupCombo.SelectedItem is not ProductGroupItem group
			|| !string.Equals(_embeddedProductGroup, group.Code, StringComparison.Ordinal))
		{
			DiscardEmbeddedReportForProductGroupChange();
			return false;
		}
		HidePanelsBehindEmbedded();
		EmbeddedOverlay.Visibility = Visibility.Visible;
		SelectWorkspaceTab(OverlayTabKey, EmbeddedTitleText.Text);
		Dispatcher.BeginInvoke(new Action(UpdateEmbeddedHeight), DispatcherPriority.Loaded);
		return true;
	}
	/// <summary>
	/// Removes the receipt like CloseEmbedded, but without running the back callback and without
	/// activating another tab.
	/// </summary>
	private void DiscardEmbeddedReportForProductGroupChange()
	{
		if (EmbeddedHost.Content is null || EmbeddedTitleText.Text != "Чек списания")
			return;
		EmbeddedOverlay.Visibility = Visibility.Collapsed;
		EmbeddedHost.Content = null;
		_embeddedProductGroup = null;
		RestorePanelsBehindEmbedded();
		WorkspaceTabItem? overlayTab = WorkspaceTabItems.FirstOrDefault(item => item.Key == OverlayTabKey);
		if (overlayTab is not null) WorkspaceTabItems.Remove(overlayTab);
		_embeddedBack = null;
	}
	private void NavUtilisation_Click(object sender, RoutedEventArgs e)
	{
		// The open is queued through the dispatcher, so OpenUtilisationDirectly checks the
		// navigation state again when it runs.
		if (NavUtilisation.IsChecked != true || ReuseEmbeddedReport()) return;
		// Экстренный чек открывается из главного меню, без запроса кодов.
		Dispatcher.BeginInvoke(new Action(OpenUtilisationDirectly));
	}
	/// <summary>
	/// Shows a placeholder in the overlay, checks the SUZ connection with a ping and only then
	/// builds the receipt window. After the await it returns silently if the auth, INN, overlay
	/// content or group changed in the meantime.
	/// </summary>
	private async void OpenUtilisationDirectly()
	{
		if (NavUtilisation.IsChecked != true || ReuseEmbeddedReport())
			return;
		if (_orgAuth is null || ProductGroupCombo.SelectedItem is not ProductGroupItem group)
		{
			MessageBox.Show(this, "Сначала выберите товарную группу и организацию.",
				"Чек списания");
			ReturnFromDirectWindow(true);
			return;
		}
		string organisationInn = ConnectedInnText.Text.Trim();
		// Не общие connected-* значения из settings.json, а значения
		// выбранной организации.
		string savedOmsId = Settings.LoadOmsIdForOrg(organisationInn);
		string savedSuzConnection = Settings.LoadSuzConnectionForOrg(organisationInn);
		if (!InputValidation.TryNormalizeGuid(savedOmsId, out _)
			|| !InputValidation.TryNormalizeGuid(savedSuzConnection, out _))
		{
			ReturnFromDirectWindow(true);
			MessageBox.Show(this,
				"У выбранной организации "
				+ (string.IsNullOrEmpty(_connectedOrganisationName)
					? "ИНН " + organisationInn : _connectedOrganisationName)
				+ " не подключено СУЗ за человека. " + UserConnectionGuidance,
				"Чек списания", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		TrueApiAuth openingAuth = _orgAuth;
		Border placeholder = new()
		{
			Padding = new Thickness(32),
			Child = new StackPanel
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				Children =
				{
					new TextBlock
					{
						Text = "Подключение к СУЗ…",
						FontSize = 18,
						FontWeight = FontWeights.SemiBold,
						HorizontalAlignment = HorizontalAlignment.Center
					},
					new TextBlock
					{
						Text = "Проверка токена и открытие экстренного чека",
						Margin = new Thickness(0, 8, 0, 0),
						Opacity = 0.7,
						HorizontalAlignment = HorizontalAlignment.Center
					}
				}
			}
		};
		try
		{
			StatusBarText.Text = "Подключение к СУЗ…";
			// No back callback is given, and the group code is recorded so ReuseEmbeddedReport can
			// tell whether this receipt matches the selected group.
			ShowEmbedded("Чек списания", placeholder, null, group.Code);
			SuzClient client = new(
				_http,
				EnvironmentMode.SuzBaseUrl,
				savedOmsId,
				() => openingAuth.GetSuzTokenAsync(savedSuzConnection),
				_selectedThumbprint,
				() => openingAuth.InvalidateSuzTokenAsync(savedSuzConnection));
			// A failed ping goes to the catch block before any receipt window is created.
			await client.PingAsync();
			if (!ReferenceEquals(openingAuth, _orgAuth)
				|| ConnectedInnText.Text.Trim() != organisationInn
				|| !ReferenceEquals(EmbeddedHost.Content, placeholder)
				|| ProductGroupCombo.SelectedItem is not ProductGroupItem currentGroup
				|| currentGroup.Code != group.Code)
				return;
			SuzUtilisationWindow window = new(
				client,
				group.Code,
				Array.Empty<string>(),
				null,
				null,
				null,
				_orgClient,
				_selectedThumbprint,
				organisationInn,
				CreateNationalCatalogClient())
			{ Owner = this };
			// The receipt window is created with no codes and no report, and receipt recovery is
			// enabled for the current environment's cache scope.
			window.EnableReceiptRecovery(EnvironmentMode.CacheScope);
			CompleteUtilisationOpen(placeholder, window, group.Code);
			StatusBarText.Text = "Чек списания открыт";
		}
		catch (Exception ex)
		{
			// Errors from an attempt whose connection or placeholder is no longer current are
			// ignored.
			if (!ReferenceEquals(openingAuth, _orgAuth) || !ReferenceEquals(EmbeddedHost.Content, placeholder))
				return;
			// The error dialog appears only if the overlay was still visible, not after the user
			// has navigated away from it.
			bool showError = EmbeddedOverlay.Visibility == Visibility.Visible;
			if (EmbeddedTitleText.Text == "Чек списания")
				CloseEmbedded();
			StatusBarText.Text = "Подключение к СУЗ не выполнено";
			if (showError)
			{
				MessageBox.Show(this, AppErrorLog.ForUser(ex), "Подключение к СУЗ",
					MessageBoxButton.OK, MessageBoxImage.Information);
				ReturnFromDirectWindow(false);
			}
		}
	}
}
