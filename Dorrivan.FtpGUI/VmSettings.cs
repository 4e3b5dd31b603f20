using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Dorrivan.FtpServer;
using Dorrivan.SharedGUI;
using Dorrivan.Tools.Common;
using Common = Dorrivan.Tools.Common.Common;
using Dorrivan.Wpf;
using ICommand = System.Windows.Input.ICommand;

namespace Dorrivan.FtpGUI
{
    /// <summary>
    /// Das ViewModel für die Einstellungsfunktionalitäten.
    /// </summary>
    public class VmSettings : VmBase
    {
        private readonly MainViewModel _mainViewModel;

        private VmAccount _accountClone;

        private ICommand _cmdAcceptMELAtrace;

        private ICommand _cmdAddFtpSite;

        private ICommand _cmdAddUser;

        private ICommand _cmdCheckMELAtrace;

        private VmAccount _currentAccount;

        private VmSite _currentSite;

        private string _inputValidationError;

        private EModeObject? _modeFtpSite;

        private EModeObject? _modeUser;

        private bool? _melaTraceConnection;

        private string _melaTraceHostName;

        private FtpSite _siteClone;

        public bool? MelaTraceConnection
        {
            get { return _melaTraceConnection; }
            set
            {
                _melaTraceConnection = value;
                NotifyChanged(m => MelaTraceConnection);
            }
        }

        public string MELAtraceHostname
        {
            get { return _melaTraceHostName; }
            set
            {
                _melaTraceHostName = value;
                NotifyChanged(m => MELAtraceHostname);
            }
        }

        #region Constructor

        public VmSettings(MainViewModel mv) { _mainViewModel = mv; }

        #endregion

        #region Commands

        public ICommand AcceptMELAtraceCommand
        {
            get
            { return _cmdAcceptMELAtrace ?? (_cmdAcceptMELAtrace = new RelayCommand(CmdAcceptMELAtrace_Executed, CmdAcceptMELAtrace_CanExecuted)); }
        }

        public VmAccount AccountClone
        {
            get { return _accountClone; }
            set
            {
                _accountClone = value;
                NotifyChanged(m => AccountClone);
            }
        }

        /// <summary>
        /// Ein neue FTP-Seite hinzufügen.
        /// </summary>
        public ICommand AddFtpSiteCommand
        {
            get { return _cmdAddFtpSite ?? (_cmdAddFtpSite = new RelayCommand(CmdAddFtpSite_Executed, CmdAddFtpSite_CanExecuted)); }
        }

        /// <summary>
        /// Neuen Benutzerzugriff hinzufügen.
        /// </summary>
        public ICommand AddUserCommand
        {
            get { return _cmdAddUser ?? (_cmdAddUser = new RelayCommand(CmdAddUser_Executed, CmdAddUser_CanExecuted)); }
        }

