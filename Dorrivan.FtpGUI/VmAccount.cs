/*
 * Wraps an FTP account and the site it belongs to for data binding. Setters raise change
 * notifications, and read-only properties derive colours and a series value from the wrapped
 * account. The row colours depend on the site currently selected in the settings view model, and
 * the series is extracted from the account's base directory.
 */
namespace Dorrivan.FtpGUI
{
    using System.Linq.Expressions;
    using System.Windows.Media;
    using Dorrivan.FtpServer;
    using Dorrivan.SharedGUI;


    public class VmAccount : VmBase
    {
        private Account _account;
        private bool _connected;
        private FtpSite _site;

        public VmAccount()
        {
        }

        /// <summary>
        /// Copy constructor that builds a new Account from the source's account. The site reference
        /// and the connected flag are shared with the source, so both objects point to the same
        /// FtpSite.
        /// </summary>
        public VmAccount(VmAccount b)
        {
            this.RefAccount = new Account(b.RefAccount);
            this.Verbunden = b._connected;
            this.RefSite = b.RefSite;
        }

        public VmAccount(FtpSite s, Account a)
        {
            this._site = s;
            this._account = a;
        }

        public static MainViewModel MainViewModel
        {
            get { return _mainViewModel; }
        }

        public Account.EDeviceProgramState? PrgState
        {
            get { return this._account.RuntimeDevicePrgState; }
            set
            {
                // Writes through to the wrapped account. Besides PrgState, both brushes are
                // announced as changed.
                this._account.RuntimeDevicePrgState = value;
                NotifyChanged(m => this.PrgState);
                NotifyChanged(m => this.ProgramStateBrush);
                NotifyChanged(m => this.ProgramStateTextBrush);
            }
        }

        public Brush ProgramStateBrush
        {
            get { return DorrivanDevice.ProgramStateBrush(this._account.RuntimeDevicePrgState); }
        }

        public Brush ProgramStateTextBrush
        {
            get { return DorrivanDevice.ProgramStateTextBrush(this._account.RuntimeDevicePrgState); }
        }

        public Account RefAccount
        {
            get { return this._account; }
            set
            {
                this._account = value;
                NotifyChanged(m => this.RefAccount);
            }
        }

        public FtpSite RefSite
        {
            get { return this._site; }
            set
            {
                this._site = value;
                NotifyChanged(m => this.RefSite);
            }
        }

        public Brush RowStatusBackgroundColor
        {
            get
            {
                VmSettings settingsVm = App.SettingsVm;
                // Rows whose site id matches the settings view model's current site are drawn with
                // a dark gray background and white text; every other row is transparent with black
                // text. These values are computed on each read and never announced as changed from
                // this class.
                if (settingsVm != null
                    && this._site != null
                    && settingsVm.CurrentSite != null
                    && settingsVm.CurrentSite.RefSite != null
                    && settingsVm.CurrentSite.RefSite.Id == this._site.Id)
                {
                    return Brushes.DarkGray;
                }

                return Brushes.Transparent;
            }
        }

        public Brush RowStatusForeGroundColor
        {
            get
            {
                VmSettings settingsVm = App.SettingsVm;
                if (settingsVm != null
                    && this._site != null
                    && settingsVm.CurrentSite != null
                    && settingsVm.CurrentSite.RefSite != null
                    && settingsVm.CurrentSite.RefSite.Id == this._site.Id)
                {
                    return Brushes.White;
                }

                return Brushes.Black;
            }
        }


        public string Serie
        {
            get
            {
                // Yields null unless the account exists, has the DorrivanUser flag set, and has a
                // non-empty base directory.
                if (this._account == null
                    || !this._account.DorrivanUser
                    || string.IsNullOrEmpty(this._account.BaseDirectory))
                {
                    return null;
                }

                string serie = null;
                // The value comes from splitting the base directory with Account.SeparateDirParts;
                // any non-zero result yields null.
                int ret = Account.SeparateDirParts(this._account.BaseDirectory, ref serie);
                if (ret == 0)
                {
                    return serie;
                }
                else
                {
                    return null;
                }
            }

            set
            {
            }
        }

        public bool Verbunden
        {
            get { return this._connected; }
            set
            {
                this._connected = value;
                NotifyChanged(m => this.Verbunden);
            }
        }

        /// <summary>
        /// Static field read from App once, when the type is first initialized, and shared by all
        /// instances.
        /// </summary>
        private static MainViewModel _mainViewModel = App.MainVm;
    }
}
