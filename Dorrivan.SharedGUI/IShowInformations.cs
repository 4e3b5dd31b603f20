/*
 * Declares UI actions (message boxes, a wait window, closing, help and application shutdown) that
 * callers use through one interface, with WPF message box enums for buttons, icons and results.
 */
using System;
using System.Windows;

namespace Dorrivan.SharedGUI {
    
    /// <summary>
    /// Ovverwrite this class for function to show messages, dialogs or windows: 
    /// Using the appropriate graphical system (GTK, Winforms or WPF) 
    /// </summary>
    public interface IShowInformations
    {
        MessageBoxResult ShowMsgBox(string messageText);
        /// <summary>
        /// The nullable defResult lets callers pass null instead of naming a default result.
        /// </summary>
        MessageBoxResult ShowMsgBox(string messageText, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult? defResult);
        void ShowWaitWin(string msg);
        void Close();
        int ShutDownApplication(string additionalMsgText);
        void ShowHelp(Uri uri);
    }
}
