/*
 * Backs the settings screen where FTP sites and user accounts are added, edited and deleted
 * through shared view models taken from App. Edits are made on clone objects held by the settings
 * view model. The OK handlers validate the clone, ask the server view model whether the target is
 * busy, and write the clone back through the Srv calls. Every path that changes server data ends
 * by re-reading all server data and clearing the edit mode. Most handlers mark the routed event
 * handled first and discard any exception, so a failure leaves the screen in its current mode.
 */
namespace Dorrivan.FtpGUI
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using System.Reflection;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using Dorrivan.FtpServer;
  using Dorrivan.Services.CommonInterfaces;
  using Dorrivan.Tools.Common;
  using Common = Dorrivan.Tools.Common.Common;

  /// <summary>
  /// Interaction logic for UcSettings.xaml
  /// </summary>
  public partial class ucSettings : UserControl
  {
    /// <summary>
    /// The three fields are read from App's static properties once, when the control is
    /// constructed, so they stay null if App has not created them by then.
    /// </summary>
    private readonly ILoggingServiceCommon _loggingService = App.LoggingService;
    private readonly MainViewModel _vmMain = App.MainVm;
    private readonly VmSettings _vmSettings = App.SettingsVm;

    public ucSettings()
    {
      this.InitializeComponent();

      // A DataContext already supplied from outside, such as one inherited from a parent element,
      // is kept; the settings view model is only a fallback.
      if (_vmSettings != null && this.DataContext == null)
      {
        this.DataContext = _vmSettings;
      }

      // End users do not get the account grid columns whose headers are wrapped in square
      // brackets.
      if (_vmSettings != null && _vmMain != null && _vmMain.IsEndUser)
      {
        GetRemoveMasterColumns();
      }

      if (_vmSettings != null)
      {
        // The id column is shown only in a debug build and the series column only for users who
        // are not end users.
        dgtcId.Visibility = _vmSettings.IsDebugVersion ? Visibility.Visible : Visibility.Hidden;
      }

      if (_vmMain != null)
      {
        dgtcSerie.Visibility = _vmMain.IsEndUser ? Visibility.Hidden : Visibility.Visible;
      }
    }

    public MainViewModel MainViewModel
    {
      get { return _vmMain; }
    }

    private void CancelAccount_Click(object sender, RoutedEventArgs e)
    {
      // Marked handled before the work so the click does not bubble further, even when the body
      // throws.
      e.Handled = true;

      try
      {
        _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name);
        _vmSettings.CancelEditAccount();
      }
      catch (Exception)
      {
      }
    }

    private void CancelSite_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      try
      {
        _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name);
        _vmSettings.CancelEditSite();
      }
      catch (Exception)
      {
      }
    }

    private void DelAccount_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      try
      {
        // The dialog defaults to No, so pressing Enter does not delete.
        if (MessageBox.Show(App.MLProv.GetValue("Fragen", "DelAccount"),
            App.MLProv.GetValue("Allgemein", "Titel"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes)
        {
          _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name + " said YES");
          // A non-zero result from the server call means the delete was not done. The data is
          // re-read either way, so the grid always reflects the server's real state.
          if (_vmMain.SrvDeleteAccount(_vmSettings.CurrentAccount.RefSite, _vmSettings.CurrentAccount.RefAccount) != 0)
          {
            MessageBox.Show(
                App.MLProv.GetValue("Allgemein", "AenderungDerzeitNichtMoeglich"),
                App.MLProv.GetValue("Allgemein", "Titel"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
          }

          _vmMain.SrvReadFtpServerDataAndCreateSiteVMs(false);
        }
      }
      catch (Exception ex)
      {
        _loggingService.Error(this.GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        _vmMain.SrvReadFtpServerDataAndCreateSiteVMs(false);
        MessageBox.Show(
                App.MLProv.GetValue("Allgemein", "AenderungDerzeitNichtMoeglich"),
                App.MLProv.GetValue("Allgemein", "Titel"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
      }
    }

    private void DelSite_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      try
      {
        if (MessageBox.Show(App.MLProv.GetValue("Fragen", "DelSite"),
            App.MLProv.GetValue("Allgemein", "Titel"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes)
        {
          _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name + " said YES");
          // Same pattern as deleting an account: warn on a non-zero result, then always re-read
          // the server data.
          if (_vmMain.SrvDeleteFtpSite(_vmSettings.CurrentSite.RefSite) != 0)
          {
            MessageBox.Show(
                App.MLProv.GetValue("Allgemein", "LoeschenSeiteDerzeitNichtMoeglich"),
                App.MLProv.GetValue("Allgemein", "Titel"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
          }

          _vmMain.SrvReadFtpServerDataAndCreateSiteVMs(false);
        }
      }
      catch (Exception)
      {
      }
    }

    private void EditAccount_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      try
      {
        _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name);
        // Switching the mode is all that happens here; the bindings on ModeUser are what open the
        // account for editing.
        _vmSettings.ModeUser = VmSettings.EModeObject.Edit;
      }
      catch (Exception)
      {
      }
    }

    private void EditSite_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      try
      {
        _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name);
        _vmSettings.ModeFtpSite = VmSettings.EModeObject.Edit;
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Returns 1 when no bracketed columns exist, 0 after removing them, and -1 on any exception.
    /// The LINQ query is deferred, so it is re-run on every pass of the loop. With three matches,
    /// the first pass removes index 2 of three, the next removes index 1 of the remaining two, and
    /// the last removes index 0. Counting down keeps the index inside the shrinking result.
    /// </summary>
    private int GetRemoveMasterColumns()
    {
      try
      {
        IEnumerable<DataGridColumn> query = from o in dgAccounts.Columns
                                            where o.Header != null
                                                  && o.Header.ToString().StartsWith("[")
                                                  && o.Header.ToString().EndsWith("]")
                                            select o;

        if (!query.Any())
        {
          return 1;
        }

        int count;
        for (count = query.Count(); count > 0; count--)
        {
          DataGridColumn col = query.ToArray()[count - 1];
          dgAccounts.Columns.Remove(col);
        }
      }
      catch (Exception)
      {
        return -1;
      }

      return 0;
    }

    private bool IsValid(string path, out string errorMessage)
    {
      // The validation message comes from the DataContext's IDataErrorInfo indexer for the given
      // property path; a null or empty message counts as valid.
      errorMessage = ((IDataErrorInfo)this.DataContext)[path];
      return string.IsNullOrEmpty(errorMessage);
    }

    private void OkAccount_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;

      try
      {
        _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name);

        // When validation fails, the method returns before anything is saved, and the edit mode
        // and clone stay as they are so the user can correct the input.
        string errorMessage = _vmSettings.ValidateAccountData();
        if (!string.IsNullOrEmpty(errorMessage))
        {
          return;
        }

        // The site is looked up by the clone's site id, so in Add mode the new account goes to
        // whichever site is selected in the clone.
        FtpSite site = _vmMain.FtpServer.GetFtpSite(_vmSettings.AccountClone.RefSite.Id);
        int iRet = 0;
        if (_vmSettings.ModeUser == VmSettings.EModeObject.Add)
        {
          site.AddAccount(_vmSettings.AccountClone.RefAccount);
          iRet = _vmMain.SrvUpdateFtpSite(site);
        }
        else
        {
          // The connection check has three outcomes. Both true and null (unknown) block the
          // change; only a definite false lets the update go ahead.
          bool? isConnected = _vmMain.SrvIsUserConnected(_vmSettings.CurrentAccount.RefSite, _vmSettings.CurrentAccount.RefAccount);
          if (isConnected != false)
          {
            _vmSettings.CancelEditAccount();
            MessageBox.Show(
                App.MLProv.GetValue("Allgemein", "AenderungDerzeitNichtMoeglich"),
                App.MLProv.GetValue("Allgemein", "Titel"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
          }
          else
          {
            int siteIdCurrent = _vmSettings.CurrentAccount.RefSite.Id;
            int siteIdClone = _vmSettings.AccountClone.RefSite.Id;
            // When the site is unchanged, null is passed as the target site. When the clone points
            // to a different site, that site is passed along with the account.
            if (siteIdCurrent == siteIdClone)
            {
              iRet = _vmMain.SrvUpdateUserAccount(null, _vmSettings.AccountClone);
            }
            else
            {
              iRet = _vmMain.SrvUpdateUserAccount(_vmSettings.AccountClone.RefSite, _vmSettings.AccountClone);
            }
          }
        }

        // Reached after add, update, or the connected-user warning, so the grid is reloaded and
        // edit mode ends in every case that passes validation; a failed save is reported.
        _vmMain.SrvReadFtpServerDataAndCreateSiteVMs(false);
        _vmSettings.AccountClone = null;
        _vmSettings.ModeUser = null;
        if (iRet != 0) ShowSaveFailed();
      }
      catch (Exception ex)
      {
        _loggingService.Error(this.GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        _vmSettings.CancelEditAccount();
        _vmMain.SrvReadFtpServerDataAndCreateSiteVMs(false);
        ShowSaveFailed();
      }
    }

    private void OkSite_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      try
      {
        _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name);

        // The ?? operator runs the IP address check only when the port check returned null. The
        // site-context check runs only when both returned null, so the first error found wins.
        string errorMessage = _vmSettings.ValidateFtpSite<int>(tbPort, TextBox.TextProperty, m => m.SiteClone.TcpPort)
                         ?? _vmSettings.ValidateFtpSite<string>(cbIpAddr, ComboBox.SelectedItemProperty, m => m.SiteClone.IpAddr);
        if (errorMessage == null)
        {
          errorMessage = _vmSettings.ValidateSiteContext();
        }

        if (!string.IsNullOrEmpty(errorMessage))
        {
          return;
        }

        // checkbox: Wert kommt nicht ans Ziel. Ausserdem Updatenotification aufrufen
        cbAutoStart.GetBindingExpression(CheckBox.IsCheckedProperty).UpdateSource();

        int iRet = 0;
        if (_vmSettings.ModeFtpSite == VmSettings.EModeObject.Add)
        {
          iRet = _vmMain.SrvAddFtpSite(_vmSettings.SiteClone);
        }
        else if (_vmSettings.ModeFtpSite == VmSettings.EModeObject.Edit)
        {
          // As with accounts, a running state of true or null blocks the edit; only false allows
          // it.
          bool? isRunning = _vmMain.SrvIsSiteRunning(_vmSettings.SiteClone.Id);
          if (isRunning != false)
          {
            _vmSettings.CancelEditSite();
            MessageBox.Show(
                                App.MLProv.GetValue("Allgemein", "AenderungSeiteDerzeitNichtMoeglich"),
                                App.MLProv.GetValue("Allgemein", "Titel"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
          }
          else
          {
            // The clone's property values are copied onto the referenced site object, and that
            // same object is sent to the server. Other view models holding that reference
            // therefore see the new values.
            Common.CloneObjectPropertyValues(_vmSettings.SiteClone, _vmSettings.CurrentSite.RefSite);
            iRet = _vmMain.SrvUpdateFtpSite(_vmSettings.CurrentSite.RefSite);
          }
        }

        // The mode is cleared and the data re-read after add, update or the running-site warning
        // alike; a failed save is reported.
        _vmSettings.ModeFtpSite = null;
        _vmMain.SrvReadFtpServerDataAndCreateSiteVMs(false);
        if (iRet != 0) ShowSaveFailed();
      }
      catch (Exception ex)
      {
        _loggingService.Error(this.GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
        _vmSettings.CancelEditSite();
        _vmMain.SrvReadFtpServerDataAndCreateSiteVMs(false);
        ShowSaveFailed();
      }
    }

    private static void ShowSaveFailed()
    {
      MessageBox.Show(
          App.MLProv.GetValue("Allgemein", "FehlerSpeichern"),
          App.MLProv.GetValue("Allgemein", "Titel"),
          MessageBoxButton.OK,
          MessageBoxImage.Warning);
    }

    private void RefreshSrvIpAddr_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      if (_vmSettings == null || _vmMain == null)
      {
        return;
      }

      // Guarded by both view models being present, so nothing happens if App has not created them.
      _vmMain.RefreshMoeglicheIpAdressen();
    }

    private void SelectBaseDir_Click(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      try
      {
        // Master mode browses with the application's own directory window, started at the
        // account's current base directory and owned by the main window. The new directory is
        // applied only when the dialog returns true.
        if (_vmMain.UserMode == MainViewModel.EUserMode.Master)
        {
          var wndFolder = new WndDirectories(_vmSettings.AccountClone.RefAccount.BaseDirectory);
          wndFolder.Owner = Application.Current.MainWindow;
          bool? result = wndFolder.ShowDialog();
          if (result == true)
          {
            _vmSettings.AccountClone.RefAccount.BaseDirectory = wndFolder.SelectedFolderName;
          }
        }
        else
        {
          string caption = null;
          // The EWinOS values are compared with >=, which depends on their enum order. Windows 7
          // and later get the Code Pack folder picker; older systems get the Windows Forms folder
          // browser.
          WinOS.EWinOS winOsVersion = WinOS.GetOS(ref caption);
          string strHeader = App.MLProv.GetValue("Allgemein", "VerzeichnisAuswaehlen");
          string newFolder = null;
          if (winOsVersion >= WinOS.EWinOS.Win7)
          {
            using Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog dlg = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            dlg.IsFolderPicker = true;
            dlg.Title = strHeader;
            dlg.Multiselect = false;
            if (dlg.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
            {
              newFolder = dlg.FileName;
              dlg.Dispose();
            }
          }
          else
          {
            using System.Windows.Forms.FolderBrowserDialog dlgFolder = new System.Windows.Forms.FolderBrowserDialog();
            dlgFolder.ShowNewFolderButton = true;
            dlgFolder.Description = strHeader;

            if (dlgFolder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
              newFolder = dlgFolder.SelectedPath;
            }
          }

          // onResult:
          if (!string.IsNullOrEmpty(newFolder))
          {
            // The server's write check has three outcomes: null shows a permission error, false
            // shows an unusable-directory warning, and only true stores the folder as the base
            // directory.
            bool? canWrite = _vmMain.SrvCanWriteInDirectory(newFolder);
            if (canWrite == null)
            {
              MessageBox.Show(App.MLProv.GetValue("Settings", "ErrorPermission"), strHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (canWrite == false)
            {
              MessageBox.Show(App.MLProv.GetValue("Settings", "DirectoryNotUseable"), strHeader, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
              _vmSettings.AccountClone.RefAccount.BaseDirectory = newFolder;
            }
          }
        }
      }
      catch (Exception)
      {
      }
    }

    private void ServerSettings_AcceptClick(object sender, RoutedEventArgs e)
    {
      e.Handled = true;
      try
      {
        _loggingService.Info(this.GetType(), MethodBase.GetCurrentMethod().Name);

        // The event is expected to come from a ucWcfSettings control, whose IpAddress holds the
        // newly entered server address.
        SharedGUI.ucWcfSettings settings = (SharedGUI.ucWcfSettings)sender;
        if (MessageBox.Show(App.MLProv.GetValue("Fragen", "NeueServerSettings"),
                            App.MLProv.GetValue("Allgemein", "Titel"),
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question,
                            MessageBoxResult.No) == MessageBoxResult.No)
        {
          // On No, the entered address is overwritten with the one currently in use, so the
          // control shows the active setting again.
          settings.IpAddress = _vmMain.WcfServerIpAddr; // Reset
          return;
        }

        int ret = App.SaveUserAppSettings(settings.IpAddress);
        if (ret != 0)
        {
          // A failed save is turned into an exception so the catch below reports it. For example,
          // a return value of 3 is shown as the save-error text followed by "(SaveAppSettings()
          // failed: 3)".
          throw new Exception("SaveAppSettings() failed: " + ret); // Exception: Reset
        }

        // Only after the address has been saved is it put into the view model and the application
        // shut down, so the next start connects to the new server.
        _vmMain.WcfServerIpAddr = settings.IpAddress;
        _vmMain.ShutdownApplication();
      }
      catch (Exception ex)
      {
        MessageBox.Show(
            string.Format("{0} ({1})", App.MLProv.GetValue("Allgemein", "FehlerSpeichern"), ex.Message),
            App.MLProv.GetValue("Allgemein", "Titel"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
      }
    }

    private void root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // F12 anywhere inside the control requests the server application settings. The key event is
      // not marked handled, so it keeps routing.
      if (e.Key == Key.F12 && _vmSettings != null && _vmMain != null)
      {
        _vmMain.RequestAppSettingsServer();
      }
    }
  }
}
