/*
 * Checks how GetOwnProductsAsync pages through the organisation's listing and keeps a
 * CatalogListCheckpoint, using the recording test service as the catalog. The first test fails one
 * page with a 503 and then calls again with the same checkpoint object. Its Remaining periods and
 * their Offset carry the progress from one call to the next. Both tests pass a checkpointSaved
 * callback and watch when it runs. The second test checks that a period reporting far more goods
 * is dropped in favour of its two halves.
 */
using System.Net;
using ChestnyZnakCli;
using static ChestnyZnakCli.Tests.NationalCatalogTestService;

namespace ChestnyZnakCli.Tests;

/// <summary>The organisation's own products listed page by page, resumable through a checkpoint.</summary>
public class NationalCatalogOwnProductsTests
{
    [Fact]
    public async Task Own_products_are_read_over_two_pages_and_an_interrupted_download_resumes_at_its_checkpoint()
    {
        // The handler lambda captures and clears this flag, so only the first offset-2 request
        // fails and the retry in the next call succeeds.
        var failSecondPage = true;
        var service = new NationalCatalogTestService(request =>
        {
            // The first page holds two of the three goods, so the next page starts at offset 2.
            if (request.Query["offset"] == "0")
                return Ok("""{"result":{"limit":1000,"offset":0,"total":3,"goods":[{"good_id":1,"gtin":"1"},{"good_id":2,"gtin":"2"}]}}""");
            if (failSecondPage)
            {
                failSecondPage = false;
                // The 503 answer carries an error message that the client must surface in the
                // InvalidOperationException checked below.
                return Json(HttpStatusCode.ServiceUnavailable, """{"error":{"message":"Сервис временно недоступен"}}""");
            }
            return Ok("""{"result":{"limit":1000,"offset":2,"total":3,"goods":[{"good_id":3,"gtin":"3"}]}}""");
        });
        var client = service.CreateClient();
        var from = new DateTime(2010, 1, 1);
        var to = new DateTime(2024, 5, 31, 23, 59, 59);
        // The checkpoint starts as one period covering the whole range at offset 0, so the first
        // request asks for offset 0.
        var checkpoint = new CatalogListCheckpoint { Remaining = [new CatalogListPeriod(from, to, null!, 0)] };
        var pages = new List<long[]>();
        var saves = 0;
        // Counts checkpoint saves; the client awaits this callback after each delivered page.
        Task Saved() { saves++; return Task.CompletedTask; }

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetOwnProductsAsync(from, to, null, null,
            default, page => pages.Add(page.Select(item => item.GoodId).ToArray()), checkpoint, Saved));

        Assert.Contains("Сервис временно недоступен", error.Message);
        // The first page was delivered and saved: the checkpoint now starts after it.
        Assert.Equal(2, Assert.Single(checkpoint.Remaining).Offset);
        // Only one save happened, after the first page; the failed page saved nothing.
        Assert.Equal(1, saves);

        // The second call reuses the mutated checkpoint, so it asks for offset 2 again instead of
        // starting over.
        var result = await client.GetOwnProductsAsync(from, to, null, null,
            default, page => pages.Add(page.Select(item => item.GoodId).ToArray()), checkpoint, Saved);

        Assert.Empty(checkpoint.Remaining);
        Assert.Equal(2, saves);
        Assert.Equal([[1L, 2L], [3L]], pages);
        // The result of a resumed call holds only what that call read: good 3, not goods 1 and 2
        // from the earlier call.
        Assert.Equal([3L], result.Goods.Select(item => item.GoodId));
        // The offsets sent were 0, then 2 (the 503), then 2 again, so the first call did not retry
        // the failed page itself.
        Assert.Equal(["0", "2", "2"], service.Requests.Select(request => request.Query["offset"]));
        var first = service.Requests[0];
        Assert.Equal("/api/v3/product-list", first.Path);
        Assert.Equal("1000", first.Query["limit"]);
        // Dates go out as "yyyy-MM-dd HH:mm:ss", and to_date keeps its 23:59:59 end.
        Assert.Equal("2010-01-01 00:00:00", first.Query["from_date"]);
        Assert.Equal("2024-05-31 23:59:59", first.Query["to_date"]);
        // With no status filter passed, the good_status parameter is omitted rather than sent
        // empty.
        Assert.False(first.Query.ContainsKey("good_status"));
    }

    [Fact]
    public async Task A_period_with_more_goods_than_one_listing_pages_through_is_split_in_halves()
    {
        // Only the full-year request reports total 15000; every narrower period reports one good,
        // id 2.
        var service = new NationalCatalogTestService(request =>
            request.Query["from_date"] == "2020-01-01 00:00:00" && request.Query["to_date"] == "2020-12-31 00:00:00"
                ? Ok("""{"result":{"limit":1000,"offset":0,"total":15000,"goods":[{"good_id":1}]}}""")
                : Ok("""{"result":{"limit":1000,"offset":0,"total":1,"goods":[{"good_id":2}]}}"""));
        var checkpoint = new CatalogListCheckpoint
        {
            Remaining = [new CatalogListPeriod(new DateTime(2020, 1, 1), new DateTime(2020, 12, 31), null!, 0)]
        };
        var saved = new List<int>();

        // No from/to are passed, so the period to list comes only from the checkpoint.
        var result = await service.CreateClient().GetOwnProductsAsync(null, null, checkpoint: checkpoint,
            checkpointSaved: () => { saved.Add(checkpoint.Remaining.Count); return Task.CompletedTask; });

        // The oversized period is not delivered; its two halves are listed instead.
        Assert.Equal([2L, 2L], result.Goods.Select(item => item.GoodId));
        // After the split two halves remain, then one, then none: three saves.
        Assert.Equal([2, 1, 0], saved);
        // The halves meet at the midpoint: 2020-01-01 to 2020-12-31 is 365 days, half is 182.5
        // days, giving 2020-07-01 12:00:00. The second half starts one second later, so the halves
        // do not overlap.
        Assert.Equal(
            ["2020-01-01 00:00:00|2020-12-31 00:00:00", "2020-01-01 00:00:00|2020-07-01 12:00:00", "2020-07-01 12:00:01|2020-12-31 00:00:00"],
            service.Requests.Select(request => request.Query["from_date"] + "|" + request.Query["to_date"]));
    }
}
