/*
 * Starts the management program of the FTP server. Startup creates the logging service, loads the
 * language of the .config, creates the main view model with the server's WCF address from the
 * .config and the command-line arguments (args[0]: installation folder), the settings view model
 * and the wait display, shows the main window and starts the view model, which from then on checks
 * the WCF service every 5 s and registers with it under WcfIdent. Any failure is logged, shown in a
 * message box, and ends the program. On exit the view model unregisters and the wait display ends.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Dorrivan.FtpServer;
using Dorrivan.MultiLanguage.WPF;
using Dorrivan.Services.CommonInterfaces;
using Dorrivan.Services.LoggingService;
using Dorrivan.SharedGUI;

namespace Dorrivan.FtpGUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region private members
        /// <summary>
        /// Executable folder, always ending in one backslash.
        /// </summary>
        private static string _appDir;
        private static ILoggingServiceCommon _loggingService;
        private static MainViewModel _mainVm;
        private static MultiLanguageProvider _mlProv;
        private static VmSettings _settingsVm;
        /// <summary>
        /// Name under which the program registers with the server; the server accepts one GUI
        /// whose name begins with "FtpGui".
        /// </summary>
        private static string _wcfIdent;
        #endregion

        #region properties
        public static string AppDir { get { return _appDir; } }

        public static ILoggingServiceCommon LoggingService { get { return _loggingService; } }

        public static MainViewModel MainVm { get { return _mainVm; } }

        public static MultiLanguageProvider MLProv { get { return _mlProv; } }

        public static VmSettings SettingsVm { get { return _settingsVm; } }

        public static string WcfIdent { get { return _wcfIdent; } }
        #endregion

        #region public methods
        /// <summary>
        /// Loads the texts of the language (e.g. "DE", "EN") from the folder Languages; with save
        /// the choice is written to the .config (key Language) for the next start.
        /// </summary>
        /// <returns>0 ok, -1 the language could not be loaded (the old one stays), -2 not saved</returns>
        public static int ChangeLanguage(string languageCode, bool save)
        {
            try
            {
                _mlProv = new MultiLanguageProvider(Path.Combine(_appDir, "Languages"), languageCode);
            }
            catch (Exception ex)
            {
                if (_loggingService != null)
                    _loggingService.Error(typeof(App), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }

            if (save)
            {
                string result;
                if (Dorrivan.SharedGUI.Common.SaveAppConfig("Language", _mlProv.LanguageCode, out result) != 0)
                {
                    _loggingService.Warn(typeof(App), MethodBase.GetCurrentMethod().Name + " SaveAppConfig(Language) failed: " + result);
                    return -2;
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes the WCF address of the FTP server (ip[:port]) to the .config; it is used from
        /// the next start on.
        /// </summary>
        /// <returns>0 ok, else the negative code of SaveAppConfig</returns>
        public static int SaveUserAppSettings(string ipAddr)
        {
            string result;
            int ret = Dorrivan.SharedGUI.Common.SaveAppConfig("wcfIpAddrFtpServer", ipAddr, out result);
            if (ret != 0)
                _loggingService.Error(typeof(App), MethodBase.GetCurrentMethod().Name + " " + ret + " " + result);
            return ret;
        }
        #endregion

        #region event handlers
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                if (_mainVm != null)
                {
                    _mainVm.Close();
                    _mainVm = null;
                }
                PWait.Exit();
                if (_loggingService != null)
                    _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " end");
            }
            catch (Exception ex)
            {
                if (_loggingService != null)
                    _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Hidden window that owns the message boxes shown before the main window exists.
            Window owner = Dorrivan.SharedGUI.Common.CreateHiddenWindow();
            try
            {
                _appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + "\\";

                _loggingService = new LoggingService();
                _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " start logging");

                // Language: default German
                string lang = (string)Dorrivan.Tools.Common.Common.GetAppConfigValue("Language", typeof(string));
                if (ChangeLanguage(string.IsNullOrEmpty(lang) ? "DE" : lang, false) != 0)
                    throw new Exception("ChangeLanguage(" + lang + ") failed");

                _wcfIdent = Server.GuiIdentFtpManagement + "_" + Environment.MachineName;

                string ipAddr = (string)Dorrivan.Tools.Common.Common.GetAppConfigValue("wcfIpAddrFtpServer", typeof(string));
                if (string.IsNullOrEmpty(ipAddr))
                    throw new Exception("GetAppConfigValue('wcfIpAddrFtpServer') failed");

                _mainVm = new MainViewModel();
                _mainVm.WcfServerIpAddr = ipAddr;

                // UserMode is not mandatory
                try
                {
                    _mainVm.UserMode = (MainViewModel.EUserMode)Dorrivan.Tools.Common.Common.GetAppConfigValue("UserMode", typeof(MainViewModel.EUserMode));
                }
                catch (Exception)
                {
                    _mainVm.UserMode = MainViewModel.EUserMode.Customer;
                }

                int ret = _mainVm.Init(ipAddr, e.Args);
                if (ret != 0)
                    throw new Exception("_mainVm.Init(): " + ret);

                _settingsVm = new VmSettings(_mainVm);

                PWait.Init(true, null, _mlProv.GetValue("Allgemein", "Titel"));

                MainWindow wnd = new MainWindow();
                Application.Current.MainWindow = wnd;
                wnd.Show();

                ret = _mainVm.Start(wnd);
                if (ret != 0)
                    throw new Exception("_mainVm.Start(): " + ret);
            }
            catch (Exception ex)
            {
                if (_loggingService != null)
                    _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                MessageBox.Show(owner, ex.Message, "FTP-Server Management Application", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(0);
            }
            finally
            {
                if (owner != null)
                    owner.Close();
            }
        }
        #endregion
    }
}