        /// <summary>
        /// Prüfung der MELAtrace Verbindung.
        /// </summary>
        public ICommand CheckMELAtraceCommand
        {
            get
            { return _cmdCheckMELAtrace ?? (_cmdCheckMELAtrace = new RelayCommand(CmdCheckMELAtrace_Executed, CmdCheckMELAtrace_CanExecuted)); }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Aktuell angeklicker Benutzer.
        /// </summary>
        public VmAccount CurrentAccount
        {
            get { return _currentAccount; }
            set
            {
                _currentAccount = value;
                NotifyChanged(m => CurrentAccount);
            }
        }

        public VmSite CurrentSite
        {
            get { return _currentSite; }
            set
            {
                _currentSite = value;
                NotifyChanged(m => CurrentSite);

                if (MainViewModel.AllAccounts == null)
                    return;

                foreach (VmAccount account in MainViewModel.AllAccounts)
                {
                    account.NotifyChanged(m => account.RowStatusBackgroundColor);
                    account.NotifyChanged(m => account.RowStatusForeGroundColor);
                }
            }
        }

        /// <summary>
        /// Ergebnis der Validierung.
        /// </summary>
        public string InputValidationError
        {
            get { return _inputValidationError; }
            set
            {
                _inputValidationError = value;
                NotifyChanged(m => InputValidationError);
            }
        }

        /// <summary>
        /// Zeigt ob das Programm in der Debug Version ausgeführt wird.
        /// </summary>
        public bool IsDebugVersion
        {
            get
            {
#if DEBUG
                return true;
#endif
                return false;
            }
        }

        /// <summary>
        /// Hauptviewmodel.
        /// </summary>
        public MainViewModel MainViewModel { get { return _mainViewModel; } }

        /// <summary>
        /// Modus der aktuellen FTP-Seite.
        /// </summary>
        public EModeObject? ModeFtpSite
        {
            get { return _modeFtpSite; }
            set
            {
                _modeFtpSite = value;
                NotifyChanged(m => ModeFtpSite);

                if (_modeFtpSite != null)
                {
                    SiteClone = new FtpSite(_currentSite.RefSite);
                    if (_modeFtpSite == EModeObject.Add)
                        SiteClone.Id = 0;
                }

                InputValidationError = null;
            }
        }

        /// <summary>
        /// MOdus der CUrrentAccount.
        /// </summary>
        public EModeObject? ModeUser
        {
            get { return _modeUser; }
            set
            {
                _modeUser = value;
                NotifyChanged(m => ModeUser);

                if (_modeUser != null)
                    if (_modeUser == EModeObject.Edit)
                        AccountClone = new VmAccount(_currentAccount);
                InputValidationError = null;
            }
        }

        /// <summary>
        /// Klon der aktuellen FTP-Seite.
        /// </summary>
        public FtpSite SiteClone
        {
            get { return _siteClone; }
            set
            {
                _siteClone = value;
                NotifyChanged(m => SiteClone);
            }
        }

        #endregion

        /// <summary>
        /// Abbruch der Accountbearbeitung.
        /// </summary>
        public void CancelEditAccount()
        {
            try
            {
                AccountClone = null;
                ModeUser = null;
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Abbruch der Seitenbearbeitung.
        /// </summary>
        public void CancelEditSite()
        {
            try
            {
                SiteClone = null;
                ModeFtpSite = null;
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Validierung der Accountdaten.
        /// Accounteingaben zu prüfen.
        /// </summary>
        public string ValidateAccountData()
        {
            try
            {
                InputValidationError = null;

                if (_accountClone.RefSite == null)
                    InputValidationError = App.MLProv.GetValue("Allgemein", "FtpSeiteNoetig");
                else if (string.IsNullOrEmpty(_accountClone.RefAccount.UserName))
                    InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "BenutzerNameNoetig");
                else if (string.IsNullOrEmpty(_accountClone.RefAccount.Password))
                    InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "PasswortNoetig");
                else if (string.IsNullOrEmpty(_accountClone.RefAccount.BaseDirectory))
                    InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "AblageVerzeichnisNoetig");
                else if (_modeUser.Value == EModeObject.Edit)
                {
                    if (_accountClone.RefSite.Id != _accountClone.RefAccount.IdFtpSite
                        || _accountClone.RefAccount.UserName.CompareTo(_currentAccount.RefAccount.UserName) != 0)
                        if (_accountClone.RefSite.UserAlreadyExist(_accountClone.RefAccount.UserName) == true)
                            InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "BenutzerExistiertBereits");
                }
                else if (_accountClone.RefSite.UserAlreadyExist(_accountClone.RefAccount.UserName) == true)
                    InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "BenutzerExistiertBereits");

                return InputValidationError;
            }
            catch (Exception ex)
            {
                InputValidationError = ex.Message;
                return InputValidationError;
            }
        }

