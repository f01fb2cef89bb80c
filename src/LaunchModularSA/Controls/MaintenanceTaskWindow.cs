/*
 * Base dialog for maintenance tasks, reachable through IMaintenanceTaskView and named for
 * debugging by its Title. Once loaded it strips the system-menu style bit through user32, which
 * removes the title-bar menu and close button. Closing and disposal each route to an overridable
 * hook that does nothing here, so a subclass can cancel the close or release its own resources.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LaunchModularSA.ViewModel;
using LaunchUtilities;

namespace LaunchModularSA.Controls
{
    /// <summary>
    /// Interaction logic for MaintenanceTaskWindow.xaml
    /// </summary>
    public partial class MaintenanceTaskWindow : Window, IMaintenanceTaskView, IDebugNamed, IDisposable
    {
        /// <summary>
        /// Index -16 selects the window style word for GetWindowLong and SetWindowLong, and 0x80000
        /// is its system-menu bit.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x80000;

        public MaintenanceTaskWindow()
        {
            InitializeComponent();
        }

        #region DLL Imports
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(
            IntPtr hWnd,
            int nIndex,
            int dwNewLong
        );
        #endregion
             
        #region IDebugNamed
        public string DebugName
        {
            get
            {
                return Title;
            }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing) { }
        #endregion

        #region Window Methods
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            CheckForInTaskInProcess(e);
        }
        protected virtual void CheckForInTaskInProcess(CancelEventArgs e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {            
           var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Reads the current style, clears only that bit and writes it back, keeping every
            // other flag; the handle only exists once the window has been created, which is why
            // this runs on load.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        void IMaintenanceTaskView.Close()
        {
            Close();
        }

        bool ?IMaintenanceTaskView.ShowDialog()
        {
            return ShowDialog();
        }
        #endregion
    }
}
