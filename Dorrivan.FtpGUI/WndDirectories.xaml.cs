/*
 * Code-behind of the folder dialog: it passes the start folder to the view model, walks into
 * folders or up via ".." on double-click, and closes with OK only when the chosen folder is
 * confirmed writable.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dorrivan.FtpGUI.ViewModels;

namespace Dorrivan.FtpGUI
{
    /// <summary>
    /// Der Verzeichnisdialog.
    /// </summary>
    public partial class WndDirectories
    {
        private readonly VmDirectories _vmDirectories;

        /// <summary>
        /// Konstruktor.
        /// </summary>
        /// <param name="baseDir">Das Standard Anfangsverzeichnis.</param>
        public WndDirectories(string baseDir)
        {
            InitializeComponent();
            // The XAML creates the view model as DataContext inside InitializeComponent, so the
            // cast must follow that call. Setting InitFolder loads the first list.
            _vmDirectories = (VmDirectories) DataContext;
            _vmDirectories.InitFolder = baseDir;
        }

        /// <summary>
        /// Der ausgewählte Ordner.
        /// </summary>
        public string SelectedFolderName { get { return _vmDirectories.SelectedFolderName; } }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var listView = (ListView) sender;

                if (listView == null)
                    return;

                var dirInfo = (VmDirInfo) listView.SelectedValue;
                if (dirInfo == null)
                    return;

                if (dirInfo.Name == "..")
                    _vmDirectories.GetDirInfos("..");
                else
                {
                    string filename;
                    if (!String.IsNullOrEmpty(_vmDirectories.SelectedFolderName))
                    {
                        // A bare drive such as "C:" gets a backslash first, because
                        // Path.Combine("C:", "Data") yields the drive-relative "C:Data", not
                        // "C:\Data". With no current folder, the entry name itself is the path.
                        if (_vmDirectories.SelectedFolderName.Length == 2 && _vmDirectories.SelectedFolderName[1] == ':')
                            filename = Path.Combine(_vmDirectories.SelectedFolderName + "\\", dirInfo.Name);
                        else
                            filename = Path.Combine(_vmDirectories.SelectedFolderName, dirInfo.Name);
                    }
                    else
                        filename = dirInfo.Name;

                    _vmDirectories.GetDirInfos(filename);
                }
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Akzeptiert den Dialog (OK).
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            string caption = App.MLProv.GetValue("Allgemein", "VerzeichnisAuswaehlen");
            // Only a true result closes the dialog. False shows the not-writable message and null
            // the permission message, and both keep the dialog open.
            bool? result = _vmDirectories.RequestCanWriteInDirectory(_vmDirectories.SelectedFolderName);
            if (result == false)
            {
                string message = App.MLProv.GetValue("Settings", "DirectoryNotWriteable");
                MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (result == null)
            {
                string message = App.MLProv.GetValue("Settings", "ErrorPermission");
                MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            DialogResult = true;
        }
    }
}
