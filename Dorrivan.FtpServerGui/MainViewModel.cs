/*
 * Service object of the FTP server program: WcfFtpHosting hosts it as a singleton for the management
 * programs (IServerServiceContract) and the FTP server asks it for the APPE delays (IServerOwner).
 * Init creates the Server from the .config values and the registered GUIs' manager; property and
 * connection changes of the server are passed on to the GUIs and, with BridaVan, to MELAtrace.
 * Holds no WPF type: App is only kept as object and ended through AppControl.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Dorrivan.AccessRightsLib;
using Dorrivan.Ftp.BridaVan;
using Dorrivan.FtpServer;
using Dorrivan.Tools.Common;
using Dorrivan.Tools.Files;
using Dorrivan.WcfHosting;
using Dorrivan.WcfHosting.Clients;

namespace Dorrivan.FtpServerGui
{
    /// <summary>
    /// WCF sends every call to this one instance, and with ConcurrencyMode.Multiple several calls
    /// may run at the same time on different threads, so the members below can be entered in
    /// parallel.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MainViewModel : IServerServiceContract, IServerOwner
    {
        #region enums
        /// <summary>
        /// The startup code reads this from the UserMode setting and falls back to Customer when
        /// the read or the cast fails.
        /// </summary>
        public enum EUserMode { Customer, Master }
        #endregion

        #region private members
        /// <summary>
        /// Name (Kontext) des Servers in der Konfiguration
        /// </summary>
        private const String ServerContext = "FTP-Server (as App)";

        /// <summary>
        /// die App (WPF), nur als object gehalten; null wenn ohne App gestartet
        /// </summary>
        private readonly object _app;
        /// <summary>
        /// Created by Init. It is null before Init runs and stays null if its constructor throws;
        /// Log checks for that and does nothing.
        /// </summary>
        private FtpLoggingService _loggingService;
        /// <summary>
        /// Set by Init from GetSrvCfgFilePath. Every SaveConfiguration call writes to this path.
        /// </summary>
        private String _cfgFilePath;
        #endregion

        #region constructor
        /// <summary>
        /// Only stores the app object; logging, client manager and server are created later by
        /// Init, so those members are null until Init has run.
        /// </summary>
        public MainViewModel(object app)
        {
            _app = app;
        }
        #endregion

        #region properties
        public EUserMode UserMode { get; set; }

        /// <summary>
        /// Set only by Init. It is null before Init and also after Server.Create returned null.
        /// </summary>
        public Server Server { get; private set; }

        /// <summary>
        /// The startup code assigns this once WcfFtpHosting.StartService has returned a host.
        /// </summary>
        public ServiceHost ServiceHost { get; set; }

        /// <summary>
        /// Created at the start of Init, before the server, because the server's change handlers
        /// forward to it.
        /// </summary>
        public WcfClientsManager WcfClientsManager { get; private set; }
        #endregion

        #region public methods

        /// <summary>
        /// Erzeugt Logging, WcfClientsManager und den Server (Konfigurationsdatei laut .config, Sites mit AutoStart werden gestartet)
        /// </summary>
        /// <returns>0 ok, negativ Fehler</returns>
        public int Init()
        {
            try
            {
                // This logging service is separate from the one the startup code creates;
                // GetCurrentTraces reads the file of this one.
                _loggingService = new FtpLoggingService();
                WcfClientsManager = new WcfClientsManager(_loggingService);

                // Location of the server configuration file; a null or empty path makes Init
                // return -1.
                _cfgFilePath = Dorrivan.FtpServer.Common.GetSrvCfgFilePath();
                if (String.IsNullOrEmpty(_cfgFilePath))
                {
                    throw new Exception("GetSrvCfgFilePath() failed");
                }
                // Makes sure the configuration file's folder exists, so the server and later
                // SaveConfiguration calls have somewhere to write.
                Dorrivan.Tools.Common.Common.CreateDir(Path.GetDirectoryName(_cfgFilePath));

                int? receiveBufferSize = (int?)Dorrivan.Tools.Common.Common.GetAppConfigValue("NetworkStreamReceiveBufferSize", typeof(int?));
                int? sendBufferSize = (int?)Dorrivan.Tools.Common.Common.GetAppConfigValue("NetworkStreamSendBufferSize", typeof(int?));
                // Both buffer sizes are required, which keeps the .Value reads passed to
                // Server.Create from throwing.
                if (receiveBufferSize == null || sendBufferSize == null)
                {
                    throw new Exception("GetAppConfigValue('NetworkStreamReceiveBufferSize'/'NetworkStreamSendBufferSize') failed");
                }
                // The three settings that follow are optional. For the two flags, "== true" turns
                // a null into false; the timeout is passed on as a nullable int without change.
                bool? notifyBytes = (bool?)Dorrivan.Tools.Common.Common.GetAppConfigValue("NotifyUpdateSentAndReceivedBytes", typeof(bool));
                bool? notifyDataPort = (bool?)Dorrivan.Tools.Common.Common.GetAppConfigValue("NotifyUpdateDataConnectionDataPort", typeof(bool));
                int? ctrlTimeoutSec = (int?)Dorrivan.Tools.Common.Common.GetAppConfigValue("CtrlConnectionTimeoutSec", typeof(int?));

                // Executable folder with exactly one trailing backslash: "C:\Srv\" and "C:\Srv"
                // both become "C:\Srv\".
                String appDir = Path.GetDirectoryName(typeof(MainViewModel).Assembly.Location).TrimEnd('\\') + "\\";
                // Server.Create fills this through ref; a non-empty text is logged as a warning
                // but does not stop Init.
                String userInfo = null;
                // Passes this object as IServerOwner, so the server can ask for the APPE delays.
                // The two handlers forward server changes to the GUIs.
                Server = Server.Create(appDir, _loggingService, _cfgFilePath, receiveBufferSize.Value, sendBufferSize.Value, ServerContext,
                    Server_PropertyChanged, Server_EventConnectionsChanged, this, notifyBytes == true, notifyDataPort == true, ctrlTimeoutSec, ref userInfo);
                if (Server == null)
                {
                    throw new Exception("Server.Create() failed");
                }
                if (!String.IsNullOrEmpty(userInfo))
                {
                    _loggingService.Warn(GetType(), MethodBase.GetCurrentMethod().Name + " " + userInfo);
                }

                _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " server created (" + _cfgFilePath + ")");
                return 0;
            }
            catch (Exception ex)
            {
                // Null here only if the FtpLoggingService constructor itself threw; the failure is
                // then not logged.
                if (_loggingService != null)
                {
                    _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                }
                // Every failure is reported as -1. The startup code treats any non-zero return as
                // fatal.
                return -1;
            }
        }

        /// <summary>
        /// Beendet den Server: GUIs informieren, Sites schliessen
        /// </summary>
        public int Close()
        {
            try
            {
                if (WcfClientsManager != null)
                {
                    // The GUIs are told first, while the client manager can still reach them.
                    WcfClientsManager.IndServerIsFinishing();
                }
                if (Server != null)
                {
                    Server.Close();
                    // Cleared after Server.Close, so IsVerfuegbar and RegisterClient see the
                    // server as stopped from now on.
                    Server.IsRunning = false;
                }
                if (WcfClientsManager != null)
                {
                    // Closed last, after the final notification has gone out.
                    WcfClientsManager.Close();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }
        #endregion

        #region IServerOwner
        /// <summary>
        /// Read from the config on each call; null when the setting is missing or cannot be read as
        /// an int.
        /// </summary>
        public int? GetVerzoegerungAPPE_VorOpenDataChannel()
        {
            return (int?)Dorrivan.Tools.Common.Common.GetAppConfigValue("VerzoegerungAPPE_VorOpenDataChannel", typeof(int?));
        }

        public int? GetVerzoegerungAPPE_VorResponse226()
        {
            return (int?)Dorrivan.Tools.Common.Common.GetAppConfigValue("VerzoegerungAPPE_VorResponse226", typeof(int?));
        }
        #endregion

        #region IServerServiceContract

        /// <summary>
        /// Only a successful registration on a running server triggers IndServerIsRunning; a failed
        /// registration code is returned unchanged.
        /// </summary>
        public int RegisterClient(string nameAndMacAddr)
        {
            try
            {
                int ret = WcfClientsManager.RegisterNewClient(nameAndMacAddr);
                if (ret == 0 && Server != null && Server.IsRunning)
                {
                    // der neue Client soll den Zustand kennen
                    WcfClientsManager.IndServerIsRunning();
                }
                return ret;
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// False both before Init and after Close.
        /// </summary>
        public bool IsVerfuegbar()
        {
            return Server != null && Server.IsRunning;
        }

        public int UnRegisterClient(string nameAndMacAddr)
        {
            try
            {
                return WcfClientsManager.UnRegisterClient(nameAndMacAddr);
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// The server returns its own site object, which is the one logged. The method's result is
        /// the result of saving, and the GUIs are notified even when saving fails.
        /// </summary>
        public int AddFtpSite(FtpSite siteClient)
        {
            try
            {
                FtpSite site = Server.AddFtpSite(siteClient);
                if (site == null)
                {
                    throw new Exception("Server.AddFtpSite() failed");
                }
                Log(false, "site " + site.Id + " (" + site.IpAddr + ":" + site.TcpPort + ") added");
                return SaveAndIndicate();
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// A non-zero update code is returned before anything is saved. On success it saves but,
        /// unlike AddFtpSite, calls no IndUpdateServerDataChanged.
        /// </summary>
        public int UpdateFtpSite(FtpSite siteClient)
        {
            try
            {
                int ret = Server.UpdateDataFtpSite(siteClient);
                if (ret != 0)
                {
                    return ret;
                }
                return SaveConfiguration();
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Hands out the Server object this instance holds; -1 before Init.
        /// </summary>
        public int GetServerCfg(ref Server s)
        {
            s = Server;
            return s != null ? 0 : -1;
        }

        /// <summary>
        /// An unknown ip/port pair ends in -1 through the exception. Otherwise the StartStopSite
        /// code is logged and returned.
        /// </summary>
        public int StartStopFtpSite(string ipAddr, int port, bool bStart)
        {
            try
            {
                FtpSite site = Server.GetFtpSite(ipAddr, port);
                if (site == null)
                {
                    throw new Exception("GetFtpSite(" + ipAddr + ":" + port + ") returned NULL");
                }
                int ret = Server.StartStopSite(site, bStart);
                Log(false, (bStart ? "start " : "stop ") + ipAddr + ":" + port + " returned: " + ret);
                return ret;
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Übernimmt Name und die Daten der vorhandenen Sites
        /// </summary>
        public int UpdateGlobalServerConfiguration(Server s)
        {
            try
            {
                if (s == null)
                {
                    throw new Exception("parameter 's' is NULL");
                }
                // The name is set before any site is updated and stays in memory even if a site
                // update below fails.
                Server.Name = s.Name;
                if (s.FtpSites != null)
                {
                    // Only sites whose Id already exists are updated. Sites in s with unknown Ids
                    // are ignored, and no site is deleted.
                    foreach (FtpSite site in s.FtpSites.Where(o => Server.GetFtpSite(o.Id) != null))
                    {
                        int ret = Server.UpdateDataFtpSite(site);
                        if (ret != 0)
                        {
                            // Stops at the first failing site. Sites updated before it keep their
                            // changes in memory, but nothing is saved.
                            return ret;
                        }
                    }
                }
                return SaveConfiguration();
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Die letzten Zeilen des Log-Files (höchstens die halbe Nachrichtengröße des Clients)
        /// </summary>
        public string[] GetCurrentTraces(long maxMsgBufferSize)
        {
            try
            {
                String result = null;
                // Reads the tail of the log as code page 1252, limited to half the client's size;
                // for example, 65536 gives at most 32768.
                String[] lines = Files.GetCurrentTextfileLines(_loggingService.FilePath, maxMsgBufferSize / 2, Encoding.GetEncoding(1252), ref result);
                if (lines == null)
                {
                    throw new Exception("GetCurrentTextfileLines() failed: " + result);
                }
                return lines;
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                // Null tells the caller that the traces could not be read.
                return null;
            }
        }

        /// <summary>
        /// Account ändern (ggf. in eine andere Site verschieben) oder neu anlegen (Id 0)
        /// </summary>
        public int UpdateUserAccount(FtpSite newSite, Account a)
        {
            try
            {
                if (a == null)
                {
                    throw new Exception("parameter 'a' is NULL");
                }
                // An Id of 0 means a new account. It goes to newSite's Id when newSite is given,
                // otherwise to the account's own IdFtpSite.
                if (a.Id == 0)
                {
                    FtpSite site = Server.GetFtpSite(newSite != null ? newSite.Id : a.IdFtpSite);
                    if (site == null)
                    {
                        throw new Exception("ftp site not found");
                    }
                    int retAdd = site.AddAccount(a);
                    if (retAdd != 0)
                    {
                        return retAdd;
                    }
                }
                else
                {
                    // Existing account: the server may move it to newSite and may replace a
                    // through ref.
                    int ret = Server.UpdateDataAccount(newSite, ref a);
                    if (ret != 0)
                    {
                        return ret;
                    }
                }
                // Both paths end here only on success, and save and notify the GUIs once.
                return SaveAndIndicate();
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        public int GetDirInfos(string path, ref KeyValuePair<string, int?>[] dInfos)
        {
            // Passed straight through without a try, so exceptions reach the WCF caller.
            return Server.GetDirInfos(path, ref dInfos);
        }

        /// <summary>
        /// true auch wenn es nicht festgestellt werden kann
        /// </summary>
        public bool IsUserConnected(int siteId, int accountId)
        {
            // A null (undetermined) result counts as connected: null != false is true, so only a
            // definite false gives false.
            return Server.IsUsedCurrentAccount(siteId, accountId) != false;
        }

        /// <summary>
        /// Same rule by IP: only a definite false gives false.
        /// </summary>
        public bool IsUserConnectedByIp(int siteId, string ipAddr)
        {
            return Server.IsUsedCurrentAccount(siteId, ipAddr) != false;
        }

        public int DeleteAccount(int siteId, int accountId)
        {
            try
            {
                // A non-zero code from the server is returned without saving.
                int ret = Server.DeleteAccount(siteId, accountId);
                if (ret != 0)
                {
                    return ret;
                }
                return SaveAndIndicate();
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        public bool? AreUsersConnected(int siteId)
        {
            try
            {
                FtpSite site = Server.GetFtpSite(siteId);
                if (site == null)
                {
                    throw new Exception("GetFtpSite(" + siteId + ") returned NULL");
                }
                // True only if the site is running and has at least one connection; a missing site
                // or an exception gives null.
                return site.IsRunning && site.ClientConnections != null && site.ClientConnections.Count > 0;
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return null;
            }
        }

        public int DeleteFtpSite(int siteId)
        {
            try
            {
                FtpSite site = Server.GetFtpSite(siteId);
                // A running site stops listening before it is removed.
                if (site != null && site.IsRunning)
                {
                    site.StopListening();
                }
                // A missing site reaches DeleteSite as well, and its return code decides the
                // result.
                int ret = Server.DeleteSite(siteId);
                if (ret != 0)
                {
                    return ret;
                }
                return SaveAndIndicate();
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        public int GetFtpSite(int siteId, ref FtpSite s)
        {
            s = Server.GetFtpSite(siteId);
            // Not found gives -2 here, unlike the -1 of GetServerCfg.
            return s != null ? 0 : -2;
        }

        /// <summary>
        /// Version des Server-Programms und seiner Dorrivan-Assemblies
        /// </summary>
        public int GetSysInfo(ref string assVersionSrv)
        {
            try
            {
                AssemblyName an = typeof(MainViewModel).Assembly.GetName();
                // The first line is the server assembly's name and version. Each referenced
                // assembly whose name starts with "Dorrivan" follows, sorted by name, on a new
                // line indented by two spaces.
                StringBuilder sb = new StringBuilder(an.Name + " " + an.Version);
                foreach (AssemblyName r in typeof(MainViewModel).Assembly.GetReferencedAssemblies().Where(o => o.Name.StartsWith("Dorrivan")).OrderBy(o => o.Name))
                {
                    sb.Append(Environment.NewLine + "  " + r.Name + " " + r.Version);
                }
                assVersionSrv = sb.ToString();
                return 0;
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        public int ChangeLoggingMode(bool extended)
        {
            // Sets the ExtLogging flag that IsExtendedLoggingMode reads back; it always returns 0.
            ExtLogging.IsExtendedMode = extended;
            Log(false, "extended: " + extended);
            return 0;
        }

        public bool IsExtendedLoggingMode()
        {
            return ExtLogging.IsExtendedMode;
        }

        public int TriggerIndAccountMonitorInfo(int siteId, int accountId)
        {
            try
            {
                FtpSite site = Server.GetFtpSite(siteId);
                // A missing site and a missing account both end in the same exception and -1.
                Account acc = site != null ? site.GetAccount(accountId) : null;
                if (acc == null)
                {
                    throw new Exception("account " + siteId + "/" + accountId + " not found");
                }
                return WcfClientsManager.IndUpdateAccountDataChanged(acc);
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        public int TriggerIndAccountMonitorInfoByIp(string deviceIpAddr)
        {
            try
            {
                Account acc = Server.GetConnectedAccountByIp(deviceIpAddr);
                if (acc == null)
                {
                    // No device with this IP is a normal result (1) and is not logged.
                    return 1; // kein Device mit dieser IP angemeldet
                }
                return WcfClientsManager.IndUpdateAccountDataChanged(acc);
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        public string[] GetVerfuegbareIpAdressen()
        {
            return Net.GetIpAdresses();
        }

        /// <summary>
        /// Beendet das Programm (mit App über deren Shutdown, sonst wird der Server geschlossen)
        /// </summary>
        public int FinishYourSelf()
        {
            try
            {
                Log(false, "called");
                // With an app, Shutdown is only queued and 0 returns at once; the app's exit
                // handling then calls Close. Without an app, Close runs here and its code is
                // returned.
                if (_app != null)
                {
                    AppControl.Shutdown(_app);
                    return 0;
                }
                return Close();
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        public bool? CanWriteInDirectory(string path)
        {
            return AccessRightsFactory.CanWriteInDirectory(path);
        }

        public KeyValuePair<string, string>[] GetAppSettings()
        {
            try
            {
                // Rereads the appSettings section from the config file instead of using cached
                // values, so edits made since startup are returned.
                ConfigurationManager.RefreshSection("appSettings");
                var appSettings = ConfigurationManager.AppSettings;
                // Returns each key with its value; an empty section gives an empty array.
                return appSettings.AllKeys.Select(k => new KeyValuePair<string, string>(k, appSettings[k])).ToArray();
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return null;
            }
        }

        public int ResetCurrentDevicePrgState(Account acc)
        {
            return Server.ResetCurrentDevicePrgState(acc);
        }

        public int RemoveDevice(Account accClient)
        {
            return Server.RemoveDevice(accClient);
        }

        /// <returns>0 angelegt, 1 existiert schon, negativ Fehler</returns>
        public int CreateNewFolder(string baseFolder, string newSubFolder)
        {
            return Dorrivan.Tools.Common.Common.CreateSubFolder(baseFolder, newSubFolder);
        }

        /// <returns>0 gelöscht, 1 existiert nicht, -1 Fehler (z.B. nicht leer)</returns>
        public int DeleteFolder(string baseFolder, string subFolderToDelete)
        {
            try
            {
                String p = Path.Combine(baseFolder, subFolderToDelete);
                if (!Directory.Exists(p))
                {
                    return 1;
                }
                // Non-recursive delete, so a folder that still has content throws and gives -1.
                Directory.Delete(p, false);
                return 0;
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        /// <returns>0 umbenannt, 1 alter Ordner existiert nicht, -2 neuer existiert schon, -1 Fehler</returns>
        public int RenameFolder(string baseFolder, string oldFolderName, string newFolderName)
        {
            try
            {
                String oldPath = Path.Combine(baseFolder, oldFolderName);
                String newPath = Path.Combine(baseFolder, newFolderName);
                // Checks in order: a missing source gives 1, an existing target gives -2, and only
                // then is the folder moved. For example, "A" becomes "B" under the same base
                // folder.
                if (!Directory.Exists(oldPath))
                {
                    return 1;
                }
                if (Directory.Exists(newPath))
                {
                    return -2;
                }
                Directory.Move(oldPath, newPath);
                return 0;
            }
            catch (Exception ex)
            {
                Log(true, ex.Message);
                return -1;
            }
        }

        public string GetMELAtraceHostname()
        {
            return Extensions.GetMELAtraceHostname(_loggingService);
        }

        public bool IsMELAtraceAvailable(string hostname)
        {
            return Extensions.IsMELAtraceAvailable(_loggingService, hostname);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Änderungen des Servers, seiner Sites, Accounts und Verbindungen (sender) an die GUIs und bei BridaVan an MELAtrace
        /// </summary>
        private void Server_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs on the thread pool so the server's thread does not wait for the GUIs or
            // MELAtrace; the order of queued items is not fixed.
            ThreadPool.QueueUserWorkItem(o =>
            {
                if (WcfClientsManager != null)
                {
                    WcfClientsManager.AsyncServerPropertyChanged(sender);
                }
                // Server.BridaVan is the static flag the startup code copies from the BridaVan
                // setting.
                if (Server.BridaVan)
                {
                    Extensions.HandleProgramProtocol(_loggingService, sender, e);
                }
            });
        }

        /// <summary>
        /// Runs on the calling thread. Only ClientConnection objects are forwarded; any other
        /// connObject is ignored.
        /// </summary>
        private void Server_EventConnectionsChanged(object sender, Base connObject, bool add)
        {
            ClientConnection cc = connObject as ClientConnection;
            if (cc != null && WcfClientsManager != null)
            {
                WcfClientsManager.IndUpdateClientConnectionDataChanged(cc, add);
            }
        }

        private int SaveConfiguration()
        {
            // Writes the current server to the path determined in Init.
            return Server.SaveConfiguration(Server, _cfgFilePath);
        }

        /// <summary>
        /// Speichert die Konfiguration und meldet den geänderten Server an die GUIs
        /// </summary>
        private int SaveAndIndicate()
        {
            // The GUIs are notified even when saving fails; the caller gets the save result.
            int ret = SaveConfiguration();
            WcfClientsManager.IndUpdateServerDataChanged(Server);
            return ret;
        }

        /// <summary>
        /// CallerMemberName fills caller with the name of the calling member, for example
        /// "AddFtpSite". Nothing is logged before Init has created the logging service.
        /// </summary>
        private void Log(bool error, String msg, [CallerMemberName] String caller = null)
        {
            if (_loggingService == null)
            {
                return;
            }
            if (error)
            {
                _loggingService.Error(GetType(), caller + " " + msg);
            }
            else
            {
                _loggingService.Info(GetType(), caller + " " + msg);
            }
        }

        #endregion
    }

    /// <summary>
    /// Beenden der WPF-App; eigene Klasse, damit MainViewModel ohne WPF-Typen auskommt
    /// </summary>
    internal static class AppControl
    {
        internal static void Shutdown(object app)
        {
            // The object must be the App. Any other type throws InvalidCastException, which
            // FinishYourSelf turns into -1.
            App a = (App)app;
            // WCF calls arrive on worker threads, so Shutdown is queued on the app's dispatcher
            // and not awaited.
            a.Dispatcher.BeginInvoke(new Action(() => a.Shutdown()));
        }
    }
}
