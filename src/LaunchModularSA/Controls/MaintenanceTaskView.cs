/*
 * Ties a maintenance-task window to a view model chosen by type and forwards work to it. Create<T>
 * builds the window and a T, and stores T as both the field and the DataContext. It then passes
 * the window back through SetInformationBox, so each holds the other. Closing is cancelled while
 * the view model reports a task in progress, and disposing the window disposes the view model.
 */
using System;
using System.ComponentModel;
using System.Windows.Interop;
using LaunchModularSA.ViewModel;

namespace LaunchModularSA.Controls
{
    public class MaintenanceTaskView<V> : MaintenanceTaskWindow
        where V : class
    {
        MaintenanceTaskViewModel<V> _maintenanceTaskViewModel;

        private void SetViewModel(MaintenanceTaskViewModel<V> viewModel)
        {
            _maintenanceTaskViewModel = viewModel;
            this.DataContext = viewModel;
        }
        internal static MaintenanceTaskView<V> Create<T>()
           where T : MaintenanceTaskViewModel<V>, new()
        {
            MaintenanceTaskView<V> view = new MaintenanceTaskView<V>();
            MaintenanceTaskViewModel<V> viewModel = new T();
            view.SetViewModel(viewModel);
            viewModel.SetInformationBox(view);
            return view;
        }
        internal void PerformMaintenance(V moduleList, Action<bool> OnComplete = null)
        {
            // Only views made by Create have a view model; on a view built with new this field is
            // null and the call throws.
            _maintenanceTaskViewModel.PerformMaintenanceTask(moduleList, OnComplete);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _maintenanceTaskViewModel.Dispose();
            }
        }

        #region Window Methods
        // Handle window close here, this is necessary to avoid closing the window while maintenance task is in progress.
        protected override void CheckForInTaskInProcess(CancelEventArgs e)
        {
            if (_maintenanceTaskViewModel.MaintenanceInProcess)
            {
                e.Cancel = true;
            }
        }

        #endregion

    }
}
