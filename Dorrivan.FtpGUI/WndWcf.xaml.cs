/*
 * WCF dialog: shows the address and state of the connection to the FTP server and changes its
 * port in this program's .config and in the .config files of the server program and service
 * beside it (Common.ChangeCommunicationConfiguration, which undoes a half-done change). It closes
 * with true only after a successful change, which takes effect after a restart.
 */
namespace Dorrivan.FtpGUI
{
    using System;
    using System.Windows;

    /// <summary>
    /// Interaktionslogik für WndWcf.xaml
    /// </summary>
    public partial class WndWcf : Window
    {
        public WndWcf()
        {
            InitializeComponent();
            DataContext = App.MainVm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            int port;
            int? newPort = null;
            if (!string.IsNullOrWhiteSpace(tbPort.Text))
            {
                if (!int.TryParse(tbPort.Text.Trim(), out port) || port <= 0 || port > 65535)
                {
                    MessageBox.Show(this, App.MLProv.GetValue("ftpsrv_Common", "MussGroesserNullSein"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                newPort = port;
            }

            int ret = Dorrivan.SharedGUI.Common.ChangeCommunicationConfiguration(this, true, newPort,
                AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, App.AppDir, App.MLProv);
            if (ret == 0)
                DialogResult = true;
        }
    }
}
