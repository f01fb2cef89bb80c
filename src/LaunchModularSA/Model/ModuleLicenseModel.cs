/*
 * Describes one installed module license by a feature name built as model, hyphen, option code.
 * The human-readable description comes from a description table shared by all instances and
 * created on first use. When the table has no entry, a warning is logged and the feature name
 * serves as the description. Instances sort by feature name.
 */
using System;
using System.Diagnostics;
using Agilent.SA.LicenseHandler;
using Agilent.SA.SystemInternal;
using LaunchUtilities;

namespace LaunchModularSA.Model
{
    public class ModuleLicenseModel : System.IComparable<ModuleLicenseModel>, IDebugNamed
    {
        /// <summary>
        /// Built by the first constructor call and reused by every later instance, including the
        /// ReportException callback bound to that first instance.
        /// </summary>
        private static LicenseDescriptions _licenseDescriptions;
        private string _feature;
        private string _description;

        public ModuleLicenseModel(string model, string hwOptionCode)
        {
            // For example, model "ABC" with option code "123" gives feature "ABC-123", which is
            // also the lookup key for the description.
            _feature = model + "-" + hwOptionCode;
            if (null == _licenseDescriptions)
            {
                _licenseDescriptions = new LicenseDescriptions(App.DebugSwitch, ReportException);
            }
            _description = _licenseDescriptions.GetDescription(_feature);
            if (string.IsNullOrEmpty(_description))
            {
                // it happens sometimes that product manufacturing adds codes so new instruments
                // may contain licenses that are not in the code names list...
                // PLEASE REMEMBER to add new codes to the file config\LicenseDescriptions.xml
                DiagStatsUtils.DebugReportStatus(TraceLevel.Warning, this,
                    "The following installed license has no description: "+_feature, null);
                _description = _feature;
            }
        }

        public string LicenseFeature
        {
            get { return _feature; }
        }

        public string LicenseDescription
        {
            get { return _description; }
        }

        /// <summary>
        /// Callback passed to the description table. Error entries are published to the message log
        /// as exceptions and the method returns. Warning and FailureAudit map to trace Warning,
        /// Information maps to Info, and any other entry type stays Verbose.
        /// </summary>
        private void ReportException(Exception ex, string msg, System.Diagnostics.EventLogEntryType severity)
        {
            if (severity == System.Diagnostics.EventLogEntryType.Error)
            {
                MessageLogger.Instance.PublishException("LicenseHandler", ex);
                return;
            }
            TraceLevel level = TraceLevel.Verbose;
            switch (severity)
            {
                case System.Diagnostics.EventLogEntryType.Error:
                    level = TraceLevel.Error;
                    break;
                case System.Diagnostics.EventLogEntryType.Warning:
                case System.Diagnostics.EventLogEntryType.FailureAudit:
                    level = TraceLevel.Warning;
                    break;
                case System.Diagnostics.EventLogEntryType.Information:
                    level = TraceLevel.Info;
                    break;
            }
            DiagStatsUtils.DebugReportStatus(level, this, msg, null);
        }

        #region IComparable<ModuleLicenseModel> Members

        /// <summary>
        /// Orders by the culture-sensitive comparison of the feature strings.
        /// </summary>
        public int CompareTo(ModuleLicenseModel other)
        {
            return _feature.CompareTo(other._feature);
        }

        #endregion

        public override string ToString()
        {
            return _feature;
        }

        public string DebugName
        {
            get { return string.Format("{0}[{1}]", GetType().Name, _feature); }
        }
    }
}
