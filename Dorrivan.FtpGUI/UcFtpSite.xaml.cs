/*
 * One FTP site on the server tab: address, start/stop, and the site's accounts with their
 * connection and program state, taken from the main view model's account list.
 */
namespace Dorrivan.FtpGUI
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaktionslogik für UcFtpSite.xaml
    /// </summary>
    public partial class ucFtpSite : UserControl
    {
        public ucFtpSite()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            VmSite site = e.NewValue as VmSite;
            VmAccount[] accounts = App.MainVm != null ? App.MainVm.AllAccounts : null;
            if (site == null || site.RefSite == null || accounts == null)
            {
                icAccounts.ItemsSource = null;
                return;
            }
            icAccounts.ItemsSource = accounts.Where(o => o.RefSite != null && o.RefSite.Id == site.RefSite.Id).ToArray();
        }
    }
}
