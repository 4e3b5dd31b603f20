/*
 * Code-behind of the main window: it binds to the shared view model from App, shows message boxes,
 * the help window and the wait display for IShowInformations, and handles the window's UI events.
 * There are two ways to close. ShutDownApplication sets ForceClose before calling
 * Application.Current.Shutdown, so Window_Closing skips its question. Any other close asks the
 * user, who can cancel it. Accepting the WCF dialog leads to that forced shutdown, and
 * Window_Loaded selects the server tab and reads the server data.
 */
namespace Dorrivan.FtpGUI
{
    using System;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.ServiceModel;

    using Dorrivan.Services.CommonInterfaces;
    using Dorrivan.SharedGUI;
    using Dorrivan.Tools.Files;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window , IShowInformations
    {
        /// <summary>
        /// Logger taken from App when the window is created; it is used only to record errors while
        /// closing.
        /// </summary>
        ILoggingServiceCommon _loggingService = App.LoggingService ;

        MainViewModel _vmMain;
        /// <summary>
        /// Created on the first ShowHelp call and reused afterwards; setting Owner keeps it above
        /// the main window.
        /// </summary>
        WndHelp _wndHelp;
        public MainWindow()
        {
            InitializeComponent();
            _vmMain = App.MainVm;
            DataContext = _vmMain;
        }

        #region IShowInformations
        public void ShowHelp(Uri uri)
        {
            try
            {
                // Any exception while creating or showing the help window is caught and ignored,
                // so callers get no failure signal.
                if (_wndHelp is null)
                {
                    _wndHelp = new WndHelp();
                    _wndHelp.Owner = this;
                }
                _wndHelp.Show();
            }
            catch (Exception)
            {
            }
        }

        public MessageBoxResult ShowMsgBox(string messageText)
        {
            return MessageBox.Show(messageText);
        }

        public MessageBoxResult ShowMsgBox(string messageText, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult? defResult)
        {
            // With no default result, the overload without one is used, so MessageBox chooses its
            // own default button.
            if (defResult.HasValue)
            {
                return MessageBox.Show(messageText, caption, button, image, defResult.Value);
            }
            else
            {
                return MessageBox.Show(messageText, caption, button, image);
            }
        }

        public void ShowWaitWin(string msg)
        {
            try
            {
                // A null message ends the wait display, while any other string, even an empty one,
                // starts it with that text.
                if (msg is null)
                {
                    PWait.EndDisplay();
                }
                else
                {
                    PWait.BeginDisplay(this, msg);
                }
            }
            catch
            {
            }
        }
        #endregion IShowInformations

        /// <summary>
        /// Shutdown application
        /// </summary>
        /// <param name="additionalMsgText"></param>
        /// <returns> 0 ok
        ///          -1 failed   
        ///</returns>
        public int ShutDownApplication(string additionalMsgText)
        {
            // A call from another thread is run again, synchronously, on the GUI thread through
            // the Dispatcher; this caller then gets what the inner call returned.
            if(!Dispatcher.CheckAccess()) // In anderem Threaad als im Gui-Thread aufgerufen -> im GUI-Thread agieren
            {
                return (int)Dispatcher.Invoke(DispatcherPriority .Normal  , new Func<string, int>(ShutDownApplication), additionalMsgText );
            }

            try
            {
              
                // For example, "Connection changed" becomes "Connection changed\n\n" followed by
                // the localized closing text; null or empty gives only the localized text.
                string txt = (string.IsNullOrEmpty(additionalMsgText) ?"" : additionalMsgText +"\n\n") +App.MLProv.GetValue("Allgemein", "PrgWirdBeendet") ;
                MessageBox.Show(txt, App.MLProv.GetValue("Allgemein", "Titel"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
          
                // Must be set before Shutdown, because Shutdown closes the window and raises
                // Window_Closing, which asks the user only while ForceClose is false.
                _vmMain.ForceClose = true ; //  Keien weitere Anfrage beim OnClosing-Event mehr
                Application.Current.Shutdown(0) ;

                return 0;
            }
            catch (Exception)
            {
                // Returned when the message box or the shutdown throws.
                return -1;
            }
        }

        private void CheckGraphProtokoll_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDlg = new Microsoft.Win32.OpenFileDialog();
            fileDlg.Multiselect = true;

            if (fileDlg.ShowDialog() == true)
            {
                // Collects results over all selected files: each failing file gets its own error
                // box, and the success box appears only if every check returned 0.
                bool hasErrors = false;
                foreach (string fn in fileDlg.FileNames)
                {
                    string strErr = string.Empty;
                    // A nonzero return means the file has errors, with their description written
                    // into strErr.
                    int ret = DorrivanFiles.CheckGrpProtokollFile(fn, ref strErr);
                    if (ret != 0)
                    {
                        MessageBox.Show("Errors found (" + fn + "). '" + strErr + "'", "Check Graphic protocol", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    hasErrors = hasErrors || ret != 0;
                }
                if (!hasErrors)
                {
                    MessageBox.Show("No errors found", "Check Graphic protocol", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void Info_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click as handled stops it from travelling on to parent elements.
            e.Handled = true;
            try
            {
                PWait.BeginDisplay(this, "");
                string info1, info2;
                info1 = info2 = string.Empty;
                _vmMain.ReadSystemInfo(ref info1, ref info2);
                DlgAbout al = new DlgAbout();
                al.Owner = this;
                al.ShowDialog();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even when reading the info or the dialog throws, so the wait display begun
                // above is always ended, after the About dialog closes.
                PWait.EndDisplay();
            }
        }

        private void ItemWcfStatus_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            WndWcf wcf = new WndWcf();
            wcf.Owner = this;
            // True only when the WCF dialog is accepted; the changed connection needs a restart,
            // so the user is told and the application is then shut down with only the standard
            // closing text.
            if (wcf.ShowDialog() == true)
            {
                _ = System.Windows.MessageBox.Show(this, App.MLProv.GetValue("Settings", "NeustartErforderlich"),
                                                App.MLProv.GetValue("Allgemein", "Titel"));

                _ = ShutDownApplication(null);
            }
        }

  
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
               
                // Asks only for closes that were not forced; the question defaults to No, and
                // answering No cancels the close.
                if (_vmMain != null && !_vmMain.ForceClose)
                {  // Nachfrage ist dann nicht notwendigm, wenn Beenden attributiv erfolgt

                    if (MessageBox.Show(App.MLProv.GetValue("Fragen", "WirklichBeenden"), "FTP-Server Management Application", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                // Shows the closing notice for the remaining shutdown work; the returned value is
                // not needed.
                PWait.Begin(this, App.MLProv.GetValue("Allgemein", "ProgrammWirdBeendet"));
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failure here does not stop the window from closing.
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
            }

          }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _vmMain.MainFunctions = MainViewModel.EMainFunctions.Server;
            if (_vmMain != null )
            {  
                // Reads the FTP server data and builds the site view models once the window is
                // shown.
                _vmMain.SrvReadFtpServerDataAndCreateSiteVMs(false); // Daten auslesen
            }
        }
    }
}
