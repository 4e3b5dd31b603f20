/*
 * Represents one FTP client session. It holds the control-channel TCP connection with its reader
 * and writer, plus an optional data channel that is opened either actively, by connecting to a
 * client port, or passively, through a listener bound to the control connection's local address.
 * Command lines are read and responses written on the control channel, while uploads, appends,
 * downloads and directory listings travel over the data channel. When Server.BridaVan is set,
 * received blocks of graph files are analysed in order on a background call that feeds a shared
 * PrgHeaderFooter parser and updates the program state on the logged-in Account. Most methods
 * catch their exceptions, log them prefixed with KontextInfo, and report failure as a negative
 * return code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Dorrivan.Services.CommonInterfaces;
using Dorrivan.Services.LoggingService;
using Dorrivan.Tools.Common;
using Dorrivan.Tools.Files;

namespace Dorrivan.FtpServer
{
  [DataContract]
  public class ClientConnection : Base
  {
    #region Constants and Fields

    /// <summary>
    /// Site that accepted this connection; set once in the constructor and exposed read-only.
    /// </summary>
    private readonly FtpSite _ownerFtpSite;

    /// <summary>
    /// Taken from the static Server.LoggingService when the instance is created, so every
    /// connection logs through the same service.
    /// </summary>
    private readonly FtpLoggingService _loggingService = Server.LoggingService;

    /// <summary>
    /// Queried on every read of the two delay properties rather than cached once.
    /// </summary>
    private readonly IServerOwner _serverOwner;

    /// <summary>
    /// Always stored with a leading backslash by the CurrentSubPath setter; also combined with the
    /// account base directory when the protocol file is checked.
    /// </summary>
    private string _currentSubPath;

    /// <summary>
    /// Data port of an active connection; CloseDataConnection clears it directly without a change
    /// notification.
    /// </summary>
    private int? _dataPortModeAktiv;

    /// <summary>
    /// Offset for the next download; UploadFileToClient consumes it on its first block and then
    /// resets it to null.
    /// </summary>
    private long? _dataTransferRestartPos;
    private IAsyncResult _graphFileCheck; // Auswertung des vorigen Datenblocks einer Grafikdatei

    private EDataType _dataType;

    /// <summary>
    /// Null until the mode is chosen; assigning Passiv through the property starts the passive
    /// listener.
    /// </summary>
    private Server.EFtpMode? _ftpMode;

    /// <summary>
    /// Shared by both the control reader and writer below, so closing it affects both.
    /// </summary>
    private NetworkStream _networkStreamCtrlCh;

    /// <summary>
    /// Stays null in active mode; once created it is reused for every later passive data connection
    /// of this session.
    /// </summary>
    private TcpListener _passivListener;

    /// <summary>
    /// Set after login; the graph-file analysis writes program name, device state and
    /// protocol-check result onto it.
    /// </summary>
    [DataMember] private Account _refUserAccount;

    /// <summary>
    /// Counts characters of received command lines, not raw bytes; see ReadLine.
    /// </summary>
    [DataMember] private long _runtimeCntReceivedBytes;

    [DataMember] private long _runtimeCntSentBytes;

    /// <summary>
    /// Parser for header and footer data of graph files; replaced by CreateNewPrgHeaderFooter and
    /// only created in the constructor when Server.BridaVan is set.
    /// </summary>
    private PrgHeaderFooter _runtimeProgramHeaderFooter;

    /// <summary>
    /// Path of the most recent non-graph file written by SaveFile or AppendToFile.
    /// </summary>
    private string _runtimeProgramProtocolPath;

    /// <summary>
    /// Captured in the constructor so KontextInfo can still name the client after the socket is
    /// gone.
    /// </summary>
    [DataMember] private string _runtimeRemoteIpAddr;

    private StreamReader _streamReaderCtrlCh;

    private StreamWriter _streamWriterCtrlCh;

    private TcpClient _tcpClientCtrlCh;

    private TcpClient _tcpClientDataCh;

    /// <summary>
    /// Only a cache of the last value read from the server owner; the property getter refreshes it
    /// on every access.
    /// </summary>
    private int? _verzoegerungAPPE_VorOpenDataChannel;

    private int? _verzoegerungAPPE_VorResponse226;

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// Leaves every connection object null; only the logging-service field gets its value, from its
    /// initializer.
    /// </summary>
    public ClientConnection()
    {
    }

    /// <summary>
    /// Wires up the control channel: the reader and writer share one network stream and use the
    /// caller's encoding. Any exception is logged and leaves the instance partly initialised, with
    /// later fields still null.
    /// </summary>
    public ClientConnection(TcpClient clientCtrlCh, FtpSite owner, Encoding e, IServerOwner serverOwner)
    {
      try
      {
        _serverOwner = serverOwner;
        _tcpClientCtrlCh = clientCtrlCh;
        // Cast to IPEndPoint holds for TCP sockets; only the address is kept, the port is dropped.
        _runtimeRemoteIpAddr = ((IPEndPoint) _tcpClientCtrlCh.Client.RemoteEndPoint).Address.ToString();

        _ownerFtpSite = owner;
        _networkStreamCtrlCh = _tcpClientCtrlCh.GetStream();
        _streamWriterCtrlCh = new StreamWriter(_networkStreamCtrlCh, e);
        _streamReaderCtrlCh = new StreamReader(_networkStreamCtrlCh, e);

        // Without this flag no header/footer parser exists until CreateNewPrgHeaderFooter is
        // called, and the graph-file analysis then fails its null check.
        if (Server.BridaVan)
        {
          _runtimeProgramHeaderFooter = new PrgHeaderFooter(_loggingService);
          ExtLogging.Info(_loggingService, GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name,
                          " new instance of '_runtimeProgramHeaderFooter' created", null);
        }
      }
      catch (Exception ex)
      {
        ExtLogging.Error(_loggingService, GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name, ex.Message, "=");
      }
    }

    #endregion

    #region Enums

    public enum EDataType
    {
      TypeI,

      TypeA
    }

    #endregion

    #region Delegates

    /// <summary>
    /// Signature matches AsyncCheckGraphFileDataAndIndicateClients so that method can be started
    /// with BeginInvoke.
    /// </summary>
    private delegate int AsyncMethodCaller(object o1, int cnt, string pathPrgFile);

    #endregion

    #region Public Properties

    public TcpClient ClientCtrlCh { get { return _tcpClientCtrlCh; } }

    /// <summary>
    /// Returns "address:port" of the remote end, with the port formatted in the invariant culture,
    /// or a placeholder when there is no socket or the endpoint can't be read.
    /// </summary>
    public string ConnectionInfo
    {
      get
      {
        try
        {
          if ((ClientCtrlCh == null) || (ClientCtrlCh.Client == null)) return "*** [no informations] ***";

          var r = (IPEndPoint) ClientCtrlCh.Client.RemoteEndPoint;
          return r.Address + ":" + r.Port.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
          return "*** [no informations] ***";
        }
      }
    }

    /// <summary>
    /// Normalises the sub-path to start with a backslash: "data" becomes "\data", "\data" stays as
    /// it is, and null or empty values are stored unchanged.
    /// </summary>
    public string CurrentSubPath
    {
      get { return _currentSubPath; }

      set
      {
        _currentSubPath = value;

        if (!String.IsNullOrEmpty(_currentSubPath) && _currentSubPath.IndexOf('\\') != 0)
          _currentSubPath = @"\" + _currentSubPath;

        NotifyPropertyChanged(m => CurrentSubPath);
      }
    }

    /// <summary>
    /// A change notification is raised only when Server.NotifyUpdateDataConnectionDataPort is set.
    /// </summary>
    public int? DataPortModeAktiv
    {
      get { return _dataPortModeAktiv; }

      set
      {
        _dataPortModeAktiv = value;

          if (Server.NotifyUpdateDataConnectionDataPort)
              NotifyPropertyChanged(m => DataPortModeAktiv);
      }
    }

    public EDataType DataType { get { return _dataType; } set { _dataType = value; } }

    /// <summary>
    /// Setting Passiv starts the listener; setting Active or null does not stop an existing one.
    /// </summary>
    public Server.EFtpMode? FtpMode
    {
      get { return _ftpMode; }

      set
      {
        _ftpMode = value;

        if (_ftpMode != null)
        {
          // StartPassiveListener returns early if a listener already exists, so assigning Passiv
          // repeatedly creates only one listener.
          if (_ftpMode == Server.EFtpMode.Passiv) StartPassiveListener();
        }

        NotifyPropertyChanged(m => FtpMode);
      }
    }

    /// <summary>
    /// Log prefix built from the best information available: "[ip:port] " while connected, "[ip] "
    /// from the stored address once disconnected, otherwise "[k.A.] ", which is also returned on
    /// any exception.
    /// </summary>
    public string KontextInfo
    {
      get
      {
        try
        {
          if ((_tcpClientCtrlCh != null) && (_tcpClientCtrlCh.Client != null) && (_tcpClientCtrlCh.Connected))
          {
            var r = (IPEndPoint) _tcpClientCtrlCh.Client.RemoteEndPoint;
            return string.Format("[{0}:{1}] ", r.Address, r.Port);
          }

          return !string.IsNullOrEmpty(_runtimeRemoteIpAddr) ? string.Format("[{0}] ", _runtimeRemoteIpAddr) : "[k.A.] ";
        }
        catch (Exception)
        {
          return "[k.A.] ";
        }
      }
    }

    public FtpSite OwnerFtpSite { get { return _ownerFtpSite; } }

    /// <summary>
    /// Read by callers that need the listener, for example its local endpoint for a passive reply.
    /// </summary>
    public TcpListener PassivListener { get { return _passivListener; } }

    public Account RefUserAccount { get { return _refUserAccount; } set { _refUserAccount = value; NotifyPropertyChanged(m => RefUserAccount); } }

    public long RuntimeCntReceivedBytes { get { return _runtimeCntReceivedBytes; } set { _runtimeCntReceivedBytes = value; NotifyPropertyChanged(m => RuntimeCntReceivedBytes); } }

    public long RuntimeCntSentBytes { get { return _runtimeCntSentBytes; } set { _runtimeCntSentBytes = value; NotifyPropertyChanged(m => RuntimeCntSentBytes); } }

    public string RuntimeProgramProtocolPath { get { return _runtimeProgramProtocolPath; } set { _runtimeProgramProtocolPath = value; NotifyPropertyChanged(m => RuntimeProgramProtocolPath); } }

    public string RuntimeRemoteIpAddr { get { return _runtimeRemoteIpAddr; } }

    /// <summary>
    /// Each read asks the server owner again, so changes there take effect on the next transfer; an
    /// exception is logged and yields null.
    /// </summary>
    public int? VerzoegerungAPPE_VorOpenDataChannel
    {
      get
      {
        try
        {
          _verzoegerungAPPE_VorOpenDataChannel = _serverOwner.GetVerzoegerungAPPE_VorOpenDataChannel();
          return _verzoegerungAPPE_VorOpenDataChannel;
        }
        catch (Exception ex)
        {
          _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
          return null;
        }
      }
    }

    /// <summary>
    /// Same pattern as the property above: fetched fresh from the server owner on every read, with
    /// null on failure.
    /// </summary>
    public int? VerzoegerungAPPE_VorResponse226
    {
      get
      {
        try
        {
          _verzoegerungAPPE_VorResponse226 = _serverOwner.GetVerzoegerungAPPE_VorResponse226();
          return _verzoegerungAPPE_VorResponse226;
        }
        catch (Exception ex)
        {
          _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
          return null;
        }
      }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Appends the data-channel stream to an existing file through the given writer. Returns 0
    /// after the peer ends the stream, -2 if the file is missing, -3 if the writer is null, and -1
    /// on any exception. cntReadBytes receives the total number of bytes written.
    /// </summary>
    public int AppendToFile(BinaryWriter binaryWriter, string path, ref int cntReadBytes)
    {
      FileInfo fi = null;
      // Reset first so the caller sees 0 on every early return.
      cntReadBytes = 0;

      try
      {
        // The file must already exist; TryToOpenForAppend is the method that may create it.
        if (!File.Exists(path))
        {
          if (_loggingService != null)
            _loggingService.Error(GetType(),
                                  KontextInfo + MethodBase.GetCurrentMethod().Name + "File (" + path + ") doesn't exist!");

          return -2;
        }

        fi = new FileInfo(path);
        // Read-only is cleared for the duration of the append; the finally block sets it again
        // whether the append succeeded or not.
        FileAttributes fileAttributes = fi.Attributes & ~FileAttributes.ReadOnly;
        File.SetAttributes(path, fileAttributes);

        if (binaryWriter == null)
        {
          if (_loggingService != null)
            _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " br is NULL");

          return -3;
        }

        int cntBytesRead;
        do
        {
          // A fresh buffer is allocated for each block because the buffer itself is handed to the
          // background analysis, which may still be reading the previous one.
          var currentData = new Byte[Server.NetworkStreamReceiveBufferSize];

          try
          {
            // Read blocks until data arrives and returns 0 when the client closes its side of the
            // data connection, which ends the loop.
            cntBytesRead = _tcpClientDataCh.GetStream().Read(currentData, 0, Server.NetworkStreamReceiveBufferSize);
          }
          catch (Exception ex)
          {
            if (_loggingService != null)
              _loggingService.ErrorFormat(GetType(),
                                          MethodBase.GetCurrentMethod().Name + ": 'dataChannelStream' " + ex.Message);

            throw;
          }

          // Zero means the peer has closed the connection; nothing is written for it.
          if (cntBytesRead <= 0) break;

          cntReadBytes = cntReadBytes + cntBytesRead;
          binaryWriter.Write(currentData, 0, cntBytesRead);
          // Flushed after every block so the file on disk grows as data arrives.
          binaryWriter.Flush();

          // The graph-file test returns a nullable result; when it is null neither branch below
          // runs.
          bool? isMelaViewGraphFile = Server.IsMelaViewGraphFile(path);

          // Graph-file blocks are analysed one at a time in arrival order; all other files only
          // record their path.
          if (Server.BridaVan && isMelaViewGraphFile == true)
          {
            CheckGraphFileDataAndIndicateClients(currentData, cntBytesRead, path);
          }
          else if (isMelaViewGraphFile == false)
          {
            RuntimeProgramProtocolPath = path;
          }
        } while (cntBytesRead > 0);

        return 0;
      }
      catch (Exception ex)
      {
        if (_loggingService != null)
          _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
      finally
      {
        // Set only when the file existed, because fi is assigned after the existence check; the
        // file ends up read-only even if it was writable before.
        if (fi != null)
        {
          FileAttributes fileAttributes = fi.Attributes | FileAttributes.ReadOnly;
          File.SetAttributes(path, fileAttributes);
        }
      }
    }

    /// <summary>
    /// Tears the session down: control streams first, then the data client, the control client and
    /// the passive listener, nulling each so a second call does nothing more.
    /// </summary>
    public void Close()
    {
      try
      {
        ReleaseCtrlChannelStreamObjects();

        if (_tcpClientDataCh != null) _tcpClientDataCh.Close();
        _tcpClientDataCh = null;
        if (_tcpClientCtrlCh != null) _tcpClientCtrlCh.Close();
        _tcpClientCtrlCh = null;

        if (_passivListener != null) _passivListener.Stop();
        _passivListener = null;

        _loggingService.Info(GetType(),
                             KontextInfo + MethodBase.GetCurrentMethod().Name + " Resourcen freigegeben");
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Ends the current data connection. In passive mode it re-arms the listener so the next
    /// transfer command can accept a new connection. Returns 0, or -1 on an exception.
    /// </summary>
    public int CloseDataConnection()
    {
      try
      {
        if (_tcpClientDataCh != null)
        {
          _tcpClientDataCh.Close();
          _tcpClientDataCh = null;
          // Writes the field directly, so no DataPortModeAktiv change notification is raised here.
          _dataPortModeAktiv = null;

          _loggingService.Info(GetType(),
                               KontextInfo +
                               MethodBase.GetCurrentMethod().Name + " _tcpClientDataCh closed");
        }

        if (_passivListener != null)
        {
          // AcceptDataConnection will store the next incoming socket in _tcpClientDataCh.
          _passivListener.BeginAcceptTcpClient(AcceptDataConnection, null);
          _loggingService.Info(GetType(),
                               KontextInfo +
                               MethodBase.GetCurrentMethod().Name +
                               " BeginAcceptTcpClient() called - Warte auf PASSIV-Data-Verbindungen.");
        }

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(),
                              KontextInfo + MethodBase.GetCurrentMethod().Name + " " +
                              ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Opens an active-mode data connection to the client's address and port. Returns -2 if a data
    /// connection already exists, -1 on a connect failure, and 0 on success.
    /// </summary>
    public int CreateDataConnectionAndConnect(string ipAddr, int dataPort)
    {
      try
      {
        if (_tcpClientDataCh != null)
        {
          _loggingService.Error(GetType(),
                                KontextInfo + MethodBase.GetCurrentMethod().Name +
                                " this._tcpClientDataCh IS NOT NULL");

          return -2;
        }

        _tcpClientDataCh = new TcpClient();
        // Connect blocks until the connection is made or fails; a failure leaves the new TcpClient
        // in _tcpClientDataCh.
        _tcpClientDataCh.Connect(ipAddr, dataPort);

        _loggingService.Info(GetType(),
                             KontextInfo + MethodBase.GetCurrentMethod().Name +
                             " Data-Connection: connected to '" + ipAddr + "'/'" + dataPort + "'");

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(),
                              KontextInfo + MethodBase.GetCurrentMethod().Name +
                              " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Starts a new program run: replaces the header/footer parser and resets the account's device
    /// state, program name and protocol-check result. A missing account only produces a warning,
    /// and 0 is still returned.
    /// </summary>
    public int CreateNewPrgHeaderFooter()
    {
      try
      {
        _runtimeProgramHeaderFooter = new PrgHeaderFooter(_loggingService);
        ExtLogging.Info(_loggingService, GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name,
                        " new instance of '_runtimeProgramHeaderFooter' created new by request", null);

        if (_refUserAccount != null)
        {
          _refUserAccount.RuntimeDevicePrgState = Account.EDeviceProgramState.Undef;
          _refUserAccount.RuntimePrgBezeichnung = string.Empty;
          _refUserAccount.RuntimeResultOkCheckGrpProtokollFile = null;
        }
        else
        {
          _loggingService.Warn(GetType(),
                               KontextInfo + MethodBase.GetCurrentMethod().Name + " _refUserAccount is NULL");
        }

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(),
                              KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return -1;
      }
    }

    /// <summary>
    /// Builds the protocol file path from the current sub-path and the parser's file name; returns
    /// null when there is no parser or on an exception, for example when _currentSubPath is null
    /// and Path.Combine throws.
    /// </summary>
    public string GetRelativeProtocolFilePath()
    {
      try
      {
        if (_runtimeProgramHeaderFooter == null) return null;

        return Path.Combine(_currentSubPath, _runtimeProgramHeaderFooter.GetFileName());
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// Returns TcpClient.Connected, which reflects the socket state as of its last operation, so a
    /// peer that has just gone away can still read as connected.
    /// </summary>
    public bool IsDataConnectionAlreadyOpen()
    {
      try
      {
        if (_tcpClientDataCh == null) return false;

        return _tcpClientDataCh.Connected;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Sends the directory listing for the given local path over the data channel; see SendList for
    /// its return codes.
    /// </summary>
    public int List(string path)
    {
      return SendList(path);
    }

    /// <summary>
    /// Reads one command line from the control channel. Returns ClientConnectionLost on an
    /// IOException, Error on other failures or a missing reader, and Ok otherwise.
    /// </summary>
    public Server.EReturn ReadLine(ref string line, bool updateWithNotifyCntRecBytes, ref int cntReadBytes)
    {
      try
      {
        line = string.Empty;

        if (_streamReaderCtrlCh == null) return Server.EReturn.Error;

        // At the end of the stream ReadLine yields null and the method still returns Ok, so
        // callers must test line for null.
        line = _streamReaderCtrlCh.ReadLine();
        // Counts characters without the line terminator, so the received-bytes total
        // underestimates raw traffic.
        cntReadBytes = line == null ? 0 : line.Length;

        // The property path raises a change notification; the field path updates the count
        // silently.
        if (updateWithNotifyCntRecBytes) RuntimeCntReceivedBytes = RuntimeCntReceivedBytes + cntReadBytes;
        else _runtimeCntReceivedBytes = _runtimeCntReceivedBytes + cntReadBytes;

        return Server.EReturn.Ok;
      }
      catch (IOException ex)
      {
        line = string.Empty;
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return Server.EReturn.ClientConnectionLost;
      }
      catch (Exception ex)
      {
        line = string.Empty;
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return Server.EReturn.Error;
      }
    }

    /// <summary>
    /// Receives a complete upload into memory, writes it to path, and marks the file read-only.
    /// Returns 0 on success or -1 on any failure; cntReadBytes receives the total number of bytes
    /// received.
    /// </summary>
    public int SaveFile(string path, ref int cntReadBytes)
    {
      bool? isMelaViewGraphFile = null;
      cntReadBytes = 0;

      try
      {
        isMelaViewGraphFile = Server.IsMelaViewGraphFile(path);
        // A null result from the graph-file test is treated as an error, so nothing is received or
        // written.
        if (isMelaViewGraphFile == null) throw new Exception("IsMelaViewGraphFile(" + path + ") failed");

        // For non-graph files the server may supply a different target path; an empty or null
        // answer keeps the original.
        if (isMelaViewGraphFile == false)
        {
          string newStackPath = Server.CreateNewStackPath(path);
          if (!string.IsNullOrEmpty(newStackPath))
          {
            path = newStackPath;
            _loggingService.InfoFormat(GetType(), "{0}: CreateNewStackPath() returned '{1}'",
                                       MethodBase.GetCurrentMethod().Name, newStackPath);
          }
        }

        // Collects the whole upload before anything is written, so memory use grows with the file
        // size.
        var currentData = new List<byte>();
        var buffer = new byte[Server.NetworkStreamReceiveBufferSize];

        int numberOfBytesRead = 0;
        do
        {
          numberOfBytesRead = _tcpClientDataCh.GetStream().Read(buffer, 0, Server.NetworkStreamReceiveBufferSize);
          if (numberOfBytesRead > 0)
          {
            cntReadBytes += numberOfBytesRead;

            // When the buffer is full the whole array is added at once; a short read copies only
            // the received bytes.
            if (numberOfBytesRead == Server.NetworkStreamReceiveBufferSize)
              currentData.AddRange(buffer);
            else
            {
              // Example: with a 4096-byte buffer and a final read of 100 bytes, only buffer[0..99]
              // are added, dropping stale bytes from the previous read.
              for (int i = 0; i < numberOfBytesRead; ++i) currentData.Add(buffer[i]);
            }
          }
        } while (numberOfBytesRead > 0);

        // Any nonzero result from the file helper becomes an exception, so the method returns -1.
        int tmpRes = Files.SaveByteArrayToFile(currentData.ToArray(), path, FileAccess.Write, FileShare.ReadWrite);
        if (tmpRes != 0) throw new Exception("SaveByteArrayToFile() failed: " + tmpRes);

        var fileInfo = new FileInfo(path);
        // Read-only is added to whatever attributes the file already has.
        FileAttributes fileAttributes = fileInfo.Attributes | FileAttributes.ReadOnly;
        File.SetAttributes(path, fileAttributes);

        // Tested again because path may have been replaced by the stack path above.
        isMelaViewGraphFile = Server.IsMelaViewGraphFile(path);
        if (Server.BridaVan && isMelaViewGraphFile == true)
        {
          CheckGraphFileDataAndIndicateClients(currentData.ToArray(), currentData.Count, path);
        }
        else if (isMelaViewGraphFile == false)
        {
          RuntimeProgramProtocolPath = path;
        }

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Writes one response line to the control channel and flushes it. Returns 0, or -1 when the
    /// writer or response is null or the write fails.
    /// </summary>
    public int SendResponse(string resp)
    {
      try
      {
        if (_streamWriterCtrlCh == null) throw new Exception("_streamWriterCtrlCh is NULL");
        if (resp == null) throw new Exception("resp is NULL");

        // When a padding length is configured, the response gets a space and is then filled with
        // 'z' up to that length: "200 OK" with 10 becomes "200 OK zzz". PadRight leaves longer
        // responses unchanged.
        if (Server.AnzahlZusaetzlicheZeichenfuerResponses != null)
        {
          resp += " ";
          resp = resp.PadRight(Server.AnzahlZusaetzlicheZeichenfuerResponses.Value, 'z');
        }

        _streamWriterCtrlCh.WriteLine(resp);

        // Counts characters of the padded response, without the line terminator, and only when
        // both server flags are set.
        if (Server.BridaVan && Server.NotifyUpdateSentAndReceivedBytes) RuntimeCntSentBytes += resp.Length;

        // Without the flush the response could stay in the writer's buffer and the client would
        // not see it.
        _streamWriterCtrlCh.Flush();

        ExtLogging.Info(_loggingService, GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name,
                        " SENT: " + resp, null);

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Stores the offset used by the next UploadFileToClient; no range check is made against the
    /// file length.
    /// </summary>
    public int SetDataTransferRestartPos(long dataTransferRestartPos)
    {
      try
      {
        _dataTransferRestartPos = dataTransferRestartPos;
        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Opens path for appending and returns the writer, or null on failure after closing any partly
    /// created streams. A missing file is only logged, because FileMode.Append then creates it.
    /// </summary>
    public BinaryWriter TryToOpenForAppend(string path)
    {
      FileInfo fi = null;
      FileAttributes fileAttributes;

      FileStream fs = null;
      BinaryWriter bw = null;

      try
      {
        // Read-only is cleared only for an existing file, since the attribute can't be changed on
        // one that doesn't exist yet.
        if (!File.Exists(path))
        {
          _loggingService.Warn(GetType(),
                               KontextInfo + MethodBase.GetCurrentMethod().Name + "File (" + path + ") doesn't exist!");
        }
        else
        {
          fi = new FileInfo(path);
          fileAttributes = fi.Attributes & ~FileAttributes.ReadOnly;
          File.SetAttributes(path, fileAttributes);
        }

        // FileShare.ReadWrite lets other readers and writers open the file while this stream is
        // held.
        fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        bw = new BinaryWriter(fs);

        return bw;
      }
      catch (Exception ex)
      {
        if (bw != null)
        {
          bw.Close();
          bw.Dispose();
        }

        if (fs != null)
        {
          fs.Close();
          fs.Dispose();
        }

        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);

        return null;
      }
      finally
      {
        // The attribute is set back to read-only as soon as the stream is open, before any data
        // has been appended through the returned writer.
        if (fi != null)
        {
          fileAttributes = fi.Attributes | FileAttributes.ReadOnly;
          File.SetAttributes(path, fileAttributes);
        }
      }
    }

    /// <summary>
    /// Sends a file to the client over the data channel in blocks of the configured send-buffer
    /// size. Returns 0 when the whole file is sent, or -1 on any failure.
    /// </summary>
    public int UploadFileToClient(string pathSourceFile)
    {
      try
      {
        int bufferSize = Server.NetworkStreamSendBufferSize;
        var buffer = new Byte[bufferSize];

        // FileShare.Read lets other readers open the file while it is being sent.
        using (var fileStream = new FileStream(pathSourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          int count;
          while ((count = fileStream.Read(buffer, 0, bufferSize)) > 0)
          {
            NetworkStream dataChannelStream = _tcpClientDataCh.GetStream();
            try
            {
              // Applies only on the first block: the stream seeks to the restart offset and the
              // block is read again, so the data sent starts at that offset and later reads
              // continue from there.
              if (_dataTransferRestartPos != null) { fileStream.Seek(_dataTransferRestartPos.Value, SeekOrigin.Begin); count = fileStream.Read(buffer, 0, bufferSize); }
            }
            catch (Exception ex)
            {
              _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
            }
            finally
            {
              // Cleared even if seeking failed, so the offset is never applied twice.
              _dataTransferRestartPos = null;
            }

            dataChannelStream.Write(buffer, 0, count);

            // Pauses 250 ms after each block, which limits throughput to about four blocks per
            // second.
            Thread.Sleep(250);
          }
        }

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Polls every 100 ms until a data connection is assigned, either by AcceptDataConnection or by
    /// CreateDataConnectionAndConnect. Returns 0 once one exists, or -1 when more than milliSec
    /// have passed; with 5000 that is about 50 polls.
    /// </summary>
    public int WaitForDataChannel(int milliSec)
    {
      DateTime startTime = DateTime.Now;

      while (_tcpClientDataCh == null)
      {
        Thread.Sleep(100);

        double diffMS = DateTime.Now.Subtract(startTime).TotalMilliseconds;
        // Elapsed time comes from DateTime.Now, so a change of the system clock shortens or
        // stretches the wait.
        if (diffMS > milliSec) return -1;
      }

      return 0;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Completion callback of the passive listener; it stores the accepted socket as the data
    /// channel.
    /// </summary>
    private void AcceptDataConnection(IAsyncResult result)
    {
      try
      {
        // A second incoming connection while one is active is accepted and closed right away, so
        // the current transfer keeps its socket.
        if (_tcpClientDataCh != null)
        {
          _passivListener?.EndAcceptTcpClient(result).Close();
          throw new Exception("_tcpClientDataCh is NOT NULL");
        }

        if (_passivListener != null)
        {
          // After this, WaitForDataChannel sees a non-null client and returns.
          _tcpClientDataCh = _passivListener.EndAcceptTcpClient(result);
          _loggingService.Info(GetType(),
                               KontextInfo + MethodBase.GetCurrentMethod().Name + " EndAcceptTcpClient() called");
        }
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Analyses one block of a graph file: header data until the header is complete, then footer
    /// data, while the account's program name and device state are updated. Returns 1 while still
    /// in the header phase, 0 after a later block, and -1 on failure.
    /// </summary>
    private int AsyncCheckGraphFileDataAndIndicateClients(object currentData, int cnt, string pathPrgFile)
    {
      try
      {
        var data = (byte[]) currentData;
        // The block is decoded as UTF-8 no matter which encoding the control channel uses.
        string currentString = new UTF8Encoding().GetString(data, 0, cnt);

        if (!String.IsNullOrEmpty(currentString)) ExtLogging.Info(_loggingService, GetType(), KontextInfo, currentString, null);

        // Both the account and the parser are required; without them the block is logged and the
        // method returns -1.
        if (_refUserAccount == null) throw new Exception("_refUserAccount - Instance is NULL");
        if (_runtimeProgramHeaderFooter == null) throw new Exception("_programHeaderFooter - Instance is NULL");

        // During the header phase the method returns 1 before any account state is touched.
        if (!_runtimeProgramHeaderFooter.IsHeaderComplete())
        {
          int tmpRes = _runtimeProgramHeaderFooter.AnalyseHeaderData(currentString);

          ExtLogging.Info(_loggingService, GetType(), KontextInfo,
                          " _runtimeProgramHeaderFooter.AnalyseData() returned: " + tmpRes, null);

          // Results 1 and 3 append the block to the header; 2 and 4 reload the header from the
          // file written so far; any other result is only logged.
          switch (tmpRes)
          {
            case 1:
            case 3:
              _runtimeProgramHeaderFooter.AddData(true, currentString);
              break;

            // Used when the parser reports the header should be read from the file, whose path is
            // pathPrgFile.
            case 2:
            case 4:
              tmpRes = _runtimeProgramHeaderFooter.LoadFromFile(pathPrgFile);
              ExtLogging.Info(_loggingService, GetType(), KontextInfo,
                              " _runtimeProgramHeaderFooter.LoadFromFile(" + pathPrgFile + ") returned: " + tmpRes,
                              null);

              break;
          }

          // Footer analysis and state updates start only with the next block once the header is
          // complete.
          return 1;
        }

        // Footer data is extracted from the block and appended when the result is 1 or 3.
        if (_runtimeProgramHeaderFooter.IsFooterComplete() == false)
        {
          string footer = null;
          int tmpRes = _runtimeProgramHeaderFooter.AnalyseFooterData(currentString, ref footer);
          if ((tmpRes == 1) || (tmpRes == 3))
          {
            _runtimeProgramHeaderFooter.AddData(false, footer);
            _loggingService.Info(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " Footer-Daten hinzugefügt");
          }
        }

        // Set on every block after the header so the account always shows the parsed program name.
        _refUserAccount.RuntimePrgBezeichnung = _runtimeProgramHeaderFooter.Program;

        // Every block first sets Running; the device checks below can then replace it with a more
        // specific state.
        if (_refUserAccount.RuntimeDevicePrgState != Account.EDeviceProgramState.Running)
        {
          _refUserAccount.RuntimeDevicePrgState = Account.EDeviceProgramState.Running;
        }

        // The Validierung and Trocknung states are detected only for device types the parser
        // recognises, and only from text in the current block.
        if (_runtimeProgramHeaderFooter.IsMelaThermDevice() == true)
        {
            if (_runtimeProgramHeaderFooter.IsPrgInValidierung(currentString) == true)
            {
                
                if (_refUserAccount.RuntimeDevicePrgState != Account.EDeviceProgramState.Validierung)
                {
                    _refUserAccount.RuntimeDevicePrgState = Account.EDeviceProgramState.Validierung;
                    _loggingService.Info(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " Validierung erkannt!");
                }
                
            }
            else if (_runtimeProgramHeaderFooter.IsPrgStateTrocknung(currentString) == true)
            {
                if (_refUserAccount.RuntimeDevicePrgState != Account.EDeviceProgramState.Trocknung)
                {
                    _refUserAccount.RuntimeDevicePrgState = Account.EDeviceProgramState.Trocknung;
                    _loggingService.Info(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " [Trocknung]");
                }
            }
        }

        // Once the footer is complete the final result is recorded and the protocol file on disk
        // is checked.
        if (_runtimeProgramHeaderFooter.IsFooterComplete() == true)
        {
          ProcessFinishProgram();

          // CheckProtocolFile may wait up to about ten seconds, which delays the next queued
          // block.
          CheckProtocolFile(_currentSubPath);
        }

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Checks that the lines starting with '&gt;' in the file carry consecutive indices starting at
    /// 1. Returns 0 when they do, -2 when a ';' is missing, -3 when the first index isn't 1, -4 for
    /// a repeated index, -5 for a gap, and -1 on other exceptions; failedInfo holds the reason.
    /// </summary>
    private int CheckGraphicProtocolFile(string filePath, out string failedInfo)
    {
      failedInfo = null;

      try
      {
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          using (var tr = new StreamReader(fs))
          {
            int? expectedNewIndex = null;

            // Empty lines and lines not starting with '>' are skipped.
            while (!tr.EndOfStream)
            {
              string currentLine = tr.ReadLine();
              if (string.IsNullOrEmpty(currentLine)) continue;

              //>1;25.06.2009 11:00:24;150.0;2;138.9;3;61.1;4;78.4;0;0.0;\r\n
              if (currentLine.IndexOf('>') == 0)
              {
                // The index ends at the first ';'.
                int i = currentLine.IndexOf(';');
                if (i < 0)
                {
                  failedInfo = "';' not found";
                  return -2;
                }

                // Text between '>' and the first ';': for ">12;..." i is 3 and Substring(1, 2)
                // gives "12".
                int currentIndex = Convert.ToInt32((currentLine.Substring(1, i - 1)));
                // The first indexed line fixes the start and must be 1.
                if (expectedNewIndex == null)
                {
                  if (currentIndex != 1)
                  {
                    failedInfo = "erste Zeile nicht gefunden!";
                    return -3;
                  }

                  expectedNewIndex = currentIndex;
                }
                else
                {
                  // Each index must be one more than the last: after ">2" a ">3" passes, another
                  // ">2" gives diff 0 and -4, and ">5" gives diff 3 and -5.
                  int diff = currentIndex - expectedNewIndex.Value;
                  switch (diff)
                  {
                    // Diff 0 means the same index appears twice.
                    case 0:
                      failedInfo = "doppelte Zeile(n) - (siehe ab Zeile '" + currentIndex + "')";
                      return -4;

                    case 1:
                      expectedNewIndex = currentIndex;
                      break;

                    // Any diff other than 0 or 1, including negative ones, is reported as missing
                    // lines with the diff value.
                    default:
                      failedInfo = "fehlende Zeile(n): " + diff + " (siehe Zeile '" + currentIndex + "')";
                      return -5;
                  }
                }
              }
            }
          }
        }

        return 0;
      }
      catch (FormatException ex)
      {
        failedInfo = ex.Message;
        return 0;
      }
      catch (Exception ex)
      {
        failedInfo = ex.Message;
        return -1;
      }
    }

    /// <summary>
    /// Runs the index check on the protocol file below the account base directory, retrying while
    /// it fails, and records the outcome on the account.
    /// </summary>
    private void CheckProtocolFile(string currentSubDir)
    {
      try
      {
        string fileName = _runtimeProgramHeaderFooter.GetFileName();
        if (!string.IsNullOrEmpty(fileName))
        {
          int i;
          // At most 10 attempts with a one-second pause between them, so a file still being
          // written can complete.
          for (i = 0; i < 10; i++)
          {
            string failedInfo;

            // Path is base directory + sub-path + "\" + file name; the sub-path already starts
            // with a backslash from CurrentSubPath.
            int tmpRes = CheckGraphicProtocolFile(_refUserAccount.BaseDirectory + currentSubDir + "\\" + fileName,
                                                  out failedInfo);

            if (!string.IsNullOrEmpty(failedInfo))
            {
              _loggingService.ErrorFormat(GetType(),
                                          KontextInfo + MethodBase.GetCurrentMethod().Name + " CheckGraphicProtocolFile(): failedInfo='" +
                                          failedInfo + "' ");
            }

            // -1 means the file couldn't be read, so the previous result is kept; any other code
            // records true for 0 and false otherwise.
            if (tmpRes != -1) _refUserAccount.RuntimeResultOkCheckGrpProtokollFile = tmpRes == 0;

            _loggingService.InfoFormat(GetType(),
                                       KontextInfo +
                                       MethodBase.GetCurrentMethod().Name +
                                       " Result (check graphic file [{0}]): {1} / returned: {2} ", fileName,
                                       _refUserAccount.RuntimeResultOkCheckGrpProtokollFile, tmpRes);

            // Only a clean result stops the retries; format and sequence errors are retried as
            // well.
            if (tmpRes == 0) break;
            Thread.Sleep(1000);
          }

          // i reaches 10 only when the loop ran to the end without a clean result.
          if (i == 10)
          {
            _loggingService.WarnFormat(GetType(),
                                       KontextInfo +
                                       MethodBase.GetCurrentMethod().Name +
                                       " graphic protocol file [{0}] konnte auch nach {1} Versuchen nicht überpüft werden!",
                                       fileName, i);
          }
        }
        else
        {
          _loggingService.WarnFormat(GetType(),
                                     KontextInfo +
                                     MethodBase.GetCurrentMethod().Name +
                                     " _runtimeProgramHeaderFooter.GetFileName() returned NULL. cannot check the graphic protocol file.");
        }
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    /// <summary>
    /// Queues one block for analysis: it waits until the previous background call has finished,
    /// then starts the next one, so blocks are processed one at a time in their original order.
    /// Returns 0, or -1 if starting the call fails.
    /// </summary>
    private int CheckGraphFileDataAndIndicateClients(byte[] currentData, int cnt, string pathPrgFile)
    {
      try
      {
        // Wraps the analysis method so it can run on a thread-pool thread via BeginInvoke.
        var asyncCaller = new AsyncMethodCaller(AsyncCheckGraphFileDataAndIndicateClients);

        //	Initiate the asychronous call: parameters are both arguments for the async call
        //	and may be used to capture the state of the operation for use by the
        //	coordinating thread in later calls.  
        _graphFileCheck?.AsyncWaitHandle.WaitOne(); // die Datenblöcke nacheinander und in ihrer Reihenfolge auswerten
        // The handle is stored so the next block can wait on it.
        _graphFileCheck = asyncCaller.BeginInvoke(currentData, cnt, pathPrgFile, null, null);

        // Gives up the rest of the time slice so the background call can start.
        Thread.Sleep(0);

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Maps the parser's program result onto the account: 0 gives FinishedOK, 1 gives FinishedNOK,
    /// and any other value is logged and also gives FinishedNOK.
    /// </summary>
    private int ProcessFinishProgram()
    {
      try
      {
        // The account and parser are dereferenced without checks; a null here is caught and
        // returns -1.
        int tmpRes = _runtimeProgramHeaderFooter.ProgramResult();
        if (tmpRes == 0)
        {
          if (_refUserAccount.RuntimeDevicePrgState != Account.EDeviceProgramState.FinishedOK)
            _refUserAccount.RuntimeDevicePrgState = Account.EDeviceProgramState.FinishedOK;
        }
        else if (tmpRes == 1)
        {
          if (_refUserAccount.RuntimeDevicePrgState != Account.EDeviceProgramState.FinishedNOK)
            _refUserAccount.RuntimeDevicePrgState = Account.EDeviceProgramState.FinishedNOK;
        }
        else
        {
          _loggingService.Warn(GetType(),
                               KontextInfo + MethodBase.GetCurrentMethod().Name +
                               " _runtimeProgramHeaderFooter.ProgramResult() returned: " + tmpRes);

          _refUserAccount.RuntimeDevicePrgState = Account.EDeviceProgramState.FinishedNOK;
        }

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Closes the network stream, writer and reader of the control channel and nulls each field, so
    /// later ReadLine and SendResponse calls report an error instead of using a closed stream.
    /// </summary>
    private int ReleaseCtrlChannelStreamObjects()
    {
      try
      {
        if (_networkStreamCtrlCh != null)
        {
          _networkStreamCtrlCh.Close();
          _networkStreamCtrlCh.Dispose();
          _networkStreamCtrlCh = null;
        }

        if (_streamWriterCtrlCh != null)
        {
          _streamWriterCtrlCh.Close();
          _streamWriterCtrlCh.Dispose();
          _streamWriterCtrlCh = null;
        }

        if (_streamReaderCtrlCh != null)
        {
          _streamReaderCtrlCh.Close();
          _streamReaderCtrlCh.Dispose();
          _streamReaderCtrlCh = null;
        }

        ExtLogging.Info(_loggingService, GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name,
                        " Control-Channel-Stream-Objekte freigegeben", null);
        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Writes an ls-style listing of a local directory over the data channel: subdirectories first,
    /// then files, each line flushed at once. Returns -2 if the directory doesn't exist, -1 on
    /// failure, and 0 on success.
    /// </summary>
    private int SendList(string path)
    {
      try
      {
        if (_tcpClientDataCh == null) throw new Exception("_tcpClientDataCh is NULL");

        // Normalises to exactly one trailing backslash: "C:\ftp" and "C:\ftp\\" both become
        // "C:\ftp\".
        path = path.TrimEnd(new[] {'\\'});
        path += "\\";

        using (NetworkStream dataChannelStream = _tcpClientDataCh.GetStream())
        {
          using (
            var listBufferStreamWriter = new StreamWriter(dataChannelStream, Server.StreamEncoding))
          {
            // Checked after the writer is created, so the data stream is disposed even when the
            // directory is missing.
            if (!Directory.Exists(path)) return -2;

            foreach (string dirPath in Directory.EnumerateDirectories(path))
            {
              var d = new DirectoryInfo(dirPath);

              // Entries older than 180 days show the year, newer ones show the time, for example
              // "Jan 05  2020" versus "Mar 12 14:30"; month names follow the current culture.
              string writeTimeString = d.LastWriteTime < (DateTime.Now - TimeSpan.FromDays(180))
                                         ? d.LastWriteTime.ToString("MMM dd  yyyy")
                                         : d.LastWriteTime.ToString("MMM dd HH:mm");

              // Directories always show size 0 and fixed placeholder owner, group and permissions.
              string line = string.Format("drwx------ 1 user group              0 {0} {1}", writeTimeString, d.Name);
              listBufferStreamWriter.WriteLine(line);
              listBufferStreamWriter.Flush();
            }

            foreach (string filePath in Directory.EnumerateFiles(path))
            {
              var f = new FileInfo(filePath);

              string writeTimeString = f.LastWriteTime < (DateTime.Now - TimeSpan.FromDays(180))
                                         ? f.LastWriteTime.ToString("MMM dd  yyyy")
                                         : f.LastWriteTime.ToString("MMM dd HH:mm");

              // The size is right-aligned in eight characters, so 1234 becomes "    1234"; owner,
              // group and link count are fixed values.
              string line = string.Format("-rw-r--r--    2 2003     2003     {0,8} {1} {2}", f.Length, writeTimeString,
                                          f.Name);
              listBufferStreamWriter.WriteLine(line);
              listBufferStreamWriter.Flush();
            }
          }
        }

        return 0;
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        return -1;
      }
    }

    /// <summary>
    /// Creates the passive data listener once and starts accepting the first data connection;
    /// failures are only logged.
    /// </summary>
    private void StartPassiveListener()
    {
      try
      {
        // Repeated calls keep the existing listener and its port.
        if (_passivListener != null) return;

        // Binds to the same local address the client used for the control connection, so the
        // client can reach the data port on that interface.
        var ipEndPoint = (IPEndPoint) _tcpClientCtrlCh.Client.LocalEndPoint;
        IPAddress ipAdress = ipEndPoint.Address;

        // Port 0 lets the operating system pick a free port, readable afterwards through
        // PassivListener.
        _passivListener = new TcpListener(ipAdress, 0);
        _passivListener.Start();

        // Only one accept is pending at a time; CloseDataConnection re-arms it after each
        // transfer.
        _passivListener.BeginAcceptTcpClient(AcceptDataConnection, null);

        _loggingService.Info(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " _passivListener started");
      }
      catch (Exception ex)
      {
        _loggingService.Error(GetType(), KontextInfo + MethodBase.GetCurrentMethod().Name + " " + ex.Message);
      }
    }

    #endregion
  }
}
