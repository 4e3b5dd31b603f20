/*
 * Main view model of the FTP server management program: it holds a duplex WCF client to the
 * server, keeps a local copy of the server configuration, and wraps that copy in VmSite and
 * VmAccount objects for the views. Init must run first: it builds the net.tcp client and works out
 * whether the server can be started. Start then hands over the window interface and starts a 5 s
 * timer, which checks the service and registers under App.WcfIdent when needed. Server callbacks
 * (the Ind... methods) arrive on threads outside the UI context and update _server, the account
 * list and the site list. Close stops the timer, unregisters and closes the client.
 */
using Dorrivan.SharedGUI;
using Dorrivan.SharedGUI.SRefFtpServer;
using Dorrivan.Tools.Common;
using Dorrivan.Wpf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Resources;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Common = Dorrivan.Tools.Common.Common;


namespace Dorrivan.FtpGUI
{
  [System.ServiceModel.CallbackBehavior(ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
  public partial class MainViewModel : AppMainViewmodel, IServerServiceContractCallback, IDataErrorInfo, ILogContent
  {
    #region Private Felder

    /// <summary>
    /// View over the VmAccount array. AllAccounts casts its SourceCollection back to the array, and
    /// the lookup methods and UpdateAccountStateReqFromFtpServer read it the same way.
    /// </summary>
    private ICollectionView _allAccounts;
    /// <summary>
    /// Server version text written by ReadSystemInfo through GetSysInfo and shown through
    /// AssemblyVersionSrv.
    /// </summary>
    private string _assVersionSrv;
    private Uri _benutzerAnleitungUri;
    /// <summary>
    /// Set by UpdateCanStartFtpServer. True enables the start commands, false enables the stop
    /// commands, and null disables both.
    /// </summary>
    private bool? _canStartFtpServer;

    private ICommand _cmdSelectLanguage;
    private ICommand _cmdSelectMainFunctions;
    private ICommand _cmdShowUserLogWindow;
    private ICommand _cmdStartStopFtpSite;
    private ICommand _cmdStartWinApp;
    private ICommand _cmdStartWinService;
    private ICommand _cmdStopWinApp;
    private ICommand _cmdStopWinService;
    private ICollectionView _ftpSites;
    /// <summary>
    /// Last MELAtrace host name reported by the server. It is kept while the service is
    /// unavailable, so the getter can still return it.
    /// </summary>
    private HostNameAvailable _melaTraceHostName = new HostNameAvailable(null, false );
    /// <summary>
    /// Path of this program's own log file, taken from the logging service in Init and read by
    /// TracesGui.
    /// </summary>
    private string _logfilePath;
    /// <summary>
    /// Main area currently selected. Refresh, Hilfe and Beenden are never stored here.
    /// </summary>
    private EMainFunctions _mainFunctions;
    /// <summary>
    /// System.Timers.Timer, so Elapsed runs on a thread-pool thread and not on the UI thread.
    /// </summary>
    private Timer _sec5Timer;
    /// <summary>
    /// Local copy of the server configuration fetched with GetServerCfg. The callbacks and the
    /// Srv... methods update or replace it.
    /// </summary>
    private Dorrivan.FtpServer.Server _server;
    private ServerServiceContractClient _serviceContractFtpServer;
    private double _uniFormScale = 1;
    private EUserMode _userMode;
    /// <summary>
    /// Single validation message for WcfServerIpAddr. The indexer returns it for every column name.
    /// </summary>
    private string _validError;
    /// <summary>
    /// Created in Init for the Windows service named "DORRIVAN.FTP-Server". UpdateCanStartFtpServer
    /// and the service commands use it.
    /// </summary>
    private WinServiceController _winServiceController;
    /// <summary>
    /// Created on first use and then only hidden, never closed, so the same window is shown again.
    /// </summary>
    private WndLog _wndUserLog;

    #endregion Private Felder

    #region public Konstruktoren

    /// <summary>
    /// Used by App at startup. The window interface is supplied later through Start.
    /// </summary>
    public MainViewModel()
    {
      ForceClose = false;
      _loggingService = App.LoggingService;
    }

    /// <summary>
    /// Sets the window interface at once, so Start is not needed to provide it.
    /// </summary>
    public MainViewModel(IShowInformations iWindow)
    {
      ForceClose = false;
      try
      {
        _loggingService = App.LoggingService;
        _iWindow = iWindow;
      }
      catch (Exception ex)
      {
        if( _loggingService != null ) _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    #endregion public Konstruktoren

    #region Delegaten

    /// <summary>
    /// Used with BeginInvoke so that server reads run on a thread-pool thread. The object argument
    /// carries the VmAccount for AsyncUpdateAccountState.
    /// </summary>
    public delegate int AsyncMethodCaller(int callDuration, object o1);

    #endregion Delegaten

    #region public Properties

    /// <summary>
    /// The getter returns null when no view exists yet or the source is not a VmAccount array.
    /// </summary>
    public VmAccount[] AllAccounts
    {
      get
      {
        try
        {
          if (_allAccounts == null) return null;
          return (VmAccount[])_allAccounts.SourceCollection;
        }
        catch (Exception)
        {
          return null;
        }
      }
      // Each assignment creates a new view. For a null value the ListCollectionView constructor
      // throws, the empty catch swallows it, and the old view stays with no notification.
      set
      {
        try
        {
          _allAccounts = new ListCollectionView(value);
          NotifyChanged<VmAccount[]>(m => AllAccounts);
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Read from the current language on every call, so LanguageChanged only needs to raise the
    /// notification.
    /// </summary>
    public string AppTitle
    {
      get
      {
        return App.MLProv.GetValue("Allgemein", "Titel");
      }
    }

    public string AssVersionGUI
    {
      get
      {
        return Common.GetEntryAssemblyVersionInfo();
      }
    }

    public string AssemblyVersionSrv
    {
      get
      {
        return _assVersionSrv;
      }
    }

    public Uri BenutzerAnleitungUri
    {
      get
      {
        return _benutzerAnleitungUri;
      }

      set
      {
        _benutzerAnleitungUri = value;
        NotifyChanged<Uri>(m => BenutzerAnleitungUri);
      }
    }

    public double BreiteMatrixView
    {
      get
      {
        return 500;
      }
    }

    public bool? CanStartFtpServer
    {
      get
      {
        return _canStartFtpServer;
      }
      set
      {
        _canStartFtpServer = value;
        NotifyChanged<bool?>(m => CanStartFtpServer);
      }
    }

    public int CountColsFtpSiteContainer
    {
      get
      {
        return 2;
      }
    }

    public string DlgAboutTitle
    {
      get
      {
        return App.MLProv.GetValue("Allgemein", "InfoUeber");
      }
    }


    /// <summary>
    /// IDataErrorInfo object-level error. Validation is reported per property through the indexer
    /// instead.
    /// </summary>
    public string Error
    {
      get { return null; }
    }

    public bool ForceClose { get; set; }

    public Dorrivan.FtpServer.Server FtpServer
    {
      get
      {
        return _server;
      }
      // The account list is rebuilt from the new configuration before the notification, so
      // bindings that react to FtpServer already see matching VmAccount objects.
      set
      {
        _server = value;
        CreateUserAccountList();
        NotifyChanged<Dorrivan.FtpServer.Server>(m => FtpServer);
      }
    }

    /// <summary>
    /// Fetches the server's app settings over WCF on every read. The result is true only when the
    /// key is exactly "RemoteSupportMELAtrace" and its value is "true" in any letter case.
    /// </summary>
    public bool FtpServerSupportsMELAtraceRemote
    {
      get
      {
        try
        {
          if (RequestAppSettingsServer() != 0) return false;
          return _appSettingsServer.Where(o => o.Key == "RemoteSupportMELAtrace" && o.Value.ToLower() == "true").Any();
        }
        catch (Exception ex)
        {
          _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
          return false;
        }
      }
    }

    public string FtpServerTypeString
    {
      get
      {
        if (_server == null || string.IsNullOrEmpty(_server.Name)) return null;
        return string.Format("DORRIVAN  FTP-Server ({0})", _server.Name);
      }
    }

    public VmSite[] FtpSites
    {
      get
      {
        try
        {
          if (_ftpSites == null) return null;
          return (VmSite[])_ftpSites.SourceCollection;
        }
        catch (Exception)
        {
          return null;
        }
      }

      // Every VmSite in the new array gets the PropertyChanged handler. The previous view is
      // replaced, not merged.
      set
      {
        try
        {
          _ftpSites = new ListCollectionView(value);
          foreach (VmSite item in _ftpSites)
          {
            item.PropertyChanged += VmSite_PropertyChanged;
          }

          NotifyChanged<VmSite[]>(m => FtpSites);
        }
        catch (Exception)
        {
        }
      }
    }


    public override bool IsEditServerConfigPossible
    {
      get
      {
        if (!base.IsEditServerConfigPossible) return false;

        if (_userMode == EUserMode.Master) return true;

        if (!string.IsNullOrEmpty(_wcfServerIpAddr))
        {
          if (_wcfServerIpAddr.StartsWith("127.0.0.1") || _wcfServerIpAddr.ToLower().StartsWith( "localhost")) return true;
        }

        return false;
      }
    }

    public bool IsEndUser
    {
      get
      {
        return _userMode == EUserMode.Customer;
      }
    }

    /// <summary>
    /// Null means the state is unknown because there is no client or service. Each read asks the
    /// server.
    /// </summary>
    public bool? IsExtendedLoggingMode
    {
      get
      {
        if (_serviceContractFtpServer == null || !WcfServiceAvailable) return null;
        return _serviceContractFtpServer.IsExtendedLoggingMode();
      }
      set
      {
        // A null value skips the server call but still raises the notification, so the binding
        // reads the server's actual mode back.
        if (!WcfServiceAvailable) return;

        if (value != null)
        {
          _serviceContractFtpServer.ChangeLoggingMode( (bool)value);
        }
        NotifyChanged<bool?>(m => IsExtendedLoggingMode);
      }
    }

    /// <summary>
    /// True when no server program type was read from the configuration in Init, i.e. only the GUI
    /// is installed.
    /// </summary>
    public bool IsOnlyGuiInstallation
    {
      get
      {
        return _serverAppType == null ? true : false;
      }
    }

    public bool IsUserLogWindowVisible
    {
      get
      {
        return _wndUserLog != null && _wndUserLog.Visibility == Visibility.Visible;
      }
    }

    /// <summary>
    /// While the service is available, each read asks the server and replaces the cached object.
    /// Available is always false in objects built here.
    /// </summary>
    public HostNameAvailable MELAtraceHostname
    {
      get
      {
        if( WcfServiceAvailable )
        {
          var hostname = _serviceContractFtpServer.GetMELAtraceHostname();
          _melaTraceHostName = new HostNameAvailable(hostname, false);
          return _melaTraceHostName;
        }

        return _melaTraceHostName;
      }
      set
      {

      }
    }

    public EMainFunctions MainFunctions
    {
      get
      {
        return _mainFunctions;
      }
      // Refresh, Hilfe and Beenden are actions: they run and return without storing the value, so
      // the view stays on the current area. Only Server, User, Settings and Logging are stored and
      // notified.
      set
      {
        try
        {
          if (value == EMainFunctions.Refresh)
          {
            // false: the reload is refused with -2 while the service is marked unavailable.
            SrvReadFtpServerDataAndCreateSiteVMs( false );
            return;
          }

          if (value == EMainFunctions.Hilfe)
          {
            // Computed on every request, so the manual matches the current language.
            BenutzerAnleitungUri = GetBaUri();
            if (_benutzerAnleitungUri != null) _iWindow.ShowHelp(_benutzerAnleitungUri);
            return;
          }

          if (value == EMainFunctions.Beenden)
          {
            _iWindow.Close();
            return;
          }

          _mainFunctions = value;
          NotifyChanged<EMainFunctions>(m => MainFunctions);
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Read from the program's appSettings. A missing key yields null from ConfigurationManager.
    /// </summary>
    public string DorrivanDefaultMontageMonPassword
    {
      get
      {
        try
        {
          return ConfigurationManager.AppSettings["DorrivanDefaultMontageMonPassword"];
        }
        catch (Exception)
        {
          return null;
        }
      }
    }

    public string DorrivanDefaultStorageDir
    {
      get
      {
        try
        {
          return ConfigurationManager.AppSettings["DorrivanDefaultStorageDir"];
        }
        catch (Exception)
        {
          return null;
        }
      }
    }

    /// <summary>
    /// Asks the server on every read. RefreshMoeglicheIpAdressen only raises the notification that
    /// triggers this read.
    /// </summary>
    public string[] MoeglicheIpAdressen
    {
      get
      {
        if (_serviceContractFtpServer == null || !WcfServiceAvailable) return null;
        return _serviceContractFtpServer.GetVerfuegbareIpAdressen();
      }
    }

    /// <summary>
    /// Each command object is created on first access and then reused, so CanExecute wiring stays
    /// the same for every binding.
    /// </summary>
    public ICommand SelectLanguageCommand
    {
      get
      {
        return _cmdSelectLanguage ?? (_cmdSelectLanguage = new RelayCommand(CmdSelectLanguage_Executed, CmdSelectLanguage_CanExecuted));
      }
    }

    public ICommand SelectMainFunctionsCommand
    {
      get
      {
        return _cmdSelectMainFunctions ?? (_cmdSelectMainFunctions = new RelayCommand(CmdSelectMainFunctions_Executed, CmdSelectMainFunctions_CanExecuted));
      }
    }

    public ServerServiceContractClient ServiceContractFtpServer
    {
      get
      {
        return _serviceContractFtpServer;
      }
      set
      {
        _serviceContractFtpServer = value;
        NotifyChanged<ServerServiceContractClient>(m => ServiceContractFtpServer);
      }
    }

    public ICommand ShowUserLogWindowCommand
    {
      get
      {
        return _cmdShowUserLogWindow ?? (_cmdShowUserLogWindow = new RelayCommand(CmdShowUserLogWindow_Executed, CmdShowUserLogWindow_CanExecuted));
      }
    }

    public ICommand StartStopFtpSiteCommand
    {
      get
      {
        return _cmdStartStopFtpSite ?? (_cmdStartStopFtpSite = new RelayCommand(CmdStartStopFtpSite_Executed, CmdStartStopFtpSite_CanExecuted));
      }
    }

    public ICommand StartWinAppCommand
    {
      get { return _cmdStartWinApp ?? (_cmdStartWinApp = new RelayCommand(CmdStartWinApp_Executed, CmdStartWinApp_CanExecuted)); }
    }

    public ICommand StartWinServiceCommand
    {
      get { return _cmdStartWinService ?? (_cmdStartWinService = new RelayCommand(CmdStartWinService_Executed, CmdStartWinService_CanExecuted)); }
    }

    public ICommand StopWinAppCommand
    {
      get { return _cmdStopWinApp ?? (_cmdStopWinApp = new RelayCommand(CmdStopWinApp_Executed, CmdStopWinApp_CanExecuted)); }
    }

    public ICommand StopWinServiceCommand
    {
      get { return _cmdStopWinService ?? (_cmdStopWinService = new RelayCommand(CmdStopWinService_Executed, CmdStopWinService_CanExecuted)); }
    }

    /// <summary>
    /// Reads the lines of this program's log file using code page 1252. It returns null before Init
    /// has set the path.
    /// </summary>
    public string[] TracesGui
    {
      get
      {
        if (string.IsNullOrEmpty(_logfilePath)) return null;
        string errorstr = null;
        return Tools.Files.Files.GetCurrentTextfileLines(_logfilePath, null, System.Text.Encoding.GetEncoding(1252), ref errorstr);
      }
    }

    public string[] TracesSrv
    {
      get
      {
        try
        {
          if (!WcfServiceAvailable) return null;

          // Passes the configured maximum WCF message size to the server call.
          return _serviceContractFtpServer.GetCurrentTraces((int)_maxWcfMsgBufferSize);
        }
        catch (Exception ex)
        {
          if (_loggingService != null) _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
          return null;
        }
      }
    }

    public double UniFormScale
    {
      get
      {
        return _uniFormScale;
      }

      set
      {
        _uniFormScale = value;
        NotifyChanged<double>(m => UniFormScale);
      }
    }

    public EUserMode UserMode
    {
      get
      {
        return _userMode;
      }

      // IsEndUser is derived from the mode, so both are notified.
      set
      {
        _userMode = value;

        NotifyChanged<EUserMode>(m => UserMode);
        NotifyChanged<bool>(m => IsEndUser);
      }
    }

    /// <summary>
    /// "-" means no service. Null means the call failed. The return code of GetSysInfo is not
    /// checked, so verTree is whatever the call left in it.
    /// </summary>
    public string VersionServerComplete
    {
      get
      {
        try
        {
          if (!WcfServiceAvailable) return "-";

          string verTree = null;
          _serviceContractFtpServer.GetSysInfo(ref verTree);
          return verTree;
        }
        catch (Exception ex)
        {
          _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
          return null;
        }
      }
    }

    public string WcfCommunicationPortInfo
    {
      get
      {
        try
        {
          var idx = WcfServerIpAddr.IndexOf(":");
          if (idx < 0) return null;

          return "Port: " + WcfServerIpAddr.Substring(idx + 1);
        }
        catch (Exception ex)
        {
          _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
          return null;
        }
      }
    }

    public bool WcfLocalIpAddrIsUsed
    {
      get
      {
        return _wcfServerIpAddr.StartsWith("127.0.0.1");
      }

      set
      {
        _wcfServerIpAddr = value ? "127.0.0.1" : string.Empty;

        NotifyChanged<bool>(m => WcfLocalIpAddrIsUsed);
        NotifyChanged<string>(m => WcfServerIpAddr);
      }
    }

    public string WcfServerIpAddr
    {
      get
      {
        return _wcfServerIpAddr;
      }

      // The value is stored even when invalid, so the view keeps showing the input together with
      // the error text from the indexer.
      set
      {
        _validError = null;

        // An empty entry gets the required-field message; otherwise the format check decides.
        if (string.IsNullOrEmpty(value))
        {
          _validError = "Pflichtfeld";
        }
        else
        {
          if (Common.IsGueltigerIpAddrString( value) != true)
          {
            _validError = "IP-Adresse ungültig";
          }
        }

        _wcfServerIpAddr = value;

        NotifyChanged<string>(m => WcfServerIpAddr);
        NotifyChanged<bool>(m => WcfLocalIpAddrIsUsed);
      }
    }

    /// <summary>
    /// When the service becomes available, the MELAtrace properties are notified so the bindings
    /// query the server again.
    /// </summary>
    public override bool WcfServiceAvailable
    {
      get
      {
        return base.WcfServiceAvailable;
      }

      set
      {
        base.WcfServiceAvailable = value;
        if (value)
        {
          NotifyChanged<bool>(m => FtpServerSupportsMELAtraceRemote);
          NotifyChanged<HostNameAvailable>(m => MELAtraceHostname);
        }
      }
    }

    /// <summary>
    /// True only for a server running as a desktop program that is reached through the local
    /// address.
    /// </summary>
    public bool WinAppIsUsed
    {
      get
      {
        try
        {
          return _serverAppType.HasValue && _serverAppType.Value == EServerAppType.WinApp && WcfLocalIpAddrIsUsed;
        }
        catch (Exception ex)
        {
          _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
          return false;
        }
      }
    }

    /// <summary>
    /// Requires administrator rights (null from the check counts as no), the Windows service type,
    /// an installed service and the local address. Any exception gives false.
    /// </summary>
    public bool WinServiceIsPossibleToUse
    {
      get
      {
        try
        {
          string error = null;
          bool? bAdmin = WinOS.IsAnAdministrator(ref error);
          if (bAdmin == null || bAdmin == false) return false;
          return _serverAppType.HasValue && _serverAppType.Value == EServerAppType.WinService && _winServiceController.IsServiceExist() && WcfLocalIpAddrIsUsed;
        }
        catch (Exception)
        {
          return false;
        }
      }
    }

    /// <summary>
    /// IDataErrorInfo per-column error. The same message is returned for every column, and only the
    /// WcfServerIpAddr setter sets it.
    /// </summary>
    public string this[string columnName]
    {
      get
      {
        return _validError;
      }
    }

    #endregion public Properties

    #region public Methoden

    /// <summary>
    /// 0 when the server can reach the host, 1 when it cannot or no service is available, and -1 on
    /// an exception.
    /// </summary>
    public int CheckMELAtrace(string hostname)
    {
      try
      {
        if( WcfServiceAvailable ) return _serviceContractFtpServer.IsMELAtraceAvailable(hostname) ? 0 : 1;
        return 1;
      }
      catch (Exception)
      {
        return -1;
      }
    }

    /// <summary>
    /// The timer is stopped first so that a tick cannot register the client again while it is being
    /// closed.
    /// </summary>
    public int Close()
    {
      try
      {
        if (_sec5Timer != null)
        {
          _sec5Timer.Stop();
          _sec5Timer.Dispose();
          _sec5Timer = null;
        }

        if (_serviceContractFtpServer != null)
        {
          // Unregisters only while the service is marked available, so no call is made to a server
          // that is known to be gone.
          if (_wcfServiceAvailable) _serviceContractFtpServer.UnRegisterClient(App.WcfIdent);


          _serviceContractFtpServer.Close();

        }
        _serviceContractFtpServer = null;

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        // On failure the channel is aborted instead of closed, and the field is cleared either
        // way.
        _serviceContractFtpServer?.Abort();
        _serviceContractFtpServer = null;
        return -1;
      }
    }

    /// <summary>
    /// Returns 2 without a configuration, 1 when the server object yields no account table, 0 after
    /// replacing AllAccounts, and -1 on an exception. One VmAccount is made for each site/account
    /// pair.
    /// </summary>
    public int CreateUserAccountList()
    {
      try
      {
        if (_server == null) return 2;

        List<VmAccount> accountList = new List<VmAccount>();

        var idsNaccs = _server.GetAlleMoeglichenUserAccounts(null, null);
        if (idsNaccs == null) return 1;

        foreach (KeyValuePair<FtpServer.FtpSite, FtpServer.Account> item in idsNaccs)
        {
          VmAccount vma = new VmAccount(item.Key, item.Value);
          accountList.Add(vma);
        }

        AllAccounts = accountList.ToArray();

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Returns true when the local configuration has a site with that address and port; otherwise
    /// it returns null, never false. Callers must therefore test for true.
    /// </summary>
    public bool? FtpSiteAlreadyExist(String ipAddr, int port)
    {
      try
      {
        FtpServer.FtpSite s = null;

        return _server.GetFtpSite(ipAddr, port, ref s) == 0 ? (bool?)true : null;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Both site id and account id must match. Single throws when more than one entry matches,
    /// which is logged and gives null.
    /// </summary>
    public VmAccount GetVmAccountById(int siteId, int accountId)
    {
      try
      {
        if (_allAccounts == null || _allAccounts.IsEmpty) return null;
        var found = ((VmAccount[])_allAccounts.SourceCollection).Where(o => o.RefAccount != null && o.RefAccount.Id == accountId && o.RefSite != null && o.RefSite.Id == siteId);
        if (!found.Any()) return null;

        return found.Single();
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Matches on the account's runtime remote IP. If two accounts share that IP, Single throws and
    /// the result is null.
    /// </summary>
    public VmAccount GetVmAccountByIp(string ipAddr)
    {
      try
      {
        if (_allAccounts == null || _allAccounts.IsEmpty) return null;
        var found = ((VmAccount[])_allAccounts.SourceCollection).Where(o => o.RefAccount != null && o.RefAccount.RuntimeRemoteIpAddr == ipAddr);
        if (!found.Any()) return null;

        return found.Single();
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Takes the first match. With no site view yet, the cast throws and the result is null.
    /// </summary>
    public VmSite GetVmSite(int id)
    {
      try
      {
        var found = ((VmSite[])_ftpSites.SourceCollection).Where(o => o.RefSite != null && o.RefSite.Id == id);
        if (!found.Any()) return null;

        return found.First();
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return null;
      }
    }

    public void IndCommonInformation(string context, string description, int level)
    {
      SharedGUI.Common.FtpServerMessageShowAsMsgBox(context, description, level);
    }

    /// <summary>
    /// Server callback. Marking the service unavailable makes the next timer tick test the service
    /// and register again.
    /// </summary>
    public void IndServerIsFinishing()
    {
      try
      {
        WcfServiceAvailable = false;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// The full reread runs on a pool thread, so this callback returns without waiting for
    /// GetServerCfg. Sleep(0) only yields the current time slice.
    /// </summary>
    public void IndServerIsRunning()
    {
      try
      {
        WcfServiceAvailable = true;
        new AsyncMethodCaller(AsyncReadFtpServerData).BeginInvoke(3000, null, null, null);
        System.Threading.Thread.Sleep(0);

      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Server callback. The local copy is updated first, so the site lookup and the copied runtime
    /// values come from the merged account.
    /// </summary>
    public void IndUpdateAccountDataChanged(Dorrivan.FtpServer.Account acc)
    {
      try
      {
        if (_server == null)
        {
          _loggingService.Warn(GetType(), MethodBase.GetCurrentMethod().Name + " _server is NULL");
          return;
        }

        var ret = _server.UpdateDataAccount(null, ref acc);
        if (ret != 0) throw new Exception("UpdateDataAccount() failed: " + ret);

        var site = _server.GetFtpSite(acc.IdFtpSite);
        if (site != null)
        {
          // Called without an account id, so the connection state of every VmAccount of every site
          // is queried again.
          UpdateAccountStateReqFromFtpServer(site);

          VmAccount vma = this.GetVmAccountById(site.Id, acc.Id);
          if (vma != null)
          {
            vma.PrgState = acc.RuntimeDevicePrgState;

            vma.RefAccount.RuntimePrgBezeichnung = acc.RuntimePrgBezeichnung;
            vma.RefAccount.RuntimeDevicePrgState = acc.RuntimeDevicePrgState;
            vma.RefAccount.RuntimeResultOkCheckGrpProtokollFile = acc.RuntimeResultOkCheckGrpProtokollFile;
          }
        }
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Server callback. The local site's connection list is refilled in place rather than replaced,
    /// so existing references to the list stay valid.
    /// </summary>
    public void IndUpdateClientConnectionDataChanged(Dorrivan.FtpServer.FtpSite site, Dorrivan.FtpServer.ClientConnection cc, bool connected)
    {

      try
      {
        if (_server == null)
        {
          _loggingService.Warn(GetType(), MethodBase.GetCurrentMethod().Name + " _server is NULL");
          return;
        }

        var s = _server.GetFtpSite(site.Id);
        if (s != null)
        {
          s.ClientConnections.Clear();
          s.ClientConnections.AddRange(site.ClientConnections);
          s.NotifyPropertyChanged(m => s.ClientConnections);
        }

        // Only disconnects are applied here. The account is found by the remote IP of the ended
        // connection.
        if (!connected)
        {
          VmAccount vma = GetVmAccountByIp(cc.RuntimeRemoteIpAddr);
          if (vma != null)
          {
            vma.Verbunden = false;
          }
        }
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Server callback. It merges the received site into the local copy and points the matching
    /// VmSite at the local object.
    /// </summary>
    public void IndUpdateFtpSiteDataChanged(Dorrivan.FtpServer.FtpSite site)
    {
      try
      {
        if (_server == null)
        {
          _loggingService.Warn(GetType(), MethodBase.GetCurrentMethod().Name + " _server is NULL");
          return;
        }

        var s = _server.GetFtpSite(site.Id);
        if (s != null)
        {
          _server.UpdateDataFtpSite(site);

          VmSite vms = GetVmSite(s.Id);
          if (vms != null)
          {
            vms.RefSite = s;
          }

          // Unlike the in-place refill in IndUpdateClientConnectionDataChanged, the list object
          // itself is replaced with the received one here.
          s.ClientConnections = site.ClientConnections;
          if (s.ClientConnections.Count == 0)
          {
            UpdateAccountStateReqFromFtpServer(s);
          }
          else
          {
            // A connection without an account passes null, and a null id matches every account, so
            // every account is queried again in that case.
            foreach (var cc in s.ClientConnections) UpdateAccountStateReqFromFtpServer(s, cc.RefUserAccount != null ? (int?)cc.RefUserAccount.Id : null);
          }
        }
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    public void IndUpdateServerDataChanged( Dorrivan.FtpServer.Server srv)
    {
      try
      {
        // The whole configuration is read again from the server on a pool thread, so the callback
        // returns at once.
        new AsyncMethodCaller(AsyncReadFtpServerData).BeginInvoke(3000, null, null, null);
        System.Threading.Thread.Sleep(0);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Must run before Start. It passes args[0] (installation folder), when given, to the base
    /// Init, and any nonzero result from the base is returned unchanged.
    /// </summary>
    public int Init(string ipAddrFtpServer, string[] args)
    {
      try
      {
        int iRet = Init(EGuiAppType.FtpServerManagement, App.AppDir, args != null && args.GetLength(0) > 0 ? args[0] : null, null);
        if (iRet != 0) return iRet;
        _serverAppType = ReadCfgServerAppType();

        // A missing or non-numeric entry throws here and makes Init return -1.
        _maxWcfMsgBufferSize = (int)Common.GetAppConfigValue("wcfMaxReceivedMessageSize", typeof(int));
        try
        {
          // Net.tcp binding with transport security and, by the second argument, reliable
          // sessions, limited to the configured message size.
          System.ServiceModel.NetTcpBinding b = new System.ServiceModel.NetTcpBinding(System.ServiceModel.SecurityMode.Transport, true);
          b.MaxReceivedMessageSize = _maxWcfMsgBufferSize;
          _serviceContractFtpServer = new ServerServiceContractClient(_instanceContext, b, new System.ServiceModel.EndpointAddress(string.Format("net.tcp://{0}/IServerServiceContract", ipAddrFtpServer)));
        }
        catch (Exception ex)
        {
          // A failed client creation is only logged, so Init still returns 0. Later calls are
          // refused because the service is not marked available.
          _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        }

        _logfilePath = _loggingService.FileAppenderFilePath;

        _winServiceController = new WinServiceController(_loggingService, "DORRIVAN.FTP-Server");

        NotifyChanged<string[]>(m => MoeglicheIpAdressen);

        NotifyChanged<bool>(m => WinAppIsUsed);
        NotifyChanged<bool>(m => WinServiceIsPossibleToUse);
        NotifyChanged<bool>(m => IsOnlyGuiInstallation);

        Dorrivan.FtpServer.Common.TraceCurrentUserRoles(_loggingService);

        // Runs last because it needs the client, the server program type and the service
        // controller set above.
        UpdateCanStartFtpServer();

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Notifies the title and each site's process text so they are read again in the new language.
    /// With no site view models it returns 1 and leaves the help URI as it is.
    /// </summary>
    public int LanguageChanged()
    {
      try
      {
        NotifyChanged<string>(m => AppTitle);
        if (FtpSites == null) return 1;
        foreach (var s in FtpSites)
        {
          s.NotifyChanged(m => s.PossibleProcessText);
        }

        BenutzerAnleitungUri = GetBaUri();

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Returns 1 when no service is available; the GUI version is then set and the server version
    /// stays null. The server version is handed out only when GetSysInfo returns 0.
    /// </summary>
    public int ReadSystemInfo(ref string assVersionGui, ref string assVersionSrv)
    {
      try
      {
        assVersionGui = null;
        assVersionSrv = null;

        assVersionGui = Common.GetEntryAssemblyVersionInfo();

        if (!WcfServiceAvailable) return 1;

        if(_serviceContractFtpServer.GetSysInfo( ref _assVersionSrv) == 0) assVersionSrv = _assVersionSrv;
        NotifyChanged<string>(m => AssemblyVersionSrv);

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    public int ReadTraces( bool local, ref string[] traces)
    {
      try
      {
        if (local)
        {
          traces = TracesGui;
        }
        else
        {
          traces = TracesSrv;
        }

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    public int RefreshMoeglicheIpAdressen()
    {
      NotifyChanged<string[]>(m => MoeglicheIpAdressen);

      return 0;
    }

    /// <summary>
    /// The list is always replaced, and it stays empty when no service is available. Only a filled
    /// list raises the notification.
    /// </summary>
    public int RequestAppSettingsServer()
    {
      try
      {
        _appSettingsServer = new List<KeyValuePair<string, string>>();
        if( WcfServiceAvailable)
        {
          var vs = _serviceContractFtpServer.GetAppSettings();
          if (vs != null) _appSettingsServer.AddRange(vs);
          NotifyChanged<List<KeyValuePair<string, string>>>(m => AppSettingsServer);
        }

        return 0;
      }
      catch (Exception)
      {
        return -1;
      }
    }

    public int ShutdownApplication()
    {
      try
      {
        _iWindow.ShutDownApplication(null);

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// -2 without a service; otherwise the server's code. On success the whole configuration is
    /// fetched again and assigned to FtpServer, which rebuilds the accounts, while FtpSites is left
    /// as it is.
    /// </summary>
    public int SrvAddFtpSite(FtpServer.FtpSite s)
    {
      try
      {
        if (!WcfServiceAvailable) return -2;

        int iRet = _serviceContractFtpServer.AddFtpSite(s);
        if (iRet == 0)
        {
          Dorrivan.FtpServer.Server vs = new Dorrivan.FtpServer.Server();
          _serviceContractFtpServer.GetServerCfg(ref vs);
          FtpServer = vs;
        }
        return iRet;

      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Null when the state cannot be read. Otherwise the result is true if any site in a fresh
    /// server configuration is running.
    /// </summary>
    public bool? SrvAreSitesRunning()
    {
      try
      {
        if (!WcfServiceAvailable) return null;

        Dorrivan.FtpServer.Server srv = new Dorrivan.FtpServer.Server();
        int iRet = _serviceContractFtpServer.GetServerCfg(ref srv);
        if (iRet != 0) throw new Exception("_serviceContractClient.GetServerCfg() failed: " + iRet);

        return srv == null || srv.FtpSites == null ? false : srv.FtpSites.Where(o => o.IsRunning).Any();

      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return null;
      }

    }

    public bool? SrvAreUsersConnected(FtpServer.FtpSite s)
    {
      try
      {
        if (s == null) return null;
        if (!WcfServiceAvailable) return null;

        return _serviceContractFtpServer.AreUsersConnected(s.Id);

      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return null;
      }
    }

    public bool? SrvCanWriteInDirectory(String dir)
    {
      try
      {
        if (!WcfServiceAvailable) return null;

        return _serviceContractFtpServer.CanWriteInDirectory(dir);
      }
      catch (Exception)
      {

        return null;
      }

    }

    public int SrvCreateNewFolder(String currentFolder, String newFolder)
    {
      try
      {
        if (!WcfServiceAvailable) return -2;

        return _serviceContractFtpServer.CreateNewFolder(currentFolder, newFolder);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Refuses with -3 when the server reports anything but false for the user's connection, so an
    /// unknown state also blocks the delete.
    /// </summary>
    public int SrvDeleteAccount(FtpServer.FtpSite s, FtpServer.Account a)
    {
      try
      {
        if (!WcfServiceAvailable) return -2;

        if (_serviceContractFtpServer.IsUserConnected(s.Id, a.Id) != false) return -3;

        int iRet = _serviceContractFtpServer.DeleteAccount(s.Id, a.Id);
        if (iRet == 0)
        {
          Dorrivan.FtpServer.Server vs = new Dorrivan.FtpServer.Server();
          _serviceContractFtpServer.GetServerCfg(ref vs);
          FtpServer = vs;
        }

        return iRet;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    public int SrvDeleteFolder(string currentFolder, string newFolder)
    {
      try
      {
        if (!WcfServiceAvailable) return -2;

        return _serviceContractFtpServer.DeleteFolder(currentFolder, newFolder);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Has no try/catch, so exceptions reach the caller. The order is: refuse while users are
    /// connected or their state is unknown (-3), stop the site (-4 on a negative result), then
    /// delete and reload the configuration.
    /// </summary>
    public int SrvDeleteFtpSite(Dorrivan.FtpServer.FtpSite  s)
    {
      if (!WcfServiceAvailable) return -2;

      if (_serviceContractFtpServer.AreUsersConnected(s.Id) != false) return -3;

      if ( _serviceContractFtpServer.StartStopFtpSite(s.IpAddr, s.TcpPort, false) < 0 ) return -4;

      int iRet = _serviceContractFtpServer.DeleteFtpSite(s.Id);
      if (iRet == 0)
      {
        Dorrivan.FtpServer.Server vs = new Dorrivan.FtpServer.Server();
        _serviceContractFtpServer.GetServerCfg(ref vs);
        FtpServer = vs;
      }

      return iRet;
    }

    /// <summary>
    /// Reads the site fresh from the server. A nonzero return code is logged and gives null.
    /// </summary>
    public bool? SrvIsSiteRunning(int idSite)
    {
      try
      {
        if (!WcfServiceAvailable) return null;

        Dorrivan.FtpServer.FtpSite vs = new Dorrivan.FtpServer.FtpSite();
        int iRet = _serviceContractFtpServer.GetFtpSite(idSite, ref vs);
        if (iRet != 0) throw new Exception("_serviceContractClient.GetFtpSite() failed: " + iRet);

        return vs.IsRunning;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return null;
      }
    }

    public bool? SrvIsUserConnected(FtpServer.FtpSite s,FtpServer.Account a)
    {
      try
      {
        if (s == null || a == null) return null;
        if (!WcfServiceAvailable) return null;

        return _serviceContractFtpServer.IsUserConnected(s.Id, a.Id);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return null;
      }
    }

    public int SrvLoadDirInfos(String path, ref KeyValuePair<string, int?>[] dInfos)
    {
      try
      {
        if (!WcfServiceAvailable)
        {
          return -2;
        }

        return _serviceContractFtpServer.GetDirInfos(path, ref dInfos);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// The flag allows reading while the availability flag is not set, as the timer does right
    /// after registering. It returns -2 with no client or service, -3 or -4 when no configuration
    /// or sites arrived, 0 on success and -1 on an exception.
    /// </summary>
    public int SrvReadFtpServerDataAndCreateSiteVMs( bool ignoreWcfAvailability)
    {
      try
      {
        if (_serviceContractFtpServer == null || (!ignoreWcfAvailability && !WcfServiceAvailable)) return -2;

        Dorrivan.FtpServer.Server srv = new Dorrivan.FtpServer.Server();
        _serviceContractFtpServer.GetServerCfg( ref srv);

        // This assignment rebuilds _allAccounts, which the account-state requests in the loop
        // below depend on.
        FtpServer = srv;

        List<VmSite> siteList = new List<VmSite>();
        if (FtpServer == null) return -3;

        if (FtpServer.FtpSites == null) return -4;

        foreach (FtpServer.FtpSite s in FtpServer.FtpSites)
        {
          VmSite vms = new VmSite(s);

          siteList.Add(vms);

          // Without an account id this queries every account, so with 3 sites and 10 accounts, 30
          // asynchronous connection queries start.
          UpdateAccountStateReqFromFtpServer(s);
        }

        FtpSites = siteList.ToArray();
        NotifyChanged<bool?>(m => IsExtendedLoggingMode);

        foreach (FtpServer.FtpSite s in FtpServer.FtpSites)
        {
          // Only Master mode asks the server to send monitor information for every possible
          // account of a running site.
          if (s.IsRunning && !IsEndUser)
          {
            foreach (FtpServer.Account a in s.MoeglicheUserAccounts)
            {
              _serviceContractFtpServer.TriggerIndAccountMonitorInfo(s.Id, a.Id);
            }
          }
        }

        return 0;
      }
      catch (Exception ex)
      {
        if (_loggingService != null) _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    public FtpServer.FtpSite SrvReadFtpSiteData(int siteId)
    {
      try
      {
        if (!WcfServiceAvailable) return null;

        FtpServer.FtpSite s = new FtpServer.FtpSite();
        int iRet = _serviceContractFtpServer.GetFtpSite(siteId, ref s);
        if (iRet != 0) throw new Exception("_serviceContractClient.GetFtpSite() failed: " + iRet);

        return s;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return null;
      }
    }

    public int SrvRenameFolder(String currentFolder, String oldFolderName, String newFolderName)
    {
      try
      {
        if (!WcfServiceAvailable) return -2;

        return _serviceContractFtpServer.RenameFolder(currentFolder, oldFolderName, newFolderName);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Returns 0 even when the server reports a failure, which is only logged. Callers read the
    /// site again to learn its actual state.
    /// </summary>
    public int SrvStartStopFtpSite(FtpServer.FtpSite s, bool bStart)
    {
      try
      {
        if (!WcfServiceAvailable) return -2;
        int iRet = _serviceContractFtpServer.StartStopFtpSite(s.IpAddr, s.TcpPort, bStart);
        if (iRet != 0)
        {
          _loggingService.Warn(GetType(), MethodBase.GetCurrentMethod().Name + " _serviceContractFtpServer.StartStopFtpSite() failed: " + iRet);
        }

        NotifyChanged<Dorrivan.FtpServer.Server>(m => FtpServer);

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    public int SrvUpdateFtpSite(FtpServer.FtpSite s)
    {
      try
      {
        if (!WcfServiceAvailable)  return -2;

        int iRet = _serviceContractFtpServer.UpdateFtpSite(s);
        if (iRet == 0)
        {
          Dorrivan.FtpServer.Server vs = new Dorrivan.FtpServer.Server();
          _serviceContractFtpServer.GetServerCfg(ref vs);
          FtpServer = vs;
        }

        return iRet;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// On success the local copy is merged with the new site, and the VmAccount is pointed at the
    /// possibly replaced account object. AllAccounts and FtpSites are notified whatever the result.
    /// </summary>
    public int SrvUpdateUserAccount(FtpServer.FtpSite newSite, VmAccount vma)
    {
      try
      {
        if (!WcfServiceAvailable)  return -2;

        var a = vma.RefAccount;

        int iRet = _serviceContractFtpServer.UpdateUserAccount(newSite, a);
        if (iRet == 0)
        {
          _server.UpdateDataAccount(newSite, ref a);
          vma.RefAccount = a;
          vma.NotifyChanged(Common.GetPropertyName<VmAccount, FtpServer.Account>(m => m.RefAccount));
        }

        NotifyChanged(m => AllAccounts);
        NotifyChanged(m => FtpSites);

        return iRet;

      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// The window interface is set first because the timer handler and the commands use it. The
    /// first check runs only after 5 s.
    /// </summary>
    public int Start(IShowInformations iWindow)
    {
      try
      {
        SetInterface(iWindow);

        _sec5Timer = new Timer(5000);

        _sec5Timer.Elapsed += Sec5Timer_Elapsed;

        _sec5Timer.Start();

        // Selects the server view as the first area shown.
        MainFunctions = EMainFunctions.Server;

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    #endregion public Methoden

    #region private Methoden

    private int AsyncReadFtpServerData(int callDuration, object o1)
    {
      return SrvReadFtpServerDataAndCreateSiteVMs( false );
    }

    /// <summary>
    /// Runs on a pool thread and sets Verbunden from there.
    /// </summary>
    private int AsyncUpdateAccountState(int callDuration, object o1)
    {
      try
      {
        if (_serviceContractFtpServer == null) return -2;

        VmAccount vma = (VmAccount)o1;
        bool conn = _serviceContractFtpServer.IsUserConnected(vma.RefSite.Id, vma.RefAccount.Id);
        vma.Verbunden = conn;

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    private bool CmdSelectLanguage_CanExecuted(object sender)
    {
      return true;
    }

    /// <summary>
    /// Only "DE" or "EN", in any letter case, is accepted. The choice is saved to the .config, and
    /// the view model's texts are then refreshed.
    /// </summary>
    private void CmdSelectLanguage_Executed(object param)
    {
      try
      {
        var langCode = param as String;
        if (!string.IsNullOrEmpty(langCode))
        {
          if (langCode.ToUpper() == "DE" || langCode.ToUpper() == "EN")
          {
            App.ChangeLanguage(langCode, true);
            LanguageChanged();
          }
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// The parameter is the name of an EMainFunctions value. The button for the area already shown
    /// is disabled, and an unparsable name disables the button.
    /// </summary>
    private bool CmdSelectMainFunctions_CanExecuted(object sender)
    {
      try
      {
        if (sender == null) return false;

        return !(((EMainFunctions)Enum.Parse(typeof(EMainFunctions), (string)sender)) == _mainFunctions);
      }
      catch (Exception)
      {
        return false;
      }
    }

    private void CmdSelectMainFunctions_Executed(object sender)
    {
      try
      {
        MainFunctions = (EMainFunctions)Enum.Parse(typeof(EMainFunctions), (string)sender);
      }
      catch (Exception)
      {
      }
    }

    private bool CmdShowUserLogWindow_CanExecuted(object obj)
    {
      return true;
    }

    /// <summary>
    /// Created on first use and owned by the main window. Closing is redirected to hiding, so the
    /// window keeps its content.
    /// </summary>
    private void CmdShowUserLogWindow_Executed(object obj)
    {
      if (_wndUserLog == null)
      {
        _wndUserLog = new WndLog();
        _wndUserLog.Owner = Application.Current.MainWindow;
        _wndUserLog.Closing += _wndUserLog_Closing;
      }

      if (_wndUserLog.Visibility != System.Windows.Visibility.Visible)
      {
        _wndUserLog.Show();
      }

      NotifyChanged<bool>(m => IsUserLogWindowVisible);
    }

    /// <summary>
    /// Needs a VmSite with a site. A parameter of another type fails the cast and gives false.
    /// </summary>
    private bool CmdStartStopFtpSite_CanExecuted(object sender)
    {
      try
      {
        if (sender == null) return false;
        VmSite vms = (VmSite)sender;

        return vms != null && vms.RefSite != null;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Reads the site's running state from the server instead of trusting the view model, then
    /// switches it to the opposite state.
    /// </summary>
    private void CmdStartStopFtpSite_Executed(object sender)
    {
      try
      {
        VmSite vms = (VmSite)sender;

        FtpServer.FtpSite s = SrvReadFtpSiteData(vms.RefSite.Id);

        if (s != null)
        {
          bool startStop = true;
          if (s.IsRunning)
          {
            // Stopping while users are connected, or while their state is unknown, needs a Yes. No
            // keeps the site as it is.
            if (SrvAreUsersConnected(s) != false)
            {
              if( _iWindow.ShowMsgBox(App.MLProv.GetValue("Allgemein", "FtpSiteVerbindungVorhanden"),
                  App.MLProv.GetValue("Allgemein", "StopFtpSeite"),
                  System.Windows.MessageBoxButton.YesNo,
                  System.Windows.MessageBoxImage.Question,
                  System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes ) startStop = false;
              else _iWindow.ShowWaitWin(App.MLProv.GetValue("Allgemein", "PleaseWait"));
            }

          }

          if (startStop) SrvStartStopFtpSite(vms.RefSite, !s.IsRunning);

        }

        // Read again after the switch so the view shows the server's actual state, even when the
        // switch failed or was declined.
        s = SrvReadFtpSiteData(vms.RefSite.Id);
        if (s != null) vms.RefSite.IsRunning = s.IsRunning;

        vms.NotifyChanged(m => vms.PossibleProcessText);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

      }
      finally
      {
        // Hides the wait window on every path, including when none was shown.
        _iWindow.ShowWaitWin(null);
      }
    }

    /// <summary>
    /// Enabled only while _canStartFtpServer is true. The stop commands need false, and null
    /// disables all four.
    /// </summary>
    private bool CmdStartWinApp_CanExecuted(object sender)
    {
      try
      {
        return _canStartFtpServer.HasValue && _canStartFtpServer.Value;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return false;
      }
    }

    private void CmdStartWinApp_Executed(object sender)
    {
      try
      {
        // The start state is recomputed before the result is checked, so the buttons are right
        // even after a failure.
        int iRet = StartWinApp();
        UpdateCanStartFtpServer();

        if (iRet != 0) throw new Exception("StartWinApp() failed: " + iRet);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    private bool CmdStartWinService_CanExecuted(object sender)
    {
      try
      {
        return _canStartFtpServer.HasValue && _canStartFtpServer.Value;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return false;
      }
    }

    /// <summary>
    /// Shows a wait window while the Windows service starts. On failure the wait window is hidden
    /// before the message box, so the box is not covered.
    /// </summary>
    private void CmdStartWinService_Executed(object sender)
    {
      try
      {
        _iWindow.ShowWaitWin(App.MLProv.GetValue("Allgemein", "FtpServerServiceWirdGestartet"));
        int iRet = _winServiceController.Start();
        _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " _winServiceController.Start(): " +iRet);

        if (iRet != 0 && _iWindow != null)
        {
          _iWindow.ShowWaitWin(null);
          _iWindow.ShowMsgBox(App.MLProv.GetValue("Allgemein", "ServiceStartenNichtMoeglich"),
            App.MLProv.GetValue("Allgemein", "FtpServerAlsWindowsDienst"),
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Hand, null);
        }

        UpdateCanStartFtpServer();
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
      finally
      {
        if(_iWindow != null) _iWindow.ShowWaitWin(null);
      }
    }

    private bool CmdStopWinApp_CanExecuted(object sender)
    {
      try
      {
        return _canStartFtpServer.HasValue && !_canStartFtpServer.Value;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return false;
      }
    }

    /// <summary>
    /// Refuses to stop the server program while the site state cannot be read or any site is
    /// running.
    /// </summary>
    private void CmdStopWinApp_Executed(object sender)
    {
      try
      {
        bool? bRet = SrvAreSitesRunning();
        if (!bRet.HasValue)
        {
          if (_iWindow != null)
          {
            _iWindow.ShowMsgBox(App.MLProv.GetValue("Allgemein", "CheckFtpSiteStatus"),
              App.MLProv.GetValue("Allgemein", "StopFtpSeite"),
              System.Windows.MessageBoxButton.OK,
              System.Windows.MessageBoxImage.Hand, null);
          }

          return;
        }

        if (bRet.HasValue && bRet.Value == true)
        {
          if (_iWindow != null)
          {
            _iWindow.ShowMsgBox(App.MLProv.GetValue("Allgemein", "FtpSitesSindGestartet"),
              App.MLProv.GetValue("Allgemein", "StopFtpSeite"),
              System.Windows.MessageBoxButton.OK,
              System.Windows.MessageBoxImage.Asterisk, null);
          }

          return;
        }

        int iRet = StopWinApp(_serviceContractFtpServer);
        UpdateCanStartFtpServer();

        if (iRet != 0) throw new Exception("StopWinApp() failed: " + iRet);
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    private bool CmdStopWinService_CanExecuted(object sender)
    {
      try
      {
        return _canStartFtpServer.HasValue && !_canStartFtpServer.Value;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return false;
      }
    }

    /// <summary>
    /// Same checks as for the desktop program, then stops the Windows service behind a wait window.
    /// </summary>
    private void CmdStopWinService_Executed(object sender)
    {
      try
      {
        bool? bRet = SrvAreSitesRunning();
        if (!bRet.HasValue)
        {
          if (_iWindow != null)
          {
            _iWindow.ShowMsgBox(App.MLProv.GetValue("Allgemein", "CheckFtpSiteStatus"),
              App.MLProv.GetValue("Allgemein", "StopFtpSeite"),
              System.Windows.MessageBoxButton.OK,
              System.Windows.MessageBoxImage.Hand, null);
          }

          return;
        }

        if (bRet.HasValue && bRet.Value == true)
        {
          if (_iWindow != null)
          {
            _iWindow.ShowMsgBox(App.MLProv.GetValue("Allgemein", "FtpSitesSindGestartet"),
              App.MLProv.GetValue("Allgemein", "StopFtpSeite"),
              System.Windows.MessageBoxButton.OK,
              System.Windows.MessageBoxImage.Asterisk, null);
          }

          return;
        }

        if (_iWindow != null) _iWindow.ShowWaitWin(App.MLProv.GetValue("Allgemein", "FtpServerServiceWirdBeendet"));

        int iRet = _winServiceController.Stop(_loggingService);
        if (iRet != 0 && _iWindow != null)
        {
          _iWindow.ShowWaitWin(null);
          _iWindow.ShowMsgBox(App.MLProv.GetValue("Allgemein", "ServiceStoppenNichtMoeglich"),
            App.MLProv.GetValue("Allgemein", "FtpServerAlsWindowsDienst"),
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Hand, null);
        }
        _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " _winServiceController.Stop(): " + iRet);
        UpdateCanStartFtpServer();
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
      finally
      {
        if (_iWindow != null) _iWindow.ShowWaitWin(null);
      }
    }

    /// <summary>
    /// Reads the keys of the WPF resource container "&lt;assembly name&gt;.g.resources" and
    /// compares them with the name without regard to letter case.
    /// </summary>
    private bool ContainResource(string name)
    {
      Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
      var resourceName = thisExe.GetName().Name + ".g.resources";
      string[] resourceNames = null;

      using (System.IO.Stream stream = thisExe.GetManifestResourceStream(resourceName))
      using (var reader = new ResourceReader(stream))
        resourceNames =reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToArray();

      if (resourceNames != null && resourceNames.Where( o=> o.ToLower()==name.ToLower()).Any()) return true;

      return false;
    }

    /// <summary>
    /// German culture gives the German manual. Any other culture gives the English one when it is
    /// embedded and otherwise falls back to the German one. Failure gives null.
    /// </summary>
    private Uri GetBaUri()
    {
      try
      {
        if (App.MLProv.CurrentCulture.Name.ToUpper() == "DE")
          return new Uri("pack://application:,,,/Resources/BA_DE_FTP-Server.pdf");
        else
        {
          if (ContainResource("Resources/BA_EN_FTP-Server.pdf"))
          {
            return new Uri("pack://application:,,,/Resources/BA_EN_FTP-Server.pdf");
          }
          else
          {
            return new Uri("pack://application:,,,/Resources/BA_DE_FTP-Server.pdf");
          }
        }


      }
      catch (Exception)
      {

        return null;
      }
    }

    /// <summary>
    /// The timer is stopped for the duration of the handler and restarted in finally, so slow WCF
    /// calls cannot make ticks overlap.
    /// </summary>
    private void Sec5Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
      try
      {
        if (_sec5Timer != null) _sec5Timer.Stop();

        int iRet = CheckServiceByCallFunction(_serviceContractFtpServer, 3);
        // A service already marked available that answers the check needs no further work on this
        // tick.
        if (_wcfServiceAvailable && iRet == 0)
        {
          return;
        }

        // May replace the client through the ref argument before the registration below uses it.
        TestPrinzipielleVerfuegbarkeitServerService(ref _serviceContractFtpServer);
        if (_wcfServiceAvailable)
        {
          iRet = SharedGUI.Common.TryRegisterByFtpServer(_loggingService, _instanceContext, _serviceContractFtpServer, App.WcfIdent);
          // A negative result or 1 means registration failed, and 1 is logged as another program
          // possibly being connected. The data is still read, so the views show the server's
          // configuration.
          if (iRet < 0 || iRet == 1)
          {
            _loggingService.Warn(null, "The registration on the FTP server is not possible currently.");
            if (iRet == 1) _loggingService.Warn(null, "Maybe one another application is already connected.");

            WarRegistrierungErfolgreich = false;
            _iWindow.ShowMsgBox(App.MLProv.GetValue("Allgemein", "RegNichtMoeglich"),
              App.MLProv.GetValue("Allgemein", "Titel"), System.Windows.MessageBoxButton.OK,
              System.Windows.MessageBoxImage.Asterisk, null);

            SrvReadFtpServerDataAndCreateSiteVMs(true);

            return;
          }

          WarRegistrierungErfolgreich = true;

          SrvReadFtpServerDataAndCreateSiteVMs(true);
          NotifyChanged<string[]>(m => MoeglicheIpAdressen);
        }
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
      finally
      {
        if (_sec5Timer != null) _sec5Timer.Start();
      }
    }

    /// <summary>
    /// Without an account id, the filter matches every VmAccount of every site. With an id it
    /// matches only that account of site s. Each match is queried on its own pool thread.
    /// </summary>
    private void UpdateAccountStateReqFromFtpServer(FtpServer.FtpSite s, int? idAccount = null)
    {
      try
      {
        var fa = ((VmAccount[])_allAccounts.SourceCollection).Where(o => !idAccount.HasValue || ( o.RefSite.Id == s.Id && o.RefAccount.Id == idAccount.Value) );
        if (!fa.Any()) return;

        foreach (var vma in fa)
        {
          new AsyncMethodCaller(AsyncUpdateAccountState).BeginInvoke(3000, vma, null, null);
          System.Threading.Thread.Sleep(0);
        }
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Returns 1 and leaves CanStartFtpServer unchanged when no server program type is configured.
    /// A service that answers gives false, which enables the stop commands.
    /// </summary>
    private int UpdateCanStartFtpServer()
    {
      if (!_serverAppType.HasValue) return 1;

      int iRet = CheckServiceByCallFunction(_serviceContractFtpServer, 5);
      if (iRet != 0)
      {
        if (_serverAppType == EServerAppType.WinApp)
        {
          // For the desktop server program, a nonzero result of the process check gives true.
          iRet = Common.IsProcessRunning("Dorrivan.FtpServerGui.exe", 3);
          CanStartFtpServer = iRet != 0;
        }
        else if (_winServiceController == null)
        {
          CanStartFtpServer = false;
        }
        else
        {
          var canSt = _winServiceController.CanStart();
          var canSp = _winServiceController.CanStop();
          // Unknown or equal start/stop abilities give true. Otherwise the start ability decides,
          // e.g. canSt false and canSp true give false, which enables stopping.
          if (canSt == null || canSp == null)
          {
            CanStartFtpServer = true;
          }
          else
          {
            if (canSt.Value == canSp.Value)
            {
              CanStartFtpServer = true;
            }
            else
            {
              CanStartFtpServer = canSt;
            }
          }
        }
      }
      else
      {
        CanStartFtpServer = false;
      }

      return 0;
    }

    private void VmSite_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// Cancelling the close and hiding the window keeps the instance for the next show command.
    /// </summary>
    private void _wndUserLog_Closing(object sender, CancelEventArgs e)
    {
      e.Cancel = true;
      (sender as WndLog).Hide();

      NotifyChanged<bool>(m => IsUserLogWindowVisible);
    }
    #endregion private Methoden

    #region Auflistungen

    /// <summary>
    /// Server, User, Settings and Logging are views stored in MainFunctions. Refresh, Hilfe and
    /// Beenden are handled as actions by its setter.
    /// </summary>
    public enum EMainFunctions
    { Server, User, Settings, Logging, Refresh, Hilfe, Beenden }

    /// <summary>
    /// Customer is what IsEndUser tests. Master allows editing the server configuration over any
    /// address and triggers account monitor information.
    /// </summary>
    public enum EUserMode
    { Customer, Master}
    #endregion Auflistungen

    #region Hilfsklasen

    /// <summary>
    /// Holder for a host name and a flag. The public fields back the two properties.
    /// </summary>
    public class HostNameAvailable
    {
      #region Public Properties

      public bool Available
      {
        get
        {
          return _available;
        }

        set
        {
          _available = value;
        }
      }

      public string HostName
      {
        get
        {
          return _hostName;
        }

        set
        {
          _hostName = value;
        }
      }

      #endregion
      #region Private Fields

      public bool _available;

      public string _hostName;

      #endregion
      #region Constructors

      public HostNameAvailable(string hostName, bool available)
      {
        HostName = hostName;
        Available = available;
      }

      #endregion
    }
    #endregion Hilfsklasen

  }
}
