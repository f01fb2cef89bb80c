/*
 * Base for classes that report through ModularSAReporting: each message and exception text is
 * prefixed with the subclass's DebugName and " - ", then passed to the static handlers.
 */
using System.Diagnostics;

namespace Agilent.SA.LicenseHandler
{
    abstract class ModularSAReportingUser
    {
        virtual internal string DebugName
        {
            get { return GetType().Name; }
        }

        // report messages based on SwitchLevel
        protected void DebugReportMessage(string msg)
        {
            ModularSAReporting.DebugReportMessage(DebugName + " - " + msg);
        }

        protected void DebugReportMessage(TraceLevel level, string msg)
        {
            // Forwards only when the shared switch is at least as verbose as level, so an Info
            // message passes under Verbose but not under Warning.
            if (ModularSAReporting.DebugSwitch.Level >= level)
            {
                DebugReportMessage(msg);
            }
        }

        protected void ReportException(string msg, System.Exception ex)
        {
            ModularSAReporting.ReportException(DebugName + " - " + msg, ex);
        }
    }
}
