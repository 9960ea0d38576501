// Ersatz für die Logging-Bibliothek des Herstellers, die hier nicht zu haben ist: eine
// Serilog-Konfiguration, die JSON-Ereignisse in eine Datei des Tages im Zielordner schreibt
// (z. B. "GAU 2026-12-14 .json"; CustomLogger.DeleteOldLogs liest das Datum aus dem Namen), und
// das Error(Exception), das Serilogs ILogger nicht hat. Das Schreiben macht Serilogs Datei-Sink.
using Serilog;
using Serilog.Formatting.Json;

namespace IXRITRA.Logging
{
    public static class SerilogExtension
    {
        public static LoggerConfiguration CreateIxritraLogger(string ZielOrdner, string loggerName)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(new JsonFormatter(renderMessage: true), Path.Combine(ZielOrdner, $"{loggerName} {DateTime.Now:yyyy-MM-dd} .json"));
        }

        public static void Error(this ILogger logger, Exception ex)
        {
            logger.Error(ex, "{Message:l}", ex.Message);
        }
    }
}
