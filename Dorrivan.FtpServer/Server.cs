/*
 * Runs a set of FTP sites behind one configuration object that is saved and loaded as XML with
 * DataContractSerializer. Create is the entry point: it stores process-wide settings in static
 * fields, loads or creates the configuration file, attaches the caller's handlers, calls Init to
 * wrap and auto-start the sites, and then starts a background thread that pings every client
 * connection. Property and connection events raised by each FtpSite are passed on through the
 * server's own PropertyChanged and EventConnectionsChanged. Lookup, account and site methods work
 * on the shared _ftpSites list and report outcomes as EReturn codes; most of them log exceptions
 * instead of throwing them. A static command list shared by all instances is filled once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

using System.Xml;

using Dorrivan.Tools.Common;
using Dorrivan.Tools.Files;
using Dorrivan.FtpServer.Commands;
using Dorrivan.Services.CommonInterfaces;

namespace Dorrivan.FtpServer
{
    /// <summary>
    /// Only the fields marked DataMember (sites, name, version) are written by SaveConfiguration.
    /// Static settings, IsRunning and event subscriptions are not stored, and Create and Init
    /// restore them at runtime.
    /// </summary>
    [DataContract]
    public sealed class Server : Base
    {
        public delegate void DelegateStatusChanged(object sender, object info);

        /// <summary>
        /// Status codes that most methods return as Int32. Callers also see -2, built as Error - 1:
        /// Init returns it when no IP address is found, and DeleteSite returns it when the site
        /// could not be removed from the list.
        /// </summary>
        public enum EReturn
        {
            Error = -1,
            Ok = 0,
            ClientConnectionLost = 1
        }

        public enum EFtpMode { Aktiv, Passiv };
        public enum EUserInfoTyp { Info, Error, Warn };

        #region member

        public const string AppConfigKeySupportMELAtrace = "RemoteSupportMELAtrace";
        public const string GuiIdentFtpManagement = "FtpGui";
        public const string GuiIdentMontageMon = "MontageGui";
        private static int? _anzahlZusaetzlicheZeichenfuerResponses;
        private static bool _notifyDataConnDataPort;
        private static bool _notifyUpdateSentAndReceivedBytes;
        private static int? _ctlrConnectionTimeoutSec;
        /// <summary>
        /// Extensions without a leading dot, compared case-insensitively by IsMelaViewGraphFile;
        /// null until a caller sets GraphFileExtensions.
        /// </summary>
        private static string[] _graphFileExtensions;
        /// <summary>
        /// Shared by every method here; many call it without a null check, so it has to be set
        /// (normally by Create) before they run.
        /// </summary>
        private static FtpLoggingService _loggingService;
        private static int _networkStreamReceiveBufferSize;
        private static int _networkStreamSendBufferSize;
        private static IServerOwner _serverOwner;
        /// <summary>
        /// Name of the subfolder that CreateNewStackPath appends to the directory of the original
        /// file.
        /// </summary>
        private static string _subFolderNameDoubleTxtPrtFiles;
        /// <summary>
        /// Shared by every Server instance. CreateFtpCommandList fills it once, and GetFtpCommand
        /// searches it by command Id.
        /// </summary>
        private static readonly List<BaseCommand> FtpCommands = new List<BaseCommand>();
        /// <summary>
        /// Not a DataMember, so a loaded configuration starts with false.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// The sites are persisted, but the handlers attached to them are not, so the copy
        /// constructor, AddFtpSite and Init each subscribe to the sites they create.
        /// </summary>
        [DataMember]
        private List<FtpSite> _ftpSites = new List<FtpSite>();

        [DataMember]
        private string _name;

        [DataMember]
        private string _version = "1.0";

        #endregion

        #region constructor

        /// <summary>
        /// Ensures the shared command list exists. LoadConfiguration does not use the deserialized
        /// object as it is; it passes it through the copy constructor, which also builds the list
        /// and subscribes to the sites' events.
        /// </summary>
        public Server()
        {
            // KEINE Liste FtpSites anlegen (für Deserialisierung)
            CreateFtpCommandList();
        }

        /// <summary>
        /// Passing false leaves the shared command list untouched, so GetFtpCommand finds nothing
        /// until another constructor has filled it.
        /// </summary>
        public Server(bool createFtpCommandList)
        {
            if (createFtpCommandList) CreateFtpCommandList();
        }

        /// <summary>
        /// Creates a server with no sites under the given name; Create uses it when no
        /// configuration could be loaded.
        /// </summary>
        public Server(string name)
        {
            _name = name;
            CreateFtpCommandList();
        }

        /// <summary>
        /// Copies the name and wraps each site of b in a new FtpSite, then subscribes this server
        /// to the copy's PropertyChanged and connection events so site changes are passed on. The
        /// first notification announces the cleared list and the second the filled one. Any
        /// exception is swallowed without logging, which can leave the list only partly filled.
        /// </summary>
        public Server(Server b)
        {
            try
            {
                CreateFtpCommandList();

                _name = b._name;
                _ftpSites.Clear();
                NotifyPropertyChanged(m => FtpSites);

                foreach (var site in b._ftpSites)
                {
                    var newSite = new FtpSite(site);
                    newSite.PropertyChanged += _FtpSite_PropertyChanged;
                    newSite.EventConnectionChanged += _ftpSite_EventConnectionsChanged;
                    FtpSites.Add(newSite);
                }

                NotifyPropertyChanged(m => FtpSites);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region event

        /// <summary>
        /// Passes FtpSite connection changes on with this server as sender. Create assigns the
        /// caller's handler here, and DoWorkPing raises it with add false when a ping fails.
        /// </summary>
        public event FtpSite.EventHandlerConnectionsChanged EventConnectionsChanged;

       
        #endregion

        #region property

        public static int? AnzahlZusaetzlicheZeichenfuerResponses
        {
            get { return _anzahlZusaetzlicheZeichenfuerResponses; }
            set { _anzahlZusaetzlicheZeichenfuerResponses = value; }
        }

        /// <summary>
        /// Set only by Create; null when the caller passed no timeout.
        /// </summary>
        public static int? CtrlConnectionTimeoutSec
        {
            get { return _ctlrConnectionTimeoutSec; }
        }

        public static string[] GraphFileExtensions
        {
            get { return _graphFileExtensions; }
            set { _graphFileExtensions = value; }
        }

        public static FtpLoggingService LoggingService
        {
            get { return _loggingService; }
            set { _loggingService = value; }
        }

        public static bool BridaVan { get; set; }

        /// <summary>
        /// Init sets this and the send buffer size from its arguments; both are shared by every
        /// server in the process.
        /// </summary>
        public static int NetworkStreamReceiveBufferSize
        {
            get { return _networkStreamReceiveBufferSize; }
            set { _networkStreamReceiveBufferSize = value; }
        }

        public static int NetworkStreamSendBufferSize
        {
            get { return _networkStreamSendBufferSize; }
            set { _networkStreamSendBufferSize = value; }
        }

        /// <summary>
        /// Set only by Create, together with NotifyUpdateSentAndReceivedBytes.
        /// </summary>
        public static bool NotifyUpdateDataConnectionDataPort
        {
            get { return _notifyDataConnDataPort; }
        }

        public static bool NotifyUpdateSentAndReceivedBytes
        {
            get { return _notifyUpdateSentAndReceivedBytes; }
        }

        public static bool RemoteSupportMELAtrace { get; set; }

        public static string ResponseCodeCDUP { get;set;}

        /// <summary>
        /// Set only by Create; null before Create has run.
        /// </summary>
        public static IServerOwner ServerOwner
        {
            get { return _serverOwner; }
        }

        public static Encoding StreamEncoding { get; set; }

        public static string SubFolderNameDoubleTxtPrtFiles
        {
            get { return _subFolderNameDoubleTxtPrtFiles; }
            set { _subFolderNameDoubleTxtPrtFiles = value; }
        }

        public List<FtpSite> FtpSites
        {
            get { return _ftpSites; }
            set
            {
                _ftpSites = value;
                NotifyPropertyChanged(m => FtpSites);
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
        /// True only when there is at least one site and no site has AutoStart false; for example,
        /// AutoStart values true, true, false give false. A null or empty list also gives false.
        /// The setter writes the value into every site's AutoStart and does nothing when the list
        /// is null.
        /// </summary>
        public bool IsStartingAllSitesAutomatically
        {
            get
            {
                if (_ftpSites == null || _ftpSites.Count == 0) return false;
                return !_ftpSites.Where(o => o.AutoStart == false).Select(o => o.AutoStart).Any();
            }
            set
            {
                if (_ftpSites != null)
                {
                    foreach (FtpSite r in _ftpSites)
                    {
                        r.AutoStart = value;
                    }
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyPropertyChanged(m => Name);
            }
        }

        #endregion

        #region methods

        #region static

        /// <summary>
        /// Builds the running server in a fixed order. The static settings and logging service are
        /// stored first, because LoadConfiguration and Init log through them. The configuration is
        /// then loaded, or created and saved when loading yields null. Handlers are attached next,
        /// Init starts the auto-start sites, and the ping thread starts last, only after Init
        /// returned Ok.
        /// </summary>
        public static Server Create(string appDir, ILoggingServiceCommon lService, string cfgFilePath, int networkStreamReceiveBufferSize,
            int networkStreamSendBufferSize, string context, PropertyChangedEventHandler handler, FtpSite.EventHandlerConnectionsChanged connectionsChangedHandler,
            IServerOwner serverOwner, bool notifyUpdateSentAndReceivedBytes, bool notifyDataConnDataPort, int? ctlrConnectionTimeoutSec, ref string userInfo)
        {
            Server ret = null;

            try
            {
                _serverOwner = serverOwner;

                // Null when lService is not an FtpLoggingService, and every later log call in this
                // class then depends on that.
                _loggingService = lService as FtpLoggingService;

                _notifyUpdateSentAndReceivedBytes = notifyUpdateSentAndReceivedBytes;
                _notifyDataConnDataPort = notifyDataConnDataPort;
                _ctlrConnectionTimeoutSec = ctlrConnectionTimeoutSec;

                //===================================================================

                ret = LoadConfiguration(cfgFilePath);
                // A missing or unreadable file both yield null, so a new server named after the
                // context is used and written back. FileMode.Create in SaveConfiguration
                // overwrites an unreadable file.
                if (ret == null)
                {
                    ret = new Server(context);
                    SaveConfiguration(ret, cfgFilePath);
                }

                // The stored name is always replaced by context, even for a loaded configuration.
                ret.Name = context;

                // hier wieder die events hinzufügen !!!
                // beim serialisieren können diese nicht serialisiert werden!
                ret.PropertyChanged += handler;
                // Plain assignment rather than +=, so any handler subscribed earlier is replaced;
                // this is possible because the event is declared in this class.
                ret.EventConnectionsChanged = connectionsChangedHandler;

                //================================================
                // initialisierung
                //================================================
                // lädt die ftp-site-konfiguration und starten die site's
                Int32 retInit = ret.Init(networkStreamReceiveBufferSize, networkStreamSendBufferSize);
                // Init returns -2 (Error - 1) when no IP address is available, and only that case
                // fills userInfo with the bilingual message. Every result other than Ok throws, so
                // the ping thread is not started.
                if (retInit != (Int32)EReturn.Ok)
                {
                    if (retInit == (Int32)EReturn.Error - 1) userInfo = @"It was not found a valid network IP address. Please fix this problem and after restart the FTP server or the computer again." +
                                                             "\n\n" +
                                                             @"Es wurde(n) keine gültige(n) Netzwerk-IP-Adresse(n) gefunden. Bitte beheben Sie das Problem und starten danach den FTP-Server oder den Rechner neu."                        ;

                    throw new Exception("_server.Init('not a valid IP address was found') failed:" + retInit);
                }
                // The server is passed as the thread argument. IsBackground lets the process exit
                // while DoWorkPing is still looping.
                new Thread(DoWorkPing) { IsBackground = true }.Start(ret);

                return ret;
            }
            catch (Exception e)
            {
                // The exception is logged and ret is returned as it stands. After a failing Init
                // the caller still receives the loaded server, so a non-null result alone does not
                // show that the sites started; null means no server object was obtained.
                if (_loggingService != null) _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return ret;
            }
        }

        /// <summary>
        /// Erzeugt einen neuen Stack-Dateinamen aus der übergeben Server-Stack-Datei.
        /// Basisverzeichnis und der Dateiname eines Stack-Datei-Pfades, z.B.: X:\xxx\205\S1.txt,
        /// wird Dateinamen einfach eine Zahl hinzugefügt, z.B.: X:\xxx\205\S1_1.txt,
        /// ist diese Datei bereits druch eine vorherige DoublePrint(ohne Zahl) vorhanden,
        /// wird die Zahl um 1 erhöht, z.B. X:\xxx\205\S1_3.txt.
        /// Ist der Schlüssel "SubFolderNameDoubleTxtPrtFiles" gesetzt (z.B. S025),
        /// wird im Stack-Verzeichnis analog dam GFP2 ein Unterrodner "SUbFolderNameStackFile"
        /// geprüft bzw. neu erstellt. Somit werden Doubleprints eines Devices gesammelt,
        /// und ein Überspringen der Verbindungsknoten kann erreicht werden.
        /// </summary>
        /// <param name="originPath"></param>
        /// <returns></returns>
        public static string CreateNewStackPath(string originPath)
        {
            try
            {
                // Trailing backslashes are removed before the existence test. Any path that does
                // not name an existing file returns null and creates nothing.
                originPath = originPath.TrimEnd(new Char[] { '\\' });

                if (File.Exists(originPath))
                {
                    // z.B.: X:\xxx\205\s1.txt

                    String dir = Path.GetDirectoryName(originPath);
                    // The directory is normalized to exactly one trailing backslash before the
                    // subfolder name is appended, so X:\xxx\205 becomes X:\xxx\205\ and then
                    // X:\xxx\205\Doubleprints when the subfolder name is Doubleprints.
                    dir = dir.TrimEnd(new Char[] { '\\' });
                    dir += "\\"; // X:\xxx\205

                    String ext = Path.GetExtension(originPath); // .txt
                    String name = Path.GetFileNameWithoutExtension(originPath); // s1

                    // Either branch leaves dir pointing at the subfolder. CreateDirectory returns
                    // the full path, and the else branch appends the name; the separator is
                    // normalized again below in both cases.
                    if (!Directory.Exists(dir + SubFolderNameDoubleTxtPrtFiles))
                    {
                        // das Unterverzeichnis existiert noch nicht (einmalig)
                        dir = Directory.CreateDirectory(dir + SubFolderNameDoubleTxtPrtFiles).FullName;
                        // The subfolder is created at most once per directory; later calls take
                        // the else branch.
                        _loggingService.InfoFormat(typeof(Server), "{0}: Directory '{1}' successful created", MethodBase.GetCurrentMethod().Name, dir);
                    }
                    else
                    {
                        dir += SubFolderNameDoubleTxtPrtFiles; // X:\xxx\205\Doubleprints
                    }

                    

                    dir = dir.TrimEnd(new Char[] { '\\' });
                    dir += "\\"; // X:\xxx\205\Doubleprints

                    // Files.CreateUniqueFileName picks the name inside dir from the base name,
                    // extension and "_" separator. A null or empty result is turned into an
                    // exception, so the method logs and returns null.
                    String uniqueName = Files.CreateUniqueFileName(dir, name, ext, "_");

                    if (String.IsNullOrEmpty(uniqueName)) throw new Exception("CreateUniqueFileName() failed");

                    // The result joins directory, unique name and original extension; for
                    // X:\xxx\205\S1.txt it is a path inside X:\xxx\205\Doubleprints\ that ends in
                    // .txt.
                    return dir + uniqueName + ext;
                }

                return null;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Fills dInfos with pairs of path and child count for browsing. An existing directory
        /// yields a ".." entry with a null count, followed by its subdirectories, each with a
        /// trailing backslash. An empty or non-existent path yields the writable drives instead.
        /// Returns 0 for a directory listing or an empty path, 1 when a non-empty path did not
        /// exist, and -1 on an unexpected error, in which case dInfos is left unchanged.
        /// </summary>
        public static Int32 GetDirInfos(String path, ref KeyValuePair<String, Int32?>[] dInfos)
        {
            try
            {
                Int32 retInt = 0;
                List<String> listDirs = new List<String>();
                List<KeyValuePair<String, Int32?>> listInfos = new List<KeyValuePair<String, Int32?>>();
                String[] _dirs = null;

                // A bare drive such as C: becomes C:\ so that it names the root of the drive
                // rather than the drive's current directory.
                if (!String.IsNullOrEmpty(path) && path.Length == 2 && path[1] == ':')
                {
                    path += "\\";
                }

                if (String.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    // Laufwerke zurück geben

                    _dirs = Files.GetLogicalWriteableDrives();
                    if (_dirs != null) listDirs.AddRange(_dirs);

                    retInt = String.IsNullOrEmpty(path) ? 0 : 1;
                }
                else
                {
                    // ein Verzeichnis wurde übergeben

                    // zuerst ein Eintrag für ein vorheriges Verzeichnis
                    listInfos.Insert(0, new KeyValuePair<String, Int32?>("..", null));

                    // An unreadable directory leaves only the ".." entry instead of failing the
                    // call.
                    try
                    {
                        _dirs = Directory.GetDirectories(path);
                        if (_dirs.GetLength(0) > 0)
                        {
                            foreach (String dir in _dirs)
                            {
                                listDirs.Add(dir + @"\");
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // Each count is files plus subdirectories, so 3 files and 2 folders give 5 and an
                // empty directory gives 0. A directory whose files or subdirectories cannot be
                // read is left out entirely, never listed with a partial count.
                foreach (var dir in listDirs)
                {
                    Int32? countDir = null;
                    _dirs = null;

                    try
                    {
                        _dirs = Directory.GetFiles(dir);
                        if (_dirs.GetLength(0) > 0)
                        {
                            countDir = _dirs.GetLength(0);
                        }
                        else
                        {
                            countDir = 0;
                        }
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }

                    try
                    {
                        _dirs = Directory.GetDirectories(dir);
                        if (_dirs.GetLength(0) > 0)
                        {
                            if (countDir.HasValue)
                            {
                                countDir += _dirs.GetLength(0);
                            }
                            else
                            {
                                countDir = _dirs.GetLength(0);
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }

                    listInfos.Add(new KeyValuePair<String, Int32?>(dir, countDir));
                }

                dInfos = listInfos.ToArray();

                return retInt;
            }
            catch (Exception e)
            {
                _loggingService.Info(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// Liefert zu einer eindeutigen ID ein FTP-Kommando-Objekt.
        /// </summary>
        public static BaseCommand GetFtpCommand(Common.E_FtpCommand cmdId)
        {
            try
            {
                // Single throws when two commands share an Id; the catch then logs and returns
                // null, the same result as no match.
                IEnumerable<BaseCommand> result = FtpCommands.Where(o => o.Id == cmdId);
                return result.Any() ? result.Single() : null;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null or empty path, or on error such as GraphFileExtensions not being
        /// set. Otherwise it returns true when the extension matches a configured one ignoring
        /// case; for example, report.ABC matches a configured abc.
        /// </summary>
        public static Boolean? IsMelaViewGraphFile(String path)
        {
            try
            {
                if (String.IsNullOrEmpty(path)) return null;

                String ext = Path.GetExtension(path); // ergibt z.B.: .melaview
                // The dot is removed first, so configured entries must be stored as abc, not .abc.
                ext = ext.TrimStart(new Char[] { '.' });
                return _graphFileExtensions.Where(o => o.ToUpper() == ext.ToUpper()).Any();
            }
            catch (Exception e)
            {
                if (_loggingService != null)
                {
                    _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                }

                return null;
            }
        }

        // Summary:
        /// <summary>
        /// der FTP-Server wird aus der übergebenen Datei geladen
        /// </summary>
        public static Server LoadConfiguration(string filePath)
        {
            // Declared outside the try so the catch can close the stream when reading or
            // deserializing fails.
            FileStream fs = null;

            try
            {
                // A missing file returns null without logging; Create handles it the same way as a
                // load error.
                if (!File.Exists(filePath)) return null;

                var ser = new DataContractSerializer(typeof(Server));
                fs = File.Open(filePath, FileMode.Open);

                Server data;
                using (XmlReader r = XmlReader.Create(fs))
                {
                    // The deserialized object is passed through the copy constructor, which builds
                    // the command list, copies each site and subscribes to their events.
                    data = new Server((Server)ser.ReadObject(r));
                }

                fs.Close();
                fs.Dispose();

                // Each site's ResetRuntimeMemberValues runs with true before the server is
                // returned.
                data.ResetRuntimeMemberValues(true);

                return data;
            }
            catch (Exception e)
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }

                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// der FTP-Server wird in der übergebenen Datei gespeichert
        /// </summary>
        public static Int32 SaveConfiguration(Server s, string filePath)
        {
            try
            {
                // Writes only the DataMember fields (sites, name and version). FileMode.Create
                // truncates an existing file before writing.
                var ser = new DataContractSerializer(typeof(Server));
                using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                using (XmlWriter w = XmlWriter.Create(fs))
                {
                    ser.WriteObject(w, s);
                }
                fs.Close();
                fs.Dispose();

                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                _loggingService.Error(s.GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        #endregion

        /// <summary>
        /// Adds a copy of s, never s itself, so the caller has to use the returned object. The copy
        /// must have Id 0; it gets one more than the largest existing Id, so Ids 1 and 4 give 5 and
        /// an empty list gives 1, and this server subscribes to its events. Returns null on error,
        /// including an Id other than 0. IP and port are not compared with existing sites.
        /// </summary>
        public FtpSite AddFtpSite(FtpSite s)
        {
            try
            {
                var site = new FtpSite(s);

                if (site.Id != 0) throw new Exception("ID muss '0' sein!");

                IEnumerable<int> ids = _ftpSites.Select(o => o.Id);
                int maxId = ids.Any() ? ids.Max() : 0;

                site.Id = maxId + 1;
                site.PropertyChanged += _FtpSite_PropertyChanged;
                site.EventConnectionChanged += _ftpSite_EventConnectionsChanged;

                _ftpSites.Add(site);

                return site;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// beendet den FTP-Server
        /// </summary>
        public Int32 Close()
        {
            // Detaches the connection handler before stopping each site, so connection events the
            // site raises while stopping are not passed on. The first exception stops the loop and
            // returns -1 without logging, and the sites after it stay open.
            try
            {
                foreach (var site in _ftpSites)
                {
                    site.EventConnectionChanged -= _ftpSite_EventConnectionsChanged;

                    site.StopListening();
                    site.Close();
                }

                return (Int32)EReturn.Ok;
            }
            catch (Exception)
            {
                return (Int32)EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// Löscht einen Benutzer aus einer ftp-site
        /// </summary>
        public Int32 DeleteAccount(Int32 siteId, Int32 accountId)
        {
            // Returns the site's own result code; an unknown site Id is logged and gives -1.
            try
            {
                FtpSite site = GetFtpSite(siteId);
                if (site == null) throw new Exception("GetFtpSite(" + siteId + ") gets NULL");

                return site.DeleteAccount(accountId);
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// Löscht eine ftp-site
        /// </summary>
        public Int32 DeleteSite(Int32 siteId)
        {
            // Clears the site's account list and detaches the connection handler before removing
            // the site; its PropertyChanged subscription is kept. Returns -2 when Remove does not
            // find the object and -1 when no site has the Id.
            try
            {
                FtpSite site = GetFtpSite(siteId);
                if (site == null) throw new Exception("GetFtpSite(" + siteId + ") gets NULL");

                if (site.MoeglicheUserAccounts != null)
                {
                    site.MoeglicheUserAccounts.Clear();
                }

                site.EventConnectionChanged -= _ftpSite_EventConnectionsChanged;

                return _ftpSites.Remove(site) ? (Int32)EReturn.Ok : (Int32)EReturn.Error - 1;
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// Liefert die FTP-Site abhängig das übergebenen Flag zurück, bzw. die konfigurierten Accounts.
        /// Es kann auch nur die Accounts, der jeweiligen FTP-Site als 'KeyValuePair' zurück geliefert werden.
        /// </summary>
        public KeyValuePair<FtpSite, Account>[] GetAlleMoeglichenUserAccounts(FtpSite site, Boolean? flagDorrivanUser)
        {
            // A given site limits the result to the list entry with the same Id (matched by Id,
            // not by reference). flagDorrivanUser null returns every account; otherwise only
            // accounts whose DorrivanUser equals it are returned. A site with a null account list
            // makes the whole call return null.
            try
            {
                if (_ftpSites == null) return null;

                var list = new List<KeyValuePair<FtpSite, Account>>();

                // alle FtpSite's auslesen
                foreach (FtpSite fs in _ftpSites)
                {
                    if (site != null)
                    {
                        // nur Accounts von einer übergebenen FTP-Site
                        if (fs.Id != site.Id) continue;
                    }

                    foreach (Account ac in fs.MoeglicheUserAccounts)
                    {
                        if (flagDorrivanUser == null || ac.DorrivanUser == flagDorrivanUser.Value)
                        {
                            list.Add(new KeyValuePair<FtpSite, Account>(fs, ac));
                        }
                    }
                }

                return list.ToArray();
            }
            catch (Exception e)
            {
                _loggingService.Info(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// gibt den zur IP angemeldeten Benutzer (alle FTP-Sites) zurück
        /// </summary>
        public Account GetConnectedAccountByIp(String deviceIpAddr)
        {
            // Sites are searched in list order, and the first connected account found for the IP
            // is returned.
            try
            {
                if (_ftpSites == null || FtpSites.Count == 0) return null;

                foreach (var fs in _ftpSites)
                {
                    Account a = fs.GetConnectedAccount(deviceIpAddr);
                    if (a != null) return a;
                }

                return null;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// gibt alle Connection-Objekt (alle FTP-Sites) zurück
        /// </summary>
        public ClientConnection[] GetConnections()
        {
            // Returns null rather than an empty array when no site has a connection; DoWorkPing
            // uses this to choose its longer wait.
            try
            {
                var list = new List<ClientConnection>();

                foreach (FtpSite fs in _ftpSites)
                {
                    list.AddRange(fs.ClientConnections.ToArray());
                }

                if (list.Any()) return list.ToArray();
                return null;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// liefert die ftp-site zurück, anhand der übergebenen IP + Port und speichert diese in site
        /// </summary>
        public Int32 GetFtpSite(String ipAddr, Int32 port, ref FtpSite site)
        {
            // Three outcomes: 0 with site set when exactly one site has this IP and port; 1
            // (ClientConnectionLost) with site unchanged when none matches; -1 with site set to
            // null when several match and Single throws.
            try
            {
                IEnumerable<FtpSite> sites = _ftpSites.Where(o => o.IpAddr == ipAddr && o.TcpPort == port);
                if (!sites.Any())
                {
                    return (Int32)EReturn.ClientConnectionLost;
                }

                site = sites.Single();
                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                site = null;
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// liefert die ftp-site zurück, anhand der übergebenen IP + Port
        /// </summary>
        public FtpSite GetFtpSite(String ipAddr, Int32 port)
        {
            // The same lookup without a code: null for no match and also for duplicates.
            try
            {
                IEnumerable<FtpSite> sites = _ftpSites.Where(o => o.IpAddr == ipAddr && o.TcpPort == port);
                if (!sites.Any()) return null;

                return sites.Single();
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// liefert die ftp-site zurück, anhand der übergebenen ID
        /// </summary>
        public FtpSite GetFtpSite(Int32 id)
        {
            // Null both when no site has the Id and when several do.
            try
            {
                IEnumerable<FtpSite> sites = _ftpSites.Where(o => o.Id == id);
                return !sites.Any() ? null : sites.Single();
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// liefert die ftp-site zurück, anhand des übergebenen Accounts
        /// </summary>
        public FtpSite GetFtpSiteByAccount(Account account)
        {
            // A site is returned only if its Id equals account.IdFtpSite and its account list
            // holds an account with the same Id. A null account ends in the catch and returns
            // null.
            try
            {
                if (_ftpSites == null) return null;

                foreach (FtpSite fs in _ftpSites)
                {
                    if (fs.Id != account.IdFtpSite) continue;
                    if (fs.MoeglicheUserAccounts == null) continue;

                    foreach (var acc in fs.MoeglicheUserAccounts)
                    {
                        if (acc.Id != account.Id) continue;
                        return fs;
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }


        // Summary:
        /// <summary>
        /// startet den FTP-Server
        /// </summary>
        public Int32 Init(int networkReceiveBufferSize, int networkSendBufferSize)
        {
            // Each site is replaced by a new FtpSite copy, and this server subscribes to that
            // copy, so the handlers belong to the objects that stay in the list. Sites with
            // AutoStart are started; a failed start is only logged and the loop continues.
            try
            {
                _networkStreamReceiveBufferSize = networkReceiveBufferSize;
                _networkStreamSendBufferSize = networkSendBufferSize;

                if (FtpSites != null && FtpSites.Count > 0)
                {
                    for (Int32 i = 0, count = FtpSites.Count; i < count; i++)
                    {
                        FtpSites[i] = new FtpSite(FtpSites[i]);
                        FtpSites[i].EventConnectionChanged += _ftpSite_EventConnectionsChanged;
                        FtpSites[i].PropertyChanged += _FtpSite_PropertyChanged;

                        if (FtpSites[i].AutoStart)
                        {
                            Int32 retInt = StartStopSite(FtpSites[i], true);

                            if (retInt != (Int32)EReturn.Ok)
                            {
                                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " StartStopSite("
                                    + FtpSites[i].IpAddr + "/" + FtpSites[i].TcpPort + ") failed: " + retInt);
                            }
                            else
                            {
                                _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " Start-FTP-Site ("
                                    + FtpSites[i].IpAddr + "/" + FtpSites[i].TcpPort + ") OK: " + retInt);
                            }
                        }
                    }
                }

                // The IP check runs after the sites were started, so -2 can be returned while some
                // sites are already listening.
                if (Net.GetIpAdresses() == null) return (Int32)EReturn.Error - 1;

                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        /// <summary>
        /// Returns false when the site is not running and null on error, including an unknown site
        /// Id.
        /// </summary>
        public Boolean? IsUsedCurrentAccount(Int32 siteId, Int32 accountId)
        {
            try
            {
                FtpSite site = GetFtpSite(siteId);
                if (site == null) throw new Exception("GetFtpSite() returned  NULL");
                if (!site.IsRunning) return false;

                Int32 retOldAccountId = 0;
                Account acc = site.GetConnectedAccount(accountId, ref retOldAccountId);

                // GetConnectedAccount reports -1 when no older account Id is pending. Any other
                // value names an old account, whose connection is closed and removed here before
                // the result is returned.
                if (retOldAccountId != -1)
                {
                    // ein ClientConnection-Objekt (für Ping) ist noch anhängig (weil der Device nicht weg gefallen ist),
                    // aber es wurde ein neuer Account erstellt und gestartet der auch definitiv wieder angemeldet wird,
                    // dann bitte das ClientConnection-Objekt entfernen
                    _loggingService.Warn(GetType(), MethodBase.GetCurrentMethod().Name + " GetConnectedAccount() returned an old account ID: " + retOldAccountId);
                    ClientConnection oldClientCon = site.GetCurrentConnection(retOldAccountId);
                    if (oldClientCon != null)
                    {
                        site.CloseAndRemoveClientConnection(oldClientCon);
                        _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " ClientConnection object removed from FtpSite");
                    }
                }

                return acc != null;
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike the overload that takes an account Id, an unknown site gives false here, not
        /// null.
        /// </summary>
        public Boolean? IsUsedCurrentAccount(Int32 siteId, String ipAddr)
        {
            try
            {
                FtpSite site = GetFtpSite(siteId);
                if (site == null || !site.IsRunning) return false;

                Account acc = site.GetConnectedAccount(ipAddr);

                return acc != null;
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return null;
            }
        }

        // Summary:
        /// <summary>
        /// Entfernt den Device mit dem Übergebenen Username (bzw. wird der ControlSocket geschlossen).
        /// </summary>
        public Int32 RemoveDevice(Account accClient)
        {
            // Finds the account's site, then that account's current connection, then closes and
            // removes the connection. Any missing link or non-Ok close result is logged and gives
            // -1.
            try
            {
                if (accClient == null) throw new Exception("parameter 'accClient' is NULL");

                FtpSite site = GetFtpSiteByAccount(accClient);
                if (site == null) throw new Exception("Server.GetFtpSiteByAccount() returned NULL");

                ClientConnection clientCon = site.GetCurrentConnection(accClient.Id);
                if (clientCon == null) throw new Exception("FtpSite.GetCurrentConnection() returned NULL");

                Int32 retInt = site.CloseAndRemoveClientConnection(clientCon);
                if (retInt != (Int32)EReturn.Ok) throw new Exception("RemoveClientConnection(" + accClient.UserName + ") failed: " + retInt);

                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        /// <summary>
        /// Resets the account's runtime values and rebuilds the connection's program header and
        /// footer; both steps only log a warning on failure. Returns 1 (ClientConnectionLost) when
        /// the account has no current connection, which skips the header step, and -1 when the site
        /// or account is missing.
        /// </summary>
        public Int32 ResetCurrentDevicePrgState(Account accClient)
        {
            try
            {
                if (accClient == null) throw new Exception("parameter 'acc' is NULL");

                FtpSite site = GetFtpSiteByAccount(accClient);
                if (site == null) throw new Exception("Server.GetFtpSiteByAccount() returned NULL");

                Account acc = site.GetAccount(accClient.Id);
                if (acc == null) throw new Exception("siteSrv.GetAccount() returned NULL");

                // Alte Werte entfernen
                Int32 retInt = acc.ResetRuntimeMemberValues(false);
                if (retInt != (Int32)EReturn.Ok)
                {
                    _loggingService.Warn(typeof(Server), MethodBase.GetCurrentMethod().Name + " ResetRuntimeMemberValues() failed: " + retInt);
                }

                ClientConnection clientCon = site.GetCurrentConnection(acc.Id);
                if (clientCon == null)
                {
                    _loggingService.Warn(typeof(Server), MethodBase.GetCurrentMethod().Name + " GetCurrentConnection(" + accClient.UserName + ") returned NULL");
                    return (Int32)EReturn.ClientConnectionLost;
                }

                // Prg.Header's und Prg.Footer's konstruieren
                retInt = clientCon.CreateNewPrgHeaderFooter();
                if (retInt != (Int32)EReturn.Ok)
                {
                    _loggingService.Warn(typeof(Server), MethodBase.GetCurrentMethod().Name + "CreateNewPrgHeaderFooter() failed: " + retInt);
                }

                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// setzt alle RuntimeMemberValues aller FtpSites wieder zurück
        /// </summary>
        public Int32 ResetRuntimeMemberValues(Boolean clearConnectionList)
        {
            // The first site that throws stops the loop and gives -1; sites before it stay reset.
            try
            {
                foreach (FtpSite fs in _ftpSites)
                {
                    fs.ResetRuntimeMemberValues(clearConnectionList);
                }

                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// startet bzw. beendet eine ftp-site 
        /// </summary>
        public Int32 StartStopSite(FtpSite s, bool start)
        {
            // No exception handling here: a null site, or an exception from the site, reaches the
            // caller.
            return start ? s.StartListening() : s.StopListening();
        }

        // Summary:
        /// <summary>
        /// versucht einen Account zu aktualisieren / speichern, gibt 0 ab Erfolg & -1 bei Fehler zurück
        /// </summary>
        public Int32 UpdateDataAccount(FtpSite newSite, ref Account newData)
        {
            // Two modes. With newSite null, every listed field of newData, runtime fields
            // included, is copied onto the account with newData.Id in site newData.IdFtpSite; an
            // unknown account ends in the catch. With newSite set, the account is deleted from its
            // current site and newData is added to the site with newSite's Id, after its IdFtpSite
            // has been rewritten.
            try
            {
                FtpSite site;
                Int32 retInt;

                // Account mit ID in einer neuen FtpSite updaten
                // wird keine ID mitgegeben wird ein neuer Account erstellt

                if (newSite == null)
                {
                    // ohne neue FTP-Site, einfach den Account updaten

                    site = GetFtpSite(newData.IdFtpSite);
                    if (site == null) throw new Exception("ftp site not found");
                    Account acc = site.GetAccount(newData.Id);

                    acc.BaseDirectory = newData.BaseDirectory;
                    acc.Password = newData.Password;
                    acc.UserName = newData.UserName;
                    acc.Aktiv = newData.Aktiv;
                    // IdFtpSite is copied too, but in this mode the account stays in the site it
                    // was found in.
                    acc.IdFtpSite = newData.IdFtpSite;
                    acc.DorrivanUser = newData.DorrivanUser;

                    acc.RuntimePrgBezeichnung = newData.RuntimePrgBezeichnung;
                    acc.RuntimeRemoteIpAddr = newData.RuntimeRemoteIpAddr;
                    acc.RuntimeResultOkCheckGrpProtokollFile = newData.RuntimeResultOkCheckGrpProtokollFile;
                    acc.RuntimeDevicePrgState = newData.RuntimeDevicePrgState;
                }
                else
                {
                    site = GetFtpSite(newData.IdFtpSite);
                    if (site == null) throw new Exception("old ftp-site not found");

                    // erst den Account in der vorhandenen FTP_site löschen
                    // und in der neuen ftpsite hinzufügen

                    retInt = site.DeleteAccount(newData.Id);
                    if (_loggingService != null) _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " site.DeleteAccount(" + newData.Id + ") returned: " + retInt);
                    // The old entry is removed before the new site is looked up, so the account is
                    // never held by both sites at once.
                    if (retInt != (Int32)EReturn.Ok) throw new Exception("DeleteAccount() failed: " + retInt);

                    site = GetFtpSite(newSite.Id);
                    if (site == null) throw new Exception("new ftp-site not found");

                    newData.IdFtpSite = site.Id;
                    site.AddAccount(newData);
                }

                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                if (_loggingService != null)
                    _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);

                return (Int32)EReturn.Error;
            }
        }

        // Summary:
        /// <summary>
        /// versucht eine ftp-site zu aktualisieren, gibt 0 ab Erfolg & -1 bei Fehler zurück
        /// </summary>
        public Int32 UpdateDataFtpSite(FtpSite siteNew)
        {
            try
            {
                // Only updates an existing site; FtpSite.UpdateData applies the changes. An
                // unknown Id or a result other than Ok gives -1.
                FtpSite site = GetFtpSite(siteNew.Id);
                if (site == null) throw new Exception("GetFtpSite(" + siteNew.Id + ") returned NULL");

                Int32 retInt = site.UpdateData(siteNew);
                if (retInt != (Int32)EReturn.Ok) throw new Exception("FtpSite.UpdateData() failed: " + retInt);

                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        /// <summary>
        /// Runs for the life of the process on the thread Create starts. Each connection is pinged
        /// with a 5000 ms timeout; a result other than Ok raises EventConnectionsChanged with add
        /// false, and it is logged only when a handler exists. There is a 500 ms wait after each
        /// connection and a 3000 ms wait when there are none, so 4 connections take at least 2 s
        /// per pass. Any exception ends the loop and the thread without logging.
        /// </summary>
        private static void DoWorkPing(object data)
        {
            try
            {
                // thread gestartet für regelmäßige ping-prüfungen

                var server = data as Server;
                if (server == null) return;

                while (true)
                {
                    ClientConnection[] conns = server.GetConnections();
                    if (conns != null)
                    {
                        foreach (ClientConnection conn in conns)
                        {
                            Int32 r = Net.PingHost(conn.RuntimeRemoteIpAddr, 5000);
                            if (r != (Int32)EReturn.Ok)
                            {
                                if (server.EventConnectionsChanged != null)
                                {
                                    // The connection is not removed here, so unless the handler
                                    // removes it, the same connection is pinged and reported again
                                    // on the next pass.
                                    server.EventConnectionsChanged(server, conn, false);
                                    _loggingService.InfoFormat(typeof(Server), "{0} - ping (5000,{1}) returned: {2}", MethodBase.GetCurrentMethod().Name, conn.RuntimeRemoteIpAddr, r);
                                }

                            }

                            Thread.Sleep(500);
                        }
                    }
                    else
                    {
                        Thread.Sleep(3000);
                    }
                } // while(true)
            }
            catch (Exception)
            {
            }
        }

        // Summary:
        /// <summary>
        /// legt alle FTP-Kommandos als eigene Klasse an
        /// </summary>
        private Int32 CreateFtpCommandList()
        {
            // The list is static, so only the first call fills it; later calls from any instance
            // return Ok at once. It adds 25 command objects, one per command class.
            try
            {
                if (FtpCommands.Any()) return (Int32)EReturn.Ok;
                FtpCommands.Add(new CmdABOR());
                FtpCommands.Add(new CmdAPPE());
                FtpCommands.Add(new CmdCDUP());
                FtpCommands.Add(new CmdCWD());
                FtpCommands.Add(new CmdDELE());
                FtpCommands.Add(new CmdLIST());
                FtpCommands.Add(new CmdMKD());
                FtpCommands.Add(new CmdNOOP());
                FtpCommands.Add(new CmdPASS());
                FtpCommands.Add(new CmdPASV());
                FtpCommands.Add(new CmdPORT());
                FtpCommands.Add(new CmdPWD());
                FtpCommands.Add(new CmdQUIT());
                FtpCommands.Add(new CmdREST());
                FtpCommands.Add(new CmdRETR());
                FtpCommands.Add(new CmdRMD());
                FtpCommands.Add(new CmdRNFR());
                FtpCommands.Add(new CmdRNTO());
                FtpCommands.Add(new CmdSITE());
                FtpCommands.Add(new CmdSIZE());
                FtpCommands.Add(new CmdSTOR());
                FtpCommands.Add(new CmdSYST());
                FtpCommands.Add(new CmdTYP());
                FtpCommands.Add(new CmdTYPE());
                FtpCommands.Add(new CmdUSER());

                return (Int32)EReturn.Ok;
            }
            catch (Exception e)
            {
                _loggingService.Error(typeof(Server), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return (Int32)EReturn.Error;
            }
        }

        /// <summary>
        /// Logs the change, then passes the original sender and property name to
        /// NotifyPropertyChanged, so a site's change is raised through this server.
        /// </summary>
        private void _FtpSite_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_loggingService != null)
            {
                _loggingService.InfoFormat(GetType(), "{0} - {1} / property:{2}", MethodBase.GetCurrentMethod().Name, (sender != null
                    ? sender.ToString()
                    : "null"), e.PropertyName);
            }

            NotifyPropertyChanged(sender, e.PropertyName);
        }

        /// <summary>
        /// Subscribed to each site by the copy constructor, AddFtpSite and Init, and unsubscribed
        /// by Close and DeleteSite. Raises EventConnectionsChanged with this server as sender and
        /// the connection object and add flag unchanged.
        /// </summary>
        void _ftpSite_EventConnectionsChanged(object sender, Base connObject, bool add)
        {
            _loggingService.InfoFormat(GetType(), "{0} - {1} / Add:{2}", MethodBase.GetCurrentMethod().Name, (connObject != null
                ? connObject.ToString()
                : "null"), add);

            if (EventConnectionsChanged != null)
            {
                EventConnectionsChanged(this, connObject, add);
            }
        }

        #endregion
    }
}
