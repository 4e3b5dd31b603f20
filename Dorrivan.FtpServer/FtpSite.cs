/*
 * Runs one FTP site. A listener thread accepts TCP clients on the configured address and port, and
 * each client gets its own background thread. That thread reads command lines, checks the login
 * state and hands each command to a handler from Server, which calls back into this class's
 * file-system methods. The client connections, the logged-in subset and the configured accounts
 * are shared between these threads and guarded by one lock object, SyncRoot; notifications and
 * events are raised after the lock is left. The address, port, auto start, running flag, accounts
 * and connections are DataContract members, while the listener, the lock and the login set exist
 * only at runtime and are created lazily. Every FTP path a client sends goes through GetLocalPath,
 * which keeps it inside the account's base directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

using Dorrivan.FtpServer.Commands;

namespace Dorrivan.FtpServer
{
    /// <summary>
    /// Eine FTP-Site: lauscht auf IP-Adresse + Port, nimmt die Verbindungen der Geräte an
    /// und beantwortet deren FTP-Kommandos (Cmd*-Klassen) im Basis-Verzeichnis des angemeldeten Accounts.
    /// </summary>
    [DataContract]
    public class FtpSite : Base
    {
        /// <summary>
        /// Raised with add true after a connection was added, and with add false after it was
        /// closed and removed; connObject is the ClientConnection.
        /// </summary>
        public delegate void EventHandlerConnectionsChanged(object sender, Base connObject, bool add);

        #region member

        [DataMember]
        private string _ipAddr;

        /// <summary>
        /// Defaults to the usual FTP control port.
        /// </summary>
        [DataMember]
        private int _tcpPort = 21;

        [DataMember]
        private bool _autoStart;

        [DataMember]
        private bool _isRunning;

        /// <summary>
        /// Each account in this list is subscribed to _item_PropertyChanged while it belongs to the
        /// site. The copy constructor, AddAccount, DeleteAccount and Close keep this pairing.
        /// </summary>
        [DataMember]
        private List<Account> _moeglicheUserAccounts = new List<Account>();

        [DataMember]
        private List<ClientConnection> _clientConnections = new List<ClientConnection>();

        // Laufzeit-Member (nicht serialisiert)
        private object _syncRoot;
        /// <summary>
        /// Holds the connections that passed PASS with a resolved account.
        /// CloseAndRemoveClientConnection and ResetRuntimeMemberValues remove entries here together
        /// with the connection list.
        /// </summary>
        private HashSet<ClientConnection> _loggedInConnections;
        /// <summary>
        /// Set while listening. StartListening and StopListening swap it under SyncRoot, and it is
        /// reset to null when starting fails.
        /// </summary>
        private TcpListener _listener;

        #endregion

        #region constructor

        public FtpSite()
        {
        }

        /// <summary>
        /// Copies the configuration only: address, port, auto start and a new copy of each account,
        /// each subscribed to this site's handler. The running flag stays false and the connection
        /// and login lists start empty.
        /// </summary>
        public FtpSite(FtpSite b) : base(b)
        {
            _ipAddr = b._ipAddr;
            _tcpPort = b._tcpPort;
            _autoStart = b._autoStart;

            if (b._moeglicheUserAccounts != null)
            {
                foreach (var acc in b._moeglicheUserAccounts)
                {
                    var newAcc = new Account(acc);
                    newAcc.PropertyChanged += _item_PropertyChanged;
                    _moeglicheUserAccounts.Add(newAcc);
                }
            }
        }

        #endregion

        #region event

        public event EventHandlerConnectionsChanged EventConnectionChanged;

        #endregion

        #region property

        public string IpAddr
        {
            get { return _ipAddr; }
            set
            {
                _ipAddr = value;
                NotifyPropertyChanged(m => IpAddr);
            }
        }

        public int TcpPort
        {
            get { return _tcpPort; }
            set
            {
                _tcpPort = value;
                NotifyPropertyChanged(m => TcpPort);
            }
        }

        public bool AutoStart
        {
            get { return _autoStart; }
            set
            {
                _autoStart = value;
                NotifyPropertyChanged(m => AutoStart);
            }
        }

        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                _isRunning = value;
                NotifyPropertyChanged(m => IsRunning);
            }
        }

        /// <summary>
        /// die konfigurierten Accounts dieser FTP-Site
        /// </summary>
        public List<Account> MoeglicheUserAccounts
        {
            // DataContract deserialization runs no constructors or field initializers, so the
            // lists can arrive null and are recreated on first access.
            get { return _moeglicheUserAccounts ?? (_moeglicheUserAccounts = new List<Account>()); }
            set
            {
                _moeglicheUserAccounts = value;
                NotifyPropertyChanged(m => MoeglicheUserAccounts);
            }
        }

        /// <summary>
        /// die aktuellen Verbindungen (Control-Channel) der Geräte
        /// </summary>
        public List<ClientConnection> ClientConnections
        {
            get { return _clientConnections ?? (_clientConnections = new List<ClientConnection>()); }
            set
            {
                _clientConnections = value;
                NotifyPropertyChanged(m => ClientConnections);
            }
        }

        private object SyncRoot
        {
            get
            {
                // CompareExchange ensures that two threads racing here end up locking the same
                // object; the losing thread's new object is dropped.
                if (_syncRoot == null) Interlocked.CompareExchange(ref _syncRoot, new object(), null);
                return _syncRoot;
            }
        }

        private HashSet<ClientConnection> LoggedInConnections
        {
            // Has no lock of its own; every use sits inside lock (SyncRoot).
            get { return _loggedInConnections ?? (_loggedInConnections = new HashSet<ClientConnection>()); }
        }

        #endregion

        #region methods

        public override string ToString()
        {
            return "FtpSite[" + Id + "] " + _ipAddr + ":" + _tcpPort;
        }

        #region listening

        // Summary:
        /// <summary>
        /// startet das Lauschen auf IpAddr:TcpPort, gibt 0 bei Erfolg zurück
        /// </summary>
        public int StartListening()
        {
            try
            {
                lock (SyncRoot)
                {
                    // A second call while already listening does nothing and reports success.
                    if (_listener != null) return (int)Server.EReturn.Ok;

                    // An empty address listens on all local interfaces; an address that cannot be
                    // parsed throws and ends in the catch.
                    IPAddress ip = String.IsNullOrEmpty(_ipAddr) ? IPAddress.Any : IPAddress.Parse(_ipAddr);
                    // The field is set before Start, so a failing Start, e.g. on a port already in
                    // use, is undone by the catch below.
                    _listener = new TcpListener(ip, _tcpPort);
                    _listener.Start();

                    // The listener is passed to the thread rather than read from the field.
                    // StopListening can then clear the field while the thread still holds the
                    // instance it must end on.
                    var t = new Thread(DoWorkListen) { IsBackground = true, Name = "FtpSite " + _ipAddr + ":" + _tcpPort };
                    t.Start(_listener);
                }

                // Set outside the lock, so PropertyChanged handlers never run while SyncRoot is
                // held.
                IsRunning = true;
                Log?.InfoFormat(GetType(), "{0} - {1} listening", MethodBase.GetCurrentMethod().Name, this);
                return (int)Server.EReturn.Ok;
            }
            catch (Exception e)
            {
                lock (SyncRoot)
                {
                    _listener = null;
                }
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + this + " " + e.Message);
                return (int)Server.EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// beendet das Lauschen und schließt die Verbindungen der Geräte
        /// </summary>
        public int StopListening()
        {
            try
            {
                TcpListener l;
                lock (SyncRoot)
                {
                    // The field is taken and cleared under the lock, so only one caller stops a
                    // given listener.
                    l = _listener;
                    _listener = null;
                }

                // Stopping makes the blocked AcceptTcpClient in DoWorkListen throw, which ends
                // that thread.
                if (l != null) l.Stop();

                // Walks a snapshot, because each close removes the connection from the live list.
                foreach (var cc in GetConnectionsCopy())
                {
                    CloseAndRemoveClientConnection(cc);
                }

                // The flag is changed only while set, which avoids a needless notification.
                if (_isRunning) IsRunning = false;
                Log?.InfoFormat(GetType(), "{0} - {1} stopped", MethodBase.GetCurrentMethod().Name, this);
                return (int)Server.EReturn.Ok;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (int)Server.EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// gibt alle Resourcen der FTP-Site frei
        /// </summary>
        public int Close()
        {
            try
            {
                // Listening stops first, then the account handlers are detached; the result of
                // StopListening is passed on.
                int ret = StopListening();

                foreach (var acc in MoeglicheUserAccounts)
                {
                    acc.PropertyChanged -= _item_PropertyChanged;
                }

                return ret;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (int)Server.EReturn.Error;
            }
        }

        private void DoWorkListen(object data)
        {
            var listener = (TcpListener)data;

            while (true)
            {
                TcpClient client;
                try
                {
                    // Blocks until a client connects. Any exception, including the one caused by
                    // Stop, ends the loop.
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e)
                {
                    // Stop() beendet das Warten
                    Log?.InfoFormat(GetType(), "{0} - {1} accept finished: {2}", MethodBase.GetCurrentMethod().Name, this, e.Message);
                    return;
                }

                try
                {
                    // Each client gets a background thread, so these threads do not keep the
                    // process alive.
                    var t = new Thread(DoWorkClient) { IsBackground = true };
                    t.Start(client);
                }
                catch (Exception e)
                {
                    Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                    // When its thread could not start, the client is closed at once.
                    client.Close();
                }
            }
        }

        // Summary:
        /// <summary>
        /// Kommando-Schleife einer Geräte-Verbindung
        /// </summary>
        private void DoWorkClient(object data)
        {
            var tcpClient = (TcpClient)data;
            ClientConnection cc = null;

            try
            {
                // Values of zero or below keep the socket defaults.
                if (Server.NetworkStreamReceiveBufferSize > 0) tcpClient.ReceiveBufferSize = Server.NetworkStreamReceiveBufferSize;
                if (Server.NetworkStreamSendBufferSize > 0) tcpClient.SendBufferSize = Server.NetworkStreamSendBufferSize;
                if (Server.CtrlConnectionTimeoutSec.HasValue && Server.CtrlConnectionTimeoutSec.Value > 0)
                {
                    // Seconds become milliseconds, e.g. 300 gives 300000. Without a positive value
                    // the socket keeps its default timeout.
                    tcpClient.ReceiveTimeout = Server.CtrlConnectionTimeoutSec.Value * 1000;
                }

                cc = new ClientConnection(tcpClient, this, Server.StreamEncoding, Server.ServerOwner);
                // Registered before the greeting, so StopListening can already find and close the
                // connection.
                AddClientConnection(cc);

                // The 220 greeting is sent before any command is read.
                cc.SendResponse(Common.CreateResponse(Common.E_ReplyCodes.R220_ServiceReadyForNewUser));

                while (true)
                {
                    string line = null;
                    int cntReadBytes = 0;

                    Server.EReturn r = cc.ReadLine(ref line, Server.NotifyUpdateSentAndReceivedBytes, ref cntReadBytes);
                    // A failed read or a null line ends the session; the finally block then closes
                    // it.
                    if (r != Server.EReturn.Ok || line == null) break;

                    line = line.Trim();
                    // Blank lines are ignored and get no reply.
                    if (line.Length == 0) continue;

                    // The password argument is masked, so it never reaches the log.
                    Log?.InfoFormat(GetType(), "{0}RECEIVED: {1}", cc.KontextInfo, line.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase) ? "PASS ***" : line);

                    // The first space splits the command from its arguments, e.g. 'retr my
                    // file.txt' gives 'RETR' and 'my file.txt'; 'NOOP' alone gives empty
                    // arguments.
                    int i = line.IndexOf(' ');
                    string cmd = (i < 0 ? line : line.Substring(0, i)).ToUpperInvariant();
                    string arguments = i < 0 ? string.Empty : line.Substring(i + 1);

                    // A name not in E_FtpCommand gets 500, and a listed name without a handler
                    // gets 502.
                    if (!Enum.GetNames(typeof(Common.E_FtpCommand)).Contains(cmd))
                    {
                        cc.SendResponse(Common.CreateResponse(Common.E_ReplyCodes.R500_SyntaxError_CommandUnrecognized));
                        continue;
                    }

                    var cmdId = (Common.E_FtpCommand)Enum.Parse(typeof(Common.E_FtpCommand), cmd);
                    BaseCommand ftpCmd = Server.GetFtpCommand(cmdId);
                    if (ftpCmd == null)
                    {
                        cc.SendResponse(Common.CreateResponse(Common.E_ReplyCodes.R502_CommandNotImplemented));
                        continue;
                    }

                    // Before a successful PASS only USER, PASS and QUIT are allowed; any other
                    // command gets 530.
                    if (cmdId != Common.E_FtpCommand.USER && cmdId != Common.E_FtpCommand.PASS && cmdId != Common.E_FtpCommand.QUIT
                        && !IsLoggedIn(cc))
                    {
                        cc.SendResponse(Common.CreateResponse(Common.E_ReplyCodes.R530_NotLoggedIn));
                        continue;
                    }

                    // A new USER logs the connection out, so a second login must pass PASS again.
                    if (cmdId == Common.E_FtpCommand.USER) SetLoggedIn(cc, false);

                    ftpCmd.LoggingService = Server.LoggingService;
                    // The error callback prefixes handler errors with the connection's context.
                    int ret = ftpCmd.Process(this, cc, arguments, m => Log?.Error(GetType(), cc.KontextInfo + m));
                    // A negative result is only logged as a warning, and the session continues.
                    if (ret < 0)
                    {
                        Log?.WarnFormat(GetType(), "{0}{1}.Process() returned: {2}", cc.KontextInfo, ftpCmd.GetType().Name, ret);
                    }

                    // The login counts only when the PASS handler left an account on the
                    // connection.
                    if (cmdId == Common.E_FtpCommand.PASS) SetLoggedIn(cc, cc.RefUserAccount != null);

                    // die Daten-Verbindung nach der Übertragung schließen (RETR und ABOR machen das selbst)
                    if (cmdId == Common.E_FtpCommand.LIST || cmdId == Common.E_FtpCommand.STOR || cmdId == Common.E_FtpCommand.APPE)
                    {
                        cc.CloseDataConnection();
                    }

                    WriteUserLoggingInfo(cc, ftpCmd.UserLoggingInfo);

                    // QUIT is processed first, so its reply goes out before the loop ends.
                    if (cmdId == Common.E_FtpCommand.QUIT) break;
                }
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + (cc != null ? cc.KontextInfo : string.Empty) + e.Message);
            }
            finally
            {
                // Without a ClientConnection only the raw socket exists, and it is closed
                // directly.
                if (cc != null) CloseAndRemoveClientConnection(cc);
                else tcpClient.Close();
            }
        }

        private void WriteUserLoggingInfo(ClientConnection cc, KeyValuePair<Server.EUserInfoTyp?, string> info)
        {
            FtpLoggingService ls = Log;
            // Nothing is written without a logger, a type or a text.
            if (ls == null || info.Key == null || String.IsNullOrEmpty(info.Value)) return;

            string msg = cc.KontextInfo + info.Value;
            switch (info.Key.Value)
            {
                case Server.EUserInfoTyp.Error:
                    ls.UserError(GetType(), msg);
                    break;
                case Server.EUserInfoTyp.Warn:
                    ls.UserWarn(GetType(), msg);
                    break;
                // Any type other than Error and Warn is written as info.
                default:
                    ls.UserInfo(GetType(), msg);
                    break;
            }
        }

        #endregion

        #region connections

        private void AddClientConnection(ClientConnection cc)
        {
            lock (SyncRoot)
            {
                ClientConnections.Add(cc);
            }

            // The handler is attached and the event raised outside the lock, so subscribers never
            // run while SyncRoot is held.
            cc.PropertyChanged += _item_PropertyChanged;
            EventConnectionChanged?.Invoke(this, cc, true);
        }

        // Summary:
        /// <summary>
        /// schließt die Verbindung eines Gerätes und entfernt sie aus der Liste
        /// </summary>
        public int CloseAndRemoveClientConnection(ClientConnection cc)
        {
            try
            {
                // A null argument ends in the catch and returns Error.
                if (cc == null) throw new Exception("parameter 'cc' is NULL");

                bool removed;
                lock (SyncRoot)
                {
                    // The caller that removes the connection is the one that closes it. When both
                    // StopListening and the client thread's finally block get here, the second
                    // call finds nothing and returns ClientConnectionLost, without closing again
                    // or raising the event twice.
                    removed = ClientConnections.Remove(cc);
                    LoggedInConnections.Remove(cc);
                }

                if (!removed) return (int)Server.EReturn.ClientConnectionLost;

                cc.PropertyChanged -= _item_PropertyChanged;
                cc.Close();

                EventConnectionChanged?.Invoke(this, cc, false);
                return (int)Server.EReturn.Ok;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (int)Server.EReturn.Error;
            }
        }

        private ClientConnection[] GetConnectionsCopy()
        {
            lock (SyncRoot)
            {
                // ToArray gives callers a copy they can walk without holding the lock.
                return ClientConnections.ToArray();
            }
        }

        private bool IsLoggedIn(ClientConnection cc)
        {
            lock (SyncRoot)
            {
                return LoggedInConnections.Contains(cc);
            }
        }

        private void SetLoggedIn(ClientConnection cc, bool loggedIn)
        {
            lock (SyncRoot)
            {
                if (loggedIn) LoggedInConnections.Add(cc);
                else LoggedInConnections.Remove(cc);
            }
        }

        private ClientConnection[] GetLoggedInConnections()
        {
            lock (SyncRoot)
            {
                // Takes only connections in the login set that still carry an account, so callers
                // can read RefUserAccount without a null check.
                return ClientConnections.Where(o => LoggedInConnections.Contains(o) && o.RefUserAccount != null).ToArray();
            }
        }

        // Summary:
        /// <summary>
        /// liefert den angemeldeten Account mit der übergebenen ID. Ist er nicht angemeldet, aber ein anderer (alter)
        /// Account mit seinem Benutzernamen noch verbunden (der die neue Anmeldung sperrt), wird dessen ID in retOldAccountId geliefert (sonst -1).
        /// </summary>
        public Account GetConnectedAccount(int accountId, ref int retOldAccountId)
        {
            retOldAccountId = -1;

            try
            {
                ClientConnection[] conns = GetLoggedInConnections();

                // A logged-in connection of the account itself is returned first.
                ClientConnection cc = conns.FirstOrDefault(o => o.RefUserAccount.Id == accountId);
                if (cc != null) return cc.RefUserAccount;

                Account acc = GetAccount(accountId);
                if (acc != null)
                {
                    // Otherwise a logged-in connection with the same user name, compared ignoring
                    // case, is reported. For example, if account 5 'cam1' is not connected but
                    // account 7 'CAM1' is, the result is null and retOldAccountId is 7.
                    ClientConnection old = conns.FirstOrDefault(o => String.Equals(o.RefUserAccount.UserName, acc.UserName, StringComparison.OrdinalIgnoreCase));
                    if (old != null) retOldAccountId = old.RefUserAccount.Id;
                }

                return null;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// liefert den angemeldeten Account des Gerätes mit der übergebenen IP-Adresse
        /// </summary>
        public Account GetConnectedAccount(string ipAddr)
        {
            try
            {
                // Compares the remote address as an exact, case-sensitive string; the first match
                // wins.
                ClientConnection cc = GetLoggedInConnections().FirstOrDefault(o => o.RuntimeRemoteIpAddr == ipAddr);
                return cc != null ? cc.RefUserAccount : null;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// liefert den angemeldeten Account mit dem übergebenen Benutzernamen
        /// </summary>
        public Account GetConnectedAccountByUserName(string userName)
        {
            try
            {
                ClientConnection cc = GetLoggedInConnections()
                    .FirstOrDefault(o => String.Equals(o.RefUserAccount.UserName, userName, StringComparison.OrdinalIgnoreCase));
                return cc != null ? cc.RefUserAccount : null;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// liefert die (letzte) Verbindung, die den Account mit der übergebenen ID benutzt
        /// </summary>
        public ClientConnection GetCurrentConnection(int accountId)
        {
            try
            {
                // Searches all connections, logged in or not. New connections are appended, so the
                // last match is the newest.
                return GetConnectionsCopy().LastOrDefault(o => o.RefUserAccount != null && o.RefUserAccount.Id == accountId);
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        #endregion

        #region accounts

        // Summary:
        /// <summary>
        /// liefert den konfigurierten Account mit dem Benutzernamen (oder NULL)
        /// </summary>
        public Account ExistUser(string userName)
        {
            try
            {
                // A null or empty name never matches.
                if (String.IsNullOrEmpty(userName)) return null;

                lock (SyncRoot)
                {
                    // The comparison ignores case, so 'Cam1' and 'cam1' count as the same user.
                    return MoeglicheUserAccounts.FirstOrDefault(o => String.Equals(o.UserName, userName, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        public bool? UserAlreadyExist(string userName)
        {
            try
            {
                // ExistUser catches its own errors and gives null, which shows here as false.
                return ExistUser(userName) != null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Account GetAccount(int accountId)
        {
            try
            {
                lock (SyncRoot)
                {
                    return MoeglicheUserAccounts.FirstOrDefault(o => o.Id == accountId);
                }
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// fügt einen Account hinzu; ohne (oder mit schon vergebener) ID bekommt er eine neue ID
        /// </summary>
        public int AddAccount(Account a)
        {
            try
            {
                if (a == null) throw new Exception("parameter 'a' is NULL");

                lock (SyncRoot)
                {
                    List<Account> accs = MoeglicheUserAccounts;
                    // An Id of 0 or one already taken is replaced with the highest Id plus one,
                    // e.g. existing Ids 1, 2 and 5 give 6; an empty list gives 1.
                    if (a.Id == 0 || accs.Any(o => o.Id == a.Id))
                    {
                        a.Id = accs.Any() ? accs.Max(o => o.Id) + 1 : 1;
                    }
                    // The account is bound to this site's Id.
                    a.IdFtpSite = Id;
                    accs.Add(a);
                }

                // The handler is attached and the change reported outside the lock.
                a.PropertyChanged += _item_PropertyChanged;
                NotifyPropertyChanged(m => MoeglicheUserAccounts);
                return (int)Server.EReturn.Ok;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (int)Server.EReturn.Error;
            }
        }

        public int DeleteAccount(int accountId)
        {
            try
            {
                Account acc = GetAccount(accountId);
                // A missing account returns one less than the Error value, so callers can tell it
                // apart from a thrown error.
                if (acc == null) return (int)Server.EReturn.Error - 1;

                lock (SyncRoot)
                {
                    // Open connections that use the account are not closed here.
                    MoeglicheUserAccounts.Remove(acc);
                }

                acc.PropertyChanged -= _item_PropertyChanged;
                NotifyPropertyChanged(m => MoeglicheUserAccounts);
                return (int)Server.EReturn.Ok;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (int)Server.EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// übernimmt die Konfiguration (Adresse, Port, AutoStart und Accounts) einer anderen FTP-Site
        /// </summary>
        public int UpdateData(FtpSite s)
        {
            try
            {
                if (s == null) throw new Exception("parameter 's' is NULL");

                // Each property is assigned only when it differs, so unchanged values raise no
                // notification.
                if (_ipAddr != s._ipAddr) IpAddr = s._ipAddr;
                if (_tcpPort != s._tcpPort) TcpPort = s._tcpPort;
                if (_autoStart != s._autoStart) AutoStart = s._autoStart;

                List<Account> newAccs = s.MoeglicheUserAccounts;

                // Accounts missing from s are deleted first. The loop walks a snapshot, since
                // DeleteAccount changes the list.
                foreach (var acc in MoeglicheUserAccounts.ToArray())
                {
                    if (!newAccs.Any(o => o.Id == acc.Id)) DeleteAccount(acc.Id);
                }

                foreach (var n in newAccs)
                {
                    Account acc = GetAccount(n.Id);
                    if (acc == null)
                    {
                        // New accounts are copied, so this site never shares Account objects with
                        // s. AddAccount keeps the Id of n unless it is 0 or already taken.
                        AddAccount(new Account(n));
                        continue;
                    }

                    // Existing accounts are updated field by field, again only where the values
                    // differ.
                    if (acc.UserName != n.UserName) acc.UserName = n.UserName;
                    if (acc.Password != n.Password) acc.Password = n.Password;
                    if (acc.BaseDirectory != n.BaseDirectory) acc.BaseDirectory = n.BaseDirectory;
                    if (acc.Aktiv != n.Aktiv) acc.Aktiv = n.Aktiv;
                    if (acc.DorrivanUser != n.DorrivanUser) acc.DorrivanUser = n.DorrivanUser;
                    if (acc.IdFtpSite != Id) acc.IdFtpSite = Id;
                }

                return (int)Server.EReturn.Ok;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (int)Server.EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// setzt die Laufzeit-Werte aller Accounts zurück (und leert die Verbindungsliste)
        /// </summary>
        public int ResetRuntimeMemberValues(bool clearConnectionList)
        {
            try
            {
                foreach (var acc in MoeglicheUserAccounts)
                {
                    acc.ResetRuntimeMemberValues(true);
                }

                if (clearConnectionList)
                {
                    lock (SyncRoot)
                    {
                        // Only the lists are cleared: the connections are not closed or
                        // unsubscribed, and no EventConnectionChanged is raised.
                        ClientConnections.Clear();
                        LoggedInConnections.Clear();
                    }
                }

                return (int)Server.EReturn.Ok;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (int)Server.EReturn.Error;
            }
        }

        #endregion

        #region file system

        public BaseCommand GetFtpCommand(Common.E_FtpCommand cmdId)
        {
            // Hands the lookup to Server's handler table.
            return Server.GetFtpCommand(cmdId);
        }

        // Summary:
        /// <summary>
        /// wechselt das aktuelle (Unter-)Verzeichnis der Verbindung und sendet die Antwort
        /// </summary>
        public int ChangeDir(ClientConnection cc, string arguments)
        {
            try
            {
                string response;
                int ret;
                // The path is resolved only when arguments were given.
                string path = String.IsNullOrEmpty(arguments) ? null : GetLocalPath(cc, arguments);

                if (String.IsNullOrEmpty(arguments))
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R501_SyntaxErrorInParametersOrArguments);
                    ret = -2;
                }
                else if (path == null || !Directory.Exists(path))
                {
                    // Paths outside the base directory and missing folders get the same 550 reply,
                    // with the argument echoed as it was given.
                    response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing, false)
                               + " directory '" + arguments + "' not found";
                    ret = -3;
                }
                else
                {
                    // For example, with base 'D:\ftp' and subpath '\in', 'CWD ../out' resolves to
                    // 'D:\ftp\out' and stores '\out'.
                    cc.CurrentSubPath = GetSubPath(cc, path);
                    response = Common.CreateResponse(Common.E_ReplyCodes.R250_RequestedFileActionOkay_Completed, false)
                               + " CWD command successful (aktuelles Verzeichnis: " + cc.RefUserAccount.BaseDirectory + cc.CurrentSubPath + ")";
                    ret = 0;
                }

                cc.SendResponse(response);
                return ret;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                // On an exception the default 550 text is sent instead.
                cc?.SendResponse(Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing));
                return -1;
            }
        }

        // Summary:
        /// <summary>
        /// legt ein Verzeichnis an und sendet bei Erfolg 257, bei Fehler negativ (ohne Antwort)
        /// </summary>
        public int MakeDir(ClientConnection cc, string arguments)
        {
            try
            {
                // Failures return without a reply: -2 for no name, -3 for a path outside the base
                // directory, -4 for a name already used by a folder or file.
                if (String.IsNullOrEmpty(arguments)) return -2;

                string path = GetLocalPath(cc, arguments);
                if (path == null) return -3;
                if (Directory.Exists(path) || File.Exists(path)) return -4;

                Directory.CreateDirectory(path);

                // For example, 'MKD new' in '\in' replies with 257 "/in/new" created.
                string ftpPath = GetSubPath(cc, path).Replace('\\', '/');
                cc.SendResponse("257 \"" + ftpPath + "\" created");
                return 0;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return -1;
            }
        }

        public int RemoveDir(ClientConnection cc, string arguments, out string sInfo)
        {
            sInfo = null;

            try
            {
                string path = String.IsNullOrEmpty(arguments) ? null : GetLocalPath(cc, arguments);
                if (path == null)
                {
                    sInfo = "invalid directory '" + arguments + "'";
                    return -2;
                }

                // An empty subpath means the path is the base directory itself, e.g. 'RMD /' or
                // 'RMD .' while in the base.
                if (GetSubPath(cc, path).Length == 0)
                {
                    sInfo = "the base directory cannot be removed";
                    return -3;
                }

                if (!Directory.Exists(path))
                {
                    sInfo = "directory '" + arguments + "' not found";
                    return -4;
                }

                // Directory.Delete without recursion throws for a folder that is not empty, and
                // that message ends up in sInfo.
                Directory.Delete(path);
                return 0;
            }
            catch (Exception e)
            {
                sInfo = e.Message;
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return -1;
            }
        }

        public int FtpProcessDeleteFile(ClientConnection cc, string arguments, out string sInfo)
        {
            sInfo = null;

            try
            {
                // Null or empty arguments resolve to the current folder, which File.Exists rejects
                // with -3.
                string path = GetLocalPath(cc, arguments);
                if (path == null)
                {
                    sInfo = "invalid file name '" + arguments + "'";
                    return -2;
                }

                if (!File.Exists(path))
                {
                    sInfo = "file '" + arguments + "' not found";
                    return -3;
                }

                // The read-only flag is cleared first, because File.Delete throws on read-only
                // files.
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                File.Delete(path);
                return 0;
            }
            catch (Exception e)
            {
                sInfo = e.Message;
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return -1;
            }
        }

        public int FtpProcessRenameFile(ClientConnection cc, string oldName, string newName, out string sInfo)
        {
            sInfo = null;

            try
            {
                string oldPath = GetLocalPath(cc, oldName);
                string newPath = GetLocalPath(cc, newName);
                if (oldPath == null || newPath == null)
                {
                    sInfo = "invalid file name";
                    return -2;
                }

                // The target must be free, because neither File.Move nor Directory.Move
                // overwrites.
                if (File.Exists(newPath) || Directory.Exists(newPath))
                {
                    sInfo = "'" + newName + "' already exists";
                    return -3;
                }

                if (File.Exists(oldPath))
                {
                    File.Move(oldPath, newPath);
                }
                else if (Directory.Exists(oldPath) && GetSubPath(cc, oldPath).Length > 0)
                {
                    Directory.Move(oldPath, newPath);
                }
                else
                {
                    sInfo = "'" + oldName + "' not found";
                    return -4;
                }

                return 0;
            }
            catch (Exception e)
            {
                sInfo = e.Message;
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return -1;
            }
        }

        public int GetFileSize(ClientConnection cc, string arguments, out long fsize)
        {
            // fsize stays -1 on every failure.
            fsize = -1;

            try
            {
                string path = GetLocalPath(cc, arguments);
                if (path == null || !File.Exists(path)) return -2;

                fsize = new FileInfo(path).Length;
                return 0;
            }
            catch (Exception e)
            {
                Log?.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return -1;
            }
        }

        // Summary:
        /// <summary>
        /// liefert den vollständigen lokalen Pfad zu einem FTP-Pfad (absolut "/.." ab dem Basis-Verzeichnis oder relativ
        /// zum aktuellen Unterverzeichnis), NULL wenn der Pfad außerhalb des Basis-Verzeichnisses liegt
        /// </summary>
        private static string GetLocalPath(ClientConnection cc, string ftpPath)
        {
            // Nothing can be resolved without a connection, an account or a base directory.
            if (cc == null || cc.RefUserAccount == null || String.IsNullOrEmpty(cc.RefUserAccount.BaseDirectory)) return null;

            string baseDir = cc.RefUserAccount.BaseDirectory.TrimEnd('\\');
            string arg = (ftpPath ?? string.Empty).Trim().Replace('/', '\\');
            // A leading slash counts from the base directory and anything else from the current
            // subfolder. For example, with base 'D:\ftp' and subpath '\in', '/out' gives
            // 'D:\ftp\out' and 'x.txt' gives 'D:\ftp\in\x.txt'.
            string path = arg.StartsWith("\\", StringComparison.Ordinal)
                ? baseDir + arg
                : baseDir + cc.CurrentSubPath + "\\" + arg;

            string basePath = GetFullBasePath(cc);
            // GetFullPath folds '.' and '..', so '/../x' becomes 'D:\x' and is rejected below.
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, '\\');

            if (String.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)) return fullPath;

            // The separator after the base keeps a sibling such as 'D:\ftp2' from passing as
            // inside 'D:\ftp'.
            return fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        private static string GetFullBasePath(ClientConnection cc)
        {
            // Normalized the same way as fullPath in GetLocalPath, so the two can be compared and
            // cut by length.
            return Path.GetFullPath(cc.RefUserAccount.BaseDirectory.TrimEnd('\\') + "\\").TrimEnd(Path.DirectorySeparatorChar, '\\');
        }

        // Summary:
        /// <summary>
        /// Unterverzeichnis (z.B. "\sub\dir") eines vollständigen Pfades im Basis-Verzeichnis, "" für das Basis-Verzeichnis
        /// </summary>
        private static string GetSubPath(ClientConnection cc, string fullPath)
        {
            // Expects a path that GetLocalPath accepted and cuts off the base length, e.g.
            // 'D:\ftp\in\new' gives '\in\new' and the base itself gives ''.
            return fullPath.Substring(GetFullBasePath(cc).Length).Replace(Path.DirectorySeparatorChar, '\\');
        }

        #endregion

        private static FtpLoggingService Log
        {
            // Can be null, so every use goes through ?. or a null check.
            get { return Server.LoggingService; }
        }

        private void _item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Änderungen der Accounts und Verbindungen mit deren Objekt als Sender weiter geben
            NotifyPropertyChanged(sender, e.PropertyName);
        }

        #endregion
    }
}
