/*
 * Runs the license and purchase part of the main window. It shows the license state and an expiry
 * reminder, offers trial and key activation, and handles buying a license by online checkout or
 * bank invoice. Most handlers call a service method, then read the merged local state through
 * _licenseService.Peek() and redraw through RefreshLicenseView and ApplyLicenseGate. Purchase
 * status comes from CheckPurchaseAsync, which a two-minute DispatcherTimer repeats while a
 * purchase is open. A revision counter lets only the newest status run update the screen. Purchase
 * terms are fetched into _purchaseTerms and reused by the term pickers, the enrollment window and
 * the status display.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using z;

namespace ChestnyZnakCli;

public partial class MainWindow
{
    /// <summary>
    /// Shows the expiry reminder when a valid license runs out within seven days.
    /// Once dismissed it stays hidden for that license id and expiry.
    /// </summary>
    private void UpdateLicenseExpiryBanner(LicenseSnapshot snapshot, int? daysLeft = null)
    {
        // Does nothing while the banner element is still null, so a call made before the window's
        // elements exist is harmless.
        if (LicenseExpiryBanner == null) return;

        // Rounds up partial days: 2.1 days to expiry gives 3. An expiry already past gives 0 or
        // less, which still passes the <= 7 test below, so the banner stays up after expiry.
        daysLeft ??= snapshot.Claims == null ? (int?)null
            : (int)Math.Ceiling((snapshot.Claims.ExpiresAt - DateTimeOffset.UtcNow).TotalDays);
        // The pattern `is not <= 7` is also true for null, so a missing day count hides the banner
        // just as 8 or more days do.
        if (!snapshot.Valid || snapshot.Claims == null || daysLeft is not <= 7)
        {
            LicenseExpiryBanner.Visibility = Visibility.Collapsed;
            return;
        }
        // Pairs the license id with the round-trip expiry time. A renewal that moves the expiry
        // produces a new key, so the reminder comes back even after an earlier dismissal.
        var dismissKey = $"{snapshot.Claims.LicenseId}|{snapshot.Claims.ExpiresAt:O}";
        // If the dismissal file cannot be read, the empty catch ignores the error and the banner
        // is shown.
        try
        {
            if (File.Exists(RenewalDismissPath) && File.ReadAllText(RenewalDismissPath) == dismissKey)
            {
                LicenseExpiryBanner.Visibility = Visibility.Collapsed;
                return;
            }
        }
        catch { }

        LicenseExpiryTitleText.Text = snapshot.Claims.Trial ? Loc.Lexpirybanners1 : Loc.Lexpirybanners2;
        var expiresDay = snapshot.Claims.ExpiresAt.ToLocalTime().Date;
        // Counts whole local calendar days rather than the rounded value above. Expiry tomorrow
        // gives 1 and picks the singular text. Expiry today or earlier gives 0 or less and picks
        // the last text.
        var days = (int)(expiresDay - DateTime.Today).TotalDays;
        LicenseExpiryDetailsText.Text = days > 0
            ? (days == 1
                ? $"{Loc.Lexpirybanners3}{expiresDay:d MMMM yyyy}{Loc.Lexpirybanners4}"
                : $"{Loc.Lexpirybanners5}{days}{Loc.Lexpirybanners6}{expiresDay:d MMMM yyyy}{Loc.Lexpirybanners7}")
            : Loc.Lexpirybanners10;
        // Keeps the key on the banner so the close handler stores exactly the key of the reminder
        // being dismissed.
        LicenseExpiryBanner.Tag = dismissKey;
        LicenseExpiryBanner.Visibility = Visibility.Visible;
    }

    private void CloseLicenseExpiryBanner_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // WriteAllText does not create missing folders, so the folder is created first. Any
            // failure is swallowed: the banner still closes for now, but it will reappear on the
            // next check.
            Directory.CreateDirectory(Path.GetDirectoryName(RenewalDismissPath)!);
            // Only one key is stored, so dismissing a later license's reminder replaces the
            // earlier one.
            File.WriteAllText(RenewalDismissPath, (LicenseExpiryBanner.Tag as string) ?? Loc.ChestnyZnakCliMainWindowLicensing);
        }
        catch { }
        LicenseExpiryBanner.Visibility = Visibility.Collapsed;
    }

    private void RenewLicenseBanner_Click(object sender, RoutedEventArgs e)
    {
        // Checks the license navigation item, then scrolls the license panel into view.
        NavLicense.IsChecked = true;
        LicensePanel.BringIntoView();
    }

    private void RefreshLicenseView(LicenseSnapshot? snapshot = null)
    {
        // Same early return as the banner: nothing is drawn before the elements exist.
        if (LicenseStateText == null) return;
        snapshot ??= _licenseService.Peek();

        // A valid snapshot wins over its state. Offline and unverified-clock share one text, and
        // any unlisted state falls to the default.
        LicenseStateText.Text = snapshot.Valid ? Loc._3faed9f06a89839f : snapshot.State switch
        {
            LicenseService.StateMissing => Loc._3b4c0bdcc139f6b3,
            LicenseService.StateDisabled => Loc.Ldialogtypes6,
            LicenseService.StateExpired => Loc._491f2d01be3d38cf,
            LicenseService.StateOffline => Loc._94f9810c10e682ac,
            LicenseService.StateModified => Loc.Lstatetext5,
            LicenseService.StateUnverifiedClock => Loc._94f9810c10e682ac,
            _ => Loc.Lmessages8
        };
        LicenseStateText.Foreground = snapshot.Valid ? Brushes.SeaGreen : Brushes.Firebrick;
        LicenseTypeText.Text = snapshot.Claims == null ? Loc.EmDash : snapshot.Claims.Trial ? Loc.Ledittypestates11 : Loc.Ledittypestates6;
        LicenseExpiresText.Text = snapshot.Claims?.ExpiresAt.ToLocalTime().ToString("d MMMM yyyy") ?? Loc.EmDash;

        // The licensee's name when the license carries one, else the license id,
        // or a generic device line when there is no license.
        LicenseDeviceText.Text = snapshot.Claims is { } claimed
            ? (!string.IsNullOrWhiteSpace(claimed.UserName) ? claimed.UserName : Loc.BannerPersonalAccount + claimed.LicenseId)
            : snapshot.State == LicenseService.StateDisabled ? Loc.EmDash : Loc._915524121fa0ffeb;
        // The tooltip shows the license id even when the licensee's name is the visible text.
        LicenseDeviceText.ToolTip = snapshot.Claims is { } tip ? Loc.LColumnProjectColumnTitles9 + tip.LicenseId : null;

        // Reload the saved reply address only when the license changes, so an edit in progress is kept.
        var replyLicenseId = snapshot.Claims?.LicenseId ?? Loc.ChestnyZnakCliMainWindowLicensing;
        // When there is no license, a fixed Loc value serves as the key, so a reply address can
        // still be saved and reloaded without one.
        if (replyLicenseId != _replyLicenseId)
        {
            _replyLicenseId = replyLicenseId;
            SupportReplyEmail.Text = SupportReplyContact.Read(replyLicenseId);
        }

        // Uses the same rule as the click handler, so the button is hidden exactly when a click
        // would be refused.
        StartTrialButton.Visibility = CanOfferTrial(snapshot) ? Visibility.Visible : Visibility.Collapsed;

        var licenseMessageDetail = snapshot.State switch
        {
            LicenseService.StateModified => Loc.PleaseContactModified,
            LicenseService.StateExpired => Loc.PleaseContactExpired,
            LicenseService.StateOffline or LicenseService.StateUnverifiedClock => Loc.PleaseContactOffline,
            LicenseService.StateRevoked => Loc.PleaseContactRevoked,
            _ => null
        };

        // The state-specific guidance is appended after the snapshot's own message, joined by a
        // separator. Other states show the message alone.
        LicenseMessageText.Text = licenseMessageDetail == null
            ? snapshot.Message
            : snapshot.Message + Loc.Sr6jd1 + licenseMessageDetail;
    }

    /// <summary>The free trial's eligibility, shared by the button and its click handler:
    /// no license claims and no license on record.</summary>
    internal static bool CanOfferTrial(LicenseSnapshot snapshot)
        => snapshot.Claims == null && snapshot.State == LicenseService.StateMissing;

    private async void StartTrialButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-check at click time rather than trusting the state the button was shown for.
        if (!CanOfferTrial(_licenseService.Peek()))
        {
            // Redraws so a button shown for a stale state disappears instead of starting a trial
            // that is no longer allowed.
            RefreshLicenseView();
            return;
        }
        await OpenEnrollmentAsync(purchase: false);
    }

    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank key is rejected locally before any service call.
        if (string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text))
        {
            LicenseMessageText.Text = Loc._3982b367455ec941;
            return;
        }
        await RunLicenseActionAsync(() => _licenseService.ActivateAsync(LicenseKeyTextBox.Text));
    }

    private async void RefreshLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // Refresh the license the installation already carries — trying StartTrialAsync here would
        // spend the free trial on a device that already has a paid license.
        var local = _licenseService.Peek();
        // The refresh-or-trial choice uses the snapshot taken before the call, so the decision
        // cannot change partway through.
        await RunLicenseActionAsync(() => local.Claims != null
            ? _licenseService.RefreshAsync()
            : _licenseService.StartTrialAsync());

        // A changed license can change which purchase buttons apply, so the purchase block is
        // reloaded afterwards.
        await RefreshPurchaseSectionAsync();
    }

    private async Task RunLicenseActionAsync(Func<Task<LicenseSnapshot>> action)
    {
        // Shows a busy message first. If the action throws, the exception text replaces it and the
        // view is left unchanged.
        LicenseMessageText.Text = Loc.ChestnyZnakCliMainWindowLicensing2;
        LicenseSnapshot snapshot;
        try { snapshot = await action(); }
        catch (Exception ex) { LicenseMessageText.Text = ex.Message; return; }

        // Redraws from Peek, the merged local state, rather than from the returned snapshot. The
        // returned snapshot supplies only the message shown to the user.
        var merged = _licenseService.Peek();
        RefreshLicenseView(merged);
        ApplyLicenseGate(merged);
        LicenseMessageText.Text = snapshot.Message;
        // The key box is cleared only once the merged state is valid, so a rejected key stays in
        // place to be corrected.
        if (merged.Valid) LicenseKeyTextBox.Clear();
    }

    private void CopyLicenseSupportButton_Click(object sender, RoutedEventArgs e)
    {
        var local = _licenseService.Peek();
        RefreshLicenseView(local);

        // Validate before saving it.
        var reply = SupportReplyEmail.Text.Trim();
        if (reply.Length > 0
            && (!System.Net.Mail.MailAddress.TryCreate(reply, out var parsed) || parsed.Address != reply))
        {
            LicenseMessageText.Text = Loc.ChestnyZnakCliMainWindowLicensing3;
            SupportReplyEmail.Focus();
            return;
        }
        // Remember it for this license; empty clears it.
        SupportReplyContact.Save(local.Claims?.LicenseId ?? Loc.ChestnyZnakCliMainWindowLicensing, reply);

        // The copied text uses the snapshot taken at the start of the handler, the device text
        // from the service and the validated reply.
        Clipboard.SetText(LicenseSupportDetails(local, _licenseService.DeviceDisplay, reply));
        LicenseMessageText.Text = Loc.ChestnyZnakCliMainWindowLicensing5;
    }

    // Diagnostics for support — state + claims + device only; no keys, paths or API secrets.
    // The reply address rides along so support has a way back.
    static string LicenseSupportDetails(LicenseSnapshot local, string device, string email)
        => $"{Loc.SupportDevice}{device}{Loc.SupportState}{local.State}{Loc.SupportLicense}{local.Claims?.LicenseId ?? Loc.EmDash}{Loc.SupportReply}{(email.Length > 0 ? email : Loc.SupportNoReply)}{Loc.SupportExpires}{local.Claims?.ExpiresAt.ToLocalTime():u}{Loc.SupportTransfer}{(local.Claims?.TransferUsed == true ? Loc.SupportTransferUsed : Loc.SupportTransferFree)}";

    /// <summary>
    /// Runs in order: terms first, then purchase status, because the status display looks up months
    /// in _purchaseTerms.
    /// </summary>
    private async Task LoadPurchaseAsync()
    {
        if (PurchaseCard == null) return;
        await LoadTermsAsync();
        await CheckPurchaseAsync();
    }

    private async Task<bool> LoadTermsAsync()
    {
        if (_loadingTerms) return false;   // a fetch is already underway — don't start a second (double click
                                           // before the button disable landed)
        _loadingTerms = true;
        // The button is disabled during the fetch, and the finally block below re-enables it on
        // every outcome.
        BuyLicenseButton.IsEnabled = false;
        try
        {
            List<LicenseService.PurchaseTerm> terms;
            try
            {
                terms = await _licenseService.GetPurchaseTermsAsync();
                // Cached before the UI updates. The catch clears it, so
                // RefreshPurchaseSectionAsync and OpenEnrollmentAsync fetch again next time.
                _purchaseTerms = terms;

                // Preserve the current term selections across this fetch. Fall back to the first term only
                // when there was no prior selection, or when the prior selection no longer appears in the
                // fetched list.
                var selected = (InvoiceTerm.SelectedItem as LicenseService.PurchaseTerm)?.Months;
                var personalMonths = (PersonalTerm.SelectedItem as LicenseService.PurchaseTerm)?.Months;

                // The business payer option is enabled only when the service reports bank invoice
                // support, and otherwise gets a tooltip.
                BusinessPayer.IsEnabled = _licenseService.SupportsBankInvoices;
                BusinessPayer.ToolTip = BusinessPayer.IsEnabled ? null : Loc.Lmainwindowlicensing2;

                PersonalTerm.ItemsSource = terms;
                // Suppose 12 months was selected and the new list holds 12 and 24: 12 stays
                // selected. If 12 is gone, the first term is used. An empty list leaves no
                // selection.
                PersonalTerm.SelectedItem = terms.FirstOrDefault(t => t.Months == personalMonths) ?? terms.FirstOrDefault();
                InvoiceTerm.ItemsSource = terms;
                InvoiceTerm.SelectedItem = terms.FirstOrDefault(t => t.Months == selected) ?? terms.FirstOrDefault();
                // An empty list returns false, so a purchase will not open. The status text adds
                // the support contact only when the service has one.
                if (terms.Count == 0)
                {
                    var detail = _licenseService.Support.IsEmpty ? Loc.ChestnyZnakCliMainWindowLicensing : Loc.Orsmessages5 + _licenseService.Support + Loc.PString3d96fd6b341ed5702;
                    PurchaseStatusText.Text = Loc.Lmainwindowlicensing3 + detail;
                    return false;
                }
                PurchaseStatusText.Text = Loc.ChestnyZnakCliMainWindowLicensing;
                // True only when at least one term arrived.
                return true;
            }
            catch (Exception ex)
            {
                _purchaseTerms.Clear();
                // Tell a connection failure apart from any other error.
                var transport = ex is HttpRequestException or OperationCanceledException;
                var message = transport ? Loc.Ldemogatetext3 : Loc.Lmainwindowlicensing4;
                // The message includes the buy button's current caption.
                PurchaseStatusText.Text = $"{message}{Loc.Lmainwindowlicensing5}{BuyLicenseButton.Content}{Loc.Py4h96752zjt5}";
                return false;
            }
        }
        finally
        {
            _loadingTerms = false;
            BuyLicenseButton.IsEnabled = true;
        }
    }

    private async void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenEnrollmentAsync(purchase: true);
    }

    private async void DownloadInvoice_Click(object sender, RoutedEventArgs e)
    {
        // A download needs a verified invoice, a challenge, a selected term and a connected INN. A
        // missing piece ends the click quietly.
        if (!_invoiceVerified)
            return;
        var challenge = _invoiceChallenge;
        if (challenge == null)
            return;
        var selected = InvoiceTerm.SelectedItem as LicenseService.PurchaseTerm;
        if (selected == null)
        {
            // With no term selected, terms are reloaded and the user must click again.
            await LoadTermsAsync();
            return;
        }
        var connectedInn = _invoiceInn;
        if (connectedInn == null)
            return;
        var picker = new SaveFileDialog
        {
            Filter = Loc.FilterExcel,
            FileName = $"Zakazat_licenziju_{connectedInn}.xlsx"
        };
        // The challenge and INN were captured before the modal dialog. If either changed while it
        // was open, the download is dropped rather than sent with a stale pairing.
        if (picker.ShowDialog(this) != true || _invoiceChallenge != challenge || _invoiceInn != connectedInn)
            return;
        DownloadInvoiceButton.IsEnabled = false;
        // Unique per attempt, so two concurrent downloads never write to the same temporary file.
        var temp = picker.FileName + Loc.PString3d96fd6b341ed5702 + Guid.NewGuid().ToString("N") + Loc.TempExtension;
        try
        {
            var data = await _licenseService.GetInvoiceWorkbookAsync(connectedInn, selected.Months, challenge);
            // Writing to a temporary file and then moving it means the chosen file is replaced
            // only by a complete workbook.
            await File.WriteAllBytesAsync(temp, data);
            File.Move(temp, picker.FileName, overwrite: true);
            // A successful download reveals the check-payment button and starts polling for the
            // invoice payment.
            CheckPaymentButton.Visibility = Visibility.Visible;
            StartPurchasePolling();
            PurchaseStatusText.Text = Loc.Lmainwindowlicensing6;
        }
        catch (Exception ex) { PurchaseStatusText.Text = ex.Message; }
        finally
        {
            // Re-enabled from the current verification flag, which may have changed during the
            // awaits.
            DownloadInvoiceButton.IsEnabled = _invoiceVerified;
            // Removes the temporary file when the move did not happen, as after a failed download
            // or write.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Opens the online checkout page in the browser and starts polling for the payment.
    /// </summary>
    private async void PayOnlineButton_Click(object sender, RoutedEventArgs e)
    {
        PayOnlineButton.IsEnabled = false;
        try
        {
            // UseShellExecute lets the system open the checkout URL with the default handler for
            // links.
            Process.Start(new ProcessStartInfo(await _licenseService.GetCheckoutUrlAsync()) { UseShellExecute = true });
            PurchaseStatusText.Text = Loc.Lmainwindowlicensing7;
            StartPurchasePolling();
        }
        catch (InvalidOperationException ex)
        {
            // No checkout ticket any more: refresh the purchase block so its buttons match.
            if (!_licenseService.HasCheckoutTicket) await CheckPurchaseAsync();
            // For InvalidOperationException the service's message is shown. The purchase block is
            // first refreshed if the checkout ticket is gone.
            PurchaseStatusText.Text = ex.Message;
            PurchaseStatusText.Foreground = Brushes.Firebrick;
        }
        catch
        {
            // Any other failure shows a general error text instead of the exception message.
            PurchaseStatusText.Text = Loc.ChestnyZnakCliMainWindowLicensing6;
            PurchaseStatusText.Foreground = Brushes.Firebrick;
        }
        finally { PayOnlineButton.IsEnabled = true; }
    }

    private async Task RefreshPurchaseSectionAsync()
    {
        // Terms are fetched only when none are cached. Status is checked every time.
        if (_purchaseTerms.Count == 0)
            await LoadTermsAsync();
        await CheckPurchaseAsync();
    }

    private async void CheckOnlinePayment_Click(object sender, RoutedEventArgs e)
    {
        await RefreshPurchaseSectionAsync();
    }

    /// <summary>
    /// Opens the enrollment window, used both for buying a license and for the trial.
    /// </summary>
    private async Task OpenEnrollmentAsync(bool purchase)
    {
        // A buy must come from a real server term list — never from a fallback.
        if (purchase && _purchaseTerms.Count == 0 && !await LoadTermsAsync())
            return;

        // Only a purchase passes a starting term, taken from the personal term picker. A trial
        // passes none.
        var initialTerm = purchase ? PersonalTerm.SelectedItem as LicenseService.PurchaseTerm : null;
        var window = new LicenseEnrollmentWindow(_licenseService, purchase, _purchaseTerms, _connectedOrganisationName,
            ConnectedOrganisationInn.Trim(), initialTerm) { Owner = this };
        // A cancelled window, or one with no result, leaves the screen unchanged.
        if (window.ShowDialog() != true || window.Result == null) return;

        PurchaseStatusText.Text = window.Result.Message;
        PurchaseStatusText.Foreground = window.Result.Success ? Brushes.SeaGreen : Brushes.Firebrick;
        // A failed result stays on screen in red, and nothing else is redrawn.
        if (!window.Result.Success) return;

        if (purchase)
        {
            // After a successful purchase, polling starts and the status is checked at once,
            // without waiting for the first tick.
            StartPurchasePolling();
            await CheckPurchaseAsync();
        }

        // Both trial and purchase redraw from the merged local state and reapply the license gate.
        var merged = _licenseService.Peek();
        RefreshLicenseView(merged);
        ApplyLicenseGate(merged);
    }

    private void StartPurchasePolling()
    {
        // Keeps a single timer, so repeated calls never attach a second Tick handler.
        if (_purchaseTimer != null) return;
        _purchaseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _purchaseTimer.Tick += async (_, _) => await CheckPurchaseAsync();
        _purchaseTimer.Start();
    }

    private void StopPurchasePolling()
    {
        _purchaseTimer?.Stop();
        // Clearing the field lets the next StartPurchasePolling create a new timer.
        _purchaseTimer = null;
    }

    private async Task CheckPurchaseAsync()
    {
        // Only the newest run may update the screen; an older run that finishes late is dropped.
        var revision = ++_purchaseStatusRevision;
        LicenseService.PurchaseStatus? status;
        try { status = await _licenseService.GetPurchaseStatusAsync(); }
        catch
        {
            // A failure from a run that has been superseded is ignored. Otherwise polling is kept
            // going and an error text is shown.
            if (revision != _purchaseStatusRevision) return;
            // Keep polling: a service that was unreachable may answer on the next tick.
            StartPurchasePolling();
            PurchaseStatusText.Text = Loc.Lmainwindowlicensing8;
            return;
        }
        if (revision != _purchaseStatusRevision) return;   // a newer run owns the screen now

        var local = _licenseService.Peek();
        // The local `license` flag is true when the local state is StateDisabled. Examples:
        // pending with a ticket and the flag false shows pay-online and check-payment and hides
        // buy. Not pending shows only buy.
        var pending = status?.Status == LicenseService.PurchaseStatusPending;
        var license = local.State == LicenseService.StateDisabled;
        var ticket = _licenseService.HasCheckoutTicket;
        BuyLicenseButton.Visibility = pending && (ticket || license) ? Visibility.Collapsed : Visibility.Visible;
        PayOnlineButton.Visibility = pending && ticket && !license ? Visibility.Visible : Visibility.Collapsed;
        CheckPaymentButton.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;

        // During a pending online purchase, the term picker is locked to the pending term's
        // months. A pending bank invoice leaves it free.
        PersonalTerm.IsEnabled = !pending || status!.IsBankInvoice;
        if (pending && !status!.IsBankInvoice)
            PersonalTerm.SelectedItem = _purchaseTerms.FirstOrDefault(t => t.Months == status.Months);

        if (pending)
        {
            // A payer type is chosen only if the user has not chosen one, following the pending
            // purchase's kind.
            if (!PersonalPayer.IsChecked.GetValueOrDefault() && !BusinessPayer.IsChecked.GetValueOrDefault())
            {
                if (status!.IsBankInvoice)
                {
                    BusinessPayer.IsChecked = true;
                }
                else
                {
                    PersonalPayer.IsChecked = true;
                }
            }
        }

        if (pending && status!.IsBankInvoice)
        {
            // Overrides the visibility set above: for a pending bank invoice, buy stays visible
            // but disabled, and pay-online is hidden.
            BuyLicenseButton.Visibility = Visibility.Visible;
            BuyLicenseButton.Content = Loc.Lmainwindowlicensing9;
            BuyLicenseButton.IsEnabled = false;
            BuyLicenseButton.ToolTip = Loc.Lmainwindowlicensing10;
            PayOnlineButton.Visibility = Visibility.Collapsed;
            PurchaseStatusText.Text = $"{Loc.Lmainwindowlicensing11}{status!.Price:N0}{Loc.Lmainwindowlicensing19}";
            StartPurchasePolling();
        }
        else
        {
            // Any status other than pending or approved, including a null status, ends in
            // StopPurchasePolling at the end of this branch.
            BuyLicenseButton.IsEnabled = !_loadingTerms && !license;
            BuyLicenseButton.ToolTip = null;
            BuyLicenseButton.Content = pending ? Loc.Lmainwindowlicensing12 : Loc.Lmainwindowlicensing9;
            if (status?.Status == LicenseService.PurchaseStatusPending)
            {
                // 12 and 24 months have their own texts. Any other count, say 6, becomes "6"
                // followed by Loc.StatM.
                var duration = status.Months switch
                {
                    12 => Loc.Py4h96752zl6,
                    24 => Loc.Py4h96752zl7,
                    _ => $"{status.Months}{Loc.StatM}"
                };
                PurchaseStatusText.Text = $"{Loc.Lmainwindowlicensing13}{status.CreatedAt?.ToLocalTime():d MMMM yyyy}{Loc.Lmainwindowlicensing14}{duration}{Loc.Lmainwindowlicensing15}{status.Price:N0}{Loc.Lmainwindowlicensing20}" +
                    (license ? Loc.Lmainwindowlicensing17 : ticket ? Loc.Lmainwindowlicensing16 : Loc.Lmainwindowlicensing18);
                PurchaseStatusText.Foreground = (Brush)FindResource(Loc.ForegroundColorBrush);
                StartPurchasePolling();
            }
            else if (status?.Status == LicenseService.PurchaseStatusApproved)
            {
                // When CompletedApprovedPurchase returns false for the current snapshot, the
                // service is asked to issue the license. StartTrialAsync is used with no license
                // or only a trial, and RefreshAsync for a paid one.
                if (!CompletedApprovedPurchase(status, local))
                {
                    StartPurchasePolling();
                    try
                    {
                        if (local.Claims == null || local.Claims.Trial)
                            await _licenseService.StartTrialAsync();
                        else
                            await _licenseService.RefreshAsync();
                    }
                    catch { return; }   // service rejected the issue — the normal polling keeps trying
                    // The awaited call gave a newer run time to start, so this run yields the
                    // screen to it.
                    if (revision != _purchaseStatusRevision)
                        return;
                }

                var refreshed = _licenseService.Peek();
                RefreshLicenseView(refreshed);
                ApplyLicenseGate(refreshed);
                // Polling stops only when the check passes on the refreshed snapshot. Otherwise
                // the timer keeps retrying.
                if (CompletedApprovedPurchase(status, refreshed))
                {
                    StopPurchasePolling();
                    PurchaseStatusText.Text = $"{Loc.Lmainwindowlicensing21}{refreshed.Claims!.ExpiresAt.ToLocalTime():d MMMM yyyy}{Loc.Lmainwindowlicensing22}";
                    PurchaseStatusText.Foreground = Brushes.SeaGreen;
                }
            }
            else StopPurchasePolling();
        }
    }

    private MarketplaceConnection? GetMarketplaceConnection()
    {
        // Returns null unless the app is licensed, not in sandbox mode, has an organisation
        // client, and has a product group and a certificate selected.
        if (!_licensed
            || EnvironmentMode.IsSandbox
            || _orgClient is null
            || ProductGroupCombo.SelectedItem is not ProductGroupItem selectedPg
            || CertCombo.SelectedItem is not Signing.CertificateInfo cert)
            return null;

        // Built from the trimmed connected INN text, the selected product group code, the stored
        // thumbprint and whether the connection came through delegation.
        return new MarketplaceConnection(
            _orgClient,
            ConnectedInnText.Text.Trim(),
            selectedPg.Code,
            _selectedThumbprint,
            cert,
            _connectedViaDelegation);
    }
}
