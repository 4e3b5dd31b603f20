/*
 * Decides whether a program is of the real program type from one of three inputs: a checksum
 * string, the lines of a log result, or a program name with its packed/unpacked row. A checksum is
 * split into non-empty lines. One line yields a program id read straight from two hex characters.
 * Seven lines are joined and decoded through two fixed 137-entry tables, and the id comes from two
 * decoded bytes. Both checksum cases then map the id to a verdict and a B-program flag. Only the
 * two read-only tables are shared, and no call order is required.
 */
using System;
using System.Linq;

namespace Dorrivan.Tools.ProgramTypeChecker
{
    public class ProgramTypeChecker
    {
        /// <summary>
        /// Index table for DecodeCheckSumData: entry i names which of the 137 hex pairs of the
        /// joined checksum feeds decoded byte i. It must stay the same length as OffsetArray and as
        /// the decode loop.
        /// </summary>
        private static readonly int[] SwapArray = new int[]
        {
            101, 27, 32, 8, 40, 89, 80, 126, 47, 123, 20, 53, 29, 58, 94, 28, 83, 59,
            16, 133, 84, 90, 81, 56, 77, 48, 74, 36, 67, 7, 35, 31, 107, 87, 19, 115,
            14, 64, 97, 88, 118, 124, 61, 44, 102, 37, 135, 112, 130, 45, 43, 2, 69,
            134, 71, 95, 6, 96, 116, 55, 30, 34, 122, 68, 125, 129, 105, 66, 52, 100,
            119, 136, 111, 22, 85, 23, 54, 18, 24, 41, 128, 109, 103, 78, 63, 108, 4,
            9, 104, 10, 15, 79, 60, 0, 93, 12, 98, 42, 117, 131, 121, 39, 5, 46, 114,
            92, 51, 38, 110, 26, 91, 127, 17, 11, 70, 49, 75, 73, 76, 132, 21, 72, 62,
            1, 33, 99, 86, 113, 50, 120, 65, 57, 106, 82, 13, 3, 25
        };

        /// <summary>
        /// Per-position value that DecodeCheckSumData subtracts from the byte chosen through
        /// SwapArray at the same index, wrapping below zero by adding 256.
        /// </summary>
        private static readonly int[] OffsetArray=new int[]
        {
            129, 13, 18, 42, 94, 5, 25, 24, 1, 97, 45, 49, 14, 39, 124, 63, 19, 102,
            36, 31, 2, 71, 82, 67, 58, 134, 66, 68, 120, 119, 113, 50, 99, 86, 114,
            111, 126, 47, 22, 84, 90, 96, 80, 98, 30, 28, 131, 95, 12, 118, 121, 20,
            65, 92, 44, 110, 85, 70, 55, 7, 26, 29, 136, 38, 23, 9, 116, 41, 69, 91,
            128, 60, 79, 132, 0, 34, 73, 61, 122, 77, 87, 54, 109, 64, 107, 3, 135,
            62, 100, 27, 51, 4, 15, 40, 59, 101, 32, 103, 6, 81, 93, 127, 89, 133,
            83, 57, 17, 16, 112, 48, 56, 72, 46, 125, 35, 33, 108, 8, 115, 43, 76, 21,
            130, 78, 105, 52, 117, 106, 11, 37, 88, 123, 104, 75, 10, 74, 53
        };

