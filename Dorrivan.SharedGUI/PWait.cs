/*
 * Runs a shared wait window on its own STA thread with its own dispatcher, so it stays responsive
 * while the caller's thread is busy. Init must come first with active true: it starts the thread
 * once, creates WaitWin there and blocks until the window exists. While inactive, every other
 * method but Exit returns at once. BeginDisplay copies the owner's bounds and a message into the window,
 * EndDisplay sets the message to null, and Exit closes the window and ends its dispatcher.
 */
using System;
using System.Windows;
using System.Threading;
using System.Windows.Threading;

namespace Dorrivan.SharedGUI
{
    public class PWait
    {
        private delegate void DelegateExit();
        private delegate void RefreshDelegate();

        /// <summary>
        /// Set by Init; while it is false, every public method except Init, Refresh and Exit (once
        /// the thread runs) returns immediately.
        /// </summary>
        private static bool _active;
        private static Thread _thread;
        private static WaitWin _win;

        // Hinweisfenster - nach Aufruf von Begin warten bis der entsprechend Vorgang abgearbeitet ist, dann End/EndDisplay aufrufen
        // einfaches Dispatcher.Refresh() ist nicht ausreichend, weil das Fenster zwar meist angezeigt wird,
        // aber in manchen String-Kombinationen und Aufloesung kann das Fenster nicht immer sichtbar gemacht werden und damit bleibt es verschollen

        public static void Begin(Window owner, string msg)
        {
            // Same as BeginDisplay.
            BeginDisplay(owner, msg);
        }

        public static void BeginDisplay(Window owner, string msg)
        {
            try
            {
                if (!_active)
                    return;

                Refresh(owner); // wegen mehrerer Aufrufe ist der Schliess-Befehl zuvor aufzurufen
                // Without an owner or a created window, nothing is set.
                if (_win == null || owner == null)
                    return;

                // The window is written from the caller's thread, and the lock keeps these five
                // values from mixing with a concurrent EndDisplay.
                lock (_win)
                {
                    _win.OLeft = owner.Left;
                    _win.OTop = owner.Top;
                    _win.OWidth = owner.Width;
                    _win.OHeight = owner.Height;
                    _win.Message = msg;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as EndDisplay.
        /// </summary>
        public static void End()
        {
            EndDisplay();
        }

        public static void EndDisplay()
        {
            if (!_active)
                return;
            try
            {
                if (_win == null)
                    return;
                lock (_win)
                    _win.Message = null;
            }
            catch (Exception)
            {
            }
        }

        public static void Exit()
        {
            if (!_active && _thread == null)
                return;

            try
            {
                if (_win == null)
                    return;

                // A call from another thread is queued to the window's dispatcher and re-enters
                // Exit there, because Close must run on the window's thread.
                if (!_win.CheckAccess())
                    _win.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new DelegateExit(Exit));
                else
                {
                    try
                    {
                        if (_win != null)
                            _win.Close();
                        // Ending all frames makes Dispatcher.Run return, which lets the PWait
                        // thread finish.
                        if (_thread != null && _thread.IsAlive)
                            Dispatcher.ExitAllFrames();
                    }
                    catch (ThreadAbortException) // passiert immer wegen ExitAllFrames()
                    {
                    }
                }
            }
            catch (ThreadAbortException) // passiert immer wegen ExitAllFrames()
            {
            }
        }

        public static void Init(bool active, Window owner, string programName)
        {
            try
            {
                _active = active;

                if (!_active)
                    return;

                // An active owner is refreshed first, so its pending drawing is done before the
                // wait thread starts.
                if (owner != null && owner.IsActive)
                    Refresh(owner);

                // evtl. vorhandene nicht schliessen, weil ansonsten die registrierten Handler wegfallen
                if (_thread != null) // bereits initialisiert
                    return;

                _thread = new Thread(() =>
                    {
                        _win = new WaitWin();
                        _win.ProgramName = programName;
                        try
                        {
                            Dispatcher.Run();
                        }
                        catch (Exception)
                        {
                        }
                    });
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Name = "PWait";
                _thread.Start();
                Refresh(owner);

                // Polls every 100 ms until the thread runs and has assigned _win, so calls made
                // right after Init find the window.
                while (_thread.ThreadState != ThreadState.Running || _win == null)
                    Thread.Sleep(100);
            }
            catch (Exception)
            {
            }
        }

        public static void Refresh(DependencyObject obj)
        {
            try
            {
                if (obj == null)
                    return;

                // The empty delegate, invoked synchronously at Render priority, returns only after
                // the target dispatcher has handled the work queued ahead of it, including pending
                // drawing.
                obj.Dispatcher.Invoke(DispatcherPriority.Render, new RefreshDelegate(() =>
                    {
                        return;
                    })
                );
            }
            catch (Exception)
            {
            }
        }
    }
}
