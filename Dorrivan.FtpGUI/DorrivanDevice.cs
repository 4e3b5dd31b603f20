/*
 * Colours of a device's program state as the GUIs show them: the background brush of the state and
 * a text brush that stays readable on it. No state (null or Undef) is transparent with black text.
 */
using System.Windows.Media;
using Dorrivan.FtpServer;

namespace Dorrivan.FtpGUI
{
    public static class DorrivanDevice
    {
        public static Brush ProgramStateBrush(Account.EDeviceProgramState? state)
        {
            switch (state)
            {
                case Account.EDeviceProgramState.Startet:
                    return Brushes.LightBlue;
                case Account.EDeviceProgramState.Running:
                case Account.EDeviceProgramState.Validierung:
                case Account.EDeviceProgramState.Trocknung:
                    return Brushes.Yellow;
                case Account.EDeviceProgramState.FinishedOK:
                    return Brushes.Green;
                case Account.EDeviceProgramState.FinishedNOK:
                    return Brushes.Red;
                default:
                    return Brushes.Transparent;
            }
        }

        public static Brush ProgramStateTextBrush(Account.EDeviceProgramState? state)
        {
            return state == Account.EDeviceProgramState.FinishedOK || state == Account.EDeviceProgramState.FinishedNOK
                ? Brushes.White : Brushes.Black;
        }
    }
}
