/*
 * Tests the protocol analysers on files written the way the devices write them, as Windows-1252
 * text with CR LF line ends. Each test writes its files into a private temporary folder through
 * Write or WriteGraphic and sometimes alters them with Replace. Analyse then picks the analyser
 * from the file name's first letter. AssertRecord compares only the properties that an anonymous
 * expected object names, reading both sides by reflection as "Name=value" text. The last test
 * checks how Translator.DecodeFileName splits a file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dorrivan.C45LogAnalyzer;
using Dorrivan.Conversion;
using Dorrivan.MelaThermLogAnalyzer;
using Dorrivan.PremiumLogAnalyzer;
using Dorrivan.ProfiLogAnalyzer;
using Xunit;

namespace Dorrivan.Tests
{
    // Protokoll-Analyser 006, 009, 010, 011 auf Protokolldateien, wie die Geräte sie schreiben (Codepage 1252, CR LF)
    public class AnalyzerTests : IDisposable
    {
        // einzeilige Prüfsumme (nicht verwaltetes Programm): Zeichen 28-29 = Programm-Id + 3 (hex)
        private const string ChecksumUniversal = "A1B2C3D4E5F6A7B8C9D0E1F2A3B4" + "05" + "C7"; // Id 2: echt, kein B-Programm
        private const string ChecksumBprogram = "A1B2C3D4E5F6A7B8C9D0E1F2A3B4" + "03" + "C7";  // Id 0: echt, B-Programm
        private const string Separator = "---------------------------------------";

        /// <summary>
        /// The Guid makes the folder unique. xUnit builds a new instance of the class for every
        /// test case, so each case writes into its own folder and parallel runs cannot overwrite
        /// each other's files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "AnalyzerTests_" + Guid.NewGuid().ToString("N"));

        public AnalyzerTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a file still held open does not fail the test;
            // other errors, such as a denied access, still propagate.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private string Write(string fileName, params string[] lines)
        {
            string path = Path.Combine(_dir, fileName);
            // Each line gets a CR LF, the last one included: ("a", "b") gives "a\r\nb\r\n", and no
            // lines gives a 0-byte file, which the empty-file tests rely on.
            string text = lines.Length == 0 ? string.Empty : string.Join("\r\n", lines) + "\r\n";
            File.WriteAllText(path, text, Encoding.GetEncoding(1252));
            return path;
        }

        // Grafikprotokoll: Kopf, Grafikdaten <120..<135, Fuß
        private string WriteGraphic(string fileName, string device, string date)
        {
            // The header values here are the ones the graphic tests expect (serial 14230045, batch
            // 0012 of 00123). Only the file name, the device name after "DORRIVAN " and the date
            // vary, so the date tests can inject broken dates.
            return Write(fileName,
                "<000 DORRIVAN Grafikprotokoll",
                "<005 Dateiname | " + fileName,
                "<010 Gerät | DORRIVAN " + device,
                "<015 Programm | Universal 134",
                "<025 Datum | " + date,
                "<030 Charge | 0012",
                "<035 Gesamtchargen | 00123",
                "<065 Startzeit | 12:56:02",
                "<080 Seriennummer | 14230045",
                "<081 Firmware | V2.05",
                "<082 Sprache | D",
                "<120 Grafik",
                "<130 0;1.013;20.5",
                "60;-0.850;45.2",
                "<135 Ende Grafik",
                "<140 Programmergebnis | 1",
                "<170 Endezeit | 13:40:11 Uhr",
                "<290 " + ChecksumUniversal,
                "<291",
                "<301 Ende");
        }

        private static void Replace(string path, string oldText, string newText)
        {
            Encoding cp1252 = Encoding.GetEncoding(1252);
            // The file is read and rewritten in Windows-1252 so that non-ASCII characters keep
            // their bytes. Every occurrence of oldText is replaced, not just the first.
            File.WriteAllText(path, File.ReadAllText(path, cp1252).Replace(oldText, newText), cp1252);
        }

        // der Analyser der Gerätefamilie, deren Buchstabe den Dateinamen beginnt (wie 004 ihn wählt)
        private static object Analyse(string path)
        {
            // The match is case-sensitive: 'P', 'F' and a lowercase 'f' all fall to the Premium
            // analyser through default. The path must have a non-empty file name.
            switch (Path.GetFileName(path)[0])
            {
                case 'C': return new C45().GetC45LogInfo(path, false);
                case 'M': return new MelaTherm().GetMelaThermLogInfo(path, false);
                case 'K': return new ProfiClass().GetProfiClassLogInfo(path, false);
                default: return new Premium().GetPremiumLogInfo(path, false);
            }
        }

        private static string Field(object log, string name)
        {
            // A name that the record type lacks makes GetProperty return null, and the test then
            // fails with a NullReferenceException. Booleans format as "True"/"False", so the
            // comparison is always by text.
            object value = log.GetType().GetProperty(name).GetValue(log);
            return name + "=" + (value == null ? "(null)" : value.ToString());
        }

        // vergleicht die Felder, die expected nennt, mit den gleichnamigen des Datensatzes
        private static void AssertRecord(object log, object expected)
        {
            var names = expected.GetType().GetProperties().Select(p => p.Name).ToList();
            // The expected and actual sides are compared as equal-length lists of "Name=value"
            // strings, so a failure shows which field differs. An int 12 and a string "12" count
            // as equal.
            Assert.Equal(names.Select(n => Field(expected, n)), names.Select(n => Field(log, n)));
        }

        /// <summary>
        /// Checks a C45 text protocol. The expected values show that the analyser drops leading
        /// zeros ("0012" gives Batch "12") and cuts the text after the end time.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)] // Protokoll aus dem Wartungsmodus: kein echtes Programm
        public void C45_TextProtocol_GivesRecord(bool maintenance)
        {
            var lines = new List<string> {
                "10 DORRIVAN C45",
                "15 Programm: Universal 134",
                "25 Datum: 14.09.2014",
                "30 Tagescharge: 0012 Gesamt: 00123",
                "65 Startzeit: 12:56:02",
                "70 Endezeit: 13:40:11 Programm beendet",
                "80 Seriennummer: 14230045",
                "<< " + ChecksumUniversal + " >>" };
            if (maintenance)
                lines.Insert(6, "40 Wartungsmodus");

            AssertRecord(Analyse(Write("C14230045_00123.PRO", lines.ToArray())), new {
                DeviceName = "C45", DeviceType = "23", Program = "Universal 134", Date = "14.09.2014", Batch = "12", TotalBatches = "123",
                SerialNumber = "14230045", StartTime = "12:56:02", EndTime = "13:40:11", Checksum = ChecksumUniversal,
                IsRealProgram = !maintenance, IsBprogram = false });
        }

        [Fact]
        public void MelaTherm_TextProtocol_GivesRecord()
        {
            // "Tagescharge: 3" must not become the batch: Batch is expected to be "120", taken
            // from "0120" after "Charge:". The firmware after the second colon of the serial line
            // must not end up in SerialNumber.
            string path = Write("M14230045_00123.STR",
                "10 DORRIVAN MELAtherm 10",
                "15 Programm: Universal 93",
                "30 Datum: 14.09.2014",
                "35 Tagescharge: 3  Charge: 0120 / 00123",
                "65 Startzeit: 12:56:02",
                "70 Endezeit: 13:40:11",
                "80 Seriennummer:14230045:V1.05",
                "<< " + ChecksumUniversal + " >>");

            MelaThermLog log = new MelaTherm().GetMelaThermLogInfo(path, false);

            // unter Windows trennt Environment.NewLine auch das CR ab, unter Mono bleibt es am Zeilenende
            Assert.Equal("MELAtherm 10", log.DeviceName.Trim());
            AssertRecord(log, new {
                DeviceType = "23", Program = "Universal 93", Date = "14.09.2014", Batch = "120", TotalBatches = "123",
                SerialNumber = "14230045", StartTime = "12:56:02", EndTime = "13:40:11", Checksum = ChecksumUniversal,
                IsRealProgram = true, IsTextConverted = true });
        }

        [Fact]
        public void Premium_TextProtocol_GivesRecord()
        {
            // The B-program checksum must set IsBprogram. "(44 min)" after the end time must be
            // dropped from EndTime.
            string path = Write("P14230045_00123.PRO",
                "10 DORRIVAN Vacuklav 31 B+",
                "15 Programm: Universal 134",
                "25 Datum: 14.09.2014",
                "30 Charge: 0012 / Gesamt: 00123",
                "65 Startzeit: 12:56:02",
                "70 Endezeit: 13:40:11 (44 min)",
                "80 Seriennummer:14230045 V2.05",
                "<< " + ChecksumBprogram + " >>");

            AssertRecord(Analyse(path), new {
                DeviceName = "Vacuklav 31 B+", DeviceType = "23", Program = "Universal 134", Date = "14.09.2014", Batch = "12", TotalBatches = "123",
                SerialNumber = "14230045", StartTime = "12:56:02", EndTime = "13:40:11", Checksum = ChecksumBprogram,
                IsRealProgram = true, IsBprogram = true });
        }

        // Ein Ergebnis mit Temperatur (°C) und Druck (bar) macht ein echtes Programm; ob es ein B-Programm ist,
        // sagt der Programmname, solange er noch roh (Codepage 1252) ist. Geräte mit Profitext-Zeichensatz
        // rahmen mit "+---"; ihr Text wird erst danach übersetzt.
        [Theory]
        [InlineData("", "Universal 134", "Universal 134", true)]
        [InlineData("+", "N\u201Astroje nebalen\u2030", "N\u00E1stroje nebalen\u00E9", false)] // tschechisch: unverpackte Instrumente
        public void Profi_TextProtocol_GivesRecord(string frame, string program, string shownProgram, bool bProgram)
        {
            // With frame "+" every separator starts with "+---". The Czech name holds U+201A and
            // U+2030, which Write stores as their Windows-1252 bytes, and the record must show
            // them as á and é. Here TotalBatches keeps its leading zeros ("00123") while Batch is
            // "123".
            string path = Write("K14230045_00123.PRO",
                frame + Separator,
                "DORRIVAN Vacuklav 23 S",
                "Seriennummer 14230045",
                frame + Separator,
                "Programm: " + program,
                program,
                "Datum: 14.09.2014",
                "Startzeit: 12:56:02 Uhr",
                frame + Separator,
                "Vorvakuum / Heizen / Sterilisieren / Trocknen",
                frame + Separator,
                "Ergebnis",
                "Phase            min / max",
                "Sterilisieren    134.2 / 135.1 °C",
                "                 2.11 / 2.13 bar",
                "Sterilisierzeit  5.5 min",
                "Endezeit: 13:40:11 Uhr",
                frame + Separator,
                "00123 Chargen");

            AssertRecord(Analyse(path), new {
                DeviceName = "Vacuklav 23 S", DeviceType = "23", Program = shownProgram, Date = "14.09.2014", Batch = "123", TotalBatches = "00123",
                SerialNumber = "14230045", StartTime = "12:56:02", EndTime = "13:40:11",
                IsRealProgram = true, IsBprogram = bProgram, IsTextConverted = frame == "+" });
        }

        [Theory]
        [InlineData("C14230045_00123.GPD", "C45", "DORRIVAN C45", null, null)]
        [InlineData("M14230045_00123.DEG", "MELAtherm 10", "DORRIVAN MELAtherm 10", "12:56:02", "13:40:11")]
        [InlineData("F14230045_00123.GPD", "Vacuklav 31 B+", "DORRIVAN Vacuklav 31 B+", null, null)]
        [InlineData("K14230045_00123.GPD", "Vacuklav 23 S", " DORRIVAN Vacuklav 23 S", null, null)] // Profi: Text nach '|' ungekürzt
        public void GraphicProtocol_GivesRecord(string fileName, string device, string deviceName, string start, string end)
        {
            // Each device letter gets the same graphic file. The K row expects a leading space
            // because the Profi analyser keeps the text after '|' uncut.
            object log = Analyse(WriteGraphic(fileName, device, "14.09.2014"));

            // nur der MELAtherm-Analyser liest Start-/Endezeit des Grafikprotokolls, keiner die Programmart
            AssertRecord(log, new {
                DeviceName = deviceName, DeviceType = "23", Program = "Universal 134", Date = "14.09.2014", Batch = "12", TotalBatches = "123",
                SerialNumber = "14230045", StartTime = start, EndTime = end, IsRealProgram = false });
            // The record's Content must not include the graphic data lines that start with <130.
            Assert.DoesNotContain("<130", Field(log, "Content"));
            // The Profi record is left out of the checksum check.
            if (!(log is ProfiClassLog))
                Assert.Equal("Checksum=" + ChecksumUniversal, Field(log, "Checksum"));
        }

        [Theory]
        [InlineData("C14230045_00123.GPD", "31.02.2014", "01.01.1000", "DATEERROR")]
        [InlineData("C14230045_00123.GPD", "", "01.01.1000", "DATEERROR")]
        [InlineData("P14230045_00123.GPD", "14.13.2014", "01.01.1000", "ERROR")]
        [InlineData("P14230045_00123.GPD", "1.9", "01.01.1000", "ERROR")]
        [InlineData("K14230045_00123.GPD", "9/14/2014", "14.09.2014", "Universal 134")] // amerikanisch: Monat/Tag/Jahr
        public void GraphicProtocolDate_IsNormalisedOrGivesDateError(string fileName, string date, string shownDate, string program)
        {
            // The C45 row with "31.02.2014" and the Premium row with month 13 show that an
            // impossible date gives "01.01.1000" and an error marker in Program ("DATEERROR" or
            // "ERROR"). A malformed date gives the same, while "9/14/2014" is read as
            // month/day/year and becomes "14.09.2014".
            AssertRecord(Analyse(WriteGraphic(fileName, "Autoklav", date)), new { Date = shownDate, Program = program });
        }

        // abgeschnittene Datei: Prüfsumme ohne Endemarke
        [Theory]
        [InlineData("C14230045_00123.PRO", "<< " + ChecksumUniversal + " >>", "<< " + ChecksumUniversal)]
        [InlineData("C14230045_00123.GPD", "<291\r\n", "")]
        public void C45_ChecksumWithoutEndMarker_GivesRecordWithoutChecksum(string fileName, string oldText, string newText)
        {
            // The first case cuts " >>" off the text checksum. The second removes the whole "<291"
            // line from the graphic file. Either way Checksum must come out empty while DeviceName
            // and Date are still read.
            string path = fileName.EndsWith("GPD")
                ? WriteGraphic(fileName, "C45", "14.09.2014")
                : Write(fileName, "10 DORRIVAN C45", "25 Datum: 14.09.2014", "<< " + ChecksumUniversal + " >>");
            Replace(path, oldText, newText);

            AssertRecord(Analyse(path), new { DeviceName = fileName.EndsWith("GPD") ? "DORRIVAN C45" : "C45", Date = "14.09.2014", Checksum = "" });
        }

        // Firmwarezeile, deren letzter Teil kein Datum ist: keine UTF-8-Umwandlung, das Protokoll wird weiter gelesen
        [Theory]
        [InlineData("P14230045_00123.PRO", "81 MELAwin 3.1.0a")]
        [InlineData("P14230045_00123.GPD", "<081 Firmware | V3.1.0a")]
        public void Premium_VersionLineWithoutDate_IsSkipped(string fileName, string versionLine)
        {
            string path = fileName.EndsWith("GPD")
                ? WriteGraphic(fileName, "Vacuklav 31 B+", "14.09.2014")
                : Write(fileName, "10 DORRIVAN Vacuklav 31 B+", "25 Datum: 14.09.2014", "81 V2.05");
            // The firmware line is swapped for one whose last part is no date. The test asserts
            // only that the record is still produced with Date and SerialNumber.
            Replace(path, fileName.EndsWith("GPD") ? "<081 Firmware | V2.05" : "81 V2.05", versionLine);

            AssertRecord(Analyse(path), new { Date = "14.09.2014", SerialNumber = "14230045" });
        }

        // Grafikprotokoll ohne Endemarke <135: die Grafikdaten reichen von <120 bis zum Dateiende
        [Fact]
        public void Premium_GraphicWithoutEndMarker_KeepsAllGraphicData()
        {
            string path = WriteGraphic("P14230045_00123.GPD", "Vacuklav 31 B+", "14.09.2014");
            Replace(path, "<135 Ende Grafik\r\n", string.Empty);

            // Without <135, GraphicData must run from "<120 Grafik" to the file's final line "<301
            // Ende" with its CR LF.
            PremiumLog log = new Premium().GetPremiumLogInfo(path, true);

            Assert.StartsWith("<120 Grafik", log.GraphicData);
            Assert.EndsWith("<301 Ende\r\n", log.GraphicData);
        }

        [Fact]
        public void MelaTherm_EmptyFile_GivesNoDataRecord()
        {
            // The file is empty, so SerialNumber "14230045" can only come from the file name. The
            // other fields fall back to error values.
            AssertRecord(Analyse(Write("M14230045_00123.STR")), new {
                Content = "No data (0 Byte)", Program = "ERROR", Date = "01.01.1000", Batch = "0", TotalBatches = "0", SerialNumber = "14230045" });
        }

        [Fact]
        public void Profi_EmptyFile_KeepsDefaults()
        {
            // The empty Profi file keeps its placeholder texts. Batch "123" can only come from the
            // name's "_00123", and TotalBatches stays "0".
            AssertRecord(Analyse(Write("K14230045_00123.PRO")), new {
                Content = "", DeviceName = "Autoklavname", Program = "Programm", Date = "01.01.1000", Batch = "123", TotalBatches = "0" });
        }

        [Theory]
        [InlineData("P14230045_00123.PRO", "14", "23", "0045", "123", "Premium")]
        [InlineData("f14ab00451_7.gpd", "14", "AB", "00451", "7", "PremiumFarbe")]
        [InlineData("K09310001_00000.STR", "09", "31", "0001", "0", "Profi")]
        [InlineData("C14230045_1.DEG", "14", "23", "0045", "1", "C45")]
        [InlineData("M14100045_99.PRO", "14", "10", "0045", "99", "MELAtherm")]
        [InlineData("X14230045_00123.PRO", "", "", "", "", "")] // unbekannte Gerätefamilie
        [InlineData("P1423004_00123.PRO", "", "", "", "", "")]  // nicht im Format
        [InlineData("", "", "", "", "", "")]
        public void DecodeFileName_SplitsSerialBatchAndFamily(string fileName, string p0, string p1, string p2, string p3, string p4)
        {
            // From the rows above: "f14ab00451_7.gpd" shows that lowercase input is accepted and
            // "ab" comes back as "AB", with the rest of a longer serial giving "00451".
            // "K09310001_00000" gives batch "0". A 7-digit serial, an unknown letter or an empty
            // name gives five empty strings.
            Assert.Equal(new[] { p0, p1, p2, p3, p4 }, Translator.DecodeFileName(fileName));
        }
    }
}
