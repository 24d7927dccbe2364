/*
 * One log entry as it moves through LogProvider and Logger. The parameterless constructor, which
 * the message constructor also runs, stamps Time with the current UTC time and ManagedThreadId
 * with the constructing thread. Both therefore describe when and where the record was created, not
 * when the worker wrote it.
 */
using RALRAREX.Logging.Logging;
using System;
using System.Threading;

namespace RALRAREX.Logging.Logging
{
    public class LogRecord
    {
        //=================================================
        public LogRecordType Type
        {
            get;
            set;
        }

        //=================================================
        public DateTime Time
        {
            get;
            set;
        }

        //========================
        public string SourceFile
        {
            get;
            set;
        }

        /// <summary>
        /// Formatted local time (DateTimeKind.Local)
        /// </summary>
        //========================
        public string FormattedLocalTime => Time.ToLocalTime().ToYYYYMMDDhhmmssfff();

        //=================================================
        public string Message
        {
            get;
            set;
        }

        //=================================================
        public int ManagedThreadId
        {
            get;
            set;
        }

        //========================
        public long? Scan
        {
            get;
            set;
        }

        //========================
        public LogRecord()
        {
            // Stored in UTC; FormattedLocalTime converts it to local time only for display.
            Time = DateTime.UtcNow;
            ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        //========================
        public LogRecord(string message, LogRecordType type)
            : this()
        {
            Message = message;
            Type = type;
        }

        //========================
        public string SenderTypeName
        {
            get;
            set;
        }

        //========================
        public string SenderName
        {
            get;
            set;
        }
    }
}
