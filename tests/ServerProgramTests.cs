/*
 * Starts the server program's core in a separate AppDomain with a rewritten copy of its .config,
 * then drives it over net.tcp through the management client proxy. The tests cover registration,
 * callbacks, FTP sites, accounts, folders, traces, settings and BridaVan protocol handling.
 * ServerProgram builds the config, creates the domain and starts ServerProgramHost inside it.
 * Connect makes duplex clients whose Callback records each notification, and Ftp talks to a
 * started site over raw sockets. Until and Callback.WaitFor poll asynchronous results for up to
 * Wait milliseconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Dorrivan.FtpServer;
using Dorrivan.FtpServerGui;
using Dorrivan.SharedGUI.SRefFtpServer;
using Dorrivan.WcfHosting;
using Stubs.MelaTraceService;
using Xunit;
using ToolsCommon = Dorrivan.Tools.Common.Common;

namespace Dorrivan.Tests
{
    // Server-Programm 008 mit WCF-Dienst 017/003 und BridaVan 004: gestartet wie App es tut, in einer eigenen AppDomain mit der
    // .config des Programms (Pfade, Ports und MELAtrace-Endpoint auf diesen Test umgestellt), bedient über den Client der Verwaltung (014)
    public class ServerProgramTests
    {
        /// <summary>
        /// A GUI identity of type FtpGui. While a client holding it is registered, a second FtpGui
        /// gets 1 from RegisterClient.
        /// </summary>
        private const string Gui = "FtpGui 00-11-22-33-44-55";
        /// <summary>
        /// Milliseconds used by Until, by the WCF operation timeout in Connect and by the FTP
        /// receive timeout.
        /// </summary>
        private const int Wait = 10000;

        [Fact]
        public void RegisterClient_SecondGuiOfSameTypeRefused_CallbacksArrive_UnRegister()
        {
            using (var p = new ServerProgram(false))
            {
                var cb1 = new Callback();
                var c1 = p.Connect(cb1);
                Assert.Equal(0, c1.RegisterClient(Gui));
                // A successful registration is expected to be answered with IndServerIsRunning on
                // that client's callback.
                Assert.True(cb1.WaitFor("IndServerIsRunning", null));

                var cb2 = new Callback();
                var c2 = p.Connect(cb2);
                // Another FtpGui with a different suffix gets 1, and the identity "OtherTool" gets
                // -1. Neither is registered, so cb2 stays silent.
                Assert.Equal(1, c2.RegisterClient("FtpGui AA-BB-CC-DD-EE-FF"));
                Assert.Equal(-1, c2.RegisterClient("OtherTool"));

                int port = FreePort();
                Assert.Equal(0, c1.AddFtpSite(new FtpSite { IpAddr = "127.0.0.1", TcpPort = port }));
                // The callback carries the whole Server, so the match waits for the copy that
                // already lists the new port.
                Assert.True(cb1.WaitFor("IndUpdateServerDataChanged", o => ((Server)o).FtpSites.Any(s => s.TcpPort == port)));
                FtpSite site = p.Site(c1, port);
                site.AutoStart = true;
                Assert.Equal(0, c1.UpdateFtpSite(site));
                Assert.True(cb1.WaitFor("IndUpdateFtpSiteDataChanged", o => ((FtpSite)o).AutoStart));
                Assert.Equal(0, c1.StartStopFtpSite("127.0.0.1", port, true));
                // Opening a control connection to the started site must produce
                // IndUpdateClientConnectionDataChanged with connect set to true.
                using (new Ftp(port))
                {
                    Assert.True(cb1.WaitFor("IndUpdateClientConnectionDataChanged", o => (bool)o));
                }
                // cb2 never registered, so none of these notifications may reach it.
                Assert.Empty(cb2.Calls);

                Assert.Equal(0, c1.UnRegisterClient(Gui));
                // Once c1 has unregistered, the second FtpGui is accepted with 0.
                Assert.Equal(0, c2.RegisterClient("FtpGui AA-BB-CC-DD-EE-FF"));
            }
        }

        [Fact]
        public void Broadcast_ReachesTheOtherGui_WhenOneHasGone()
        {
            using (var p = new ServerProgram(false))
            {
                var gone = p.Connect(new Callback());
                Assert.Equal(0, gone.RegisterClient("MontageGui 00-11-22-33-44-55"));
                var cb = new Callback();
                var c = p.Connect(cb);
                Assert.Equal(0, c.RegisterClient(Gui));
                // Abort ends the channel without calling UnRegisterClient, so the next broadcast
                // meets one dead callback beside the live one.
                gone.Abort();

                Assert.Equal(0, c.AddFtpSite(new FtpSite { IpAddr = "127.0.0.1", TcpPort = FreePort() }));
                Assert.True(cb.WaitFor("IndUpdateServerDataChanged", null));
                // die verschwundene GUI ist abgemeldet: eine neue ihres Typs wird angenommen
                Assert.Equal(0, p.Connect(new Callback()).RegisterClient("MontageGui AA-BB-CC-DD-EE-FF"));
            }
        }

        [Fact]
        public void StartService_AfterAFailedStart_OpensANewHost()
        {
            // Port 0 lets the OS pick a port. The listener keeps it occupied so the first
            // StartService cannot bind it.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            try
            {
                var vm = new MainViewModel(null);
                // A start on the occupied port returns null. The second start, on a free port in
                // the same domain, must still return a host in state Opened.
                Assert.Null(WcfFtpHosting.StartService(null, vm, "127.0.0.1:" + ((IPEndPoint)busy.LocalEndpoint).Port, false));
                Assert.Equal(CommunicationState.Opened, WcfFtpHosting.StartService(null, vm, "127.0.0.1:" + FreePort(), false)?.State);
            }
            finally
            {
                busy.Stop();
                // StopService runs in finally so the host opened in this domain does not stay up
                // after the test.
                WcfFtpHosting.StopService();
            }
        }

        [Fact]
        public void FtpSites_AddUpdateStartStopDelete_AreSaved()
        {
            using (var p = new ServerProgram(false))
            {
                var c = p.Connect(new Callback());
                int port = FreePort();
                Assert.Equal(0, c.AddFtpSite(new FtpSite { IpAddr = "127.0.0.1", TcpPort = port }));
                FtpSite site = p.Site(c, port);
                // SavedConfiguration reads the file the server writes, so each change is checked
                // on disk as well as over WCF.
                Assert.Equal(port, p.SavedConfiguration().FtpSites.Single().TcpPort);

                site.AutoStart = true;
                Assert.Equal(0, c.UpdateFtpSite(site));
                FtpSite got = null;
                // GetFtpSite fills got by ref. AutoStart must come back true both from the service
                // and from the saved file.
                Assert.Equal(0, c.GetFtpSite(site.Id, ref got));
                Assert.True(got.AutoStart);
                Assert.True(p.SavedConfiguration().FtpSites.Single().AutoStart);

                Assert.Equal(0, c.StartStopFtpSite("127.0.0.1", port, true));
                using (var ftp = new Ftp(port))
                {
                    // 221 is the FTP reply to QUIT, which shows the started site accepts control
                    // connections.
                    Assert.StartsWith("221", ftp.Cmd("QUIT"));
                }
                Assert.Equal(0, c.StartStopFtpSite("127.0.0.1", port, false));
                // After the stop the port refuses connections, so connecting throws.
                Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));

                Assert.Equal(0, c.DeleteFtpSite(site.Id));
                Assert.Empty(p.SavedConfiguration().FtpSites);
                // Looking up the deleted Id returns -2. Adding a site with Id preset to 7 returns
                // -1, and so does starting the deleted site's address and port.
                Assert.Equal(-2, c.GetFtpSite(site.Id, ref got));
                Assert.Equal(-1, c.AddFtpSite(new FtpSite { Id = 7, IpAddr = "127.0.0.1", TcpPort = port }));
                Assert.Equal(-1, c.StartStopFtpSite("127.0.0.1", port, true));
            }
        }

        [Fact]
        public void Accounts_UpdateDelete_ConnectedDevice_ResetAndRemove()
        {
            using (var p = new ServerProgram(false))
            {
                var c = p.Connect(new Callback());
                FtpSite site = p.StartSite(c);
                // UpdateUserAccount with null as first argument adds the account, which IdFtpSite
                // ties to the site. The password is then read back from the saved file.
                Assert.Equal(0, c.UpdateUserAccount(null, new Account("dev1", "pw1") { BaseDirectory = p.Dir, Aktiv = true, IdFtpSite = site.Id }));
                Account acc = p.Site(c, site.TcpPort).MoeglicheUserAccounts.Single();
                Assert.Equal("pw1", p.SavedConfiguration().FtpSites.Single().MoeglicheUserAccounts.Single().Password);
                acc.Password = "pw2";
                Assert.Equal(0, c.UpdateUserAccount(null, acc));
                Assert.Equal("pw2", p.SavedConfiguration().FtpSites.Single().MoeglicheUserAccounts.Single().Password);
                // IdFtpSite 99 names no site, so the update returns -1.
                Assert.Equal(-1, c.UpdateUserAccount(null, new Account("dev2", "x") { IdFtpSite = 99 }));

                using (var ftp = new Ftp(site.TcpPort))
                {
                    // The control connection is open but nobody has logged in yet, so the account
                    // is not connected.
                    Assert.False(c.IsUserConnected(site.Id, acc.Id));
                    Assert.StartsWith("230", ftp.Login("dev1", "pw2"));
                    Assert.StartsWith("200", ftp.Cmd("NOOP"));   // die Anmeldung ist vollständig, wenn das nächste Kommando beantwortet ist
                    Assert.True(c.IsUserConnected(site.Id, acc.Id));
                    Assert.True(c.IsUserConnectedByIp(site.Id, "127.0.0.1"));
                    Assert.False(c.IsUserConnectedByIp(site.Id, "127.0.0.2"));
                    Assert.True(c.AreUsersConnected(site.Id));

                    // Both calls succeed while the device is connected. RemoveDevice drops its
                    // connection, which Until polls for because the drop happens asynchronously; a
                    // second RemoveDevice then returns -1.
                    Assert.Equal(0, c.ResetCurrentDevicePrgState(acc));
                    Assert.Equal(0, c.RemoveDevice(acc));
                    Assert.True(Until(() => !c.IsUserConnected(site.Id, acc.Id)));
                    Assert.Equal(-1, c.RemoveDevice(acc));
                    // The server has closed the control connection. Reading gives end of stream,
                    // or an IOException that Reply also turns into null.
                    Assert.Null(ftp.Reply());
                }

                Assert.Equal(0, c.DeleteAccount(site.Id, acc.Id));
                Assert.Empty(p.SavedConfiguration().FtpSites.Single().MoeglicheUserAccounts);
                // Deleting the same account a second time must not return 0.
                Assert.NotEqual(0, c.DeleteAccount(site.Id, acc.Id));
            }
        }

        [Fact]
        public void Folders_DirInfos_CreateRenameDelete_CanWrite()
        {
            using (var p = new ServerProgram(false))
            {
                var c = p.Connect(new Callback());
                Assert.Equal(0, c.CreateNewFolder(p.Dir, "a"));
                // Creating a folder that already exists returns 1 instead of 0.
                Assert.Equal(1, c.CreateNewFolder(p.Dir, "a"));
                File.WriteAllText(Path.Combine(p.Dir, "a", "f.txt"), "x");
                KeyValuePair<string, int?>[] infos = null;
                Assert.Equal(0, c.GetDirInfos(p.Dir, ref infos));
                Assert.Contains(new KeyValuePair<string, int?>("..", null), infos);
                // After one file is written into a, its entry carries 1, while ".." carries no
                // number. Keys may end in a slash or backslash, so these are trimmed before
                // matching "a".
                Assert.Equal(1, infos.Single(i => i.Key.TrimEnd('\\', '/').EndsWith("a")).Value);

                Assert.Equal(0, c.RenameFolder(p.Dir, "a", "b"));
                // a no longer exists after the rename, so renaming it again returns 1.
                Assert.Equal(1, c.RenameFolder(p.Dir, "a", "c"));
                Assert.True(Directory.Exists(Path.Combine(p.Dir, "b")));
                // A folder that still holds a file is refused with -1. After the file is deleted,
                // the same call returns 0 and removes it.
                Assert.Equal(-1, c.DeleteFolder(p.Dir, "b"));
                File.Delete(Path.Combine(p.Dir, "b", "f.txt"));
                Assert.Equal(0, c.DeleteFolder(p.Dir, "b"));
                Assert.False(Directory.Exists(Path.Combine(p.Dir, "b")));

                Assert.True(c.CanWriteInDirectory(p.Dir));
                Assert.False(c.CanWriteInDirectory(Path.Combine(p.Dir, "missing")));
                // The empty path gives null rather than false.
                Assert.Null(c.CanWriteInDirectory(""));
            }
        }

        [Fact]
        public void Traces_SysInfo_LoggingMode_IpAddresses_AppSettings_FinishYourSelf()
        {
            using (var p = new ServerProgram(false))
            {
                var cb = new Callback();
                var c = p.Connect(cb);
                Assert.Equal(0, c.RegisterClient(Gui));
                // The traces are requested with 1 << 20 (1048576). One line must name
                // RegisterNewClient together with this GUI's identity.
                Assert.Contains(c.GetCurrentTraces(1 << 20), l => l.Contains("RegisterNewClient") && l.Contains(Gui));

                string version = null;
                Assert.Equal(0, c.GetSysInfo(ref version));
                // The version text must start with the GUI assembly name and also name the server
                // assembly.
                Assert.StartsWith("Dorrivan.FtpServerGui ", version);
                Assert.Contains("Dorrivan.FtpServer ", version);

                Assert.Equal(0, c.ChangeLoggingMode(false));
                Assert.False(c.IsExtendedLoggingMode());
                Assert.Equal(0, c.ChangeLoggingMode(true));
                Assert.True(c.IsExtendedLoggingMode());

                // The service must list the same addresses that Net.GetIpAdresses returns in the
                // test domain.
                Assert.Equal(Dorrivan.Tools.Common.Net.GetIpAdresses(), c.GetVerfuegbareIpAdressen());
                KeyValuePair<string, string>[] settings = c.GetAppSettings();
                // These settings come from the rewritten .config, so IpWcfServiceHost holds this
                // test's WCF port.
                Assert.Contains(new KeyValuePair<string, string>("IpWcfServiceHost", "127.0.0.1:" + p.WcfPort), settings);
                Assert.Contains(new KeyValuePair<string, string>("RemoteSupportMELAtrace", "false"), settings);

                // A running site lets the test see that FinishYourSelf also closes the FTP
                // listeners.
                FtpSite site = p.StartSite(c);
                Assert.True(c.IsVerfuegbar());
                // FinishYourSelf is followed by IndServerIsFinishing on the callback. After that,
                // IsVerfuegbar is false and the site's port refuses connections.
                Assert.Equal(0, c.FinishYourSelf());
                Assert.True(cb.WaitFor("IndServerIsFinishing", null));
                Assert.False(c.IsVerfuegbar());
                Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", site.TcpPort));
            }
        }

        [Fact]
        public void BridaVan_FinishedProtocolReachesMelaTrace_GraphicProtocolMovesPrgState()
        {
            // true writes BridaVan=true into the .config, and Start copies it into
            // Server.BridaVan.
            using (var p = new ServerProgram(true))
            {
                var cb = new Callback();
                var c = p.Connect(cb);
                Assert.Equal(0, c.RegisterClient(Gui));
                // Expected to match the host of the rewritten MELAtrace endpoint address.
                Assert.Equal("127.0.0.1", c.GetMELAtraceHostname());
                FtpSite site = p.StartSite(c);
                Assert.Equal(0, c.UpdateUserAccount(null, new Account("dev1", "pw") { BaseDirectory = p.Dir, Aktiv = true, IdFtpSite = site.Id }));

                using (var ftp = new Ftp(site.TcpPort))
                {
                    Assert.StartsWith("230", ftp.Login("dev1", "pw"));

                    // fertiges Programm eines C45 (Textprotokoll mit Endezeit, echtes Programm laut Prüfsumme)
                    Assert.StartsWith("226", ftp.Upload("STOR", "C14230045_00123.PRO",
                        "10 DORRIVAN C45", "15 Programm: Universal 134", "25 Datum: 14.09.2014", "30 Tagescharge: 0012 Gesamt: 00123",
                        "65 Startzeit: 12:56:02", "70 Endezeit: 13:40:11 Programm beendet", "80 Seriennummer: 14230045",
                        "<< A1B2C3D4E5F6A7B8C9D0E1F2A3B405C7 >>"));
                    // 226 ends the upload. The server is then expected to call ProgramFinished on
                    // MelaTrace with an argument ending in the uploaded file name.
                    Assert.True(p.MelaTrace.WaitForCall("ProgramFinished", a => a != null && a.EndsWith("C14230045_00123.PRO"), Wait));

                    // Grafikprotokoll in Teilen: Kopf, Messwerte, Fuß
                    Assert.StartsWith("226", ftp.Upload("STOR", "C14230045_00124.GPD",
                        "<000 DORRIVAN Grafikprotokoll", "<005 Dateiname | C14230045_00124.GPD", "<010 Gerät | DORRIVAN C45",
                        "<015 Programm | Universal 134", "<130 0;1.013;20.5"));
                    // APPE appends a measurement line to the same file. The account's program
                    // state must then become Running, seen by polling and by an
                    // IndUpdateAccountDataChanged callback.
                    Assert.StartsWith("226", ftp.Upload("APPE", "C14230045_00124.GPD", ">1;14.09.2014 12:57:02;1.013;20.5;"));
                    Assert.True(Until(() => p.State(c, site) == Account.EDeviceProgramState.Running));
                    Assert.True(cb.WaitFor("IndUpdateAccountDataChanged", o => ((Account)o).RuntimeDevicePrgState == Account.EDeviceProgramState.Running));
                    // The closing lines end the graphic file, after which the state must reach
                    // FinishedOK.
                    Assert.StartsWith("226", ftp.Upload("APPE", "C14230045_00124.GPD", "<135 Ende Grafik", "<140 Programmergebnis | 1", "<301 Ende"));
                    Assert.True(Until(() => p.State(c, site) == Account.EDeviceProgramState.FinishedOK));
                    // No call to MelaTrace may carry a .GPD file name.
                    Assert.DoesNotContain(p.MelaTrace.Calls, k => k.Value != null && k.Value.EndsWith(".GPD"));
                }
            }
        }

        #region helpers

        /// <summary>
        /// Binds port 0 so the OS picks a free port, reads the port number and releases it for the
        /// caller to use.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds and then returns true, so a condition that
        /// is already true costs no waiting. If it still fails once Wait ms have passed, it returns
        /// false.
        /// </summary>
        private static bool Until(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(Wait);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Das Server-Programm in einer eigenen AppDomain (eigene .config, eigene statische Werte von Server und WcfFtpHosting)
        /// </summary>
        private sealed class ServerProgram : IDisposable
        {
            /// <summary>
            /// Unique per instance. It holds the FTP base directory, the cfg file, the log and the
            /// rewritten .config, and Dispose deletes all of it.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "ServerProgramTests_" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Chosen at construction and written into IpWcfServiceHost; Connect dials the same
            /// port.
            /// </summary>
            public readonly int WcfPort = FreePort();
            public readonly MelaTraceStandIn MelaTrace;
            private readonly string _cfgFile;
            private readonly AppDomain _domain;
            private readonly ServerProgramHost _host;
            /// <summary>
            /// Every client made by Connect, kept so Dispose can abort them before the host stops.
            /// </summary>
            private readonly List<ServerServiceContractClient> _clients = new List<ServerServiceContractClient>();

            public ServerProgram(bool bridaVan)
            {
                Directory.CreateDirectory(Dir);
                // MelaTrace listens on its own free port, and its address is written into the
                // client endpoint below.
                MelaTrace = MelaTraceStandIn.Start("net.tcp://127.0.0.1:" + FreePort() + "/MELAtraceService/");
                // The server writes its configuration here, and SavedConfiguration reads it back.
                _cfgFile = Path.Combine(Dir, "cfg", "FtpServerCfg.xml");

                // die .config des Server-Programms, auf diesen Test umgestellt
                XDocument cfg = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerProgram.config"));
                // Keyed by the key attribute. ToDictionary throws on a key that appears twice, and
                // the indexers below throw on a missing key.
                var settings = cfg.Root.Element("appSettings").Elements("add").ToDictionary(e => (string)e.Attribute("key"));
                settings["ServerConfigurationFileName"].SetAttributeValue("value", _cfgFile);
                settings["IpWcfServiceHost"].SetAttributeValue("value", "127.0.0.1:" + WcfPort);
                settings["BridaVan"].SetAttributeValue("value", bridaVan ? "true" : "false");
                // The file element of the first log4net appender is replaced, so the server's log
                // goes into Dir.
                cfg.Root.Element("log4net").Element("appender").Element("file").ReplaceWith(new XElement("file", new XAttribute("value", Path.Combine(Dir, "FtpServer.log"))));
                // Mono hat keinen net.pipe-Client: der MELAtrace-Endpoint zeigt auf den Stand-in (net.tcp ohne Sicherheit)
                XElement model = cfg.Root.Element("system.serviceModel"), endpoint = model.Element("client").Element("endpoint");
                endpoint.SetAttributeValue("address", MelaTrace.Address.ToString());
                endpoint.SetAttributeValue("binding", "netTcpBinding");
                endpoint.SetAttributeValue("bindingConfiguration", "tcp");
                // AddFirst puts the bindings element at the start of system.serviceModel. Its
                // binding named "tcp", with security mode None, is the one the endpoint's
                // bindingConfiguration refers to.
                model.AddFirst(new XElement("bindings", new XElement("netTcpBinding", new XElement("binding", new XAttribute("name", "tcp"), new XElement("security", new XAttribute("mode", "None"))))));
                string configFile = Path.Combine(Dir, "ServerProgram.config");
                cfg.Save(configFile);

                // ApplicationBase stays the test's output folder so the server assemblies resolve
                // there. Only ConfigurationFile points at the rewritten copy.
                _domain = AppDomain.CreateDomain("ServerProgram", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
                // Mono's WCF sucht den Vertrag eines konfigurierten Endpoints in allen geladenen Assemblies und scheitert an denen
                // mit WPF-Typen (008, 014): BridaVan (004) mit dem Vertrag wird deshalb als erste geladen
                _domain.Load(typeof(Dorrivan.Ftp.BridaVan.Extensions).Assembly.GetName());
                // CreateInstanceAndUnwrap returns a proxy across domains, so Start and Stop run in
                // the new domain against its own statics.
                _host = (ServerProgramHost)_domain.CreateInstanceAndUnwrap(typeof(ServerProgramHost).Assembly.FullName, typeof(ServerProgramHost).FullName);
                // Start returns 0 on success, -1 when MainViewModel.Init fails and -2 when no WCF
                // host opened.
                Assert.Equal(0, _host.Start());
            }

            public ServerServiceContractClient Connect(Callback cb)
            {
                // Transport security with reliable sessions enabled (the second argument), and
                // messages of up to 1 << 22 = 4194304 bytes.
                var binding = new NetTcpBinding(SecurityMode.Transport, true) { MaxReceivedMessageSize = 1 << 22 };
                var client = new ServerServiceContractClient(new InstanceContext(cb), binding, new EndpointAddress("net.tcp://127.0.0.1:" + WcfPort + "/IServerServiceContract"));
                // A call that gets no answer fails after Wait ms.
                client.InnerDuplexChannel.OperationTimeout = TimeSpan.FromMilliseconds(Wait);
                _clients.Add(client);
                return client;
            }

            public FtpSite Site(ServerServiceContractClient c, int port)
            {
                // Fetches the whole server configuration and returns the one site on that port;
                // Single throws if none or several match.
                Server s = null;
                Assert.Equal(0, c.GetServerCfg(ref s));
                return s.FtpSites.Single(o => o.TcpPort == port);
            }

            public FtpSite StartSite(ServerServiceContractClient c)
            {
                int port = FreePort();
                Assert.Equal(0, c.AddFtpSite(new FtpSite { IpAddr = "127.0.0.1", TcpPort = port }));
                Assert.Equal(0, c.StartStopFtpSite("127.0.0.1", port, true));
                return Site(c, port);
            }

            public Account.EDeviceProgramState? State(ServerServiceContractClient c, FtpSite site)
            {
                // Reads the site back and returns the program state of its only account; Single
                // requires exactly one.
                FtpSite s = null;
                Assert.Equal(0, c.GetFtpSite(site.Id, ref s));
                return s.MoeglicheUserAccounts.Single().RuntimeDevicePrgState;
            }

            public Server SavedConfiguration()
            {
                // Reads the file the server saved and deserializes it as a Server with
                // DataContractSerializer.
                using (XmlReader r = XmlReader.Create(_cfgFile))
                {
                    return (Server)new DataContractSerializer(typeof(Server)).ReadObject(r);
                }
            }

            public void Dispose()
            {
                // Teardown order is clients, host, MelaTrace, domain, then folder. Failures in
                // stopping the host, unloading and deleting are swallowed so the later steps still
                // run.
                foreach (var client in _clients)
                {
                    client.Abort();
                }
                try { _host.Stop(); } catch (Exception) { }
                MelaTrace.Dispose();
                // Unload runs on a background thread and is awaited for at most 5 seconds, so a
                // stuck unload cannot hold up the test run.
                var unload = new Thread(() => { try { AppDomain.Unload(_domain); } catch (Exception) { } }) { IsBackground = true };
                unload.Start();
                unload.Join(5000);
                try { Directory.Delete(Dir, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Startet in seiner AppDomain, was App.Application_Startup startet (ohne Tray-Icon, Instanzprüfung und Fenster)
        /// </summary>
        public sealed class ServerProgramHost : MarshalByRefObject
        {
            private MainViewModel _mainVm;

            public override object InitializeLifetimeService()
            {
                // A null lease never expires, so the proxy held in the test domain stays valid
                // however long a test runs.
                return null;
            }

            /// <summary>
            /// Copies settings from the domain's .config into Server's static fields, then
            /// initialises MainViewModel. It opens the WCF host on IpWcfServiceHost and only then
            /// marks the server running and announces it to the clients manager.
            /// </summary>
            public int Start()
            {
                var loggingService = new FtpLoggingService();
                Server.BridaVan = (bool)ToolsCommon.GetAppConfigValue("BridaVan", typeof(bool));
                // Set to false whatever the .config says.
                Server.RemoteSupportMELAtrace = false;
                Server.SubFolderNameDoubleTxtPrtFiles = (string)ToolsCommon.GetAppConfigValue("SubFolderNameDoubleTxtPrtFiles", typeof(string));
                // StreamEncoding holds a code page number. It is parsed into an Encoding, and
                // int.Parse throws on a value that is not numeric.
                Server.StreamEncoding = Encoding.GetEncoding(int.Parse((string)ToolsCommon.GetAppConfigValue("StreamEncoding", typeof(string))));
                // GraphFileExtensions is a semicolon-separated list.
                Server.GraphFileExtensions = ((string)ToolsCommon.GetAppConfigValue("GraphFileExtensions", typeof(string))).Split(';');
                Server.ResponseCodeCDUP = (string)ToolsCommon.GetAppConfigValue("ResponseCodeCDUP", typeof(string));

                _mainVm = new MainViewModel(null);
                // A non-zero result from Init ends Start with -1 before any host is opened.
                if (_mainVm.Init() != 0) return -1;
                _mainVm.UserMode = (MainViewModel.EUserMode)ToolsCommon.GetAppConfigValue("UserMode", typeof(MainViewModel.EUserMode));
                _mainVm.ServiceHost = WcfFtpHosting.StartService(loggingService, _mainVm, (string)ToolsCommon.GetAppConfigValue("IpWcfServiceHost", typeof(string)),
                    (bool)ToolsCommon.GetAppConfigValue("GenerateProxy", typeof(bool)));
                // StartService gives null when the host cannot open, for example on an occupied
                // port, as the StartService test shows.
                if (_mainVm.ServiceHost == null) return -2;
                Server.AnzahlZusaetzlicheZeichenfuerResponses = (int?)ToolsCommon.GetAppConfigValue("Test_AnzahlZeichenAnhaengenAnResponse", typeof(int?));
                _mainVm.Server.IsRunning = true;
                _mainVm.WcfClientsManager.IndServerAndCommServiceStarted();
                return 0;
            }

            public void Stop()
            {
                // The view model is closed before the WCF service is stopped.
                _mainVm.Close();
                WcfFtpHosting.StopService();
            }
        }

        /// <summary>
        /// Rückkanal der Verwaltung: merkt sich die Aufrufe (Name, Argument)
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        public sealed class Callback : IServerServiceContractCallback
        {
            /// <summary>
            /// WCF may fill this from several threads at once (ConcurrencyMode.Multiple), so every
            /// access takes the lock.
            /// </summary>
            private readonly List<KeyValuePair<string, object>> _calls = new List<KeyValuePair<string, object>>();

            public KeyValuePair<string, object>[] Calls
            {
                // Returns a copy taken under the lock, so callers can enumerate it while callbacks
                // keep arriving.
                get { lock (_calls) return _calls.ToArray(); }
            }

            public bool WaitFor(string name, Func<object, bool> match)
            {
                // Polls the copy until a call with that name matches. A null match accepts any
                // argument.
                return Until(() => Calls.Any(k => k.Key == name && (match == null || match(k.Value))));
            }

            private void Add(string name, object arg)
            {
                lock (_calls) _calls.Add(new KeyValuePair<string, object>(name, arg));
            }

            public void IndUpdateFtpSiteDataChanged(FtpSite site) { Add("IndUpdateFtpSiteDataChanged", site); }
            public void IndUpdateAccountDataChanged(Account acc) { Add("IndUpdateAccountDataChanged", acc); }
            public void IndUpdateServerDataChanged(Server srv) { Add("IndUpdateServerDataChanged", srv); }
            /// <summary>
            /// Only the connect flag is recorded; the site and the connection are dropped.
            /// </summary>
            public void IndUpdateClientConnectionDataChanged(FtpSite s, ClientConnection cc, bool connect) { Add("IndUpdateClientConnectionDataChanged", connect); }
            public void IndServerIsFinishing() { Add("IndServerIsFinishing", null); }
            public void IndServerIsRunning() { Add("IndServerIsRunning", null); }
            /// <summary>
            /// Only the description is recorded.
            /// </summary>
            public void IndCommonInformation(string context, string description, int level) { Add("IndCommonInformation", description); }
        }

        /// <summary>
        /// FTP-Client eines Geräts (Steuerkanal, Uploads passiv)
        /// </summary>
        private sealed class Ftp : IDisposable
        {
            private readonly TcpClient _ctrl = new TcpClient();
            private readonly StreamReader _reader;
            private readonly StreamWriter _writer;

            public Ftp(int port)
            {
                _ctrl.Connect("127.0.0.1", port);
                // A read waits at most Wait ms. After that the IOException makes Reply return
                // null.
                _ctrl.ReceiveTimeout = Wait;
                var enc = Encoding.GetEncoding(1252);
                _reader = new StreamReader(_ctrl.GetStream(), enc);
                // FTP lines end in CRLF. AutoFlush sends each command at once, so Reply never
                // waits on text left in the buffer.
                _writer = new StreamWriter(_ctrl.GetStream(), enc) { NewLine = "\r\n", AutoFlush = true };
                // The server must greet with 220 before any command is sent.
                Assert.StartsWith("220", Reply());
            }

            public string Reply()
            {
                try
                {
                    string line = _reader.ReadLine();
                    // Lines with '-' after the three-digit code belong to a multi-line reply and
                    // are skipped. For example, "230-Hello" followed by "230 OK" returns "230 OK".
                    while (line != null && line.Length > 3 && line[3] == '-')
                    {
                        line = _reader.ReadLine();
                    }
                    return line;
                }
                catch (IOException)
                {
                    // A timeout or a reset socket gives null, just like end of stream.
                    return null;
                }
            }

            public string Cmd(string command)
            {
                _writer.WriteLine(command);
                return Reply();
            }

            public string Login(string user, string password)
            {
                Assert.StartsWith("331", Cmd("USER " + user));
                return Cmd("PASS " + password);
            }

            public string Upload(string verb, string fileName, params string[] lines)
            {
                string pasv = Cmd("PASV");
                Assert.StartsWith("227", pasv);
                // Takes the six numbers from "227 ...(h1,h2,h3,h4,p1,p2)." The port is p1*256+p2,
                // so (127,0,0,1,195,80) gives 50000.
                string[] n = pasv.Substring(pasv.IndexOf('(') + 1).TrimEnd(')', '.', ' ').Split(',');
                using (var data = new TcpClient())
                {
                    // The data connection is opened before STOR or APPE is sent. The host numbers
                    // in the reply are ignored in favour of 127.0.0.1.
                    data.Connect("127.0.0.1", int.Parse(n[4]) * 256 + int.Parse(n[5]));
                    Assert.StartsWith("150", Cmd(verb + " " + fileName));
                    // The lines are joined with CRLF and end with one. Closing the data connection
                    // at the end of the using block ends the file, and Reply then reads the
                    // transfer's final reply.
                    byte[] bytes = Encoding.GetEncoding(1252).GetBytes(string.Join("\r\n", lines) + "\r\n");
                    data.GetStream().Write(bytes, 0, bytes.Length);
                }
                return Reply();
            }

            public void Dispose()
            {
                _ctrl.Close();
            }
        }

        #endregion
    }
}
