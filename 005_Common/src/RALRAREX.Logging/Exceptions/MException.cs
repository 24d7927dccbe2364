/*
 * Exception that carries an arbitrary object in Obj and records the managed thread id of the
 * thread that constructed it. Every constructor ends in InitializeThreadInformation, so ThreadID
 * is always set. It names the creating thread, which can differ from the thread that later throws
 * or catches it. Obj stays null with the message-only constructor.
 */
using System;

namespace RALRAREX.Logging.Exceptions
{
    public class MException : Exception
    {
        //==============================================
        public object Obj { get; set; }

        //==============================================
        public int ThreadID { get; private set; }

        //==============================================
        public MException(string message)
            : base(message)
        {
            InitializeThreadInformation();
        }

        //==============================================
        public MException(object obj, string message)
            : base(message)
        {
            Obj = obj;
            InitializeThreadInformation();
        }
        //==============================================
        public MException(object obj, string message, Exception innerException)
            : base(message, innerException)
        {
            Obj = obj;
            InitializeThreadInformation();
        }
        //==============================================
        private void InitializeThreadInformation()
        {
            ThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
    }
}
