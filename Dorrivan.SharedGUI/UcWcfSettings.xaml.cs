/*
 * Input of the WCF address of the FTP server (ip[:port]). AcceptClick is raised with the control
 * as sender, so the handler reads the entered IpAddress from it and may reset it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dorrivan.SharedGUI
{
    public partial class ucWcfSettings : UserControl
    {
        public static readonly DependencyProperty IpAddressProperty = DependencyProperty.Register("IpAddress", typeof(string), typeof(ucWcfSettings));

        public event RoutedEventHandler AcceptClick;

        public ucWcfSettings()
        {
            InitializeComponent();
        }

        public string IpAddress
        {
            get { return (string)GetValue(IpAddressProperty); }
            set { SetValue(IpAddressProperty, value); }
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (AcceptClick != null)
                AcceptClick(this, e);
        }
    }
}
