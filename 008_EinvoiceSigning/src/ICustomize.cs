using System.Collections.Generic;
using System.Data.SqlClient;

namespace EINVOICENET.SERVICE.SIGNING
{
    /// <summary>
    /// A customer's own processing, supplied by the customer in a separate assembly and named per
    /// tax code in the application's settings (see Common.GetInstanceObject).
    /// </summary>
    public interface ICustomize
    {
        /// <summary>
        /// Runs after the tax authority has coded the invoices listed; false stops the caller.
        /// </summary>
        bool EventChangeAfter_GetMCQT(string sMaSoThue, List<decimal> sListID, SqlConnection connection, ref string sError);
    }
}
