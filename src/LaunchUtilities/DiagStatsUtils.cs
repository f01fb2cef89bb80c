using System;
using System.Diagnostics;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LicenseHandler;
using Agilent.SA.SystemInternal;
using System.Linq.Expressions;

namespace LaunchUtilities {
    internal static class DiagStatsUtils {
        /// <summary>
        /// Signature of an optional logging function.
        /// </summary>
        public static StatusMessageDelegate StatusEvent;

        /// <summary>Accessory to xSA System, collects profiling data.</summary>
        private static IDiagRuntimeData m_diagStats;

        /// <summary>
        /// Advise the user when a (new) diag-stats collector is running, by lazy instantiation and return it.
        /// </summary>
        public static IDiagRuntimeData GetDiagStats() {
            // Only a non-null result is cached, so until an IDiagRuntimeData service is
            // registered, every call looks it up again and returns null.
            if (m_diagStats == null)
                m_diagStats = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
            return m_diagStats;
        }


        /// <summary>
        /// Given a non-null instance pointer, with valid DebugName and DebugOutput is enabled, create and return a new
        /// DiagRuntimeIntervalTimer for the "what" caller/ What segment is under test..., else null.
        /// </summary>
        /// <param name="fromClass">Reports the calling context.</param>
        /// <param name="codeSegmentName">A descriptive string of the task at hand.</param>
        public static DiagRuntimeIntervalTimer ConditionallyCreateDiagTimer(IDebugNamed fromClass, string codeSegmentName) {
            DiagRuntimeIntervalTimer diagnosticTimer = null;

            // Returns null when TraceInfo is off, so callers must check before using the timer.
            // fromClass is read only when a timer is built, so a null fromClass throws only with
            // tracing on.
            if (LaunchModularSA.App.DebugSwitch.TraceInfo) {
                diagnosticTimer =
                    new TrackedDiagRuntimeIntervalTimer(
                        fromClass.DebugName + " " + codeSegmentName, DiagRuntimeCategory.Default,
                        TraceLevel.Verbose);
            }

            return diagnosticTimer;
        }

        /// <summary>
        /// Given a non-null instance pointer, with valid DebugName and DebugOutput is enabled, create and return a new
        /// DiagRuntimeIntervalTimer for the "what" caller/ What segment is under test..., else null.
        /// </summary>
        /// <param name="fromClass">Reports the calling context.</param>
        /// <param name="codeSegmentName">A descriptive string of the task at hand.</param>
        public static DiagRuntimeIntervalTimer
            ConditionallyCreateDiagTimer(TraceLevel requiredLevel, IDebugNamed fromClass, string codeSegmentName) {
            DiagRuntimeIntervalTimer diagnosticTimer = null;

            // The timer is built when the switch level is at or above requiredLevel, e.g.
            // requiredLevel Warning with the switch at Info. The timer itself is always at
            // Verbose.
            if (LaunchModularSA.App.DebugSwitch.Level >= requiredLevel) {
                diagnosticTimer =
                    new TrackedDiagRuntimeIntervalTimer(
                        fromClass.DebugName + " " + codeSegmentName, DiagRuntimeCategory.Default,
                        TraceLevel.Verbose);
            }

            return diagnosticTimer;
        }

        /// <summary>
        /// Given a non-null instance pointer, with valid DebugName and DebugOutput is enabled, create and return a new
        /// DiagRuntimeIntervalTimer for the "what" caller/ What segment is under test..., else null.
        /// </summary>
        /// <param name="fromClass">Reports the calling context.</param>
        /// <param name="codeSegmentName">A descriptive string of the task at hand.</param>
        /// <param name="entryName">The object about to be created.</param>
        public static DiagRuntimeIntervalTimer ConditionallyCreateDiagTimer(
            IDebugNamed fromClass, string codeSegmentName, string entryName) {
            DiagRuntimeIntervalTimer diagnosticTimer = null;

            if (LaunchModularSA.App.DebugSwitch.TraceInfo) {
                diagnosticTimer =
                    new TrackedDiagRuntimeIntervalTimer(
                        fromClass.DebugName + " " + codeSegmentName +
                        " name=" + entryName,
                        DiagRuntimeCategory.Default, TraceLevel.Verbose);
            }

            return diagnosticTimer;
        }

        /// <summary>
        /// Given a non-null instance pointer, with valid DebugName and DebugOutput is enabled, create and return a new
        /// DiagRuntimeIntervalTimer for the "what" caller/ What segment is under test..., else null.
        /// </summary>
        /// <param name="fromClass">Reports the calling context.</param>
        /// <param name="codeSegmentName">A descriptive string of the task at hand.</param>
        /// <param name="entryName">The object about to be created.</param>
        /// <param name="entryType">The object type (if too long for KitID).</param>
        public static DiagRuntimeIntervalTimer ConditionallyCreateDiagTimer(
            IDebugNamed fromClass, string codeSegmentName, string entryName, Type entryType) {
            DiagRuntimeIntervalTimer diagnosticTimer = null;

            // entryType.Name is read only here, so a null entryType throws only when TraceInfo is
            // on.
            if (LaunchModularSA.App.DebugSwitch.TraceInfo) {
                diagnosticTimer =
                    new TrackedDiagRuntimeIntervalTimer(
                        fromClass.DebugName + " " + codeSegmentName + " name=" + entryName,
                        DiagRuntimeCategory.Default, TraceLevel.Verbose, "type=" + entryType.Name);
            }

            return diagnosticTimer;
        }


        #region DiagRuntimeStatMessage Interface

