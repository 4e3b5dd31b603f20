/*
 * Holds a device program state with background and foreground brushes and a blinking flag, ready
 * for binding.
 */
using System.Windows;
using System.Windows.Media;
using static Dorrivan.FtpServer.Account;

namespace Dorrivan.SharedGUI
{
    /// <summary>
    /// Each setter stores its value and then calls NotifyChanged for that property, with no check
    /// for an unchanged value, so assigning the same value again still notifies bindings.
    /// </summary>
    public class StateColor : VmBase
    {
        private EDeviceProgramState _state;
        /// <summary>
        /// Setting State does not touch BgColor, FgColor or Blinking; callers must set the matching
        /// brushes and flag themselves.
        /// </summary>
        public EDeviceProgramState State
        {
            get
            {
                return _state;
            }

            set
            {
                _state = value;
                NotifyChanged(m => State);
            }
        }

        /// <summary>
        /// Both brushes stay null until assigned.
        /// </summary>
        private Brush _bgColor;
        public Brush BgColor
        {
            get
            {
                return _bgColor;
            }

            set
            {
                _bgColor = value;
                NotifyChanged(m => BgColor);
            }
        }

        private Brush _fgColor;
        public Brush FgColor
        {
            get
            {
                return _fgColor;
            }

            set
            {
                _fgColor = value;
                NotifyChanged(m => FgColor);
            }
        }

        /// <summary>
        /// The flag is only stored and announced here; nothing in this class acts on it.
        /// </summary>
        private bool _blinking;
        public bool Blinking
        {
            get
            {
                return _blinking;
            }

            set
            {
                _blinking = value;
                NotifyChanged(m => Blinking);
            }
        }

    }
}
