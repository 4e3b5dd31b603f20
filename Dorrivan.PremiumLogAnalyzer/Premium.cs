/*
 * Builds a PremiumLog record from one protocol file on disk. GetPremiumLogInfo sets default
 * fields, reads the whole file as Windows-1252 text, then branches on the upper-cased extension to
 * one of two parsers. GetLogData reads plain protocols whose lines start with a numeric key and a
 * space. GetLogGraphicData reads graphic protocols with "<nnn" tagged lines and '|' separated
 * values, after first cutting the graphic block out of the content. Both parsers walk the content
 * split on carriage returns and overwrite a field each time a matching line appears, so the last
 * match wins; a version line dated on or after _releaseDateUTF8 makes them re-decode Content and
 * Program as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Dorrivan.LogWriter;
using Dorrivan.Conversion;
using Dorrivan.Tools;
using System.Reflection;
using Dorrivan.LogAnalyzer.Contracts;

using System.Globalization;
using Dorrivan.Tools.MaintenanceModeChecker;
using Dorrivan.Tools.ProgramTypeChecker;

namespace Dorrivan.PremiumLogAnalyzer
{
    public class Premium
    {
        /// <summary>
        /// Cutoff compared with the date at the end of a version line ("81 " or "&lt;081"); files
        /// created on or after it hold UTF-8 bytes that ReadLogContentFromFile decoded as
        /// Windows-1252.
        /// </summary>
        private DateTime _releaseDateUTF8 = new DateTime(2011, 03, 21);

        /// <summary>
        /// loadAllData matters only for the graphic extensions, where it decides whether
        /// GraphicData is filled. Any extension outside the switch labels keeps the defaults, the
        /// raw content and LogType "unknown".
        /// </summary>
        public PremiumLog GetPremiumLogInfo(string path, bool loadAllData)
        {
            LogWriter.LogWriter.LogTracer.WriteMessage("Premiumprotokoll wird verarbeitet " + path, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);          

            PremiumLog log = new PremiumLog();

            FileInfo logFile = new FileInfo(path);

            // grundlegende Erfassung
            log.MelawinGrafik = false;
            log.DeviceType = "Premium";
            log.FilePath = logFile.FullName;
            log.FileName = logFile.Name;
            // Upper-cases and drops every dot, so ".deb" becomes "DEB" and matches a switch label
            // below.
            log.FileExtension = logFile.Extension.ToUpper().Replace(".", string.Empty);
            log.LogType = "unknown";

            // Names containing "DUMMY" skip file-name decoding and keep DeviceType "Premium"; for
            // them the graphic parser takes TotalBatches from the "<035" line instead. The decoded
            // array is indexed up to 3, so it must have at least four parts, and the serial is the
            // first three joined.
            if (!log.FileName.Contains("DUMMY"))
            {
                // extract device type, serial and number of batches
                string[] deviceNamePart = Translator.DecodeFileName(log.FileName);
                log.DeviceType = deviceNamePart[1];
                log.SerialNumber = deviceNamePart[0] + deviceNamePart[1] + deviceNamePart[2];
                log.TotalBatches = deviceNamePart[3];
            }

            // Zugriffszeit der Datei ermitteln
            log.LastAccess = logFile.LastWriteTime.ToString();

            // Both sides use local time; a file written an hour ago or less counts as new, and so
            // does one whose write time lies in the future, since the difference is then negative.
            if (DateTime.Now.Subtract(logFile.LastWriteTime).TotalHours <= 1)
            {
                // neue Datei in den letzten 60 Minuten
                log.NewLog = true;
            }
            else
            {
                log.NewLog = false;
            }

            // Lizenzinformation
            log.License = false;

            // Daten Grafik
            log.GraphicData = string.Empty;

            // Dateiinhalt einlsesen
            log.Content = this.ReadLogContentFromFile(logFile);

            // Text umwandeln 
            log.ConvertedContent = string.Empty;
            log.IsTextConverted = false;

            // Fehlerinformation
            log.ErrorCode = string.Empty;

            // Checksumme
            log.Checksum = string.Empty;

            // generiere Dateispezifische Daten + Inhalt
            switch (log.FileExtension)
            {
                // Premium Protokolle
                case "DEB":
                case "STB":
                case "DES":
                case "DEM":
                case "STR":
                case "PRO":

                    // The parsers change the instance they receive and return it, so this
                    // assignment keeps the same object.
                    log = this.GetLogData(log);

                    break;

                // Premium Grafikprotokoll
                case "DEG":
                case "GPD":
                    log = this.GetLogGraphicData(log, loadAllData);
                    break;
            }

            return log;
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so a file that another process still holds open for
        /// writing can be read. NUL characters are removed from the decoded text.
        /// </summary>
        private string ReadLogContentFromFile(FileInfo file)
        {
            LogWriter.LogWriter.LogTracer.WriteMessage("Dateiinhalt wird ermittelt" + file.ToString(), MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);

            try
            {
                int lenght = (int)file.Length;
                string result = string.Empty;

                using (FileStream filestream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader reader = new StreamReader(filestream, Encoding.GetEncoding(1252)))
                    {
                        result = reader.ReadToEnd().Replace('\0'.ToString(), string.Empty);
                        reader.Close();
                        filestream.Close();
                    }
                }
                // The length is taken from the FileInfo, so a file that was empty at that point
                // yields string.Empty whatever the reader returned.
                return (lenght > 0) ? result : string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Error);
                // Any exception is logged and turned into this marker string instead of being
                // thrown, so GetPremiumLogInfo carries on with it as content.
                return "EINLESEFEHLER";
            }
        }

        // Daten der Statistik eines Premiumprotokolles
        private PremiumLog GetLogData(PremiumLog log)
        {
            LogWriter.LogWriter.LogTracer.WriteMessage("Premiumprotokolldaten werden erfasst ", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);

            // Checked once on the raw content, before any UTF-8 conversion; a maintenance protocol
            // can never be flagged as a real program below.
            bool isProtocolFromMaintenanceMode = MaintenanceModeChecker.IsProtocolFromMaintenanceMode(log.Content);

            // Split on '\r' only, so with CRLF line endings every line after the first begins with
            // '\n', which the loop trims off.
            string[] lines = log.Content.Split('\r');

            string line;

            // Prüfsumme im Inhalt vorhanden!
            if (log.Content.Contains("<<"))
            {
                // Takes the text between the first "<<" and the first ">>" after it. For "x
                // <<AB12>> y", check is "<<AB12>> y", ">>" is at 6, Remove(6) leaves "<<AB12" and
                // the result is "AB12". This runs before the loop because the "15 " branch reads
                // log.Checksum.
                string check = log.Content.Substring(log.Content.IndexOf("<<"));
                if (!(check.IndexOf(">>") < 1))
                {
                    check = check.Remove(check.IndexOf(">>"));
                    log.Checksum = check.Replace("<<", string.Empty).Trim();
                }
            }

            // Each key test below is a separate if and matches only at position 0 of the trimmed
            // line.
            for (int i = 0; i <= (lines.Length - 1); i++)
            {
                line = lines[i];

                // remove leading carriage return
                line = line.TrimStart('\n');

                // extract device name Nachfolger Bezeichnung MELAtherm 10Plus
                if (line.IndexOf("10 ") == 0)
                {
                    // Removes a fixed literal prefix and trims; a "10 " line without that literal
                    // keeps its full text, key included.
                    log.DeviceName = line.Replace("10 DORRIVAN", string.Empty).Trim();
                    LogWriter.LogWriter.LogTracer.WriteMessage("Gerät: " + log.DeviceName, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                }

                // extract program protocol name
                if (line.IndexOf("15 ") == 0)
                {
                    if (line.Contains(":"))
                    {
                        string[] parts = line.Split(':');

                        if (parts.Length > 1)
                        {
                            // Split on every colon, so only the text between the first and second
                            // colon becomes the program name.
                            log.Program = parts[1].Trim();
                            LogWriter.LogWriter.LogTracer.WriteMessage("Programm: " + log.Program, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);

                            bool bprogram = false;
                            // Real program requires both the checksum-based check and a
                            // non-maintenance protocol; the out flag is stored as IsBprogram
                            // either way.
                            log.IsRealProgram = ProgramTypeChecker.IsRealProgramTypeFromCheckSum(log.Checksum, false, out bprogram) && !isProtocolFromMaintenanceMode;
                            log.IsBprogram = bprogram;
                        }
                        else
                        {
                            log.Program = "unbestimmt";
                            log.IsRealProgram = false;
                        }
                    }
                }

                // extract date Datum
                if (line.IndexOf("25 ") == 0)
                {
                    if (line.Contains(":"))
                    {
                        string[] parts = line.Split(':');

                        if (parts.Length > 1)
                        {
                            log.Date = parts[1].Trim();
                            LogWriter.LogWriter.LogTracer.WriteMessage("Datum: " + log.Date, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                        }
                        else
                        {
                            log.Date = "01.01.1000";
                        }
                    }
                }

                // extract batch Lfd.No.
                if (line.IndexOf("30 ") == 0)
                {
                    if (line.Contains(":"))
                    {
                        string[] parts = line.Split(':');

                        if (parts.Length > 1)
                        {
                            // For a line "30 No: 0042 A: 0153", parts are "30 No", " 0042 A" and "
                            // 0153"; TotalBatches becomes "153", and since "0042 A" holds a space,
                            // Batch becomes "42". A batch without a space keeps its leading zeros,
                            // and an all-zero total becomes empty.
                            log.Batch = parts[1].Trim();
                            if (parts.Length > 2)
                            {
                                log.TotalBatches = parts[2].Trim().TrimStart('0');
                            }
                            LogWriter.LogWriter.LogTracer.WriteMessage("Gesamtchargen: " + log.TotalBatches, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);

                            if (log.Batch.Contains(" "))
                            {
                                parts = log.Batch.Split(' ');
                                log.Batch = parts[0].TrimStart('0');

                                LogWriter.LogWriter.LogTracer.WriteMessage("Charge: " + log.Batch, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                            }
                        }
                    }
                }

                // extract error code
                if (line.IndexOf("42 ") == 0)
                {
                    // Drops the two key digits and keeps the leading space, then splits on '='.
                    // Two parts give the first as the code, three give the first non-empty of the
                    // first two, four give the first and third joined by ';'. Any other count
                    // leaves ErrorCode unchanged. Example: "42 E5 = text" gives "E5".
                    string error = line.Remove(0, 2);
                    string[] parts = error.Split('=');

                    if (parts.Length == 2)
                    {
                        log.ErrorCode = parts[0].Trim();
                    }
                    if (parts.Length == 3)
                    {
                        if (string.IsNullOrEmpty(parts[0].Trim()))
                        {
                            log.ErrorCode = parts[1].Trim();
                        }
                        else if (!string.IsNullOrEmpty(parts[0].Trim()))
                        {
                            log.ErrorCode = parts[0].Trim();
                        }
                    }
                    if (parts.Length == 4)
                    {
                        log.ErrorCode = string.Format("{0};{1}", parts[0].Trim(), parts[2].Trim());
                    }
                }

                // extract start time
                if (line.IndexOf("65 ") == 0)
                {
                    string[] parts = line.Split(':');
                    // Needs exactly four colon parts, the label plus hours, minutes and seconds:
                    // "65 Start: 10:15:30" gives "10:15:30". A label with an extra colon or a time
                    // without seconds is ignored.
                    if (parts.Length == 4)
                    {
                        log.StartTime = parts[1] + ":" + parts[2] + ":" + parts[3];
                        log.StartTime = log.StartTime.Trim();
                    }
                }

                // extract end time
                if (line.IndexOf("70 ") == 0)
                {
                    // Only the text before the first '(' is used, and a line without '(' is
                    // ignored; unlike the start time, extra colons are allowed and only the first
                    // three values after the label are kept.
                    string[] parts = line.Split('(');

                    if (parts.Length > 1)
                    {
                        string[] time = parts[0].Split(':');
                        if (time.Length >= 4)
                        {
                            log.EndTime = time[1] + ":" + time[2] + ":" + time[3];
                            log.EndTime = log.EndTime.Trim();
                        }
                    }
                }

                // extract serialnumber
                if (line.IndexOf("80 ") == 0)
                {
                    string[] serialpart = line.Split(':');

                    if (serialpart.Length > 1)
                    {
                        log.SerialNumber = serialpart[1];
                       LogWriter.LogWriter.LogTracer.WriteMessage("Seriennummer: " + log.SerialNumber, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                    }
                    // trennt ggf. noch Firmwareversion ab
                    if (log.SerialNumber.Contains(" "))
                    {
                        log.SerialNumber = log.SerialNumber.Substring(0, log.SerialNumber.IndexOf(" "));
                        LogWriter.LogWriter.LogTracer.WriteMessage("Seriennummer: " + log.SerialNumber, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                    }
                }

                // extract melawin version
                // UTF-8 Format ab 21.03.2011
                if (line.IndexOf("81 ") == 0)
                {
                    char[] splitSpace = { ' ' };
                    char[] splitPoint = { '.' };
                    // The last space-separated token is split on dots and read as day, month and
                    // year, so a token "D.M.Y" needs at least three numeric parts. A non-numeric
                    // part or an impossible date throws, is logged, and skips the conversion.
                    string[] melawinparts = line.Split(splitSpace, StringSplitOptions.RemoveEmptyEntries);

                    if (melawinparts.Length > 1)
                    {
                        string[] date = melawinparts[melawinparts.Length - 1].Split(splitPoint, StringSplitOptions.RemoveEmptyEntries);

                        if (date.Length > 2)
                        {
                            try
                            {
                                int year = int.Parse(date[2]);
                                int month = int.Parse(date[1]);
                                int day = int.Parse(date[0]);
                                DateTime createFileDate = new DateTime(year, month, day);

                                if (createFileDate >= this._releaseDateUTF8)
                                {
                                    // content
                                    log.Content = ConvertUtf8String(log.Content);

                                    // program
                                    log.Program = ConvertUtf8String(log.Program);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Error);
                            }
                        }
                    }
                }
            }

            return log;
        }

        // Daten der Statistik eines Premiumgrafikprotokolles
        private PremiumLog GetLogGraphicData(PremiumLog log, bool loadAllData)
        {
            LogWriter.LogWriter.LogTracer.WriteMessage("Daten aus Premiumgrafikprotokoll werden erfasst", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);

            // Grafikdaten abtrennen
            if (log.Content.IndexOf("<120") > 0 && log.Content.IndexOf("<135") > 0)
            {
                if (loadAllData)
                {
                    log.GraphicData = log.Content.Substring(log.Content.IndexOf("<130") + 4, log.Content.Length - (log.Content.IndexOf("<130") + 4));
                    log.GraphicData = log.GraphicData.Substring(0, log.GraphicData.IndexOf("<135"));
                }
                // restliches Protokoll
                log.Content = log.Content.Substring(0, log.Content.IndexOf("<120") - 1) + log.Content.Substring(log.Content.IndexOf("<135"), log.Content.Length - (log.Content.IndexOf("<135")));
            }
            else if (log.Content.IndexOf("<120") > 0)
            {
                if (loadAllData)
                {
                    // Without "<135", GraphicData is "<120" and all that follows, and Content is
                    // cut before it, again minus one character.
                    log.GraphicData = log.Content.Substring(log.Content.IndexOf("<120"), log.Content.Length - (log.Content.IndexOf("<120")));
                }

                log.Content = log.Content.Substring(0, log.Content.IndexOf("<120") - 1);
            }
            // Hoher Arbeitsaufwand => GraphicData wird derzeit nicht ausgewertet

            // Protokolldaten auswerten

            string[] lines = log.Content.Split('\r');
            string line;

            for (int i = 0; i <= lines.Length - 1; i++)
            {
                line = lines[i];

                // entferne Line Feed
                line = line.TrimStart('\n');

                // extrahiere Gerätebezeichnung
                if (line.Contains("<010"))
                {
                    string[] parts = line.Split('|');

                    if (parts.Length > 1)
                    {
                        log.DeviceName = parts[1].Trim();
                        LogWriter.LogWriter.LogTracer.WriteMessage("Gerät: " + log.DeviceName, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                    }
                }

                // extrahiere Programmnummer
                if (line.Contains("<015"))
                {
                    string[] parts = line.Split('|');

                    if (parts.Length > 1)
                    {
                        log.Program = parts[1].Trim().Replace(Environment.NewLine, string.Empty);
                        LogWriter.LogWriter.LogTracer.WriteMessage("Programm: " + log.Program, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                    }
                }

                // extrahiere Datum
                if (line.Contains("<025"))
                {
                    string[] parts = line.Split('|');

                    if (parts.Length > 1)
                    {
                        log.Date = parts[1].Trim().Replace(Environment.NewLine, string.Empty).Replace(" ", string.Empty);

                        // Pads day and month to two digits. "5.3.YYYY" becomes "05.3.YYYY"; the
                        // character at index 4 is then '.', so "05." + "0" + "3.YYYY" gives
                        // "05.03.YYYY", which the de-DE check below expects.
                        if (log.Date.Length > 1 && log.Date.Substring(1, 1) == ".")
                        {
                            log.Date = "0" + log.Date;
                        }
                        if (log.Date.Length > 4 && log.Date.Substring(4, 1) == ".")
                        {
                            log.Date = log.Date.Substring(0, 3) + "0" + log.Date.Substring(3);
                        }

                        LogWriter.LogWriter.LogTracer.WriteMessage("Datum: " + log.Date, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                    }
                }

                // extrahiere Charge
                if (line.Contains("<030"))
                {
                    string[] parts = line.Split('|');

                    if (parts.Length > 1)
                    {
                        log.Batch = parts[1].Trim().TrimStart('0').Replace(Environment.NewLine, string.Empty);
                        LogWriter.LogWriter.LogTracer.WriteMessage("Charge: " + log.Batch, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                    }
                }

                // extrahiere Chargen
                if (log.FileName.Contains("DUMMY"))
                {
                    if (line.Contains("<035"))
                    {
                        string[] parts = line.Split('|');

                        if (parts.Length > 1)
                        {
                            log.TotalBatches = parts[1].Trim().TrimStart('0').Replace(Environment.NewLine, string.Empty);
                        }
                    }
                }

                // extrahiere Seriennummer
                if (line.Contains("<080"))
                {
                    string[] parts = line.Split('|');

                    if (parts.Length > 1)
                    {
                        // Removes every space character, char 32, from the serial, not just the
                        // outer ones.
                        log.SerialNumber = parts[1].Trim().Replace(Environment.NewLine, string.Empty).Replace(Convert.ToChar(32).ToString(), string.Empty);
                    }
                }

                // extrahiere Melawinversion
                // UTF-8 Format ab 21.03.2011
                if (line.Contains("<081"))
                {
                    // Version lines containing "V2." are skipped, so such files are never
                    // converted to UTF-8.
                    if (!line.Contains("V2."))
                    {

                        char[] splitSpace = { ' ' };
                        char[] splitPoint = { '.' };
                        string[] melawinparts = line.Split(splitSpace, StringSplitOptions.RemoveEmptyEntries);

                        if (melawinparts.Length > 1)
                        {
                            string[] date = melawinparts[melawinparts.Length - 1].Split(splitPoint, StringSplitOptions.RemoveEmptyEntries);

                            if (date.Length > 2)
                            {
                                try
                                {
                                    int year = int.Parse(date[2]);
                                    int month = int.Parse(date[1]);
                                    int day = int.Parse(date[0]);
                                    DateTime createFileDate = new DateTime(year, month, day);

                                    if (createFileDate >= this._releaseDateUTF8)
                                    {
                                        // content
                                        log.Content = ConvertUtf8String(log.Content);

                                        // program
                                        log.Program = ConvertUtf8String(log.Program);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Error);
                                }
                            }
                        }
                    }
                }

                // extrahiere Prüfsumme
                if (line.Contains("<290"))
                {
                    // The checksum is the whole line with the tag removed and trimmed.
                    log.Checksum = line.Replace("<290", string.Empty).Trim();
                }
            }

            // Prüfe ob Datum Windows-konform ist
            CultureInfo ci = CultureInfo.GetCultureInfo("de-DE");
            // Get an array of strings that represent 
            // all the standard patterns.
            string[] standardPatterns = ci.DateTimeFormat.GetAllDateTimePatterns();

            DateTime dt;
            // Tries every standard de-DE date pattern. A date that fails, including one never set
            // because no "<025" line existed, is replaced by a placeholder, and Program is
            // overwritten with "ERROR".
            if (!DateTime.TryParseExact(log.Date, standardPatterns, ci, DateTimeStyles.None, out dt))
            {
                log.Date = "01.01.1000";
                log.Program = "ERROR";
            }


            // All three must equal string.Empty; a null field does not match. In that case the
            // content is replaced by a marker and the file is logged as unknown at Verbose level.
            if (log.DeviceName == string.Empty && log.DeviceType == string.Empty && log.DeviceTypeShort == string.Empty)
            {
                log.Content = "Unknown data!";
                LogWriter.LogWriter.LogTracer.WriteMessage("unbekannte Datei", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
            }

            return log;
        }

        /// <summary>
        /// Reverses text that was decoded as Windows-1252 but held UTF-8 bytes: "ä" is stored as C3
        /// A4, read as "Ã¤", turned back into C3 A4 by GetBytes, and decoded by UTF8 into "ä"
        /// again. Characters with no 1252 mapping become '?' before the decode.
        /// </summary>
        private string ConvertUtf8String(string utf8String)
        {
            byte[] encodedBytes = Encoding.GetEncoding(1252).GetBytes(utf8String);

            return Encoding.UTF8.GetString(encodedBytes);
        }
    }
}