        /// <summary>
        /// Call message to communicate with xSystem log utility
        /// and xSA Diagnostics LifeTime Events utility.
        /// </summary>
        /// <remarks>
        /// Always logs the messages (but may not write to debugger if not enabled).
        /// </remarks>
        /// <param name="requiredLevel">Required level for any logging.</param>
        /// <param name="fromClass">The calling context, usually the "this" pointer.</param>
        /// <param name="msg">The log output message itself.</param>
        /// <param name="stateName">Included with the fromClass name for filter mask output.</param>
        public static void ReportStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string msg, string stateName = null) {
            // StatusEvent receives every message regardless of the trace level; only the
            // diagnostics marker below is filtered by requiredLevel.
            if (StatusEvent != null) {
                StatusEvent(msg);
            }

            DebugReportStatus(requiredLevel, fromClass, msg, stateName);
        }

        /// <summary>
        /// Call message to communicate with xSystem log utility
        /// and xSA Diagnostics LifeTime Events utility.
        /// </summary>
        /// <param name="requiredLevel">Required level for any logging.</param>
        /// <param name="fromClass">The calling context, usually the "this" pointer.</param>
        /// <param name="msg">The log output message itself.</param>
        /// <param name="stateName">Included with the fromClass name for filter mask output.</param>
        public static void DebugReportStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string msg, string stateName = null) {

            // already assumes status is enabled, not checking each call.

            if (LaunchModularSA.App.DebugSwitch.Level < requiredLevel) return;

            // Null when no IDiagRuntimeData service is registered, in which case the message is
            // dropped without error.
            IDiagRuntimeData diagStats = GetDiagStats();

            if (diagStats == null) return;

            // Example: DebugName "Loader" and stateName "Init" give the category "Loader Init"; a
            // null or empty stateName leaves just "Loader".
            string debugCat = string.IsNullOrEmpty(stateName) ? fromClass.DebugName : fromClass.DebugName + @" " + stateName;

            diagStats.AddCodeMarker(DiagRuntimeCategory.Default, debugCat, msg);
       }

        /// <summary>
        /// Call message to communicate with xSystem log utility
        /// and xSA Diagnostics LifeTime Events utility.
        /// </summary>
        /// <param name="fromClass">The calling context, usually the "this" pointer.</param>
        /// <param name="stateName">Included with the fromClass name for filter mask output.</param>
        /// <param name="ex">The exception context of a given error.</param>
        public static void DebugReportException(IDebugNamed fromClass, string stateName, Exception ex) {
            // This is the same threshold as the Error level test in DebugReportStatus; returning
            // here also skips building the message text.
            if (!LaunchModularSA.App.DebugSwitch.TraceError) return;

            // Example text: "TimeoutException: The operation has timed out."
            DebugReportStatus(TraceLevel.Error, fromClass, ex.GetType().Name + ": " + ex.Message, stateName);
        }
        #endregion

        /// <summary>Call message to communicate elapsed time to xSystem log utility.</summary>
        // ReSharper disable once UnusedMember.Local
        internal static void DebugReportTimedStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string msg,
                                                    TimeSpan elapsedSinceLast) {

            if (LaunchModularSA.App.DebugSwitch.Level < requiredLevel) return;

            IDiagRuntimeData diagStats = GetDiagStats();
            if (diagStats == null) return;

            diagStats.AddCodeMarker(DiagRuntimeCategory.Default, fromClass.DebugName,
                FormatTimestamp(elapsedSinceLast) + " " + msg);
        }
        
        /// <summary>
        /// Reports timestamps, if any, in extracsted from DebugReportTimedStatus() to create such timestamps
        /// </summary>
        internal static string FormatTimestamp(TimeSpan elapsedSinceLast) {
            string timestamp = string.Empty;

            // Example: 1.5 hours gives "[+1:30:00]" in the culture's general short format.
            if (elapsedSinceLast.TotalHours > 1) {
                timestamp = $"[+{elapsedSinceLast:g}]";
            }
            else if (elapsedSinceLast.TotalMinutes > 2) {
                // Example: 3 minutes 5.25 seconds gives "[+03:05.25]"; only the minutes and
                // seconds components are shown.
                timestamp = $"[+{elapsedSinceLast:mm\\:ss\\.ff}]";
            }
            else {
                // Example: 95.5 seconds gives "[+95.50s]"; spans up to two minutes land here.
                timestamp = $"[+{elapsedSinceLast.TotalSeconds:#,##0.00}s]";
            }
            return timestamp;
        }

        #region xSystem log utility

        /// <summary>Call message to communicate with xSystem log utility and publish it to the message log.</summary>
        // ReSharper disable once UnusedMember.Local
        internal static void DebugReportAndLogStatus(TraceLevel requiredLevel, IDebugNamed fromClass, string msg,
                                                     EventLogEntryType logEntryType = EventLogEntryType.Information) {

            // One level test gates both the diagnostics marker and the message log entry.
            if (LaunchModularSA.App.DebugSwitch.Level < requiredLevel) return;

            IDiagRuntimeData diagStats = GetDiagStats();
            if (diagStats != null)
                diagStats.AddCodeMarker(DiagRuntimeCategory.Default, fromClass.DebugName, msg);

            // Debug.WriteLine was already provided, but xSystem wants to group messages by the specified
            // category before sending them (and gets them all somewhere more official than
            // anyone's custom log implementation...).

            string logCategory = fromClass.DebugName;
            // A PropertyChangedBase supplies its own log category derived from its DebugName;
            // other callers use DebugName as is.
            if (fromClass is PropertyChangedBase) {
                PropertyChangedBase parent = fromClass as PropertyChangedBase;
                logCategory = parent.GetDebugCategory(logCategory);
            }

            // Published even when no IDiagRuntimeData service exists, and independent of that
            // service's own output settings.
            MessageLogger.Instance.PublishData(logCategory + @": " + msg, logEntryType);
        }
        #endregion
    }
}
