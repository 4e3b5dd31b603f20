/*
 * Static helpers for file and configuration work. They read the tail of a text file as lines, list
 * local and network drives through WMI, write and read whole files as byte arrays, pick the next
 * numbered file name, and change values in config or XML files. Failures are caught inside the
 * methods and reported by return value (0 or -1, or null). Some methods also pass the exception
 * message back through a ref string. The methods share no state and need no call order.
 */
namespace Dorrivan.Tools.Files
{
  using System;
  using System.Configuration;
  using System.IO;
  using System.Linq;
  using System.Management;
  using System.Text;
  using System.Xml;

  public class Files
  {
    public static string[] GetCurrentTextfileLines(string path, long? maxSize, ref string result)
    {
      // Decodes with ASCII, so bytes above 0x7F come out as '?'.
      return GetCurrentTextfileLines(path, maxSize, new ASCIIEncoding(), ref result);
    }

    public static string[] GetCurrentTextfileLines(string path, long? maxSize, Encoding encoding, ref string result)
    {
      try
      {
        if (!File.Exists(path))
        {
          throw new Exception(@"file (" + path + ") existriert nicht");
        }

        var fi = new FileInfo(path);
        fi.Refresh();
        var length = fi.Length;

        // Number of leading bytes to skip so that at most maxSize bytes are decoded, or null when
        // there is no limit. Example: length 1000 with maxSize 300 gives 700, while maxSize 2000
        // gives -300 and the whole file is read.
        var offset = maxSize == null ? null : length - maxSize;

        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          string text;

          if (offset != null && offset > 0)
          {
            // ignore first part of the file
            var offsetBuffer = new byte[offset.Value];
            // This read only moves the stream past the skipped bytes, and its buffer is not used
            // afterwards.
            fs.Read(offsetBuffer, 0, (int)offset.Value);

            var remainingBufferSize = (int)(fi.Length - offset.Value);
            var remainingBuffer = new byte[remainingBufferSize];
            fs.Read(remainingBuffer, 0, remainingBufferSize);

            text = new string(encoding.GetChars(remainingBuffer));
            // The cut at the offset can land mid-line, so the partial text up to the first CRLF is
            // dropped.
            var indexOfFirstNewLine = text.IndexOf("\r\n", StringComparison.CurrentCulture);

            // ignore first line
            if (indexOfFirstNewLine >= 0)
            {
              text = text.Substring(indexOfFirstNewLine + 2);
            }
          }
          else
          {
            var buffer = new byte[fi.Length];
            fs.Read(buffer, 0, (int)fi.Length);
            text = new string(encoding.GetChars(buffer));
          }

          // Splits on CRLF only and removes empty entries, so blank lines disappear and a lone LF
          // stays inside a line.
          return text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
      }
      catch (Exception ex)
      {
        // Any failure, including a missing file, returns null with the message in result.
        result = ex.Message;
        return null;
      }
    }

