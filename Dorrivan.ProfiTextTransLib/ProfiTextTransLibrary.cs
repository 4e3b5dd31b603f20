/*
 * Converts a string for printing in a font that places other glyphs at the Windows-1252 byte
 * positions. Each UTF-16 unit is encoded to its one Windows-1252 byte, and TransformChar maps that
 * byte through a fixed switch table to a Unicode code point. TransformText collects these code
 * points into a new string of the same length. The mapping covers bytes 126, 127 and most of
 * 128–252, with each case returning one of the char constants declared at the top of the class.
 * Any other byte passes through as its own numeric value. The class is static and keeps no state,
 * so calls do not depend on one another or on their order.
 */
using System;
using System.Text;

namespace Dorrivan.ProfiTextTransLib
{
    /// <summary>
    /// Class for transforming a text that contains special profitext chars (that are not displayed correctly in o:ez) to a text that can be printed with the corresponding font
    /// </summary>
    public static class ProfiTextTransLibrary
    {
        #region UnicodeConst
        /// <summary>
        /// Each constant holds a Unicode code point that TransformChar can return, with the name
        /// giving the Unicode character at that value. They are private compile-time constants, so
        /// changing one only changes the table inside this class. Because char converts implicitly
        /// to int, the switch cases can return them directly.
        /// </summary>
        const char LatinSmallLetterARing = (char)0x00E5;
        const char LatinCapitalLetterARing = (char)0x00C5;
        const char LatinSmallLetterAAcute = (char)0x00E1;
        const char LatinSmallLetterAGrave = (char)0x00E0;
        const char LatinSmallLetterACircumflex = (char)0x00E2;
        const char LatinCapitalLetterAAcute = (char)0x00C1;
        const char LatinCapitalLetterAGrave = (char)0x00C0;
        const char LatinCapitalLetterACircumflex = (char)0x00C2;
        const char LatinSmallLetterAOgonek = (char)0x0105;
        const char LatinSmallLetterEAcute = (char)0x00E9;
        const char LatinSmallLetterEGrave = (char)0x00E8;
        const char LatinSmallLetterECircumflex = (char)0x00EA;
        const char LatinCapitalLetterEAcute = (char)0x00C9;
        const char LatinCapitalLetterEGrave = (char)0x00C8;
        const char LatinSmallLetterEUmlaut = (char)0x00EB;
        const char LatinCapitalLetterEUmlaut = (char)0x00CB;
        const char LatinSmallLetterEOgonek = (char)0x0119;
        const char LatinSmallLetterCAcute = (char)0x0107;
        const char LatinSmallLetterCCaron = (char)0x010D;
        const char LatinCapitalLetterCAcute = (char)0x0106;
        const char LatinCapitalLetterCCaron = (char)0x010C;
        const char LatinSmallLetterCCedilla = (char)0x00E7;
        const char LatinCapitalLetterCCedilla = (char)0x00C7;
        const char LatinSmallLetterIAcute = (char)0x00ED;
        const char LatinSmallLetterIGrave = (char)0x00EC;
        const char LatinSmallLetterICircumflex = (char)0x00EE;
        const char LatinSmallLetterIUmlaut = (char)0x00EF;
        const char LatinSmallLetterDotlessI = (char)0x0131;
        const char LatinCapitalLetterIAcute = (char)0x00CD;
        const char LatinCapitalLetterIGrave = (char)0x00CC;
        const char LatinCapitalLetterIDotAbove = (char)0x0130;
        const char LatinCapitalLetterIUmlaut = (char)0x00CF;
        const char LatinSmallLetterOAcute = (char)0x00F3;
        const char LatinSmallLetterOGrave = (char)0x00F2;
        const char LatinSmallLetterOCircumflex = (char)0x00F4;
        const char LatinCapitalLetterOAcute = (char)0x00D3;
        const char LatinCapitalLetterOGrave = (char)0x00D2;
        const char LatinSmallLetterUAcute = (char)0x00FA;
        const char LatinSmallLetterUGrave = (char)0x00F9;
        const char LatinSmallLetterUCircumflex = (char)0x00FB;
        const char LatinCapitalLetterUGrave = (char)0x00D9;
        const char LatinCapitalLetterUAcute = (char)0x00DA;
        const char LatinCapitalLetterUCircumflex = (char)0x00DB;
        const char LatinSmallLetterGBreve = (char)0x011F;
        const char LatinCapitalLetterGBreve = (char)0x011E;
        const char LatinSmallLetterRCaron = (char)0x0159;
        const char LatinCapitalLetterRCaron = (char)0x0158;
        const char LatinCapitalLetterEth = (char)0x00D0;
        const char LatinSmallLetterNAcute = (char)0x0144;
        const char LatinSmallLetterNTilde = (char)0x00F1;
        const char LatinCapitalLetterNTilde = (char)0x00D1;
        const char LatinSmallLetterSAcute = (char)0x015B;
        /// <summary>
        /// MicroSign is U+00B5, decimal 181, which is the same number as the byte that maps to it
        /// in TransformChar.
        /// </summary>
        const char MicroSign = (char)0x00B5;
        const char LatinCapitalLetterSAcute = (char)0x015A;
        const char LatinSmallLetterSCaron = (char)0x0161;
        const char LatinCapitalLetterSCaron = (char)0x0160;
        const char LatinSmallLetterSCedilla = (char)0x015F;
        const char LatinCapitalLetterSCedilla = (char)0x015E;
        const char LatinSmallLetterZAcute = (char)0x017A;
        const char LatinSmallLetterZCaron = (char)0x017E;
        const char LatinSmallLetterZDotAbove = (char)0x017C;
        const char LatinCapitalLetterZAcute = (char)0x0179;
        const char LatinCapitalLetterZCaron = (char)0x017D;
        const char LatinCapitalLetterZDotAbove = (char)0x017B;
        const char LatinSmallLetterEth = (char)0x00F0;
        const char LatinCapitalLetterLWithStroke = (char)0x0141;
        const char LatinSmallLetterLWithStroke = (char)0x0142;
        const char LatinCapitalLetterADiaeresis = (char)0x00C4;
        /// <summary>
        /// The Cyrillic constants are all in the range U+0411–U+044F, and some Latin letters are
        /// declared between them.
        /// </summary>
        const char CyrillicCapitalLetterBe = (char)0x0411;
        const char CyrillicCapitalLetterGhe = (char)0x0413;
        const char CyrillicCapitalLetterDe = (char)0x0414;
        const char CyrillicCapitalLetterZhe = (char)0x0416;
        const char CyrillicCapitalLetterZe = (char)0x0417;
        const char CyrillicCapitalLetterI = (char)0x0418;
        const char CyrillicCapitalLetterShortI = (char)0x0419;
        const char CyrillicCapitalLetterEl = (char)0x041B;
        const char CyrillicCapitalLetterPe = (char)0x041F;
        const char CyrillicCapitalLetterU = (char)0x0423;
        const char CyrillicCapitalLetterEf = (char)0x0424;
        const char LatinCapitalLetterOUmlaut = (char)0x00D6;
        const char CyrillicCapitalLetterTse = (char)0x0426;
        const char CyrillicCapitalLetterChe = (char)0x0427;
        const char CyrillicCapitalLetterSha = (char)0x0428;
        const char CyrillicCapitalLetterShcha = (char)0x0429;
        const char CyrillicCapitalLetterHardSign = (char)0x042A;
        const char CyrillicCapitalLetterYeru = (char)0x042B;
        const char CyrillicCapitalLetterSoftSign = (char)0x042C;
        const char CyrillicCapitalLetterE = (char)0x042D;
        const char CyrillicCapitalLetterYu = (char)0x042E;
        const char CyrillicCapitalLetterYa = (char)0x042F;
        const char LatinCapitalLetterUUmlaut = (char)0x00DC;
        const char CyrillicSmallLetterBe = (char)0x0431;
        const char CyrillicSmallLetterVe = (char)0x0432;
        const char CyrillicSmallLetterGhe = (char)0x0433;
        const char CyrillicSmallLetterDe = (char)0x0434;
        const char LatinSmallLetterADiaeresis = (char)0x00E4;
        const char CyrillicSmallLetterZhe = (char)0x0436;
        const char LatinSmallLetterEszett = (char)0x00DF;
        const char CyrillicSmallLetterZe = (char)0x0437;
        const char CyrillicSmallLetterI = (char)0x0438;
        const char CyrillicSmallLetterShortI = (char)0x0439;
        const char CyrillicSmallLetterKa = (char)0x043A;
        const char CyrillicSmallLetterEl = (char)0x043B;
        const char CyrillicSmallLetterEm = (char)0x043C;
        const char CyrillicSmallLetterEn = (char)0x043D;
        const char CyrillicSmallLetterPe = (char)0x043F;
        const char CyrillicSmallLetterTe = (char)0x0442;
        const char CyrillicSmallLetterEf = (char)0x0444;
        const char LatinSmallLetterODiaeresis = (char)0x00F6;
        const char CyrillicSmallLetterTse = (char)0x0446;
        const char CyrillicSmallLetterChe = (char)0x0447;
        const char CyrillicSmallLetterSha = (char)0x0448;
        const char CyrillicSmallLetterShcha = (char)0x0449;
        const char CyrillicSmallLetterHardSign = (char)0x044A;
        const char CyrillicSmallLetterYeru = (char)0x044B;
        const char CyrillicSmallLetterSoftSign = (char)0x044C;
        const char CyrillicSmallLetterE = (char)0x044D;
        const char CyrillicSmallLetterYu = (char)0x044E;
        const char CyrillicSmallLetterYa = (char)0x044F;
        const char LatinSmallLetterUUmlaut = (char)0x00FC;
        /// <summary>
        /// These arrows, U+2192 and U+2190, are the only constants outside the Latin-1, Latin
        /// Extended-A and Cyrillic ranges. TransformChar returns them for bytes 126 and 127.
        /// </summary>
        const char RightwardsArrow = (char)0x2192;
        const char LeftwardsArrow = (char)0x2190;
        #endregion

