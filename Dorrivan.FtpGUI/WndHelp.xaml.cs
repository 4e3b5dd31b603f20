/*
 * Help window: shows the user manual of the current language (MainViewModel.BenutzerAnleitungUri,
 * a PDF resource of the program). The resource is copied to the temp folder, because the browser
 * control cannot open pack URIs. Closing only hides the window, so it is reused.
 */
namespace Dorrivan.FtpGUI
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Resources;

    /// <summary>
    /// Interaktionslogik für WndHelp.xaml
    /// </summary>
    public partial class WndHelp : Window
    {
        private Uri _shownUri;

        public WndHelp()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns 0 when shown or already shown, 1 without a manual, -1 on an error (logged).
        /// </summary>
        private int ShowManual()
        {
            try
            {
                Uri uri = App.MainVm != null ? App.MainVm.BenutzerAnleitungUri : null;
                if (uri == null)
                    return 1;
                if (uri == _shownUri)
                    return 0;

                StreamResourceInfo sri = Application.GetResourceStream(uri);
                string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(uri.LocalPath));
                using (Stream s = sri.Stream)
                using (FileStream fs = File.Create(path))
                    s.CopyTo(fs);

                wbHelp.Navigate(new Uri(path));
                _shownUri = uri;
                return 0;
            }
            catch (Exception ex)
            {
                App.LoggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                ShowManual();
        }
    }
}
