/*
 * JSON models for national catalog lookups: countries, brands, categories wrapped in a generic
 * result list, and the paged product list. Each property maps a snake_case API field through
 * JsonPropertyName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ChestnyZnakCli;

/// <summary>Страна из общего справочника НК.</summary>
public sealed record NationalCatalogCountry(string Code, string Name);

/// <summary>Бренд из справочника НК: поиск GET /v3/brand/{page,limit}/?name=...</summary>
public sealed class NationalCatalogBrand
{
    [JsonPropertyName("brand_id")] public long BrandId { get; set; }
    [JsonPropertyName("brand_name")] public string BrandName { get; set; }
}

/// <summary>Обобщённая обёртка справочников НК: {"result":[...]}.</summary>
public class NationalCatalogListResponse<T>
{
    /// <summary>
    /// Has no initializer, so it stays null when the response lacks "result".
    /// </summary>
    [JsonPropertyName("result")] public List<T> Result { get; set; }
}

/// <summary>Категория справочника НК: GET /v4/category/list. cat_parent_id=null у верхнего уровня.</summary>
public class NationalCatalogCategory
{
    [JsonPropertyName("cat_id")] public long CatId { get; set; }
    [JsonPropertyName("cat_name")] public string CatName { get; set; }
    /// <summary>
    /// Null marks a top-level category.
    /// </summary>
    [JsonPropertyName("cat_parent_id")] public long? ParentId { get; set; }
    [JsonPropertyName("cat_level")] public int Level { get; set; }
    [JsonPropertyName("category_active")] public bool Active { get; set; }

    /// <summary>
    /// A computed label that deserialization never sets. For example, "Обувь (id 12)".
    /// </summary>
    public string DisplayName => $"{CatName} (id {CatId})";
}

public class NationalCatalogProductListResponse
{
    [JsonPropertyName("result")] public NationalCatalogProductListResult? Result { get; set; }
}

public class NationalCatalogProductListResult
{
    /// <summary>
    /// Offset, limit and total describe the page returned.
    /// </summary>
    [JsonPropertyName("limit")] public int Limit { get; set; }
    [JsonPropertyName("offset")] public int Offset { get; set; }
    [JsonPropertyName("total")] public int Total { get; set; }
    /// <summary>
    /// Null when "goods" is absent.
    /// </summary>
    [JsonPropertyName("goods")] public List<NationalCatalogProductListItem> Goods { get; set; }
}

public class NationalCatalogProductListItem
{
    [JsonPropertyName("good_id")] public long GoodId { get; set; }
    [JsonPropertyName("gtin")] public string? Gtin { get; set; }
    [JsonPropertyName("good_name")] public string GoodName { get; set; }
    [JsonPropertyName("tnved")] public string? Tnved { get; set; }
    [JsonPropertyName("brand_name")] public string? BrandName { get; set; }
    [JsonPropertyName("good_status")] public string? GoodStatus { get; set; }
    [JsonPropertyName("good_detailed_status")] public List<string>? DetailedStatuses { get; set; }
    /// <summary>
    /// Kept as the raw API string and not parsed into a date.
    /// </summary>
    [JsonPropertyName("updated_date")] public string? UpdatedAt { get; set; }
    /// <summary>The participant's role for the card; the list prefers a row of role 2 or 4 for a shared GTIN.</summary>
    [JsonPropertyName("role_type_id")] public int? RoleTypeId { get; set; }
}
