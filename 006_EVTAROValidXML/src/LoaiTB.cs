namespace EVTARO.ValidXML
{
    /// <summary>
    /// The kind of document being validated; it selects the checks and the XSD.
    /// </summary>
    public enum LoaiTB
    {
        HDGTGT,
        HDBH,
        HDBTSC,
        HDBHDTQG,
        PXKKVCNB,
        PXKKHGDL,
        XMLTOKHAI,
        TBHDDTCSS,
        BTHDLHD,
        TEMVE,
        TNCN,
        HDGTGT_MTT,
        HDBH_MTT,
        TEMVE_MTT,
        HDGTGT_KIEM_TKHT
    }
}