        /// <summary>
        /// Returns a string with one output char for each UTF-16 unit of the input, so the result
        /// has the same Length as textToTransform. A null argument throws NullReferenceException
        /// when Length is read. An empty string skips both loops and returns an empty string.
        /// </summary>
        public static string TransformText(string textToTransform)
        {
            // Holds the mapped code point for each position. The first loop fills it, and the
            // second loop reads it in the same index order.
            int[] transformedValues = new int[textToTransform.Length];
            // The builder is sized to the input length because exactly one char is appended for
            // each input position.
            StringBuilder sb = new StringBuilder(textToTransform.Length);

            // What characters do we have to transform?
            // See profitext font table and asci chars that cannot be shown correctly in o:es.
            for (int currentCharPos = 0; currentCharPos < textToTransform.Length; currentCharPos++)
            {
                // Get the character at the actual position
                // For some reason this is the only available way to convert the one character into it's corresponding value in cp1252 (any thoughts?)
                Byte[] acSubset = ASCIIEncoding.GetEncoding(1252).GetBytes(textToTransform.Substring(currentCharPos, 1));

                // Windows-1252 is a single-byte code page, so the one-character substring encodes
                // to one byte and index 0 is the value to map. A character the code page cannot
                // represent, such as a lone surrogate half, gets whatever byte the encoding's
                // fallback produces. For example, 'é' encodes to 233, and TransformChar returns
                // 0x043C for it.
                transformedValues[currentCharPos] = TransformChar(acSubset[0]);
            }

            // The second pass runs over the same range as the first, so every slot of
            // transformedValues has been written before it is read.
            for (int currentCharPos = 0; currentCharPos < textToTransform.Length; currentCharPos++)
            {
                // Every value TransformChar can return is either a byte (0–255) or one of the char
                // constants, so the value always fits in a char and Convert.ToChar does not
                // overflow. For example, the 0x043C stored for 'é' becomes U+043C here.
                sb.Append(Convert.ToChar(transformedValues[currentCharPos]));
            }

            // The result shares no buffer with the input. Calling the method again on its own
            // output maps that output through the code page and table a second time.
            return sb.ToString();
        }

