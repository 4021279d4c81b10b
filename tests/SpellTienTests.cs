/*
 * Checks SpellTien.SpellTienCore, which writes an amount in words followed by a currency name,
 * against fixed expected strings. The cases cover digit groups up to a trillion, zero, negatives
 * with the default or a given prefix, and fractional parts named in a second unit. They also cover
 * the word options for zero tens, a final four and rounding. The theory passes 0 as the fourth
 * argument and 2 as the eighth in every case.
 */
using HoaDonBangKeToXML_V2;
using Xunit;

public class SpellTienTests
{
    [Theory]
    [InlineData(1005000, "VND", "đồng", "", "", "", "Một triệu không trăm linh năm nghìn đồng")]
    [InlineData(1000000000000, "VND", "đồng", "", "", "", "Một nghìn tỷ đồng")]
    [InlineData(21, "VND", "đồng", "", "", "", "Hai mươi mốt đồng")]
    [InlineData(14, "VND", "đồng", "", "", "", "Mười bốn đồng")]
    [InlineData(0, "VND", "đồng", "", "", "", "Không đồng")]
    [InlineData(-1500, "VND", "đồng", "", "", "", "(Âm) Một nghìn năm trăm đồng")]
    [InlineData(-1500, "VND", "đồng", "", "", "trừ", "Trừ một nghìn năm trăm đồng")]
    [InlineData(12.34, "USD", "đô la Mỹ", "", "", "", "Mười hai đô la Mỹ và ba mươi tư cents")]
    [InlineData(0.5, "EUR", "euro", "xu", "", "", "Năm mươi xu")]
    [InlineData(0.001, "USD", "đô la Mỹ", "", "", "", "Không đô la Mỹ")]
    [InlineData(204, "VND", "đồng", "", "linh", "", "Hai trăm linh tư đồng")]
    public void SpellTienCore_DocSoTien(double so, string ma, string ten, string phanLe, string docZero, string docAm, string expected)
    {
        Assert.Equal(expected, new SpellTien().SpellTienCore(so, ma, ten, 0, phanLe, docZero, "", 2, docAm));
    }

    [Fact]
    public void SpellTienCore_TuyChonLamTronVaSo4()
    {
        var spell = new SpellTien();
        // A non-empty seventh argument sets the word used for a final 4 after tens. With it empty,
        // the 12.34 case above ends its cents in 'tư'.
        Assert.Equal("Hai mươi bốn đồng", spell.SpellTienCore(24, "VND", "đồng", 0, "", "", "bốn", 2, ""));
        // With 0 as the fourth argument, 1500.7 is rounded to 1501.
        Assert.Equal("Một nghìn năm trăm linh một đồng", spell.SpellTienCore(1500.7, "VND", "đồng", 0, "", "linh", "", 2, ""));
        // With 1 as the fourth argument, the same 1500.7 drops its fraction and gives 1500.
        Assert.Equal("Một nghìn năm trăm đồng", spell.SpellTienCore(1500.7, "VND", "đồng", 1, "", "", "", 2, ""));
        // 1.004 USD rounds to two decimals, which leaves no cents part to spell.
        Assert.Equal("Một đô la Mỹ", spell.SpellTienCore(1.004, "USD", "đô la Mỹ", 0, "", "", "", 2, ""));
    }
}
