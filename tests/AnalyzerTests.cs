using System;
using System.IO;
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

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "AnalyzerTests_" + Guid.NewGuid().ToString("N"));

        public AnalyzerTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private string Write(string fileName, params string[] lines)
        {
            string path = Path.Combine(_dir, fileName);
            string text = lines.Length == 0 ? string.Empty : string.Join("\r\n", lines) + "\r\n";
            File.WriteAllText(path, text, Encoding.GetEncoding(1252));
            return path;
        }

        // Grafikprotokoll: Kopf, Grafikdaten <120..<135, Fuß
        private string WriteGraphic(string fileName, string device, string date, string firmware)
        {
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
                "<081 Firmware | " + firmware,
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

        [Fact]
        public void C45_TextProtocol_GivesRecord()
        {
            string path = Write("C14230045_00123.PRO",
                "10 DORRIVAN C45",
                "15 Programm: Universal 134",
                "25 Datum: 14.09.2014",
                "30 Tagescharge: 0012 Gesamt: 00123",
                "65 Startzeit: 12:56:02",
                "70 Endezeit: 13:40:11 Programm beendet",
                "80 Seriennummer: 14230045",
                "<< " + ChecksumUniversal + " >>");

            C45Log log = new C45().GetC45LogInfo(path, false);

            Assert.Equal("C45", log.DeviceName);
            Assert.Equal("23", log.DeviceType);
            Assert.Equal("Universal 134", log.Program);
            Assert.Equal("14.09.2014", log.Date);
            Assert.Equal("12", log.Batch);
            Assert.Equal("123", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
            Assert.Equal("12:56:02", log.StartTime);
            Assert.Equal("13:40:11", log.EndTime);
            Assert.Equal(ChecksumUniversal, log.Checksum);
            Assert.True(log.IsRealProgram);
            Assert.False(log.IsBprogram);
        }

        [Fact]
        public void C45_TextProtocolFromMaintenanceMode_IsNoRealProgram()
        {
            string path = Write("C14230045_00124.PRO",
                "10 DORRIVAN C45",
                "15 Programm: Universal 134",
                "25 Datum: 14.09.2014",
                "30 Tagescharge: 0013 Gesamt: 00124",
                "65 Startzeit: 12:56:02",
                "70 Endezeit: 13:40:11 Programm beendet",
                "40 Wartungsmodus",
                "80 Seriennummer: 14230045",
                "<< " + ChecksumUniversal + " >>");

            C45Log log = new C45().GetC45LogInfo(path, false);

            Assert.Equal(ChecksumUniversal, log.Checksum);
            Assert.False(log.IsRealProgram);
        }

        [Fact]
        public void C45_GraphicProtocol_GivesRecord()
        {
            string path = WriteGraphic("C14230045_00123.GPD", "C45", "14.09.2014", "V2.05");

            C45Log log = new C45().GetC45LogInfo(path, false);

            Assert.Equal("DORRIVAN C45", log.DeviceName);
            Assert.Equal("23", log.DeviceType);
            Assert.Equal("Universal 134", log.Program);
            Assert.Equal("14.09.2014", log.Date);
            Assert.Equal("12", log.Batch);
            Assert.Equal("123", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
            // das C45-Grafikprotokoll liefert weder Start-/Endezeit noch die Programmart
            Assert.Null(log.StartTime);
            Assert.Null(log.EndTime);
            Assert.Equal(ChecksumUniversal, log.Checksum);
            Assert.False(log.IsRealProgram);
            Assert.DoesNotContain("<130", log.Content);
        }

        [Fact]
        public void C45_GraphicProtocolWithUnreadableDate_GivesDateError()
        {
            string path = WriteGraphic("C14230045_00123.GPD", "C45", "31.02.2014", "V2.05");

            C45Log log = new C45().GetC45LogInfo(path, false);

            Assert.Equal("01.01.1000", log.Date);
            Assert.Equal("DATEERROR", log.Program);
        }

        [Fact]
        public void MelaTherm_TextProtocol_GivesRecord()
        {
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
            Assert.Equal("23", log.DeviceType);
            Assert.Equal("Universal 93", log.Program);
            Assert.Equal("14.09.2014", log.Date);
            Assert.Equal("120", log.Batch);
            Assert.Equal("123", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
            Assert.Equal("12:56:02", log.StartTime);
            Assert.Equal("13:40:11", log.EndTime);
            Assert.Equal(ChecksumUniversal, log.Checksum);
            Assert.True(log.IsRealProgram);
            Assert.True(log.IsTextConverted);
        }

        [Fact]
        public void MelaTherm_GraphicProtocol_GivesRecord()
        {
            string path = WriteGraphic("M14230045_00123.DEG", "MELAtherm 10", "14.09.2014", "V1.05");

            MelaThermLog log = new MelaTherm().GetMelaThermLogInfo(path, false);

            Assert.Equal("DORRIVAN MELAtherm 10", log.DeviceName);
            Assert.Equal("23", log.DeviceType);
            Assert.Equal("Universal 134", log.Program);
            Assert.Equal("14.09.2014", log.Date);
            Assert.Equal("12", log.Batch);
            Assert.Equal("123", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
            Assert.Equal("12:56:02", log.StartTime);
            Assert.Equal("13:40:11", log.EndTime);
            Assert.Equal(ChecksumUniversal, log.Checksum);
            Assert.False(log.IsRealProgram);
        }

        [Fact]
        public void MelaTherm_EmptyFile_GivesNoDataRecord()
        {
            string path = Write("M14230045_00123.STR");

            MelaThermLog log = new MelaTherm().GetMelaThermLogInfo(path, false);

            Assert.Equal("No data (0 Byte)", log.Content);
            Assert.Equal("ERROR", log.Program);
            Assert.Equal("01.01.1000", log.Date);
            Assert.Equal("0", log.Batch);
            Assert.Equal("0", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
        }

        [Fact]
        public void Premium_TextProtocol_GivesRecord()
        {
            string path = Write("P14230045_00123.PRO",
                "10 DORRIVAN Vacuklav 31 B+",
                "15 Programm: Universal 134",
                "25 Datum: 14.09.2014",
                "30 Charge: 0012 / Gesamt: 00123",
                "65 Startzeit: 12:56:02",
                "70 Endezeit: 13:40:11 (44 min)",
                "80 Seriennummer:14230045 V2.05",
                "<< " + ChecksumBprogram + " >>");

            PremiumLog log = new Premium().GetPremiumLogInfo(path, false);

            Assert.Equal("Vacuklav 31 B+", log.DeviceName);
            Assert.Equal("23", log.DeviceType);
            Assert.Equal("Universal 134", log.Program);
            Assert.Equal("14.09.2014", log.Date);
            Assert.Equal("12", log.Batch);
            Assert.Equal("123", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
            Assert.Equal("12:56:02", log.StartTime);
            Assert.Equal("13:40:11", log.EndTime);
            Assert.Equal(ChecksumBprogram, log.Checksum);
            Assert.True(log.IsRealProgram);
            Assert.True(log.IsBprogram);
        }

        [Fact]
        public void Premium_GraphicProtocol_GivesRecord()
        {
            string path = WriteGraphic("F14230045_00123.GPD", "Vacuklav 31 B+", "14.09.2014", "V2.05");

            PremiumLog log = new Premium().GetPremiumLogInfo(path, false);

            Assert.Equal("DORRIVAN Vacuklav 31 B+", log.DeviceName);
            Assert.Equal("23", log.DeviceType);
            Assert.Equal("Universal 134", log.Program);
            Assert.Equal("14.09.2014", log.Date);
            Assert.Equal("12", log.Batch);
            Assert.Equal("123", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
            Assert.Null(log.StartTime);
            Assert.Null(log.EndTime);
            Assert.Equal(ChecksumUniversal, log.Checksum);
            Assert.False(log.IsRealProgram);
        }

        [Fact]
        public void Premium_GraphicProtocolWithUnreadableDate_GivesError()
        {
            string path = WriteGraphic("P14230045_00123.GPD", "Vacuklav 31 B+", "14.13.2014", "V2.05");

            PremiumLog log = new Premium().GetPremiumLogInfo(path, false);

            Assert.Equal("01.01.1000", log.Date);
            Assert.Equal("ERROR", log.Program);
        }

        [Fact]
        public void Profi_TextProtocol_GivesRecord()
        {
            string path = Write("K14230045_00123.PRO",
                Separator,
                "DORRIVAN Vacuklav 23 S",
                "Seriennummer 14230045",
                Separator,
                "Programm: Vakuumtest",
                "Vakuumtest",
                "Datum: 14.09.2014",
                "Startzeit: 12:56:02 Uhr",
                Separator,
                "Evakuieren / Halten / Belüften",
                Separator,
                "Ergebnis",
                "Phase        Zeit   Druck",
                "Evakuieren   12:58  -0.87 / -0.86 bar",
                "Halten       13:20  -0.86 / -0.86 bar",
                "Leckrate     0.3 mbar/min",
                "Endezeit: 13:40:11 Uhr",
                Separator,
                "00123 Chargen");

            ProfiClassLog log = new ProfiClass().GetProfiClassLogInfo(path, false);

            Assert.Equal("Vacuklav 23 S", log.DeviceName);
            Assert.Equal("23", log.DeviceType);
            Assert.Equal("Vakuumtest", log.Program);
            Assert.Equal("14.09.2014", log.Date);
            Assert.Equal("123", log.Batch);
            Assert.Equal("00123", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
            Assert.Equal("12:56:02", log.StartTime);
            Assert.Equal("13:40:11", log.EndTime);
            // ohne Temperatur im Ergebnis (°C) kein echtes Programm
            Assert.False(log.IsRealProgram);
            Assert.False(log.IsTextConverted);
        }

        [Fact]
        public void Profi_GraphicProtocol_GivesRecord()
        {
            string path = WriteGraphic("K14230045_00124.GPD", "Vacuklav 23 S", "14.09.2014", "V1.23");

            ProfiClassLog log = new ProfiClass().GetProfiClassLogInfo(path, false);

            // der Profi-Analyser übernimmt den Text nach '|' ungekürzt
            Assert.Equal(" DORRIVAN Vacuklav 23 S", log.DeviceName);
            Assert.Equal("23", log.DeviceType);
            Assert.Equal("Universal 134", log.Program);
            Assert.Equal("14.09.2014", log.Date);
            Assert.Equal("12", log.Batch);
            Assert.Equal("123", log.TotalBatches);
            Assert.Equal("14230045", log.SerialNumber);
            Assert.Null(log.StartTime);
            Assert.Null(log.EndTime);
            Assert.False(log.IsRealProgram);
        }

        [Fact]
        public void Profi_EmptyFile_KeepsDefaults()
        {
            string path = Write("K14230045_00123.PRO");

            ProfiClassLog log = new ProfiClass().GetProfiClassLogInfo(path, false);

            Assert.Equal(string.Empty, log.Content);
            Assert.Equal("Autoklavname", log.DeviceName);
            Assert.Equal("Programm", log.Program);
            Assert.Equal("01.01.1000", log.Date);
            Assert.Equal("0", log.TotalBatches);
            Assert.Equal("123", log.Batch);
        }

        [Theory]
        [InlineData("P14230045_00123.PRO", "14", "23", "0045", "123", "Premium")]
        [InlineData("f14ab00451_7.gpd", "14", "AB", "00451", "7", "PremiumFarbe")]
        [InlineData("K09310001_00000.STR", "09", "31", "0001", "0", "Profi")]
        [InlineData("C14230045_1.DEG", "14", "23", "0045", "1", "C45")]
        [InlineData("M14100045_99.PRO", "14", "10", "0045", "99", "MELAtherm")]
        [InlineData("DUMMY.GPD", "", "", "", "", "")]
        [InlineData("X14230045_00123.PRO", "", "", "", "", "")]
        [InlineData("P1423004_00123.PRO", "", "", "", "", "")]
        [InlineData("P14230045.PRO", "", "", "", "", "")]
        [InlineData("", "", "", "", "", "")]
        public void DecodeFileName_SplitsSerialBatchAndFamily(string fileName, string p0, string p1, string p2, string p3, string p4)
        {
            Assert.Equal(new[] { p0, p1, p2, p3, p4 }, Translator.DecodeFileName(fileName));
        }
    }
}
