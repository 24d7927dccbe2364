/*
 * Serializable copy of a LogRecord for sending out of the process. As a data contract, each
 * [DataMember] property is written and FormattedLocalTime is not. It adds the entry assembly name
 * and process id. Both are read once into static fields when the type is first used and then
 * copied into every instance.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using RALRAREX.Logging.Logging;
using System.Runtime.InteropServices;

namespace RALRAREX.Logging.Logging
{
    [DataContract]
    public class LogRecordGlobal
    {
        private static string _AssemblyName = AssemblyTools.EntryAssemblyName;
        private static int _ProcessID = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Every constructed instance gets the process-wide assembly name and id.
        /// DataContractSerializer skips constructors when deserializing, so received records keep
        /// the sender's values.
        /// </summary>
        public LogRecordGlobal() 
        {
            AssemblyName = _AssemblyName;
            ProcessID = _ProcessID;
        }

        /// <summary>
        /// Copies the eight LogRecord properties one by one; a property added to LogRecord is not
        /// carried over unless it is added here too.
        /// </summary>
        public LogRecordGlobal(LogRecord logRecord) : this()
        {
            Type = logRecord.Type;
            Time = logRecord.Time;
            SourceFile = logRecord.SourceFile;
            Message = logRecord.Message;
            ManagedThreadId = logRecord.ManagedThreadId;
            Scan = logRecord.Scan;
            SenderTypeName = logRecord.SenderTypeName;
            SenderName = logRecord.SenderName;
        }

        #region Properties
        //=================================================
        [DataMember]
        public LogRecordType Type
        {
            get;
            set;
        }

        //=================================================
        [DataMember]
        public DateTime Time
        {
            get;
            set;
        }

        //========================
        [DataMember]
        public string SourceFile
        {
            get;
            set;
        }

        //=================================================
        [DataMember]
        public string Message
        {
            get;
            set;
        }

        //=================================================
        [DataMember]
        public int ManagedThreadId
        {
            get;
            set;
        }

        //========================
        [DataMember]
        public long? Scan
        {
            get;
            set;
        }

        //========================
        [DataMember]
        public string SenderTypeName
        {
            get;
            set;
        }

        //========================
        [DataMember]
        public string SenderName
        {
            get;
            set;
        }

        //========================
        [DataMember]
        public string AssemblyName
        {
            get;
            set;
        }
        //========================
        [DataMember]
        public int ProcessID
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Formatted local time (DateTimeKind.Local)
        /// </summary>
        //========================
        public string FormattedLocalTime => Time.ToLocalTime().ToYYYYMMDDhhmmssfff();
    }
}
