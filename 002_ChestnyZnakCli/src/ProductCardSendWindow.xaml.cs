/*
 * Defines the bindable row model for a product-card sending table, along with a fixed list of
 * permission document types and a row that pairs one of those types with a number and a date. Only
 * Number, Gtin, Status and Details raise PropertyChanged. The other properties are plain
 * auto-properties, and bindings are not told when they change. A Status change also refreshes the
 * four derived flags. A non-blank Gtin moves a Waiting row to Ready.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using ClosedXML.Excel;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;

namespace ChestnyZnakCli;

/// <summary>Строка таблицы для отправки карточек товаров.</summary>
public sealed class ProductCardDraftRow : INotifyPropertyChanged
{
    private int _number;

    /// <summary>Порядковый номер строки.</summary>
    public int Number
    {
        get => _number;
        set
        {
            // The equality check means assigning the same value raises no event, so bound views
            // are not refreshed needlessly.
            if (_number == value)
                return;

            _number = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Number)));
        }
    }

    /// <summary>Признак обязательности размера.</summary>
    public bool RequiresPrimarySize { get; set; }

    /// <summary>Код категории.</summary>
    public long CategoryId { get; set; }

    private string _gtin = string.Empty;

    public string Gtin
    {
        get => _gtin;
        set
        {
            if (_gtin == value)
                return;

            _gtin = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Gtin)));

            // This runs after the Gtin notification, so listeners see the Gtin change first and
            // then the Status change. A Waiting row stays Waiting when Gtin is empty or
            // whitespace. Any other text makes it Ready. Rows in any other status keep that
            // status.
            if (Status == ProductCardDraftStatus.Waiting && !string.IsNullOrWhiteSpace(value))
                Status = ProductCardDraftStatus.Ready;
        }
    }

    /// <summary>
    /// The status starts empty, so a new row matches none of the known statuses and every flag is
    /// false. The Gtin rule only applies after Status has been explicitly set to Waiting.
    /// </summary>
    private string _status = string.Empty;
    private string _details = string.Empty;

    /// <summary>Название товара.</summary>
    public string GoodName { get; set; } = string.Empty;

    /// <summary>Значение размера в выбранной системе.</summary>
    public string Size { get; set; } = string.Empty;

    /// <summary>Код системы размера.</summary>
    public string SizeSystem { get; set; } = string.Empty;

    /// <summary>Артикул товара.</summary>
    public string Article { get; set; } = string.Empty;

    /// <summary>Тип артикула.</summary>
    public string ArticleType { get; set; } = ProductCardDraftValues.DefaultArticleType;

    /// <summary>Пол.</summary>
    public string Gender { get; set; } = string.Empty;

    /// <summary>Бренд.</summary>
    public string Brand { get; set; } = string.Empty;

    /// <summary>Код ТН ВЭД.</summary>
    public string Tnved { get; set; } = string.Empty;

    /// <summary>Технический регламент.</summary>
    public string TechnicalRegulation { get; set; } = string.Empty;

    /// <summary>Тип карточки.</summary>
    public string CardType { get; set; } = ProductCardDraftValues.DefaultCardType;

    /// <summary>Содержимое набора товаров.</summary>
    public string SetContents { get; set; } = string.Empty;

    /// <summary>Единица измерения.</summary>
    public string Unit { get; set; } = ProductCardDraftValues.DefaultUnit;

    /// <summary>Дополнительные атрибуты карточки.</summary>
    public List<ProductDraftAttribute> Attributes { get; set; } = [];

    /// <summary>Идентификатор отправки.</summary>
    public string FeedId { get; set; } = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSuccess => Status == ProductCardDraftStatus.Success;

    /// <summary>
    /// Unlike the other flags, this one is a case-insensitive prefix match rather than an equality
    /// test. Any status text that begins with that word counts as an error, so many different error
    /// messages can share this one flag.
    /// </summary>
    public bool IsError => Status.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase);

    public bool IsWaiting => Status == ProductCardDraftStatus.Waiting;

    public bool IsSent => Status == ProductCardDraftStatus.Sent;

    public string Status
    {
        get => _status;
        set
        {
            if (_status == value)
                return;

            _status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            // The derived flags have no setters of their own, so these calls are their only change
            // notifications. Any new flag based on Status needs to be added here too.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSuccess)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsError)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWaiting)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSent)));
        }
    }

    public string Details
    {
        get => _details;
        set
        {
            if (_details == value)
                return;

            _details = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Details)));
        }
    }

    /// <summary>Момент перехода карточки в статус ожидания.</summary>
    public DateTime? WaitingSinceUtc { get; set; }
}

/// <summary>
/// Each type pairs a numeric attribute id with a display name. All is a fixed, read-only list of
/// four entries.
/// </summary>
public sealed record PermissionDocumentType(int AttributeId, string Name)
{
    public static IReadOnlyList<PermissionDocumentType> All { get; } =
    [
        new(23557, "Разрешительный документ"),
        new(23561, "Закупка молока"),
        new(23555, "Обучение"),
        new(23890, "СИЗ. Дата выпуска"),
    ];
}

public sealed record PermissionDocumentRow(PermissionDocumentType Type, string Number, DateTime Date)
{
    /// <summary>
    /// The date is written with a two-digit day and month and a four-digit year, separated by dots,
    /// after the type name and the number.
    /// </summary>
    public override string ToString() => $"{Type.Name}, {Number}, {Date:dd.MM.yyyy}";
}
