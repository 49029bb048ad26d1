/*
 * Checks SuzExpirationRules.Required, which answers true, false or null (undecided) to whether a
 * product needs an expiry date, going by its profile, package type and product card. It also
 * checks Validate, which gathers every product flagged as needing a date or undecided into one
 * error and rejects an expiry date that falls before the production day. The remaining tests cover
 * ShelfLife.FromCard reading a card's shelf-life words and a SuzPackageMeasure weight segment
 * round trip.
 */
namespace ChestnyZnakCli.Tests;

/// <summary>
/// The official expiry matrix that the utilisation window checks before it sends a report
/// (SuzExpirationRules), with profiles as SuzUtilisationProfiles gives them.
/// </summary>
public class SuzExpirationRulesTests
{
    // A profile that allows an expiry date and is not one of the card groups.
    private static readonly SuzUtilisationProfiles.Profile Dated = SuzUtilisationProfiles.Get(Gr.Wheelchairs, SuzUtilisationTypes.RemainsOut);

    // The card groups' rule reads the card; the profile carries the group and the expiry attribute.
    private static SuzUtilisationProfiles.Profile CardGroup(string group) =>
        new(group, SuzUtilisationTypes.RemainsOut, new HashSet<string> { Attr.ExpirationDate }, ExpirationAttribute: Attr.ExpirationDate);

    /// <summary>
    /// Builds a card with a fixed GTIN, the given TNVED code and name/value attributes, which the
    /// rules look up by name.
    /// </summary>
    private static ProductCardInfo Card(string? tnved, params (string Name, string Value)[] attributes) => new()
    {
        Gtin = "04601234567896",
        Tnved = tnved,
        GoodAttrs = attributes.Select(a => new ProductAttribute { AttrName = a.Name, AttrValue = a.Value }).ToList()
    };

    [Fact]
    public void Package_decides_before_the_card()
    {
        // For this profile with no card, UNIT and BUNDLE need no date, SET needs one, and BOX is
        // left undecided.
        Assert.False(SuzExpirationRules.Required(Dated, "UNIT", null));
        Assert.False(SuzExpirationRules.Required(Dated, "BUNDLE", null));
        Assert.True(SuzExpirationRules.Required(Dated, "SET", null));
        Assert.Null(SuzExpirationRules.Required(Dated, "BOX", null));
        // A profile without an expiry date never requires one.
        Assert.False(SuzExpirationRules.Required(SuzUtilisationProfiles.Get(Gr.Bicycles, ""), "SET", null));
    }

    [Fact]
    public void Water_needs_no_date_only_for_medicinal_water_of_heading_2201()
    {
        var water = CardGroup("water");

        // Only a card under heading 2201 with the medicinal-water attribute set to "Да" is exempt.
        // A blank value, or the same attribute under heading 2202, still requires the date.
        Assert.False(SuzExpirationRules.Required(water, "SET", Card("2201109000", ("Лекарственная вода", "Да"))));
        Assert.True(SuzExpirationRules.Required(water, "SET", Card("2201109000", ("Лекарственная вода", " "))));
        Assert.True(SuzExpirationRules.Required(water, "SET", Card("2202100000", ("Лекарственная вода", "Да"))));
        // A code as short as "22", or no card at all, leaves the answer undecided.
        Assert.Null(SuzExpirationRules.Required(water, "SET", Card("22")));
        Assert.Null(SuzExpirationRules.Required(water, "SET", null));
    }

    [Fact]
    public void Alcohol_follows_the_restriction_attribute()
    {
        var alcohol = CardGroup("alcohol");

        // A card with no restriction attribute needs the date, and so does the 18+ attribute
        // valued "Да, Нет". The other restriction attribute set to "Да" exempts the product, and
        // an unrecognised value leaves it undecided.
        Assert.True(SuzExpirationRules.Required(alcohol, "SET", Card(null)));
        Assert.True(SuzExpirationRules.Required(alcohol, "SET", Card(null, ("Маркировка товара знаком 18+", "Да, Нет"))));
        Assert.False(SuzExpirationRules.Required(alcohol, "SET", Card(null, ("Не для несовершеннолетних", "Да"))));
        Assert.Null(SuzExpirationRules.Required(alcohol, "SET", Card(null, ("Маркировка товара знаком 18+", "Не указано"))));
    }

    [Fact]
    public void Missing_date_lists_at_most_twelve_products_that_need_it()
    {
        // GTIN01 is a BOX (undecided), GTIN02 to GTIN14 are SETs (required), and GTIN99 is a UNIT
        // that needs nothing.
        var products = Enumerable.Range(1, 14)
            .Select(n => ($"GTIN{n:00}", n == 1 ? "BOX" : "SET", (ProductCardInfo?)null))
            .Append(("GTIN99", "UNIT", null));

        // With no expiry date given, the message names the first twelve flagged products with what
        // each needs and counts the rest: 14 flagged minus 12 listed leaves 2.
        var error = Assert.Throws<InvalidOperationException>(() => SuzExpirationRules.Validate(Dated, null, null, products));

        Assert.Contains("SKU GTIN01 (проверить карточку), SKU GTIN02 (указать)", error.Message);
        Assert.Contains("SKU GTIN12 (указать)", error.Message);
        Assert.DoesNotContain("GTIN13", error.Message);
        Assert.DoesNotContain("GTIN99", error.Message);
        Assert.EndsWith(" и ещё 2.", error.Message);
        // When no product needs a date, Validate passes without throwing.
        SuzExpirationRules.Validate(Dated, null, null, [("GTIN99", "UNIT", null)]);
    }

    [Fact]
    public void Date_may_not_fall_before_the_production_day()
    {
        var production = new DateTime(2025, 3, 10, 18, 0, 0);

        // Only days are compared. 09:00 on the production day passes although it is earlier than
        // the 18:00 production time, while the day before is rejected.
        SuzExpirationRules.Validate(Dated, new DateTime(2025, 3, 10, 9, 0, 0), production, []);
        var error = Assert.Throws<InvalidOperationException>(() =>
            SuzExpirationRules.Validate(Dated, new DateTime(2025, 3, 9), production, []));

        Assert.Equal("Срок годности не может быть раньше даты производства.", error.Message);
    }

    [Fact]
    public void Shelf_life_is_read_from_the_card_s_words()
    {
        // Years become months and are added to any months (1 year 6 months gives 18), while days
        // stay in days.
        Assert.Equal((24, "месяц"), ShelfLife.FromCard(Card(null, ("Срок годности", "2 года"))));
        Assert.Equal((18, "месяц"), ShelfLife.FromCard(Card(null, ("Срок годности", "1 год 6 месяцев"))));
        Assert.Equal((1, "день"), ShelfLife.FromCard(Card(null, ("Срок годности", "1 день"))));
    }

    [Fact]
    public void A_weight_measure_of_the_card_reads_back_the_segment_it_writes()
    {
        var measure = SuzPackageMeasure.FromCard("18", Card(null, ("Тип переменной характеристики", "Кратное весу")))!;

        var segment = measure.Encode("12");

        // Encode turns 12 into a 12-digit segment ending in the zero-padded value, and Decode of
        // that segment gives 12 back.
        Assert.Equal("310000000012", segment);
        Assert.Equal(12m, measure.Decode(segment));
    }
}
