/*
 * Kind of a log record. As a data contract, each member is serialized by name, so renaming one
 * changes what other processes receive. On the console, Logger colors Info, Warning, Error and
 * Output and leaves Trace gray.
 */
using System.Runtime.Serialization;

namespace RALRAREX.Logging.Logging
{
    [DataContract]
    public enum LogRecordType
    {
        //=================================================
        [EnumMember]
        Info,

        //=================================================
        [EnumMember]
        Warning,

        //=================================================
        [EnumMember]
        Error,

        //=================================================
        [EnumMember]
        Trace,

        //=================================================
        [EnumMember]
        Output
    };
}
