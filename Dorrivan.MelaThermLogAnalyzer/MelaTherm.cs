/*
 * Reads one device log file and fills a MelaThermLog record from its name, timestamps and text.
 * GetMelaThermLogInfo is the only public entry point: it takes header fields from the file name,
 * reads the bytes as code page 1252 and passes them through ProfiTextTransLibrary.TransformText.
 * It then picks a parser by file extension: GetLogData for text protocols, GetLogGraphicData for
 * graphic protocols tagged with "<nnn" markers. GetDataErrors runs last and replaces values that
 * fail validation with sentinels. The helpers share nothing but the log object, which each one
 * changes and then returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Dorrivan.Conversion;
using Dorrivan.LogAnalyzer.Contracts;
using Dorrivan.LogWriter;
using Dorrivan.ProfiTextTransLib;
using Dorrivan.Tools.MaintenanceModeChecker;
using Dorrivan.Tools.ProgramTypeChecker;

namespace Dorrivan.MelaThermLogAnalyzer
{
    /// <summary>
    /// Holds no state of its own, so the same instance can process any number of files one after
    /// another.
    /// </summary>
    public class MelaTherm
    {
        /// <summary>
        /// Runs these steps in order: file metadata, file-name decoding, reading, text transform,
        /// the extension-specific parser, then validation. When loadAllData is false, graphic files
        /// keep GraphicData empty. Any exception is traced and rethrown.
        /// </summary>
        public MelaThermLog GetMelaThermLogInfo(string path, bool loadAllData)
        {
            try
            {
                //Trace
                LogWriter.LogWriter.LogTracer.WriteMessage("MELAtherm Protokoll wird verarbeitet", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);

                MelaThermLog log = new MelaThermLog();
                FileInfo file = new FileInfo(path);
                log.MelawinGrafik = false;
                log.DeviceType = "MELAtherm";
                log.FilePath = file.FullName;
                log.FileName = file.Name;
                // For example, "file.gpd" gives "GPD", which is the form the extension checks
                // further down compare against.
                log.FileExtension = file.Extension.ToUpper().Replace(".", string.Empty);
                log.LogType = "unknown";

                // The decoded list is used by position. Entries 0 to 2 together make the serial
                // number, entry 1 is also the device type, and entry 3 is the total batch count.
                var fileNameInfoList = Translator.DecodeFileName(log.FileName);
                // Replaces the "MELAtherm" default set just above with the type taken from the
                // file name.
                log.DeviceType = fileNameInfoList[1];
                log.SerialNumber = fileNameInfoList[0] +
                                        fileNameInfoList[1] +
                                        fileNameInfoList[2];
                // Kept as the raw string here; GetDataErrors clears it later if it is not an
                // integer.
                log.TotalBatches = fileNameInfoList[3];
                log.LastAccess = file.LastWriteTime.ToString();
                var diffTime = DateTime.Now.Subtract(file.LastWriteTime);
                // A log counts as new when its last write is at most one hour before now.
                if (diffTime.TotalHours <= 1) { log.NewLog = true; } else { log.NewLog = false; }

                log.License = false;
                log.GraphicData = string.Empty;
                log.ConvertedContent = string.Empty;
                log.Program = string.Empty;

                log.IsTextConverted = false;
                log.Content = ReadLogContentFromFile(file);
                
                // Textumwandlung
                log.IsTextConverted = true;
                log.Content = ProfiTextTransLibrary.TransformText(log.Content);

                log.ErrorCode = string.Empty;
                log.Checksum = string.Empty;


                // ReadLogContentFromFile returns an empty string for a zero-length file. This
                // branch fills fixed sentinel values and returns early, so GetDataErrors does not
                // run on such a file.
                if (log.Content == string.Empty)
                {
                    log.Content = "No data (0 Byte)";
                    log.ConvertedContent = string.Empty;
                    log.Program = "ERROR";
                    log.Date = "01.01.1000";
                    log.TotalBatches = "0";
                    log.Batch = "0";
                    log.GraphicData = string.Empty;
                    return log;
                }

                // Only these extensions are parsed. Any other extension keeps the whole
                // transformed text, and fields such as Date stay unset unless MelaThermLog gives
                // them defaults.
                if (log.FileExtension == "PRO" || log.FileExtension == "STR" || log.FileExtension == "DEM" || log.FileExtension == "DES" || log.FileExtension == "STB" || log.FileExtension == "DEB") { log = GetLogData(log); }
                else if (log.FileExtension == "GPD" || log.FileExtension == "DEG") { log = GetLogGraphicData(log, loadAllData); }

                // Taken after parsing, so for graphic files it holds the text with the graphic
                // block already cut out.
                log.ConvertedContent = log.Content;
                // Runs for every non-empty file, including files with extensions that were never
                // parsed.
                log = GetDataErrors(log, file);

                return log;
            }
            catch (Exception ex)
            {
                //Trace
                LogWriter.LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelError);

                // A bare throw keeps the original exception type and stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Checks the parsed fields and overwrites invalid ones with sentinels, changing the object
        /// it was given.
        /// </summary>
        private MelaThermLog GetDataErrors(MelaThermLog log, FileInfo file)
        {
            int i;
            // For example, "12A" fails to parse and TotalBatches becomes empty, while "120" is
            // left unchanged.
            bool convert = int.TryParse(log.TotalBatches, out i);
            if (!convert) { log.TotalBatches = string.Empty; }

            var provider = CultureInfo.GetCultureInfo("de-DE");
            // The date must match one of the German culture's standard patterns exactly. A null or
            // unmatched date gives the sentinel "01.01.1000" and marks Program as "ERROR".
            var formats = provider.DateTimeFormat.GetAllDateTimePatterns();
            DateTime date;
            convert = DateTime.TryParseExact(log.Date, formats, provider, DateTimeStyles.None, out date);
            if (!convert)
            {
                log.Date = "01.01.1000";
                log.Program = "ERROR";
            }

            // Uses == against string.Empty, so this fires only when all three fields are empty
            // strings, not when they are null.
            if (log.DeviceName == string.Empty && log.DeviceType == string.Empty && log.DeviceTypeShort == string.Empty) { log.Content = "Unknown data!"; }
            return log;
        }

        /// <summary>
        /// Cuts the graphic block out of the content, then reads summary fields from lines that
        /// contain "&lt;nnn" tags with the value after a '|'. Any failure is traced and rethrown as
        /// a plain Exception whose message starts with "MELAthermError ".
        /// </summary>
        private MelaThermLog GetLogGraphicData(MelaThermLog log, bool loadAllData)
        {
            try
            {
                //Trace
                LogWriter.LogWriter.LogTracer.WriteMessage("MELAtherm Grafikprotokoll wird ausgewertet", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);

                //Separating the graphic data from the summary data
                if (log.Content.IndexOf("<120") > 0 && log.Content.IndexOf("<135") > 0)
                {
                    // Both markers must come after the first character. The graphic data is the
                    // text after the four-character "<130" tag, up to "<135".
                    if (loadAllData)
                    {
                        log.GraphicData = log.Content.Substring(log.Content.IndexOf("<130") + 4, log.Content.Length - (log.Content.IndexOf("<130") + 4));
                        log.GraphicData = log.GraphicData.Substring(0, log.GraphicData.IndexOf("<135"));
                    }

                    // Keeps the text before "<120", minus the one character just before it, and
                    // joins it to the text from "<135" onward. For example, "head\n<120 x <130 g
                    // <135 end" becomes "head<135 end", and GraphicData becomes " g ".
                    log.Content = log.Content.Substring(0, log.Content.IndexOf("<120") - 1) + log.Content.Substring(log.Content.IndexOf("<135"), log.Content.Length - log.Content.IndexOf("<135"));
                }
                else if (log.Content.IndexOf("<120") > 0)
                {
                    if (loadAllData) 
                    { 
                        // In this case GraphicData keeps the "<130" tag itself and runs to the end
                        // of the text, because no closing tag exists.
                        log.GraphicData = log.Content.Substring(log.Content.IndexOf("<130"), log.Content.Length - log.Content.IndexOf("<130"));
                    }

                    // Everything from the character before "<120" onward is dropped, so the
                    // summary keeps only the header part.
                    log.Content = log.Content.Substring(0, log.Content.IndexOf("<120") - 1);
                }

                //summary data
                var lines = log.Content.Split(Environment.NewLine.ToCharArray());
                // The split uses each newline character on its own, so a CRLF produces empty
                // entries between lines. These match no tag and are skipped.
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];

                    // The tags are checked with separate ifs, not else-if, so one line could set
                    // several fields. A later matching line overwrites an earlier value.
                    if (line.Contains("<010")) //Device - JCD4GD34 | DORRIVAN BlueDiamond S
                    {
                        var arrayLine = line.Split('|');
                        if (arrayLine.Length > 1)
                        {
                            log.DeviceName = arrayLine[1].Trim();

                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Gerät: " + log.DeviceName, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                    }
                    if (line.Contains("<015")) //Programme - TestMessung 134C
                    {
                        var arrayLine = line.Split('|');
                        if (arrayLine.Length > 1)
                        {
                            log.Program = arrayLine[1].Trim().Replace(Environment.NewLine, string.Empty);

                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Programm: " + log.Program, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                        else { log.Program = "unbestimmt"; }
                    }
                    if (line.Contains("<025")) //StartDeviceTime - 14.09.2014 12:56:02
                    {
                        var arrayLine = line.Split('|');
                        if (arrayLine.Length > 1)
                        {
                            log.Date = arrayLine[1].Trim().Replace(Environment.NewLine, string.Empty).Replace(" ", string.Empty);
                            // Pads day and month to two digits. For example, "1.9.2014" becomes
                            // "01.9.2014", and then the next line turns it into "01.09.2014".
                            // Spaces were removed first, so a time after the date stays joined to
                            // it.
                            if (log.Date.Length > 1 && log.Date.Substring(1, 1) == ".") { log.Date = "0" + log.Date; }
                            if (log.Date.Length > 4 && log.Date.Substring(4, 1) == ".") { log.Date = log.Date.Substring(0, 3) + "0" + log.Date.Substring(3, log.Date.Length - 3); }

                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Datum: " + log.Date, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                    }
                    if (line.Contains("<030")) //Charge - 120
                    {
                        var arrayLine = line.Split('|');
                        if (arrayLine.Length > 1)
                        {
                            string batch = arrayLine[1].Trim();
                            // Leading zeros are removed, so "0120" becomes "120" and "000" becomes
                            // an empty string.
                            log.Batch = batch.TrimStart('0').Replace(Environment.NewLine, string.Empty);

                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Charge: " + log.Batch, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                    }
                    if (line.Contains("<065")) //StartTime - 14:48
                    {
                        var arrayLine = line.Split('|');
                        if (arrayLine.Length > 1)
                        {
                            string startTime = arrayLine[1].Trim();
                            log.StartTime = startTime.Replace(Environment.NewLine, string.Empty);

                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Startzeit: " + log.StartTime, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                    }
                    if (line.Contains("<170")) //EndTime - 15:45 PM
                    {
                        var arrayLine = line.Split('|');
                        if (arrayLine.Length > 1)
                        {
                            log.EndTime = arrayLine[1].Trim().Replace(Environment.NewLine, string.Empty);
                            // Keeps only the first eight characters, for example "15:45 PM". A
                            // shorter value makes Substring throw, and the catch below wraps that
                            // exception.
                            log.EndTime = log.EndTime.Substring(0, 8);

                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Endezeit: " + log.EndTime, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                    }
                    if (line.Contains("<290")) //Checksum -  2AeXS9IpNZqtmlZmi22$85H04hE9RX$1
                    {
                        // The checksum is the whole line with only the tag removed, so any text
                        // around it is kept.
                        log.Checksum = line.Replace("<290", string.Empty).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelError);
                throw new Exception("MELAthermError " + ex.Message);
            }
            return log;
        }

        /// <summary>
        /// Parses text protocols whose lines start with a two-digit code and a space. It takes the
        /// checksum first, then the fields line by line, then the error codes from the MALFUNCTION
        /// and WARNING sections.
        /// </summary>
        private MelaThermLog GetLogData(MelaThermLog log)
        {
            bool isBProgram;
            try
            {
                //Trace
                LogWriter.LogWriter.LogTracer.WriteMessage("MELAtherm Datenprotokoll wird verarbeitet", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);

                // Worked out once from the full content. A log recorded in maintenance mode is
                // never marked as a real program.
                bool wasInMaintenanceMode = MaintenanceModeChecker.IsProtocolFromMaintenanceMode(log.Content);

                string checksumMarkerBegin = "<<";
                string checksumMarkerEnd = ">>";
                // The checksum must be read before the line loop, because the program-type check
                // on the "15 " line uses log.Checksum. For example, "<< abc >>" gives "abc".
                if (log.Content.Contains(checksumMarkerBegin))
                {
                    var cs = log.Content.Substring(log.Content.IndexOf(checksumMarkerBegin));
                    // The end marker must come after the start of the substring. Otherwise
                    // Checksum stays as it was set earlier.
                    if (cs.IndexOf(checksumMarkerEnd) >= 1)
                    {
                        cs = cs.Remove(cs.IndexOf(checksumMarkerEnd));
                        log.Checksum = cs.Replace(checksumMarkerBegin, string.Empty).Trim();
                    }
                }

                string[] lines = log.Content.Split(Environment.NewLine.ToCharArray());
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];

                    // The else-if chain means each line sets at most one field. IndexOf(...) == 0
                    // means the line starts with that code.
                    if (line.IndexOf("10 ") == 0) //Device
                    {
                        // Removes only this exact prefix. A device line with other text after "10
                        // " is stored whole, including the code.
                        log.DeviceName = line.Replace("10 DORRIVAN", string.Empty);

                        //Trace
                        LogWriter.LogWriter.LogTracer.WriteMessage("Gerät: " + log.DeviceName, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                    }
                    else if (line.IndexOf("15 ") == 0) //Programme
                    {
                        if (line.Contains(":"))
                        {
                            var arrayLine = line.Split(':');
                            if (arrayLine.Length > 1)
                            {
                                log.Program = arrayLine[1].Trim();
                                // Only the value before the first ':' and the value after it are
                                // used. isBProgram is set by the checker and copied to the log
                                // just below.
                                log.IsRealProgram = ProgramTypeChecker.IsRealProgramTypeFromCheckSum(log.Checksum, true, out isBProgram) 
                                                    && !wasInMaintenanceMode;
                                log.IsBprogram = isBProgram;
                            }
                            else { log.Program = "ERROR"; log.IsRealProgram = false; }

                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Programm: " + log.Program, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                    }
                    else if (line.IndexOf("30 ") == 0) //Datum
                    {
                        if (line.Contains(":"))
                        {
                            var arrayLine = line.Split(':');
                            if (arrayLine.Length > 1) { log.Date = arrayLine[1].Trim(); } else { log.Date = "01.01.1000"; }

                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Datum: " + log.Date, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                    }
                    else if (line.IndexOf("35 ") == 0) // Charge
                    {
                        if (line.Contains(":"))
                        {
                            string[] arrayLine = line.Split(':');
                            if (arrayLine.Length > 2)
                            {
                                // Es können noch im Protokoll andere Daten enthalten sein
                                string[] arrayTmp = arrayLine[2].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                // The batch number is the first word of the third ':'-separated
                                // part, with leading zeros removed. The line needs at least two
                                // colons; otherwise Batch keeps its earlier value.
                                log.Batch = arrayTmp[0].TrimStart('0');          // Hier steht eigentlich die Chargennummer drin
                            }
                            //Trace
                            LogWriter.LogWriter.LogTracer.WriteMessage("Charge: " + log.Batch, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                        }
                    }
                    else if (line.IndexOf("80 ") == 0) //Seriennummer
                    {
                        if (line.Contains(":"))
                        {
                            string[] arrayLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if (arrayLine.Length > 1)
                            {
                                // Overwrites the serial number decoded from the file name. The
                                // value is stored without trimming.
                                log.SerialNumber = arrayLine[1];
                            }
                        }
                        //Trace
                        LogWriter.LogWriter.LogTracer.WriteMessage("Seriennummer: " + log.SerialNumber, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                    }
                    else if (line.IndexOf("65 ") == 0) //Startzeit
                    {
                        if (line.Contains(":"))
                        {
                            string[] arrayLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if (arrayLine.Length > 3)
                            {
                                // Rebuilds "hh:mm:ss" from the first two characters of each part.
                                // For example, parts "x", " 14", "48", "05 s" give "14:48:05".
                                // Each of these parts must have at least two characters.
                                log.StartTime = arrayLine[1].Trim().Substring(0, 2) + ":" + arrayLine[2].Trim().Substring(0, 2) + ":" + arrayLine[3].Trim().Substring(0, 2);
                            }
                        }
                        //Trace
                        LogWriter.LogWriter.LogTracer.WriteMessage("Startzeit: " + log.StartTime, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                    }
                    else if (line.IndexOf("70 ") == 0) //Endezeit
                    {
                        if (line.Contains(":"))
                        {
                            string[] arrayLine = line.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if (arrayLine.Length > 3)
                            {
                                // Same rebuild as the start time above: at least four
                                // ':'-separated parts, each with at least two characters.
                                log.EndTime = arrayLine[1].Trim().Substring(0, 2) + ":" + arrayLine[2].Trim().Substring(0, 2) + ":" + arrayLine[3].Trim().Substring(0, 2);
                            }
                        }
                        //Trace
                        LogWriter.LogWriter.LogTracer.WriteMessage("Endezeit: " + log.EndTime, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);
                    }
                }

                //Error Information
                string errorInfo;
                // Takes the text after the 11-character word MALFUNCTION up to the next ">>", then
                // skips past "Hint" plus two more characters. This needs ">>" to come after the
                // word. Otherwise Remove gets -1 and throws, and the catch rethrows it.
                if (log.Content.Contains("MALFUNCTION"))
                {
                    errorInfo = log.Content.Substring(log.Content.IndexOf("MALFUNCTION") + 11);
                    errorInfo = errorInfo.Remove(errorInfo.IndexOf(">>"));
                    var line = errorInfo.Substring(errorInfo.IndexOf("Hint") + 6);
                    var err = line.Split('>');

                    foreach (var e in err)
                    {
                        // Skips pieces that are empty, exactly three spaces followed by CRLF, or
                        // dashed separator lines.
                        if (!e.Contains("> ") && !string.IsNullOrEmpty(e) && e != "   \r\n" && !e.Contains("---------")) //leere Abteilungen rausfilter
                        {
                            // The code is the text before the first space in a piece. For example,
                            // "E12 heater" gives "E12", and codes are joined with "; ". A kept
                            // piece without a space makes Substring throw.
                            if (string.IsNullOrEmpty(log.ErrorCode)) { log.ErrorCode = e.Substring(0, e.IndexOf(" ")).Replace(">", string.Empty); } else { log.ErrorCode = log.ErrorCode + "; " + e.Substring(0, e.IndexOf(" ")).Replace(">", string.Empty); }
                        }
                    }
                }

                // Works like the MALFUNCTION block, but skips the 7-character word WARNING and
                // stops at the first "----". Its codes are added after any codes from the
                // malfunction section.
                if (log.Content.Contains("WARNING"))
                {
                    errorInfo = log.Content.Substring(log.Content.IndexOf("WARNING") + 7);
                    errorInfo = errorInfo.Remove(errorInfo.IndexOf("----"));
                    var line = errorInfo.Substring(errorInfo.IndexOf("Hint") + 6);
                    var err = line.Split('>');

                    foreach (var e in err)
                    {
                        if (!e.Contains("> ") && !string.IsNullOrEmpty(e) && e != "   \r\n" && !e.Contains("---------")) //leere Abteilungen rausfilter
                        {
                            if (string.IsNullOrEmpty(log.ErrorCode)) { log.ErrorCode = e.Substring(0, e.IndexOf(" ")).Replace(">", string.Empty); } else { log.ErrorCode = log.ErrorCode + "; " + e.Substring(0, e.IndexOf(" ")).Replace(">", string.Empty); }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogWriter.LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelError);
                throw;
            }
            return log;
        }
        
        /// <summary>
        /// Returns the file text, an empty string for a zero-length file, or the marker
        /// "EINLESEFEHLER" on any read error. That marker is not empty, so GetMelaThermLogInfo goes
        /// on to transform and parse it.
        /// </summary>
        private string ReadLogContentFromFile(FileInfo file)
        {
            LogWriter.LogWriter.LogTracer.WriteMessage("Protokollinhalt wird eingelesen " + file.ToString(), MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelInfo);

            try
            {
                // The length is taken before opening the file, so a file that grows during the
                // read still counts as empty if it was zero bytes at this point.
                int fileLength = (int)file.Length;
                string content = string.Empty;

                // Codepage 1252
                using (FileStream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // FileShare.ReadWrite lets the file be read while another process still has it
                    // open for writing.
                    using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(1252)))
                    {
                        // NUL characters are removed so they do not remain in the text that the
                        // transform and parsers work on.
                        content = reader.ReadToEnd().Replace('\0'.ToString(), string.Empty);
                        reader.Close();
                        stream.Close();
                    }
                }

                return fileLength > 0 ? content : string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogLevel.LogLevelError);
                return "EINLESEFEHLER";
            }
        }
    }
}
