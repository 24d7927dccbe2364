/*
 * Process-wide singleton that moves log records from any thread to the console, a rotating CSV
 * file and the LogRecordAdded event. Producers call Log, which puts the record on a bounded
 * channel and into a fixed-size in-memory ring buffer. One worker thread, launched by Start,
 * drains the channel, writes each record and flushes the file in batches. Nothing reaches disk
 * before Start sets the folder name, and until then the oldest queued records are dropped once the
 * channel is full. Stop completes the channel, joins the worker after it drains and clears the
 * instance.
 */
using RALRAREX.Logging.Exceptions;
using RALRAREX.Logging.Threads;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;

namespace RALRAREX.Logging.Logging
{
    public class Logger
    {
        /// <summary>
        /// Created lazily by Instance and reset to null by Stop; both writes happen under
        /// _instanceLock.
        /// </summary>
        private static Logger _instance;
        /// <summary>
        /// Cached data folder; SetBaseDirectoryOverride clears it so the next file open resolves it
        /// again.
        /// </summary>
        private string _myProgramDataFolder;
        private static object _instanceLock = new object();
        /// <summary>
        /// Used only on the worker thread; null while no file is open, after a rotation or after a
        /// failed write.
        /// </summary>
        private StreamWriter _fileStream;
        private string _overrideBaseDirectory;

        /// <summary>
        /// Raised on the worker thread for each record after console and file output, and for
        /// file-failure records. A slow handler therefore holds up every later record.
        /// </summary>
        public event Action<LogRecord> LogRecordAdded;

        private string _logFileName;
        /// <summary>
        /// Earliest UTC time a new file may be opened. It starts at construction time, so the first
        /// attempt is allowed, and moves 30 s ahead after an open fails.
        /// </summary>
        private DateTime _logFileNoCreateUntil = DateTime.UtcNow;
        /// <summary>
        /// Part of the file name; rises by one at each size rotation and is never reset within one
        /// Logger.
        /// </summary>
        private int _logFileNumber = 1;
        /// <summary>
        /// How many of the newest files CleanupOldLogFiles keeps after each new file opens.
        /// </summary>
        public int MaxFilesToKeep { get; set; } = 5;

        private const int LogChannelCapacity = 50000;

        // Flush batched disk writes when this much time has elapsed since the last flush.
        private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(200);

        // Log a record onto the log channel. When the channel is saturated,
        // the oldest unread record is discarded to make room for the new one
        // (FullMode = DropOldest).
        //
        // _droppedSinceLastReport counts records the channel dropped or refused; the worker
        // surfaces the count as a single summary log line. _diagBuffer (below)
        // is the in-RAM diagnostics buffer and is unaffected by channel saturation.
        private readonly Channel<LogRecord> _logChannel = Channel.CreateBounded<LogRecord>(
            new BoundedChannelOptions(LogChannelCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest,
                AllowSynchronousContinuations = false
            },
            _ => Interlocked.Increment(ref _droppedSinceLastReport));

        /// <summary>
        /// Null until Start; Start throws if it is already set, and Stop clears it after joining.
        /// </summary>
        private MThread _worker;
        private MTask _clientWorker;
        private static long _droppedSinceLastReport; // static: the channel's drop callback counts it (one Logger)

        // In-RAM diagnostics ring buffer — populated by Log (producer side),
        // read by DequeueAllDiagnosticsLogs. Independent of _logChannel:
        // it keeps the most recent _diagBuffer.Length records regardless of
        // channel saturation or log-volume bursts.
        private readonly LogRecord[] _diagBuffer = new LogRecord[3000];
        /// <summary>
        /// Sequence number of the last ring-buffer write. -1 means nothing has been written yet,
        /// and the first Log makes it 0.
        /// </summary>
        private long _diagSequence = -1;

        public bool LogToConsoleEnabled { get; set; }

        public bool LogToFileEnabled { get; set; }

        /// <summary>
        /// Subfolder name given to Start and joined under the base directory by
        /// TryCreateAndGetMyProgramDataFolder.
        /// </summary>
        private string FolderName { get; set; }

