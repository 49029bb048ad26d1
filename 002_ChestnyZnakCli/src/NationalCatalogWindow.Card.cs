/*
 * Backs one editable attribute of a catalog card: it holds the value, its required, blocked and
 * preset settings and an optional group guide, and it derives validation and hint text from them
 * for WPF bindings. Setting Value raises change notifications for the properties computed from it.
 * ApplyGuide attaches the guide rules, the sort order and the axis label, and then re-notifies the
 * properties that depend on them. A field that is blocked, or context-blocked while optional,
 * reports no problem and passes the preset check, so it never holds up the card.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public sealed class NationalCatalogAttributeRow(
    int attributeId, string name, string groupName,
    string value, string valueType, bool required, string presets,
    bool isPermissionDocument = false, PermissionDocumentRow? permissionDocument = null,
    string fieldType = "", bool presetOnly = false, bool multiplicity = false) : INotifyPropertyChanged
{
    /// <summary>
    /// The backing field is seeded from the constructor argument, so the initial value raises no
    /// change notification.
    /// </summary>
    private string _value = value;
    /// <summary>Порядок в справочнике группы.</summary>
    public int GuideOrder { get; private set; } = 1000;
    public string AxisLabel { get; private set; } = "";
    public List<string> ValueTypeOptions { get; set; } = [];
    public List<NationalCatalogDependentAttribute> DependentRules { get; set; } = [];
    public int AttributeId { get; set; } = attributeId;
    public string Name { get; set; } = name;
    /// <summary>
    /// Marks required fields with a star, e.g. "Цвет" becomes "Цвет ✱".
    /// </summary>
    public string DisplayName => Required ? Name + " ✱" : Name;
    /// <summary>
    /// The field is a preset list only when it is PresetOnly and also has presets; a PresetOnly
    /// field with an empty Presets string falls back to free input.
    /// </summary>
    public string EntryMethod => HasPresets && PresetOnly
        ? NationalCatalogWindow.EntryMethod.PresetList
        : NationalCatalogWindow.EntryMethod.FreeInput;
    public NationalCatalogAttributeRow? MeasurementUnit { get; set; }
    public bool ContextRequired { get; set; }
    public bool ContextBlocked { get; set; }
    public string GroupName { get; set; } = groupName;
    /// <summary>The heading the required editors are grouped under: the catalog's attribute group.</summary>
    public string EditorGroup => string.IsNullOrWhiteSpace(GroupName) ? "Прочие" : GroupName;

    private GroupGuide.Attr? _guide;
    public string Value
    {
        get => _value;
        set
        {
            // Assigning an equal string returns early, so bindings get no redundant notifications.
            if (_value == value) return;
            _value = value;
            // IsFilled, Problem and HasProblem are computed from Value, so bindings showing them
            // are told to re-read.
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(IsFilled));
            OnPropertyChanged(nameof(Problem));
            OnPropertyChanged(nameof(HasProblem));
        }
    }

    public bool IsFilled => !string.IsNullOrWhiteSpace(Value);
    /// <summary>
    /// A required field left empty. Blocked fields are not asked for; a context-blocked field
    /// still is while it is required.
    /// </summary>
    public bool HasMissingRequiredValue => Required && !IsBlocked && !IsFilled;
    public string ValueType { get; set; } = valueType;
    public bool Required { get; set; } = required;
    public string Presets { get; set; } = presets;
    public bool HasPresets => !string.IsNullOrWhiteSpace(Presets);
    /// <summary>
    /// Presets is re-split on every read on ';', with entries trimmed and empties dropped, e.g. "S;
    /// M;;L" gives S, M and L.
    /// </summary>
    public IReadOnlyList<string> PresetValues => Presets.Split(
        ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    public string FieldType { get; } = fieldType;
    public bool PresetOnly { get; } = presetOnly;
    public bool Multiplicity { get; } = multiplicity;
    public bool IsAxis { get; private set; }
    public string AxisNote => IsAxis ? "ось — указывается на каждой записи" : "";
    /// <summary>
    /// A null Value counts as empty, so the axis then has no values.
    /// </summary>
    public IReadOnlyList<string> AxisValues => (Value ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Without a guide the order resets to 1000 whatever order is passed. Any non-null axisLabel,
    /// even an empty one, turns the field into an axis.
    /// </summary>
    public void ApplyGuide(GroupGuide.Attr? guide, int order = 1000, string? axisLabel = null)
    {
        _guide = guide;
        GuideOrder = guide is null ? 1000 : order;
        IsAxis = axisLabel is not null;
        AxisLabel = axisLabel ?? "";
        OnPropertyChanged(nameof(GuideOrder));
        OnPropertyChanged(nameof(Problem));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(InputHint));
        OnPropertyChanged(nameof(HasValidPresetValue));
    }

    /// <summary>
    /// Проверка значения числового поля.
    /// </summary>
    private string? FieldProblem(string value)
    {
        // Only number-type fields are parsed here, and empty values are skipped because emptiness
        // is judged by HasMissingRequiredValue.
        if (FieldType != GroupGuide.TypeNumber || string.IsNullOrWhiteSpace(value)) return null;
        return double.TryParse(
            value.Trim().Replace(',', '.').Replace("\u00a0", ""),
            NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? null
                : "указывайте число (целую и дробную части разделяйте точкой или запятой)";
    }

    /// <summary>
    /// Проверяемые значения: у осей и составных полей — по частям.
    /// </summary>
    private IEnumerable<string> ValuesToCheck => IsAxis
        ? AxisValues
        : Multiplicity
            ? Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [Value ?? ""];

    public string? Problem
    {
        get
        {
            if (IsBlocked || (ContextBlocked && !Required)) return null; // ненужное поле — своих проблем не подсвечивается
            // There are two passes, so a number-format message on any part wins over a guide
            // message on an earlier part.
            foreach (var item in ValuesToCheck)
            {
                var fieldProblem = FieldProblem(item);
                if (fieldProblem is not null) return fieldProblem;
            }
            // Without a guide only the number format is checked.
            if (_guide is null) return null;
            foreach (var item in ValuesToCheck)
            {
                var problem = GroupGuide.Check(_guide, item);
                if (problem is not null) return problem;
            }
            return null;
        }
    }

    public bool HasProblem => Problem is not null;
    /// <summary>Блокирующая проблема поля.</summary>
    public bool HasBlockingProblem
    {
        get
        {
            // This mirrors Problem, but it checks each part against both rules in turn and counts
            // only guide problems that Check flags as blocking. HasProblem can therefore be true
            // while this is false.
            if (IsBlocked || (ContextBlocked && !Required)) return false;
            foreach (var item in ValuesToCheck)
            {
                if (FieldProblem(item) is not null) return true;
                if (_guide is not null)
                {
                    GroupGuide.Check(_guide, item, out var blocks);
                    if (blocks) return true;
                }
            }
            return false;
        }
    }
    /// <summary>
    /// The unit selector is shown only when the field offers value-type options.
    /// </summary>
    public Visibility UnitVisibility => ValueTypeOptions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Изначальная обязательность поля.</summary>
    public bool BaseRequired { get; set; }
    public bool FirstLayer { get; set; }
    public bool SecondLayer { get; set; }
    public bool OriginallyBlocked { get; set; }
    public bool IsBlocked { get; set; }
    /// <summary>
    /// Подсказка к полю: содержательное описание, формат, способ ввода,
    /// обязательность и допустимые значения.
    /// </summary>
    public string InputHint
    {
        get
        {
            var values = PresetValues;
            // The hint lines are joined with newlines and empty ones are dropped. A list of up to
            // 30 presets is shown as the raw Presets text. A longer one shows its count and the
            // first 30, e.g. 45 values give "Набор значений: 45 шт.; примеры: " followed by 30
            // values and "…".
            return string.Join("\n", new[]
            {
                _guide?.Hint is { Length: > 0 } hint ? "Содержание: " + hint : "",
                _guide?.Format is { Length: > 0 } format ? "Формат: " + format : "",
                Required ? "Обязательное поле" : "Необязательное поле",
                FirstLayer ? "ПП1 — предварительная модерация (только первый слой)"
                    : SecondLayer ? "ПП3 — полная модерация (первый и второй слои)" : "",
                PresetOnly ? "Значение выбирается из набора; ввод вручную запрещён"
                    : "Значение можно выбрать из набора или ввести вручную",
                Multiplicity ? "Можно указать несколько значений через «;»" : "Одно значение",
                string.IsNullOrWhiteSpace(Presets) ? ""
                    : values.Count <= 30 ? "Значения: " + Presets
                    : "Набор значений: " + values.Count + " шт.; примеры: " + string.Join(", ", values.Take(30)) + "…"
            }.Where(item => item.Length > 0));
        }
    }

    // Значение поля, вводимого только из набора, должно быть из набора.
    public bool HasValidPresetValue => IsBlocked || (ContextBlocked && !Required) ||
        !PresetOnly || string.IsNullOrWhiteSpace(Value) || PresetValues.Count == 0 ||
        (!Multiplicity && !IsAxis
            ? PresetValues.Contains(Value.Trim(), StringComparer.OrdinalIgnoreCase)
            : Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .All(value => PresetValues.Contains(value, StringComparer.OrdinalIgnoreCase)));

    public bool IsPermissionDocument { get; set; } = isPermissionDocument;

    public PermissionDocumentRow? PermissionDocument { get; set; } = permissionDocument;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
