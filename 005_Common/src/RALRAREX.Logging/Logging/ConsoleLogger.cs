/*
 * Writes a log record as one console line of the form "[SenderType:SenderName] message", with the
 * message colour picked by record type and the sender name shown in green.
 */
using System;
using System.Linq;

namespace RALRAREX.Logging.Logging
{
    public class ConsoleLogger
    {
        //==============================================
        public void Log(LogRecord logRecord)
        {           
            // write date time in gray
            Console.ForegroundColor = ConsoleColor.Gray;

            // default color - standard message from source
            ConsoleColor messageColor = ConsoleColor.Gray;
            // Trace and any other type keep the gray default.
            if (logRecord.Type == LogRecordType.Info) { messageColor = ConsoleColor.White; }
            else if (logRecord.Type == LogRecordType.Warning) { messageColor = ConsoleColor.Yellow; }
            else if (logRecord.Type == LogRecordType.Error) { messageColor = ConsoleColor.Red; }
            else if (logRecord.Type == LogRecordType.Output) { messageColor = ConsoleColor.Cyan; }

            
            Console.ResetColor();
            Console.ForegroundColor = messageColor;

            string messageTypeName = logRecord.SenderTypeName;
            string objName = logRecord.SenderName;
            
            Console.Write("[");
            Console.Write(messageTypeName);

            // The colon appears only when both parts are non-empty; e.g. type "Db" with name ""
            // prints "[Db] message".
            if (messageTypeName != "" && objName != "")
            {
                Console.Write(":");
            }

            if (objName != "")
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Write(objName);
            }
            
            // Switches back from green so the closing bracket and the message share the type
            // colour.
            Console.ForegroundColor = messageColor;
            Console.Write("] ");
            Console.WriteLine(logRecord.Message);
        }
    }
}
