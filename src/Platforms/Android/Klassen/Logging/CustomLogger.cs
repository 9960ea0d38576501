/*
 * Wraps one static Serilog logger for the app and adds helpers for trace, error, information and
 * warning messages, plus cleanup of outdated log files. The logger is created once, at type
 * initialization, in Konstanten.LogPath. Callers pass in their own context logger, such as the
 * ForContext loggers of the installer classes.
 */
using WelnoZa.Platforms.Android.Klassen.ApkDefinition;
using WelnoZa.Platforms.Android.Klassen.Enums;
using IXRITRA.Logging;
using Serilog;

namespace WelnoZa.Platforms.Android.Klassen.Logging
{
    public class CustomLogger
    {
        private static ILogger CreateIxritraLogger(string ZielOrdner, string loggerName)
        {
            return SerilogExtension.CreateIxritraLogger(ZielOrdner, loggerName).CreateLogger();
        }

        public static ILogger Logger = CreateIxritraLogger(Konstanten.LogPath, "GAU");

        /// <summary>
        /// Runs in the background without being awaited. Each *.json file's path is split on spaces
        /// and slashes, and the second-to-last token is parsed as a date. A file from another year
        /// or month, or from an earlier day of the current month, is deleted, so only files for
        /// today or later days of this month remain. Files whose token doesn't parse are kept.
        /// </summary>
        public static void DeleteOldLogs()
        {
            Task.Run(() =>
            {
                List<string> log = Directory.GetFiles(Konstanten.LogPath, "*.json").ToList();
                var t = DateTime.Now;

                foreach (string s in log)
                {
                    var dateArray = s.Split(' ', '/');
                    var dateStr = dateArray[dateArray.Count() - 2];
                    if (DateTime.TryParse(dateStr, out DateTime testDate))
                    {
                        if (testDate.Year == t.Year)
                        {
                            if (testDate.Month == t.Month)
                            {
                                if (testDate.Day < t.Day)
                                {
                                    File.Delete(s);
                                }
                            }
                            else
                            {
                                File.Delete(s);
                            }
                        }
                        else
                        {
                            File.Delete(s);
                        }
                    }
                }
            });
        }

        public static void TraceStart(string memberName, ILogger logger)
        {
            // The :l format renders the member name without quotes.
            logger.Verbose("Start {MemberName:l}", memberName);
        }

        public static void TraceStop(string memberName, ILogger logger)
        {
            logger.Verbose("Stop {MemberName:l}", memberName);
        }

        public static void Error(Exception ex, ILogger logger)
        {
            logger.Error(ex);
        }

        public static void Information(string messageTemplate, ILogger logger, params object[] propertyValues)
        {
            logger.Information(messageTemplate, propertyValues);
        }

        public static void Warning(string messageTemplate, ILogger logger, params object[] propertyValues)
        {
            logger.Warning(messageTemplate, propertyValues);
        }
    }
}
