/*
 * Checks the two routes a diagnostic status takes. While no IDiagRuntimeData service is
 * registered, a logged status reaches the Trace listeners. Once an LmsaDiagRuntimeData is set to
 * log to a file, reports and diagnostic timers reach that file, filtered by the shared DebugSwitch
 * level. The test implements IDebugNamed so every message is prefixed with its DebugName. It sits
 * in the Launcher collection to use the fixture's temp folder and to avoid running alongside the
 * other tests that share these singletons.
 */
using System.Diagnostics;
using System.IO;
using Agilent.SA.InstInterfaces;
using LaunchUtilities;
using Xunit;

namespace LaunchModularSA.Tests
{
    /// <summary>The diagnostics log.</summary>
    [Collection("Launcher")]
    public class DiagnosticsTests : IDebugNamed
    {
        private readonly LauncherFixture _fixture;

        public DiagnosticsTests(LauncherFixture fixture)
        {
            _fixture = fixture;
        }

        public string DebugName
        {
            get { return "DiagnosticsTests"; }
        }

        [Fact]
        public void ReportsReachTheLogFile()
        {
            // before any diagnostics service exists, a logged status still reaches the message log
            var messageLog = new StringWriter();
            var listener = new TextWriterTraceListener(messageLog);
            // The listener is removed straight after the one call, so later trace output is not
            // captured.
            Trace.Listeners.Add(listener);
            DiagStatsUtils.DebugReportAndLogStatus(TraceLevel.Warning, this, "launch cancelled");
            Trace.Listeners.Remove(listener);
            Assert.Contains("DiagnosticsTests: launch cancelled", messageLog.ToString());

            string logFile = Path.Combine(_fixture.Folder, "diag.log");
            var diagnostics = new LmsaDiagRuntimeData();
            try
            {
                diagnostics.LogFileName = logFile;
                diagnostics.LogToFile = true;
                DiagStatsUtils.ReportStatus(TraceLevel.Warning, this, "module list ready");
                // The switch is still at Warning here, so this Verbose debug report must stay out
                // of the log (asserted below).
                DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "too detailed for the log");
                // Raising the switch lets the conditional timer be created; disposing it writes
                // the "timed name=entry" line.
                App.DebugSwitch.Level = TraceLevel.Verbose;
                DiagStatsUtils.ConditionallyCreateDiagTimer(this, "timed", "entry").Dispose();
            }
            finally
            {
                // The shared switch and service are put back at Warning and none so later tests
                // see the usual state.
                App.DebugSwitch.Level = TraceLevel.Warning;
                diagnostics.Dispose();
                InstrumentServiceProvider.AddService<IDiagRuntimeData>(null);
            }

            string log = File.ReadAllText(logFile);
            // File reports separate the name with a comma, whereas the message log above uses a
            // colon.
            Assert.Contains("DiagnosticsTests, module list ready", log);
            Assert.DoesNotContain("too detailed", log);
            Assert.Contains("DiagnosticsTests timed name=entry", log);
        }
    }
}
