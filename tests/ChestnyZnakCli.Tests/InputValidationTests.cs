/*
 * Tests input checks: INN normalising, with control digits and leading zeros, GTIN keys across
 * lengths, GUID canonical form and thumbprint cleanup.
 */
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>INN, GTIN, GUID and thumbprint checks as settings, signing and sign-in use them.</summary>
public class InputValidationTests
{
    /// <summary>
    /// Surrounding spaces are trimmed, and "007707083893" loses its two leading zeros to become a
    /// 10-digit INN. A valid 12-digit INN is kept as is.
    /// </summary>
    [Theory]
    [InlineData(" 7707083893 ", "7707083893")]
    [InlineData("007707083893", "7707083893")]
    [InlineData("771234567859", "771234567859")]
    public void InnIsNormalised(string value, string expected)
    {
        Assert.True(InputValidation.TryNormalizeInn(value, out var inn));
        Assert.Equal(expected, inn);
    }

    /// <summary>
    /// Cases: last control digit off by one (10- and 12-digit), eight digits, and a letter O in
    /// place of zero.
    /// </summary>
    [Theory]
    [InlineData("7707083894")]
    [InlineData("771234567850")]
    [InlineData("77070838")]
    [InlineData("77O7083893")]
    public void InnWithWrongControlDigitOrFormIsRefused(string value)
    {
        Assert.False(InputValidation.TryNormalizeInn(value, out _));
        // Equality needs valid INNs: an invalid value does not equal even itself.
        Assert.False(InputValidation.InnsEqual(value, value));
    }

    [Fact]
    public void GtinFormsShareOneKeyAndACheckDigitErrorHasNone()
    {
        Assert.True(InputValidation.TryNormalizeGtin("46012340", out var gtin8));
        // An 8-digit GTIN is left-padded with zeros to 14 digits.
        Assert.Equal("00000046012340", gtin8);
        Assert.Equal(InputValidation.ToGtinKey("04650117240408"), InputValidation.ToGtinKey("4650117240408"));
        // A wrong check digit gives no key. A 16-digit value, with the "01" prefix still attached,
        // gives none either.
        Assert.Null(InputValidation.ToGtinKey("4650117240409"));
        Assert.Null(InputValidation.ToGtinKey("0104650117240408"));
    }

    [Fact]
    public void GuidAndThumbprintAreBroughtToTheirStoredForm()
    {
        Assert.True(InputValidation.TryNormalizeGuid("{CDF12109-10D3-11E6-8B6F-0050569977A1}", out var oms));
        // Braces are removed and hex letters lowercased.
        Assert.Equal("cdf12109-10d3-11e6-8b6f-0050569977a1", oms);
        Assert.False(InputValidation.TryNormalizeGuid("cdf12109-10d3", out _));

        // The invisible mark and spaces are stripped and hex letters uppercased. A value of the
        // wrong length yields "".
        Assert.Equal("A1B2C3D4E5F60718293A4B5C6D7E8F9012345678",
            InputValidation.NormalizeThumbprint("\u200ea1 b2 c3 d4 e5 f6 07 18 29 3a 4b 5c 6d 7e 8f 90 12 34 56 78"));
        Assert.Equal("", InputValidation.NormalizeThumbprint("a1 b2 c3"));
    }
}
