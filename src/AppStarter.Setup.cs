using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using System;
using System.IO;

namespace java_launcher_wpf
{
    public partial class AppStarter
    {
        /// <summary>
        /// Runs before Main, so the DLLs embedded in the exe load even where the exe stands alone.
        /// </summary>
        static AppStarter()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        /// <summary>
        /// Logs to a file in the folder that App.OpenLogsFolder opens. In code, since the copy's .config file
        /// is rewritten on the first run.
        /// </summary>
        private static void ConfigureLogging()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();
            var appender = new FileAppender
            {
                File = Path.Combine(App.GetTLDir(), "logs", "bootstrap_win.log"),
                AppendToFile = true,
                Layout = layout
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }
    }
}
