using System.Windows.Controls;
using static ChestnyZnakCli.CatalogSizeRun;

namespace ChestnyZnakCli;

public partial class NationalCatalogWindow : UserControl
{
    /// <summary>
    /// A row whose draft was created but whose moderation request failed: the next «Отправить на
    /// модерацию» only asks for moderation again.
    /// </summary>
    private const string BatchModerationFailed = "Ошибка модерации";

    /// <summary>
    /// The first problem that keeps a batch row from being sent, or null. The row's feed is built
    /// as SendBatchAsync builds it, so each check speaks in its own words: the GTIN, the TN VED
    /// code, the card type and its contents, the gender, the value types and the primary size.
    /// </summary>
    private string? ValidateBatchRow(ProductCardDraftRow row)
    {
        try
        {
            BuildBatchFeed(row);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The feed of one batch row, like BuildFeed for the form's card: a new card that carries its
    /// GTIN unless the catalog assigns the code to its type. The grid's cells can be edited, so
    /// the row is checked again here.
    /// </summary>
    private NationalCatalogFeedEntry BuildBatchFeed(ProductCardDraftRow row)
    {
        var assigned = CatalogCardType.Assigned(row.CardType);
        var gtin = assigned ? "" : RequiredDigits(row.Gtin, "GTIN", 8, 14);
        var tnved = RequiredDigits(row.Tnved, "Код ТН ВЭД", _isLightIndustry ? 10 : 4, 10);
        var setItems = CatalogCardType.Validate(_productGroup, row.CardType, tnved, gtin, row.SetContents);
        if (_isLightIndustry && GenderConflict(tnved, row.Gender) is { } conflict)
            throw new InvalidOperationException(conflict);
        var attributes = row.Attributes.SelectMany(ToFeedAttributes).ToList();
        CatalogClothingSize.ValidatePrimary(attributes, row.RequiresPrimarySize);
        var entry = new NationalCatalogFeedEntry
        {
            Gtin = assigned ? null : gtin,
            GoodName = Required(row.GoodName, "наименование"),
            Tnved = tnved,
            Brand = Required(row.Brand, "бренд"),
            Moderation = 0,
            IsKit = null,
            IsSet = null,
            Categories = [row.CategoryId],
            IdentifiedBy = assigned ? null : [new() { Value = gtin, Unit = row.Unit }],
            Attributes = attributes
        };
        return CatalogCardType.Apply(entry, _productGroup, row.CardType, setItems);
    }

    /// <summary>
    /// Sends the batch rows not done yet, one feed each, and follows each feed to its result, as
    /// the bulk import does. «Сохранить черновики» stops at the created draft (Success);
    /// «Отправить на модерацию» then asks moderation for each draft (Sent), and drafts saved
    /// before are only sent to moderation. A feed is sent once: a row with a feed in work waits
    /// (Waiting) and the next send asks its feed again; only a rejected or failed row is sent
    /// anew. Row problems stay on the rows; the send goes on with the next row.
    /// </summary>
    private async Task SendBatchAsync(bool moderate = false)
    {
        await RunAsync(moderate ? "Отправляю пакет на модерацию…" : "Сохраняю черновики пакета…", async () =>
        {
            var rows = _productBatch.Where(row => !row.IsSent && (moderate || !row.IsSuccess)).ToList();
            if (rows.Count == 0)
                throw new InvalidOperationException(_productBatch.Count == 0
                    ? "Пакет пуст: добавьте карточки из формы."
                    : "Все позиции пакета уже отправлены.");
            var index = 0;
            foreach (var row in rows)
            {
                _context.Token.ThrowIfCancellationRequested();
                StatusText.Text = $"Пакет: позиция {++index} из {rows.Count}…";
                try
                {
                    if (!row.IsSuccess && row.Status != BatchModerationFailed)
                    {
                        if (row.FeedId.Length == 0 || row.IsError)
                        {
                            if (ValidateBatchRow(row) is { } error)
                            {
                                row.Status = "ошибка проверки";
                                row.Details = error;
                                continue;
                            }
                            row.FeedId = await _client.SubmitFeedAsync(BuildBatchFeed(row), _context.Token);
                            row.Status = ProductCardDraftStatus.Waiting;
                            row.WaitingSinceUtc = DateTime.UtcNow;
                        }
                        var result = await _client.WaitForFeedAsync(row.FeedId, wait: TimeSpan.FromSeconds(30),
                            cancellationToken: _context.Token);
                        if (result.IsRejected)
                        {
                            row.Status = "Ошибка";
                            row.Details = result.RawStatus;
                            continue;
                        }
                        // A card type the catalog assigns the code to gets its GTIN in the feed's
                        // answer; until it is there the card is not ready for moderation.
                        var assignedGtin = CatalogCardType.Assigned(row.CardType) && row.Gtin.Length == 0
                            ? NationalCatalogClient.AssignedGtin(result.RawStatus)
                            : null;
                        if (!result.IsTerminal || CatalogCardType.Assigned(row.CardType) && row.Gtin.Length == 0 && assignedGtin is null)
                        {
                            row.Status = ProductCardDraftStatus.Waiting;
                            row.WaitingSinceUtc ??= DateTime.UtcNow;
                            row.Details = $"Заявка {row.FeedId} ещё обрабатывается.{Environment.NewLine}{result.RawStatus}";
                            continue;
                        }
                        if (assignedGtin is not null) row.Gtin = assignedGtin;
                        row.Status = ProductCardDraftStatus.Success;
                        row.Details = "Черновик карточки создан.";
                    }
                    if (!moderate) continue;
                    try
                    {
                        await _client.SendToModerationAsync(gtin: row.Gtin, ownerInn: _ownerInn, cancellationToken: _context.Token);
                        row.Status = ProductCardDraftStatus.Sent;
                        row.Details = "Черновик создан и отправлен на модерацию.";
                    }
                    catch (Exception ex) when (!_context.IsCancellationRequested)
                    {
                        row.Status = BatchModerationFailed;
                        row.Details = "Черновик создан, но модерацию нужно повторить: " + AppErrorLog.ForUser(ex);
                    }
                }
                catch (Exception ex) when (!_context.IsCancellationRequested)
                {
                    // A feed already sent keeps waiting for its answer, so it is not sent twice.
                    if (!row.IsWaiting) row.Status = "Ошибка";
                    row.Details = AppErrorLog.ForUser(ex);
                }
            }
            UpdateBatchSummary();
        });
    }
}