        /// <summary>
        /// A checksum of an unmanaged program looks other than that of a managed program.
        /// Managed programs have a longer checksum spread over several lines.
        /// </summary>
        /// <param name="checkSum">Assert a (usual)checksum which results from the center area of the display window of the MPR5</param>
        /// <param name="isRdg">false if unpacked</param>
        /// <param name="isBprogram">Out! Is it a reversible program?</param>
        /// <returns>Bool isManaged result</returns>
        public static bool IsRealProgramTypeFromCheckSum(string checkSum, bool isRdg, out bool isBprogram)
        {
            // The out value is set first so that every early return leaves it false.
            isBprogram = false;
            // Null or empty input returns false here, before Split is reached.
            if (string.IsNullOrEmpty(checkSum))
            {
                return false;
            }

            // Is the Checksum an unmanaged program?
            string[] csLines = checkSum.Split(new string[] { Environment.NewLine },
                StringSplitOptions.RemoveEmptyEntries);

            // A single line: characters 28 and 29 are read as hex and reduced by 3, e.g. "0A"
            // gives 10 - 3 = 7, a non-reversible id. Text shorter than 30 characters or with
            // non-hex digits there makes Substring or Convert.ToInt32 throw instead of returning
            // false.
            if (csLines.Length == 1) //Unmanaged program
            {
                int programNameId = Convert.ToInt32(checkSum.Substring(28, 2), 16) - 3;
                return IsRealProgramTypeFromCsLine(checkSum, programNameId, isRdg, out isBprogram);
            }
            if (csLines.Length == 7) // Is the Checksum from a managed program?
            {
                // Newlines are removed so the hex pairs sit back to back for DecodeCheckSumData,
                // which needs at least 6 + 137 * 2 = 280 characters.
                checkSum = checkSum.Replace(Environment.NewLine, string.Empty);
                int[] decodedData = DecodeCheckSumData(checkSum);
                // Decoded bytes 6 and 7 form a big-endian 16-bit id, e.g. 0 and 3 give 0 * 256 + 3
                // = 3.
                int programNameId = decodedData[6] * 16 * 16 + decodedData[7];
                return IsRealProgramTypeFromCsLine(checkSum, programNameId, isRdg, out isBprogram);
            }

            // Any line count other than 1 or 7 is not recognised and yields false.
            return false;
        }

        /// <summary>
        /// Check the result of a devloper-log and find out if it belongs to a reversible program or not.
        /// </summary>
        /// <param name="logResultContent"></param>
        /// <returns></returns>
        public static bool IsRealProgramTypeFromLogContent(string[] logResultContent)
        {
            // At least four entries are required because indexes 2 and 3 are read below.
            if (logResultContent == null  || logResultContent.Length <= 3)
            {
                return false;
            }
            return IsRealProgramTypeFromContent(logResultContent[2], logResultContent[3]);
        }

        /// <summary>
        ///     As long as we only have rdg and non-rdg programms
        ///     this is working. But if there would be other values,
        ///     this must be updated.
        /// </summary>
        /// <param name="programName"></param>
        /// <param name="packedUnpackedRow"></param>
        /// <param name="isPreClassics"></param>
        /// <returns></returns>
        public static bool IsBprogramFromProgramName(string programName, string packedUnpackedRow, bool isPreClassics = false)
        {
            // Outside pre-classics, a name containing any listed resource text, or a
            // packed/unpacked row containing the UNVERP_RU_PLUS text, means false; every other
            // name means true. In pre-classics only the PRECLASSICS_UNPACKED_D text gives false.
            if (!isPreClassics)
            {
                if (programName.Contains(Properties.Resources.INSTRUVP_BG_PLUS) ||
                    programName.Contains(Properties.Resources.INSTRUVP_CZ) ||
                    programName.Contains(Properties.Resources.INSTRUVP_CZ_PLUS) ||
                    programName.Contains(Properties.Resources.INSTRUVP_CZ_2) ||
                    programName.Contains(Properties.Resources.INSTRUVP_CZ_PLUS_2) ||
                    programName.Contains(Properties.Resources.INSTRUVP_D) ||
                    programName.Contains(Properties.Resources.INSTRUVP_DK) ||
                    programName.Contains(Properties.Resources.INSTRUVP_E) ||
                    programName.Contains(Properties.Resources.INSTRUVP_F) ||
                    programName.Contains(Properties.Resources.INSTRUVP_FIN) ||
                    programName.Contains(Properties.Resources.INSTRUVP_GB) ||
                    programName.Contains(Properties.Resources.INSTRUVP_H) ||
                    programName.Contains(Properties.Resources.INSTRUVP_H_2) ||
                    programName.Contains(Properties.Resources.INSTRUVP_I) ||
                    programName.Contains(Properties.Resources.INSTRUVP_I_2) ||
                    programName.Contains(Properties.Resources.INSTRUVP_LT) ||
                    programName.Contains(Properties.Resources.INSTRUVP_N) ||
                    programName.Contains(Properties.Resources.INSTRUVP_N_2) || 
                    programName.Contains(Properties.Resources.INSTRUVP_N_3) ||
                    programName.Contains(Properties.Resources.INSTRUVP_NL) ||
                    programName.Contains(Properties.Resources.INSTRUVP_PL) ||
                    programName.Contains(Properties.Resources.INSTRUVP_RO) ||
                    programName.Contains(Properties.Resources.INSTRUVP_RU) ||
                    programName.Contains(Properties.Resources.INSTRUVP_RU_PLUS) ||
                    programName.Contains(Properties.Resources.INSTRUVP_S) ||
                    programName.Contains(Properties.Resources.INSTRUVP_S) || 
                    programName.Contains(Properties.Resources.INSTRUVP_TR) ||
                    programName.Contains(Properties.Resources.INSTRUVP_TR_PLUS) ||
                    packedUnpackedRow.Contains(Properties.Resources.UNVERP_RU_PLUS))
                {
                    return false;
                }
                return true;
            }
            else
            {
                if (programName.Contains(Properties.Resources.PRECLASSICS_UNPACKED_D))
                {
                    return false;
                }
            }
            return true;
        }



