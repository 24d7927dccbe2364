/*
 * Data contract that batches LogRecordGlobal entries into one message; LogRecords is null until
 * assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RALRAREX.Logging.Logging
{
    [DataContract]
    public class LogRequest
    {
        //=================================================
        [DataMember]
        public List<LogRecordGlobal> LogRecords
        {
            get;
            set;
        }

        public LogRequest()
        {

        }
    }
}
