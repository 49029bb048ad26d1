/*
 * Builds attribute 35 values with CatalogFieldOrder.TypedValues, which normalises a size to the
 * form of its size system and rejects a size from a different system.
 * CatalogClothingSize.ValidatePrimary then runs over the built attributes and reports a row that
 * has no required size.
 */
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The clothing size (attribute 35) of an imported card row as the import builds it: the row's value
/// and size system into attributes (CatalogFieldOrder.TypedValues), then the size check
/// (CatalogClothingSize.ValidatePrimary).
/// </summary>
public class CatalogClothingSizeTests
{
    private static readonly NationalCatalogAttributeDefinition Size = new()
    {
        AttrId = 35, AttrName = "Размер одежды / изделия", AttrType = "m",
        ValueTypes = [CatalogClothingSize.International, CatalogClothingSize.Russian, CatalogClothingSize.NaN],
    };

    [Fact]
    public void A_size_is_converted_to_the_catalog_form_of_its_system()
    {
        // The en dash and spaces of "50 – 52" become "50-52", and the lower-case system name
        // "россия" is accepted as the Russian system.
        var russian = Assert.Single(CatalogFieldOrder.TypedValues(Size, "50 – 52", "россия", true));
        Assert.Equal(("50-52", CatalogClothingSize.Russian), (russian.Value, russian.ValueType));
        var international = CatalogFieldOrder.TypedValues(Size, "xl", CatalogClothingSize.International, true);
        Assert.Equal("XL", Assert.Single(international).Value);

        // An international size under the Russian system throws, and the message names that system
        // in capitals.
        var wrong = Assert.Throws<InvalidOperationException>(() => CatalogFieldOrder.TypedValues(Size, "XL", CatalogClothingSize.Russian, true));
        Assert.Contains("РОССИЯ", wrong.Message);
    }

    [Fact]
    public void A_row_without_its_required_size_is_reported()
    {
        // An empty value and system, with required set, still give back a list without throwing;
        // only ValidatePrimary reports the gap.
        var attributes = CatalogFieldOrder.TypedValues(Size, "", "", true);
        attributes.Add(new NationalCatalogFeedAttribute { AttributeId = 2478, Value = "Куртка мужская" });

        var error = Assert.Throws<InvalidOperationException>(() => CatalogClothingSize.ValidatePrimary(attributes, true));
        Assert.Equal(CatalogClothingSize.MissingPrimary, error.Message);
    }
}
