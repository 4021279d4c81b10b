/*
 * Sets up log4net and offers static methods that write messages through it. An assembly-level
 * configurator attribute builds the root logger in code. It adds a size-rolling UTF-8 file in a
 * VNLogs folder beside the DLL, taking Info through Fatal, and a memory appender that keeps
 * nothing. On first use, Logger fetches two named loggers and then configures log4net from
 * log4netConf.xml beside the DLL, writing that file from an embedded resource when it is absent.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Xml;
using System.IO;

using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using log4net.Filter;
using log4net.Layout;
using TELLAREX.LOGGER.Properties;

namespace TELLAREX.LOGGER
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ConfigMyLog : log4net.Config.ConfiguratorAttribute
    {
        /// <summary>
        /// Passes 0 as the priority log4net uses to order configurator attributes on one assembly.
        /// </summary>
        public ConfigMyLog()
            : base(0)
        {
        }

        /// <summary>
        /// Each call attaches new appender instances to the root, so a second call would write
        /// every event twice.
        /// </summary>
        public static void ConfigLog4NetByCode(ref Hierarchy hierarchy)
        {

            PatternLayout patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date [%thread] %-5level %logger - %message%newline";
            patternLayout.ActivateOptions();


            LevelRangeFilter levelFilter = new LevelRangeFilter();
            // The file keeps Info through Fatal inclusive, so Debug events never reach it.
            levelFilter.LevelMin = log4net.Core.Level.Info;
            levelFilter.LevelMax = log4net.Core.Level.Fatal;


            RollingFileAppender roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.Encoding = Encoding.UTF8;
            var executed = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The folder of the logger's DLL, on Windows or Linux.
            executed = Path.GetDirectoryName(executed);
            roller.File = Path.Combine(executed, "VNLogs\\Log.txt");
            roller.Layout = patternLayout;
            roller.MaxSizeRollBackups = 9;
            roller.MaximumFileSize = "10MB";
            // Rolls by size only: past 10MB, Log.txt becomes a numbered backup and a new Log.txt
            // starts, so at most ten files of about 100MB total are kept.
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            // ActivateOptions must follow the setters, since the file is opened with the settings
            // present then.
            roller.ActivateOptions();
            roller.AddFilter(levelFilter);

            hierarchy.Root.AddAppender(roller);

            //Memory
            // Nothing reads or clears its events, so it keeps none: at any level it would hold
            // every event for the life of the process.
            MemoryAppender memory = new MemoryAppender();
            memory.Threshold = log4net.Core.Level.Off;
            memory.ActivateOptions();
            hierarchy.Root.AddAppender(memory);


            hierarchy.Root.Level = log4net.Core.Level.Info;
            hierarchy.Configured = true;
        }


        public override void Configure(Assembly sourceAssembly, log4net.Repository.ILoggerRepository targetRepository)
        {
            // Any repository that is not a Hierarchy makes this cast throw InvalidCastException.
            Hierarchy hierarchy = (Hierarchy)targetRepository;

            ConfigLog4NetByCode(ref hierarchy);
        }
    }

    public class Logger
    {
        static Logger()
        {

            myLog = log4net.LogManager.GetLogger("VNLog");
            myLogErr = log4net.LogManager.GetLogger("VNLogError");
            ConfigFirst();
        }

        private static void ConfigFirst()
        {
            var nameConfig = "log4netConf.xml";
            var executedLib = System.Reflection.Assembly.GetExecutingAssembly().Location;
            executedLib = Path.GetDirectoryName(executedLib);
            nameConfig = Path.Combine(executedLib, nameConfig);

            // The embedded default is written only when no file exists, so an edited copy on disk
            // survives later runs.
            if (!File.Exists(nameConfig))
            {
                var Xml = new XmlDocument();
                Xml.LoadXml(Resources.log4netConf);
                Xml.Save(nameConfig);
            }

            var file = new FileInfo(nameConfig);
            XmlConfigurator.Configure(file);
            // Layouts in the XML file can print this value by the property name host.
            log4net.GlobalContext.Properties["host"] = Environment.MachineName;
        }

        private static readonly ILog myLog;
        private static readonly ILog myLogErr;

        public static void LogInfo(String msg)
        {
            myLog.Info(msg);
        }

        public static void LogErr(String msg)
        {
            // Errors go through both named loggers, so appenders bound to either name receive
            // them.
            myLog.Error(msg);
            myLogErr.Error(msg);
        }
    }
}
