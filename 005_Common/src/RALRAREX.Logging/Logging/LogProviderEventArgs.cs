/*
 * Carries the LogRecord that LogProvider just queued to Logged event handlers.
 */
using System;

namespace RALRAREX.Logging.Logging
{
    public class LogProviderEventArgs : EventArgs
    {
        public LogProviderEventArgs(LogRecord logRecord)
        {
            LogRecord = logRecord;
        }

        public LogRecord LogRecord { get; }
    }
}
