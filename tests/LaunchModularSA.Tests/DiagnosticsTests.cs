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
            string logFile = Path.Combine(_fixture.Folder, "diag.log");
            var diagnostics = new LmsaDiagRuntimeData();
            try
            {
                diagnostics.LogFileName = logFile;
                diagnostics.LogToFile = true;
                DiagStatsUtils.ReportStatus(TraceLevel.Warning, this, "module list ready");
                DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "too detailed for the log");
            }
            finally
            {
                diagnostics.Dispose();
                InstrumentServiceProvider.AddService<IDiagRuntimeData>(null);
            }

            string log = File.ReadAllText(logFile);
            Assert.Contains("DiagnosticsTests, module list ready", log);
            Assert.DoesNotContain("too detailed", log);
        }
    }
}
