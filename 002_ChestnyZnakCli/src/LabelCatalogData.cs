/*
 * Fills and reads the printable fields of a code item from a catalog product card. Apply replaces
 * item.Fields and item.FieldNames with values from the card, each under a key with a Russian
 * display name. It then uses those display names to pick the article and size. TemplateField
 * resolves a template key against the same dictionaries, with special keys falling back to group
 * values, the article or the product group. NormalizeGtin pads digit-only GTINs to 14 characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestnyZnakCli;

/// <summary>Данные карточки каталога для полей этикетки.</summary>
public static class LabelCatalogData
{
    public static string TemplateField(LabelCodeItem item, string key)
    {
        // Tries the names in order and returns the first non-blank value whose display name
        // contains the name, ignoring case. So "Дата производства" wins over "Срок годности" when
        // both are filled. A key missing from Fields reads as empty.
        string FieldByName(params string[] names)
        {
            foreach (var name in names)
            {
                var value = item.FieldNames
                    .Where(p => p.Value.Contains(name, StringComparison.OrdinalIgnoreCase))
                    .Select(p => item.Fields.GetValueOrDefault(p.Key, ""))
                    .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }
        // Each special key has a fallback: a blank manufacturer article falls back to
        // item.Article, and "gv:" keys read GroupValues by the suffix, so "gv:size" reads "size".
        // Any other key reads Fields directly and is empty when absent.
        return key switch
        {
            LabelDocument.Keys.ManufacturerArticle =>
                FieldByName("Артикул производителя") is var v && v.Length > 0 ? v : item.Article,
            LabelDocument.Keys.ProductionDate =>
                item.GroupValues.GetValueOrDefault("date") is { Length: > 0 } d ? d :
                FieldByName("Дата производства", "Срок годности"),
            "f:cz_attr.18013" =>
                FieldByName("Тираж", "НГТ") is var p && p.Length > 0 ? p : item.GroupValues.GetValueOrDefault("size", ""),
            // «Товарная группа»: only the designer's sample item carries a "group" value; a printed
            // item names its product group.
            "gv:group" => item.GroupValues.GetValueOrDefault("group") is { Length: > 0 } g ? g : ProductGroups.ToRu(item.ProductGroup ?? ""),
            _ when key.StartsWith("gv:") => item.GroupValues.GetValueOrDefault(key[3..], ""),
            _ => item.Fields.GetValueOrDefault(key, "")
        };
    }

    /// Дополняет числовой GTIN ведущими нулями до 14 знаков.
    public static string NormalizeGtin(string value)
    {
        var gtin = value?.Trim() ?? "";
        // For example, "460123456789" (12 digits) becomes "00460123456789". "12345", or any value
        // with a non-digit, comes back trimmed. Null becomes "".
        return gtin.Length is 8 or 12 or 13 or 14 && gtin.All(char.IsAsciiDigit)
            ? gtin.PadLeft(14, '0') : gtin;
    }

    public static void Apply(LabelCodeItem item, ProductCardInfo card)
    {
        // The card title wins over the current name, and a non-empty warehouse role is put in
        // front with " · ".
        var title = card.ProductTitle ?? item.ProductName;
        item.ProductName = item.WarehouseRole.Length > 0
            ? item.WarehouseRole + " · " + title
            : title;
        item.Brand = card.BrandName ?? item.Brand;
        // The dictionaries are replaced, not merged, so fields from an earlier Apply do not
        // survive.
        item.Fields = [];
        item.FieldNames = [];
        void Set(string key, string name, string value) { item.Fields[key] = value ?? ""; item.FieldNames[key] = name; }
        Set(LabelDocument.Keys.ProductTitle, "Наименование товара", item.ProductName);
        Set(LabelDocument.Keys.Brand, "Торговый знак", item.Brand);
        Set(LabelDocument.Keys.Producer, "Производитель", card.ProducerName);
        Set(LabelDocument.Keys.ProducerInn, "ИНН производителя", card.ProducerInn);
        Set(LabelDocument.Keys.Tnved, "Код ТН ВЭД", card.Tnved);
        Set(LabelDocument.Keys.CatalogCode, "Идентификатор в каталоге ЧЗ", card.GoodId.ToString());
        if (item.WarehouseRole.Length > 0)
            Set(LabelDocument.Keys.WarehouseRole, "Представление на складе", item.WarehouseRole);
        // Attributes that share an id collapse into one field. Their distinct non-blank values are
        // joined with "; ", and the field is named after the first entry, or "Атрибут N" when that
        // entry has no name.
        foreach (var attr in (card.GoodAttrs ?? []).GroupBy(x => x.AttrId))
        {
            var name = attr.First().AttrName ?? $"Атрибут {attr.Key}";
            Set("f:cz_attr." + attr.Key, name,
                string.Join("; ", attr.Select(x => x.AttrValue).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()));
        }
        // The article comes from the first non-blank source in this order: a field named like the
        // manufacturer article, a VENDOR_CODE identifier, then attribute 13914 or one named
        // CatalogAttributeNames.Article. If all are blank, the existing item.Article stays.
        var article = FieldByName("Артикул производителя");
        if (article.Length == 0)
            article = card.IdentifiedBy?.FirstOrDefault(x => string.Equals(x.Type, "VENDOR_CODE", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(x.Value))?.Value ?? "";
        if (article.Length == 0)
            article = card.GoodAttrs?.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.AttrValue)
                && (a.AttrId == 13914
                    || string.Equals(a.AttrName?.Trim(), CatalogAttributeNames.Article, StringComparison.OrdinalIgnoreCase)))?.AttrValue ?? "";
        if (article.Length > 0) item.Article = article;
        var size = FieldByName("Размер");
        if (size.Length > 0) item.Size = size;

        // Unlike TemplateField's helper, this checks every name against each field in dictionary
        // order, so the first matching field wins whatever the order of the names. Set writes both
        // dictionaries under the same key, so Fields[p.Key] finds a value.
        string FieldByName(params string[] names)
        {
            return item.FieldNames
                .Where(p => names.Any(n => p.Value.Contains(n, StringComparison.OrdinalIgnoreCase)))
                .Select(p => item.Fields[p.Key])
                .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate)) ?? "";
        }
    }
}
