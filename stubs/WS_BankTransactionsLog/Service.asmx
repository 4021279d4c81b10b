<%@ WebService Language="C#" Class="Service" %>
// Stand-in for the bank-transactions web service that TVAN.Common.ServiceFromBank calls (the bank's
// server can't be had here). Hosted by stubs/AspNetHost (xsp4's stand-in) at
// http://localhost:52346/WS_BankTransactionsLog/Service.asmx; GetTransaction returns the rows of
// App_Data/Transactions.xml whose TransactionDate lies between the two dates (inclusive).
// Dates are given as yyyy-MM-dd or dd/MM/yyyy.
using System;
using System.Data;
using System.Globalization;
using System.Web.Services;

[WebService(Namespace = "http://tempuri.org/")]
public class Service : WebService
{
    static readonly string[] Formats = { "yyyy-MM-dd", "dd/MM/yyyy" };

    static DateTime ParseDate(string s)
    {
        return DateTime.ParseExact(s.Trim(), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
    }

    [WebMethod]
    public DataSet GetTransaction(string fromDate, string toDate)
    {
        DateTime from = ParseDate(fromDate), to = ParseDate(toDate);
        var all = new DataSet();
        all.ReadXml(Server.MapPath("~/App_Data/Transactions.xml"));
        DataTable table = all.Tables["Transaction"];
        DataTable result = table.Clone();
        foreach (DataRow row in table.Rows)
        {
            DateTime date = ParseDate((string)row["TransactionDate"]);
            if (from <= date && date <= to)
                result.ImportRow(row);
        }
        var set = new DataSet("Transactions");
        set.Tables.Add(result);
        return set;
    }
}
