using System;
using System.Diagnostics;
using System.Threading.Tasks;
using LaunchModularSA.Controls;
using LaunchUtilities;

namespace LaunchModularSA.ViewModel
{
    /// <summary>
    /// Base of a maintenance task: shows its view as a dialog while the task runs off the UI thread,
    /// then closes the view and reports the completion.
    /// </summary>
    /// <typeparam name="V">The model the task works on.</typeparam>
    internal abstract class MaintenanceTaskViewModel<V> : PropertyChangedBase, IDisposable
        where V : class
    {
        private IMaintenanceTaskView _view;
        private string _statusText = string.Empty;
        private bool _maintenanceInProcess;
        private bool _disposed;

        #region task steps
        /// <summary>The name of the task, shown as the view's title.</summary>
        protected abstract string DefaultTaskName { get; }

        /// <summary>Hands the model to the task before it starts.</summary>
        protected abstract void SetModuleList(V moduleList);

        /// <summary>The work itself, run off the UI thread.</summary>
        protected abstract void DoMaintenanceTask();

        /// <summary>Runs after the work; returns true when the program needs a shutdown.</summary>
        protected abstract bool AfterMaintenanceTask();

        /// <summary>Releases the model.</summary>
        protected abstract void DisposeModel();
        #endregion

        #region view bindings
        public string Title
        {
            get { return DefaultTaskName; }
        }

        public string StatusText
        {
            get { return _statusText; }
        }

        public bool MaintenanceInProcess
        {
            get { return _maintenanceInProcess; }
        }
        #endregion

        internal void SetInformationBox(IMaintenanceTaskView view)
        {
            _view = view;
        }

        /// <summary>
        /// Runs the task while its view is shown; then calls onComplete with true unless a shutdown is needed.
        /// </summary>
        internal void PerformMaintenanceTask(V moduleList, Action<bool> onComplete)
        {
            // The model is handed over before the task thread starts, so DoMaintenanceTask never
            // runs without it.
            SetModuleList(moduleList);
            _maintenanceInProcess = true;
            // The work runs on a pool thread so that ShowDialog below can keep the view responsive
            // while the task runs.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    DoMaintenanceTask();
                }
                catch (Exception ex)
                {
                    // A failure in the work is reported and swallowed, so AfterMaintenanceTask,
                    // the close and onComplete still run.
                    DiagStatsUtils.DebugReportException(this, DefaultTaskName, ex);
                }
                bool shutdownNeeded = AfterMaintenanceTask();
                _maintenanceInProcess = false;
                // This runs on a pool thread, so the view is closed through the dispatcher;
                // closing it is what lets ShowDialog below return.
                ViewDispatcher.Dispatcher.BeginInvoke((EmptyDelegate)_view.Close);
                if (onComplete != null)
                {
                    // Passes true unless AfterMaintenanceTask asked for a shutdown. A null
                    // callback is allowed.
                    onComplete(!shutdownNeeded);
                }
            });
            // This blocks until the task closes the view, so DisposeModel below runs only after
            // the work and AfterMaintenanceTask.
            _view.ShowDialog();
            Dispose();
        }

        /// <summary>Shows a message in the view's status text.</summary>
        protected void PostStatusMessage(string message)
        {
            _statusText = message;
            NotifyPropertyChanged(() => StatusText, _statusText, TraceLevel.Info);
        }

        public void Dispose()
        {
            // Repeated calls return here, so DisposeModel runs at most once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            DisposeModel();
        }
    }
}
