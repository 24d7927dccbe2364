/*
 * Turns System.Diagnostics Trace output into Trace records. Write and WriteLine each make one
 * record, and with a null Owner the sender path is just MJTraceListener.
 */
using RALRAREX.Logging.Logging;
using System.Diagnostics;

namespace RALRAREX.Logging.Logging
{
    public class MJTraceListener : TraceListener, ILoggingNode
    {
        public MJTraceListener()
        {
            LogProvider = new LogProvider(this);
        }

        public LogProvider LogProvider { get; }

        public object Owner => null;

        public override void Write(string message)
        {
            LogProvider.LogTrace(message);
        }

        public override void WriteLine(string message)
        {
            LogProvider.LogTrace(message);
        }

        string ILoggingNode.Name => "MJTraceListener";
    }
}
