/*
 * Wraps one NLog logger for the TVAN web code. Info writes only when the Debug_Mode app setting
 * equals DEBUG in any letter case, and it prefixes the caller's Type.Method, found by walking the
 * stack. InfoAlways and Fatal write without that check.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using NLog;

namespace TVAN.Common
{
    // Wrapper logging class.
    public static class NLogLogger
    {
        static NLogLogger()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }

        // Logger.
        private static Logger logger;
        public static Logger Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        // Logs as a info.
        public static void Info(string message)
        {
            // If the Debug_Mode key is missing, ToUpper throws, so the setting must exist.
            if (ConfigurationSettings.AppSettings["Debug_Mode"].ToUpper() == "DEBUG")
            {
                Logger.Info(string.Concat(GetCalleeString(), ":\t", message));
            }
        }

        public static void InfoAlways(string message)
        {
            Logger.Info(message);
        }

        public static void InfoFormat(string message)
        {
            // NLog treats message as a format string with 1 as its single argument, so any {0} in
            // it becomes 1.
            Logger.Info(message, 1);
        }

        // Fatal exception.
        public static void Fatal(string message)
        {
            Logger.Fatal(message);
        }

        // Gets callee string in the form of [ReflectedTypeName].[MethodName].
        private static string GetCalleeString()
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame[] stackFrames = stackTrace.GetFrames();
            StackFrame targetFrame;
            // Frame 0 is this method, inside TVAN.Common, so the walk skips the wrapper frames.
            // For example, a page's Button_Click that calls Info yields "PageType.Button_Click".
            for (int i = 0; i < stackFrames.Length; i++)
            {
                targetFrame = stackFrames[i];
                if (targetFrame.GetMethod().ReflectedType.Namespace != "TVAN.Common")
                    return string.Format("{0}.{1}", targetFrame.GetMethod().ReflectedType.Name, targetFrame.GetMethod().Name);
            }

            return string.Empty;
        }
    }
}
