/*
 * About dialog: program title and the versions of this program and of the FTP server, which the
 * caller has read before (MainViewModel.ReadSystemInfo).
 */
namespace Dorrivan.FtpGUI
{
    using System.Windows;

    /// <summary>
    /// Interaktionslogik für DlgAbout.xaml
    /// </summary>
    public partial class DlgAbout : Window
    {
        public DlgAbout()
        {
            InitializeComponent();
            DataContext = App.MainVm;
        }
    }
}
