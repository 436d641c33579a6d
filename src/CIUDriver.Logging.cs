using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;

namespace Keysight.UXM.Platform.CIU
{
    // Logger should only be instantiated once per process
    //
    // logging is per process
    // concurrent access across processes is managed by use of a system wide mutex
    internal class Logger : IDisposable
    {
        /// <summary>
        /// Named system-wide mutex shared by every process logging for the same client, so their
        /// writes and file rotations do not interleave.
        /// </summary>
        Mutex _logMutex;
        private bool LoggingOkay { get; set; }
        StreamWriter _logFile;
        /// <summary>
        /// Dispatch thread wait timeout; each expiry with an empty queue logs a status line, so an
        /// idle logger writes roughly one line per 4.5 seconds.
        /// </summary>
        private int LoggerStatusInfoPeriodMilliSeconds => 4500;
        private int MutexTimeoutMilliSeconds => 1000;

        public LoggingOptions[] Options { get; private set; }

        struct LogItem
        {
            public DateTime EventTime;
            public LogStatus Status;
            public string FormatString;
            public object[] EventArgs;
        };

        public event CIULogEventHandler Logging;

        ulong LogFileSize { get; set; }

        public bool LimitLogFileSize { get; private set; }

        public ulong MaximumLogFileSize { get; private set; }

        public uint MaximumNumberOfLogFilesToKeep { get; private set; }

        string LogBasePath { get; set; }

        string ActiveLogPath { get; set; }

        private bool LogToFile { get; set; }
        private bool LogEvent { get; set; }
        private bool LogToConsole { get; set; }

