/*
 * Reads and writes string values by key in the current request's ASP.NET session. It needs
 * HttpContext.Current with session state enabled.
 */
using System.Web;
namespace TVAN.Common
{
    public class SessionUtility
    {
        public SessionUtility()
        {
        }
        public string GetValue(string Name)
        {

            HttpContext context = HttpContext.Current;
            if (context.Session[Name] != null)
            {
                return context.Session[Name].ToString();
            }
            // A missing key and a stored empty string both return empty. Values stored as other
            // types come back through ToString.
            return string.Empty;
        }
        public void Remove(string Name)
        {
            HttpContext context = HttpContext.Current;
            context.Session.Remove(Name);
        }

        public void SetValue(string Name, string Value)
        {
            HttpContext context = HttpContext.Current;
            // Adds the key when it is absent and overwrites it otherwise.
            if (context.Session[Name] == null)
            {
                context.Session.Add(Name, Value);
            }
            else
            {
                context.Session[Name] = Value;
            }
        }
    }
}
