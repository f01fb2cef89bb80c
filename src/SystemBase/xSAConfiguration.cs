using System;
using Agilent.SA.InstInterfaces;
using Xsa.InstConfiguration;
using Keysight.SA.InstConfInterfaces;

namespace Agilent.Sa.SystemBase
{
    //
    //  Helper class used internally
    //
    internal class xSAConfiguration :
        XsaConfigInstanceBase
    {
        #region IxSAInstrConfiguration Specific Methods
        //
        // Register to reset static fields.
        //
        static xSAConfiguration()
        {
            // Registered so the static reset handler can clear the singleton through Reset and a
            // later CreateInstance builds a new one.
            StaticResetHandler.Register(typeof(xSAConfiguration),
                                        new StaticResetDelegate(Reset));
            
        }

        //
        // Constructor
        //
        private xSAConfiguration(String currentConfig,
                                 String configFile,
                                 IRacHelper statusReporter)
            : base(currentConfig, configFile, statusReporter)
        {
        }

        //
        // CreateInstance needed to do this to support Mainframe/InstrWrappers situation.  
        // This is all starting to lead us to thinking this needs to support injection with 
        // constructor parameters - doing this helps keep us pointed in the right direction.
        // 
        //
        internal static xSAConfiguration CreateInstance(string currentConfig, string configFile = null, bool addService = true)
        {
            // An existing singleton is reused as is, so currentConfig and configFile only take
            // effect on the first call.
            xSAConfiguration instance = TheInstance as xSAConfiguration;

            if (instance == null)
            {
                // Only this path creates an instance, and it always gets a LaunchModSaRacHelper as
                // its status reporter.
                instance = new xSAConfiguration(currentConfig, configFile, 
                                                new LaunchModSaRacHelper());
            }

            // register the public interface as a service
            if (addService)
                InstrumentServiceProvider.AddService<IxSAConfiguration>(instance.PublicInterface);

            // With addService true, the public interface is registered again on every call, even
            // when the instance was reused.
            return instance;
        }

        //
        // Singleton Accessor
        // 
        internal static IxSAConfiguration Instance
        {
            get
            {
                // This does not create an instance, so CreateInstance must have run first.
                return TheInstance.PublicInterface;
            }
        }

        //
        // Expose InstrMaintenance - purpose is to limit exposure
        // of update capabilities.
        //
        internal static IxSAConfigMaintenance MaintenanceInstance
        {
            get
            {
                return TheInstance.MaintenanceInterface;
            }
        }

        //
        // Expose access to determining whether or not 
        // the instance has been configured.
        // 
        internal static bool IsLoaded
        {
            get
            {
                return ConfigIsLoaded;
            }
        }

        //
        // Perform reset through static reset handler.
        // 
        internal static void Reset()
        {
            ResetStatics();
        }
        #endregion

    }

    //
    //  The InstConfiguration package uses this information to help
    //  notify clients of unexpected situations.  This implementation
    //  has very little done since this is a test app.  In a normal SA
    //  application, exceptions would have their stack traced written
    //  to a log file and tracing switches would have some effect.
    //
    internal class LaunchModSaRacHelper :
            Xsa.InstConfiguration.IRacHelper
    {
        //
        // Control debug messages with this switch.
        // 
        private static System.Diagnostics.TraceSwitch m_debug =
            new System.Diagnostics.TraceSwitch(
                "RegAndConfigHelper", "Control debug output from RegHelper and ReadWriteConfig utilities"
            );


        //
        // Private Constant members
        // 
        #region Constants
        private const string _eventSource = "SA";
        #endregion

        //
        // Public Properties
        // 
        public System.Diagnostics.TraceSwitch DebugSwitch
        {
            get
            {
                // The switch is static, so every helper instance shares one setting.
                return m_debug;
            }
        }

        //
        // Constructors
        // 
        public LaunchModSaRacHelper()
        {
        }

        #region IRacHelper Implementation

        //
        // Required method in interface
        // 
        public void OnProductNameValueAccessError(string unknownMsg)
        {
        }

        public void PostDebugWarning(string codeSegment, string msg, Xsa.InstConfiguration.RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // PostToNone suppresses all output, including the diagnostics and trace fallback
            // below.
            if (postInstError != Xsa.InstConfiguration.RegAndConfigHelper.PostInstErrorEnum.PostToNone)
            {
                // The format puts the post target in brackets, e.g. "[target] Load: file missing".
                string outputString = String.Format("[{0}] {1}: {2}", postInstError, codeSegment, msg);

                // try to write event log
                try
                {
                    // Any event log failure is swallowed so reporting never throws back into the
                    // configuration code. The diagnostic or trace output below still runs.
                    System.Diagnostics.EventLog.WriteEntry(_eventSource, outputString, System.Diagnostics.EventLogEntryType.Warning);
                }
                catch
                {
                }

                // get runtime data - 
                IDiagRuntimeData diagRunTimeData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
                // Trace is used only when no IDiagRuntimeData service has been registered.
                if (diagRunTimeData != null)
                {
                    diagRunTimeData.AddCodeMarker(DiagRuntimeCategory.Events, codeSegment, msg);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(msg, codeSegment);
                }
            }
        }

		/// <summary>
		/// Records an error and a trace statement. 
		/// </summary>
		/// <param name="codeSegment">The place the error occurred</param>
		/// <param name="msg">User message</param>
		/// <param name="postInstError">Where to record the error DebugLog or DumpFile.</param>
        public void PostDebugError(string codeSegment, string msg, Xsa.InstConfiguration.RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // This is an exception report with no exception, so only "codeSegment: msg" is built.
            PostDebugException(codeSegment, msg, null, false, postInstError);
        }

        public void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, Xsa.InstConfiguration.RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // For example, "Load: bad file", followed by the exception type, message and stack
            // trace on later lines when ex is present.
            sb.Append(codeSegment + ": " + msg);
            if (ex != null)
            {
                sb.AppendLine();
                sb.Append(ex.GetType().Name + ": " + ex.Message);
                sb.AppendLine();
                sb.Append(ex.StackTrace);
            }

            if (postInstError != Xsa.InstConfiguration.RegAndConfigHelper.PostInstErrorEnum.PostToNone)
            {
                // try to write event log
                try
                {
                    System.Diagnostics.EventLog.WriteEntry(_eventSource, sb.ToString(), System.Diagnostics.EventLogEntryType.Error);
                }
                catch
                {
                }

                // get runtime data - 
                IDiagRuntimeData diagRunTimeData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
                if (diagRunTimeData != null)
                {
                    // Only msg is recorded here. The exception text and stack trace go to the
                    // event log alone.
                    diagRunTimeData.AddCodeMarker(DiagRuntimeCategory.Events, codeSegment, msg);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(msg, codeSegment);
                }
            }
        }

		/// <summary>
		/// Records an informational message.
		/// </summary>
		/// <param name="codeSegment"> a tag or label about where the message occurred (usually the source of the call).</param>
		/// <param name="msg">Message to record.</param>
        public void ReportDebugStatus(string codeSegment, string msg)
        {
            // get runtime data - 
            IDiagRuntimeData diagRunTimeData = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
            // Unlike the post methods, status messages have no PostToNone gate and are always
            // recorded.
            if (diagRunTimeData != null)
            {
                diagRunTimeData.AddCodeMarker(DiagRuntimeCategory.Events, codeSegment, msg);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(msg, codeSegment);
            }
        }

        #endregion
    }

}
