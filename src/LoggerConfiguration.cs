/*
 * Configures log4net in code rather than from attributes or XML. The root logger writes Info and
 * above to a rolling file at the given path, and each line is stamped with the date.
 */
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace KeepWebsitesAlive
{
    internal static class LoggerConfiguration
    {
        /// <summary>
        /// This is the equivalent of the log4net code you might find in a AssemblInfo.cs
        /// </summary>
        public static void Configure(string path)
        {
            var log = (Hierarchy) LogManager.GetRepository();
            var patternLayout = new PatternLayout {ConversionPattern = "%date %message%newline"};
            patternLayout.ActivateOptions();

            // The file rolls at 1MB and keeps up to ten backups. StaticLogFileName keeps writing
            // to the same name, so the live log stays at the path passed in.
            var roller = new RollingFileAppender
            {
                AppendToFile = true,
                File = path,
                Layout = patternLayout,
                MaxSizeRollBackups = 10,
                MaximumFileSize = "1MB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true
            };
            // ActivateOptions applies the settings above, so it must run after they are set and
            // before the appender is attached.
            roller.ActivateOptions();
            log.Root.AddAppender(roller);
            log.Root.Level = Level.Info;
            // Setting Configured marks the repository as ready, so loggers start emitting.
            log.Configured = true;
        }
    }
}
