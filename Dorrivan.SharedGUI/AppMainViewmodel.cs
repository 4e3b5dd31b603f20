/*
 * Serves as the base view model for the GUIs that manage and monitor the FTP server. It tracks
 * whether the WCF server service answers, and it starts and stops the standalone server process. A
 * derived class calls Init to fix the server executable path and SetInterface to supply the window
 * for wait messages; both must happen before StartWinApp runs, because StartWinApp uses that
 * window from its first line. TestPrinzipielleVerfuegbarkeitServerService probes a client with a
 * real call, or rebuilds the client when it is faulted. That method and the channel Faulted
 * handler both set WcfServiceAvailable, which together with the registration flag decides
 * IsEditServerConfigPossible.
 */
using System;
using Dorrivan.Services.CommonInterfaces;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Reflection;
using SRefFtpServer = Dorrivan.SharedGUI.SRefFtpServer;

namespace Dorrivan.SharedGUI
{
    public abstract class AppMainViewmodel : VmBase
    {
        public enum EGuiAppType
        {
            FtpServerManagement,
            MontageMonitor
        }

        public enum EServerAppType
        {
            WinService,
            WinApp
        }

        /// <summary>
        /// Exposed read-only through AppSettingsServer; it is not filled anywhere in this class.
        /// </summary>
        protected List<KeyValuePair<string, string>> _appSettingsServer;
	    protected EGuiAppType? _guiAppType;
	    protected IShowInformations _iWindow;
	    /// <summary>
	    /// Wraps this view model as the callback object for duplex clients, including the client
	    /// rebuilt after a fault.
	    /// </summary>
	    protected InstanceContext _instanceContext;
	    protected ILoggingServiceCommon _loggingService;
	    /// <summary>
	    /// Used as MaxReceivedMessageSize on the binding when a faulted client is rebuilt.
	    /// </summary>
	    protected long _maxWcfMsgBufferSize;
	    protected EServerAppType? _serverAppType;

        /// <summary>
        /// Set once by Init and used by StartWinApp to launch the server executable.
        /// </summary>
        protected string _startupPathFtpServerApp;

	    /// <summary>
	    /// Combined with _wcfServiceAvailable; editing the server configuration needs both flags
	    /// set.
	    /// </summary>
	    protected bool _warRegistrierungErfolgreich;
	    /// <summary>
	    /// Filled into FormatStringClientServiceContractUrl when a faulted client is rebuilt.
	    /// </summary>
	    protected string _wcfServerIpAddr;
	    protected bool _wcfServiceAvailable;

        protected AppMainViewmodel()
        {
            try
            {
                // Passing this makes the view model receive the callbacks of every client created
                // with this context.
                _instanceContext = new InstanceContext(this);
            }
            catch (Exception ex)
            {
                if(_loggingService != null)
                    _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
            }
        }

        public List<KeyValuePair<string, string>> AppSettingsServer
        {
            get { return _appSettingsServer; }
        }

        public virtual bool IsEditServerConfigPossible
        {
            // True only when the last probe reached the service and registration succeeded.
            get { return _wcfServiceAvailable && _warRegistrierungErfolgreich; }
        }

        public ILoggingServiceCommon LoggingService
        {
            get { return _loggingService; }
            set { _loggingService = value; }
        }

        public long MaxWcfMsgBufferSize
        {
            get { return _maxWcfMsgBufferSize; }
            set
            {
                _maxWcfMsgBufferSize = value;
                // Only the derived KB value is announced, because bindings read that value.
                NotifyChanged(m => MaxWcfMsgBufferSizeKB);
            }
        }

        public long MaxWcfMsgBufferSizeKB
        {
            // Integer division truncates, for example 1500 bytes gives 1 KB.
            get { return _maxWcfMsgBufferSize / 1024; }
        }

        public string VersionAppComplete
        {
            get
            {
                try
                {
                    // On an exception the error is logged and null is returned instead of a
                    // version string.
                    return Dorrivan.Tools.Common.Common.GetEntryAssemblyVersionInfo();
                }
                catch (Exception ex)
                {
                    _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                    return null;
                }
            }
        }

        public string WcfServerIpAddr
        {
            get { return _wcfServerIpAddr; }
            set
            {
                _wcfServerIpAddr = value;
                NotifyChanged(m => WcfServerIpAddr);
            }
        }

        public virtual bool WcfServiceAvailable
        {
            get { return _wcfServiceAvailable; }
            set
            {
                _wcfServiceAvailable = value;
                NotifyChanged(m => WcfServiceAvailable);
                // IsEditServerConfigPossible is derived from this field, so its bindings must be
                // told as well.
                NotifyChanged(m => IsEditServerConfigPossible);
            }
        }

        /// <summary>
        /// Write-only; it exists to raise the notification for the derived
        /// IsEditServerConfigPossible.
        /// </summary>
        protected bool WarRegistrierungErfolgreich
        {
            set
            {
                _warRegistrierungErfolgreich = value;
                NotifyChanged(m => IsEditServerConfigPossible);
            }
        }

