/*
 * Turns an exception chain into text, outermost first. Each level gives its message, type name,
 * source and stack trace, and each inner level is preceded by a separator line. Null input returns
 * an empty string.
 */
using System;

namespace RALRAREX.Logging.Exceptions
{
    public static class MJExceptionHelper
    {
        public static string BuildExceptionMessagesAndInfos(Exception ex)
        {
            string result = "";
            while (ex != null)
            {
                if (result != "")
                {
                    result += Environment.NewLine + Environment.NewLine + "------- inner exception: ------";
                }

                result += ex.Message + Environment.NewLine
                    + ex.GetType().Name + Environment.NewLine
                    + ex.Source + Environment.NewLine
                    + ex.StackTrace;

                ex = ex.InnerException;
            }

            return result;
        }
    }
}
