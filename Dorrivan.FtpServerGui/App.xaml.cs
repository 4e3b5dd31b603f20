/*
 * Starts an FTP server as a tray application and shuts it down again. Startup shows a tray icon,
 * checks that the common application data folder is writable, creates the logging service, refuses
 * to run a second instance, and copies required configuration values into static settings on
 * Server. It then initialises the main view model, starts the remote-control service host with
 * that view model, and shows the main window. Any failure in this chain is logged if possible,
 * shown in a message box, and ends the application. On exit the tray icon, view model and service
 * host are released in turn, and a double-click on the icon launches the separate management
 * program.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.ServiceModel.Description;
using System.ServiceModel;
using Dorrivan.Tools.Files;
using Dorrivan.Tools.Common;
using Dorrivan.Services.LoggingService;
using Dorrivan.Services.CommonInterfaces;
using Dorrivan.FtpServer;
using Dorrivan.WcfHosting;
using Dorrivan.AccessRightsLib;
using Dorrivan.SharedGUI;
using System.Text;

namespace Dorrivan.FtpServerGui
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region private members
        /// <summary>
        /// Executable folder, always ending in one backslash; null until startup reaches that step.
        /// </summary>
        private static String _appDir;
        /// <summary>
        /// Created and initialised during startup; set back to null by ExitApp after Close so it is
        /// closed only once.
        /// </summary>
        private static MainViewModel _mainVm = null;
        private static System.Windows.Forms.NotifyIcon _notifyIcon = null;
        /// <summary>
        /// Stays null when startup fails before the write-access check passes, which is why the
        /// error paths test it.
        /// </summary>
        private static FtpLoggingService loggingService;
        #endregion

        #region properties
        /// <summary>
        /// Read-only access to the folder computed during startup; callers get null if they read it
        /// before that step.
        /// </summary>
        public static String AppDir
        {
            get { return _appDir; }
        }

        public static ILoggingServiceCommon LoggingService { get { return loggingService; } }

        public static MainViewModel MainVm { get { return _mainVm; } }
        #endregion

        #region public events handlers

        /// <summary>
        /// Also runs after either Shutdown call in startup, so ExitApp must cope with a partly
        /// built state.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ExitApp();
        }

        /// <summary>
        /// Each step must succeed before the next; a failure throws into the catch below, which
        /// reports it and shuts down.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Hidden window that owns the message boxes shown before the main window exists;
            // closed in the finally on every path.
            Window owner = Dorrivan.SharedGUI.Common.CreateHiddenWindow();
            try
            {
                //----------------------------------------------------------------
                // Create notify icon
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                // https://msdn.microsoft.com/en-us/library/aa984183(v=vs.71).aspx
                _notifyIcon.Icon = new System.Drawing.Icon(typeof(App), "Tray.ico");
                // Handler opens the management program; see StartManagementApplication.
                _notifyIcon.MouseDoubleClick += _notifyIcon_MouseDoubleClick;
                _notifyIcon.Text = "DORRIVAN - FTP-Server is running";
                _notifyIcon.Visible = true;

                String s = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                // Checked before the logging service exists, so this failure reaches the user only
                // through the message box, not the log.
                if (AccessRightsFactory.CanWriteInDirectory(s) == false)
                {
                    String msg = "kein Schreibzugriff auf: " + s;
                    throw new Exception(msg);
                }
                //----------------------------------------------------------------
                // File logging
                loggingService = new FtpLoggingService();
                loggingService.Info(GetType(), MethodInfo.GetCurrentMethod().Name + " start logging");

                //----------------------------------------------------------------
                // ist schon eine Instanz gestarted?
                bool? fAnotherInstRunning = InstanceManagement.IsAnotherInstanceRunning(loggingService, globalMutex: true);
                // Only a definite true stops startup; false or null (undetermined) both let this
                // instance continue.
                if (fAnotherInstRunning == true)
                {
                    MessageBox.Show(owner, "The program has been started already!", "FTP Server (as Application)", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    // Shutdown only queues the exit, so the return is needed to skip the rest of
                    // startup; the finally still closes the owner window.
                    Shutdown();
                    return;
                }

                //----------------------------------------------------------------
                int ret = 0;
                // Writes the current user's roles to the log.
                Dorrivan.FtpServer.Common.TraceCurrentUserRoles(loggingService);

                //----------------------------------------------------------------
                // AppDir, added At 17.03.2014 for RMA 3089
                // Get location of FTP-Server-EXE
                _appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Remove Trailing Backslash
                _appDir = _appDir.TrimEnd(new Char[] { '\\' });
                // Append Trailing Backslash
                _appDir += "\\";

                //----------------------------------------------------------------
                // BridaVan
                bool? BridaVan = (bool?)Dorrivan.Tools.Common.Common.GetAppConfigValue("BridaVan", typeof(bool));
                // Null means the value could not be read as a bool, and startup is aborted.
                if (BridaVan == null)
                {
                    throw new Exception("GetAppConfigValue('BridaVan') failed");
                }
                Server.BridaVan = BridaVan.Value;

                // Dorrivan internal use
                Server.RemoteSupportMELAtrace = false;

                //----------------------------------------------------------------
                // SubFolderNameDoubleTxtPrtFiles, added At 23.03.2014 for RMA 3094
                String SubFolderNameDoubleTxtPrtFiles = (String)Dorrivan.Tools.Common.Common.GetAppConfigValue("SubFolderNameDoubleTxtPrtFiles", typeof(String));
                // Required: a missing or empty value aborts startup.
                if (String.IsNullOrEmpty(SubFolderNameDoubleTxtPrtFiles))
                {
                    throw new Exception("GetAppConfigValue('SubFolderNameDoubleTxtPrtFiles') failed");
                }
                Server.SubFolderNameDoubleTxtPrtFiles = SubFolderNameDoubleTxtPrtFiles;

                //----------------------------------------------------------------
                // StreamEncoding_, added At 05.06.2014 for RMA 3317
                string streamEncoding = (string)Dorrivan.Tools.Common.Common.GetAppConfigValue("StreamEncoding", typeof(string));
                if (string.IsNullOrEmpty(streamEncoding))
                {
                    throw new System.Exception("GetAppConfigValue(StreamEncoding - string) failed");
                }
                // new in V2.1.0.1: Lösung für den kulturspezifischen Charakter Ø
                Int32 codePage;
                // A numeric value is taken as a code page, e.g. "1252" gives
                // Encoding.GetEncoding(1252); anything else falls through to the branch below.
                if (Int32.TryParse(streamEncoding, out codePage))
                {
                    Server.StreamEncoding = Encoding.GetEncoding(codePage);
                }
                else
                {
                    // The same key is read again, now asking for an Encoding conversion; a null
                    // result aborts startup.
                    Encoding _streamEncoding = (Encoding)Dorrivan.Tools.Common.Common.GetAppConfigValue("StreamEncoding", typeof(Encoding));
                    if (_streamEncoding == null)
                    {
                        throw new System.Exception("GetAppConfigValue('StreamEncoding - Encoding') failed");
                    }
                    Server.StreamEncoding = _streamEncoding;
                }

                //----------------------------------------------------------------
                // V1.0.1.0
                // GraphFileExtensions, added At 04.08.2014 for RMA 3435
                String GraphFileExtensions = (String)Dorrivan.Tools.Common.Common.GetAppConfigValue("GraphFileExtensions", typeof(String));
                if (String.IsNullOrEmpty(GraphFileExtensions))
                {
                    throw new Exception("GetAppConfigValue('GraphFileExtensions') failed");
                }
                // Split on ';', so "bmp;png" gives ["bmp", "png"]; a trailing ';' would add an
                // empty entry.
                Server.GraphFileExtensions = GraphFileExtensions.Split(new char[]{';'});

                // V1.0.2.0
                String ResponseCodeCDUP = (String)Dorrivan.Tools.Common.Common.GetAppConfigValue("ResponseCodeCDUP", typeof(String));
                // Required string copied unchanged into the server settings.
                if (String.IsNullOrEmpty(ResponseCodeCDUP))
                {
                    throw new Exception("GetAppConfigValue('ResponseCodeCDUP') failed");
                }
                Server.ResponseCodeCDUP = ResponseCodeCDUP;

                //----------------------------------------------------------------
                _mainVm = new MainViewModel(this);
                if (_mainVm == null)
                {
                    throw new Exception("MainViewModel() failed");
                }
                // Any non-zero result is treated as failure and its code goes into the exception
                // message.
                ret = _mainVm.Init();
                if (ret != 0)
                {
                    throw new Exception("_mainVm.Init(): " + ret.ToString());
                }

                //----------------------------------------------------------------
                // UserMode is not mandatory 
                try
                {
                    // If the read returns null, the cast to the enum throws, so a missing value
                    // also ends up in the Customer fallback below.
                    MainViewModel.EUserMode mode = (MainViewModel.EUserMode)Dorrivan.Tools.Common.Common.GetAppConfigValue("UserMode", typeof(MainViewModel.EUserMode));
                    _mainVm.UserMode = mode;
                }
                catch (Exception)
                {
                    _mainVm.UserMode = MainViewModel.EUserMode.Customer;
                }

                //-------------------------------------------------
                bool? GenerateProxy = (bool?)Dorrivan.Tools.Common.Common.GetAppConfigValue("GenerateProxy", typeof(bool));
                // A missing or unreadable flag counts as false, so GenerateProxy.Value below never
                // throws.
                if (!GenerateProxy.HasValue)
                {
                    GenerateProxy = false;
                }

                //-------------------------------------------------
                // WCF-Host starten
                //----------------------------------------------------------------
                String ipWcfServiceHost = (String)Dorrivan.Tools.Common.Common.GetAppConfigValue("IpWcfServiceHost", typeof(String));
                // Address for the service host; required, startup aborts without it.
                if (String.IsNullOrEmpty(ipWcfServiceHost))
                {
                    throw new Exception("GetAppConfigValue('IpWcfServiceHost') failed");
                }

                //----------------------------------------------------------------
                ServiceHost serviceHost = WcfFtpHosting.StartService(loggingService, _mainVm, ipWcfServiceHost, GenerateProxy.Value);
                if (serviceHost == null)
                {
                    throw new Exception("WcfFtpHosting.StartService() failed");
                }
                loggingService.Info(GetType(), MethodInfo.GetCurrentMethod().Name + " WCF-Hosting gestartet");
                _mainVm.ServiceHost = serviceHost;

                //---------------------------------------------------------------
                // Only for Test Dorrivan RMA 3144
                Server.AnzahlZusaetzlicheZeichenfuerResponses = (int?)Dorrivan.Tools.Common.Common.GetAppConfigValue("Test_AnzahlZeichenAnhaengenAnResponse", typeof(int?));

                //-------------------------------------------------
                if (_mainVm.Server != null)
                {
                    // Marked running only after the service host has started.
                    _mainVm.Server.IsRunning = true;
                }

                // Tells the client manager that the server and the communication service are up;
                // called after the host is stored on the view model.
                _mainVm.WcfClientsManager.IndServerAndCommServiceStarted();

                //-------------------------------------------------
                // start main UI
                MainWindow wnd = new MainWindow();
                wnd.Show();
                // Registered as the application's main window.
                Application.Current.MainWindow = wnd;
            }
            catch (Exception ex)
            {
                if (loggingService != null)
                {
                    loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                }
                MessageBox.Show(owner, ex.Message, "FTP-Server (as App)", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 0 is used on this failure path as well; Shutdown raises Exit, so
                // ExitApp cleans up whatever was created.
                Shutdown(0);
            }
            finally
            {
                if (owner != null)
                {
                    owner.Close();
                }
            }
        }

        /// <summary>
        /// Proc is called on exit
        /// </summary>
        int ExitApp()
        {
            // Releases resources in order: tray icon, view model, then the service host; returns 0
            // on success and -1 if a step throws.
            try
            {
                //----------------------------------------------------------------
                // Remove balloon icon
                if (_notifyIcon != null)
                {
                    // Hidden before disposal so the icon does not linger in the tray.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }

                //----------------------------------------------------------------
                loggingService.Info(GetType(), MethodInfo.GetCurrentMethod().Name + " begin");
                if (_mainVm != null)
                {
                    // Closed before the service host is stopped.
                    _mainVm.Close();
                    _mainVm = null;
                }

                //----------------------------------------------------------------
                WcfFtpHosting.StopService();
                loggingService.Info(GetType(), MethodInfo.GetCurrentMethod().Name + " WCF-Hosting beendet");
                return 0;
            }
            catch (Exception ex)
            {
                if (loggingService != null)
                {
                    loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                }
                return -1;
            }
            finally
            {
                // Release named mutex (HINWEIS: übrigens, nicht loggen, da _LoggingService.Close() schon intern aufgerufen wurde!!!)
                InstanceManagement.Clear();
            }
        }

        /// <summary>
        /// Starte DorrivanFtpGUI.exe
        /// </summary>
        int StartManagementApplication()
        {
            // Return codes: 1 when no path is configured, 2 when the process check returns 0, -1
            // on an exception, otherwise whatever StartProcess returns.
            try
            {
                String p = (String)Dorrivan.Tools.Common.Common.GetAppConfigValue("PathManagementApp", typeof(String));
                // A null or empty path means nothing can be started, so 1 is returned without
                // further checks.
                if (String.IsNullOrEmpty(p))
                {
                    // HINWEIS: wenn INI-Datei nicht vorhanden oder fehlerhaft => p = null!!!
                    return 1;
                }

                //----------------------------------------------------------
                // check if application is running?
                if (Dorrivan.Tools.Common.Common.IsProcessRunning("DorrivanFtpGUI.exe", 3) == 0)
                {
                    return 2;
                }
                //----------------------------------------------------------
                // Start application
                p = p.Replace("\\", "\\\\");
                return Dorrivan.Tools.Common.Common.StartProcess(p);
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into -1 instead of being thrown into the tray event
                // handler.
                loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        #endregion

        #region Controls events

        private void _notifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The result code is only logged; the user gets no message when the launch is skipped
            // or fails.
            int i = StartManagementApplication();
            loggingService.Info(GetType(), MethodInfo.GetCurrentMethod().Name + " StartManagementApplication() returned: " + i.ToString());
        }
        #endregion
    }
}