        /// <summary>
        /// Maps one Windows-1252 byte to the code point that should be emitted in its place. The
        /// return type is int, so both the char constants and the raw byte of the default case fit.
        /// Callers outside TransformText can use it directly, but they must supply a byte that is
        /// already encoded.
        /// </summary>
        public static int TransformChar(byte ascChar)
        {
            // The cases are not in numeric order: 126 and 127 come last. Byte values never listed,
            // such as 0–125, 176, 239 and 253–255, reach the default branch.
            switch (ascChar)
            {
                // 128= '€'
                case 128:
                    // Byte 128 maps to U+00E5. The next cases map 129 to U+00C5 and 130–135 to A
                    // letters with acute, grave and circumflex accents.
                    return LatinSmallLetterARing;
                case 129:
                    return LatinCapitalLetterARing;
                // 130= '‚'
                case 130:
                    return LatinSmallLetterAAcute;
                // 131= 'ƒ'
                case 131:
                    return LatinSmallLetterAGrave;
                // 132= '„'
                case 132:
                    return LatinSmallLetterACircumflex;
                // 133= '…'
                case 133:
                    return LatinCapitalLetterAAcute;
                // 134= '†'
                case 134:
                    return LatinCapitalLetterAGrave;
                // 135= '‡'
                case 135:
                    return LatinCapitalLetterACircumflex;
                // 136= 'ˆ'
                case 136:
                    return LatinSmallLetterAOgonek;
                // 137= '‰'
                case 137:
                    return LatinSmallLetterEAcute;
                // 138= 'Š'
                case 138:
                    return LatinSmallLetterEGrave;
                // 139= '‹'
                case 139:
                    return LatinSmallLetterECircumflex;
                // 140= 'Œ'
                case 140:
                    return LatinCapitalLetterEAcute;
                case 141:
                    // Bytes 141, 143, 144 and 157 have no printable Windows-1252 character, so
                    // they have no "n= 'x'" note. The encoding only produces them for input
                    // characters that map to them.
                    return LatinCapitalLetterEGrave;
                // 142= 'Ž'
                case 142:
                    return LatinSmallLetterEUmlaut;
                case 143:
                    // Byte 143 maps to U+0119, and byte 144 maps to U+0107.
                    return LatinSmallLetterEOgonek;
                case 144:
                    return LatinSmallLetterCAcute;
                // 145= '‘'
                case 145:
                    return LatinSmallLetterCCaron;
                // 146= '’'
                case 146:
                    return LatinCapitalLetterCAcute;
                // 147= '“'
                case 147:
                    return LatinCapitalLetterCCaron;
                // 148= '”'
                case 148:
                    return LatinSmallLetterCCedilla;
                // 149= '•'
                case 149:
                    return LatinCapitalLetterCCedilla;
                // 150= '–'
                case 150:
                    return LatinSmallLetterIAcute;
                // 151= '—'
                case 151:
                    return LatinSmallLetterIGrave;
                // 152= '˜'
                case 152:
                    return LatinSmallLetterICircumflex;
                // 153= '™'
                case 153:
                    return LatinSmallLetterIUmlaut;
                // 154= 'š'
                case 154:
                    return LatinSmallLetterDotlessI;
                // 155= '›'
                case 155:
                    return LatinCapitalLetterIAcute;
                // 156= 'œ'
                case 156:
                    return LatinCapitalLetterIGrave;
                case 157:
                    return LatinCapitalLetterIDotAbove;
                // 158= 'ž'
                case 158:
                    return LatinCapitalLetterIUmlaut;
                // 159= 'Ÿ'
                case 159:
                    // Byte 159 is the only byte below 197 that maps to a Cyrillic letter, U+0431.
                    // All neighbouring bytes map to Latin letters.
                    return CyrillicSmallLetterBe;
                // 160= ' '
                case 160:
                    // Byte 160 is the no-break space in Windows-1252, so a no-break space in the
                    // input becomes U+00F3 in the output.
                    return LatinSmallLetterOAcute;
                // 161= '¡'
                case 161:
                    return LatinSmallLetterOGrave;
                // 162= '¢'
                case 162:
                    return LatinSmallLetterOCircumflex;
                // 163= '£'
                case 163:
                    return LatinCapitalLetterOAcute;
                // 164= '¤'
                case 164:
                    return LatinCapitalLetterOGrave;
                // 165= '¥'
                case 165:
                    return LatinSmallLetterUAcute;
                // 166= '¦'
                case 166:
                    return LatinSmallLetterUGrave;
                // 167= '§'
                case 167:
                    return LatinSmallLetterUCircumflex;
                // 168= '¨'
                case 168:
                    return LatinCapitalLetterUGrave;
                // 169= '©'
                case 169:
                    return LatinCapitalLetterUAcute;
                // 170= 'ª'
                case 170:
                    return LatinCapitalLetterUCircumflex;
                // 171= '«'
                case 171:
                    return LatinSmallLetterGBreve;
                // 172= '¬'
                case 172:
                    return LatinCapitalLetterGBreve;
                // 173= '­'
                case 173:
                    return LatinSmallLetterRCaron;
                // 174= '®'
                case 174:
                    return LatinCapitalLetterRCaron;
                // 175= '¯'
                case 175:
                    // There is no case 176, so byte 176 falls to the default and comes back as
                    // 176, which is U+00B0 after Convert.ToChar.
                    return LatinCapitalLetterEth;
                // 177= '±'
                case 177:
                    return LatinSmallLetterNAcute;
                // 178= '²'
                case 178:
                    return LatinSmallLetterNTilde;
                // 179= '³'
                case 179:
                    return LatinCapitalLetterNTilde;
                // 180= '´'
                case 180:
                    return LatinSmallLetterSAcute;
                // 181= 'µ'
                case 181:
                    // 181 is 0xB5, so µ comes out as the same character it went in as.
                    return MicroSign;
                // 182= '¶'
                case 182:
                    return LatinCapitalLetterSAcute;
                // 183= '·'
                case 183:
                    return LatinSmallLetterSCaron;
                // 184= '¸'
                case 184:
                    return LatinCapitalLetterSCaron;
                // 185= '¹'
                case 185:
                    return LatinSmallLetterSCedilla;
                // 186= 'º'
                case 186:
                    return LatinCapitalLetterSCedilla;
                // 187= '»'
                case 187:
                    return LatinSmallLetterZAcute;
                // 188= '¼'
                case 188:
                    return LatinSmallLetterZCaron;
                // 189= '½'
                case 189:
                    return LatinSmallLetterZDotAbove;
                // 190= '¾'
                case 190:
                    return LatinCapitalLetterZAcute;
                // 191= '¿'
                case 191:
                    return LatinCapitalLetterZCaron;
                // 192= 'À'
                case 192:
                    return LatinCapitalLetterZDotAbove;
                // 193= 'Á'
                case 193:
                    return LatinSmallLetterEth;
                // 194= 'Â'
                case 194:
                    return LatinCapitalLetterLWithStroke;
                // 195= 'Ã'
                case 195:
                    return LatinSmallLetterLWithStroke;
                // 196= 'Ä'
                case 196:
                    // 196 is 0xC4, so Ä keeps its own code point, just like the default branch
                    // would give. The Cyrillic capitals start at the next case.
                    return LatinCapitalLetterADiaeresis;
                // 197= 'Å'
                case 197:
                    return CyrillicCapitalLetterBe;
                // 198= 'Æ'
                case 198:
                    return CyrillicCapitalLetterGhe;
                // 199= 'Ç'
                case 199:
                    return CyrillicCapitalLetterDe;
                // 200= 'È'
                case 200:
                    return CyrillicCapitalLetterZhe;
                // 201= 'É'
                case 201:
                    return CyrillicCapitalLetterZe;
                // 202= 'Ê'
                case 202:
                    return CyrillicCapitalLetterI;
                // 203= 'Ë'
                case 203:
                    return CyrillicCapitalLetterShortI;
                // 204= 'Ì'
                case 204:
                    return CyrillicCapitalLetterEl;
                // 205= 'Í'
                case 205:
                    return CyrillicCapitalLetterPe;
                // 206= 'Î'
                case 206:
                    return CyrillicCapitalLetterU;
                // 207= 'Ï'
                case 207:
                    return CyrillicCapitalLetterEf;
                // 208= 'Ð'
                case 208:
                    return CyrillicCapitalLetterTse;
                // 209= 'Ñ'
                case 209:
                    return CyrillicCapitalLetterChe;
                // 210= 'Ò'
                case 210:
                    return CyrillicCapitalLetterSha;
                // 211= 'Ó'
                case 211:
                    return CyrillicCapitalLetterShcha;
                // 212= 'Ô'
                case 212:
                    return CyrillicCapitalLetterHardSign;
                // 213= 'Õ'
                case 213:
                    return CyrillicCapitalLetterYeru;
                // 214= 'Ö'
                case 214:
                    // 214 is 0xD6, so Ö keeps its own code point, even though it sits inside the
                    // run of Cyrillic capitals.
                    return LatinCapitalLetterOUmlaut;
                // 215= '×'
                case 215:
                    return CyrillicCapitalLetterSoftSign;
                // 216= 'Ø'
                case 216:
                    return CyrillicCapitalLetterE;
                // 217= 'Ù'
                case 217:
                    return CyrillicCapitalLetterYu;
                // 218= 'Ú'
                case 218:
                    return CyrillicCapitalLetterYa;
                // 219= 'Û'
                case 219:
                    return CyrillicSmallLetterVe;
                // 220= 'Ü'
                case 220:
                    // 220 is 0xDC, so Ü keeps its own code point. It sits between the Cyrillic
                    // small Ve at 219 and Ghe at 221.
                    return LatinCapitalLetterUUmlaut;
                // 221= 'Ý'
                case 221:
                    return CyrillicSmallLetterGhe;
                // 222= 'Þ'
                case 222:
                    return CyrillicSmallLetterDe;
                // 223= 'ß'
                case 223:
                    // 223 is 0xDF, so ß keeps its own code point.
                    return LatinSmallLetterEszett;
                // 224= 'à'
                case 224:
                    return CyrillicSmallLetterZhe;
                // 225= 'á'
                case 225:
                    // Byte 225 maps to 0xE4, which is ä, not the á that sits at 225 in
                    // Windows-1252.
                    return LatinSmallLetterADiaeresis;
                // 226= 'â'
                case 226:
                    return LatinSmallLetterEszett;
                // 227= 'ã'
                case 227:
                    return CyrillicSmallLetterZe;
                // 228= 'ä'
                case 228:
                    return LatinSmallLetterADiaeresis;
                // 229= 'å'
                case 229:
                    return CyrillicSmallLetterI;
                // 230= 'æ'
                case 230:
                    return CyrillicSmallLetterShortI;
                // 231= 'ç'
                case 231:
                    return CyrillicSmallLetterKa;
                // 232= 'è'
                case 232:
                    return CyrillicSmallLetterEl;
                // 233= 'é'
                case 233:
                    return CyrillicSmallLetterEm;
                // 234= 'ê'
                case 234:
                    return CyrillicSmallLetterEn;
                // 235= 'ë'
                case 235:
                    return CyrillicSmallLetterPe;
                // 236= 'ì'
                case 236:
                    return CyrillicSmallLetterTe;
                // 237= 'í'
                case 237:
                    // Byte 237 maps to the Latin capital E with umlaut, U+00CB, inside the run of
                    // Cyrillic small letters.
                    return LatinCapitalLetterEUmlaut;
                // 238= 'î'
                case 238:
                    // There is no case 239, so byte 239 is returned unchanged as U+00EF.
                    return CyrillicSmallLetterEf;
                // 240= 'ð'
                case 240:
                    return CyrillicSmallLetterTse;
                // 241= 'ñ'
                case 241:
                    return CyrillicSmallLetterChe;
                // 242= 'ò'
                case 242:
                    return CyrillicSmallLetterSha;
                // 243= 'ó'
                case 243:
                    return CyrillicSmallLetterShcha;
                // 244= 'ô'
                case 244:
                    return CyrillicSmallLetterHardSign;
                // 245= 'õ'
                case 245:
                    // Byte 245 maps to 0xFC, the same code point returned for byte 252.
                    return LatinSmallLetterUUmlaut;
                // 246= 'ö'
                case 246:
                    // 246 is 0xF6, so ö keeps its own code point.
                    return LatinSmallLetterODiaeresis;
                // 247= '÷'
                case 247:
                    return CyrillicSmallLetterYeru;
                // 248= 'ø'
                case 248:
                    return CyrillicSmallLetterSoftSign;
                // 249= 'ù'
                case 249:
                    return CyrillicSmallLetterE;
                // 250= 'ú'
                case 250:
                    return CyrillicSmallLetterYu;
                // 251= 'û'
                case 251:
                    return CyrillicSmallLetterYa;
                // 252= 'ü'
                case 252:
                    // 252 is 0xFC, so ü keeps its own code point. Bytes 253–255 have no case and
                    // pass through unchanged.
                    return LatinSmallLetterUUmlaut;
                // 127= DEL
                case 127:
                    // DEL (127) becomes the leftwards arrow U+2190, so a DEL control character in
                    // the input is printed as an arrow.
                    return LeftwardsArrow;
                // 126= '~'
                case 126:
                    // A tilde in the input becomes the rightwards arrow U+2192. For example, "a~b"
                    // comes back as "a→b".
                    return RightwardsArrow;
                default:
                    // Any byte not listed is returned as its numeric value, which TransformText
                    // turns into the char with the same code point, U+0000–U+00FF. ASCII letters,
                    // digits and punctuation below 126 therefore come out unchanged, so "Abc 1"
                    // stays "Abc 1".
                    return ascChar;
            }
        }
    }
}
