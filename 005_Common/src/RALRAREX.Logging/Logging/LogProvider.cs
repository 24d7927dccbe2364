/*
 * Front end that code uses to write log entries tagged with their sender. Each Log* call builds a
 * LogRecord carrying Scan, a sender path taken from the owner chain and the owner's type name. It
 * hands the record to the Logger singleton's queue and then raises Logged with the same record on
 * the calling thread. Format overloads run String.Format first, and exception overloads append a
 * text dump of the exception tree built by the static helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace RALRAREX.Logging.Logging
{
    public class LogProvider
    {
        //============================
        public long? Scan { get; set; }

        /// <summary>
        /// Null when there is no owner; for a string owner it is System.String.
        /// </summary>
        public string SenderTypeName => Owner?.GetType().FullName;

        /// <summary>
        /// Recomputed for every record, so a renamed node in the chain shows up at once.
        /// </summary>
        public string SenderName => GetNamePath();

        public object Owner { get; }

        /// <summary>
        /// Raised synchronously after the record is queued, on the thread that logged it.
        /// </summary>
        public event LogProviderEventHandler Logged;

        //============================
        public LogProvider(object owner = null)
        {
            Owner = owner;
        }

        //============================
        private string GetNamePath()
        {
            // A string owner is used as the whole name; MJLogger relies on this to pass its
            // category name.
            if (Owner is string) { return Owner as string; }

            string path = null;
            // Walks upward through ILoggingNode.Owner, putting each parent's name in front.
            // Example: node Worker owned by node Plant, whose owner is null, yields Plant\Worker.
            // The walk stops after the first object that is not a node, which adds an empty part,
            // so Worker owned by a plain object yields \Worker. A null owner yields null.
            for (object current = Owner; current != null; current = current is ILoggingNode ? ((ILoggingNode)current).Owner : null)
            {
                string myPart = (current as ILoggingNode)?.Name ?? "";
                if (!String.IsNullOrEmpty(path))
                {
                    path = myPart + "\\" + path;
                }
                else
                {
                    path = myPart;
                }
            }

            return path;
        }

        //============================
        public void LogInfo(string message)
        {
            Log(message, LogRecordType.Info);
        }

        //============================
        public void LogTrace(string messageFormat, params object[] parameters)
        {
            LogTrace(String.Format(messageFormat, parameters));
        }

        //============================
        public void LogTraceDebug(string messageFormat, params object[] parameters)
        {
        }

        //============================
        public void LogTrace(string message)
        {
            Log(message, LogRecordType.Trace);
        }

        //============================
        public void LogTraceCallerName([CallerMemberName] string callerMemberName = "")
        {
            // The compiler fills callerMemberName, so a call from a method named Connect logs
            // "----- Connect() -----".
            Log("----- " + callerMemberName + "() -----", LogRecordType.Trace);
        }

        //============================
        public void LogError(string message)
        {
            Log(message, LogRecordType.Error);
        }

        //============================
        public void LogError(string messageFormat, params object[] parameters)
        {
            LogError(String.Format(messageFormat, parameters));
        }

        //============================
        public void LogWarning(string message)
        {
            Log(message, LogRecordType.Warning);
        }

        //============================
        public void LogWarning(string messageFormat, params object[] parameters)
        {
            LogWarning(String.Format(messageFormat, parameters));
        }

        //============================
        public void LogOutput(string message)
        {
            Log(message, LogRecordType.Output);
        }

        //============================
        public void LogOutput(string messageFormat, params object[] parameters)
        {
            LogOutput(String.Format(messageFormat, parameters));
        }

        //============================
        private void Log(string message, LogRecordType type)
        {
            // Every field is read now, on the logging thread; Time and the thread id come from
            // LogRecord's constructor.
            LogRecord logRecord = new LogRecord()
            {
                Type = type,
                Message = message,
                Scan = this.Scan,
                SenderName = this.SenderName,
                SenderTypeName = this.SenderTypeName
            };

            // Queued before Logged fires, so handlers receive a record that is already on its way
            // to output.
            Log(logRecord);


            var args = new LogProviderEventArgs(logRecord);
            Logged?.Invoke(this, args);
        }

        //============================
        public void Log(LogRecord logRecord)
        {
            // Passes a ready record straight through: no sender fields are added and Logged is not
            // raised.
            Logger.Instance.Log(logRecord);
        }

        //============================
        public void LogExceptionWithMessage(string messageFormat, Exception ex, params object[] parameters)
        {
            LogExceptionWithMessage(String.Format(messageFormat, parameters), ex);
        }

        //============================
        public void LogExceptionWithMessage(string message, Exception ex)
        {
            // The caller's message comes first, then the full dump starting at level 0.
            string exceptionMessagesAndInfos = BuildExceptionMessagesAndInfos(ex);
            Log(message + Environment.NewLine + exceptionMessagesAndInfos, LogRecordType.Error);
        }

        //============================
        public void LogWarningExceptionWithMessage(string messageFormat, Exception ex, params object[] parameters)
        {
            LogWarningExceptionWithMessage(String.Format(messageFormat, parameters), ex);
        }

        //============================
        public void LogWarningExceptionWithMessage(string message, Exception ex)
        {
            string exceptionMessagesAndInfos = BuildExceptionMessagesAndInfos(ex);
            Log(message + Environment.NewLine + exceptionMessagesAndInfos, LogRecordType.Warning);
        }

        //============================
        public void LogException(Exception ex)
        {
            string exceptionMessagesAndInfos = BuildExceptionMessagesAndInfos(ex);
            // The exception message is written as the heading and again inside the level-0 block.
            Log(ex.Message + Environment.NewLine + exceptionMessagesAndInfos, LogRecordType.Error);
        }

        //============================
        public static string BuildExceptionMessagesAndInfos(Exception ex)
        {
            StringBuilder stringBuilder = new StringBuilder();
            BuildExceptionMessagesAndInfos(ex, 0, stringBuilder);
            return stringBuilder.ToString();
        }

        //============================
        public static void BuildExceptionMessagesAndInfos(Exception ex, int level, StringBuilder stringBuilder)
        {
            // ex must not be null, because GetType on a null reference throws here.
            stringBuilder.AppendLine($"------ exception level {level} {ex.GetType().Name} ------");
            stringBuilder.AppendLine($"-- Message: {ex.Message}");
            stringBuilder.AppendLine($"-- Source: {ex.Source}");
            stringBuilder.AppendLine($"-- Stack: {ex.StackTrace}");

            ReflectionTypeLoadException loadException = ex as ReflectionTypeLoadException;
            if (loadException != null)
            {
                int loaderExceptionIndex = 0;
                // Loader exceptions are nested one level deeper and numbered from 0, for example
                // 0/3, 1/3 and 2/3. A null entry writes only its "follows" line.
                foreach (Exception loaderException in loadException.LoaderExceptions)
                {
                    stringBuilder.AppendLine($"-- Loader exception {loaderExceptionIndex}/{loadException.LoaderExceptions.Length} follows:");
                    if (loaderException != null)
                    {
                        BuildExceptionMessagesAndInfos(loaderException, level + 1, stringBuilder);
                    }
                    loaderExceptionIndex++;
                }
            }

            // The inner exception comes after any loader exceptions, at the same deeper level.
            if (ex.InnerException != null)
            {
                BuildExceptionMessagesAndInfos(ex.InnerException, level + 1, stringBuilder);
            }
        }

        //============================
        public static string BuildExceptionMessages(Exception ex)
        {
            // Only the messages, outermost first, one per line; null input returns an empty
            // string.
            string result = "";
            while (ex != null)
            {
                if (result != "") { result += Environment.NewLine; }
                result += ex.Message;
                ex = ex.InnerException;
            }

            return result;
        }
    }
}
