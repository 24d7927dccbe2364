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
            int color1 = (int)ConsoleColor.Gray;
            Console.ForegroundColor = (ConsoleColor)color1;

            // default color - standard message from source
            ConsoleColor color2 = (ConsoleColor)color1;
            if (logRecord.Type == LogRecordType.Info) { color2 = ConsoleColor.White; }
            else if (logRecord.Type == LogRecordType.Warning) { color2 = ConsoleColor.Yellow; }
            else if (logRecord.Type == LogRecordType.Error) { color2 = ConsoleColor.Red; }
            else if (logRecord.Type == LogRecordType.Output) { color2 = ConsoleColor.Cyan; }

            
            Console.ResetColor();
            Console.ForegroundColor = color2;

            string messageTypeName = logRecord.SenderTypeName;
            string objName = logRecord.SenderName;
            
            Console.Write("[");
            Console.Write(messageTypeName);

            if (messageTypeName != "" && objName != "")
            {
                Console.Write(":");
            }

            if (objName != "")
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Write(objName);
            }
            
            Console.ForegroundColor = color2;
            Console.Write("] ");
            Console.WriteLine(logRecord.Message);
        }
    }
}
