using System.Collections;
using System.Collections.Generic;

namespace EVTAROUtilC.XsdToXml
{
    /// <summary>A declaration kind listed in Config\HoSoThue.xml.</summary>
    public class HSoThueDTu
    {
        public string maTKhai;
        public string tenTKhai;
        public string moTaBMau;
        public string schemaPath;
        public string[] schemaRepeat;
        public string xslName;
        public List<PhuLuc> PhuLuc;
        /// <summary>etax field name -> field type.</summary>
        public SortedList MapEtax_XMLFieldType = new SortedList();
    }

    /// <summary>An appendix of a declaration kind.</summary>
    public class PhuLuc
    {
        public string maPLuc;
        public string tenPLuc;
        public string schemaName;
        public string moTaBMau;
        public string[] schemaRepeat;
        public SortedList MapEtax_XMLFieldType = new SortedList();
    }
}
