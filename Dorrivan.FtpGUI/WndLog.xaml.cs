/*
 * User log window: the current traces of the FTP server (over WCF) and of this program (its own
 * log file), read through the main view model's ILogContent each time the window is shown or
 * Refresh is clicked.
 */
namespace Dorrivan.FtpGUI
{
    using System;
    using System.Reflection;
    using System.Windows;
    using Dorrivan.SharedGUI;

    /// <summary>
    /// Interaktionslogik für WndLog.xaml
    /// </summary>
    public partial class WndLog : Window
    {
        private readonly ILogContent _logContent = App.MainVm;

        public WndLog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns 0, or -1 when reading failed (logged).
        /// </summary>
        private int RefreshTraces()
        {
            try
            {
                string[] traces = null;
                _logContent.ReadTraces(false, ref traces);
                lbTracesSrv.ItemsSource = traces;
                if (traces != null && traces.Length > 0)
                    lbTracesSrv.ScrollIntoView(traces[traces.Length - 1]);

                traces = null;
                _logContent.ReadTraces(true, ref traces);
                lbTracesGui.ItemsSource = traces;
                if (traces != null && traces.Length > 0)
                    lbTracesGui.ScrollIntoView(traces[traces.Length - 1]);
                return 0;
            }
            catch (Exception ex)
            {
                App.LoggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshTraces();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                RefreshTraces();
        }
    }
}
