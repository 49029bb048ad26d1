/*
 * Checks the SSCC helpers and SsccStore. Sscc builds an 18-digit SSCC with its check digit, turns
 * it into a KITU by prefixing the GS1 application identifier 00, validates it and formats it.
 * SsccStore keeps a serial counter for each company prefix in a JSON file under a temporary
 * folder, which Dispose deletes.
 */
namespace ChestnyZnakCli.Tests;

/// <summary>SSCC numbers of the boxes (Sscc) and the counter that hands out their serials (SsccStore).</summary>
public class SsccTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sscc-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Sscc_gets_its_check_digit_and_becomes_a_kitu()
    {
        // GS1's example: extension 1, company prefix 0614141, serial reference 123456789.
        var sscc = Sscc.Build('1', "0614141", 123456789);
        var kitu = Sscc.ToKitu(sscc);

        // With GS1 mod-10 weights of 3 and 1 taken from the right, the 17 digits sum to 143, so
        // the check digit is 10 - 3 = 7.
        Assert.Equal("106141411234567897", sscc);
        Assert.Equal("00106141411234567897", kitu);
        Assert.True(Sscc.IsValidKitu(kitu));
        Assert.Equal("1-0614141-123456789-7", Sscc.Format(kitu, "0614141"));
    }

    [Fact]
    public void Counter_hands_out_each_serial_once_per_prefix_until_the_range_ends()
    {
        var path = Path.Combine(_folder, "sscc.json");
        // The delegate gets the largest serial the prefix allows and picks the first serial for a
        // prefix the file has no counter for. Here that serial is always 41.
        var store = new SsccStore(path, max => 41);

        var first = store.Reserve("2900001", 3);
        var second = store.Reserve("2900001", 2);
        var otherPrefix = store.Reserve("4601234", 1);
        // A new store on the same file goes on at 46 (41 + 3 + 2) and ignores its own delegate, so
        // counters survive a restart.
        var afterRestart = new SsccStore(path, max => 1).Reserve("2900001", 1);
        var nearEnd = new SsccStore(path, max => max - 1);

        Assert.Equal((41, 44, 41, 46), (first, second, otherPrefix, afterRestart));
        // A 10-digit prefix leaves 6 serial digits: the last two numbers are 999998 and 999999.
        Assert.Equal(999_998, nearEnd.Reserve("2900001234", 2));
        // After 999998 and 999999 are handed out, the range is used up, so one more reservation
        // throws rather than wrapping around.
        Assert.Throws<InvalidOperationException>(() => nearEnd.Reserve("2900001234", 1));
    }

    [Fact]
    public void Sscc_with_a_mistyped_digit_is_not_a_kitu()
    {
        const string mistyped = "106141411234567898";

        Assert.False(Sscc.IsValidSscc(mistyped));
        Assert.Throws<ArgumentException>(() => Sscc.ToKitu(mistyped));
        // Format returns a string that fails validation unchanged.
        Assert.Equal("00" + mistyped, Sscc.Format("00" + mistyped));
    }
}
