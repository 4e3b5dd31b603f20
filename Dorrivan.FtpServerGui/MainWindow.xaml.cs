using System.Windows;

namespace Dorrivan.FtpServerGui
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml (Hauptfenster des Tray-Programms, bleibt verborgen; Bedienung über das Tray-Icon)
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
