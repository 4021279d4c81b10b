using K4os.Compression.LZ4;

namespace TruyenNhanTVAN
{
    /// <summary>
    /// LZ4 as exchanged with T-VAN: self-describing frames (LZ4Pickler), so the receiver needs no
    /// separate length.
    /// </summary>
    public static class clsLZ4
    {
        public static byte[] NenDuLieu(byte[] data)
        {
            return LZ4Pickler.Pickle(data);
        }

        public static byte[] GiaiNenDuLieu(byte[] data)
        {
            return LZ4Pickler.Unpickle(data);
        }
    }
}
