/*
 * Turns an exception and its inner-exception chain into a serializable data-contract tree that can
 * travel as WCF fault detail, and renders that tree back as text.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace RALRAREX.Logging.Logging
{
    [DataContract]
    public class LogCustomException
    {
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string ExceptionMessage { get; set; }
        [DataMember]
        public LogCustomException InnerException { get; set; }
        [DataMember]
        public string StackTrace { get; set; }

        public static FaultException<LogCustomException> BuildFaultException(Exception ex)
        {
            // Wrapping the tree in FaultException<T> lets a WCF service send it to the client as
            // typed fault detail.
            var logWSFEx = new FaultException<LogCustomException>(Build(ex));
            return logWSFEx;
        }

        private static LogCustomException Build(Exception ex)
        {
            // Title holds the exception type's short name without its namespace.
            LogCustomException res = new LogCustomException()
            {
               ExceptionMessage = ex.Message,
               StackTrace = ex.StackTrace,
               Title = ex.GetType().Name
            };
            if(ex.InnerException != null)
            {
                // Only the InnerException chain is followed, so an AggregateException keeps just
                // its first inner exception.
                res.InnerException = Build(ex.InnerException);
            }
            return res;
        }

        public override string ToString()
        {
            string s = Title + " - " + ExceptionMessage + Environment.NewLine + StackTrace;
            if(InnerException != null)
            {
                // Each nested level is appended after a dashed separator line, innermost last.
                s += Environment.NewLine + "------------" + InnerException.ToString();
            }
            return s;
        }
    }
}