        /// <summary>
        /// Returns three states: false when the configured server type is not WinApp, true when
        /// IsProcessRunning returns 1 for the server process name, and null after a logged
        /// exception.
        /// </summary>
        public bool? CanStartWinApp()
        {
            try
            {
                // An unset type, as ReadCfgServerAppType returns for a missing or unknown setting,
                // counts as not WinApp.
                if (!_serverAppType.HasValue || _serverAppType.Value != EServerAppType.WinApp)
                    return false;

                int id = 0;
                return Dorrivan.Tools.Common.Common.IsProcessRunning(Common.FtpServerAppProcessName, ref id) == 1;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Differs from CanStartWinApp in two ways: the service must also be reachable, and the
        /// result is true when IsProcessRunning returns 0.
        /// </summary>
        public bool? CanStopWinApp()
        {
            try
            {
                if (!_serverAppType.HasValue || _serverAppType.Value != EServerAppType.WinApp)
                    return false;

                if (!_wcfServiceAvailable)
                    return false;

                int id = 0;
                return Dorrivan.Tools.Common.Common.IsProcessRunning(Common.FtpServerAppProcessName, ref id) == 0;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns 0 after storing the GUI type and the server executable path, or -1 after a
        /// logged exception.
        /// </summary>
        public int Init(EGuiAppType guiType, string appDir, string installdir, string dirServerApp)
        {
            try
            {
                _guiAppType = guiType;

                // A non-empty installdir replaces appDir and is normalised to end with exactly one
                // backslash, for example C:\App becomes C:\App\. The default path concatenates
                // appDir and the file name directly, so it relies on that trailing backslash.
                if (!String.IsNullOrEmpty(installdir)) // muss überschrieben werden, weil bei ServiceApp in InitIpc angegeben
                {
                    installdir = installdir.Replace("\"", string.Empty).TrimEnd('\\') + "\\";
                    appDir = installdir;
                }

                // beim Start immer 1x den korrekten Pfad zur Server-App holen
                if (String.IsNullOrEmpty(dirServerApp)) // Default, Normalfall
                    _startupPathFtpServerApp = appDir + Common.FtpServerAppProcessName;
                else
                    _startupPathFtpServerApp = System.IO.Path.Combine(dirServerApp, Common.FtpServerAppProcessName);
                // The path and whether the file exists are logged at startup, so a wrong location
                // can be traced before StartWinApp fails.
                _loggingService.Info(GetType(), MethodInfo.GetCurrentMethod().Name + " _startupPathFtpServerApp = " + _startupPathFtpServerApp);
                _loggingService.Info(GetType(), MethodInfo.GetCurrentMethod().Name + " File.Exists(_startupPathFtpServerApp) = " + System.IO.File.Exists(_startupPathFtpServerApp));

                return 0;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Stores the window used by StartWinApp and StopWinApp for wait messages; it always
        /// returns 0.
        /// </summary>
        public int SetInterface(IShowInformations i)
        {
            _iWindow = i;
            return 0;
        }

        /// <summary>
        /// Returns the result of IsProcessRunning, called with the value 5 after a successful
        /// start. It returns -1 when StartProcess gives a non-zero code, which is thrown and then
        /// logged.
        /// </summary>
        public int StartWinApp()
        {
            try
            {
                _iWindow.ShowWaitWin("FTP server application is started");

                int start = Dorrivan.Tools.Common.Common.StartProcess(_startupPathFtpServerApp);
                if (start != 0)
                    throw new Exception("StartProcess() failed: " + start);

                start = Dorrivan.Tools.Common.Common.IsProcessRunning(Common.FtpServerAppProcessName, 5); // erwartet Prozess ist anschließend gestartet
                return start;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
            finally
            {
                // A null message hides the wait window again, on success and on failure alike.
                _iWindow.ShowWaitWin(null);
            }
        }

        /// <summary>
        /// Returns 0 when the process ended on request or was killed, 1 when killing failed, and -1
        /// after a logged exception.
        /// </summary>
        public int StopWinApp(SRefFtpServer.ServerServiceContractClient sscc)
        {
            try
            {
                _iWindow.ShowWaitWin("FTP server application is finished");

                // The client is shared, so its timeout is saved here and restored in the finally
                // block, leaving later calls unaffected.
                TimeSpan 
                    origTimeout = sscc.InnerDuplexChannel.OperationTimeout;
                int 
                    stop = 0;
                try
                {
                    // Any exception from FinishYourSelf is swallowed, so the process check below
                    // alone decides the outcome.
                    sscc.InnerDuplexChannel.OperationTimeout = new TimeSpan(0, 0, 3); // klappt die Funktion FinishYourSelf(), muss abgebrochen werden, weil der Rueckgabewert nicht kommt
                    stop = sscc.FinishYourSelf();
                    if (stop != 0)
                        throw new Exception("FinishYourSelf() failed: " + stop);
                }
                catch (Exception)
                {
                    // Exception wird oft erwartet, obwohl FinishYourSelf() funktioniert
                }
                finally
                {
                    sscc.InnerDuplexChannel.OperationTimeout = origTimeout;
                }

                stop = Dorrivan.Tools.Common.Common.IsProcessFinished(Common.FtpServerAppProcessName, 10); // erwartet Prozess ist spaetestens nach 10s beendet
                // A result of 1 after the 10-second wait leads to a forced kill of the process by
                // name.
                if (stop == 1)
                {
                    stop = Dorrivan.Tools.Common.Common.KillProcess(Common.FtpServerAppProcessName);
                    if (stop != 0)
                        return 1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
            finally
            {
                // Unlike StartWinApp, this method checks for a missing window before hiding the
                // wait message.
                if(_iWindow != null)
                    _iWindow.ShowWaitWin(null);
            }
        }

        /// <summary>
        /// Returns 0 when IsVerfuegbar answers true and 1 when it answers false. It returns -2,
        /// logged as a warning, when the call throws or times out after timeoutSec, and -1 when the
        /// outer block throws, for example on a null client.
        /// </summary>
        protected int CheckServiceByCallFunction(SRefFtpServer.ServerServiceContractClient sscc, int timeoutSec)
        {
            try
            {
                TimeSpan origTimeout = sscc.InnerDuplexChannel.OperationTimeout;
                try
                {
                    sscc.InnerDuplexChannel.OperationTimeout = new TimeSpan(0, 0, timeoutSec);
                    return sscc.IsVerfuegbar() ? 0 : 1; // soll eigentlich 0 liefern, weil das der Service liefert
                }
                catch (Exception ex)
                {
                    _loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                    return -2;
                }
                finally
                {
                    sscc.InnerDuplexChannel.OperationTimeout = origTimeout; // bei jedem Aufruf wieder den Orig-Timeout setzen
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads the FtpServer app setting and parses it case-sensitively as a member name, such as
        /// WinApp or WinService. A missing or unknown value gives null; an exception is logged and
        /// also gives null.
        /// </summary>
        protected EServerAppType? ReadCfgServerAppType()
        {
            try
            {
                EServerAppType
                    serverAppType;
                return Enum.TryParse((string)Dorrivan.Tools.Common.Common.GetAppConfigValue("FtpServer", typeof(string)), out serverAppType) ? serverAppType : new EServerAppType?();
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The client is passed by ref because a faulted client is replaced, and the caller must
        /// keep the new instance. Clients in the Opening, Closing or Closed states leave
        /// WcfServiceAvailable unchanged.
        /// </summary>
        protected void TestPrinzipielleVerfuegbarkeitServerService(ref SRefFtpServer.ServerServiceContractClient sscc)
        {
            try
            {
                if (sscc == null)
                {
                    WcfServiceAvailable = false;
                    return;
                }

                if (sscc.State == CommunicationState.Opened || sscc.State == CommunicationState.Created)
                {
                    // Erfahrung: Interface wird als verfuegbar angezeigt, obwohl der Dienst nicht mehr gestartet ist
                    // deshalb wird hier versucht eine Funktion aufzurufen
                    int result = CheckServiceByCallFunction(sscc, 3);
                    // Only a result of 0 counts as available; a false answer, a timeout or an
                    // exception all mark the service unavailable.
                    WcfServiceAvailable = result == 0;
                }
                else if (sscc.State == CommunicationState.Faulted)
                {
                    // nach 10s muss der Inferface-Client neu instanziiert werden
                    // (Hintergrund: InnerChannel gehst dann in ClientChannelAbortState oder ClientChannelFaultedState)
                    NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.Transport, true);
                    tcpBinding.MaxReceivedMessageSize = _maxWcfMsgBufferSize;
                    sscc.Abort();
                    sscc = new SRefFtpServer.ServerServiceContractClient(_instanceContext,
                                                                                tcpBinding,
                                                                                new EndpointAddress(String.Format(Common.FormatStringClientServiceContractUrl, _wcfServerIpAddr)));
                    // The handlers are attached to the new channels, so a later fault clears
                    // availability without waiting for the next probe.
                    sscc.InnerChannel.Faulted += _srvServiceInnerChannel_Faulted;
                    sscc.InnerDuplexChannel.Faulted += _srvServiceInnerChannel_Faulted;
                    WcfServiceAvailable = false;
                }
            }
            catch
            {
                WcfServiceAvailable = false;
            }
        }

        /// <summary>
        /// Clears availability on any channel fault and logs a warning when a logger is set.
        /// </summary>
        void _srvServiceInnerChannel_Faulted(object sender, EventArgs e)
        {
            WcfServiceAvailable = false;
            if (_loggingService != null)
                _loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " InnerChannel.Faulted-Event oder InnerDuplexChannel.Faulted-Event empfangen");
        }
    }
}
