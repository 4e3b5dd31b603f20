/*
 * A topmost wait window whose Message and ProgramName setters queue text updates on its dispatcher.
 * UpdateMessage shows the window for non-null text and hides it for null. Once all four O values
 * are set, it also centres itself over that area. Set the O values before sending a message, or
 * centring is skipped.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Dorrivan.SharedGUI
{
    public partial class WaitWin
    {
        /// <summary>
        /// These hold the area to centre over. Each stays null until its setter runs, and centring
        /// needs all four.
        /// </summary>
        private double? _oHeight;
        private double? _oLeft;
        private double? _oTop;
        private double? _oWidth;

        public WaitWin()
        {
            InitializeComponent();
        }

        public string Message
        {
            set { Dispatcher.BeginInvoke(new DelegateMsg(UpdateMessage), value); }
        }

        public double? OHeight
        {
            set { _oHeight = value; }
        }

        public double? OLeft
        {
            set { _oLeft = value; }
        }

        public double? OTop
        {
            set { _oTop = value; }
        }

        public double? OWidth
        {
            set { _oWidth = value; }
        }

        public string ProgramName
        {
            set { Dispatcher.BeginInvoke(new DelegateMsg(UpdateProgramName), value); }
        }

        public int UpdateMessage(string msg)
        {
            // Off the window's thread, the method queues itself on the dispatcher and returns 0 at
            // once, before the update has run.
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(new Func<string, int>(UpdateMessage), msg);
            }
            else
            {
                // Any exception from showing, moving or setting text is swallowed and reported as
                // -1.
                try
                {
                    // A null message hides the window but keeps the old text, which shows again on
                    // the next Show.
                    if (msg == null)
                    {
                        Hide();
                    }
                    else
                    {
                        //waitwin sofort anzeigen
                        if (!IsVisible)
                        {
                            Show();
                        }

                        if (_oLeft != null && _oTop != null && _oWidth != null && _oHeight != null)
                        {
                            // For example, an area at left 100 with width 800 and a window width
                            // of 350 gives 100 + 225 = 325. The top is worked out the same way
                            // with the heights.
                            var left = _oLeft.Value + (_oWidth.Value - Width)/2d;
                            var top = _oTop.Value + (_oHeight.Value - Height)/2d;

                            Left = left;
                            Top = top;
                        }

                        tblMsg.Text = msg;
                    }
                }
                catch (Exception)
                {
                    //schlucken
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// This method has no thread check, so it must run on the window's thread, which the
        /// ProgramName setter ensures.
        /// </summary>
        public int UpdateProgramName(string name)
        {
            tblPrgName.Text = name;
            return 0;
        }

        /// <summary>
        /// Both update methods share this signature, so the setters can queue either one with
        /// BeginInvoke.
        /// </summary>
        private delegate int DelegateMsg(string msg);
    }
}