        /// <summary>
        /// Einstellungen eines FTP Site prüfen
        /// </summary>
        public string ValidateFtpSite<TResult>(FrameworkElement fwe, DependencyProperty dp, Expression<Func< VmSettings, TResult>> property)
        {
            BindingExpression bindingExpression = fwe.GetBindingExpression(dp);
            if (bindingExpression == null)
                return "Error (expression is NULL)";

            //Behandelten Wert in dieser Funktion setzen und den BindingExpression updaten
            bindingExpression.UpdateSource();

            //zu prüfendes Property
            string propertyName = ((MemberExpression) property.Body).Member.Name;
            InputValidationError = string.Empty;

            if (Common.GetPropertyName((FtpSite s) => s.TcpPort) == propertyName)
            {
                if (SiteClone.TcpPort <= 0)
                    InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "MussGroesserNullSein");
            }
            else if (Common.GetPropertyName((FtpSite s) => s.IpAddr) == propertyName)
                if (string.IsNullOrEmpty(SiteClone.IpAddr))
                    InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "IpAdresseNoetig");
                else
                {
                    //Prüfung ob nur IP Zeichen enthalten sind
                    if (Common.IsGueltigerIpAddrString(SiteClone.IpAddr) != true)
                        InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "IpAdresseUngueltig");
                }

            //wenn der fehler errkannt wurde(meistens DataType), aber die AErrorMeldung ist bekannt in dieser Mathode,
            //kann mann explicit prüfen
            if (bindingExpression.HasError || !string.IsNullOrEmpty(_inputValidationError))
            {
                //zu behandelten Fehler von Validation bekommen.
                if (bindingExpression.HasError && bindingExpression.ValidationError != null)
                    InputValidationError = (string) bindingExpression.ValidationError.ErrorContent;

                //ValidateError anzeige mit entsprechendem Fehler / nachricht
                var error = new ValidationError(new ExceptionValidationRule(), bindingExpression, _inputValidationError, null);
                Validation.MarkInvalid(bindingExpression, error);

                return InputValidationError;
            }

            return null;
        }

        /// <summary>
        /// Validierung der Siteeingaben.
        /// Einige Werte sind für mehrer Siten mehrdemals vergeben.
        /// z.B. IpAddr.
        /// </summary>
        public string ValidateSiteContext()
        {
            try
            {
                if (_modeFtpSite != null)
                {
                    if (_modeFtpSite == EModeObject.Add)
                    {
                        if (_mainViewModel.FtpSiteAlreadyExist(_siteClone.IpAddr, _siteClone.TcpPort) == true)
                            InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "FtpSeiteExistiertBereits");
                    }
                    else if (_currentSite.RefSite.IpAddr != _siteClone.IpAddr || _currentSite.RefSite.TcpPort != _siteClone.TcpPort)
                        if (_mainViewModel.FtpSiteAlreadyExist(_siteClone.IpAddr, _siteClone.TcpPort) == true)
                            InputValidationError = App.MLProv.GetValue("ftpsrv_Common", "FtpSeiteExistiertBereits");
                }

                return _inputValidationError;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region CmdAcceptMELAtrace

        private bool CmdAcceptMELAtrace_CanExecuted(object obj) { return _melaTraceConnection == true; }

        private void CmdAcceptMELAtrace_Executed(object obj)
        {
        }

        #endregion

        #region CmdAddFtpSite

        private bool CmdAddFtpSite_CanExecuted(object sender)
        {
            try
            {
                return ModeFtpSite == null && ModeUser == null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void CmdAddFtpSite_Executed(object sender)
        {
            try
            {
                CurrentSite = new VmSite(new FtpSite());
                ModeFtpSite = EModeObject.Add;
            }
            catch (Exception)
            {}
        }

        #endregion

        #region CmdAddUser

        private bool CmdAddUser_CanExecuted(object sender)
        {
            try
            {
                return _modeFtpSite == null && _modeUser == null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void CmdAddUser_Executed(object sender)
        {
            try
            {
                AccountClone = new VmAccount(null, new Account());
                ModeUser = EModeObject.Add;
            }
            catch (Exception)
            {}
        }

        #endregion

        #region CmMELAtraceCheck

        private bool CmdCheckMELAtrace_CanExecuted(object obj) { return !string.IsNullOrEmpty(_melaTraceHostName); }

        private void CmdCheckMELAtrace_Executed(object obj)
        {
            if (_mainViewModel.CheckMELAtrace(_melaTraceHostName) == 0)
                MelaTraceConnection = true;
            else
                MelaTraceConnection = false;
        }

        #endregion

        #region Nested type: EModeObject

        public enum EModeObject
        {
            Edit,
            Add
        } ;

        #endregion
    }
}
