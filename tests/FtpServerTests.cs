/*
 * Integration tests for the FTP server core, each run against a live server on loopback. The
 * constructor saves a one-site configuration with an active dev1 and an inactive account to
 * server.xml in a fresh temp folder on a free port. It then starts the server through Create,
 * which reads that file back. The nested Ftp client speaks raw control-channel commands and opens
 * data connections in PASV or PORT mode. The callbacks passed to Create collect senders and
 * connection add/remove events for later checks. Static settings are set once for the whole class,
 * and the shared collection keeps these tests from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Dorrivan.FtpServer;
using Xunit;

namespace Dorrivan.Tests
{
    // log4net is configured anew by every LoggingService; run apart from the classes that create one in parallel
    [CollectionDefinition("FtpServer", DisableParallelization = true)]
    public sealed class FtpServerCollection { }

    /// <summary>
    /// FTP server core (007): a site started through Server.Create, talked to over loopback with a plain socket client.
    /// </summary>
    [Collection("FtpServer")]
    public sealed class FtpServerTests : IDisposable
    {
        /// <summary>
        /// Code page 1252 is used both by the client's reader and writer and by
        /// Server.StreamEncoding, so file names and text bytes agree on both sides.
        /// </summary>
        private static readonly Encoding Enc = Encoding.GetEncoding(1252);
        /// <summary>
        /// A single logging service serves every server created in this class.
        /// </summary>
        private static readonly FtpLoggingService Log;

        /// <summary>
        /// _dir is the per-test root that Dispose deletes, _base is the base directory of both
        /// accounts, and _cfg is the configuration file Create reads.
        /// </summary>
        private readonly string _dir, _base, _cfg;
        private readonly int _port;
        private Server _server;
        /// <summary>
        /// The second Create callback fills this list with each connection and whether it was added
        /// (true) or removed (false); the lock is needed because server threads add entries.
        /// </summary>
        private readonly List<KeyValuePair<Base, bool>> _events = new List<KeyValuePair<Base, bool>>();
        /// <summary>
        /// The first Create callback fills this list with the sender objects it receives.
        /// </summary>
        private readonly List<object> _senders = new List<object>();

        static FtpServerTests()
        {
            Log = new FtpLoggingService();
            // what the server program's .config gives (see App.Application_Startup)
            Server.StreamEncoding = Enc;
            // Split(';') turns the single extension into a one-element array, in the same form as
            // a ';'-separated list.
            Server.GraphFileExtensions = "melaview".Split(';');
            Server.SubFolderNameDoubleTxtPrtFiles = "Doubleprints";
            // CDUP is answered with 250, which the navigation test expects.
            Server.ResponseCodeCDUP = "250";
        }

        public FtpServerTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "ftpsrv-" + Guid.NewGuid().ToString("N"));
            _base = Path.Combine(_dir, "dev1");
            Directory.CreateDirectory(_base);
            _cfg = Path.Combine(_dir, "server.xml");

            // Binding to port 0 lets the OS choose an unused port; the listener is stopped at once
            // so the server can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            _port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();

            var s = new Server("test");
            // AutoStart makes Create start the site right away.
            FtpSite site = s.AddFtpSite(new FtpSite { IpAddr = "127.0.0.1", TcpPort = _port, AutoStart = true });
            // Both accounts share one base directory; "off" is inactive, so it must be refused at
            // USER.
            site.AddAccount(new Account("dev1", "pw1") { BaseDirectory = _base, Aktiv = true });
            site.AddAccount(new Account("off", "pw2") { BaseDirectory = _base, Aktiv = false });
            // SaveConfiguration returns 0 on success; Create reads the server back only from this
            // file.
            Assert.Equal(0, Server.SaveConfiguration(s, _cfg));
            _server = Create();
        }

        /// <summary>
        /// The control-connection timeout defaults to 30 seconds; the idle test passes 1 to see the
        /// server drop a silent session.
        /// </summary>
        private Server Create(int? ctrlTimeoutSec = 30)
        {
            string info = null;
            Server srv = Server.Create(_dir, Log, _cfg, 8192, 8192, "test",
                (o, e) => { lock (_senders) _senders.Add(o); },
                (o, c, add) => { lock (_events) _events.Add(new KeyValuePair<Base, bool>(c, add)); },
                new Owner(), false, false, ctrlTimeoutSec, ref info);
            Assert.NotNull(srv);
            return srv;
        }

        public void Dispose()
        {
            _server?.Close();
            // Cleanup failures are swallowed so that a file still held open does not fail an
            // otherwise passing test.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        private string Local(string name) => Path.Combine(_base, name);

        /// <summary>
        /// Every command before a full USER/PASS pair gets 530. Inactive or unknown users are
        /// refused already at USER, and a PASS after a refused USER also fails. A second connection
        /// cannot log in as dev1 while the first still holds it.
        /// </summary>
        [Fact]
        public void Login_AcceptsValidUser_RefusesOthersWith530()
        {
            using (var c = new Ftp(_port))
            {
                Assert.StartsWith("220", c.Greeting);
                Assert.StartsWith("530", c.Cmd("PWD"));
                Assert.StartsWith("331", c.Cmd("USER dev1"));
                Assert.StartsWith("530", c.Cmd("PWD"));           // USER alone is no login
                Assert.StartsWith("530", c.Cmd("PASS wrong"));
                Assert.StartsWith("530", c.Cmd("PWD"));
                Assert.StartsWith("530", c.Cmd("USER off"));     // inactive
                Assert.StartsWith("530", c.Cmd("USER nobody"));  // unknown
                Assert.StartsWith("530", c.Cmd("PASS pw2"));
                c.Login();
                Assert.StartsWith("257", c.Cmd("PWD"));
                using (var c2 = new Ftp(_port))
                {
                    Assert.StartsWith("530", c2.Cmd("USER dev1")); // already connected
                }
            }
        }

        /// <summary>
        /// Paths are reported relative to the account's base directory, so the base itself shows as
        /// "/". CWD .. from there is refused, absolute paths like /sub/deep resolve inside the
        /// base, and RMD works only on empty folders.
        /// </summary>
        [Fact]
        public void Navigation_PwdMkdCwdCdupRmd()
        {
            using (var c = new Ftp(_port))
            {
                c.Login();
                Assert.Contains("\"/\"", c.Cmd("PWD"));
                Assert.Equal("257 \"/sub\" created", c.Cmd("MKD sub"));
                Assert.True(Directory.Exists(Local("sub")));
                Assert.StartsWith("550", c.Cmd("MKD sub"));
                Assert.StartsWith("250", c.Cmd("CWD sub"));
                Assert.Contains("\"/sub\"", c.Cmd("PWD"));
                Assert.Equal("257 \"/sub/deep\" created", c.Cmd("MKD deep"));
                Assert.StartsWith("550", c.Cmd("CWD missing"));
                Assert.StartsWith("250", c.Cmd("CDUP"));
                Assert.Contains("\"/\"", c.Cmd("PWD"));
                Assert.StartsWith("550", c.Cmd("CWD .."));        // outside the base directory
                Assert.StartsWith("550", c.Cmd("RMD sub"));       // not empty
                Assert.StartsWith("250", c.Cmd("CWD /sub/deep"));
                Assert.StartsWith("250", c.Cmd("RMD /sub/deep"));
                Assert.StartsWith("250", c.Cmd("CWD /"));
                Assert.StartsWith("250", c.Cmd("RMD sub"));
                Assert.False(Directory.Exists(Local("sub")));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Transfers_ListStorRetrAppeSizeRest(bool passive)
        {
            // 604 bytes: 600 values of i * 7 truncated to a byte, then CR, LF, NUL and 255, so any
            // line-ending or text translation in image mode would change the content.
            byte[] data = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).Concat(new byte[] { 13, 10, 0, 255 }).ToArray();
            byte[] more = Enc.GetBytes("more\r\n");
            using (var c = new Ftp(_port))
            {
                c.Login();
                Assert.StartsWith("200", c.Cmd("TYPE I"));
                Assert.StartsWith("226", c.Store("STOR data.bin", data, passive));
                Assert.Equal(data, File.ReadAllBytes(Local("data.bin")));

                string reply;
                string list = Enc.GetString(c.Fetch("LIST", passive, out reply));
                Assert.StartsWith("226", reply);
                Assert.Contains("data.bin", list);
                // The listing must show the file's size, 604.
                Assert.Contains(data.Length.ToString(), list);

                Assert.Equal(data, c.Fetch("RETR data.bin", passive, out reply));
                Assert.StartsWith("226", reply);

                // APPE adds the 6 bytes of "more\r\n", so the file grows from 604 to 610 bytes and
                // SIZE must answer "213 610".
                Assert.StartsWith("226", c.Store("APPE data.bin", more, passive));
                byte[] all = data.Concat(more).ToArray();
                Assert.Equal(all, File.ReadAllBytes(Local("data.bin")));
                Assert.Equal("213 " + all.Length, c.Cmd("SIZE data.bin"));
                Assert.StartsWith("450", c.Cmd("SIZE none.bin"));

                // REST 100 makes the next RETR start at byte 100, so it returns the last 510 of
                // the 610 bytes.
                Assert.StartsWith("350", c.Cmd("REST 100"));
                Assert.Equal(all.Skip(100).ToArray(), c.Fetch("RETR data.bin", passive, out reply));
                Assert.StartsWith("226", reply);
            }
        }

        /// <summary>
        /// A second upload under a name that already exists leaves the first file alone and stores
        /// the new one as S1_*.txt in the Doubleprints subfolder. Names that lead out of the base
        /// directory are refused: STOR with 550, RETR with 550 after an empty data transfer, DELE
        /// with 450.
        /// </summary>
        [Fact]
        public void Stor_SecondProtocolGoesToDoublePrintFolder_PathOutsideBaseRefused()
        {
            using (var c = new Ftp(_port))
            {
                c.Login();
                Assert.StartsWith("226", c.Store("STOR S1.txt", Enc.GetBytes("first"), true));
                Assert.StartsWith("226", c.Store("STOR S1.txt", Enc.GetBytes("second"), true));
                Assert.Equal("first", File.ReadAllText(Local("S1.txt")));
                string[] doubles = Directory.GetFiles(Local("Doubleprints"), "S1_*.txt");
                Assert.Single(doubles);
                Assert.Equal("second", File.ReadAllText(doubles[0]));

                Assert.StartsWith("550", c.Store("STOR ../evil.txt", Enc.GetBytes("x"), true));
                Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
                string reply;
                // Fetch still gets 150 and opens the data connection; no bytes come before the 550
                // reply.
                Assert.Empty(c.Fetch("RETR ..\\server.xml", true, out reply));
                Assert.StartsWith("550", reply);
                Assert.StartsWith("450", c.Cmd("DELE ../server.xml"));
                Assert.True(File.Exists(_cfg));
            }
        }

        [Fact]
        public void Commands_DeleRenameAndSimpleOnes()
        {
            using (var c = new Ftp(_port))
            {
                c.Login();
                Assert.StartsWith("226", c.Store("STOR a.txt", Enc.GetBytes("a"), true));
                Assert.StartsWith("250", c.Cmd("DELE a.txt"));
                Assert.False(File.Exists(Local("a.txt")));
                // Deleting a file that no longer exists gives 450.
                Assert.StartsWith("450", c.Cmd("DELE a.txt"));

                Assert.StartsWith("226", c.Store("STOR b.txt", Enc.GetBytes("b"), true));
                Assert.StartsWith("350", c.Cmd("RNFR b.txt"));
                Assert.StartsWith("250", c.Cmd("RNTO c.txt"));
                Assert.Equal("b", File.ReadAllText(Local("c.txt")));
                // RNTO is only accepted right after a RNFR; the first rename used up the pending
                // name.
                Assert.StartsWith("500", c.Cmd("RNTO d.txt"));  // without RNFR

                Assert.StartsWith("215", c.Cmd("SYST"));
                Assert.StartsWith("200", c.Cmd("TYPE A"));
                Assert.StartsWith("200", c.Cmd("TYPE I"));
                Assert.StartsWith("500", c.Cmd("TYPE X"));
                Assert.StartsWith("200", c.Cmd("NOOP"));
                Assert.StartsWith("501", c.Cmd("SITE"));
                Assert.StartsWith("202", c.Cmd("SITE CHMOD 777 c.txt"));
                Assert.StartsWith("500", c.Cmd("FOO"));
                Assert.StartsWith("502", c.Cmd("NLST"));
                // ABOR sends two replies, 426 and then 226, so the second is read on its own
                // before QUIT.
                Assert.StartsWith("426", c.Cmd("ABOR"));   // transfer aborted, then the data connection closed
                Assert.StartsWith("226", c.Read());
                Assert.StartsWith("221", c.Cmd("QUIT"));
                // After 221 the server closes the control connection, and ReadLine returns null at
                // end of stream.
                Assert.Null(c.Read());
            }
        }

        /// <summary>
        /// An account added at run time must survive save, close and Create. The restarted site
        /// matches the old one field by field, and its accounts match as formatted strings. One
        /// login must then raise an add event and a remove event for the same connection object.
        /// </summary>
        [Fact]
        public void Restart_KeepsSitesAndAccounts_ConnectionEventsFire()
        {
            FtpSite site = _server.FtpSites.Single();
            Assert.True(site.IsRunning);
            // AddAccount returns 0 on success.
            Assert.Equal(0, site.AddAccount(new Account("dev2", "pw3") { BaseDirectory = _base, Aktiv = true }));
            Assert.Equal(0, Server.SaveConfiguration(_server, _cfg));
            _server.Close();
            // Closing the server stops the running site object.
            Assert.False(site.IsRunning);

            _server = Create();
            FtpSite site2 = _server.FtpSites.Single();
            Assert.True(site2.IsRunning);
            Assert.Equal(new object[] { site.Id, site.IpAddr, site.TcpPort, site.AutoStart },
                         new object[] { site2.Id, site2.IpAddr, site2.TcpPort, site2.AutoStart });
            Assert.Equal(site.MoeglicheUserAccounts.Select(a => $"{a.Id}/{a.IdFtpSite}/{a.UserName}/{a.Password}/{a.BaseDirectory}/{a.Aktiv}"),
                         site2.MoeglicheUserAccounts.Select(a => $"{a.Id}/{a.IdFtpSite}/{a.UserName}/{a.Password}/{a.BaseDirectory}/{a.Aktiv}"));

            using (var c = new Ftp(_port))
            {
                Assert.StartsWith("331", c.Cmd("USER dev2"));
                Assert.StartsWith("230", c.Cmd("PASS pw3"));
                Assert.StartsWith("200", c.Cmd("NOOP"));   // the login is complete once the next command is answered
                Assert.Equal("dev2", _server.GetConnectedAccountByIp("127.0.0.1")?.UserName);
                Assert.True(_server.IsUsedCurrentAccount(site2.Id, site2.ExistUser("dev2").Id));
                Assert.StartsWith("221", c.Cmd("QUIT"));
            }

            // The events are raised on server threads after QUIT, so the test waits up to 10
            // seconds for both.
            Assert.True(SpinWait.SpinUntil(() => { lock (_events) return _events.Count >= 2; }, 10000));
            lock (_events)
            {
                // The server created in the constructor had no connections before this login, so
                // the first two events belong to this session.
                Assert.IsType<ClientConnection>(_events[0].Key);
                Assert.Same(_events[0].Key, _events[1].Key);
                Assert.Equal(new[] { true, false }, _events.Take(2).Select(e => e.Value));
            }
            Assert.Empty(site2.ClientConnections);
            Assert.Null(_server.GetConnectedAccountByIp("127.0.0.1"));
            lock (_senders)
            {
                Assert.Contains(_senders, o => o is Account a && a.UserName == "dev2");
                Assert.Contains(_senders, o => o is ClientConnection);
            }
        }

        /// <summary>
        /// Checking an account only closes a live session if that session belongs to an account
        /// that was replaced. Here dev2 logged in and left earlier, so checking it leaves the dev1
        /// session open. After dev1 is deleted and re-added under the same name, the check on the
        /// new id ends the old session.
        /// </summary>
        [Fact]
        public void IsUsedCurrentAccount_ClosesOnlyTheSessionOfAReplacedAccount()
        {
            FtpSite site = _server.FtpSites.Single();
            Assert.Equal(0, site.AddAccount(new Account("dev2", "pw3") { BaseDirectory = _base, Aktiv = true }));
            using (var c = new Ftp(_port))
            {
                Assert.StartsWith("331", c.Cmd("USER dev2"));
                Assert.StartsWith("230", c.Cmd("PASS pw3"));
            }
            using (var c = new Ftp(_port))
            {
                c.Login();
                Assert.StartsWith("200", c.Cmd("NOOP"));
                // another account once used from the same address: the session stays
                Assert.False(_server.IsUsedCurrentAccount(site.Id, site.ExistUser("dev2").Id));
                Assert.StartsWith("200", c.Cmd("NOOP"));

                // the account is replaced by a new one of the same name: the old session is closed so that it can log in again
                Assert.Equal(0, site.DeleteAccount(site.ExistUser("dev1").Id));
                Assert.Equal(0, site.AddAccount(new Account("dev1", "pw1") { BaseDirectory = _base, Aktiv = true }));
                Assert.False(_server.IsUsedCurrentAccount(site.Id, site.ExistUser("dev1").Id));
                // null means the server closed the control connection of the replaced account's
                // session.
                Assert.Null(c.Read());
            }
        }

        [Fact]
        public void IdleControlConnection_IsClosedAfterTimeout()
        {
            _server.Close();
            // Restarting with a 1-second control timeout reuses the same saved configuration and
            // port.
            _server = Create(1);
            using (var c = new Ftp(_port))
            {
                c.Login();
                Assert.Null(c.Read());   // the server closes the idle connection after 1 s
            }
            // A remove event (Value false) shows the server also dropped the connection from its
            // own list, which the last assertion checks directly.
            Assert.True(SpinWait.SpinUntil(() => { lock (_events) return _events.Any(e => !e.Value); }, 5000));
            Assert.Empty(_server.FtpSites.Single().ClientConnections);
        }

        private sealed class Owner : IServerOwner
        {
            /// <summary>
            /// Both hooks return null for every APPE.
            /// </summary>
            public int? GetVerzoegerungAPPE_VorOpenDataChannel() => null;
            public int? GetVerzoegerungAPPE_VorResponse226() => null;
        }

        /// <summary>plain socket FTP client</summary>
        private sealed class Ftp : IDisposable
        {
            /// <summary>
            /// Ten-second socket timeouts turn a silent server into a failed test instead of a
            /// hang.
            /// </summary>
            private readonly TcpClient _c = new TcpClient { ReceiveTimeout = 10000, SendTimeout = 10000 };
            private readonly StreamReader _r;
            private readonly StreamWriter _w;
            public readonly string Greeting;

            public Ftp(int port)
            {
                _c.Connect(IPAddress.Loopback, port);
                _r = new StreamReader(_c.GetStream(), Enc);
                // FTP commands end in CRLF; AutoFlush sends each command at once, so Cmd can wait
                // for the reply right away.
                _w = new StreamWriter(_c.GetStream(), Enc) { NewLine = "\r\n", AutoFlush = true };
                // The 220 greeting is read here, so the first Cmd reads its own reply rather than
                // the greeting.
                Greeting = Read();
            }

            /// <summary>
            /// Reads exactly one line; every reply checked in these tests fits on one line.
            /// </summary>
            public string Read() => _r.ReadLine();

            public string Cmd(string line)
            {
                _w.WriteLine(line);
                return Read();
            }

            public void Login()
            {
                Assert.StartsWith("331", Cmd("USER dev1"));
                // Logs in as dev1 and fails the test at once if either step is refused.
                Assert.StartsWith("230", Cmd("PASS pw1"));
            }

            /// <summary>PASV: connects now; PORT: accepts the server's connection when called</summary>
            private Func<TcpClient> Data(bool passive)
            {
                if (passive)
                {
                    Match m = Regex.Match(Cmd("PASV"), @"^227 .*\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)");
                    Assert.True(m.Success);
                    int[] n = Enumerable.Range(1, 6).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
                    var d = new TcpClient { ReceiveTimeout = 10000 };
                    // The last two numbers encode the port as high * 256 + low; for example
                    // (127,0,0,1,19,137) gives 19 * 256 + 137 = 5001.
                    d.Connect(string.Join(".", n.Take(4)), n[4] * 256 + n[5]);
                    return () => d;
                }

                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int p = ((IPEndPoint)l.LocalEndpoint).Port;
                // The chosen port is sent as two bytes, p / 256 and p % 256; port 5001 becomes
                // 19,137.
                Assert.StartsWith("200", Cmd($"PORT 127,0,0,1,{p / 256},{p % 256}"));
                return () =>
                {
                    // The listener is stopped whether or not the server connected, so each
                    // transfer frees its port.
                    try
                    {
                        var t = l.AcceptTcpClientAsync();
                        Assert.True(t.Wait(10000));
                        t.Result.ReceiveTimeout = 10000;
                        return t.Result;
                    }
                    finally { l.Stop(); }
                };
            }

            public string Store(string cmd, byte[] data, bool passive)
            {
                Func<TcpClient> open = Data(passive);
                // The server must answer 150 before any data moves.
                Assert.StartsWith("150", Cmd(cmd));
                // Closing the data connection after writing marks the end of the file; only then
                // does the server send its final reply, which Read returns.
                using (TcpClient d = open()) d.GetStream().Write(data, 0, data.Length);
                return Read();
            }

            public byte[] Fetch(string cmd, bool passive, out string reply)
            {
                Func<TcpClient> open = Data(passive);
                Assert.StartsWith("150", Cmd(cmd));
                using (TcpClient d = open())
                {
                    var ms = new MemoryStream();
                    // CopyTo reads until the server closes the data connection, so the final reply
                    // is read only after all data has arrived.
                    d.GetStream().CopyTo(ms);
                    reply = Read();
                    return ms.ToArray();
                }
            }

            public void Dispose() => _c.Close();
        }
    }
}
