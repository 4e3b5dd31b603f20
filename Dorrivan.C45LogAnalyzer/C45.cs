/*
 * Reads a C45 device log file from disk and turns it into a C45Log object. GetC45LogInfo fills
 * file metadata and the name-derived fields, reads the text as Windows-1252 and re-decodes it as
 * UTF-8, then picks a parser by file extension. GetLogData scans plain protocol lines keyed by a
 * numeric prefix such as "10 " or "15 ". GetLogGraphicData scans graphic protocols whose lines
 * carry tags such as "<010" with '|'-separated values, then validates the date. Both parsers fill
 * the same C45Log instance and return it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Dorrivan.LogAnalyzer.Contracts;
using Dorrivan.LogWriter;
using Dorrivan.Tools.MaintenanceModeChecker;
using Dorrivan.Tools.ProgramTypeChecker;

namespace Dorrivan.C45LogAnalyzer
{
    using LogWriter = global::Dorrivan.LogWriter.LogWriter;

    /// <summary>
    /// Holds no state, so one instance can parse any number of files one after another.
    /// </summary>
    public class C45
    {
        /// <summary>
        /// Extensions other than the eight listed in the switch get only the file and name fields
        /// plus Content. The caller gets back whichever object the chosen parser returned.
        /// </summary>
        public C45Log GetC45LogInfo(string path, bool loadAllData)
        {
            LogWriter.LogTracer.WriteMessage(string.Format("Protokollinformationen für {0} werden eingelesen. {1}", "C45", path), MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);

            C45Log log = new C45Log();

            FileInfo fi = new FileInfo(path);

            log.MelawinGrafik = false;
            log.DeviceType = "C45";

            log.FilePath = fi.FullName;
            log.FileName = fi.Name;
            // The extension is upper-cased with its dot removed, so ".deb" becomes "DEB" and
            // matches the switch below.
            log.FileExtension = fi.Extension.ToUpper().Replace(".", string.Empty);
            log.LogType = "unknown";

            log.ErrorCode = string.Empty;

            // DeviceType and TotalBatches come from parts 1 and 3 of the decoded file name, so the
            // decoder must return at least four parts or indexing throws. DeviceType set earlier
            // is overwritten here.
            string[] tempLogName = Dorrivan.Conversion.Translator.DecodeFileName(log.FileName);
            log.DeviceType = tempLogName[1];
            log.TotalBatches = tempLogName[3];
            
            log.LastAccess = fi.LastWriteTime.ToString();
            // Counts as new when written within the last hour, for example 40 minutes ago gives
            // 0.67 hours. A timestamp in the future gives a negative span and also counts as new.
            if (DateTime.Now.Subtract(fi.LastWriteTime).TotalHours <= 1)
                log.NewLog = true;
            else
                log.NewLog = false;


            log.License = false;
            log.GraphicData = string.Empty;

            // A read failure does not throw here. Content then holds the marker text from
            // ReadLogContentFromFile and goes through parsing like any log.
            log.Content = ReadLogContentFromFile(fi);

            // encoding umgehen: 
            log.Content = ConvertUtf8String(log.Content);

            log.ConvertedContent = string.Empty;
            log.IsTextConverted = false;
            log.Checksum = string.Empty;

            switch (log.FileExtension)
            {
                case @"DEB" :
                case @"STB" :
                case @"DES" :
                case @"DEM" :
                case @"STR" :
                case @"PRO" :
                    log = GetLogData(log, loadAllData);
                    break;
                case @"DEG" :
                case @"GPD" :
                    log = GetLogGraphicData(log, loadAllData);
                    break;
            }

            return log;
        }

        /// <summary>
        /// Turns the text back into its Windows-1252 bytes and decodes those bytes as UTF-8. A file
        /// that really holds UTF-8 but was read as 1252 gets its multi-byte characters back. Byte
        /// sequences that are not valid UTF-8 become replacement characters.
        /// </summary>
        private string ConvertUtf8String(string utf8String)
        {
            byte[] win1252Bytes = Encoding.GetEncoding(1252).GetBytes(utf8String);
            return Encoding.UTF8.GetString(win1252Bytes);
        }

        /// <summary>
        ///     Umwandeln von Textdateien vom Typen DEB, STB, DES, DEM, STR in C45Log-Objekt
        /// </summary>
        /// <param name="log">C45Log-Objekt als Referenz übergeben</param>
        /// <param name="loadAllData"></param>
        private C45Log GetLogData(C45Log log, bool loadAllData)
        {
            LogWriter.LogTracer.WriteMessage(string.Format("{0}-Protokolldaten werden erfasst.", "C45"), MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
            bool isFromMaintenanceMode = MaintenanceModeChecker.IsProtocolFromMaintenanceMode(log.Content);

            string line;
            // Splitting on both '\r' and '\n' leaves empty entries between CRLF pairs. They match
            // no prefix and are skipped.
            string[] lines = log.Content.Split(Environment.NewLine.ToCharArray());

            // The checksum must be set before the loop, because the "15 " branch passes it to the
            // program type check. Example: "x << AB12 >> y" yields "AB12". Only the first "<<" and
            // the first ">>" after it are used, and nothing is set if ">>" is missing.
            if (log.Content.Contains("<<"))
            {
                string checksum = log.Content.Substring(log.Content.IndexOf("<<"));
                if (!(checksum.IndexOf(">>") < 1))
                {
                    checksum = checksum.Remove(checksum.IndexOf(">>"));
                    log.Checksum = checksum.Replace("<<", string.Empty).Trim();
                }
            }

            // Each branch matches a prefix only at the start of a line. If a prefix occurs on
            // several lines, the last one wins.
            for (int i = 0; i <= lines.Length - 1; i++)
                // suche in diesem Array nach der Infozeile
            {
                line = lines[i];
                if (line.IndexOf("10 ") == 0) // Device
                {
                    // Removes the "10 DORRIVAN" text wherever it occurs and keeps the rest
                    // trimmed.
                    log.DeviceName = line.Replace("10 DORRIVAN", string.Empty).Trim();
                    LogWriter.LogTracer.WriteMessage(string.Format("Gerät:{0}", log.DeviceName), MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                }

                if (line.IndexOf("15 ") == 0)
                {
                    if (line.Contains(@":"))
                    {
                        // Only the text between the first and second colon is kept, so "15 X: ABC"
                        // gives "ABC".
                        string[] pair = line.Split(':');
                        if (pair.Length > 1)
                        {
                            log.Program = pair[1].Trim();
                            LogWriter.LogTracer.WriteMessage("Programm: " + log.Program, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                            var bprogramm = false;
                            // A program counts as real only if the checksum check says so and the
                            // protocol is not from maintenance mode. The B-program flag comes from
                            // the out parameter whatever the result.
                            log.IsRealProgram = ProgramTypeChecker.IsRealProgramTypeFromCheckSum(log.Checksum, false, out bprogramm) && !isFromMaintenanceMode;
                            log.IsBprogram = bprogramm;
                            
                        }
                        else
                        {
                            log.Program = "unbestimmt";
                            log.IsRealProgram = false;
                        }
                    }
                }

                if (line.IndexOf("25 ") == 0)
                {
                    if (line.Contains(@":"))
                    {
                        string[] pair = line.Split(':');
                        if (pair.Length > 1)
                        {
                            log.Date = pair[1].Trim();
                            LogWriter.LogTracer.WriteMessage("Datum: " + log.Date, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                        }
                        else
                        {
                            log.Date = "01.01.1000";
                        }
                    }
                }

                if (line.IndexOf("30 ") == 0)
                {
                    if (line.Contains(@":"))
                    {
                        string[] pair = line.Split(':');
                        // Needs at least two colons in the line. Example: "30 A: 007 B: x" gives "
                        // 007 B", then the first space-separated token "007", then "7" after
                        // stripping zeros. An all-zero token like "000" ends up empty.
                        if (pair.Length > 2)
                        {
                            log.Batch = pair[1].TrimStart();
                            string res = log.Batch.Split(' ')[0];
                            log.Batch = res.TrimStart('0');
                            LogWriter.LogTracer.WriteMessage("Tagescharge: " + log.Batch, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                        }
                    }

                }

                if (line.IndexOf("42 ") == 0)
                {
                    // The error code is the part before the first colon, and only if it also
                    // contains '='. Example: "42 E12=text: more" gives "42 E12=text", then "42
                    // E12", then "E12".
                    string[] pair = line.Split(':');
                    if (pair.Length > 1)
                    {
                        string[] pair1 = pair[0].Split('=');
                        if (pair1.Length > 1)
                        {
                            log.ErrorCode = pair1[0].Replace("42 ", string.Empty);
                        }
                    }
                }

                if (line.IndexOf("65 ") == 0)
                {
                    // Splits on colon plus space so that colons inside a time such as "08:15"
                    // survive. Only the segment after the first ": " is kept.
                    string[] startTime = line.Split(new string[] { @": " }, StringSplitOptions.None);
                    if (startTime.Length > 1)
                    {
                        log.StartTime = startTime[1].Trim();
                    }
                }

                if (line.IndexOf("70 ") == 0)
                {
                    string[] endTime = line.Split(new string[] { @": " }, StringSplitOptions.None);
                    if (endTime.Length > 1)
                    {
                        // Keeps just the first space-separated token after ": ", dropping anything
                        // that follows the end time.
                        string[] tmpArray = endTime[1].Trim().Split(' ');
                        if (tmpArray.Length > 0)
                        {
                            log.EndTime = tmpArray[0];
                        }
                    }
                }

                if (line.IndexOf("80 ") == 0)
                {
                    string[] pair = line.Split(':');
                    if (pair.Length > 1)
                    {
                        // Leading zeros are stripped, so "000123" becomes "123".
                        log.SerialNumber = pair[1].Trim().TrimStart('0').Replace(Environment.NewLine, string.Empty);
                        LogWriter.LogTracer.WriteMessage("Seriennummer: " + log.SerialNumber, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                    }
                }
            }

            return log;

        }

        /// <summary>
        ///     Umwandlung von Textdateien des Types DEG, GPD in ein C45 Logobjekt
        /// </summary>
        /// <param name="log"></param>
        /// <param name="loadAllData"></param>
        /// <returns></returns>
        private C45Log GetLogGraphicData(C45Log log, bool loadAllData)
        {
            try
            {
                LogWriter.LogTracer.WriteMessage("C45-Grafikprotokoll wird eingelesen.", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                string txtLog = log.Content;
                string line;
                // Lines are taken from the full text before Content is shortened below, so the tag
                // scan also sees text inside the removed section.
                string[] lines = txtLog.Split('\r');

                // With both markers after position 0, the block from "<120" up to "<135" is cut
                // out, along with the one character just before "<120". Example: "AB\n<120xy<135z"
                // becomes "AB<135z". With only "<120", everything from it on is dropped.
                if (log.Content.IndexOf("<120") > 0 && log.Content.IndexOf("<135") > 0)
                {
                    log.Content = log.Content.Substring(0, log.Content.IndexOf("<120") - 1)
                        + log.Content.Substring(log.Content.IndexOf("<135"),
                          log.Content.Length - log.Content.IndexOf("<135"));
                }
                else if (log.Content.IndexOf("<120") > 0)
                {
                    log.Content = log.Content.Substring(0, log.Content.IndexOf("<120"));
                }

                for (int i = 0; i <= lines.Length - 1; i++)
                {
                    // Lines were split on '\r' alone, so the '\n' of each CRLF is removed from the
                    // start here.
                    line = lines[i].TrimStart('\n');
                    // Tags are matched anywhere in the line, not only at its start. The value is
                    // the second '|'-separated field.
                    if (line.Contains("<010"))
                    {
                        string[] text = line.Split('|');
                        if (text.Length > 1)
                        {
                            log.DeviceName = text[1].Trim();
                            LogWriter.LogTracer.WriteMessage("Gerät: " + log.DeviceName, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                        }
                    }

                    if (line.Contains("<015"))
                    {
                        string[] text = line.Split('|');
                        if (text.Length > 1)
                        {
                            log.Program = text[1].Trim().Replace(Environment.NewLine, string.Empty);
                            LogWriter.LogTracer.WriteMessage("Programm: " + log.Program, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                        }
                    }

                    if (line.Contains("<025"))
                    {
                        string[] text = line.Split('|');
                        if (text.Length > 1)
                        {
                            log.Date = text[1].Trim().Replace(Environment.NewLine, string.Empty).Replace(" ", string.Empty);
                            // Pads day and month to two digits. Example: "5.3.2020" becomes
                            // "05.3.2020", then "05.03.2020" from the second check. That shape can
                            // match the de-DE short date pattern checked below.
                            if (log.Date.Length > 1 && log.Date.Substring(1, 1) == ".")
                            {
                                log.Date = "0" + log.Date;
                            }

                            if (log.Date.Length > 4 && log.Date.Substring(4, 1) == ".")
                            {
                                log.Date = log.Date.Substring(0, 3) + "0" + log.Date.Substring(3, log.Date.Length - 3);
                            }
                            LogWriter.LogTracer.WriteMessage("Datum: " + log.Date, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                        }
                    }

                    if (line.Contains("<030"))
                    {
                        string[] text = line.Split('|');
                        if (text.Length > 1)
                        {
                            string res = text[1].Trim();
                            log.Batch = res.TrimStart('0').Replace(Environment.NewLine, string.Empty);
                            LogWriter.LogTracer.WriteMessage("Tagescharge: " + log.Batch, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                        }
                    }

                    if (line.Contains("<080"))
                    {
                        string[] nr = line.Split('|');
                        if (nr.Length > 1)
                        {
                            string res = nr[1].Trim();
                            log.SerialNumber = res.TrimStart('0').Replace(Environment.NewLine, string.Empty);
                            LogWriter.LogTracer.WriteMessage("Seriennummer: " + log.SerialNumber, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                        }
                    }
                }

                // Searched in the shortened Content, so a "<290" that lay in the removed "<120"
                // block is not found. The checksum is the text between "<290" and the next "<291".
                if (log.Content.Contains("<290"))
                {
                    string checksum = log.Content.Substring(log.Content.IndexOf("<290"));
                    if (!(checksum.IndexOf("<291") < 1))
                    {
                        checksum = checksum.Remove(checksum.IndexOf("<291"));
                        log.Checksum = checksum.Replace("<290", string.Empty).Trim();
                    }
                }

                int totalBatches = 0;
                // A non-numeric total from the file name is replaced by an empty string.
                if (!(int.TryParse(log.TotalBatches, out totalBatches)))
                {
                    log.TotalBatches = string.Empty;
                    LogWriter.LogTracer.WriteMessage("Gesamtchargen: " + log.TotalBatches, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                }

                System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
                // All de-DE patterns are tried, including ones with time parts. A date only has to
                // fit one of them.
                string[] dateTimeFormat = provider.DateTimeFormat.GetAllDateTimePatterns();
                DateTime dateTime;

                if (!DateTime.TryParseExact(
                        log.Date,
                        dateTimeFormat,
                        provider,
                        System.Globalization.DateTimeStyles.None,
                        out dateTime))
                {
                    // On an unparsable date both fields get fixed markers that callers can check
                    // for, and the program name is lost.
                    log.Date = "01.01.1000";
                    log.Program = @"DATEERROR";
                }

                // Content is replaced only when all three fields equal the empty string, not when
                // any of them is null.
                if (log.DeviceName == string.Empty && log.DeviceType == string.Empty && log.DeviceTypeShort == string.Empty)
                {
                    log.Content = @"Unknown data!";
                    LogWriter.LogTracer.WriteMessage("unbekannte Datei", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Error);
                // Any failure inside is logged and rethrown as a plain Exception whose message
                // starts with "C45 GraphicError". GetLogData has no such handler, so its errors
                // propagate unchanged.
                throw new Exception(@"C45 GraphicError " + ex.Message);
            }

            return log;

        }

        private string ReadLogContentFromFile(FileInfo file)
        {
            try
            {
                LogWriter.LogTracer.WriteMessage("Inhalt der Datei wird ermittelt.", MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Info);
                // Length is read before opening, so a missing file throws here and is handled by
                // the catch below.
                var fileSize = (int)file.Length;
                var logContent = String.Empty;

                // Sharing ReadWrite lets the file be read while another process still has it open
                // for writing.
                using (FileStream fileS = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader readFile = new StreamReader(fileS, Encoding.GetEncoding(1252)))
                    {
                        // NUL characters are removed from the text after decoding it as
                        // Windows-1252.
                        logContent = readFile.ReadToEnd().Replace('\0'.ToString(), string.Empty);
                        readFile.Close();
                        fileS.Close();
                    }
                }
                return fileSize > 0 ? logContent : String.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.LogTracer.WriteMessage(ex.Message, MethodBase.GetCurrentMethod().Module.Name, MethodBase.GetCurrentMethod().Name, (int)LogType.Error);
                // Returns a marker string instead of throwing, so the caller always gets text.
                return "EINLESEFEHLER";
            }
        }

    }
}