    public static string[] GetLogicalWriteableDrives()
    {
      try
      {
        var allDrives = new System.Collections.Generic.List<string>();

        // WMI DriveType 3 is a local disk and 4 is a network drive.
        using (var searcher = new ManagementObjectSearcher(new SelectQuery("Select * from Win32_LogicalDisk WHERE DriveType='3' or DriveType='4'")))
        {
          using (var logicalDisks = searcher.Get())
          {
            foreach (var o in logicalDisks)
            {
              var logicalDisk = (ManagementObject)o;
              var name = logicalDisk["Name"] as string;
              // The appended backslash turns a name like "C:" into the root path "C:\".
              allDrives.Add(name + @"\");
              logicalDisk.Dispose();
            }
          }
        }

        // An empty list and any failure both give null, never an empty array.
        return !allDrives.Any() ? null : allDrives.ToArray();
      }
      catch (Exception)
      {
        return null;
      }
    }

    public static int SaveByteArrayToFile(byte[] buffer, string path)
    {
      // The default opens the file exclusively, and FileMode.Create replaces any existing file.
      return SaveByteArrayToFile(buffer, path, FileAccess.ReadWrite, FileShare.None);
    }

    public static int SaveByteArrayToFile(byte[] buffer, string path, FileAccess fileAccess, FileShare fileShare)
    {
      try
      {
        using (var fs = new FileStream(path, FileMode.Create, fileAccess, fileShare))
        {
          using (var bw = new BinaryWriter(fs))
          {
            bw.Write(buffer);
            bw.Flush();
          }
        }

        return 0;
      }
      catch (Exception)
      {
        return -1;
      }
    }

    public static int CreateByteArrayFromFileContent(ref byte[] b, string path)
    {
      try
      {
        using (var fs
          = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          // b is replaced only after the open succeeds, so a failed open returns -1 and leaves b
          // untouched.
          b = new byte[fs.Length];
          fs.Read(b, 0, (int)fs.Length);
        }

        return 0;
      }
      catch
      {
        return -1;
      }
    }

    public static string CreateUniqueFileName(string dir, string fileName, string ext, string add)
    {
      try
      {
        // Example: fileName "log", add "_" and ext ".txt" match files named log_*.txt in dir.
        var files = Directory.GetFiles(dir, fileName + add + "*" + ext);

        if (files.GetLength(0) == 0)
        {
          // Returned names carry neither directory nor extension.
          return fileName + add + "0";
        }

        // Longest name first, then descending text, so log_10 ranks above log_9, which plain text
        // order would put first.
        var orderedList = files.OrderByDescending(o => o.Length).ThenByDescending(o => o);
        var lastFileName = orderedList.First();

        var lastFileNameWithoutExt = Path.GetFileNameWithoutExtension(lastFileName);
        if (lastFileNameWithoutExt == null)
        {
          return null;
        }

        var indexOfAdd = lastFileNameWithoutExt.LastIndexOf(add, StringComparison.CurrentCulture);

        if (indexOfAdd < 0)
        {
          return fileName + add + "1";
        }

        // Example: log_10.txt gives "log_10", whose text after the last "_" is "10", so "log_11"
        // is returned. A non-numeric suffix makes Convert throw, and null is returned.
        var zahl = lastFileNameWithoutExt.Substring(indexOfAdd + add.Length);

        var result = Convert.ToInt32(zahl);
        result++;

        return fileName + add + result;
      }
      catch (Exception)
      {
        return null;
      }
    }

    public static int SaveAppConfig(string exeConfigPath, string appSettingsKey, object value, ref string result)
    {
      try
      {
        var cfg = ConfigurationManager.OpenExeConfiguration(exeConfigPath);
        // The key must already exist: for a missing key the indexer yields null, the assignment
        // throws and -1 is returned.
        cfg.AppSettings.Settings[appSettingsKey].Value = value.ToString();
        cfg.Save(ConfigurationSaveMode.Modified);
        // Reloading the section lets later reads in this process see the saved value instead of
        // the cached one.
        ConfigurationManager.RefreshSection("appSettings");
        return 0;
      }
      catch (Exception ex)
      {
        result = ex.Message;
        return -1;
      }
    }

    public static int UpdateValue(string pathCfgFile, string nodePath, string newValue, ref string result)
    {
      try
      {
        var cfgDoc = new XmlDocument();
        // With no resolver, Load does not fetch external resources such as DTDs.
        cfgDoc.XmlResolver = null;
        cfgDoc.Load(pathCfgFile);

        var node = cfgDoc.SelectSingleNode(nodePath);
        if (node == null)
        {
          throw new Exception(@"SelectSingleNode(" + nodePath + ") failed");
        }

        if (node.Attributes == null)
        {
          throw new Exception(@"node.Attributes is NULL");
        }

        // The selected node needs a "value" attribute; if it is absent the indexer yields null and
        // the failure comes back as -1.
        node.Attributes["value"].Value = newValue;
        cfgDoc.Save(pathCfgFile);

        return 0;
      }
      catch (Exception ex)
      {
        result = ex.Message;
        return -1;
      }
    }
  }
}
