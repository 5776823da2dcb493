using System;

namespace ZoomAutomationService.Utils
{
    /// <summary>
    /// The helper's log, in the shape of CoreLibraries.Logging.ILogger; lines go to the room program's
    /// log through Galvitia.Core.Logger.
    /// </summary>
    public class Logger
    {
        public static Logger Default { get; } = new Logger();

        public void Trace(string message) => Galvitia.Core.Logger.Debug($"ZoomAutomationService: {message}");

        public void Warn(string message) => Galvitia.Core.Logger.Warn($"ZoomAutomationService: {message}");

        public void Error(Exception ex) => Galvitia.Core.Logger.Error(ex, $"ZoomAutomationService: {ex.Message}");
    }
}
