/*
 * Writes each log record to the console as one line of four colour-coded columns: type, sender
 * type, sender name and message, separated by " | ". The width of each column is kept in
 * _fieldSizes across calls and only ever grows, so later lines line up with the widest value seen
 * so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALRAREX.Logging.Logging
{
    public class ConsoleLogger
    {
        /// <summary>
        /// Widest padded width seen per column index, grown on demand.
        /// </summary>
        int[] _fieldSizes;
        public ConsoleLogger()
        {
        }

        public void Log(LogRecord logRecord)
        {
            // Record types that no case handles print red on black.
            ConsoleColor fore = ConsoleColor.Red;
            ConsoleColor back = ConsoleColor.Black;

            switch (logRecord.Type)
            {
                case LogRecordType.Info:
                    fore = ConsoleColor.White;
                    back = ConsoleColor.Black;
                    break;
                case LogRecordType.Warning:
                    fore = ConsoleColor.White;
                    back = ConsoleColor.DarkYellow;
                    break;
                case LogRecordType.Error:
                    fore = ConsoleColor.White;
                    back = ConsoleColor.DarkRed;
                    break;
                case LogRecordType.Trace:
                    fore = ConsoleColor.Gray;
                    back = ConsoleColor.Black;
                    break;
                case LogRecordType.Output:
                    fore = ConsoleColor.White;
                    back = ConsoleColor.DarkCyan;
                    break;
            }

            // The second argument of each call is the minimum column width. Only the last column
            // ends the line.
            LogField(0, logRecord.Type.ToString(), 8, fore, back);
            LogField(1, logRecord.SenderTypeName, 20, fore, back);
            LogField(2, logRecord.SenderName, 40, fore, back);
            LogField(3, logRecord.Message, 150, fore, back, true);
            
        }
        void LogField(int index,string text,int minWidth, ConsoleColor fore,ConsoleColor back, bool eol = false)
        {
            string s = text == null ? "" : text;

            // e.g. a 45-character sender name against a minimum of 40 gives 45, which is stored,
            // and later 10-character names are padded to 45.
            int length = Math.Max(minWidth, s.Length);
            
            if(_fieldSizes == null)
            {
                // The array grows to cover the index, and existing widths are copied over so
                // earlier columns keep their sizes.
                _fieldSizes = new int[index + 1];
            }
            else
            if(_fieldSizes.Length < index + 1)
            {
                var newSizes = new int[index + 1];

                _fieldSizes.CopyTo(newSizes, 0);

                _fieldSizes = newSizes;
            }

            // The column either widens to fit this text or the text is padded to the stored width.
            if (_fieldSizes[index] < length)
            {
                _fieldSizes[index] = length;
            }
            else
            if (_fieldSizes[index] > length)
            {
                length = _fieldSizes[index];
            }

            if(s.Length < length)
            {
                s = s.PadRight(length, ' ');
            }
            
            // The colours are not reset after writing, so the separator or newline below and any
            // later console output use them too.
            Console.ForegroundColor = fore;
            Console.BackgroundColor = back;
            Console.Write(s);

            if (eol)
            {
                Console.WriteLine();
            }
            else
            {
                Console.Write(" | ");
            }
        }
    }
}
