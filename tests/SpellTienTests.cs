using HoaDonBangKeToXML_V2;
using Xunit;

public class SpellTienTests
{
    private static string Doc(double so, string ma = "VND", string ten = "đồng", string docAm = "")
    {
        return new SpellTien().SpellTienCore(so, ma, ten, 0, "", "", "", 2, docAm);
    }

    [Fact]
    public void DocTienVND()
    {
        Assert.Equal("x", Doc(1005000));
    }
}