        // Log filename: "<timestamp> F<N>.log.csv". The timestamp includes seconds,
        // so each series of files starts with a fresh filename.
        private void BuildLogFileName()
        {
            // Reset name
            _logFileName = "";

            // Date and time
            _logFileName += DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");

            // File number
            _logFileName = _logFileName + " F" + _logFileNumber.ToString();

            // Extension
            _logFileName += ".log.csv";
        }

        public static Logger Instance
        {
            get
            {
                // Double-checked creation: the unlocked read returns an existing logger cheaply,
                // and the second check under the lock stops two threads from both constructing
                // one.
                if (_instance != null) { return _instance; }
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new Logger();
                        // Only the call that creates the logger queues the start record.
                        _instance.Log(new LogRecord("=== STARTED LOGGING ===", LogRecordType.Info));
                    }
                }

                return _instance;
            }
        }

        //==============================================
        private Logger()
        {
            // Without an entry assembly, file output is off and console output on. Otherwise the
            // console is used only while a debugger is attached.
            if (AssemblyTools.GetMyEntryAssembly() == null)
            {
                LogToFileEnabled = false;
                LogToConsoleEnabled = true;
            }
            else
            {
                LogToConsoleEnabled = Debugger.IsAttached;
                LogToFileEnabled = true;

            }
        }

        private readonly ConsoleLogger _consoleLogger = new ConsoleLogger();

        //==============================================
        public void Start(string destinationFolderName)
        {
            // The folder name is stored before the check, so it changes even on a call that then
            // throws.
            FolderName = destinationFolderName;

            if (_worker != null)
            {
                throw new Exception("Cannot start, already started");
            }

            // WorkerGo becomes the body of a dedicated MThread and is the channel's only reader,
            // which matches SingleReader.
            _worker = new MThread(WorkerGo, 5, "Worker", this);
            _worker.Start();
        }

        private void WorkerGo(IThreadOrTask worker)
        {
            // These lines go through the worker's LogProvider, which feeds them into this logger's
            // channel, so the worker later reads and writes them itself.
            worker.LogProvider.LogInfo("=== Started logger worker ===");
            worker.LogProvider.LogInfo("Session name: " + Environment.GetEnvironmentVariable("SESSIONNAME"));

            MJTraceListener mjTraceListener = new MJTraceListener();
            // While the worker runs, Trace output from anywhere in the process becomes Trace
            // records through this listener. It is removed before the worker exits.
            Trace.Listeners.Add(mjTraceListener);

            // Flush batched disk writes after this many records.
            // Pairs with FlushInterval and the idle-flush in the loop.
            const int FlushEveryNRecords = 64;
            ChannelReader<LogRecord> reader = _logChannel.Reader;
            DateTime lastFlushTime = DateTime.UtcNow;
            int recordsSinceFlush = 0;

            // Blocking-wait loop: the worker waits for records via
            // WaitToReadAsync().AsTask().GetAwaiter().GetResult() rather than
            // spin-polling TryRead every iteration, and only wakes when a
            // producer writes or the channel is completed.
            while (worker.IsRunningState)
            {
                bool hadRecords;
                try
                {
                    // Blocks until a record is available (true) or the channel is completed and
                    // empty (false). A stop request alone does not wake this wait, which is why
                    // Stop completes the channel before joining.
                    hadRecords = reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (!hadRecords)
                {
                    // Channel completed (Stop() path) — drain happens after the outer loop.
                    break;
                }

                // Drain everything currently in the channel without blocking.
                while (reader.TryRead(out LogRecord record))
                {
                    // Log does not reject null, so a null record can reach the channel; it is
                    // skipped here.
                    if (record == null)
                    {
                        continue;
                    }
                    WriteRecord(record);
                    recordsSinceFlush++;

                    // Example: with 200 records queued and under 200 ms elapsed, this flushes
                    // after records 64, 128 and 192, and the idle flush below writes the last 8.
                    if (recordsSinceFlush >= FlushEveryNRecords || DateTime.UtcNow - lastFlushTime >= FlushInterval)
                    {
                        FlushFileStream();
                        recordsSinceFlush = 0;
                        lastFlushTime = DateTime.UtcNow;
                    }
                }

                // Surface drops summary BEFORE the file flush so its line
                // rides the same batch + flush.
                long dropped = Interlocked.Exchange(ref _droppedSinceLastReport, 0);
                if (dropped > 0)
                {
                    // Written directly rather than through Log, so the summary cannot itself be
                    // dropped or wait behind a full channel.
                    WriteRecord(new LogRecord(
                        $"Logger channel saturated: dropped {dropped} oldest records",
                        LogRecordType.Warning));
                    recordsSinceFlush++;
                }

                // Idle path: nothing more arriving right now — flush anything pending
                // so tail records land on disk in bounded time.
                if (recordsSinceFlush > 0)
                {
                    FlushFileStream();
                    recordsSinceFlush = 0;
                    lastFlushTime = DateTime.UtcNow;
                }
            }

            // Drain any records that arrived between the worker's last read and Complete.
            while (reader.TryRead(out LogRecord remaining))
            {
                // Null records are skipped here too.
                if (remaining != null)
                {
                    WriteRecord(remaining);
                }
            }

            // Flushed after the final drain so that every queued record is on disk before the
            // listener goes.
            FlushFileStream();
            Trace.Listeners.Remove(mjTraceListener);
            mjTraceListener.Dispose();

            // The channel is already completed, so the final record is written directly; Log would
            // reject it.
            WriteRecord(new LogRecord("=== Stopped logger worker ===", LogRecordType.Info));
            FlushFileStream();
        }

        //==============================================
        public void Log(LogRecord logRecord)
        {
            // With DropOldest the write succeeds while the channel is open and evicts the oldest
            // record when full, which the drop callback counts. It fails once Stop has completed
            // the writer, and that record is counted as dropped too.
            if (!_logChannel.Writer.TryWrite(logRecord))
            {
                Interlocked.Increment(ref _droppedSinceLastReport);
            }

            // Diagnostics ring buffer regardless of whether the logger channel
            // accepted this record.
            long seq = Interlocked.Increment(ref _diagSequence) & long.MaxValue;
            // Each call claims its own sequence number, so concurrent producers fill different
            // slots. With 3000 slots, sequence 3000 wraps to slot 0 and replaces the oldest
            // record. The mask keeps the value non-negative if the counter ever overflows.
            int idx = (int)(seq % _diagBuffer.Length);
            _diagBuffer[idx] = logRecord;
        }

        //==============================================
        private void WriteRecord(LogRecord logRecord)
        {
            // Called only from WorkerGo, so the console logger, the file writer and event handlers
            // receive records one at a time and in channel order.
            if (LogToConsoleEnabled)
            {
                _consoleLogger.Log(logRecord);
            }

            if (LogToFileEnabled)
            {
                LogToFile(logRecord);
            }

            OnLogRecordAdded(logRecord);
        }

        //==============================================
        private void OnLogRecordAdded(LogRecord logRecord)
        {
            LogRecordAdded?.Invoke(logRecord);
        }

        private void FlushFileStream()
        {
            // With no open file there is nothing to flush; flush errors are ignored and the stream
            // stays open.
            if (_fileStream == null)
            {
                return;
            }
            try { _fileStream.Flush(); }
            catch { }
        }

        //==============================================
        private void LogToFile(LogRecord logRecord)
        {
            // Time to close this file (too big)
            if (_fileStream != null)
            {
                // Rotation: once the file passes 10 MB it is closed and the number goes up, so F1
                // gives way to F2. The new name also gets a fresh timestamp.
                if (_fileStream.BaseStream == null || _fileStream.BaseStream.Length > 10485760) // 10 MB
                {
                    _fileStream.Close();
                    _fileStream.Dispose();
                    _fileStream = null;
                    _logFileNumber++;
                }
            }

            // Time to open new file (aka start new serie)
            if (_fileStream == null && DateTime.UtcNow >= _logFileNoCreateUntil)
            {
                BuildLogFileName();

                // Any failure here, including the folder lookup, which is asked to throw, disposes
                // the partial writer and blocks new attempts for 30 s.
                try
                {
                    // Create dir
                    string logsDir = Path.Combine(TryCreateAndGetMyProgramDataFolder(true), "logs");
                    if (!Directory.Exists(logsDir))
                    {
                        Directory.CreateDirectory(logsDir);
                    }

                    // Open file
                    _fileStream = new StreamWriter(Path.Combine(logsDir, _logFileName));
                    // AutoFlush OFF: the worker batches records and flushes every 64 records or 200 ms.
                    _fileStream.AutoFlush = false;

                    // Write header
                    _fileStream.WriteLine("DateTime,ManagedThreadId,MessageType,ObjName,Message");

                    // Cleanup old log files
                    CleanupOldLogFiles(logsDir, MaxFilesToKeep);
                }
                catch (Exception ex)
                {
                    if (_fileStream != null)
                    {
                        _fileStream.Dispose();
                    }

                    _fileStream = null;

                    _logFileNoCreateUntil = DateTime.UtcNow.AddSeconds(30);

                    // Reported straight to the console and the event, since the file is what
                    // failed.
                    LogRecord failureRecord = new LogRecord($"Could not write to log file: {ex.Message}", type: LogRecordType.Error);
                    LogToConsole(failureRecord);
                    OnLogRecordAdded(failureRecord);
                }
            }

            // And we can write
            if (_fileStream != null)
            {
                try
                {
                    if (logRecord.Scan != null) { logRecord.Scan.Value.ToString("0"); }

                    // Five fields in header order: time as stored (UTC from LogRecord's
                    // constructor, not converted), thread id, sender type name, sender name and
                    // message, each passed through CSV.ToCSV.
                    string line = CSV.ToCSV(logRecord.Time.ToString("yyyy-MM-dd HH:mm:ss.fff")) + "," +
                        CSV.ToCSV(logRecord.ManagedThreadId.ToString("0")) + "," +
                        CSV.ToCSV(logRecord.SenderTypeName) + "," +
                        CSV.ToCSV(logRecord.SenderName) + "," +
                        CSV.ToCSV(logRecord.Message);

                    _fileStream.WriteLine(line);
                }
                catch (Exception ex)
                {
                    // A failed write closes the file. No retry delay is set here, so the next
                    // record tries to open a new file.
                    LogRecord failureRecord = new LogRecord($"Could not write to log file: {ex.Message}", type: LogRecordType.Error);
                    LogToConsole(failureRecord);
                    OnLogRecordAdded(failureRecord);

                    _fileStream.Close();
                    _fileStream.Dispose();
                    _fileStream = null;
                }
            }
        }

        /// <summary>
        /// Copies the ring buffer from oldest to newest without clearing it, so a later call
        /// returns the same records plus any newer ones. Example: after 5000 writes, head is 4999
        /// and firstValid is 2000, so slots 2000–2999 are read, then 0–1999. No lock is taken, so a
        /// producer can replace a slot before it is copied.
        /// </summary>
        public List<LogRecord> DequeueAllDiagnosticsLogs()
        {
            int capacity = _diagBuffer.Length;
            long head = Volatile.Read(ref _diagSequence); // last written sequence (-1 if empty)

            if (head < 0)
            {
                return new List<LogRecord>();
            }

            long firstValid = Math.Max(0, head - capacity + 1);
            var result = new List<LogRecord>(capacity);

            for (long seq = firstValid; seq <= head; seq++)
            {
                int idx = (int)(seq % capacity);
                LogRecord record = _diagBuffer[idx];
                if (record != null)
                {
                    result.Add(record);
                }
            }

            return result;
        }

        //==============================================
        private void LogToConsole(LogRecord logRecord)
        {
            // write date time in gray
            Console.ForegroundColor = ConsoleColor.Gray;

            // default color - standard message from source
            ConsoleColor messageColor = ConsoleColor.Gray;
            // Trace and any other type stay gray; only these four types get their own color.
            if (logRecord.Type == LogRecordType.Info) { messageColor = ConsoleColor.White; }
            else if (logRecord.Type == LogRecordType.Warning) { messageColor = ConsoleColor.Yellow; }
            else if (logRecord.Type == LogRecordType.Error) { messageColor = ConsoleColor.Red; }
            else if (logRecord.Type == LogRecordType.Output) { messageColor = ConsoleColor.Cyan; }

            Console.ResetColor();
            Console.ForegroundColor = messageColor;

            string messageTypeName = logRecord.SenderTypeName;
            string objName = logRecord.SenderName;

            Console.Write(messageTypeName);

            // The colon is written only when both names are non-empty.
            if (messageTypeName != "" && objName != "")
            {
                Console.Write(":");
            }

            if (objName != "")
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.Write(objName);
            }

            Console.ForegroundColor = messageColor;
            Console.Write("] ");
            Console.WriteLine(logRecord.Message);
        }

        //==============================================
        private void CleanupOldLogFiles(string logsDir, int maxFilesToKeep = 5)
        {
            // Keeps the newest files by creation time. Because this runs right after a file opens,
            // the new file is among those kept. Example: seven files with MaxFilesToKeep at 5 lose
            // the two oldest.
            try
            {
                // Find all log files
                List<System.IO.FileInfo> files = new DirectoryInfo(logsDir)
                    .GetFiles("*.log.csv")
                    .OrderByDescending(f => f.CreationTimeUtc)
                    .ToList();

                if (files.Count <= maxFilesToKeep)
                {
                    return;
                }

                // Delete files beyond max files to keep
                foreach (System.IO.FileInfo file in files.Skip(MaxFilesToKeep))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        // Every error is caught inside cleanup and written into the newly opened
                        // file, so a failed delete never starts the 30 s reopen delay.
                        LogToFile(new LogRecord($"Failed to delete old log file {file.Name}: {ex.Message}", LogRecordType.Warning));
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFile(new LogRecord($"Cleanup error: {ex.Message}", LogRecordType.Warning));
            }
        }

        //==============================================
        public static void Stop()
        {
            // Order matters. The stopping record is queued first. Completing the channel then
            // makes the worker's blocking wait return false, and StopAndJoin waits for it to drain
            // and finish. Afterwards the next Instance call builds a new, unstarted logger, and
            // the static drop counter carries any unreported count over to it.
            lock (_instanceLock)
            {
                if (_instance != null)
                {
                    _instance.Log(new LogRecord("===Stopping logger ===", type: LogRecordType.Info));

                    // workers
                    if (_instance._clientWorker != null)
                    {
                        _instance._clientWorker.StopAndJoin();
                        _instance._clientWorker = null;
                    }

                    _instance._logChannel.Writer.TryComplete();
                    _instance._worker?.StopAndJoin();
                    _instance._worker = null;
                    _instance = null;
                }
            }
        }

        /// <summary>
        /// Affects only the next file opened; a file already open stays where it is. Null or empty
        /// falls back to the default base folder.
        /// </summary>
        public void SetBaseDirectoryOverride(string baseDirectory)
        {
            _overrideBaseDirectory = baseDirectory;
            _myProgramDataFolder = null;
        }

        //==============================================
        public string TryCreateAndGetMyProgramDataFolder(bool throwException)
        {
            // Once resolved, the folder is reused without checking again that it exists.
            if (_myProgramDataFolder != null) { return _myProgramDataFolder; }

            string configFolder;
            if (!string.IsNullOrEmpty(_overrideBaseDirectory))
            {
                configFolder = _overrideBaseDirectory;
            }
            else
            {
                // The default base is the machine-wide common application data folder plus a fixed
                // subfolder.
                configFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Plant Software");
            }
            // FolderName must be set by Start first; a null name makes Path.Combine throw before
            // the try, whatever throwException says.
            string myProgramDataFolder = Path.Combine(configFolder, FolderName);

            try
            {
                if (!Directory.Exists(myProgramDataFolder))
                {
                    Directory.CreateDirectory(myProgramDataFolder);
                }

                _myProgramDataFolder = myProgramDataFolder;
                return _myProgramDataFolder;
            }
            catch (Exception ex)
            {
                // The error is queued through the channel. With throwException false the caller
                // gets null and must handle it.
                Log(new LogRecord("Cannot write to " + myProgramDataFolder + ": " + ex.Message, LogRecordType.Error));

                if (throwException)
                {
                    throw;
                }

                return null;
            }
        }

        //==============================================
        public static void LogTrace(string message)
        {
            Log(message, LogRecordType.Trace);
        }

        //==============================================
        public static void Log(string message, LogRecordType type)
        {
            // Static shortcuts: their records carry no sender names or Scan, and calling them
            // creates the singleton if needed.
            LogRecord logRecord = new LogRecord()
            {
                Type = type,
                Message = message,

            };

            Instance.Log(logRecord);
        }
    }
}