        /// <summary>
        /// Keeps the number of timestamped log files for this base path within the limit; any
        /// failure to list or delete a file is ignored so that logging carries on.
        /// </summary>
        void PurgeOldLogFiles()
        {
            string logDir = Path.GetDirectoryName(LogBasePath);
            string logBaseName = Path.GetFileNameWithoutExtension(LogBasePath);
            string logExtension = Path.GetExtension(LogBasePath);
            // Matches the names made by BuildLogFileName, e.g. "log" plus "_2020-01-02_030405";
            // the plain base file without a timestamp is never a candidate.
            logBaseName += @"_*-*-*_*";

            try
            {
                var files = Directory.GetFiles(logDir == "" ? "." : logDir, String.Format(@"{0}{1}", logBaseName, logExtension));
                if (files.Count() > MaximumNumberOfLogFilesToKeep)
                {
                    // need to remove some log files
                    var filesToRemove = files.Count() - MaximumNumberOfLogFilesToKeep + 1;

                    // The timestamp format sorts in time order, so the oldest files come first and
                    // are the ones deleted.
                    Array.Sort(files);

                    // Goes through the queue like any other entry, so it is written after the
                    // current item.
                    Log(LogStatus.Warning, "Detected {0} log files, removing {1}", files.Count(), filesToRemove);

                    for (int i = 0; i < filesToRemove; i++)
                    {
                        try
                        {
                            File.Delete(files[i]);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        string BuildLogFileName()
        {
            // convert the current time stamp to a file name
            string logDir = Path.GetDirectoryName(LogBasePath);
            string logBaseName = Path.GetFileNameWithoutExtension(LogBasePath);
            string logExtension = Path.GetExtension(LogBasePath);
            // Resolution is one second; two files built within the same second get the same name,
            // and the second one is appended to the first.
            logBaseName += DateTime.Now.ToString(@"_yyyy-MM-dd_HHmmss");
            return Path.Combine(logDir, String.Format(@"{0}{1}", logBaseName, logExtension));
        }

        /// <summary>
        /// Consumer loop. Each semaphore release stands for one queued item (or the shutdown
        /// wake-up), so exactly one item is taken per successful wait.
        /// </summary>
        void LogDispatchThread()
        {
            int queueHighWaterMark = 0;
            int itemsProcessed = 0;

            while (_runLogDispatchThread || !_queueItems.IsEmpty)
            {
                // A false result means the timeout expired with nothing queued, not that the
                // logger stopped.
                if (_queueSemaphore.Wait(LoggerStatusInfoPeriodMilliSeconds))
                {
                    if (_queueItems.Count > queueHighWaterMark)
                        queueHighWaterMark = _queueItems.Count;

                    if (_queueItems.TryDequeue(out LogItem item))
                    {
                        string formattedString;
                        try
                        {
                            // note we are formatting the log string on the logging thread !! 
                            formattedString = string.Format(item.FormatString, item.EventArgs);
                        }
                        catch (FormatException)
                        {
                            // note string.Format will throw an exception if the format string is incorrect
                            // hence fallback to original format string
                            formattedString = item.FormatString;
                        }

                        itemsProcessed++;

                        // Subscribers are called on this thread, so a slow or throwing handler
                        // stalls or ends all logging.
                        if ((LogEvent) && Logging != null)
                        {
                            Logging(this, new CIULogEventArgs(item.EventTime, item.Status, formattedString));
                        }

                        if (LogToConsole)
                        {
                            Console.WriteLine(@"{0}	{1}	{2}", item.EventTime.ToString(@"dd MMM HH:mm:ss.ffffff"), item.Status, formattedString);
                        }

                        if (LogToFile)
                        {
                            if (_logMutex != null)
                            {
                                // When the mutex cannot be taken within a second, this entry is
                                // dropped from the file but has still gone to the console and
                                // subscribers.
                                if (_logMutex.WaitOne(MutexTimeoutMilliSeconds))
                                {
                                    if (_logFile != null)
                                    {
                                        try
                                        {
                                            string outputString = string.Format(@"{0}	{1}	{2}", item.EventTime.ToString(@"dd MMM HH:mm:ss.ffffff"), item.Status, formattedString);

                                            _logFile.WriteLine(outputString);
                                            _logFile.Flush();

                                            // Counts characters, not encoded bytes, and leaves out
                                            // the line terminator, so the size on disk can run
                                            // past the limit.
                                            LogFileSize += (ulong)outputString.Length;
                                            if (LimitLogFileSize)
                                            {
                                                if (LogFileSize >= MaximumLogFileSize)
                                                {
                                                    // Rotation happens while the cross-process mutex is
                                                    // held, so no other process writes to the old file
                                                    // while it is being closed.
                                                    var newLogFile = BuildLogFileName();
                                                    _logFile.WriteLine(@"**** Log file reached limit - terminating file (logging will be continued in log file {0}) ****", newLogFile);
                                                    _logFile.Close();
                                                    _logFile = null;

                                                    _logFile = new StreamWriter(newLogFile, true);
                                                    _logFile.WriteLine(@"**** Continue logging from truncated file {0} *****", ActiveLogPath);
                                                    // Purge happens after the new file exists, so the
                                                    // new file is counted and the "+1" leaves one more
                                                    // slot free than the limit needs.
                                                    PurgeOldLogFiles();

                                                    ActiveLogPath = newLogFile;
                                                    LogFileSize = 0;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    // Released even when the write failed, because the catch above
                                    // swallows every exception.
                                    _logMutex.ReleaseMutex();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // go into here on "idle" timeout - can end up spamming the log with this though !!
                    Log(LogStatus.Info, @"Log queue - current entries {0}, high water-mark {1}, items processed {2}", _queueItems.Count, queueHighWaterMark, itemsProcessed);
                }
            }
        }

        ConcurrentQueue<LogItem> _queueItems;  // generic .NET 4.0 thread safe queue !!
        SemaphoreSlim _queueSemaphore;         // and associated notification

        // we want to minimize the amount of work we do on the logging thread vs the calling thread
        // (ideally do nothing extra on the calling thread)
        // putting the EventArgs into the queue gets the objects out of volatile memory
        // we don't want to do string formatting on the client thread !
        // we can hang onto the event times etc
        public void Log(LogStatus status, string logData, params object[] args)
        {
            // it appears we need this to make this generic and avoid special casing all calls!
            if (status == LogStatus.Exception)
            {
                // The stack trace is queued as its own entry in front of the caller's message.
                LogEntry(status, "Call stack:\n{0}", System.Environment.StackTrace);
            }

            LogEntry(status, logData, args);
        }
        /// <summary>
        /// Does nothing until the constructor has set LoggingOkay, and nothing after Dispose clears
        /// it, so calls made outside that window are silently lost.
        /// </summary>
        void LogEntry(LogStatus status, string logData, params object[] args)
        {
            if (LoggingOkay)
            {
                LogItem logItem = new LogItem();

                logItem.EventTime = DateTime.Now;
                logItem.Status = status;
                logItem.FormatString = logData;
                // Only the argument references are stored; the objects are formatted later on the
                // dispatch thread, so a caller that changes them afterwards changes what gets
                // logged.
                logItem.EventArgs = args;

                _queueItems.Enqueue(logItem);
                _queueSemaphore.Release();
            }
        }

        // ensure all resources are released
        // (final source - some resources may have been explictly released in code - hence dispose(bool disposing)!!)
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // async logging - by owner - will throw an exception if queue is active during dispose !!!!
                LoggingOkay = false;

                if (_logDispatchThread != null)
                {
                    _runLogDispatchThread = false;
                    // Wakes the dispatch thread so it sees the stop flag at once instead of
                    // waiting for its 4.5 second timeout. Items still queued at that point are
                    // written before it ends.
                    _queueSemaphore.Release();
                    if (!_logDispatchThread.Join(5000))
                    {
                        // what to do here is open to question !!!
                        // the DriverHost will have waited 5 seconds for drivers to dispose
                        // the thread reference will go away 
                        // however the thread will continue to run until process is fully disposed (which isn't ideal)
                        // drivers should not be doing anything abnormal like avoiding the dispose mechanism
                        _logDispatchThread.Abort();
                    }
                    _logDispatchThread = null;
                }
                if (_queueItems != null)
                {
                    while (_queueItems.TryDequeue(out _))
                    {
                    }
                    _queueItems = null;
                }
                if (_queueSemaphore != null)
                {
                    _queueSemaphore.Dispose();
                    _queueSemaphore= null;
                }
                if (_logMutex != null)
                {
                    // The file is closed under the mutex, so it is not closed in the middle of
                    // another process's rotation. On timeout it is closed all the same.
                    if (_logMutex.WaitOne(MutexTimeoutMilliSeconds))
                    {
                        if (_logFile != null)
                        {
                            _logFile.Close();
                            _logFile.Dispose();
                        }
                        _logMutex.ReleaseMutex();
                    }
                    else
                    {
                        // LoggingOkay is already false here, so this message is never queued.
                        Log(LogStatus.Error, @"Timeout disposing logger instance!");
                        _logFile?.Close();
                    }
                    _logMutex.Dispose();
                    _logMutex = null;
                }

            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        // instantiate the Logger !!!!
        public Logger(string client, string path, bool limitLogSize, uint maxLogFiles, ulong maxLogFileSize, LoggingOptions[] options)
        {
            FileInfo logFileInfo = null;

            MaximumNumberOfLogFilesToKeep = maxLogFiles;
            MaximumLogFileSize = maxLogFileSize;
            LimitLogFileSize = limitLogSize;

            string logMutexName = string.Format(@"CIULogMutex_{0}", client);
            // Created without ownership; the WaitOne below blocks with no timeout until other
            // processes for this client release it.
            _logMutex = new Mutex(false, logMutexName);

            // lock out all other threads and processes!
            if (_logMutex.WaitOne())
            {
                try
                {
                    // determine what logging options have been selected
                    if (options.Contains(LoggingOptions.LogToConsole))
                    {
                        LogToConsole = true;
                    }

                    if (options.Contains(LoggingOptions.LogEvent))
                    {
                        LogEvent = true;
                    }

                    if (options.Contains(LoggingOptions.LogToTextFile))
                    {
                        try
                        {
                            logFileInfo = new FileInfo(path);
                        }
                        catch (ArgumentException)
                        {
                        }
                        catch (PathTooLongException)
                        {
                        }
                        catch (NotSupportedException)
                        {
                        }

                        if (logFileInfo != null)
                        {
                            LogBasePath = path;

                            // does the directory exist?  If not we create it
                            // (a bare file name is in the working directory)
                            if (Path.GetDirectoryName(path) != "" && !Directory.Exists(Path.GetDirectoryName(path)))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(path));
                            }

                            if (options.Contains(LoggingOptions.LogAppend))
                            {
                                // appending - limit to log file size no longer meaningful
                                LimitLogFileSize = false;
                                // The existing length is counted, but with the limit switched off it
                                // is only tracked and never acts as a trigger.
                                LogFileSize = logFileInfo.Exists ? (ulong)(logFileInfo.Length) : 0;
                                _logFile = new StreamWriter(path, true); // append
                                _logFile.WriteLine(@"----------------------------------- NEW INSTANCE ----------------------------------------");
                            }
                            else
                            {
                                if (LimitLogFileSize)
                                {
                                    PurgeOldLogFiles();
                                    // With limiting on, the path passed in is used only as a naming
                                    // base; the real file name carries a timestamp.
                                    path = BuildLogFileName();
                                }
                                // overwrite; a timestamped name built in the same second is appended to
                                _logFile = new StreamWriter(path, LimitLogFileSize);
                                if (LimitLogFileSize)
                                {
                                    _logFile.WriteLine(@"---- Log started.  Limit log file size switch on. ----");
                                }
                                LogFileSize = 0;
                            }

                            ActiveLogPath = path;

                            if (_logFile == null)
                            {
                                // StreamWriter throws rather than returning null, so an error opening
                                // the file comes out of the constructor (the mutex is released below).
                                Log(LogStatus.Error, @"Failed to create log file {0}", path);
                            }
                            else
                            {
                                LogToFile = true;
                            }
                        }
                        else
                        {
                            // LoggingOkay is not yet set, so this entry is dropped.
                            Log(LogStatus.Error, String.Format(@"Log path '{0}' is invalid", path));
                        }
                    }

                    Options = options;

                    // Set before the queue and semaphore exist; a Log call from another thread in this
                    // window would dereference null fields.
                    LoggingOkay = true;

                    // asynchronous dispatch thread
                    _queueSemaphore = new SemaphoreSlim(0, int.MaxValue);
                    _queueItems = new ConcurrentQueue<LogItem>();
                    _runLogDispatchThread = true;
                    _logDispatchThread = new Thread(LogDispatchThread) ;
                    _logDispatchThread.Name = @"LogDispatchQueue";
                    _logDispatchThread.Priority = ThreadPriority.BelowNormal;
                    _logDispatchThread.Start();
                }
                finally
                {
                    // Released only after the whole setup is done, so other processes see either no
                    // file or a file that is fully open; released too when the setup fails.
                    _logMutex.ReleaseMutex();
                }
            }
        }

        Thread _logDispatchThread;
        bool _runLogDispatchThread;
    }

    // wrapper which attaches prefix to all log calls
    internal class LoggerClient
    {
        public Logger LogInstance { get; private set; }

        /// <summary>
        /// Private to force callers to supply both a Logger and a prefix.
        /// </summary>
        LoggerClient()
        {
            // no parameterless constructors !!
        }

        public LoggerClient(Logger instance, string prefix)
        {
            LogInstance = instance;
            Prefix = prefix;
        }

        string Prefix { get; set; }

        public void Log(LogStatus status, string logData, params object[] args)
        {
            // The prefix becomes part of the format string, so a brace in the prefix breaks
            // formatting, and the item falls back to its raw text.
            LogInstance.Log(status, Prefix + @": " + logData, args);
        }
    }
}
