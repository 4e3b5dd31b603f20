/*
 * Checks a protocol text file whose numbered lines start with '>' followed by a number and ';',
 * requiring the numbers to run 1, 2, 3 and so on without gaps or repeats. The file is opened with
 * shared read/write access, so it can be read while another process still writes to it. The method
 * returns 0 when the numbering is valid. It returns -2 with the message in result for a numbering
 * or format problem, and -1 for any other failure.
 */
namespace Dorrivan.Tools.Files
{
  using System;
  using System.IO;

  public class DorrivanFiles
  {
    public static int CheckGrpProtokollFile(string filePath, ref string result)
    {
      try
      {
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
          using (var sr = new StreamReader(fs))
          {
            // Stays null until the first numbered line is seen, then holds the last accepted
            // number.
            int? lineNumber = null;
            while (!sr.EndOfStream)
            {
              var line = sr.ReadLine();
              // Only lines beginning with '>' are checked, and all other lines are skipped.
              if (line.IndexOf('>') == 0)
              {
                var index = line.IndexOf(';');
                if (index < 0)
                {
                  throw new FormatException(@"';' not found");
                }

                // The number is the text between '>' and ';': for ">12;abc" index is 3, so
                // Substring(1, 2) yields "12". Non-numeric text makes Convert throw a
                // FormatException, which is reported as -2.
                var val = Convert.ToInt32(line.Substring(1, index - 1));

                if (lineNumber == null)
                {
                  if (val != 1)
                  {
                    throw new FormatException(@"erste Zeile nicht gefunden!");
                  }

                  lineNumber = val;
                }
                else
                {
                  // Example: after 4, another 4 gives steps 0 (duplicate), 7 gives steps 3 (gap)
                  // and 5 is accepted. A lower number gives a negative step and gets the gap
                  // message.
                  var steps = val - lineNumber.Value;
                  if (steps == 0)
                  {
                    throw new FormatException(@"doppelte Zeile(n) - (siehe ab Zeile '" + val + @"')");
                  }
                  else if (steps != 1)
                  {
                    throw new FormatException("fehlende Zeile(n): " + steps + " (siehe Zeile '" + val + "')");
                  }
                  else
                  {
                    lineNumber = val;
                  }
                }
              }
            }
          }
        }

        return 0;
      }
      catch (FormatException ex)
      {
        result = ex.Message;
        return -2;
      }
      catch (Exception ex)
      {
        result = ex.Message;
        return -1;
      }
    }
  }
}
