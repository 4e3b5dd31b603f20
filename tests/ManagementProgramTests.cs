/*
 * Tests two parts of the management program that run without WPF. The first is where
 * AppMainViewmodel.Init places the server program, for a null and for a quoted install directory.
 * The second is Common.SaveInAppConfig changing one appSettings value in a temporary copy of the
 * server's shipped .config.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using Dorrivan.SharedGUI;
using Xunit;

namespace Dorrivan.Tests
{
    // Verwaltungsprogramm (014/018): was ohne WPF läuft
    public class ManagementProgramTests
    {
        // wie das Verwaltungsprogramm (018) seine Basis initialisiert; gibt den Pfad zum Server-Programm zurück
        private sealed class ManagementVm : AppMainViewmodel
        {
            /// <summary>
            /// Sets LoggingService before calling Init, then returns the protected
            /// _startupPathFtpServerApp that Init worked out from the default folder and
            /// installdir. Init must return 0, or the assertion fails.
            /// </summary>
            public string ServerAppPath(string installdir)
            {
                LoggingService = new Dorrivan.Services.LoggingService.LoggingService();
                Assert.Equal(0, Init(EGuiAppType.FtpServerManagement, "C:\\Programme\\Dorrivan\\", installdir, null));
                return _startupPathFtpServerApp;
            }
        }

        [Theory]
        [InlineData(null, "C:\\Programme\\Dorrivan\\")]
        [InlineData("D:\\FtpServer\"", "D:\\FtpServer\\")] // "D:\FtpServer\" auf der Kommandozeile: das \" bleibt als Anführungszeichen
        public void Init_ServerAppLiesInTheInstallFolder(string installdir, string folder)
        {
            // With null, the default folder given to Init is used. With the quoted D: path, the
            // test expects the trailing quote to be replaced by a backslash. Both cases must give
            // that folder followed by the server process name.
            Assert.Equal(folder + Common.FtpServerAppProcessName, new ManagementVm().ServerAppPath(installdir));
        }

        [Fact]
        public void SaveInAppConfig_ChangesTheKeyInTheServerConfig()
        {
            // die .config des Server-Programms, wie sie ausgeliefert wird (mit Kommentaren in appSettings)
            string path = Path.Combine(Path.GetTempPath(), "ManagementProgramTests_" + Guid.NewGuid().ToString("N") + ".config");
            // Copied to a unique temporary name so the shipped file in the output folder stays
            // untouched; the finally block deletes the copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerProgram.config"), path);
            try
            {
                string result = null;
                // 0 is the expected success code. result is passed by ref and is not checked here.
                Assert.Equal(0, Common.SaveInAppConfig(path, "IpWcfServiceHost", "127.0.0.1:9000", ref result));
                Assert.Equal("127.0.0.1:9000", (string)XDocument.Load(path).Root.Element("appSettings").Elements("add")
                    .Single(e => (string)e.Attribute("key") == "IpWcfServiceHost").Attribute("value"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
