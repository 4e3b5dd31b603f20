/*
 * Tests for the shared helper libraries. The checkers cover maintenance mode, program type from
 * checksums, log content and program names, and the character remapping; the other tests cover the
 * logging service's file output, the file helpers (tail reading, unique numbering, grp protocol
 * checks), config lookups, IP address checks and property copying. Inputs are built inline:
 * multi-line text comes from Lines, and disk cases each get their own fresh folder from TempDir,
 * so tests share no files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Dorrivan.ProfiTextTransLib;
using Dorrivan.Services.LoggingService;
using Dorrivan.Tools.Common;
using Dorrivan.Tools.Files;
using Dorrivan.Tools.MaintenanceModeChecker;
using Dorrivan.Tools.ProgramTypeChecker;
using Xunit;

namespace Dorrivan.Tests
{
	public class BaseLibrariesTests
	{
		/// <summary>
		/// Puts Environment.NewLine between entries but not after the last one; an empty entry
		/// still adds a separator, so rows ending in "" produce a trailing empty line.
		/// </summary>
		private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

		private static string TempDir()
		{
			// The GUID in "N" format (32 hex digits, no hyphens) makes every call return a new
			// folder, so tests writing the same file name never meet.
			string dir = Path.Combine(Path.GetTempPath(), "DorrivanTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// --- 001 MaintenanceModeChecker ---

		[Theory]
		[InlineData(true, "DEMO Betrieb", "Programm: Universal", "Temperatur", "Druck", "40 Ende")]
		[InlineData(false, "Programm: Universal", "Temperatur", "Druck", "Ende", "")]
		[InlineData(false, "Programm: Universal", "Temperatur", "35 Wartung", "40 Ende", "")]
		public void IsProtocolFromMaintenanceMode(bool expected, string l1, string l2, string l3, string l4, string l5)
		{
			// Only the first row starts with "DEMO Betrieb" and expects true; the third row shows
			// that a "35 Wartung" line among the steps does not count on its own.
			Assert.Equal(expected, MaintenanceModeChecker.IsProtocolFromMaintenanceMode(Lines(l1, l2, l3, l4, l5)));
		}

		// --- 002 ProgramTypeChecker ---

		[Theory]
		[InlineData("04", false, true, true)]   // id 1: reversible B program
		[InlineData("05", false, true, false)]  // id 2: real program, no B program
		[InlineData("0A", false, false, false)] // id 7: not reversible
		[InlineData("05", true, true, false)]   // rdg: id 2 reversible
		public void IsRealProgramTypeFromCheckSum_OneLine(string idHex, bool isRdg, bool expected, bool expectedB)
		{
			// Builds a 34-character single-line checksum: 28 zeros, the two hex digits under test,
			// then "1234"; the row comments give the program id each pair stands for.
			string checkSum = new string('0', 28) + idHex + "1234";
			bool isB;
			Assert.Equal(expected, ProgramTypeChecker.IsRealProgramTypeFromCheckSum(checkSum, isRdg, out isB));
			Assert.Equal(expectedB, isB);
		}

		/// <summary>
		/// 280 hex characters are the 140 bytes of the multi-line form; they are split into seven
		/// lines of 40 characters, and two lines of the same data must be rejected.
		/// </summary>
		[Fact]
		public void IsRealProgramTypeFromCheckSum_SevenLines()
		{
			// 3 header bytes, then 137 coded bytes: decoded[i] = data[Swap[i]] - Offset[i];
			// data[80] = 0x19 (Offset[6] = 25) and data[126] = 0x1B (Offset[7] = 24) give program id 0 * 256 + 3.
			char[] hex = new string('0', 280).ToCharArray();
			"19".CopyTo(0, hex, 6 + 80 * 2, 2);
			"1B".CopyTo(0, hex, 6 + 126 * 2, 2);
			// Byte n of the coded part starts at hex index 6 + n * 2, because the 3 header bytes
			// take 6 hex digits; byte 80 lands at index 166 and byte 126 at index 258.
			string all = new string(hex);
			// 7 * 40 = 280, so the seven Substring calls use up the whole string with nothing left
			// over.
			string checkSum = Lines(Enumerable.Range(0, 7).Select(i => all.Substring(i * 40, 40)).ToArray());
			bool isB;
			Assert.True(ProgramTypeChecker.IsRealProgramTypeFromCheckSum(checkSum, false, out isB));
			Assert.True(isB);
			// two lines: neither unmanaged nor managed
			Assert.False(ProgramTypeChecker.IsRealProgramTypeFromCheckSum(Lines(all.Substring(0, 40), all.Substring(40, 40)), false, out isB));
		}

		[Fact]
		public void IsRealProgramTypeFromLogContent()
		{
			// Both measurement lines carry two slash-separated values; a single temperature value,
			// or a missing pressure line (Take(3)), makes the content count as not real.
			string[] content = { "Programm", "Start", "134.2/135.1 °C", "2.11/2.13 bar" };
			Assert.True(ProgramTypeChecker.IsRealProgramTypeFromLogContent(content));
			Assert.False(ProgramTypeChecker.IsRealProgramTypeFromLogContent(new[] { "Programm", "Start", "134.2 °C", "2.11/2.13 bar" }));
			Assert.False(ProgramTypeChecker.IsRealProgramTypeFromLogContent(content.Take(3).ToArray()));
		}

		/// <summary>
		/// Rows 1 and 4 differ only in isPreClassics, so the flag alone decides the result for
		/// "Instrumente unverpackt"; the last row also passes a non-empty second row.
		/// </summary>
		[Theory]
		[InlineData("Instrumente unverpackt", "", false, false)]
		[InlineData("Universal-Programm", "", false, true)]
		[InlineData("Unverpackt 134", "", true, false)]
		[InlineData("Instrumente unverpackt", "", true, true)]
		[InlineData("Êêcìpyéeêì÷", "Ÿeã yëaçoÛçå", false, false)] // russisch, zweizeilig: "без упаковки" steht in der zweiten Zeile
		public void IsBprogramFromProgramName(string programName, string row, bool isPreClassics, bool expected)
		{
			Assert.Equal(expected, ProgramTypeChecker.IsBprogramFromProgramName(programName, row, isPreClassics));
		}

		// --- 012 ProfiTextTransLib ---

		[Fact]
		public void TransformText()
		{
			// cp1252 0x80 / 0xC5 / 0xE1 / 0x7E stand for å, Б, ä and the right arrow in the profitext font
			string text = Encoding.GetEncoding(1252).GetString(new byte[] { 0x80, (byte)'b', 0xC5, 0xE1, 0x7E });
			// The plain 'b' in the middle must come through unchanged, so only the four marked
			// bytes are remapped.
			Assert.Equal("\u00E5b\u0411\u00E4\u2192", ProfiTextTransLibrary.TransformText(text));
		}

		// --- 013 LoggingService ---

		[Fact]
		public void LoggingService_WritesToFileAppender()
		{
			// A fresh LoggingService must already expose the path of its file appender, which is
			// read back below.
			var logging = new LoggingService();
			string path = logging.FileAppenderFilePath;
			Assert.False(string.IsNullOrEmpty(path));
			// A new GUID marks this one entry, so Single finds exactly one line even if the log
			// file holds output from earlier runs.
			string marker = Guid.NewGuid().ToString();
			logging.InfoFormat(GetType(), "Protokoll {0} empfangen", marker);
			string line = File.ReadAllLines(path).Single(l => l.Contains(marker));
			Assert.Contains("INFO", line);
			// GetType() passed to InfoFormat must show up as the full type name in the written
			// line, next to the INFO level.
			Assert.Contains(typeof(BaseLibrariesTests).FullName, line);
		}

		// --- 016 Tools.Files ---

		[Fact]
		public void GetCurrentTextfileLines()
		{
			string file = Path.Combine(TempDir(), "log.txt");
			// Three CRLF lines of 9 bytes each make a 27-byte file; a 12-byte tail therefore
			// starts at byte 15.
			File.WriteAllText(file, "Zeile 1\r\nZeile 2\r\nZeile 3\r\n", Encoding.ASCII);
			string result = null;
			// A null byte count reads the whole file.
			Assert.Equal(new[] { "Zeile 1", "Zeile 2", "Zeile 3" }, Files.GetCurrentTextfileLines(file, null, ref result));
			// tail of 12 bytes: "2\r\nZeile 3\r\n", the partial first line dropped
			Assert.Equal(new[] { "Zeile 3" }, Files.GetCurrentTextfileLines(file, 12, ref result));
			// A missing file returns null and reports through the ref string instead of throwing.
			Assert.Null(Files.GetCurrentTextfileLines(file + ".fehlt", null, ref result));
			Assert.Contains("existriert nicht", result);
		}

		[Fact]
		public void CreateUniqueFileName()
		{
			// Numbering starts at 0 in an empty folder.
			string dir = TempDir();
			Assert.Equal("Charge_0", Files.CreateUniqueFileName(dir, "Charge", ".txt", "_"));
			File.WriteAllText(Path.Combine(dir, "Charge_0.txt"), "");
			File.WriteAllText(Path.Combine(dir, "Charge_1.txt"), "");
			Assert.Equal("Charge_2", Files.CreateUniqueFileName(dir, "Charge", ".txt", "_"));
			// die nächste Nummer folgt der höchsten, nicht der als Text letzten (_9)
			for (int i = 2; i <= 10; i++) File.WriteAllText(Path.Combine(dir, "Charge_" + i + ".txt"), "");
			// With files _0 to _10 present, text order would end on _9, yet the result is _11.
			Assert.Equal("Charge_11", Files.CreateUniqueFileName(dir, "Charge", ".txt", "_"));
			// A folder that does not exist gives null, not a name.
			Assert.Null(Files.CreateUniqueFileName(Path.Combine(dir, "fehlt"), "Charge", ".txt", "_"));
		}

		/// <summary>
		/// Lines starting with "&gt;" are numbered records "n;text" that must start at 1 and go up
		/// by one; the "Kommentar" line in row 1 is allowed. A duplicate, a gap (2 then 4), a first
		/// number other than 1, or a missing ';' each give -2 with their own message.
		/// </summary>
		[Theory]
		[InlineData(0, "", ">1;a", ">2;b", "Kommentar", ">3;c")]
		[InlineData(-2, "doppelte Zeile(n)", ">1;a", ">2;b", ">2;b", ">3;c")]
		[InlineData(-2, "fehlende Zeile(n)", ">1;a", ">2;b", ">4;d", ">5;e")]
		[InlineData(-2, "erste Zeile nicht gefunden", ">2;a", ">3;b", ">4;c", ">5;d")]
		[InlineData(-2, "';' not found", ">1;a", ">2 b", ">3;c", ">4;d")]
		public void CheckGrpProtokollFile(int expected, string message, params string[] lines)
		{
			string file = Path.Combine(TempDir(), "grp.txt");
			File.WriteAllLines(file, lines);
			// The message is checked with Contains, so the "" in the first row matches any text,
			// including the one left from the start.
			string result = "";
			Assert.Equal(expected, DorrivanFiles.CheckGrpProtokollFile(file, ref result));
			Assert.Contains(message, result);
			// A missing file is told apart from a bad one by -1.
			Assert.Equal(-1, DorrivanFiles.CheckGrpProtokollFile(file + ".fehlt", ref result));
		}

		// --- 015 Tools.Common ---

		[Fact]
		public void GetAppConfigValue()
		{
			// The keys read here must be defined in the test project's app config.
			Assert.Equal(true, Common.GetAppConfigValue("TestBool", typeof(bool)));
			Assert.Equal("Autoklav", Common.GetAppConfigValue("TestString", typeof(string)));
			Assert.Equal(2121, Common.GetAppConfigValue("TestInt", typeof(int)));
			// A nullable target type is filled from the same value as its underlying type.
			Assert.Equal(2121, Common.GetAppConfigValue("TestInt", typeof(int?)));
			Assert.Null(Common.GetAppConfigValue("TestNullableInt", typeof(int?)));
			Assert.IsType<UTF8Encoding>(Common.GetAppConfigValue("TestEncoding", typeof(Encoding)));
			Assert.Equal(DayOfWeek.Friday, Common.GetAppConfigValue("TestEnum", typeof(DayOfWeek)));
			// missing key, value that does not convert, type not handled
			Assert.Null(Common.GetAppConfigValue("TestFehlt", typeof(string)));
			// Missing keys, values that fail to convert and target types the method does not
			// handle all give null rather than an exception.
			Assert.Null(Common.GetAppConfigValue("TestNoInt", typeof(int)));
			Assert.Null(Common.GetAppConfigValue("TestInt", typeof(double)));
		}

		[Fact]
		public void GetIpAdresses_ReturnsThisMachinesAddresses()
		{
			// Every unicast address of every interface, as text, is the set that each returned
			// address must belong to.
			var machine = NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(n => n.GetIPProperties().UnicastAddresses)
				.Select(a => a.Address.ToString()).ToList();
			string[] ips = Net.GetIpAdresses();
			Assert.NotEmpty(ips);
			Assert.All(ips, ip => Assert.Contains(ip, machine));
			Assert.All(ips, ip => Assert.True(Net.IsGueltigerIpAddrString(ip)));
		}

		[Fact]
		public void IsGueltigerIpAddrString_TakesOnlyAWholeAddress()
		{
			// Both implementations are held as Func<string, bool?> and must agree: a whole
			// four-part address passes, while five parts or leading text fail.
			foreach (Func<string, bool?> isValid in new Func<string, bool?>[] { Net.IsGueltigerIpAddrString, Common.IsGueltigerIpAddrString })
			{
				Assert.True(isValid("192.168.0.1"));
				Assert.False(isValid("10.192.168.0.1"));
				Assert.False(isValid("Server 192.168.0.1"));
			}
		}

		/// <summary>
		/// Array-typed properties are used so the test shows that element values reach the target.
		/// </summary>
		private class CloneSample
		{
			public int[] Ports { get; set; }
			public string[] Names { get; set; }
		}

		[Fact]
		public void CloneObjectPropertyValues_CopiesArrayElements()
		{
			var source = new CloneSample { Ports = new[] { 21, 2121 }, Names = new[] { "Autoklav", "Thermodesinfektor" } };
			var clone = new CloneSample();
			// Assert.Equal compares arrays element by element, so these checks hold whether the
			// arrays are copied or shared.
			Assert.Equal(0, Common.CloneObjectPropertyValues(source, clone));
			Assert.Equal(source.Ports, clone.Ports);
			Assert.Equal(source.Names, clone.Names);
		}
	}
}
