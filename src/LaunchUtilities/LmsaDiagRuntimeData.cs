using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using LaunchUtilities;
using Agilent.SA.InstInterfaces;
using Agilent.SA.SystemInternal;

namespace LaunchUtilities {

    /// <summary>
    /// Implementation of xSA system DiagRuntimeIntervalTimer handling.
    /// </summary>
    /// <remarks>
    /// Optionally generate logs for debugging.
    /// </remarks>
    class LmsaDiagRuntimeData : DebugOutputCapable, IDiagRuntimeData, IDisposable {

        /// <summary>Time string format, for Debug & log output using FireLogEvent().</summary>
        public const string DateTimeFormat = "HH:mm:ss.fff";

        /// <summary>Floating point display format, for Debug & log output using FireLogEvent().</summary>
        private const string ElapsedMsFormat = "#,##0.0";

        private bool m_disposed;

        /// <summary>A globally unique, reserved value.  Use with caution.</summary>
        /// <remarks>Infrequently needed by those applications which have no other way of obtaining 
        /// nominal file locations.</remarks>
        public const string DefaultLogFileName = @"C:\Temp\xSACommonServicesLog.txt";

        /// <summary>A counter for consecutive exceptions.</summary>
        /// <remarks>If allowed to keep running, avoid an excessive growth of Win.EventLogEntries.</remarks>
        private const int GiveUpOnLogFileErrorCount = 5;

        #region ========================== Debug Write instances ===========================

        /// <summary>When enabled, the Debug Write Loop is active and sending output to all active log info, if any.</summary>
        /// <remarks>Initialized enabled.</remarks>
        private static bool m_doDebugOutput = true;

        /// <summary>If true, write DiagStats messages to a log text file.</summary>
        private bool m_logToFile;

        /// <summary>Output file for log messages.</summary>
        private StreamWriter m_logFile;

        /// <summary>Tracks any ongoing exception attempting to write DiagStats records to file; after a number of
        /// consecutive each failures, simply give up.</summary>
        private int m_consecutiveLogFileErrors;


        /// <summary>If true, write DiagStats messages to WinEvent Log.</summary>
        private bool m_logToEventLog;

        /// <summary>The default trace listener, kept so it can be restored if removed.</summary>
        private DefaultTraceListener m_defaultTraceListener;

        // object used to lock new operations against cleanup and file operations.
        private Object m_logStateLock = new Object();

        /// <summary>To separate the Trace.Write operation into its own thread, use an mThreadRunning
        /// event to manage DebugWriteLoopThread_Run.</summary>
        private AutoResetEvent m_entryReadyForDebugWrite = new AutoResetEvent(false);

        /// <summary>To separate the Trace.Write operation into its own thread, use an m_mProcessTraceEntries Thread, and use an m_mProcessTraceQueue
        /// as the interthread communication control structure.</summary>
        private Queue<string> m_debugWriteQueue = new Queue<string>();

        /// <summary>When true, stop the datalog thread.</summary>
        private bool m_stopDebugWriteThread;


        /// <summary>When true, DebugWriteThread is stopping and cannot be restarted.</summary>
        private bool m_joiningDebugWriteThread;


        /// <summary>The DebugWrite thread to be used to begin processing Trace.Write operations.</summary>
        private Thread m_debugWriteThread;


        /// <summary>Spot check the DebugWrite queue length (debug use only).</summary>
        private int m_maxDebugWriteQueueCount;

        /// <summary>The name of the log file to use when logging is enabled, the default is C:\Temp\xSACommonServicesLog.txt.</summary>
        private string m_logFileName = DefaultLogFileName;

        #endregion

        /// <summary>Defines the single permitted instance of this service.</summary>
        public LmsaDiagRuntimeData() {

            // Runs before registering, so the write thread is normally already started when other
            // code can find this service, since m_doDebugOutput is initialized true.
            EvaluateDebugWriteLoopState();

            // Registers as the IDiagRuntimeData service that DiagStatsUtils.GetDiagStats looks up.
            InstrumentServiceProvider.AddService<IDiagRuntimeData>(this);
        }

