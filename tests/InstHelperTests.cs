/*
 * Runs InstHelper's Program.Main in the test process against a fresh temporary folder. Each
 * command is checked through what it prints, the files it edits, the InstHelper.log it writes, and
 * the processes and services it touches. Run empties Main's static command list through reflection
 * and points the working directory and console output at the test folder and a buffer; it restores
 * both afterwards. Each test instance owns its folder, which the constructor creates and Dispose
 * deletes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Xml;
using Xunit;

namespace Dorrivan.Tests
{
	// InstHelper writes InstHelper.log into the working directory and reads DORRIVAN_SERVICES_DIR:
	// both belong to the whole process, so these tests run alone, not beside other test classes.
	[CollectionDefinition("InstHelper", DisableParallelization = true)]
	public class InstHelperCollection { }

	[Collection("InstHelper")]
	public class InstHelperTests : IDisposable
	{
		/// <summary>
		/// A new GUID per instance. xUnit creates one instance per test, so tests never see each
		/// other's files or logs.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "insthelper-" + Guid.NewGuid().ToString("N"));

		public InstHelperTests()
		{
			Directory.CreateDirectory(_dir);
		}

		public void Dispose()
		{
			// Cleanup is best effort: an IOException, such as one from a file still in use, leaves
			// the folder behind instead of failing the test.
			try { Directory.Delete(_dir, true); } catch (IOException) { }
		}

		private string LogPath { get { return Path.Combine(_dir, "InstHelper.log"); } }

		// Runs InstHelper's Program.Main in the test folder and returns what it printed. Main fills its
		// static command list on each run (an installer starts it once per process), so it is emptied first.
		private string Run(params string[] args)
		{
			((IList)typeof(InstHelper.Program).GetField("Commands", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
			// Both values are saved before Main runs so the finally block can restore them even
			// when Main throws. Without this, the rest of the process would keep the changed
			// directory and console writer.
			string cwd = Environment.CurrentDirectory;
			TextWriter console = Console.Out;
			var output = new StringWriter();
			try
			{
				Environment.CurrentDirectory = _dir;
				Console.SetOut(output);
				InstHelper.Program.Main(args);
			}
			finally
			{
				Console.SetOut(console);
				Environment.CurrentDirectory = cwd;
			}
			return output.ToString();
		}

		private string WriteAppConfig()
		{
			// The empty Device.exe only has to exist. The command edits the .config beside it,
			// which starts with FtpPort set to 21.
			string exe = Path.Combine(_dir, "Device.exe");
			File.WriteAllText(exe, "");
			File.WriteAllText(exe + ".config",
				"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n    <add key=\"FtpPort\" value=\"21\" />\n  </appSettings>\n</configuration>\n");
			return exe;
		}

		private static string ReadSetting(string configFile, string key)
		{
			var doc = new XmlDocument();
			doc.Load(configFile);
			// If no add element has that key, SelectSingleNode yields null and the chained access
			// throws, which fails the calling test.
			return doc.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']").Attributes["value"].Value;
		}

		[Theory]
		[InlineData(new object[] { new string[0] })]
		[InlineData(new object[] { new[] { "no-such-command", "-nosuchoption" } })]
		public void Help_IsShownForNoOrUnknownCommand(string[] args)
		{
			// Both the empty argument list and an unknown command with an unknown option are
			// expected to print the command list and log that ShowHelp ran.
			string output = Run(args);

			Assert.Contains("possible commands:", output);
			Assert.Contains("kill-process", output);
			Assert.Contains("ShowHelp called", File.ReadAllText(LogPath));
		}

		[Fact]
		public void UpdateAppConfigAppSettings_ChangesTheKeyInExeConfig()
		{
			string exe = WriteAppConfig();

			// The arguments are the exe path, the appSettings key and the new value, so FtpPort
			// goes from 21 to 2121.
			Run("update-app-config-appsettings", exe, "FtpPort", "2121");

			Assert.Equal("2121", ReadSetting(exe + ".config", "FtpPort"));
		}

		[Fact]
		public void UpdateConfigSettings_ChangesTheNodeValue()
		{
			string file = Path.Combine(_dir, "settings.xml");
			File.WriteAllText(file, "<?xml version=\"1.0\"?>\n<settings>\n  <server>\n    <port value=\"21\" />\n  </server>\n</settings>\n");

			// This command takes the XML file itself and an XPath. The value attribute of the node
			// it selects is replaced, here 21 by 2121.
			Run("update-config-settings", file, "/settings/server/port", "2121");

			var doc = new XmlDocument();
			doc.Load(file);
			Assert.Equal("2121", doc.SelectSingleNode("/settings/server/port").Attributes["value"].Value);
		}

		[Theory]
		[InlineData("update-app-config-appsettings", "NoSuchKey")]
		[InlineData("update-config-settings", "/configuration/appSettings/add[@key='NoSuchKey']")]
		public void MissingKeyOrNode_IsReportedAndFileStaysUnchanged(string command, string keyOrPath)
		{
			string exe = WriteAppConfig();
			string before = File.ReadAllText(exe + ".config");

			// update-config-settings gets the .config path with an XPath, while
			// update-app-config-appsettings gets the exe path with a key. Both point at something
			// absent, so the file must stay byte for byte the same, the output must say "failed",
			// and the log must hold -1.
			string output = Run(command, command == "update-config-settings" ? exe + ".config" : exe, keyOrPath, "2121");

			Assert.Equal(before, File.ReadAllText(exe + ".config"));
			Assert.Contains("failed", output);
			Assert.Contains("cmd.Process() returned: -1", File.ReadAllText(LogPath));
		}

		[Fact]
		public void StartWinService_StartsTheDeclaredService()
		{
			string services = Path.Combine(_dir, "services");
			Directory.CreateDirectory(services);
			// The random suffix makes the service name new on each run, so no earlier state can
			// match it.
			string name = "InstHelperTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
			File.WriteAllText(Path.Combine(services, name + ".service"), "/bin/sleep 60\n");
			string oldServices = Environment.GetEnvironmentVariable("DORRIVAN_SERVICES_DIR");
			Environment.SetEnvironmentVariable("DORRIVAN_SERVICES_DIR", services);
			try
			{
				// The fresh name must report Stopped beforehand, so Running afterwards can only
				// come from start-winservice.
				Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController(name).Status);

				Run("start-winservice", name);

				var sc = new ServiceController(name);
				Assert.Equal(ServiceControllerStatus.Running, sc.Status);
				sc.Stop();
				// A "cmd.Process() returned" line appears in the log only in the failure case
				// checked above, so its absence shows the command succeeded.
				Assert.DoesNotContain("cmd.Process() returned", File.ReadAllText(LogPath));
			}
			finally
			{
				// Restored even when an assertion fails, because the variable is process-wide and
				// stays set for later tests otherwise.
				Environment.SetEnvironmentVariable("DORRIVAN_SERVICES_DIR", oldServices);
			}
		}

		[Fact]
		public void KillProcess_EndsTheProcessOfThatName()
		{
			// a copy of a harmless program under a name no other process on this machine has
			string name = "ihk" + Guid.NewGuid().ToString("N").Substring(0, 10);
			// Copying /bin/sleep under a random name makes sure kill-process can match only this
			// copy.
			string program = Path.Combine(_dir, name);
			File.Copy("/bin/sleep", program);
			// chmod +x makes the copy runnable; WaitForExit lets chmod finish before the copy is
			// started.
			Process.Start(new ProcessStartInfo("chmod", "+x " + program) { UseShellExecute = false }).WaitForExit();
			using (Process victim = Process.Start(new ProcessStartInfo(program, "60") { UseShellExecute = false }))
			{
				try
				{
					// No exit within 300 ms shows the copy is running before the command is given.
					Assert.False(victim.WaitForExit(300));

					// The name is passed with .exe appended, while the process runs under the bare
					// name. The test expects the command to end it all the same.
					Run("kill-process", name + ".exe");

					Assert.True(victim.WaitForExit(5000));
					Assert.Empty(Process.GetProcessesByName(name));
				}
				finally
				{
					// Kills the copy if the command did not, so no 60-second sleep outlives the
					// test.
					if (!victim.HasExited) victim.Kill();
				}
			}
		}

		[Fact]
		public void AppLog_KeepsEarlierLogLines_WithoutItTheLogIsRewritten()
		{
			// This run has no -applog, so it starts a new log. The next run has -applog and must
			// append, so both command names end up in the log.
			Run("kill-process", "ihk-nothing-runs-under-this-name.exe");
			Run("no-such-command", "-applog");

			string log = File.ReadAllText(LogPath);
			Assert.Contains("kill-process", log);
			Assert.Contains("no-such-command", log);

			// A run without -applog rewrites the log, so the earlier kill-process line is gone.
			Run("no-such-command");

			Assert.DoesNotContain("kill-process", File.ReadAllText(LogPath));
		}
	}
}
