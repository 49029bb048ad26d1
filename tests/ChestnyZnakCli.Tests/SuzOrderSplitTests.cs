/*
 * Checks how OperationRequirements.SplitSuzOrders groups SuzOrderLine items into orders, building
 * lines from GTINs with valid check digits and comparing the returned groups. The asserts fix ten
 * lines per order, a quantity above which a line stands alone, and that one GTIN never appears
 * twice in an order.
 */
namespace ChestnyZnakCli.Tests;

/// <summary>How the order window splits its lines into SUZ orders (OperationRequirements).</summary>
public class SuzOrderSplitTests
{
    /// <summary>
    /// Appends a check digit weighting digits 3 and 1 alternately from the right; for n = 1 the
    /// body 0460123456001 sums to 64, giving check digit 6.
    /// </summary>
    private static string Gtin(int n)
    {
        var body = "0460123456" + n.ToString("000");
        var sum = 0;
        for (int i = body.Length - 1, weight = 3; i >= 0; i--, weight = 4 - weight)
            sum += (body[i] - '0') * weight;
        return body + (10 - sum % 10) % 10;
    }

    private static List<SuzOrderLine> Lines(params (string Gtin, int Quantity)[] lines) =>
        lines.Select(l => new SuzOrderLine(l.Gtin, l.Quantity)).ToList();

    [Fact]
    public void Ten_lines_share_an_order_and_the_eleventh_starts_the_next()
    {
        var lines = Lines(Enumerable.Range(1, 11).Select(n => (Gtin(n), 100)).ToArray());

        var orders = OperationRequirements.SplitSuzOrders(lines);

        Assert.Equal([10, 1], orders.Select(o => o.Count));
        Assert.Equal(lines, orders.SelectMany(o => o));
    }

    [Fact]
    public void Line_above_the_shared_limit_stands_alone()
    {
        var lines = Lines((Gtin(1), 150_000), (Gtin(2), 150_001), (Gtin(3), 2_000_000), (Gtin(4), 1));

        var orders = OperationRequirements.SplitSuzOrders(lines);

        Assert.Equal([[lines[0], lines[3]], [lines[1]], [lines[2]]], orders);
    }

    [Fact]
    public void Same_gtin_goes_to_another_order_and_the_next_gtin_fills_the_first()
    {
        // Gtin(1)[1..] drops the leading zero, and the test expects this 13-digit form to count as
        // the same GTIN as the first line.
        var lines = Lines((Gtin(1), 10), (Gtin(1)[1..], 20), (Gtin(2), 30));

        var orders = OperationRequirements.SplitSuzOrders(lines);

        Assert.Equal([[lines[0], lines[2]], [lines[1]]], orders);
    }
}