        #region ========================== IDiagRuntlmeData implementation ===========================

        /// <summary>Add a categorized description and a place to store some additional descriptive text.</summary>
        public bool AddCodeMarker(DiagRuntimeCategory category, string desc, string paramInfo) {
            // The category argument is not used by this implementation; NaN means no elapsed time
            // is printed.
            FireLogEvent(desc, paramInfo, double.NaN);
            return true;
        }

        /// <summary>Add a categorized description with elapsed time.</summary>
        public bool AddCodeMarker(DiagRuntimeCategory category, string desc) {
            FireLogEvent(desc, null, double.NaN);
            return true;
        }

        /// <summary>Add a categorized description and a place to store some additional descriptive text.</summary>
        public bool AddCodeMarkerIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc, string paramInfo) {
            // Returns false only when the switch level is below addLevel.
            if (DebugSwitch.Level < addLevel) return false;
            FireLogEvent(desc, paramInfo, double.NaN);
            return true;
        }

        /// <summary>Add a categorized description and a place to store some additional descriptive text.</summary>
        public bool AddCodeMarkerIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc) {
            if (DebugSwitch.Level < addLevel) return false;
            FireLogEvent(desc, null, double.NaN);
            return true;
        }

        /// <summary>Add a categorized description with elapsed time (possibly conditional).</summary>
        public bool AddCodeMarkerIf(bool doAdd, DiagRuntimeCategory category, string desc, string paramInfo) {
            if (!doAdd) return false;
            FireLogEvent(desc, paramInfo, double.NaN);
            return true;
        }

        /// <summary>Add a categorized description with elapsed time (possibly conditional).</summary>
        public bool AddCodeMarkerIf(bool doAdd, DiagRuntimeCategory category, string desc) {
            if (!doAdd) return false;
            FireLogEvent(desc, null, double.NaN);
            return true;
        }


        /// <summary>Added stand-alone elapsed times as additional diagnostics data.</summary>
        public bool AddElapsedMs(DiagRuntimeCategory category, string desc, string paramInfo, double elapsedMs) {
            FireLogEvent(desc, paramInfo, elapsedMs);
            return true;
        }

        /// <summary>Added stand-alone elapsed times as additional diagnostics data (always).</summary>
        public bool AddElapsedMs(DiagRuntimeCategory category, string desc, double elapsedMs) {
            FireLogEvent(desc, null, elapsedMs);
            return true;
        }

        /// <summary>Added stand-alone elapsed times as additional diagnostics data (conditionally).</summary>
        public bool AddElapsedMsIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc,
                                   string paramInfo, double elapsedMs) {
            if (DebugSwitch.Level < addLevel) return false;
            FireLogEvent(desc, paramInfo, elapsedMs);
            return true;
        }

        /// <summary>Added stand-alone elapsed times as additional diagnostics data (conditionally).</summary>
        public bool AddElapsedMsIf(TraceLevel addLevel, DiagRuntimeCategory category, string desc, double elapsedMs) {
            if (DebugSwitch.Level < addLevel) return false;
            FireLogEvent(desc, null, elapsedMs);
            return true;
        }

        /// <summary>Added stand-alone elapsed times as additional diagnostics data (conditionally).</summary>
        public bool AddElapsedMsIf(bool doAdd, DiagRuntimeCategory category, string desc, string paramInfo,
                                   double elapsedMs) {
            if (!doAdd) return false;
            FireLogEvent(desc, paramInfo, elapsedMs);
            return true;
        }

        /// <summary>Added stand-alone elapsed times as additional diagnostics data (conditionally).</summary>
        public bool AddElapsedMsIf(bool doAdd, DiagRuntimeCategory category, string desc, double elapsedMs) {
            if (!doAdd) return false;
            FireLogEvent(desc, null, elapsedMs);
            return true;
        }

        /// <summary>Return the current number of entries stored in the report.</summary>
        public int Count { get { return 0; } }

        /// <summary>Get or set whether instances interested in debug output will actually receive it.</summary>
        public bool DebugOutputEnabled {
            get {
                // This is a static field, so the value is shared by every instance.
                return m_doDebugOutput;
            }
            set {
                // After Dispose, output can only be switched off.
                if (m_disposed) value = false;
                if (m_doDebugOutput == value) return;
                m_doDebugOutput = value;
                EvaluateDebugWriteLoopState();
            }
        }


        /// <summary>Gets or sets the TraceSwitch used to determine whether debug info is desired.</summary>
        public TraceSwitch DebugSwitch { get { return LaunchModularSA.App.DebugSwitch; } }

        /// <summary>Sets whether to include recent entries during EventLog write.</summary>
        /// <remarks>
        /// ignored/false for lite version.
        /// </remarks>
        public bool EventLogIncludeRecentEntries {
            get {
                return false;
            }
            set { }
        }

        /// <summary>Sets the max DiagRuntime log entries to collect for EventLog writes.  A value of 0 disables 
        /// the use by EventLog of any DiagRuntime entries.</summary>
        public int EventLogMaxEntryCount {
            get {
                return 0;
            }
            set { }
        }

        /// <summary>Sets the the max seconds to collect for EventLog writes.  A value of 0 disables use by EventLog
        /// of any DiagRuntime entries.  Ss recent as five seconds are not garanteed to exist.</summary>
        public int EventLogMaxSeconds {
            get {
                return 0;
            }
            set { }
        }

        /// <summary>Return a list of detail entries meeting the given filter criteria.</summary>
        public string[] GetEntries(DiagRuntimeCategory catFilter, DiagRuntimeEntryType typeFilter,
                                   DiagRuntimeSortBy sortBy) {
            // Entries are not retained by this implementation, so the list is always empty.
            return new string[] { };
        }

        /// <summary>Return rich-string entries meeting the necessary time criteria.</summary>
        public string GetRecentEntriesForEventLog() {
            return string.Empty;
        }

        public bool IsCompoundCategory(DiagRuntimeCategory cat) {
            return false;
        }

        /// <summary>Get or set the maximum number of entries to retain.</summary>
        public int MaximumCapacity { get { return 0; } set { } }

        /// <summary>Controls the information displayed by the GetSummaryReport.</summary>
        public DiagRuntimeOutputFormat OutputFormat { get { return DiagRuntimeOutputFormat.All; } set { } }

        /// <summary>If on, and file writing is enabled, write to this file.</summary>
        public string LogFileName {
            get {
                return m_logFileName;
            }
            set {
                if (string.IsNullOrEmpty(value)) {
                    value = DefaultLogFileName;
                }

                string validatedValue = m_logFileName;

                // may change the value passed in before assigning to member.
                if (!ValidateFileName(value, out validatedValue)) {
                    // An invalid name is ignored without error and the current log file stays in
                    // use.
                    return;
                }

                // ignore assignment of the same path (no change in the name)
                if (m_logFileName.Equals(validatedValue, StringComparison.CurrentCultureIgnoreCase)) {
                    return;
                }

                m_logFileName = validatedValue;
                // The new file is opened lazily by the next file write; the error count restarts
                // so the new path gets fresh attempts.
                CloseLogFile();
                m_consecutiveLogFileErrors = 0;
            }
        }

        /// <summary>Enables logging all diagnostics to file until set false.</summary>
        /// <remarks>else default.</remarks>
        public bool LogToFile {
            get {
                return m_logToFile;
            }
            set {
                if (m_logToFile == value) {
                    return;
                }

                // Turning logging on does not open the file; it is opened when the first entry is
                // written.
                if (m_logToFile) {
                    CloseLogFile();
                }

                m_logToFile = value;
                m_consecutiveLogFileErrors = 0;

                EvaluateDebugWriteLoopState();
            }
        }

        /// <summary>Enables logging all diagnostics to event log until set false or exit.</summary>
        /// <remarks>else default.</remarks>
        public bool LogToWindowEventLog {
            get {
                return m_logToEventLog;
            }
            set {
                if (m_logToEventLog == value) {
                    return;
                }

                m_logToEventLog = value;
                EvaluateDebugWriteLoopState();
            }
        }

        #endregion ========================== IDiagRuntlmeData implementation ====================


        /// <summary>Call the CheckSetEventCondition()s so that they symultaneously fire.</summary>
        /// <remarks>When enabled, calls to this DiagRuntime will attempt to write to
        /// applicable diagnostics logs; when disabled, less overhead in Debug.Save_stuff functions.</remarks>
        /// <param name="desc">Description of the given event (optional).</param>
        /// <param name="paramInfo">Additional event information (optional).</param>
        /// <param name="elapsedMs">Event duration in milliseconds (optional).</param>
        private void FireLogEvent(string desc, string paramInfo, double elapsedMs) {
            // Nothing is formatted or queued when no output is enabled, yet the AddCodeMarker and
            // AddElapsedMs methods still return true.
            if (!AnyOutputEnabled) return;

            StringBuilder logOutputBuilder = new StringBuilder();
            logOutputBuilder.Append(DateTime.Now.ToString(DateTimeFormat));
            logOutputBuilder.Append(": ");

            Thread currentThread = Thread.CurrentThread;
            string threadName = currentThread.Name;
            if (String.IsNullOrEmpty(threadName)) {
                threadName = (currentThread.IsThreadPoolThread ? @"Thread Pool" : @"Unknown");
            }
            // Example prefix: "14:03:07.125: #12 - Thread Pool: ".
            logOutputBuilder.AppendFormat("#{0} - {1}: ", currentThread.ManagedThreadId, threadName);

            bool addComma = false;

            if (!String.IsNullOrWhiteSpace(desc)) {
                logOutputBuilder.Append(desc);
                addComma = true;
            }
            if (!String.IsNullOrWhiteSpace(paramInfo)) {
                if (addComma) logOutputBuilder.Append(", ");
                logOutputBuilder.Append(paramInfo);
                addComma = true;
            }
            // Example: desc "Load", paramInfo "name=x" and 1234.56 ms give "Load, name=x;
            // 1,234.6". NaN leaves the time out, and blank parts add no separator.
            if (!Double.IsNaN(elapsedMs)) {
                if (addComma) logOutputBuilder.Append("; ");
                logOutputBuilder.Append(elapsedMs.ToString(ElapsedMsFormat));
            }

            // After Dispose the write thread is gone, so output is written on the caller's thread;
            // file output is skipped because the file is closed.
            if (m_disposed) {
                if (m_doDebugOutput) {
                    Trace.WriteLine(logOutputBuilder.ToString(), DebugName);
                }
                if (m_logToEventLog) {
                    MessageLogger.Instance.PublishData(logOutputBuilder.ToString(), EventLogEntryType.Information);
                }
            }
            else {
                int debugWriteQueueCount = 0;

                // Send this TraceEntry to the DebugWrite method by adding it to the queue and signaling the
                // DebugWrite thread about the new TraceEntry in the queue.
                lock (m_logStateLock) {
                    m_debugWriteQueue.Enqueue(logOutputBuilder.ToString());
                    debugWriteQueueCount = m_debugWriteQueue.Count;
                    // High-water mark of the queue, reported by Dispose.
                    if (debugWriteQueueCount > m_maxDebugWriteQueueCount) {
                        m_maxDebugWriteQueueCount = debugWriteQueueCount;
                        if (DebugSwitch.TraceVerbose) {
                            Trace.WriteLine("new maximum DebugWriteQueue count = " + debugWriteQueueCount, GetDebugCategory());
                        }
                    }
                    // Signalled inside the lock, after the entry is in the queue, so the woken
                    // thread always finds it.
                    m_entryReadyForDebugWrite.Set();
                }
            }
        }

        /// <summary>
        /// Called when file name for output log changes, also by consuming class.
        /// </summary>
        /// <param name="value">the pending log file name</param>
        /// <param name="validatedValue">the member m_logFileName or pending </param>
        /// <returns>true if no Exception was thrown (validatedValue==value)</returns>
        private bool ValidateFileName(string value, out string validatedValue) {
            // Preset to the current name so a false return leaves the caller with the unchanged
            // path.
            validatedValue = m_logFileName;

            // ensure a valid extension, assume the user has no use for a file type
            // unless in the list of valid types explicitly (and only supporting 3 extensions)
            if (!(value.EndsWith(".txt", StringComparison.CurrentCultureIgnoreCase) ||
                  value.EndsWith(".csv", StringComparison.CurrentCultureIgnoreCase) ||
                  value.EndsWith(".log", StringComparison.CurrentCultureIgnoreCase))) {
                // The test is case-insensitive, so "run.LOG" is kept. "C:\Temp\run.dat" becomes
                // "C:\Temp\run.dat.txt" and "C:\Temp\run" becomes "C:\Temp\run.txt".
                value += ".txt";  // If it just has any other extension (or NONE at all) append text anyway
            }

            // Directory and volume separators are allowed because value is a full path; any other
            // reserved file-name character rejects the name.
            foreach (char c in Path.GetInvalidFileNameChars()) {
                if ((c != Path.DirectorySeparatorChar) &&
                    (c != Path.VolumeSeparatorChar) &&
                    value.Contains(c.ToString())) {
                    Trace.WriteLine(String.Format("DiagStats log file name '{0}' contains invalid character '{1}'.",
                                         value, c) + Environment.NewLine +
                                     "Reverting to prior log file: " + m_logFileName, GetDebugCategory());
                    return false;
                }
            }

            try {
                // Validating creates the folder as a side effect. A name with no folder part gives
                // an empty directory, CreateDirectory throws, and the name is rejected.
                string directory = Path.GetDirectoryName(value);

                if (!Directory.Exists(directory)) {
                    Directory.CreateDirectory(directory);
                }
            }
            catch (Exception ex) {
                Trace.WriteLine(
                    String.Format("Could not validate DiagStats log file folder for '{0}'.",
                        value) + Environment.NewLine +
                    "Reverting to prior log file: " + m_logFileName +
                    Environment.NewLine + Environment.NewLine +
                    MessageLogger.ExceptionToFormattedString(ex) +
                    Environment.NewLine + Environment.NewLine +
                    "--------", GetDebugCategory());
                return false;
            }

            validatedValue = value;
            return true;
        }


        /// <summary>Write an entry (string) to the File Write Loop.</summary>
        /// <param name="entry">the caller-completed text output entry.</param>
        private void LogEntryToFile(string entry) {
            // Read outside the lock. More than five consecutive failures, i.e. the sixth, stops
            // all file writes until a change of LogFileName or LogToFile resets the count.
            if (m_consecutiveLogFileErrors > GiveUpOnLogFileErrorCount) return; // stop the repeats

            lock (m_logStateLock) {
                try {
                    if (m_logFile == null && !m_disposed) {
                        string directory = Path.GetDirectoryName(m_logFileName);

                        // avoid DirectoryNotFound exception.
                        if (!Directory.Exists(directory)) {
                            Directory.CreateDirectory(directory);
                        }

                        // clear the file each time.
                        if (File.Exists(m_logFileName)) {
                            // Each open starts an empty file, so toggling LogToFile off and on, or
                            // renaming back to an earlier path, discards earlier content.
                            File.Delete(m_logFileName);
                        }
                        m_logFile = File.CreateText(m_logFileName);
                    }

                    if (m_logFile != null) {
                        m_logFile.WriteLine(entry);
                        // Only consecutive failures count, because a successful write resets the
                        // counter.
                        m_consecutiveLogFileErrors = 0;
                    }
                }
                catch (Exception ex) {
                    // m_logFile stays null after a failed open, so the next entry retries opening.
                    ++m_consecutiveLogFileErrors;
                    Trace.WriteLine(Environment.NewLine +
                                    String.Format("{0} consecutive error(s) accessing DiagStats log file: {1}",
                                        m_consecutiveLogFileErrors, m_logFileName) +
                                    Environment.NewLine +
                                    MessageLogger.ExceptionToFormattedString(ex) + Environment.NewLine +
                                    "-------", GetDebugCategory());
                }
            }
        }


        /// <summary>Closes the output text file if open.</summary>
        private void CloseLogFile() {
            // Shares m_logStateLock with the write loop's flush and with LogEntryToFile so the
            // writer is never closed during a write.
            lock (m_logStateLock) {
                if (m_logFile != null) {
                    m_logFile.Flush();
                    Thread.Sleep(0);
                    m_logFile.Flush();
                    Thread.Sleep(10);
                    m_logFile.Close();
                    m_logFile.Dispose();
                    m_logFile = null;
                }
            }
        }


        /// <summary>Initiate or discontinue the Debug Write Loop, as needed.</summary>
        private void EvaluateDebugWriteLoopState() {
            // The decision is made under m_logStateLock but the stop runs after the lock is
            // released. StopDebugWriteLoop joins the write thread, and that thread takes the same
            // lock to dequeue and flush, so joining while holding the lock would deadlock.
            bool stopLoop = false;

            // avoid use of instance vars if continueloop is false int the process of stopping due to dispose
            // while a (file writing) client has shut off logging
            lock (m_logStateLock) {
                // shut it down if the log file and all debugging are turned off
                if (ContinueDebugWriteLoop) {
                    if (m_debugWriteThread == null) {
                        StartDebugWriteLoop();
                    }
                }
                else if (m_debugWriteThread != null) {
                    stopLoop = true;
                }
            }


            // joining loop sequence must take place outside the m_stateLock
            if (stopLoop) {
                StopDebugWriteLoop();
            }
        }


        /// <summary>On properties read only (caller must lock m_stateLock to view continuity.)</summary>
        private bool ContinueDebugWriteLoop {
            get {
                // Stopping and joining both hold the loop down even while outputs are enabled.
                if (m_stopDebugWriteThread) return false;
                if (m_joiningDebugWriteThread) return false;
                if (AnyOutputEnabled) return true;
                return false;
            }
        }


        /// <summary>On properties read only (caller must lock m_stateLock to view continuity.)</summary>
        private bool AnyOutputEnabled {
            get {
                if (m_doDebugOutput) return true;
                if (m_logToFile) return true;
                if (m_logToEventLog) return true;

                return false;
            }
        }


        /// <summary>Start management of the datalog transmit queue.</summary>
        private void StartDebugWriteLoop() {
            // No restart once disposed.
            if (m_disposed) {
                return;
            }

            lock (m_logStateLock) {
                m_stopDebugWriteThread = false;

                // enable internal debug output to create the log -- note this is different from user setting
                // DebugOutputEnabled
                m_doDebugOutput = true;

                // Debug output was forced on just above, so starting the loop for file or event
                // log output alone also turns debugger output on. m_doDebugOutput is static and
                // thus shared by all instances.
                m_debugWriteThread = new Thread(DebugWriteThreadLoop);
                // A foreground thread keeps the process alive until the loop stops, so Dispose, or
                // turning every output off, must run before exit.
                m_debugWriteThread.IsBackground = false;
                m_debugWriteThread.Name = @"LmsaDiagRuntimeData-Logging";
                m_debugWriteThread.Priority = ThreadPriority.Normal;
                // Clears any stale signal so the new thread waits for fresh entries.
                m_entryReadyForDebugWrite.Reset();
                m_debugWriteThread.Start();
            }
        }


        /// <summary>Stop management of the datalog transmit queue.</summary>
        private void StopDebugWriteLoop() {
            if (m_debugWriteThread == null) {
                return;
            }

            lock (m_logStateLock) { // direct the datalog thread to complete.
                m_stopDebugWriteThread = true;
            }

            // allow the waitone thread to function and see signals to stop totally empty the queue --
            // (sync custom commands)
            while (m_debugWriteQueue.Count > 0) {
                m_entryReadyForDebugWrite.Set();
                Thread.Sleep(10);

                // if the loop thread is still running, this may be asynchronous, so just try to empty the
                // queue above and return so that DebugWrite() no longer writes without locking (calls
                // StartDebugWriteQueue() and have that method see the different stopping condition and keep the
                // old frame).
                if (!m_stopDebugWriteThread) {
                    // Only StartDebugWriteLoop clears the stop flag, so a false value means a
                    // restart took over; unless disposed, leave that new loop running.
                    if (m_disposed) {
                        m_stopDebugWriteThread = true;
                    }
                    else {
                        return;
                    }
                }
            }


            Thread debugWriteThread;
            lock (m_logStateLock) { // release the thread from wait, and stop it.
                // The joining flag makes ContinueDebugWriteLoop false, so no second thread can be
                // started during the join. It also makes the loop return right after its wait.
                m_joiningDebugWriteThread = true;
                Thread.Sleep(10);
                // Wakes the thread if it is blocked in WaitOne so it can see the joining flag.
                m_entryReadyForDebugWrite.Set();
                // Copied under the lock so the join targets this thread even if the field is
                // cleared meanwhile.
                debugWriteThread = m_debugWriteThread;
                if (debugWriteThread == null) {
                    return;           // someone already joined?
                }
            }

            try {
                // Wait until the datalog thread terminates (outside the lock that its last write takes).
                debugWriteThread.Join();
            }
            catch (Exception caught) {
                Trace.WriteLine(
                    String.Format("{0} caught trying to join DebugWriteThread: {1}",
                        caught.GetType().Name, caught.Message), DebugName);
            }

            lock (m_logStateLock) {
                m_debugWriteThread = null;
                // Entries still queued at this point are discarded, not written.
                m_debugWriteQueue.Clear();
                // After Dispose the stop flag stays true, keeping ContinueDebugWriteLoop false for
                // good; otherwise a later start can reuse the instance.
                m_stopDebugWriteThread = m_disposed; // allow another start (reuse instance)
                m_joiningDebugWriteThread = false;
            }
        }


        /// <summary>Monitor debug stats queue and transmit to debugger and/or log file.</summary>
        private void DebugWriteThreadLoop() {
            // spurious wakeups cause empty queue, should loop without write, guard against a race condition on exit.
            while (ContinueDebugWriteLoop) {

                // This line of code usually blocks and the RegisterWaitForSingleObject
                // breakthrough delegate shall unblock for any queue data transfers...
                if (m_debugWriteQueue.Count == 0) {
                    // The count check before waiting catches entries added while the previous pass
                    // drained, since several Set calls on the AutoResetEvent release only one
                    // wait.
                    m_entryReadyForDebugWrite.WaitOne();
                }

                // New in SP2. Prevent new additions to debug write queue after wait ends, when shutting down.
                if (m_joiningDebugWriteThread) {
                    // Entries left in the queue are not written here; StopDebugWriteLoop clears
                    // them.
                    return;
                }

                bool listenerInPlace = false;

                // ensure only when needed
                foreach (TraceListener listener in Debug.Listeners) {
                    if (listener is DefaultTraceListener) {
                        listenerInPlace = true;
                        if (m_defaultTraceListener != null) break;  // good

                        m_defaultTraceListener = listener as DefaultTraceListener;
                        break;
                    }
                }

                // The first DefaultTraceListener seen is remembered; if it is later removed from
                // the listeners, it is added back so Trace.WriteLine output still reaches the
                // debugger.
                if (!listenerInPlace && m_defaultTraceListener != null) {
                    // this unit and the user can each remove this listener (this stops debug writes to OutputWindow);
                    // if the user has removed it already, put it back in use.
                    Debug.Listeners.Add(m_defaultTraceListener);  // avoid issue in Debug.Writeline
                }

                StringBuilder eventLogRecord = new StringBuilder();

                while (m_debugWriteQueue.Count > 0) {
                    string traceOutput = null;

                    // The write loop now takes entries out of the queue as they become available
                    // (if only 1 entry, still there)
                    // In the case of debugger attached, it takes the entries out (and writes to
                    // debugger) as fast as they are available.
                    lock (m_logStateLock) {
                        if (m_debugWriteQueue.Count > 0) {
                            // The lock is held only for the dequeue, and writing happens outside
                            // it so producers are not blocked by slow output; LogEntryToFile takes
                            // the lock itself.
                            traceOutput = m_debugWriteQueue.Dequeue();
                        }
                    }

                    if (traceOutput != null) {
                        if (m_doDebugOutput) {
                            Trace.WriteLine(traceOutput, DebugName);
                        }
                        if (m_logToFile) {
                            LogEntryToFile(String.Format("{0}: {1}", DebugName, traceOutput));
                        }
                        if (m_logToEventLog) {
                            eventLogRecord.AppendLine(traceOutput);
                        }
                    }
                }

                // One event log entry is published per pass, e.g. 30 entries drained together
                // become a single record of 30 lines.
                if (m_logToEventLog && eventLogRecord.Length > 0) {
                    // MessageLogger.Instance.PublishData() never calls EventLogMediator.WriteEntry() more than once,
                    // so log messages are going out about every 10ms, one at a time (not good if there is a flood).
                    // This is a partial implementation only, just enough to make the code work, and not throw
                    // exceptions (using the Properties bag is optional).
                    MessageLogger.Instance.PublishData(eventLogRecord.ToString(), EventLogEntryType.Information);
                }

                // implemented by StreamWriter
                lock (m_logStateLock) {
                    // Checked and flushed under the lock so CloseLogFile cannot dispose the writer
                    // in between.
                    if (m_logToFile && m_logFile != null) {
                        m_logFile.Flush();
                    }
                }
            }
        }

        #region ===================== IDebugNamed ==================================

        /// <summary>Provides diagnostic name for this instance.</summary>
        public override string DebugName { get { return @"LmsaDiag"; } }

        #endregion

        #region ========================== IDisposable implementation ========================

        public void Dispose() {
            // Repeat calls do nothing.
            if (m_disposed) return;

            // Example: "Maximum queue length was 7, log file C:\Temp\run.txt".
            string postErrorStats =
                String.Format("Maximum queue length was {0}{1}",
                    m_maxDebugWriteQueueCount, m_logToFile ? ", log file " + m_logFileName : "");
            
            // write that we are disposing after shutting off all logging and shutting instance off to
            // all logging calls.

            FireLogEvent(GetType().Name + ".Dispose() starting; ", postErrorStats, double.NaN);

            // the logging shut-off above occurs in a write thread, allow any writes to complete before
            // shutting it down

            Thread.Sleep(5);

            // This is set only after the last queued message, so that message still goes through
            // the write thread. It is set before StopDebugWriteLoop so the drain loop cannot hand
            // over to a restart and the stop flag stays set.
            m_disposed = true;

            // The loop is stopped before the file is closed so its last writes and flush land
            // first; LogEntryToFile will not reopen the file once disposed.
            StopDebugWriteLoop();
            CloseLogFile();

            // The completion summary is written only when TraceInfo is on.
            if (DebugSwitch.TraceInfo) {
                // must use package tools to assure write returns, OutputDebugMsg works immediately but takes a
                // really long time to appear.
                string postErrorMessage = @"Dispose() complete: " + postErrorStats;

                Trace.WriteLine(postErrorMessage, GetDebugCategory());

                MessageLogger.Instance.PublishData(
                    GetDebugCategory() + "." + postErrorMessage, EventLogEntryType.Information);
            }
        }

        #endregion
    }
}
