using System.IO;

namespace TELLAREX.LOGGER.Properties
{
    /// <summary>
    /// The logger's embedded resources.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The default log4net configuration that ConfigFirst writes when log4netConf.xml is missing.
        /// </summary>
        internal static string log4netConf
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("TELLAREX.LOGGER.Properties.log4netConf.xml"))
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}
