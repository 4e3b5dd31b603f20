using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Dorrivan.Conversion
{
    public class Translator
    {
        /// <summary>
        /// Aufbau des Dateinamens eines Protokolls (vor der Endung PRO, STR, GPD, DEG, ...):
        /// Gerätefamilie (1 Buchstabe), Seriennummer (2 Ziffern Baujahr, 2 Zeichen Gerätetyp, ab 4 Ziffern laufende Nummer),
        /// '_', Chargenzähler, z.B. P14230045_00123.PRO
        /// </summary>
        private static readonly Regex FileNamePattern = new Regex(@"^([A-Za-z])(\d{2})([0-9A-Za-z]{2})(\d{4,})_(\d+)$");

        /// <summary>
        /// Buchstabe der Gerätefamilie im Dateinamen
        /// </summary>
        private static string DecodeFamily(char code)
        {
            switch (char.ToUpperInvariant(code))
            {
                case 'C': return "C45";
                case 'M': return "MELAtherm";
                case 'P': return "Premium";
                case 'F': return "PremiumFarbe";
                case 'K': return "Profi";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Zerlegt den Dateinamen eines Protokolls
        /// </summary>
        /// <param name="fileName">Dateiname mit oder ohne Endung</param>
        /// <returns>[0] Baujahr, [1] Gerätetyp, [2] laufende Nummer ([0]+[1]+[2] = Seriennummer), [3] Chargenzähler,
        /// [4] Gerätefamilie ("Premium", "PremiumFarbe", "Profi", "C45", "MELAtherm"); nicht lesbar: 5 leere Teile</returns>
        public static string[] DecodeFileName(string fileName)
        {
            string[] parts = { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
            if (string.IsNullOrEmpty(fileName))
            {
                return parts;
            }

            Match match = FileNamePattern.Match(Path.GetFileNameWithoutExtension(fileName.Trim()));
            if (!match.Success || DecodeFamily(match.Groups[1].Value[0]) == string.Empty)
            {
                return parts;
            }

            parts[0] = match.Groups[2].Value;
            parts[1] = match.Groups[3].Value.ToUpperInvariant();
            parts[2] = match.Groups[4].Value;
            parts[3] = match.Groups[5].Value.TrimStart('0');
            if (parts[3] == string.Empty)
            {
                parts[3] = "0";
            }
            parts[4] = DecodeFamily(match.Groups[1].Value[0]);
            return parts;
        }
    }
}
