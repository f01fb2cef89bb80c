namespace LaunchModularSA.Controls
{
    /// <summary>
    /// The view a maintenance task shows while it runs.
    /// </summary>
    public interface IMaintenanceTaskView
    {
        /// <summary>Closes the view.</summary>
        void Close();

        /// <summary>Shows the view modally until it is closed.</summary>
        bool? ShowDialog();
    }

    /// <summary>A call with a maintenance window, dispatched to the view's thread.</summary>
    public delegate void MaintenanceTaskViewDelegate(MaintenanceTaskWindow window);
}
