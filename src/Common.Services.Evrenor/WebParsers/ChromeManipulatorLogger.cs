/*
 * Forwards each logging call from the Chrome browser library to the application's logger
 * unchanged, so browser automation writes to the service's log.
 */
using Common.Define.Services.Logging;
using Lib.ChromeBrowser;

namespace Common.Services.Evrenor.WebParsers
{
    internal class ChromeManipulatorLogger : ChromeManipulator.ILogger
    {
        /// <summary>
        /// Receives every message; each method passes its arguments straight through.
        /// </summary>
        private readonly ILogger _logger;

        public ChromeManipulatorLogger(ILogger logger)
        {
            this._logger = logger;
        }

        public void Debug(string message)
        {
            this._logger.Debug(message);
        }

        public void Error(string message, Exception exception)
        {
            this._logger.Error(message, exception);
        }

        public void Error(Exception exception)
        {
            this._logger.Error(exception);
        }

        public void Warning(string message)
        {
            this._logger.Warning(message);
        }

        public void Info(string message)
        {
            this._logger.Info(message);
        }
    }
}