        #region private methods

        /// <summary>
        /// Magic statement(s)
        /// </summary>
        /// <param name="checkSum"></param>
        /// <returns></returns>
        private static int[] DecodeCheckSumData(string checkSum)
        {
            // One slot per two-character hex pair; 137 matches the length of both tables.
            string[] strData = new string[137];
            int[] intData = new int[137];

            // Decoding starts at character 6, so the first three hex pairs are skipped.
            int index = 3 * 2;
            for (int i = 0; i < strData.Length; i++)
            {
                // Pair k is taken from characters 6 + 2k and 7 + 2k, e.g. k = 0 reads characters 6
                // and 7.
                strData[i] = checkSum.Substring(index, 2);
                index += 2;
            }

            for (int i = 0; i < strData.Length; i++)
            {
                // Each byte is the hex value of the pair chosen by SwapArray minus the offset.
                // Because offsets are at most 136, adding 256 once brings any negative result into
                // 0..255. For example, a pair "10" at i = 0 gives 16 - 129 = -113, then 143.
                intData[i] = (Convert.ToInt32(strData[SwapArray[i]], 16) - OffsetArray[i]);
                if (intData[i] < 0)
                {
                    intData[i] += 256;
                }
            }
            return intData;
        }


        /// <summary>
        /// Which program relates to it?
        /// </summary>
        /// <param name="checkSum"></param>
        /// <param name="programNameId"></param>
        /// <param name="isRdg"></param>
        /// <param name="isBprogram"></param>
        /// <returns></returns>
        private static bool IsRealProgramTypeFromCsLine(string checkSum, int programNameId, bool isRdg, out bool isBprogram)
        {
            isBprogram = false;
            // With isRdg true, only ids 1 to 4 give true. isBprogram stays false on every path in
            // this branch.
            if (isRdg)
            {
                switch (programNameId)
                {
                    // these are reversible programs
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                        return true;
                    // these are non reversible programs
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                        return false;
                    // this is the default case
                    default:
                        return false;
                }
            }

            // Without isRdg, ids 0 to 4 give true, and ids 5 and above, as well as negative ids,
            // give false.
            switch (programNameId)
            {
                // these are reversible programs
                case 0:
                    isBprogram = true;
                    return true;
                case 1:
                    isBprogram = true;
                    return true;
                case 2:
                    // Id 2 counts as the real type but, unlike ids 0, 1, 3 and 4, is not flagged
                    // as a B-program.
                    isBprogram = false;
                    return true;
                case 3:
                    isBprogram = true;
                    return true;
                case 4:
                    isBprogram = true;
                    return true;

                // these are non reversible programs
                case 5:
                    return false;
                case 6:
                    return false;
                case 7:
                    return false; 
                case 8:
                    return false;
                case 9:
                    return false;
                case 10:
                    return false; 
                case 11:
                    return false;
                // this is the default case
                default:
                    return false;
            }
        }


        /// <summary>
        /// Both lines must be non-empty and contain "/". The first must also contain "°C" and the
        /// second "bar", e.g. "20/25 °C" and "1/2 bar" give true.
        /// </summary>
        private static bool IsRealProgramTypeFromContent(string logResultContent1, string logResultContent2)
        {
            if (string.IsNullOrEmpty(logResultContent1) ||
                string.IsNullOrEmpty(logResultContent2))
            {
                return false;
            }
            if (logResultContent1.Contains("/") && logResultContent1.Contains("°C") &&
                logResultContent2.Contains("/") && logResultContent2.Contains("bar"))
            {
                return true;
            }
            return false;
        }

        #endregion
    }
    
}
