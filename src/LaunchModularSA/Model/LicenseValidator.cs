/*
 * Keeps a process-wide cache of locally usable licenses, read from the license provider and
 * grouped by feature name, and answers feature and version queries from it. Each public query
 * takes _stateLock. When the refresh flag is set, the query rebuilds the cache through
 * RefreshLicenses, which connects to the provider on first use and filters each license with
 * LicenseIsValid. Provider change events only set that flag and schedule a debounced
 * LicensesChanged notification, so observers learn of a change and the next query does the reload.
 * DeleteFeature removes license files for a feature and forces a reload. Dispose disconnects,
 * after which every query reports nothing licensed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Agilent.SA.LicenseHandler;
using Keysight.Ccl.Licensing.Api.Full;
using LaunchUtilities;

namespace LaunchModularSA.Model
{
    /// <summary>
    /// Declares a strong-name identity demand on callers of this class, using the public key given
    /// here as an opaque value.
    /// </summary>
    [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey = "002400000480000094000000060200000024000052534131000400000100010009CC3AB8C381230F123E1F483D3AC8483AB6755F7DA0B0567F88450FF10CB8BC9F77A7755C624CE3A0D7298CE6ABE2B63E0F2A05B6FBEAA719850978599F0C3D9854E51DDD8D91C954DB1EAE2C3A172F8598E4F7C91AC36B55619A0DABDD3C2615E93E98306634960D5FE11D09E0C7658A82F6C7423988896C6990B4E1CBDAA8")]
    sealed class LicenseValidator : IExternalLicenseValidator, IDisposable, LaunchUtilities.IDebugNamed
    {
        /// <summary>
        /// Event notifying the observers that the license set is changed.
        /// </summary>
        public Agilent.SA.LicenseHandler.LicensesChangedDelegate LicensesChanged;
        /// <summary>
        /// The shared instance is created at type initialization and exposed through Instance.
        /// </summary>
        static LicenseValidator _instance = new LicenseValidator();
        /// <summary>
        /// Guards the cache and the refresh flag. Every public query holds it while refreshing and
        /// reading, so RefreshLicenses runs under this lock on those paths.
        /// </summary>
        object _stateLock = new object();
        /// <summary>
        /// Set only after the provider's Init succeeds. While it is false, each refresh attempt
        /// tries to connect again.
        /// </summary>
        bool _alpInitialized = false;
        /// <summary>
        /// Cache keyed by feature name in sorted key order, so LicensedFeatures returns sorted
        /// names. Each value holds all valid licenses found for that feature.
        /// </summary>
        SortedDictionary<string, LicensedFeature> _installedLicenses = new SortedDictionary<string, LicensedFeature>();
        /// <summary>
        /// Starts true so the first query loads licenses. Provider events, DeleteFeature and
        /// Dispose set it again, and it is cleared only once a listing has been obtained.
        /// </summary>
        bool _needRefreshInstalledLicenses = true;
        /// <summary>
        /// Counts notifications requested in the current two-second window. FireLicensesChanged
        /// uses it to merge a burst of requests into one callback.
        /// </summary>
        int _fireChangedCount = 0;
        /// <summary>
        /// Once Dispose sets this, refresh and notification scheduling both return at once.
        /// </summary>
        bool _disposed = false;

        internal static LicenseValidator Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Wraps one provider license and orders entries by feature, then version, then expiration.
        /// A SortedSet of these therefore keeps one entry per distinct triple, and the string parts
        /// use the culture-sensitive string.CompareTo.
        /// </summary>
        class LicenseEntry : System.IComparable<LicenseEntry>
        {
            Keysight.Ccl.Licensing.Api.Full.AgilentLicense _externalLicense;
            internal LicenseEntry(Keysight.Ccl.Licensing.Api.Full.AgilentLicense license)
            {
                _externalLicense = license;
            }
            internal Keysight.Ccl.Licensing.Api.Full.AgilentLicense License
            {
                get { return _externalLicense; }
            }
            internal string Feature
            {
                get { return _externalLicense.Feature; }
            }
            internal string Version
            {
                get { return _externalLicense.Version; }
            }
            internal DateTime ExpirationDateAsDateTime
            {
                get { return _externalLicense.ExpirationDateAsDateTime; }
            }
            public int CompareTo(LicenseEntry other)
            {
                int result = 0;
                result = this.Feature.CompareTo(other.Feature);
                if (result != 0) return result;
                result = this.Version.CompareTo(other.Version);
                if (result != 0) return result;
                result = this.ExpirationDateAsDateTime.CompareTo(other.ExpirationDateAsDateTime);
                return result;
            }
            public override string ToString()
            {
                // An expiration of DateTime.MaxValue prints as just "FEAT:1.0". Any earlier date
                // is appended as "FEAT:1.0 expires <short date>".
                if (ExpirationDateAsDateTime < DateTime.MaxValue)
                    return string.Format("{0}:{1} expires {2}",
                        Feature, Version, ExpirationDateAsDateTime.ToShortDateString());
                return string.Format("{0}:{1}",
                    Feature, Version);
            }
        }

        /// <summary>
        /// Collects the licenses of one feature name. It is built from its first entry and nothing
        /// removes entries, so Count is never zero.
        /// </summary>
        class LicensedFeature : System.IComparable<LicensedFeature>, IDebugNamed
        {
            string _feature;
            object _stateLock = new object();
            SortedSet<LicenseEntry> _licenses = new SortedSet<LicenseEntry>();
            internal LicensedFeature(LicenseEntry license)
            {
                _feature = license.Feature;
                _licenses.Add(license);
            }
            internal string Feature
            {
                get { return _feature; }
            }
            internal int Count
            {
                get { return _licenses.Count; }
            }
            /// <summary>
            /// Returns false for an entry of another feature or one equal to an existing entry
            /// under LicenseEntry.CompareTo. True means the set grew by one.
            /// </summary>
            internal bool Add(LicenseEntry license)
            {
                lock (_stateLock)
                {
                    if (license.Feature != _feature)
                        return false;
                    if (_licenses.Contains(license))
                        return false;
                    _licenses.Add(license);
                    return true;
                }
            }
            internal bool IsLicensed(LicenseEntry license)
            {
                return _licenses.Contains(license);
            }
            /// <summary>
            /// A null or empty version matches any license of the feature. Otherwise the version
            /// must equal some entry's Version by ordinal string equality, so "1.0" does not match
            /// "1.00".
            /// </summary>
            internal bool IsLicensed(string version)
            {
                lock (_stateLock)
                {
                    if (string.IsNullOrEmpty(version))
                        return IsLicensed();
                    foreach (var license in _licenses)
                    {
                        if (license.Version == version)
                            return true;
                    }
                    return false;
                }
            }
            internal bool IsLicensed()
            {
                return _licenses.Count > 0;
            }
            /// <summary>
            /// Deletes files only for features whose name contains "_MU_"; any other feature
            /// returns without touching disk. Paths are built under the lock and the files are
            /// deleted after it is released. Each path is "&lt;lower-case feature&gt;
            /// &lt;version&gt;.lic" in the provider's license folder, e.g. feature "A_MU_B" with
            /// version "2.0" gives "a_mu_b 2.0.lic".
            /// </summary>
            internal void Delete()
            {
                if (!_feature.Contains("_MU_"))
                    return;
                // Entries that differ only by expiration share a file name, and this set keeps
                // each path once.
                SortedSet<string> fileNames = new SortedSet<string>();
                lock (_stateLock)
                {
                    foreach (var license in _licenses)
                    {
                        string filename = _feature;
                        // A failure while building one path is logged and that entry is skipped.
                        // The remaining entries are still collected.
                        try
                        {
                            filename = Path.Combine(
                                AgilentLicenseProvider.LicensePath,
                                string.Format("{0} {1}.lic", license.Feature.ToLowerInvariant(), license.Version));
                            if (!fileNames.Contains(filename))
                                fileNames.Add(filename);
                        }
                        catch (Exception ex)
                        {
                            DiagStatsUtils.DebugReportException(this, "Failed to create license file name", ex);
                        }
                    }
                }
                foreach (var filename in fileNames)
                {
                    try
                    {
                        // A missing file is skipped. A delete failure is logged, and the loop goes
                        // on to the remaining files.
                        if (File.Exists(filename))
                            File.Delete(filename);
                    }
                    catch (Exception ex)
                    {
                        DiagStatsUtils.DebugReportException(this, 
                            string.Format("Failed to delete license file '{0}'",filename), 
                            ex);
                    }
                }
            }
            #region System.IComparable<LicensedFeature> Members
            public int CompareTo(LicensedFeature other)
            {
                return this._feature.CompareTo(other._feature);
            }
            #endregion
            public override string ToString()
            {
                return string.Format("{0} Count={1}",_feature,Count);
            }
            #region IDebugNamed Members
            public string DebugName
            {
                get { return string.Format("{0}[{1}]", GetType().Name, _feature); }
            }
            #endregion
        }

        /// <summary>
        /// Rebuilds the cache from the provider and takes no lock itself, so callers must hold
        /// _stateLock. It returns unchanged when disposed, when no refresh is pending, or when
        /// connecting fails; in the last case the flag stays set and the next query retries.
        /// </summary>
        private void RefreshLicenses()
        {
            if (_disposed)
                return;
            if (!_needRefreshInstalledLicenses)
                return;
            if (!_alpInitialized)
                AlpInitialize();
            if (!_alpInitialized)
                return;

            IEnumerable<AgilentLicense> licenses = null;
            try
            {
                // Lists every installed feature definition the provider reports. Each one is
                // filtered by LicenseIsValid below.
                licenses = Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.InstalledFeatureDefinitions();
            }
            catch (Exception ex)
            {
                DiagStatsUtils.DebugReportException(this, "Getting licenses from Agilent License Service", ex);
                // After a failed listing the method returns here with the previous cache and the
                // refresh flag left as they were, so the next query tries again.
                if (null != _installedLicenses)
                    return;
            }
            // Cleared before the rebuild. A provider event arriving meanwhile blocks on _stateLock
            // until the caller releases it, then sets the flag again.
            _needRefreshInstalledLicenses = false;
            // The cache is emptied even if the provider returned null. In that case every feature
            // reads as unlicensed until the next refresh.
            _installedLicenses.Clear();
            if (null != licenses)
            {
                foreach (AgilentLicense alpLicense in licenses)
                {
                    if (LicenseIsValid(alpLicense))
                    {
                        LicenseEntry newLicense = new LicenseEntry(alpLicense);
                        // Licenses sharing a feature name go under one key. For example, two valid
                        // versions of one feature give a single LicensedFeature with Count 2.
                        if (_installedLicenses.ContainsKey(alpLicense.Feature))
                        {
                            _installedLicenses[alpLicense.Feature].Add(newLicense);
                        }
                        else
                        {
                            _installedLicenses.Add(alpLicense.Feature, new LicensedFeature(newLicense));
                        }
                    }
                }
            }
            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this,
                string.Format("Refreshed licenses from ALS, count={0}",
                    _installedLicenses.Count), null);

            // A completed rebuild also schedules a notification, so observers hear about the new
            // set roughly two seconds later.
            FireLicensesChanged();
        }

        /// <summary>
        /// Debounces notifications. Only the call that raises the counter from 0 to 1 starts a
        /// background task, which sleeps 2000 ms, reads and resets the count, and invokes
        /// LicensesChanged once. For example, three calls inside the window give one callback
        /// logged as consolidating 3 events. A call after the reset opens a new window.
        /// </summary>
        private void FireLicensesChanged()
        {
            if (_disposed)
                return;
            int x = System.Threading.Interlocked.Increment(ref _fireChangedCount);
            if (x == 1)
            {
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(2000);
                        int y = System.Threading.Interlocked.Exchange(ref _fireChangedCount, 0);
                        if (y > 1)
                        {
                            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this,
                                string.Format("Firing LicenseChanged event, consolidating {0} events", y),
                                null);
                        }
                        else
                        {
                            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this,
                                "Firing LicenseChanged event after a single event",
                                null);
                        }
                        // The delegate field is null when no observer is attached. A zero count
                        // never produces a callback.
                        if (y > 0 && null != LicensesChanged)
                            LicensesChanged();
                    });
            }
        }

        /// <summary>
        /// Accepts a license only when all of these hold: the provider validates its feature and
        /// version, it expires strictly after the local clock, it is not served remotely, and it is
        /// usable locally. Every other case, counted or not, is rejected.
        /// </summary>
        private bool LicenseIsValid(AgilentLicense alpLicense)
        {
            if (!Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.TryValidate(alpLicense.Feature, alpLicense.Version))
                return false;
            if (alpLicense.ExpirationDateAsDateTime <= DateTime.Now)
                return false;
            if (alpLicense.IsServedRemotely)
                return false;
            if (alpLicense.IsUsableLocally)
                return true;
            if (alpLicense.IsCountedLicense)
                return false;
            return false;
        }

        private void AlpInitialize()
        {
            if (_alpInitialized) return;
            try
            {
                // Only an ArgumentException from Init is caught and logged, which leaves the flag
                // false. Any other exception propagates out of the query that triggered the
                // connection.
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.Init();
                _alpInitialized = true;
            }
            catch (System.ArgumentException ex)
            {
                DiagStatsUtils.DebugReportException(this, "Failed to connect to Agilent License Service", ex);
                _alpInitialized = false;
            }
            if (!_alpInitialized) return;

            try
            {
                // Install, removal and expiry events share one handler, and time rollback has its
                // own. If subscribing fails it is logged but the connection still counts as made;
                // the cache is then marked stale only by DeleteFeature.
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.LicenseRemovedEvent += OnAlpEvent;
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.LicenseInstalledEvent += OnAlpEvent;
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.LicenseExpiredEvent += OnAlpEvent;
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.TimeRollbackEvent += OnAlpTimeRollbackEvent;
            }
            catch (Exception ex)
            {
                DiagStatsUtils.DebugReportException(this, 
                    "Failed to subscribe to AgilentLicenseProvider events", 
                    ex);
            }

            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Connected to Agilent License Service", null);
        }

        /// <summary>
        /// Marks the cache stale under _stateLock and schedules a notification. The license
        /// argument is used only for logging, and the reload itself waits for the next query.
        /// </summary>
        private void OnAlpEvent(AgilentLicense license)
        {
            lock (_stateLock)
            {
                _needRefreshInstalledLicenses = true;
            }
            // all this event means is that something has changed in the 
            // set of licenses, locally (the license folder) or remotely (ALS)
            // we do not know *which* license changed!  We want to follow 
            // the ALS protocol and go ask again for a list of what is currently
            // available...
            string s = (null != license && !string.IsNullOrEmpty(license.Feature)) ? license.Feature : "<null>";
            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, 
                string.Format("Received ALS event on license '{0}'", s), null);
            FireLicensesChanged();
        }

        /// <summary>
        /// Handled like the other provider events: the cache is flagged stale, the event is logged,
        /// and a notification is scheduled.
        /// </summary>
        private void OnAlpTimeRollbackEvent()
        {
            lock (_stateLock)
            {
                _needRefreshInstalledLicenses = true;
            }
            // all this event means is that something has changed in the 
            // set of licenses, locally (the license folder) or remotely (ALS)
            // Chances are, ALS is saying that some licenses are no longer
            // valid.  (Perhaps they have expired?)
            // We do not know *which* license changed!  We want to follow 
            // the ALS protocol and go ask again for a list of what is currently
            // available...
            DiagStatsUtils.DebugReportStatus(TraceLevel.Verbose, this, "Received Time Rollback event from ALS", null);
            FireLicensesChanged();
        }

        /// <summary>
        /// Does nothing if never connected. Otherwise it unsubscribes the handlers and shuts the
        /// provider down, logging and swallowing failures of either step, then clears the connected
        /// flag.
        /// </summary>
        private void AlpFinish()
        {
            if (!_alpInitialized) return;

            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, "Disconnecting from Agilent License Service", null);
            try
            {
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.LicenseRemovedEvent -= OnAlpEvent;
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.LicenseInstalledEvent -= OnAlpEvent;
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.LicenseExpiredEvent -= OnAlpEvent;
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.TimeRollbackEvent -= OnAlpTimeRollbackEvent;
            }
            catch (Exception ex)
            {
                DiagStatsUtils.DebugReportException(this, 
                    "Failed to unsubscribe from AgilentLicenseProvider events",
                    ex);
            }

            try
            {
                Keysight.Ccl.Licensing.Api.Full.AgilentLicenseProvider.Finish();
            }
            catch (Exception ex)
            {
                DiagStatsUtils.DebugReportException(this,
                    "Caught exception in AgilentLicenseProvider.Finish()",
                    ex);
            }
            _alpInitialized = false;
        }

        #region ExternalLicenseValidator Members
        /// <summary>
        /// Refreshes if needed, then looks the feature up by exact key; an unknown feature gives
        /// false. Versions are matched as in LicensedFeature.IsLicensed(string), and a null feature
        /// makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public bool IsFeatureLicensed(string feature, string version)
        {
            lock (_stateLock)
            {
                if (_needRefreshInstalledLicenses)
                {
                    RefreshLicenses();
                }
                if (_installedLicenses.ContainsKey(feature))
                {
                    return _installedLicenses[feature].IsLicensed(version);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns a new array of cached feature names in sorted key order. Later cache changes do
        /// not alter an array already returned.
        /// </summary>
        public string[] LicensedFeatures
        {
            get 
            {
                lock (_stateLock)
                {
                    if (_needRefreshInstalledLicenses)
                    {
                        RefreshLicenses();
                    }
                    return _installedLicenses.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// Behaves like the two-argument overload with no version: true when the cached feature has
        /// any valid license.
        /// </summary>
        public bool IsFeatureLicensed(string feature)
        {
            lock (_stateLock)
            {
                if (_needRefreshInstalledLicenses)
                {
                    RefreshLicenses();
                }
                if (_installedLicenses.ContainsKey(feature))
                {
                    return _installedLicenses[feature].IsLicensed();
                }
                return false;
            }
        }

        /// <summary>
        /// Marks the cache stale first, so the next query reloads even when the feature is not
        /// cached. File removal runs while _stateLock is held.
        /// </summary>
        public void DeleteFeature(string feature)
        {
            lock (_stateLock)
            {
                _needRefreshInstalledLicenses = true;
                if (_installedLicenses.ContainsKey(feature))
                {
                    _installedLicenses[feature].Delete();
                }
            }
        }

        #endregion
        /// <summary>
        /// Dispose all resources
        /// </summary>
        public void Dispose()
        {
            // Clears the cache and disconnects under the lock. With _disposed set, later refreshes
            // return at once, so queries report nothing licensed and no new notification is
            // scheduled. A task already sleeping in FireLicensesChanged can still invoke
            // LicensesChanged.
            lock (_stateLock)
            {
                _disposed = true;
                _needRefreshInstalledLicenses = true;
                _installedLicenses.Clear();
                AlpFinish();
            }
        }
        #region IDebugNamed Members
        public string DebugName
        {
            get { return GetType().Name; }
        }
        #endregion
        public override string ToString()
        {
            return string.Format("{0}: count={1}, refresh required={2}",
                GetType().Name, _installedLicenses.Count,
                _needRefreshInstalledLicenses ? "Y" : "N");
        }
    }
}
