// Stand-in for the Keysight library Agilent.SA.SystemInternal (interval timers, message logger, asserts).
// A small working replacement, not the maker's code.
using System;
using System.Diagnostics;
using System.Text;
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.SystemInternal
{
    #region Interval timers

    /// <summary>
    /// Measures the time from its creation to Dispose and reports it to the registered IDiagRuntimeData.
    /// </summary>
    public class DiagRuntimeIntervalTimer : IDisposable
    {
        private readonly string _name;
        private readonly DiagRuntimeCategory _category;
        private readonly TraceLevel _level;
        private readonly string _paramInfo;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        /// <summary>Starts timing the named code segment.</summary>
        public DiagRuntimeIntervalTimer(string name, DiagRuntimeCategory category, TraceLevel level, string paramInfo = null)
        {
            _name = name;
            _category = category;
            _level = level;
            _paramInfo = paramInfo;
        }

        /// <summary>Stops timing and reports the elapsed milliseconds (once).</summary>
        public void Dispose()
        {
            if (!_watch.IsRunning)
            {
                return;
            }
            _watch.Stop();
            IDiagRuntimeData diagData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
            if (diagData != null)
            {
                diagData.AddElapsedMsIf(_level, _category, _name, _paramInfo, _watch.Elapsed.TotalMilliseconds);
            }
        }
    }

    /// <summary>
    /// An interval timer created for tracking a code segment.
    /// </summary>
    public class TrackedDiagRuntimeIntervalTimer : DiagRuntimeIntervalTimer
    {
        /// <summary>Starts timing the named code segment.</summary>
        public TrackedDiagRuntimeIntervalTimer(string name, DiagRuntimeCategory category, TraceLevel level, string paramInfo = null)
            : base(name, category, level, paramInfo)
        {
        }
    }

    #endregion

    #region Message logger

    /// <summary>
    /// Publishes messages to the Windows event log (source "SA"), else to Trace.
    /// </summary>
    public sealed class MessageLogger
    {
        private const string EventSource = "SA";

        private static readonly MessageLogger _instance = new MessageLogger();

        /// <summary>The one logger.</summary>
        public static MessageLogger Instance
        {
            get { return _instance; }
        }

        /// <summary>Publishes a message.</summary>
        public void Publish(string msg, EventLogEntryType entryType)
        {
            Write(msg, entryType);
        }

        /// <summary>Publishes a data message (diagnostics records).</summary>
        public void PublishData(string msg, EventLogEntryType entryType)
        {
            Write(msg, entryType);
        }

        /// <summary>Publishes an exception as an error of the given source.</summary>
        public void PublishException(string source, Exception ex)
        {
            Write(source + ": " + ExceptionToFormattedString(ex), EventLogEntryType.Error);
        }

        /// <summary>Formats an exception and its inner exceptions with their stack traces.</summary>
        public static string ExceptionToFormattedString(Exception ex)
        {
            StringBuilder text = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e != ex)
                {
                    text.AppendLine("Inner exception:");
                }
                text.AppendLine(e.GetType().FullName + ": " + e.Message);
                if (e.StackTrace != null)
                {
                    text.AppendLine(e.StackTrace);
                }
            }
            return text.ToString();
        }

        /// <summary>Writes to the event log on Windows; on failure, or elsewhere (Mono's event log discards), to Trace.</summary>
        private static void Write(string msg, EventLogEntryType entryType)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    EventLog.WriteEntry(EventSource, msg, entryType);
                    return;
                }
                catch (Exception)
                {
                    // no such source and no right to create it, or entry too long: fall back to Trace
                }
            }
            Trace.WriteLine(msg, EventSource + " " + entryType);
        }
    }

    #endregion

    #region Asserts

    /// <summary>
    /// Assertion helper.
    /// </summary>
    public static class AssertUtil
    {
        /// <summary>When the condition is false, traces the failure as an error.</summary>
        public static void DebugAssert(string segment, bool condition, string msg, string detail, Exception exception)
        {
            if (!condition)
            {
                Trace.TraceError("Assert failed in {0}: {1} {2}{3}", segment, msg, detail,
                    exception == null ? "" : Environment.NewLine + MessageLogger.ExceptionToFormattedString(exception));
            }
        }
    }

    #endregion
}
