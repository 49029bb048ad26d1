/*
 * Checks the models beneath the catalog window without showing it. It covers how a card row turns
 * list and detail statuses into a status kind, chip text and the moderation permission, and how
 * the directory session merges downloaded pages and snapshots them when the download saves its
 * checkpoint. It also covers how draft text becomes typed feed attributes, how size-run card names
 * are composed, and how a gender value that conflicts with a garment code is reported.
 */
using ChestnyZnakCli;
using static ChestnyZnakCli.Tests.NationalCatalogTestService;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The logic beneath the National Catalog window: the card list's status kinds, the directory's
/// download, the feed's attributes from a draft, the size run's names and the editor's gender check.
/// </summary>
public class NationalCatalogWindowTests
{
    [Fact]
    public void FreshDetailsGiveTheRowTheStatusFilterCodeOfItsCard()
    {
        // A fresh list item with only "created" status maps to the sign-required kind and may
        // still be sent to moderation.
        var item = new NationalCatalogProductListItem
        {
            GoodId = 7, Gtin = "04650117240408", GoodName = "Ботинки", GoodStatus = "CREATED", DetailedStatuses = ["created"]
        };
        var row = new NationalCatalogCardRow(item, []);
        Assert.Equal(AppText.AppCatalogSignRequiredStatus, row.StatusKind);
        Assert.True(row.CanSubmitForModeration);

        // Active moderation wins over a rejection in the same list, whatever the case.
        row.ApplyDetails(new ProductCardInfo
        {
            GoodId = 7, Gtin = "04650117240408", GoodStatus = "created", DetailedStatuses = ["Active_Moderation", "rejected"]
        });

        // The details' "Active_Moderation" outranks "rejected", and the status kind switches to
        // moderation, which blocks submitting again.
        Assert.Equal(AppText.AppCatalogModerationStatus, row.StatusKind);
        Assert.Equal("На модерации", row.StatusChipText);
        Assert.False(row.CanSubmitForModeration);
        // The row's status kind doubles as a main status filter code, so the filter option with
        // that code must carry the reviewing name.
        Assert.Equal(NationalCatalogWindowText.ReviewingStatus, CatalogStatusOption.MainStatuses.Single(o => o.Code == row.StatusKind).Name);
        // ApplyDetails writes the new statuses into the same list item the row was built from, so
        // the caller's object changes too.
        Assert.Equal(["Active_Moderation", "rejected"], item.DetailedStatuses);
    }

    [Fact]
    public async Task AListedCardTheDirectoryDidNotHoldIsShownAndSaved()
    {
        // The handler answers every request with the same single page of two goods, total 2, so
        // the download ends after it.
        var service = new NationalCatalogTestService(_ => Ok(
            """{"result":{"limit":1000,"offset":0,"total":2,"goods":[{"good_id":1,"gtin":"04650117240408"},{"good_id":2,"gtin":"04650117240415","good_name":"Кеды"}]}}"""));
        var directory = new SuzCatalogSession("7707083893", "suz-catalog-test");
        // The directory already holds good 1, without a name, before the download.
        directory.Rows.Add(new SuzCatalogProductRow(new NationalCatalogProductListItem { GoodId = 1, Gtin = "04650117240408" }));
        SuzCatalogCacheEntry? saved = null;

        // As the window's download joins them: each page goes to the directory's merger, then the
        // checkpoint is saved.
        await service.CreateClient().GetOwnProductsAsync(new DateTime(2010, 1, 1), DateTime.Today, onPage: directory.DirectoryMerger(),
            checkpointSaved: () => { saved = directory.Snapshot(); return Task.CompletedTask; });

        // The merger keeps the existing row for good 1 and appends good 2, with no duplicate row.
        Assert.Equal([1L, 2L], directory.Rows.Select(row => row.Source.GoodId));
        // The snapshot taken at the checkpoint save already contains the newly listed card with
        // its name.
        Assert.Equal("Кеды", saved!.Items.Single(item => item.GoodId == 2).GoodName);
    }

    [Fact]
    public void DraftAttributesBecomeFeedAttributesAsTheirTypesSay()
    {
        // ToFeedAttributes: the draft's one value type is the field's only type.
        var composition = CatalogFieldOrder.TypedValues(new NationalCatalogAttributeDefinition
        {
            AttrId = 2478, AttrName = "Состав", ValueTypes = [], Multiplicity = true
        }, "Хлопок; ; Полиэстер", "", true);
        var size = CatalogFieldOrder.TypedValues(new NationalCatalogAttributeDefinition
        {
            AttrId = 35, AttrName = "Размер одежды / изделия", ValueTypes = ["МЕЖДУНАРОДНЫЙ"]
        }, "xl", "международный", true);

        Assert.Equal(["Хлопок", "Полиэстер"], composition.Select(a => a.Value));
        Assert.All(composition, a => { Assert.Equal(2478, a.AttributeId); Assert.Null(a.ValueType); });
        var primary = Assert.Single(size);
        Assert.Equal((35, "XL", "МЕЖДУНАРОДНЫЙ"), (primary.AttributeId, primary.Value, primary.ValueType));
    }

    [Fact]
    public void SizeRunCardsAreNamedByTheirSizeOrAxisValue()
    {
        // The base name is trimmed before ", размер XL" is appended.
        Assert.Equal("Футболка мужская AB-12, размер XL", CatalogSizeRun.BuildSizedName(" Футболка мужская AB-12 ", "XL"));
        // The gender word "детские" is inserted after the base name when it is missing. In the
        // second case the name already ends in "детские", so "Детские" is not added again despite
        // the different case.
        Assert.Equal("Колготки детские, торговое наименование Ночка 40 den",
            CatalogSizeRun.BuildAxisName("Колготки", "торговое наименование", "Ночка 40 den", "детские"));
        Assert.Equal("Колготки детские, марка Ночка",
            CatalogSizeRun.BuildAxisName("Колготки детские", "марка", "Ночка", "Детские"));
        // With 3 as the count argument the size and unit are appended; with 1 the name comes back
        // unchanged.
        Assert.Equal("Велосипед горный, 26 дюйм", CatalogSizeRun.BuildBicycleName("Велосипед горный", "26", 3, "дюйм"));
        Assert.Equal("Велосипед горный", CatalogSizeRun.BuildBicycleName("Велосипед горный", "26", 1, "дюйм"));
    }

    [Fact]
    public void WomensGenderOnAMensGarmentCodeIsCaughtBeforeTheBatch()
    {
        // The conflict message quotes the code's "6203" heading and the word "мужская". A boys'
        // gender on the same code, or the women's gender on a "6109" code, yields null.
        var conflict = CatalogSizeRun.GenderConflict("6203423100", "Жен");

        Assert.Contains("6203", conflict);
        Assert.Contains("мужская", conflict);
        Assert.Null(CatalogSizeRun.GenderConflict("6203423100", "Мальчики"));
        Assert.Null(CatalogSizeRun.GenderConflict("6109100000", "Жен"));
    }
}
