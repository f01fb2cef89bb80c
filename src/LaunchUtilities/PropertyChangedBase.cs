using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Windows.Threading;
using Agilent.SA.InstInterfaces;

namespace LaunchUtilities {
    /// <summary>
    /// Implements <see cref="INotifyPropertyChanged"/> to simplify models.
    /// </summary>
    public abstract class PropertyChangedBase : DebugOutputCapable, INotifyPropertyChanged {
        /// <summary>
        /// ViewModels may set the ViewDispatcher so events can be handled on the main thread.
        /// </summary>
        private static DispatcherObject m_dispatcher;

        /// <summary>
        /// Change notification event - part of <see cref="INotifyPropertyChanged"/> 
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Main dispatcher object for ViewModel - allows for all package-type events to be handled on the World thread.
        /// </summary>
        public static DispatcherObject ViewDispatcher {
            get {
                return m_dispatcher;
            }
            set {
                m_dispatcher = value;
            }
        }
        /// <summary>
        /// Notify against a given <paramref name="value"/> - string of the property name is found at runtime via the 
        /// <paramref name="propertyAccessor"/> passed in.
        /// </summary>
        /// <remarks>
        /// Don't forget to set the <see cref="ViewDispatcher"/> on the ViewModel Start!
        /// </remarks>
        /// <typeparam name="T">Any type.</typeparam>
        /// <param name="propertyAccessor">Indirect access to the object member name.</param>
        /// <param name="value">The property's object value.</param>
        /// <param name="debugLevel">Display levels for property propagation.</param>
        protected internal void NotifyPropertyChanged<T>(
            Expression<Func<T>> propertyAccessor, T value, TraceLevel debugLevel = TraceLevel.Verbose) {
            // This stays empty if the accessor is not a plain member access. An empty name in
            // PropertyChangedEventArgs is the WPF convention for "all properties changed".
            string propertyName = String.Empty;

            try {   // should never fail (PropertyChanged() will also throw an exception if null).
                // Throws InvalidCastException for bodies like () => a + b. The catch below
                // swallows it, so the event still fires with an empty name.
                MemberExpression memberSelectorExpression = (MemberExpression)propertyAccessor.Body;

                // note memberSelectorExpression.Expression is entire object when access via some object handle
                // (not the case for its own member, as here)
                propertyName = memberSelectorExpression.Member.Name;

                DiagStatsUtils.DebugReportStatus(debugLevel,
                    this, String.Format("PropertyChanged: {0}={1}", propertyName, value));
            }
            catch (Exception) {
                // eat it
            }

            // Without a dispatcher no event is raised at all, even on the thread that owns the
            // view.
            if (m_dispatcher == null) {
                return;
            }

            if (PropertyChanged == null) {
                return;
            }

            try {   // avoid exceptions in event sending...
                if (InvokeRequired) {
                    // BeginInvoke is asynchronous, so handlers run later on the dispatcher thread
                    // and may see a newer value than the one logged.
                    m_dispatcher.Dispatcher.BeginInvoke(new FireChangedDelegate(FireChanged), propertyName);
                }
                else {
                    FireChanged(propertyName);
                }
            }
            catch (Exception) {
                // eat and continue
            }
        }

        /// <summary>Delegate to guarantee thread integrity for Gui event propagation.</summary>
        /// <param name="name">Name of the property that has changed.</param>
        private delegate void FireChangedDelegate(string name);

        /// <summary>
        /// Safe guard for proper <see cref="PropertyChanged"/> event propagation means we must be sure enough to
        /// ensure the dispatcher thread always gets the event.
        /// </summary>
        /// <param name="name">Name of the property that has changed.</param>
        protected void FireChanged(string name) {
            // The check is repeated because a queued call can run after every handler has
            // unsubscribed.
            if (PropertyChanged == null) {
                return;
            }

            // invoke only if not null
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Determines if the calling thread is the main view - if may not be.
        /// </summary>
        protected bool InvokeRequired {
            get {
                if (m_dispatcher == null) {
                    // Reports true when there is no dispatcher. NotifyPropertyChanged returns
                    // before reading this in that case.
                    return true;
                }

                return !m_dispatcher.Dispatcher.CheckAccess();
            }
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected void DoEvents() {
            try {
                // Pumping is only done on the dispatcher's own thread. Calls from any other thread
                // return without doing anything.
                if (m_dispatcher == null || m_dispatcher.Dispatcher.Thread.ManagedThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId) {
                    return;
                }
                DispatcherFrame frame = new DispatcherFrame();
                // Queued at Background priority, so the frame exits only after pending
                // higher-priority work such as input and rendering has run.
                Dispatcher.CurrentDispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new DispatcherOperationCallback(ExitFrame),
                    frame);

                // Blocks in a nested message loop until ExitFrame sets Continue to false.
                Dispatcher.PushFrame(frame);
            }
            catch (Exception ex) {
                DiagStatsUtils.DebugReportStatus(TraceLevel.Warning, this, String.Format("{0} in DoEvents(): {1}", ex.GetType().Name, ex.Message));
            }
        }

        /// <summary>
        /// Returns null to satisfy the DispatcherOperationCallback signature.
        /// </summary>
        protected object ExitFrame(object frame) {
            ((DispatcherFrame) frame).Continue = false;

            return null;
        }
    }
}
