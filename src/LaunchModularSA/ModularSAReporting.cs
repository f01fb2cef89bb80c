using System;
using System.Diagnostics;
using System.Text;

using Xsa.SystemConfig;

/*
 * This file contains all of M-SA licensing's debugging/tracing access.
 * 
 * This class is to be the first thing initialized.
 */
namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Static reporting hub for the licensing code. Its type initializer also registers key entries
    /// with ModularKeyStorage, so touching any member here makes those keys available.
    /// </summary>
    static class ModularSAReporting
    {
        #region Key Manglings

        /*
         * This module's reporting mechanisms constitute a dependency
         * for all module sub-systems, most importantly, key storage.
         * This mangling is used in lieu of displaying strings with
         * the clear text having hard coding locations, knowledge those locations
         * would be a direct give away to all the elements that need to be obscured.
         * 
         * Convention: Use a reproducible pseudo-random byte and int sequences. 
         */
        static private readonly int KeyMask = KeyMangler.GenericRandomSequence.Next();
        // Options encoding...
        static private readonly int[] OptionEncodingKeyHI = KeyMangler.MangleIntegers(MangledKeyConstants.Key6_HI, KeyMask);
        // Write ...
        static private readonly int[] AuthWriteKeyIF = KeyMangler.MangleIntegers(MangledKeyConstants.Key4_IF, KeyMask);
        static private readonly byte[] AuthWriteKeyBF = KeyMangler.MangleBytes(MangledKeyConstants.Key4_BF, KeyMask);
        static private readonly int[] AuthRewriteKeyIR = KeyMangler.MangleIntegers(MangledKeyConstants.Key5_IR, KeyMask);
        static private readonly byte[] AuthRewriteKeyBr = KeyMangler.MangleBytes(MangledKeyConstants.Key5_BR, KeyMask);

        #endregion

        /// <summary>
        /// Used whenever Setup has not supplied a switch, or was last given null.
        /// </summary>
        static private TraceSwitch _defaultDebugSwitch;
        static private TraceSwitch _debugSwitch = null;

        static private Action<string> _debugReportMessage = null;
        static private Action<string, Exception> _reportException = null;

        #region static 'constructor'
        /// <summary>
        /// Registers the header half of the "Options" key and the forward half of the "Write" key.
        /// ModularKeyStorage.TryGetKey only succeeds once a name has header, forward and reverse
        /// entries, and the other parts are added by ModularKeyStorage and ModularSASecurity.
        /// </summary>
        static ModularSAReporting()
        {
            // A default value of "2" is TraceLevel.Warning, so Info and Verbose messages are
            // filtered until a framework switch is supplied.
            _defaultDebugSwitch = new TraceSwitch(typeof(ModularSAReporting).Name,
                                                    "Control debug output verbosity for " + typeof(ModularSAReporting).Name,
                                                    "2");

            #region Establishing Key Mappings
            // Make sure Option Encoding Key got added before Storage is used.
            ModularKeyStorage.AddHeaderEntry(ModularKeyHeaderEntry.OptionEncoding, OptionEncodingKeyHI, KeyMask);
            // Names are plain strings mangled on lookup, so "Write" here must equal
            // ModularKeyStorage.AuthCodeWrite exactly or TryGetKey will not find this entry.
            ModularKeyStorage.AddForwardEntry(ModularKeyForwardEntry.AuthCodeWrite, AuthWriteKeyIF, AuthWriteKeyBF, KeyMask);
            #endregion
        }
        #endregion

        #region default Behaviors
        /// <summary>
        /// Fallback used when Setup supplied no message callback; the switch display name is the
        /// trace category.
        /// </summary>
        static private void DefaultDebugReportMessage(string msg)
        {
            Trace.WriteLine(msg, DebugSwitch.DisplayName);
        }
        /// <summary>
        /// Fallback output is the message, a blank line, "TypeName: Message", and then the stack
        /// trace only when the exception has one.
        /// </summary>
        static private void DefaultReportException(string msg, Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(msg);
            sb.AppendLine();
            sb.AppendFormat("{0}: {1}", ex.GetType().Name, ex.Message);
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                sb.AppendLine();
                sb.AppendLine("StackTrace:");
                sb.Append(ex.StackTrace);
            }
            Trace.WriteLine(sb.ToString(), DebugSwitch.DisplayName);
        }
        #endregion

        #region Module API for initialization
        /*
         * Need to wait until the framework connection is made, and the framework
         * has provided debug control, and we can reference the overall M-SA license.
         * 
         * To this end, a set of unverified entry-points to this module are needed/
         * 
         * In no case, can all passed parameters be null.
         */
        static internal void Setup(Action<string, Exception> reportException = null,
            TraceSwitch debugSwitch = null,
            Action<string> debugReportMessage = null)
        {
            // Every call replaces all three hooks, so any argument left out reverts to its default
            // behaviour, and a call with no arguments restores all defaults.
            _reportException = reportException;
            _debugSwitch = debugSwitch;
            _debugReportMessage = debugReportMessage;
        }
        #endregion

        #region helpers
        static internal TraceSwitch DebugSwitch
        {
            get
            {
                // A switch from Setup fully overrides the default; the two levels are never
                // combined.
                return ((_debugSwitch == null) ? _defaultDebugSwitch : _debugSwitch);
            }
        }
        /// <summary>
        /// The message always goes to the hook or the default writer; level filtering is done by
        /// callers such as ModularSAReportingUser.
        /// </summary>
        static internal void DebugReportMessage(string msg)
        {
            if (_debugReportMessage != null)
            {
                _debugReportMessage(msg);
            }
            else
            {
                DefaultDebugReportMessage(msg);
            }
        }
        /// <summary>
        /// Uses the Setup callback when present, otherwise writes through Trace.
        /// </summary>
        static internal void ReportException(string msg, Exception ex)
        {
            if (_reportException != null)
            {
                _reportException(msg, ex);
            }
            else
            {
                DefaultReportException(msg, ex);
            }
        }
        #endregion

        #region Name Corresponding to what is Defined External to this Module [i.e. in LicensingInterface.cs]
        /// <summary>
        /// Fallback validator that reports every feature as unlicensed and ignores delete requests.
        /// </summary>
        internal class DefaultLicenseValidator : IExternalLicenseValidator
        {
            public bool IsFeatureLicensed(string feature)
            {
                return false;
            }

            public void DeleteFeature(string feature)
            {
            }
        }
        #endregion
    }
}
