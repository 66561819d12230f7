/*
 * Checks the launcher's byte-size and transfer-rate formatters under Russian culture: unit choice,
 * rounding into the next unit, signs and extreme values.
 */
using System.Globalization;
using Project_Launcher.Utils;

namespace Project_Launcher.Tests;

public class UtilsTests
{
    public UtilsTests()
    {
        // Set per test instance because the expected strings use comma decimals and Russian unit
        // names.
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
    }

    /// <summary>
    /// 1,023,980 bytes is 999.98 KB, which rounds to 1000.0, so it shows as 1,0 МБ.
    /// </summary>
    [Theory]
    [InlineData(0L, "0,0 байтов")]
    [InlineData(512L, "512,0 байтов")]
    [InlineData(1_536_000L, "1,5 МБ")]
    [InlineData(1_023_900L, "999,9 КБ")]
    [InlineData(1_023_980L, "1,0 МБ")]
    [InlineData(1023L, "1,0 КБ")]
    [InlineData(-1_536_000L, "-1,5 МБ")]
    [InlineData(long.MinValue, "-8,0 EB")]
    [InlineData(long.MaxValue, "8,0 EB")]
    public void FormatFileSizePicksTheUnitAndRoundsUpIntoTheNext(long bytes, string expected)
    {
        Assert.Equal(expected, Utils.Utils.FormatFileSize(bytes));
    }

    [Fact]
    public void FormatFileSizeRefusesNegativeDecimals()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.Utils.FormatFileSize(1, -1));
    }

    /// <summary>
    /// Rates below 1024 have no decimals, from 1024 two, e.g. 2,621,440 / 1,048,576 gives 2,50
    /// МБ/с.
    /// </summary>
    [Theory]
    [InlineData(1023d, "1023 Б/с")]
    [InlineData(1024d, "1,00 КБ/с")]
    [InlineData(1_048_576d, "1,00 МБ/с")]
    [InlineData(2_621_440d, "2,50 МБ/с")]
    public void FormatRateSwitchesUnitsAtBinaryThresholds(double bytesPerSecond, string expected)
    {
        Assert.Equal(expected, Utils.Utils.FormatRate(bytesPerSecond));
    }
}
