/*
 * Returns true only when the first line starting with "40 " sits at least two lines after the
 * latest earlier line starting with "DEMO ", "30 ", "35 ", "36 " or "37 ", or is at least the
 * third line when none precedes it.
 */
using System;

namespace Dorrivan.Tools.MaintenanceModeChecker
{
    public class MaintenanceModeChecker 
    {     
        public static bool IsProtocolFromMaintenanceMode( string protocolText )
        {
            bool bRet = false;

            if( string.IsNullOrEmpty( protocolText ) )
            {
                return bRet;
            }

            string[] arrLine = protocolText.Split( new string[] { Environment.NewLine }, StringSplitOptions.None );

            // Counts lines since the last reset line, including the current one: reset, two other
            // lines, then "40 " gives 3.
            int previousGoodLines = 0;

            for( int i = 0; i < arrLine.Length; i++ )
            {
                previousGoodLines++;

                string protocolLine = arrLine[ i ];

                if( protocolLine.StartsWith( "DEMO ", StringComparison.OrdinalIgnoreCase ) ||
                    protocolLine.StartsWith( "30 " ) ||
                    protocolLine.StartsWith( "35 " ) ||
                    protocolLine.StartsWith( "36 " ) ||
                    protocolLine.StartsWith( "37 " ) )
                {
                    previousGoodLines = 0;
                    continue;
                }
                else if ( protocolLine.StartsWith( "40 " ) )
                {
                    // Only the first "40 " line decides, since both branches end the scan.
                    if( previousGoodLines < 3 )
                    {
                        break;
                    }
                    bRet = true;
                    break;
                }
            }

            return bRet;
        }
    }
}
