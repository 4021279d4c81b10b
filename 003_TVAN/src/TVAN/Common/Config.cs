/*
 * Shows a message in the browser by registering a JavaScript alert on the page. Both strings are
 * JavaScript-encoded so quotes cannot end the literal early.
 */
using System.Web;
using System.Web.UI;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Web.Security;

namespace TVAN.Common
{
    public sealed class Config
    {
        private static readonly Config instance = new Config();

        public static void Message(Page page, string message, string Title)
        {
            string script = "alert('" + HttpUtility.JavaScriptStringEncode(message) + "', '" + HttpUtility.JavaScriptStringEncode(Title) + "');";
            // Because the key is fixed, only the first message registered for a page type in one
            // request is emitted.
            ScriptManager.RegisterClientScriptBlock(page, page.GetType(), "validationAlert", script, true);
        }
    }
}
